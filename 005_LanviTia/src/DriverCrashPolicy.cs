/*
 * Pure decision logic for rebooting after an apparent GPU driver crash during mining. The caller
 * gathers flat facts into DriverCrashInputs, and Evaluate returns a verdict without touching the
 * system. The helpers derive those facts: ZeroSeconds, wake and boot detection, netbar presence,
 * and reboot-history pruning. Evidence comes from two sources. Event-log entries are checked by
 * IsDriverCrashEvent and EventTimeCounts. Device listings are parsed by ParseAdapters and compared
 * against an AdapterBaseline in AdapterEvidence.
 */
namespace LanviTia;

/// <summary>驱动类挖矿中断：纯策略层。输入扁平，输出判决，不碰系统，读取系统出错也按保持原状处理。</summary>
public sealed class DriverCrashInputs
{
    public bool Enabled { get; init; }
    public bool UserWantsMining { get; init; }
    public double? SecondsSinceKernelGaveUp { get; init; }
    public bool NetbarYielded { get; init; }
    public bool SuppressedByCancel { get; init; }
    public bool HadPositiveHashrate { get; init; }
    public double ActiveSeconds { get; init; }
    public double ZeroSeconds { get; init; }
    public bool? DriverEvidence { get; init; }
    public DateTime NowUtc { get; init; }
    public double UptimeSeconds { get; init; }
    public bool BootBlocked { get; init; }
    public bool NetbarMode { get; init; }
    public bool? NetbarSomeonePresent { get; init; }

    /// <summary>最近几次重启的时间，仅用于停重启环；不是预测重启的依据。</summary>
    public IReadOnlyList<DateTime> RecentRebootsUtc { get; init; } = Array.Empty<DateTime>();

    /// <summary>
    /// 内核自己报告了显卡访问故障。它可顶替"曾有正算力"和驱动证据两项，其余硬门照常，见
    /// <see cref="DriverCrashPolicy.Evaluate"/>。
    /// </summary>
    public bool KernelGpuFault { get; init; }
}

public enum DriverCrashVerdict { None, NeedEvidence, LoopLimited, TooSoonAfterBoot, WaitForIdle, Reboot }

public static class DriverCrashPolicy
{
    public static readonly TimeSpan LoopWindow = TimeSpan.FromHours(6);
    public static readonly TimeSpan EvidencePollInterval = TimeSpan.FromSeconds(30);

    /// <summary>这些硬门全部通过才重启。顺序：先开关 → 开机拦截 → 用户意图 → 出力评估 → 内核放弃窗口 → 算力归零时长 → 驱动证据 → 重启环 → 刚开机 → 网吧空闲。</summary>
    public const double ZeroSecondsRequired = 180, WarmupSeconds = 180, KernelGaveUpWatchSeconds = 900, MinUptimeSeconds = 1200;
    public const int MaxRebootsInWindow = 3;
    public const int DisabledByUserCode = 22;

    /// <summary>
    /// Gates are written as !(x &gt;= limit), so a NaN input fails the gate and yields None instead
    /// of slipping through.
    /// </summary>
    public static DriverCrashVerdict Evaluate(DriverCrashInputs s)
    {
        if (!s.Enabled || s.SuppressedByCancel) return DriverCrashVerdict.None;
        if (s.BootBlocked) return DriverCrashVerdict.None;
        if (!s.UserWantsMining || s.NetbarYielded || !(s.ActiveSeconds >= WarmupSeconds)
            || (!s.HadPositiveHashrate && !s.KernelGpuFault)) return DriverCrashVerdict.None;
        // A null value passes; only a known time beyond 900 seconds blocks.
        if (s.SecondsSinceKernelGaveUp is double gaveUp && !(gaveUp <= KernelGaveUpWatchSeconds)) return DriverCrashVerdict.None;
        if (!(s.ZeroSeconds >= ZeroSecondsRequired)) return DriverCrashVerdict.None;
        if (!s.KernelGpuFault)
        {
            // NeedEvidence is returned only after every earlier gate has passed, so the caller
            // looks for evidence only when a reboot is otherwise warranted.
            if (s.DriverEvidence == null) return DriverCrashVerdict.NeedEvidence;
            if (s.DriverEvidence != true) return DriverCrashVerdict.None;
        }
        // Checked before uptime, so a capped machine reports LoopLimited even if it booted
        // recently.
        if (IsLoopLimited(s.RecentRebootsUtc, s.NowUtc)) return DriverCrashVerdict.LoopLimited;
        // Uptime minus zero time is the uptime when hashrate dropped. Uptime 1500 with zero 240
        // gives 1260, which proceeds. Uptime 1300 with zero 200 gives 1100, which returns
        // TooSoonAfterBoot.
        if (!(s.UptimeSeconds - s.ZeroSeconds >= MinUptimeSeconds)) return DriverCrashVerdict.TooSoonAfterBoot;
        // An unknown presence (null) is treated as someone present.
        if (s.NetbarMode && s.NetbarSomeonePresent != false) return DriverCrashVerdict.WaitForIdle;
        return DriverCrashVerdict.Reboot;
    }

