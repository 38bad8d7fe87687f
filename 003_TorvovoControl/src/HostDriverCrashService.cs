/*
 * Watches a running miner for signs of a GPU driver failure and, once the policy confirms one,
 * schedules an OS reboot with a 60-second countdown. It pauses mining for the reboot and restores
 * mining if the countdown is abandoned. ObserveRuntime opens a new round whenever mining becomes
 * wanted, NoteOutput feeds miner lines into the kernel tracker, and a 5-second PeriodicTimer
 * drives TickAsync, which samples metrics, handles kernel faults and backend silence, then asks
 * DriverCrashPolicy for a verdict and may call ScheduleAsync. Mutable state sits behind the _state
 * lock, and async work captures _round so it can drop results from an older round. Reboot records
 * and notices are persisted in settings so the reboot budget and the after-boot messages survive a
 * restart.
 */
using System.Text.Json;

namespace Torvovo.Control;

/// <summary>Driver-level failure detection and one countdown + one reboot per incident.</summary>
public sealed class HostDriverCrashService : IAsyncDisposable
{
    /// <summary>
    /// Guards every mutable field below. Callbacks, settings commits and evidence reads are awaited
    /// outside it.
    /// </summary>
    readonly object _state = new();
    readonly ControlRuntime _runtime;
    readonly ControlSettingsOwner _settings;
    readonly Func<JsonElement?> _metrics;
    readonly Func<DateTimeOffset?> _metricsAt;
    readonly IHostDriverCrashEvidence _evidence;
    readonly IHostDriverCrashActions _system;
    /// <summary>
    /// The pause and resume callbacks take an intent revision and return the runtime snapshot that
    /// results. The two restart callbacks report whether the handover happened.
    /// </summary>
    readonly Func<long, CancellationToken, Task<RuntimeSnapshot>> _pause;
    readonly Func<long, CancellationToken, Task<RuntimeSnapshot>> _resume;
    readonly Func<long, CancellationToken, Task<bool>> _restartMining;
    readonly Func<long, CancellationToken, Task<bool>> _restartControl;
    /// <summary>
    /// When supplied, this replaces PauseAutomaticAsync for kernel-fault stops. It receives the
    /// current revision and the diagnosis code.
    /// </summary>
    readonly Func<long, string, CancellationToken, Task<RuntimeSnapshot>?>? _diagnoseStop;
    readonly Action<HostDriverCrashEvent>? _events;
    /// <summary>
    /// Monotonic milliseconds, by default Environment.TickCount64. All interval maths uses this
    /// clock, and BootUtc derives the boot time from it.
    /// </summary>
    readonly Func<long> _now;
    readonly Func<DateTime> _utc;
    /// <summary>
    /// TickAsync waits on this with a zero timeout, so a tick that overlaps a running one is
    /// skipped rather than queued.
    /// </summary>
    readonly SemaphoreSlim _tick = new(1, 1);
    /// <summary>
    /// Held around the scheduler calls in ScheduleAsync and AbortAsync, so adding and cancelling
    /// the OS reboot never interleave.
    /// </summary>
    readonly SemaphoreSlim _commands = new(1, 1);
    readonly LanviTia.KernelRunTracker _kernel = new();
    CancellationTokenSource? _stop;
    Task _loop = Task.CompletedTask;
    Task _baselineRead = Task.CompletedTask;
    Task _supersedeAbort = Task.CompletedTask;
    /// <summary>
    /// Incremented when a new mining round starts, when a pending incident is superseded, and on a
    /// user stop or exit.
    /// </summary>
    long _round;
    /// <summary>
    /// All timestamps use _now() milliseconds, and 0 means unset. For that reason writes use
    /// Math.Max(1, _now()), so a clock reading of 0 still counts as set.
    /// </summary>
    long _activeSince, _lastPositive, _belowPeak, _gaveUp, _lastOutput, _lastTick, _lastFullTick;
    /// <summary>
    /// _evidenceAt is when _cached was read. _retryAt is the earliest time a full tick may consider
    /// a reboot again. _waitLogged limits the waiting-for-customer notice to one every five
    /// minutes.
    /// </summary>
    long _evidenceAt, _retryAt, _waitLogged;
    int _peak;
    bool _wants, _hadPositive, _suppressed, _wasPaused, _scheduled, _osScheduled, _loopLogged, _soonLogged;
    /// <summary>
    /// _triggerRevision is the intent revision at which the reboot was decided. _pauseRevision is
    /// the revision expected after the pause callback. _scheduledMs is the monotonic time of
    /// scheduling, used by the overdue check.
    /// </summary>
    long _triggerRevision, _pauseRevision, _scheduledMs;
    DateTime _scheduledUtc, _restartReminded;
    string _reasonEn = "", _reasonZh = "";
    string? _fault;
    LanviTia.DriverCrashPolicy.AdapterBaseline? _baseline;
    HostDriverEvidence? _cached;
    RuntimeSnapshot? _previous;

    /// <summary>
    /// The deadline is the scheduling time plus 60 seconds, and it and the pause revision are only
    /// reported while a reboot is scheduled. Empty reason strings are reported as null.
    /// </summary>
    public HostDriverCrashSnapshot Snapshot
    {
        get
        {
            lock (_state)
                return new HostDriverCrashSnapshot(_settings.Current.AutoRebootOnDriverCrash, _wants,
                    _scheduled, _scheduled ? _scheduledUtc.AddSeconds(60) : null,
                    _suppressed, string.IsNullOrEmpty(_reasonEn) ? null : _reasonEn, string.IsNullOrEmpty(_reasonZh) ? null : _reasonZh,
                    _scheduled ? _pauseRevision : null, _fault);
        }
    }

