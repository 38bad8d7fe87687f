/*
 * Runs one helper launch plan until it exits or the timeout passes, collecting stdout and stderr
 * lines, and reports whether the stop was confirmed. If starting, waiting or stopping throws, the
 * execution is parked in a pending table and a background loop retries stop and dispose every
 * second until both succeed. Pending entries tagged with a bus block later runs for that same bus.
 * This means a write whose end was never confirmed can't be followed by another write on that bus.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanviTia;

namespace Torvovo.Control;

internal sealed record HostOcHelperResult(int? ExitCode, string Output, string Error, bool TimedOut, bool ExitConfirmed);

internal sealed class HostOcHelperProcessRunner
{
    private readonly Func<IMiningExecution> _create;
    private readonly Func<IMiningExecution, int?> _exitCode;
    private readonly Action<string, Exception>? _fault;
    /// <summary>
    /// Keyed by a rising sequence id; Writing holds the bus the parked run targeted, or null for
    /// runs that passed no bus.
    /// </summary>
    private readonly ConcurrentDictionary<long, (IMiningExecution Execution, int? Writing)> _pending = new();
    private long _sequence;

    internal HostOcHelperProcessRunner(Action<string, Exception>? fault = null)
        : this(
            () => new ProcessMiningExecution(fault),
            execution => (execution as ProcessMiningExecution)?.ExitCode,
            fault)
    {
    }

    internal HostOcHelperProcessRunner(
        Func<IMiningExecution> create,
        Func<IMiningExecution, int?> exitCode,
        Action<string, Exception>? fault = null)
    {
        _create = create;
        _exitCode = exitCode;
        _fault = fault;
    }

    internal bool HasPendingWrites => _pending.Values.Any(value => value.Writing is not null);
    internal bool HasPendingWrite(int bus) => _pending.Values.Any(value => value.Writing == bus);

    private void Report(string code, Exception error)
    {
        try { _fault?.Invoke(code, error); } catch { }
    }

    internal async Task<HostOcHelperResult> RunAsync(LaunchPlan plan, TimeSpan timeout, int? writeBus, Func<bool> current)
    {
        // An earlier unconfirmed write to this bus refuses the run before any process exists,
        // reporting exit not confirmed.
        if (writeBus is { } bus && HasPendingWrite(bus)) return new HostOcHelperResult(null, "", "oc_component_write_unconfirmed", false, false);
        // Nothing was started, so this result counts as exit confirmed.
        if (!current()) return new HostOcHelperResult(null, "", "cancelled", false, true);
        IMiningExecution execution = _create();
        var output = new StringBuilder();
        var error = new StringBuilder();
        var gate = new object();
        bool timedOut = false, stopped = false;
        int? exit = null;
        try
        {
            await execution.StartAsync(plan, (line, stderr) => { lock (gate) (stderr ? error : output).AppendLine(line); }, CancellationToken.None);
            Stopwatch wall = Stopwatch.StartNew();
            while (execution.IsAlive && wall.Elapsed < timeout) await Task.Delay(10);
            // Still alive here means the timeout was reached; StopAsync below ends it.
            timedOut = execution.IsAlive;
            exit = _exitCode(execution);
            await execution.StopAsync(CancellationToken.None);
            stopped = true;
        }
        catch (Exception ex)
        {
            Report("helper_exit_unconfirmed", ex);
        }
        finally
        {
            // stopped is true only once StopAsync returned; any earlier exception hands the
            // execution to the retry loop instead of disposing it.
            if (stopped) await execution.DisposeAsync();
            else
            {
                long id = Interlocked.Increment(ref _sequence);
                _pending[id] = (execution, writeBus);
                _ = DrainOwnedAsync(id, execution);
            }
        }
        // The lock keeps late output callbacks from appending while the text is read.
        lock (gate) return new HostOcHelperResult(exit, output.ToString(), error.ToString(), timedOut, stopped);
    }

    private async Task DrainOwnedAsync(long id, IMiningExecution execution)
    {
        for (; ; )
        {
            await Task.Delay(1000);
            // The entry is removed only after both stop and dispose succeed, so HasPendingWrite
            // stays true for that bus until then.
            try { await execution.StopAsync(CancellationToken.None); await execution.DisposeAsync(); _pending.TryRemove(id, out _); break; }
            catch (Exception ex) { Report("helper_cleanup_pending", ex); }
        }
    }
}
