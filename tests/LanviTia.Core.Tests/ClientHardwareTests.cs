using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using LanviTia;

namespace LanviTia.Core.Tests;

[CollectionDefinition(nameof(GpuStandIn), DisableParallelization = true)]
public sealed class GpuStandIn;

/// <summary>The library side of the client's power, fan and overclock jobs.</summary>
[Collection(nameof(GpuStandIn))]
public sealed class ClientHardwareTests : IDisposable
{
    const string Card0 = "GPU-5f3c1a2e-8b7d-4c6e-9a1f-2d3e4b5c6a71";
    readonly string _dir = Path.Combine(Path.GetTempPath(), "torvovo-client-hardware", Guid.NewGuid().ToString("N"));
    readonly string? _path = Environment.GetEnvironmentVariable("PATH"), _state = Environment.GetEnvironmentVariable("TORVOVO_GPU_STATE");

    static string Stubs([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs"));

    public ClientHardwareTests()
    {
        Directory.CreateDirectory(_dir);
        File.Copy(Path.Combine(Stubs(), "nvidia-smi", "gpu-state.default.json"), Path.Combine(_dir, "gpu-state.json"));
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs(), "nvidia-smi") + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("TORVOVO_GPU_STATE", Path.Combine(_dir, "gpu-state.json"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("TORVOVO_GPU_STATE", _state);
        try { Directory.Delete(_dir, true); } catch { }
    }

    JsonNode Card(int index) => JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "gpu-state.json")))!["gpus"]![index]!;

    [Fact]
    public async Task PowerTargetsReachTheCardByKeyIndexOrBus()
    {
        var rows = GpuService.Query();
        Assert.Equal((1, 1, "NVIDIA GeForce RTX 3070", Card0), (rows[0].bus, rows[0].Bus, rows[0].Name, rows[0].Uuid));

        // The performance tab: by UUID key, in watts.
        var byKey = await GpuPowerExec.ApplyAsync(Card0, 5, 180.5);
        Assert.Equal(0, byKey!.ExitCode);
        Assert.Equal(180.5, (double)Card(0)["power_limit"]!);
        // A key that is no UUID falls back to the index; a non-positive target runs nothing.
        Assert.Equal(0, (await GpuPowerExec.ApplyAsync("NVIDIA:3:1", 1, 150))!.ExitCode);
        Assert.Equal(150, (double)Card(1)["power_limit"]!);
        Assert.Null(await GpuPowerExec.ApplyAsync(Card0, 0, double.NaN));

        // The thermal link and smart overclock: whole watts by index.
        Assert.True(GpuService.SetGpuPowerLimit(0, null, 200).ok);
        Assert.Equal(200, (double)Card(0)["power_limit"]!);
        Assert.False(GpuService.SetGpuPowerLimit(0, null, 0).ok);

        // Cloud overclock: a percent of the default on the card at a bus, capped at the default.
        Assert.True(await GpuService.WritePowerLimitAsync(1, 50));
        Assert.Equal(110, (double)Card(0)["power_limit"]!);
        Assert.True(await GpuService.WritePowerLimitAsync(1, 130));
        Assert.Equal(220, (double)Card(0)["power_limit"]!);
        Assert.False(await GpuService.WritePowerLimitAsync(99, 80));
    }

    [Fact]
    public async Task RestoringDefaultPowerEndsTheOwnedTarget()
    {
        var owned = new HardwareOwnershipTargets();
        Assert.True(owned.TryBeginWrite(Card0, 1, () => true));
        Assert.True(GpuService.SetGpuPowerLimit(0, Card0, 150).ok);
        var row = GpuService.Query()[0];
        Assert.True(owned.RestoreDefault(row, row.bus));
        Assert.Equal(220, (double)Card(0)["power_limit"]!);
        Assert.False(owned.Contains(Card0));
        Assert.False(await GpuService.WriteFanOutcomeAsync(1, "fast") is not FanWriteOutcome.Failed);
    }

    [Fact]
    public void ClockChangesKnowResetsAndTheirSavedForm()
    {
        Assert.True(new OcChange(1, 0, 0, 0, 0).IsDefault);
        Assert.True(new OcChange(1, 0, null).IsDefault);
        Assert.False(new OcChange(1, null, null).IsDefault);
        Assert.False(new OcChange(1, 0, 100).IsDefault);
        var saved = new OcChange(3, 150, null, null, 0).ToSetting();
        Assert.Equal((3, true, 150, false, false, true, 0), (saved.Bus, saved.CoreSet, saved.CoreMHz, saved.MemSet, saved.CoreLockSet, saved.MemLockSet, saved.MemLockMHz));
        Assert.True(new OcChange(1, null, null, 1500).AnyLock && !new OcChange(1, null, null, 1500).AnyOffset);
    }

