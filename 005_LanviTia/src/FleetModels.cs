/*
 * Models one remote command and offers lenient typed readers for its params object. The readers
 * return null, -1 or a filtered list instead of throwing when a field is missing or has the wrong
 * type, so handlers check results before acting. The int, bool and double readers parse the string
 * form from ParamString, so a number sent as a string still reads. FleetCommandPendingException
 * carries no data of its own.
 */
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// 一条远端命令(中控协议 1.1)。Params 无字段下发时为 null;ExpiresAtUtc 为 UTC。
/// </summary>
internal sealed record FleetCommand(
    string Id,
    string Type,
    JsonElement? Params,
    DateTime? ExpiresAtUtc)
{
    /// <summary>
    /// Set by the parser when expires_at was present but unparsable, keeping that apart from a null
    /// ExpiresAtUtc meaning no expiry.
    /// </summary>
    public bool InvalidExpiresAt { get; init; }

    /// <summary>Params 里指定字段的字符串表示(取不到或非标量返回 null)。</summary>
    public string? ParamString(string name)
    {
        if (Params is { ValueKind: JsonValueKind.Object } p &&
            p.TryGetProperty(name, out var v))
        {
            // Numbers come back as raw JSON text, so 5.0 stays "5.0"; objects, arrays and null
            // give null.
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => null,
            };
        }
        return null;
    }

    public int? ParamInt(string name)
    {
        var s = ParamString(name);
        // A JSON 7 or the string "7" gives 7, but 5.0 fails the integer parse and gives null.
        return s != null && int.TryParse(s,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n
            : null;
    }

    /// <summary>
    /// Only JSON true/false or the exact lowercase strings "true"/"false" match; "True" or 1 give
    /// null.
    /// </summary>
    public bool? ParamBool(string name) => ParamString(name) switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };

    public IReadOnlyList<int>? ParamIntList(string name)
    {
        if (Params is not { ValueKind: JsonValueKind.Object } p ||
            !p.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return null;
        var list = new List<int>();
        // Non-integer elements are dropped silently, so [1, "x", 2.5] yields [1].
        foreach (var e in v.EnumerateArray())
            if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i))
                list.Add(i);
        return list;
    }

    /// <summary>Params 里是字符串数组的字段(取不到/类型不对返回 null)。</summary>
    public IReadOnlyList<string>? ParamStringList(string name)
    {
        if (Params is not { ValueKind: JsonValueKind.Object } p ||
            !p.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return null;
        var list = new List<string>();
        foreach (var e in v.EnumerateArray())
            if (e.ValueKind == JsonValueKind.String)
            {
                var s = e.GetString();
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s!);
            }
        return list;
    }

    public double? ParamDouble(string name)
    {
        var s = ParamString(name);
        // NaN and infinities are rejected even when the text parses to them.
        return s != null && double.TryParse(s,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) &&
            double.IsFinite(d) ? d : null;
    }

    /// <summary>Params 里字段是数组时返回元素数;字段不存在或不是数组时返回 -1。</summary>
    public int ParamArrayLength(string name)
    {
        // Returning -1 lets callers tell a missing field from an empty array, which gives 0.
        if (Params is not { ValueKind: JsonValueKind.Object } p ||
            !p.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            return -1;
        return v.GetArrayLength();
    }

    /// <summary>命令里不认识的顶层参数名(客户端不认识的字段不应被静默吞掉)。</summary>
    public IReadOnlyList<string> UnknownParams(params string[] known)
    {
        var unknown = new List<string>();
        if (Params is { ValueKind: JsonValueKind.Object } p)
            foreach (var prop in p.EnumerateObject())
                if (Array.IndexOf(known, prop.Name) < 0) unknown.Add(prop.Name);
        return unknown;
    }

    /// <summary>参数存在且不是 JSON null:用于「只改传入的字段」的可选补丁。</summary>
    public bool HasParam(string name)
    {
        if (Params is { ValueKind: JsonValueKind.Object } p)
            return p.TryGetProperty(name, out var v) &&
                   v.ValueKind != JsonValueKind.Null;
        return false;
    }
}

internal sealed class FleetCommandPendingException : Exception
{
    public FleetCommandPendingException() { }
}
