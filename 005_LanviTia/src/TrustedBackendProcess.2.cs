/*
 * Tracks one verified backend server process and a set of wrapper child processes, and relays
 * state between them as newline-terminated JSON written to each process's standard input.
 * VerifyFile checks a binary against a SHA-256 digest read from assembly metadata, ConfigureServer
 * and ConfigureWrapper add stdin flags before launch, and Register and AttachWrapper adopt the
 * started processes afterwards. All shared state (_owned, Children and both counters) is guarded
 * by Gate. When the backend or the wrapper set changes, wrappers receive a BackendPeerDescriptor
 * and the backend receives a RegistrationFrame listing the live wrappers. MonitorAsync clears the
 * backend once it exits and tells the wrappers it is gone.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTia;

internal static class TrustedBackendProcess
{
    private static readonly object Gate = new();
    internal static readonly System.Threading.SemaphoreSlim LaunchGate = new(1, 1);
    /// <summary>
    /// Bumped on each backend install and each observed backend exit, and carried in every
    /// descriptor, so a larger value means newer backend state; once it reaches ulong.MaxValue,
    /// Register refuses new backends.
    /// </summary>
    private static ulong _sequence = 1;
    /// <summary>
    /// Sent in every registration frame; starts at 1 and changes only through
    /// AdvanceAllocationGeneration.
    /// </summary>
    private static ulong _allocationGeneration = 1;
    /// <summary>
    /// Wrappers whose feeds are running; each feed removes itself when its write loop ends.
    /// </summary>
    private static readonly HashSet<ChildFeed> Children = new();
    /// <summary>
    /// Can still reference an exited process until MonitorAsync clears it, which is why readers
    /// check Alive.
    /// </summary>
    private static Owned? _owned;
    internal sealed record RegisteredClient(
        [property: JsonPropertyName("pid")] int Pid,
        [property: JsonPropertyName("creation_time")] long Created,
        [property: JsonPropertyName("role")] string Role);
    private sealed record RegistrationFrame(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("sequence")] ulong Sequence,
        [property: JsonPropertyName("clients")] RegisteredClient[] Clients,
        [property: JsonPropertyName("allocation_generation")]
        ulong AllocationGeneration);

    internal sealed class Owned : IDisposable
    {
        internal readonly System.Diagnostics.Process Process;
        internal readonly VerifiedBackendFile File;
        internal readonly long Created;
        internal ServerInputFeed? Feed;
        internal Owned(System.Diagnostics.Process process, VerifiedBackendFile file)
        {
            Process = process;
            File = file;
            // FILETIME units (100 ns ticks since 1601 UTC); together with the pid this identifies
            // one process instance, so a reused pid with a later start time compares unequal.
            Created = process.StartTime.ToUniversalTime().ToFileTimeUtc();
            // Reading Handle makes this Process object open and hold an OS handle to the process
            // from construction on.
            _ = process.Handle;
        }
        internal bool Alive
        {
            get
            {
                // HasExited can throw, for example after disposal; any failure counts as not
                // alive.
                try { return !Process.HasExited; }
                catch { return false; }
            }
        }
        public void Dispose()
        {
            // Completing the feed's channel first lets its loop finish and close stdin before the
            // process object and file pin are released.
            Feed?.Close();
            Process.Dispose();
            File.Pin.Dispose();
        }
    }
    internal sealed class ServerInputFeed
    {
        private readonly System.Diagnostics.Process _process;
        private ulong _sequence;
        private readonly object _gate = new();
        private readonly System.Threading.Channels.Channel<RegistrationFrame> _queue;
        internal ServerInputFeed(System.Diagnostics.Process process)
        {
            _process = process;
            // Capacity 1 with DropOldest keeps only the newest frame: if frames 5 and 6 are queued
            // before the loop reads, 5 is discarded and only 6 is written.
            _queue = System.Threading.Channels.Channel.CreateBounded<RegistrationFrame>(
                new System.Threading.Channels.BoundedChannelOptions(1)
                {
                    FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                    SingleReader = true
                });
        }
        internal void Publish(RegisteredClient[] clients, ulong allocationGeneration)
        {
            lock (_gate)
            {
                // Closes the feed instead of letting the counter wrap to 0, so the frames written
                // keep increasing sequence numbers.
                if (_sequence == ulong.MaxValue) { Close(); return; }
                _queue.Writer.TryWrite(new RegistrationFrame(
                    1, ++_sequence, clients.ToArray(), allocationGeneration));
            }
        }
        internal void Start() => _ = RunAsync();
        internal void Close() => _queue.Writer.TryComplete();
        private async System.Threading.Tasks.Task RunAsync()
        {
            try
            {
                // Ends when Close completes the channel.
                await foreach (var frame in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    var data = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(frame);
                    // An oversized frame ends the whole feed rather than being truncated; the
                    // finally block then closes stdin.
                    if (data.Length > 3072) return;
                    // One 2-second budget covers the payload, the newline and the flush; a
                    // cancellation throws into the catch and ends the feed.
                    using var timeout = new System.Threading.CancellationTokenSource(
                        TimeSpan.FromSeconds(2.0));
                    await _process.StandardInput.BaseStream.WriteAsync(
                        data, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.WriteAsync(
                        new byte[] { (byte)'\n' }, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.FlushAsync(timeout.Token)
                        .ConfigureAwait(false);
                }
            }
            catch { }
            finally
            {
                // Closing stdin gives the server end-of-file on its control input.
                try { _process.StandardInput.Close(); }
                catch { }
            }
        }
    }
    /// <summary>
    /// Sends backend descriptors to one wrapper process and reports that wrapper's identity for the
    /// server's registration list.
    /// </summary>
    private sealed class ChildFeed
    {
        private readonly System.Diagnostics.Process _process;
        private readonly System.Diagnostics.Process _identityProcess;
        private readonly long _created;
        private readonly System.Threading.Channels.Channel<BackendPeerDescriptor> _queue;
        internal ChildFeed(System.Diagnostics.Process process)
        {
            _process = process;
            // A second Process object for the same pid; its start time is compared with the
            // launched object's so that a reused pid is rejected.
            _identityProcess = System.Diagnostics.Process.GetProcessById(process.Id);
            try
            {
                _ = _identityProcess.Handle;
                _created = _identityProcess.StartTime.ToUniversalTime().ToFileTimeUtc();
                if (process.HasExited || _identityProcess.HasExited ||
                    _created != process.StartTime.ToUniversalTime().ToFileTimeUtc())
                    throw new System.IO.IOException("Child unavailable.");
            }
            catch { _identityProcess.Dispose(); throw; }
            _queue = System.Threading.Channels.Channel.CreateBounded<BackendPeerDescriptor>(
                new System.Threading.Channels.BoundedChannelOptions(1)
                {
                    FullMode = System.Threading.Channels.BoundedChannelFullMode.DropOldest,
                    SingleReader = true
                });
        }
        internal RegisteredClient? Identity()
        {
            try
            {
                // Returns null once the wrapper has exited, so PublishRegistrationsLocked drops it
                // from the list.
                return _identityProcess.HasExited
                    ? null
                    : new RegisteredClient(_identityProcess.Id, _created, "wrapper");
            }
            catch { return null; }
        }
        internal void Publish(BackendPeerDescriptor d) => _queue.Writer.TryWrite(d);
        internal void Start() => _ = RunAsync();
        internal void Close() => _queue.Writer.TryComplete();
        private async System.Threading.Tasks.Task RunAsync()
        {
            try
            {
                while (true)
                {
                    // The one-second read timeout below lets this check notice wrapper exit even
                    // when no descriptor arrives.
                    if (_process.HasExited) return;
                    using var pulse = new System.Threading.CancellationTokenSource(
                        TimeSpan.FromSeconds(1));
                    BackendPeerDescriptor d;
                    try { d = await _queue.Reader.ReadAsync(pulse.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { continue; }
                    var data = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(d);
                    // Descriptors over 1024 bytes end this feed.
                    if (data.Length > 1024)
                        return;
                    using var timeout = new System.Threading.CancellationTokenSource(
                        TimeSpan.FromSeconds(2.0));
                    await _process.StandardInput.BaseStream.WriteAsync(
                        data, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.WriteAsync(
                        new byte[] { (byte)'\n' }, timeout.Token).ConfigureAwait(false);
                    await _process.StandardInput.BaseStream.FlushAsync(timeout.Token)
                        .ConfigureAwait(false);
                }
            }
            catch { }
            finally
            {
                // Removing under Gate and then republishing makes the server's list drop this
                // wrapper.
                lock (Gate)
                {
                    Children.Remove(this);
                    PublishRegistrationsLocked();
                }
                _identityProcess.Dispose();
                try { _process.StandardInput.Close(); }
                catch { }
            }
        }
    }
    internal static ulong AllocationGeneration
    {
        get
        {
            lock (Gate) return _allocationGeneration;
        }
    }
    internal static ulong AdvanceAllocationGeneration()
    {
        lock (Gate)
        {
            // Refuses rather than wrapping to 0, which would repeat earlier generations.
            if (_allocationGeneration == ulong.MaxValue)
                throw new System.InvalidOperationException(
                    "Session generation exhausted.");
            _allocationGeneration++;
            // The server, if it has a feed, learns the new generation right away.
            PublishRegistrationsLocked();
            return _allocationGeneration;
        }
    }
    internal static string BakedSha256() =>
        typeof(TrustedBackendProcess).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ServerSha256")
            ?.Value?.Trim().ToLowerInvariant() ?? "";
    internal static VerifiedBackendFile? VerifyFile(string path, string? expectedForTest = null)
    {
        System.IO.FileStream? stream = null;
        try
        {
            var expected = expectedForTest ?? BakedSha256();
            // A SHA-256 digest is 32 bytes, so exactly 64 hex characters.
            if (expected.Length != 64 || !expected.All(Uri.IsHexDigit)) return null;
            // FileShare.Read denies other opens for writing while this stream stays open, and on
            // success the stream is handed to VerifiedBackendFile.
            stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read);
            var sha = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
            if (!string.Equals(expected, sha, StringComparison.OrdinalIgnoreCase))
            {
                stream.Dispose();
                return null;
            }
            return new VerifiedBackendFile(stream);
        }
        catch
        {
            // Any I/O or hashing error yields null.
            stream?.Dispose();
            return null;
        }
    }

    internal static void ConfigureServer(
        System.Diagnostics.ProcessStartInfo start,
        string server,
        Func<string, string>? helpForTest = null)
    {
        string help;
        // If the help run fails, the start info stays unchanged.
        try { help = (helpForTest ?? LocalServerFlags.HelpRunner)(server); }
        catch { return; }
        if (!start.ArgumentList.Contains("--local-control-stdin"))
        {
            // Without the listed flag this returns before stdin is redirected, so Register will
            // not create a feed for this server.
            if (!LocalServerFlags.UsageListsFlag(help, "local-control-stdin")) return;
            start.ArgumentList.Add("--local-control-stdin");
        }
        start.RedirectStandardInput = true;
        var assemblyVersion = typeof(TrustedBackendProcess).Assembly.GetName().Version;
        // Version gate: an assembly at 0.3.36 passes, while 0.3.35 does not add
        // --local-account-fleet.
        if (assemblyVersion is not null && assemblyVersion >= new Version(0, 3, 36) &&
            LocalServerFlags.UsageListsFlag(help, "local-account-fleet") &&
            !start.ArgumentList.Contains("--local-account-fleet"))
            start.ArgumentList.Add("--local-account-fleet");
        if (LocalServerFlags.UsageListsFlag(help, "local-broadcast-verify") &&
            !start.ArgumentList.Contains("--local-broadcast-verify"))
            start.ArgumentList.Add("--local-broadcast-verify");
    }
    /// <summary>
    /// Callers must hold Gate.
    /// </summary>
    private static void PublishRegistrationsLocked()
    {
        var feed = _owned?.Feed;
        if (feed is null) return;
        var identities = Children
            .Select(c => c.Identity())
            .Where(i => i is not null)
            .Cast<RegisteredClient>()
            .GroupBy(c => c.Pid)
            .ToArray();
        // Two live identities with one pid but different creation times are contradictory, so the
        // feed is closed instead of sending an ambiguous list.
        if (identities.Any(g => g.Select(c => c.Created).Distinct().Count() != 1))
        {
            feed.Close();
            return;
        }
        var clients = identities.Select(g => g.First()).ToArray();
        // More than 16 distinct wrappers also closes the feed; a closed feed stays closed for this
        // backend.
        if (clients.Length > 16)
        {
            feed.Close();
            return;
        }
        feed.Publish(clients, _allocationGeneration);
    }
    /// <summary>
    /// Adopts a launched backend as the current one; file must be the verified binary it was
    /// started from.
    /// </summary>
    internal static bool Register(System.Diagnostics.Process launched, VerifiedBackendFile file)
    {
        Owned? owned = null;
        Owned? old = null;
        try
        {
            if (launched.HasExited) return false;
            var identityProcess = System.Diagnostics.Process.GetProcessById(launched.Id);
            owned = new Owned(identityProcess, file);
            // Checked again after opening the identity handle, to catch an exit or a pid reuse in
            // between.
            if (launched.HasExited || !owned.Alive || owned.Created !=
                    launched.StartTime.ToUniversalTime().ToFileTimeUtc())
            {
                identityProcess.Dispose();
                return false;
            }
            ChildFeed[] snapshot;
            lock (Gate)
            {
                // Repeat calls for the live current backend return true; a different process is
                // refused while the current one is alive.
                if (_owned is { } current && current.Alive)
                {
                    identityProcess.Dispose();
                    return current.Process.Id == launched.Id &&
                        current.Created == owned.Created;
                }
                if (_sequence == ulong.MaxValue) { identityProcess.Dispose(); return false; }
                // Matches the state ConfigureServer leaves when the server accepted the stdin
                // flag.
                if (launched.StartInfo.RedirectStandardInput &&
                    launched.StartInfo.ArgumentList.Contains("--local-control-stdin"))
                    owned.Feed = new ServerInputFeed(launched);
                old = _owned;
                _owned = owned;
                // Set once owned is installed, so the catch block leaves the installed process
                // alone.
                file.Transferred = true;
                _sequence++;
                snapshot = Children.ToArray();
                // The new feed has not started yet, so this only queues the initial registration
                // frame for RunAsync.
                PublishRegistrationsLocked();
            }
            // The replaced backend is disposed outside the lock.
            old?.Dispose();
            owned.Feed?.Start();
            // If _sequence went from 1 to 2 here, each wrapper gets Sequence 2 with the new
            // backend's pid and creation time.
            foreach (var child in snapshot) child.Publish(SnapshotDescriptor());
            _ = MonitorAsync(owned);
            return true;
        }
        catch
        {
            if (owned is not null && !file.Transferred) owned.Process.Dispose();
            return false;
        }
    }
    private static async System.Threading.Tasks.Task MonitorAsync(Owned owned)
    {
        // A failed wait is treated the same as an exit.
        try { await owned.Process.WaitForExitAsync().ConfigureAwait(false); }
        catch { }
        ChildFeed[] snapshot = Array.Empty<ChildFeed>();
        var remove = false;
        lock (Gate)
        {
            // Acts only if this backend is still current, so a backend that has already been
            // replaced does not clear its successor.
            if (ReferenceEquals(_owned, owned))
            {
                _owned = null;
                if (_sequence < ulong.MaxValue) _sequence++;
                snapshot = Children.ToArray();
                remove = true;
            }
        }
        foreach (var child in snapshot)
        {
            // With the counter at its maximum no newer descriptor can be issued, so wrappers are
            // closed instead; otherwise they get Pid 0 and Created 0.
            if (_sequence == ulong.MaxValue) child.Close();
            else child.Publish(SnapshotDescriptor());
        }
        // Only the monitor that cleared _owned disposes it; a replaced backend was disposed by
        // Register.
        if (remove) owned.Dispose();
    }
    internal static Owned? Current()
    {
        // An installed but exited backend is reported as null.
        lock (Gate) return _owned is { } owned && owned.Alive ? owned : null;
    }
    internal static BackendPeerDescriptor SnapshotDescriptor()
    {
        lock (Gate)
        {
            var owned = _owned;
            // With no live backend, Pid and Created are both 0 while Sequence still advances.
            return new BackendPeerDescriptor(
                CompatibilityVersion: 1,
                Sequence: _sequence,
                Pid: owned is { Alive: true } ? owned.Process.Id : 0,
                Created: owned is { Alive: true } ? owned.Created : 0,
                ClientProfile: ClientProfile.BackendBase);
        }
    }
    internal static void ConfigureWrapper(
        System.Diagnostics.ProcessStartInfo start,
        bool capable)
    {
        if (!capable) return;
        start.RedirectStandardInput = true;
        // Without capable, the start info is left unchanged.
        start.ArgumentList.Add("--core-backend-stdin");
    }
    internal static void AttachWrapper(System.Diagnostics.Process process, bool capable)
    {
        if (!capable) return;
        try
        {
            // Throws if the wrapper has already exited or its pid was reused; the catch then
            // closes the wrapper's stdin.
            var feed = new ChildFeed(process);
            lock (Gate)
            {
                Children.Add(feed);
                // Queued before Start, so the first descriptor waits in the channel until the loop
                // runs.
                feed.Publish(SnapshotDescriptor());
                // Republishes so the server's list includes this wrapper.
                PublishRegistrationsLocked();
            }
            feed.Start();
        }
        catch { try { process.StandardInput.Close(); } catch { } }
    }
}
