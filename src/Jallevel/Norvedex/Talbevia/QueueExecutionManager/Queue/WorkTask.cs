/*
 * Represents one queued task: its type name, priority, input, executor and thread. Each state
 * change is time-stamped and appended to a history list. Tasks order themselves for the queue's
 * sort and build a status snapshot on demand for reporting.
 */
using Jallevel.Norvedex.Talbevia.QueueExecutionManager.Tools.Globals;
using Jallevel.Norvedex.Talbevia.QueueExecutionManagerInterfaces;

namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue
{
    internal sealed class WorkTask : IComparable<WorkTask>
    {
        internal Guid Id { get; }

        internal int Priority { get; set; }

        internal bool IsResponseRequired { get; }

        private DateTime CreatedAt { get; }

        internal DateTime UpdatedAt { get; private set; }

        internal ExecutionResult Result { get; set; }

        private List<WorkTaskHistoryEvent> TaskHistory { get; }

        internal TaskStates State { get; private set; }

        /// <summary>
        /// Every call refreshes UpdatedAt and the state. Moving to Error also starts a background
        /// write of the task to the error log without awaiting it. The history entry is skipped
        /// only when ignoreInHistory is set.
        /// </summary>
        internal void SetState(TaskStates newState, string comment = null, bool ignoreInHistory = false)
        {
            UpdatedAt = DateTime.Now;
            State = newState;
            if (State == TaskStates.Error) Task.Run(() => { Tools.Logging.ErrorTasksLogger.WriteTask(this); });
            if (ignoreInHistory) return;
            TaskHistory.Add(new WorkTaskHistoryEvent(State.ToString(), comment));
        }

        internal string TaskTypeName { get; }

        internal IExecutor Executor { get; set; }

        internal Thread ExecutionThread { get; set; }

        internal object InputData { get; init; }

        internal WorkTask(string taskTypeName, int priority, bool isResponseRequired)
        {
            // A null, empty or whitespace name throws, so TaskTypeName is never blank.
            if (string.IsNullOrWhiteSpace(taskTypeName))
                throw new ArgumentNullException(nameof(taskTypeName), "Передано пустое название задачи. Задача не может быть создана без названия.");
            TaskTypeName = taskTypeName;
            Id = Guid.NewGuid();
            CreatedAt = DateTime.Now;
            State = TaskStates.Created;
            Priority = priority;
            IsResponseRequired = isResponseRequired;
            TaskHistory = new List<WorkTaskHistoryEvent> { new(State.ToString(), "Задача создана") };
        }

        public int CompareTo(WorkTask other)
        {
            if (ReferenceEquals(this, other)) return 0;
            if (other is null) return 1;
            // The result is negated so that higher priority sorts first. For example, priorities 5
            // and 3 give -(1) = -1, placing 5 ahead. Equal priorities fall back to creation time,
            // earlier first.
            if (Priority != other.Priority) return -Priority.CompareTo(other.Priority);
            return CreatedAt.CompareTo(other.CreatedAt);
        }

        /// <summary>
        /// Builds a fresh snapshot on each read. UpdatedAt shows the default DateTime until the
        /// first SetState call. ExecutorStatus is null when there is no executor, and
        /// IsProcessAlive is false when there is no thread.
        /// </summary>
        internal Tools.Status.WorkTaskStatus Status => new()
        {
            Guid = Id.ToString(),
            TypeName = TaskTypeName,
            Priority = Priority,
            CreatedAt = CreatedAt.ToString(Constants.DateTimeToStringFormat),
            UpdatedAt = UpdatedAt.ToString(Constants.DateTimeToStringFormat),
            State = State.ToString(),
            ExecutorStatus = Executor?.GetStatus(),
            IsProcessAlive = ExecutionThread?.IsAlive ?? false,
            History = TaskHistory.Select(x => new Tools.Status.WorkTaskHistoryRecord
            {
                DateTime = x.RoseAt.ToString(Constants.DateTimeToStringFormat),
                Description = "Новый статус: " + x.NewState + (string.IsNullOrWhiteSpace(x.Comment) ? "." : $" ({x.Comment}).")
            }).ToList()
        };
    }

    internal class WorkTaskHistoryEvent
    {
        internal DateTime RoseAt { get; }
        internal string NewState { get; }
        internal string Comment { get; }

        internal WorkTaskHistoryEvent(string newState, string comment = null)
        {
            // The timestamp is taken at construction, so each history time is the moment SetState
            // or the task constructor created the entry.
            RoseAt = DateTime.Now;
            NewState = newState;
            Comment = comment;
        }
    }
}
