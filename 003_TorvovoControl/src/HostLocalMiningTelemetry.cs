/*
 * Picks the newest running session for one device and pool profile out of a JSON "sessions"
 * response, and rebuilds its metrics as a compact JSON element. Read goes through the array and
 * drops sessions whose identity, state, timestamps or uptime fail checks against the control
 * process start time and the current time. For each remaining session it gathers per-GPU rows, a
 * combined hashrate and optional direct-pool details. The Text, Count and Time helpers read
 * loosely typed fields so that malformed values become empty, zero or null instead of throwing.
 * The result is null when no session qualifies.
 */
using System.Globalization;
using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>Host-local OBVITOR telemetry observation with a durable end-to-end timestamp.</summary>
internal sealed record HostMiningTelemetry(JsonElement Metrics, DateTimeOffset ObservedAt);

internal static class HostLocalMiningTelemetry
{
    /// <summary>
    /// Only string or number values yield text; missing, null, boolean, object or array values give
    /// "". Because of this, an empty profile argument matches sessions that lack pool_profile.
    /// </summary>
    private static string Text(JsonElement row, string name)
    {
        var ok = row.TryGetProperty(name, out var value);
        if (ok)
        {
            var kind = value.ValueKind;
            ok = kind == JsonValueKind.String || kind == JsonValueKind.Number;
        }

        // For numbers, ToString returns the raw JSON text, so 8.70 stays "8.70" rather than being
        // reformatted.
        return ok ? value.ToString() : "";
    }

