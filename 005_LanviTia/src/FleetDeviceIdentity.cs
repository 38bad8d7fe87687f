using System.Text.Json;

namespace LanviTia;

// A command-owned exact-value snapshot for outbound COMMAND_ACCEPTED and
// COMMAND_DONE. The command poll resolves the value; later polls/events cannot
// change the identity of an acknowledgement already accepted into the queue.
internal sealed record FleetDeviceCredentials(string DeviceId, string Token);

internal sealed class FleetDeviceCommandChannel : IDisposable
{
    internal const string MissingId = "no local device id yet";
    internal const string MissingPolicy = "local signed policy not ready";
    private readonly Func<Task<FleetDeviceCredentials>> _resolve;
    private readonly Func<FleetDeviceCredentials, object, Task<FleetClient.Result>> _poll;
    private readonly Func<FleetDeviceCredentials, string, bool, string?, Task<FleetClient.Result>> _ack;
    private FleetDeviceCredentials? _polled;
    private bool _disposed;

    internal FleetDeviceCommandChannel(Func<Task<FleetDeviceCredentials>> resolve,
        Func<FleetDeviceCredentials, object, Task<FleetClient.Result>> poll,
        Func<FleetDeviceCredentials, string, bool, string?, Task<FleetClient.Result>> ack)
    { _resolve = resolve; _poll = poll; _ack = ack; }

    internal async Task<FleetClient.Result> PollAsync(object state)
    {
        // Cleared first so that a failed or closed poll never leaves older credentials usable for
        // acknowledgements.
        _polled = null;
        if (_disposed) return new(0, null, "channel closed");
        var credentials = await _resolve();
        // Checked again after every await, because Dispose can run while the resolve or poll is
        // pending.
        if (_disposed) return new(0, null, "channel closed");
        if (string.IsNullOrWhiteSpace(credentials.DeviceId)) return new(0, null, MissingId);
        if (string.IsNullOrWhiteSpace(credentials.Token)) return new(0, null, MissingPolicy);
        var result = await _poll(credentials, state);
        if (_disposed) return new(0, null, "channel closed");
        // Only credentials from a successful poll are kept, and AckAsync reuses exactly that
        // snapshot.
        if (result.IsOk) _polled = credentials;
        return result;
    }

    internal Task<FleetClient.Result> AckAsync(string id, bool ok, string? message)
        => !_disposed && _polled is { } polled ? _ack(polled, id, ok, message)
            : Task.FromResult(new FleetClient.Result(0, null, "no successful device poll"));

    public void Dispose()
    {
        _disposed = true;
        _polled = null;
    }
}

// One refresh-owned snapshot identity; a stale poll or event cannot become current.
internal sealed class FleetDeviceIdentityGate
{
    // Exact-value acknowledgement identity remains in command-owned snapshots.
    // Refreshes and stale workers cannot rewrite the current gate, while a
    // revoked identity can be replaced only by a new exact reauthenticated value.
    private string? _verified;
    private readonly SemaphoreSlim _refresh = new(1, 1);
    /// <summary>
    /// Both the gate value and a fresh read must equal the device, so a replaced or revoked
    /// identity fails at once.
    /// </summary>
    internal bool IsCurrent(string device, Func<string?> read)
        => device == Volatile.Read(ref _verified) && read() == device;

    internal async Task<string?> ResolveAsync(Func<string?> read, Func<Task<string?>> refresh)
    {
        // Serialises refreshes so two callers cannot interleave the clear, refresh and set steps.
        await _refresh.WaitAsync();
        try
        {
            string? before = read();
            if (_verified is not null && _verified == before) return before;
            // A new exact value is not trusted until its own lifecycle revalidates it.
            Volatile.Write(ref _verified, null);
            string? devices = await refresh();
            // The refreshed value is accepted only if the source still reads the same afterwards;
            // empty or changed values leave the gate cleared.
            if (string.IsNullOrWhiteSpace(devices) || devices != read()) return null;
            Volatile.Write(ref _verified, devices);
            return devices;
        }
        finally { _refresh.Release(); }
    }
}
