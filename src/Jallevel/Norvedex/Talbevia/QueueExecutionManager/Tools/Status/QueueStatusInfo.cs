using System;
using System.Collections.Generic;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Status
{
    /// <summary>
    /// Класс статуса очереди задач, используется для отправки ответов на запросы.
    /// </summary>
    [Serializable]
    public sealed class QueueStatusInfo
    {
        /// <summary>
        /// Признак запуска циклического выполнения задач на исполнение.
        /// </summary>
        public bool IsRunning { get; set; }

        /// <summary>
        /// Признак запуска и работы потока циклического выполнения задач на исполнение. NULLABLE.
        /// </summary>
        public bool? IsRunningAlive { get; set; }

        /// <summary>
        /// Общее количество задач в очереди.
        /// </summary>
        public int TotalWorksCount { get; set; }

        /// <summary>
        /// Количество задач в очереди по типам задач.
        /// </summary>
        public Dictionary<string, int>? WorksCountsByType { get; set; }

        /// <summary>
        /// Статусы всех задач.
        /// </summary>
        public List<WorkTaskStatus>? WorkTasksStatuses { get; set; }
    }
}