    /// <summary>两次心跳间隔远超预期(至少 60 秒)视为刚从睡眠唤醒。</summary>
    public static bool LooksLikeWake(long lastTickMs, long nowMs, double intervalSeconds)
        => lastTickMs != 0 && (nowMs - lastTickMs) / 1000d > Math.Max(60, intervalSeconds * 4);

    /// <summary>两个开机时间相差不到 2 分钟算同一次开机；未记录过则不算。</summary>
    public static bool SameBoot(DateTime storedBootUtc, DateTime currentBootUtc)
        => storedBootUtc != DateTime.MinValue
        && Math.Abs((storedBootUtc - currentBootUtc).TotalMinutes) < 2;

    /// <summary>
    /// Checks run in a fixed order and the first hit supplies the reason. A NaN idle time counts as
    /// in use, and GPU load counts only when it is readable and strictly above the threshold.
    /// </summary>
    public static bool NetbarSomeoneUsing(double idleSeconds, double idleRequiredSeconds, bool avoidGameRunning,
        bool foregroundFullscreen, bool gpuReadable, double otherGpu3dPercent, double gpu3dThreshold,
        out string reasonEn, out string reasonZh)
    {
        // Both reasons stay empty when the method returns false.
        reasonEn = reasonZh = "";
        if (!(idleSeconds >= idleRequiredSeconds))
        {
            reasonEn = "keyboard/mouse in use";
            reasonZh = "键盘鼠标有人在用";
            return true;
        }
        if (avoidGameRunning)
        {
            reasonEn = "a listed game is running";
            reasonZh = "规避名单里的游戏在跑";
            return true;
        }
        if (foregroundFullscreen)
        {
            reasonEn = "a full-screen app is in front";
            reasonZh = "有全屏程序在前台";
            return true;
        }
        if (gpuReadable && otherGpu3dPercent > gpu3dThreshold)
        {
            reasonEn = $"another app is using the GPU ({otherGpu3dPercent:0}% 3D)";
            reasonZh = $"别的程序在用显卡(3D {otherGpu3dPercent:0}%)";
            return true;
        }
        return false;
    }

    /// <summary>
    /// A zero schedule means nothing is scheduled. Scheduled 10000 ms and now 75000 ms give 65
    /// seconds, which exceeds an overdue limit of 60.
    /// </summary>
    public static bool RebootOverdue(long scheduledMs, long nowMs, double overdueSeconds)
        => scheduledMs != 0 && (nowMs - scheduledMs) / 1000d > overdueSeconds;

    /// <summary>取消关机成功，或本来就没有待执行的关机(1116)。</summary>
    public static bool AbortSucceeded(int exitCode) => exitCode is 0 or 1116;

    /// <summary>
    /// With a cap of 3, the third reboot inside the six-hour window already blocks further reboots.
    /// </summary>
    public static bool IsLoopLimited(IEnumerable<DateTime> rebootsUtc, DateTime nowUtc)
        => PruneReboots(rebootsUtc, nowUtc).Count >= MaxRebootsInWindow;

