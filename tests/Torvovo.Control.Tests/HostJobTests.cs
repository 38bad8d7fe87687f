using System.Diagnostics;
using System.Text.Json;

namespace Torvovo.Control.Tests;

/// <summary>The standalone host's jobs, each through the built program over a real pipe.</summary>
public class HostJobTests
{
    internal static string NewPipe() => "torvovo-host-" + Guid.NewGuid().ToString("N")[..12];
    static string NewStateFile() => Path.Combine(Path.GetTempPath(), "torvovo-host-tests", Guid.NewGuid().ToString("N"), "state.json");
    internal static LaunchPlan SleepPlan() => new("/bin/sleep", Path.GetTempPath(), ["300"]);

    internal static bool Alive(int pid)
    {
        try { using var process = Process.GetProcessById(pid); return !process.HasExited; }
        catch (ArgumentException) { return false; }
    }

    static async Task<RuntimeSnapshot> WaitForAsync(string pipe, Func<RuntimeSnapshot, bool> condition)
    {
        for (var attempt = 0; ; attempt++)
        {
            var state = (await HostProcess.SendAsync(pipe, new ControlRequest("wait-" + attempt, "state"))).State;
            if (condition(state)) return state;
            Assert.True(attempt < 200, "host never reached the expected state");
            await Task.Delay(50);
        }
    }

    [Theory]
    [InlineData("--pipe-name")]
    [InlineData("--pipe-name", "p", "--state-file", "s", "--bogus", "x")]
    [InlineData("--pipe-name", "p", "--pipe-name", "q", "--state-file", "s")]
    [InlineData("--state-file", "s", "--product-version", "1")]
    [InlineData("--pipe-name", "p", "--product-version", "1")]
    [InlineData("--pipe-name", "a/b", "--state-file", "s")]
    public async Task UsageErrorsExitTwo(params string[] arguments)
        => Assert.Equal(2, await HostProcess.RunAsync(arguments));

    [Fact]
    public async Task PipeStartsPausesResumesAndStopsTheMiner()
    {
        var pipe = NewPipe();
        await using var host = HostProcess.Start("--pipe-name", pipe, "--state-file", NewStateFile());
        var idle = await HostProcess.SendAsync(pipe, new("state-1", "state"));
        Assert.Equal((RunIntent.Stopped, ExecutionState.Idle, (int?)null), (idle.State.Intent, idle.State.Execution, idle.State.MinerPid));

        var started = await HostProcess.SendAsync(pipe, new("start-1", "start", SleepPlan()));
        Assert.Equal((true, RunIntent.Running, ExecutionState.Running), (started.Ok, started.State.Intent, started.State.Execution));
        var pid = started.State.MinerPid!.Value;
        Assert.True(Alive(pid));

        var rested = await HostProcess.SendAsync(pipe, new("pause-1", "pause", Pause: RunIntent.Resting));
        Assert.Equal((true, RunIntent.Resting, (int?)null), (rested.Ok, rested.State.Intent, rested.State.MinerPid));
        Assert.False(Alive(pid));
        var resumed = await HostProcess.SendAsync(pipe, new("resume-1", "resume", Pause: RunIntent.Resting));
        Assert.Equal((true, RunIntent.Running, ExecutionState.Running), (resumed.Ok, resumed.State.Intent, resumed.State.Execution));
        var yielded = await HostProcess.SendAsync(pipe, new("pause-2", "pause", Pause: RunIntent.Yielded));
        Assert.Equal((true, RunIntent.Yielded), (yielded.Ok, yielded.State.Intent));
        Assert.False(Alive(resumed.State.MinerPid!.Value));

        var refused = await HostProcess.SendAsync(pipe, new("pause-3", "pause", Pause: RunIntent.Running));
        Assert.Equal((false, "action_failed"), (refused.Ok, refused.Error));
        var stopped = await HostProcess.SendAsync(pipe, new("stop-1", "stop"));
        Assert.Equal((true, RunIntent.Stopped, ExecutionState.Idle), (stopped.Ok, stopped.State.Intent, stopped.State.Execution));
    }

    [Fact]
    public async Task SavedMiningIntentRelaunchesItsPlanWhenTheHostStartsAgain()
    {
        var (pipe, stateFile) = (NewPipe(), NewStateFile());
        int firstPid;
        await using (var host = HostProcess.Start("--pipe-name", pipe, "--state-file", stateFile))
        {
            firstPid = (await HostProcess.SendAsync(pipe, new("start-1", "start", SleepPlan()))).State.MinerPid!.Value;
            await WaitForAsync(pipe, state => !state.PersistencePending);
        }
        using (var saved = JsonDocument.Parse(await File.ReadAllTextAsync(stateFile)))
        {
            Assert.Equal((int)RunIntent.Running, saved.RootElement.GetProperty("Intent").GetInt32());
            Assert.Equal("/bin/sleep", saved.RootElement.GetProperty("Launch").GetProperty("Executable").GetString());
        }

        await using var again = HostProcess.Start("--pipe-name", pipe, "--state-file", stateFile);
        var restored = await WaitForAsync(pipe, state => state.Execution == ExecutionState.Running);
        Assert.Equal(RunIntent.Running, restored.Intent);
        Assert.NotEqual(firstPid, restored.MinerPid);
        Assert.True(Alive(restored.MinerPid!.Value));
    }

    [Fact]
    public async Task ExitStopsTheMinerAndTheHost()
    {
        var pipe = NewPipe();
        await using var host = HostProcess.Start("--pipe-name", pipe, "--state-file", NewStateFile());
        var pid = (await HostProcess.SendAsync(pipe, new("start-1", "start", SleepPlan()))).State.MinerPid!.Value;

        var exit = await HostProcess.SendAsync(pipe, new("exit-1", "exit"));
        Assert.Equal((true, RunIntent.Exiting, ExecutionState.Exited), (exit.Ok, exit.State.Intent, exit.State.Execution));
        Assert.Equal(0, await host.ExitAsync(TimeSpan.FromSeconds(30)));
        Assert.False(Alive(pid));
    }

    [Fact]
    public async Task SecondHostOnTheSameStateFileExitsZeroWhileTheFirstRuns()
    {
        var (pipe, stateFile) = (NewPipe(), NewStateFile());
        await using var first = HostProcess.Start("--pipe-name", pipe, "--state-file", stateFile);
        await HostProcess.SendAsync(pipe, new("state-1", "state"));

        Assert.Equal(0, await HostProcess.RunAsync("--pipe-name", NewPipe(), "--state-file", stateFile));
        Assert.True((await HostProcess.SendAsync(pipe, new("state-2", "state"))).Ok);
    }
}
