using System.Text.Json;

namespace Torvovo.Control;

/// <summary>
/// Carries the fleet's commands to the host's mining, settings and tuning (IHostFleetExecution).
/// Program creates it over the application; its behaviour is written with the application.
/// </summary>
public sealed class HostFleetRuntimeAdapter(ControlApplication application, string clientRoot) : IHostFleetExecution
{
    public bool IsMining => throw new NotImplementedException("host_fleet_runtime_pending");
    public bool CloudOcManaged => throw new NotImplementedException("host_fleet_runtime_pending");
    public bool CanRecoverCloudClocks => throw new NotImplementedException("host_fleet_runtime_pending");
    public string? PayoutIdentity => throw new NotImplementedException("host_fleet_runtime_pending");
    public object BuildClientState() => throw new NotImplementedException("host_fleet_runtime_pending");
    public string? TakeSettingsCommitNotice() => throw new NotImplementedException("host_fleet_runtime_pending");
    public Task<HostFleetActionResult> ExecuteAsync(string operation, JsonElement arguments, CancellationToken cancellation)
        => throw new NotImplementedException("host_fleet_runtime_pending");
}
