namespace LanviTia;

/// <summary>
/// An overclock on trial: Pending holds the values under test, Previous the values a rollback
/// writes back. Saved before any driver write, so a crash resumes as a rollback.
/// </summary>
public sealed class OcTrialRecord
{
    public string Origin { get; set; } = OcTrialPolicy.OriginDevice;
    public DateTime StartedUtc { get; set; }
    public int Minutes { get; set; } = OcTrialPolicy.DefaultMinutes;
    public int GpuCountAtStart { get; set; }
    public List<GpuOcSetting> Pending { get; set; } = new();
    public List<GpuOcSetting> Previous { get; set; } = new();
    public bool RollbackPending { get; set; }
    public string RollbackReason { get; set; } = "";
    public bool EndedByUser { get; set; }
    public bool ResetToDefaults { get; set; }
}

/// <summary>One health sample of the rig, judged against a running trial or watch.</summary>
public sealed class OcHealthSignals
{
    public bool DriverReadable { get; set; }
    public int VisibleGpuCount { get; set; }
    public bool OffsetsMatchPending { get; set; } = true;
    public bool Mining { get; set; }
    public bool MinerRunning { get; set; }
    public int KernelRestartsSinceStart { get; set; }
    public double PartialZeroSeconds { get; set; }
    public double AllZeroSeconds { get; set; }
    public double ZeroAtHighPowerSeconds { get; set; }
    public double MaxTempC { get; set; }
    public IReadOnlyList<string> ZeroAtHighPowerSlots { get; set; } = [];
    public IReadOnlyList<string> PartialZeroSlots { get; set; } = [];
    public IReadOnlyList<int> StoppedGpuIndexes { get; set; } = [];
    public IReadOnlyList<int> MissingBuses { get; set; } = [];
    public IReadOnlyList<int> MismatchBuses { get; set; } = [];
    public IReadOnlyList<string> SuspectSlots { get; set; } = [];
}

public enum OcTrialVerdict { Continue, Commit, Rollback }

public sealed record OcTrialDecision(OcTrialVerdict Verdict, string ReasonEn = "", string ReasonZh = "")
{
    public static readonly OcTrialDecision Commit = new(OcTrialVerdict.Commit);
    public static readonly OcTrialDecision Continue = new(OcTrialVerdict.Continue);
    public static OcTrialDecision Rollback(string en, string zh) => new(OcTrialVerdict.Rollback, en ?? "", zh ?? "");
}

/// <summary>The domains one request sets on a bus.</summary>
public sealed record OcDomains(int Bus, bool Core, bool Mem, bool CoreLock, bool MemLock);

/// <summary>
/// What a new request does to a running trial: CarryOver holds the trial's domains the request
/// leaves alone (they stay on trial), ForgetFromKnownGood the domains it replaces.
/// </summary>
public sealed record OcTrialSupersede(List<GpuOcSetting> CarryOver, List<GpuOcSetting> ForgetFromKnownGood);

public static class OcTrialPolicy
{
    public const string OriginDevice = "local";
    public const int DefaultMinutes = 15;
    /// <summary>A card at zero hashrate counts as hung while it still draws this share of its own peak.</summary>
    public const double HighPowerShareOfPeak = 0.7;

    public static OcTrialRecord Start(IEnumerable<GpuOcSetting> pending, IEnumerable<GpuOcSetting> previous,
        int gpuCount, DateTime nowUtc, string origin, int minutes = DefaultMinutes) => new()
    {
        Origin = string.IsNullOrWhiteSpace(origin) ? OriginDevice : origin,
        StartedUtc = nowUtc,
        Minutes = minutes > 0 ? minutes : DefaultMinutes,
        GpuCountAtStart = gpuCount,
        Pending = pending.Select(g => g.Clone()).ToList(),
        Previous = previous.Select(g => g.Clone()).ToList()
    };

