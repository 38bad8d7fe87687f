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

    // ---- the GPUs of this machine

    /// <summary>The GPUs as the power query sees them, with the bus taken from the PCI id.</summary>
    private static List<LocalGpu> ReadLocalFanCards() =>
        GpuService.Query().Select(row => new LocalGpu(row.uuid, OcHelperClient.BusFromPciId(row.busId), row.name, "")).ToList();

    private static Task<List<LocalGpu>> LocalGpusAsync() => Task.Run(ReadLocalFanCards);

    /// <summary>The UUID of each GPU by bus; a bus that shows up twice is left out.</summary>
    private static async Task<Dictionary<int, string>> LocalGpuUuidsByBusAsync() =>
        (await LocalGpusAsync())
            .Where(g => g.Bus >= 0)
            .GroupBy(g => g.Bus)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => g.First().Uuid);

    private static LocalGpu ToLocalGpu(GpuTuningRow row) =>
        new(row.Uuid, OcHelperClient.BusFromPciId(row.BusId), row.Name, row.Key);

    /// <summary>Two bus numbers name the same card only when both are known.</summary>
    private static bool PciBusMatches(int bus, int other) => bus >= 0 && bus == other;

    // ---- recovery reports

    private void ReportHardwareRecoveryFault(string area, string code, int? bus, string? detail) =>
        RecordClientFault("hardware-recovery-" + area, code,
            bus is null ? detail : $"bus={bus}" + (string.IsNullOrEmpty(detail) ? "" : "\n" + detail));

    /// <summary>The outcome of a clock recovery goes to the log.</summary>
    private void LogClockRecovery(string message) => AppendLog(message);
}
