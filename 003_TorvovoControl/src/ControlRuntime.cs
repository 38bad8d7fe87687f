/*
 * Keeps one mining process in line with a persisted run intent and publishes the combined state as
 * immutable snapshots. Each operation that changes state first takes the single-slot _serial
 * semaphore, checks disposal and, where given, an expected intent revision, then changes intent,
 * stops the miner or starts it. Every intent change becomes a numbered checkpoint that a
 * background loop writes through the persistence callback, retrying once a second after a failure.
 * Launches run on the thread pool and take _serial again only to publish their outcome. A
 * launch-operation counter, bumped by stops, restarts, new launches and disposal, lets a finished
 * launch see that it was superseded and drop its result.
 */
using System.Runtime.ExceptionServices;

namespace Torvovo.Control;

/// <summary>
/// Lock order: QueueIntent takes _saveGate while _serial is held, but the save loop never takes
/// _serial, so the two cannot wait on each other.
/// </summary>
public sealed class ControlRuntime : IAsyncDisposable
{
    readonly IMiningExecution _miner;
    /// <summary>
    /// Receives whole checkpoints; the two shorter constructors adapt narrower callbacks into this
    /// shape.
    /// </summary>
    readonly Func<RuntimeCheckpoint, CancellationToken, Task> _persistIntent;
    readonly Action<string, bool> _output;
    /// <summary>
    /// Optional sink for exceptions kept from escaping: subscriber errors, save failures and
    /// hardware restore failures; its own exceptions are swallowed at each call site.
    /// </summary>
    readonly Action<string, Exception>? _fault;
    /// <summary>
    /// Replaced through compare-exchange in Publish and RefreshPersistence, with Sequence one
    /// higher on each replacement.
    /// </summary>
    RuntimeSnapshot _snapshot;
    public event Action<RuntimeSnapshot>? Changed;
    /// <summary>
    /// Calls each subscriber separately so one that throws does not stop the rest; the failure is
    /// reported under runtime-subscriber.
    /// </summary>
    void Notify(RuntimeSnapshot snapshot)
    {
        if (Changed is not { } changed) return;
        foreach (var subscriber in changed.GetInvocationList().Cast<Action<RuntimeSnapshot>>())
            try { subscriber(snapshot); }
            catch (Exception failure) { try { _fault?.Invoke("runtime-subscriber", failure); } catch { } }
    }
    public RuntimeSnapshot Snapshot => Volatile.Read(in _snapshot);
    /// <summary>
    /// Last accepted launch plan, stored as a copy and copied again into each checkpoint and each
    /// launch.
    /// </summary>
    LaunchPlan? _plan;
    /// <summary>
    /// Set while the last save failed and cleared by the next successful one; snapshots prefer
    /// _executionFault, the fault of the latest Publish, over this.
    /// </summary>
    string? _persistenceFault;
    string? _executionFault;
    /// <summary>
    /// Holds only the newest unsaved checkpoint: QueueIntent overwrites it, so queuing revisions 5,
    /// 6 and 7 during one slow write leads to a single later write of 7.
    /// </summary>
    RuntimeCheckpoint? _pending;
    /// <summary>
    /// True while a save loop owns _pending; both are read and written only under _saveGate.
    /// </summary>
    bool _saving;
    /// <summary>
    /// Counts queued intents; equals _persistedRevision once the newest queued checkpoint has been
    /// written.
    /// </summary>
    long _intentRevision;
    long _persistedRevision;
    /// <summary>
    /// 0 until DisposeAsync swaps in 1; checked at the start of each operation.
    /// </summary>
    int _disposed;
    CancellationTokenSource? _launchCancellation;
    /// <summary>
    /// Latest launch or restart task; start and recovery calls join it while it is unfinished
    /// instead of launching twice.
    /// </summary>
    Task<RuntimeSnapshot>? _launchTask;
    /// <summary>
    /// Identifies the current launch; any bump makes an earlier launch or restart drop its outcome
    /// when it finishes.
    /// </summary>
    long _launchOperation;
    /// <summary>
    /// Read outside _serial when snapshots are built, so it is volatile.
    /// </summary>
    volatile bool _rebootPending;

