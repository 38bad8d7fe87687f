/*
 * JSON shapes for the local helper's pool statistics and coin price answers, mapped by the
 * snake_case names in each JsonPropertyName. A key that is absent gives the default: 0, false or
 * "". Unlike the wrapper session models, the amounts and the hashrate here are numbers rather than
 * strings.
 */
using System.Text.Json.Serialization;

namespace LanviTia;

/// <summary>
/// Shape of the local helper's pool statistics answer
/// (GET /api/pool/stats?address=...).
/// </summary>
public sealed class PoolStatsResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("balance_obvitor")]
    public double BalanceObvitor { get; set; }

    [JsonPropertyName("paid_obvitor")]
    public double PaidObvitor { get; set; }

    [JsonPropertyName("shares")]
    public long Shares { get; set; }

    /// <summary>
    /// A flag of its own, kept apart from the shares count.
    /// </summary>
    [JsonPropertyName("shares_na")]
    public bool SharesNa { get; set; }

    [JsonPropertyName("workers_online")]
    public int WorkersOnline { get; set; }

    /// <summary>
    /// Unlike the string hashrates in the session metrics, this one arrives as a number.
    /// </summary>
    [JsonPropertyName("hashrate_hs")]
    public double HashrateHps { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    /// <summary>
    /// "" when the key is absent.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";
}

/// <summary>Shape of GET /api/pool/price?coin=OBVITOR.</summary>
public sealed class PriceResponse
{
    /// <summary>
    /// A number; it is 0 when the key is absent.
    /// </summary>
    [JsonPropertyName("price_usdt")]
    public double PriceUsdt { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [JsonPropertyName("error")]
    public string Error { get; set; } = "";
}
