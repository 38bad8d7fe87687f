using System.Diagnostics;
using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// The netbar rest owner: yields the GPUs to customers and rests mining by the netbar settings.
/// ControlApplication creates and starts it; a tick every 5 seconds decides.
/// </summary>
public sealed class HostNetbarRestService : IAsyncDisposable
{
    /// <summary>After this many failed automatic resumes in a row the service stops trying.</summary>
    public const int MaxResumeFailures = 3;
    readonly object _gate = new();
    readonly SemaphoreSlim _tick = new(1, 1);
    readonly ControlRuntime _runtime;
    readonly ControlSettingsOwner _settings;
    readonly ControlEventJournal _events;
    readonly IHostNetbarSignals _signals;
    readonly string? _root;
    readonly string[] _ownedNames;
    readonly Func<long> _now;
    CancellationTokenSource? _stop;
    Task _loop = Task.CompletedTask;
    long? _yieldRevision, _restRevision, _miningSince;
    long _clearSince, _restUntil;
    int _resumeFailures, _gpuHits;

    public HostNetbarRestService(ControlRuntime runtime, ControlSettingsOwner settings, ControlEventJournal events,
        IHostNetbarSignals? signals = null, string? installRoot = null, IEnumerable<string>? ownedNames = null,
        Func<long>? monotonicMs = null)
    {
        _runtime = runtime;
        _settings = settings;
        _events = events;
        _signals = signals ?? new HostProcessNetbarSignals();
        _root = installRoot;
        _ownedNames = (ownedNames ?? []).ToArray();
        _now = monotonicMs ?? (() => Environment.TickCount64);
    }

    public HostNetbarRestSnapshot Snapshot
    {
        get
        {
            var settings = _settings.Current;
            var mode = NetbarPolicy.ParseMode(settings.NetbarMode);
            lock (_gate)
            {
                var now = _now();
                long? idle = _yieldRevision is not null && _clearSince != 0
                    ? Math.Max(0, ((long)IdleTime(settings, mode).TotalMilliseconds - (now - _clearSince)) / 1000) : null;
                return new HostNetbarRestSnapshot(settings.SingleBackgroundSilent, NetbarPolicy.ModeToString(mode),
                    _yieldRevision is not null, _restRevision is not null,
                    _restRevision is not null ? Math.Max(0, (_restUntil - now) / 1000) : null, idle,
                    _resumeFailures, _resumeFailures >= MaxResumeFailures);
            }
        }
    }

    /// <summary>Avoid mode resumes after a clear minute; smart mode after the saved idle minutes.</summary>
    static TimeSpan IdleTime(Settings settings, NetbarMode mode)
        => mode == NetbarMode.Smart ? TimeSpan.FromMinutes(Math.Max(1, settings.SilentIdleResumeMinutes)) : TimeSpan.FromMinutes(1);

    /// <summary>
    /// The saved avoid list once the user has set one up, else the catalog's default games; custom
    /// games always count.
    /// </summary>
    public static NetbarPolicySettings BuildPolicy(Settings settings) => NetbarPolicySettings.FromSettings(settings);

    public Task StartAsync(CancellationToken lifetime)
    {
        lock (_gate)
        {
            if (_stop is not null) return Task.CompletedTask;
            _stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            _loop = LoopAsync(_stop.Token);
        }
        return Task.CompletedTask;
    }

