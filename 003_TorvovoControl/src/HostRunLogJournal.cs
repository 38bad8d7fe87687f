namespace Torvovo.Control;

/// <summary>
/// Owns the run log written from the miner's output and the host's events. ControlApplication creates and starts it; its behaviour is written with the
/// application.
/// </summary>
public sealed class HostRunLogJournal : IAsyncDisposable
{
    public Task StartAsync(CancellationToken lifetime) => throw new NotImplementedException("host_run_log_pending");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
