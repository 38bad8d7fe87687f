namespace LanviTia;

/// <summary>
/// One request as this device, without an account session: "negotiate" asks the server about this
/// device (control status), "exit" checks in the given state, and "poll" reports on a command:
/// with <paramref name="commandId"/> its result (<paramref name="subject"/> is the message), else
/// an unknown outcome for the command <paramref name="subject"/> names.
/// </summary>
internal delegate Task<FleetClient.Result> FleetDeviceProbe(string? subject, string stage, object? state,
    CancellationToken cancellation, string? commandId = null, bool ok = false);

/// <summary>The command poll of a device-identity loop, as the device the negotiation settled on.</summary>
internal sealed class FleetDevicePoller(bool coreCommands, Func<string, object?, Task<FleetClient.Result>> poll)
{
    internal bool CoreCommands => coreCommands;

    internal Task<FleetClient.Result> PollAsync(FleetDeviceSnapshot? snapshot, FleetClient.Result? negotiation, object? state)
    {
        // A refused or failed negotiation is the pass's answer; no command poll follows it.
        if (negotiation is { IsOk: false }) return Task.FromResult(negotiation);
        if (negotiation is null) return Task.FromResult(new FleetClient.Result(503, null, "unavailable"));
        if (string.IsNullOrEmpty(snapshot?.DeviceId))
            return Task.FromResult(new FleetClient.Result(0, null, FleetDeviceBindings.NoLocalDeviceId));
        return poll(snapshot.DeviceId, state);
    }
}

/// <summary>The state handed to a device-identity negotiation when a device-scoped session is in use.</summary>
internal sealed record FleetLinkState(FleetSessionData? ScopedSession);

/// <summary>Requests this machine sends to the local backend as its device, for the fleet loop without a session.</summary>
internal static class FleetDeviceBindings
{
    internal const string NoLocalDeviceId = "no_local_device_id";
    static FleetClient? _client;

    // Servers from 0.3.36 on take the device UUID in a heartbeat body; account control as FleetRouting starts the backend.
    static FleetClient Client => _client ??= new FleetClient(ClientProfile.BackendBase, accountControl: FleetRouting.AccountFleet,
        heartbeatDeviceUuidInBody: typeof(FleetDeviceBindings).Assembly.GetName().Version >= new Version(0, 3, 36));

    /// <summary>
    /// Core commands need no credential (the backend signs as the device); legacy device requests
    /// carry the heartbeat token of the signed local policy.
    /// </summary>
    static string? DeviceToken(bool coreCommands)
    {
        if (coreCommands) return "";
        var token = UnifiedBroadcastCache.ReadHeartbeatToken(ClientSettingsPaths.ClientRootDir());
        return token.Length == 0 ? null : token;
    }

    internal static (FleetDeviceProbe Probe, Func<object?, CancellationToken, Task<FleetClient.Result>> Heartbeat,
        FleetDevicePoller Poll) Device(bool coreCommands)
    {
        FleetDeviceProbe probe = async (subject, stage, state, cancellation, commandId, ok) =>
        {
            if (DeviceIdentity.ReadDeviceId() is not { } device) return new FleetClient.Result(0, null, NoLocalDeviceId);
            if (stage == "negotiate") return await Client.ControlStatusAsync(device, Guid.NewGuid().ToString("N"), null);
            if (DeviceToken(coreCommands) is not { } token)
                return new FleetClient.Result(0, null, FleetDeviceCommandChannel.MissingPolicy);
            return stage switch
            {
                "exit" when coreCommands => await Client.DevicePollAsync(token, device, state, true),
                "exit" => await Client.DeviceHeartbeatAsync(token, device, state, cancellation),
                "poll" when commandId is not null => await Client.DeviceAckAsync(token, device, commandId, ok, subject ?? ""),
                "poll" when subject is not null => await Client.DeviceAckUnknownAsync(token, device, subject),
                _ => new FleetClient.Result(400, null, "unsupported_stage"),
            };
        };
        Func<object?, CancellationToken, Task<FleetClient.Result>> heartbeat = (state, cancellation) =>
            DeviceIdentity.ReadDeviceId() is not { } device
                ? Task.FromResult(new FleetClient.Result(0, null, NoLocalDeviceId))
                : DeviceToken(false) is not { } token
                    ? Task.FromResult(new FleetClient.Result(0, null, FleetDeviceCommandChannel.MissingPolicy))
                    : Client.DeviceHeartbeatAsync(token, device, state, cancellation);
        var poll = new FleetDevicePoller(coreCommands, (device, state) =>
            DeviceToken(coreCommands) is { } token
                ? Client.DevicePollAsync(token, device, state, coreCommands)
                : Task.FromResult(new FleetClient.Result(0, null, FleetDeviceCommandChannel.MissingPolicy)));
        return (probe, heartbeat, poll);
    }
}

/// <summary>
/// Runs a device loop's requests one at a time; disposing it cancels the running one and refuses
/// later ones (a refused request yields null).
/// </summary>
internal sealed class FleetDeviceChannel : IDisposable
{
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _turn = new(1, 1);

    internal async Task<FleetClient.Result?> RequestAsync(
        Func<CancellationToken, FleetDeviceChannel, Task<FleetClient.Result?>> run)
    {
        try { await _turn.WaitAsync(_lifetime.Token); }
        catch (OperationCanceledException) { return null; }
        try { return await run(_lifetime.Token, this); }
        catch (OperationCanceledException) { return null; }
        finally { _turn.Release(); }
    }

    internal Task<FleetClient.Result?> ExitOnceAsync(Func<CancellationToken, Task<FleetClient.Result>> request,
        CancellationToken cancellation, FleetDeviceChannel owner) => OnceAsync(request, cancellation, owner);

    internal Task<FleetClient.Result?> EnrollmentOnceAsync(Func<CancellationToken, Task<FleetClient.Result>> request,
        CancellationToken cancellation, FleetDeviceChannel owner) => OnceAsync(request, cancellation, owner);

    internal Task<FleetClient.Result?> NegotiateOnceAsync(Func<CancellationToken, Task<FleetClient.Result>> request,
        CancellationToken cancellation, FleetDeviceChannel owner) => OnceAsync(request, cancellation, owner);

    internal Task<FleetClient.Result?> PollAsync(Func<CancellationToken, Task<FleetClient.Result>> request,
        CancellationToken cancellation, FleetDeviceChannel owner) => OnceAsync(request, cancellation, owner);

    // A request handed on by another channel, or after this one was disposed, is not sent.
    private async Task<FleetClient.Result?> OnceAsync(Func<CancellationToken, Task<FleetClient.Result>> request,
        CancellationToken cancellation, FleetDeviceChannel owner)
        => ReferenceEquals(owner, this) && !cancellation.IsCancellationRequested ? await request(cancellation) : null;

    public void Dispose() => _lifetime.Cancel();
}