    /// <summary>
    /// Subscribes first and then applies the current snapshot, so a runtime that is already Running
    /// starts a round at once. That baseline read runs before StartAsync, while _stop is still
    /// null, so it uses CancellationToken.None.
    /// </summary>
    public HostDriverCrashService(ControlRuntime runtime, ControlSettingsOwner settings,
        Func<JsonElement?> metrics, Func<DateTimeOffset?> metricsAt, IHostDriverCrashEvidence evidence,
        IHostDriverCrashActions system, Func<long, CancellationToken, Task<RuntimeSnapshot>> pauseForReboot,
        Func<long, CancellationToken, Task<RuntimeSnapshot>> resumeCancelled,
        Func<long, CancellationToken, Task<bool>> restartMining,
        Func<long, CancellationToken, Task<bool>> restartControl, Action<HostDriverCrashEvent>? publish = null,
        Func<long>? monotonicMs = null, Func<DateTime>? utcNow = null,
        Func<long, string, CancellationToken, Task<RuntimeSnapshot>?>? diagnoseStop = null)
    {
        _runtime = runtime;
        _settings = settings;
        _metrics = metrics;
        _metricsAt = metricsAt;
        _evidence = evidence;
        _system = system;
        _pause = pauseForReboot;
        _resume = resumeCancelled;
        _restartMining = restartMining;
        _restartControl = restartControl;
        _events = publish;
        _diagnoseStop = diagnoseStop;
        _now = monotonicMs ?? (() => Environment.TickCount64);
        _utc = utcNow ?? (() => DateTime.UtcNow);
        runtime.Changed += ObserveRuntime;
        ObserveRuntime(runtime.Snapshot);
    }

    /// <summary>
    /// Publisher exceptions are swallowed so a failing subscriber cannot break a tick or a
    /// scheduling step.
    /// </summary>
    void Emit(string code, string en, string zh, object? detail = null, bool error = false)
    {
        try { _events?.Invoke(new HostDriverCrashEvent(code, en, zh, detail, error)); } catch { }
    }

    /// <summary>
    /// Stores the code for Snapshot and emits an error event that carries only the exception type
    /// name and a redacted message.
    /// </summary>
    void Fault(string code, Exception? error = null)
    {
        lock (_state) _fault = code;
        Emit(code, "", "", error is null ? null : new { error = error.GetType().Name, message = LanviTia.LogSanitizer.Redact(error.Message, false) }, true);
    }

    /// <summary>
    /// Idempotent: once _stop exists, later calls return without starting a second loop. The loop
    /// token is linked to the host lifetime.
    /// </summary>
    public Task StartAsync(CancellationToken hostLifetime)
    {
        lock (_state)
        {
            if (_stop is not null) return Task.CompletedTask;
            _stop = CancellationTokenSource.CreateLinkedTokenSource(hostLifetime);
            _loop = LoopAsync(_stop.Token);
        }
        // Startup notices are read from settings once, fire-and-forget, without delaying start.
        _ = ConsumeStartupNoticesAsync();
        return Task.CompletedTask;
    }

