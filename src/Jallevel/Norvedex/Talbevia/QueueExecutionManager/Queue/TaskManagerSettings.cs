using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging;
using System;
using System.Collections.Generic;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue
{
    /// <summary>
    /// Настройки менеджера задач.
    /// </summary>
    [Serializable]
    public sealed class TaskManagerSettings
    {
        /// <summary>
        /// Уровень детализации ведения лога.
        /// </summary>
        public LoggingLevels? LoggingLevel { get; set; } = LoggingLevels.Warning;

        /// <summary>
        /// Время задержки цикла обработки очереди задач (мс, не менее 100).
        /// </summary>
        public int QueueTimeCooldownMilliseconds { get; set; } = 500;

        /// <summary>
        /// Время ожидания (в секундах) востребования ответов задач.
        /// </summary>
        public int ResponseHoldingSeconds { get; set; } = 360;

        /// <summary>
        /// Директория внешних исполнителей.
        /// </summary>
        public string ExternalExecutorsDirectory { get; set; } = AppContext.BaseDirectory;

        /// <summary>
        /// Ограничение длины очереди задач (0 или меньше - очередь задач без установленного лимита).
        /// </summary>
        public int QueueLengthLimit { get; set; } = 50;

        /// <summary>
        /// Ограничения на количество выполняемых задач в разрезе типов задач (независимо от общего лимита) (0 или отсутствие записи о типе - не ограничивается).
        /// </summary>
        public Dictionary<string, int> TasksLimits { get; set; } = new()
        {
            { "TestSample", 1 },
            { "InternalSample", 25 },
            { "ExternalSample", 10 }
        };
    }
}
