using System;
using System.Collections.Generic;
using Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging;

namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue
{
    /// <summary>
    /// Настройки обработки задач
    /// </summary>
    [Serializable]
    public sealed class TaskManagerSettings
    {
        /// <summary>
        /// Режим ведения журнала. По-умолчанию - предупреждения.
        /// </summary>
        public LoggingLevels? LoggingLevel { get; set; } = LoggingLevels.Warning;

        /// <summary>
        /// Период запуска цикла исполнения задач. В миллисекундах. По-умолчанию - 500 мс.
        /// </summary>
        public int QueueTimeCooldownMilliseconds { get; set; } = 500;

        /// <summary>
        /// Время хранения возвращаемого значения задачи, если оно не было запрошено (секунды)
        /// </summary>
        public int ResponseHoldingSeconds { get; set; } = 360;

        /// <summary>
        /// Расположение input-файлов - dll с функционалом исполнения задач, наследованным от интерфейса обработчика.
        /// </summary>
        public string ExternalExecutorsDirectory  { get; set; } = AppContext.BaseDirectory;

        /// <summary>
        /// Общие ограничения длины очереди задач в исполнении
        /// </summary>
        public int QueueLengthLimit { get; set; } = 50;

        /// <summary>
        /// Ограничение длины исполняющейся в данный момент очереди для задач (максимальное количество задач данного типа, выполняющихся в данный момент)
        /// Ключ - имя задачи без группового префикса, значение - ограничение.
        /// </summary>
        public Dictionary<string, int> TasksLimits { get; set; } = new Dictionary<string, int>
            {
                {"TestSample", 1},
                {"InternalSample", 25},
                {"ExternalSample", 10}
            };

    }
}
