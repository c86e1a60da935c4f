using Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests
{
    /// <summary>
    /// Пульт задач TestSample одного теста: держит их исполнение до открытия и запоминает порядок запусков и наибольшее число одновременно исполняемых задач.
    /// </summary>
    public sealed class TestSampleProbe
    {
        private int _running;

        /// <summary>
        /// Открывается тестом, чтобы задачи завершились.
        /// </summary>
        public TaskCompletionSource Gate { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Названия задач в порядке начала исполнения.
        /// </summary>
        public List<string> Started { get; } = new();

        /// <summary>
        /// Наибольшее число одновременно исполняемых задач.
        /// </summary>
        public int MaxRunning { get; private set; }

        internal void Enter(string name)
        {
            lock (this)
            {
                Started.Add(name);
                MaxRunning = Math.Max(MaxRunning, ++_running);
            }
        }

        internal void Leave()
        {
            lock (this) { _running--; }
        }
    }

    /// <summary>
    /// Входные данные задачи TestSample: пульт, название задачи и исключение, которое исполнитель должен выбросить.
    /// </summary>
    public sealed record TestSampleInput(TestSampleProbe Probe, string Name, Exception? Error = null);

    /// <summary>
    /// Исполнитель задач TestSample, управляемый тестом через <see cref="TestSampleInput"/>.
    /// </summary>
    public sealed class TestSampleExecutor : IExecutor
    {
        private string _stage = "Создана";

        public async Task<ExecutionResult> ExecuteAsync(object input)
        {
            TestSampleInput sample = (TestSampleInput)input;
            if (sample.Error != null) { throw sample.Error; }

            sample.Probe.Enter(sample.Name);
            _stage = "Ожидание";
            await sample.Probe.Gate.Task;
            sample.Probe.Leave();
            _stage = "Завершение";

            return new ExecutionResult { Success = true, Message = "Выполнено: " + sample.Name, OutputData = sample.Name.Length };
        }

        public Dictionary<string, string> GetStatus()
        {
            return new Dictionary<string, string> { { "Stage", _stage } };
        }
    }
}
