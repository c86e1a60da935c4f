/*
 * Filters messages by the configured level and writes each accepted one on a thread-pool task,
 * both to the console and to a per-day execution log in the base log folder. Because each write is
 * queued separately, messages may be written out of call order, and callers never wait on file
 * I/O. A static lock serializes file appends across all Logger instances.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using RalbeRa.Standard.QueueExecutionManager.Queue;
using RalbeRa.Standard.QueueExecutionManager.Tools.Globals;


namespace RalbeRa.Standard.QueueExecutionManager.Tools.Logging
{
	internal class Logger
	{
		private static readonly object Lock = new();
		private readonly LoggingLevels _writingLevel;

		internal Logger(TaskManagerSettings settings)
		{
			// A missing level means Warning. Debug is replaced by Info after a warning about the
			// change is issued.
			_writingLevel = settings.LoggingLevel ?? LoggingLevels.Warning;
			if (_writingLevel == LoggingLevels.Debug)
			{
				LogWarning("Режим ведения лога \"Отладка\" (Debug), установленный в настройках, не применим в боевой версии приложения. Вместо него будет использован режим \"Информирование\" (Info). Для использования режима отладки выберите сборку приложения, предназначенную для разработки (с флагом компилятора DEBUG).");
				_writingLevel = LoggingLevels.Info;
			}
		}

		internal void LogInfo(string message)
		{
			if (_writingLevel < LoggingLevels.Info) return;

			Task.Run(() => WriteLog(LoggingLevels.Info, message));
		}

		internal void LogWarning(string message)
		{
			if (_writingLevel < LoggingLevels.Warning) return;

			Task.Run(() => WriteLog(LoggingLevels.Warning, message));
		}

		internal void LogError(string message, Exception? exception = null)
		{
			if (_writingLevel < LoggingLevels.Error) return;

			Task.Run(() => WriteLog(LoggingLevels.Error, message, exception));
		}

		private static void WriteLog(LoggingLevels loggerLevel, string message, Exception? exception = null)
		{
			lock (Constants.BaseLogsDirectory)
				if (!Directory.Exists(Constants.BaseLogsDirectory))
					Directory.CreateDirectory(Constants.BaseLogsDirectory);

			// Levels other than Info, Warning and Error get a generic prefix.
			var levelName = loggerLevel switch
			{
				LoggingLevels.Info => "Информация: ",
				LoggingLevels.Warning => "Опасность: ",
				LoggingLevels.Error => "ОШИБКА! ",
				_ => "Другое: ",
			};

			var logMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss-fff")
							+ " - "
							+ levelName
							+ message
							+ (exception == null ? null : Environment.NewLine + exception.ToString());

			Console.WriteLine(logMessage);

			lock (Lock)
			{
				bool isWritten = false;
				int failedAttempts = 0;

				// Up to 300 attempts 100 ms apart per message; a message that still fails appears
				// only on the console.
				do
				{
					try
					{
						File.AppendAllText(
							Path.Combine(Constants.BaseLogsDirectory, DateTime.Today.ToString("yyyy-MM-dd") + "-execution.log"),
							logMessage + Environment.NewLine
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
