/*
 * Sample executor that simulates work: each instance draws a random delay and a random outcome
 * when it is constructed. ExecuteAsync waits out the delay, appends one line describing the run to
 * a shared log file, and returns that line as the result message. GetStatus reports the delay, the
 * instance number and the stage that ExecuteAsync updates as it goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Globals;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManagerInterfaces;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Sample
{
    internal sealed class InternalSampleExecutor : IExecutor
    {
        /// <summary>
        /// Static counter shared by all instances. Each constructor takes the current value and
        /// increments it, so numbering starts at 0.
        /// </summary>
        private static ulong _nextTaskId;

        private static readonly Random ExecutorRandom = new Random(Environment.TickCount);

        private static readonly string FileDirectory = Constants.BaseLogsDirectory;

        private static readonly object FileLock = new object();

        private static string FileToWritePath => Path.Combine(FileDirectory, "InternalSampleExecutor.log");

        private readonly TimeSpan _delayTimeSpan;
        private readonly ulong _id;
        private readonly bool _success;
        private string _stage;

        public InternalSampleExecutor()
        {
            _id = _nextTaskId++;
            // Random.Next excludes its upper bound, so the delay is a whole number of seconds from
            // 1 to 19.
            _delayTimeSpan = TimeSpan.FromSeconds(ExecutorRandom.Next(1, 20));
            // The draw is from 1 to 19 and values 1 to 14 count as success, so about 14 runs in 19
            // succeed.
            _success = ExecutorRandom.Next(1, 20) <= 14;

            _stage = "Создана";
        }

        public async Task<ExecutionResult> ExecuteAsync(object input)
        {
            _stage = "Ожидание";
            await Task.Delay(_delayTimeSpan);

            _stage = "Запись файла";
            var message = "Задача: id = "
                          + _id
                          + ", задержка = "
                          + _delayTimeSpan
                          + $", код задачи = {input}"
                          + (_success ? " - Успех" : " - Провал");

            // The static lock serializes writes from all instances. A failed append is retried
            // every 100 ms, up to 300 times (about 30 seconds); after that the line is dropped and
            // the result is still returned.
            lock (FileLock)
            {
                var writeComplete = false;
                var tryCounter = 0;
                do
                {
                    try
                    {
                        File.AppendAllText(FileToWritePath, message + Environment.NewLine);
                        writeComplete = true;
                    }
                    catch
                    {
                        tryCounter++;
                        Thread.Sleep(100);
                    }
                }
                while (!writeComplete && tryCounter < 300);
            }

            _stage = "Завершение";
            return new ExecutionResult
            {
                Success = _success,
                Message = message
            };
        }

        public Dictionary<string, string> GetStatus()
        {
            return new Dictionary<string, string>
            {
                {"Delay", _delayTimeSpan.ToString()},
                {"Id", _id.ToString()},
                {"Stage", _stage}
            };
        }
    }
}
