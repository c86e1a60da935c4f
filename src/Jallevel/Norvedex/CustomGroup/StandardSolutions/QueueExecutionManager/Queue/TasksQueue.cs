/*
 * Keeps work tasks in an in-memory list and provides filtering, per-type counts, priority changes,
 * removal, ordering and status snapshots. Id lookups compare Guid.ToString() text with the given
 * string, so ids must use the default lowercase hyphenated format or no task is found.
 */
namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;

using Tools.Status;

internal sealed class TasksQueue
{
    private readonly List<WorkTask> _tasks = new List<WorkTask>();

    /// <summary>
    /// Returns null, not an empty sequence, when the list is empty; a null predicate keeps every
    /// task.
    /// </summary>
    internal IEnumerable<WorkTask> GetTasks(Func<WorkTask, bool>? predicate = null) 
        => _tasks.Count <= 0 ? null : _tasks.Where(x => predicate?.Invoke(x)?? true);
    internal void DropTaskById(string guid)
    {
        WorkTask task = _tasks.FirstOrDefault(x => x.Id.ToString() == guid);
        if (task == null)
        {
            return;
        }

        lock (task)
        {
            _tasks.Remove(task);
        }
    }

    internal void Add(WorkTask task) => _tasks.Add(task);

    internal void SetTaskPriority(string id, int newPriority)
    {
        WorkTask task = _tasks.FirstOrDefault(x => x.Id.ToString() == id);
        if (task == null)
        {
            return;
        }

        lock (task)
        {
            task.Priority = newPriority;
        }
    }

    internal int Count => _tasks.Count;

    internal int ExecutingCount => _tasks.Count(x => x?.State is TaskStates.Starting or TaskStates.Executing);
    /// <summary>
    /// Maps each type name found among matching tasks to the number of matching tasks with that
    /// name, e.g. types A, A, B give {A: 2, B: 1}.
    /// </summary>
    internal Dictionary<string, int> CountByNames(Func<WorkTask, bool>? predicate = null) => _tasks.
        Where(x => predicate?.Invoke(x) ?? true).
        Select(x => x.TaskTypeName).
        Distinct().
        ToDictionary(taskType => taskType,
            taskType => _tasks.Count(x => x.TaskTypeName == taskType && (predicate?.Invoke(x) ?? true)));
    /// <summary>
    /// Uses WorkTask.CompareTo, so the highest priority comes first.
    /// </summary>
    internal void Sort() => _tasks.Sort();

    internal List<WorkTaskStatus> AllTasksStatuses => _tasks.Select(x => x.Status).ToList();

    internal WorkTaskStatus? GetTaskStatus(string guid) => _tasks.
            FirstOrDefault(x => x.Id.ToString() == guid)?.Status;

}
