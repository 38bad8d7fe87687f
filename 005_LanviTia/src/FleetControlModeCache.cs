namespace LanviTia;

/// <summary>
/// The binding of a claimed device to its session; callers hand it the account-control pin store.
/// </summary>
internal sealed class FleetControlModeCache(Func<string, bool> isPinned, Func<string, bool> pin)
{
    /// <summary>A claim moved the session's account onto this device: the session now speaks for it.</summary>
    internal static void BindClaimedDevice(FleetSessionData session, string deviceId) => session.DeviceUuid = deviceId;
}

/// <summary>The device ids pinned to account control, one a line in the portable config folder.</summary>
internal static class FleetControlPins
{
    static string PinPath(string root) => Path.Combine(ClientProfile.PortableConfigDirectory(root), "fleet-control-pins");

    static HashSet<string> Read(string root)
    {
        try { return File.ReadAllLines(PinPath(root)).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet(StringComparer.Ordinal); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    internal static bool Contains(string root, string deviceId) => Read(root).Contains(deviceId);

    internal static bool Add(string root, string deviceId)
    {
        var pins = Read(root);
        if (!pins.Add(deviceId)) return true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PinPath(root))!);
            File.WriteAllText(PinPath(root), string.Join('\n', pins) + "\n");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