    /// <summary>
    /// Adapts a callback that saves only the intent; revision and plan are dropped, the revision
    /// starts at 0 and no fault sink is set.
    /// </summary>
    public ControlRuntime(
        IMiningExecution miner,
        Func<RunIntent, CancellationToken, Task> persistIntent,
        Action<string, bool> output,
        RunIntent initialIntent = RunIntent.Stopped)
        : this(miner, (_, intent, cancellation) => persistIntent(intent, cancellation),
            output, initialIntent) { }

    /// <summary>
    /// Adapts a callback that saves revision and intent but not the launch plan.
    /// </summary>
    public ControlRuntime(
        IMiningExecution miner,
        Func<long, RunIntent, CancellationToken, Task> persistIntent,
        Action<string, bool> output,
        RunIntent initialIntent = RunIntent.Stopped,
        long initialRevision = 0,
        Action<string, Exception>? fault = null)
        : this(miner, (checkpoint, cancellation) =>
                persistIntent(checkpoint.Revision, checkpoint.Intent, cancellation),
            output, initialIntent, initialRevision, fault) { }

    public ControlRuntime(
        IMiningExecution miner,
        Func<RuntimeCheckpoint, CancellationToken, Task> persistCheckpoint,
        Action<string, bool> output,
        RunIntent initialIntent,
        long initialRevision,
        Action<string, Exception>? fault,
        LaunchPlan? initialPlan = null)
    {
        _miner = miner;
        _persistIntent = persistCheckpoint;
        _output = output;
        _fault = fault;
        _plan = CopyPlan(initialPlan);
        // A negative revision is raised to 0, and both counters start equal, so the loaded intent
        // counts as already saved.
        _intentRevision = _persistedRevision = Math.Max(0, initialRevision);
        // Running intent starts as Recovering with no process id; RecoverInitialAsync turns that
        // into a launch.
        _snapshot = new(0, initialIntent,
            initialIntent is RunIntent.Running ? ExecutionState.Recovering : ExecutionState.Idle, null, 0, null)
        { IntentRevision = _intentRevision, PersistedIntentRevision = _persistedRevision };
    }

    /// <summary>
    /// Copies the argument list and environment map so later changes to the caller's plan cannot
    /// alter what is stored or launched; other members come over through the record
    /// with-expression.
    /// </summary>
    static LaunchPlan? CopyPlan(LaunchPlan? plan) => plan is null ? null
        : plan with
        {
            Arguments = plan.Arguments.ToArray(),
            Environment = plan.Environment is null ? null
                : new Dictionary<string, string>(plan.Environment)
        };

