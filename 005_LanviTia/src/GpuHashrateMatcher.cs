/*
 * Maps miner-reported hashrates onto GPU indexes by reading each miner id's first run of digits as
 * an index, parsing its value, and keeping only indexes found in the supplied list.
 */
namespace LanviTia;

using System.Text.RegularExpressions;

internal static class GpuHashrateMatcher
{
    internal static Dictionary<int, double> MatchByIndex(
        IEnumerable<int> nvsmiIndexes,
        IReadOnlyDictionary<string, string>? minerHashrateById)
    {
        var result = new Dictionary<int, double>();
        if (minerHashrateById is null)
        {
            return result;
        }

        var byIndex = new Dictionary<int, double>();
        foreach (var kv in minerHashrateById)
        {
            if (TryParseGpuIndex(kv.Key, out var idx))
            {
                // Ids yielding the same digits share one slot, so "GPU0" and "gpu-0" collide and
                // the last enumerated wins.
                byIndex[idx] = MiningHashrate.ParseHashrateValue(kv.Value).Value;
            }
        }

        foreach (var idx in nvsmiIndexes)
        {
            if (byIndex.TryGetValue(idx, out var h))
            {
                result[idx] = h;
            }
        }

        return result;
    }

    internal static bool TryParseGpuIndex(string? id, out int index)
    {
        index = -1;
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        // Only the first digit run counts: "card1-slot3" gives 1, and a run too large for int
        // fails.
        var m = Regex.Match(id, @"\d+");
        return m.Success && int.TryParse(m.Value, out index);
    }
}
