namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue
{
    /// <summary>
    /// Статусы жизненного цикла задачи.
    /// </summary>
    public enum TaskStates : byte
    {
        /// <summary>
        /// Создана. Задача создана.
        /// </summary>
        Created = 0x00,
        /// <summary>
        /// Ожидает. Задача добавлена в очередь на выполнение.
        /// </summary>
        Waiting = 0x01,
        /// <summary>
        /// Запускается. Задача запускается.
        /// </summary>
        Starting = 0x02,
        /// <summary>
        /// Выполняется. Задача выполняется.
        /// </summary>
        Executing = 0x03,
        /// <summary>
        /// Ошибка. При выполнении задачи произошла ошибка.
        /// </summary>
        Error = 0x04,
        /// <summary>
        /// Завершена. Выполнение задачи успешно завершено. НО запись истории задачи ещё не завершена.
        /// </summary>
        Done = 0x05
    }
}
