/*
 * Coordinates the OC execution owner's SMART mode, trial rollback, post-write offset checks,
 * health reads and periodic power/fan re-application. Public entry points take the _owner
 * semaphore, reload _working through _read(), and call Refresh() and release the semaphore in
 * finally. The private methods with Locked in their names do no locking of their own. Settings
 * changes become durable only through Commit(). The current() callback is rechecked after awaited
 * driver calls, so stale work stops before it writes state or hardware.
 */
using System.Text.Json;
using static LanviTia.OcHelperClient;
using static LanviTia.OcHelperProtocol;

namespace Torvovo.Control;

// Host asynchronous owner. Its semaphore is the single writer for OC settings/status and helpers, so
// SSE, Manual.Save, request/trial, SMART, rollback and drift never chorus their reads or writes.
/// <summary>
/// Single owner for hardware OC execution, manual/SMART persistence and recovery. Control and SSE edges
/// call this service; they never program helpers or settings directly.
/// </summary>
public sealed partial class HostOcExecutionService
{
    /// <summary>
    /// Rebuilds the health signals from live driver readings. The metrics already measured are
    /// copied, and DriverReadable and OffsetsMatchPending are narrowed by an inventory and offset
    /// check of what the host expects to be programmed.
    /// </summary>
    private async Task<LanviTia.OcHealthSignals> ReadActualHealthLockedAsync(LanviTia.OcHealthSignals metrics, Func<bool> current)
    {
        // The expected set is the trial's pending list when a trial exists. Otherwise, when SMART
        // is on, it is one core setting per SMART card at its CurrentMHz, with a GaveUp card
        // expected at 0. Otherwise it is empty.
        var pending = _working.GpuOcTrial?.Pending ?? (_working.SmartOc.Enabled
            ? _working.SmartOc.Cards.Select(c => new LanviTia.GpuOcSetting
            {
                Bus = c.Bus,
                Uuid = c.Uuid,
                Name = c.Name,
                CoreSet = true,
                CoreMHz = c.Stage == LanviTia.SmartOcStage.GaveUp ? 0 : c.CurrentMHz
            }).ToList()
            : []);
        LanviTia.GpuRecoveryInventory inventory;
        HostOcOffsetQuery offsetQuery;
        try
        {
            inventory = await _driver.ReadInventoryAsync();
            // Offsets are only read when some expected setting has an offset. Otherwise an Ok,
            // empty query stands in, so offsetsReadable stays true.
            offsetQuery = pending.Any(g => g.AnyOffsetSet)
                ? await _driver.ReadOffsetsAsync()
                : new HostOcOffsetQuery(true, Array.Empty<HostOcOffsetCard>());
        }
        catch (Exception e)
        {
            // Any driver exception is reported as a health fault. Both readings are then marked
            // not complete and not Ok, which forces DriverReadable to false.
            Fault(new("health", "driver_health_read_failed", null, e.GetType().Name));
            inventory = new LanviTia.GpuRecoveryInventory(false, [], null);
            offsetQuery = new HostOcOffsetQuery(false, Array.Empty<HostOcOffsetCard>());
        }
        var missing = new List<int>();
        var mismatch = new List<int>();
        var offsetsReadable = offsetQuery.Ok;
        foreach (var g in pending)
        {
            // A card that cannot be matched in the inventory counts as missing even when it has no
            // offsets to compare.
            var card = LanviTia.OcOffsetOwnership.ResolvePhysicalCard(g, inventory.Cards, false);
            if (card is null)
            {
                missing.Add(g.Bus);
                continue;
            }
            if (!g.AnyOffsetSet)
                continue;
            // Take(2) is enough to tell exactly one row from none or a duplicate for the bus. An
            // ambiguous row, or a null value for a set domain, marks the offsets unreadable
            // instead of mismatched.
            var rows = offsetQuery.Cards.Where(row => row.Bus == card.Bus).Take(2).ToArray();
            if (rows.Length != 1 || g.CoreSet && rows[0].Core is null
                || g.MemSet && rows[0].Memory is null)
            {
                offsetsReadable = false;
                continue;
            }
            // && binds tighter than ||, so each domain is compared only when it is set. For
            // example, CoreSet with CoreMHz 150 and a read Core of 100 adds the bus to mismatch.
            if (g.CoreSet && rows[0].Core != g.CoreMHz || g.MemSet && rows[0].Memory != g.MemMHz)
                mismatch.Add(g.Bus);
        }
        // DriverReadable needs the caller to still be current as well as readable metrics, a
        // complete inventory and readable offsets. The other values are copied from metrics, apart
        // from the two bus lists.
        return new LanviTia.OcHealthSignals
        {
            DriverReadable = current() && metrics.DriverReadable && inventory.Complete && offsetsReadable,
            VisibleGpuCount = inventory.Cards.Count,
            OffsetsMatchPending = metrics.OffsetsMatchPending
                && missing.Count == 0 && mismatch.Count == 0,
            Mining = metrics.Mining,
            MinerRunning = metrics.MinerRunning,
            PartialZeroSeconds = metrics.PartialZeroSeconds,
            AllZeroSeconds = metrics.AllZeroSeconds,
            KernelRestartsSinceStart = metrics.KernelRestartsSinceStart,
            MaxTempC = metrics.MaxTempC,
            ZeroAtHighPowerSeconds = metrics.ZeroAtHighPowerSeconds,
            ZeroAtHighPowerSlots = metrics.ZeroAtHighPowerSlots,
            PartialZeroSlots = metrics.PartialZeroSlots,
            StoppedGpuIndexes = metrics.StoppedGpuIndexes,
            MissingBuses = missing,
            MismatchBuses = mismatch,
            SuspectSlots = metrics.SuspectSlots
        };
    }

