using System.Text.Json;

namespace LanviTia;

// Decodes the authenticated mining-config dialect already produced by
// SettingsView. Unknown fields and non-string values are rejected.
internal sealed record FleetMiningConfigPatch(IReadOnlyDictionary<string, string> Fields)
{
    internal string? this[string key] => Fields.TryGetValue(key, out string? value) ? value : null;

    internal static bool TryParse(JsonElement? raw, out FleetMiningConfigPatch? patch)
    {
        patch = null;
        if (raw is not { ValueKind: JsonValueKind.Object } element) return false;
        // Maps each allowed key to its maximum raw length, measured before trimming.
        var exact = new Dictionary<string, int>
        {
            ["name"] = 64, ["mode"] = 16, ["node"] = 128,
            ["coin"] = 32, ["pool"] = 128, ["kernel"] = 64,
            ["version"] = 128, ["wallet"] = 200
        };
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!exact.TryGetValue(property.Name, out int maximum) || property.Value.ValueKind != JsonValueKind.String) return false;
            string value = property.Value.GetString() ?? "";
            // Line breaks and NUL are rejected; Trim removes surrounding whitespace.
            if (value.Length > maximum || value.IndexOfAny(['\r', '\n', '\0']) >= 0) return false;
            value = value.Trim();
            // Only node and version may be empty after trimming; an empty value for any other key
            // rejects the whole patch.
            bool missingSelection = value.Length == 0 && property.Name is not "node" and not "version";
            // A name must come back unchanged from composition, so it is rejected if composing
            // would change it.
            if ((property.Name == "name" && (WorkerNameRules.HasDisallowedChars(value) || WorkerNameRules.Compose(value, "", false, "") != value))
                || missingSelection || !fields.TryAdd(property.Name, value)) return false;
        }
        // Mode, when present, must be a known value; relay mode carries no node.
        if (fields.Count == 0 || (fields.TryGetValue("mode", out string? mode)
            && mode is not ("direct" or "direct-tls" or "relay")
            || mode == "relay" && fields.TryGetValue("node", out string? node) && node.Length > 0))
            return false;
        patch = new FleetMiningConfigPatch(fields);
        return true;
    }
}