    /// <summary>
    /// Any sign of instability rolls back; the trial commits once it has mined for its Minutes
    /// and that much time has passed.
    /// </summary>
    public static OcTrialDecision Evaluate(OcTrialRecord trial, OcHealthSignals h, TimeSpan elapsed, double minedSeconds)
    {
        if (!h.DriverReadable)
            return OcTrialDecision.Rollback("GPU driver stopped responding", "显卡驱动读不到了(可能崩溃或被重置)");
        if (trial.GpuCountAtStart > 0 && h.VisibleGpuCount < trial.GpuCountAtStart)
            return OcTrialDecision.Rollback($"GPU dropped ({trial.GpuCountAtStart} → {h.VisibleGpuCount})",
                $"掉卡(原 {trial.GpuCountAtStart} 张,现在 {h.VisibleGpuCount} 张)");
        if (!h.OffsetsMatchPending)
            return OcTrialDecision.Rollback("driver reset the offsets", "驱动把频率偏移重置了(通常是崩溃后自动恢复)");
        if (h.KernelRestartsSinceStart > 0)
            return OcTrialDecision.Rollback("miner restarted during the trial", "试用期间挖矿内核重启了");
        if (h.MinerRunning && h.ZeroAtHighPowerSeconds >= 120.0)
            return OcTrialDecision.Rollback($"a GPU drew high power with zero hashrate for {h.ZeroAtHighPowerSeconds:0}s (compute hang)",
                $"有显卡满功耗却没有算力持续 {h.ZeroAtHighPowerSeconds:0} 秒(计算卡死)");
        if (h.Mining && h.PartialZeroSeconds >= 180.0)
            return OcTrialDecision.Rollback($"a GPU stayed at zero hashrate for {h.PartialZeroSeconds:0}s",
                $"有显卡算力归零持续 {h.PartialZeroSeconds:0} 秒(其它卡正常)");
        if (h.MaxTempC >= 90.0)
            return OcTrialDecision.Rollback($"overheating ({h.MaxTempC:0}°C)", $"过热({h.MaxTempC:0}℃)");
        double seconds = trial.Minutes * 60.0;
        return minedSeconds >= seconds && elapsed.TotalSeconds >= seconds ? OcTrialDecision.Commit : OcTrialDecision.Continue;
    }

    /// <summary>
    /// Known-good values with the passed domains laid over them, per bus. Returns new objects.
    /// </summary>
    public static List<GpuOcSetting> Merge(IEnumerable<GpuOcSetting>? knownGood, IEnumerable<GpuOcSetting>? passed)
    {
        var result = (knownGood ?? []).Select(g => g.Clone()).ToList();
        foreach (var p in passed ?? [])
        {
            var target = result.FirstOrDefault(g => g.Bus == p.Bus);
            if (target is null) { result.Add(p.Clone()); continue; }
            if (!string.IsNullOrWhiteSpace(p.Uuid)) target.Uuid = p.Uuid;
            if (!string.IsNullOrWhiteSpace(p.Name)) target.Name = p.Name;
            if (p.CoreSet) { target.CoreSet = true; target.CoreMHz = p.CoreMHz; }
            if (p.MemSet) { target.MemSet = true; target.MemMHz = p.MemMHz; }
            if (p.CoreLockSet) { target.CoreLockSet = true; target.CoreLockMHz = p.CoreLockMHz; target.CoreLockHasDefault = p.CoreLockHasDefault; }
            if (p.MemLockSet) { target.MemLockSet = true; target.MemLockMHz = p.MemLockMHz; target.MemLockHasDefault = p.MemLockHasDefault; }
        }
        return result;
    }

    /// <summary>
    /// The list without the domains the removed entries set on the same bus; an entry left with
    /// nothing set is dropped. Returns new objects.
    /// </summary>
    public static List<GpuOcSetting> RemoveDomains(IEnumerable<GpuOcSetting>? values, IEnumerable<GpuOcSetting>? removed)
    {
        var gone = (removed ?? []).ToArray();
        var result = new List<GpuOcSetting>();
        foreach (var v in values ?? [])
        {
            var c = v.Clone();
            foreach (var r in gone.Where(r => r.Bus == c.Bus))
            {
                if (r.CoreSet) { c.CoreSet = false; c.CoreMHz = 0; }
                if (r.MemSet) { c.MemSet = false; c.MemMHz = 0; }
                if (r.CoreLockSet) { c.CoreLockSet = false; c.CoreLockMHz = 0; }
                if (r.MemLockSet) { c.MemLockSet = false; c.MemLockMHz = 0; }
            }
            if (c.AnySet) result.Add(c);
        }
        return result;
    }

