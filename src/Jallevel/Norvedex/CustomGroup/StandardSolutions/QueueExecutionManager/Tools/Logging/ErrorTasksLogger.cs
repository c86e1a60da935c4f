/*
 * Appends the status of a failed task to a per-day file in the ErrorTasks subfolder of the log
 * directory. Each entry is a separator line, a timestamp and the status as indented JSON.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Globals;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging
{
	internal static class ErrorTasksLogger
    {
        private static readonly object Lock = new object();
        private static readonly string LogsDirectory = Path.Combine(Constants.BaseLogsDirectory, "ErrorTasks");

        internal static void WriteTask(WorkTask errorWorkTask)
        {
            // This locks the same string object that Logger locks before it creates the base
            // directory, so directory creation by the two loggers is serialized.
            lock (Constants.BaseLogsDirectory)
            {
                if (!Directory.Exists(LogsDirectory))
                {
                    Directory.CreateDirectory(LogsDirectory);
                }
            }

            string logMessage = Environment.NewLine + new string('=', 30) + Environment.NewLine;
            logMessage += DateTime.Now.ToString(Constants.DateTimeToStringFormat) + Environment.NewLine;
            logMessage += JsonSerializer.Serialize(errorWorkTask.Status, Constants.GetJsonOptions(true)) + Environment.NewLine;

            lock (Lock)
            {
                var writeComplete = false;
                var tryCounter = 0;
                do
                {
                    try
                    {
                        // The file name comes from the current date, so a new file starts each
                        // day. A failed append is retried every 100 ms, up to 300 times, and then
                        // the entry is dropped without an exception.
                        File.AppendAllText(Path.Combine(LogsDirectory, DateTime.Today.ToString("yyyy-MM-dd") + "-errors.log"), logMessage);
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
        }
    }
}
