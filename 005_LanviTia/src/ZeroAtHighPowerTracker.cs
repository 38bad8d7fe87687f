using System.Linq;
namespace LanviTia;

/// <summary>
/// How long each GPU has sat at zero hashrate while drawing high power (Fix 1b). Per-card time, not fleet-wide:
/// one dead card while the rest hash is its own story. The miner dips through 0 H/s between rounds and on every
/// restart/pass boundary, so a card only counts once it has STAYED zero for the dwell–then drops off the moment it
/// hashes again, or goes missing from the sample (restart). Any movement resets the clock, so the chaos of starts,
/// stops, crashes, and OC/luck-reset cycles never reads as a problem. Sticky within a pass; cleared by Reset.
/// Logic lives in OcTrialPolicy.IsZeroAtHighPower; this class is only the per-card timing.
/// </summary>
public sealed class ZeroAtHighPowerTracker
{
    public readonly record struct Reading(string Slot, double Hashrate, double PowerW);

    private readonly Dictionary<string, double> _peakW = new();
    private readonly Dictionary<string, DateTime> _since = new();
    private int _restartsSeen = -1;

    /// <summary>Feed one sample. Returns the zero-at-power seconds of the WORST card (0 = none QUALIFIED yet).</summary>
    public double Update(bool minerRunning, int kernelRestarts, IEnumerable<Reading> cards, DateTime nowUtc)
    {
        // A stopped miner or any change in the kernel restart count wipes both the peaks and the
        // timers, so a restart starts every card from scratch. The initial -1 forces a clear on
        // the first sample.
        if (!minerRunning || kernelRestarts != _restartsSeen)
        {
            _peakW.Clear();
            _since.Clear();
            _restartsSeen = kernelRestarts;
        }

        var hits = new HashSet<string>();
        if (minerRunning)
            foreach (var c in cards)
            {
                // A slot with no recorded peak reads as 0 W here.
                _peakW.TryGetValue(c.Slot, out var peak);
                if (OcTrialPolicy.IsZeroAtHighPower(c.Hashrate, c.PowerW, peak)) hits.Add(c.Slot);
                // The peak is raised only after the check, so the current sample is judged against
                // the prior peak and only hashing samples can raise it.
                if (c.Hashrate > 0 && c.PowerW > peak) _peakW[c.Slot] = c.PowerW;   // card's own calibrated peak
            }

        // Missing (restarted/absent) cards are cleared along with hashing ones: nothing to count until they
        // reappear and go zero QUALIFIED again (at high power) – so restarts never read as problems.
        foreach (var gone in _since.Keys.Where(k => !hits.Contains(k)).ToList()) _since.Remove(gone);
        // TryAdd keeps the first timestamp, so the spell runs from its first qualifying sample,
        // not the latest.
        foreach (var slot in hits) _since.TryAdd(slot, nowUtc);

        // Example: spells started 30 s and 90 s ago return 90.
        return _since.Count == 0 ? 0 : _since.Values.Max(t => (nowUtc - t).TotalSeconds);
    }

    /// <summary>Slots whose continuous zero-at-power spell has lasted at least <paramref name="seconds"/>.</summary>
    public List<string> SlotsOver(double seconds, DateTime nowUtc) =>
        _since.Where(kv => (nowUtc - kv.Value).TotalSeconds >= seconds).Select(kv => kv.Key).OrderBy(k => k).ToList();

    /// <summary>
    /// Back to -1 so the next Update clears again whatever restart count it sees.
    /// </summary>
    public void Reset() { _peakW.Clear(); _since.Clear(); _restartsSeen = -1; }
}
