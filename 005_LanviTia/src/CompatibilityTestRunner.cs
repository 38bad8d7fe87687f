using System.Diagnostics;
using System.Text;

namespace LanviTia;

/// <summary>
/// Runs one miner-vs-pool compatibility candidate in its own process: redirects
/// stdout+stderr, enforces a wall timeout, and classifies the result.
///
/// The output is collected live and the run is cut short as soon as the candidate has been proven —
/// a kernel launch followed by an accepted share — or once the kernel phase has elapsed after the
/// launch. The kernel-phase clock starts at the kernel launch, and a separate startup budget fails
/// fast when the kernel will not launch at all.
/// </summary>
internal static class CompatibilityTestRunner
{
    /// <summary>How long a kernel is given to prove itself once it has launched.</summary>
    internal static readonly TimeSpan KernelPhase = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Budget for everything before the first kernel launch. A run that cannot get that far fails
    /// fast instead of waiting out a candidate's whole kernel-phase window.
    /// </summary>
    internal static readonly TimeSpan StartupBudget = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Extra grace added on top of startup budget and kernel phase for the backstop deadline.
    /// </summary>
    internal static readonly TimeSpan BackstopMargin = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The backstop deadline, in whole seconds: startup budget plus kernel phase plus the margin.
    /// </summary>
    internal static readonly int WrapperBackstopSeconds =
        BackstopSecondsFor(StartupBudget, KernelPhase, BackstopMargin);

    /// <summary>Outer bailout, strictly AFTER the backstop deadline.</summary>
    internal static readonly TimeSpan OuterTimeout = TimeSpan.FromSeconds(WrapperBackstopSeconds + 15);

    /// <summary>
    /// The backstop deadline, in whole seconds: the startup allowance, then the kernel phase, then a
    /// margin. Ceiling rounding: a backstop must never cut a run EARLIER than the spans it covers.
    /// </summary>
    internal static int BackstopSecondsFor(TimeSpan startupBudget, TimeSpan kernelPhase, TimeSpan margin) =>
        (int)Math.Ceiling((startupBudget + kernelPhase + margin).TotalSeconds);

    /// <summary>Minimum spacing between the starts of two consecutive batch members.</summary>
    internal static readonly TimeSpan BatchStartSpacing = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Prefix of the output line that marks the kernel launch.
    /// </summary>
    internal const string KernelLaunchMarker = "worker: ";

    /// <summary>
    /// Leading whitespace is ignored, but the marker is matched case-sensitively.
    /// </summary>
    internal static bool IsKernelLaunchLine(string? line) =>
        line is not null && line.TrimStart().StartsWith(KernelLaunchMarker, StringComparison.Ordinal);

