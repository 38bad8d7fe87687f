namespace LanviTia;

/// <summary>Netbar (internet café) mining modes, as stored in Settings.NetbarMode.</summary>
internal enum NetbarMode
{
    Avoid,
    Full,
    Smart,
    Manual,
}

internal static class NetbarPolicy
{
    /// <summary>A boot counts as fresh for this long after the machine started.</summary>
    internal static readonly TimeSpan BootWindow = TimeSpan.FromMinutes(10);

    /// <summary>A process name as a lower-case file name ending in ".exe"; blank gives "".</summary>
    internal static string NormExe(string? exe)
    {
        var name = (exe ?? "").Trim().Trim('"').Trim();
        var slash = name.LastIndexOfAny(['\\', '/']);
        if (slash >= 0) name = name[(slash + 1)..];
        name = name.Trim().ToLowerInvariant();
        if (name.Length == 0) return "";
        return name.EndsWith(".exe", StringComparison.Ordinal) ? name : name + ".exe";
    }

    /// <summary>"sensitive" is the older name of smart; anything unknown is the default, avoid.</summary>
    internal static NetbarMode ParseMode(string? mode) => (mode ?? "").Trim().ToLowerInvariant() switch
    {
        "full" => NetbarMode.Full,
        "smart" or "sensitive" => NetbarMode.Smart,
        "manual" => NetbarMode.Manual,
        _ => NetbarMode.Avoid,
    };

    internal static string ModeToString(NetbarMode mode) => mode switch
    {
        NetbarMode.Full => "full",
        NetbarMode.Smart => "smart",
        NetbarMode.Manual => "manual",
        _ => "avoid",
    };

    /// <summary>Every netbar mode but manual mines by itself after boot.</summary>
    internal static bool AutoMineOnBoot(NetbarMode mode) => mode != NetbarMode.Manual;

    /// <summary>
    /// In netbar manual mode a fresh boot does not resume the saved mining intent, unless the app
    /// exited for an update or the boot follows a driver-crash reboot.
    /// </summary>
    internal static bool SkipBootMineForManual(bool netbar, NetbarMode mode, bool exitedForUpdate,
        TimeSpan uptime, DateTime? latestDriverCrashRebootUtc, DateTime nowUtc)
    {
        if (!netbar || mode != NetbarMode.Manual || exitedForUpdate || uptime >= BootWindow) return false;
        var bootUtc = nowUtc - uptime;
        var crashReboot = latestDriverCrashRebootUtc is { } crash && crash <= nowUtc && bootUtc - crash <= BootWindow;
        return !crashReboot;
    }
}
