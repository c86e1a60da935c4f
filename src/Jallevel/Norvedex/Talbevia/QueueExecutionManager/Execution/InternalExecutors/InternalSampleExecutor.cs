/*
 * Sample executor that waits a random delay, appends one line describing the task to a shared log
 * file and reports a success or failure decided at construction. Its stage field lets status
 * queries see which step is running.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Globals;
using Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces;
// ReSharper disable UnusedType.Global
#pragma warning disable CS1998

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Execution.InternalExecutors
{
    // ReSharper disable once UnusedType.Global
    internal sealed class InternalSampleExecutor : IExecutor
    {
        private static readonly Random ExecutorRandom = new(Environment.TickCount);
        private static ulong _nextTaskId;
        private readonly TimeSpan _delayTimeSpan;
        private readonly ulong _id;
        private readonly bool _success;
        private string _stage;

        private static readonly string FileDirectory = Constants.BaseLogsDirectory;

        private static readonly object FileLock = new();

        private static string FileToWritePath => Path.Combine(FileDirectory, "InternalSampleExecutor.log");

        public InternalSampleExecutor()
        {
            // Ids come from a static counter that starts at zero and increases by one for each
            // instance created.
            _id = _nextTaskId++;
            _delayTimeSpan = TimeSpan.FromSeconds(ExecutorRandom.Next(1, 20));
            // Next(1, 20) yields 1 to 19, so 14 of the 19 values succeed, about 74 percent. The
            // delay above likewise ranges from 1 to 19 seconds.
            _success = ExecutorRandom.Next(1, 20) <= 14;
            _stage = "Создана";
        }

        public async Task<ExecutionResult> ExecuteAsync(object input)
        {
            _stage = "Ожидание";
            await Task.Delay(_delayTimeSpan);

            _stage = "Запись файла";
            var message = $"Задача: id = {_id}, задержка = {_delayTimeSpan}, код задачи = {input}" + (_success ? " - Успех" : " - Провал");
            // One static lock serializes the writers of all executors; the retry loop below
            // handles contention with other processes.
            lock (FileLock)
            {
                Directory.CreateDirectory(FileDirectory);
                var isWritten = false;
                var attempt = 0;

                // Makes up to 300 attempts 100 ms apart, about 30 seconds, all while holding the
                // lock. If every attempt fails, the result is still returned with the preset
                // success flag and the same message.
                do
                {
                    try
                    {
                        File.AppendAllText(FileToWritePath, message + Environment.NewLine);
                        isWritten = true;
                    }
                    catch
                    {
                        attempt++;
                        Thread.Sleep(100);
                    }
                } while (!isWritten && attempt < 300);
            }

            _stage = "Завершение";

            return new ExecutionResult { Success = _success, Message = message };
        }

        /// <summary>
        /// Can be called while ExecuteAsync is running; Stage shows the last step that execution
        /// reached.
        /// </summary>
        public Dictionary<string, string> GetStatus()
        {
            return new Dictionary<string, string>
            {
                { "Delay", _delayTimeSpan.ToString() },
                { "Id", _id.ToString() },
                { "Stage", _stage }
            };
        }
    }
}
