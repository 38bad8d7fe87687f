using System;
using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// Wraps a miner execution with hardware OC handling: prepares before start, applies after
/// start, restores after stop, and watches mining health every 15 s while running.
/// </summary>
public sealed class HardwareManagedMiningExecution : IMiningExecution, IAsyncDisposable
{
    private readonly IMiningExecution _inner;
    private readonly HostOcExecutionService _hardware;
    private readonly Func<CancellationToken, Task<CloudOcProfile>> _cloudProfile;
    private readonly Func<OcHealthSignals> _readMiningHealth;
    private readonly Action<HostRunEvent>? _publish;
    private readonly Func<CancellationToken, Task<bool>>? _beforeStart;
    private readonly Func<bool>? _isIdle;
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _healthLoop;
    private long _operation;
    private volatile bool _prepared;
    private int _disposed;

    public HardwareManagedMiningExecution(
        IMiningExecution inner,
        HostOcExecutionService hardware,
        Func<CancellationToken, Task<CloudOcProfile>> cloudProfile,
        Func<OcHealthSignals> readMiningHealth,
        Action<HostRunEvent>? publish = null,
        Func<CancellationToken, Task<bool>>? beforeStart = null,
        Func<bool>? isIdle = null)
    {
        _inner = inner;
        _hardware = hardware;
        _cloudProfile = cloudProfile;
        _readMiningHealth = readMiningHealth;
        _publish = publish;
        _beforeStart = beforeStart;
        _isIdle = isIdle;
    }

    public int? Pid => _inner.Pid;
    public bool IsAlive => _inner.IsAlive;

    public Task StartAsync(LaunchPlan plan, Action<string, bool> output, CancellationToken cancellation)
        => StartAsync(plan, output, cancellation, null);

    internal async Task StartAsync(LaunchPlan plan, Action<string, bool> output,
        CancellationToken cancellation, ConfirmedCloudOcApply? cloudApply)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Each start or stop bumps this counter, so Current() turns false as soon as a later start
        // or stop begins, or this start's token is cancelled.
        long operation = Interlocked.Increment(ref _operation);
        bool Current() => operation == Interlocked.Read(ref _operation) && !cancellation.IsCancellationRequested;
        if (plan.Mining is not null)
            _hardware.SetMiningSelection(plan.Mining.Coin, plan.Mining.Miner);
        if (_beforeStart is not null && !await _beforeStart(cancellation))
            throw new OperationCanceledException(cancellation);
        // A confirmed cloud profile is reused only while it still reports itself current;
        // otherwise a fresh profile is fetched through the supplied callback.
        await _hardware.PrepareForStartAsync(
            ct => cloudApply?.IsCurrent() == true
                ? Task.FromResult(cloudApply.Profile)
                : _cloudProfile(ct),
            Current,
            cancellation, _prepared);
        if (!Current())
            throw new OperationCanceledException(cancellation);
        // Current() is checked before and after the process start, so a stop that arrives during
        // either await aborts this start instead of letting it continue.
        await _inner.StartAsync(plan, output, cancellation);
        if (!Current())
            throw new OperationCanceledException(cancellation);
        // The health monitor only touches hardware once this flag is set, which happens only after
        // the process has started under a still-current operation.
        _prepared = true;
        if (Current() && _inner.IsAlive)
            await _hardware.ApplyAfterStartAsync(() => Current() && _inner.IsAlive, cancellation);
    }

    /// <summary>Starts the periodic health monitor once.</summary>
    internal void StartHealthMonitor() => _healthLoop ??= MonitorAsync();

    public async Task StopAsync(CancellationToken cancellation)
    {
        long operation = await StopProcessAsync(cancellation);
        // The restore predicate is re-read when the restore runs, so a later start
        // is not overwritten once the process has become alive again.
        await RestoreStoppedHardwareAsync(operation);
    }

    /// <summary>
    /// Revokes the prepared state and the current run before asking the process to stop,
    /// and fails if the process is still alive afterwards.
    /// </summary>
    internal async Task<long> StopProcessAsync(CancellationToken cancellation)
    {
        // Clearing the flag and bumping the operation before the process stops makes any in-flight
        // start or monitor tick see Current() as false.
        _prepared = false;
        long operation = Interlocked.Increment(ref _operation);
        _hardware.InvalidateRun();
        await _inner.StopAsync(cancellation);
        // Throwing here means StopAsync never reaches the restore, so hardware is never restored
        // while the process is still alive.
        if (_inner.IsAlive)
            throw new System.IO.IOException("miner_stop_not_confirmed");
        return operation;
    }

    /// <summary>
    /// Restores hardware after a stop while the given operation is still the latest one and
    /// the process is not alive.
    /// </summary>
    internal Task RestoreStoppedHardwareAsync(long operation)
        => _hardware.RestoreAfterStopAsync(
            () => operation == Interlocked.Read(ref _operation) && !_inner.IsAlive,
            CancellationToken.None);

    private async Task MonitorAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        try
        {
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
            {
                // The generation is captured per tick, so a start or stop during any of the three
                // calls below makes Current() false for the rest of the tick.
                long generation = Interlocked.Read(ref _operation);
                bool Current() => generation == Interlocked.Read(ref _operation)
                                  && _prepared && _inner.IsAlive;
                try
                {
                    if (_prepared && _inner.IsAlive)
                    {
                        await _hardware.SampleMiningDefaultsAsync(Current, _lifetime.Token);
                        await _hardware.ObserveHealthAsync(_readMiningHealth(), Current, _lifetime.Token);
                        await _hardware.DefendPowerFanAsync(Current, _lifetime.Token);
                    }
                    else await RetryIdleHardwareRecoveryAsync(_lifetime.Token);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    // Only cancellation from disposal ends the loop; any other exception,
                    // including a cancellation from elsewhere, is reported and the next tick still
                    // runs.
                    return;
                }
                catch (Exception error)
                {
                    try
                    {
                        // Only the exception type name is published, not its message.
                        _publish?.Invoke(new HostRunEvent("oc", "monitor_failed",
                            new { type = error.GetType().Name }, true));
                    }
                    catch
                    {
                        // Monitoring/event persistence must never revoke process ownership.
                    }
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
    }


    /// <summary>
    /// Retries a pending hardware recovery while the execution is idle. The captured operation
    /// must still be the latest one; a stop or start in the meantime cancels the retry.
    /// </summary>
    internal Task RetryIdleHardwareRecoveryAsync(CancellationToken cancellation)
    {
        long generation = Interlocked.Read(ref _operation);
        bool Idle() => generation == Interlocked.Read(ref _operation)
                       && !_prepared && !_inner.IsAlive && (_isIdle?.Invoke() ?? true);
        // Idle is passed on as well, so the restore can re-check it and give up if a start or stop
        // happens in the meantime.
        return _hardware.Snapshot.RecoveryPending && Idle()
            ? _hardware.RestoreAfterStopAsync(Idle, cancellation)
            : Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // The monitor is cancelled and awaited before the stop, so no tick can touch hardware
        // while it is being restored.
        _lifetime.Cancel();
        if (_healthLoop is not null)
        {
            try { await _healthLoop; }
            catch (OperationCanceledException) { }
        }
        try { await StopAsync(CancellationToken.None); }
        finally
        {
            // Runs even when StopAsync throws, for example because the stop was not confirmed.
            await _inner.DisposeAsync();
            _lifetime.Dispose();
        }
    }
}
