using System.Text.Json.Nodes;

namespace LanviTia;

/// <summary>What the thermal and power radios ask the setup save to apply.</summary>
public sealed class SetupSaveIntent
{
    public bool ThermalAuto { get; set; }
    public bool ThermalAutoEnabled { get; set; }
    public bool ThermalManualPower { get; set; }
    /// <summary>"manual" (per-GPU power) or "auto" (the one-click preset).</summary>
    public string ManualPowerMode { get; set; } = "auto";
    public bool ResetSmartOcDefaults { get; set; }
}

/// <summary>How the setup radios show a stored policy.</summary>
public static class PolicyControlsState
{
    /// <summary>The auto-link radio is on exactly when auto link is configured.</summary>
    public static bool ThermalRadioPolicy(bool autoConfigured) => autoConfigured;

    /// <summary>The per-GPU power radio is on while per-GPU power is stored and smart OC, which
    /// holds power at 100%, is not configured.</summary>
    public static bool ManualPowerRadioPolicy(bool manualPower, bool smartOc) => manualPower && !smartOc;
}

/// <summary>
/// The mining core's argument groups the setup page keeps in Settings.Args: a flag followed by
/// its value.
/// </summary>
public static class CoreCli
{
    public const string SyncSmartOverclock = "--sync-smart-overclock";

    public static int IndexOf(List<string>? args, string flag) =>
        args?.FindIndex(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase)) ?? -1;

    /// <summary>Drops the flag and the value after it (when that is not another flag).</summary>
    public static void RemoveGroup(List<string>? args, string flag)
    {
        int at;
        while (args != null && (at = IndexOf(args, flag)) >= 0)
        {
            bool valued = at + 1 < args.Count && !args[at + 1].StartsWith("--", StringComparison.Ordinal);
            args.RemoveRange(at, valued ? 2 : 1);
        }
    }

    public static void InsertGroup(List<string> args, int at, string flag, string? value)
    {
        if (value == null) args.Insert(at, flag);
        else args.InsertRange(at, [flag, value]);
    }

    /// <summary>The text at a dotted path of a policy object ("hw_tune.power_dynamic_guard"); null when absent.</summary>
    public static string? GetPath(this JsonObject config, string path)
    {
        JsonNode? node = config;
        foreach (var part in path.Split('.'))
            node = node is JsonObject o && o.TryGetPropertyValue(part, out var next) ? next : null;
        return node is JsonValue v ? v.ToString() : node?.ToJsonString();
    }

    public static void SetPath(this JsonObject config, string path, JsonNode? value)
    {
        var parts = path.Split('.');
        var at = config;
        foreach (var part in parts[..^1])
        {
            if (at[part] is not JsonObject child) at[part] = child = new JsonObject();
            at = child;
        }
        at[parts[^1]] = value;
    }
}
