using LanviTia;

namespace Torvovo.Control;

/// <summary>What the netbar checks read: the games to avoid (normalized exe names) and the 3D load that yields.</summary>
public sealed record NetbarPolicySettings(ISet<string> AvoidExeLower, double D3dYieldPercent)
{
    /// <summary>The avoid list with the custom games, which always count.</summary>
    public static NetbarPolicySettings FromSettings(Settings settings)
    {
        var avoid = AvoidList(settings);
        foreach (var custom in settings.NetbarCustomGames ?? [])
            if (NetbarPolicy.NormExe(custom.Exe) is { Length: > 0 } exe) avoid.Add(exe);
        return new NetbarPolicySettings(avoid, settings.NetbarD3dYieldPercent);
    }

    /// <summary>
    /// The saved avoid list once it is set up, else the catalog's default games. An edit of the
    /// list starts from it and marks the list as set up (NetbarListInitialized).
    /// </summary>
    public static HashSet<string> AvoidList(Settings settings) => settings.NetbarListInitialized
        ? new HashSet<string>((settings.NetbarAvoidExes ?? []).Select(NetbarPolicy.NormExe).Where(exe => exe.Length > 0))
        : new HashSet<string>(NetbarAvoidCatalog.DefaultCheckedExesLower());
}
