namespace LanviTia;

/// <summary>Where the components' data lives when a launcher names the install root.</summary>
internal static class ComponentDataPaths
{
    /// <summary>Set by the control host from its --client-root option.</summary>
    internal const string ClientRootVariable = "TORVOVO_CLIENT_ROOT";

    /// <summary>The install root named in TORVOVO_CLIENT_ROOT, when it is an absolute existing folder; otherwise null.</summary>
    internal static string? ExplicitInstallRoot()
    {
        var value = Environment.GetEnvironmentVariable(ClientRootVariable)?.Trim();
        if (string.IsNullOrEmpty(value) || !Path.IsPathFullyQualified(value) || !Directory.Exists(value)) return null;
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }
}

/// <summary>The user's saved settings, read through the settings authority.</summary>
internal static class SettingsService
{
    /// <summary>The per-user settings file: %APPDATA%\Torvovo\settings.json.</summary>
    internal static string SettingsPath() => Path.Combine(ClientProfile.RoamingData, "Torvovo", "settings.json");

    internal static Settings Load() => SettingsAuthority.Load(SettingsPath(), ClientSettingsPaths.LocalSettingsPath());
}

/// <summary>Writes queued fault reports and other small state files whole or not at all.</summary>
internal static class FaultReportQueue
{
    /// <summary>
    /// Writes to a temporary file beside the target and renames it into place, so a reader sees
    /// the old file or the new one. Without overwrite an existing file is an IOException.
    /// </summary>
    internal static void Write(string path, byte[] content, bool overwrite = true, bool durable = true)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        if (!overwrite && File.Exists(full)) throw new IOException("fault_report_exists");
        var temp = full + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(flushToDisk: durable);
            }
            File.Move(temp, full, overwrite);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }
}
