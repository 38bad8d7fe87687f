/*
 * Runs a background loop that polls the fleet service for the signed-in account, executes
 * delivered commands through a FleetPollLoop, and publishes the results as snapshots and journal
 * events. It also answers account and fleet control requests. Each fleet call captures a lease
 * from AccountSessionService and checks it again afterwards, so work started under one account
 * session is dropped once the account changes. AccountChanged cancels per-account work and flushes
 * pending poll faults when the last batch lease is no longer current. StartAsync starts polling,
 * and DisposeAsync cancels, wakes the loop and waits up to three seconds for it and the resume
 * task.
 */
using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>The managed client's independent account authority and fleet poller.</summary>
public sealed class HostFleetService : IControlDomain, IAsyncDisposable
{
    private readonly AccountSessionService _accounts;
    private readonly IHostFleetExecution _execution;
    private readonly FleetExecutedLog _executed;
    private readonly ControlEventJournal _events;
    /// <summary>
    /// Accumulates poll failures between reports; _faultGate serializes Observe and Drain because
    /// ObservePoll and DrainFaults run from both the poll path and the account-change callback.
    /// </summary>
    private readonly FleetPollFaults _pollFaults = new();
    private readonly object _faultGate = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Maximum count of one, so any number of Wake calls made before the loop waits collapse into a
    /// single early wakeup.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);
    /// <summary>
    /// Lets only one PollOnceAsync transaction at a time replace _poll, _batch and
    /// _accountLifetime.
    /// </summary>
    private readonly SemaphoreSlim _pollSerial = new(1, 1);
    private readonly Action<string, Exception> _fault;
    private FleetPollLoop? _poll;
    private CancellationTokenSource? _accountLifetime;
    /// <summary>
    /// Lease captured by the latest PollAsync; acks and BatchCurrent are checked against it so a
    /// batch stops applying after an account switch.
    /// </summary>
    private AccountSessionService.FleetLease? _batch;
    /// <summary>
    /// Lease intent the current _poll was built for; long.MinValue means no loop, so the next
    /// non-null lease always builds one.
    /// </summary>
    private long _loopIntent = long.MinValue;
    private Task _background = Task.CompletedTask;
    private Task _resume = Task.CompletedTask;
    private int _started;
    private int _disposed;
    private int _exitSent;
    private HostFleetSnapshot _snapshot;

    /// <summary>
    /// Overlays the live account snapshot on the last stored fleet snapshot, so account fields stay
    /// current between polls.
    /// </summary>
    public HostFleetSnapshot Snapshot => Volatile.Read(ref _snapshot) with { Account = _accounts.Snapshot };

    public HostFleetService(
        AccountSessionService accounts, IHostFleetExecution execution, string executedLogPath, ControlEventJournal events,
        Action<string, Exception>? fault = null)
    {
        _accounts = accounts;
        _execution = execution;
        _events = events;
        _fault = fault ?? ((_, __) => { });
        _executed = new FleetExecutedLog(Path.GetFullPath(executedLogPath));
        // Starts as "waiting" with no last success, a 10-second delay and zero delivered or
        // executed commands.
        _snapshot = new HostFleetSnapshot(accounts.Snapshot, "waiting", null, 10, 0, 0, false);
        _accounts.Changed += AccountChanged;
    }

    /// <summary>
    /// When the lease from the last poll is missing or stale, this cancels in-flight per-account
    /// work, resets the snapshot to "connecting" or "waiting", and flushes pending faults under the
    /// old lease. In every case it publishes the account event and wakes the poll loop so the next
    /// poll picks up the new session.
    /// </summary>
    private void AccountChanged(AccountSessionSnapshot state)
    {
        var expected = _batch;
        if (expected is null || !_accounts.IsCurrentFleetLease(expected))
        {
            try { _accountLifetime?.Cancel(); } catch (ObjectDisposedException) { }
            Volatile.Write(ref _snapshot, new HostFleetSnapshot(
                state, state.Active ? "connecting" : "waiting", null, 10, 0, 0, false));
            DrainFaults(expected);
        }
        _events.Publish("account", payload: JsonSerializer.SerializeToElement(state));
        Wake();
    }

