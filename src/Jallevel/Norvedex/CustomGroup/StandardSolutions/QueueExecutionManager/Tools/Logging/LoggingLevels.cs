/*
 * Byte-backed logging levels, declared from None through Debug.
 */
namespace Jallevel.Norvedex.CustomGroup.StandardSolutions.QueueExecutionManager.Tools.Logging;

public enum LoggingLevels : byte
{
    None,
    Error,
    Warning,
    Info,
    Debug
}
