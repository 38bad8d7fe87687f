/*
 * Implements IAccountSessionStorage on top of the FleetSession file store, with a root and a cache
 * directory fixed at construction. Every public call runs its work through
 * FleetSession.InCacheDirectory with that cache directory. Saves that carry a portable token
 * record which copies failed, and TakeSaveFaults hands that list out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LanviTia;

namespace Torvovo.Control;

public sealed class ExistingAccountSessionStorage : IAccountSessionStorage
{
    private readonly string root;
    private readonly string cacheDirectory;
    /// <summary>
    /// The exchange returns the current list and resets it to empty in one step, so each fault list
    /// is handed out only once.
    /// </summary>
    public IReadOnlyList<string> TakeSaveFaults() => Interlocked.Exchange(ref _saveFaults, Array.Empty<string>());
    private IReadOnlyList<string> _saveFaults = Array.Empty<string>();

    public ExistingAccountSessionStorage(string root, string? cacheDirectory = null)
    {
        this.root = Path.GetFullPath(root);
        // Both paths are made absolute once, so a later working-directory change doesn't move
        // them; a null cache directory takes FleetSession.CurrentCacheDirectory as it is at
        // construction.
        this.cacheDirectory = Path.GetFullPath(cacheDirectory ?? FleetSession.CurrentCacheDirectory);
    }
    private T InCache<T>(Func<T> operation) => FleetSession.InCacheDirectory(cacheDirectory, operation);

    public AccountCredential? Load() => InCache(LoadCore);
    private AccountCredential? LoadCore()
    {
        FleetSessionData? data = FleetSession.Load(root, allowEnvForRead: true);
        // If nothing loaded but any of the three known session paths exists, this throws rather
        // than reporting no account, unless the ".portable-blocked" marker beside the app-data
        // path exists.
        if (data is null && !Exists(FleetSession.AppDataPath() + ".portable-blocked") &&
            new[] { FleetSession.PortablePath(root), FleetSession.AppDataPath(), FleetSession.DeviceSessionPath() }.Any(Exists))
            throw new InvalidDataException("saved_account_cache_unavailable");
        // A missing account id becomes an empty string.
        return data is null ? null : new AccountCredential(data.AccountId ?? "", data.Username, data.DeviceUuid, data.Token);
    }
    private static bool Exists(string path)
    {
        // GetAttributes succeeds for files and directories alike; only not-found errors count as
        // absent, and other IO or permission errors propagate.
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    public bool Save(AccountCredential session, string? portableToken) => InCache(() => SaveCore(session, portableToken));
    private bool SaveCore(AccountCredential session, string? portableToken)
    {
        FleetSessionData data = new()
        {
            AccountId = session.AccountId,
            Username = session.Username,
            DeviceUuid = session.DeviceId,
            Token = session.Token,
            AccountControl = true,
            LoggedInAt = DateTime.UtcNow.ToString("o"),
        };
        // A null token takes the resume path, which leaves the fault list untouched.
        return portableToken is null ? FleetSession.SaveResumedAccount(data) : SaveLoginCopies(data, portableToken);
    }
    public bool SaveLogin(AccountCredential session, string portableToken) => InCache(() => SaveLoginCore(session, portableToken));
    private bool SaveLoginCore(AccountCredential session, string portableToken)
    {
        FleetSessionData data = new()
        {
            AccountId = session.AccountId,
            Username = session.Username,
            DeviceUuid = session.DeviceId,
            Token = session.Token,
            AccountControl = true,
            LoggedInAt = DateTime.UtcNow.ToString("o"),
        };
        return SaveLoginCopies(data, portableToken);
    }

    private bool SaveLoginCopies(FleetSessionData data, string portableToken)
    {
        // The result is returned unchanged; the per-copy flags only feed the fault list.
        bool result = FleetSession.SaveAccountLogin(root, data, portableToken, out FleetSession.AccountSaveCopies saves);

        List<string> faults = new();
        if (!saves.PortableSaved)
            faults.Add("account-portable-save-failed");
        if (!saves.SharedCacheSaved)
            faults.Add("account-shared-cache-save-failed");
        if (saves.DeviceAttempted && !saves.DeviceSaved)
            faults.Add("account-device-cache-save-failed");
        // This replaces earlier faults even with an empty list, so untaken faults from a previous
        // save are lost.
        Interlocked.Exchange(ref _saveFaults, faults);
        return result;
    }
    public AccountCredential? LoadPortable(string username) => InCache(() => LoadPortableCore(username));
    private AccountCredential? LoadPortableCore(string username)
    {
        FleetSessionData? data = FleetSession.ReadPortableAccount(root, username, null);
        return data is null ? null : new AccountCredential(data.AccountId ?? "", data.Username, data.DeviceUuid, data.Token);
    }
    public bool SignOut() => InCache(FleetSession.EndLocalSession);
}