    async Task LoopAsync(CancellationToken cancellation)
    {
        // Fires every 5 seconds. Countdown checks run on each tick, while the full evaluation in
        // TickAsync is limited to once per 15 seconds.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        // Only a cancellation of this loop's own token ends it quietly. TickAsync rethrows
        // cancellation in that case and reports other exceptions itself.
        try { while (await timer.WaitForNextTickAsync(cancellation)) await TickAsync(cancellation); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    public void ObserveRuntime(RuntimeSnapshot runtime)
    {
        var superseded = false;
        long round = 0;
        lock (_state)
        {
            // True for the snapshots this service caused by pausing for its own reboot. Those must
            // not count as a user stop or a newer request.
            var ownTransition = runtime.RebootPending
                && (runtime.IntentRevision == _pauseRevision || runtime.IntentRevision == _triggerRevision);
            // Stops issued by EvaluateKernelFaultsAsync carry this prefix. Such a Stopped snapshot
            // keeps the round alive and starts the give-up clock instead of clearing it.
            var diagnosisCode = runtime.FaultCode?.StartsWith("driver_diagnosis_", StringComparison.Ordinal) == true;
            // A newer request replaces a pending incident entirely. The host command serialiser prevents
            // both cancellation and next-boot registration from running concurrently.
            if (_scheduled && !ownTransition && runtime.IntentRevision != _triggerRevision)
            {
                superseded = true;
                _wants = false;
                _round++;
            }
            // A user stop or exit ends the round. The cached evidence and the kernel tracker are
            // cleared so a later start is judged afresh.
            if (runtime.Intent is RunIntent.Stopped or RunIntent.Exiting && !ownTransition && !diagnosisCode)
            {
                _wants = false;
                _gaveUp = 0;
                _cached = null;
                _kernel.Reset(_utc());
                _round++;
            }
            else if (runtime.Intent == RunIntent.Running)
            {
                // A new round starts only on a change from not wanting to wanting. Repeated
                // Running snapshots keep the peak, baseline and positive-hashrate history.
                if (!_wants)
                {
                    _round++;
                    round = _round;
                    _wants = true;
                    _hadPositive = false;
                    _activeSince = Math.Max(1, _now());
                    _lastPositive = _belowPeak = _gaveUp = 0;
                    _peak = 0;
                    _suppressed = false;
                    _cached = null;
                    _baseline = null;
                    _soonLogged = false;
                    _kernel.Reset(_utc());
                    _lastOutput = Math.Max(1, _now());
                }
                else if (_wasPaused)
                {
                    // Returning from Resting or Yielded restarts the activity clock, so paused
                    // time is not counted as zero hashrate. The peak and _hadPositive are kept.
                    _activeSince = Math.Max(1, _now());
                    _belowPeak = _gaveUp = 0;
                    _cached = null;
                }
                _wasPaused = false;
            }
            else if (runtime.Intent is RunIntent.Resting or RunIntent.Yielded) _wasPaused = true;
            // Set only once per stop. TickAsync drops _wants once more than 900 seconds have
            // passed since this moment.
            if (diagnosisCode && _wants && _gaveUp == 0) _gaveUp = Math.Max(1, _now());
            _previous = runtime;
        }
        // The adapter baseline is read only for a round started here and only while the feature is
        // on. The read runs after the lock is released.
        if (round != 0 && _settings.Current.AutoRebootOnDriverCrash) _baselineRead = ReadBaselineAsync(round);
        // Neither suppresses nor restores mining, because the newer request now owns the runtime.
        if (superseded) _supersedeAbort = AbortAsync("a newer start or stop was requested", "收到新的开始或停止操作", false, false, CancellationToken.None);
    }

    async Task ReadBaselineAsync(long round)
    {
        try
        {
            var result = await _evidence.ReadAdaptersAsync(_stop?.Token ?? CancellationToken.None);
            // The result is kept only if no newer round began during the read and the read
            // succeeded, so a stale read never becomes the baseline.
            lock (_state) if (_round == round && result.Ok) _baseline = LanviTia.DriverCrashPolicy.AdapterBaseline.From(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { Fault("driver_baseline_read_failed", error); }
    }

    public void NoteOutput(string line, string? catalogCode = null)
    {
        lock (_state)
        {
            // Refreshed for every line, even when mining is not wanted; EvaluateSilenceAsync
            // measures silence from this value.
            _lastOutput = Math.Max(1, _now());
            if (!_wants) return;
            if (LanviTia.OcTrialPolicy.IsKernelRelaunchLine(line))
            {
                _kernel.NoteRelaunch(_utc());
                // Example: runs that ended 1, 4 and 9 minutes ago give recent = 3, which emits the
                // notice. _restartReminded then blocks another notice for 10 minutes.
                var recent = _kernel.Runs.Count(run => _utc() - run.EndUtc <= TimeSpan.FromMinutes(10));
                if (recent >= 3 && _utc() - _restartReminded >= TimeSpan.FromMinutes(10))
                {
                    _restartReminded = _utc();
                    Emit("kernel_restarts_frequent", $"The miner has restarted automatically {recent} times in the last 10 minutes.",
                        $"挖矿内核10分钟内已自动重启{recent}次。", new { count = recent }, false);
                }
            }
            else
            {
                LanviTia.MiningFailureInfo catalogInfo;
                // A catalog code supplied by the caller takes precedence; otherwise the failure
                // classifier is tried on the line.
                if (catalogCode is null && LanviTia.MiningFailureClassifier.TryClassify(line, out catalogInfo))
                    catalogCode = catalogInfo.Code;
                _kernel.NoteClass(LanviTia.KernelFaultClassifier.Classify(line, catalogCode));
            }
        }
    }

    static double Value(JsonElement row, string key)
    {
        // A missing or non-numeric value reads as 0.
        return row.TryGetProperty(key, out var value) && HostMiningHealthFacts.TryNumber(value, out var number) ? number : 0;
    }

    /// <summary>
    /// The caller must hold _state. Metrics with no timestamp, or older than 90 seconds, are
    /// ignored entirely.
    /// </summary>
    void SampleMetricsLocked()
    {
        if (!_wants) return;
        var observed = _metricsAt();
        if (observed is null || _utc() - observed.Value.UtcDateTime > TimeSpan.FromSeconds(90)) return;
        var metrics = _metrics();
        if (!metrics.HasValue || !metrics.Value.TryGetProperty("gpus", out var all) || all.ValueKind != JsonValueKind.Array) return;
        // Rows without a numeric hashrate are not hashrate zero. Judge only complete devices so
        // a partial telemetry response cannot manufacture driver failure or reset the positive peak.
        var rows = all.EnumerateArray().Where(row => row.TryGetProperty("hr", out var value)
            && HostMiningHealthFacts.TryNumber(value, out _)).ToArray();
        var positive = rows.Count(row => Value(row, "hr") > 0);
        // Any device with positive hashrate, or a positive top-level hr, counts as proof that the
        // GPUs were working.
        if (positive > 0 || Value(metrics.Value, "hr") > 0)
        {
            _lastPositive = Math.Max(1, _now());
            _hadPositive = true;
            _kernel.NoteHashrate();
        }
        // Incomplete telemetry clears the below-peak timer rather than starting it.
        if (rows.Length == 0 || rows.Length != all.GetArrayLength())
        {
            _belowPeak = 0;
            return;
        }
        // _peak is the most devices seen hashing at once in this round. Example: with a peak of 4,
        // a reading of 3 starts _belowPeak on the first such tick and leaves it unchanged on later
        // ones; a reading of 4 clears it.
        if (positive >= _peak)
        {
            _peak = positive;
            _belowPeak = 0;
        }
        else if (_belowPeak == 0) _belowPeak = Math.Max(1, _now());
    }

    /// <summary>
    /// Wall clock minus monotonic uptime. This lets a stored boot time be compared with the current
    /// boot.
    /// </summary>
    DateTime BootUtc() => _utc() - TimeSpan.FromMilliseconds(_now());

    /// <summary>
    /// Builds the policy inputs under the lock. A null evidence or presence argument means that
    /// value has not been read yet.
    /// </summary>
    LanviTia.DriverCrashInputs Inputs(bool? evidence, bool? presence)
    {
        lock (_state)
        {
            var settings = _settings.Current;
            var now = _now();
            var kernelFault = LanviTia.KernelFaultPolicy.GpuFaultConfirmed(_kernel, _utc());
            // If no positive hashrate was seen but the kernel confirms a GPU fault, the round
            // start serves as the last proof of work; otherwise 0 is passed.
            var lastProof = _lastPositive != 0 ? _lastPositive : kernelFault ? _activeSince : 0;
            return new LanviTia.DriverCrashInputs
            {
                Enabled = settings.AutoRebootOnDriverCrash, UserWantsMining = _wants,
                SecondsSinceKernelGaveUp = _gaveUp != 0 ? (now - _gaveUp) / 1000.0 : null,
                NetbarYielded = _runtime.Snapshot.Intent is RunIntent.Resting or RunIntent.Yielded,
                SuppressedByCancel = _suppressed, HadPositiveHashrate = _hadPositive,
                ActiveSeconds = _activeSince == 0 ? 0 : (now - _activeSince) / 1000.0,
                ZeroSeconds = LanviTia.DriverCrashPolicy.ZeroSeconds(now, _activeSince, lastProof, _belowPeak),
                DriverEvidence = evidence, RecentRebootsUtc = settings.DriverCrashRebootsUtc ?? new(),
                NowUtc = _utc(), UptimeSeconds = now / 1000.0,
                BootBlocked = LanviTia.DriverCrashPolicy.SameBoot(settings.DriverCrashBlockedBootUtc, BootUtc()),
                NetbarMode = settings.SingleBackgroundSilent, NetbarSomeonePresent = presence,
                KernelGpuFault = kernelFault,
            };
        }
    }

    /// <summary>
    /// Applies the change and then waits for that settings revision to be flushed. Any exception is
    /// recorded as driver_settings_save_failed and returns false, so callers treat false as not
    /// persisted.
    /// </summary>
    async Task<bool> CommitAsync(Action<LanviTia.Settings> change, string source, CancellationToken cancellation)
    {
        try
        {
            var snapshot = _settings.Update(change, source);
            return await _settings.FlushRevisionAsync(snapshot.Revision, cancellation);
        }
        catch (Exception error)
        {
            Fault("driver_settings_save_failed", error);
            return false;
        }
    }

    public async Task TickAsync(CancellationToken cancellation = default)
    {
        // A zero timeout makes an overlapping tick return at once.
        if (!await _tick.WaitAsync(0, cancellation)) return;
        try
        {
            bool scheduled;
            lock (_state) scheduled = _scheduled;
            // While a reboot is scheduled, only the countdown checks run.
            if (scheduled)
            {
                await CountdownAsync(cancellation);
                return;
            }
            var now = _now();
            long round;
            lock (_state)
            {
                // Example: if the last full tick was at 30_000 and now is 40_000, fewer than
                // 15_000 ms have passed, so the tick returns.
                if (_lastFullTick != 0 && now - _lastFullTick < 15_000) return;
                _lastFullTick = now;
                // A large forward jump means the machine was asleep: the silence is not a driver failure.
                if (LanviTia.DriverCrashPolicy.LooksLikeWake(_lastTick, now, 15) && _wants)
                {
                    _activeSince = Math.Max(1, now);
                    _belowPeak = _gaveUp = 0;
                    _cached = null;
                }
                _lastTick = now;
                SampleMetricsLocked();
                round = _round;
            }
            // A kernel-fault stop or a silence restart takes over this tick, and the reboot policy
            // is not consulted.
            if (await EvaluateKernelFaultsAsync(cancellation)) return;
            if (await EvaluateSilenceAsync(cancellation)) return;
            var settings = _settings.Current;
            lock (_state)
            {
                if (!_wants || !settings.AutoRebootOnDriverCrash || now < _retryAt) return;
                // More than 900 seconds after the kernel gave up, the round stops wanting mining
                // and no reboot is considered.
                if (_gaveUp != 0 && (now - _gaveUp) / 1000.0 > 900)
                {
                    _wants = false;
                    _gaveUp = 0;
                    _cached = null;
                    return;
                }
            }
            bool first;
            LanviTia.DriverCrashPolicy.AdapterBaseline? baseline;
            HostDriverEvidence? cached;
            lock (_state)
            {
                // Cached evidence younger than EvidencePollInterval is reused instead of read
                // again.
                first = _cached is not null && now - _evidenceAt < LanviTia.DriverCrashPolicy.EvidencePollInterval.TotalMilliseconds;
                cached = first ? _cached : null;
                baseline = _baseline;
            }
            // The first verdict uses the cached Found value or null. NeedEvidence asks for a fresh
            // read.
            var verdict = LanviTia.DriverCrashPolicy.Evaluate(Inputs(cached?.Found, null));
            if (verdict == LanviTia.DriverCrashVerdict.NeedEvidence)
            {
                // The evidence window runs from now back by the current zero-hashrate duration.
                // The adapter baseline is passed along, and it may still be null.
                var observed = await _evidence.ReadEvidenceAsync(_utc(), _utc().AddSeconds(-Inputs(null, null).ZeroSeconds), baseline, cancellation);
                lock (_state)
                {
                    // A read that outlived its round is discarded.
                    if (round != _round) return;
                    _cached = observed;
                    _evidenceAt = _now();
                }
                cached = observed;
                verdict = LanviTia.DriverCrashPolicy.Evaluate(Inputs(observed.Found, null));
            }
            // Presence is read only when the policy would otherwise wait for the PC to be idle.
            if (verdict == LanviTia.DriverCrashVerdict.WaitForIdle)
            {
                var observedForCustomer = await _evidence.ReadPresenceAsync(settings, cancellation);
                lock (_state) if (round != _round) return;
                verdict = LanviTia.DriverCrashPolicy.Evaluate(Inputs(cached?.Found, observedForCustomer.Present));
                if (verdict == LanviTia.DriverCrashVerdict.WaitForIdle) lock (_state)
                    {
                        // Logs at most once every 300_000 ms while someone is using the PC.
                        if (_waitLogged == 0 || now - _waitLogged > 300_000)
                        {
                            _waitLogged = now;
                            Emit("driver_waiting_for_customer", "GPU failure detected: someone is using the PC; will restart once nobody is using it.",
                                "检测到显卡故障：电脑有人在用，等没人用了再自动重启。",
                                new { activity = observedForCustomer.En });
                        }
                        return;
                    }
            }
            if (verdict == LanviTia.DriverCrashVerdict.LoopLimited)
            {
                // Logged once until ConfigureAsync re-enables the feature.
                lock (_state) if (!_loopLogged)
                    {
                        _loopLogged = true;
                        Emit("driver_reboot_loop_limited", "GPU failures happened several times in a row; automatic restart is paused. Check the GPUs, the driver or the overclock settings.",
                            "连续多次出现显卡故障，已暂停自动重启。请检查显卡、驱动或超频设置。");
                    }
                return;
            }
            if (verdict == LanviTia.DriverCrashVerdict.TooSoonAfterBoot)
            {
                // Stores the current boot time, so Inputs and RebootAvailable report this boot as
                // blocked until the next boot.
                await CommitAsync(s => s.DriverCrashBlockedBootUtc = BootUtc(), "driver-boot-warning", cancellation);
                lock (_state) if (!_soonLogged)
                    {
                        _soonLogged = true;
                        Emit("driver_failure_soon_after_boot", "A GPU failure was detected within 20 minutes after the PC started; automatic restart is off until the next boot (to avoid a restart loop). Check the GPUs, the driver or the overclock settings.",
                            "检测到显卡故障，但发生在开机后20分钟内；本次开机不再自动重启，请检查显卡、驱动或超频设置。");
                    }
                return;
            }
            if (verdict == LanviTia.DriverCrashVerdict.Reboot)
            {
                // Called only to read KernelGpuFault; the evidence and presence arguments do not
                // affect that value.
                var kernelConfirmed = Inputs(true, false).KernelGpuFault;
                // A kernel-confirmed fault gets its own reason text. Otherwise the cached evidence
                // is used, or an empty reason.
                var reason = kernelConfirmed
                    ? new HostDriverEvidence(true,
                        "the miner reports that the GPU stopped responding, and restarting the miner did not help",
                        "挖矿内核报告显卡停止响应，重启内核后仍未恢复") : cached ?? new HostDriverEvidence(true, "", "");
                await ScheduleAsync(round, reason, cancellation);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception error) { Fault("driver_watch_failed", error); }
        finally { _tick.Release(); }
    }

    /// <summary>
    /// Reads settings before taking the lock. EvaluateKernelFaultsAsync calls it while already
    /// holding _state, which works because C# locks are re-entrant on the same thread.
    /// </summary>
    bool RebootAvailable()
    {
        var settings = _settings.Current;
        lock (_state)
        {
            return settings.AutoRebootOnDriverCrash && !_suppressed
                && !LanviTia.DriverCrashPolicy.IsLoopLimited(settings.DriverCrashRebootsUtc ?? new(), _utc())
                && !LanviTia.DriverCrashPolicy.SameBoot(settings.DriverCrashBlockedBootUtc, BootUtc());
        }
    }

    /// <summary>
    /// Returns true when the policy chose an action, even if the stop did not land, so the tick
    /// goes no further. Rounds that are not wanted, are already scheduled, or are exiting or paused
    /// are skipped.
    /// </summary>
    async Task<bool> EvaluateKernelFaultsAsync(CancellationToken cancellation)
    {
        LanviTia.KernelFaultAction action;
        RuntimeSnapshot runtime;
        lock (_state)
        {
            runtime = _runtime.Snapshot;
            if (!_wants || _scheduled || runtime.Intent is RunIntent.Exiting or RunIntent.Resting or RunIntent.Yielded)
                return false;
            action = LanviTia.KernelFaultPolicy.Decide(_kernel, _utc(), RebootAvailable());
        }
        if (action == LanviTia.KernelFaultAction.None) return false;
        // Each action maps to a diagnosis code suffix and an English/Chinese message pair.
        var (code, (en, zh)) = action switch
        {
            LanviTia.KernelFaultAction.StopMemory => ("memory", (
                "Mining stopped: GPU memory allocation kept failing and the miner kept restarting. Set Windows virtual memory to at least the total memory of all GPUs plus 4 GB, restart the PC, then start mining again.",
                "挖矿已停止：显卡内存分配反复失败。请把Windows虚拟内存调到不少于所有显卡显存之和加4GB，重启电脑后再开始挖矿。")),
            LanviTia.KernelFaultAction.StopUnsupported => ("unsupported", (
                "Mining stopped: this GPU cannot run the mining algorithm of the selected coin (older GPUs such as the GTX 10 series cannot mine OBVITOR). Use a supported GPU or choose another coin.",
                "挖矿已停止：显卡无法运行所选币种的算法，请更换支持的显卡或改选其他币种。")),
            _ => ("gpu_fault", (
                "Mining stopped: the GPU has stopped responding (hung) and restarting the miner did not help. Restart the PC to recover the GPU. Turn on \"Auto restart on failure\" in System Settings to handle this automatically.",
                "挖矿已停止：显卡停止响应，重启内核无法恢复。请重启电脑，在系统设置开启故障自动重启可自动处理。")),
        };
        // Deliberate stop (Intent=Stopped) on the current revision: user yields/restarts and pending reboots win the compare.
        var stopped = _diagnoseStop is null
            ? await _runtime.PauseAutomaticAsync(RunIntent.Stopped, runtime.IntentRevision, cancellation)
            : await _diagnoseStop(runtime.IntentRevision, code, cancellation);
        // The event is emitted only if the stop actually landed. The tracker is reset so the same
        // runs are not judged again.
        if (stopped.Intent == RunIntent.Stopped)
        {
            lock (_state) _kernel.Reset(_utc());
            Emit("driver_diagnosis_" + code, en, zh, null, true);
        }
        return true;
    }

    /// <summary>
    /// Silence is measured from the later of the last output and the round start. _lastOutput is
    /// reset inside the lock, so the next silence action needs a full new silent period.
    /// </summary>
    async Task<bool> EvaluateSilenceAsync(CancellationToken cancellation)
    {
        RuntimeSnapshot runtime;
        long lastOutput;
        lock (_state)
        {
            runtime = _runtime.Snapshot;
            lastOutput = Math.Max(_lastOutput, _activeSince);
            if (!_wants || _scheduled || runtime.Intent != RunIntent.Running || runtime.MinerPid is null
                || lastOutput == 0 || !LanviTia.KernelFaultPolicy.BackendSilent((_now() - lastOutput) / 1000.0)) return false;
            _lastOutput = _now();
        }
        var settings = _settings.Current;
        // Counts as automatic only when mining would resume by itself after a restart.
        var automatic = settings.AutoMine && (!settings.SingleBackgroundSilent
            || LanviTia.NetbarPolicy.AutoMineOnBoot(LanviTia.NetbarPolicy.ParseMode(settings.NetbarMode)));
        // A control restart is tried only when the feature is on, mining is automatic and the
        // app-restart budget allows it.
        if (settings.AutoRebootOnDriverCrash && automatic
            && LanviTia.KernelFaultPolicy.AppRestartAllowed(settings.FaultAppRestartsUtc, _utc()))
        {
            var now = _utc();
            var prior = settings.FaultAppRestartNotice;
            // The restart is charged and a notice for the next start is written before handing
            // over; if saving fails, the code falls back to restarting only the miner.
            if (await CommitAsync(s =>
            {
                s.FaultAppRestartsUtc = LanviTia.KernelFaultPolicy.PruneAppRestarts(s.FaultAppRestartsUtc, now).Append(now).ToList();
                s.FaultAppRestartNotice = now.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }, "driver-control-restart", cancellation))
            {
                if (await _restartControl(runtime.IntentRevision, cancellation))
                {
                    Emit("driver_control_restart", "The mining background program has produced no output for 10 minutes. Restarting Torvovo; mining resumes automatically after the restart.",
                        "挖矿后台10分钟没有输出，正在重启Vminer，重启后自动继续挖矿。", null, false);
                    return true;
                }
                // Could not hand over: undo the charged record and the notice.
                await CommitAsync(s => { s.FaultAppRestartsUtc.Remove(now); s.FaultAppRestartNotice = prior; }, "driver-control-restart-undo", CancellationToken.None);
            }
        }
        // Fallback that restarts only the miner; its result is not checked.
        await _restartMining(runtime.IntentRevision, cancellation);
        Emit("driver_mining_restart", "The mining background program has produced no output for 10 minutes. Restarting the mining background program.",
            "挖矿后台10分钟没有输出，正在重启挖矿后台程序。");
        return true;
    }

    /// <summary>
    /// The order matters. First the schedule is claimed under the lock, then the reboot budget is
    /// charged, then the scheduler lock is taken and the round rechecked before the OS call. Mining
    /// is paused only after that.
    /// </summary>
    async Task ScheduleAsync(long round, HostDriverEvidence reason, CancellationToken cancellation)
    {
        var runtime = _runtime.Snapshot;
        var at = _utc();
        var local = at.ToLocalTime();
        var notice = local.ToString("yyyy-MM-dd HH:mm");
        var priorNotice = _settings.Current.DriverCrashRebootNotice;
        lock (_state)
        {
            // Only the round that asked may schedule, and only once.
            if (round != _round || !_wants || _scheduled) return;
            _scheduled = true;
            _osScheduled = false;
            _triggerRevision = runtime.IntentRevision;
            // The pause callback is expected to produce the next revision. ObserveRuntime treats
            // RebootPending snapshots at either revision as this service's own.
            _pauseRevision = runtime.IntentRevision + 1;
            _scheduledUtc = at;
            _scheduledMs = _now();
            _reasonEn = reason.En;
            _reasonZh = reason.Zh;
        }
        // Charges the reboot budget. The countdown notice is only the human message.
        if (!await CommitAsync(s =>
        {
            s.DriverCrashRebootsUtc = LanviTia.DriverCrashPolicy.PruneReboots(s.DriverCrashRebootsUtc, at).Append(at).ToList();
            s.DriverCrashRebootNotice = notice;
        }, "driver-reboot-intent", cancellation))
        {
            // Restores the previous notice, and FailScheduling blocks another attempt for five
            // minutes.
            await UndoRecordAsync(at, priorNotice); FailScheduling("driver_reboot_save_failed"); return;
        }
        // An abort or a newer snapshot can overtake this owner. Winning both locks before scheduler IPC
        // makes the OS state change impossible if either happened first; otherwise its abort serialises
        // afterwards and removes the command we just added.
        await _commands.WaitAsync(CancellationToken.None);
        try
        {
            bool current;
            lock (_state) current = round == _round && _wants && _scheduled;
            // A round change or a new intent revision since the snapshot means someone else acted
            // first. The charge is undone and the OS is never touched.
            if (!current || _runtime.Snapshot.IntentRevision != runtime.IntentRevision)
            {
                await UndoRecordAsync(at, priorNotice);
                // Nothing was sent to the OS, so clearing the flag is enough.
                lock (_state) _scheduled = false;
                return;
            }
            try
            {
                // Uses CancellationToken.None, so host shutdown does not interrupt the scheduler
                // call midway.
                var command = await _system.ScheduleRebootAsync(CancellationToken.None);
                if (command.ExitCode != 0)
                {
                    await UndoRecordAsync(at, priorNotice);
                    Fault("driver_reboot_command_failed", new IOException($"exit={command.ExitCode}; {command.Error}"));
                    FailScheduling("driver_reboot_command_failed");
                    return;
                }
                // Tells AbortAsync it must cancel the OS reboot, not just clear the flag.
                lock (_state) _osScheduled = true;
            }
            catch (Exception error)
            {
                await UndoRecordAsync(at, priorNotice);
                Fault("driver_reboot_command_failed", error);
                FailScheduling("driver_reboot_command_failed");
                return;
            }
        }
        finally { _commands.Release(); }
        // Checked again after releasing _commands. AbortAsync also cancels the OS reboot that was
        // just added.
        if (_runtime.Snapshot.IntentRevision != runtime.IntentRevision)
        {
            await AbortAsync("a newer operation was requested", "收到新的操作", false, false, CancellationToken.None);
            return;
        }
        try
        {
            var paused = await _pause(runtime.IntentRevision, CancellationToken.None);
            // The pause must leave a pending reboot at exactly the expected revision; otherwise
            // the incident is aborted.
            if (!paused.RebootPending || paused.IntentRevision != _pauseRevision)
            {
                await AbortAsync("mining intent changed", "挖矿意愿已变更", false, false, CancellationToken.None);
                return;
            }
            Emit("driver_reboot_scheduled", "GPU failure confirmed. The PC restarts in 60 seconds and mining resumes after the restart.",
                "已确认显卡故障，60秒后自动重启电脑，重启后自动继续挖矿。", new { reason = reason.En, atUtc = at.AddSeconds(60), stopped = paused.MinerPid is null });
        }
        catch (Exception error) { Fault("driver_reboot_process_stop_failed", error); }
    }

    /// <summary>
    /// Example: with _now() at 1_000_000, _retryAt becomes 1_300_000, five minutes later.
    /// </summary>
    void FailScheduling(string code)
    {
        lock (_state)
        {
            _scheduled = _osScheduled = false;
            _retryAt = _now() + 300_000;
            _fault = code;
        }
        Emit(code, "GPU failure detected, but the automatic restart could not be scheduled. Mining is left as it is; will try again in 5 minutes.",
            "检测到显卡故障，但没能安排自动重启。挖矿不动，5分钟后再试。", null, true);
    }

    /// <summary>
    /// Removes only this exact timestamp. The notice is restored only while it still holds the text
    /// this schedule wrote; by default it is cleared.
    /// </summary>
    Task<bool> UndoRecordAsync(DateTime at, string restoreNotice = "") => CommitAsync(s =>
    {
        s.DriverCrashRebootsUtc = (s.DriverCrashRebootsUtc ?? new()).Where(value => value != at).ToList();
        if (s.DriverCrashRebootNotice == at.ToLocalTime().ToString("yyyy-MM-dd HH:mm")) s.DriverCrashRebootNotice = restoreNotice;
    }, "driver-reboot-undo", CancellationToken.None);

    /// <summary>
    /// Runs on every tick while scheduled. Turning the switch off aborts and restores mining. An
    /// overdue reboot, judged by DriverCrashPolicy with a 240 limit, is treated as cancelled with
    /// suppression. In silent single-background mode, someone using the PC aborts without
    /// suppression.
    /// </summary>
    async Task CountdownAsync(CancellationToken cancellation)
    {
        var settings = _settings.Current;
        bool scheduled;
        long scheduledMs;
        lock (_state) { scheduled = _scheduled; scheduledMs = _scheduledMs; }
        if (!scheduled) return;
        if (!settings.AutoRebootOnDriverCrash)
        {
            await AbortAsync("the switch was turned off", "开关已关闭", false, true, cancellation);
            return;
        }
        if (LanviTia.DriverCrashPolicy.RebootOverdue(scheduledMs, _now(), 240)) await RestoreCancelledAsync(true, true, "reboot_overdue", cancellation);
        else if (settings.SingleBackgroundSilent && (await _evidence.ReadPresenceAsync(settings, cancellation)).Present)
            await AbortAsync("someone started using the PC", "有人开始使用电脑", false, true, cancellation);
    }

    /// <summary>Cancel during the 60-second countdown: no restart, suppress for this boot, restore mining.</summary>
    public Task<bool> CancelAsync(CancellationToken cancellation = default)
        => AbortAsync("cancelled by the user", "用户取消", true, true, cancellation);

    /// <summary>
    /// Returns true when nothing is scheduled. If the OS reboot cannot be cancelled, the schedule
    /// is left in place and false is returned.
    /// </summary>
    async Task<bool> AbortAsync(string en, string zh, bool suppress, bool restoreMining, CancellationToken cancellation)
    {
        await _commands.WaitAsync(cancellation);
        try
        {
            bool osScheduled, scheduled;
            lock (_state) { scheduled = _scheduled; osScheduled = _osScheduled; }
            if (!scheduled) return true;
            if (osScheduled)
            {
                var cancelled = await _system.AbortRebootAsync(CancellationToken.None);
                if (!LanviTia.DriverCrashPolicy.AbortSucceeded(cancelled.ExitCode))
                {
                    Fault("driver_reboot_abort_failed", new IOException($"exit={cancelled.ExitCode}; {cancelled.Error}"));
                    return false;
                }
            }
            else lock (_state) _scheduled = false;
            // In the OS case the flag is cleared here rather than before the abort call.
            await RestoreCancelledAsync(suppress, restoreMining, "driver_reboot_cancelled", CancellationToken.None);
            Emit("driver_reboot_cancelled", "Automatic restart cancelled.", "已撤销自动重启。", new { en, zh });
            return true;
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Clears the schedule, delays new evaluation by 60 seconds, removes the charged reboot from
    /// the budget, and resumes mining only if the runtime is still paused at this incident's
    /// revision.
    /// </summary>
    async Task RestoreCancelledAsync(bool suppress, bool restoreMining, string code, CancellationToken cancellation)
    {
        DateTime at;
        long revision;
        bool wanted;
        lock (_state)
        {
            revision = _pauseRevision;
            at = _scheduledUtc;
            wanted = _wants;
            _scheduled = _osScheduled = false;
            _retryAt = _now() + 60_000;
            _gaveUp = 0;
            _suppressed = suppress;
            _fault = null;
        }
        // Uses the default empty notice, so a notice still matching this schedule is cleared.
        await UndoRecordAsync(at);
        var revisionSnapshot = _runtime.Snapshot;
        if (restoreMining && wanted && revisionSnapshot.RebootPending && revisionSnapshot.IntentRevision == revision)
        {
            var resumed = await _resume(revision, cancellation);
            if (resumed.Intent == RunIntent.Running)
            {
                // Applied again after resuming, because a resume snapshot that starts a new round
                // in ObserveRuntime clears _suppressed.
                lock (_state) if (_runtime.Snapshot.IntentRevision == resumed.IntentRevision) _suppressed = suppress;
                Emit(code, "Mining is restored.", "已恢复挖矿。");
            }
        }
    }

    /// <summary>
    /// Throws IOException when the setting cannot be saved. Enabling clears the reboot history and
    /// suppression and rereads the baseline for the current round. Disabling aborts any countdown
    /// and restores mining.
    /// </summary>
    public async Task ConfigureAsync(bool enabled, CancellationToken cancellation = default)
    {
        if (!await CommitAsync(s =>
        {
            s.AutoRebootOnDriverCrash = enabled;
            // Enabling also turns on automatic start and mining; disabling leaves them as they are.
            if (enabled) { s.AutoStart = true; s.AutoMine = true; s.DriverCrashRebootsUtc = new(); }
        }, "driver-restart-option", cancellation)) throw new IOException("driver_settings_save_failed");
        lock (_state) if (enabled) { _suppressed = false; _loopLogged = false; }
        if (!enabled) await AbortAsync("the switch was turned off", "开关已关闭", false, true, cancellation);
        else { long round; lock (_state) round = _round; _baselineRead = ReadBaselineAsync(round); }
    }

    /// <summary>
    /// Each notice is reported once and then cleared.
    /// </summary>
    async Task ConsumeStartupNoticesAsync()
    {
        var settings = _settings.Current;
        if (!string.IsNullOrWhiteSpace(settings.FaultAppRestartNotice))
            Emit("control_restarted_after_fault", "Torvovo was restarted automatically because the mining background program stopped responding.",
                "上次因挖矿后台程序无响应，自动重启了Vminer。", new { atUtc = settings.FaultAppRestartNotice });
        if (!string.IsNullOrWhiteSpace(settings.DriverCrashRebootNotice))
        {
            // Example: a reboot recorded at 10:00 and a boot at 10:01 report the reboot. If the
            // app restarted within the same boot, BootUtc is earlier, so nothing is reported, but
            // the notice is still cleared.
            var latest = (settings.DriverCrashRebootsUtc ?? new()).DefaultIfEmpty(DateTime.MinValue).Max();
            if (latest != DateTime.MinValue && BootUtc() >= latest)
                Emit("computer_restarted_after_driver_fault", "Last restart was automatic because of a GPU failure.",
                    "上次因显卡故障自动重启。", new { atUtc = settings.DriverCrashRebootNotice });
        }
        if (!string.IsNullOrEmpty(settings.FaultAppRestartNotice) || !string.IsNullOrEmpty(settings.DriverCrashRebootNotice))
            await CommitAsync(settings =>
            {
                settings.FaultAppRestartNotice = "";
                settings.DriverCrashRebootNotice = "";
            }, "driver-restart-notice", CancellationToken.None);
    }

    /// <summary>
    /// Unsubscribes first so no new rounds start. It then cancels and awaits the loop, the baseline
    /// read and any supersede abort before disposing the evidence source and the token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _runtime.Changed -= ObserveRuntime;
        _stop?.Cancel();
        try { await _loop; } catch (OperationCanceledException) { }
        try { await _baselineRead; } catch (OperationCanceledException) { }
        await _supersedeAbort;
        _evidence.Dispose();
        _stop?.Dispose();
    }
}
