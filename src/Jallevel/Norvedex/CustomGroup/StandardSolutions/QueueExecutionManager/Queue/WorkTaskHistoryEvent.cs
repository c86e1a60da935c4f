/*
 * Immutable record of one state change: state name, optional comment and the local time it was
 * created.
 */
namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;

internal class WorkTaskHistoryEvent
{
    internal DateTime RoseAt { get; }
    internal string NewState { get; }
    internal string? Comment { get; }

    internal WorkTaskHistoryEvent(string newState, string? comment = null)
    {
        RoseAt = DateTime.Now;
        NewState = newState;
        Comment = comment;
    }
}
