using System;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Status
{
    /// <summary>
    /// Запись истории выполнения задач
    /// </summary>
    [Serializable]
    public sealed class WorkTaskHistoryRecord
	{
		/// <summary>
		/// Дата и время записи в формате "Год-месяц-день час:минута:секунда.миллисекунда"
		/// </summary>
		public string DateTime { get; set; }

		/// <summary>
		/// Описание записи истории выполнения
		/// </summary>
		public string Description { get; set; }
	}
}
