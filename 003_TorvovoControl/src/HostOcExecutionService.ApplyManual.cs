/*
 * Applies manually requested GPU overclock settings while holding the _owner lock, and rechecks at
 * several points whether the caller still wants the result and whether _generation has moved. The
 * request is filtered, then refused if cloud or smart management owns the cards or overclocking is
 * switched off. Each target is then checked against the driver's inventory, offset rows and clock
 * caps before anything is written. A request whose set values are all zero is written at once as a
 * reset. Any non-zero value instead commits a trial holding rollback values, and only then writes
 * to the driver.
 */
using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

public sealed partial class HostOcExecutionService
{
    public async Task<HostOcSnapshot> ApplyManualAsync(
        IEnumerable<GpuOcSetting> requested,
        Func<bool> callerCurrent,
        bool mining = true, string origin = OcTrialPolicy.OriginDevice, CancellationToken cancellation = default)
    {
        var generation = Interlocked.Read(in _generation);
        // Current() turns false if the caller withdraws or another call bumps _generation after
        // this one started, so a superseded request stops at its next check.
        bool Current() => callerCurrent() && Interlocked.Read(in _generation) == generation;
        // Released in the finally block, after Refresh().
        await _owner.WaitAsync(cancellation);
        try
        {
            if (!Current())
                return BuildSnapshot() with { Status = "cancelled" };
        // Settings with no domain set are dropped, so an empty request returns the current
        // snapshot unchanged.
        var manual = requested.Where(value => value.AnySet)
            .Select(g => g.Clone()).ToList();
            if (manual.Count == 0) { return BuildSnapshot(); }
        // Counts only non-zero values, so a request like CoreSet with CoreMHz 0 is a pure reset
        // and still passes the disabled-overclock check further down.
        var cloudChanges = manual.Any(g => g.CoreSet && g.CoreMHz != 0 ||
            g.MemSet && g.MemMHz != 0 || g.CoreLockSet && g.CoreLockMHz != 0 ||
            g.MemLockSet && g.MemLockMHz != 0);
        // While cloud control is active, even a reset is refused.
        if (_cloudSelected && (_cloudActive || cloudChanges))
        {
            return BuildSnapshot() with { Status = "cloud_managed" };
        }
        _working = _read();
        if (_working.SmartOc.Enabled)
        {
            _status = "smart_managed";
            return BuildSnapshot();
        }
        if (cloudChanges && (!_working.OverclockEnabled || !_working.OcAdvancedEnabled))
        {
            _status = "disabled";
            return BuildSnapshot();
        }
        var inventory = await _driver.ReadInventoryAsync();
        // Offsets are read only if some target sets an offset; otherwise an empty successful query
        // with no cards is used.
        HostOcOffsetQuery offsetInventory = manual.Any(value => value.AnyOffsetSet)
            ? await _driver.ReadOffsetsAsync()
            : new(true, [], null);
        // Caps are fetched only when a positive lock is requested, since a lock of 0 releases the
        // clock.
        IReadOnlyDictionary<int, GpuClockCaps> clockCaps =
            manual.Any(value => value.CoreLockSet && value.CoreLockMHz > 0 ||
                value.MemLockSet && value.MemLockMHz > 0)
            ? await _driver.ReadClockCapsAsync()
            : new Dictionary<int, GpuClockCaps>();
        // The driver reads above are awaited, so the request may have been superseded meanwhile.
        if (!Current())
            return BuildSnapshot() with { Status = "cancelled" };
        foreach (var target in manual)
        {
            // The first card that can't be resolved fails the whole request before anything is
            // written.
            var card = ResolveManualTarget(target, inventory.Cards);
            if (card is null)
            {
                Fault(new OcRecoveryFault(
                    "manual", "oc_target_unavailable", target.Bus, null));
                _status = "partial_failure";
                return BuildSnapshot();
            }
            target.Bus = card.Bus;
            target.Name = card.Name;
            target.Uuid = card.Uuid;
            // A row is used only when exactly one offset row matches the bus. With zero or
            // duplicate rows it is null, which faults any requested core or memory offset.
            var row = offsetInventory.Cards
                .Where(row => row.Bus == card.Bus).Take(2).ToArray() is { Length: 1 }
                    rows
                ? rows[0] : null;
            // Zeroing an offset needs only the domain to exist; a non-zero value also needs it to
            // be editable.
            if ((target.CoreSet && (row is null || row.Core is null ||
                    target.CoreMHz != 0 && !row.CoreEditable)) ||
                (target.MemSet && (row is null || row.Memory is null ||
                    target.MemMHz != 0 && !row.MemoryEditable)))
            {
                Fault(new OcRecoveryFault(
                    "manual", "offset_control_unavailable", target.Bus,
                    offsetInventory.Detail));
                _status = "partial_failure";
                return BuildSnapshot();
            }
            // caps stays null for an unknown bus. The Validate error only matters below when a
            // positive lock is requested.
            clockCaps.TryGetValue(card.Bus, out var caps);
            var clockError = GpuClockLock.Validate(
                caps, target.CoreLockSet ? target.CoreLockMHz : null,
                target.MemLockSet ? target.MemLockMHz : null, card.Name, card.Bus);
            if ((target.CoreLockSet && target.CoreLockMHz > 0 ||
                    target.MemLockSet && target.MemLockMHz > 0) &&
                clockError is not null)
            {
                Fault(new OcRecoveryFault(
                    "manual", "clock_control_unavailable", card.Bus, clockError));
                _status = "partial_failure";
                return BuildSnapshot();
            }
        }
        // Current() is evaluated per entry, so once it turns false the remaining entries are
        // removed. An emptied list returns reset_pending.
        var detachedDeferred =
            manual.RemoveAll(value => !Current()) > 0;
        if (manual.Count == 0) { _status = "reset_pending"; return BuildSnapshot(); }
        await RestoreDeferredClocksAsync(Current, !mining);
        detachedDeferred |= manual.RemoveAll(value =>
            !Current()) > 0;
        if (manual.Count == 0) { _status = "reset_pending"; return BuildSnapshot(); }
        var blocked = _working.GpuOcTrial;
        // When the blocked trial's cards can't be detached, settings are reloaded and nothing is
        // applied.
        if (blocked is not null && !DetachBlockedTrialCards(blocked))
        {
            _working = _read();
            _status = "save_pending";
            return BuildSnapshot();
        }
        // A running trial is superseded. It is rolled back, the domains Supersede marks are
        // forgotten from known-good, and its carry-over is merged into this request. Offsets are
        // re-read because the rollback may have changed them.
        if (_working.GpuOcTrial is { } previous)
            {
                var effective = manual.Select(g => new OcDomains(
                    g.Bus, g.CoreSet, g.MemSet,
                    g.CoreLockSet, g.MemLockSet));
                var classified = OcTrialPolicy.Supersede(previous, effective);
                await RollbackLockedAsync(
                    previous, "replaced by saved parameters", Current);
                // A trial still present after the rollback means it didn't complete.
                if (!Current() || _working.GpuOcTrial is not null)
                {
                    _status = "reset_pending";
                    return BuildSnapshot();
                }
                _working.GpuOcKnownGood = OcTrialPolicy.RemoveDomains(
                    _working.GpuOcKnownGood, classified.ForgetFromKnownGood);
                manual = MergeRequested(classified.CarryOver, manual);
                if (manual.Any(value => value.AnyOffsetSet))
                    offsetInventory = await _driver.ReadOffsetsAsync();
                if (!Current())
                    return BuildSnapshot() with { Status = "cancelled" };
            }
        // Reset path with no trial. Offsets must be written and then confirmed before known-good
        // and paused entries are cleared.
        if (manual.All(value => (!value.CoreSet || value.CoreMHz == 0) &&
            (!value.MemSet || value.MemMHz == 0) &&
            (!value.CoreLockSet || value.CoreLockMHz == 0) &&
            (!value.MemLockSet || value.MemLockMHz == 0)))
        {
            var reset = await WriteTargetsLockedAsync(manual, Current)
                && await ConfirmOffsetsLockedAsync(manual, Current);
            if (reset)
            {
                _working.GpuOcKnownGood =
                    OcTrialPolicy.RemoveDomains(_working.GpuOcKnownGood, manual);
                _working.OcTrialPaused =
                    OcTrialPolicy.RemoveDomains(_working.OcTrialPaused, manual);
                foreach (var bus in manual.Select(g => g.Bus).Distinct())
                {
                    // A bus leaves the applied list only once no known-good offset remains for it.
                    if (!_working.GpuOcKnownGood.Any(g => g.Bus == bus &&
                        g.AnyOffsetSet)) _working.GpuOcAppliedBuses.Remove(bus);
                }
                _status = Commit() ? "manual" : "save_pending";
            }
            else _status = "reset_pending";
        }
        else
        {
        // A rollback restores what the cards ran at before: their known-good values, else defaults.
        var pending = manual.Select(g => _working.GpuOcKnownGood.FirstOrDefault(k => k.Bus == g.Bus)?.Clone() ?? new GpuOcSetting { Bus = g.Bus }).ToList();
        _working.GpuOcWatch = null;
        // The trial is committed before any driver write, so a failed commit writes nothing.
        _working.GpuOcTrial = OcTrialPolicy.Start(
            manual, pending, inventory.Cards.Count,
            DateTime.UtcNow, origin);
        if (!Commit()) { _status = "save_pending"; return BuildSnapshot(); }
        _trialSince = _lastHealth = _now();
        _trialMinedSeconds = 0;
        Event("trial_started");
        var toWrite = manual.Select(value => value.Clone()).ToArray();
        // Without mining, locks are left out of the written copies, while the trial still records
        // them.
        if (!mining)
            foreach (var value in toWrite)
                value.CoreLockSet = value.MemLockSet = false;
        var wrote = await WriteTargetsLockedAsync(toWrite, Current);
        if (wrote)
        {
            _status = "trial";
        }
        else
        {
        // A rejected write rolls back to the values held in pending.
        await RollbackLockedAsync(
            _working.GpuOcTrial, "driver rejected updated parameters", Current);
        if (_status == "manual") _status = "partial_failure";
        }
        }
        // `is "manual" or "trial"` binds inside the pattern, so the && applies to both statuses.
        if (detachedDeferred && _status is "manual" or "trial") _status = "partial_failure";
            // Work already done stays in place, but a request that is no longer current is
            // reported as cancelled.
            return !Current()
                ? BuildSnapshot() with { Status = "cancelled" } : BuildSnapshot();
        }
        finally { Refresh(); _owner.Release(); }
    }
}
