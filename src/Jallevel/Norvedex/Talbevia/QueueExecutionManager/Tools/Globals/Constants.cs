using System;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Globals
{
    /// <summary>
    /// Класс для хранения глобальных констант модуля Диспетчера очереди задач.
    /// </summary>
    internal static class Constants
    {
        #region Константы.

        /// <summary>
        /// Формат DateTime при записи в строку.
        /// </summary>
        internal const string DateTimeToStringFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Папка для текстовых протоколов работы Диспетчера очереди задач.
        /// </summary>
        internal static readonly string BaseLogsDirectory = Path.Combine(AppContext.BaseDirectory, "QueueExecutionManager-Logs");

        #endregion Константы.

        #region Статические методы

        /// <summary>
        /// Возвращает объект <see cref="JsonSerializerOptions"/> для сериализации/десериализации.
        /// </summary>
        /// <param name="writeIndented">Необходимость отступов.</param>
        /// <returns>Объект <see cref="JsonSerializerOptions"/>.</returns>
        internal static JsonSerializerOptions GetJsonOptions(bool writeIndented)
        {
            // A new options object is built on every call. Basic Latin and Cyrillic pass through
            // unescaped, so Russian messages stay readable in logs and responses.
            return new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.Create(UnicodeRanges.BasicLatin, UnicodeRanges.Cyrillic),
                WriteIndented = writeIndented,
                ReadCommentHandling = JsonCommentHandling.Skip
            };
        }

        #endregion Статические методы
    }
}
