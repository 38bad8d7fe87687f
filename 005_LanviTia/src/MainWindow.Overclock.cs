using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace LanviTia;

/// <summary>
/// The overclock members the window files call (issue 13): OC state and ownership, the helper
/// query and writes, clock caps, cloud OC bookkeeping and the switch-off reset.
/// </summary>
public partial class MainWindow
{
    private bool _cloudOcOwnsHardware;
    private JsonElement? _residentOc;

    /// <summary>Paused-trial and pending-lock entries recorded without a card identity.</summary>
    private static string OwnerId => "";

    /// <summary>Smart OS overclock is chosen; the UI shows it even while OC is switched off.</summary>
    private bool SmartOcShown() => _settings.SmartOc?.Enabled == true;

    /// <summary>Smart OS overclock owns the clocks: chosen, and the OC master switch is on.</summary>
    private bool SmartOcOn() => SmartOcShown() && OcMasterOn();

    /// <summary>
    /// True while cloud OC owns power, fan and clocks: its profile is published or its recovery
    /// record is still open (under the control host, as the host reports). When ownership
    /// changes, the manual controls are re-enabled or locked on the next dispatcher turn.
    /// </summary>
    private bool SyncCloudOcHardwareOwnership()
    {
        bool owned = IsControlHostUi
            ? _residentOc is { } oc && ResidentOcField(oc, "oc") is { } snapshot
                && (ResidentOcFlag("CloudActive", snapshot) || ResidentOcFlag("RecoveryPending", snapshot))
            : _cloudOcActive || _settings.CloudOcRecovery != null;
        if (owned != _cloudOcOwnsHardware)
        {
            _cloudOcOwnsHardware = owned;
            Dispatcher.BeginInvoke(UpdatePerformanceControlsEnabled);
        }
        return owned;
    }

    /// <summary>The host's overclock projection ({ oc, hardware }) from an optional refresh.</summary>
    private void ApplyResidentOcProjection(JsonElement projection)
    {
        _residentOc = projection.Clone();
        SyncCloudOcHardwareOwnership();
        RefreshOcUi();
    }

    /// <summary>
    /// Saves the overclock state. With report a failure is logged; with checkCloudRecovery the
    /// cloud ownership follows the saved recovery record.
    /// </summary>
    private bool PersistOcState(bool report = true, bool checkCloudRecovery = true)
    {
        bool saved;
        try { saved = SaveSettings(_settings); }
        catch (Exception ex)
        {
            saved = false;
            if (report) AppendLog(FailUi("Overclock state could not be saved", "超频状态没能保存", ex));
        }
        if (checkCloudRecovery) SyncCloudOcHardwareOwnership();
        return saved;
    }

