/*
 * Shared helpers for tests that use TaskManager as a host program: quick settings, the generic
 * error text, the logs folder path, and polling helpers that fail the test on timeout.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging;
using Xunit;

// Тесты делят папку логов, поэтому выполняются по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests
{
    /// <summary>
    /// Общие приёмы тестов, работающих с Диспетчером очереди как хост-программа.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Returned as the message, instead of the executor's own, whenever a task ends in Error.
        /// </summary>
        internal const string ErrorResponse = "Задача завершена с ошибкой. Подробности в логах.";

        /// <summary>
        /// The folder under the test binaries from which the log tests read the manager's files.
        /// </summary>
        internal static readonly string LogsDirectory = Path.Combine(AppContext.BaseDirectory, "QueueExecutionManager-Logs");

        /// <summary>
        /// Настройки с коротким циклом обработки и без лога исполнения.
        /// </summary>
        internal static TaskManagerSettings FastSettings() => new() { LoggingLevel = LoggingLevels.None, QueueTimeCooldownMilliseconds = 100 };

        /// <summary>
        /// Checks the condition first, then asserts the deadline and sleeps 50 ms. A condition met
        /// at any time passes, and the default limit is 10 s.
        /// </summary>
        internal static void WaitUntil(Func<bool> condition, int timeoutMilliseconds = 10000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeoutMilliseconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Условие не выполнено за отведённое время.");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// A null status, from a removed or unknown task, counts as not ended.
        /// </summary>
        internal static bool HasEnded(TaskManager manager, string guid) =>
            manager.GetTaskStatusById(guid)?.State is nameof(TaskStates.Done) or nameof(TaskStates.Error);

        internal static string ReadLog(string path)
        {
            // Missing files and folders also raise IOException subtypes, so an absent or locked
            // log reads as empty and simply matches nothing yet.
            try { return File.ReadAllText(path); }
            catch (IOException) { return string.Empty; }
        }
    }
}
