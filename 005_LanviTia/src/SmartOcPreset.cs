using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>
/// A card series' smart overclock start: core offset target, core lock and memory lock (0 = none).
/// Presets, coins and miners come from the smart overclock parameters (the fleet's, else the pool
/// catalog's "smart_oc"), which callers configure before asking; with none configured nothing is
/// supported. The parameters name them as
/// {"coins": ["OBVITOR"], "miners": ["onezerominer"], "cards": {"30": {"target_mhz": 100, "core_lock_mhz": 1500, "mem_lock_mhz": 0}}},
/// cards keyed by the RTX series the card name carries (the client sets "30 / 40 / 50 series"
/// smart settings per card); the first miner listed is the recommended one. This shape is assumed:
/// no file of the code settles it.
/// </summary>
public sealed record SmartOcPreset(int TargetMHz, int CoreLockMHz, int MemLockMHz)
{
    static readonly Regex Series = new(@"\bRTX\s*(\d{2})\d{2}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static JsonElement? Parameters => (SmartOcConfig.Fleet ?? SmartOcConfig.Active)?.Parameters;

    public static IReadOnlyList<string> SupportedCoins => Names("coins", c => c.ToUpperInvariant());

    public static IReadOnlyList<string> SupportedMiners => Names("miners", MiningPoolSelection.NormalizeMiner);

    public static bool SupportsCoin(string? coin) =>
        !string.IsNullOrWhiteSpace(coin) && SupportedCoins.Contains(coin.Trim().ToUpperInvariant());

    public static bool SupportsMiner(string? miner) =>
        !string.IsNullOrWhiteSpace(miner) && SupportedMiners.Contains(MiningPoolSelection.NormalizeMiner(miner.Trim()));

    /// <summary>The preset of the card's series; null when the name carries no series or the parameters have none for it.</summary>
    public static SmartOcPreset? For(string? cardName)
    {
        var match = Series.Match(cardName ?? "");
        if (!match.Success || Parameters is not { } p || !p.TryGetProperty("cards", out var cards)
            || cards.ValueKind != JsonValueKind.Object || !cards.TryGetProperty(match.Groups[1].Value, out var preset)
            || preset.ValueKind != JsonValueKind.Object) return null;
        return new(Int(preset, "target_mhz"), Int(preset, "core_lock_mhz"), Int(preset, "mem_lock_mhz"));
    }

    static int Int(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    static IReadOnlyList<string> Names(string key, Func<string, string> normalize)
    {
        if (Parameters is not { } p || !p.TryGetProperty(key, out var list) || list.ValueKind != JsonValueKind.Array) return [];
        return list.EnumerateArray()
            .Where(v => v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()))
            .Select(v => normalize(v.GetString()!.Trim())).Distinct().ToList();
    }
}