    /// <summary>
    /// A null list is treated as empty. Timestamps later than nowUtc give a negative age and are
    /// kept. The result is sorted oldest first.
    /// </summary>
    public static List<DateTime> PruneReboots(IEnumerable<DateTime> rebootsUtc, DateTime nowUtc)
        => (rebootsUtc ?? Array.Empty<DateTime>())
            .Where(t => nowUtc - t < LoopWindow)
            .OrderBy(t => t)
            .ToList();

    /// <summary>算力归零时长：取"最后一次有正算力"和"跌破峰值"两者中更长的那段，都不早于开始挖矿的时刻。</summary>
    public static double ZeroSeconds(long nowMs, long activeSinceMs, long lastAnyPositiveMs, long belowPeakSinceMs)
    {
        // A timestamp of 0 means never seen and contributes 0. Each start is clamped to
        // activeSinceMs. With now 600000, active since 100000 and last positive 50000, the result
        // is (600000−100000)/1000 = 500 seconds.
        var sincePositive = lastAnyPositiveMs == 0 ? 0 : (nowMs - Math.Max(lastAnyPositiveMs, activeSinceMs)) / 1000d;
        var belowPeak = belowPeakSinceMs == 0 ? 0 : (nowMs - Math.Max(belowPeakSinceMs, activeSinceMs)) / 1000d;
        // Clamped to 0, so a mark later than now cannot produce a negative duration.
        return Math.Max(0, Math.Max(sincePositive, belowPeak));
    }

    /// <summary>事件正文里出现这些显卡驱动模块名才算驱动崩溃。</summary>
    private static readonly string[] DriverTokens =
        { "amdkmdag", "atikmdag", "atikmpag", "amdkmpfd", "nvlddmkm" };

    /// <summary>事件回看窗口，以及相对算力归零时刻的前后容差。</summary>
    public static readonly TimeSpan EventLookback = TimeSpan.FromMinutes(30);
    /// <summary>
    /// For a zero moment T, an event counts from T−90s to T+10min, provided it is also no more than
    /// 30 minutes old.
    /// </summary>
    public static readonly TimeSpan EventBeforeZeroSlack = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan EventAfterZeroSlack = TimeSpan.FromMinutes(10);