    /// <summary>
    /// Marks the trial for rollback and commits that mark before touching hardware, so the rollback
    /// intent is persisted first. Any failed step returns early and leaves status reset_pending
    /// with _recoveryPending set.
    /// </summary>
    private async Task RollbackLockedAsync(LanviTia.OcTrialRecord trial, string reason, Func<bool> current)
    {
        _status = "reset_pending";
        _recoveryPending = true;
        trial.RollbackPending = true;
        trial.RollbackReason = reason;
        // The fault is tied to a bus only when the trial covers exactly one card. Otherwise the
        // bus is null.
        if (trial.Origin == "cloud")
            Fault(new("trial", LanviTia.OcFailurePresentation.ClassifyRollback(reason),
                trial.Pending.Count == 1 ? trial.Pending[0].Bus : null, reason));
        if (!Commit()) return;
        // The restore targets are written, then read back through ConfirmOffsetsLockedAsync. The
        // trial is cleared only when both succeed.
        if (!await WriteTargetsLockedAsync(LanviTia.OcTrialPolicy.RestoreTargets(trial), current)) return;
        if (!await ConfirmOffsetsLockedAsync(LanviTia.OcTrialPolicy.RestoreTargets(trial), current)) return;
        _working.GpuOcTrial = null;
        _working.GpuOcLastRollback = reason;
        if (!Commit())
        {
            // If the cleared state cannot be committed, the trial is put back in memory so
            // _working still matches what was persisted.
            _working.GpuOcTrial = trial;
            return;
        }
        _recoveryPending = false;
        _status = "manual";
        Event("trial_rolled_back", new { reason });
        if (trial.Origin == "cloud")
        {
            // A cloud trial also restores owned defaults after rolling back. The cloud run ends
            // with status reset_pending if that restore left recovery pending, otherwise failed.
            await RestoreLockedAsync(current);
            _cloudActive = false;
            _status = _recoveryPending ? "reset_pending" : "failed";
        }
    }

    /// <summary>
    /// Succeeds only if every setting with an offset maps to exactly one read row whose set domains
    /// equal the targets. A null reading never equals a target, so it fails. With no offset targets
    /// the result is just current().
    /// </summary>
    private async Task<bool> ConfirmOffsetsLockedAsync(
        IEnumerable<LanviTia.GpuOcSetting> values,
        Func<bool> current)
    {
        var targets = values.Where(g => g.AnyOffsetSet).ToArray();
        if (targets.Length == 0) return current();
        var inventory = await _driver.ReadInventoryAsync();
        var query = await _driver.ReadOffsetsAsync();
        if (!current() || !query.Ok || !inventory.Complete) return false;
        foreach (var target in targets)
        {
            var card = LanviTia.OcOffsetOwnership.ResolvePhysicalCard(target, inventory.Cards, false);
            if (card is null) return false;
            var rows = query.Cards.Where(row => row.Bus == card.Bus).Take(2).ToArray();
            if (rows.Length != 1
                || target.CoreSet && rows[0].Core != target.CoreMHz
                || target.MemSet && rows[0].Memory != target.MemMHz)
                return false;
        }
        return current();
    }

