/*
 * Holds preference lists for coins, pool families and miners. FromText parses them from
 * configuration text, and Configure installs the result process-wide as Active. A rank is the
 * item's position in its list, compared case-insensitively after trimming the looked-up value. An
 * unlisted coin ranks 1000, an unlisted miner ranks 1000 plus its metadata pick order, and an
 * unlisted pool ranks -1. PickFallback combines these ranks to choose a replacement pool row.
 */
namespace LanviTia;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

// Fallback order of coins, pools and miners, read from the "fallback_order" object of the
// configuration JSON. On any decode failure: Default.
internal sealed record FallbackOrder(IReadOnlyList<string>? Coins, IReadOnlyList<string>? Pools, IReadOnlyList<string>? Miners)
{
    internal static readonly FallbackOrder Default = new(["OBVITOR", "QTC", "XTM"], ["Kryptex", "PearlHash", "PearlFortune", "HeroMiners", "LuckyPool"], ["peakminer", "onezerominer", "srbminer", "wildrig"]);

    internal static FallbackOrder Active { get; private set; } = Default;

    /// <summary>
    /// Passing null resets Active to Default.
    /// </summary>
    internal static void Configure(FallbackOrder order) => Active = order ?? Default;

    internal static FallbackOrder FromText(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("fallback_order", out var fo) || fo.ValueKind != JsonValueKind.Object)
                return Default;
            // Each list falls back on its own: a missing or blank "coins" keeps the default coins
            // while configured pools are used. Malformed JSON returns Default.
            return new FallbackOrder(List(fo, "coins") ?? Default.Coins, List(fo, "pools") ?? Default.Pools, List(fo, "miners") ?? Default.Miners);
        }
        catch
        {
            return Default;
        }
    }

    private static IReadOnlyList<string>? List(JsonElement el, string key)
    {
        if (!el.TryGetProperty(key, out var a) || a.ValueKind != JsonValueKind.Array) return null;
        // Non-string items are ignored, strings are trimmed, and blank ones are removed.
        var list = a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => (x.GetString() ?? "").Trim()).Where(x => x.Length > 0).ToList();
        return list.Count > 0 ? list : null;
    }

    private static int IndexIn(IReadOnlyList<string> list, string value)
    {
        for (var i = 0; i < list.Count; i++)
            if (list[i].Equals((value ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    internal int CoinRank(string coin) { var i = IndexIn(Coins, coin); return i >= 0 ? i : 1000; }
    internal int PoolRank(string family) => IndexIn(Pools, family);
    /// <summary>
    /// With the defaults, "srbminer" ranks 2. Unlisted miners keep their metadata pick order among
    /// themselves.
    /// </summary>
    internal int MinerRank(string miner) { var i = IndexIn(Miners, miner); return i < 0 ? 1000 + MinerMetadataCatalog.Active.PickOrderOf(miner ?? "") : i; }

    // Same family first, else the first pool in the configured family order whose wallet is usable.
    internal PoolRow? PickFallback(IEnumerable<PoolRow> candidates, string preferFamily, Func<PoolRow, bool> walletOk)
    {
        // Materialized once so that candidates is enumerated a single time.
        var list = candidates.ToList();
        if (!string.IsNullOrWhiteSpace(preferFamily))
        {
            // The same-family pick ignores walletOk and whether the family is listed in Pools.
            // Ties go by miner rank, then by positive hashrate rank ascending with zero or
            // negative last, then by Id.
            var same = list.Where(p => p.PoolFamily.Equals(preferFamily.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => MinerRank(p.NormalizedMiner)).ThenBy(p => p.PoolHashrateRank <= 0 ? int.MaxValue : p.PoolHashrateRank).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (same != null) return same;
        }
        // Only rows from listed families that pass walletOk qualify, and family position comes
        // first. With the defaults, a PearlHash row (rank 1) beats a HeroMiners row (rank 3)
        // whatever their miners are; returns null when no row qualifies.
        return list.Where(p => PoolRank(p.PoolFamily) >= 0 && walletOk(p))
            .OrderBy(p => PoolRank(p.PoolFamily)).ThenBy(p => MinerRank(p.NormalizedMiner))
            .ThenBy(p => p.PoolHashrateRank <= 0 ? int.MaxValue : p.PoolHashrateRank).ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }
}
