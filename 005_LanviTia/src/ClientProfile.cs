using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace LanviTia;

/// <summary>
/// Every endpoint, name and folder below branches on IsTestBuild, so test and production builds
/// differ only through these members.
/// </summary>
internal static class ClientProfile
{
    internal const string ComponentPrefetchEnvironment = "TORVOVO_COMPONENT_PREFETCH";
    public static bool IsTestBuild => false;
    public static string BackendListen => IsTestBuild ? "127.0.0.1:18086" : "127.0.0.1:18080";
    public static string BackendBase => "http://" + BackendListen;
    public static string PublicApiBase => IsTestBuild ? "https://cf-suite-test.service.example" : "https://api-hk.service.example";
    /// <summary>
    /// Peer lists are comma-separated with PublicApiBase first; a test build lists a single peer.
    /// </summary>
    public static string PublicApiPeers => IsTestBuild ? PublicApiBase : PublicApiBase + ",https://api-us-next.service.example,https://temp3.service.example";
    public static string FleetAccountApiPeers => IsTestBuild ? PublicApiBase : PublicApiBase + ",https://fleet-dedi.service.example,https://temp3.service.example";
    public static string CfRelayUrl => IsTestBuild ? "wss://cf-relay-test.service.example/v1/mining" : "wss://cf-us-next.service.example/v1/mining";
    public static string AutostartName => IsTestBuild ? "Torvovo Test" : "Torvovo";
    public static string WatchdogName => IsTestBuild ? "Torvovo Test Netbar Guard" : "Torvovo Netbar Guard";
    /// <summary>
    /// Normalizing before hashing makes "C:\Torvovo\" and "c:\torvovo" share one test folder,
    /// while different install roots get different folders. The folder name is the first 20 hex
    /// characters (10 bytes) of the SHA-256 of the UTF-8 path, giving
    /// LocalAppData\TorvovoTest\&lt;20 hex&gt;.
    /// </summary>
    internal static string TestRootFor(string installRoot, string localAppData)
    {
        var normalized = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 20);
        return Path.Combine(localAppData, "TorvovoTest", hash);
    }
    private static string TestRoot => TestRootFor(ToolEnv.DetectRoot(), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    public static string RoamingData => IsTestBuild ? Path.Combine(TestRoot, "Roaming") : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string LocalData => IsTestBuild ? Path.Combine(TestRoot, "Local") : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public static string FaultQueueRoot => Path.Combine(RoamingData, "Torvovo", "fault-queue");
    public static string PortableConfigDirectory(string root) => IsTestBuild ? Path.Combine(root, ".test-profile", "config") : Path.Combine(root, "config");
    /// <summary>
    /// Changes psi in place, before the child starts.
    /// </summary>
    public static void ConfigureChild(ProcessStartInfo psi)
    {
        // Environment variables only reach processes created directly, so children launched
        // through the shell are left untouched.
        if (psi.UseShellExecute) return;
        // The user proxy and relay token are removed so the child does not inherit them from this
        // process.
        psi.Environment.Remove("TORVOVO_USER_PROXY");
        psi.Environment.Remove("TORVOVO_CF_RELAY_TOKEN");
        psi.Environment["TORVOVO_DATA_HTTPS_PEERS"] = PublicApiPeers;
        psi.Environment["TORVOVO_FLEET_HTTPS_PEERS"] = PublicApiPeers;
        psi.Environment["TORVOVO_FLEET_LOCAL_API"] = BackendBase;
        psi.Environment["TORVOVO_FAULT_QUEUE_ROOT"] = FaultQueueRoot;
        // Production children keep the normal user folders; only test builds redirect them.
        if (!IsTestBuild) return;
        psi.Environment["APPDATA"] = RoamingData;
        psi.Environment["LOCALAPPDATA"] = LocalData;
        psi.Environment["TEMP"] = Path.Combine(TestRoot, "Temp");
        // TMP mirrors TEMP so either variable leads to the same test folder, which is created
        // before the child starts.
        psi.Environment["TMP"] = psi.Environment["TEMP"];
        Directory.CreateDirectory(psi.Environment["TEMP"]);
    }
}

internal static class ClientSettingsPaths
{
    public static string LocalSettingsPath() => Path.Combine(ClientProfile.PortableConfigDirectory(ClientRootDir()), "torvovo-config.json");
    /// <summary>
    /// Order: explicit install root, then the launcher's folder, then this assembly's base
    /// directory without a trailing separator.
    /// </summary>
    public static string ClientRootDir()
    {
        var explicitRoot = ComponentDataPaths.ExplicitInstallRoot();
        if (explicitRoot is not null) return explicitRoot;
        var launcherDirectory = Path.GetDirectoryName(ResolveLauncherPath());
        if (!string.IsNullOrWhiteSpace(launcherDirectory)) return launcherDirectory;
        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Looks for Torvovo.exe in the explicit root, then in the parent of the base directory, then
    /// uses the running process's path. The last fallback is returned without checking that it
    /// exists.
    /// </summary>
    public static string ResolveLauncherPath()
    {
        var explicitRoot = ComponentDataPaths.ExplicitInstallRoot();
        if (explicitRoot is not null)
        {
            var explicitLauncher = Path.Combine(explicitRoot, "Torvovo.exe");
            if (File.Exists(explicitLauncher)) return explicitLauncher;
        }
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var parentDir = Directory.GetParent(baseDir)?.FullName;
        if (!string.IsNullOrWhiteSpace(parentDir))
        {
            var parentLauncher = Path.Combine(parentDir, "Torvovo.exe");
            if (File.Exists(parentLauncher)) return parentLauncher;
        }
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath)) return processPath;
        return Path.Combine(baseDir, "Torvovo.exe");
    }

    /// <summary>
    /// Same file as the parameterless overload, but for a given install root.
    /// </summary>
    internal static string LocalSettingsPath(string installRoot) =>
        Path.Combine(ClientProfile.PortableConfigDirectory(installRoot), "torvovo-config.json");
}
/// <summary>
/// One GPU's settings in a cloud overclock profile. An omitted power_percent means 100 and an
/// omitted fan means "auto".
/// </summary>
public sealed class CloudOcGpu {
    [System.Text.Json.Serialization.JsonPropertyName("bus")] public int Bus { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("core_offset")] public int CoreOffset { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("mem_offset")] public int MemOffset { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("core_lock")] public int CoreLock { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("mem_lock")] public int MemLock { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("power_percent")] public int PowerPercent { get; set; } = 100;
    [System.Text.Json.Serialization.JsonPropertyName("fan")] public string Fan { get; set; } = "auto";
    /// <summary>Set in the recovery journal once this target's clocks were written.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("succeeded")] public bool Succeeded { get; set; }
    /// <summary>The power target as a percent of the card's default limit.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public int PowerLimit => PowerPercent;
}