    /// <summary>
    /// Volatile.Write publishes the new selection to other threads without taking _owner.
    /// </summary>
    public void SetMiningSelection(string? coin, string? miner)
        => Volatile.Write(ref _miningSelection, new Selection(coin, miner));

    /// <summary>
    /// SmartOC is profile-neutral; its fleet tuning is one global blob. Configure it before every
    /// fleet-capability decision or target computation, including enable and power/fan restore.
    /// </summary>
    private bool ConfigureSmart()
    {
        // Returns true only when the stored fleet parameters parse to a config that is Available.
        // The parsed result, even null, is still handed to ConfigureFleet.
        var config = LanviTia.SmartOcConfig.FromFleetParams(
            _working.SmartOcFleetParams);
        LanviTia.SmartOcConfig.ConfigureFleet(config);
        return config is { Available: true };
    }

    public async Task<HostOcSnapshot> SetSmartAsync(bool enabled, string? fleetParameters,
        bool mining, string? coin, string? miner, Func<bool> current,
        CancellationToken cancellation = default,
        bool applyHardware = true)
    {
        // Enabling validates parameters, selection and driver state, takes a snapshot of the
        // manual state, restores hardware, then resets the SMART cards. Disabling restores that
        // snapshot. Both paths commit before power/fan and SMART are applied.
        await _owner.WaitAsync(cancellation);
        try
        {
            _working = _read();
            // While the cloud is selected, nothing is changed and the snapshot is only relabelled.
            if (_cloudSelected) return BuildSnapshot() with { Status = "cloud_managed" };
            if (enabled)
            {
                // With no new parameters, the stored ones are validated and reused.
                var raw = fleetParameters ?? _working.SmartOcFleetParams;
                var cfg = LanviTia.SmartOcConfig.FromFleetParams(raw);
                if (cfg is null)
                {
                    Fault(new("smart", "smart_parameters_unavailable"));
                    _status = "invalid";
                    return BuildSnapshot();
                }
                LanviTia.SmartOcConfig.ConfigureFleet(cfg);
                if (!LanviTia.SmartOcPreset.SupportsCoin(coin)
                    || !LanviTia.SmartOcPreset.SupportsMiner(miner))
                {
                    Fault(new("smart", "smart_selection_unsupported"));
                    _status = "invalid";
                    return BuildSnapshot();
                }
                var inventory = await _driver.ReadInventoryAsync();
                var query = await _driver.ReadOffsetsAsync();
                // A stale caller gets the current snapshot without a status change.
                if (!current()) return BuildSnapshot();
                if (!SyncSmartLocked(inventory, query))
                {
                    _status = "partial_failure";
                    return BuildSnapshot();
                }
                // When SMART is already on, only the parameter edit is persisted. No hardware
                // restore or card reset happens.
                if (_working.SmartOc.Enabled)
                {
                    // Already active: only the parameter edit is persisted.
                    _working.SmartOcFleetParams = raw;
                    _status = Commit() ? "smart" : "save_pending";
                    return BuildSnapshot();
                }
                _working.SmartOcFleetParams = raw;
                // The manual state is only captured on the off-to-on transition, so later
                // parameter edits cannot overwrite it.
                _working.OcManualBeforeSmart = LanviTia.SmartOcManualSnapshot.Take(
                    _working.OcAdvancedEnabled, _working.GpuOcKnownGood);
            }
            else if (!_working.SmartOc.Enabled) return BuildSnapshot();
            if (applyHardware)
            {
                // Release helper ownership before changing profile/fan/power.
                await RestoreLockedAsync(current);
                // If the restore left recovery pending, nothing below runs and the persisted
                // settings stay as they were.
                if (!current() || _recoveryPending) return BuildSnapshot();
            }

            // Manual known-good, paused, trial and watch state are cleared on both paths. When
            // disabling, they are then refilled from the snapshot if one exists.
            _working.GpuOcKnownGood = [];
            _working.OcTrialPaused = [];
            _working.GpuOcTrial = null;
            _working.GpuOcWatch = null;
            if (enabled)
            {
                _working.OcAdvancedEnabled = false;
                // Every SMART card restarts from its target clock in the Trying stage, with its
                // step-down history cleared.
                foreach (var card in _working.SmartOc.Cards)
                {
                    card.CurrentMHz = card.TargetMHz;
                    card.CoreLockNowMHz = card.CoreLockMHz;
                    card.LastLoweredCore = false;
                    card.Stage = LanviTia.SmartOcStage.Trying;
                    card.Lowered = 0;
                    card.LastReason = "";
                }
                _working.SmartOc.MachineFaultsUtc.Clear();
            }
            else
            {
                var snapshot = _working.OcManualBeforeSmart;
                if (snapshot is not null)
                {
                    // Clone gives the restored known-good list its own setting objects, separate
                    // from the snapshot's.
                    _working.GpuOcKnownGood = [.. snapshot.KnownGood.Select(g => g.Clone())];
                    _working.OcAdvancedEnabled = snapshot.AdvancedEnabled;
                    _working.OcManualBeforeSmart = null;
                }
                _working.SmartOcFleetParams = null;
                LanviTia.SmartOcConfig.ConfigureFleet(null);
            }
            _working.SmartOc.Enabled = enabled;
            // If the commit fails, no power/fan or SMART clocks are applied, and status is
            // save_pending.
            if (!Commit()) { _status = "save_pending"; return BuildSnapshot(); }
            if (applyHardware)
            {
                var rows = await _driver.ReadPowerAsync();
                var inventory = await _driver.ReadInventoryAsync();
                if (current())
                    await ApplyPowerFanLockedAsync(rows, inventory.Cards, current);
                // SMART clocks are only applied while mining. Otherwise enabling just persists the
                // mode and applies power/fan.
                if (mining && enabled && current())
                    await ApplySmartLockedAsync(current);
            }
            _status = enabled ? "smart" : "manual";
            return BuildSnapshot();
        }
        catch (Exception e)
        {
            Fault(new("smart", "smart_operation_failed", null, e.GetType().Name));
            _status = "partial_failure";
            return BuildSnapshot();
        }
        finally { Refresh(); _owner.Release(); }
    }