    public void Wake()
    {
        // The count check plus the SemaphoreFullException catch keeps the count at one even when
        // two callers pass the check together.
        try { if (_wake.CurrentCount == 0) _wake.Release(); } catch (SemaphoreFullException) { }
    }

    internal Task<FleetClient.Result> ReadCloudProfileResultAsync(CancellationToken cancellation)
    {
        var lease = _accounts.CaptureFleetLease();
        if (lease is null)
        {
            // With no lease, a Ready account snapshot yields a 401 "account_not_signed_in" body;
            // otherwise status 0 with "unavailable".
            return Task.FromResult(_accounts.Snapshot.Ready
                ? new FleetClient.Result(401, JsonSerializer.SerializeToElement(new { status = 401, error = "account_not_signed_in" }), null)
                : new FleetClient.Result(0, null, "unavailable"));
        }

        return SendAsync("/v1/client/account/cloud-oc", new { device_uuid = lease.Credential.DeviceId }, cancellation, lease);
    }

    public Task StartAsync(CancellationToken hostLifetime)
    {
        // Only the first call registers the host token and starts the loops; later calls return at
        // once.
        if (Interlocked.Exchange(ref _started, 1) != 0) return Task.CompletedTask;
        hostLifetime.Register(_lifetime.Cancel);
        // Resume runs alongside the poll loop; until it yields a lease, each poll finds none and
        // publishes "waiting".
        _resume = _accounts.ResumeUntilReadyAsync(_lifetime.Token);
        _background = Task.Run(RunAsync);
        return Task.CompletedTask;
    }

    /// <summary>The batch lease was accepted by the account session selected when it was captured.</summary>
    private bool BatchCurrent()
    {
        var lease = _batch;
        return !_lifetime.IsCancellationRequested
               && lease is not null
               && _accounts.IsCurrentFleetLease(lease);
    }

    /// <summary>
    /// Returns 503 "account_changed" without sending when the required lease is already stale. On a
    /// 401 from a still-current lease, with resume enabled, it resumes the session once and retries
    /// with a newly captured lease. If the session changed during resume it returns 503 instead of
    /// retrying. A resume failure is reported and the first 401 is returned. With observePoll, each
    /// response, including the retry, goes to the fault tracker only while its own lease is
    /// current.
    /// </summary>
    private async Task<FleetClient.Result> SendAsync(
        string path, object body, CancellationToken cancellation, AccountSessionService.FleetLease? required = null,
        bool resume = true, bool observePoll = false)
    {
        if (required is not null && !_accounts.IsCurrentFleetLease(required))
            return new FleetClient.Result(503, null, "account_changed");

        var lease = _accounts.CaptureFleetLease();
        if (lease is null) return new FleetClient.Result(401, null, null);

        var result = await _accounts.SendFleetAsync(lease, path, body, cancellation);
        if (observePoll && _accounts.IsCurrentFleetLease(lease)) ObservePoll(result, lease);
        if (result.Status == 401 && resume && _accounts.IsCurrentFleetLease(lease))
        {
            try { await _accounts.ResumeAsync(cancellation); }
            catch (Exception e) { ReportFault("fleet-resume", e); return result; }
            if (!_accounts.IsCurrentFleetLease(lease) || (required is not null && !_accounts.IsCurrentFleetLease(required)))
                return new FleetClient.Result(503, null, "account_changed");
            var resumed = _accounts.CaptureFleetLease();
            // If resume leaves no lease, the first 401 result is returned unchanged.
            if (resumed is not null)
            {
                result = await _accounts.SendFleetAsync(resumed, path, body, cancellation);
                if (observePoll && _accounts.IsCurrentFleetLease(resumed)) ObservePoll(result, resumed);
            }
        }
        return result;
    }

