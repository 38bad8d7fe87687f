using System.Buffers.Binary;
using System.IO.Pipes;
using Torvovo.Control;

namespace Torvovo.ControlProtocol.Tests;

public class PipeProtocolTests
{
    static readonly RuntimeSnapshot Running = new(3, RunIntent.Running, ExecutionState.Running, 42, 1, "");

    /// <summary>Serves one connection: reads a request and answers through <paramref name="reply"/>.</summary>
    static async Task ServeOnceAsync(string name, Func<ControlRequest, ControlResponse> reply)
    {
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        var request = await ControlFraming.ReadAsync<ControlRequest>(server, CancellationToken.None);
        await ControlFraming.WriteAsync(server, reply(request), CancellationToken.None);
    }

    [Fact]
    public async Task RequestAndResponseRoundTripOverThePipe()
    {
        var name = "torvovo-test-" + Guid.NewGuid().ToString("N");
        ControlRequest? seen = null;
        var server = ServeOnceAsync(name, request =>
        {
            seen = request;
            return new ControlResponse(request.Id, true, Running);
        });
        var plan = new LaunchPlan("/bin/miner", "/tmp", ["--a", "b"]);
        var response = await new ControlPipeClient(name).SendAsync(
            new ControlRequest("r1", "start", plan, RunIntent.Yielded));
        await server;

        Assert.Equal("start", seen!.Action);
        Assert.Equal(Torvovo.ControlProtocol.ControlProtocol.Api, seen.Api);
        Assert.Equal(RunIntent.Yielded, seen.Pause);
        Assert.Equal(["--a", "b"], seen.Launch!.Arguments);
        Assert.True(response.Ok);
        Assert.Equal(RunIntent.Running, response.State.Intent);
        Assert.Equal(42, response.State.MinerPid);
    }

    [Fact]
    public async Task ReplyCarryingAnotherRequestsIdIsRefused()
    {
        var name = "torvovo-test-" + Guid.NewGuid().ToString("N");
        var server = ServeOnceAsync(name, _ => new ControlResponse("other", true, Running));
        var error = await Assert.ThrowsAsync<IOException>(() =>
            new ControlPipeClient(name).SendAsync(new ControlRequest("mine", "state")));
        await server;
        Assert.Equal("response_mismatch", error.Message);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1024 * 1024 + 1)]
    public async Task FrameWithBadLengthPrefixIsRefused(int length)
    {
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, length);
        var error = await Assert.ThrowsAsync<IOException>(() =>
            ControlFraming.ReadAsync<ControlRequest>(new MemoryStream(prefix), CancellationToken.None));
        Assert.Equal("invalid_frame", error.Message);
    }

    [Fact]
    public async Task FrameLargerThanOneMebibyteIsNotWritten()
    {
        var huge = new ControlRequest("big", new string('x', 1024 * 1024), null);
        await Assert.ThrowsAsync<IOException>(() =>
            ControlFraming.WriteAsync(new MemoryStream(), huge, CancellationToken.None));
    }
}
