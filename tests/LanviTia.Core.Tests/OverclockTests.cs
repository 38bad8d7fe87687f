using LanviTia;

namespace LanviTia.Core.Tests;

public class OverclockTests
{
    static GpuOcSetting Core(int bus, int mhz, string uuid = "") => new() { Bus = bus, Uuid = uuid, CoreSet = true, CoreMHz = mhz };

    static OcHealthSignals Healthy(int gpus = 2) => new()
    {
        DriverReadable = true, VisibleGpuCount = gpus, OffsetsMatchPending = true, Mining = true, MinerRunning = true, MaxTempC = 60
    };

    [Fact]
    public void TrialStartsContinuesThenCommitsIntoKnownGood()
    {
        var knownGood = new List<GpuOcSetting> { new() { Bus = 1, MemSet = true, MemMHz = 800 } };
        var trial = OcTrialPolicy.Start([Core(1, 150)], [Core(1, 0)], 2, DateTime.UtcNow, "local", 10);

        Assert.Equal(OcTrialVerdict.Continue, OcTrialPolicy.Evaluate(trial, Healthy(), TimeSpan.FromMinutes(5), 300).Verdict);
        Assert.Equal(OcTrialVerdict.Continue, OcTrialPolicy.Evaluate(trial, Healthy(), TimeSpan.FromMinutes(20), 300).Verdict);
        Assert.Same(OcTrialDecision.Commit, OcTrialPolicy.Evaluate(trial, Healthy(), TimeSpan.FromMinutes(11), 600));

        var merged = Assert.Single(OcTrialPolicy.Merge(knownGood, trial.Pending));
        Assert.True(merged is { CoreSet: true, CoreMHz: 150, MemSet: true, MemMHz: 800 });
        Assert.False(knownGood[0].CoreSet);
    }

    [Theory]
    [InlineData("driver", "driver_query")]
    [InlineData("dropped", "driver_query")]
    [InlineData("offsets", "driver_reset")]
    [InlineData("restart", "unstable")]
    [InlineData("hang", "unstable")]
    [InlineData("zero", "unstable")]
    [InlineData("heat", "overheat")]
    public void EachInstabilityRollsBackWithAReasonTheFailureTextKnows(string sign, string code)
    {
        var trial = OcTrialPolicy.Start([Core(1, 150)], [Core(1, 0)], 2, DateTime.UtcNow, "cloud");
        var h = Healthy();
        switch (sign)
        {
            case "driver": h.DriverReadable = false; break;
            case "dropped": h.VisibleGpuCount = 1; break;
            case "offsets": h.OffsetsMatchPending = false; break;
            case "restart": h.KernelRestartsSinceStart = 1; break;
            case "hang": h.ZeroAtHighPowerSeconds = 130; break;
            case "zero": h.PartialZeroSeconds = 200; break;
            case "heat": h.MaxTempC = 95; break;
        }
        var decision = OcTrialPolicy.Evaluate(trial, h, TimeSpan.FromHours(1), 3600);
        Assert.Equal(OcTrialVerdict.Rollback, decision.Verdict);
        Assert.NotEmpty(decision.ReasonZh);
        Assert.Equal(code, OcFailurePresentation.ClassifyRollback(decision.ReasonEn));
    }

    [Fact]
    public void WatchCommitsAfterAnHourAndAStartupReplayRollbackDropsItsDomains()
    {
        var trial = OcTrialPolicy.Start([Core(1, 150)], [Core(1, 0)], 2, DateTime.UtcNow, "startup-replay");
        var before = new[] { Core(1, 100), new GpuOcSetting { Bus = 2, MemSet = true, MemMHz = 500 } };
        var watch = OcWatchPolicy.Start(trial, before, DateTime.UtcNow);

        Assert.Same(OcTrialDecision.Continue, OcWatchPolicy.Evaluate(watch, Healthy(), 100));
        Assert.Same(OcTrialDecision.Commit, OcWatchPolicy.Evaluate(watch, Healthy(), OcWatchPolicy.WatchMiningSeconds));
        var after = Assert.Single(OcWatchPolicy.KnownGoodAfterRollback(watch));
        Assert.Equal(2, after.Bus);
    }

    [Fact]
    public void RollbackWritesPreviousValuesOrDefaults()
    {
        var pending = new GpuOcSetting { Bus = 3, Uuid = "u", CoreSet = true, CoreMHz = 200, MemLockSet = true, MemLockMHz = 5001 };
        var trial = OcTrialPolicy.Start([pending], [Core(3, 100)], 1, DateTime.UtcNow, "local");

        var back = Assert.Single(OcTrialPolicy.RestoreTargets(trial));
        Assert.True(back is { CoreSet: true, CoreMHz: 100, MemLockSet: true, MemLockMHz: 0, Uuid: "u" });
        trial.ResetToDefaults = true;
        Assert.Equal(0, Assert.Single(OcTrialPolicy.RestoreTargets(trial)).CoreMHz);
    }

    [Fact]
    public void ANewRequestCarriesOverTheDomainsItLeavesAlone()
    {
        var trial = OcTrialPolicy.Start([new() { Bus = 1, CoreSet = true, CoreMHz = 150, MemSet = true, MemMHz = 900 }], [], 1, DateTime.UtcNow, "local");

        var split = OcTrialPolicy.Supersede(trial, [new OcDomains(1, Core: true, Mem: false, CoreLock: false, MemLock: false)]);

        var carry = Assert.Single(split.CarryOver);
        Assert.True(carry is { CoreSet: false, MemSet: true, MemMHz: 900 });
        Assert.True(Assert.Single(split.ForgetFromKnownGood) is { CoreSet: true, CoreMHz: 150, MemSet: false });
        Assert.Empty(OcTrialPolicy.RemoveDomains(split.CarryOver, [new GpuOcSetting { Bus = 1, MemSet = true }]));
    }

    [Fact]
    public void KernelRelaunchesAreFiledByWhatCameBefore()
    {
        var ledger = new KernelRelaunchLedger();
        ledger.Note("watchdog: kernel relaunch");
        ledger.Note("wrapper: miner stalled (wedged), restarting");
        ledger.Note("watchdog: kernel relaunch");
        ledger.Note("kernel exited: pool connection lost");
        ledger.Note("watchdog: kernel relaunch");

        Assert.Equal((3, 1, 1, 1), (ledger.All, ledger.Wedge, ledger.Explained, ledger.NonWedge));
        Assert.False(OcTrialPolicy.IsKernelRelaunchLine("share accepted"));
    }

    [Fact]
    public void ZeroHashrateCountsAsHungOnlyNearTheCardsOwnPeak()
    {
        var tracker = new ZeroAtHighPowerTracker();
        var t0 = DateTime.UtcNow;
        tracker.Update(true, 0, [new("gpu0", 50, 200)], t0);
        Assert.Equal(0, tracker.Update(true, 0, [new("gpu0", 0, 60)], t0.AddSeconds(10)));
        tracker.Update(true, 0, [new("gpu0", 0, 190)], t0.AddSeconds(20));
        Assert.Equal(30, tracker.Update(true, 0, [new("gpu0", 0, 190)], t0.AddSeconds(50)), 3);
    }
}
