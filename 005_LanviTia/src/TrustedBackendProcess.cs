/*
 * Verifies a backend server binary against a SHA-256 digest, then tracks the one launched backend
 * process and feeds newline-delimited JSON to it and to wrapper processes over their standard
 * input. Register stores a verified process as the single owned backend and starts MonitorAsync,
 * which clears the registration when the process exits. Wrapper children attached through
 * AttachWrapper each receive peer descriptors (sequence, backend pid and start time). The backend
 * receives the list of live wrapper identities and the allocation generation. All shared state
 * lives in static fields guarded by Gate, and every change to it republishes to both sides.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;
using System.Threading.Channels;

namespace LanviTia;

internal static class TrustedBackendProcess
{
    /// <summary>
    /// Holds the registered backend process and its verified file. The start time is kept as UTC
    /// FILETIME so it can be compared against a later Process object that has the same PID.
    /// </summary>
    internal sealed class Owned : IDisposable
    {
        internal readonly Process Process;
        internal readonly VerifiedBackendFile File;
        internal readonly long Created;
        internal ServerInputFeed? Feed;
        internal Owned(Process process, VerifiedBackendFile file)
        {
            Process = process; File = file;
            Created = process.StartTime.ToUniversalTime().ToFileTimeUtc();
            // Reading Handle opens the process handle at construction time.
            _ = process.Handle;
        }
        /// <summary>
        /// Any exception from HasExited is treated as not alive, so Current and SnapshotDescriptor
        /// report no backend rather than throwing.
        /// </summary>
        internal bool Alive
        {
            get { try { return !Process.HasExited; } catch { return false; } }
        }
        /// <summary>
        /// The feed queue is completed first so its writer loop stops and closes stdin; then the
        /// process object and the file pin are released.
        /// </summary>
        public void Dispose()
        {
            Feed?.Close();
            Process.Dispose();
            File.Pin.Dispose();
        }
    }
    private static readonly object Gate = new();
    internal static readonly SemaphoreSlim LaunchGate = new(1, 1);
    /// <summary>
    /// Incremented on each successful registration and on exit of the owned process, starting from
    /// 1. Children see the new value in every descriptor.
    /// </summary>
    private static ulong _sequence = 1;
    private static ulong _allocationGeneration = 1;
    internal static ulong AllocationGeneration { get { lock (Gate) return _allocationGeneration; } }
    /// <summary>
    /// The increment happens under Gate and then republishes, so the backend feed gets the new
    /// generation. At ulong.MaxValue it throws instead of wrapping.
    /// </summary>
    internal static ulong AdvanceAllocationGeneration()
    {
        lock (Gate)
        {
            if (_allocationGeneration == ulong.MaxValue)
                throw new InvalidOperationException("Session generation exhausted.");
            _allocationGeneration++;
            PublishRegistrationsLocked();
            return _allocationGeneration;
        }
    }
    private static Owned? _owned;
    /// <summary>
    /// Reads the "ServerSha256" assembly metadata, trimmed and lowercased. It yields an empty
    /// string when absent, which VerifyFile rejects as an unavailable digest.
    /// </summary>
    internal static string BakedSha256()
        => typeof(TrustedBackendProcess).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
               .FirstOrDefault(a => a.Key == "ServerSha256")?.Value?.Trim().ToLowerInvariant() ?? "";
    internal static VerifiedBackendFile? VerifyFile(string path, string? expectedForTest = null)
        => VerifyFile(path, out _, expectedForTest);
    /// <summary>
    /// Expected must be exactly 64 hex digits. The file is opened with FileShare.Read, which denies
    /// write access to other openers while the stream is open. On success the open stream is handed
    /// to VerifiedBackendFile, and on every failure path it is disposed.
    /// </summary>
    internal static VerifiedBackendFile? VerifyFile(string path, out BackendFailure? failure, string? expectedForTest = null)
    {
        failure = null;
        FileStream? stream = null;
        try
        {
            var expected = expectedForTest ?? BakedSha256();
            if (expected.Length != 64 || !expected.All(Uri.IsHexDigit))
            {
                failure = new BackendFailure("component-file", "component_digest_unavailable");
                return null;
            }
            stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // HashData reads the same open stream to its end, so the verified bytes come from the
            // handle that stays held.
            var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                stream.Dispose();
                failure = new BackendFailure("component-file", "component_digest_mismatch");
                return null;
            }
            return new VerifiedBackendFile(stream);
        }
        catch (Exception ex)
        {
            stream?.Dispose();
            failure = BackendFailure.FromException("component-file", "component_file_unreadable", ex);
            return null;
        }
    }
    /// <summary>
    /// If the help runner throws, the start info is left untouched. The control stdin flag is added
    /// only when the usage text lists it. Stdin is redirected whenever that flag ends up present,
    /// even if the caller added it.
    /// </summary>
    internal static void ConfigureServer(ProcessStartInfo start, string server, Func<string, string>? helpForTest = null)
    {
        string help;
        try { help = (helpForTest ?? LocalServerFlags.HelpRunner)(server); } catch { return; }
        if (!start.ArgumentList.Contains("--local-control-stdin"))
        {
            if (!LocalServerFlags.UsageListsFlag(help, "local-control-stdin")) return;
            start.ArgumentList.Add("--local-control-stdin");
        }
        start.RedirectStandardInput = true;
        var version = typeof(TrustedBackendProcess).Assembly.GetName().Version;
        // The fleet flag needs assembly version 0.3.36 or higher. For example, 0.3.35 skips it
        // even if the server lists the flag.
        if (version is not null && version >= new Version(0, 3, 36)
            && LocalServerFlags.UsageListsFlag(help, "local-account-fleet")
            && !start.ArgumentList.Contains("--local-account-fleet"))
            start.ArgumentList.Add("--local-account-fleet");
        if (LocalServerFlags.UsageListsFlag(help, "local-broadcast-verify")
            && !start.ArgumentList.Contains("--local-broadcast-verify"))
            start.ArgumentList.Add("--local-broadcast-verify");
    }
    /// <summary>
    /// JSON names are snake_case to match what the server reads on stdin.
    /// </summary>
    internal sealed record RegisteredClient([property: JsonPropertyName("pid")] int Pid, [property: JsonPropertyName("creation_time")] long Created, [property: JsonPropertyName("role")] string Role);
    private sealed record RegistrationFrame([property: JsonPropertyName("version")] int Version, [property: JsonPropertyName("sequence")] ulong Sequence, [property: JsonPropertyName("clients")] RegisteredClient[] Clients, [property: JsonPropertyName("allocation_generation")] ulong AllocationGeneration);
    /// <summary>
    /// The capacity-1 channel with DropOldest keeps only the newest frame pending. A slow backend
    /// skips intermediate snapshots instead of building a backlog.
    /// </summary>
    internal sealed class ServerInputFeed
    {
        private readonly Process _process;
        private ulong _sequence;
        private readonly object _gate = new();
        private readonly Channel<RegistrationFrame> _queue = Channel.CreateBounded<RegistrationFrame>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        internal ServerInputFeed(Process process) => _process = process;
        /// <summary>
        /// The lock makes sequence numbers (1, 2, 3, …) match queue order. The clients array is
        /// copied, so callers may reuse theirs. At ulong.MaxValue the feed closes rather than wrap.
        /// </summary>
        internal void Publish(RegisteredClient[] clients, ulong allocationGeneration) { lock (_gate) { if (_sequence == ulong.MaxValue) { Close(); return; } _queue.Writer.TryWrite(new(1, ++_sequence, clients.ToArray(), allocationGeneration)); } }
        internal void Start() => RunAsync();
        internal void Close() => _queue.Writer.TryComplete();
        /// <summary>
        /// Each frame is one JSON line. A frame over 3072 bytes, a write or flush not done within 2
        /// seconds, or any exception ends the loop. The finally block closes stdin so the backend
        /// sees end of input.
        /// </summary>
        private async Task RunAsync()
        {
            try
            {
                await foreach (var peer in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(peer);
                    if (bytes.Length > 3072) return;
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _process.StandardInput.BaseStream.WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.WriteAsync(new byte[] { (byte)'\n' }, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.FlushAsync(timeout.Token).ConfigureAwait(false);
                }
            }
            catch { }
            finally { try { _process.StandardInput.Close(); } catch { } }
        }
    }
    internal static bool Register(Process launched, VerifiedBackendFile file)
        => Register(launched, file, out _);
    /// <summary>
    /// A second Process object is opened by PID, and its start time must equal the launched one,
    /// which rules out a PID reused after exit. If a live registration already exists, the call
    /// succeeds only when it is the same pid and start time.
    /// </summary>
    internal static bool Register(Process launched, VerifiedBackendFile file, out BackendFailure? failure)
    {
        failure = null;
        Owned? owned = null;
        Owned? old = null;
        try
        {
            if (launched.HasExited)
            {
                failure = new BackendFailure("legacy-process-registration", "launched_process_exited", ExitCode: launched.ExitCode); return false;
            }
            var identityProcess = Process.GetProcessById(launched.Id);
            owned = new Owned(identityProcess, file);
            if (launched.HasExited || !owned.Alive || owned.Created != launched.StartTime.ToUniversalTime().ToFileTimeUtc())
            {
                identityProcess.Dispose();
                failure = new BackendFailure("legacy-process-registration", "launched_process_changed"); return false;
            }
            ChildFeed[] children;
            lock (Gate)
            {
                if (_owned is { } existing && existing.Alive)
                {
                    identityProcess.Dispose();
                    var same = existing.Process.Id == launched.Id && existing.Created == owned.Created;
                    if (!same) failure = new BackendFailure("legacy-process-registration", "other_registration_active");
                    return same;
                }
                if (_sequence == ulong.MaxValue)
                {
                    identityProcess.Dispose();
                    failure = new BackendFailure("legacy-process-registration", "registration_sequence_exhausted"); return false;
                }
                // A stdin feed is created only when the launch was set up as ConfigureServer does:
                // stdin redirected and the control flag present.
                if (launched.StartInfo.RedirectStandardInput && launched.StartInfo.ArgumentList.Contains("--local-control-stdin"))
                    owned.Feed = new ServerInputFeed(launched);
                // Transferred marks that Owned now owns the file and process. The catch block
                // checks it so it does not dispose a process after handoff.
                old = _owned; _owned = owned; file.Transferred = true; _sequence++;
                children = Children.ToArray();
                PublishRegistrationsLocked();
            }
            // Old is disposed outside the lock. It is null or already dead, because a live
            // registration returned earlier.
            old?.Dispose();
            owned.Feed?.Start();
            // Children are notified outside Gate using a snapshot taken inside it.
            foreach (var child in children) child.Publish(SnapshotDescriptor());
            MonitorAsync(owned);
            return true;
        }
        catch (Exception ex)
        {
            if (owned is not null && !file.Transferred) owned.Process.Dispose();
            failure = BackendFailure.FromException("legacy-process-registration", "registration_tracking_failed", ex);
            return false;
        }
    }
    /// <summary>
    /// The registration is cleared only if it is still this Owned, so a late exit cannot erase a
    /// newer registration. The sequence bump tells children the backend is gone. Once the sequence
    /// is exhausted, children are closed instead of being sent descriptors.
    /// </summary>
    private static async Task MonitorAsync(Owned owned)
    {
        try { await owned.Process.WaitForExitAsync().ConfigureAwait(false); }
        catch { }
        var children = Array.Empty<ChildFeed>();
        var disposeOwned = false;
        lock (Gate)
        {
            if (ReferenceEquals(_owned, owned))
            {
                _owned = null;
                if (_sequence < ulong.MaxValue) _sequence++;
                children = Children.ToArray();
                disposeOwned = true;
            }
        }
        foreach (var child in children)
        {
            if (_sequence == ulong.MaxValue) child.Close();
            else child.Publish(SnapshotDescriptor());
        }
        if (disposeOwned) owned.Dispose();
    }
    internal static Owned? Current()
    { lock (Gate) { var owned = _owned; return owned is not null && owned.Alive ? owned : null; } }
    /// <summary>
    /// Pid and creation time are 0 when no live backend is registered. The sequence still tells
    /// readers which state they are seeing.
    /// </summary>
    internal static BackendPeerDescriptor SnapshotDescriptor()
    {
        lock (Gate)
        {
            var owned = _owned;
            return new(1, _sequence, owned is not null && owned.Alive ? owned.Process.Id : 0, owned is not null && owned.Alive ? owned.Created : 0, ClientProfile.BackendBase);
        }
    }
    /// <summary>
    /// Feeds descriptors to one wrapper child. The constructor throws if the child has exited or
    /// its start time differs from a fresh Process opened by the same PID.
    /// </summary>
    private sealed class ChildFeed
    {
        private readonly Process _process;
        private readonly Process _identityProcess;
        private readonly long _created;
        private readonly Channel<BackendPeerDescriptor> _queue = Channel.CreateBounded<BackendPeerDescriptor>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        internal ChildFeed(Process process)
        {
            _process = process; _identityProcess = Process.GetProcessById(process.Id);
            try
            {
                _ = _identityProcess.Handle;
                _created = _identityProcess.StartTime.ToUniversalTime().ToFileTimeUtc();
                if (process.HasExited || _identityProcess.HasExited || _created != process.StartTime.ToUniversalTime().ToFileTimeUtc()) throw new IOException("Child unavailable.");
            }
            catch { _identityProcess.Dispose(); throw; }
        }
        internal RegisteredClient? Identity()
        {
            try { return _identityProcess.HasExited ? null : new RegisteredClient(_identityProcess.Id, _created, "wrapper"); }
            catch { return null; }
        }
        internal void Publish(BackendPeerDescriptor d) => _queue.Writer.TryWrite(d);
        internal void Start() => RunAsync();
        internal void Close() => _queue.Writer.TryComplete();
        /// <summary>
        /// The 1-second read timeout lets the loop recheck HasExited while idle. A descriptor over
        /// 1024 bytes or a write timeout of 2 seconds ends the feed. The finally block removes this
        /// child under Gate and republishes, so the backend stops listing it.
        /// </summary>
        private async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    if (_process.HasExited) return;
                    using var pulse = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                    BackendPeerDescriptor descriptor;
                    try { descriptor = await _queue.Reader.ReadAsync(pulse.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { continue; }
                    var bytes = JsonSerializer.SerializeToUtf8Bytes(descriptor);
                    if (bytes.Length > 1024) return;
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _process.StandardInput.BaseStream.WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.WriteAsync(new byte[] { (byte)'\n' }, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.FlushAsync(timeout.Token).ConfigureAwait(false);
                }
            }
            catch { }
            finally { lock (Gate) { Children.Remove(this); PublishRegistrationsLocked(); } _identityProcess.Dispose(); try { _process.StandardInput.Close(); } catch { } }
        }
    }
    /// <summary>
    /// Guarded by Gate and read by PublishRegistrationsLocked to build the backend's client list.
    /// </summary>
    private static readonly HashSet<ChildFeed> Children = new();
    /// <summary>
    /// If the feed cannot be built, the child's stdin is closed so it does not wait for
    /// descriptors.
    /// </summary>
    internal static void AttachWrapper(Process process, bool capable)
    {
        if (!capable) return;
        try
        {
            var feed = new ChildFeed(process);
            // The first descriptor is queued before Start. Adding the child and republishing under
            // one lock keeps the backend's list in step with Children.
            lock (Gate) { Children.Add(feed); feed.Publish(SnapshotDescriptor()); PublishRegistrationsLocked(); }
            feed.Start();
        }
        catch { try { process.StandardInput.Close(); } catch { } }
    }
    /// <summary>
    /// Callers must hold Gate. Identities are grouped by pid. If one pid shows two creation times,
    /// or more than 16 distinct clients remain, the backend feed is closed permanently. For
    /// example, 17 live wrappers close it and no further frames are sent.
    /// </summary>
    private static void PublishRegistrationsLocked()
    {
        var feed = _owned?.Feed;
        if (feed is null) return;
        var identities = Children.Select(c => c.Identity()).OfType<RegisteredClient>().GroupBy(c => c.Pid).ToArray();
        if (identities.Any(g => g.Select(c => c.Created).Distinct().Count() != 1))
        {
            feed.Close();
            return;
        }
        var clients = identities.Select(g => g.First()).ToArray();
        if (clients.Length > 16)
        {
            feed.Close();
            return;
        }
        feed.Publish(clients, _allocationGeneration);
    }
    /// <summary>
    /// Must be called with the same capable value later passed to AttachWrapper, which only writes
    /// to stdin when capable is true.
    /// </summary>
    internal static void ConfigureWrapper(ProcessStartInfo start, bool capable)
    {
        if (!capable) return;
        start.RedirectStandardInput = true;
        start.ArgumentList.Add("--core-backend-stdin");
    }
}
