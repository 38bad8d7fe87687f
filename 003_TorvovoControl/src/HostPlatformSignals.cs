using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>Netbar activity signals the host reads (games, customer input); supplied by the application.</summary>
public interface IHostNetbarSignals
{
    /// <summary>Whether a program on the avoid list (normalized exe names) runs.</summary>
    bool AvoidRunning(ISet<string> avoidExeLower);
    /// <summary>Seconds since the last keyboard or mouse input.</summary>
    double InputIdleSeconds();
    /// <summary>The highest 3D load programs other than ownedPids put on a GPU; null when unreadable.</summary>
    double? OtherGpu3dPercent(IReadOnlyCollection<int> ownedPids);
}

/// <summary>Machine actions the fleet runtime performs on this platform; supplied by the application.</summary>
public interface IHostFleetPlatform
{
}

/// <summary>Graphics-driver crash evidence and customer presence (NativeHostDriverCrashEvidence).</summary>
public interface IHostDriverCrashEvidence : IDisposable
{
    Task<DriverCrashPolicy.AdapterSnapshot> ReadAdaptersAsync(CancellationToken cancellation);
    Task<HostDriverEvidence> ReadEvidenceAsync(DateTime nowUtc, DateTime zeroSinceUtc, DriverCrashPolicy.AdapterBaseline baseline, CancellationToken cancellation);
    Task<HostCustomerPresence> ReadPresenceAsync(Settings settings, CancellationToken cancellation);
}

/// <summary>The reboot commands a driver crash leads to (NativeHostDriverCrashActions).</summary>
public interface IHostDriverCrashActions
{
    Task<HostSystemCommandResult> ScheduleRebootAsync(CancellationToken cancellation);
    Task<HostSystemCommandResult> AbortRebootAsync(CancellationToken cancellation);
}

/// <summary>What the fleet's commands act on: the host's mining, settings and tuning.</summary>
public interface IHostFleetExecution
{
    bool IsMining { get; }
    bool CloudOcManaged { get; }
    bool CanRecoverCloudClocks { get; }
    string? PayoutIdentity { get; }
    object BuildClientState();
    string? TakeSettingsCommitNotice();
    Task<HostFleetActionResult> ExecuteAsync(string operation, JsonElement arguments, CancellationToken cancellation);
}