    private bool SyncSmartLocked(LanviTia.GpuRecoveryInventory inventory,
        HostOcOffsetQuery query)
    {
        // An incomplete inventory, a failed offset query or zero visible cards fails the whole
        // sync.
        if (!inventory.Complete || !query.Ok || inventory.Cards.Count == 0)
        {
            Fault(new("smart", "smart_driver_unavailable", null, query.Detail));
            return false;
        }
        // One visible card without a preset for its name rejects SMART for the whole machine.
        if (inventory.Cards.Any(card => LanviTia.SmartOcPreset.For(card.Name) is null))
        {
            Fault(new("smart", "smart_card_parameters_unavailable"));
            return false;
        }
        var local = new List<LanviTia.SmartOcLocalGpu>();
        foreach (var card in inventory.Cards)
        {
            var editable = query.Cards.Where(g => g.Bus == card.Bus).Take(2).ToArray();
            // Cards without exactly one row that has an editable, non-null core are skipped rather
            // than failing the sync.
            if (editable.Length != 1 || !editable[0].CoreEditable || editable[0].Core is null) continue;
            var row = editable[0];
            var baseline = LanviTia.OcBaseClock.Find(_working.GpuMiningBase, card.Bus, card.Uuid);
            // The baseline core falls back to 2500 when no mining base clock is stored or its
            // CoreMHz is not positive.
            local.Add(new(card.Uuid, card.Bus, card.Name, row.CoreMin,
                row.CoreMax, row.Core.Value, baseline?.CoreMHz > 0 ? baseline.CoreMHz : 2500));
        }
        LanviTia.SmartOcPolicy.Sync(_working.SmartOc, local);
        // If syncing leaves no SMART cards, there is nothing to control and the sync fails.
        if (_working.SmartOc.Cards.Count == 0)
        {
            Fault(new("smart", "smart_driver_controls_unavailable"));
            return false;
        }
        return true;
    }

