namespace Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces
{
    /// <summary>
    /// Исполнитель задач очереди. Класс исполнителя называется по типу задачи с окончанием "Executor".
    /// </summary>
    public interface IExecutor
    {
        /// <summary>
        /// Выполняет задачу.
        /// </summary>
        /// <param name="input">Входные данные задачи.</param>
        /// <returns>Результат исполнения задачи.</returns>
        Task<ExecutionResult> ExecuteAsync(object input);

        /// <summary>
        /// Возвращает текущее состояние исполнителя.
        /// </summary>
        /// <returns>Параметры состояния исполнителя (название - значение).</returns>
        Dictionary<string, string> GetStatus();
    }
}
