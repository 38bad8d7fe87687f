using System.Text.Json.Serialization;

namespace LanviTia;

/// <summary>
/// One entry of the <c>profiles</c> map in tools/obvitor_pools.json, and of the backend's
/// GET /v1/pools answer.
/// </summary>
public sealed class PoolProfile
{
    [JsonPropertyName("coin")]
    public string Coin { get; set; } = "";

    [JsonPropertyName("pool_family")]
    public string PoolFamily { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int? Port { get; set; }

    [JsonPropertyName("protocol")]
    public string Protocol { get; set; } = "";

    [JsonPropertyName("pool_protocol")]
    public string PoolProtocol { get; set; } = "";

    [JsonPropertyName("miner")]
    public string Miner { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    /// <summary>Settlement mode of the pool (for example "pplns").</summary>
    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("hidden")]
    public bool Hidden { get; set; }

    [JsonPropertyName("upstream_tls")]
    public bool UpstreamTls { get; set; }

    [JsonPropertyName("upstream_insecure_skip_verify")]
    public bool UpstreamInsecureSkipVerify { get; set; }

    [JsonPropertyName("upstream_server_name")]
    public string UpstreamServerName { get; set; } = "";

    /// <summary>A node of a pool rather than a pool of its own.</summary>
    [JsonPropertyName("node_only")]
    public bool NodeOnly { get; set; }

    [JsonPropertyName("node_region")]
    public string NodeRegion { get; set; } = "";

    [JsonPropertyName("pool_hashrate_rank")]
    public int PoolHashrateRank { get; set; }

    /// <summary>The pool also accepts a pool username instead of a wallet.</summary>
    [JsonPropertyName("username_login")]
    public bool UsernameLogin { get; set; }

    /// <summary>The pool accepts only a pool username.</summary>
    [JsonPropertyName("username_only")]
    public bool UsernameOnly { get; set; }

    [JsonPropertyName("dashboard_url")]
    public string? DashboardUrl { get; set; }

    /// <summary>A dashboard link with a {wallet} placeholder.</summary>
    [JsonPropertyName("dashboard_wallet_url_template")]
    public string DashboardWalletUrlTemplate { get; set; } = "";
}

/// <summary>Shape of GET /v1/pools and of tools/obvitor_pools.json (its profiles map).</summary>
public sealed class PoolsResponse
{
    [JsonPropertyName("profiles")]
    public Dictionary<string, PoolProfile> Profiles { get; set; } = new();
}