    private LanviTia.SmartOcPolicy.FaultOutcome NoteSmartFaultLocked(
        IEnumerable<int> buses, LanviTia.OcHealthSignals? health, string reason,
        Func<int, int?>? indexToBus = null)
    {
        // Without an index-to-bus mapper, every GPU index maps to null.
        var outcome = LanviTia.SmartOcPolicy.OnFault(_working.SmartOc, buses, health,
            indexToBus ?? (_ => null), DateTime.UtcNow, reason, recordMachine: true);
        // On a step-down, the stepped buses lose their core and core-lock domains from known-good.
        // On a stop-all, SMART is disabled and a default reset is flagged instead.
        if (!outcome.StopAll)
            _working.GpuOcKnownGood = LanviTia.OcTrialPolicy.RemoveDomains(
                _working.GpuOcKnownGood,
                outcome.Steps.Select(step => new LanviTia.GpuOcSetting
                {
                    Bus = step.Bus,
                    CoreSet = true,
                    CoreLockSet = true
                }));
        if (outcome.StopAll)
        {
            _working.SmartOc.Enabled = false;
            _working.SmartOc.PendingDefaultReset = true;
        }
        _working.GpuOcLastRollback = reason;
        // The commit result is not checked, and the event is raised either way.
        Commit();
        Event(outcome.StopAll ? "smart_stopped_after_repeated_faults" : "smart_stepped_down",
            new
            {
                outcome.MachineLevel,
                outcome.SafeMode,
                Buses = outcome.Steps.Select(step => step.Bus).ToArray()
            });
        return outcome;
    }

    private async Task HandleSmartFaultLockedAsync(LanviTia.OcTrialRecord failing,
        LanviTia.OcHealthSignals health, string reason, Func<bool> current)
    {
        // Power rows supply the GPU index to PCI bus mapping used to attribute health slots to
        // cards.
        var rows = await _driver.ReadPowerAsync();
        var outcome = NoteSmartFaultLocked(failing.Pending.Select(g => g.Bus), health, reason,
            index => rows.FirstOrDefault(g => g.idx == index) is { } row
                ? LanviTia.OcHelperClient.BusFromPciId(row.busId) : null);
        if (!current()) return;
        if (outcome.StopAll) { await GiveUpSmartLockedAsync(current); return; }
        // Rolls the trial back when no step is still trying, which includes an empty step list. If
        // any stepped card has not given up, SMART is re-applied at the lowered clocks.
        if (!outcome.Steps.Any(step => !step.GaveUp))
        {
            await RollbackLockedAsync(failing, reason, current);
            return;
        }
        await ApplySmartLockedAsync(current);
    }

    private async Task ObserveSmartSteadyLockedAsync(
        LanviTia.OcHealthSignals health, Func<bool> current)
    {
        // Prefix increment makes the first call tick 1, so the check runs on ticks 1, 5, 9 and so
        // on.
        if (++_smartSteadyTicks % 4 != 1) return;
        var rows = await _driver.ReadPowerAsync();
        // Cards that already gave up are excluded, so they are never stepped again.
        var buses = LanviTia.SmartOcAttribution.CardBuses(health, index =>
                rows.FirstOrDefault(g => g.idx == index) is { } row
                    ? LanviTia.OcHelperClient.BusFromPciId(row.busId) : null, false)
            .Where(bus => !_working.SmartOc.Cards.Any(card => card.Bus == bus
                && card.Stage == LanviTia.SmartOcStage.GaveUp))
            .ToArray();
        if (buses.Length == 0) return;
        // With two or more mismatched buses covering every SMART card, the fault is recorded
        // without the health signals.
        var machine = health.MismatchBuses.Count >= 2
            && _working.SmartOc.Cards.All(card => health.MismatchBuses.Contains(card.Bus));
        var outcome = NoteSmartFaultLocked(buses, machine ? null : health,
            "smart steady-state GPU fault", index => rows.FirstOrDefault(g => g.idx == index) is { } row
                ? LanviTia.OcHelperClient.BusFromPciId(row.busId) : null);
        if (outcome.StopAll)
        {
            await GiveUpSmartLockedAsync(current);
            return;
        }
        if (current()) await ApplySmartLockedAsync(current);
    }