    /// <summary>
    /// How long to wait before the next batch member may start, given how long ago the previous one
    /// started: whatever is left of the spacing window. Zero when the window has already elapsed.
    /// </summary>
    internal static TimeSpan BatchWaitBeforeNext(TimeSpan sinceLastStart)
    {
        var remaining = BatchStartSpacing - sinceLastStart;
        // Clamped so a long gap never yields a negative wait; for example 30s since the last start
        // leaves 60s, and 120s leaves zero.
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// The decision timing, as a pure state machine: it owns no streams and no process. The caller
    /// feeds output lines into Observe under one lock and polls ShouldStop once per tick. The kernel
    /// window starts at the kernel launch, not at the process start.
    /// </summary>
    internal sealed class Watch
    {
        private readonly TimeSpan _kernelPhase;
        private readonly TimeSpan _startupBudget;
        private TimeSpan? _kernelStartedAt;
        private bool _shareAccepted;

        /// <summary>
        /// No startup budget, so before a launch it never stops on its own.
        /// </summary>
        internal Watch(TimeSpan kernelPhase) : this(kernelPhase, Timeout.InfiniteTimeSpan) { }

        internal Watch(TimeSpan kernelPhase, TimeSpan startupBudget)
        {
            _kernelPhase = kernelPhase;
            _startupBudget = startupBudget;
        }

        internal bool KernelStarted => _kernelStartedAt.HasValue;

        /// <summary>True when no kernel has been seen and the startup budget is spent.</summary>
        internal bool StartupTimedOut(TimeSpan now) =>
            _kernelStartedAt is null && _startupBudget != Timeout.InfiniteTimeSpan && now >= _startupBudget;

        /// <summary>
        /// Folds one stdout or stderr line into the timing. Only the first kernel launch starts the
        /// clock, and an accepted share only counts after a kernel launch.
        /// </summary>
        internal void Observe(string? line, TimeSpan now)
        {
            if (line is null) return;
            // Only the first launch line starts the clock; later launches are not checked for
            // shares either because of the return.
            if (_kernelStartedAt is null && IsKernelLaunchLine(line))
            {
                _kernelStartedAt = now;
                return;
            }
            // A share line before any launch is ignored, so it cannot prove the candidate.
            if (_kernelStartedAt is not null && line.Contains("share accepted", StringComparison.OrdinalIgnoreCase))
                _shareAccepted = true;
        }

        /// <summary>
        /// True once the candidate has an accepted share or its kernel phase has elapsed; before the
        /// first launch, only when the startup budget is spent.
        /// </summary>
        internal bool ShouldStop(TimeSpan now) =>
            _kernelStartedAt is { } started
                ? _shareAccepted || now - started >= _kernelPhase
                : StartupTimedOut(now);
    }

    internal static TestResult Run(ProcessStartInfo psi, TimeSpan kernelPhase, TimeSpan startupBudget,
        TimeSpan outerTimeout, Func<string, int, TestResult> classify)
    {
        // Async line events require redirected streams, and redirection requires UseShellExecute
        // to be false.
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        var output = new StringBuilder();
        var watch = new Watch(kernelPhase, startupBudget);
        var clock = Stopwatch.StartNew();
        // Output is drained asynchronously so the polling loop below can take its timing decisions
        // while the candidate is still writing. The lock serialises watch + buffer between the
        // event threads, the polling loop and classify.
        void Observe(string? data)
        {
            if (data is null) return;
            lock (output)
            {
                output.Append(data).Append('\n');
                // Timestamps are taken inside the lock so that ShouldStop sees the same ordering
                // as the buffer.
                watch.Observe(data, clock.Elapsed);
            }
        }
        using var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => Observe(e.Data);
        process.ErrorDataReceived += (_, e) => Observe(e.Data);
        if (!process.Start())
            return new TestResult("start-failed", -1, "Process.Start returned false");
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var earlyStop = false;
        // Polled every 200ms, so a stop or the outer timeout can lag by up to one tick.
        while (!process.WaitForExit(200))
        {
            bool stopNow;
            lock (output) stopNow = watch.ShouldStop(clock.Elapsed);
            if (stopNow)
            {
                earlyStop = true;
                try { process.Kill(entireProcessTree: true); }
                catch { /* already exited */ }
                break;
            }
            // Outer timeout is checked after ShouldStop, so a due early stop takes priority on the
            // same tick.
            if (clock.Elapsed >= outerTimeout)
            {
                try { process.Kill(entireProcessTree: true); }
                catch { /* already exited */ }
                return new TestResult("timeout", -1,
                    $"Connectivity test did not finish within {(int)outerTimeout.TotalSeconds}s");
            }
        }
        // A grandchild can hold the inherited stdout/stderr pipes open, so the wait for the
        // output to finish is bounded.
        using (var graceCts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            // The wait also flushes the remaining async output events; the 5s cap covers a
            // grandchild that holds the pipe open.
            try { process.WaitForExitAsync(graceCts.Token).GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { }
        }
        string outputText;
        bool kernelStarted;
        lock (output)
        {
            outputText = output.ToString();
            kernelStarted = watch.KernelStarted;
        }
        // An early-stopped process was killed by us, so its exit code means nothing and 0 is
        // reported.
        var exitCode = earlyStop ? 0 : SafeExitCode(process);
        if (earlyStop && !kernelStarted)
        {
            // The stop fired while the kernel had still not launched, so there is no attempt
            // to judge -- this is a startup failure, distinct from candidate-failed.
            var evidence = LastEvidence(outputText);
            var detail = $"startup checks did not finish within {(int)startupBudget.TotalSeconds}s";
            return new TestResult("kernel-not-started", exitCode,
                evidence.Length > 0 ? detail + ": " + evidence : detail);
        }
        var r = classify(outputText, exitCode);
        // A failed or unclear run whose kernel never launched is reported as its own verdict
        // rather than as a failed candidate.
        if (!kernelStarted && (r.Status == "failed" || r.Status == "no-clear-signal"))
            return new TestResult("kernel-not-started", exitCode, LastEvidence(outputText));
        return r;
    }

    private static int SafeExitCode(Process process)
    {
        try { return process.HasExited ? process.ExitCode : -1; }
        catch { return -1; }
    }

    internal static string LastEvidence(string output)
    {
        var lines = output.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        var last = lines.Length > 0 ? lines[^1].Trim() : "";
        // Gives the last non-empty line, cut to 160 characters; empty output gives "".
        return last.Length > 160 ? last[..160] : last;
    }
}