    async Task LoopAsync(CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellation))
            {
                try { await TickAsync(cancellation); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    _events.Publish("netbar-rest", "netbar_watch_failed", LanviTia.LogSanitizer.Redact(error.Message, false), true);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    void Publish(string code, string text, bool error = false)
        => _events.Publish("netbar-rest", code, text, error, JsonSerializer.SerializeToElement(Snapshot));

    /// <summary>One decision: yield to a customer, resume after the idle time, start or end a rest.</summary>
    public async Task TickAsync(CancellationToken cancellation = default)
    {
        if (!await _tick.WaitAsync(0, cancellation)) return;
        try
        {
            var settings = _settings.Current;
            var mode = NetbarPolicy.ParseMode(settings.NetbarMode);
            var runtime = _runtime.Snapshot;
            var now = _now();
            lock (_gate)
            {
                // A start, stop or resume by anyone else replaces this service's pause.
                if (_yieldRevision is { } yielded && runtime.IntentRevision != yielded) { _yieldRevision = null; _clearSince = 0; }
                if (_restRevision is { } rested && runtime.IntentRevision != rested) _restRevision = null;
                var mining = runtime.Intent == RunIntent.Running && runtime.Execution == ExecutionState.Running;
                if (mining) _resumeFailures = 0;
                _miningSince = mining ? RestPolicy.SinceOnMiningStart(true, _miningSince, now)
                    : _restRevision is null ? null : _miningSince;
            }
            var watching = settings.SingleBackgroundSilent && mode is NetbarMode.Avoid or NetbarMode.Smart;
            var busy = watching && Someone(settings, mode, runtime);
            bool holding, ownRest;
            lock (_gate) { holding = _yieldRevision is not null; ownRest = _restRevision == runtime.IntentRevision; }
            if (!holding)
            {
                // A rest of this service gives way to a yield; a pause someone asked for stays theirs.
                if (busy && (runtime.Intent == RunIntent.Running || runtime.Intent == RunIntent.Resting && ownRest))
                {
                    await YieldAsync(runtime, cancellation);
                    return;
                }
                await RestAsync(settings, runtime, now, cancellation);
                return;
            }
            bool due;
            lock (_gate)
            {
                if (busy) _clearSince = 0;
                else if (_clearSince == 0) _clearSince = Math.Max(1, now);
                // With the netbar off (or in a mode that never yields) the GPU is handed back at once.
                due = !watching || (!busy && now - _clearSince >= IdleTime(settings, mode).TotalMilliseconds);
                due &= _resumeFailures < MaxResumeFailures;
            }
            if (due) await ResumeAsync(RunIntent.Yielded, cancellation);
        }
        finally { _tick.Release(); }
    }

    bool Someone(Settings settings, NetbarMode mode, RuntimeSnapshot runtime)
    {
        var policy = BuildPolicy(settings);
        if (_signals.AvoidRunning(policy.AvoidExeLower)) return true;
        if (mode != NetbarMode.Smart) return false;
        if (settings.NetbarSmartWatchInput && !(_signals.InputIdleSeconds() >= 60)) return true;
        int[] owned = runtime.MinerPid is { } pid ? [pid, Environment.ProcessId] : [Environment.ProcessId];
        var load = _signals.OtherGpu3dPercent(owned);
        lock (_gate)
        {
            // Another program's 3D load counts on the second check in a row.
            _gpuHits = load > policy.D3dYieldPercent ? _gpuHits + 1 : 0;
            return _gpuHits >= 2;
        }
    }

    async Task YieldAsync(RuntimeSnapshot runtime, CancellationToken cancellation)
    {
        var paused = await _runtime.PauseAutomaticAsync(RunIntent.Yielded, runtime.IntentRevision, cancellation);
        if (paused.Intent != RunIntent.Yielded) return;
        lock (_gate)
        {
            _yieldRevision = paused.IntentRevision;
            _restRevision = null;
            _clearSince = 0;
        }
        // Miner processes of this install that outlived the stop still hold the GPU.
        if (!string.IsNullOrEmpty(_root) && _ownedNames.Length > 0)
        {
            using var owned = new NetbarOwnedProcessSet(_root, _ownedNames, pid => pid == Environment.ProcessId);
            owned.Refresh();
            owned.KillAll(error => _events.Publish("netbar-rest", "netbar_owned_kill_failed", LanviTia.LogSanitizer.Redact(error.Message, false), true));
            if (!owned.ConfirmExited()) Publish("netbar_owned_process_left", "A miner process of this install is still running after yielding.", true);
        }
        Publish("netbar_yielded", "Someone is using the PC; mining yields the GPU.");
    }

    async Task RestAsync(Settings settings, RuntimeSnapshot runtime, long now, CancellationToken cancellation)
    {
        long? since, until;
        lock (_gate) { since = _miningSince; until = _restRevision is null ? null : _restUntil; }
        var mining = runtime.Intent == RunIntent.Running && runtime.Execution == ExecutionState.Running;
        switch (RestPolicy.Evaluate(settings.RestEnabled, settings.RestEveryHours, mining, since, until, now))
        {
            case RestAction.StartRest:
                var paused = await _runtime.PauseAutomaticAsync(RunIntent.Resting, runtime.IntentRevision, cancellation);
                if (paused.Intent != RunIntent.Resting) return;
                lock (_gate)
                {
                    _restRevision = paused.IntentRevision;
                    _restUntil = now + (long)RestPolicy.RestDuration.TotalMilliseconds;
                }
                Publish("netbar_rest_started", "Mining rests for 5 minutes.");
                break;
            case RestAction.EndRest:
                bool failedOut;
                lock (_gate) failedOut = _resumeFailures >= MaxResumeFailures;
                if (!failedOut) await ResumeAsync(RunIntent.Resting, cancellation);
                break;
        }
    }

    async Task ResumeAsync(RunIntent pause, CancellationToken cancellation)
    {
        long revision;
        lock (_gate) revision = (pause == RunIntent.Yielded ? _yieldRevision : _restRevision) ?? -1;
        RuntimeSnapshot? resumed = null;
        Exception? failure = null;
        try { resumed = await _runtime.ResumeAutomaticAsync(pause, revision, cancellation); }
        catch (Exception error) when (error is not OperationCanceledException) { failure = error; }
        if (resumed is { Intent: RunIntent.Running } && resumed.Execution != ExecutionState.Failed)
        {
            lock (_gate)
            {
                if (pause == RunIntent.Yielded) { _yieldRevision = null; _clearSince = 0; }
                else _restRevision = null;
                _resumeFailures = 0;
                _miningSince = null;
            }
            Publish(pause == RunIntent.Yielded ? "netbar_resumed" : "netbar_rest_ended", "Mining resumes.");
            return;
        }
        int failures;
        lock (_gate)
        {
            failures = ++_resumeFailures;
            // Another full idle time passes before the next try.
            if (pause == RunIntent.Yielded) _clearSince = Math.Max(1, _now());
        }
        Publish(failures >= MaxResumeFailures ? "netbar_resume_exhausted" : "netbar_resume_failed",
            failures >= MaxResumeFailures
                ? $"Mining could not be resumed {failures} times in a row; it stays paused until it is started again."
                : "Mining could not be resumed: " + (failure is null ? resumed?.FaultCode ?? "resume_refused" : LanviTia.LogSanitizer.Redact(failure.Message, false)), true);
    }

    public async ValueTask DisposeAsync()
    {
        _stop?.Cancel();
        try { await _loop; } catch (OperationCanceledException) { }
        _stop?.Dispose();
    }
}

/// <summary>Netbar signals read from this machine: its processes, the last input and the GPUs' 3D load.</summary>
public sealed class HostProcessNetbarSignals : IHostNetbarSignals
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
    struct LastInput { public uint Size; public uint Stamp; }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetLastInputInfo(ref LastInput input);

    GpuUsageReader? _gpu;

    public bool AvoidRunning(ISet<string> avoidExeLower)
    {
        Process[] all;
        // A process list that cannot be read may hide a customer's game.
        try { all = Process.GetProcesses(); } catch { return true; }
        var found = false;
        foreach (var process in all)
            using (process)
            {
                if (found) continue;
                try { found = avoidExeLower.Contains(NetbarPolicy.NormExe(process.ProcessName + ".exe")); }
                catch { found = !NetbarRuntimePolicy.ProcessReadFailureIsBenign(() => process.HasExited); }
            }
        return found;
    }

    public double InputIdleSeconds()
    {
        // Without a desktop there is no keyboard or mouse to watch.
        if (!OperatingSystem.IsWindows()) return double.PositiveInfinity;
        var input = new LastInput { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<LastInput>() };
        return GetLastInputInfo(ref input) ? ((uint)Environment.TickCount - input.Stamp) / 1000.0 : 0;
    }

    public double? OtherGpu3dPercent(IReadOnlyCollection<int> ownedPids)
    {
        if (!OperatingSystem.IsWindows()) return null;
        _gpu ??= new GpuUsageReader();
        var sample = _gpu.Sample(new HashSet<int>(ownedPids));
        return sample.Readable ? sample.Max3d : null;
    }
}
