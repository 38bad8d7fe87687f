namespace LanviTia;

/// <summary>What the miner output says went wrong in one kernel run.</summary>
internal enum KernelFaultClass
{
    None,
    Memory,
    GpuFault,
    Unsupported,
}

/// <summary>What to do about repeated kernel faults.</summary>
internal enum KernelFaultAction
{
    None,
    StopMemory,
    StopUnsupported,
    StopGpuFault,
}

/// <summary>Sorts a miner output line (or its catalog code) into a kernel fault class.</summary>
internal static class KernelFaultClassifier
{
    private static readonly string[] MemoryWords =
        ["out of memory", "cudaErrorMemoryAllocation", "CUDA_ERROR_OUT_OF_MEMORY", "failed to allocate",
         "not enough memory", "not enough gpu memory", "insufficient memory", "memory allocation failed"];
    private static readonly string[] UnsupportedWords =
        ["no kernel image is available", "CUDA_ERROR_NO_BINARY_FOR_GPU", "compute capability", "unsupported gpu",
         "gpu is not supported", "algorithm is not supported", "device not supported"];
    private static readonly string[] GpuFaultWords =
        ["illegal memory access", "unspecified launch failure", "CUDA_ERROR_LAUNCH_FAILED", "cudaErrorLaunchFailure",
         "fallen off the bus", "device lost", "device removed", "DXGI_ERROR_DEVICE", "launch timed out",
         "cudaErrorLaunchTimeout", "gpu has stopped responding", "gpu hung", "Xid"];

    internal static KernelFaultClass Classify(string? line, string? catalogCode = null)
    {
        var code = catalogCode ?? "";
        if (code.Contains("memory", StringComparison.OrdinalIgnoreCase) || code.Contains("oom", StringComparison.OrdinalIgnoreCase))
            return KernelFaultClass.Memory;
        if (code.Contains("unsupported", StringComparison.OrdinalIgnoreCase))
            return KernelFaultClass.Unsupported;
        if (code.Contains("gpu_fault", StringComparison.OrdinalIgnoreCase) || code.Contains("gpu_hang", StringComparison.OrdinalIgnoreCase))
            return KernelFaultClass.GpuFault;
        var text = line ?? "";
        // A hung GPU also fails allocations, so the fault words are checked first.
        if (GpuFaultWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase))) return KernelFaultClass.GpuFault;
        if (MemoryWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase))) return KernelFaultClass.Memory;
        if (UnsupportedWords.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase))) return KernelFaultClass.Unsupported;
        return KernelFaultClass.None;
    }
}

/// <summary>Where a miner line reached the kernel-fault watch from.</summary>
internal enum TriggerSource { LiveOutput }

/// <summary>One miner line for the kernel runs, with the catalog code it matched.</summary>
internal readonly record struct KernelRunTransition(string Line, TriggerSource Source, string? CatalogCode);

/// <summary>One finished kernel run: when it started and ended, its fault class and whether it hashed.</summary>
internal sealed record KernelRun(DateTime StartUtc, DateTime EndUtc, KernelFaultClass Class, bool Hashed);

/// <summary>
/// Splits the miner output into kernel runs at each automatic relaunch and keeps what each run
/// showed. Not thread-safe: callers hold their own lock.
/// </summary>
internal sealed class KernelRunTracker
{
    internal const int MaxRuns = 32;
    private readonly List<KernelRun> _runs = [];
    private DateTime _currentStartUtc = DateTime.MinValue;
    private bool _currentHashed;

    public IReadOnlyList<KernelRun> Runs => _runs;
    public KernelFaultClass CurrentClass { get; private set; }

    /// <summary>Forgets every run; a new run starts now.</summary>
    public void Reset(DateTime nowUtc)
    {
        _runs.Clear();
        _currentStartUtc = nowUtc;
        _currentHashed = false;
        CurrentClass = KernelFaultClass.None;
    }

