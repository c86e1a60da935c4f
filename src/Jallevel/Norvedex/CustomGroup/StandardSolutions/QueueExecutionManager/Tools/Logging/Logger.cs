/*
 * Level-filtered logger for the task manager. Each Log method checks the configured level; if the
 * message passes, it hands the message to a thread-pool task that prints it to the console and
 * appends it to a per-day execution log, so the caller does not wait on file I/O. All instances
 * share one static write lock, so no two appends to the file run at the same time.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Globals;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging
{
	internal class Logger
    {
        private readonly LoggingLevels _writingLevel;

        private static readonly object Lock = new object();
        
        /// <summary>
        /// A null level in the settings falls back to Warning. Debug is replaced by Info after
        /// LogWarning is called with an explanation.
        /// </summary>
        internal Logger(TaskManagerSettings settings)
        {
            _writingLevel = settings.LoggingLevel ?? LoggingLevels.Warning;

            if (_writingLevel == LoggingLevels.Debug)
            {
                LogWarning("Режим ведения лога \"Отладка\" (Debug), установленный в настройках, не применим в боевой версии приложения. Вместо него будет использован режим \"Информирование\" (Info). Для использования режима отладки выберите сборку приложения, предназначенную для разработки (с флагом компилятора DEBUG).");
                _writingLevel = LoggingLevels.Info;
            }
        }

        internal void LogInfo(string message)
        {
            // A message is dropped when the configured level sorts below the message's level in
            // the enum's order. LogWarning and LogError follow the same rule.
            if (_writingLevel < LoggingLevels.Info) return;
            // Each message is written on its own pool task, so lines can reach the file in a
            // different order than the calls.
            Task.Run(() => WriteLog(LoggingLevels.Info, message));
        }

        internal void LogWarning(string message)
        {
            if (_writingLevel < LoggingLevels.Warning) return;
            Task.Run(() => WriteLog(LoggingLevels.Warning, message));
        }

        internal void LogError(string message, Exception exception = null)
        {
            if (_writingLevel < LoggingLevels.Error) return;
            Task.Run(() => WriteLog(LoggingLevels.Error, message, exception));
        }

        private static void WriteLog(LoggingLevels loggerLevel, string message, Exception exception = null)
        {
            lock (Constants.BaseLogsDirectory)
            {
                if (!Directory.Exists(Constants.BaseLogsDirectory))
                {
                    Directory.CreateDirectory(Constants.BaseLogsDirectory);
                }
            }

            string log = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss-fff") + " - " + (loggerLevel switch
            {
                LoggingLevels.Info => "Информация: ",
                LoggingLevels.Warning => "Опасность: ",
                LoggingLevels.Error => "ОШИБКА! ",
                _ => "Другое: "
            })
            + message + (exception == null ? null : Environment.NewLine + exception);
            
            Console.WriteLine(log);

            // A failed append is retried every 100 ms, up to 300 times, and then the line is given
            // up silently. The console copy has already been written either way.
            lock (Lock)
            {
                var writeComplete = false;
                var tryCounter = 0;
                do
                {
                    try
                    {
                        File.AppendAllText(Path.Combine(Constants.BaseLogsDirectory, DateTime.Today.ToString("yyyy-MM-dd") + "-execution.log"), log + Environment.NewLine);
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
