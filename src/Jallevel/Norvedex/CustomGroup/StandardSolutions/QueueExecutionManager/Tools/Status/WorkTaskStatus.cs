using System;
using System.Collections.Generic;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Status
{
    /// <summary>
    /// Статус задачи
    /// </summary>
    [Serializable]
    public sealed class WorkTaskStatus
	{
		/// <summary>
		/// Уникальный идентификатор задачи
		/// </summary>
		public string Guid { get; set; }

		/// <summary>
		/// Тип задачи
		/// </summary>
		public string TypeName { get; set; }

		/// <summary>
		/// Приоритет задачи. Чем больше значение - тем выше приоритет.
		/// </summary>
		public int Priority { get; set; }

		/// <summary>
		/// Дата и время создания задачи в формате "Год-месяц-день час:минута:секунда.миллисекунда"
		/// </summary>
		public string CreatedAt { get; set; }

		/// <summary>
		/// Дата и время последнего обновления задачи в формате "Год-месяц-день час:минута:секунда.миллисекунда"
		/// </summary>
		public string UpdatedAt { get; set; }

		/// <summary>
		/// Текущий статус задачи
		/// </summary>
		public string State { get; set; }

		/// <summary>
		/// Текущий статус исполнителя задачи
		/// </summary>
		public Dictionary<string, string> ExecutorStatus { get; set; }

		/// <summary>
		/// Статус потока исполнения задачи.
		/// </summary>
		public bool IsProcessAlive { get; set; }

		/// <summary>
		/// История исполнения задачи менеджером. Ведется диспетчером.
		/// </summary>
		public List<WorkTaskHistoryRecord> History { get; set; }
	}
}
