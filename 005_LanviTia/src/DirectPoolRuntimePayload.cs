/*
 * Reads a direct-pool runtime report from JSON and picks, from a list of session records, the
 * first report that is fresh, not a probe, and matches the requested coin, pool family and,
 * optionally, TLS. FromSessions filters first by timestamp and then hands each candidate to
 * MatchesScope and the TLS check. Endpoint turns Host and Port into an address string through
 * CustomPoolNode.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace LanviTia;

/// <summary>
/// 直连矿池运行报告。只有 probe_only 明确为 false 的报告才参与匹配；探测结果不得参与
/// 自动挑选或实际路径解析。
/// </summary>
public sealed class DirectPoolRuntimePayload
{
    [JsonPropertyName("coin")]
    public string Coin { get; set; } = "";

    [JsonPropertyName("pool_family")]
    public string PoolFamily { get; set; } = "";

    [JsonPropertyName("selection")]
    public string Selection { get; set; } = "";

    [JsonPropertyName("preferred_id")]
    public string PreferredId { get; set; } = "";

    [JsonPropertyName("actual_id")]
    public string ActualId { get; set; } = "";

    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    /// <summary>
    /// Stays 0 when the field is absent, and 0 is exactly what MatchesScope requires for a waiting
    /// report.
    /// </summary>
    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("upstream_tls")]
    public bool UpstreamTls { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("stage")]
    public string Stage { get; set; } = "";

    /// <summary>
    /// Nullable on purpose: a report without the field stays null, and MatchesScope accepts only an
    /// explicit false, so it is rejected.
    /// </summary>
    [JsonPropertyName("probe_only")]
    public bool? ProbeOnly { get; set; }

    /// <summary>币种、矿池家族、选择方式和阶段都对得上才算本轮报告；waiting 阶段不得带端点，其余阶段必须带有效端点。</summary>
    internal bool MatchesScope(string coin, string family)
        => ProbeOnly == false
        && string.Equals(Coin, coin, StringComparison.OrdinalIgnoreCase)
        && string.Equals(PoolFamily, family, StringComparison.OrdinalIgnoreCase)
        && Selection is "auto" or "manual"
        && Stage is "waiting" or "transport" or "job" or "pool_data" or "accepted" or "credential_rejected"
        && (Stage == "waiting"
            ? (string.IsNullOrEmpty(ActualId) && string.IsNullOrEmpty(Host) && Port == 0)
            : !string.IsNullOrEmpty(ActualId)
              && CustomPoolNode.TryEndpoint(Host, Port.ToString(CultureInfo.InvariantCulture), out _, out _));

    /// <summary>有效带端口端点；运行报告只提供 host/port。</summary>
    internal string Endpoint => new CustomPoolNode { Host = Host, Port = Port }.Address;

    /// <summary>
    /// Returns null without enumerating when active is false. A timestamp without an offset is read
    /// as UTC, and an unparseable one drops the session. With nowUtc at T, a report counts if it
    /// falls between notBeforeUtc and T+5s and is strictly newer than T−3min. The result is the
    /// first match in sequence order, not the newest. A session with null Metrics or DirectPool
    /// yields null, which the `== true` test rejects.
    /// </summary>
    internal static DirectPoolRuntimePayload? FromSessions(
        IEnumerable<SessionPayload> sessions, string coin, string family, bool active,
        DateTime notBeforeUtc, DateTime nowUtc, bool? tls = null)
        => active
            ? sessions
                .Where(s => DateTime.TryParse(
                        s.Timestamp,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var reportedAt)
                    && reportedAt >= notBeforeUtc
                    // 轮询可能读到相邻秒而文件时间不同；只容忍小正偏移和仍然新鲜的报告。
                    && reportedAt <= nowUtc.AddSeconds(5)
                    && nowUtc - reportedAt < TimeSpan.FromMinutes(3))
                .Select(s => s.Metrics?.DirectPool)
                // waiting 阶段尚未连上游，不按 TLS 筛选；其余阶段在指定 TLS 时必须一致。
                .FirstOrDefault(p => p?.MatchesScope(coin, family) == true
                    && (p.Stage == "waiting" || tls == null || p.UpstreamTls == tls))
            : null;
}
