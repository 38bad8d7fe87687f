using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// Owns the mining pipe actions (mining.start, mining.stop, mining.restart), the startup recovery
/// and the miner's output.
/// </summary>
public sealed class HostMiningCoordinator : IControlDomain
{
    private readonly ControlRuntime _runtime;
    private readonly ControlSettingsOwner _settings;
    private readonly ControlEventJournal _events;
    private readonly ControlHostDiagnostics _diagnostics;
    private readonly HostMiningHealthFacts _health;
    private readonly HostMiningComponent _component;
    private readonly HostIdleHeartbeatService _idleHeartbeat;
    private readonly Action<string, Exception> _fault;
    private ControlMiningSnapshot? _snapshot;
    private HostMiningTelemetry? _telemetry;

    public HostMiningCoordinator(ControlRuntime runtime, ControlSettingsOwner settings, ControlEventJournal events,
        ControlHostDiagnostics diagnostics, HostMiningHealthFacts health, HostMiningComponent component,
        HostIdleHeartbeatService idleHeartbeat, Action<string, Exception> fault)
    {
        _runtime = runtime;
        _settings = settings;
        _events = events;
        _diagnostics = diagnostics;
        _health = health;
        _component = component;
        _idleHeartbeat = idleHeartbeat;
        _fault = fault;
    }

    /// <summary>What the running miner was started with; null while nothing was started.</summary>
    public ControlMiningSnapshot? Snapshot => Volatile.Read(ref _snapshot);
    public string Coin => Snapshot?.Coin ?? "";
    public string Miner => Snapshot?.Miner ?? "";
    /// <summary>The latest per-card readings parsed from the miner's output.</summary>
    public JsonElement? Metrics => Volatile.Read(ref _telemetry)?.Metrics;
    public DateTimeOffset? MetricsAt => Volatile.Read(ref _telemetry)?.ObservedAt;

    public bool CanHandle(string action) => action is "mining.start" or "mining.stop" or "mining.restart";
    public Task StartAsync(CancellationToken hostLifetime) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    Task<ControlResponse> IControlDomain.HandleAsync(ControlRequest request, CancellationToken cancellation) => HandleAsync(request, cancellation);

    public Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation,
        Func<bool>? stillCurrent = null, Func<LaunchPlan, Action<string, bool>, CancellationToken, Task>? start = null)
        => throw new NotImplementedException("host_mining_coordinator_pending");

    public Task<RuntimeSnapshot> RecoverAsync(CancellationToken cancellation) => throw new NotImplementedException("host_mining_coordinator_pending");

    public void CompleteStartupDecision() => throw new NotImplementedException("host_mining_coordinator_pending");

    public void ValidateComponent() => throw new NotImplementedException("host_mining_coordinator_pending");

    public void Output(string line, bool error) => throw new NotImplementedException("host_mining_coordinator_pending");

    public LaunchPlan IdleHeartbeatPlan() => throw new NotImplementedException("host_mining_coordinator_pending");
}
