/*
 * Appends a task's serialized status, preceded by a separator line and a timestamp, to a per-day
 * error file under the ErrorTasks log folder, creating the folder if needed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;

using RalbeRa.Standard.QueueExecutionManager.Queue;
using RalbeRa.Standard.QueueExecutionManager.Tools.Globals;


namespace RalbeRa.Standard.QueueExecutionManager.Tools.Logging
{
	internal static class ErrorTasksLogger
	{
		private static readonly object Lock = new();
		private static readonly string LogsDirectory = Path.Combine(Constants.BaseLogsDirectory, "ErrorTasks");

		internal static void WriteTask(WorkTask errorWorkTask)
		{
			// Locks the shared BaseLogsDirectory string, the same object Logger locks, so both
			// create their folders one at a time.
			lock (Constants.BaseLogsDirectory)
				if (!Directory.Exists(LogsDirectory))
					Directory.CreateDirectory(LogsDirectory);

			var logMessage = Environment.NewLine
							+ new string('=', 30) + Environment.NewLine
							+ DateTime.Now.ToString(Constants.DateTimeToStringFormat) + Environment.NewLine
							+ JsonSerializer.Serialize(errorWorkTask.Status, Constants.GetJsonOptions(writeIndented: true))
							+ Environment.NewLine;

			lock (Lock)
			{
				bool isWritten = false;
				int failedAttempts = 0;

				// Up to 300 attempts 100 ms apart; after that the entry is dropped without raising
				// an error.
				do
				{
					try
					{
						File.AppendAllText(
							Path.Combine(LogsDirectory, DateTime.Today.ToString("yyyy-MM-dd") + "-errors.log"),
							logMessage
						);

						isWritten = true;
					}
					catch
					{
						failedAttempts++;
						Thread.Sleep(100);
					}
				} while (isWritten == false && failedAttempts < 300);
			}
		}
	}
}
