using System.Text.Json;

namespace LanviTia;

/// <summary>Guards and state shared by the GPU power, fan and clock files.</summary>
public partial class MainWindow
{
    /// <summary>
    /// A hardware write may go on only while no reconnect, stop or exit happened since the caller
    /// took its snapshot.
    /// </summary>
    private bool LocalHardwareCallerCurrent(int generation, bool stopped) =>
        generation == _miningReconnectGeneration && stopped == _userRequestedStop && !_allowExit;

    /// <summary>Set while the saved recovery state waits for this machine's identity to be confirmed.</summary>
    private bool HardwareRecoveryIdentityPending => _settings.TemplateAuthority?.RecoveryIdentityPending == true;

    private List<int> OcLockedBuses() => _settings.GpuOcLockedBuses ??= new();

    private List<GpuOcSetting> OcLockOwners() => _settings.GpuOcLockOwners ??= new();

    /// <summary>A field of a host snapshot: the exact name first, then its camelCase form.</summary>
    private static JsonElement? ResidentOcField(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || name.Length == 0) return null;
        if (parent.TryGetProperty(name, out var exact)) return exact;
        var camel = char.ToLowerInvariant(name[0]) + name[1..];
        return parent.TryGetProperty(camel, out var value) ? value : null;
    }

    private Task<string?> SendResidentOcAsync(string action, bool enabled) =>
        SendResidentOcAsync(action, new { enabled });

    /// <summary>
    /// Under the control host the host applies overclock changes; null means it accepted them,
    /// otherwise the user-facing reason it did not.
    /// </summary>
    private async Task<string?> SendResidentOcAsync(string action, object payload)
    {
        try
        {
            await HostSendAsync(action, TimeSpan.FromMinutes(2), payload);
            await RequestHostStateRefreshAsync(includeOptional: true);
            return null;
        }
        catch (Exception error)
        {
            return ResidentActionFailure(error);
        }
    }

    /// <summary>This client and its live helper processes, which a miner cleanup must leave alone.</summary>
    private bool IsOwnedRootAlive(int pid) =>
        pid == Environment.ProcessId
        || pid == Volatile.Read(ref _idleHeartbeatPid)
        || pid == Volatile.Read(ref _faultHeartbeatPid)
        || pid == Volatile.Read(ref _updateDownloadPid)
        || pid == Volatile.Read(ref _componentCheckPid);

    /// <summary>The start-up check for miners left from before a reboot runs until start-up is over.</summary>
    private bool ShouldContinueStartupMiningRecovery() => _startupHardwareRecoveryPending && !_allowExit;

    private Task StopNetbarMinerProcessAsync()
    {
        var set = _netbarStopSet;
        if (set == null) return Task.CompletedTask;
        return Task.Run(() =>
        {
            set.Refresh();
            set.KillAll(error => AppendLog(FailUi("Stopping the miner failed", "结束挖矿程序失败", error)));
        });
    }
}
