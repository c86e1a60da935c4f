namespace Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces
{
    /// <summary>
    /// Результат исполнения задачи исполнителем.
    /// </summary>
    public class ExecutionResult
    {
        /// <summary>
        /// Признак успешного исполнения задачи.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Сообщение исполнителя.
        /// </summary>
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Выходные данные задачи. NULLABLE.
        /// </summary>
        public object? OutputData { get; set; }
    }
}
