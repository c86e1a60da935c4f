namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Logging
{
    /// <summary>
    /// Уровень логгирования менеджера очереди.
    /// </summary>
    public enum LoggingLevels : byte
    {
        /// <summary>
        /// Нет логгирования.
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Логгируются только сообщения об ошибках.
        /// </summary>
        Error = 0x01,
        /// <summary>
        /// Логгируются сообщения об ошибках и предупреждения.
        /// </summary>
        Warning = 0x02,
        /// <summary>
        /// Логгируются сообщения об ошибках, предупреждения, информационные сообщения.
        /// </summary>
        Info = 0x03,
        /// <summary>
        /// Логгируются все сообщения, включая отладочные.
        /// </summary>
        Debug = 0x04
    }
}