    /// <summary>The kernel was relaunched: the current run ends now and a new one begins.</summary>
    public void NoteRelaunch(DateTime nowUtc)
    {
        _runs.Add(new KernelRun(_currentStartUtc, nowUtc, CurrentClass, _currentHashed));
        if (_runs.Count > MaxRuns) _runs.RemoveAt(0);
        _currentStartUtc = nowUtc;
        _currentHashed = false;
        CurrentClass = KernelFaultClass.None;
    }

    /// <summary>A classified line marks the current run; unclassified lines change nothing.</summary>
    public void NoteClass(KernelFaultClass faultClass)
    {
        if (faultClass != KernelFaultClass.None) CurrentClass = faultClass;
    }

    public void NoteHashrate() => _currentHashed = true;

    /// <summary>Reads one miner line; the window applies it to the runs (HandleKfTransition).</summary>
    public KernelRunTransition Observe(string line, TriggerSource source) =>
        new(line, source, ErrorCatalog.Match(line)?.Code);
}

/// <summary>
/// Decides when repeated kernel faults should stop mining, when a hung GPU is confirmed, and
/// how often the app may restart itself over backend silence.
/// </summary>
internal static class KernelFaultPolicy
{
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    internal const int StopAfterRuns = 3;
    internal const int GpuFaultConfirmRuns = 2;
    internal static readonly TimeSpan BackendSilence = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan AppRestartWindow = TimeSpan.FromHours(24);
    internal const int MaxAppRestarts = 3;

    /// <summary>The latest runs that ended within the window without hashing, newest first, all of one class.</summary>
    private static int FailedStreak(KernelRunTracker tracker, DateTime nowUtc, KernelFaultClass faultClass)
    {
        var streak = 0;
        for (var i = tracker.Runs.Count - 1; i >= 0; i--)
        {
            var run = tracker.Runs[i];
            if (nowUtc - run.EndUtc > Window || run.Hashed || run.Class != faultClass) break;
            streak++;
        }
        return streak;
    }

    internal static bool GpuFaultConfirmed(KernelRunTracker tracker, DateTime nowUtc)
        => FailedStreak(tracker, nowUtc, KernelFaultClass.GpuFault) >= GpuFaultConfirmRuns;

    /// <summary>
    /// Stops after three failed runs of one class in a row. A hung GPU stops mining only when an
    /// automatic reboot cannot recover it.
    /// </summary>
    internal static KernelFaultAction Decide(KernelRunTracker tracker, DateTime nowUtc, bool rebootAvailable)
    {
        if (tracker.Runs.Count == 0) return KernelFaultAction.None;
        var last = tracker.Runs[^1].Class;
        if (last == KernelFaultClass.None || FailedStreak(tracker, nowUtc, last) < StopAfterRuns) return KernelFaultAction.None;
        return last switch
        {
            KernelFaultClass.Memory => KernelFaultAction.StopMemory,
            KernelFaultClass.Unsupported => KernelFaultAction.StopUnsupported,
            KernelFaultClass.GpuFault when !rebootAvailable => KernelFaultAction.StopGpuFault,
            _ => KernelFaultAction.None,
        };
    }

    internal static bool BackendSilent(double secondsSinceOutput) => secondsSinceOutput >= BackendSilence.TotalSeconds;

    /// <summary>Restarts within the last 24 hours; future stamps (a clock set back) are dropped.</summary>
    internal static IEnumerable<DateTime> PruneAppRestarts(IEnumerable<DateTime>? restartsUtc, DateTime nowUtc)
        => (restartsUtc ?? []).Where(t => t <= nowUtc && nowUtc - t < AppRestartWindow).ToList();

    internal static bool AppRestartAllowed(IEnumerable<DateTime>? restartsUtc, DateTime nowUtc)
        => PruneAppRestarts(restartsUtc, nowUtc).Count() < MaxAppRestarts;
}
