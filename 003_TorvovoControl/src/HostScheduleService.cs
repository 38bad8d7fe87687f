namespace Torvovo.Control;

/// <summary>
/// Owns the mining schedule (timed starts and stops). ControlApplication creates and starts it; its behaviour is written with the
/// application.
/// </summary>
public sealed class HostScheduleService : IAsyncDisposable
{
    public Task StartAsync(CancellationToken lifetime) => throw new NotImplementedException("host_schedule_pending");

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
