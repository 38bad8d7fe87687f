namespace Torvovo.Control;

public static class ControlProtocol
{
    /// <summary>
    /// Compiled into callers as a const; changing it means rebuilding both sides.
    /// </summary>
    public const int Api = 1;
}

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