    /// <summary>
    /// Stores the captured lease as _batch before sending, so acks and BatchCurrent in this batch
    /// refer to it; a null lease clears _batch. client_state and payout_identity are sent only when
    /// the loop passes a state. The per-account token lets an account change cancel an in-flight
    /// poll.
    /// </summary>
    private async Task<FleetClient.Result> PollAsync(object? state)
    {
        var lease = _accounts.CaptureFleetLease();
        _batch = lease;
        if (lease is null) return new FleetClient.Result(401, null, null);
        var payload = new Dictionary<string, object?> { ["device_uuid"] = lease.Credential.DeviceId };
        if (state is not null)
        {
            payload["client_state"] = state;
            payload["payout_identity"] = _execution.PayoutIdentity;
        }
        var fleetResult = await SendAsync(
            "/v1/client/account/poll", payload, _accountLifetime?.Token ?? _lifetime.Token, lease, observePoll: true);
        // FaultReportsSupported changes only on a successful poll whose lease is still current.
        if (_accounts.IsCurrentFleetLease(lease) && fleetResult.IsOk)
            Volatile.Write(ref _snapshot, Snapshot with { FaultReportsSupported = fleetResult.GetBool("fault_reports") });
        return fleetResult;
    }

    /// <summary>
    /// Acks are tied to the batch lease, so an ack after an account switch is answered locally with
    /// 503 "account_changed".
    /// </summary>
    private Task<FleetClient.Result> AckAsync(string id, bool ok, string message) => _batch is null
        ? Task.FromResult(new FleetClient.Result(503, null, "account_changed"))
        : SendAsync("/v1/client/account/ack", new { cmd_id = id, ok, message }, _accountLifetime?.Token ?? _lifetime.Token,
            _batch);

    /// <summary>
    /// Same as AckAsync but sends only the id and "unknown" message, with no ok field.
    /// </summary>
    private Task<FleetClient.Result> AckUnknownAsync(string id) => _batch is null
        ? Task.FromResult(new FleetClient.Result(503, null, "account_changed"))
        : SendAsync(
            "/v1/client/account/ack",
            new { cmd_id = id, message = "unknown" },
            _accountLifetime?.Token ?? _lifetime.Token,
            _batch);

    /// <summary>
    /// Collects host logs from root's test-logs folder plus crash diagnostics for the last hours,
    /// passing the credential token and wallet to IncludeCrashDiagnostics, then packs them on the
    /// thread pool. The lease is checked again after packing because collection can outlast an
    /// account switch. The payload key is gzip_b64 or plain_b64 depending on how Pack encoded the
    /// data.
    /// </summary>
    internal async Task<HostFleetActionResult> UploadLogsAsync(
        string commandId, int hours, string root, string diagnosticRoot, string wallet, CancellationToken cancellation)
    {
        var lease = _accounts.CaptureFleetLease();
        if (lease is null) return new HostFleetActionResult("account_not_signed_in");
        // Local time, with its UTC offset passed to Pack, so the window and the packed header use
        // the same clock.
        var now = DateTime.Now;
        var packed = await Task.Run(() =>
        {
            var hostDir = Path.Combine(root, "test-logs");
            var combined = RigLogCollector.IncludeCrashDiagnostics(
                RigLogCollector.CollectCombined(hostDir, now, hours, ["torvovo-ui", "torvovo-control"]),
                hostDir, diagnosticRoot, now, hours, [lease.Credential.Token, wallet]);
            return RigLogCollector.Pack(combined.Lines, combined.Truncated, now, TimeZoneInfo.Local.GetUtcOffset(now), hours);
        }, cancellation);
        if (!_accounts.IsCurrentFleetLease(lease)) return new HostFleetActionResult("account_changed");
        var payload = new Dictionary<string, object?>
        {
            ["device_uuid"] = lease.Credential.DeviceId, ["command_id"] = commandId,
            [packed.Gzip ? "gzip_b64" : "plain_b64"] = packed.Packed, ["lines"] = packed.Lines, ["truncated"] = packed.Truncated
        };
        var r = await SendAsync("/v1/client/account/log-upload", payload, cancellation, lease);
        // For example, 1200 lines that hit the limit give "uploaded 1200 lines (truncated)".
        return r.IsOk ? new HostFleetActionResult(null, Detail: $"uploaded {packed.Lines} lines{(packed.Truncated ? " (truncated)" : "")}")
            : new HostFleetActionResult($"upload failed: {r.Status}");
    }

