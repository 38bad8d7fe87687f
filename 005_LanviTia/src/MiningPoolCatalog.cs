/*
 * Parses one JSON text into pool profiles keyed by id, and from the same text also configures
 * static coin and miner metadata, fallback order and smart OC settings. Coin and miner metadata
 * are applied only when they are non-empty, while fallback order and OC settings are reconfigured
 * on every call. Username families are set only when profiles exist, and a null parse result
 * yields an empty dictionary.
 */
using System.Text.Json;

namespace LanviTia;

internal static class MiningPoolCatalog
{
    /// <summary>
    /// Property names are matched case-insensitively, so differently cased JSON keys still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    internal static Dictionary<string, PoolProfile> Load(string text)
    {
        var coins = CoinMetadataCatalog.FromText(text);
        if (!coins.IsEmpty) MiningConfigurationValidator.Configure(coins);
        var miners = MinerMetadataCatalog.FromText(text);
        if (!miners.IsEmpty) MinerMetadataCatalog.Configure(miners);
        FallbackOrder.Configure(FallbackOrder.FromText(text));
        SmartOcConfig.Configure(SmartOcConfig.FromText(text));
        var profiles = JsonSerializer.Deserialize<PoolsResponse>(text, Json)?.Profiles
                       ?? new();
        if (profiles.Count > 0)
        {
            MiningConfigurationValidator.ConfigureUsernameFamilies(
                profiles.Values.Where(p => p.UsernameLogin).Select(p => p.PoolFamily));
            MiningConfigurationValidator.ConfigureUsernameOnlyFamilies(
                profiles.Values.Where(p => p.UsernameOnly).Select(p => p.PoolFamily));
        }
        return profiles;
    }
}
