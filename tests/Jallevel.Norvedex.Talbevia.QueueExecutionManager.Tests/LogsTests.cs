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
            string today = DateTime.Today.ToString("yyyy-MM-dd");

            (_, string guid) = manager.NewTask("Missing", null, 0, true);

            WaitUntil(() => ReadLog(Path.Combine(LogsDirectory, today + "-execution.log")).Contains($"Задача Id = {guid} добавлена в очередь исполнения."));
            WaitUntil(() => ReadLog(Path.Combine(LogsDirectory, "ErrorTasks", today + "-errors.log")).Contains(guid));
            manager.BringResponseFromEndedTask(guid);
        }

        [Fact]
        public void InternalSample_WritesItsLineWhenLogsFolderIsMissing()
        {
            // Записи логов предыдущих тестов могут ещё идти: удалять, пока папка не исчезнет.
            WaitUntil(() =>
            {
                try { Directory.Delete(LogsDirectory, true); }
                catch (IOException) { }
                return !Directory.Exists(LogsDirectory);
            });
            TaskManager manager = new(new TaskManagerSettings());

            (_, string guid) = manager.NewTask("InternalSample", "alpha", 0, true);
            WaitUntil(() => HasEnded(manager, guid), 25000);

            // Последняя запись истории содержит сообщение исполнителя и при успехе, и при провале.
            string lastRecord = manager.GetTaskStatusById(guid).History!.Last().Description!;
            string[] lines = File.ReadAllLines(Path.Combine(LogsDirectory, "InternalSampleExecutor.log"));
            Assert.Contains(lines, line => line.Contains("код задачи = alpha") && lastRecord.Contains(line));
            manager.BringResponseFromEndedTask(guid);
        }
    }
}
