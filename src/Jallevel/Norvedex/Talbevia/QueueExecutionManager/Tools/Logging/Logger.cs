using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Globals;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging
{
    /// <summary>
    /// <para>Класс логгера исполнения задач очереди. Предоставляет функционал записи протокола работы Диспетчера очереди задач в текстовый файл.</para>
    /// </summary>
    internal class Logger
    {
        #region Поля.

        private static readonly object Lock = new();

        /// <summary>
        /// Уровень детализации ведения лога.
        /// </summary>
        private readonly LoggingLevels _writingLevel;

        #endregion Поля.

        #region Конструктор.

        /// <summary>
        /// <para>Класс логгера исполнения задач очереди. Предоставляет функционал записи протокола работы Диспетчера очереди задач в текстовый файл.</para>
        /// <para>Папка журнала: каталог .\QueueExecutionManager-Logs внутри каталога с текущим исполняемым файлом.</para>
        /// </summary>
        internal Logger(TaskManagerSettings settings)
        {
            _writingLevel = settings.LoggingLevel ?? LoggingLevels.Warning;

            #if !DEBUG
                if (_writingLevel == LoggingLevels.Debug)
                {
                    this.LogWarning("Режим ведения лога \"Отладка\" (Debug), установленный в настройках, не применим в боевой версии приложения. Вместо него будет использован режим \"Информирование\" (Info). Для использования режима отладки выберите сборку приложения, предназначенную для разработки (с флагом компилятора DEBUG).");
                    _writingLevel = LoggingLevels.Info;
                }
            #endif
        }

        #endregion Конструктор.

        #region Методы.

        #region Открытые методы.

        /// <summary>
        /// Записывает в лог исполнения задачи информационное сообщение.
        /// </summary>
        internal void LogInfo(string message)
        {
            if (_writingLevel < LoggingLevels.Info) { return; }

            _ = Task.Run(() => { WriteLog(LoggingLevels.Info, message); });
        }

        /// <summary>
        /// Записывает в лог исполнения задачи предупреждение.
        /// </summary>
        internal void LogWarning(string message)
        {
            if (_writingLevel < LoggingLevels.Warning) { return; }

            _ = Task.Run(() => { WriteLog(LoggingLevels.Warning, message); });
        }

        /// <summary>
        /// Записывает в лог исполнения задачи сообщение об ошибке.
        /// </summary>
        internal void LogError(string message, Exception? exception = null)
        {
            if (_writingLevel < LoggingLevels.Error) { return; }

            _ = Task.Run(() => { WriteLog(LoggingLevels.Error, message, exception); });
        }

        #endregion Открытые методы.

        #region Закрытые статические методы.

        /// <summary>
        /// Метод записи в лог исполнения.
        /// </summary>
        private static void WriteLog(LoggingLevels loggerLevel, string message, Exception? exception = null)
        {
            lock (Constants.BaseLogsDirectory)
            {
                if (!Directory.Exists(Constants.BaseLogsDirectory))
                {
                    Directory.CreateDirectory(Constants.BaseLogsDirectory);
                }
            }

            string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss-fff}"
                                + " - "
                                + $"{loggerLevel switch { LoggingLevels.Info => "Информация: ", LoggingLevels.Warning => "Опасность: ", LoggingLevels.Error => "ОШИБКА! ", _ => "Другое: " }}" + message
                                + (exception != null ? Environment.NewLine + exception.ToString() : null);

            // Вывести в консоль.
            Console.WriteLine(logMessage);

            // Вывести в файл.
            lock (Lock)
            {
                bool isWritten = false;
                int failedAttempts = 0;

                do
                {               
                    try
                    {
                        File.AppendAllText(Path.Combine(Constants.BaseLogsDirectory, DateTime.Today.ToString("yyyy-MM-dd") + "-execution.log"), logMessage + Environment.NewLine);
                        isWritten = true;
                    }
                    catch (Exception) { failedAttempts++; Thread.Sleep(100); }
                }
                // Подстраховка от возможных трудностей записи в файл в виде до 300 попыток с промежутками в 100 мс.
                while (!isWritten && failedAttempts < 300);
            }
        }

        #endregion Закрытые статические методы.

        #endregion Методы.
    }
}