    /// <summary>
    /// Only integral numbers that fit in a long are counted; negatives clamp to 0, while fractions
    /// such as 3.5 and numeric strings give 0.
    /// </summary>
    private static long Count(JsonElement row, string name)
    {
        return row.TryGetProperty(name, out var value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt64(out var count)
            ? Math.Max(0, count)
            : 0;
    }

    /// <summary>
    /// Accepts Unix seconds or a date string. Strings without an offset are taken as UTC, and any
    /// other kind gives null.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var seconds))
        {
            try
            {
                return DateTimeOffset.FromUnixTimeSeconds(seconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Seconds outside DateTimeOffset's range make FromUnixTimeSeconds throw, so such a
                // field counts as absent.
                return null;
            }
        }

        return value.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// A blank device or a response without a "sessions" array returns null at once. When several
    /// sessions qualify, the one with the latest metric time wins.
    /// </summary>
    internal static HostMiningTelemetry? Read(
        JsonElement response, string device, string profile,
        DateTimeOffset startedAt,
        DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(device) ||
            response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("sessions", out var sessions) ||
            sessions.ValueKind != JsonValueKind.Array) return null;
        HostMiningTelemetry? selected = null;
        foreach (var session in sessions.EnumerateArray())
        {
            if (session.ValueKind != JsonValueKind.Object ||
                Text(session, "device_uuid") != device ||
                Text(session, "pool_profile") != profile ||
                Text(session, "state") != "running" ||
                !session.TryGetProperty("metrics", out var metrics) ||
                metrics.ValueKind != JsonValueKind.Object)
                continue;
            // A new OBVITOR installer service restarts with the same StateDir.
            // Its process-wide snapshot clock restarts near zero immediately.
            // received_at is the shared wall-clock baseline proving that the
            // restart happened after the current OBVITOR-Control process; stale
            // pre-update sessions are therefore excluded by identity, without
            // allowing any wall-clock rollback to silently zero hashrate.
            var received = Time(session, "received_at");
            // A missing or unreadable timestamp falls back to received_at.
            var metricTime = Time(session, "timestamp") ?? received;
            // Both times must be at or after startedAt, at most 90 seconds old and at most 5
            // seconds ahead of now. For example, with now at 12:00:00, a received_at of 11:58:20
            // is 100 seconds old, so the session is skipped.
            if (received is null || metricTime is null ||
                received < startedAt || metricTime < startedAt ||
                now - received > TimeSpan.FromSeconds(90) ||
                now - metricTime > TimeSpan.FromSeconds(90) ||
                received > now.AddSeconds(5) || metricTime > now.AddSeconds(5))
                continue;
            // Uptime is optional, and a non-numeric value is ignored rather than rejected.
            if (session.TryGetProperty("uptime_seconds", out var uptimeElement) &&
                uptimeElement.ValueKind == JsonValueKind.Number &&
                uptimeElement.TryGetDouble(out var uptime))
            {
                // The implied process start (metricTime minus uptime) may precede startedAt by at
                // most 2 seconds. For example, metricTime = startedAt+30s with uptime 40 gives
                // startedAt−10s, so the session is skipped.
                if (!double.IsFinite(uptime) || uptime < 0 ||
                    uptime > metricTime.Value.ToUnixTimeSeconds() ||
                    metricTime.Value.AddSeconds(-uptime) < startedAt.AddSeconds(-2))
                    continue;
            }
            var perGpu = new List<object>();
            var rates = new List<(double Rate, string Unit, string Raw)>();
            if (metrics.TryGetProperty("gpus", out var gpus) &&
                gpus.ValueKind == JsonValueKind.Object)
                foreach (var property in gpus.EnumerateObject())
                {
                    var gpu = property.Value;
                    // Every object row is listed in per_gpu, even one with zero hashrate, but only
                    // positive, finite rates feed the total.
                    if (gpu.ValueKind != JsonValueKind.Object) continue;
                    var parsed = MiningHashrate.ParseHashrateValue(Text(gpu, "hashrate"));
                    if (parsed.Value > 0 && double.IsFinite(parsed.Value))
                        rates.Add((parsed.Value, parsed.Unit, Text(gpu, "hashrate")));
                    perGpu.Add(new
                    {
                        id = Text(gpu, "id") is { Length: > 0 } id ? id : property.Name,
                        name = Text(gpu, "name"),
                        hashrate = Text(gpu, "hashrate"),
                        temp_c = Text(gpu, "temp_c"),
                        power_w = Text(gpu, "power_w"),
                        accepted = Count(gpu, "accepted"),
                        rejected = Count(gpu, "rejected")
                    });
                }
            // Mixed GPU/ASIC units are never added naively. When one rate is
            // present, preserve its original rounded display string exactly;
            // this avoids changing a value such as 8.70 into 8.7.
            var hashrate = rates.Count > 0
                ? MiningHashrate.FormatHashrate(
                    rates.Where(r => r.Unit == rates[0].Unit).Sum(r => r.Rate),
                    rates[0].Unit)
                : Text(metrics, "last_hashrate");
            // Several rates are summed only when their unit equals the first rate's unit, so units
            // A, A, B sum the two A rates and drop B. With no positive rate, the session-level
            // last_hashrate text is used.
            if (rates.Count == 1) hashrate = rates[0].Raw;
            object? directPool = null;
            // upstream_tls is true only for a JSON true, probe_only stays null unless it is a JSON
            // boolean, and a non-integer port becomes 0.
            if (metrics.TryGetProperty("direct_pool", out var dp) &&
                dp.ValueKind == JsonValueKind.Object)
                directPool = new
                {
                    coin = Text(dp, "coin"),
                    pool_family = Text(dp, "pool_family"),
                    selection = Text(dp, "selection"),
                    preferred_id = Text(dp, "preferred_id"),
                    actual_id = Text(dp, "actual_id"),
                    host = Text(dp, "host"),
                    port = Count(dp, "port"),
                    upstream_tls = dp.TryGetProperty("upstream_tls", out var tls) &&
                        tls.ValueKind == JsonValueKind.True,
                    reason = Text(dp, "reason"),
                    stage = Text(dp, "stage"),
                    probe_only = dp.TryGetProperty("probe_only", out var probe) &&
                        probe.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? probe.GetBoolean()
                        : (bool?)null
                };
            // The top-level accepted and rejected counts come from the session metrics, not from
            // summing the GPU rows.
            var exact = JsonSerializer.SerializeToElement(new
            {
                hashrate,
                accepted = Count(metrics, "accepted"),
                rejected = Count(metrics, "rejected"),
                per_gpu = perGpu,
                direct_pool = directPool
            });
            // The strict comparison keeps the earlier session when metric times are equal.
            if (selected is null || metricTime.Value > selected.ObservedAt)
                selected = new HostMiningTelemetry(exact, metricTime.Value);
        }
        return selected;
    }
}
