/*
 * Turns the JSON body of a poll response into FleetCommand records, a poll interval and an
 * optional server time. Each field and each command is checked on its own, so a bad one is dropped
 * without failing the rest. A body that is not an object yields no commands and the default
 * interval. Timestamps are parsed with the invariant culture and treated as UTC when they carry no
 * offset.
 */
using System.Text.Json;

namespace LanviTia;

/// <summary>中控命令响应(中控协议 1.1)解析:纯函数,与网络解耦可测。</summary>
internal static class FleetCommandParser
{
    /// <summary>解析 /poll 响应;非法字段忽略,不整体判失败。</summary>
    public static (List<FleetCommand> Commands, int PollSeconds, DateTime? ServerTimeUtc) Parse(
        JsonElement? body, int defaultPollSeconds)
    {
        var commands = new List<FleetCommand>();
        var poll = defaultPollSeconds;
        DateTime? serverTime = null;
        if (body is not { ValueKind: JsonValueKind.Object } root)
            return (commands, poll, serverTime);
        // A poll_seconds outside 5–600, such as 3 or 900, is ignored and the default interval
        // stays.
        if (root.TryGetProperty("poll_seconds", out var pe) &&
            pe.ValueKind == JsonValueKind.Number && pe.TryGetInt32(out var n) &&
            n >= 5 && n <= 600)
            poll = n;
        if (root.TryGetProperty("server_time", out var se) &&
            se.ValueKind == JsonValueKind.String &&
            DateTime.TryParse(se.GetString(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal |
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var t))
            serverTime = t;
        if (!root.TryGetProperty("commands", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return (commands, poll, serverTime);
        foreach (var c in arr.EnumerateArray())
        {
            if (c.ValueKind != JsonValueKind.Object) continue;
            var id = c.TryGetProperty("id", out var ie) && ie.ValueKind == JsonValueKind.String
                ? ie.GetString() : null;
            var type = c.TryGetProperty("type", out var te) && te.ValueKind == JsonValueKind.String
                ? te.GetString() : null;
            // Commands lacking a non-blank string id or type are skipped entirely.
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(type)) continue;
            // Clone detaches params from the parsed document so the command can outlive it.
            JsonElement? args = c.TryGetProperty("params", out var pp) && pp.ValueKind == JsonValueKind.Object
                ? pp.Clone() : null;
            DateTime? expires = null;
            var invalidExpires = false;
            // A JSON null expires_at counts as absent, the same as a missing property.
            if (c.TryGetProperty("expires_at", out var xe) && xe.ValueKind != JsonValueKind.Null)
            {
                // expires_at 存在但解析不了时标记无效,与「本就没有 expires_at」区分开。
                if (xe.ValueKind == JsonValueKind.String &&
                    DateTime.TryParse(xe.GetString(),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal |
                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var x))
                    expires = x;
                else
                    invalidExpires = true;
            }
            // A command with an unparsable expires_at is still returned, flagged, so the caller
            // decides how to answer it.
            commands.Add(new FleetCommand(id, type, args, expires) { InvalidExpiresAt = invalidExpires });
        }
        return (commands, poll, serverTime);
    }
}