    /// <summary>One poll transaction for the account service's fully supplied loopback identity.</summary>
    internal async Task<FleetPollOutcome?> PollOnceAsync()
    {
        // Waits on the lifetime token so disposal stops a caller queued behind a running poll.
        await _pollSerial.WaitAsync(_lifetime.Token);
        try
        {
            var lease = _accounts.CaptureFleetLease();
            // No lease: drops the loop, resets the intent, cancels and disposes per-account work,
            // and publishes "waiting".
            if (lease is null)
            {
                _poll = null;
                _loopIntent = long.MinValue;
                _batch = null;
                _accountLifetime?.Cancel();
                _accountLifetime?.Dispose();
                _accountLifetime = null;
                Publish("waiting", null);
                return null;
            }
            // A new loop is built when none exists or the lease intent differs. A new linked token
            // lets the old loop's actions be cancelled without affecting the new one.
            if (_poll is null || _loopIntent != lease.Intent)
            {
                _loopIntent = lease.Intent;
                _accountLifetime?.Cancel();
                _accountLifetime?.Dispose();
                _accountLifetime = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                _poll = new FleetPollLoop(
                    PollAsync,
                    AckAsync,
                    new HostFleetActions(_execution, _accountLifetime.Token),
                    _executed,
                    ackUnknown: AckUnknownAsync);
            }
            // BatchCurrent lets the loop stop mid-batch once the lease from this poll is no longer
            // current.
            var outcome = await _poll.RunOnceAsync(BatchCurrent);
            // Publishes only if the lease is still current, so a stale outcome never overwrites
            // the reset written by AccountChanged; a status of Ok becomes "ok".
            if (_accounts.IsCurrentFleetLease(lease)) Publish(outcome.Status.ToString().ToLowerInvariant(), outcome);
            return outcome;
        }
        finally
        {
            _pollSerial.Release();
        }
    }

    /// <summary>
    /// LastSuccessUtc moves forward only on an Ok outcome. The delay falls back to 10 seconds
    /// without a loop, and FaultReportsSupported carries over.
    /// </summary>
    private void Publish(string state, FleetPollOutcome? outcome)
    {
        var current = Snapshot;
        var next = new HostFleetSnapshot(
            _accounts.Snapshot, state,
            outcome?.Status == FleetPollStatus.Ok ? DateTime.UtcNow : current.LastSuccessUtc,
            _poll?.NextDelaySeconds ?? 10, outcome?.Delivered ?? 0,
            outcome?.Executed ?? 0, current.FaultReportsSupported);
        Volatile.Write(ref _snapshot, next);
        _events.Publish("fleet", payload: JsonSerializer.SerializeToElement(next));
    }

