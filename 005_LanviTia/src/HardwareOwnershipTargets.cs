/*
 * Caches the journal's target map after the first successful load and keeps memory and disk in
 * step. Every change goes through Store, which saves a copy before swapping it in. TryBeginWrite
 * records a target before a hardware write and rolls the record back if its checks fail.
 * RestoreDefault and Complete drop a target once it no longer needs recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviTia;

internal sealed class HardwareOwnershipTargets(HardwareOwnershipJournal? journal = null)
{
    private Dictionary<string, int>? _targets;

    internal string? LastFailure { get; private set; }
    /// <summary>
    /// When the journal cannot be loaded, this reports true, so an unknown state counts as having
    /// targets.
    /// </summary>
    internal bool HasTargets => !Load() || _targets!.Count > 0;
    internal bool Loaded => Load();

    internal string[]? SnapshotUuids()
    {
        if (!Load()) return null;
        return _targets!.Keys.ToArray();
    }

    internal bool Contains(string uuid) => Load() && _targets!.ContainsKey(uuid);

    internal int? RecordedBusOf(string uuid)
    {
        return Load() && _targets!.TryGetValue(uuid, out var bus) ? bus : null;
    }

    internal string? UniqueUuidAtRecordedBus(int bus)
    {
        if (!Load()) return null;
        // Take(2) is enough to tell one match from an ambiguous one; zero or two or more matches
        // give null.
        var matches = _targets!.Where(target => target.Value == bus).Take(2).ToArray();
        return matches.Length == 1 ? matches[0].Key : null;
    }

    internal bool TryBeginWrite(
        string uuid,
        int bus,
        Func<bool> current,
        Func<bool>? secondaryReady = null,
        Func<bool>? rollbackSecondary = null)
    {
        // The target is persisted before any write proceeds, and current() is rechecked after each
        // step that follows.
        if (!Valid(uuid, bus) || !current() || !Load()) return false;
        var previous = _targets!.TryGetValue(uuid, out var oldBus) ? (int?)oldBus : null;
        if (!Store(uuid, bus)) return false;
        var committed = false;
        var secondaryRestored = false;
        try
        {
            if (!current()) return false;
            if (secondaryReady != null)
            {
                if (!secondaryReady()) return false;
                secondaryRestored = true;
            }
            return committed = current();
        }
        finally
        {
            if (!committed)
            {
                // Without a secondary step, the record is reverted. After a secondary step
                // succeeds, it is reverted only if rollbackSecondary returns true; a missing or
                // throwing rollback keeps the record.
                var targetCanBeRemoved = !secondaryRestored;
                if (secondaryRestored && rollbackSecondary != null)
                {
                    try { targetCanBeRemoved = rollbackSecondary(); }
                    catch { }
                }
                // Reverting to a previous bus 3 after recording 5 stores 3; a null previous
                // removes the entry.
                if (targetCanBeRemoved && previous != bus) Store(uuid, previous);
            }
        }
    }

    /// <summary>
    /// Writes the card's exact default limit; once written the card is no longer an owned target.
    /// </summary>
    internal bool RestoreDefault(GpuService.GpuRow row, int bus)
    {
        if (!Valid(row.uuid, bus) || !GpuService.RestoreDefaultPowerByUuid(row.uuid, row.defW).ok) return false;
        return Complete(row.uuid);
    }

    internal bool Complete(string uuid)
    {
        // Removing an absent UUID succeeds without saving.
        if (!Load()) return false;
        return Store(uuid, null);
    }

    internal static bool Valid(string uuid, int bus) =>
        bus is >= 0 and <= 255 && !string.IsNullOrWhiteSpace(uuid) && uuid.Length <= 128;

    /// <summary>
    /// A failed load leaves _targets null, so each later call retries the read and refreshes
    /// LastFailure.
    /// </summary>
    private bool Load()
    {
        if (_targets != null) return true;
        try
        {
            _targets = journal?.Read() ?? new(StringComparer.OrdinalIgnoreCase);
            LastFailure = null;
            return true;
        }
        catch (Exception ex)
        {
            LastFailure = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Callers must have loaded _targets first. A request that matches the current state returns
    /// true without touching the journal.
    /// </summary>
    private bool Store(string uuid, int? bus)
    {
        var found = _targets!.TryGetValue(uuid, out var current);
        if (bus.HasValue ? found && current == bus.Value : !found)
            return true;
        var next = new Dictionary<string, int>(_targets, StringComparer.OrdinalIgnoreCase);
        if (bus.HasValue) next[uuid] = bus.Value;
        else next.Remove(uuid);
        try
        {
            // _targets changes only after the save succeeds, so a failed save leaves memory
            // matching disk.
            journal?.Save(next);
            _targets = next;
            LastFailure = null;
            return true;
        }
        catch (Exception ex)
        {
            LastFailure = $"{ex.GetType().Name}: {ex.Message}";
            return false;
        }
    }
}