    /// <summary>事件 ID 4101、提供程序为空或属 Display，且正文带显卡驱动模块名。</summary>
    public static bool IsDriverCrashEvent(int eventId, string? provider, string? text)
    {
        if (eventId != 4101) return false;
        // A null or empty provider is accepted; any other provider must contain "Display".
        if (!string.IsNullOrEmpty(provider)
            && !provider.Contains("Display", StringComparison.OrdinalIgnoreCase)) return false;
        var t = text ?? "";
        return DriverTokens.Any(k => t.Contains(k, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>事件须在回看窗口内，并落在算力归零附近才算证据。</summary>
    public static bool EventTimeCounts(DateTime eventUtc, DateTime nowUtc, DateTime zeroSinceUtc)
    {
        if (nowUtc - eventUtc > EventLookback) return false;
        return eventUtc >= zeroSinceUtc - EventBeforeZeroSlack && eventUtc <= zeroSinceUtc + EventAfterZeroSlack;
    }

    /// <summary>先按设备 ID 里的厂商号(VEN_1002/VEN_10DE)判断，没有再按名字判断。</summary>
    public static bool IsGpuVendorAdapter(string name, string pnpId)
    {
        var pnp = pnpId ?? "";
        if (pnp.Contains("VEN_1002", StringComparison.OrdinalIgnoreCase)
            || pnp.Contains("VEN_10DE", StringComparison.OrdinalIgnoreCase)) return true;
        var n = name ?? "";
        return n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Radeon", StringComparison.OrdinalIgnoreCase)
            || n.Contains("AMD ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>解析"名称|设备ID|错误码"逐行文本：没有一行完整时 Ok=false；Adapters 只保留显卡厂商的那部分。</summary>
    public static AdapterSnapshot ParseAdapters(string? text)
    {
        // Counts every line with at least three fields, whatever its vendor, so Ok means at least
        // one well-formed line was seen.
        int bad = 0;
        var vendors = new List<Adapter>();
        foreach (var line in (text ?? "").Split('\n'))
        {
            var p = line.Trim().Split('|');
            // Lines with fewer than three fields are skipped; any fields after the third are
            // ignored.
            if (p.Length < 3) continue;
            bad++;
            var name = p[0].Trim();
            var id = p[1].Trim();
            if (!IsGpuVendorAdapter(name, id)) continue;
            // An unparseable code becomes 0, which Adapter treats as not errored.
            var code = int.TryParse(p[2].Trim(), out var c) ? c : 0;
            // An empty device ID falls back to the name, so baseline comparisons still have a key.
            vendors.Add(new Adapter(name, id.Length > 0 ? id : name, code));
        }
        return new AdapterSnapshot(bad > 0, vendors);
    }

    /// <summary>
    /// 与守护启动时的基线相比：出现新报错的显卡，或可见显卡数少于基线的健康数，即为驱动证据。
    /// 没有基线或当前读不出来 → 返回 false 保持原状。
    /// </summary>
    public static bool AdapterEvidence(AdapterBaseline? baseline, AdapterSnapshot now, out string reasonEn, out string reasonZh)
    {
        reasonEn = reasonZh = "";
        if (baseline == null || !now.Ok) return false;
        // Counts only adapters that are errored now but were not already errored at baseline.
        var fresh = now.Adapters.Where(a => a.Errored && !baseline.AlreadyErroredIds.Contains(a.Id)).ToList();
        if (fresh.Count > 0)
        {
            var what = fresh.Select(a => $"{a.Name} (code {a.Code})").ToList();
            reasonEn = "a GPU reports a new device error: " + string.Join(", ", what);
            reasonZh = "显卡设备新报错:" + string.Join("、", what);
            return true;
        }
        // Any newly errored adapter has already returned above, so this counts adapters not listed
        // as errored at baseline. With a healthy baseline of 2 and one such adapter listed, the
        // drop is reported. A baseline of 0 disables this check.
        var visible = now.Adapters.Count(a => !baseline.AlreadyErroredIds.Contains(a.Id));
        if (baseline.HealthyCount > 0 && visible < baseline.HealthyCount)
        {
            reasonEn = $"GPUs visible to Windows dropped from {baseline.HealthyCount} to {visible}";
            reasonZh = $"系统里能看到的显卡从 {baseline.HealthyCount} 张变成 {visible} 张";
            return true;
        }
        return false;
    }

    /// <summary>一块显卡设备。Code 为设备错误码，用户手动禁用(22)不算报错。</summary>
    public sealed record Adapter(string Name, string Id, int Code)
    {
        /// <summary>
        /// Code 22 (disabled by the user) is not counted as an error.
        /// </summary>
        public bool Errored => Code != 0 && Code != DisabledByUserCode;
    }

    public sealed record AdapterSnapshot(bool Ok, IReadOnlyList<Adapter> Adapters)
    {
        /// <summary>
        /// Ok is false, so AdapterEvidence returns false for it.
        /// </summary>
        public static readonly AdapterSnapshot Failed = new(false, Array.Empty<Adapter>());
        public int VendorCount => Adapters.Count;
    }

    /// <summary>守护启动那一刻的读数：无报错的显卡数，以及当时已经报错的设备 ID。</summary>
    public sealed record AdapterBaseline(int HealthyCount, IReadOnlyCollection<string> AlreadyErroredIds)
    {
        /// <summary>
        /// Built from a Failed snapshot, HealthyCount is 0, so the count-drop check in
        /// AdapterEvidence never fires. The error-ID set is case-insensitive.
        /// </summary>
        public static AdapterBaseline From(AdapterSnapshot s) => new(
            s.Adapters.Count(a => !a.Errored),
            s.Adapters.Where(a => a.Errored).Select(a => a.Id).ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

}
