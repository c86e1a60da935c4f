using System;
using System.Collections.Generic;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Status
{
    /// <summary>
    /// Класс статуса задачи очереди.
    /// </summary>
    [Serializable]
    public sealed class WorkTaskStatus
    {
        /// <summary>
        /// Идентификатор задачи.
        /// </summary>
        public string? Guid { get; set; }

        /// <summary>
        /// Тип задачи.
        /// </summary>
        public string? TypeName { get; set; }

        /// <summary>
        /// Приоритет задачи.
        /// </summary>
        public int Priority { get; set; }

        /// <summary>
        /// Дата и время создания задачи.
        /// </summary>
        public string? CreatedAt { get; set; }

        /// <summary>
        /// Дата и время обновления записи о задаче.
        /// </summary>
        public string? UpdatedAt { get; set; }

        /// <summary>
        /// Текущий статус задачи.
        /// </summary>
        public string? State { get; set; }

        /// <summary>
        /// Текущий результат исполнения задачи. NULLABLE.
        /// </summary>
        public Dictionary<string, string>? ExecutorStatus { get; set; }

        /// <summary>
        /// Признак живого потока выполнения задачи.
        /// </summary>
        public bool IsProcessAlive { get; set; }

        /// <summary>
        /// История задачи (разные статусы которые она последовательно принимала).
        /// </summary>
        public List<WorkTaskHistoryRecord>? History { get; set; }
    }
}
