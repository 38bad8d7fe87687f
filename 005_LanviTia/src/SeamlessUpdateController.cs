using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// The client's own update: takes the offer of the backend's control answer ("update": version,
/// url, sha256, size), downloads and checks the package into the update cache, and applies it by
/// launching the updater (norrerex) from outside the live install, then letting the client exit.
/// After the restart it reads back the updater's marker (update-recovery.json) and log
/// (obvitor-updater.log), which the updater writes beside the pending file in the cache.
/// </summary>
internal sealed class SeamlessUpdateController
{
    internal const string PackageName = "update.zip";
    internal const string PendingName = "update-pending.json";
    internal const string RecoveryName = "update-recovery.json";
    internal const string LogName = "obvitor-updater.log";
    internal const string AttemptName = "update-attempt.json";
    internal const string RestoreMiningName = "update-restore-mining";
    internal const string FailureName = "update-failure.json";
    internal static readonly string UpdaterName = OperatingSystem.IsWindows() ? "norrerex.exe" : "norrerex";

    internal sealed record Offer(string Version, string Url, string Sha256, long Size);
    internal sealed record Attempt(string Version, string Sha256, DateTimeOffset At);

    private readonly string _cacheRoot;
    private readonly string _installRoot;
    private readonly string _launcherPath;
    private readonly string _currentVersion;
    private readonly HttpClient _http;
    private readonly Func<bool> _miningWanted;
    private readonly Action<string> _log;
    private readonly Func<Task> _exitForUpdate;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Offer? _offer;

    public string? LatestSeen { get; private set; }
    /// <summary>idle, available, downloading, ready, applying, applied, failed.</summary>
    public string StatusState { get; private set; } = "idle";
    public string? StatusError { get; private set; }
    /// <summary>Why the updater could not be started, and when.</summary>
    public (string, DateTimeOffset)? LastLaunchFailure { get; private set; }
    /// <summary>The version whose checked package waits in the cache.</summary>
    public string? ReadyVersion { get; private set; }

    internal SeamlessUpdateController(string installRoot, string launcherPath, string currentVersion, HttpClient http,
        Func<bool> miningWanted, Action<string> log, Func<Task> exitForUpdate, string? cacheRoot = null)
    {
        _installRoot = installRoot;
        _launcherPath = launcherPath;
        _currentVersion = currentVersion;
        _http = http;
        _miningWanted = miningWanted;
        _log = log;
        _exitForUpdate = exitForUpdate;
        _cacheRoot = cacheRoot ?? FaultLogCacheRoot();
    }

    /// <summary>The update cache: package, pending file, and the updater's marker and log.</summary>
    internal static string FaultLogCacheRoot() => Path.Combine(ClientProfile.LocalData, "Torvovo", "update-cache");

    private string PackagePath => Path.Combine(_cacheRoot, PackageName);
    private string PendingPath => Path.Combine(_cacheRoot, PendingName);

    /// <summary>Takes the update offer of a control answer; a version not newer than this one is ignored.</summary>
    internal bool ObserveControl(ServerControlResponse? control)
    {
        var offer = ParseOffer(control?.Update);
        if (offer is null || !IsNewer(offer.Version, _currentVersion)) return false;
        LatestSeen = offer.Version;
        if (_offer == offer) return false;
        _offer = offer;
        if (StatusState is "idle" or "applied" or "failed" && ReadyVersion != offer.Version) StatusState = "available";
        return true;
    }

    internal static Offer? ParseOffer(JsonElement? update)
    {
        // url and sha256 as the host's component update reads them; version and size are assumed (no
        // file here shows the backend's update object).
        if (update is not { ValueKind: JsonValueKind.Object } u) return null;
        string Text(string name) => u.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
        var version = Text("version");
        var url = Text("url");
        var sha = Text("sha256").ToLowerInvariant();
        long size = u.TryGetProperty("size", out var s) && s.TryGetInt64(out var n) ? n : 0;
        if (!Version.TryParse(version, out _) || sha.Length != 64 || !sha.All(Uri.IsHexDigit)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || size < 0)
            return null;
        return new Offer(version, url, sha, size);
    }

