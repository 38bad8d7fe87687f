/*
 * Keeps a case-insensitive map of UUID to bus, loaded once from an optional journal and replaced
 * copy-on-write after each successful save. Every member first calls Load, and while loading
 * fails, lookups report nothing. TryBeginWrite records a target before a change and restores the
 * earlier record if the change is not confirmed; Complete removes it.
 */
namespace LanviTia;

using System.Collections.Generic;

internal sealed class HardwareOwnershipTargets
{
    HardwareOwnershipJournal? _journal;
    private Dictionary<string, int>? _targets;
    public HardwareOwnershipTargets(HardwareOwnershipJournal? journal = null) => _journal = journal;
    /// <summary>
    /// A failed load yields true, so unreadable state is never reported as empty.
    /// </summary>
    internal bool HasTargets => !Load() || _targets!.Count != 0;
    internal bool Loaded => Load();
    internal string[]? SnapshotUuids() => Load() ? _targets!.Keys.ToArray() : null;
    internal bool Contains(string uuid) => Load() && _targets!.ContainsKey(uuid);
    internal int? RecordedBusOf(string uuid) => Load() && _targets!.TryGetValue(uuid, out var bus) ? bus : null;
    /// <summary>
    /// Take(2) is enough to tell one match from several; zero matches, or two or more, give null.
    /// </summary>
    internal string? UniqueUuidAtRecordedBus(int bus) { if (!Load()) return null; var matches = _targets!.Where(target => target.Value == bus).Take(2).ToArray(); return matches.Length == 1 ? matches[0].Key : null; }
    internal bool TryBeginWrite(string uuid, int bus, Func<bool> current, Func<bool>? secondaryReady = null, Func<bool>? rollbackSecondary = null)
    {
        // previous is null when the UUID had no record. A validation, current() or load failure
        // returns false before anything is stored.
        if (!Valid(uuid, bus) || !current() || !Load()) return false; int? previous = _targets!.TryGetValue(uuid, out var observed) ? observed : null; if (!Store(uuid, bus)) return false;
        // destinationChanged is true only if current() still holds after the store and after any
        // secondary step; a false result or an exception reaches finally with it false.
        var destinationChanged = false; var secondaryCommitted = false; try { if (!current()) return false; if (secondaryReady is not null) { if (!secondaryReady()) return false; secondaryCommitted = true; } return destinationChanged = current(); }
        finally { if (!destinationChanged) { var ownsRecord = !secondaryCommitted; if (secondaryCommitted && rollbackSecondary is not null) { try { ownsRecord = rollbackSecondary(); } catch { } } if (ownsRecord && previous != bus) Store(uuid, previous); } }
    }
    internal bool Complete(string uuid) => Load() && Store(uuid, null);
    internal static bool Valid(string uuid, int bus) => bus is >= 0 and <= 255 && !string.IsNullOrWhiteSpace(uuid) && uuid.Length <= 128;
    /// <summary>
    /// _targets stays null after a failure, so the next call retries the read; without a journal
    /// the map starts empty.
    /// </summary>
    bool Load() { if (_targets is not null) return true; try { _targets = _journal?.Read() ?? new(StringComparer.OrdinalIgnoreCase); return true; } catch { return false; } }
    bool Store(string uuid, int? bus)
    {
        var changed = _targets!.TryGetValue(uuid, out var current);
        // Removing an absent UUID or storing an unchanged bus succeeds without saving.
        if (bus is null ? !changed : changed && current == bus) return true;
        var next = new Dictionary<string, int>(_targets!, StringComparer.OrdinalIgnoreCase); if (bus is int value) next[uuid] = value; else next.Remove(uuid);
        // _targets is swapped only after Save succeeds, so a failed save leaves the in-memory map
        // unchanged.
        try { _journal?.Save(next); _targets = next; return true; } catch { return false; }
    }
}