    /// <summary>
    /// Any failure except lifetime cancellation is reported and published as "unreachable", and the
    /// loop goes on. PollAgainNow skips the wait; otherwise the loop sleeps for the poll delay or
    /// until Wake.
    /// </summary>
    private async Task RunAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            FleetPollOutcome? outcome = null;
            try { outcome = await PollOnceAsync(); }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { break; }
            catch (Exception e) { ReportFault("fleet-poll", e); Publish("unreachable", null); }
            if (outcome?.PollAgainNow == true) continue;
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // With no loop, for example when no lease exists, the wait is 30 seconds unless Wake
            // ends it sooner.
            wait.CancelAfter(TimeSpan.FromSeconds(_poll?.NextDelaySeconds ?? 30));
            try { await _wake.WaitAsync(wait.Token); }
            catch (OperationCanceledException) { }
        }
    }

    private void ReportFault(string phase, Exception error)
    {
        // Exceptions from the fault callback are swallowed so reporting cannot break polling,
        // requests or disposal.
        try { _fault(phase, error); } catch { }
    }

    /// <summary>
    /// Takes reported faults under the lock and records them after releasing it, so events and
    /// callbacks never run while the lock is held.
    /// </summary>
    private void ObservePoll(FleetClient.Result result, AccountSessionService.FleetLease? lease)
    {
        FleetPollFault[] reported;
        lock (_faultGate)
            reported = _pollFaults.Observe(result, DateTimeOffset.UtcNow).ToArray();
        foreach (var fault in reported) RecordFault(fault, lease);
    }

    private void RecordFault(FleetPollFault fault, AccountSessionService.FleetLease? lease)
    {
        // Without a lease the account id is empty and the device id comes from the account
        // snapshot.
        var report = new HostFleetFaultReport(
            lease?.Credential.AccountId ?? "", lease?.Credential.DeviceId ?? _accounts.Snapshot.DeviceId,
            fault.Code, fault.Status, fault.Phase, fault.Occurrences, fault.FirstAt, fault.LastAt,
            fault.FirstTrace, fault.LastTrace);
        // The journal event carries only code, status, count and times; traces and ids reach only
        // the fault callback.
        _events.Publish("fleet-fault", payload: JsonSerializer.SerializeToElement(new
        {
            report.Code, report.Status, report.Occurrences, report.FirstAt, report.LastAt
        }));
        ReportFault("fleet-poll", new HostFleetPollException(report));
    }

    /// <summary>
    /// Records every pending fault at once, used when the account changes and at disposal.
    /// </summary>
    private void DrainFaults(AccountSessionService.FleetLease? lease)
    {
        FleetPollFault[] reported;
        lock (_faultGate)
            reported = _pollFaults.Drain().ToArray();
        foreach (var fault in reported) RecordFault(fault, lease);
    }

    /// <summary>
    /// Sends one bounded "managed client closed" notice on the account poll.
    /// </summary>
    public async Task SendExitNoticeAsync(string reason)
    {
        // At most one exit notice per instance, even if it is called again or fails.
        if (Interlocked.Exchange(ref _exitSent, 1) != 0) return;
        var lease = _accounts.CaptureFleetLease();
        if (lease is null) return;
        // The 2.5-second budget bounds how long shutdown can wait on the network.
        using var budget = new CancellationTokenSource(TimeSpan.FromMilliseconds(2_500));
        try
        {
            // Passes resume false, so a 401 here does not start a session resume during exit.
            await SendAsync(
                "/v1/client/account/poll",
                new
                {
                    device_uuid = lease.Credential.DeviceId,
                    client_state = new
                    {
                        client_closed = true,
                        close = new { reason },
                    },
                },
                budget.Token, lease, false);
        }
        catch (Exception error) { ReportFault("fleet-exit", error); }
    }

    public bool CanHandle(string action) => action is
        "account.session" or "allocation.read" or "account.notices" or "account.login"
        or "account.resume" or "account.logout" or "fleet.cloud-oc" or "account.f2pool" or "fleet.state" or "fleet.wake"
        or "account.me" or "account.register" or "account.register-code" or "account.recover-reset" or "account.recover-request";

    /// <summary>
    /// Turns account exceptions into failed responses. A request error returns the server body with
    /// its error text or "http_&lt;status&gt;". A transport error is recorded as a fault with
    /// status 0 and phase "account-request" and answered "unavailable". A protocol error is
    /// recorded as "invalid-response" with status 200.
    /// </summary>
    public async Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation)
    {
        try
        {
            return await HandleCoreAsync(request, cancellation);
        }
        catch (AccountRequestException delivered)
        {
            var result = new FleetClient.Result(delivered.Status, delivered.Response, null);
            return new ControlResponse(request.Id, false, null, result.ErrorText()
                ?? "http_" + delivered.Status) { Payload = delivered.Response };
        }
        catch (AccountTransportException transport)
        {
            var now = DateTimeOffset.UtcNow;
            RecordFault(new FleetPollFault(
                transport.Timeout ? "timeout" : "transport-error", 0, "account-request", 1, now, now,
                transport.TraceId, transport.TraceId), _accounts.CaptureFleetLease());
            return new ControlResponse(request.Id, false, null, "unavailable");
        }
        catch (AccountProtocolException invalid)
        {
            var now = DateTimeOffset.UtcNow;
            RecordFault(new FleetPollFault(
                "invalid-response", 200, invalid.Phase, 1, now, now,
                invalid.TraceId, invalid.TraceId), _accounts.CaptureFleetLease());
            return new ControlResponse(request.Id, false, null, "invalid_response") { Payload = JsonSerializer.SerializeToElement(new { error = "invalid_response" }) };
        }
    }

    /// <summary>
    /// fleet.state and fleet.wake answer from the snapshot and the others call out. The unsigned
    /// public paths go through SendPublicAsync, and me and f2pool go through SendAsync with lease
    /// resume. Remaining supported actions go to the account service.
    /// </summary>
    private async Task<ControlResponse> HandleCoreAsync(ControlRequest request, CancellationToken cancellation)
    {
        var action = request.Action;
        string? publicPath = null;
        if (action == "fleet.state" || action == "fleet.wake")
        {
            if (action == "fleet.wake") Wake();
            return new ControlResponse(request.Id, true, null, null)
            { Payload = JsonSerializer.SerializeToElement(Snapshot) };
        }
        if (action == "fleet.cloud-oc")
        {
            var result = await ReadCloudProfileResultAsync(cancellation);
            var error = OcFailurePresentation.CloudReadError(result);
            return new ControlResponse(request.Id, error is null, null, error) { Payload = result.Body };
        }
        var payload = request.Payload;
        // Returns "" when the payload is not an object or the key is missing or not a string.
        string Field(string key) => payload?.ValueKind == JsonValueKind.Object
            && payload.Value.TryGetProperty(key, out var item)
            && item.ValueKind == JsonValueKind.String
            ? item.GetString() ?? "" : "";
        publicPath = action switch
        {
            "account.register" => "/v1/fleet/register",
            "account.register-code" => "/v1/fleet/register/code",
            "account.recover-request" => "/v1/fleet/recover/request",
            "account.recover-reset" => "/v1/fleet/recover/reset",
            "account.notices" => "/v1/fleet/notices",
            _ => null
        };
        if (publicPath is not null)
        {
            // account.notices has no body fields, so it falls to the null arm.
            object? publicPayload = action switch
            {
                "account.register" => new
                {
                    username = Field("username"), password = Field("password"),
                    email = Field("email"), email_code = Field("email_code"),
                },
                "account.register-code" => new { email = Field("email"), lang = Field("lang") },
                "account.recover-request" => new { email = Field("email") },
                "account.recover-reset" => new { email = Field("email"), code = Field("code"), new_password = Field("new_password") },
                _ => null
            };
            var body = await _accounts.SendPublicAsync(publicPath, publicPayload!, cancellation);
            return new ControlResponse(request.Id, true, null, null) { Payload = body };
        }
        if (action is "account.me" or "account.f2pool")
        {
            var result = await SendAsync(
                action == "account.me" ? "/v1/fleet/me" : "/v1/fleet/f2pool/data?user=" + Uri.EscapeDataString(Field("user")),
                null!, cancellation);
            return new ControlResponse(request.Id, result.IsOk, null, result.IsOk ? null
                : result.ErrorText() ?? "http_" + result.Status) { Payload = result.Body };
        }
        // Rejects anything outside CanHandle before handing off to the account service.
        if (!CanHandle(action)) throw new ArgumentException("unsupported_action");
        return await _accounts.HandleAsync(request, cancellation);
    }

    /// <summary>
    /// Unsubscribes first so no account change runs during teardown, then cancels and wakes the
    /// loop so it exits without its delay. Pending faults are flushed against the last batch lease,
    /// and a wait past three seconds is reported as a fault instead of blocking.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _accounts.Changed -= AccountChanged;
        _lifetime.Cancel();
        Wake();
        DrainFaults(_batch);
        try { await Task.WhenAll(_background, _resume).WaitAsync(TimeSpan.FromSeconds(3)); }
        catch (TimeoutException) { ReportFault("fleet-shutdown", new TimeoutException("fleet_shutdown_pending")); }
        catch (OperationCanceledException) { }
    }
}
