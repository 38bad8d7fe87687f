/*
 * Plain JSON shapes for the local wrapper API's health and sessions answers, deserialized with
 * System.Text.Json through the snake_case names in each JsonPropertyName. SessionsResponse holds
 * SessionPayload entries, and each entry nests a MetricsPayload. Metrics arrive in two forms side
 * by side: a flat gpus map, and a sessions list where every entry carries its own devices map of
 * the same GpuMetricPayload shape. Hashrates, temperatures, powers and times stay as the raw
 * strings sent and are not parsed here. String and collection initializers mean an absent key
 * gives "" or an empty collection rather than null.
 */
using System.Text.Json.Serialization;

namespace LanviTia;

/// <summary>Response shape of GET /api/health on the local wrapper loop.</summary>
public sealed class HealthResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
}

/// <summary>Response shape of GET /api/sessions.</summary>
public sealed class SessionsResponse
{
    [JsonPropertyName("sessions")]
    public List<SessionPayload> Sessions { get; set; } = [];
}

/// <summary>One mining session as the local wrapper API reports it.</summary>
public sealed class SessionPayload
{
    /// <summary>
    /// Sent separately from the devices list; nothing here checks that the two agree.
    /// </summary>
    [JsonPropertyName("device_count")]
    public int DeviceCount { get; set; }

    [JsonPropertyName("admin_id")]
    public string AdminId { get; set; } = "";

    [JsonPropertyName("devices")]
    public List<string> Devices { get; set; } = [];

    [JsonPropertyName("difficulty")]
    public string Difficulty { get; set; } = "";

    /// <summary>
    /// Defaults to an empty instance, so when the metrics key is absent callers can read counters
    /// (0) and collections (empty) without a null check.
    /// </summary>
    [JsonPropertyName("metrics")]
    public MetricsPayload Metrics { get; set; } = new();

    [JsonPropertyName("miner")]
    public string Miner { get; set; } = "";

    [JsonPropertyName("package_id")]
    public string PackageId { get; set; } = "";

    [JsonPropertyName("pool_profile")]
    public string PoolProfile { get; set; } = "";

    /// <summary>
    /// Kept as the raw string; both this and timestamp are left unparsed.
    /// </summary>
    [JsonPropertyName("received_at")]
    public string ReceivedAt { get; set; } = "";

    [JsonPropertyName("session_id")]
    public string SessionId { get; set; } = "";

    [JsonPropertyName("rig_key")]
    public string RigKey { get; set; } = "";

    [JsonPropertyName("state")]
    public string State { get; set; } = "";

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; set; } = "";

    [JsonPropertyName("worker")]
    public string Worker { get; set; } = "";

    [JsonPropertyName("wrapper_version")]
    public string WrapperVersion { get; set; } = "";
}

/// <summary>Process-level metrics: the legacy flat gpus map plus the
/// per-coin sessions list.</summary>
public sealed class MetricsPayload
{
    /// <summary>
    /// Unlike the other nested members this is nullable with no initializer, so it stays null when
    /// direct_pool is absent.
    /// </summary>
    [JsonPropertyName("direct_pool")]
    public DirectPoolRuntimePayload? DirectPool { get; set; }

    [JsonPropertyName("accepted")]
    public int Accepted { get; set; }

    [JsonPropertyName("rejected")]
    public int Rejected { get; set; }

    [JsonPropertyName("detected_gpu")]
    public int DetectedGpu { get; set; }

    /// <summary>The CPU entry of the sessions list — null when no CPU session
    /// reported.</summary>
    public SessionMetricsPayload? CpuSession() =>
        Sessions.FirstOrDefault(static s => string.Equals(
            s.DeviceClass, "cpu", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A raw string, not a number, so formatting and units are left to whoever displays it.
    /// </summary>
    [JsonPropertyName("last_hashrate")]
    public string LastHashrate { get; set; } = "";

    /// <summary>
    /// Keyed by the JSON object's property names; the shape of those keys is not set here.
    /// </summary>
    [JsonPropertyName("gpus")]
    public Dictionary<string, GpuMetricPayload> GPUs { get; set; } = new();

    /// <summary>
    /// CpuSession scans this list in order and returns the first entry whose device_class is "cpu"
    /// in any letter case, so it gives null for an empty list or one with no CPU entry.
    /// </summary>
    [JsonPropertyName("sessions")]
    public List<SessionMetricsPayload> Sessions { get; set; } = [];
}

/// <summary>One per-coin pool-direct session.</summary>
public sealed class SessionMetricsPayload
{
    [JsonPropertyName("accepted")]
    public int Accepted { get; set; }

    [JsonPropertyName("rejected")]
    public int Rejected { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("coin")]
    public string Coin { get; set; } = "";

    [JsonPropertyName("pool_profile")]
    public string PoolProfile { get; set; } = "";

    [JsonPropertyName("device_class")]
    public string DeviceClass { get; set; } = "";

    [JsonPropertyName("last_hashrate")]
    public string LastHashrate { get; set; } = "";

    /// <summary>
    /// Same GpuMetricPayload shape as the flat gpus map, but scoped to this one coin session.
    /// </summary>
    [JsonPropertyName("devices")]
    public Dictionary<string, GpuMetricPayload> Devices { get; set; } = new();
}

/// <summary>Per-GPU metrics entry.</summary>
public sealed class GpuMetricPayload
{
    [JsonPropertyName("accepted")]
    public int Accepted { get; set; }

    [JsonPropertyName("rejected")]
    public int Rejected { get; set; }

    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("hashrate")]
    public string Hashrate { get; set; } = "";

    /// <summary>
    /// Temperature and power are strings like the hashrate; a missing key gives "".
    /// </summary>
    [JsonPropertyName("temp_c")]
    public string TempC { get; set; } = "";

    [JsonPropertyName("power_w")]
    public string PowerW { get; set; } = "";

    [JsonPropertyName("last_seen_at")]
    public string LastSeenAt { get; set; } = "";
}
