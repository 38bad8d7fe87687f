/*
 * Routes overclock control actions to the hardware execution service, saves the matching
 * preference changes through the settings owner and turns the hardware status into a control
 * response. "oc.read" refreshes a cached hardware readback. All other actions go through
 * HandleCoreAsync, which records the intent revision and the run phase before any await. It then
 * hands guard closures to the hardware calls so that work can stop once that state moves on.
 * Settings updates return revisions that are flushed only when no hardware error was reported.
 */
using System.Text.Json;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

public sealed class HostOcDomain : IControlDomain
{
    /// <summary>
    /// The mining delegate is called only for "oc.smart", to pick the coin and miner passed to
    /// smart overclocking.
    /// </summary>
    private ControlRuntime runtime; private ControlSettingsOwner settings; private HostOcExecutionService hardware; private Func<ControlMiningSnapshot> mining;
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Holds the result of the latest "oc.read" and stays null until one has run. It is written and
    /// read through Volatile because Projection can be built while a request is running.
    /// </summary>
    private HostHardwareReadback _readback;
    public HostOcDomain(ControlRuntime runtime, ControlSettingsOwner settings, HostOcExecutionService hardware, Func<ControlMiningSnapshot> mining)
    { this.runtime = runtime; this.settings = settings; this.hardware = hardware; this.mining = mining; }
    /// <summary>
    /// Builds a new element on every access, pairing the live hardware snapshot with the cached
    /// readback.
    /// </summary>
    public JsonElement Projection => JsonSerializer.SerializeToElement(new { oc = hardware.Snapshot, hardware = Volatile.Read(ref _readback) });
    public bool CanHandle(string action) => action is "oc.read" or "oc.apply" or "oc.reset" or "oc.smart" or "oc.power-fan" or "oc.advanced" or "oc.master" or "oc.power-defaults";
    public Task StartAsync(CancellationToken hostLifetime) => Task.CompletedTask;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    /// <summary>
    /// Returns null when the value is missing, is not an object or lacks the property. A property
    /// holding JSON null comes back as an element of kind Null, not as null.
    /// </summary>
    private static JsonElement? Field(JsonElement? value, string name) => value is { ValueKind: JsonValueKind.Object } e && e.TryGetProperty(name, out var p) ? p : null;
    /// <summary>
    /// Only real JSON true or false count, so a string "true" or a number 1 yields the fallback.
    /// </summary>
    private static bool Flag(JsonElement? value, string name, bool fallback = false) =>
        Field(value, name) is { ValueKind: JsonValueKind.True } ? true : Field(value, name) is { ValueKind: JsonValueKind.False } ? false : fallback;
    /// <summary>
    /// Splits one change by clock value. With nonDefault true, only flags whose MHz is non-zero
    /// stay set; with false, only the zero ones stay. For example, CoreSet with CoreMHz 100
    /// survives the true pass and is cleared in the false pass.
    /// </summary>
    private static LanviTia.GpuOcSetting SelectClockChanges(LanviTia.GpuOcSetting change, bool nonDefault)
    {
        var selected = change.Clone();
        selected.CoreSet = selected.CoreSet && (selected.CoreMHz != 0) == nonDefault;
        selected.MemSet = selected.MemSet && (selected.MemMHz != 0) == nonDefault;
        selected.CoreLockSet = selected.CoreLockSet && (selected.CoreLockMHz != 0) == nonDefault;
        selected.MemLockSet = selected.MemLockSet && (selected.MemLockMHz != 0) == nonDefault;
        return selected;
    }
    public async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation)
    {
        if (request.Action == "oc.read") { var read = await hardware.ReadHardwareAsync(cancellation); Volatile.Write(ref _readback, read); return new ControlResponse(request.Id, true, runtime.Snapshot, null) { Payload = Projection }; }
        return await HandleCoreAsync(request, cancellation);
    }
    private async Task<ControlResponse> HandleCoreAsync(ControlRequest request, CancellationToken cancellation)
    {
        // Captured before any await so that Current() can tell whether a newer run intent arrived
        // while hardware work was in progress.
        var revision = runtime.Snapshot.IntentRevision;
        var deferred = runtime.Snapshot.Execution is ExecutionState.Starting or ExecutionState.Recovering || Stopping();
        var savedOnly = false; var deferredClockEdit = false; long? preferenceRevision = null;
        // A null list means every board. Duplicate buses are removed, and GetInt32 throws on
        // entries that are not integers.
        int[]? buses = Field(request.Payload, "buses") is { ValueKind: JsonValueKind.Array } b ? [.. b.EnumerateArray().Select(v => v.GetInt32()).Distinct()] : null;
        // The intent is no longer Running but a miner process still exists, so the miner is
        // shutting down.
        bool Stopping() => runtime.Snapshot is { Intent: not RunIntent.Running, MinerPid: not null };
        bool Current() => runtime.Snapshot.IntentRevision == revision && !Stopping();
        // Mutable is stricter than Current: it also refuses while execution is starting or
        // recovering.
        bool Mutable() => Current() && runtime.Snapshot.Execution is not (ExecutionState.Starting or ExecutionState.Recovering);
        HostOcSnapshot result;
        switch (request.Action)
        {
            case "oc.apply":
            {
                // A missing "changes" field or a JSON null both give an empty list.
                var changes = (Field(request.Payload, "changes") is { } c ? JsonSerializer.Deserialize<List<LanviTia.GpuOcSetting>>(c, _json) : null) ?? [];
                // During start, recovery or stop, clock edits with non-zero values are held back
                // for the next start instead of being applied now.
                List<LanviTia.GpuOcSetting>? delayedChanges = deferred
                    ? [.. changes.Select(g => SelectClockChanges(g, true)).Where(static g => g.AnySet)]
                    : null;
                if (delayedChanges?.Count > 0)
                {
                    // If the targets cannot be bound, the request fails before anything is saved.
                    if (!await hardware.BindDeferredManualTargetsAsync(delayedChanges))
                        return new(request.Id, false, runtime.Snapshot, "oc_target_unavailable") { Payload = Projection };
                    preferenceRevision = settings.Update(s =>
                    {
                        HostOcExecutionService.MergeDeferredManualSettings(s, delayedChanges);
                        // Each deferred edit gets the next revision number and is appended after
                        // the settings merge.
                        var revision = s.DeferredManualOcRevision + 1; s.DeferredManualOcRevision = revision;
                        s.DeferredManualOcEdits.Add(new(revision, delayedChanges));
                    }, "oc-next-start").Revision;
                    // What remains are the zero-valued clock fields plus anything else the change
                    // set; items with nothing left set are dropped.
                    changes = [.. changes.Select(g => SelectClockChanges(g, false)).Where(static g => g.AnySet)];
                    deferredClockEdit = true;
                }
                if (Field(request.Payload, "pending") is { } pending)
                {
                    // An empty array or a non-array saves nothing. Each entry needs "bus"
                    // (GetProperty throws otherwise) and first drops that bus's pending lock. The
                    // lock is re-added only with a numeric "delta", and the uuid defaults to "".
                    // For example, {"bus":3} alone clears bus 3.
                    if (pending.ValueKind == JsonValueKind.Array && pending.GetArrayLength() > 0)
                        preferenceRevision = settings.Update(s => { foreach (var p in pending.EnumerateArray())
                        {
                            var bus = p.GetProperty("bus").GetInt32();
                            s.GpuCoreLockPending.RemoveAll(x => x.Bus == bus);
                            if (Field(p, "delta") is { ValueKind: JsonValueKind.Number } d)
                            {
                                var uuid = Field(p, "uuid") is { ValueKind: JsonValueKind.String } u ? u.GetString() ?? "" : "";
                                s.GpuCoreLockPending.Add(new() { Bus = bus, Uuid = uuid, DeltaMHz = d.GetInt32() });
                            }
                        } }, "oc-pending").Revision;
                }
                // When nothing is left to apply, the response reports a save without touching
                // hardware.
                if (changes.Count == 0) { savedOnly = true; result = hardware.Snapshot; }
                else result = await hardware.ApplyManualAsync(changes, deferred ? () => Current() : () => Mutable(), runtime.Snapshot.MinerPid is not null, "local", cancellation);
                break;
            }
            case "oc.reset":
            {
                // Both values are read before the reset because the reset may turn smart
                // overclocking off. Comparing against them afterwards detects that case.
                var resetAdvanced = settings.Current.OcManualBeforeSmart?.AdvancedEnabled;
                var resetSmart = settings.Current.SmartOc.Enabled;
                preferenceRevision = settings.Update(s =>
                {
                    s.GpuCoreLockPending.RemoveAll(p => buses is null || buses.Contains(p.Bus));
                }, "oc-defaults").Revision;
                result = await hardware.ResetSelectedClocksAsync(buses, () => Current(), cancellation);
                if (resetSmart && !settings.Current.SmartOc.Enabled)
                    preferenceRevision = settings.Update(s =>
                    {
                        s.SmartOcFleetParams = null;
                        // The advanced flag saved before smart is restored only for a reset of all
                        // boards.
                        if (buses is null && resetAdvanced is not null) s.OcAdvancedEnabled = resetAdvanced.Value;
                    }, "oc-default-preferences").Revision;
                break;
            }
            case "oc.power-fan":
                // The power and fan flags default to true when absent.
                if (deferred) { savedOnly = true; result = hardware.Snapshot; }
                else result = await hardware.ApplySavedPowerFanAsync(buses, Flag(request.Payload, "power", true), Flag(request.Payload, "fan", true), () => Mutable(), cancellation);
                break;
            case "oc.master":
            {
                // A missing "enabled" counts as false, which restores the owned defaults.
                var master = Flag(request.Payload, "enabled");
                preferenceRevision = settings.Update(s => s.OverclockEnabled = master, "oc-master").Revision;
                if (!master) result = await hardware.RestoreOwnedDefaultsExplicitAsync(() => Current(), cancellation);
                else if (deferred) { savedOnly = true; result = hardware.Snapshot; }
                else { result = await hardware.ApplySavedPowerFanAsync(null, true, true, () => Mutable(), cancellation); if (runtime.Snapshot.MinerPid is not null) await hardware.ApplyAfterStartAsync(() => Mutable(), cancellation); }
                break;
            }
            case "oc.power-defaults":
            {
                result = await hardware.RestorePowerExplicitAsync(buses, () => Current(), cancellation);
                // Only boards the hardware actually restored are updated. A matched tuning row is
                // set to 100% with no watt target, and an unmatched board gets a new enabled row.
                if (result.PowerDefaultsRestored.Count > 0)
                    preferenceRevision = settings.Update(s => {
                        foreach (var board in result.PowerDefaultsRestored) {
                            var row = LanviTia.LocalGpuBinding.MatchTuning(s.GpuTuning, board);
                            if (row is null) s.GpuTuning.Add(new() { Key = board.Uuid, Bus = board.Bus, Model = board.Name, Enabled = true,
                                TargetPercent = 100 }); else { row.TargetPercent = 100; row.TargetPowerW = 0; }
                        }
                        s.GpuTuningPreset = "100";
                    }, "oc-explicit-power-defaults").Revision;
                break;
            }
            case "oc.advanced":
            {
                var enabled = Flag(request.Payload, "enabled");
                preferenceRevision = settings.Update(s => s.OcAdvancedEnabled = enabled, "oc-advanced").Revision;
                // Turning advanced mode off resets clocks on every board.
                if (!enabled) result = await hardware.ResetSelectedClocksAsync(null, () => Current(), cancellation);
                else
                {
                    // Without a miner nothing is applied, so the status of an earlier request is no error here.
                    savedOnly = deferred || runtime.Snapshot.MinerPid is null;
                    if (!deferred && runtime.Snapshot.MinerPid is not null) await hardware.ApplyAfterStartAsync(() => Mutable(), cancellation);
                    result = hardware.Snapshot;
                }
                break;
            }
            case "oc.smart":
            {
                var miner = mining();
                var p = Field(request.Payload, "params");
                // Prefers the advanced flag saved before smart was enabled and falls back to the
                // current flag.
                var manualBefore = settings.Current.OcManualBeforeSmart?.AdvancedEnabled ?? settings.Current.OcAdvancedEnabled;
                // A string "params" is used by its content; an object or other value is used as
                // its raw JSON text.
                var smartEnabled = Flag(request.Payload, "enabled"); var raw = p is { ValueKind: JsonValueKind.String } s ? s.GetString() : p?.GetRawText();
                if (smartEnabled && raw is not null)
                {
                    // Parameters are validated before saving; a failure returns an error without a
                    // payload.
                    if (LanviTia.SmartOcConfig.FromFleetParams(raw) is null) return new(request.Id, false, runtime.Snapshot, "smart_parameters_unavailable");
                    preferenceRevision = settings.Update(s => s.SmartOcFleetParams = raw, "oc-smart-parameters").Revision;
                }
                result = await hardware.SetSmartAsync(smartEnabled, raw, runtime.Snapshot.MinerPid is not null, miner?.Coin ?? "OBVITOR",
                    miner?.Miner ?? settings.Current.MinerSoftware, deferred ? () => Current() : () => Mutable(), cancellation, !deferred);
                // Settings are checked after SetSmartAsync. Enabled forces master on and advanced
                // off. A disable request restores the earlier advanced flag and clears the
                // parameters. An enable that did not take effect changes neither.
                if (settings.Current.SmartOc.Enabled) preferenceRevision = settings.Update(s => { s.OverclockEnabled = true; s.OcAdvancedEnabled = false; }, "oc-smart-master").Revision;
                else if (!smartEnabled) preferenceRevision = settings.Update(s => { s.OcAdvancedEnabled = manualBefore; s.SmartOcFleetParams = null; }, "oc-smart-manual").Revision;
                // After smart is disabled while a miner runs, the manual settings are reapplied
                // and the result is refreshed.
                if (!deferred && !smartEnabled) { if (runtime.Snapshot.MinerPid is not null) { await hardware.ApplyAfterStartAsync(() => Mutable(), cancellation); result = hardware.Snapshot; } }
                break;
            }
            default:
                return new ControlResponse(request.Id, false, runtime.Snapshot, "unknown_oc_action");
        }
        // Statuses in this list become the error code unless the request only saved preferences.
        // In that case the status describes an earlier operation.
        var error = !savedOnly && result.Status is "save_pending" or "reset_pending" or "cloud_managed" or "smart_managed" or "partial_failure" or "invalid" or "disabled" or "cancelled" ? result.Status : null;
        // Settings updated above remain in memory even when an error skips the flush here.
        if (error is null && preferenceRevision is { } saveRevision && !await settings.FlushRevisionAsync(saveRevision, cancellation)) error = "settings_save_failed";
        // For deferred requests that saved, edited deferred clocks or changed smart settings, and
        // succeeded, the payload is marked optimistic. These changes take effect only at the next
        // start.
        return new(request.Id, error is null, runtime.Snapshot, error) { Payload = deferred && (savedOnly || deferredClockEdit || request.Action == "oc.smart") && error is null
            ? JsonSerializer.SerializeToElement(new { oc = hardware.Snapshot, hardware = Volatile.Read(ref _readback), optimistic = true })
            : Projection };
    }
}