    private async Task GiveUpSmartLockedAsync(Func<bool> current)
    {
        // The known-good and paused lists are only pruned once the restore has finished with the
        // caller current and no recovery pending.
        await RestoreLockedAsync(current);
        if (!current() || _recoveryPending) return;
        // All four domains of every SMART card are removed from both lists.
        var cleared = _working.SmartOc.Cards.Select(card => new LanviTia.GpuOcSetting
        {
            Bus = card.Bus,
            CoreSet = true,
            MemSet = true,
            CoreLockSet = true,
            MemLockSet = true
        }).ToArray();
        _working.GpuOcKnownGood = LanviTia.OcTrialPolicy.RemoveDomains(_working.GpuOcKnownGood, cleared);
        _working.OcTrialPaused = LanviTia.OcTrialPolicy.RemoveDomains(_working.OcTrialPaused, cleared);
        if (!Commit())
        {
            _recoveryPending = true;
            _status = "save_pending";
        }
    }

    public async Task<HostOcSnapshot> ApplySavedPowerFanAsync(IReadOnlyCollection<int>? buses,
        bool power, bool fan, Func<bool> current, CancellationToken cancellation = default)
    {
        await _owner.WaitAsync(cancellation);
        try
        {
            _working = _read();
            if (_cloudSelected) return BuildSnapshot() with { Status = "cloud_managed" };
            // Status becomes partial_failure if _faultSequence changed while power/fan was
            // applied. It stays manual even when a stale caller skipped the apply.
            var faultsBefore = Interlocked.Read(ref _faultSequence);
            var rows = await _driver.ReadPowerAsync();
            var inventory = await _driver.ReadInventoryAsync();
            if (current())
                await ApplyPowerFanLockedAsync(rows, inventory.Cards, current, buses, power, fan);
            _status = Interlocked.Read(ref _faultSequence) == faultsBefore
                ? "manual"
                : "partial_failure";
            return BuildSnapshot();
        }
        catch (Exception e)
        {
            Fault(new("manual-power-fan", "power_fan_apply_failed", null, e.GetType().Name));
            _status = "partial_failure";
            return BuildSnapshot();
        }
        finally { Refresh(); _owner.Release(); }
    }

    /// <summary>
    /// Bounded power/fan residency poll: while mining, saved fan/power values are re-applied at most once
    /// per 5 minutes on this execution owner, skipping when it is busy.
    /// It is intentionally limited to the Mining power/fan domain only—never hashrate/OC.
    /// </summary>
    public async Task DefendPowerFanAsync(Func<bool> mining,
        CancellationToken cancellation = default)
    {
        // The five-minute interval and the mining state are checked before the semaphore, so most
        // polls return without locking.
        if (_now() - Interlocked.Read(ref _lastDrift)
                < TimeSpan.FromMinutes(5).TotalMilliseconds || !mining()) return;
        // A zero timeout skips this poll when another operation holds _owner, instead of queueing
        // behind it.
        if (!await _owner.WaitAsync(0, cancellation)) return;
        try
        {
            // Mining and cloud state are checked again under the lock. A cloud selection that is
            // not yet active is skipped.
            if (!mining() || _cloudSelected && !_cloudActive) return;
            _working = _read();
            if (!_cloudActive && !_working.OverclockEnabled) return;
            // The timestamp is taken before the driver reads, so a failed attempt also waits the
            // full interval.
            _lastDrift = _now();
            var rows = await _driver.ReadPowerAsync();
            var inventory = await _driver.ReadInventoryAsync();
            // mining is passed as the currency check. Power is only re-applied when SMART is off,
            // and fan is always re-applied.
            if (mining())
                await ApplyPowerFanLockedAsync(rows, inventory.Cards, mining, null,
                    !_working.SmartOc.Enabled, true, true);
        }
        catch (Exception e)
        {
            Fault(new("drift", "power_fan_defense_failed", null, e.GetType().Name));
        }
        finally { Refresh(); _owner.Release(); }
    }

    public async Task<HostOcSnapshot> RestoreOwnedDefaultsExplicitAsync(Func<bool> current,
        CancellationToken cancellation = default)
    {
        // InvalidateRun is called before waiting on _owner, not while holding it.
        InvalidateRun();
        await _owner.WaitAsync(cancellation);
        try
        {
            _working = _read();
            await RestoreLockedAsync(current);
            return BuildSnapshot();
        }
        catch (Exception e)
        {
            Fault(new("defaults", "explicit_default_recovery_failed", null, e.GetType().Name));
            // If the recovery throws, status is left as reset_pending.
            _status = "reset_pending";
            return BuildSnapshot();
        }
        finally { Refresh(); _owner.Release(); }
    }
}
