using Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManagerExamples
{
    /// <summary>
    /// Пример внешнего исполнителя задач типа ExternalSample: возвращает входной текст в обратном порядке и его длину.
    /// </summary>
    public sealed class ExternalSampleExecutor : IExecutor
    {
        private string _stage = "Создана";

        /// <summary>
        /// Выполняет задачу: сообщение - входной текст в обратном порядке, выходные данные - длина текста. Пустой текст - ошибка исполнения.
        /// </summary>
        public Task<ExecutionResult> ExecuteAsync(object input)
        {
            _stage = "Обработка";
            string text = input?.ToString() ?? string.Empty;
            ExecutionResult result = text.Length == 0
                ? new ExecutionResult { Success = false, Message = "Входные данные задачи не заданы." }
                : new ExecutionResult { Success = true, Message = new string(text.Reverse().ToArray()), OutputData = text.Length };
            _stage = "Завершение";
            return Task.FromResult(result);
        }

        /// <summary>
        /// Возвращает текущий этап исполнения.
        /// </summary>
        public Dictionary<string, string> GetStatus()
        {
            return new Dictionary<string, string> { { "Stage", _stage } };
        }
    }
}
