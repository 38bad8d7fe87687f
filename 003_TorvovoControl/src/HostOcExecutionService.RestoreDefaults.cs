/*
 * Resets GPU overclock state to defaults and decides whether recovery has finished. It first runs
 * the shared recovery for fans and power and replays deferred clocks. It then settles any
 * unfinished OC trial by writing its restore targets and confirming them. Next it walks each bus
 * still recorded as carrying offsets, resolves the physical card, and zeroes offsets that still
 * match what was recorded, re-reading the driver before forgetting the bus. State changes are
 * persisted through Commit, and where its result is checked a failure puts the previous in-memory
 * value back. The `current` callback is polled between awaits so a superseded run stops early.
 */
using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>Shared local OC owner for automation, startup recovery and offsets.</summary>
public sealed partial class HostOcExecutionService
{
    /// <summary>
    /// `current` returns false once this run should stop; `startup` changes how an interrupted
    /// trial is treated and whether replayed domains leave the known-good list.
    /// </summary>
    public async Task RestoreLockedAsync(Func<bool> current, bool startup = false)
    {
        _cloudActive = false;
        // The cloud recovery record is captured before any restore so it can identify offsets
        // later and supply the local lists restored at the end.
        var before = _working.CloudOcRecovery;
        var inventoryRecovery = new Settings();
        // The shared recovery gets an empty Settings and no-op callbacks; only its FansConfirmed
        // and PowerConfirmed results feed the final decision.
        var restore = await _recovery.RestoreAsync(new(
            current,
            () => inventoryRecovery,
            () => Task.CompletedTask,
            () => Task.CompletedTask,
            () => false));
        if (!current()) return;
        await RestoreDeferredClocksAsync(current, true);
        var recoveredTrial = _working.GpuOcTrial;
        // Trial candidates are cloned before FinishLegacyOcWatch may change the trial, so they
        // remain available as an identity fallback in the bus loop.
        var recoveredTrialCandidates = recoveredTrial?.Pending.Select(g => g.Clone()).ToList()
            ?? new List<GpuOcSetting>();
        if (_working.FinishLegacyOcWatch()) Commit();
        var interrupted = _working.GpuOcTrial;
        // On startup, a smart trial that ended without the user while smart OC is enabled is
        // recorded as a smart fault on each of its buses.
        if (startup && interrupted?.Origin == "smart" && !interrupted.EndedByUser
            && _working.SmartOc.Enabled)
            NoteSmartFaultLocked(interrupted.Pending.Select(g => g.Bus),
                null, "interrupted smart trial");
        var manualRecoveryTrial = _working.GpuOcTrial;
        if (manualRecoveryTrial != null)
        {
            // Candidates are kept for pausing only outside startup, when no rollback was already
            // pending, and for the local, fleet and startup-replay origins.
            var localManual = !startup && !manualRecoveryTrial.RollbackPending
                && manualRecoveryTrial.Origin is "local" or "fleet" or "startup-replay";
            var badCandidates = localManual
                ? manualRecoveryTrial.Pending.Select(g => g.Clone()).ToList()
                : null;
            // Both flags are committed before any hardware write, so a restart during the write
            // finds the rollback still pending.
            manualRecoveryTrial.ResetToDefaults = true;
            manualRecoveryTrial.RollbackPending = true;
            Commit();
            var applyNow = OcTrialPolicy.RestoreTargets(manualRecoveryTrial, true);
            foreach (var bus in applyNow)
            {
                bus.CoreLockSet = false;
                bus.MemLockSet = false;
            }
            if (await WriteTargetsLockedAsync(applyNow, current)
                && await ConfirmOffsetsLockedAsync(applyNow, current))
            {
                // The trial is cleared only after both the write and the confirmation succeed;
                // otherwise it stays pending for a later pass.
                _working.GpuOcTrial = null;
                if (badCandidates != null)
                    _working.OcTrialPaused = badCandidates;
                if (startup && manualRecoveryTrial.Origin is "startup-replay"
                    && !manualRecoveryTrial.EndedByUser)
                    _working.GpuOcKnownGood = OcTrialPolicy.RemoveDomains(
                        _working.GpuOcKnownGood, manualRecoveryTrial.Pending);
                // If the commit fails the trial object is put back so the rollback is retried.
                if (!Commit()) _working.GpuOcTrial = manualRecoveryTrial;
            }
        }
        var clockRecovered = await _clockDefaults.RestoreAsync(current);
        // With no applied buses the driver is not queried; empty, complete results stand in and
        // the loop below has nothing to visit.
        var offsetQuery = _working.GpuOcAppliedBuses.Count > 0
            ? await _driver.ReadOffsetsAsync()
            : new HostOcOffsetQuery(true, Array.Empty<HostOcOffsetCard>(), null, null);
        _offsets = offsetQuery.Cards;
        var inventory = _working.GpuOcAppliedBuses.Count > 0
            ? await _driver.ReadInventoryAsync()
            : new GpuRecoveryInventory(
                true,
                Array.Empty<LocalGpu>(),
                null);
        foreach (var bus in _working.GpuOcAppliedBuses.ToArray())
        {
            if (!current()) return;
            var inventoryRecord = OcOffsetOwnership.CloudOffsetRecoveryRecord(
                before, bus, inventory.Cards, inventory.Complete);
            // Identity is taken from the cloud record first, then the known-good entry, then a
            // candidate from the recovered trial.
            var knownIdentity = inventoryRecord ?? _working.GpuOcKnownGood
                .FirstOrDefault(g => g.Bus == bus)?.Clone()
                ?? recoveredTrialCandidates.FirstOrDefault(g => g.Bus == bus)?.Clone();
            if (knownIdentity == null || string.IsNullOrWhiteSpace(knownIdentity.Uuid))
            {
                // No recorded physical UUID means this process can only use
                // the singular physical GPU/offset pair. If inventory or the
                // driver presents any choice, fail closed until the next sweep.
                var currentCards = inventory.Complete
                    ? inventory.Cards.Where(card => card.Bus == bus).Take(2).ToArray()
                    : Array.Empty<LocalGpu>();
                var currentOffsets = offsetQuery.Ok
                    ? offsetQuery.Cards.Where(card => card.Bus == bus).Take(2)
                        .ToArray()
                    : Array.Empty<HostOcOffsetCard>();
                // Take(2) separates one match from several; the bus is dropped only when exactly
                // one card and one offset entry exist and both offsets are already zero.
                if (currentCards.Length == 1 && offsetQuery.Ok
                    && currentOffsets.Length == 1 && currentOffsets[0].Core == 0
                    && currentOffsets[0].Memory == 0)
                {
                    _working.GpuOcAppliedBuses.Remove(bus);
                    if (!Commit()) _working.GpuOcAppliedBuses.Add(bus);
                    continue;
                }
                Fault(new OcRecoveryFault("offsets",
                    offsetQuery.Ok
                        ? "offset_recovery_unconfirmed"
                        : "offset_query_failed",
                    bus));
                continue;
            }
            var card = OcOffsetOwnership.ResolvePhysicalCard(
                knownIdentity, inventory.Cards, true);
            if (card == null)
            {
                Fault(new OcRecoveryFault("offsets",
                    "offset_recovery_target_unavailable", bus));
                continue;
            }
            // A bus whose writer is not ready is skipped without a fault and stays applied, which
            // keeps recovery pending.
            if (!HardwareWriterReady(card.Bus)) continue;
            var matching = offsetQuery.Ok
                ? offsetQuery.Cards.Where(c => c.Bus == card.Bus).Take(2).ToArray()
                : Array.Empty<HostOcOffsetCard>();
            if (matching.Length != 1)
            {
                Fault(new OcRecoveryFault("offsets",
                    matching.Length > 1
                        ? "offset_recovery_target_ambiguous"
                        : "offset_query_failed",
                    bus, offsetQuery.Detail));
                continue;
            }
            var driverCard = matching[0];
            if (((knownIdentity.CoreSet && driverCard.Core == null)
                || (knownIdentity.MemSet && driverCard.Memory == null)))
            {
                Fault(new OcRecoveryFault("offsets", "offset_query_failed", bus,
                    "Driver did not return the recorded offset domain."));
                continue;
            }
            // A domain is reset only when the driver still reports the recorded, nonzero value.
            // Example: recorded core 150 and driver 150 gives a write of 0; driver 100 gives no
            // write, and the check below then keeps the bus applied.
            var coreChanged = knownIdentity.CoreSet
                && driverCard.Core == knownIdentity.CoreMHz
                && driverCard.Core != 0;
            var memoryChanged = knownIdentity.MemSet
                && driverCard.Memory == knownIdentity.MemMHz
                && driverCard.Memory != 0;
            if (coreChanged || memoryChanged)
            {
                // Domains that are not being reset are passed as null.
                var write = await _driver.WriteOffsetsAsync(
                    card.Bus, coreChanged ? 0 : null, memoryChanged ? 0 : null, current);
                if (!write.Ok)
                {
                    Fault(new OcRecoveryFault("offsets", "default_offset_failed", bus,
                        write.Detail));
                    continue;
                }
            }
            // Offsets are re-read so the bus is forgotten only on a confirmed zero in each
            // recorded domain.
            var after = await _driver.ReadOffsetsAsync();
            // SingleOrDefault throws if more than one card shares the bus.
            var afterOffset = after.Cards.SingleOrDefault(
                c => c.Bus == card.Bus);
            if (after.Ok && afterOffset != null
                && (!knownIdentity.CoreSet || afterOffset.Core == 0)
                && (!knownIdentity.MemSet || afterOffset.Memory == 0))
            {
                _working.GpuOcAppliedBuses.Remove(bus);
                if (!Commit()) _working.GpuOcAppliedBuses.Add(bus);
            }
        }
        // The pending default reset is cleared only after the clock restore reports complete.
        if (clockRecovered.Complete && _working.SmartOc.PendingDefaultReset)
        {
            _working.SmartOc.PendingDefaultReset = false;
            if (!Commit()) _working.SmartOc.PendingDefaultReset = true;
        }
        // Recovery counts as finished only when no driver writes are outstanding and fans, power,
        // clocks, offsets, the trial and the deferred recovery are all settled.
        bool offsetRecovery = !_driver.HasPendingHardwareWrites
            && !_working.SmartOc.PendingDefaultReset
            && clockRecovered.Complete && restore.FansConfirmed
            && restore.PowerConfirmed && _working.GpuOcAppliedBuses.Count == 0
            && _working.GpuOcTrial == null
            && _working.GpuOcDeferredRecovery.Count == 0;
        if (_driver.HasPendingHardwareWrites)
            Fault(new OcRecoveryFault("helper",
                "owned_driver_write_unconfirmed"));
        // After a finished recovery, the local known-good, paused and pending lists are restored
        // from the snapshot taken at the start, and the cloud record is cleared.
        if (offsetRecovery && before != null)
        {
            _working.GpuOcKnownGood = before.LocalKnownGood.Select(g => g.Clone()).ToList();
            _working.OcTrialPaused = before.LocalPaused.Select(g => g.Clone()).ToList();
            _working.GpuCoreLockPending = Copy(before.LocalPending);
            _working.CloudOcRecovery = null;
            if (!Commit()) _working.CloudOcRecovery = before;
        }
        // Recovery stays pending if anything above is unfinished or the cloud record could not be
        // cleared.
        _recoveryPending = !offsetRecovery || _working.CloudOcRecovery != null;
        _status = _recoveryPending ? "reset_pending" : "idle";
    }
}
