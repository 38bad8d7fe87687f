using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// The saved fleet sign-in. The session lives in the cache directory (%APPDATA%\Torvovo unless a
/// caller names another), a device-scoped session beside it; an account login also leaves a
/// portable copy holding the portable token in the install's config folder, so the install can
/// sign in again on its own. A ".portable-blocked" marker beside the session lists the portable
/// copies (by source hash) that sign-out or the server turned away.
/// </summary>
internal static class FleetSession
{
    /// <summary>Which copies a login save wrote; the device copy is tried only for a device-scoped session.</summary>
    internal readonly record struct AccountSaveCopies(bool PortableSaved, bool SharedCacheSaved, bool DeviceAttempted, bool DeviceSaved);

    static readonly AsyncLocal<string?> CacheOverride = new();
    const string AnySource = "*";

    static string EnvironmentCacheDirectory => Path.Combine(ClientProfile.RoamingData, "Torvovo");

    internal static string CurrentCacheDirectory => CacheOverride.Value ?? EnvironmentCacheDirectory;

    /// <summary>Runs the operation with the session files in this cache directory.</summary>
    internal static T InCacheDirectory<T>(string cacheDirectory, Func<T> operation)
    {
        var previous = CacheOverride.Value;
        CacheOverride.Value = Path.GetFullPath(cacheDirectory);
        try { return operation(); }
        finally { CacheOverride.Value = previous; }
    }

    internal static string AppDataPath() => Path.Combine(CurrentCacheDirectory, "fleet-session.json");

    internal static string DeviceSessionPath() => Path.Combine(CurrentCacheDirectory, "fleet-device-session.json");

    internal static string PortablePath(string root) => Path.Combine(ClientProfile.PortableConfigDirectory(root), "fleet-account.json");

    static string BlockedPath() => AppDataPath() + ".portable-blocked";

    static string NetbarEnrollmentPath(string root) => Path.Combine(ClientProfile.PortableConfigDirectory(root), "netbar-enrollment");

