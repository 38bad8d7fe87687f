/*
 * Applies each target's offsets, then its clock locks, and returns false as soon as current()
 * reports false. Offsets are written only when the card resolves to one inventory entry and one
 * driver entry that allow the edit. Other failures record a fault and move on, so one bad card
 * does not stop the rest. The result is true only if every card completed and current() still
 * holds.
 */
using LanviTia;

namespace Torvovo.Control;

public sealed partial class HostOcExecutionService
{
    private async Task<bool> WriteTargetsLockedAsync(IEnumerable<GpuOcSetting> targets, Func<bool> current)
    {
        var inventory = await _driver.ReadInventoryAsync();
        var complete = true;
        foreach (var target in targets)
        {
            if (!current()) return false;
            // An unresolved card skips both the offset and clock steps.
            var card = OcOffsetOwnership.ResolvePhysicalCard(target, inventory.Cards, false);
            if (card is null)
            {
                Fault(new OcRecoveryFault("clocks", "clock_target_unavailable", target.Bus));
                complete = false;
                continue;
            }
            if (!HardwareWriterReady(card.Bus)) { complete = false; continue; }
            // Offsets need exactly one logical match in a complete inventory; an ambiguous card
            // skips offsets but still gets its clock locks.
            if (target.AnyOffsetSet && (!inventory.Complete || inventory.Cards.Count(candidate => OcOffsetOwnership.LogicalIdentityMatches(target, candidate)) != 1))
            {
                Fault(new OcRecoveryFault("offsets", "offset_target_ambiguous", target.Bus));
                complete = false;
            }
            else if (target.AnyOffsetSet)
            {
                var offsets = await _driver.ReadOffsetsAsync();
                // Two entries are enough to tell unique from ambiguous; none or two leave
                // driverCard null, which faults any requested offset.
                var matches = offsets.Cards.Where(entry => OcOffsetOwnership.DriverIdentityMatches(target, entry)).Take(2).ToArray();
                var driverCard = matches.Length == 1 ? matches[0] : null;
                int? core = target.CoreSet ? target.CoreMHz : null;
                int? memory = target.MemSet ? target.MemMHz : null;
                // A zero target is allowed on a non-editable offset; a zero target already at 0 is
                // dropped as nothing to write.
                if (core is { } coreTarget && (!offsets.Ok || driverCard?.Core is null || (coreTarget != 0 && !driverCard.CoreEditable)))
                {
                    core = null;
                    complete = false;
                    Fault(new OcRecoveryFault("offsets", "core_offset_unavailable", target.Bus, offsets.Detail));
                }
                else if (core == 0 && driverCard?.Core == 0) core = null;
                if (memory is { } memoryTarget && (!offsets.Ok || driverCard?.Memory is null || (memoryTarget != 0 && !driverCard.MemoryEditable)))
                {
                    memory = null;
                    complete = false;
                    Fault(new OcRecoveryFault("offsets", "memory_offset_unavailable", target.Bus, offsets.Detail));
                }
                else if (memory == 0 && driverCard?.Memory == 0) memory = null;
                if (core is not null || memory is not null)
                {
                    // The bus is marked applied even when only zero resets are written.
                    if (!_working.GpuOcAppliedBuses.Contains(target.Bus)) _working.GpuOcAppliedBuses.Add(target.Bus);
                    // A commit failure skips the write and the clock step for this card.
                    if (core is not (null or 0) || memory is not (null or 0))
                    {
                        // Durably record capability before the first click after restart recovery.
                        if (!Commit()) { complete = false; continue; }
                    }
                    var result = await _driver.WriteOffsetsAsync(card.Bus, core, memory, current);
                    if (!result.Ok)
                    {
                        Fault(new OcRecoveryFault("offsets", "offset_write_failed", target.Bus, result.Detail));
                        complete = false;
                    }
                }
            }
            if (!current()) return false;
            // Rechecked because the awaited offset write may have changed writer readiness.
            if (!HardwareWriterReady(card.Bus)) { complete = false; continue; }
            if (target.AnyLockSet)
            {
                var clocks = await _clocks.ApplyAsync(new OcClockLockRequest(
                    card.Bus,
                    target.CoreLockSet ? target.CoreLockMHz : null,
                    target.MemLockSet ? target.MemLockMHz : null,
                    current,
                    card.Uuid));
                if (clocks.Error is not null)
                {
                    Fault(new OcRecoveryFault("clocks", "clock_write_failed", target.Bus, clocks.Error));
                    complete = false;
                }
            }
        }
        // A final current() check rejects results overtaken after the last card.
        return complete && current();
    }
}
