/*
 * Runs one core-authorised fleet command in three steps: a prepare call to the local endpoint, the
 * action itself, and a completion report. ExecuteAsync sends the command's ticket, id and payload
 * through the injected _local function, and the reply decides whether to replay a journalled
 * outcome, refuse, or run. The action runs only when the reply carries an execution ticket and a
 * TTL that the prepare round trip has not used up. CompleteAsync then reports the outcome under
 * that returned ticket.
 */
using System.Diagnostics;
using System.Text.Json;

namespace LanviTia;

// Enrolment-core command executor. It asks Vminerd for the executor-bound
// execution ticket, performs only actions that the core accepted, and then
// reports completion under the same ticket.
internal sealed class FleetCoreCommandExecutor
{
    private readonly Func<string, object?, Task<FleetClient.Result>> _local;
    internal FleetCoreCommandExecutor(Func<string, object?, Task<FleetClient.Result>> local) => _local = local;

    internal static string BoundedMessage(string? message)
    {
        if (string.IsNullOrEmpty(message)) return "";
        var result = new System.Text.StringBuilder();
        int bytes = 0;
        foreach (var rune in message.EnumerateRunes())
        {
            // NUL characters are dropped and do not count toward the byte budget.
            if (rune.Value == 0) continue;
            // Stops at 509 UTF-8 bytes so that the 3-byte ellipsis keeps the total within 512; for
            // example, 600 ASCII characters become 509 characters plus '…'.
            if (bytes + rune.Utf8SequenceLength > 512 - 3) { result.Append('…'); break; }
            result.Append(rune.ToString());
            bytes += rune.Utf8SequenceLength;
        }
        return result.ToString();
    }

    internal async Task<FleetCoreExecution> ExecuteAsync(FleetCoreCommand command, IFleetActions actions,
        Func<DateTime> expiryClock, Func<bool>? isCurrent = null)
    {
        long prepareStarted = Stopwatch.GetTimestamp();
        FleetClient.Result prepared;
        try { prepared = await _local("/v1/local/command-prepare", new { execution_ticket = command.Ticket, local_command_id = command.Id, payload_b64 = command.PayloadBase64 }); }
        catch { return new(false, false, "unavailable"); }
        JsonElement body;
        string decision;
        if (!prepared.IsOk || prepared.Body is not { ValueKind: JsonValueKind.Object } preparedBody || !FleetCorePoll.Unique(preparedBody)
            || !FleetCoreCommand.ReadString(preparedBody, "decision", out decision))
            return new(false, false, "unavailable");
        body = preparedBody;
        // Idempotent replay returns the already journalled outcome, never re-executes.
        if (decision is "completed" or "unknown")
        {
            // A replayed "completed" must carry "ok" or "failed", and a replayed "unknown" must
            // carry "unknown". Any other pairing is treated as an unusable reply.
            if (!FleetCoreCommand.ReadString(body, "status", out string status)
                || status is not ("ok" or "failed" or "unknown")
                || decision == "completed" && status == "unknown" || decision == "unknown" && status != "unknown")
                return new(false, false, "unavailable");
            // The first flag is false because nothing ran in this call, while the journalled
            // status is passed back as it is.
            return new(false, true, status);
        }
        string? ticket = null; long milliseconds = 0;
        if (decision != "execute"
            || !FleetCoreCommand.ReadString(body, "execution_ticket", out ticket)
            || ticket.Length is < 1 or > 2048
            || !body.TryGetProperty("execution_ttl_ms", out JsonElement ttlElement)
            || !ttlElement.TryGetInt64(out milliseconds)
            || milliseconds is < 1 or > 30_000)
            return new(false, false, "unavailable");
        // A caller that is no longer current, or a TTL already spent (say a 5000 ms TTL after a
        // 5200 ms prepare), yields "unknown" without running the action.
        if (isCurrent?.Invoke() == false
            || Stopwatch.GetElapsedTime(prepareStarted).TotalMilliseconds >= milliseconds)
            return new(false, false, "unknown");
        // Authorised: execute exactly the prepared + daemon-owned-signed payload;
        // the EFFECTIVE outcome is then terminally acknowledged under the same ticket.
        bool ok; string message;
        // Exceptions thrown by the action propagate to here, so they are reported as an "unknown"
        // outcome instead of "failed".
        try { (ok, message) = await FleetCommandExecutor.ExecuteAsync(command.Action, actions, expiryClock(), propagateActionExceptions: true); }
        catch { return await CompleteAsync(ticket!, "unknown", "执行结果待确认，请核对矿机实际状态后再操作。"); }
        return await CompleteAsync(ticket!, ok ? "ok" : "failed", message);
    }

    private async Task<FleetCoreExecution> CompleteAsync(string ticket, string status, string message)
    {
        try
        {
            var completed = await _local("/v1/local/command-complete", new { execution_ticket = ticket, status, message = BoundedMessage(message) });
            // The status counts as acknowledged only when the reply is a unique-keyed object whose
            // "ok" is true. Otherwise the result carries "unknown" and a false second flag.
            string? decision = completed.IsOk && completed.Body is { ValueKind: JsonValueKind.Object } completedBody && FleetCorePoll.Unique(completedBody) && completed.GetBool("ok")
                ? status : null;
            return new(true, decision == status, decision ?? "unknown");
        }
        catch { return new(true, false, "unknown"); }
    }
}
