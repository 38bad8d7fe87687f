/*
 * Runs the updater's side of a handshake with an owner process through files in a shared
 * directory, each checked or stamped with one 32-hex-digit nonce. PreparedAndWait signals ready
 * and blocks until the owner commits or cancels, and RecordResult then reports the outcome.
 * WaitForReplacement watches for a fresh replacement-ready record and, once it stays valid long
 * enough, answers with a health file. Every write goes through Write, and every wait polls on the
 * calling thread.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorreRex;

internal sealed class OwnerHandoff
{
    private readonly string _directory;
    private readonly string _nonce;
    private readonly int _parent;
    private readonly Action<string>? _log;
    /// <summary>
    /// Set only after a matching commit is seen and the parent has exited or could not be found.
    /// </summary>
    internal bool Committed { get; private set; }
    internal Version? TargetVersion { get; init; }

    internal OwnerHandoff(string directory, string nonce, int parent, Action<string>? log = null)
    {
        // Rejects relative or missing directories, nonces other than exactly 32 lowercase hex
        // digits, and a parent id that is non-positive or equal to this process's own id.
        if (!Path.IsPathFullyQualified(directory) || !Directory.Exists(directory) || !Regex.IsMatch(nonce, "^[0-9a-f]{32}$") || parent <= 0 || parent == Environment.ProcessId)
        {
            throw new UpdaterFailException("invalid owner handoff");
        }

        _directory = Path.GetFullPath(directory);
        _nonce = nonce;
        _parent = parent;
        _log = log;
    }

    private void Write(string name, string value)
    {
        // A dot-prefixed GUID temp file moved over the target with overwrite lets a reader see
        // either the old content or the complete new content rather than partial text.
        string temp = Path.Combine(_directory, "." + name + "-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(temp, value);
        File.Move(temp, Path.Combine(_directory, name), true);
    }

    internal void PreparedAndWait(TimeSpan? timeout = null)
    {
        Write("ready", _nonce);
        var timer = Stopwatch.StartNew();
        TimeSpan limit = timeout ?? TimeSpan.FromMinutes(2);
        while (timer.Elapsed < limit)
        {
            // An IOException, such as the owner still holding a file, is swallowed, and the poll
            // repeats after 20 ms.
            try
            {
                if (File.Exists(Path.Combine(_directory, "cancel")) && File.ReadAllText(Path.Combine(_directory, "cancel")) == _nonce) throw new UpdaterFailException("owner cancelled replacement");
                if (File.Exists(Path.Combine(_directory, "commit")) && File.ReadAllText(Path.Combine(_directory, "commit")) == _nonce)
                {
                    // Waits up to 30 s for the parent to exit; an ArgumentException means no such
                    // process is running, which counts as exited.
                    try { using var parent = Process.GetProcessById(_parent); if (!parent.WaitForExit(30000)) throw new UpdaterFailException("owner has not exited"); }
                    catch (ArgumentException) { }
                    Committed = true;
                    return;
                }
            }
            catch (IOException) { }
            Thread.Sleep(20);
        }
        throw new UpdaterFailException("owner did not release replacement");
    }

    internal bool RecordResult(string value)
    {
        // Makes up to 20 attempts 100 ms apart, about two seconds in all. Only the first failure
        // is logged, and false means every attempt failed.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            try { Write("result", value + "\n" + _nonce); return true; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                if (attempt == 0) _log?.Invoke("owner result write failed: " + ex.GetType().Name);
                Thread.Sleep(100);
            }
        }

        return false;
    }

    internal static string InstallMutexName(string root)
    {
        string normalized = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
        // Making the path absolute, stripping trailing separators and upper-casing it lets C:\App\
        // and c:\app share one mutex. Local\ scopes the mutex to the session, and 32 hex
        // characters keep 16 digest bytes.
        return "Local\\LanviTiaUpdate-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).Substring(0, 32);
    }

    private bool ReplacementReady(int candidate, out string raw, out int pid, out int handle)
    {
        raw = "";
        pid = handle = 0;
        try
        {
            using var stream = new FileStream(Path.Combine(_directory, "replacement-ready"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length > 128) return false;
            using var reader = new StreamReader(stream);
            raw = reader.ReadToEnd();
            string[] fields = raw.Split('\n');
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Needs at most 128 bytes holding six newline-separated fields: the nonce, a version
            // at least TargetVersion, an owner id equal to candidate, a positive pid and handle,
            // and a Unix-millisecond creation time at most 1 s ahead and 5 s behind. With now =
            // 10000, created = 4000 is 6000 ms old and fails.
            return fields.Length == 6 &&
                fields[0] == _nonce &&
                Version.TryParse(fields[1], out Version? actual) &&
                TargetVersion is not null &&
                actual >= TargetVersion &&
                int.TryParse(fields[2], out int owner) &&
                owner == candidate &&
                int.TryParse(fields[3], out pid) &&
                pid > 0 &&
                int.TryParse(fields[4], out handle) &&
                handle > 0 &&
                long.TryParse(fields[5], out long created) &&
                created > 0 &&
                created <= now + 1000 &&
                now - created <= 5000;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { return false; }
    }

    internal bool WaitForReplacement(Process owner, TimeSpan timeout, TimeSpan requiredHealthy)
    {
        var timer = Stopwatch.StartNew();
        // Marks the start of the current unbroken run of valid records and is reset when a poll
        // finds none, so requiredHealthy must hold continuously.
        TimeSpan? healthyFrom = null;
        bool healthyWritePending = false;
        Process? replacement = null;
        Process? watchdog = null;
        int replacementRemembered = 0, watchdogRemembered = 0;
        try
        {
            while (timer.Elapsed < timeout)
            {
                try { if (owner.HasExited) return false; }
                catch (InvalidOperationException) { return false; }

                if (ReplacementReady(owner.Id, out string identity, out int replacementPid, out int watchdogPid))
                {
                    try
                    {
                        // Handles are opened on the first valid record and kept. A later record
                        // naming other ids, or either process exiting, returns false.
                        if (replacement is null)
                        {
                            replacement = Process.GetProcessById(replacementPid);
                            replacement.EnableRaisingEvents = true;
                            replacementRemembered = replacementPid;
                        }
                        if (watchdog is null)
                        {
                            watchdog = Process.GetProcessById(watchdogPid);
                            watchdog.EnableRaisingEvents = true;
                            watchdogRemembered = watchdogPid;
                        }
                        if (replacementRemembered != replacementPid ||
                            watchdogRemembered != watchdogPid ||
                            replacement.HasExited ||
                            watchdog.HasExited) return false;
                    }
                    catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
                    {
                        return false;
                    }

                    healthyFrom ??= timer.Elapsed;
                    if (timer.Elapsed - healthyFrom.Value >= requiredHealthy)
                    {
                        // Echoes the exact record text as acknowledgment. A failed write is logged
                        // once and retried on later polls while the record stays valid.
                        try { Write("health", identity); return true; }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            if (!healthyWritePending) { healthyWritePending = true; _log?.Invoke("owner health write pending: " + ex.GetType().Name); }
                        }
                    }
                }
                else healthyFrom = null;
                Thread.Sleep(20);
            }
            return false;
        }
        finally { replacement?.Dispose(); watchdog?.Dispose(); }
    }
}
