using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Globals;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Status;
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging
{
    /// <summary>
    /// Коллекция статических методов - объектов для записи состояния различных объектов очереди для диагностики ошибок.
    /// </summary>
    internal static class ErrorTasksLogger
    {
        #region Поля.

        /// <summary>
        /// Serialises the file append below so that concurrent error writers never interleave
        /// entries in the same daily file.
        /// </summary>
        private static readonly object Lock = new();

        /// <summary>
        /// Папка для журналов.
        /// </summary>
        private static readonly string LogsDirectory = Path.Combine(Constants.BaseLogsDirectory, "ErrorTasks");

        #endregion Поля.

        #region Статические методы

        /// <summary>
        /// Записывает объект задачи в файл лога.
        /// </summary>
        /// <param name="errorWorkTask">Полный объект задачи.</param>
        internal static void WriteTask(WorkTask errorWorkTask)
        {
            // Locks on the shared BaseLogsDirectory string, the same object Logger uses, so
            // directory creation is serialised across both loggers.
            lock (Constants.BaseLogsDirectory)
            {
                if (!Directory.Exists(LogsDirectory))
                {
                    Directory.CreateDirectory(LogsDirectory);
                }
            }

            // A line of 30 '=' separates entries; the status is written as indented JSON so each
            // failed task reads as one block.
            string logMessage = Environment.NewLine + new string('=', 30) + Environment.NewLine +
                                DateTime.Now.ToString(Constants.DateTimeToStringFormat) + Environment.NewLine + 
                                JsonSerializer.Serialize(errorWorkTask.Status, Constants.GetJsonOptions(true)) + Environment.NewLine;

            // Retries up to 300 times at 100 ms, so a caller can block for about 30 s; after that
            // the entry is dropped without an error.
            lock (Lock)
            {
                bool isWritten = false;
                int failedAttempts = 0;

                do
                {               
                    try
                    {
                        // The file name is taken from the current date on each attempt, so an
                        // entry that is retried across midnight lands in the next day's file.
                        File.AppendAllText(Path.Combine(LogsDirectory, DateTime.Today.ToString("yyyy-MM-dd") + "-errors.log"), logMessage);
                        isWritten = true;
                    }
                    catch (Exception) { failedAttempts++; Thread.Sleep(100); }
                }
                // Подстраховка от возможных трудностей записи в файл в виде до 300 попыток с промежутками в 100 мс.
                while (!isWritten && failedAttempts < 300);
            }
        }

        #endregion Статические методы
    }
}
