using System.Runtime.CompilerServices;
using LanviTia;

namespace LanviTia.Core.Tests;

/// <summary>The library side of the window's GPU check and driver-crash watch.</summary>
[Collection(nameof(GpuStandIn))]
public sealed class GpuCheckAndDriverCrashTests
{
    static string Stubs([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs"));

    [Fact]
    public void TheQueriedCardsRefuseAMinerOfTheOtherVendor()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs(), "nvidia-smi") + Path.PathSeparator + path);
        try
        {
            var gpu = LocalGpuCompatibility.FromNames(GpuService.Query().Select(row => row.name));
            var unknown = LocalGpuCompatibility.Unknown();
            Assert.True(MinerMetadataCatalog.Active.IsAllowedByGpu("srbminer-amd", unknown.HasNvidia, unknown.HasAmd, unknown.Detected, true));
            Assert.False(MinerMetadataCatalog.Active.IsAllowedByGpu("srbminer-amd", gpu.HasNvidia, gpu.HasAmd, gpu.Detected, true));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void ThreeCardsDroppingToTwoForThePolicysTimeAskForDriverEvidence()
    {
        // Mining since 0, two of three cards still hashing at now, the third gone since drop.
        long now = 3_600_000, drop = now - (long)(DriverCrashPolicy.ZeroSecondsRequired * 1000);
        DriverCrashInputs Inputs(long belowPeakSince) => new()
        {
            Enabled = true, UserWantsMining = true, HadPositiveHashrate = true, ActiveSeconds = now / 1000d,
            UptimeSeconds = 7200, NowUtc = DateTime.UtcNow,
            ZeroSeconds = DriverCrashPolicy.ZeroSeconds(now, 1, now, belowPeakSince),
        };
        Assert.Equal(DriverCrashVerdict.NeedEvidence, DriverCrashPolicy.Evaluate(Inputs(drop)));
        Assert.Equal(DriverCrashVerdict.None, DriverCrashPolicy.Evaluate(Inputs(drop + 1000)));
    }
}
