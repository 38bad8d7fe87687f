using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torvovo.Control.Tests;

/// <summary>
/// The full application holds the machine-wide instance mutex, so its tests run alone, one after
/// another.
/// </summary>
[CollectionDefinition("control-application", DisableParallelization = true)]
public sealed class ControlApplicationCollection;

/// <summary>
/// The control host started as the README starts it with a mining component: the mining-component
/// stand-in, the pool list shipped with the client, a client root, settings and a GPU state of its
/// own.
/// </summary>
sealed class AppRig : IAsyncDisposable
{
    static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
    public static string Wrapper => Path.Combine(Repo(), "stubs", "obvitor-wrapper", "obvitor-wrapper.exe");
    public static string Sha => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Wrapper)));
    public readonly string Dir, Root, StateFile, Pipe = HostJobTests.NewPipe();
    readonly Dictionary<string, string?> _saved = [];
    readonly HashSet<int> _pids = [];
    HostProcess? _host;

    public AppRig()
    {
        Dir = Path.Combine(Path.GetTempPath(), "torvovo-app-tests", Guid.NewGuid().ToString("N"));
        Root = Path.Combine(Dir, "root");
        StateFile = Path.Combine(Dir, "state", "control-state.json");
        Directory.CreateDirectory(Path.Combine(Root, "tools"));
        File.Copy(Path.Combine(Repo(), "005_LanviTia", "tools", "obvitor_pools.json"), Path.Combine(Root, "tools", "obvitor_pools.json"));
        File.Copy(Path.Combine(Repo(), "stubs", "nvidia-smi", "gpu-state.default.json"), Path.Combine(Dir, "gpu-state.json"));
        Set("TORVOVO_GPU_STATE", Path.Combine(Dir, "gpu-state.json"));
        Set("TORVOVO_FAULT_QUEUE_ROOT", Path.Combine(Dir, "faults"));
    }

    void Set(string name, string value)
    {
        _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public string[] Arguments => ["--pipe-name", Pipe, "--state-file", StateFile, "--client-root", Root,
        "--mining-component-file", Wrapper, "--mining-component-sha", Sha, "--settings-dir", Path.Combine(Dir, "settings")];

    public HostProcess Start(string[]? arguments = null) => _host = HostProcess.Start(arguments ?? Arguments);

    /// <summary>Ends the host as a crash or power loss would, leaving the saved state as it was.</summary>
    public async Task KillAsync()
    {
        await _host!.DisposeAsync();
        _host = null;
        foreach (var pid in _pids) Kill(pid);
    }

    static void Kill(int pid)
    {
        try { using var process = Process.GetProcessById(pid); process.Kill(true); process.WaitForExit(5000); }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException) { }
    }

    public async Task<ControlResponse> SendAsync(string action, object? payload = null)
    {
        var response = await HostProcess.SendAsync(Pipe, new ControlRequest(action + "-" + Guid.NewGuid().ToString("N")[..6], action,
            Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload)));
        if (response.State?.MinerPid is { } pid) _pids.Add(pid);
        return response;
    }

    public async Task<ControlHostSnapshot> StateAsync()
    {
        var reply = await SendAsync("state");
        Assert.True(reply.Ok, reply.Error);
        return reply.Payload!.Value.Deserialize<ControlHostSnapshot>()!;
    }

    public async Task<T> WaitAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var attempt = 0; ; attempt++)
        {
            var value = await read();
            if (done(value)) return value;
            Assert.True(attempt < 150, "the host never got there");
            await Task.Delay(100);
        }
    }

    /// <summary>Saves a wallet through the pipe, as the client's settings patch does.</summary>
    public async Task<ControlResponse> SetWalletAsync(string wallet)
    {
        var read = (await SendAsync("settings.read")).Payload!.Value.Deserialize<ControlSettingsSnapshot>()!;
        return await SendAsync("settings.patch", new ControlSettingsPatch(read.Revision, JsonSerializer.SerializeToElement(new { Wallet = wallet })));
    }

    public string[] Runs(string mode)
    {
        var log = Path.Combine(Root, "logs", "obvitor-wrapper-runs.log");
        return File.Exists(log) ? File.ReadAllLines(log).Where(line => line.Split(' ')[1] == mode).ToArray() : [];
    }

    public async Task<ControlEventRecord[]> EventsAsync()
        => (await SendAsync("events.read", new ControlEventQuery(0, 256, 0))).Payload!.Value.Deserialize<ControlEventBatch>()!.Events;

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_host is not null) await _host.DisposeAsync();
            foreach (var pid in _pids) Kill(pid);
        }
        finally
        {
            foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

[Collection("control-application")]
public class ApplicationTests
{
    const string Wallet = "obv-test-wallet-1";

    [Fact]
    public async Task StateCarriesSettingsMiningHardwareAndNetbar()
    {
        await using var rig = new AppRig();
        rig.Start();
        var state = await rig.StateAsync();
        Assert.Equal((RunIntent.Stopped, ExecutionState.Idle), (state.Runtime.Intent, state.Runtime.Execution));
        Assert.NotNull(state.Settings);
        Assert.Null(state.Mining);
        Assert.True(state.Hardware!.Value.TryGetProperty("oc", out _));
        Assert.Equal(JsonValueKind.Object, state.Netbar!.Value.ValueKind);
    }

    [Fact]
    public async Task SettingsPatchFlushAndReadRoundTrip()
    {
        await using var rig = new AppRig();
        rig.Start();
        var patched = await rig.SetWalletAsync(Wallet);
        Assert.True(patched.Ok, patched.Error);
        var snapshot = patched.Payload!.Value.Deserialize<ControlSettingsSnapshot>()!;
        var flushed = await rig.SendAsync("settings.flush", new ControlSettingsFlush(snapshot.Revision));
        Assert.True(flushed.Ok, flushed.Error);
        var read = (await rig.SendAsync("settings.read")).Payload!.Value.Deserialize<ControlSettingsSnapshot>()!;
        Assert.Equal((snapshot.Revision, Wallet), (read.PersistedRevision, read.Settings.GetProperty("Wallet").GetString()));
        Assert.True(File.Exists(Path.Combine(rig.Dir, "settings", "Torvovo", "settings.json")));
        var stale = await rig.SendAsync("settings.patch", new ControlSettingsPatch(snapshot.Revision - 1, JsonSerializer.SerializeToElement(new { Worker = "w2" })));
        Assert.Equal((false, "settings_conflict"), (stale.Ok, stale.Error));
        Assert.Contains(await rig.EventsAsync(), item => item.Kind == "settings" && item.Code == "saved");
    }

    [Fact]
    public async Task UiAttachFaultDetachAndReplace()
    {
        await using var rig = new AppRig();
        rig.Start();
        Assert.True((await rig.SendAsync("ui.ready", new ControlUiReady(4242, "0.3.38"))).Ok);
        Assert.Equal(4242, (await rig.StateAsync()).Ui!.Pid);
        Assert.True((await rig.SendAsync("ui.fault", new ControlUiFault("ui-test", "ui_broken", "detail"))).Ok);
        Assert.True((await rig.SendAsync("ui.detach", new ControlUiDetach(4242))).Ok);
        Assert.Null((await rig.StateAsync()).Ui);
        Assert.True((await rig.SendAsync("ui.replace")).Ok);
        var events = await rig.EventsAsync();
        Assert.Contains(events, item => item.Kind == "fault" && item.Code == "ui_broken");
        Assert.Equal(["ready", "detached", "replace"], events.Where(item => item.Kind == "ui").Select(item => item.Code!));
    }

    [Fact]
    public async Task ComponentPathsAndDownloadPolicy()
    {
        await using var rig = new AppRig();
        // Started with a relative component path, as the README starts it; the client takes only full paths.
        var relative = Path.GetRelativePath(Environment.CurrentDirectory, AppRig.Wrapper);
        rig.Start(rig.Arguments.Select(argument => argument == AppRig.Wrapper ? relative : argument).ToArray());
        var paths = (await rig.SendAsync("components.paths")).Payload!.Value.Deserialize<ControlToolPaths>()!;
        Assert.Equal(AppRig.Wrapper, paths.Mining);
        var policy = await rig.SendAsync("updates.component-download-policy");
        Assert.True(policy.Payload!.Value.GetProperty("Allowed").GetBoolean());
    }

    [Fact]
    public async Task MiningStartRunsTheComponentAndItsSharesReachStateAndEvents()
    {
        await using var rig = new AppRig();
        rig.Start();
        await rig.SetWalletAsync(Wallet);
        var started = await rig.SendAsync("mining.start", new ControlMiningStart());
        Assert.True(started.Ok, started.Error);
        Assert.Equal((RunIntent.Running, ExecutionState.Running), (started.State.Intent, started.State.Execution));
        Assert.True(HostJobTests.Alive(started.State.MinerPid!.Value));
        var run = Assert.Single(await rig.WaitAsync(() => Task.FromResult(rig.Runs("mining")), runs => runs.Length > 0));
        Assert.Contains($"\"--wallet\", \"{Wallet}\"", run);
        Assert.Contains("\"--profile\", \"peak-kryptex\"", run);
        var state = await rig.WaitAsync(rig.StateAsync, state => state.Hardware?.GetProperty("mining") is { ValueKind: JsonValueKind.Object } mining
            && mining.GetProperty("accepted").GetInt64() > 0);
        var telemetry = state.Hardware!.Value.GetProperty("mining");
        Assert.EndsWith("MH/s", telemetry.GetProperty("hashrate").GetString());
        Assert.Equal(3, telemetry.GetProperty("per_gpu").GetArrayLength());
        Assert.Equal(("OBVITOR", "peakminer", false), (state.Mining!.Coin, state.Mining.Miner, state.Mining.WaitingForServer));
        var events = await rig.EventsAsync();
        Assert.Contains(events, item => item.Kind == "mining" && item.Code == "share_accepted");
        Assert.Contains(events, item => item.Kind == "output" && item.Text!.StartsWith("API: [status-json]"));
    }

    [Fact]
    public async Task MiningStartWithoutWalletIsRefused()
    {
        await using var rig = new AppRig();
        rig.Start();
        var refused = await rig.SendAsync("mining.start", new ControlMiningStart());
        Assert.Equal((false, "mining_identity_invalid", RunIntent.Stopped), (refused.Ok, refused.Error, refused.State.Intent));
        Assert.Equal("Enter a wallet address or pool username.", refused.Payload!.Value.GetProperty("Validation").GetProperty("English").GetString());
        Assert.Empty(rig.Runs("mining"));
    }

    [Fact]
    public async Task MiningRestartRelaunchesAndStopEndsTheRun()
    {
        await using var rig = new AppRig();
        rig.Start();
        await rig.SetWalletAsync(Wallet);
        var started = await rig.SendAsync("mining.start", new ControlMiningStart());
        var restarted = await rig.SendAsync("mining.restart", new ControlMiningStart("remote", true, started.State.IntentRevision));
        Assert.True(restarted.Ok, restarted.Error);
        Assert.Equal(started.State.IntentRevision + 1, restarted.State.IntentRevision);
        Assert.NotEqual(started.State.MinerPid, restarted.State.MinerPid);
        Assert.False(HostJobTests.Alive(started.State.MinerPid!.Value));
        var superseded = await rig.SendAsync("mining.restart", new ControlMiningStart("remote", true, started.State.IntentRevision));
        Assert.Equal((false, "start_superseded"), (superseded.Ok, superseded.Error));
        var stopped = await rig.SendAsync("mining.stop");
        Assert.Equal((true, RunIntent.Stopped, (int?)null), (stopped.Ok, stopped.State.Intent, stopped.State.MinerPid));
        Assert.False(HostJobTests.Alive(restarted.State.MinerPid!.Value));
        Assert.Null((await rig.StateAsync()).Mining);
    }

    [Fact]
    public async Task HostRestartResumesSavedMining()
    {
        await using var rig = new AppRig();
        rig.Start();
        await rig.SetWalletAsync(Wallet);
        var first = await rig.SendAsync("mining.start", new ControlMiningStart());
        await rig.WaitAsync(() => Task.FromResult(rig.Runs("mining")), runs => runs.Length == 1);
        await rig.WaitAsync(() => rig.SendAsync("state"), reply => !reply.State.PersistencePending);
        await rig.KillAsync();
        rig.Start();
        var resumed = await rig.WaitAsync(() => rig.SendAsync("state"), reply => reply.State.Execution == ExecutionState.Running);
        Assert.Equal(RunIntent.Running, resumed.State.Intent);
        Assert.NotEqual(first.State.MinerPid, resumed.State.MinerPid);
                await rig.WaitAsync(() => Task.FromResult(rig.Runs("mining")), runs => runs.Length == 2);
    }

    [Fact]
    public async Task HostReplaceHandsTheRunOverToTheNextHost()
    {
        await using var rig = new AppRig();
        rig.Start();
        await rig.SetWalletAsync(Wallet);
        var started = await rig.SendAsync("mining.start", new ControlMiningStart());
        var replaced = await rig.SendAsync("host.replace", new ControlHostReplacement(started.State.IntentRevision));
        Assert.True(replaced.Ok, replaced.Error);
        Assert.Equal((RunIntent.Running, ExecutionState.Exited), (replaced.State.Intent, replaced.State.Execution));
        Assert.False(HostJobTests.Alive(started.State.MinerPid!.Value));
        var settings = (await rig.SendAsync("settings.read")).Payload!.Value.Deserialize<ControlSettingsSnapshot>()!;
        Assert.True(settings.Settings.GetProperty("ExitedForUpdate").GetBoolean());
        var stale = await rig.SendAsync("host.replace", new ControlHostReplacement(started.State.IntentRevision - 1));
        Assert.Equal((false, "update_superseded"), (stale.Ok, stale.Error));
        await rig.WaitAsync(() => rig.SendAsync("settings.read"), reply => !reply.Payload!.Value.Deserialize<ControlSettingsSnapshot>()!.PersistencePending);
        await rig.KillAsync();
        rig.Start();
        var resumed = await rig.WaitAsync(() => rig.SendAsync("state"), reply => reply.State.Execution == ExecutionState.Running);
        Assert.Equal(RunIntent.Running, resumed.State.Intent);
        var after = (await rig.SendAsync("settings.read")).Payload!.Value.Deserialize<ControlSettingsSnapshot>()!;
        Assert.False(after.Settings.GetProperty("ExitedForUpdate").GetBoolean());
    }

    [Fact]
    public async Task ExitStopsTheMinerAndEndsTheHost()
    {
        await using var rig = new AppRig();
        var host = rig.Start();
        await rig.SetWalletAsync(Wallet);
        var started = await rig.SendAsync("mining.start", new ControlMiningStart());
        var exited = await rig.SendAsync("exit");
        Assert.Equal((true, RunIntent.Exiting, ExecutionState.Exited), (exited.Ok, exited.State.Intent, exited.State.Execution));
        Assert.Equal(0, await host.ExitAsync(TimeSpan.FromSeconds(20)));
        Assert.False(HostJobTests.Alive(started.State.MinerPid!.Value));
    }

    [Fact]
    public async Task IdleHeartbeatRunsWhileIdleAndTheCarrierDeliversFaults()
    {
        await using var rig = new AppRig();
        rig.Start();
        await rig.WaitAsync(() => Task.FromResult(rig.Runs("idle-heartbeat")), runs => runs.Length > 0);
        Assert.Contains("\"--idle-heartbeat\"", rig.Runs("idle-heartbeat")[0]);
        await rig.SendAsync("ui.fault", new ControlUiFault("ui-test", "ui_broken", "detail"));
        await rig.WaitAsync(() => Task.FromResult(rig.Runs("fault-heartbeat")), runs => runs.Length > 0);
        Assert.Contains("\"--policy-url\"", rig.Runs("fault-heartbeat")[0]);
    }
}

/// <summary>The rules the application's jobs rest on, through the application as the host builds it.</summary>
[Collection("control-application")]
public class ApplicationRuleTests
{
    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>An application over the rig's folders with the given saved run intent and settings.</summary>
    static ControlApplication Open(AppRig rig, RunIntent intent, Action<LanviTia.Settings> settings, bool checkpointOnly = false,
        string policyUrl = "http://127.0.0.1:9/v1/policy", string? device = null)
    {
        var seed = LanviTia.Settings.Default();
        settings(seed);
        var primary = Path.Combine(rig.Dir, "settings", "Torvovo", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(primary)!);
        File.WriteAllText(primary, JsonSerializer.Serialize(seed));
        return new ControlApplication(new ControlProductOptions(rig.Root, rig.StateFile,
                new HostMiningComponent(AppRig.Wrapper, AppRig.Sha, rig.Root, policyUrl),
                SettingsDirectory: Path.Combine(rig.Dir, "settings"), DeviceId: device, RestoreCheckpointOnly: checkpointOnly),
            (_, _) => Task.CompletedTask, intent, 1, intent == RunIntent.Running ? new LaunchPlan(AppRig.Wrapper, rig.Root, ["--root", rig.Root]) : null, null);
    }

    [Theory]
    [InlineData(RunIntent.Running, false, false, false, "avoid", false, true)]
    [InlineData(RunIntent.Stopped, true, false, false, "avoid", false, true)]
    [InlineData(RunIntent.Stopped, false, true, false, "avoid", false, true)]
    [InlineData(RunIntent.Stopped, false, true, true, "manual", false, false)]
    [InlineData(RunIntent.Stopped, false, true, true, "full", false, true)]
    [InlineData(RunIntent.Stopped, true, true, false, "avoid", true, false)]
    [InlineData(RunIntent.Running, false, false, false, "avoid", true, true)]
    public async Task StartupRestoreFollowsSavedIntentAutoMineAndNetbarMode(RunIntent saved, bool expectedMining, bool autoMine,
        bool netbar, string mode, bool checkpointOnly, bool mines)
    {
        await using var rig = new AppRig();
        await using var app = Open(rig, saved, settings =>
        {
            (settings.Wallet, settings.ExpectedMining, settings.AutoMine) = ("obv-test-wallet-1", expectedMining, autoMine);
            (settings.SingleBackgroundSilent, settings.NetbarMode, settings.ExitedForUpdate) = (netbar, mode, true);
        }, checkpointOnly);
        var state = await app.RestoreMiningIntentAsync(CancellationToken.None);
        Assert.Equal(mines, state is { Intent: RunIntent.Running, Execution: ExecutionState.Running, MinerPid: not null });
        // The update marker is cleared once the boot decision reads it; a checkpoint-only start
        // with nothing saved to resume returns before that.
        Assert.Equal(checkpointOnly && saved != RunIntent.Running, app.Settings.Current.ExitedForUpdate);
    }

    [Fact]
    public async Task SavedMiningWithoutWalletIsNotRelaunched()
    {
        await using var rig = new AppRig();
        await using var app = Open(rig, RunIntent.Running, settings => settings.Wallet = "");
        var state = await app.RestoreMiningIntentAsync(CancellationToken.None);
        Assert.Equal((RunIntent.Running, ExecutionState.Recovering, (int?)null), (state.Intent, state.Execution, state.MinerPid));
    }

    [Fact]
    public void SettingsPatchNeedsTheCurrentRevisionOrAnUnchangedBaseValue()
    {
        var owner = new ControlSettingsOwner(LanviTia.Settings.Default(), (_, _) => Task.CompletedTask, new ControlEventJournal());
        var first = owner.Patch(new(0, Json(new { Wallet = "a" })));
        Assert.Equal((true, 1L), (first.Accepted, first.Snapshot.Revision));
        Assert.Equal("settings_conflict", owner.Patch(new(0, Json(new { Worker = "w" }))).Error);
        var unchangedBase = owner.Patch(new(0, Json(new { Worker = "w" }), Json(new { Worker = owner.Current.Worker })));
        Assert.Equal((true, 2L), (unchangedBase.Accepted, unchangedBase.Snapshot.Revision));
        Assert.Equal("settings_conflict", owner.Patch(new(2, Json(new { Wallet = "b" }), Json(new { Wallet = "x" }))).Error);
        Assert.Equal("unknown_settings_field", owner.Patch(new(2, Json(new { Nope = 1 }))).Error);
        Assert.Equal("settings_conflict", owner.Patch(new(2, Json(new { Wallet = "b" }), Epoch: "other")).Error);
        var empty = owner.Patch(new(2, Json(new { })));
        Assert.Equal((true, 2L, "a"), (empty.Accepted, empty.Snapshot.Revision, owner.Current.Wallet));
    }

    [Fact]
    public async Task MinerStatusAndShareLinesFeedHealthFactsAndTelemetry()
    {
        await using var rig = new AppRig();
        await using var app = Open(rig, RunIntent.Stopped, _ => { });
        app.Mining.Output("API: [status-json] {\"hr\": 61000000, \"gpus\": [{\"id\": 0, \"hr\": \"30.5 MH/s\", \"w\": 180, \"t\": 64}, {\"id\": 1, \"hr\": 30500000, \"w\": 175, \"t\": 71}]}", false);
        app.Mining.Output("pool share accepted gpu=0 accepted=4 rejected=1", false);
        app.Mining.Output("API: [status-json] not json", false);
        app.Mining.Output("GPU0: 30.50 MH/s, 64 C, 180 W", false);
        Assert.Equal(71, app.Health.Read().MaxTempC);
        var telemetry = app.Mining.Telemetry!.Value;
        Assert.Equal(("61.0 MH/s", 4L, 1L), (telemetry.GetProperty("hashrate").GetString(), telemetry.GetProperty("accepted").GetInt64(), telemetry.GetProperty("rejected").GetInt64()));
        Assert.Equal(4, telemetry.GetProperty("per_gpu")[0].GetProperty("accepted").GetInt64());
        Assert.Equal("30.5 MH/s", telemetry.GetProperty("per_gpu")[1].GetProperty("hashrate").GetString());
    }

    [Fact]
    public async Task StopClearsTheRunsHashrateAndShares()
    {
        await using var rig = new AppRig();
        await using var app = Open(rig, RunIntent.Stopped, _ => { });
        app.Mining.Output("API: [status-json] {\"hr\": 61000000}", false);
        app.Mining.Output("pool share accepted gpu=0 accepted=4 rejected=1", false);
        Assert.NotNull(app.Mining.Telemetry);
        app.Mining.CompleteStartupDecision();
        Assert.True((await app.Mining.HandleAsync(new ControlRequest("stop", "mining.stop"), CancellationToken.None)).Ok);
        Assert.Null(app.Mining.Telemetry);
    }

    [Fact]
    public async Task TheSavedDirectNodeChoiceReachesTheComponent()
    {
        await using var rig = new AppRig();
        var node = new LanviTia.CustomPoolNode { Coin = "OBVITOR", PoolFamily = "Kryptex", Host = "127.0.0.1", Port = 7777 };
        await using var app = Open(rig, RunIntent.Stopped, settings =>
            (settings.Wallet, settings.AutoMine, settings.DirectNodeProfile, settings.CustomPoolNodes) = ("obv-test-wallet-1", true, node.Id, [node]));
        Assert.Equal(ExecutionState.Running, (await app.RestoreMiningIntentAsync(CancellationToken.None)).Execution);
        var run = Assert.Single(await rig.WaitAsync(() => Task.FromResult(rig.Runs("mining")), runs => runs.Length > 0));
        Assert.Contains($"\"--direct-node-profile\", \"{node.Id}\"", run);
        Assert.Contains("\"--direct-custom-nodes\"", run);
    }

    [Fact]
    public async Task TelemetryFollowsTheSessionTheComponentReportsToTheBackend()
    {
        await using var rig = new AppRig();
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = Process.Start(new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(AppRig.Wrapper))!, "obvitor-server", "obvitor-server.exe"),
            ["-listen", "127.0.0.1:" + port, "-root", rig.Root]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        try
        {
            Directory.CreateDirectory(Path.Combine(rig.Root, "config"));
            File.WriteAllText(Path.Combine(rig.Root, "config", "obvitor-device-id"), "device-under-test\n");
            await using var app = Open(rig, RunIntent.Stopped, settings => (settings.Wallet, settings.AutoMine) = ("obv-test-wallet-1", true),
                policyUrl: $"http://127.0.0.1:{port}/v1/policy", device: "device-under-test");
            using var lifetime = new CancellationTokenSource();
            await app.StartAsync(lifetime.Token);
            Assert.Equal(ExecutionState.Running, (await app.RestoreMiningIntentAsync(CancellationToken.None)).Execution);
            var telemetry = await rig.WaitAsync(() => Task.FromResult(app.Mining.Telemetry), value => value?.TryGetProperty("direct_pool", out _) == true);
            Assert.Equal(3, telemetry!.Value.GetProperty("per_gpu").GetArrayLength());
            Assert.EndsWith("MH/s", telemetry.Value.GetProperty("hashrate").GetString());
        }
        finally
        {
            server.Kill(true);
            server.WaitForExit();
        }
    }
}
