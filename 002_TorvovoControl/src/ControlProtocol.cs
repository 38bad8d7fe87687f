/*
 * Declares execution states and run intents as separate plain enums.
 */
namespace Torvovo.Control;

public enum ExecutionState
{
    Idle,
    Starting,
    Running,
    Recovering,
    Failed,
    Exited
}

public enum RunIntent
{
    Stopped,
    Running,
    Yielded,
    Resting,
    Exiting
}
