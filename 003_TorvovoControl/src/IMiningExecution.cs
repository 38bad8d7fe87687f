namespace Torvovo.Control;

/// <summary>One owned child process: the miner, the idle heartbeat or a helper run.</summary>
public interface IMiningExecution : IAsyncDisposable
{
    int? Pid { get; }
    bool IsAlive { get; }
    /// <summary>Starts the plan; each output line goes to output with true for stderr.</summary>
    Task StartAsync(LaunchPlan plan, Action<string, bool> output, CancellationToken cancellation);
    /// <summary>Ends the process and its children and waits for the exit.</summary>
    Task StopAsync(CancellationToken cancellation);
}
