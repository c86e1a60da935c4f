using System;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Status
{
    /// <summary>
    /// Общая информация о состоянии менеджера очереди
    /// </summary>
    [Serializable]
    public sealed class GeneralInfo
    {
		/// <summary>
		/// Информация об операционной системе
		/// </summary>
		public string OperatingSystem { get; set; }

		/// <summary>
		/// Информация о версии диспетчера задач
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// Имя процесса, в котором запущен диспетчер задач
		/// </summary>
		public string ProcessName { get; set; }

		/// <summary>
		/// Идентификатор процесса, в котором запущен диспетчер задач
		/// </summary>
		public int ProcessId { get; set; }

		/// <summary>
		/// Рабочая директория процесса, в котором запущен диспетчер задач
		/// </summary>
		public string WorkDirectory { get; set; }

		/// <summary>
		/// Пользователь, от имени которого выполняются задачи
		/// </summary>
		public string User { get; set; }

		/// <summary>
		/// Признак, указывающий, запущен ли в данный момент осуществляющий исполнение задач диспетчер
		/// </summary>
		public bool IsRunning { get; set; }
	}
}
