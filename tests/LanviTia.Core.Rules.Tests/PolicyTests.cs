using LanviTia;

namespace LanviTia.Core.Rules.Tests;

public class PolicyTests
{
    static readonly DateTime Now = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    static KernelRunTracker Runs(params (string Line, bool Hashed)[] runs)
    {
        var tracker = new KernelRunTracker();
        tracker.Reset(Now.AddMinutes(-9));
        foreach (var (line, hashed) in runs)
        {
            tracker.NoteClass(KernelFaultClassifier.Classify(line));
            if (hashed) tracker.NoteHashrate();
            tracker.NoteRelaunch(Now.AddMinutes(-1));
        }
        return tracker;
    }

    const string Oom = "CUDA error: out of memory";
    const string Hung = "GPU0: an illegal memory access was encountered";

    [Fact]
    public void ThreeFailedRunsOfOneClassStopMining()
    {
        Assert.Equal(KernelFaultAction.StopMemory, KernelFaultPolicy.Decide(Runs((Oom, false), (Oom, false), (Oom, false)), Now, true));
        Assert.Equal(KernelFaultAction.None, KernelFaultPolicy.Decide(Runs((Oom, false), (Oom, true), (Oom, false)), Now, true));
        Assert.Equal(KernelFaultAction.None, KernelFaultPolicy.Decide(Runs((Oom, false), (Oom, false), (Oom, false)), Now.AddMinutes(20), true));
        const string Old = "no kernel image is available for execution on the device";
        Assert.Equal(KernelFaultAction.StopUnsupported, KernelFaultPolicy.Decide(Runs((Old, false), (Old, false), (Old, false)), Now, true));
        Assert.Equal(KernelFaultAction.None, KernelFaultPolicy.Decide(Runs((Old, false), ("connected to pool", false), (Old, false), (Old, false)), Now, true));

        // A hung GPU is left to the automatic reboot when one is available.
        var hung = Runs((Hung, false), (Hung, false), (Hung, false));
        Assert.True(KernelFaultPolicy.GpuFaultConfirmed(hung, Now));
        Assert.Equal(KernelFaultAction.None, KernelFaultPolicy.Decide(hung, Now, true));
        Assert.Equal(KernelFaultAction.StopGpuFault, KernelFaultPolicy.Decide(hung, Now, false));
        Assert.False(KernelFaultPolicy.GpuFaultConfirmed(Runs((Hung, false)), Now));
    }

    [Fact]
    public void AppRestartsAreLimitedPerDay()
    {
        List<DateTime> restarts = [Now.AddHours(-30), Now.AddHours(-5), Now.AddHours(-1)];
        Assert.True(KernelFaultPolicy.AppRestartAllowed(restarts, Now));
        restarts.Add(Now.AddMinutes(-10));
        Assert.False(KernelFaultPolicy.AppRestartAllowed(restarts, Now));
        Assert.Equal(3, KernelFaultPolicy.PruneAppRestarts(restarts, Now).Count());
        Assert.True(KernelFaultPolicy.BackendSilent(600) && !KernelFaultPolicy.BackendSilent(599));
    }

    [Theory]
    [InlineData("manual", 2, false, null, true)]
    [InlineData("manual", 2, true, null, false)]
    [InlineData("manual", 30, false, null, false)]
    [InlineData("manual", 2, false, -5, false)]
    [InlineData("manual", 2, false, -600, true)]
    [InlineData("avoid", 2, false, null, false)]
    [InlineData("sensitive", 2, false, null, false)]
    public void NetbarManualModeSkipsBootMiningOnlyOnAFreshBoot(string mode, int uptimeMinutes, bool exitedForUpdate, int? crashMinutesAgo, bool skip)
    {
        var parsed = NetbarPolicy.ParseMode(mode);
        DateTime? crash = crashMinutesAgo is { } m ? Now.AddMinutes(m) : null;
        Assert.Equal(skip, NetbarPolicy.SkipBootMineForManual(true, parsed, exitedForUpdate, TimeSpan.FromMinutes(uptimeMinutes), crash, Now));
        Assert.False(NetbarPolicy.SkipBootMineForManual(false, parsed, false, TimeSpan.FromMinutes(1), null, Now));
        Assert.Equal(parsed != NetbarMode.Manual, NetbarPolicy.AutoMineOnBoot(parsed));
    }

    [Theory]
    [InlineData("  C:\\Games\\CS2.EXE ", "cs2.exe")]
    [InlineData("\"valorant\"", "valorant.exe")]
    [InlineData("  ", "")]
    public void NetbarExeNamesAreNormalized(string raw, string norm) => Assert.Equal(norm, NetbarPolicy.NormExe(raw));
}
