namespace Torvovo.Control;

/// <summary>
/// Owns the mining pipe actions (mining.start, mining.stop, mining.restart), the startup recovery
/// and the miner's output. ControlApplication creates it; its behaviour is written with the
/// application.
/// </summary>
public sealed class HostMiningCoordinator
{
    public Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation,
        Func<bool>? stillCurrent = null, Func<LaunchPlan, Action<string, bool>, CancellationToken, Task>? start = null)
        => throw new NotImplementedException("host_mining_coordinator_pending");

    public Task<RuntimeSnapshot> RecoverAsync(CancellationToken cancellation) => throw new NotImplementedException("host_mining_coordinator_pending");

    public void CompleteStartupDecision() => throw new NotImplementedException("host_mining_coordinator_pending");

    public void ValidateComponent() => throw new NotImplementedException("host_mining_coordinator_pending");

    public void Output(string line, bool error) => throw new NotImplementedException("host_mining_coordinator_pending");
}
