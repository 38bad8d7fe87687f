using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTia;

namespace Torvovo.Control.Tests;

/// <summary>
/// The control host's application with the netbar and system stand-ins (shutdown.exe, powershell.exe,
/// reg.exe) on PATH and state files of its own; env vars are process-wide, so these tests run in
/// the stand-in collection.
/// </summary>
sealed class HostServicesRig : IAsyncDisposable
{
    static string Repo => RepoBeside();
    static string RepoBeside([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
    public static string Stubs => Path.Combine(Repo, "stubs");
    /// <summary>The updater as the solution's build leaves it (Debug or Release).</summary>
    public static string Updater => Directory.EnumerateFiles(Path.Combine(Repo, "004_NorreRex", "bin"), "norrerex", SearchOption.AllDirectories)
        .OrderByDescending(File.GetLastWriteTimeUtc).First();

    public readonly string Dir, Root;
    readonly Dictionary<string, string?> _saved = [];
    public ControlApplication App { get; } = null!;

    /// <param name="application">False for a rig whose host runs as its own process.</param>
    public HostServicesRig(Action<Settings>? settings = null, bool application = true)
    {
        Dir = Path.Combine(Path.GetTempPath(), "torvovo-host-services-tests", Guid.NewGuid().ToString("N"));
        Root = Path.Combine(Dir, "root");
        Directory.CreateDirectory(Root);
        File.WriteAllText(Path.Combine(Root, "Torvovo.exe"), "launcher");
        Set("PATH", string.Join(Path.PathSeparator, new[] { "shutdown", "powershell", "reg", "nvidia-smi" }.Select(name => Path.Combine(Stubs, name)))
            + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Set("TORVOVO_SHUTDOWN_STATE", Path.Combine(Dir, "shutdown.json"));
        Set("TORVOVO_EVENT_LOG", Path.Combine(Dir, "event-log.jsonl"));
        Set("TORVOVO_REGISTRY_STATE", Path.Combine(Dir, "registry.json"));
        Set("TORVOVO_GPU_STATE", Path.Combine(Stubs, "nvidia-smi", "gpu-state.default.json"));
        Set("TORVOVO_FAULT_QUEUE_ROOT", Path.Combine(Dir, "faults"));
        var seed = new Settings();
        settings?.Invoke(seed);
        Directory.CreateDirectory(Path.Combine(Dir, "settings", "Torvovo"));
        File.WriteAllText(Path.Combine(Dir, "settings", "Torvovo", "settings.json"), JsonSerializer.Serialize(seed));
        if (!application) return;
        // One host per machine holds the instance mutex; another test's host may still hold it.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
            try
            {
                App = new ControlApplication(new ControlProductOptions(Root, Path.Combine(Dir, "state", "control-state.json"),
                        new HostMiningComponent("/bin/sleep", "", Root, "http://127.0.0.1:9/v1/policy"), SettingsDirectory: Path.Combine(Dir, "settings")),
                    (_, _) => Task.CompletedTask, RunIntent.Stopped, 0, null, null);
                break;
            }
            catch (IOException error) when (error.Message == "mining_host_already_running" && DateTime.UtcNow < deadline) { }
        // Program decides the start-up restore before serving; mining actions wait for it.
        App.RestoreMiningIntentAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    void Set(string name, string value)
    {
        _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public string StateDirectory => Path.Combine(Dir, "state");

    public async Task<ControlResponse> SendAsync(string action, object? payload = null, LaunchPlan? launch = null)
        => await App.Dispatcher.HandleAsync(new ControlRequest(action + "-" + Guid.NewGuid().ToString("N")[..6], action, launch,
            Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload)), CancellationToken.None);

    /// <summary>Mining as the pipe's start runs it: a long sleep stands in for the miner.</summary>
    public async Task MineAsync()
    {
        var started = await SendAsync("start", launch: new LaunchPlan("/bin/sleep", Dir, ["600"]));
        Assert.True(started.Ok, started.Error);
        Assert.Equal(ExecutionState.Running, App.Runtime.Snapshot.Execution);
    }

    public static async Task UntilAsync(Func<bool> done, int seconds = 20)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !done(); await Task.Delay(100))
            Assert.True(DateTime.UtcNow < deadline, "timed out");
    }

    public JsonNode? Json(string file) => File.Exists(Path.Combine(Dir, file)) ? JsonNode.Parse(File.ReadAllText(Path.Combine(Dir, file))) : null;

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

/// <summary>A driver-crash watch over the application's runtime and settings, on a clock the test moves.</summary>
sealed class CrashWatch
{
    public long Ms = 3_000_000;
    public DateTime Utc = DateTime.UtcNow;
    public double Hashrate = 100;
    public readonly List<HostDriverCrashEvent> Events = [];
    public readonly HostDriverCrashService Service;
    public readonly HostDriverCrashDomain Domain;

    public CrashWatch(HostServicesRig rig, long uptimeMs = 3_000_000)
    {
        Ms = uptimeMs;
        var app = rig.App;
        Service = new HostDriverCrashService(app.Runtime, app.Settings,
            () => JsonSerializer.SerializeToElement(new { gpus = new[] { new { hr = Hashrate } } }), () => Utc,
            new NativeHostDriverCrashEvidence(() => []), new NativeHostDriverCrashActions(),
            (revision, ct) => app.Runtime.PauseForRebootIfCurrentAsync(revision, ct),
            (revision, ct) => app.Runtime.ResumeAfterRebootCancelledAsync(revision, ct),
            (_, _) => Task.FromResult(true), (_, _) => Task.FromResult(false), Events.Add, () => Ms, () => Utc);
        Domain = new HostDriverCrashDomain(Service, app.Runtime, app.SystemSettings.ApplyStartupAsync);
    }

    public async Task AdvanceAsync(int seconds)
    {
        for (var step = 0; step < seconds; step += 16)
        {
            Ms += 16_000;
            Utc = Utc.AddSeconds(16);
            await Service.TickAsync();
        }
    }

    /// <summary>Warm up hashing, then lose the hashrate with a driver reset logged just after.</summary>
    public async Task CrashAsync(string eventLog)
    {
        await AdvanceAsync(200);
        Hashrate = 0;
        File.AppendAllText(eventLog, JsonSerializer.Serialize(new { log = "System", id = 4101, provider = "Display",
            at = Utc.AddSeconds(20).ToString("o"), text = "Display driver nvlddmkm stopped responding and has successfully recovered." }) + "\n");
        await AdvanceAsync(220);
    }

    public async Task<ControlResponse> SendAsync(string action, object? payload = null)
        => await Domain.HandleAsync(new ControlRequest(action, action, Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload)), CancellationToken.None);
}

[Collection("gpu-stand-ins")]
public class HostServicesTests
{
    [Fact]
    public async Task TheHostStartedWithTheMiningComponentAnswersTheseActionsOverThePipe()
    {
        await using var rig = new HostServicesRig(s => s.AutoStart = true, application: false);
        var wrapper = Path.Combine(HostServicesRig.Stubs, "obvitor-wrapper", "obvitor-wrapper.exe");
        var pipe = "host-services-" + Guid.NewGuid().ToString("N")[..8];
        string[] arguments = ["--pipe-name", pipe, "--state-file", Path.Combine(rig.StateDirectory, "control-state.json"), "--client-root", rig.Root,
            "--mining-component-file", wrapper, "--mining-component-sha", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(wrapper))),
            "--settings-dir", Path.Combine(rig.Dir, "settings")];
        HostProcess host;
        // Another host on this machine may hold the instance mutex for a while.
        for (var deadline = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
        {
            host = HostProcess.Start(arguments);
            await Task.Delay(1500);
            if (!host.Process.HasExited || DateTime.UtcNow > deadline) break;
            await host.DisposeAsync();
        }
        await using var running = host;
        async Task<ControlResponse> Send(string action, object? payload = null) => await HostProcess.SendAsync(pipe,
            new ControlRequest(action, action, Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload)));
        Assert.True((await Send("system.startup-sync")).Payload!.Value.GetProperty("autostart").GetBoolean());
        Assert.True((await Send("notice.state")).Ok);
        Assert.True((await Send("failure.configure", new { enabled = true })).Ok);
        Assert.True((await Send("failure.read")).Payload!.Value.GetProperty("Enabled").GetBoolean());
        Assert.Equal("idle", (await Send("updates.state")).Payload!.Value.GetProperty("Phase").GetString());
        Assert.Equal("current", (await Send("updates.prefetch")).Payload!.Value.GetProperty("Phase").GetString());
        Assert.Equal("0.3.38", (await Send("updates.base-source")).Payload!.Value.GetProperty("CurrentVersion").GetString());
        var log = Path.Combine(rig.Root, "test-logs", $"torvovo-control-{DateTime.Now:yyyyMMdd}.log");
        await HostServicesRig.UntilAsync(() => File.Exists(log) && File.ReadAllText(log).Contains("update current"));
    }

