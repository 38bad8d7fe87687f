using System.Globalization;
using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>Which cards a smart overclock fault belongs to, from the miner output and the health sample.</summary>
public static class SmartOcAttribution
{
    /// <summary>A slot stays suspect this long after its last long zero-hashrate spell.</summary>
    public static readonly TimeSpan SuspectHold = TimeSpan.FromSeconds(60);

    static readonly Regex GpuIndex = new(@"\bGPU\s*#?\s*(\d{1,2})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly string[] StopWords = ["stopped", "stuck", "hung", "not responding", "crashed", "dead"];

    /// <summary>
    /// The GPU index a miner line names as stopped: "GPU 1", "GPU#1" or "GPU1" with a GPU fault
    /// (KernelFaultClassifier) or a stop word; null for other lines and for a stop by the user.
    /// </summary>
    public static int? StoppedGpuIndex(string? line)
    {
        if (string.IsNullOrEmpty(line) || line.Contains("by user", StringComparison.OrdinalIgnoreCase)) return null;
        var match = GpuIndex.Match(line);
        if (!match.Success) return null;
        bool stopped = KernelFaultClassifier.Classify(line) == KernelFaultClass.GpuFault
            || StopWords.Any(w => line.Contains(w, StringComparison.OrdinalIgnoreCase));
        return stopped ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null;
    }

    /// <summary>
    /// Notes the slots seen now, forgets those not seen for SuspectHold, and returns the suspects
    /// in order. The time is the caller's sample clock, the same one its slots were judged on.
    /// </summary>
    public static IReadOnlyList<string> UpdateSuspects(Dictionary<string, DateTime> suspects, IEnumerable<string> slots, DateTime nowUtc)
    {
        foreach (var slot in slots) suspects[slot] = nowUtc;
        foreach (var stale in suspects.Where(kv => nowUtc - kv.Value > SuspectHold).Select(kv => kv.Key).ToList())
            suspects.Remove(stale);
        return suspects.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The buses health blames: stopped GPUs and zero-hashrate slots (GPU indexes) through
    /// indexToBus, buses whose offsets do not read back, and with includeMissing the buses gone
    /// from the inventory.
    /// </summary>
    public static IReadOnlyList<int> CardBuses(OcHealthSignals health, Func<int, int?> indexToBus, bool includeMissing)
    {
        var buses = new SortedSet<int>();
        var indexes = health.StoppedGpuIndexes.Concat(health.SuspectSlots.Concat(health.ZeroAtHighPowerSlots).Concat(health.PartialZeroSlots)
            .Select(slot => int.TryParse(slot, NumberStyles.None, CultureInfo.InvariantCulture, out var i) ? i : -1).Where(i => i >= 0));
        foreach (var index in indexes.Distinct())
            if (indexToBus(index) is { } bus) buses.Add(bus);
        buses.UnionWith(health.MismatchBuses);
        if (includeMissing) buses.UnionWith(health.MissingBuses);
        return buses.ToList();
    }
}
