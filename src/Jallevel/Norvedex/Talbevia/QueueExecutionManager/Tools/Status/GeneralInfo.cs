using System;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Status
{
    /// <summary>
    /// Класс для общей информации о Сервере очереди.
    /// </summary>
    [Serializable]
    public sealed class GeneralInfo
    {
        /// <summary>
        /// Операционная система.
        /// </summary>
        public string? OperatingSystem { get; set; }

        /// <summary>
        /// Версия.
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Название процесса.
        /// </summary>
        public string? ProcessName { get; set; }

        /// <summary>
        /// Идентификатор процесса.
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// Путь к рабочему каталогу.
        /// </summary>
        public string? WorkDirectory { get; set; }

        /// <summary>
        /// Пользователь, под которым запущен процесс.
        /// </summary>
        public string? User { get; set; }

        /// <summary>
        /// Признак выполнения цикла обработки задач.
        /// </summary>
        public bool IsRunning { get; set; }
    }
}
