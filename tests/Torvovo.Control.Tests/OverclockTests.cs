using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTia;

namespace Torvovo.Control.Tests;

/// <summary>
/// The GPU stand-ins read TORVOVO_GPU_STATE and are found on PATH from this process, and the
/// application holds the machine-wide instance mutex, so these tests run alone, one after another.
/// </summary>
[CollectionDefinition("gpu-stand-ins", DisableParallelization = true)]
public sealed class GpuStandInCollection;

/// <summary>
/// The overclock domain joined as the control host joins it, over the nvidia-smi and
/// overclock-helper stand-ins and a GPU state file of its own.
/// </summary>
sealed class OcRig : IAsyncDisposable
{
    static string Stubs => StubsBeside();
    static string StubsBeside([CallerFilePath] string file = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", "stubs"));
    public static string Helper => Path.Combine(Stubs, "obvitor-oc-helper", "obvitor-oc-helper.exe");
    public static string HelperSha => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Helper)));

    public readonly string Dir, GpuState;
    readonly Dictionary<string, string?> _saved = [];
    public ControlApplication App { get; private set; } = null!;
    public HostOcExecutionService Hardware => App.Hardware;
    public ControlRuntime Runtime => App.Runtime;

    OcRig(string dir)
    {
        Dir = dir;
        GpuState = Path.Combine(dir, "gpu-state.json");
        Set("PATH", Path.Combine(Stubs, "nvidia-smi") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Set("TORVOVO_GPU_STATE", GpuState);
        Set("TORVOVO_FAULT_QUEUE_ROOT", Path.Combine(dir, "faults"));
    }

    void Set(string name, string value)
    {
        _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>A rig with the seed GPU state (edited by <paramref name="gpus"/>) and the given saved settings.</summary>
    public static OcRig Start(Action<Settings>? settings = null, Action<JsonNode>? gpus = null, bool open = true)
    {
        var dir = Path.Combine(Path.GetTempPath(), "torvovo-oc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var state = JsonNode.Parse(File.ReadAllText(Path.Combine(Stubs, "nvidia-smi", "gpu-state.default.json")))!;
        gpus?.Invoke(state);
        File.WriteAllText(Path.Combine(dir, "gpu-state.json"), state.ToJsonString());
        var rig = new OcRig(dir);
        if (settings is not null)
        {
            var seed = new Settings();
            settings(seed);
            var primary = Path.Combine(dir, "settings", "Torvovo", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(primary)!);
            File.WriteAllText(primary, JsonSerializer.Serialize(seed));
        }
        try { if (open) rig.Open(); }
        catch { rig.DisposeAsync().AsTask().GetAwaiter().GetResult(); throw; }
        return rig;
    }

    /// <summary>The control host's application over this rig's folders, as the host's start builds it.</summary>
    void Open()
    {
        var root = Path.Combine(Dir, "root");
        App = new ControlApplication(new ControlProductOptions(root, Path.Combine(Dir, "state", "control-state.json"),
                new HostMiningComponent("/bin/sleep", "", root, "http://127.0.0.1:9/v1/policy"), Helper, HelperSha, Path.Combine(Dir, "settings")),
            (_, _) => Task.CompletedTask, RunIntent.Stopped, 0, null, null);
    }

    /// <summary>
    /// The built host started as the README starts it: the stand-ins' folder first on PATH, the helper
    /// passed with its SHA-256, this rig's GPU state and settings.
    /// </summary>
    public Process StartHost(string pipe)
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var name in _saved.Keys) start.Environment[name] = Environment.GetEnvironmentVariable(name);
        string[] arguments = [HostProcess.Dll, "--pipe-name", pipe, "--state-file", Path.Combine(Dir, "state", "control-state.json"),
            "--client-root", Path.Combine(Dir, "root"), "--settings-dir", Path.Combine(Dir, "settings"),
            "--mining-component-file", "/bin/sleep", "--mining-component-sha", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes("/bin/sleep"))),
            "--oc-helper-file", Helper, "--oc-helper-sha", HelperSha];
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public Settings Saved => App.Settings.Current;

    public async Task<ControlResponse> SendAsync(string action, object? payload = null)
        => await App.Dispatcher.HandleAsync(new ControlRequest(action + "-" + Guid.NewGuid().ToString("N")[..6], action,
            Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload)), CancellationToken.None);

    public JsonNode Card(int index) => JsonNode.Parse(File.ReadAllText(GpuState))!["gpus"]![index]!;
    public (int Core, int Mem) Offsets(int index) => ((int)Card(index)["core_offset"]!, (int)Card(index)["mem_offset"]!);

    public async ValueTask DisposeAsync()
    {
        try { if (App is not null) await App.DisposeAsync(); }
        finally
        {
            foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

[Collection("gpu-stand-ins")]
public class OverclockTests
{
    const string Gpu0 = "GPU-5f3c1a2e-8b7d-4c6e-9a1f-2d3e4b5c6a71", Gpu1 = "GPU-0b9e7d44-2c1a-4f38-b6d5-7e8f9a0b1c23";

    static void Advanced(Settings s) { s.OverclockEnabled = true; s.OcAdvancedEnabled = true; }

    static object Change(int bus, int core, int mem) => new { Bus = bus, CoreSet = true, CoreMHz = core, MemSet = true, MemMHz = mem };

    static GpuOcSetting Saved(int bus, string uuid, int core, int mem) => new() { Bus = bus, Uuid = uuid, CoreSet = true, CoreMHz = core, MemSet = true, MemMHz = mem };

    static HostOcSnapshot Oc(ControlResponse response) => response.Payload!.Value.GetProperty("oc").Deserialize<HostOcSnapshot>()!;

    static LaunchPlan Miner() => new("/bin/sleep", Path.GetTempPath(), ["300"]);

    [Fact]
    public async Task ReadShowsTheStandInCards()
    {
        await using var rig = OcRig.Start(gpus: state => state["gpus"]![2]!["core_offset"] = 55);
        var read = await rig.SendAsync("oc.read");
        Assert.True(read.Ok, read.Error);
        var hardware = read.Payload!.Value.GetProperty("hardware");
        Assert.Equal(["NVIDIA GeForce RTX 3070", "NVIDIA GeForce RTX 3060 Ti", "NVIDIA GeForce RTX 3080"],
            hardware.GetProperty("Power").EnumerateArray().Select(row => row.GetProperty("name").GetString()));
        Assert.Equal([(1, 0), (3, 0), (10, 55)], hardware.GetProperty("Offsets").EnumerateArray()
            .Select(card => (card.GetProperty("Bus").GetInt32(), card.GetProperty("Core").GetInt32())));
        Assert.Equal(2100, hardware.GetProperty("ClockCapabilities").GetProperty("10").GetProperty("CoreMaxMHz").GetInt32());
    }

    [Fact]
    public async Task TheHostStartedWithTheStandInsAnswersOverThePipe()
    {
        await using var rig = OcRig.Start(s => { Advanced(s); s.GpuOcKnownGood = [Saved(1, Gpu0, 100, 500)]; }, open: false);
        var pipe = HostJobTests.NewPipe();
        using var host = rig.StartHost(pipe);
        try
        {
            var read = await HostProcess.SendAsync(pipe, new("read-1", "oc.read"));
            Assert.True(read.Ok, read.Error);
            Assert.Equal([1, 3, 10], read.Payload!.Value.GetProperty("hardware").GetProperty("Offsets").EnumerateArray().Select(card => card.GetProperty("Bus").GetInt32()));
            Assert.True((await HostProcess.SendAsync(pipe, new("start-1", "start", Miner()))).Ok);
            Assert.Equal((100, 500), rig.Offsets(0));
            var applied = await HostProcess.SendAsync(pipe, new("apply-1", "oc.apply", Payload: JsonSerializer.SerializeToElement(new { changes = new[] { Change(10, 40, 900) } })));
            Assert.True(applied.Ok, applied.Error);
            Assert.Equal((40, 900), rig.Offsets(2));
            Assert.True((await HostProcess.SendAsync(pipe, new("stop-1", "stop"))).Ok);
            Assert.Equal([(0, 0), (0, 0)], [rig.Offsets(0), rig.Offsets(2)]);
        }
        finally
        {
            host.Kill(true);
            await host.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task ApplyWritesOffsetsOnTwoCardsAndSavesThem()
    {
        await using var rig = OcRig.Start(Advanced);
        var applied = await rig.SendAsync("oc.apply", new { changes = new[] { Change(1, 100, 500), Change(3, -50, 800) } });
        Assert.True(applied.Ok, applied.Error);
        Assert.Equal("trial", Oc(applied).Status);
        Assert.Equal([(100, 500), (-50, 800), (0, 0)], [rig.Offsets(0), rig.Offsets(1), rig.Offsets(2)]);
        var trial = rig.Saved.GpuOcTrial!;
        Assert.Equal([(1, Gpu0, 100, 500), (3, Gpu1, -50, 800)], trial.Pending.Select(g => (g.Bus, g.Uuid, g.CoreMHz, g.MemMHz)));
        Assert.Equal([1, 3], rig.Saved.GpuOcAppliedBuses.Order());
    }

    [Fact]
    public async Task ApplyBeyondTheCardsRangeIsRefusedAndWritesNothing()
    {
        await using var rig = OcRig.Start(Advanced);
        var applied = await rig.SendAsync("oc.apply", new { changes = new[] { Change(1, 1200, 0) } });
        Assert.Equal((false, "partial_failure"), (applied.Ok, applied.Error));
        Assert.Equal("offset_write_failed", Oc(applied).LastFaultCode);
        Assert.Equal((0, 0), rig.Offsets(0));
        Assert.Null(rig.Saved.GpuOcTrial);
    }

    [Fact]
    public async Task PowerFanSetsTheLimitsAndPowerDefaultsBringThemBack()
    {
        await using var rig = OcRig.Start(s => { Advanced(s); s.GpuTuningPreset = "80"; });
        var set = await rig.SendAsync("oc.power-fan");
        Assert.True(set.Ok, set.Error);
        Assert.Equal([176.0, 160.0, 256.0], Enumerable.Range(0, 3).Select(i => (double)rig.Card(i)["power_limit"]!));
        // The master switch hands the owned limits back through the recovery journal, and takes them again.
        Assert.True((await rig.SendAsync("oc.master", new { enabled = false })).Ok);
        Assert.Equal([220.0, 200.0, 320.0], Enumerable.Range(0, 3).Select(i => (double)rig.Card(i)["power_limit"]!));
        Assert.True((await rig.SendAsync("oc.master", new { enabled = true })).Ok);
        Assert.Equal(176.0, (double)rig.Card(0)["power_limit"]!);
        var back = await rig.SendAsync("oc.power-defaults");
        Assert.True(back.Ok, back.Error);
        Assert.Equal([220.0, 200.0, 320.0], Enumerable.Range(0, 3).Select(i => (double)rig.Card(i)["power_limit"]!));
        Assert.Equal("100", rig.Saved.GpuTuningPreset);
    }

    [Fact]
    public async Task FanPercentIsRefusedWithoutTheFanLibrary()
    {
        await using var rig = OcRig.Start(s => { Advanced(s); s.FanSpeed = "70"; });
        var set = await rig.SendAsync("oc.power-fan");
        Assert.Equal((false, "partial_failure", "driver_fan_failed"), (set.Ok, set.Error, Oc(set).LastFaultCode));
    }

    [Fact]
    public async Task ResetBringsTheDefaultOffsetsBack()
    {
        await using var rig = OcRig.Start(Advanced);
        await rig.SendAsync("oc.apply", new { changes = new[] { Change(1, 100, 500), Change(3, -50, 800) } });
        var reset = await rig.SendAsync("oc.reset", new { buses = new[] { 3 } });
        Assert.True(reset.Ok, reset.Error);
        Assert.Equal([(100, 500), (0, 0)], [rig.Offsets(0), rig.Offsets(1)]);
        Assert.Equal([1], rig.Saved.GpuOcTrial!.Pending.Select(g => g.Bus));
        reset = await rig.SendAsync("oc.reset");
        Assert.True(reset.Ok, reset.Error);
        Assert.Equal((0, 0), rig.Offsets(0));
        Assert.Null(rig.Saved.GpuOcTrial);
        Assert.Empty(rig.Saved.GpuOcAppliedBuses);
    }

    [Fact]
    public async Task AdvancedAndMasterSwitchOffAndRestoreTheCards()
    {
        await using var rig = OcRig.Start(Advanced);
        await rig.SendAsync("oc.apply", new { changes = new[] { Change(1, 100, 500) } });
        var advanced = await rig.SendAsync("oc.advanced", new { enabled = false });
        Assert.True(advanced.Ok, advanced.Error);
        Assert.Equal((false, (0, 0)), (rig.Saved.OcAdvancedEnabled, rig.Offsets(0)));
        var refused = await rig.SendAsync("oc.apply", new { changes = new[] { Change(1, 100, 500) } });
        Assert.Equal((false, "disabled", (0, 0)), (refused.Ok, refused.Error, rig.Offsets(0)));
        Assert.True((await rig.SendAsync("oc.advanced", new { enabled = true })).Ok);
        await rig.SendAsync("oc.apply", new { changes = new[] { Change(3, 60, 0) } });
        var master = await rig.SendAsync("oc.master", new { enabled = false });
        Assert.True(master.Ok, master.Error);
        Assert.Equal((false, (0, 0)), (rig.Saved.OverclockEnabled, rig.Offsets(1)));
        Assert.True((await rig.SendAsync("oc.master", new { enabled = true })).Ok);
        Assert.True(rig.Saved.OverclockEnabled);
    }

    [Fact]
    public async Task SmartTakesOverFromManualAndGivesItBack()
    {
        const string parameters = """{"coins":["OBVITOR"],"miners":["onezerominer"],"cards":{"30":{"target_mhz":120,"core_lock_mhz":0,"mem_lock_mhz":0}}}""";
        await using var rig = OcRig.Start(s => { Advanced(s); s.MinerSoftware = "onezerominer"; s.GpuOcKnownGood = [Saved(1, Gpu0, 90, 0)]; });
        var smart = await rig.SendAsync("oc.smart", new { enabled = true, @params = parameters });
        Assert.True(smart.Ok, smart.Error);
        var saved = rig.Saved;
        Assert.Equal((true, false, 3), (saved.SmartOc.Enabled, saved.OcAdvancedEnabled, saved.SmartOc.Cards.Count));
        Assert.Empty(saved.GpuOcKnownGood);
        var manual = await rig.SendAsync("oc.smart", new { enabled = false });
        Assert.True(manual.Ok, manual.Error);
        saved = rig.Saved;
        Assert.Equal((false, true, null), (saved.SmartOc.Enabled, saved.OcAdvancedEnabled, saved.SmartOcFleetParams));
        Assert.Equal([90], saved.GpuOcKnownGood.Select(g => g.CoreMHz));
        var unknown = await rig.SendAsync("oc.smart", new { enabled = true, @params = "[]" });
        Assert.Equal((false, "smart_parameters_unavailable"), (unknown.Ok, unknown.Error));
    }

    [Fact]
    public async Task ASavedClockLockIsSetAtMiningStartAndResetAtStop()
    {
        var locked = Saved(3, Gpu1, -50, 800);
        (locked.CoreLockSet, locked.CoreLockMHz) = (true, 1500);
        await using var rig = OcRig.Start(s => { Advanced(s); s.GpuOcKnownGood = [locked]; });
        await rig.Runtime.StartAsync(Miner());
        Assert.Equal(("[1500,1500]", (-50, 800)), (rig.Card(1)["graphics_lock"]!.ToJsonString(), rig.Offsets(1)));
        Assert.Equal([3], rig.Saved.GpuOcLockedBuses);
        await rig.Runtime.PauseAsync(RunIntent.Stopped);
        Assert.Equal(((JsonNode?)null, (0, 0)), (rig.Card(1)["graphics_lock"], rig.Offsets(1)));
        Assert.Empty(rig.Saved.GpuOcLockedBuses);
        Assert.Equal([locked.CoreLockMHz], rig.Saved.GpuOcKnownGood.Select(g => g.CoreLockMHz));
        Assert.False(rig.Hardware.Snapshot.RecoveryPending);
    }

    [Fact]
    public async Task AHostKilledDuringATrialRestoresTheCardsAtItsFirstStart()
    {
        await using var rig = OcRig.Start(Advanced, open: false);
        var pipe = HostJobTests.NewPipe();
        using (var killed = rig.StartHost(pipe))
        {
            var applied = await HostProcess.SendAsync(pipe, new("apply-1", "oc.apply", Payload: JsonSerializer.SerializeToElement(new { changes = new[] { Change(1, 100, 500), Change(3, -50, 800) } })));
            Assert.True(applied.Ok, applied.Error);
            killed.Kill(true);
            await killed.WaitForExitAsync();
        }
        Assert.Equal([(100, 500), (-50, 800)], [rig.Offsets(0), rig.Offsets(1)]);
        using var host = rig.StartHost(pipe);
        try
        {
            Assert.True((await HostProcess.SendAsync(pipe, new("start-1", "start", Miner()))).Ok);
            Assert.Equal([(0, 0), (0, 0)], [rig.Offsets(0), rig.Offsets(1)]);
            var saved = JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(rig.Dir, "settings", "Torvovo", "settings.json")))!;
            Assert.Equal((null, 0), (saved.GpuOcTrial, saved.GpuOcAppliedBuses.Count));
        }
        finally
        {
            host.Kill(true);
            await host.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task AfterAHostRestartAnUnfinishedTrialIsRolledBack()
    {
        // What a host killed during a trial leaves: the trial saved, its offsets on the cards.
        await using var rig = OcRig.Start(s =>
        {
            Advanced(s);
            s.GpuOcTrial = OcTrialPolicy.Start([Saved(1, Gpu0, 100, 500), Saved(3, Gpu1, -50, 800)], [], 3, DateTime.UtcNow, "local");
            s.GpuOcAppliedBuses = [1, 3];
        }, gpus => { gpus["gpus"]![0]!["core_offset"] = 100; gpus["gpus"]![0]!["mem_offset"] = 500; gpus["gpus"]![1]!["core_offset"] = -50; gpus["gpus"]![1]!["mem_offset"] = 800; });
        Assert.True(rig.Hardware.Snapshot.RecoveryPending);
        // The call the host's monitor makes while idle with a recovery pending.
        await rig.Hardware.RestoreAfterStopAsync(() => true);
        Assert.Equal([(0, 0), (0, 0)], [rig.Offsets(0), rig.Offsets(1)]);
        Assert.Null(rig.Saved.GpuOcTrial);
        Assert.Empty(rig.Saved.GpuOcAppliedBuses);
        Assert.False(rig.Hardware.Snapshot.RecoveryPending);
    }

    [Fact]
    public async Task ATrialIsRolledBackWhenTheMinerFails()
    {
        await using var rig = OcRig.Start(s => { Advanced(s); s.GpuOcKnownGood = [Saved(1, Gpu0, 50, 200)]; });
        await rig.Runtime.StartAsync(Miner());
        Assert.Equal((50, 200), rig.Offsets(0));
        await rig.Hardware.ObserveHealthAsync(new OcHealthSignals { DriverReadable = true, Mining = true, MinerRunning = true }, () => true);
        var applied = await rig.SendAsync("oc.apply", new { changes = new[] { Change(3, 100, 500) } });
        Assert.True(applied.Ok, applied.Error);
        Assert.Equal((100, 500), rig.Offsets(1));

        await rig.Hardware.ObserveHealthAsync(new OcHealthSignals { DriverReadable = true, Mining = true, MinerRunning = true, KernelRestartsSinceStart = 1 }, () => true);
        Assert.Equal((0, 0), rig.Offsets(1));
        Assert.Equal((50, 200), rig.Offsets(0));
        Assert.Null(rig.Saved.GpuOcTrial);
        Assert.Equal("miner restarted during the trial", rig.Saved.GpuOcLastRollback);
    }

    [Fact]
    public async Task SavedOffsetsFollowTheCardNotTheBus()
    {
        // The 3060 Ti moved from bus 3 to bus 5; a saved card no longer present is not guessed at.
        await using var rig = OcRig.Start(s => { Advanced(s); s.GpuOcKnownGood = [Saved(3, Gpu1, 75, 300), Saved(10, "GPU-00000000-0000-0000-0000-000000000001", 90, 0)]; },
            gpus => gpus["gpus"]![1]!["pci_bus_id"] = "00000000:05:00.0");
        await rig.Runtime.StartAsync(Miner());
        Assert.Equal([(0, 0), (75, 300), (0, 0)], [rig.Offsets(0), rig.Offsets(1), rig.Offsets(2)]);
        Assert.Equal([(5, Gpu1)], rig.Saved.GpuOcTrial!.Pending.Select(g => (g.Bus, g.Uuid)));
        Assert.Equal(("partial_failure", "clock_target_unavailable", 10), (rig.Hardware.Snapshot.Status, rig.Hardware.Snapshot.LastFaultCode, rig.Hardware.Snapshot.LastFaultBus));
    }

    public static TheoryData<object, string> OutOfLimits => new()
    {
        { new { Bus = 1, CoreLockSet = true, CoreLockMHz = 2500 }, "clock_control_unavailable" },
        { new { Bus = 1, MemLockSet = true, MemLockMHz = 6000 }, "clock_control_unavailable" },
        { new { Bus = 3, CoreSet = true, CoreMHz = 100 }, "offset_control_unavailable" },
        { new { Bus = 7, CoreSet = true, CoreMHz = 100 }, "oc_target_unavailable" },
    };

    [Theory]
    [MemberData(nameof(OutOfLimits))]
    public async Task ChangesOutsideWhatTheCardAllowsAreRefusedBeforeAnyWrite(object change, string fault)
    {
        await using var rig = OcRig.Start(Advanced, gpus => gpus["gpus"]![1]!["core_offset_editable"] = false);
        var before = File.ReadAllText(rig.GpuState);
        var applied = await rig.SendAsync("oc.apply", new { changes = new[] { change } });
        Assert.Equal((false, "partial_failure", fault), (applied.Ok, applied.Error, Oc(applied).LastFaultCode));
        Assert.Equal(before, File.ReadAllText(rig.GpuState));
        Assert.Null(rig.Saved.GpuOcTrial);
    }
}
