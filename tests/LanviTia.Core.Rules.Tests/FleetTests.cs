using System.Reflection;
using System.Text;
using System.Text.Json;
using LanviTia;

namespace LanviTia.Core.Rules.Tests;

/// <summary>IFleetActions as the poll loop sees it: every action succeeds and is counted;
/// ApplyCloudOc answers with a recognised cloud reason.</summary>
public class RecordingActions : DispatchProxy
{
    internal readonly List<string> Calls = [];

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Add(method!.Name);
        var type = method.ReturnType;
        if (method.Name == "BuildClientState") return new { mining = false };
        if (type == typeof(Task<string>))
            return Task.FromResult<string>(method.Name == "ApplyCloudOcAsync" ? "cloud_oc_not_applied" : null!);
        if (type == typeof(Task<(string?, string)>)) return Task.FromResult<(string?, string)>((null, "ok"));
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    internal static (IFleetActions Actions, RecordingActions Record) Create()
    {
        var actions = DispatchProxy.Create<IFleetActions, RecordingActions>();
        return (actions, (RecordingActions)actions);
    }
}

internal interface IUpdatingFleetActions : IFleetActions, IFleetComponentUpdateActions { }

public sealed class FleetTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("fleet-rules-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    static FleetClient.Result Ok(object body) => new(200, JsonSerializer.SerializeToElement(body), null);

    static string Payload(object command) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(command));

    [Fact]
    public async Task LegacyCommandRunsOnceAndARepeatGetsItsRecordedOutcome()
    {
        var (actions, record) = RecordingActions.Create();
        var acks = new List<(string Id, bool Ok, string? Message)>();
        var body = Ok(new
        {
            poll_seconds = 15,
            commands = new object[]
            {
                new { id = "c1", type = "start" },
                new { id = "c2", type = "apply_cloud_oc", @params = new { revision = "7" } },
            },
        });
        FleetPollLoop Loop() => new(_ => Task.FromResult(body),
            (id, ok, message) =>
            {
                acks.Add((id, ok, message));
                return Task.FromResult(Ok(new { id, status = ok ? "ok" : "failed" }));
            },
            actions, new FleetExecutedLog(Path.Combine(_dir, "executed.json")));

        var first = await Loop().RunOnceAsync();
        Assert.Equal((FleetPollStatus.Ok, 2, 2, true), (first.Status, first.Delivered, first.Executed, first.PollAgainNow));
        Assert.Equal([("c1", true, "ok"), ("c2", false, "cloud_oc_not_applied")], acks);

        // The same commands again, after a restart: nothing runs, each is acked with what it did.
        acks.Clear();
        var loop = Loop();
        var again = await loop.RunOnceAsync();
        Assert.Equal((FleetPollStatus.Ok, 0), (again.Status, again.Executed));
        Assert.Single(record.Calls, "StartAsync");
        Assert.Equal(15, loop.PollSeconds);
        Assert.Equal("c1", acks[0].Id);
        Assert.True(acks[0].Ok);
        Assert.StartsWith("duplicate", acks[0].Message);
        Assert.Equal(("c2", false), (acks[1].Id, acks[1].Ok));
        Assert.StartsWith("duplicate", acks[1].Message);
    }

    [Fact]
    public void ExecutedLogKeepsTheCloudFailureForARepeatAndFailsClosedWhenCorrupt()
    {
        var path = Path.Combine(_dir, "log.json");
        var log = new FleetExecutedLog(path);
        Assert.Equal(FleetLegacyExecution.None, log.Reserve("a"));
        Assert.Equal(FleetLegacyExecution.Unknown, log.Reserve("a"));
        Assert.True(log.Complete("a", false, "cloud_oc_not_applied"));
        Assert.False(log.Complete("a", true));
        IFleetExecutedStore store = log;
        Assert.Equal(FleetLegacyExecution.Failed, store.Reserve("a", out var detail));
        Assert.Equal("cloud_oc_not_applied", detail);
        Assert.Equal(FleetLegacyExecution.None, log.Reserve("b"));
        Assert.True(log.Complete("b", true));
        Assert.Equal(FleetLegacyExecution.Ok, new FleetExecutedLog(path).Reserve("b"));

        File.WriteAllText(path, "[\"?a\"]");
        Assert.Equal(FleetLegacyExecution.Unavailable, new FleetExecutedLog(path).Reserve("b"));

        // A late acknowledgement of a record read before the corrupt one leaves the ledger as it is.
        const string corrupt = "[\"a\",\"+a\",\"?b\"]";
        File.WriteAllText(path, corrupt);
        new FleetExecutedLog(path).Confirm("a", FleetLegacyExecution.Ok);
        Assert.Equal(corrupt, File.ReadAllText(path));
    }

    [Fact]
    public async Task AnUpdateOfUnknownOutcomeRunsAgainOnlyForAPoolThatTakesUnknownAcks()
    {
        var actions = DispatchProxy.Create<IUpdatingFleetActions, RecordingActions>();
        var record = (RecordingActions)actions;
        var ledger = Path.Combine(_dir, "u.json");
        File.WriteAllText(ledger, "[\"!u1\",\"?u1\"]");
        async Task Poll(bool unknownAcks) => await new FleetPollLoop(
            _ => Task.FromResult(Ok(new { legacy_command_unknown = unknownAcks, commands = new object[] { new { id = "u1", type = "update_now" } } })),
            (id, ok, _) => Task.FromResult(Ok(new { id, status = "ok" })), actions, new FleetExecutedLog(ledger)).RunOnceAsync();

        await Poll(false);
        Assert.DoesNotContain("UpdateAsync", record.Calls);
        await Poll(true);
        Assert.Contains("UpdateAsync", record.Calls);
    }

    [Fact]
    public async Task APollWithANonNumberCadenceStillRunsItsCommandsAtTheDefaultCadence()
    {
        var (actions, _) = RecordingActions.Create();
        var body = Ok(new { poll_seconds = (int?)null, commands = new object[] { new { id = "n1", type = "start" } } });
        var loop = new FleetPollLoop(_ => Task.FromResult(body), (id, ok, _) => Task.FromResult(Ok(new { id, status = "ok" })),
            actions, new FleetExecutedLog(Path.Combine(_dir, "n.json")));
        var outcome = await loop.RunOnceAsync();
        Assert.Equal((FleetPollStatus.Ok, 1), (outcome.Status, outcome.Executed));
        Assert.Equal(FleetPollLoop.DefaultPollSeconds, loop.PollSeconds);
    }

    [Fact]
    public async Task CoreCommandIsPreparedExecutedAndCompletedUnderItsTicket()
    {
        var (actions, record) = RecordingActions.Create();
        var local = new List<(string Path, string Body)>();
        var core = new FleetCoreCommandExecutor((path, body) =>
        {
            local.Add((path, JsonSerializer.Serialize(body)));
            return Task.FromResult(path.EndsWith("command-prepare")
                ? Ok(new { decision = "execute", execution_ticket = "run-1", execution_ttl_ms = 5000 })
                : Ok(new { ok = true }));
        });
        var poll = Ok(new
        {
            poll_seconds = 20,
            server_time = "2026-01-01T00:00:00Z",
            commands = new[] { new { id = "k1", execution_ticket = "env-1", payload_b64 = Payload(new { id = "k1", type = "start" }) } },
        });
        var loop = new FleetPollLoop(_ => Task.FromResult(poll), (_, _, _) => throw new InvalidOperationException(),
            actions, new FleetExecutedLog(Path.Combine(_dir, "x.json")), coreCommands: core);

        var outcome = await loop.RunOnceAsync();
        Assert.Equal((FleetPollStatus.Ok, 1, 1), (outcome.Status, outcome.Delivered, outcome.Executed));
        Assert.Equal(20, loop.PollSeconds);
        Assert.Single(record.Calls, "StartAsync");
        Assert.Equal(["/v1/local/command-prepare", "/v1/local/command-complete"], local.Select(c => c.Path));
        Assert.Contains("\"execution_ticket\":\"env-1\"", local[0].Body);
        Assert.Contains("\"execution_ticket\":\"run-1\"", local[1].Body);
        Assert.Contains("\"status\":\"ok\"", local[1].Body);
    }

    [Fact]
    public async Task ClientStateIsSentWhenDueAndLeftOutWhileUnchanged()
    {
        var (actions, _) = RecordingActions.Create();
        var sent = new List<bool>();
        var status = 200;
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var loop = new FleetPollLoop(state =>
            {
                sent.Add(state is not null);
                return Task.FromResult(status == 200 ? Ok(new { poll_seconds = 10 }) : new FleetClient.Result(status, null, null));
            },
            (_, _, _) => throw new InvalidOperationException(), actions,
            new FleetExecutedLog(Path.Combine(_dir, "s.json")), () => now);

        await loop.RunOnceAsync();
        await loop.RunOnceAsync();
        status = 401;
        await loop.RunOnceAsync();
        status = 200;
        await loop.RunOnceAsync();
        now = now.AddMinutes(6);
        await loop.RunOnceAsync();
        now = now.AddMinutes(1);
        await loop.RunOnceAsync();
        // First poll, then unchanged, refused, resent after the refusal, refreshed, unchanged again.
        Assert.Equal([true, false, false, true, true, false], sent);
    }

    [Theory]
    [InlineData("""{"server_time":"2026-01-01T00:00:00Z","commands":[]}""", true)]
    [InlineData("""{"server_time":"2026-01-01T00:00:00Z","poll_seconds":5,"poll_seconds":600}""", false)]
    [InlineData("""{"server_time":"2026-01-01T00:00:00Z","commands":[{"id":"a","id":"b","execution_ticket":"t","payload_b64":"e30="}]}""", false)]
    [InlineData("""{"commands":[]}""", false)]
    [InlineData("""{"server_time":"2026-01-01T00:00:00Z","poll_seconds":3}""", false)]
    [InlineData("""{"server_time":"2026-01-01T00:00:00Z","commands":[{"id":"a","execution_ticket":"t","payload_b64":"not base64"}]}""", false)]
    [InlineData("""{"server_time":"2026-01-01T00:00:00Z","commands":[{"id":"a","execution_ticket":"","payload_b64":"e30="}]}""", false)]
    public void CorePollIsReadStrictly(string json, bool readable)
    {
        using var document = JsonDocument.Parse(json);
        Assert.Equal(readable, FleetCorePoll.TryRead(document.RootElement, out var poll));
        Assert.Equal(readable, poll is not null);
    }

    [Fact]
    public void CoreCommandPayloadMustBeAUniqueCommandOfTheSameId()
    {
        JsonElement Poll(string payloadJson) => JsonSerializer.SerializeToElement(new
        {
            server_time = "2026-01-01T00:00:00Z",
            commands = new[] { new { id = "a", execution_ticket = "t", payload_b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)) } },
        });
        Assert.True(FleetCorePoll.TryRead(Poll("""{"id":"a","type":"stop","params":{"x":1}}"""), out var poll));
        var command = Assert.Single(poll!.Commands);
        Assert.Equal(("a", "t", "stop"), (command.Id, command.Ticket, command.Action.Type));
        Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), poll.ServerTime);
        Assert.False(FleetCorePoll.TryRead(Poll("""{"id":"b","type":"stop"}"""), out _));
        Assert.False(FleetCorePoll.TryRead(Poll("""{"id":"a","type":"stop","params":{"x":1,"x":2}}"""), out _));
    }

    [Fact]
    public async Task DuplicateKeysInAPollAreAServerErrorAndNothingRuns()
    {
        var (actions, record) = RecordingActions.Create();
        using var document = JsonDocument.Parse("""{"server_time":"2026-01-01T00:00:00Z","server_time":"2026-01-02T00:00:00Z","commands":[]}""");
        var loop = new FleetPollLoop(_ => Task.FromResult(new FleetClient.Result(200, document.RootElement.Clone(), null)),
            (_, _, _) => throw new InvalidOperationException(), actions,
            new FleetExecutedLog(Path.Combine(_dir, "y.json")), coreCommands: new FleetCoreCommandExecutor((_, _) => throw new InvalidOperationException()));
        var outcome = await loop.RunOnceAsync();
        Assert.Equal((FleetPollStatus.ServerError, "unavailable"), (outcome.Status, outcome.Error));
        Assert.DoesNotContain("StartAsync", record.Calls);
    }
}
