/*
 * Turns fleet hardware operations, each a name plus a JSON argument object, into control requests
 * sent through app.Oc, settings changes, or a mining restart that carries a cloud profile. Each
 * outcome is a HostFleetActionResult holding an error code and an optional detail. ExecuteAsync
 * picks the branch by operation name. The small JSON readers return null or false for missing or
 * mistyped keys, so absent arguments fall back to defaults. Settings writes go through
 * app.Settings.Update and are then confirmed with FlushRevisionAsync on the returned revision.
 * BuildOcState builds an anonymous status object from current settings, the hardware snapshot and
 * an optional cached readback.
 */
using System.Text.Json;
namespace Torvovo.Control;
public sealed class HostFleetHardwareActions {
    /// <summary>
    /// Shared context for settings, runtime and hardware snapshots, the control handler and cloud
    /// profile access; values are read through it at each check rather than kept here, so re-checks
    /// after an await see fresh state.
    /// </summary>
    private readonly HostHardwareActionContext app;
    public HostFleetHardwareActions(HostHardwareActionContext context) { app = context; }
    /// <summary>
    /// Lists the nine names ExecuteAsync handles; any other name that reaches its final branch gets
    /// "unknown_hardware_action".
    /// </summary>
    public static bool CanHandle(string operation) => operation is "set_fan" or "set_power_limit" or "set_oc_advanced" or "set_gpu_offsets" or "set_manual_tuning" or "set_overclock" or "set_smart_oc" or "set_thermal" or "apply_cloud_oc";
    /// <summary>
    /// Gives null both when the value is not a JSON object and when the key is absent, so callers
    /// need not check the shape first.
    /// </summary>
    private static JsonElement? Get(JsonElement value, string key) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out JsonElement item) ? item : null;
    /// <summary>
    /// Only a JSON number that fits in Int32 counts; 2.5 or the string "5" yields null.
    /// </summary>
    private static int? Integer(JsonElement value, string key) => Get(value, key) is { ValueKind: JsonValueKind.Number } item && item.TryGetInt32(out int parsed) ? parsed : null;
    /// <summary>
    /// Only a literal JSON true sets the flag; the string "true", 1, null or a missing key all give
    /// false.
    /// </summary>
    private static bool Flag(JsonElement value, string key) => Get(value, key) is { ValueKind: JsonValueKind.True };
    /// <summary>
    /// A missing or non-array "buses" gives null, meaning no explicit selection, while an empty
    /// array gives an empty selection; duplicates are dropped, so [3,3,5] becomes [3,5].
    /// </summary>
    private static int[]? Buses(JsonElement value) => Get(value, "buses") is { ValueKind: JsonValueKind.Array } items ? items.EnumerateArray().Select(item => item.GetInt32()).Distinct().ToArray() : null;
    /// <summary>
    /// Wraps the payload in a ControlRequest with a fresh 32-hex-digit id, sending an empty object
    /// when the payload is null, then maps the response to a result.
    /// </summary>
    private async Task<HostFleetActionResult> Run(string action, object? payload, CancellationToken cancellation) {
        ControlResponse response = await app.Oc.HandleAsync(new ControlRequest(Guid.NewGuid().ToString("N"), action, null, null, JsonSerializer.SerializeToElement(payload ?? new { })), cancellation);
        // A successful response whose payload has "optimistic": true means the change was stored
        // but not yet applied, so the result has no error and a notice in the current language.
        if (response.Ok && response.Payload is JsonElement payloadValue && Get(payloadValue, "optimistic") is { ValueKind: JsonValueKind.True })
            return new((string?)null, LanviTia.ClientI18n.FixedText(app.Settings.Current.Language, "GPU settings saved. They will apply the next time mining starts.", "显卡参数已保存，下次开挖时应用。"));
        // Otherwise the response error is passed on; a failed response without one becomes
        // "hardware_operation_failed", and success gives a null error.
        return new(response.Error ?? (response.Ok ? null : "hardware_operation_failed"));
    }
    /// <summary>
    /// Update returns a snapshot with its revision; the bool is whether FlushRevisionAsync
    /// confirmed that revision, so false means the write was not confirmed.
    /// </summary>
    private async Task<bool> Save(Action<LanviTia.Settings> change, CancellationToken cancellation) {
        ControlSettingsSnapshot saved = app.Settings.Update(change, "fleet-hardware");
        return await app.Settings.FlushRevisionAsync(saved.Revision, cancellation);
    }
    public async Task<HostFleetActionResult> ExecuteAsync(string operation, JsonElement value, CancellationToken cancellation) {
        // The three toggles forward only the "enabled" flag, so a request without it sends false.
        if (operation == "set_overclock") return await Run("oc.master", new { enabled = Flag(value, "enabled") }, cancellation);
        if (operation == "set_oc_advanced") return await Run("oc.advanced", new { enabled = Flag(value, "enabled") }, cancellation);
        // "params" is forwarded as the raw JSON element, or null when absent.
        if (operation == "set_smart_oc") return await Run("oc.smart", new { enabled = Flag(value, "enabled"), @params = Get(value, "params") }, cancellation);
        // Restarts mining with the cloud profile, but only while mining runs steadily and the
        // fetched profile matches the revision the caller expects.
        if (operation == "apply_cloud_oc") {
            RuntimeSnapshot before = app.Runtime.Snapshot;
            // A missing "revision" is taken as 0.
            long revision = Get(value, "revision") is JsonElement expected ? expected.GetInt64() : 0;
            // Steady means no new intent since the start (same IntentRevision), intent Running, a
            // miner process id present and execution Running; it is re-checked after each await
            // because any of these can change meanwhile.
            bool Stable() => app.Runtime.Snapshot.IntentRevision == before.IntentRevision && app.Runtime.Snapshot.Intent == RunIntent.Running && app.Runtime.Snapshot.MinerPid != null && app.Runtime.Snapshot.Execution == ExecutionState.Running;
            if (!Stable()) return new("cloud_oc_next_start");
            // Current compares the scope captured here with the scope at each later check, so a
            // scope change during the profile read or the restart is caught.
            HostCloudProfileScope scope = app.CloudScope();
            bool Current() => app.CloudScope() == scope;
            LanviTia.CloudOcProfile? profile;
            // The unavailable exception becomes its own Code as the error; other exceptions
            // propagate.
            try { profile = await app.CloudProfile(cancellation); } catch (HostCloudProfileUnavailableException stale) { return new(stale.Code); }
            cancellation.ThrowIfCancellationRequested();
            if (!Stable()) return new("cloud_oc_next_start");
            // A missing profile, or one read under a scope that has since changed, is never
            // applied.
            if (profile == null || !Current()) return new("cloud_oc_read_unavailable");
            // For example, a caller expecting revision 7 while the fetched profile is 8 gets
            // "cloud_oc_profile_changed", so a stale request never applies a newer profile.
            if (profile.Revision != revision) return new("cloud_oc_profile_changed");
            HostOcSnapshot state = app.Hardware.Snapshot;
            // Skips the restart when hardware already matches: an enabled profile needs this
            // revision active with status "applied", a disabled one needs cloud inactive and no
            // recovery pending.
            if (state.CloudRevision == revision
                && (profile.Enabled
                    ? state.CloudActive && state.Status == "applied"
                    : !state.CloudActive && !state.RecoveryPending)) return new((string?)null);
            // The restart carries the IntentRevision seen at the start, and ConfirmedCloudOcApply
            // gets the profile together with the Current check.
            var request = new ControlMiningStart("remote", true, before.IntentRevision);
            ControlResponse restart = await app.RestartWithCloudProfile(
                new ControlRequest(Guid.NewGuid().ToString("N"), "mining.restart", null, null, JsonSerializer.SerializeToElement(request)),
                new ConfirmedCloudOcApply(profile, Current), cancellation);
            // Scope is checked before the restart result, so a scope change is reported even when
            // the restart failed.
            if (!Current()) return new("cloud_oc_read_unavailable");
            if (!restart.Ok) return new(restart.Error ?? "mining_restart_failed");
            // A restart made by this request advances the intent revision by exactly one, e.g. 12
            // to 13; any other value means another intent interleaved.
            if (restart.State?.IntentRevision != before.IntentRevision + 1) return new("cloud_oc_next_start");
            state = app.Hardware.Snapshot;
            // Same conditions as the earlier already-applied check, inverted, on a snapshot read
            // after the restart.
            bool notApplied = profile.Enabled
                ? state.CloudRevision != revision || !state.CloudActive || state.Status != "applied"
                : state.CloudActive || state.RecoveryPending;
            // A hardware issue code is reported as "cloud_oc_issue_" plus that code; otherwise the
            // generic not-applied code is used.
            return notApplied
                ? new(state.IssueCode != null ? "cloud_oc_issue_" + state.IssueCode : "cloud_oc_not_applied")
                : new((string?)null);
        }
        // Merges supplied numbers over the current thermal config, or over defaults when none is
        // stored; DwellTicks is always kept as it was.
        if (operation == "set_thermal") {
            LanviTia.ThermalSettings current = app.Settings.Current.ThermalConfig ?? new();
            // FanAuto changes only on a JSON boolean; any other value keeps the current setting.
            LanviTia.ThermalSettings next = new() {
                TriggerC = Value("trigger_c", current.TriggerC),
                FallbackC = Value("fallback_c", current.FallbackC),
                PowerStepPct = Value("power_step", current.PowerStepPct),
                FanStepPct = Value("fan_step", current.FanStepPct),
                BasePowerPct = Value("base_power", current.BasePowerPct),
                BaseFanPct = Value("base_fan", current.BaseFanPct),
                DwellTicks = current.DwellTicks,
                FanAuto = Get(value, "fan_auto") is not ({ ValueKind: JsonValueKind.True or JsonValueKind.False } auto) ? current.FanAuto : auto.ValueKind == JsonValueKind.True
            };
            // A non-number keeps the current value, so "trigger_c": "80" leaves TriggerC
            // unchanged.
            double Value(string name, double fallback) => Get(value, name) is not { ValueKind: JsonValueKind.Number } item ? fallback : item.GetDouble();
            // A validation message is returned as the detail of "bad_params" and nothing is saved.
            string? invalid = LanviTia.ThermalLinkPolicy.Validate(next);
            if (invalid != null) return new("bad_params", invalid);
            // Saving also forces ThermalMode to "manual", which the success detail tells the user.
            return await Save(s => { s.ThermalConfig = next; s.ThermalMode = "manual"; }, cancellation)
                ? new((string?)null, "Auto link has been removed; power stays manual.")
                : new("settings_save_failed");
        }
        // Selection precedence in the branches below: explicit buses first, then "all", then the
        // single "gpu" index.
        int[]? buses = Buses(value); int? gpu = Integer(value, "gpu"); bool all = Flag(value, "all");
        if (operation == "set_gpu_offsets") {
            // An offset left null is sent with its Set flag false, so that value is left unchanged
            // rather than zeroed.
            int? core = Integer(value, "core"), memory = Integer(value, "mem");
            int? coreLock = Integer(value, "core_lock"), memoryLock = Integer(value, "mem_lock");
            HostOcSnapshot state = app.Hardware.Snapshot;
            LanviTia.CloudOcRecoveryState? recovery = app.Settings.Current.CloudOcRecovery;
            // Reset path: core and mem must be given as 0 (absent does not count), locks 0 or
            // absent, recovery pending with cloud inactive, and either all GPUs or a bus set equal
            // to the recovery targets, ignoring order and duplicates.
            if (core == 0 && memory == 0 && (coreLock ?? 0) == 0 && (memoryLock ?? 0) == 0 && state.RecoveryPending && !state.CloudActive
                && (all || (recovery != null && buses != null && buses.ToHashSet().SetEquals(recovery.Targets.Select(target => target.Bus))))) {
                long revision = app.Runtime.Snapshot.IntentRevision;
                // Stopped holds only while no new intent has been issued, no miner process exists,
                // execution is not Starting and the last stop did not fail.
                bool Stopped() {
                    RuntimeSnapshot now = app.Runtime.Snapshot;
                    return now.IntentRevision == revision
                        && now.MinerPid == null
                        && !(now.Intent != RunIntent.Running && now.MinerPid != null)
                        && now.Execution != ExecutionState.Starting
                        && now.FaultCode != "miner_stop_failed";
                }
                // When the miner is not stopped, the request falls through to the normal offset
                // path below.
                if (Stopped()) {
                    // The restore gets Stopped as a check; it is tested again afterwards and a
                    // changed runtime yields "cancelled".
                    await app.Hardware.RestoreAfterStopAsync(Stopped, cancellation);
                    if (!Stopped()) return new("cancelled");
                    state = app.Hardware.Snapshot;
                    // If recovery is still pending, the last fault code is reported, or
                    // "hardware_recovery_pending" when there is none.
                    string? fault = state.RecoveryPending ? state.LastFaultCode ?? "hardware_recovery_pending" : null;
                    return new(fault);
                }
            }
            HostHardwareReadback clockRead = await app.Hardware.ReadHardwareAsync(cancellation);
            // Explicit buses are used as given; "all" takes every card with an editable core or
            // memory offset, plus cards with clock capabilities when a positive lock is requested;
            // otherwise cards whose idx equals "gpu", which matches nothing when it is absent.
            int[] targets = buses ?? (all
                ? clockRead.Offsets.Where(row => row.CoreEditable || row.MemoryEditable
                                               || ((coreLock > 0 || memoryLock > 0) && clockRead.ClockCapabilities.ContainsKey(row.Bus))).Select(row => row.Bus).ToArray()
                : clockRead.Power.Where(row => row.idx == gpu).Select(row => LanviTia.OcHelperClient.BusFromPciId(row.busId)).ToArray());
            if (targets.Length == 0) return new("no_adjustable_gpu");
            // Every target bus gets the same setting; the Set flags distinguish an explicit 0 from
            // a value that was not supplied.
            var requests = targets.Select(bus => new LanviTia.GpuOcSetting {
                Bus = bus,
                CoreSet = core != null,
                CoreMHz = core ?? 0,
                MemSet = memory != null,
                MemMHz = memory ?? 0,
                CoreLockSet = coreLock != null,
                CoreLockMHz = coreLock ?? 0,
                MemLockSet = memoryLock != null,
                MemLockMHz = memoryLock ?? 0
            }).ToArray();
            return await Run("oc.apply", new { changes = requests }, cancellation);
        }
        // The remaining operations change power limits, fan speed or both.
        if (operation is not ("set_fan" or "set_power_limit" or "set_manual_tuning")) return new("unknown_hardware_action");
        // set_fan changes only fan, set_power_limit only power, and set_manual_tuning both.
        bool power = operation != "set_fan", fan = operation != "set_power_limit";
        // The overclock switch gates fan and power-limit changes; manual tuning is allowed
        // regardless and turns the switch on when saving.
        if (operation != "set_manual_tuning" && !app.Settings.Current.OverclockEnabled) return new("overclock_disabled");
        if (app.Hardware.Snapshot.CloudSelected) return new("cloud_managed");
        if (power && app.Settings.Current.SmartOc.Enabled) return new("smart_managed");
        int pct = Integer(value, "pct") ?? 100;
        // A missing "fan" or a JSON null means "auto".
        string choice = Get(value, "fan") is { } fanValue ? fanValue.GetString() ?? "auto" : "auto";
        // Only checked when fan is affected: any value other than "auto" must be an
        // invariant-culture integer from 1 to 100, so "0", "101" or "50%" give "bad_fan".
        if (fan && choice != "auto" && (!int.TryParse(choice, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int parsed) || parsed < 1 || parsed > 100)) return new("bad_fan");
        // In per-GPU mode a fleet-wide fan change must name its buses.
        if (operation == "set_fan" && buses == null && app.Settings.Current.ManualPowerMode == "pergpu") return new("per_gpu_mode");
        HostHardwareReadback readback = await app.Hardware.ReadHardwareAsync(cancellation);
        // Without explicit buses, manual tuning and set_fan take every card, while set_power_limit
        // takes every card only with "all" and otherwise the card whose idx equals "gpu".
        LanviTia.GpuService.GpuRow[] selected = readback.Power.Where(row => buses != null ? buses.Contains(LanviTia.OcHelperClient.BusFromPciId(row.busId))
                                                    : operation is "set_manual_tuning" or "set_fan" || all || row.idx == gpu).ToArray();
        // Every requested bus must appear in the fresh readback, otherwise nothing is changed.
        if (buses != null && buses.Any(bus => !selected.Any(row => LanviTia.OcHelperClient.BusFromPciId(row.busId) == bus))) return new("selected_gpu_unavailable");
        if (power) {
            // With explicit buses one unsupported card fails the whole request; otherwise
            // unsupported cards are dropped from the selection.
            if (buses != null && selected.Any(row => !row.supports)) return new("power_control_unsupported");
            selected = selected.Where(row => row.supports).ToArray();
        }
        if (selected.Length == 0) return new("no_adjustable_gpu");
        if (operation == "set_manual_tuning") {
            // Raises pct to the highest minimum-power share among cards with a positive default
            // power, so no card is asked for less than its minimum; with no such card the floor is
            // 0 and pct is unchanged.
            pct = Math.Max(pct, (int)Math.Ceiling(selected.Where(row => row.defW > 0).Select(row => row.minW / row.defW * 100).DefaultIfEmpty(0).Max()));
        }
        var applied = selected.Select(row => (row, bus: LanviTia.OcHelperClient.BusFromPciId(row.busId), watts: LanviTia.GpuPower.ResolveTargetWatts(pct, row.defW, row.minW))).ToArray();
        // Settings are changed before the hardware call but only flushed after it succeeds.
        ControlSettingsSnapshot saved = app.Settings.Update(s => {
            // Manual tuning switches to one-click mode, turns overclock on, sets thermal mode to
            // manual and stores pct and the fan choice globally.
            if (operation == "set_manual_tuning") {
                s.OverclockEnabled = true;
                s.ManualPowerMode = "oneclick";
                s.ThermalMode = "manual";
                s.GpuTuningPreset = pct.ToString(System.Globalization.CultureInfo.InvariantCulture);
                s.FanSpeed = choice;
            } else if (buses != null || power) {
                // Any per-bus request, and any power limit, switches to per-GPU power mode, where the
                // per-card targets set below are the ones applied.
                s.ManualPowerMode = "pergpu";
            }
            // A fleet-wide fan change is stored only as the global fan speed.
            if (operation == "set_fan" && buses == null) s.FanSpeed = choice;
            foreach (var target in applied) {
                // An existing per-card entry is matched by uuid, bus and model; otherwise a new
                // one keyed by uuid is appended.
                LanviTia.GpuTuningSetting? setting = LanviTia.LocalGpuBinding.MatchTuning(s.GpuTuning, new(target.row.uuid, target.bus, target.row.name, ""));
                if (setting == null) { setting = new() { Key = target.row.uuid, Bus = target.bus, Model = target.row.name }; s.GpuTuning.Add(setting); }
                // Stores the resolved watts as a rounded share of default power and resets
                // TargetPowerW to 0; a card with no positive default keeps the requested pct.
                if (power) { setting.Enabled = true; setting.TargetPercent = target.row.defW > 0 ? Math.Round(target.watts / target.row.defW * 100) : pct; setting.TargetPowerW = 0; }
                // Per-card fan is written only for explicit buses or manual tuning.
                if (fan && (buses != null || operation == "set_manual_tuning")) setting.Fan = choice;
            }
        }, "fleet-hardware");
        HostFleetActionResult result = await Run("oc.power-fan", new { buses = applied.Select(target => target.bus).ToArray(), power, fan }, cancellation);
        // A failed flush turns a hardware success into "settings_save_failed".
        if (result.Error == null && !await app.Settings.FlushRevisionAsync(saved.Revision, cancellation)) return new("settings_save_failed");
        // Without a detail from the helper, a summary is built per card, such as "GPU0: 180 W 60;
        // GPU1: 180 W 60".
        return string.IsNullOrEmpty(result.Detail) && result.Error == null
            ? result with { Detail = string.Join("; ", applied.Select(target => $"GPU{target.row.idx}: {(power ? target.watts.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " W" : "")}{(fan ? " " + choice : "")}")) }
            : result;
    }
    /// <summary>
    /// With a null readback there are no power rows and no capabilities, and offsets comes out
    /// null.
    /// </summary>
    public object BuildOcState(HostHardwareReadback? cached) {
        LanviTia.Settings settings = app.Settings.Current; HostOcSnapshot state = app.Hardware.Snapshot; LanviTia.OcTrialRecord? trial = settings.GpuOcTrial;
        var power = cached?.Power ?? Array.Empty<LanviTia.GpuService.GpuRow>();
        // Looks up the stored mining base clock for a bus, passing the card uuid when the readback
        // has one.
        LanviTia.GpuBaseClock Base(int bus) {
            LanviTia.GpuService.GpuRow? row = power.FirstOrDefault(row => LanviTia.OcHelperClient.BusFromPciId(row.busId) == bus);
            return LanviTia.OcBaseClock.Find(settings.GpuMiningBase, bus, row?.uuid);
        }
        var caps = cached?.ClockCapabilities ?? new Dictionary<int, LanviTia.GpuClockCaps>();
        // Known-good settings merged with any pending trial, keeping only entries with a clock
        // lock, keyed by bus.
        var effective = LanviTia.OcTrialPolicy.Merge(settings.GpuOcKnownGood, trial?.Pending ?? new List<LanviTia.GpuOcSetting>()).Where(g => g.AnyLockSet).ToDictionary(g => g.Bus);
        var amdBuses = new HashSet<int>();
        // A display card is treated as AMD when it has an "amd" object and an integer "bus_id";
        // those buses are left out of the offsets list.
        if (cached?.DisplayCards is { ValueKind: JsonValueKind.Array } cards) foreach (var card in cards.EnumerateArray()) if (card.TryGetProperty("amd", out var amdInfo) && amdInfo.ValueKind == JsonValueKind.Object && card.TryGetProperty("bus_id", out var bus) && bus.TryGetInt32(out int amdBus)) amdBuses.Add(amdBus);
        var offsets = cached?.Offsets.Where(row => !amdBuses.Contains(row.Bus)).Select(row => {
            int? idx = power.FirstOrDefault(card => LanviTia.OcHelperClient.BusFromPciId(card.busId) == row.Bus)?.idx;
            bool editable = row.CoreEditable || row.MemoryEditable;
            var live = state.LiveClocks.FirstOrDefault(value => value.Bus == row.Bus);
            object? clocks = live == null ? null : new { core = live.CoreMHz, mem = live.MemoryMHz, util = live.Utilization };
            // The core lock block appears only when a positive maximum core clock is known, and
            // the memory lock block only when memory clocks are listed.
            var cap = caps.TryGetValue(row.Bus, out LanviTia.GpuClockCaps? c) && c.CoreMaxMHz > 0 ? c : null;
            // The saved lock value is 0 when no effective lock exists for the bus.
            var saved = effective.TryGetValue(row.Bus, out LanviTia.GpuOcSetting? g) && g.CoreLockSet ? g.CoreLockMHz : 0;
            var memCap = caps.TryGetValue(row.Bus, out LanviTia.GpuClockCaps? mc) && mc.MemClocksMHz.Count > 0 ? mc : null;
            var savedMem = effective.TryGetValue(row.Bus, out LanviTia.GpuOcSetting? g2) && g2.MemLockSet ? g2.MemLockMHz : 0;
            return new {
                bus = row.Bus, idx, name = row.Name, editable, clocks,
                core = new {
                    value = row.Core, min = row.CoreMin, max = row.CoreMax, editable = row.CoreEditable,
                    noticeAbove = LanviTia.OcBaseClock.CoreOffsetWarnAbove(row.Name)
                },
                mem = new { value = row.Memory, min = row.MemoryMin, max = row.MemoryMax, editable = row.MemoryEditable },
                coreLock = cap == null ? null : new {
                    saved, min = cap.CoreMinMHz, max = cap.CoreMaxMHz,
                    baseMHz = Base(row.Bus)?.CoreMHz ?? 0,
                    from = LanviTia.OcBaseClock.CoreLockStart(Base(row.Bus), cap.CoreMinMHz, cap.CoreMaxMHz, row.Name),
                    noticeAbove = LanviTia.OcBaseClock.CoreLockWarnAbove(row.Name, Base(row.Bus)),
                    expected = settings.GpuCoreLockPending.FirstOrDefault(item => item.Bus == row.Bus)?.DeltaMHz
                },
                memLock = memCap == null ? null : new {
                    saved = savedMem, clocks = memCap.MemClocksMHz,
                    baseMHz = Base(row.Bus)?.MemMHz ?? 0,
                    from = LanviTia.OcBaseClock.MemLockStart(Base(row.Bus), memCap.MemClocksMHz)
                }
            };
        }).ToArray();
        LanviTia.SmartOcState smart = settings.SmartOc; ControlMiningSnapshot? mining = app.MiningSnapshot();
        // A reason is given only when a mining snapshot exists and its coin or miner is not
        // supported.
        var unsupported = mining == null || (LanviTia.SmartOcPreset.SupportsCoin(mining.Coin) && LanviTia.SmartOcPreset.SupportsMiner(mining.Miner))
            ? null : "The selected coin or kernel does not support Smart OS overclock.";
        // The rollback text is split on the U+001F separator; with exactly three parts the first
        // and third are joined by a space, e.g. "a", "b", "c" gives "a c", and any other shape is
        // shown as stored.
        string? rollback = settings.GpuOcLastRollback; var rollbackParts = rollback?.Split('\u001F');
        // Smart card stages map Stable to "stable", GaveUp to "gave_up" and all others to
        // "trying"; smart mode is shown as paused when the fleet parameters do not parse.
        return new {
            advancedMaster = settings.OcAdvancedEnabled,
            smart = new {
                version = 3, enabled = smart.Enabled, target = smart.TargetMHz,
                paused = LanviTia.SmartOcConfig.FromFleetParams(settings.SmartOcFleetParams) == null ? "Smart OS overclock is paused for now" : null,
                reason = unsupported,
                cards = smart.Cards.Select(card => new {
                    bus = card.Bus, name = card.Name, core = LanviTia.SmartOcPolicy.CoreLockNow(card), mem = card.MemLockMHz, target = card.TargetMHz, current = card.CurrentMHz,
                    state = card.Stage == LanviTia.SmartOcStage.Stable ? "stable" : card.Stage == LanviTia.SmartOcStage.GaveUp ? "gave_up" : "trying",
                    lowered = card.Lowered
                }).ToArray()
            },
            offsets,
            warning = cached?.WarningCode == null ? null : "GPU readings are temporarily unavailable.",
            trial = trial == null ? null : new {
                state = trial.Origin, startedUtc = trial.StartedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
                minutes = trial.Minutes, rollbackPending = trial.RollbackPending
            },
            rollbackReason = string.IsNullOrEmpty(rollback) ? null : rollbackParts is { Length: 3 } ? rollbackParts[0] + " " + rollbackParts[2] : rollback
        };
    }
}