    /// <summary>
    /// Builds the next snapshot from the given intent and state plus live values: the process id
    /// only while the miner is alive, the old launch generation unless one is given, and the save
    /// fault when no execution fault is passed. The compare-exchange loop retries if
    /// RefreshPersistence swapped the snapshot meanwhile, so neither update is lost.
    /// </summary>
    void Publish(RunIntent intent, ExecutionState execution, string? fault = null, long? generation = null)
    {
        // Stored first so RefreshPersistence keeps showing this fault; passing null clears an
        // earlier one.
        Volatile.Write(ref _executionFault, fault);
        RuntimeSnapshot current, next;
        do
        {
            current = Snapshot;
            next = new RuntimeSnapshot(current.Sequence + 1, intent, execution,
                _miner.IsAlive ? _miner.Pid : null, generation ?? current.LaunchGeneration,
                fault ?? Volatile.Read(ref _persistenceFault))
            {
                IntentRevision = Interlocked.Read(ref _intentRevision),
                PersistedIntentRevision = Interlocked.Read(ref _persistedRevision),
                RebootPending = _rebootPending
            };
        } while (!ReferenceEquals(Interlocked.CompareExchange(ref _snapshot, next, current), current));
        // Subscribers run once per successful swap, after the loop, never for a discarded attempt.
        Notify(next);
    }
    /// <summary>
    /// Bumps the sequence and updates only revisions, reboot flag and fault, keeping intent and
    /// execution as last published; the save loop uses it because it runs without _serial.
    /// </summary>
    void RefreshPersistence()
    {
        RuntimeSnapshot current, next;
        do
        {
            current = Snapshot;
            next = current with
            {
                Sequence = current.Sequence + 1,
                IntentRevision = Interlocked.Read(ref _intentRevision),
                PersistedIntentRevision = Interlocked.Read(ref _persistedRevision),
                RebootPending = _rebootPending,
                FaultCode = Volatile.Read(ref _executionFault) ?? Volatile.Read(ref _persistenceFault)
            };
        } while (!ReferenceEquals(Interlocked.CompareExchange(ref _snapshot, next, current), current));
        Notify(next);
    }
    /// <summary>
    /// Numbers the intent with the next revision and starts a save loop unless one runs. Because
    /// SaveLoopAsync clears _saving under this same lock, each checkpoint is either taken by the
    /// running loop or starts a new one.
    /// </summary>
    void QueueIntent(RunIntent intent)
    {
        lock (_saveGate)
        {
            _pending = new RuntimeCheckpoint(
                Interlocked.Increment(ref _intentRevision), intent, CopyPlan(_plan));
            if (!_saving)
            {
                _saving = true;
                _saveTask = Task.Run(SaveLoopAsync);
            }
        }
        // Done outside the lock so the new IntentRevision shows at once, before the write
        // completes.
        RefreshPersistence();
    }
    /// <summary>
    /// Writes pending checkpoints one at a time, with no cancellation token, until none remain.
    /// </summary>
    async Task SaveLoopAsync()
    {
        while (true)
        {
            RuntimeCheckpoint write;
            lock (_saveGate)
            {
                // Clearing _saving here, under the lock, is what lets the next QueueIntent start a
                // fresh loop.
                if (_pending is null) { _saving = false; break; }
                write = _pending;
                _pending = null;
            }
            try
            {
                await _persistIntent(write, CancellationToken.None);
                // Records the written revision, which may skip revisions that were overwritten
                // before being written.
                Interlocked.Exchange(ref _persistedRevision, write.Revision);
                Volatile.Write(ref _persistenceFault, null);
            }
            catch (Exception failure)
            {
                Volatile.Write(ref _persistenceFault, "run_intent_save_failed");
                try { _fault?.Invoke("save-run-intent", failure); } catch { }
                // Requeues the failed checkpoint only if no newer one replaced it and the runtime
                // is not disposed; after disposal the next pass finds nothing and the loop ends.
                lock (_saveGate)
                    if (_pending is null && Volatile.Read(ref _disposed) == 0) _pending = write;
                RefreshPersistence();
                await Task.Delay(1000);
                continue;
            }
            RefreshPersistence();
        }
    }

    /// <summary>
    /// Admits one operation at a time; methods release it before awaiting a launch because
    /// LaunchCoreAsync needs it again to publish.
    /// </summary>
    readonly SemaphoreSlim _serial = new(1, 1);
    readonly object _saveGate = new();
    /// <summary>
    /// Current save loop, replaced under _saveGate whenever a new loop starts.
    /// </summary>
    Task _saveTask = Task.CompletedTask;