    /// <summary>Names a portable copy by its token without keeping the token: lower-case SHA-256 hex.</summary>
    internal static string AccountSourceHash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token ?? ""))).ToLowerInvariant();

    /// <summary>
    /// The device-scoped session (unless left out), else the session, else the portable copy not
    /// turned away. allowEnvForRead also reads the session in the environment's %APPDATA% folder
    /// when the cache directory is another one.
    /// </summary>
    internal static FleetSessionData? Load(string root, bool includeDeviceScoped = true, bool allowEnvForRead = false)
    {
        if (includeDeviceScoped && Read(DeviceSessionPath()) is { } device) return device;
        if (Read(AppDataPath()) is { } session) return session;
        if (allowEnvForRead && !SamePath(CurrentCacheDirectory, EnvironmentCacheDirectory)
            && Read(Path.Combine(EnvironmentCacheDirectory, "fleet-session.json")) is { } shared) return shared;
        if (ReadPortable(root) is not { } portable || IsBlocked(portable.PortableSourceHash = AccountSourceHash(portable.Token))) return null;
        return portable;
    }

    /// <summary>Saves the session where Load finds it: the device file for a device-scoped session.</summary>
    internal static bool Save(string root, FleetSessionData data) => Write(data.DeviceScoped ? DeviceSessionPath() : AppDataPath(), data);

    /// <summary>A session resumed from a portable copy: the session file only.</summary>
    internal static bool SaveResumedAccount(FleetSessionData data) => Write(AppDataPath(), data);

    internal static bool SaveAccountLogin(string root, FleetSessionData data, string? portableToken) =>
        SaveAccountLogin(root, data, portableToken, out _);

    /// <summary>
    /// A login: the portable copy with the portable token (which lifts any earlier block), the
    /// session, and the device copy for a device-scoped session. True when every copy tried was written.
    /// </summary>
    internal static bool SaveAccountLogin(string root, FleetSessionData data, string? portableToken, out AccountSaveCopies copies)
    {
        bool portable = false;
        if (!string.IsNullOrEmpty(portableToken))
        {
            var account = new FleetSessionData
            {
                Username = data.Username, Token = portableToken, DeviceUuid = data.DeviceUuid, AccountId = data.AccountId,
                AccountControl = true, PollSeconds = data.PollSeconds, LoggedInAt = data.LoggedInAt
            };
            portable = Write(PortablePath(root), account) && Delete(BlockedPath());
        }
        bool shared = Write(AppDataPath(), data);
        bool deviceSaved = data.DeviceScoped && Write(DeviceSessionPath(), data);
        copies = new(portable, shared, data.DeviceScoped, deviceSaved);
        return (portable || string.IsNullOrEmpty(portableToken)) && shared && (!data.DeviceScoped || deviceSaved);
    }

    /// <summary>
    /// The portable copy for this user (any case), unless turned away; with a source hash, only
    /// the copy that hash names.
    /// </summary>
    internal static FleetSessionData? ReadPortableAccount(string root, string username, string? sourceHash = null)
    {
        if (ReadPortable(root) is not { } portable
            || !string.Equals(portable.Username, username, StringComparison.OrdinalIgnoreCase)) return null;
        var hash = AccountSourceHash(portable.Token);
        if (IsBlocked(hash) || sourceHash is not null && !string.Equals(hash, sourceHash, StringComparison.OrdinalIgnoreCase)) return null;
        portable.PortableSourceHash = hash;
        return portable;
    }

    /// <summary>The server refused sessions from this portable copy: it is turned away and the session it gave dropped.</summary>
    internal static void RejectAccountCache(string? sourceHash)
    {
        if (string.IsNullOrWhiteSpace(sourceHash)) return;
        Block(sourceHash.ToLowerInvariant());
        if (Read(AppDataPath()) is { } session && string.Equals(session.PortableSourceHash, sourceHash, StringComparison.OrdinalIgnoreCase))
            Delete(AppDataPath());
    }

    /// <summary>
    /// Signs this machine out: the session files go and every portable copy is turned away until
    /// the next login, so Load finds nothing.
    /// </summary>
    internal static bool EndLocalSession()
    {
        try { Block(AnySource); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        return Delete(AppDataPath()) && Delete(DeviceSessionPath());
    }

    internal static bool RemoveDeviceSession() => Delete(DeviceSessionPath());

    /// <summary>Keeps the netbar standby secret in the install, so the whole image can sign in again.</summary>
    internal static bool SaveNetbarEnrollment(string root, string enrollment)
    {
        if (string.IsNullOrWhiteSpace(enrollment)) return false;
        try { FaultReportQueue.Write(NetbarEnrollmentPath(root), Encoding.UTF8.GetBytes(enrollment)); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The saved netbar standby secret paired with this device; null when none is saved.</summary>
    internal static (string Enrollment, string DeviceId)? PrepareNetbarEnrollment(string root, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return null;
        try
        {
            var secret = File.ReadAllText(NetbarEnrollmentPath(root)).Trim();
            return secret.Length == 0 ? null : (secret, deviceId);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    static FleetSessionData? ReadPortable(string root) => Read(PortablePath(root));

    static FleetSessionData? Read(string path)
    {
        try
        {
            var data = JsonSerializer.Deserialize<FleetSessionData>(File.ReadAllBytes(path));
            return data is { Token.Length: > 0 } ? data : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    static bool Write(string path, FleetSessionData data)
    {
        try { FaultReportQueue.Write(path, JsonSerializer.SerializeToUtf8Bytes(data)); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    static bool Delete(string path)
    {
        try { File.Delete(path); return true; }
        catch (DirectoryNotFoundException) { return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    static HashSet<string> Blocked()
    {
        try { return File.ReadAllLines(BlockedPath()).Select(l => l.Trim().ToLowerInvariant()).Where(l => l.Length > 0).ToHashSet(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    static bool IsBlocked(string hash) => Blocked() is var blocked && (blocked.Contains(AnySource) || blocked.Contains(hash));

    static void Block(string hash)
    {
        var blocked = Blocked();
        if (blocked.Add(hash)) FaultReportQueue.Write(BlockedPath(), Encoding.UTF8.GetBytes(string.Join('\n', blocked) + "\n"));
    }

    static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
