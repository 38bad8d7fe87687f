using System.Diagnostics;
using System.Text;

namespace Torvovo.Control;

/// <summary>
/// Runs a launch plan as a child process, hands each output line to its callback and keeps the
/// exit code. The process is held in a kill-on-close job where the system has job objects.
/// </summary>
public sealed class ProcessMiningExecution(Action<string, Exception>? fault = null) : IMiningExecution
{
    private readonly object _gate = new();
    private Process? _process;
    private JobObjectGuard? _job;
    private int _disposed;

    public int? Pid
    {
        get { lock (_gate) return Alive(_process) ? _process!.Id : null; }
    }

    public bool IsAlive
    {
        get { lock (_gate) return Alive(_process); }
    }

    /// <summary>The last process's exit code; null before a start and while it runs.</summary>
    public int? ExitCode
    {
        get
        {
            lock (_gate)
            {
                try { return _process is { HasExited: true } ? _process.ExitCode : null; }
                catch (InvalidOperationException) { return null; }
            }
        }
    }

    private static bool Alive(Process? process)
    {
        try { return process is { HasExited: false }; }
        catch (InvalidOperationException) { return false; }
    }

    public async Task StartAsync(LaunchPlan plan, Action<string, bool> output, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        cancellation.ThrowIfCancellationRequested();
        if (IsAlive) throw new InvalidOperationException("process_already_running");
        // The previous run's process is released before a new one is started.
        await StopAsync(cancellation);
        var start = new ProcessStartInfo(plan.Executable)
        {
            WorkingDirectory = plan.WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in plan.Arguments) start.ArgumentList.Add(argument);
        if (plan.Environment is not null)
            foreach (var (key, value) in plan.Environment) start.Environment[key] = value;
        var process = new Process { StartInfo = start };
        void Line(string? line, bool error)
        {
            if (line is null) return;
            try { output(line, error); }
            catch (Exception failure) { try { fault?.Invoke("process-output", failure); } catch { } }
        }
        process.OutputDataReceived += (_, e) => Line(e.Data, false);
        process.ErrorDataReceived += (_, e) => Line(e.Data, true);
        try
        {
            if (!ProcessStartEvidence.Start(process)) throw new IOException("process_start_failed");
        }
        catch { process.Dispose(); throw; }
        var job = new JobObjectGuard();
        if (!job.AssignProcess(process)) { job.Dispose(); job = null; }
        Process? previous;
        lock (_gate) { previous = _process; _process = process; _job = job; }
        previous?.Dispose();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public async Task StopAsync(CancellationToken cancellation)
    {
        Process? process;
        lock (_gate) process = _process;
        if (process is null) return;
        if (Alive(process))
        {
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            await process.WaitForExitAsync(cancellation);
        }
        else await process.WaitForExitAsync(cancellation);
        JobObjectGuard? job;
        lock (_gate)
        {
            // The exited process stays held so its exit code can still be read.
            job = _job;
            _job = null;
        }
        job?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { await StopAsync(CancellationToken.None); }
        finally
        {
            Process? process;
            lock (_gate) { process = _process; _process = null; }
            process?.Dispose();
        }
    }
}