    /// <summary>Splits a running trial's domains by whether the new request sets them.</summary>
    public static OcTrialSupersede Supersede(OcTrialRecord trial, IEnumerable<OcDomains> requested)
    {
        var req = requested.ToArray();
        bool Has(int bus, Func<OcDomains, bool> domain) => req.Any(r => r.Bus == bus && domain(r));
        var carry = new List<GpuOcSetting>();
        var forget = new List<GpuOcSetting>();
        foreach (var p in trial.Pending)
        {
            var keep = p.Clone();
            var drop = new GpuOcSetting { Bus = p.Bus, Name = p.Name, Uuid = p.Uuid };
            if (p.CoreSet && Has(p.Bus, r => r.Core)) { keep.CoreSet = false; drop.CoreSet = true; drop.CoreMHz = p.CoreMHz; }
            if (p.MemSet && Has(p.Bus, r => r.Mem)) { keep.MemSet = false; drop.MemSet = true; drop.MemMHz = p.MemMHz; }
            if (p.CoreLockSet && Has(p.Bus, r => r.CoreLock)) { keep.CoreLockSet = false; drop.CoreLockSet = true; drop.CoreLockMHz = p.CoreLockMHz; }
            if (p.MemLockSet && Has(p.Bus, r => r.MemLock)) { keep.MemLockSet = false; drop.MemLockSet = true; drop.MemLockMHz = p.MemLockMHz; }
            if (keep.AnySet) carry.Add(keep);
            if (drop.AnySet) forget.Add(drop);
        }
        return new(carry, forget);
    }

    /// <summary>
    /// What a rollback writes: each card of Previous (Pending when there is none) with its set
    /// domains at their previous values, or at the driver default (0) when resetting to defaults.
    /// </summary>
    public static List<GpuOcSetting> RestoreTargets(OcTrialRecord trial, bool? defaults = null)
    {
        bool toDefault = defaults ?? trial.ResetToDefaults;
        var targets = new List<GpuOcSetting>();
        foreach (var p in trial.Pending)
        {
            var before = trial.Previous.FirstOrDefault(g => g.Bus == p.Bus);
            var t = new GpuOcSetting
            {
                Bus = p.Bus, Name = p.Name, Uuid = p.Uuid,
                CoreSet = p.CoreSet, MemSet = p.MemSet, CoreLockSet = p.CoreLockSet, MemLockSet = p.MemLockSet
            };
            if (!toDefault && before is not null)
            {
                if (before.CoreSet) t.CoreMHz = before.CoreMHz;
                if (before.MemSet) t.MemMHz = before.MemMHz;
                if (before.CoreLockSet) t.CoreLockMHz = before.CoreLockMHz;
                if (before.MemLockSet) t.MemLockMHz = before.MemLockMHz;
            }
            if (t.AnySet) targets.Add(t);
        }
        return targets;
    }

    /// <summary>Zero hashrate while drawing a high share of the card's own calibrated peak.</summary>
    public static bool IsZeroAtHighPower(double hashrate, double powerW, double peakW) =>
        hashrate <= 0 && peakW > 0 && double.IsFinite(powerW) && powerW >= peakW * HighPowerShareOfPeak;

    /// <summary>The kernel watchdog starting the miner again.</summary>
    public static bool IsKernelRelaunchLine(string? line) =>
        Has(line, "watchdog") && (Has(line, "relaunch") || Has(line, "restarting"));

    /// <summary>A kernel exit with a cause other than the clocks (pool, network, memory, user stop).</summary>
    public static bool IsNonOcKernelExitLine(string? line) =>
        (Has(line, "kernel exit") || Has(line, "miner exit")) && (Has(line, "pool") || Has(line, "network")
            || Has(line, "connection") || Has(line, "out of memory") || Has(line, "virtual memory") || Has(line, "stopped by user"));

    /// <summary>The wrapper restarting a miner it found wedged (no progress while still alive).</summary>
    public static bool IsWedgeRestartLine(string? line) =>
        (Has(line, "wedge") || Has(line, "stalled")) && Has(line, "restart");

    static bool Has(string? line, string word) => line?.Contains(word, StringComparison.OrdinalIgnoreCase) == true;
}
