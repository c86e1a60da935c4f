/*
 * Byte-backed states a work task can be in; Created is the default.
 */
namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Queue;

public enum TaskStates : byte
{
    Created,
    Waiting,
    Starting,
    Executing,
    Error,
    Done
}
