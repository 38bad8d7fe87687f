using System.Text.Json;
using LanviTia;

namespace Torvovo.Control.Tests;

/// <summary>A miner that may refuse to stop, for the runtime the netbar service pauses and resumes.</summary>
sealed class NetbarMiner : IMiningExecution
{
    public bool Alive, Stubborn;
    public int Starts;
    public int? Pid => Alive ? 4242 : null;
    public bool IsAlive => Alive;
    public Task StartAsync(LaunchPlan plan, Action<string, bool> output, CancellationToken cancellation) { Starts++; Alive = true; return Task.CompletedTask; }
    public Task StopAsync(CancellationToken cancellation) { if (!Stubborn) Alive = false; return Task.CompletedTask; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

sealed class NetbarSignals : IHostNetbarSignals
{
    public bool Game;
    public bool AvoidRunning(ISet<string> avoidExeLower) => Game && avoidExeLower.Contains("n9game.exe");
    public double InputIdleSeconds() => double.PositiveInfinity;
    public double? OtherGpu3dPercent(IReadOnlyCollection<int> ownedPids) => null;
}

[Collection("gpu-stand-ins")]
public class HostServiceRuleTests
{
    static async Task<(ControlRuntime Runtime, NetbarMiner Miner, NetbarSignals Signals, HostNetbarRestService Netbar, Func<long, long> Advance, ControlEventJournal Events)> NetbarAsync()
    {
        var events = new ControlEventJournal();
        var settings = new ControlSettingsOwner(new Settings { SingleBackgroundSilent = true, NetbarListInitialized = true, NetbarAvoidExes = ["n9game.exe"] },
            (_, _) => Task.CompletedTask, events);
        var miner = new NetbarMiner();
        var runtime = new ControlRuntime(miner, (_, _) => Task.CompletedTask, (_, _) => { }, RunIntent.Stopped, 0, null);
        await runtime.StartAsync(new LaunchPlan("miner", "/", []));
        var signals = new NetbarSignals();
        long ms = 1_000_000;
        return (runtime, miner, signals, new HostNetbarRestService(runtime, settings, events, signals, monotonicMs: () => ms), by => ms += by, events);
    }

    [Fact]
    public async Task NetbarYieldsToAGameAndResumesAfterAClearMinute()
    {
        var (runtime, _, signals, netbar, advance, events) = await NetbarAsync();
        await netbar.TickAsync();
        Assert.Equal(RunIntent.Running, runtime.Snapshot.Intent);
        signals.Game = true;
        await netbar.TickAsync();
        Assert.Equal(RunIntent.Yielded, runtime.Snapshot.Intent);
        // The client shows the yield under the kind and code it reads.
        Assert.Contains((await events.ReadAsync(new ControlEventQuery(0, 64, 0))).Events, e => e is { Kind: "netbar-rest", Code: "netbar_yielded" });
        signals.Game = false;
        await netbar.TickAsync();
        advance(30_000);
        // The game is back before the minute is over: the clock starts again.
        signals.Game = true;
        await netbar.TickAsync();
        signals.Game = false;
        await netbar.TickAsync();
        advance(59_000);
        await netbar.TickAsync();
        Assert.Equal(RunIntent.Yielded, runtime.Snapshot.Intent);
        Assert.Equal(1, netbar.Snapshot.IdleRemainingSeconds);
        advance(2_000);
        await netbar.TickAsync();
        Assert.Equal(RunIntent.Running, runtime.Snapshot.Intent);
        Assert.False(netbar.Snapshot.Yielded);
        // A pause someone asked for is not turned into a yield the service would end.
        await runtime.PauseAsync(RunIntent.Resting);
        signals.Game = true;
        await netbar.TickAsync();
        Assert.Equal(RunIntent.Resting, runtime.Snapshot.Intent);
    }

    [Fact]
    public async Task NetbarStopsResumingAfterThreeFailures()
    {
        var (runtime, miner, signals, netbar, advance, _) = await NetbarAsync();
        miner.Stubborn = true;
        signals.Game = true;
        await netbar.TickAsync();
        signals.Game = false;
        await netbar.TickAsync();
        for (var window = 0; window < 4; window++)
        {
            advance(61_000);
            await netbar.TickAsync();
        }
        Assert.Equal(RunIntent.Yielded, runtime.Snapshot.Intent);
        Assert.Equal(HostNetbarRestService.MaxResumeFailures, netbar.Snapshot.ResumeFailures);
        Assert.True(netbar.Snapshot.ResumeExhausted);
        Assert.Equal(1, miner.Starts);
        // Mining started again by hand clears the count.
        miner.Stubborn = false;
        await runtime.PauseAsync(RunIntent.Stopped);
        await runtime.StartAsync(new LaunchPlan("miner", "/", []));
        await netbar.TickAsync();
        Assert.False(netbar.Snapshot.ResumeExhausted);
    }

    [Fact]
    public async Task DriverCrashRebootsStopAtTheLoopLimitAndSoonAfterBoot()
    {
        await using (var rig = new HostServicesRig(s =>
        {
            s.AutoRebootOnDriverCrash = true;
            s.DriverCrashRebootsUtc = [DateTime.UtcNow.AddHours(-5), DateTime.UtcNow.AddHours(-3), DateTime.UtcNow.AddHours(-1)];
        }))
        {
            await rig.MineAsync();
            var watch = new CrashWatch(rig);
            await watch.CrashAsync(Path.Combine(rig.Dir, "event-log.jsonl"));
            Assert.Contains(watch.Events, e => e.Code == "driver_reboot_loop_limited");
            Assert.Null(rig.Json("shutdown.json"));
            Assert.Equal(RunIntent.Running, rig.App.Runtime.Snapshot.Intent);
        }
        await using (var rig = new HostServicesRig(s => s.AutoRebootOnDriverCrash = true))
        {
            await rig.MineAsync();
            var watch = new CrashWatch(rig, uptimeMs: 600_000);
            await watch.CrashAsync(Path.Combine(rig.Dir, "event-log.jsonl"));
            Assert.Contains(watch.Events, e => e.Code == "driver_failure_soon_after_boot");
            Assert.NotEqual(DateTime.MinValue, rig.App.Settings.Current.DriverCrashBlockedBootUtc);
            Assert.Null(rig.Json("shutdown.json"));
        }
    }

    [Fact]
    public async Task UpdateReceiptsSettleOnlyTheRequestTheyName()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torvovo-host-services-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var digest = new string('a', 64);
            JsonElement? offer = null;
            await using var updates = new HostComponentUpdateService(dir, new ControlEventJournal()) { Candidate = _ => Task.FromResult(new HostBaseUpdateSourceSnapshot("1.0.0", Update: offer)) };
            var pending = await updates.RequestFleetAsync("cmd-1", "apply", null, CancellationToken.None);
            Assert.Equal("update_pending", pending.Error);
            // A retry of the same command resumes the same request rather than adding one.
            await updates.RequestFleetAsync("cmd-1", "apply", null, CancellationToken.None);
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "component-update-requests")));
            await updates.ProcessRequestsAsync(CancellationToken.None);
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "component-update-requests")));
            var settled = await updates.RequestFleetAsync("cmd-1", "apply", null, CancellationToken.None);
            Assert.True(settled.Ok, settled.Error);
            Assert.Equal("current", settled.Payload!.Value.GetProperty("Phase").GetString());
            // The same command id as another operation is not the request the receipt names.
            Assert.Equal("update_request_conflict", (await updates.RequestFleetAsync("cmd-1", "prefetch", null, CancellationToken.None)).Error);
            offer = JsonSerializer.SerializeToElement(new { url = Path.Combine(dir, "none.zip"), sha256 = new string('b', 64) });
            await updates.RequestFleetAsync("cmd-2", "prefetch", digest, CancellationToken.None);
            await updates.ProcessRequestsAsync(CancellationToken.None);
            var mismatch = await updates.RequestFleetAsync("cmd-2", "prefetch", digest, CancellationToken.None);
            Assert.Equal("update_target_mismatch", mismatch.Error);
            Assert.Equal("update_request_conflict", (await updates.RequestFleetAsync("cmd-2", "prefetch", new string('c', 64), CancellationToken.None)).Error);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task AQueuedFaultReportNotesTheDeviceTokenWithoutHoldingIt()
    {
        var dir = Path.Combine(Path.GetTempPath(), "torvovo-fault-tests", Guid.NewGuid().ToString("N"));
        try
        {
            await using (var diagnostics = new ControlHostDiagnostics(new ControlEventJournal(), dir, Path.Combine(dir, "journal.jsonl"),
                Settings.Default, () => "device-token-secret"))
                diagnostics.Record("mining", "miner_exited", "exit 3");
            var report = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(dir, "local"), "*.json"))));
            Assert.True(report.RootElement.GetProperty("deviceTokenPresent").GetBoolean());
            Assert.DoesNotContain("device-token-secret", report.RootElement.GetRawText());
        }
        finally { Directory.Delete(dir, true); }
    }
}
