/*
 * Caches the cloud profile fetched for the current account and device, both in memory and in a
 * JSON file at path, and serves reads one at a time under a semaphore. Each ReadAsync loads the
 * file at most once, then consults the scope callback. It clears the cache when the scope is
 * inactive; otherwise it fetches, validates and saves the remote profile. If fetching fails while
 * the scope is unchanged, the error is rethrown as an unavailable exception that carries the last
 * cached copy for the same account and device.
 */
using LanviTia;
using System.Text.Json;

namespace Torvovo.Control;

public sealed class HostCloudProfileCache(
    string path,
    Func<HostCloudProfileScope> scope,
    Func<CancellationToken, Task<CloudOcProfile?>> fetch,
    Action<Exception>? fault = null)
{
    /// <summary>
    /// Persisted form of the cache; a null Profile records that the fetch returned no profile for
    /// that account and device.
    /// </summary>
    private sealed record Entry(string AccountId, string DeviceId, CloudOcProfile? Profile);
    private readonly SemaphoreSlim _serial = new(1, 1);
    private Entry? _entry;
    private bool _loaded;
    /// <summary>
    /// Round-trips through JSON so callers and the cache never share one instance, and mutating a
    /// returned profile cannot change the cached entry.
    /// </summary>
    private static CloudOcProfile? Copy(CloudOcProfile? profile) =>
        profile is null
            ? null
            : JsonSerializer.Deserialize<CloudOcProfile>(JsonSerializer.Serialize(profile));

    /// <summary>
    /// Detects a scope change while the fetch was awaited; any differing field, including
    /// Generation alone, counts as a change.
    /// </summary>
    private static bool Same(HostCloudProfileScope a, HostCloudProfileScope b) =>
        a.Ready == b.Ready &&
        a.Active == b.Active &&
        a.Generation == b.Generation &&
        a.AccountId == b.AccountId &&
        a.DeviceId == b.DeviceId;

    private void Report(Exception error)
    {
        try { fault?.Invoke(error); } catch { }
    }

    /// <summary>
    /// Sets the flag before reading, so a corrupt or unreadable file is reported once and then
    /// ignored rather than reread on every call.
    /// </summary>
    private void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(path))
                _entry = JsonSerializer.Deserialize<Entry>(File.ReadAllBytes(path));
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    private CloudOcProfile? Previous(HostCloudProfileScope current)
    {
        if (_entry?.AccountId != current.AccountId ||
            _entry.DeviceId != current.DeviceId)
            return null;
        return Copy(_entry.Profile);
    }

    /// <summary>
    /// Updates memory first, so a failed write still leaves the new entry in effect for this
    /// process. The JSON goes to a uniquely named temporary file, is flushed to disk and is moved
    /// over path, so the file at path is always either the old or the new complete entry.
    /// </summary>
    private void Save(Entry? entry)
    {
        _entry = entry;
        try
        {
            if (entry is null)
            {
                File.Delete(path);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var temp = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var file = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, bufferSize: 4096,
                    FileOptions.WriteThrough))
                {
                    JsonSerializer.Serialize(file, entry);
                    file.Flush(flushToDisk: true);
                }
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp name no longer exists; this only removes a
                // leftover when writing or moving threw.
                try { File.Delete(temp); } catch { }
            }
        }
        catch (Exception error)
        {
            Report(error);
        }
    }

    public async Task<CloudOcProfile?> ReadAsync(
        CancellationToken cancellation = default)
    {
        await _serial.WaitAsync(cancellation);
        try
        {
            Load();
            var current = scope();
            if (!current.Ready)
                throw new HostCloudProfileUnavailableException(
                    null, null, false, "cloud_oc_read_unavailable");
            if (!current.Active)
            {
                Save(null);
                return null;
            }
            try
            {
                var remote = await fetch(cancellation);
                // If the account, device or generation changed during the await, the fetched
                // profile may belong to the old scope, so it is neither saved nor returned.
                if (!Same(current, scope()))
                    throw new HostCloudProfileUnavailableException(
                        null, null, false, "cloud_oc_read_unavailable");
                if (remote is not null && !remote.Valid())
                    throw new InvalidDataException("cloud_oc_profile_invalid");
                Save(new Entry(current.AccountId, current.DeviceId, Copy(remote)));
                return Copy(remote);
            }
            catch (OperationCanceledException)
                when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                if (!Same(current, scope()))
                    throw new HostCloudProfileUnavailableException(
                        null, error, false, "cloud_oc_read_unavailable");
                // An unavailable exception thrown above keeps its code; any other error, such as
                // an invalid profile, maps to cloud_oc_read_unavailable.
                var code = (error as HostCloudProfileUnavailableException)?.Code
                    ?? "cloud_oc_read_unavailable";
                // The flag says whether the cache belongs to this account and device, which tells
                // a cached null profile apart from having no cache at all.
                throw new HostCloudProfileUnavailableException(
                    Previous(current), error,
                    _entry?.AccountId == current.AccountId &&
                    _entry.DeviceId == current.DeviceId, code);
            }
        }
        finally { _serial.Release(); }
    }
}
