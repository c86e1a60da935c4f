using System;
using System.Collections.Generic;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Status
{
	/// <summary>
	/// Данные о состоянии очереди исполнения задач
	/// </summary>
	[Serializable]
    public sealed class QueueStatusInfo
	{
		/// <summary>
		/// Признак, указывающий, запущен ли в данный момент осуществляющий исполнение задач диспетчер
		/// </summary>
		public bool IsRunning { get; set; }

		/// <summary>
		/// Наличие запущенного обработчика очереди.
		/// Может быть null, если цикл обработки ещё не запускался.
		/// </summary>
		public bool? IsRunningAlive { get; set; }

		/// <summary>
		/// Общее количество задач в очереди
		/// </summary>
		public int TotalWorksCount { get; set; }

		/// <summary>
		/// Количество задач по их типам.
		/// Ключ - имя класса задачи. Значение - количество задач данного типа.
		/// Может быть null, если очередь пуста.
		/// </summary>
		public Dictionary<string, int> WorksCountsByType { get; set; }

		/// <summary>
		/// Статусы задач в очереди
		/// </summary>
		public List<WorkTaskStatus> WorkTasksStatuses { get; set; }
	}
}