    private void RefreshOcUi()
    {
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(RefreshOcUi); return; }
        bool smart = SmartOcShown();
        _loadingOcUi = true;
        try
        {
            if (OcAdvancedToggle != null && !IsControlHostUi && !smart) OcAdvancedToggle.IsChecked = _settings.OcAdvancedEnabled;
        }
        finally { _loadingOcUi = false; }
        if (SmartOcBody != null) SmartOcBody.Visibility = smart ? Visibility.Visible : Visibility.Collapsed;
        foreach (var row in _gpuTuningRows) row.SmartMasked = smart;
        UpdateGpuTuningStatuses();
        UpdatePerformanceControlsEnabled();
    }

    /// <summary>Runs the overclock helper once and reads its result line.</summary>
    private async Task<OcHelperClient.Outcome> RunOcHelperAsync(params string[] args)
    {
        var helper = ResolveToolPath(OcHelperProtocol.Executable);
        var run = await Task.Run(() => GpuService.RunProcessCapture(helper, args, (int)OcHelperClient.DefaultTimeout.TotalMilliseconds));
        var outcome = OcHelperClient.ParseOutcome(run.Output, run.ExitCode);
        outcome.TimedOut = run.Error == "timeout";
        return outcome;
    }

    /// <summary>Reads every card's offsets through the helper into _ocLastQuery.</summary>
    private async Task<OcHelperClient.Outcome> RefreshOcQueryAsync()
    {
        var outcome = await RunOcHelperAsync("query");
        if (outcome.Ok)
        {
            _ocLastQuery = outcome.Data?.Gpus ?? new();
            _ocLastQueryError = null;
            foreach (var g in _ocLastQuery.Where(g => g.BusKnown && !string.IsNullOrWhiteSpace(g.Uuid)))
                _busUuid[g.BusId] = g.Uuid;
        }
        else _ocLastQueryError = outcome.Error;
        return outcome;
    }

    /// <summary>Reads the lockable clocks and merges them into _ocClockCaps, keyed by bus.</summary>
    private async Task RefreshOcClockCapsAsync()
    {
        var fresh = await Task.Run(GpuClockLock.Query);
        var uuids = await LocalGpuUuidsByBusAsync();
        foreach (var bus in fresh.Keys.ToList())
            if (uuids.TryGetValue(bus, out var uuid) && GpuService.IsPhysicalGpuUuid(uuid))
                fresh[bus] = fresh[bus] with { Uuid = uuid };
        _ocClockCaps = GpuClockLock.Merge(_ocClockCaps, fresh);
    }

    private async Task<GpuRecoveryInventory> ReadOcRecoveryInventoryAsync() =>
        await GpuRecoveryInventory.ReadNativeAsync();

    private static bool IsResetToDefaults(IReadOnlyList<OcChange> changes) =>
        changes.Count > 0 && changes.All(c => c.IsDefault);

    private static List<GpuOcSetting> ResidentOcChanges(IReadOnlyList<OcChange> changes) =>
        changes.Select(c => c.ToSetting()).ToList();

    /// <summary>
    /// An explicit local or fleet reset may recover cloud clocks while no cloud run is live and
    /// the recovery record says clocks may hold cloud values.
    /// </summary>
    internal bool CanExplicitlyRecoverCloudClocks() =>
        !IsControlHostUi && !_cloudOcActive && _settings.CloudOcRecovery is { } journal
        && journal.RecoveryKind is CloudOcRecoveryKind.Clocks or CloudOcRecoveryKind.Active or CloudOcRecoveryKind.ResetPending;

    /// <summary>Cloud requests always write; others only while cloud OC does not own the cards,
    /// or as an explicit reset that recovers cloud clocks.</summary>
    private bool OcRequestMayWrite(string origin, bool explicitLocalReset) =>
        origin == "cloud" || explicitLocalReset && CanExplicitlyRecoverCloudClocks() || !SyncCloudOcHardwareOwnership();

    private void ReportCloudOcIssue(string code, string detail, CloudOcProfile? profile, int? bus = null)
    {
        _cloudOcIssue = new CloudOcIssue(code, profile?.Revision ?? _cloudOcRevision, bus);
        RecordClientFault("cloud-oc-apply", "cloud_oc_" + code, bus is { } b ? $"Bus: {b}\n{detail}" : detail);
        KickFleetReport();
    }

    /// <summary>The recovery record moves to its resetting phase before the defaults are written.</summary>
    private void MarkCloudOcResetStarted()
    {
        if (_settings.CloudOcRecovery is not { } journal) return;
        journal.Phase = journal.ClocksStarted ? "resetting" : "resetting_power_fan";
        if (!PersistOcState(report: false)) _cloudOcStatus = "reset_pending";
    }

    private static T CopyCloudOcValue<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    /// <summary>The failure code of a cloud OC read, or null when the answer may be read.</summary>
    private static string? CloudOcResponseFailure(FleetClient.Result result)
    {
        if (result.IsOk) return null;
        if (result.Status == 0) return "cloud_oc_unreachable";
        if (result.Status is 401 or 403) return "cloud_oc_unauthorized";
        if (result.Status == 404) return "cloud_oc_profile_missing";
        return "cloud_oc_http_" + result.Status.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Records the pending default reset: set while a fault is left, cleared on success.</summary>
    private void UpdateOcDefaultResetPending(string? fault)
    {
        _ocDefaultResetPending = fault != null;
        KickFleetReport();
    }

    /// <summary>
    /// Clocks back to factory for <paramref name="why"/> (offsets, locks and any trial); returns
    /// null when done, otherwise the fault or "cancelled".
    /// </summary>
    private async Task<string?> OnOcSwitchTurnedOffAsync(OcResetWhy why)
    {
        if (IsControlHostUi) return await SendResidentOcAsync("oc.reset", new { });
        int generation = _miningReconnectGeneration;
        bool StillCurrent() => why == OcResetWhy.AppExit || generation == _miningReconnectGeneration;
        await _ocGate.WaitAsync();
        try
        {
            var fault = await RestoreOffsetResetAsync(why, StillCurrent);
            if (fault == "cancelled") return fault;
            UpdateOcDefaultResetPending(fault);
            return fault;
        }
        finally
        {
            _ocGate.Release();
            RefreshOcUi();
        }
    }
}