    [Fact]
    public async Task AListedGameYieldsMiningAndStateShowsTheRest()
    {
        await using var rig = new HostServicesRig(s =>
        {
            s.SingleBackgroundSilent = true;
            s.NetbarListInitialized = true;
            s.NetbarAvoidExes = ["n9game.exe"];
        });
        await rig.MineAsync();
        var game = Path.Combine(rig.Dir, "n9game");
        File.Copy("/bin/sleep", game);
        File.SetUnixFileMode(game, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var running = Process.Start(game, "60");
        // A miner of this install (the component's name, under its root) that outlived its stop.
        File.Copy("/bin/sleep", Path.Combine(rig.Root, "sleep"));
        File.SetUnixFileMode(Path.Combine(rig.Root, "sleep"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var leftover = Process.Start(Path.Combine(rig.Root, "sleep"), "60");
        try
        {
            await rig.App.Netbar.TickAsync();
            Assert.Equal(RunIntent.Yielded, rig.App.Runtime.Snapshot.Intent);
            Assert.True(leftover.WaitForExit(5000));
            // The Netbar part of state.
            var state = rig.App.Dispatcher.Netbar()!.Value;
            Assert.True(state.GetProperty("Yielded").GetBoolean());
            running.Kill();
            running.WaitForExit();
            await rig.App.Netbar.TickAsync();
            state = rig.App.Dispatcher.Netbar()!.Value;
            Assert.InRange(state.GetProperty("IdleRemainingSeconds").GetInt64(), 50, 60);
        }
        finally
        {
            if (!running.HasExited) running.Kill();
            if (!leftover.HasExited) leftover.Kill();
        }
    }

    [Fact]
    public async Task NoticeStateAnswersTheLatestNoticeAndItsReadMark()
    {
        await using var rig = new HostServicesRig();
        Assert.Equal((null, "cmd-1"), rig.App.OperatorNotices.Show("cmd-1", null, "Closing at 22:00"));
        var state = await rig.SendAsync("notice.state");
        Assert.Equal("Closing at 22:00", state.Payload!.Value.GetProperty("Text").GetString());
        Assert.False(state.Payload!.Value.GetProperty("Read").GetBoolean());
        Assert.True((await rig.SendAsync("notice.read", new { command_id = "cmd-1" })).Ok);
        Assert.True((await rig.SendAsync("notice.state")).Payload!.Value.GetProperty("Read").GetBoolean());
        Assert.Equal("empty_notice", rig.App.OperatorNotices.Show("cmd-2", null, " ").Error);
    }

    [Fact]
    public async Task StartupSyncWritesAndRemovesTheRunEntry()
    {
        await using var rig = new HostServicesRig(s => s.AutoStart = true);
        var sync = await rig.SendAsync("system.startup-sync");
        Assert.True(sync.Ok, sync.Error);
        Assert.True(sync.Payload!.Value.GetProperty("autostart").GetBoolean());
        var run = rig.Json("registry.json")!["HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run"]!;
        Assert.Equal($"\"{Path.Combine(rig.Root, "Torvovo.exe")}\" --startup", (string)run["Torvovo"]!["data"]!);
        rig.App.Settings.Update(s => s.AutoStart = false);
        Assert.False((await rig.SendAsync("system.startup-sync")).Payload!.Value.GetProperty("autostart").GetBoolean());
        Assert.Null(rig.Json("registry.json")!["HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run"]!["Torvovo"]);
    }

    [Fact]
    public async Task ADriverCrashSchedulesARebootThatCancelRevokes()
    {
        await using var rig = new HostServicesRig();
        await rig.MineAsync();
        var watch = new CrashWatch(rig);
        var configured = await watch.SendAsync("failure.configure", new { enabled = true });
        Assert.True(configured.Ok, configured.Error);
        Assert.True(rig.App.Settings.Current.AutoStart);
        await watch.CrashAsync(Path.Combine(rig.Dir, "event-log.jsonl"));
        var read = await watch.SendAsync("failure.read");
        Assert.True(read.Payload!.Value.GetProperty("RebootScheduled").GetBoolean());
        Assert.True(rig.App.Runtime.Snapshot.RebootPending);
        Assert.Equal("restart", (string)rig.Json("shutdown.json")!["pending"]!["action"]!);
        var cancel = await watch.SendAsync("failure.cancel");
        Assert.True(cancel.Ok, cancel.Error);
        Assert.False(cancel.Payload!.Value.GetProperty("RebootScheduled").GetBoolean());
        Assert.Null(rig.Json("shutdown.json")!["pending"]);
        Assert.Equal(RunIntent.Running, rig.App.Runtime.Snapshot.Intent);
        Assert.Empty(rig.App.Settings.Current.DriverCrashRebootsUtc);
    }

    [Fact]
    public async Task UpdatesPrefetchAndApplyAPackageThroughTheUpdater()
    {
        await using var rig = new HostServicesRig();
        var install = Path.Combine(rig.Dir, "install", "Torvovo");
        Directory.CreateDirectory(install);
        File.WriteAllText(Path.Combine(install, "Torvovo.exe"), "launcher");
        File.WriteAllText(Path.Combine(install, "version.txt"), "1.0.0");
        var package = Path.Combine(rig.Dir, "update.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in new[] { ("Torvovo/Torvovo.exe", "launcher 2"), ("Torvovo/version.txt", "2.0.0") })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        }
        var digest = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant();
        await using var updates = new HostComponentUpdateService(rig.StateDirectory, rig.App.Events)
        {
            InstallRoot = install, Updater = HostServicesRig.Updater,
            Candidate = _ => Task.FromResult(new HostBaseUpdateSourceSnapshot("1.0.0", Update: JsonSerializer.SerializeToElement(new { url = new Uri(package).AbsoluteUri, sha256 = digest, version = "2.0.0" })))
        };
        await updates.StartAsync(CancellationToken.None);
        async Task<ControlResponse> Send(string action) => await updates.HandleAsync(new ControlRequest(Guid.NewGuid().ToString("N"), action,
            Payload: JsonSerializer.SerializeToElement(new { expected_digest = digest })), CancellationToken.None);
        var prefetch = await Send("updates.prefetch");
        Assert.True(prefetch.Ok, prefetch.Error);
        Assert.Equal(digest, prefetch.Payload!.Value.GetProperty("ReadyDigest").GetString());
        await Send("updates.apply");
        await HostServicesRig.UntilAsync(() => updates.Snapshot.Phase != "prepared", 60);
        Assert.Equal("applied", updates.Snapshot.Phase);
        Assert.Equal("2.0.0", File.ReadAllText(Path.Combine(install, "version.txt")));
        var state = await rig.SendAsync("updates.state");
        Assert.True(state.Ok);
    }

    [Fact]
    public async Task BaseSourceAnswersTheVersionAndRefusesABadBroadcast()
    {
        await using var rig = new HostServicesRig();
        var idle = (await rig.SendAsync("updates.base-source")).Payload!.Value;
        Assert.Equal(rig.App.ProductVersion, idle.GetProperty("CurrentVersion").GetString());
        Assert.Equal(JsonValueKind.Null, idle.GetProperty("Error").ValueKind);
        Directory.CreateDirectory(Path.Combine(rig.Root, "config"));
        File.WriteAllBytes(Path.Combine(rig.Root, "config", "broadcast-v033.bin"), new byte[100]);
        var bad = (await rig.SendAsync("updates.base-source")).Payload!.Value;
        Assert.Equal("base_source_invalid_data", bad.GetProperty("Error").GetString());
        // An update request over the failed read settles as failed with the source's code.
        await rig.App.Updates.StartAsync(CancellationToken.None);
        var prefetch = await rig.SendAsync("updates.prefetch");
        Assert.Equal(("failed", "base_source_invalid_data"), (prefetch.Payload!.Value.GetProperty("Phase").GetString(), prefetch.Error));
    }

    [Fact]
    public async Task TheRunLogHoldsTheHostsEvents()
    {
        await using var rig = new HostServicesRig();
        await rig.App.Logs.StartAsync(CancellationToken.None);
        rig.App.Settings.Update(s => s.Worker = "rig-9", "host-services-test");
        var file = rig.App.Logs.PathFor(DateTime.Now);
        await HostServicesRig.UntilAsync(() => File.Exists(file) && File.ReadAllText(file).Contains("settings changed"));
        // RigLogCollector reads a line's time from "[HH:mm:ss]" at its start.
        Assert.Contains(File.ReadAllLines(file), line => line.Contains("settings changed") && line[0] == '[' && line[9] == ']');
    }

    [Fact]
    public async Task TheMinersLinesReachTheDriverCrashWatch()
    {
        await using var rig = new HostServicesRig();
        Assert.True((await rig.SendAsync("start", launch: new LaunchPlan("/bin/sh", rig.Dir,
            ["-c", "sleep 1; for i in 1 2 3; do echo 'watchdog: miner stalled, relaunching'; done; sleep 600"]))).Ok);
        // Three kernel relaunches within ten minutes bring the watch's reminder.
        await HostServicesRig.UntilAsync(() => rig.App.Events.ReadAsync(new ControlEventQuery(0, 256, 0)).Result.Events
            .Any(item => item.Kind == "driver" && item.Code == "kernel_restarts_frequent"));
    }

    [Fact]
    public async Task EachMinerLineReachesTheRunLogOnceMasked()
    {
        await using var rig = new HostServicesRig(s => s.Wallet = "rigwallet42");
        await rig.App.Logs.StartAsync(CancellationToken.None);
        Assert.True((await rig.SendAsync("start", launch: new LaunchPlan("/bin/sh", rig.Dir, ["-c", "echo worker: --wallet rigwallet42; sleep 600"]))).Ok);
        var file = rig.App.Logs.PathFor(DateTime.Now);
        await HostServicesRig.UntilAsync(() => File.Exists(file) && File.ReadAllText(file).Contains("worker:"));
        await Task.Delay(500);
        Assert.DoesNotContain("rigwallet42", Assert.Single(File.ReadAllLines(file), line => line.Contains("worker:")));
    }

    [Fact]
    public async Task TheScheduleStopsMiningOnceAtItsTime()
    {
        var stop = DateTime.Now.AddMinutes(-1).ToString("HH:mm");
        await using var rig = new HostServicesRig(s => { s.ScheduleEnabled = true; s.ScheduleStop = stop; });
        await rig.MineAsync();
        await rig.App.Schedule.TickAsync();
        Assert.Equal(RunIntent.Stopped, rig.App.Runtime.Snapshot.Intent);
        Assert.EndsWith("mining.stop", rig.App.Settings.Current.ScheduleFiredFor);
        await rig.MineAsync();
        await rig.App.Schedule.TickAsync();
        Assert.Equal(RunIntent.Running, rig.App.Runtime.Snapshot.Intent);
    }
}