    /// <summary>
    /// Waits up to timeout for the save loop running at call time and reports whether the newest
    /// queued intent is saved. While writes keep failing the loop retries until disposal, so the
    /// wait times out and the result is false; an intent queued after that loop ended also makes
    /// the revisions differ.
    /// </summary>
    public async Task<bool> FlushIntentAsync(TimeSpan timeout)
    {
        Task task;
        lock (_saveGate) task = _saveTask;
        try { await task.WaitAsync(timeout); }
        catch (TimeoutException) { return false; }
        return Interlocked.Read(ref _persistedRevision) == Interlocked.Read(ref _intentRevision);
    }
    public Task<RuntimeSnapshot> StartAsync(LaunchPlan plan, CancellationToken cancellation = default)
        => StartCoreAsync(plan, null, cancellation);
    /// <summary>
    /// Starts only if the intent revision still equals the one the caller last saw.
    /// </summary>
    public Task<RuntimeSnapshot> StartIfCurrentAsync(LaunchPlan plan, long expectedIntentRevision, CancellationToken cancellation = default)
        => StartCoreAsync(plan, expectedIntentRevision, cancellation);
    /// <summary>
    /// Returns the snapshot unchanged when disposed, on a stale revision, or when the miner already
    /// runs with Running intent, and throws once exiting. An unfinished launch under Running intent
    /// is joined; otherwise the plan is stored, Running queued and a new launch begun.
    /// </summary>
    async Task<RuntimeSnapshot> StartCoreAsync(LaunchPlan plan, long? expectedRevision, CancellationToken cancellation)
    {
        await _serial.WaitAsync(cancellation);
        Task<RuntimeSnapshot> launch;
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (expectedRevision is not null && Snapshot.IntentRevision != expectedRevision) return Snapshot;
            if (Snapshot.Intent == RunIntent.Exiting) throw new InvalidOperationException("runtime_exiting");
            if (_miner.IsAlive && Snapshot.Intent == RunIntent.Running) return Snapshot;
            if (_launchTask is { IsCompleted: false } && Snapshot.Intent == RunIntent.Running)
                launch = _launchTask;
            else
            {
                _plan = CopyPlan(plan);
                QueueIntent(RunIntent.Running);
                launch = BeginLaunchLocked(cancellation);
            }
        }
        finally { _serial.Release(); }
        // Awaited after release; holding _serial here would deadlock LaunchCoreAsync.
        return await launch;
    }
    /// <summary>
    /// Sets Running intent and Recovering state without launching; stale revisions and an exiting
    /// runtime change nothing.
    /// </summary>
    public async Task<RuntimeSnapshot> PrepareStartIfCurrentAsync(
        long expectedRevision, CancellationToken cancellation = default)
    {
        await _serial.WaitAsync(cancellation);
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (Snapshot.IntentRevision != expectedRevision || Snapshot.Intent == RunIntent.Exiting)
                return Snapshot;
            if (Snapshot.Intent != RunIntent.Running)
            {
                QueueIntent(RunIntent.Running);
                // QueueIntent raised the revision, so a follow-up restart must pass the revision
                // in the returned snapshot.
                Publish(RunIntent.Running, ExecutionState.Recovering);
            }
            return Snapshot;
        }
        finally { _serial.Release(); }
    }
    public Task<RuntimeSnapshot> RestartPreparedIfCurrentAsync(
        LaunchPlan plan, long expectedRevision, CancellationToken cancellation = default)
        => RestartPreparedIfCurrentAsync(plan, expectedRevision, null, null, cancellation);
    /// <summary>
    /// Replaces the miner with a new plan. Under _serial it checks Running intent, the revision and
    /// the optional stillCurrent callback, supersedes any launch and starts the stop without
    /// awaiting it. The restart task becomes _launchTask, so start and recovery calls made
    /// meanwhile can join it.
    /// </summary>
    internal async Task<RuntimeSnapshot> RestartPreparedIfCurrentAsync(
        LaunchPlan plan, long expectedRevision, Func<bool>? stillCurrent,
        Func<LaunchPlan, Action<string, bool>, CancellationToken, Task>? start,
        CancellationToken cancellation)
    {
        await _serial.WaitAsync(cancellation);
        Task<RuntimeSnapshot> waitForRestart;
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (Snapshot.Intent != RunIntent.Running || Snapshot.IntentRevision != expectedRevision)
                return Snapshot;
            if (stillCurrent?.Invoke() == false) return Snapshot;
            var operation = ++_launchOperation;
            _launchCancellation?.Cancel();
            var copied = CopyPlan(plan)!;
            var stop = _miner.StopAsync(CancellationToken.None);
            waitForRestart = _launchTask = CompleteRestartAsync(
                stop, copied, expectedRevision, operation, start, cancellation);
        }
        finally { _serial.Release(); }
        return await waitForRestart;
    }
    /// <summary>
    /// Waits for the stop outside _serial, then gives up, returning the snapshot, if the operation
    /// was bumped, intent or revision changed, or the runtime was disposed. A process still alive
    /// makes it throw IOException instead of launching. QueueIntent moves the revision past
    /// expectedRevision.
    /// </summary>
    async Task<RuntimeSnapshot> CompleteRestartAsync(
        Task stop, LaunchPlan plan, long expectedRevision, long operation,
        Func<LaunchPlan, Action<string, bool>, CancellationToken, Task>? start,
        CancellationToken cancellation)
    {
        // A stop failure propagates from here without changing any state.
        await stop;
        await _serial.WaitAsync(CancellationToken.None);
        Task<RuntimeSnapshot> waitForLaunch;
        try
        {
            if (Volatile.Read(ref _disposed) != 0 || operation != _launchOperation
                || Snapshot.Intent != RunIntent.Running
                || Snapshot.IntentRevision != expectedRevision) return Snapshot;
            if (_miner.IsAlive)
                throw new IOException("miner_stop_not_confirmed");
            _plan = plan;
            QueueIntent(RunIntent.Running);
            waitForLaunch = BeginLaunchLocked(cancellation, start);
        }
        finally { _serial.Release(); }
        return await waitForLaunch;
    }
    /// <summary>
    /// Launches the miner after construction when intent is Running and no process is alive.
    /// Without a plan it publishes Failed with launch_plan_missing instead of throwing. The intent
    /// is not requeued, so the loaded revision stays.
    /// </summary>
    public async Task<RuntimeSnapshot> RecoverInitialAsync(CancellationToken cancellation = default)
    {
        await _serial.WaitAsync(cancellation);
        Task<RuntimeSnapshot> task;
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (Snapshot.Intent != RunIntent.Running || _miner.IsAlive) return Snapshot;
            if (_plan is null)
            {
                Publish(RunIntent.Running, ExecutionState.Failed, "launch_plan_missing");
                return Snapshot;
            }
            task = _launchTask is { IsCompleted: false } ? _launchTask : BeginLaunchLocked(cancellation);
        }
        finally { _serial.Release(); }
        return await task;
    }
    /// <summary>
    /// Callers hold _serial. Cancels the previous launch, links a fresh token to the caller's,
    /// takes a new operation number and publishes Starting with the generation raised by one, e.g.
    /// 3 to 4. A missing plan throws after the cancel but before Starting is published.
    /// </summary>
    Task<RuntimeSnapshot> BeginLaunchLocked(
        CancellationToken cancellation,
        Func<LaunchPlan, Action<string, bool>, CancellationToken, Task>? start = null)
    {
        _rebootPending = false;
        _launchCancellation?.Cancel();
        _launchCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var launchCancellation = _launchCancellation.Token;
        var operation = ++_launchOperation;
        var plan = CopyPlan(_plan) ?? throw new InvalidOperationException("launch_plan_missing");
        Publish(RunIntent.Running, ExecutionState.Starting, generation: Snapshot.LaunchGeneration + 1);
        return _launchTask = Task.Run(() => LaunchCoreAsync(
            plan, operation, start ?? _miner.StartAsync, launchCancellation), CancellationToken.None);
    }
    /// <summary>
    /// WaitAsync ends the wait on cancellation even if the start delegate ignores its token. The
    /// outcome is published only if this launch is still current and intent is Running; otherwise
    /// any failure is dropped. For example, launch 5 finishing after a pause set the counter to 6
    /// leaves the pause's state untouched.
    /// </summary>
    async Task<RuntimeSnapshot> LaunchCoreAsync(
        LaunchPlan plan,
        long operation,
        Func<LaunchPlan, Action<string, bool>, CancellationToken, Task> start,
        CancellationToken cancellation)
    {
        Exception? failure = null;
        try
        {
            await start(plan, _output, cancellation).WaitAsync(cancellation);
        }
        catch (Exception exception) { failure = exception; }
        await _serial.WaitAsync(CancellationToken.None);
        try
        {
            if (operation != _launchOperation || Snapshot.Intent != RunIntent.Running)
                return Snapshot;
            if (failure is not null)
            {
                // Publishes Failed with a cancelled or failed code, then rethrows the original
                // exception with its stack trace.
                Publish(RunIntent.Running, ExecutionState.Failed,
                    failure is OperationCanceledException
                        ? "miner_start_cancelled" : "miner_start_failed");
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            // A start that returns without a live process leaves the state Recovering, not
            // Running.
            Publish(RunIntent.Running, _miner.IsAlive ? ExecutionState.Running : ExecutionState.Recovering);
            return Snapshot;
        }
        finally { _serial.Release(); }
    }
    public Task<RuntimeSnapshot> PauseAsync(RunIntent intent, CancellationToken cancellation = default)
        => PauseCoreAsync(intent, null, cancellation);
    public Task<RuntimeSnapshot> PauseAutomaticAsync(RunIntent intent, long expectedIntentRevision, CancellationToken cancellation = default)
        => PauseCoreAsync(intent, expectedIntentRevision, cancellation);
    /// <summary>
    /// Accepts 1 to 80 ASCII letters, digits, hyphens or underscores and stops with fault
    /// driver_diagnosis_ plus the code, e.g. x1 gives driver_diagnosis_x1;
    /// PauseForRebootIfCurrentAsync accepts a Stopped state only with such a fault.
    /// </summary>
    public Task<RuntimeSnapshot> PauseForDiagnosisIfCurrentAsync(long expectedRevision, string code, CancellationToken cancellation = default)
    {
        if (string.IsNullOrEmpty(code) || code.Length > 80 || code.Any(c =>
                !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("invalid_diagnosis_code");
        return PauseCoreAsync(RunIntent.Stopped, expectedRevision, cancellation, "driver_diagnosis_" + code);
    }
    /// <summary>
    /// Targets are Stopped, Yielded, Resting or Exiting. Once exiting, only Exiting passes. With a
    /// revision, it acts only on a match and when intent is Running, equal to the target, or
    /// Resting going to Yielded, never from Stopped or Exiting. Yielded and Resting are always
    /// refused from Stopped.
    /// </summary>
    async Task<RuntimeSnapshot> PauseCoreAsync(RunIntent intent, long? expectedRevision, CancellationToken cancellation, string? diagnosis = null)
    {
        if (intent is not RunIntent.Stopped and not RunIntent.Yielded and not RunIntent.Resting and not RunIntent.Exiting)
            throw new ArgumentOutOfRangeException(nameof(intent));
        long? recovery = null;
        var managed = _miner as HardwareManagedMiningExecution;
        await _serial.WaitAsync(cancellation);
        RuntimeSnapshot stopped;
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (Snapshot.Intent == RunIntent.Exiting && intent != RunIntent.Exiting) return Snapshot;
            if (expectedRevision is not null)
            {
                if (Snapshot.IntentRevision != expectedRevision) return Snapshot;
                if (!(Snapshot.Intent == RunIntent.Running || Snapshot.Intent == intent ||
                        (Snapshot.Intent == RunIntent.Resting && intent == RunIntent.Yielded)) ||
                        Snapshot.Intent is RunIntent.Stopped or RunIntent.Exiting)
                    return Snapshot;
            }
            if ((intent is RunIntent.Yielded or RunIntent.Resting) && Snapshot.Intent == RunIntent.Stopped)
                return Snapshot;
            // Supersedes any launch first, so a start finishing during the stop does not publish
            // over the pause.
            _launchOperation++;
            _launchCancellation?.Cancel();
            _rebootPending = false;
            // The new intent shows before the stop, with the old execution state and no execution
            // fault.
            Publish(intent, Snapshot.Execution);
            QueueIntent(intent);
            try
            {
                // A hardware-managed miner returns a recovery value used after _serial is
                // released; exiting uses the plain stop and skips restore.
                if (managed is not null && intent != RunIntent.Exiting)
                    recovery = await managed.StopProcessAsync(CancellationToken.None);
                else await _miner.StopAsync(CancellationToken.None);
            }
            catch { Publish(intent, ExecutionState.Failed, "miner_stop_failed"); throw; }
            Publish(intent, intent == RunIntent.Exiting ? ExecutionState.Exited : ExecutionState.Idle, diagnosis);
            stopped = Snapshot;
        }
        finally { _serial.Release(); }
        // Restore runs without _serial; its failure is reported to _fault and does not change the
        // returned snapshot.
        if (recovery is not null)
        {
            try { await managed!.RestoreStoppedHardwareAsync(recovery.Value); }
            catch (Exception failure) { try { _fault?.Invoke("hardware-restore-after-stop", failure); } catch { } }
        }
        return stopped;
    }
    public Task<RuntimeSnapshot> ResumeAsync(
        RunIntent expectedPause, CancellationToken cancellation = default)
        => ResumeCoreAsync(expectedPause, null, cancellation);
    public Task<RuntimeSnapshot> ResumeAutomaticAsync(
        RunIntent expectedPause, long expectedIntentRevision, CancellationToken cancellation = default)
        => ResumeCoreAsync(expectedPause, expectedIntentRevision, cancellation);
    public Task<RuntimeSnapshot> ResumePreparedAutomaticAsync(RunIntent expectedPause,
        long expectedIntentRevision, LaunchPlan plan, CancellationToken cancellation = default)
        => ResumeCoreAsync(expectedPause, expectedIntentRevision, cancellation, plan);
    /// <summary>
    /// Resumes only from the named pause intent, with a matching revision if given, and only while
    /// no process is alive; a prepared plan replaces the stored one, and no plan at all throws.
    /// </summary>
    async Task<RuntimeSnapshot> ResumeCoreAsync(
        RunIntent expectedPause, long? expectedRevision, CancellationToken cancellation,
        LaunchPlan? preparedPlan = null)
    {
        if (expectedPause is not (RunIntent.Yielded or RunIntent.Resting))
            throw new ArgumentOutOfRangeException(nameof(expectedPause));
        await _serial.WaitAsync(cancellation);
        Task<RuntimeSnapshot> launch;
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (Snapshot.Intent != expectedPause ||
                    (expectedRevision is not null && Snapshot.IntentRevision != expectedRevision))
                return Snapshot;
            if (_miner.IsAlive) return Snapshot;
            if (preparedPlan is not null) _plan = CopyPlan(preparedPlan);
            if (_plan is null) throw new InvalidOperationException("launch_plan_missing");
            QueueIntent(RunIntent.Running);
            launch = BeginLaunchLocked(cancellation);
        }
        finally { _serial.Release(); }
        return await launch;
    }
    /// <summary>
    /// Polls without waiting: if another operation holds _serial the snapshot is returned as is. A
    /// miner gone while the state said Running becomes Recovering with miner_exited; a live process
    /// with a new id is republished unchanged to record that id.
    /// </summary>
    public async Task<RuntimeSnapshot> ObserveAsync(CancellationToken cancellation = default)
    {
        if (!await _serial.WaitAsync(0, cancellation)) return Snapshot;
        try
        {
            if (Snapshot.Intent == RunIntent.Running && !_miner.IsAlive &&
                    Snapshot.Execution == ExecutionState.Running)
                Publish(RunIntent.Running, ExecutionState.Recovering, "miner_exited");
            else if (_miner.IsAlive && Snapshot.MinerPid != _miner.Pid)
                Publish(Snapshot.Intent, Snapshot.Execution, Snapshot.FaultCode);
            return Snapshot;
        }
        finally { _serial.Release(); }
    }
    /// <summary>
    /// Only the first call acts. Bumping the operation under _serial makes pending launches return
    /// without publishing; the miner is disposed last, outside _serial.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _serial.WaitAsync();
        try
        {
            _launchOperation++;
            _launchCancellation?.Cancel();
        }
        finally { _serial.Release(); }
        await _miner.DisposeAsync();
    }


    /// <summary>
    /// Stops the miner and publishes Exited, keeping intent and revision since nothing is queued.
    /// Refused while a reboot is pending, while exiting, on a stale revision, and for Yielded or
    /// Resting when a revision is given without allowPaused. A surviving process throws
    /// IOException.
    /// </summary>
    public async Task<RuntimeSnapshot> PrepareReplacementAsync(
        CancellationToken cancellation = default,
        long? expectedRevision = null,
        bool allowPaused = false)
    {
        await _serial.WaitAsync(cancellation);
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (_rebootPending) return Snapshot;
            if (expectedRevision is not null && Snapshot.IntentRevision != expectedRevision) return Snapshot;
            if (Snapshot.Intent == RunIntent.Exiting || (expectedRevision is not null && !allowPaused
                    && Snapshot.Intent is RunIntent.Yielded or RunIntent.Resting))
                return Snapshot;
            _launchOperation++;
            _launchCancellation?.Cancel();
            await _miner.StopAsync(CancellationToken.None);
            if (_miner.IsAlive)
                throw new IOException("miner_stop_not_confirmed");
            Publish(Snapshot.Intent, ExecutionState.Exited);
            return Snapshot;
        }
        finally { _serial.Release(); }
    }

    /// <summary>
    /// Acts on a matching revision when intent is Running, or Stopped with a driver_diagnosis_
    /// fault. It publishes Stopped with reboot_pending but queues Running, so saved and published
    /// intents differ from here, and the revision rises by one, which
    /// ResumeAfterRebootCancelledAsync must be given.
    /// </summary>
    public async Task<RuntimeSnapshot> PauseForRebootIfCurrentAsync(
        long expectedRevision, CancellationToken cancellation = default)
    {
        await _serial.WaitAsync(cancellation);
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (Snapshot.IntentRevision != expectedRevision ||
                    (Snapshot.Intent != RunIntent.Running &&
                    (Snapshot.Intent != RunIntent.Stopped ||
                    !(Snapshot.FaultCode?.StartsWith("driver_diagnosis_", StringComparison.Ordinal) ?? false))))
                return Snapshot;
            _launchOperation++;
            _launchCancellation?.Cancel();
            _rebootPending = true;
            Publish(RunIntent.Stopped, Snapshot.Execution, "reboot_pending");
            QueueIntent(RunIntent.Running);
            try { await _miner.StopAsync(CancellationToken.None); }
            catch { Publish(RunIntent.Stopped, ExecutionState.Failed, "miner_stop_failed"); throw; }
            Publish(RunIntent.Stopped, ExecutionState.Idle, "reboot_pending");
            return Snapshot;
        }
        finally { _serial.Release(); }
    }

    /// <summary>
    /// Requires the reboot flag, Stopped intent, the revision returned by the reboot pause and no
    /// live process, then clears the flag, queues Running and launches with the stored or prepared
    /// plan.
    /// </summary>
    public async Task<RuntimeSnapshot> ResumeAfterRebootCancelledAsync(
        long expectedRevision, CancellationToken cancellation = default, LaunchPlan? preparedPlan = null)
    {
        await _serial.WaitAsync(cancellation);
        Task<RuntimeSnapshot> launch;
        try
        {
            if (Volatile.Read(ref _disposed) != 0) return Snapshot;
            if (!_rebootPending || Snapshot.Intent != RunIntent.Stopped
                    || Snapshot.IntentRevision != expectedRevision)
                return Snapshot;
            if (_miner.IsAlive) return Snapshot;
            if (preparedPlan is not null) _plan = CopyPlan(preparedPlan);
            if (_plan is null) throw new InvalidOperationException("launch_plan_missing");
            _rebootPending = false;
            QueueIntent(RunIntent.Running);
            launch = BeginLaunchLocked(cancellation);
        }
        finally { _serial.Release(); }
        return await launch;
    }
}
