/*
 * Represents one unit of queued work with its identity, type name, priority, state, optional
 * executor, thread and input data, plus a history of state changes. SetState changes state,
 * records history and passes errored tasks to the error logger. Status turns all of this into a
 * WorkTaskStatus snapshot, and CompareTo orders tasks by priority and then by age.
 */
namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;

using QueueExecutionManagerInterfaces;
using Tools.Status;
using Tools.Logging;
using Tools.Globals;

internal sealed class WorkTask : IComparable<WorkTask>
{
    internal Guid Id { get; }
    internal TaskStates State { get; private set; }
    internal int Priority { get; set; }
    internal bool IsResponseRequired { get; }
    private DateTime CreatedAt { get; }
    internal DateTime UpdatedAt { get; private set; }

    internal ExecutionResult? Result { get; set; }
    private List<WorkTaskHistoryEvent> TaskHistory { get; }

    /// <summary>
    /// Timestamp and state change before the history entry is made, so the entry records the new
    /// state; ignoreInHistory skips only the entry, not the timestamp or the error logging.
    /// </summary>
    internal void SetState(TaskStates newState, string? comment = null, bool ignoreInHistory = false)
    {
        UpdatedAt = DateTime.Now;
        State = newState;

        if (State == TaskStates.Error)
        {
            // Not awaited, so SetState returns before the error write finishes.
            Task.Run(() =>
            {
                ErrorTasksLogger.WriteTask(this);
            });
        }

        if (ignoreInHistory)
        {
            return;
        }
        TaskHistory.Add(new WorkTaskHistoryEvent(State.ToString(),
            comment));
    }

    internal string TaskTypeName { get; }
    internal IExecutor? Executor { get; set; }
    internal Thread? ExecutionThread { get; set; }
    internal object? InputData { get; init; }

    internal WorkTask(string taskTypeName, int priority, bool isResponseRequired)
    {
        // Null, empty and whitespace-only names all throw; UpdatedAt keeps its default value until
        // SetState first runs.
        if (string.IsNullOrWhiteSpace(taskTypeName))
        {
            throw new ArgumentNullException(nameof(taskTypeName), 
                        "Передано пустое название задачи. Задача не может быть создана без названия.");
        }
        TaskTypeName = taskTypeName;
        Id = Guid.NewGuid();
        CreatedAt = DateTime.Now;
        State = TaskStates.Created;
        Priority = priority;
        IsResponseRequired = isResponseRequired;
        TaskHistory = new List<WorkTaskHistoryEvent> {
            new(State.ToString(), "Задача создана")
        };
    }
    /// <summary>
    /// Requirement for sorting
    /// </summary>
    /// <param name="other">Other WorkTask</param>
    /// <returns>int: [-1, 0, 1]</returns>
    public int CompareTo(WorkTask? other)
    {
        if (ReferenceEquals(this, other)) return 0;
        if (other is null) return 1;

        if (Priority != other.Priority)
        {
            // Negated so that higher priority comes first: for priorities 5 and 2, 5.CompareTo(2)
            // is 1, which becomes -1 and places 5 before 2. Equal priorities fall back to the
            // earlier CreatedAt first.
            return -Priority.CompareTo(other.Priority);
        }
        return CreatedAt.CompareTo(other.CreatedAt);
    }

    /// <summary>
    /// Built afresh on every read; a history comment "timeout" yields a description ending "
    /// (timeout).", and a blank comment just ends with a period.
    /// </summary>
    internal WorkTaskStatus Status => new()
    {
        Guid = Id.ToString(),
        TypeName = TaskTypeName,
        Priority = Priority,
        CreatedAt = CreatedAt.ToString(Constants.DateTimeToStringFormat),
        UpdatedAt = UpdatedAt.ToString(Constants.DateTimeToStringFormat),
        State = State.ToString(),
        ExecutorStatus = Executor?.GetStatus(),
        IsProcessAlive = ExecutionThread?.IsAlive ?? false,
        History = TaskHistory.Select(x => new WorkTaskHistoryRecord
        {
            DateTime = x.RoseAt.ToString(Constants.DateTimeToStringFormat),
            Description = $"Новый статус: {x.NewState}" +
                          $"{(string.IsNullOrWhiteSpace(x.Comment)?"." : $" ({x.Comment}).")}"
        }).ToList()
    };
}
