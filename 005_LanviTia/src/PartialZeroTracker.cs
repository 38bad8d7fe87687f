using System.Linq;
namespace LanviTia;

/// <summary>
/// How long each GPU has sat MINING at zero hashrate while the rest of the rig hash — the partial failure Fix 1 (the trial
/// gates) and Fix 1b (silent death) miss for a short-memory GPU. A short trial masks it (the card recovers inside the trial,
/// per-GPU min-avg clears the floor), so the trial passes, and the card then produces nothing.
///
/// Idle GPUs also read as zero, so a rig with SOME hashing AND a running miner is required before any card is
/// counted — this is what separates a sick GPU from pre-mine/cooldown. A card is dropped the moment it hashes; missing cards
/// (restart) reset. Any movement clears a card, so starts/stops/OC cycles don't accumulate.
/// </summary>
public sealed class PartialZeroTracker
{
    private readonly Dictionary<string, DateTime> _since = new();

    /// <summary>Feed one sample. <paramref name="cards"/> are the readings for every slot in the sample.</summary>
    public void Update(bool minerRunning, IEnumerable<ZeroAtHighPowerTracker.Reading> cards, DateTime nowUtc)
    {
        // Materialised once because the readings are walked twice.
        var cs = cards.ToList();
        var fleetLive = cs.Any(c => c.Hashrate > 0);                       // some card hashing → the rig is live
        // With no card hashing, or the miner stopped, the set is empty and every timer is dropped
        // below.
        var zero = minerRunning && fleetLive
            ? cs.Where(c => c.Hashrate <= 0).Select(c => c.Slot).ToHashSet()
            : new HashSet<string>();                                        // nothing counts pre-mine / when the rig stopped

        // Only the flagged cards are kept; every other slot is cleared, so a card stops accruing the instant it hashes or vanishes.
        foreach (var cleared in _since.Keys.Where(k => !zero.Contains(k)).ToList()) _since.Remove(cleared);
        // TryAdd keeps the earliest timestamp; a card that stays zero keeps accruing from its
        // first flagged sample.
        foreach (var slot in zero) _since.TryAdd(slot, nowUtc);
    }

    /// <summary>Slots whose continuous zero-spell has reached <paramref name="seconds"/>.</summary>
    public List<string> SlotsOver(double seconds, DateTime nowUtc) =>
        _since.Where(kv => (nowUtc - kv.Value).TotalSeconds >= seconds).Select(kv => kv.Key).OrderBy(k => k).ToList();

    /// <summary>
    /// Unlike the other tracker, no restart counter is kept; only absence or hashing clears a slot.
    /// </summary>
    public void Reset() => _since.Clear();
}