    [Fact]
    public void FanPlanTakesEachCardsOwnFanElseTheShared()
    {
        var saved = new List<GpuTuningSetting> { new() { Key = Card0, Fan = "70" }, new() { Key = "GPU-x", Fan = "" } };
        var cards = new List<LocalGpu> { new(Card0, 1, "A", ""), new("GPU-x", 3, "B", ""), new("GPU-y", -1, "C", "") };
        Assert.Equal([(1, "70"), (3, "auto")], LocalGpuBinding.BuildFanPlan(saved, cards, "auto"));
    }

    [Fact]
    public void OverclockFailuresReadInEnglish()
    {
        Assert.Equal("RTX (bus 3): the core clock can only lock at 210~2100 MHz",
            OcTextEn.Translate(GpuClockLock.Validate(new GpuClockCaps(0, 3, 210, 2100, [405], 0, 0), 5000, null, "RTX", 3)));
        Assert.Equal("bus 1: Run Torvovo as administrator; save_pending", OcTextEn.JoinEn(["总线 1:需要以管理员身份运行 Torvovo", "save_pending"]));
        Assert.Equal("7", new GpuClockCaps(7, 3, 0, 0, [], 0, 0).Uuid);
    }
    [Fact]
    public void SetupRadiosShowTheStoredPolicyAndKeepCoreArgumentGroups()
    {
        Assert.True(PolicyControlsState.ThermalRadioPolicy(true));
        Assert.True(PolicyControlsState.ManualPowerRadioPolicy(true, false));
        Assert.False(PolicyControlsState.ManualPowerRadioPolicy(true, true));
        var settings = new Settings { ManualPowerMode = "pergpu", ThermalConfig = null! };
        Assert.Equal("manual", settings.ThermalControlMode);
        Assert.Same(settings.EnsureThermal(), settings.ThermalConfig);

        var args = new List<string> { "--a", CoreCli.SyncSmartOverclock, "thermal", "--b" };
        int at = CoreCli.IndexOf(args, CoreCli.SyncSmartOverclock);
        CoreCli.RemoveGroup(args, CoreCli.SyncSmartOverclock);
        Assert.Equal(["--a", "--b"], args);
        var policy = new System.Text.Json.Nodes.JsonObject();
        policy.SetPath("hw_tune.power_dynamic_guard", "thermal");
        CoreCli.InsertGroup(args, at, CoreCli.SyncSmartOverclock, policy.GetPath("hw_tune.power_dynamic_guard"));
        Assert.Equal(["--a", CoreCli.SyncSmartOverclock, "thermal", "--b"], args);
        Assert.Null(policy.GetPath("hw_tune.missing"));
    }

    [Fact]
    public void TrialCountsMinedTimeWithGapsCapped()
    {
        var watch = new OcTrialWatch();
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        watch.Tick(true, t0);
        watch.Tick(true, t0.AddSeconds(20));
        watch.Tick(true, t0.AddMinutes(30));
        Assert.Equal(20 + OcTrialWatch.MaxTickGap.TotalSeconds, watch.MinedSeconds);
        watch.Tick(false, t0.AddMinutes(31));
        watch.Tick(true, t0.AddMinutes(40));
        Assert.Equal(20 + OcTrialWatch.MaxTickGap.TotalSeconds, watch.MinedSeconds);
        watch.DriverFailStreak = 1;
        watch.Reset();
        Assert.Equal((0d, 0), (watch.MinedSeconds, watch.DriverFailStreak));
    }

    [Fact]
    public void MemoryLockWatchReadsItsQueryColumns()
    {
        var row = Assert.Single(MemLockStability.ParseRows("0x1A, 5001, 97, Enabled\n"));
        Assert.Equal((26, 5001, 97, true), (row.Bus, row.MemMHz, row.UtilPercent, row.DisplayActive));
        var en = MemLockStability.Message(MemLockVerdict.Never, "RTX", 26, 5001, 810, row.DisplayActive, false, english: true);
        Assert.Contains("memory never locked", en.Log);
        Assert.Contains("显存一直锁不上", MemLockStability.Message(MemLockVerdict.Never, "RTX", 26, 5001, 810, false, false).Log);
    }
}
