using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviTia
{
    /// A confirmed trial plus its watch-period state.
    public sealed class OcWatchRecord
    {
        /// Commit wall time of the watch.
        public DateTime StartedUtc { get; set; }
        public bool EndedByUser { get; set; }
        public OcTrialRecord Trial { get; set; } = new OcTrialRecord();
        /// The configuration the one-shot rollback restores when the watch fails.
        public List<GpuOcSetting> KnownGoodBefore { get; set; } = new List<GpuOcSetting>();
    }

    /// The watch period that follows a passed OC trial: any sign of instability rolls the
    /// trial back, enough mined time commits it.
    public static class OcWatchPolicy
    {
        /// The mining time the watch must reach before the trial is committed.
        public const double WatchMiningSeconds = 3600.0;

        /// One kernel-watchdog relaunch during an open watch window fails the trial.
        public const int KernelRestartFailCount = 1;

        /// The silent-wedge rule requires this many CONSECUTIVE unreadable-driver ticks.
        public const int DriverUnreadableTicksToFail = 2;

        /// Advances the caller-owned consecutive-failure streak (reset on any readable driver)
        /// and reports whether the tick may be judged.
        public static bool ShouldJudgeTick(bool driverReadable, ref int failStreak)
        {
            // A readable driver resets the streak. Each unreadable tick adds one, so with the
            // limit at 2, the sequence unreadable, unreadable gives streaks 1 (skipped) and 2
            // (judged).
            failStreak = driverReadable ? 0 : failStreak + 1;
            return driverReadable || failStreak >= DriverUnreadableTicksToFail;
        }

        public static OcWatchRecord Start(OcTrialRecord passed, IEnumerable<GpuOcSetting> knownGoodBefore, DateTime nowUtc) =>
            new OcWatchRecord
            {
                Trial = passed,
                KnownGoodBefore = knownGoodBefore.Select(g => g.Clone()).ToList(),
                StartedUtc = nowUtc
            };

        /// <summary>
        /// The checks run in order and the first failure wins. Commit needs both no failure signal
        /// and at least an hour mined; otherwise the watch continues.
        /// </summary>
        public static OcTrialDecision Evaluate(OcWatchRecord w, OcHealthSignals h, double minedSeconds)
        {
            OcTrialDecision Fail(string en, string zh) =>
                OcTrialDecision.Rollback("after the trial: " + en, "试用期通过后的看护期内" + zh);

            if (!h.DriverReadable)
                return Fail("GPU driver stopped responding", "显卡驱动读不到了(可能崩溃或被重置)");
            // A start count of 0 turns off the GPU-drop check.
            if (w.Trial.GpuCountAtStart > 0 && h.VisibleGpuCount < w.Trial.GpuCountAtStart)
                return Fail($"GPU dropped ({w.Trial.GpuCountAtStart} → {h.VisibleGpuCount})",
                    $"掉卡(原 {w.Trial.GpuCountAtStart} 张,现在 {h.VisibleGpuCount} 张)");
            if (!h.OffsetsMatchPending)
                return Fail("driver reset the offsets", "驱动把频率偏移重置了(通常是崩溃后自动恢复)");
            if (h.KernelRestartsSinceStart >= KernelRestartFailCount)
                return Fail("the miner exited unexpectedly (watchdog)", "挖矿内核意外退出(多为显卡卡死后内核看门狗退出)");
            // The 120-second limit applies only while the miner runs, and the 180-second one below
            // only while mining.
            if (h.MinerRunning && h.ZeroAtHighPowerSeconds >= 120.0)
                return Fail($"a GPU drew high power with zero hashrate for {h.ZeroAtHighPowerSeconds:0}s (compute hang)",
                    $"有显卡满功耗却没有算力持续 {h.ZeroAtHighPowerSeconds:0} 秒(计算卡死)");
            if (h.Mining && h.PartialZeroSeconds >= 180.0)
                return Fail($"a GPU stayed at zero hashrate for {h.PartialZeroSeconds:0}s",
                    $"有显卡算力归零持续 {h.PartialZeroSeconds:0} 秒(其它卡正常)");
            if (h.MaxTempC >= 90.0)
                return Fail($"overheating ({h.MaxTempC:0}°C)", $"过热({h.MaxTempC:0}℃)");
            return minedSeconds >= WatchMiningSeconds ? OcTrialDecision.Commit : OcTrialDecision.Continue;
        }

        /// The known-good configuration after a failed watch. A startup replay drops the
        /// trial's domains from it instead of restoring it as it was.
        public static List<GpuOcSetting> KnownGoodAfterRollback(OcWatchRecord w)
        {
            // This is an exact, case-sensitive match, so any other origin restores a clone of the
            // prior configuration.
            if (w.Trial.Origin != "startup-replay")
                return w.KnownGoodBefore.Select(g => g.Clone()).ToList();
            return OcTrialPolicy.RemoveDomains(w.KnownGoodBefore, w.Trial.Pending);
        }

        public static OcTrialDecision OnStartupWithUnfinishedWatch() =>
            OcTrialDecision.Rollback("the previous post-trial watch was cut short by a crash or reset",
                "上次试用期通过后的看护期内电脑崩溃 / 重启或程序被结束,已撤回那一档频率偏移");
    }
}