    internal static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var c) && (!Version.TryParse(current, out var v) || c > v);

    /// <summary>Downloads and checks the offered package; the result is (error code, message).</summary>
    public async Task<(string? Code, string Message)> RequestPrefetchAsync()
    {
        await _gate.WaitAsync();
        try { return await PrefetchLockedAsync(); }
        finally { _gate.Release(); }
    }

    /// <summary>Prefetches when needed, then starts the updater and lets the client exit for it.</summary>
    public async Task<(string? Code, string Message)> RequestUpdateNowAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var (code, message) = await PrefetchLockedAsync();
            if (code != null) return (code, message);
            var offer = _offer!;
            var updater = ResolveUpdater();
            if (updater is null) return LaunchFailed("updater_missing", "The updater (norrerex.exe) is missing from the install.");
            var attempt = new Attempt(offer.Version, offer.Sha256, DateTimeOffset.UtcNow);
            FaultReportQueue.Write(PendingPath, JsonSerializer.SerializeToUtf8Bytes(attempt));
            FaultReportQueue.Write(Path.Combine(_cacheRoot, AttemptName), JsonSerializer.SerializeToUtf8Bytes(attempt));
            var restore = Path.Combine(_cacheRoot, RestoreMiningName);
            if (_miningWanted()) FaultReportQueue.Write(restore, Encoding.UTF8.GetBytes(offer.Version));
            else File.Delete(restore);
            var psi = new ProcessStartInfo { FileName = updater, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = _cacheRoot };
            foreach (var argument in UpdaterArguments(PackagePath, offer.Sha256, _installRoot, _launcherPath, PendingPath, Environment.ProcessId))
                psi.ArgumentList.Add(argument);
            try
            {
                using var process = Process.Start(psi) ?? throw new InvalidOperationException("process did not start");
            }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
            {
                File.Delete(Path.Combine(_cacheRoot, AttemptName));
                return LaunchFailed("updater_launch_failed", error.Message);
            }
            StatusState = "applying";
            StatusError = null;
            _log("Update " + offer.Version + ": the updater is running; Torvovo restarts when it is done.");
            await _exitForUpdate();
            return (null, "updater started for " + offer.Version);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return LaunchFailed("updater_launch_failed", error.Message);
        }
        finally { _gate.Release(); }
    }

    /// <summary>The arguments norrerex parses for one apply (004_NorreRex/src/Program.cs).</summary>
    internal static IReadOnlyList<string> UpdaterArguments(string package, string sha256, string installRoot,
        string restartPath, string pendingPath, int waitPid) =>
        ["--package", package, "--sha256", sha256, "--install-root", installRoot,
         "--restart", restartPath, "--pending", pendingPath, "--wait-pid", waitPid.ToString(System.Globalization.CultureInfo.InvariantCulture)];

    /// <summary>Turning mining off while an update is under way: the restarted client does not resume it.</summary>
    public void CancelMiningRestoreIntent()
    {
        try { File.Delete(Path.Combine(_cacheRoot, RestoreMiningName)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>After an update restart: whether mining ran before it (read once).</summary>
    public bool TakeMiningRestoreIntent()
    {
        var path = Path.Combine(_cacheRoot, RestoreMiningName);
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Reads the outcome of the last apply after the restart: this version is the attempted one
    /// (applied), or the updater left its marker (failed, with the reason and the log's last
    /// line; the same package is then held off for a while). Returns the text to log, or null.
    /// </summary>
    public string? ReadBackAfterRestart()
    {
        var attemptPath = Path.Combine(_cacheRoot, AttemptName);
        Attempt? attempt;
        try { attempt = File.Exists(attemptPath) ? JsonSerializer.Deserialize<Attempt>(File.ReadAllBytes(attemptPath)) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { attempt = null; }
        if (attempt is null) return null;
        var marker = ReadMarker();
        string? result;
        if (Version.TryParse(_currentVersion, out var now) && Version.TryParse(attempt.Version, out var wanted) && now >= wanted)
        {
            StatusState = "applied";
            StatusError = null;
            result = "Updated to " + _currentVersion + ".";
        }
        else
        {
            StatusState = "failed";
            var reason = marker is { } m && m.At >= attempt.At ? m.Reason : "the update did not complete";
            var lastLine = ReadLogTail(1).LastOrDefault();
            StatusError = lastLine is null ? reason : reason + " (" + lastLine + ")";
            var failures = ReadFailure();
            FaultReportQueue.Write(Path.Combine(_cacheRoot, FailureName), JsonSerializer.SerializeToUtf8Bytes(
                UpdateFailureMemory.OnRoundFailed(failures!, attempt.Version, attempt.Sha256, DateTime.UtcNow)));
            result = "Update to " + attempt.Version + " failed: " + StatusError;
        }
        File.Delete(attemptPath);
        return result;
    }

    internal (string Reason, DateTimeOffset At)? ReadMarker()
    {
        try
        {
            var path = Path.Combine(_cacheRoot, RecoveryName);
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("reason", out var reason) || reason.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("writtenAt", out var written) || !DateTimeOffset.TryParse(written.GetString(), out var at))
                return null;
            var status = root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() + ": " : "";
            return (status + reason.GetString(), at);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    internal IReadOnlyList<string> ReadLogTail(int lines)
    {
        try
        {
            var path = Path.Combine(_cacheRoot, LogName);
            if (!File.Exists(path)) return [];
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = Math.Max(0, stream.Length - 64 * 1024);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).TakeLast(lines).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    }

    private UpdateFailureMemory.Record? ReadFailure()
    {
        try
        {
            var path = Path.Combine(_cacheRoot, FailureName);
            return File.Exists(path) ? JsonSerializer.Deserialize<UpdateFailureMemory.Record>(File.ReadAllBytes(path)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private async Task<(string? Code, string Message)> PrefetchLockedAsync()
    {
        var offer = _offer;
        if (offer is null) return ("no_update", "No update is offered.");
        if (!IsNewer(offer.Version, _currentVersion)) return ("current", "Already on " + _currentVersion + ".");
        if (UpdateFailureMemory.ShouldHoldOff(ReadFailure()!, offer.Version, offer.Sha256, DateTime.UtcNow))
            return ("update_held_off", "Update " + offer.Version + " failed before; it is retried after the cool-down.");
        // A package already in the cache with the offered checksum (an earlier prefetch) is used as it is.
        if (File.Exists(PackagePath) && CoreBinaryStash.Sha256Hex(PackagePath) == offer.Sha256)
        {
            ReadyVersion = offer.Version;
            if (StatusState is not "applying") StatusState = "ready";
            return (null, "Update " + offer.Version + " is ready.");
        }
        StatusState = "downloading";
        ReadyVersion = null;
        try
        {
            Directory.CreateDirectory(_cacheRoot);
            using var response = await _http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using var body = await response.Content.ReadAsStreamAsync();
            await using var spooled = await UpdateDownloadSpool.CopyAsync(body, CancellationToken.None, _cacheRoot, offer.Size);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(spooled)).ToLowerInvariant();
            if (hash != offer.Sha256)
                return Failed("update_checksum_mismatch", "The downloaded update does not match its checksum.");
            spooled.Position = 0;
            var part = PackagePath + ".part";
            await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                await spooled.CopyToAsync(file);
            File.Move(part, PackagePath, true);
            ReadyVersion = offer.Version;
            StatusState = "ready";
            StatusError = null;
            return (null, "Update " + offer.Version + " downloaded.");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or UnauthorizedAccessException
            or TaskCanceledException or PlatformNotSupportedException)
        {
            return Failed("update_download_failed", error.Message);
        }
    }

    /// <summary>
    /// The updater (with its companion files) copied out of the install, since norrerex refuses
    /// to run from inside the install it replaces.
    /// </summary>
    private string? ResolveUpdater()
    {
        var source = ToolEnv.ResolveToolPath(_installRoot, UpdaterName);
        if (!File.Exists(source)) return null;
        var target = Path.Combine(_cacheRoot, "updater");
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(source)!, "norrerex*"))
        {
            var copy = Path.Combine(target, Path.GetFileName(file));
            File.Copy(file, copy, true);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(copy, File.GetUnixFileMode(file));
        }
        return Path.Combine(target, UpdaterName);
    }

    private (string? Code, string Message) Failed(string code, string message)
    {
        StatusState = "failed";
        StatusError = code + ": " + message;
        return (code, message);
    }

    private (string? Code, string Message) LaunchFailed(string code, string message)
    {
        LastLaunchFailure = (code, DateTimeOffset.UtcNow);
        return Failed(code, message);
    }
}
