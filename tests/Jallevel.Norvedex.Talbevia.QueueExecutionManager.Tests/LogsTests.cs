/*
 * Checks the manager's log files under the shared logs folder: the execution log at Info level,
 * the error-task log, and the InternalSample executor's log after the folder has been deleted.
 * Entries can appear after NewTask returns, so files are polled through ReadLog and WaitUntil.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging;
using Xunit;
using static Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests.TestHost;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests
{
    public class LogsTests
    {
        [Fact]
        public void Logs_ExecutionLogAtInfoLevelAndErrorTaskLog()
        {
            TaskManagerSettings settings = FastSettings();
            settings.LoggingLevel = LoggingLevels.Info;
            TaskManager manager = new(settings);
            // Log file names begin with today's date in yyyy-MM-dd form, such as today +
            // "-execution.log".
            string today = DateTime.Today.ToString("yyyy-MM-dd");

            string executionLog = Path.Combine(LogsDirectory, today + "-execution.log");

            // Задачи ставятся одновременно из нескольких потоков: цикл обработки запускается один раз.
            string[] guids = new string[4];
            using Barrier barrier = new(guids.Length);
            // The barrier releases all four threads together, so their NewTask calls race. Each
            // thread writes only its own slot guids[i], and the Select element itself is unused.
            Thread[] hosts = guids.Select((guid, i) => new Thread(() => { barrier.SignalAndWait(); (_, guids[i]) = manager.NewTask("Missing", null, 0, true); })).ToArray();
            Array.ForEach(hosts, host => host.Start());
            Array.ForEach(hosts, host => host.Join());

            WaitUntil(() => guids.All(guid => ReadLog(executionLog).Contains($"Id = {guid} будет")));
            // Every task gets an "Id = ... будет" line, but exactly one of them may be the one
            // that starts a new processing cycle.
            Assert.Single(guids, guid => ReadLog(executionLog).Contains($"задачи Id = {guid} будет запущен новый цикл обработки."));
            WaitUntil(() => ReadLog(executionLog).Contains($"Задача Id = {guids[0]} добавлена в очередь исполнения."));
            // An unknown type ends in Error, so the task id must reach
            // ErrorTasks/{date}-errors.log.
            WaitUntil(() => ReadLog(Path.Combine(LogsDirectory, "ErrorTasks", today + "-errors.log")).Contains(guids[0]));
            // Collecting the responses removes the held tasks from the manager.
            Array.ForEach(guids, guid => manager.BringResponseFromEndedTask(guid));
        }

        [Fact]
        public void InternalSample_WritesItsLineWhenLogsFolderIsMissing()
        {
            // Записи логов предыдущих тестов могут ещё идти: удалять, пока папка не исчезнет.
            WaitUntil(() =>
            {
                // Deletion can throw IOException while a file is still being written. WaitUntil
                // retries until the folder is gone.
                try { Directory.Delete(LogsDirectory, true); }
                catch (IOException) { }
                return !Directory.Exists(LogsDirectory);
            });
            // Default settings are used here rather than FastSettings, hence the longer 25 s wait
            // below.
            TaskManager manager = new(new TaskManagerSettings());

            (_, string guid) = manager.NewTask("InternalSample", "alpha", 0, true);
            WaitUntil(() => HasEnded(manager, guid), 25000);

            // Последняя запись истории содержит сообщение исполнителя и при успехе, и при провале.
            string lastRecord = manager.GetTaskStatusById(guid).History!.Last().Description!;
            string[] lines = File.ReadAllLines(Path.Combine(LogsDirectory, "InternalSampleExecutor.log"));
            // The executor's log line for input alpha must also appear inside the task's last
            // history record, tying the file to the task history.
            Assert.Contains(lines, line => line.Contains("код задачи = alpha") && lastRecord.Contains(line));
            manager.BringResponseFromEndedTask(guid);
        }
    }
}
