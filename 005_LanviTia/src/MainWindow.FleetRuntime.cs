/*
 * Drives fleet polling on a WPF dispatcher timer. StartFleetPolling builds a FleetPollLoop whose
 * callbacks use the session bearer when a session exists at start, or device-identity requests
 * over a FleetDeviceChannel when it does not. StopFleetPolling retires the loop. Each start or
 * stop increments _fleetChannelGeneration. The tick handler and the callbacks compare the current
 * loop, channel and generation after every await and discard results from a retired one.
 * FleetTimer_Tick runs one pass at a time, turns its outcome into a status line and schedules the
 * next tick. SendFleetExitNotice sends one time-bounded farewell through the exit callback.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanviTia;

public partial class MainWindow
{
    // ---------------- AI-Fleet polling: start / stop / poll loop ----------------

    private async void FleetTimer_Tick(object? sender, EventArgs e)
    {
        // The host UI has no local poll loop; its state comes from the host.
        if (IsControlHostUi) { return; }
        // The loop and its generation check are captured so that a restart during the awaited pass
        // can be detected afterwards.
        var loop = _fleetLoop;
        var batchCurrent = _fleetBatchCurrent;
        // Prevents overlapping passes. The timer stays stopped for the whole pass and is restarted
        // in finally.
        if (_fleetLoopRunning || loop == null) { return; }
        _fleetLoopRunning = true;
        _fleetTimer.Stop();
        try
        {
            // The loop keeps going only while it is still the current loop and, when set, its
            // generation check still holds.
            var outcome = await loop.RunOnceAsync(() => ReferenceEquals(_fleetLoop, loop) && (batchCurrent?.Invoke() ?? true));
            if (!ReferenceEquals(_fleetLoop, loop))        // generation changed mid-request: nothing runs off it
            {
                return;
            }
            var stamp = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            switch (outcome.Status)
            {
                case FleetPollStatus.Unauthorized:
                    // On the device loop a rejection is only reported as temporary, and no account
                    // recovery is attempted.
                    if (_fleetLoopIsDevice)
                    {
                        // Device-identity polling: a rejection is not an account status.
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet is temporarily unavailable; retrying. Mining continues.",
                            $"{stamp} 群控暂不可用，正在重试，挖矿继续。");
                        break;
                    }
                    // Recovery may restart polling and replace _fleetLoop, so the loop identity is
                    // rechecked after each await and a superseded tick leaves status and interval
                    // alone.
                    var rejectedSession = _fleetSession;
                    if (rejectedSession != null)
                    {
                        var id = await ResolveFleetDeviceIdAsync();
                        if (ReferenceEquals(_fleetLoop, loop) && id != null)
                        {
                            await RecoverFleetSessionAsync(rejectedSession, id);
                        }
                    }
                    if (!ReferenceEquals(_fleetLoop, loop)) { return; }
                    _fleetPollStatus = Txt(
                        $"{stamp} Fleet is unavailable; retry in {loop.NextDelaySeconds}s. Mining continues.",
                        $"{stamp} 群控暂不可用，{loop.NextDelaySeconds}s 后重试，挖矿继续。");
                    break;
                case FleetPollStatus.Forbidden:
                    _fleetPollStatus = Txt(
                        $"{stamp} Fleet could not connect. Check your sign-in; mining continues.",
                        $"{stamp} 暂时无法连接群控，请核对登录状态，挖矿继续。");
                    break;
                case FleetPollStatus.Unreachable:
                    // The outcomes are told apart by exact error strings; NoLocalDeviceIdMarker is
                    // the loop's marker for a missing local device ID.
                    if (outcome.Error == "local signed policy not ready")
                    {
                        _fleetPollStatus = Txt(
                            "Fleet is preparing and will retry automatically. Mining continues.",
                            "群控信息正在准备，稍后自动重试，挖矿继续。");
                    }
                    else if (outcome.Error == NoLocalDeviceIdMarker)
                    {
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet is preparing; retry in {loop.NextDelaySeconds}s. Mining continues.",
                            $"{stamp} 群控信息正在准备，{loop.NextDelaySeconds}s 后重试，挖矿继续。");
                    }
                    else
                    {
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet is unavailable; retry in {loop.NextDelaySeconds}s. Mining continues.",
                            $"{stamp} 群控暂不可用，{loop.NextDelaySeconds}s 后重试，挖矿继续。");
                    }
                    break;
                case FleetPollStatus.ServerError:
                    // "action_unconfirmed" gets its own warning, since repeating the action
                    // blindly could run it twice.
                    if (outcome.Error == "action_unconfirmed")
                    {
                        _fleetPollStatus = Txt(
                            "A remote action needs confirmation. Check the miner before repeating it. Mining continues.",
                            "群控操作结果待确认，请核对矿机状态后再操作，挖矿继续。");
                    }
                    else
                    {
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet is unavailable; retry in {loop.NextDelaySeconds}s. Mining continues.",
                            $"{stamp} 群控暂不可用，{loop.NextDelaySeconds}s 后重试，挖矿继续。");
                    }
                    break;
                default:
                    // Covers a successful pass and reports how many commands it executed, if any.
                    _fleetPollStatus = outcome.Executed > 0
                        ? Txt($"{stamp} executed {outcome.Executed} command(s)", $"{stamp} 执行了 {outcome.Executed} 条命令")
                        : Txt($"{stamp} connected, no pending commands", $"{stamp} 已连接,无待执行命令");
                    break;
            }
            // The status is kept in the field on every tick, but it is pushed to the text block
            // only while the fleet page is active.
            if (_activeMode == "fleet") FleetPollText.Text = _fleetPollStatus;   // shown only on the Fleet page
            // An outcome asking to poll again runs after 1 s. Otherwise the loop's own delay is
            // used, plus a jitter from FleetJitter.Next(0, 5) seconds.
            var next = outcome.PollAgainNow ? 1 : loop.NextDelaySeconds + FleetJitter.Next(0, 5);
            _fleetTimer.Interval = TimeSpan.FromSeconds(next);
        }
        catch (Exception)
        {
            // A stale generation returns without touching the interval. A current one backs off to
            // 120 s and keeps running.
            if (!ReferenceEquals(_fleetLoop, loop)) { return; }  // a NEW session's timer owns the lifecycle: don't revive this generation
            _fleetPollStatus = Txt(
                "Fleet could not refresh and will retry. Mining continues.",
                "群控暂时刷新失败，稍后重试，挖矿继续。");
            _fleetTimer.Interval = TimeSpan.FromSeconds(120);     // back off on a broken loop, but keep going
        }
        finally
        {
            _fleetLoopRunning = false;
            // A null _fleetLoop means polling was stopped during the pass, so the timer is not
            // restarted.
            if (_fleetLoop != null)                               // stopped ⇒ stay stopped
            {
                _fleetTimer.Start();
            }
        }
    }

    /// <summary>
    /// Exit state sent with the farewell poll: an exiting flag and the reason nested under detail.
    /// </summary>
    internal static object FleetExitState(string reason) => new { exiting = true, detail = new { reason } };

    /// <summary>
    /// The generation bump makes every outstanding _fleetBatchCurrent check false, and disposing
    /// the channel ends its queued device requests. The host path also clears _fleetExitPoll. The
    /// local path keeps it, so an exit notice can still be sent after polling stops.
    /// </summary>
    private void StopFleetPolling()
    {
        if (IsControlHostUi)
        {
            _fleetChannelGeneration++;        // retire any in-flight result from the old generation
            _fleetDeviceChannel?.Dispose();
            _fleetDeviceChannel = null;
            _fleetTimer?.Stop();
            _fleetLoop = null;
            _fleetExitPoll = null;
            return;
        }
        _fleetFaultReportsSupported = false;
        FleetAllocationSession.Clear();
        _fleetChannelGeneration++;            // retire any in-flight result from the old generation
        _fleetDeviceChannel?.Dispose();
        _fleetDeviceChannel = null;
        _fleetTimer?.Stop();
        _fleetLoop = null;
        _fleetPollStatus = "";
    }

    /// <summary>
    /// The callbacks capture the session as it is now. A later change to _fleetSession takes effect
    /// only through another start.
    /// </summary>
    private void StartFleetPolling(bool retryStartupSession = false)
    {
        if (IsControlHostUi)
        {
            StopFleetPolling();
            _ = RefreshResidentAccountAsync();
            return;
        }

        _fleetFaultReportsSupported = false;
        _fleetDeviceChannel?.Dispose();
        _fleetDeviceChannel = null;
        // The executed-command log is created once and shared by every later loop.
        _fleetExecuted ??= new FleetExecutedLog();           // survives restarts of the loop
        var actions = new FleetActions(this);
        var session = _fleetSession;
        // Incrementing the generation first retires the old loop's checks even on the early stop
        // below.
        var generation = ++_fleetChannelGeneration;
        _fleetBatchCurrent = () => generation == _fleetChannelGeneration;
        // Account control without a session has no device loop, so polling is stopped instead.
        if (Fleet.UsesAccountControl && session == null)
        {
            StopFleetPolling();
            return;
        }
        _fleetLoopIsDevice = session == null;
        // The device loop's requests run one at a time on a channel that the next start or stop disposes.
        if (session == null) _fleetDeviceChannel = new FleetDeviceChannel();
        // Created once, backed by pins stored under the client root directory.
        if (_fleetControlModes == null)
        {
            _fleetControlModes = new FleetControlModeCache(
                id => FleetControlPins.Contains(ClientRootDir(), id),
                id => FleetControlPins.Add(ClientRootDir(), id));
        }
        var pollFaults = new FleetPollFaults();
        // The exit callback always uses the device probe with "exit", through the channel when one
        // exists. A null result becomes 502 with core commands, 503 without.
        _fleetExitPoll = async state =>
        {
            var (probe, heartbeat, poll) = FleetDeviceBindings.Device(true);
            var req = (CancellationToken cancel) => probe(null, "exit", state, cancel);
            var result = _fleetDeviceChannel == null
                ? await req(CancellationToken.None)
                : await _fleetDeviceChannel.RequestAsync(
                    (runCancel, owner) => _fleetDeviceChannel.ExitOnceAsync(req, runCancel, owner));
            return result ?? new FleetClient.Result(
                Fleet.UsesCoreCommands ? 502 : 503, null, "unavailable");
        };
        // The loop's first callback always answers 503 "unavailable".
        _fleetLoop = new FleetPollLoop(
            state => Task.FromResult(new FleetClient.Result(503, null, "unavailable")),
            (claimToken, commitLease, id) =>
            {
                // Acks use the bearer when there is a session. Without one, a device "poll" probe
                // carries the claim token and commit lease and is run through the channel's
                // enrollment path.
                if (session != null) return Fleet.AckAsync(session.Token, claimToken, commitLease, id ?? "");
                var (probe, heartbeat, _) = FleetDeviceBindings.Device(Fleet.UsesCoreCommands);
                var req = (CancellationToken cancel) =>
                    probe(id, "poll", null, cancel, claimToken, commitLease);
                return _fleetDeviceChannel != null
                    ? _fleetDeviceChannel.RequestAsync((runCancel, owner) =>
                        _fleetDeviceChannel.EnrollmentOnceAsync(req, runCancel, owner))
                    : req(CancellationToken.None);
            },
            actions,
            _fleetExecuted,
            null,
            Fleet.UsesCoreCommands
                ? new FleetCoreCommandExecutor(Fleet.CoreCommandActionAsync)
                : null,
            async state =>
            {
                // An account session polls with its bearer as its device, once this machine's device is resolved.
                if (session != null)
                {
                    // Resolving first fills the cached account device ID before the bearer poll,
                    // which uses the session's saved DeviceUuid.
                    await ResolveFleetDeviceIdAsync();
                    var polled = await Fleet.PollAsync(session.Token, session.DeviceUuid, state, Fleet.UsesCoreCommands);
                    // Faults the poll shows are queued, one row per distinct failure in each window.
                    foreach (var fault in pollFaults.Observe(polled, DateTimeOffset.UtcNow))
                        RecordClientFault("fleet-poll", fault.Code, fault.Detail, fleetFault: fault);
                    return new FleetNegotiatedPoll(polled, Fleet.UsesCoreCommands);
                }
                // Captured so every later await can confirm this channel is still the live one. If
                // it is not, or the generation moved on, the callback returns null.
                var requestedChannel = _fleetDeviceChannel;
                var wrapper = ResolveToolPath("obvitor-wrapper.exe");
                var binding = await AdminController.ResolveDeviceBindingAsync(
                    wrapper, registeredBinding: SettingsAuthority.RegisteredBinding,
                    handoffBoundDevice: SettingsAuthority.CurrentDeviceId);
                if (!ReferenceEquals(_fleetDeviceChannel, requestedChannel) ||
                    !(_fleetBatchCurrent?.Invoke() ?? true))
                {
                    return null;
                }
                string? source = null;
                // Outside account control, a missing or failed binding falls back to the wrapper's
                // binding, and the snapshot is then marked with source "wrapper".
                if (!Fleet.UsesAccountControl &&
                    (binding == null || binding.Identity == DeviceIdentity.ResolutionFailed))
                {
                    binding = await DeviceIdentity.BindingAsync(wrapper);
                    source = "wrapper";
                    if (!ReferenceEquals(_fleetDeviceChannel, requestedChannel) ||
                        !(_fleetBatchCurrent?.Invoke() ?? true))
                    {
                        return null;
                    }
                }
                // Negotiation runs through the channel when one exists, so it is serialized with
                // the other device requests.
                var (probe, heartbeat, poll) = FleetDeviceBindings.Device(Fleet.UsesCoreCommands);
                var req = (CancellationToken cancel) =>
                    probe(null, "negotiate", state, cancel);
                var negotiation = _fleetDeviceChannel == null
                    ? await req(CancellationToken.None)
                    : await _fleetDeviceChannel.RequestAsync(
                        (runCancel, owner) => _fleetDeviceChannel.NegotiateOnceAsync(req, runCancel, owner));
                if (!ReferenceEquals(_fleetDeviceChannel, requestedChannel) ||
                    !(_fleetBatchCurrent?.Invoke() ?? true))
                {
                    return null;
                }
                // The snapshot combines the negotiated device, the wrapper and the chosen binding.
                // The poll delegate itself is handed to the loop with the result.
                var snapshot = await DeviceIdentity.SnapshotDeviceAsync(
                    negotiation?.Device, wrapper, binding);
                if (source != null)
                {
                    snapshot = snapshot with { Source = source };
                }
                return new FleetNegotiatedPoll(poll, negotiation, binding, snapshot);
            },
            async id =>
            {
                // An account session reports the unknown outcome with its bearer. Without one, the
                // device-identity probe is used.
                if (session != null) return await Fleet.AckUnknownAsync(session.Token, id);
                // Without a session, an unknown outcome is reported by a device "poll" probe for
                // that command ID. A null result becomes 502 or 503 as in the exit callback.
                var (probe, heartbeat, poll) = FleetDeviceBindings.Device(Fleet.UsesCoreCommands);
                var req = (CancellationToken cancel) => probe(id, "poll", null, cancel);
                var result = _fleetDeviceChannel == null
                    ? await req(CancellationToken.None)
                    : await _fleetDeviceChannel.RequestAsync(
                        (runCancel, owner) => _fleetDeviceChannel.PollAsync(req, runCancel, owner));
                return result ?? new FleetClient.Result(
                    Fleet.UsesCoreCommands ? 502 : 503, null, "unavailable");
            },
            null
        );
        // The timer is created once and its handler re-subscribed exactly once. The first tick
        // after 3 s gives way to the loop's own delays.
        if (_fleetTimer == null)
        {
            _fleetTimer = new System.Windows.Threading.DispatcherTimer();
        }
        _fleetTimer.Tick -= FleetTimer_Tick;
        _fleetTimer.Tick += FleetTimer_Tick;
        _fleetTimer.Interval = TimeSpan.FromSeconds(3);          // kickstart: first tick → first real delay
        _fleetTimer.Start();
    }

    /// <summary>
    /// Best-effort farewell poll as the app exits. Never blocks shutdown — one
    /// poll attempt, short deadline, every failure swallowed.
    /// </summary>
    private void SendFleetExitNotice(string reason)
    {
        // Host mode sends nothing, and _fleetExitSent limits the notice to one attempt per run.
        // Task.Run keeps the callback's awaits off the calling thread while Wait blocks it for at
        // most 2.5 s. A timeout abandons the wait without cancelling the request, and a thrown
        // failure is swallowed.
        if (IsControlHostUi) { return; }
        if (_fleetExitSent) { return; }
        _fleetExitSent = true;
        var poll = _fleetExitPoll;
        if (poll == null) { return; }
        try
        {
            _ = Task.Run(async () => await poll(FleetExitState(reason)))
                .Wait(TimeSpan.FromMilliseconds(2500));
        }
        catch
        {
            // The exit notice is best effort.
        }
    }
}
