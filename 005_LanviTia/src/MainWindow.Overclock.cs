using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanviTia;

/// <summary>
/// The overclock members the window files call: OC state and ownership, the helper
/// query and writes, clock caps, cloud OC bookkeeping and the switch-off reset.
/// </summary>
public partial class MainWindow
{
    private bool _cloudOcOwnsHardware;
    private JsonElement? _residentOc;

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

    /// <summary>
    /// Reads every card's offsets into _ocLastQuery: through the helper, or under the control
    /// host from its hardware readback (oc.read), which never touches the cards from here.
    /// </summary>
    private async Task<OcHelperClient.Outcome> RefreshOcQueryAsync()
    {
        var outcome = IsControlHostUi ? await ResidentOcQueryAsync() : await RunOcHelperAsync("query");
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

    /// <summary>The host's offset readback (hardware.Offsets) in the helper's query form.</summary>
    private async Task<OcHelperClient.Outcome> ResidentOcQueryAsync()
    {
        try { await RefreshResidentGpuReadbackAsync(); }
        catch (Exception ex) { return new OcHelperClient.Outcome { Ok = false, Error = ex.Message }; }
        if (_residentOc is not { } projection || ResidentOcField(projection, "hardware") is not { ValueKind: JsonValueKind.Object } hardware
            || ResidentOcField(hardware, "Offsets") is not { ValueKind: JsonValueKind.Array } offsets)
            return new OcHelperClient.Outcome { Ok = false, Error = "oc_readback_unavailable" };
        OcHelperClient.ClockDelta Delta(JsonElement card, string cur, string editable, string min, string max) => new()
        {
            Found = ResidentOcField(card, cur) is { ValueKind: JsonValueKind.Number },
            Editable = ResidentOcFlag(editable, card),
            CurMHz = (int)ResidentOcNumber(cur, card),
            MinMHz = (int)ResidentOcNumber(min, card),
            MaxMHz = (int)ResidentOcNumber(max, card),
        };
        var gpus = offsets.EnumerateArray().Select(card =>
        {
            var bus = (int)ResidentOcNumber("Bus", card);
            var core = Delta(card, "Core", "CoreEditable", "CoreMin", "CoreMax");
            var mem = Delta(card, "Memory", "MemoryEditable", "MemoryMin", "MemoryMax");
            return new OcHelperClient.GpuInfo
            {
                PciId = $"00000000:{bus:X2}:00.0",
                Name = ResidentOcField(card, "Name") is { ValueKind: JsonValueKind.String } n ? n.GetString() ?? "" : "",
                Vendor = "NVIDIA",
                OC = new OcHelperClient.OcInfo { Editable = core.Editable || mem.Editable, Core = core, Mem = mem },
            };
        }).ToList();
        return new OcHelperClient.Outcome { Ok = true, Data = new OcHelperClient.OutcomeData { Ok = true, Gpus = gpus } };
    }

    /// <summary>Reads the lockable clocks and merges them into _ocClockCaps, keyed by bus.</summary>
    private async Task RefreshOcClockCapsAsync()
    {
        if (IsControlHostUi)
        {
            if (_residentOc is { } projection && ResidentOcField(projection, "hardware") is { ValueKind: JsonValueKind.Object } hardware
                && ResidentOcField(hardware, "ClockCapabilities") is { ValueKind: JsonValueKind.Object } hostCaps)
                _ocClockCaps = hostCaps.Deserialize<Dictionary<int, GpuClockCaps>>() ?? new();
            return;
        }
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
    /// <summary>The caller's argument order of <see cref="ApplyOcChangeRevisionedAsync"/>: (error, detail), error null when applied.</summary>
    internal async Task<(string, string)> ApplyOcAsync(IReadOnlyList<OcChange> changes, string origin,
        IReadOnlyList<GpuOcSetting>? previousOverride, Func<bool>? shouldContinue, Func<bool>? prepareCloudClockStage)
    {
        var (status, detail) = await ApplyOcChangeRevisionedAsync(changes, origin, shouldContinue, prepareCloudClockStage, previousOverride);
        return (status, detail);
    }

    /// <summary>All-default changes under the OC gate: the factory reset.</summary>
    private Task<(string, string)> ResetOcToDefaultsLockedAsync(IReadOnlyList<OcChange> changes, string origin, Func<bool>? shouldContinue) =>
        ResetOcToFactoryAsync(changes, origin, shouldContinue);

    private static OcChange ToOcChange(GpuOcSetting g) => new(g.Bus,
        g.CoreSet ? g.CoreMHz : null, g.MemSet ? g.MemMHz : null,
        g.CoreLockSet ? g.CoreLockMHz : null, g.MemLockSet ? g.MemLockMHz : null);

    /// <summary>
    /// Applies changes with _ocGate held. Local, fleet and smart values start a trial (saved
    /// before any write) that a running trial gives way to; cloud values are written under the
    /// cloud recovery record. Offsets are written now, clock locks only while mining (mining
    /// start applies them otherwise). A rejected write rolls the trial back.
    /// </summary>
    private async Task<(string, string)> ApplyOcLockedAsync(IReadOnlyList<OcChange> changes, string origin,
        IReadOnlyList<GpuOcSetting>? previousOverride, Func<bool>? shouldContinue)
    {
        bool Cancelled() => shouldContinue?.Invoke() == false;
        var cards = await LocalGpusAsync();
        if (Cancelled()) return ("cancelled", "");
        var requested = new List<GpuOcSetting>();
        foreach (var change in changes)
        {
            var onBus = cards.Where(c => c.Bus == change.Bus).Take(2).ToArray();
            if (onBus.Length != 1) return ("hardware_changed", $"bus {change.Bus}");
            var setting = change.ToSetting();
            setting.Name = onBus[0].Name;
            setting.Uuid = onBus[0].Uuid;
            requested.Add(setting);
        }
        bool cloud = origin == "cloud";
        if (cloud)
        {
            if (_settings.CloudOcRecovery is not { } journal) return ("save_pending", "");
            journal.ClocksStarted = true;
            journal.Phase = "clock_applying";
            if (!PersistOcState(report: false)) return ("save_pending", "");
        }
        else
        {
            if (_settings.GpuOcTrial is { } running)
            {
                var classified = OcTrialPolicy.Supersede(running,
                    requested.Select(g => new OcDomains(g.Bus, g.CoreSet, g.MemSet, g.CoreLockSet, g.MemLockSet)));
                await RollbackOcTrialLockedAsync(running, "replaced by new parameters", "被新的参数替换", null, false, false, shouldContinue, false);
                if (Cancelled()) return ("cancelled", "");
                if (_settings.GpuOcTrial != null) return ("reset_pending", "");
                _settings.GpuOcKnownGood = OcTrialPolicy.RemoveDomains(_settings.GpuOcKnownGood, classified.ForgetFromKnownGood);
                requested = OcTrialPolicy.Merge(classified.CarryOver, requested);
            }
            var previous = previousOverride?.Select(g => g.Clone()).ToList()
                ?? (_settings.GpuOcKnownGood ?? new()).Where(g => requested.Any(r => r.Bus == g.Bus)).Select(g => g.Clone()).ToList();
            _settings.GpuOcWatch = null;
            _settings.GpuOcTrial = OcTrialPolicy.Start(requested, previous, cards.Count, DateTime.UtcNow, origin);
            if (!PersistOcState(false))
            {
                _settings.GpuOcTrial = null;
                return ("save_pending", "");
            }
            _ocTrialWatch.Reset();
        }
        var offsets = requested.Where(g => g.AnyOffsetSet).Select(g =>
        {
            var only = g.Clone();
            only.CoreLockSet = only.MemLockSet = false;
            return only;
        }).ToList();
        var failures = await WriteOcTargetsWithBusAsync(offsets, shouldContinue);
        if (Cancelled()) return ("cancelled", "");
        if (_isMining)
            foreach (var g in requested.Where(g => g.AnyLockSet && failures.All(f => f.Item1 != g.Bus)))
            {
                var err = await ApplyClockLocksAsync(g.Bus, g.CoreLockSet ? g.CoreLockMHz : null, g.MemLockSet ? g.MemLockMHz : null, shouldContinue, g.Uuid);
                if (err == "cancelled") return ("cancelled", "");
                if (err != null) failures.Add((g.Bus, err));
            }
        foreach (var g in offsets.Where(g => failures.All(f => f.Item1 != g.Bus))) _ocAppliedThisSession.Add(g.Bus);
        if (cloud && _settings.CloudOcRecovery is { } written)
        {
            foreach (var target in written.Targets.Where(t => requested.Any(r => r.Bus == t.Bus) && failures.All(f => f.Item1 != t.Bus)))
                target.Succeeded = true;
            if (!PersistOcState(report: false)) return ("save_pending", "");
        }
        string detail = string.Join(";", failures.Select(f => $"总线 {f.Item1}:{f.Item2}"));
        if (failures.Count > 0 && !cloud && _settings.GpuOcTrial is { } trial)
            await RollbackOcTrialLockedAsync(trial, "the driver rejected the new parameters", "驱动没接受新的参数", null, true, true, shouldContinue, true);
        KickFleetReport();
        RefreshOcUi();
        if (failures.Count > 0) return (Txt("Some cards did not take the clocks: " + OcTextEn.Translate(detail), "部分显卡没接受频率:" + detail), detail);
        return (null!, cloud ? "" : Txt($"Trial started ({_settings.GpuOcTrial?.Minutes} min of mining).", $"已开始试用({_settings.GpuOcTrial?.Minutes} 分钟挖矿)。"));
    }

    /// <summary>
    /// Writes the trial's restore targets (its previous values, or defaults) and ends it; the
    /// trial stays set (RollbackPending) when the driver refuses, so the rollback is retried.
    /// </summary>
    private async Task RollbackOcTrialLockedAsync(OcTrialRecord trial, string reasonEn, string reasonZh,
        bool? defaults, bool failed, bool log, Func<bool>? shouldContinue, bool releaseLocks)
    {
        trial.RollbackPending = true;
        trial.RollbackReason = reasonEn;
        if (!PersistOcState(false)) return;
        var restore = OcTrialPolicy.RestoreTargets(trial, defaults);
        var failures = await WriteOcTargetsWithBusAsync(restore.Select(t =>
        {
            var only = t.Clone();
            if (!releaseLocks) only.CoreLockSet = only.MemLockSet = false;
            return only;
        }).Where(t => t.AnySet), shouldContinue);
        if (shouldContinue?.Invoke() == false) return;
        if (failures.Count > 0)
        {
            if (log) AppendLog(Txt("Overclock trial rollback not accepted yet (" + reasonEn + "); retried.", "超频试用撤回暂未被驱动接受(" + reasonZh + "),稍后重试。"));
            return;
        }
        _settings.GpuOcTrial = null;
        _settings.GpuOcLastRollback = reasonEn;
        if (!PersistOcState(false))
        {
            _settings.GpuOcTrial = trial;
            return;
        }
        _ocTrialWatch.Reset();
        if (failed) RecordClientFault("oc-trial", OcFailurePresentation.ClassifyRollback(reasonEn), reasonEn);
        if (log) AppendLog(Txt("Overclock trial rolled back: " + reasonEn + ".", "超频试用已撤回:" + reasonZh + "。"));
        KickFleetReport();
    }

    /// <summary>
    /// Writes offsets through the helper and clock locks through nvidia-smi, card by card; the
    /// failures come back by bus. A bus is recorded as holding offsets before a nonzero write.
    /// </summary>
    private async Task<List<(int, string)>> WriteOcTargetsWithBusAsync(IEnumerable<GpuOcSetting> targets, Func<bool>? shouldContinue)
    {
        var failures = new List<(int, string)>();
        foreach (var target in targets.ToList())
        {
            if (shouldContinue?.Invoke() == false) break;
            if (target.AnyOffsetSet)
            {
                var applied = _settings.GpuOcAppliedBuses ??= new();
                bool nonzero = target.CoreSet && target.CoreMHz != 0 || target.MemSet && target.MemMHz != 0;
                if (nonzero && !applied.Contains(target.Bus))
                {
                    applied.Add(target.Bus);
                    if (!PersistOcState(false))
                    {
                        applied.Remove(target.Bus);
                        failures.Add((target.Bus, "save_pending"));
                        continue;
                    }
                }
                var args = new List<string> { "set", "-bus", target.Bus.ToString(CultureInfo.InvariantCulture) };
                if (target.CoreSet) { args.Add("-core"); args.Add(target.CoreMHz.ToString(CultureInfo.InvariantCulture)); }
                if (target.MemSet) { args.Add("-mem"); args.Add(target.MemMHz.ToString(CultureInfo.InvariantCulture)); }
                var outcome = await RunOcHelperAsync(args.ToArray());
                if (!outcome.Ok)
                {
                    failures.Add((target.Bus, "驱动没接受(" + outcome.Error + ")"));
                    continue;
                }
            }
            if (target.AnyLockSet)
            {
                var err = await ApplyClockLocksAsync(target.Bus, target.CoreLockSet ? target.CoreLockMHz : null,
                    target.MemLockSet ? target.MemLockMHz : null, shouldContinue, string.IsNullOrWhiteSpace(target.Uuid) ? null : target.Uuid);
                if (err != null && err != "cancelled") failures.Add((target.Bus, err));
            }
        }
        return failures;
    }

    /// <summary>
    /// The factory target of one change: each asked offset the driver reports on that bus, and
    /// each asked lock, at 0; named by the card's read name and identity.
    /// </summary>
    private static GpuOcSetting DefaultResetTarget(OcChange change, Dictionary<int, OcHelperClient.GpuInfo> byBus, Dictionary<int, string> identities)
    {
        byBus.TryGetValue(change.Bus, out var info);
        return new GpuOcSetting
        {
            Bus = change.Bus,
            Name = info?.Name ?? "",
            Uuid = identities.GetValueOrDefault(change.Bus) ?? info?.Uuid ?? "",
            CoreSet = change.CoreMHz.HasValue && info?.OC.Core.Found == true,
            MemSet = change.MemMHz.HasValue && info?.OC.Mem.Found == true,
            CoreLockSet = change.CoreLockMHz.HasValue,
            MemLockSet = change.MemLockMHz.HasValue,
        };
    }

    /// <summary>
    /// What brings a recorded offset back to factory: each domain the record sets that still
    /// reads nonzero, at 0. Done when every such domain could be read.
    /// </summary>
    private static (GpuOcSetting, bool) PlanOwnedOffsetReset(GpuOcSetting record, string? name, int? core, int? memory)
    {
        var target = new GpuOcSetting
        {
            Bus = record.Bus,
            Name = name ?? record.Name,
            Uuid = record.Uuid,
            CoreSet = record.CoreSet && core is not null and not 0,
            MemSet = record.MemSet && memory is not null and not 0,
        };
        bool done = name is not null && (!record.CoreSet || core is not null) && (!record.MemSet || memory is not null);
        return (target, done);
    }

    /// <summary>Closes the offset record of a bus that reads back at factory; false when that could not be saved.</summary>
    private bool CompleteOwnedOffsetReset(int bus)
    {
        var applied = _settings.GpuOcAppliedBuses ??= new();
        bool had = applied.Remove(bus);
        if (!PersistOcState(false))
        {
            if (had) applied.Add(bus);
            return false;
        }
        _ocAppliedThisSession.Remove(bus);
        return true;
    }

    private static Task<List<string>> ResetOcDimensionsAsync(List<Func<Task<string?>>> resets) =>
        OcClockLockService.ResetDimensionsAsync(resets!);

    /// <summary>
    /// Releases both clock locks of a bus, then lets <paramref name="forget"/> drop its owners;
    /// the bus stays locked while either step fails.
    /// </summary>
    private async Task<string?> ResetBothClockLocksAsync(int bus, List<int> lockedBuses, Func<bool>? shouldContinue,
        Func<int, Task<string?>> forget, Func<bool> current)
    {
        var uuids = await LocalGpuUuidsByBusAsync();
        if (!current()) return "cancelled";
        if (!uuids.TryGetValue(bus, out var uuid) || string.IsNullOrWhiteSpace(uuid)) return "未能核对显卡身份，频率设置未更改。";
        var errors = await ResetOcDimensionsAsync(new()
        {
            () => Task.Run(() => current() ? GpuClockLock.Apply(uuid, core: true, 0) : "cancelled"),
            () => Task.Run(() => current() ? GpuClockLock.Apply(uuid, core: false, 0) : "cancelled"),
        });
        if (shouldContinue?.Invoke() == false || !current()) return "cancelled";
        if (errors.Count > 0) return string.Join("; ", errors);
        bool wasLocked = lockedBuses.Remove(bus);
        var error = await forget(bus);
        if (error != null && wasLocked && !lockedBuses.Contains(bus)) lockedBuses.Add(bus);
        return error;
    }

    private OcClockDefaultRecoveryService? _clockDefaultRecovery;

    /// <summary>The recovery of clock locks left at non-default values by an earlier run.</summary>
    private OcClockDefaultRecoveryService ClockDefaultRecoveryService() => _clockDefaultRecovery ??= new(
        () => _settings,
        ReadOcRecoveryInventoryAsync,
        (uuid, core, mhz) => GpuClockLock.Apply(uuid, core, mhz)!,
        () => PersistOcState(false),
        fault => ReportHardwareRecoveryFault(fault.Step, fault.Code, fault.Bus, fault.Detail));

    /// <summary>Reads the cards' offsets and lockable clocks, so writes start from the driver's values.</summary>
    private async Task ReadOcFromDriverAsync()
    {
        await RefreshOcQueryAsync();
        await RefreshOcClockCapsAsync();
    }

    /// <summary>
    /// Mining start with advanced overclock: the known-good offsets are written back, and values
    /// of a trial paused at the last stop start their trial again. Null when done, else the reason.
    /// </summary>
    private async Task<string?> ReplayKnownGoodOcAsync(Func<bool>? shouldContinue)
    {
        if (!OcAdvancedOn() || SmartOcOn() || SyncCloudOcHardwareOwnership()) return null;
        await _ocGate.WaitAsync();
        try
        {
            var good = (_settings.GpuOcKnownGood ?? new()).Where(g => g.AnyOffsetSet).Select(g =>
            {
                var only = g.Clone();
                only.CoreLockSet = only.MemLockSet = false;
                return only;
            }).ToList();
            var failures = await WriteOcTargetsWithBusAsync(good, shouldContinue);
            if (shouldContinue?.Invoke() == false) return "cancelled";
            foreach (var g in good.Where(g => failures.All(f => f.Item1 != g.Bus))) _ocAppliedThisSession.Add(g.Bus);
            string? reason = failures.Count == 0 ? null : string.Join(";", failures.Select(f => $"总线 {f.Item1}:{f.Item2}"));
            if (_settings.OcTrialPaused is { Count: > 0 } paused && _settings.GpuOcTrial == null)
            {
                var resumed = paused.Select(ToOcChange).ToList();
                _settings.OcTrialPaused = new();
                var (error, _) = await ApplyOcLockedAsync(resumed, "startup-replay", null, shouldContinue);
                if (error != null && error != "cancelled") reason = reason == null ? error : reason + ";" + error;
            }
            if (reason != null) AppendLog(Txt("Overclock replay: " + OcTextEn.Translate(reason), "超频写回:" + reason));
            return reason;
        }
        finally { _ocGate.Release(); }
    }

    /// <summary>Mining start with manual advanced overclock: driver values, saved offsets, then clock locks.</summary>
    private async Task<string?> ApplyOcForMiningStartAsync()
    {
        if (IsControlHostUi || !OcAdvancedOn() || SmartOcOn()) return null;
        int generation = _miningReconnectGeneration;
        await ReadOcFromDriverAsync();
        var result = await ReplayKnownGoodOcAsync(() => generation == _miningReconnectGeneration);
        await ApplyOcLocksForMiningAsync(generation);
        RefreshOcUi();
        return result;
    }

    /// <summary>A host overclock answer: an optimistic one was saved for the next start.</summary>
    private void PresentDeferredOc(JsonElement? payload)
    {
        if (payload is not { ValueKind: JsonValueKind.Object } projection) return;
        if (ResidentOcFlag("optimistic", projection))
            AppendLog(Txt("Saved; the cards take it when mining next starts.", "已保存,下次开始挖矿时写入显卡。"));
        ApplyResidentOcProjection(projection);
    }
    /// <summary>The fan presets (percent) of the fan boxes; a thermal hand-back snaps to the nearest.</summary>
    internal static readonly int[] FanPresets = [30, 40, 50, 60, 70, 80, 90, 100];

    private void ApplyFanSetting() => _ = ApplyFanToMinerAsync();

    internal Task<FanApplyOutcome> ApplyFanSettingOutcomeAsync() => ApplyFanToMinerAsync();

    /// <summary>The fan write off the UI thread: the per-GPU plan or the shared fan, under the fan gate.</summary>
    private Task<FanApplyOutcome> ApplyFanToMinerCoreAsync(string fan, bool perGpu, List<GpuTuningSetting> savedTuning, int gen, int generation, bool stopped) =>
        new FanApply { Owner = this, FanApplyGeneration = gen, ReconnectGeneration = generation, Stopped = stopped, PerGpu = perGpu, SavedTuning = savedTuning, Fan = fan }.RunAsync();

    /// <summary>Each card's planned fan: "auto" hands an owned fan back, a percent sets it under ownership.</summary>
    private bool ApplyPerGpuFanPlan(List<(int, string)> plan, List<LocalGpu> cards, Func<bool> current) =>
        FanApplyExecution.All(plan, entry =>
        {
            var (bus, fan) = entry;
            if (fan.Equals("auto", StringComparison.OrdinalIgnoreCase) || fan.Length == 0)
                return _ownedFanControls.Restore(cards, bus, (b, cur) => NvapiFanControl.TrySetAutoForBus(b, cur), current);
            return int.TryParse(fan, NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent)
                && _ownedFanControls.ApplyManual(cards, bus, percent, NvapiFanControl.TrySetFanPercentForBus, current);
        });

    /// <summary>Hands every fan this program set back to the driver.</summary>
    private bool RestoreOwnedFans(Func<bool> current) =>
        _ownedFanControls.Restore(ReadLocalFanCards(), null, (bus, cur) => NvapiFanControl.TrySetAutoForBus(bus, cur), current);

    /// <summary>
    /// A power write on a card this program then owns: the card is journaled as owned before
    /// <paramref name="write"/> runs; null when it could not be claimed (stale caller, bad identity).
    /// </summary>
    private T? RunOwnedPowerWrite<T>(string uuid, string busId, Func<bool> current, Func<T> write,
        Func<bool>? secondaryReady, Func<bool>? rollbackSecondary) where T : class
    {
        int bus = OcHelperClient.BusFromPciId(busId);
        if (!_netbarPowerTargets.TryBeginWrite(uuid, bus, current, secondaryReady, rollbackSecondary)) return null;
        return write();
    }

    /// <summary>Writes a tuning row's target watts (the drift watchdog's re-apply).</summary>
    private CommandResult? ApplyGpuTuningRow(GpuTuningRow row) => new GpuPowerLimitWrite
    {
        Owner = this,
        Generation = _miningReconnectGeneration,
        Stopped = _userRequestedStop,
        Row = row,
        Watts = GpuPower.ResolveTargetWatts(row.TargetPercent, row.DefaultPowerW, row.MinPowerW),
    }.Write();

    /// <summary>Sets each listed card's limit; the first failing result, else the last one.</summary>
    private static CommandResult? SetGpuPowerLimitsNow(IEnumerable<GpuPowerLimit> limits)
    {
        CommandResult? last = null;
        foreach (var limit in limits)
        {
            last = GpuPowerExec.Apply(limit);
            if (last is null || last.ExitCode != 0) return last;
        }
        return last;
    }

    /// <summary>The thermal baseline: the card's default limit times the baseline percent.</summary>
    private static (bool, string) SetBasePowerLimit(GpuService.GpuRow row, ThermalSettings cfg) =>
        GpuService.SetGpuPowerLimit(row.idx, row.uuid, (int)Math.Round(row.defW * cfg.BasePowerPct / 100));

    /// <summary>
    /// A cloud target is applied only while the recovery record is this profile's and lists the
    /// target's bus; the record is saved before the write.
    /// </summary>
    private bool PersistCloudOcSelection(CloudOcProfile profile, CloudOcGpu target) =>
        _settings.CloudOcRecovery is { } journal && journal.PolicyKey == profile.PolicyKey
        && journal.Targets.Any(t => t.Bus == target.Bus) && PersistOcState(report: false);

    private void ApplyGpuTuningLanguage(GpuTuningRow row)
    {
        row.Status = row.SupportsPowerLimit ? Txt("Ready", "就绪") : Txt("Read-only", "只读");
        row.NotMiningText = Txt("not mining", "未挖矿");
        row.SmartText = Txt("Smart", "智能");
    }

    /// <summary>Under the control host: the host's hardware readback (oc.read) into the OC projection.</summary>
    private async Task RefreshResidentGpuReadbackAsync()
    {
        var response = await HostSendAsync("oc.read");
        if (response.Payload is { } payload) ApplyResidentOcProjection(payload);
    }

    /// <summary>Tuning rows from the host's power readback (hardware.Power).</summary>
    private List<GpuTuningRow> ResidentGpuTuningRows()
    {
        if (_residentOc is not { } projection || ResidentOcField(projection, "hardware") is not { ValueKind: JsonValueKind.Object } hardware
            || ResidentOcField(hardware, "Power") is not { ValueKind: JsonValueKind.Array } power)
            return new();
        var rows = new List<GpuTuningRow>();
        foreach (var card in power.EnumerateArray())
        {
            double Num(string name) => ResidentOcNumber(name, card);
            string Text(string name) => ResidentOcField(card, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() ?? "" : "";
            bool supports = ResidentOcFlag("supports", card);
            rows.Add(new GpuTuningRow
            {
                Enabled = true,
                Index = (int)Num("idx"),
                Vendor = Text("vendor"),
                Name = Text("name"),
                Uuid = Text("uuid"),
                BusId = Text("busId"),
                CurrentPowerW = Num("drawW"),
                CurrentLimitW = Num("curW"),
                DefaultPowerW = Num("defW"),
                MinPowerW = Num("minW"),
                MaxPowerW = Num("defW"),
                TargetPercent = supports && Num("curW") > 0 && Num("defW") > 0 ? Num("curW") / Num("defW") * 100.0 : 100.0,
                TemperatureC = Num("temp"),
                FanPercent = Num("fan"),
                CoreClockMhz = Num("core"),
                MemoryClockMhz = Num("mem"),
                SupportsPowerLimit = supports,
                Status = supports ? "Ready" : "Read-only",
            });
        }
        return rows.OrderBy(r => r.Index).ToList();
    }

    /// <summary>Power and fan through the host: oc.master, oc.power-defaults or oc.power-fan.</summary>
    private Task ApplyResidentPowerFanAsync(bool master, bool restorePower, bool power, bool fan) =>
        SendHostPowerFanAsync(power, fan, restorePower, master);
    /// <summary>The run-start owner check used by smart OC at the local start: same run, no stop, no exit.</summary>
    private bool LocalHardwareOwnerStillCurrent() => !_allowExit && !_userRequestedStop && _isMining;

    /// <summary>Smart OC is configured: the fleet's parameters or the pool catalog's, marked available.</summary>
    private static bool IsSmartOverclockConfigured() =>
        (SmartOcConfig.Fleet ?? SmartOcConfig.Active) is { Available: true };

    /// <summary>
    /// Why smart OC cannot run on this machine (null when it can): no parameters, no driver
    /// offsets, or no card of a series the parameters name.
    /// </summary>
    private string? SmartOcUnsupportedReason()
    {
        if (!IsSmartOverclockConfigured()) return Txt("Smart OS overclock is paused for now.", "智能OS超频暂时不可用。");
        var cards = (_ocLastQuery ?? new()).Where(g => g.BusKnown).ToList();
        if (cards.Count == 0) return Txt("No GPU reports clock offsets.", "没有显卡报告频率偏移。");
        if (!cards.Any(g => g.OC.Core.Found && g.OC.Core.Editable && SmartOcPreset.For(g.Name) != null))
            return Txt("Smart OS overclock supports RTX 30 / 40 / 50 series cards only.", "智能OS超频只支持 RTX 30 / 40 / 50 系显卡。");
        return null;
    }

    /// <summary>The smart card list follows the helper's last read (with _ocGate held).</summary>
    private async Task SyncSmartOcLockedAsync()
    {
        if (_ocClockCaps.Count == 0) await RefreshOcClockCapsAsync();
        var smart = _settings.SmartOc ??= new SmartOcState();
        var local = (_ocLastQuery ?? new()).Where(g => g.BusKnown && g.OC.Core.Found).Select(g =>
        {
            _ocClockCaps.TryGetValue(g.BusId, out var caps);
            return new SmartOcLocalGpu(g.Uuid, g.BusId, g.Name, g.OC.Core.MinMHz, g.OC.Core.MaxMHz, g.OC.Core.CurMHz, caps?.CoreMinMHz ?? 0);
        }).ToList();
        SmartOcPolicy.Sync(smart, local);
        PersistOcState(false);
    }

    /// <summary>
    /// Writes each smart card's current step (core offset, core and memory lock) as a smart
    /// trial, with _ocGate held; cards already at their step are left. Null when done.
    /// </summary>
    private async Task<string?> ApplySmartLockedAsync(Func<bool> current)
    {
        if (!IsSmartOverclockConfigured()) return Txt("Smart OS overclock is paused for now.", "智能OS超频暂时不可用。");
        if (_isMining && (!SmartOcPreset.SupportsCoin(_sessionCoin) || !SmartOcPreset.SupportsMiner(_sessionMiner)))
            return !SmartOcPreset.SupportsCoin(_sessionCoin) ? SmartOcUnsupportedCoinText(_sessionCoin) : SmartOcUnsupportedMinerText(_sessionMiner);
        var query = await RefreshOcQueryAsync();
        if (!current()) return "cancelled";
        if (!query.Ok) return "读不到显卡驱动:" + query.Error;
        await SyncSmartOcLockedAsync();
        var changes = new List<OcChange>();
        foreach (var card in _settings.SmartOc.Cards)
        {
            var read = _ocLastQuery!.Where(g => g.BusKnown && g.BusId == card.Bus).Take(2).ToList();
            if (read.Count != 1 || !read[0].OC.Core.Found) continue;
            int core = card.Stage == SmartOcStage.GaveUp ? 0 : card.CurrentMHz;
            if (card.Stage != SmartOcStage.Trying && read[0].OC.Core.CurMHz == core) continue;
            _ocClockCaps.TryGetValue(card.Bus, out var caps);
            if (card.MemLockMHz > 0 && (caps == null || !caps.MemClocksMHz.Contains(card.MemLockMHz))) card.MemLockMHz = 0;
            int coreLock = SmartOcPolicy.CoreLockNow(card);
            changes.Add(new OcChange(card.Bus, core, null, coreLock > 0 ? coreLock : null, card.MemLockMHz > 0 ? card.MemLockMHz : null));
        }
        if (changes.Count == 0) { PersistOcState(false); return null; }
        var (error, _) = await ApplyOcLockedAsync(changes, "smart", null, current);
        return error == "cancelled" ? null : error;
    }

    /// <summary>Smart OC's clocks for the running miner, under _ocGate.</summary>
    private async Task<string?> ApplySmartAsync(Func<bool> current)
    {
        await _ocGate.WaitAsync();
        try { return await ApplySmartLockedAsync(current); }
        finally { _ocGate.Release(); RefreshOcUi(); }
    }

    /// <summary>
    /// Smart OS overclock on or off, with the fleet's parameters when given; under the control
    /// host the host switches it (oc.smart).
    /// </summary>
    internal async Task<string?> SetSmartOcAsync(bool enabled, int? targetMHz, IReadOnlyDictionary<int, int>? perCard, string? fleetParams)
    {
        if (IsControlHostUi) return await SendResidentOcAsync("oc.smart", new { enabled, @params = fleetParams });
        if (fleetParams != null)
        {
            if (SmartOcConfig.FromFleetParams(fleetParams) is not { } config) return "smart_parameters_unavailable";
            SmartOcConfig.ConfigureFleet(config);
            _settings.SmartOcFleetParams = fleetParams;
        }
        if (targetMHz is { } target) (_settings.SmartOc ??= new SmartOcState()).TargetMHz = target;
        return await SetSmartOcCoreAsync(enabled, targetMHz, perCard ?? new Dictionary<int, int>());
    }

    /// <summary>The recorded stock clocks of the card on a bus (its UUID when known).</summary>
    private GpuBaseClock? BaseClockOf(int bus) => OcBaseClock.Find(_settings.GpuMiningBase, bus, _busUuid.GetValueOrDefault(bus));

    /// <summary>
    /// A core lock asked as "base + delta" is resolved once the card's stock clock is measured:
    /// it is applied (clamped to the card's range) and its pending entry dropped on success.
    /// </summary>
    private async Task ResolvePendingCoreLocksAsync()
    {
        if (!OcAdvancedOn() || _settings.GpuCoreLockPending is not { Count: > 0 } pending) return;
        foreach (var entry in pending.ToList())
        {
            if (!string.IsNullOrEmpty(entry.Uuid) && !string.Equals(_busUuid.GetValueOrDefault(entry.Bus), entry.Uuid, StringComparison.OrdinalIgnoreCase)) continue;
            if (BaseClockOf(entry.Bus) is not { CoreMHz: > 0 } baseline) continue;
            int clock = baseline.CoreMHz + entry.DeltaMHz;
            if (_ocClockCaps.TryGetValue(entry.Bus, out var caps) && caps.CoreMaxMHz > 0)
                clock = Math.Clamp(clock, caps.CoreMinMHz, caps.CoreMaxMHz);
            var (error, _) = await ApplyOcChangeRevisionedAsync(new[] { new OcChange(entry.Bus, null, null, clock) }, "local");
            if (error != null) continue;
            _settings.GpuCoreLockPending.RemoveAll(p => p.Bus == entry.Bus && p.DeltaMHz == entry.DeltaMHz && p.Uuid == entry.Uuid);
            PersistOcState(false);
        }
    }
    /// <summary>Saves the advanced-offsets preference and mirrors it in the toggle; false when it is unchanged or could not be saved.</summary>
    internal bool CommitAdvancedOcPreference(bool enabled)
    {
        if (_settings.OcAdvancedEnabled == enabled && OcAdvancedToggle?.IsChecked == enabled) return false;
        bool before = _settings.OcAdvancedEnabled;
        _settings.OcAdvancedEnabled = enabled;
        _loadingOcUi = true;
        try { if (OcAdvancedToggle != null) OcAdvancedToggle.IsChecked = enabled; }
        finally { _loadingOcUi = false; }
        if (PersistOcState()) return true;
        _settings.OcAdvancedEnabled = before;
        return false;
    }

    internal CommandResult RunNvidiaSmi(IReadOnlyList<string> args) =>
        RunProcessCapture(GpuService.ResolveNvidiaSmi(), args, 10000);

    /// <summary>A fleet fan change: the fan is applied now; true when it took.</summary>
    internal async Task<bool> ApplyFanSettingAsync() => (await ApplyFanToMinerAsync()).Applied;

    /// <summary>A cloud target names this card: same PCI bus and the same model name.</summary>
    internal static bool CloudOcTargetMatches(CloudOcGpu target, GpuService.GpuRow card) =>
        PciBusMatches(card.bus, target.Bus) && card.name.Equals(target.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A remote command started under <paramref name="session"/> may still credit its outcome: the
    /// same account (a resumed or refreshed copy counts) still speaks for the device, or, started
    /// without a session, still none does.
    /// </summary>
    internal static bool CloudOcSessionStillOwnsDevice(FleetSessionData? session, FleetSessionData? current, string deviceId)
        => session is null
            ? current is null
            : current is not null && current.DeviceUuid == deviceId &&
              string.Equals(current.Username, session.Username, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Before a kernel restart for a cloud profile: any stop in flight finishes and an open cloud
    /// recovery record is reset, so the new profile never lands on top of old cloud values.
    /// </summary>
    internal async Task<string?> CompleteCloudOcFlushAsync(string? expectedPolicyKey)
    {
        if (IsControlHostUi) return null;
        if (!_ocStopTask.IsCompleted) await _ocStopTask;
        if (_settings.CloudOcRecovery is { } journal && (expectedPolicyKey == null || journal.PolicyKey != expectedPolicyKey || !_cloudOcActive))
        {
            _cloudOcActive = false;
            _cloudOcProfile = null;
            MarkCloudOcResetStarted();
            await RestoreCloudOcDefaultsAsync();
        }
        return _settings.CloudOcRecovery == null ? null : "cloud_oc_runtime_reset_pending";
    }

    /// <summary>One card's fan handed back to the driver (its automatic, quiet curve).</summary>
    private sealed record CardFanReset(int Bus)
    {
        public bool RestoreAutoFan() => NvapiFanControl.TrySetAutoForBus(Bus);
    }

    /// <summary>The fleet report of one card's live overclock: offsets, locks, lock ranges, smart step.</summary>
    private static object LiveOcGpu(OcHelperClient.GpuInfo g, Dictionary<int, int> indexByBus,
        Dictionary<int, GpuOcSetting> locks, IReadOnlyDictionary<int, GpuClockCaps> caps, Settings s)
    {
        locks.TryGetValue(g.BusId, out var locked);
        caps.TryGetValue(g.BusId, out var range);
        var smart = s.SmartOc?.Cards.FirstOrDefault(c => c.Bus == g.BusId);
        return new
        {
            bus = g.BusId,
            index = indexByBus.TryGetValue(g.BusId, out var index) ? index : (int?)null,
            name = g.Name,
            core = g.OC.Core.Found ? new { cur = g.OC.Core.CurMHz, min = g.OC.Core.MinMHz, max = g.OC.Core.MaxMHz, editable = g.OC.Core.Editable } : null,
            mem = g.OC.Mem.Found ? new { cur = g.OC.Mem.CurMHz, min = g.OC.Mem.MinMHz, max = g.OC.Mem.MaxMHz, editable = g.OC.Mem.Editable } : null,
            core_lock_mhz = locked?.CoreLockSet == true ? locked.CoreLockMHz : 0,
            mem_lock_mhz = locked?.MemLockSet == true ? locked.MemLockMHz : 0,
            core_lock_min_mhz = range?.CoreMinMHz ?? 0,
            core_lock_max_mhz = range?.CoreMaxMHz ?? 0,
            mem_lock_clocks = range?.MemClocksMHz ?? Array.Empty<int>(),
            smart_current_mhz = smart?.CurrentMHz,
        };
    }

    /// <summary>The last trial rollback for the fleet: its known message, else the reason as recorded.</summary>
    private static string LastRollbackText(string reason, bool english) =>
        OcFailurePresentation.Message(OcFailurePresentation.ClassifyRollback(reason)) is { } text
            ? english ? text.English : text.Chinese
            : reason;
    private static int IndexOfArgument(List<string>? args, string flag) => CoreCli.IndexOf(args, flag);
    private static void RemoveArgumentGroup(List<string>? args, string flag) => CoreCli.RemoveGroup(args, flag);
    private static void InsertArgumentGroup(List<string> args, int at, string flag, string? value) => CoreCli.InsertGroup(args, at, flag, value);

    private static JsonObject? CloneSetupConfig(JsonObject? config) => config?.DeepClone() as JsonObject;

    /// <summary>Smart OC's target and first card's locks, to put back after a failed setup save.</summary>
    private SmartOcPreset? GetSmartOcTripleOrNull() =>
        _settings.SmartOc is { } smart
            ? new SmartOcPreset(smart.TargetMHz, smart.Cards.FirstOrDefault()?.CoreLockMHz ?? 0, smart.Cards.FirstOrDefault()?.MemLockMHz ?? 0)
            : null;

    private void SetSmartOcTriple(SmartOcPreset triple)
    {
        var smart = _settings.SmartOc ??= new SmartOcState();
        smart.TargetMHz = triple.TargetMHz;
        foreach (var card in smart.Cards)
        {
            if (triple.CoreLockMHz > 0) card.CoreLockMHz = triple.CoreLockMHz;
            if (triple.MemLockMHz > 0) card.MemLockMHz = triple.MemLockMHz;
        }
    }

    /// <summary>Leaving smart OC for per-GPU power resets clocks to factory, so it waits for mining to stop.</summary>
    private bool CanSwitchToPerGpuPower(bool smartOc) => !smartOc || !_isMining && !_startingMining;

    private bool HighPerformanceRestartEnabled() => _settings.EnableAutoRestart;

    /// <summary>
    /// Saves what the thermal and power radios ask: the thermal mode, the power mode, smart OC
    /// handed back to factory when asked, and the power guard in the applied policy. False when
    /// it could not be saved (the caller restores the previous state).
    /// </summary>
    private bool ApplySetupIntent(SetupSaveIntent intent)
    {
        _settings.ThermalMode = intent.ThermalAuto ? "auto" : "manual";
        _settings.ManualPowerMode = intent.ManualPowerMode == "manual" || intent.ThermalManualPower ? ManualPowerModePerGpu : ManualPowerModeOneClick;
        if (intent.ResetSmartOcDefaults && _settings.SmartOc is { Enabled: true } smart)
        {
            smart.Enabled = false;
            smart.PendingDefaultReset = true;
        }
        (_settings.SyncPolicy ??= new JsonObject()).SetPath("hw_tune.power_dynamic_guard", intent.ThermalAutoEnabled ? "thermal" : "manual");
        _thermalForceApply = true;
        return PersistOcState();
    }

    /// <summary>The radios follow the saved thermal and power modes.</summary>
    private void SyncSetupControlsFromPolicy()
    {
        _loadingThermalUi = true;
        try
        {
            if (ThermalAutoRadio != null) ThermalAutoRadio.IsChecked = ThermalAutoConfigured();
            if (ThermalManualRadio != null) ThermalManualRadio.IsChecked = !ThermalAutoConfigured();
            SyncManualPowerModeFromSettings();
        }
        finally { _loadingThermalUi = false; }
    }

    /// <summary>
    /// The link's per-card start from the saved baseline while auto link owns power and fan;
    /// null otherwise, so the next tick starts over.
    /// </summary>
    private List<ThermalCardState>? ReadThermalStateFromConfig()
    {
        if (!ThermalOwnsPowerAndFan()) return null;
        var cfg = _settings.ThermalConfig ?? new ThermalSettings();
        return _gpuTuningRows.Where(r => r.SupportsPowerLimit)
            .Select(r => new ThermalCardState { Index = r.Index, PowerPct = cfg.BasePowerPct, FanPct = cfg.BaseFanPct }).ToList();
    }

    /// <summary>The saved power and fan reach the cards: through the host, or locally while mining.</summary>
    private async Task ApplyCurrentSettingsAsync()
    {
        if (IsControlHostUi) { await ApplyResidentPowerFanAsync(false, false, true, true); return; }
        if (!_isMining) return;
        await ApplySavedTuningAsync();
        await ApplyFanToMinerAsync();
    }

    /// <summary>The thermal rules are checked against the machine's power floor; an interactive check shows why.</summary>
    private bool ValidateThermalPolicy(bool interactive)
    {
        var bad = ThermalLinkPolicy.Validate(_settings.ThermalConfig ?? new ThermalSettings(), out _, MachineMinPowerPct());
        if (bad != null && interactive)
        {
            if (ThermalErrorText != null) ThermalErrorText.Text = bad;
            AppendLog(Txt("Thermal link: " + bad, "温度联动:" + bad));
        }
        return bad == null;
    }

    /// <summary>A scheduled write of the power intent for the next start, made by a run that must still be current.</summary>
    private sealed record WriteCoreIntentRun(int Generation, bool Stopped);

    /// <summary>
    /// Saves the power and thermal intent from the controls (the next mining start applies it);
    /// skipped when the run that scheduled it is gone. True when saved.
    /// </summary>
    private async Task<bool> WriteCoreIntentAsyncForUi(WriteCoreIntentRun? run, bool restartMining)
    {
        if (run != null && !LocalHardwareCallerCurrent(run.Generation, run.Stopped)) return false;
        SaveSettingsFromUi(restartMining, showChanges: false);
        if (IsControlHostUi) return await _residentSaveTask! && !_residentSaveRejected;
        return PersistOcState();
    }

    /// <summary>
    /// While mining, the manual tuning is saved and written to the cards (power, then fan);
    /// under the control host the host applies it. True when it took.
    /// </summary>
    private async Task<bool> PublishMasterTuningAsync(string origin, bool publishMiningPolicy)
    {
        if (!await WriteCoreIntentAsyncForUi(null, restartMining: false)) return false;
        if (!publishMiningPolicy) return true;
        if (IsControlHostUi)
        {
            await ApplyResidentPowerFanAsync(false, false, true, true);
            return _residentSaveFailure == null;
        }
        if (SyncCloudOcHardwareOwnership() || ThermalOwnsPowerAndFan()) return false;
        await ApplySavedTuningAsync();
        var fan = await ApplyFanToMinerAsync();
        AppendLog(Txt($"Power tuning ({origin}) applied to the running miner.", $"功耗设置({origin})已应用到正在挖矿的显卡。"));
        return fan.Applied || !OcMasterOn();
    }
    private DispatcherTimer? _performanceTimer;
    private bool _performanceTickBusy;
    private static readonly TimeSpan PerformanceTickInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The GPU work that runs beside mining: live clocks and base-clock sampling, the power-drift
    /// watchdog, the overclock trial judge and the performance tab's telemetry.
    /// </summary>
    private void InitPerformanceTimer()
    {
        _performanceTimer = new DispatcherTimer { Interval = PerformanceTickInterval };
        _performanceTimer.Tick += async (_, _) =>
        {
            if (_performanceTickBusy || _allowExit) return;
            _performanceTickBusy = true;
            try
            {
                if (!IsControlHostUi)
                {
                    await RefreshLiveClocksAsync();
                    await RunGpuPowerDriftWatchdogAsync();
                    await OcTrialTickAsync();
                }
                await RefreshGpuTelemetryAsync();
            }
            catch (Exception ex) { AppendLog(Txt("GPU check failed: " + ex.Message, "显卡检查出错:" + ex.Message)); }
            finally { _performanceTickBusy = false; }
        };
        _performanceTimer.Start();
    }

    /// <summary>
    /// Judges a running overclock trial while mining: instability rolls it back to the previous
    /// values; once it has mined its minutes its values become the known-good ones.
    /// </summary>
    private async Task OcTrialTickAsync()
    {
        var now = DateTime.UtcNow;
        if (_settings.GpuOcTrial is not { RollbackPending: false } trial || !_isMining)
        {
            _ocTrialWatch.Tick(false, now);
            return;
        }
        _ocTrialWatch.Tick(true, now);
        OcHelperClient.Outcome query;
        await _ocGate.WaitAsync();
        try { query = await RefreshOcQueryAsync(); }
        finally { _ocGate.Release(); }
        if (!OcWatchPolicy.ShouldJudgeTick(query.Ok, ref _ocTrialWatch.DriverFailStreak)) return;
        var rows = await Task.Run(GpuService.Query);
        if (!ReferenceEquals(_settings.GpuOcTrial, trial) || !_isMining) return;
        bool OffsetsHeld(GpuOcSetting pending)
        {
            var read = (_ocLastQuery ?? new()).Where(g => g.BusKnown && g.BusId == pending.Bus).Take(2).ToList();
            if (read.Count != 1) return true;
            return (!pending.CoreSet || OcOffsetOwnership.CoreReadback(read[0]) is not { } core || core == pending.CoreMHz)
                && (!pending.MemSet || OcOffsetOwnership.MemoryReadback(read[0]) is not { } mem || mem == pending.MemMHz);
        }
        // Per-card hashrate from the sessions, with the draw of the card of the same index.
        var readings = GpuHashrateMatcher.MatchByIndex(rows.Select(r => r.idx), _latestGpuHashrates)
            .Select(kv => new ZeroAtHighPowerTracker.Reading(kv.Key.ToString(CultureInfo.InvariantCulture), kv.Value,
                rows.First(r => r.idx == kv.Key).drawW)).ToList();
        bool minerRunning = IsMinerProcessRunning();
        double zeroAtPower = _ocTrialWatch.ZeroAtHighPower.Update(minerRunning, 0, readings, now);
        _ocTrialWatch.PartialZero.Update(minerRunning, readings, now);
        var partialZero = _ocTrialWatch.PartialZero.SlotsOver(180, now);
        var health = new OcHealthSignals
        {
            DriverReadable = query.Ok,
            VisibleGpuCount = query.Ok ? (_ocLastQuery?.Count ?? 0) : 0,
            OffsetsMatchPending = !query.Ok || trial.Pending.Where(p => p.AnyOffsetSet).All(OffsetsHeld),
            Mining = _isMining,
            MinerRunning = minerRunning,
            ZeroAtHighPowerSeconds = zeroAtPower,
            ZeroAtHighPowerSlots = _ocTrialWatch.ZeroAtHighPower.SlotsOver(120, now),
            PartialZeroSeconds = partialZero.Count > 0 ? 180 : 0,
            PartialZeroSlots = partialZero,
            MaxTempC = rows.Count > 0 ? rows.Max(r => r.temp) : 0,
        };
        var decision = OcTrialPolicy.Evaluate(trial, health, now - trial.StartedUtc, _ocTrialWatch.MinedSeconds);
        if (decision.Verdict == OcTrialVerdict.Commit)
        {
            var knownGood = _settings.GpuOcKnownGood;
            _settings.GpuOcKnownGood = OcTrialPolicy.Merge(knownGood, trial.Pending);
            _settings.GpuOcTrial = null;
            if (trial.Origin == "smart" && _settings.SmartOc is { Enabled: true } smart)
                SmartOcPolicy.MarkStable(smart, trial.Pending.Where(p => p.CoreSet).Select(p => p.Bus));
            if (!PersistOcState())
            {
                _settings.GpuOcKnownGood = knownGood;
                _settings.GpuOcTrial = trial;
                return;
            }
            _ocTrialWatch.Reset();
            AppendLog(Txt("Overclock trial passed; these values are kept.", "超频试用通过,这组参数已记住。"));
            KickFleetReport();
            RefreshOcUi();
        }
        else if (decision.Verdict == OcTrialVerdict.Rollback)
        {
            await _ocGate.WaitAsync();
            try { await RollbackOcTrialLockedAsync(trial, decision.ReasonEn, decision.ReasonZh, null, true, true, () => _isMining, true); }
            finally { _ocGate.Release(); }
            RefreshOcUi();
        }
    }

    /// <summary>
    /// The overclock part of a local mining start, before the miner runs: the cloud profile is
    /// read and its power and fan applied, else the saved power targets and fan.
    /// </summary>
    private async Task PrepareOcForMiningStartAsync(bool isAutoReconnect, string? expectedCloudOcPolicyKey)
    {
        try
        {
            await PrepareCloudOcForStartAsync(isAutoReconnect, expectedCloudOcPolicyKey!);
            await ApplySavedTuningAsync();
            await ApplyFanToMinerAsync();
        }
        catch (Exception ex) { AppendLog(FailUi("Power and fan before mining", "挖矿前的功耗与风扇", ex)); }
    }

    /// <summary>
    /// The clocks once the miner runs: the cloud profile's clocks, smart OC's steps, or the saved
    /// manual offsets with their clock locks.
    /// </summary>
    private async Task ApplyOcAfterMiningStartAsync()
    {
        int generation = _miningReconnectGeneration;
        try
        {
            if (_cloudOcActive) { await ApplyCloudOcClocksAsync(); return; }
            if (SmartOcOn())
            {
                string? reason;
                await _ocGate.WaitAsync();
                try { reason = await ApplySmartAtLocalStartAsync(); }
                finally { _ocGate.Release(); }
                if (reason != null) AppendLog(Txt("Smart OS overclock: " + OcTextEn.Translate(reason), "智能OS超频:" + reason));
                await ApplyOcLocksForMiningAsync(generation);
                return;
            }
            await ApplyOcForMiningStartAsync();
        }
        catch (Exception ex) { AppendLog(FailUi("Clocks for mining", "挖矿的频率设置", ex)); }
        finally { RefreshOcUi(); }
    }
    /// <summary>The performance tab's controls into the settings being saved.</summary>
    private void ReadPerformanceSettingsFromUi(Settings s)
    {
        if (EnableOverclockToggle != null) s.OverclockEnabled = EnableOverclockToggle.IsChecked == true;
        if (OcAdvancedToggle != null && !SmartOcShown()) s.OcAdvancedEnabled = OcAdvancedToggle.IsChecked == true;
        s.GpuTuningPreset = ComboValue(PerformancePresetBox, s.GpuTuningPreset);
        s.FanSpeed = ComboValue(PerformanceFanBox, s.FanSpeed);
        s.ManualPowerMode = ManualPerGpuRadio?.IsChecked == true ? ManualPowerModePerGpu
            : ManualOneClickRadio?.IsChecked == true ? ManualPowerModeOneClick : s.ManualPowerMode;
        if (_gpuTuningRows.Count > 0)
            s.GpuTuning = _gpuTuningRows.Select(r => new GpuTuningSetting
            {
                Key = r.Key,
                Fan = r.FanChoice,
                Bus = OcHelperClient.BusFromPciId(r.BusId),
                Model = r.Name,
                Enabled = r.Enabled,
                TargetPercent = r.TargetPercent,
                TargetPowerW = r.TargetPowerW,
            }).ToList();
    }

    /// <summary>The saved performance settings into the tab's controls (while loading, so no handler fires).</summary>
    private void ApplyPerformanceSettingsToUi()
    {
        if (EnableOverclockToggle != null) EnableOverclockToggle.IsChecked = _settings.OverclockEnabled;
        if (OcAdvancedToggle != null) OcAdvancedToggle.IsChecked = _settings.OcAdvancedEnabled || SmartOcShown();
        SelectComboText(PerformancePresetBox, _settings.GpuTuningPreset);
        SelectComboText(PerformanceFanBox, string.IsNullOrWhiteSpace(_settings.FanSpeed) ? "auto" : _settings.FanSpeed);
        SyncManualPowerModeFromSettings();
        if (PowerSmartRadio != null) PowerSmartRadio.IsChecked = SmartOcShown();
    }

    private async void PerformanceApply_Click(object sender, RoutedEventArgs e) => await ApplyGpuTuningAsync(restoreDefault: false);

    private async void PerformanceRestore_Click(object sender, RoutedEventArgs e) => await ApplyGpuTuningAsync(restoreDefault: true);

    private async void PerformanceRefresh_Click(object sender, RoutedEventArgs e) => await RefreshGpuTuningAsync();

    private void PerformanceSelectAll_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _gpuTuningRows) row.Enabled = row.SupportsPowerLimit;
    }

    private void PerformanceClearSelection_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _gpuTuningRows) row.Enabled = false;
    }

    /// <summary>
    /// A preset percent becomes every supported card's target (custom keeps each card's own);
    /// it is saved and applied shortly after, like a card switched on.
    /// </summary>
    private void PerformancePreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || PerformancePresetBox == null) return;
        bool preset = double.TryParse(ComboValue(PerformancePresetBox, "custom"), NumberStyles.Float, CultureInfo.InvariantCulture, out var pct);
        foreach (var row in _gpuTuningRows.Where(r => r.SupportsPowerLimit))
        {
            row.IsCustomTargetMode = !preset;
            if (preset) { row.TargetPercent = pct; row.TargetPowerW = 0; }
        }
        UpdatePerformanceTargetText();
        SaveSettingsFromUi(false);
        if (preset) ScheduleManualPowerApply(TimeSpan.FromMilliseconds(300));
    }

    private void PerformanceFan_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        SaveSettingsFromUi(false);
        ApplyFanSetting();
    }

    private void ManualPowerMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || _loadingThermalUi) return;
        SyncManualPowerModeFromRadios();
        // Per GPU, each supported card's target cell is its own to edit.
        if (IsPerGpuPowerMode()) foreach (var row in _gpuTuningRows.Where(r => r.SupportsPowerLimit)) row.IsCustomTargetMode = true;
        RefreshManualPowerModeUi();
        UpdatePerformanceControlsEnabled();
        SaveSettingsFromUi(false);
    }

    /// <summary>
    /// The overclock master switch. On needs administrator; off resets clocks to factory and
    /// hands fans and power back; on while mining applies the saved power, fan and clocks. Under
    /// the control host the host switches it (oc.master).
    /// </summary>
    private async void OverclockToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || _loadingOcUi || EnableOverclockToggle == null) return;
        bool on = EnableOverclockToggle.IsChecked == true;
        try
        {
            if (IsControlHostUi)
            {
                await ApplyResidentPowerFanAsync(true, false, false, false);
                return;
            }
            if (on && !IsRunningAsAdministrator())
            {
                _loadingOcUi = true;
                try { EnableOverclockToggle.IsChecked = false; } finally { _loadingOcUi = false; }
                AppendLog(Txt("Overclocking needs Torvovo to run as administrator.", "OC超频需要以管理员身份运行 Torvovo。"));
                return;
            }
            SaveSettingsFromUi(false);
            if (!on)
            {
                var fault = await OnOcSwitchTurnedOffAsync(OcResetWhy.SwitchOff);
                if (fault != null && fault != "cancelled") AppendLog(Txt("Overclocking off: " + OcTextEn.Translate(fault), "超频已关闭:" + fault));
                await RestoreFanAndPowerAfterOcOffAsync();
            }
            else if (_isMining)
            {
                await ApplySavedTuningAsync();
                await ApplyFanToMinerAsync();
                await ApplyOcAfterMiningStartAsync();
            }
        }
        catch (Exception ex) { AppendLog(FailUi("Overclock switch", "超频开关", ex)); }
        finally
        {
            UpdatePerformanceControlsEnabled();
            RefreshOcUi();
            KickFleetReport();
        }
    }

    private void OcAdvancedToggle_Changed(object sender, RoutedEventArgs e) => EnsureOcAdvancedStateAsync();
}
