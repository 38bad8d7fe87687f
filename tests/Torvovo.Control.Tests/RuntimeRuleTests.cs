using System.Buffers.Binary;
using System.IO.Pipes;

namespace Torvovo.Control.Tests;

/// <summary>The runtime and pipe rules the jobs rest on, through ControlPipeServer and ControlRuntime as Program joins them.</summary>
public class RuntimeRuleTests
{
    static ControlRuntime NewRuntime(long revision = 0) => new(new ProcessMiningExecution(),
        (_, _) => Task.CompletedTask, (_, _) => { }, RunIntent.Stopped, revision, null);

    [Fact]
    public async Task StaleExpectedRevisionIsRefused()
    {
        await using var runtime = NewRuntime(5);
        var refused = await runtime.StartIfCurrentAsync(HostJobTests.SleepPlan(), 4);
        Assert.Equal((ExecutionState.Idle, (int?)null, 5L), (refused.Execution, refused.MinerPid, refused.IntentRevision));

        var started = await runtime.StartIfCurrentAsync(HostJobTests.SleepPlan(), 5);
        Assert.Equal((ExecutionState.Running, 6L), (started.Execution, started.IntentRevision));
        var kept = await runtime.PauseAutomaticAsync(RunIntent.Resting, 5);
        Assert.Equal((RunIntent.Running, started.MinerPid), (kept.Intent, kept.MinerPid));
    }

    [Fact]
    public async Task DuplicateRequestIdAnswersTheFirstReplyAndOtherContentConflicts()
    {
        await using var runtime = NewRuntime();
        using var stop = new CancellationTokenSource();
        var pipe = HostJobTests.NewPipe();
        var server = new ControlPipeServer(pipe, runtime, stop.Cancel, (_, _) => { }).RunAsync(stop.Token);
        var request = new ControlRequest("same", "start", HostJobTests.SleepPlan());

        var first = await HostProcess.SendAsync(pipe, request);
        var again = await HostProcess.SendAsync(pipe, request);
        Assert.Equal(first, again);
        var conflict = await HostProcess.SendAsync(pipe, new ControlRequest("same", "stop"));
        Assert.Equal((false, "request_id_conflict"), (conflict.Ok, conflict.Error));
        Assert.Equal(first.State.MinerPid, runtime.Snapshot.MinerPid);
        stop.Cancel();
        await server;
    }

    [Fact]
    public async Task BadFrameIsRefusedWithoutReplyAndServingGoesOn()
    {
        await using var runtime = NewRuntime();
        using var stop = new CancellationTokenSource();
        var pipe = HostJobTests.NewPipe();
        var faults = new List<string>();
        var server = new ControlPipeServer(pipe, runtime, stop.Cancel, (phase, _) => { lock (faults) faults.Add(phase); }).RunAsync(stop.Token);

        await using (var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous))
        {
            await client.ConnectAsync(10_000);
            var prefix = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(prefix, 0);
            await client.WriteAsync(prefix);
            Assert.Equal(0, await client.ReadAsync(new byte[4]));
        }
        lock (faults) Assert.Equal(["frame"], faults);
        Assert.True((await HostProcess.SendAsync(pipe, new ControlRequest("after", "state"))).Ok);
        stop.Cancel();
        await server;
    }
}
