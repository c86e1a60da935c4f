/*
 * Drives TaskManager as a host would: submit, watch status and collect the response. TestSample
 * tasks wait at the probe's gate, so each test decides when they finish. Covers refusal, error
 * paths for an unknown type and a throwing executor, running limits, priority order, status
 * reports and how long ended tasks are kept.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue;
using Xunit;
using static Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests.TestHost;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tests
{
    public class TaskManagerTests
    {
        [Fact]
        public void SubmitAndCollect_ResponseIsGivenOnceAfterTheEnd()
        {
            TaskManager manager = new(FastSettings());
            TestSampleProbe probe = new();

            (bool isAccepted, string guid) = manager.NewTask("TestSample", new TestSampleInput(probe, "alpha"), 0, true);
            Assert.True(isAccepted);
            // An accepted task's reply is a parseable Guid string that serves as its id.
            Assert.True(Guid.TryParse(guid, out _));

            WaitUntil(() => probe.Started.Count == 1);
            // While the task waits at the gate, collecting returns null output and a not-finished
            // message without removing the task. The later collection still succeeds.
            Assert.Equal((null, "Задача ещё не завершена: результат не может быть получен."), manager.BringResponseFromEndedTask(guid));

            probe.Gate.SetResult();
            WaitUntil(() => HasEnded(manager, guid));
            // Output 5 is the length of "alpha", and the message comes from the executor.
            Assert.Equal((5, "Выполнено: alpha"), manager.BringResponseFromEndedTask(guid));
            // A response can be taken only once; the second call no longer finds the task.
            Assert.Equal((null, "Задача с указанным идентификатором не найдена: не существовала или уже была удалена."), manager.BringResponseFromEndedTask(guid));

            // Empty and whitespace-only type names are both refused with the same text and no id.
            Assert.Equal((false, "Невозможно зарегистрировать задачу. Название задачи для исполнения не задано в запросе."), manager.NewTask(""));
            Assert.Equal((false, "Невозможно зарегистрировать задачу. Название задачи для исполнения не задано в запросе."), manager.NewTask(" "));
        }

        [Fact]
        public void UnknownType_EndsInErrorWithNoExecutorFound()
        {
            TaskManager manager = new(FastSettings());

            (_, string guid) = manager.NewTask("Missing", null, 0, true);
            WaitUntil(() => HasEnded(manager, guid));

            var status = manager.GetTaskStatusById(guid);
            Assert.Equal(nameof(TaskStates.Error), status.State);
            // An unknown type goes from Created through Starting straight to Error and never
            // reaches Executing.
            Assert.Equal(new[]
            {
                "Новый статус: Created (Задача создана).",
                "Новый статус: Starting (Задача готовится к исполнению).",
                "Новый статус: Error (Не обнаружен приемлемый исполнитель)."
            }, status.History!.Select(record => record.Description));
            Assert.Equal((null, ErrorResponse), manager.BringResponseFromEndedTask(guid));
        }

        [Fact]
        public void ThrowingExecutor_EndsInErrorWithTheExceptionAsOutput()
        {
            TaskManager manager = new(FastSettings());
            InvalidOperationException error = new("Сбой исполнителя");

            (_, string guid) = manager.NewTask("TestSample", new TestSampleInput(new TestSampleProbe(), "beta", error), 0, true);
            WaitUntil(() => HasEnded(manager, guid));

            Assert.Equal(nameof(TaskStates.Error), manager.GetTaskStatusById(guid).State);
            (object? output, string? response) = manager.BringResponseFromEndedTask(guid);
            // The thrown exception itself, not a copy, becomes the task's output, while the
            // message is the generic error text.
            Assert.Same(error, output);
            Assert.Equal(ErrorResponse, response);
        }

        /// <summary>
        /// Both cases allow only one running task. Either the TestSample limit is 1 under a queue
        /// limit of 50, or the queue limit of 1 holds tasks back while a type limit of 0 still lets
        /// them run.
        /// </summary>
        [Theory]
        [InlineData(50, 1)] // лимит типа TestSample
        [InlineData(1, 0)]  // общий лимит очереди
        public void Limits_NoTwoTasksRunAtOnceAndWaitingOnesRunLater(int queueLengthLimit, int testSampleLimit)
        {
            TaskManagerSettings settings = FastSettings();
            settings.QueueLengthLimit = queueLengthLimit;
            settings.TasksLimits["TestSample"] = testSampleLimit;
            TaskManager manager = new(settings);
            TestSampleProbe probe = new();

            for (int i = 1; i <= 3; i++) { manager.NewTask("TestSample", new TestSampleInput(probe, "task" + i)); }

            WaitUntil(() => probe.Started.Count == 1);
            // Several 100 ms cycles pass here, enough for the manager to start a second task if
            // the limits were ignored.
            Thread.Sleep(500);
            Assert.Single(probe.Started);

            probe.Gate.SetResult();
            WaitUntil(() => manager.QueueStatus.TotalWorksCount == 0);
            // Once the gate opens, the remaining tasks pass straight through it, one at a time, in
            // submission order.
            Assert.Equal(new[] { "task1", "task2", "task3" }, probe.Started);
            Assert.Equal(1, probe.MaxRunning);
        }

        [Fact]
        public void Priority_HigherTaskStartsBeforeEarlierLowerOne()
        {
            TaskManagerSettings settings = FastSettings();
            // A queue limit of 1 keeps later tasks waiting while "first" is held, so their order
            // is decided by priority alone.
            settings.QueueLengthLimit = 1;
            TaskManager manager = new(settings);
            TestSampleProbe probe = new();

            manager.NewTask("TestSample", new TestSampleInput(probe, "first"));
            WaitUntil(() => probe.Started.Count == 1);
            manager.NewTask("TestSample", new TestSampleInput(probe, "low"));
            manager.NewTask("TestSample", new TestSampleInput(probe, "high"), 5);
            (_, string raised) = manager.NewTask("TestSample", new TestSampleInput(probe, "raised"));

            // Raising a waiting task's priority returns that task's updated status.
            var status = manager.SetTaskPriority(raised, 9);
            Assert.Equal(raised, status.Guid);
            Assert.Equal(9, status.Priority);

            probe.Gate.SetResult();
            WaitUntil(() => manager.QueueStatus.TotalWorksCount == 0);
            // Expected order: "raised" (9), then "high" (5), then "low" (0), regardless of
            // submission order.
            Assert.Equal(new[] { "first", "raised", "high", "low" }, probe.Started);
        }

        [Fact]
        public void Status_ReportsQueueTaskAndProcess()
        {
            TaskManager manager = new(FastSettings());
            var emptyQueue = manager.QueueStatus;
            Assert.Equal(0, emptyQueue.TotalWorksCount);
            // An empty queue reports both collections as null rather than empty.
            Assert.Null(emptyQueue.WorksCountsByType);
            Assert.Null(emptyQueue.WorkTasksStatuses);
            Assert.False(manager.GeneralInformation.IsRunning);

            TestSampleProbe probe = new();
            (_, string first) = manager.NewTask("TestSample", new TestSampleInput(probe, "first"));
            (_, string second) = manager.NewTask("TestSample", new TestSampleInput(probe, "second"));
            WaitUntil(() => probe.Started.Count == 1);

            var queue = manager.QueueStatus;
            // The count includes the waiting task as well as the one executing, and they are
            // listed in submission order.
            Assert.Equal(2, queue.TotalWorksCount);
            Assert.Equal(2, queue.WorksCountsByType!["TestSample"]);
            Assert.Equal(new[] { first, second }, queue.WorkTasksStatuses!.Select(task => task.Guid));

            var task = manager.GetTaskStatusById(first);
            Assert.Equal(nameof(TaskStates.Executing), task.State);
            // ExecutorStatus exposes the executor's GetStatus, which says "Ожидание" while the
            // executor awaits the gate.
            Assert.Equal("Ожидание", task.ExecutorStatus!["Stage"]);
            Assert.Equal(new[]
            {
                "Новый статус: Created (Задача создана).",
                "Новый статус: Starting (Задача готовится к исполнению).",
                "Новый статус: Executing (Начало выполнения задачи)."
            }, task.History!.Select(record => record.Description));

            var info = manager.GeneralInformation;
            Assert.Equal(Environment.ProcessId, info.ProcessId);
            Assert.True(info.IsRunning);

            probe.Gate.SetResult();
            // IsRunning turns false once the queue has emptied.
            WaitUntil(() => !manager.GeneralInformation.IsRunning);
            Assert.Equal(0, manager.QueueStatus.TotalWorksCount);
        }

        [Fact]
        public void Holding_EndedTaskStaysOnlyWhileItsResponseIsAwaited()
        {
            TaskManagerSettings settings = FastSettings();
            settings.ResponseHoldingSeconds = 1;
            // Clearing the type limits and opening the gate in advance lets both tasks finish at
            // once. The one-second holding time then governs removal.
            settings.TasksLimits.Clear();
            TaskManager manager = new(settings);
            TestSampleProbe probe = new();
            probe.Gate.SetResult();

            (_, string notAwaited) = manager.NewTask("TestSample", new TestSampleInput(probe, "dropped"));
            (_, string awaited) = manager.NewTask("TestSample", new TestSampleInput(probe, "held"), 0, true);

            WaitUntil(() => HasEnded(manager, awaited));
            // A task submitted without the holding flag disappears soon after ending, with no
            // collection.
            WaitUntil(() => manager.GetTaskStatusById(notAwaited) == null);
            Assert.Equal(nameof(TaskStates.Done), manager.GetTaskStatusById(awaited).State);
            // A held task that nobody collects is also removed once the holding time passes.
            WaitUntil(() => manager.GetTaskStatusById(awaited) == null, 5000);
        }
    }
}
