using System;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Status
{
    /// <summary>
    /// Класс записи истории задачи.
    /// </summary>
    [Serializable]
    public sealed class WorkTaskHistoryRecord
    {
        /// <summary>
        /// Дата и время записи.
        /// </summary>
        public string? DateTime { get; set; }

        /// <summary>
        /// Описание события истории.
        /// </summary>
        public string? Description { get; set; }
    }
}
