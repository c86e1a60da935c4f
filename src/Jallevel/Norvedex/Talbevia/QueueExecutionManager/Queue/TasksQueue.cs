/*
 * Keeps every work task in one list whatever its state, and offers filtering, counting, priority
 * changes and sorting by the tasks' own ordering. The list itself is not locked; only single tasks
 * are locked during removal and priority changes.
 */
namespace Jallevel.Norvedex.Talbevia.QueueExecutionManager.Queue
{
    internal sealed class TasksQueue
    {
        private readonly List<WorkTask> _tasks = new();

        internal IEnumerable<WorkTask> GetTasks(Func<WorkTask, bool> predicate = null)
        {
            // Returns null rather than an empty sequence when there are no tasks; otherwise
            // returns a lazy filter over the live list.
            if (_tasks.Count <= 0) return null;
            return _tasks.Where(x => predicate?.Invoke(x) ?? true);
        }

        internal void DropTaskById(string guid)
        {
            // Ids are compared as strings in the default hyphenated Guid format.
            var task = _tasks.FirstOrDefault(x => x.Id.ToString() == guid);
            if (task == null) return;
            lock (task) _tasks.Remove(task);
        }

        internal void Add(WorkTask task)
        {
            _tasks.Add(task);
        }

        internal void SetTaskPriority(string id, int newPriority)
        {
            if (_tasks.FirstOrDefault(x => x.Id.ToString() == id) is not { } task) return;
            lock (task) task.Priority = newPriority;
        }

        internal int Count => _tasks.Count;

        internal int ExecutingCount => _tasks.Count(x => x is { State: TaskStates.Executing or TaskStates.Starting });

        /// <summary>
        /// Counts tasks per type name after filtering; e.g. types A, A, B with no predicate give
        /// {A: 2, B: 1}.
        /// </summary>
        internal Dictionary<string, int> CountByNames(Func<WorkTask, bool> predicate = null) =>
            _tasks
                .Where(x => predicate?.Invoke(x) ?? true)
                .Select(x => x.TaskTypeName)
                .Distinct()
                .ToDictionary(taskType => taskType, taskType => _tasks.Count(x => x.TaskTypeName == taskType && (predicate?.Invoke(x) ?? true)));

        /// <summary>
        /// Uses WorkTask.CompareTo: higher priority first, and within equal priority the older task
        /// first.
        /// </summary>
        internal void Sort() => _tasks.Sort();

        internal List<Tools.Status.WorkTaskStatus> AllTasksStatuses => _tasks.Select(x => x.Status).ToList();

        internal Tools.Status.WorkTaskStatus GetTaskStatus(string guid) => _tasks.FirstOrDefault(x => x.Id.ToString() == guid)?.Status;
    }
}
