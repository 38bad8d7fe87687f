using System.Text.Json;

namespace LanviTia;

internal sealed record FleetMiningConfigPatch(IReadOnlyDictionary<string, string> Fields)
{
    internal string? this[string key] => Fields.TryGetValue(key, out string? value) ? value : null;

    internal static bool TryParse(JsonElement? raw, out FleetMiningConfigPatch? patch)
    {
        patch = null;
        if (raw is not { ValueKind: JsonValueKind.Object }) return false;
        var limits = new Dictionary<string, int>
        {
            ["name"] = 64, ["mode"] = 16, ["node"] = 128, ["coin"] = 32,
            ["pool"] = 128, ["kernel"] = 64, ["version"] = 128, ["wallet"] = 200
        };
        var decoded = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (JsonProperty property in raw.Value.EnumerateObject())
        {
            // Any unknown key or non-string value rejects the whole patch, not just that field.
            if (!limits.TryGetValue(property.Name, out int limit) ||
                property.Value.ValueKind != JsonValueKind.String) return false;
            string value = property.Value.GetString() ?? "";
            // The length limit applies before trimming, so surrounding whitespace counts toward
            // it.
            if (value.Length > limit || value.IndexOfAny(['\r', '\n', '\0']) >= 0) return false;
            value = value.Trim();
            // The name must already be in the form Compose returns with no prefix or random part.
            // Anything Compose would alter is rejected rather than rewritten.
            if (property.Name == "name" &&
                (WorkerNameRules.HasDisallowedChars(value) ||
                 WorkerNameRules.Compose(value, "", false, "") != value)) return false;
            // Only node and version may be sent empty, which clears them. Other keys must keep a
            // value after trimming.
            if (value.Length == 0 && property.Name is not ("node" or "version")) return false;
            // A repeated property name makes TryAdd fail and rejects the whole patch.
            if (!decoded.TryAdd(property.Name, value)) return false;
        }
        // An empty object is rejected. When "mode" is absent, TryGetValue leaves mode null, so the
        // relay check below is skipped.
        if (decoded.Count == 0 || decoded.TryGetValue("mode", out string? mode) &&
            mode != "direct" && mode != "direct-tls" && mode != "relay") return false;
        // This only catches relay and node in the same patch. A node sent alone against a stored
        // relay mode is rejected later by Resolve.
        if (mode == "relay" && decoded.TryGetValue("node", out string? node) && node.Length > 0)
            return false;
        patch = new(decoded);
        return true;
    }
}
