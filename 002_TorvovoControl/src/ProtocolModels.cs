/*
 * Records exchanged as JSON over the control pipe: a request names an action and may carry a
 * launch plan, pause intent or raw payload, and a response returns a runtime snapshot or an error.
 */
using System.Text.Json;

namespace Torvovo.Control;

public sealed record RuntimeSnapshot(
    long Sequence,
    RunIntent Intent,
    ExecutionState Execution,
    int? MinerPid,
    long LaunchGeneration,
    string FaultCode)
{
    public long IntentRevision { get; init; }
    public long PersistedIntentRevision { get; init; }
    /// <summary>
    /// True while the in-memory revision is ahead of the saved one, for example 5 against 4.
    /// </summary>
    public bool PersistencePending => IntentRevision > PersistedIntentRevision;
    public bool RebootPending { get; init; }
}

public sealed record LaunchPlan(
    string Executable,
    string WorkingDirectory,
    string[] Arguments,
    Dictionary<string, string>? Environment = null,
    ControlMiningSnapshot? Mining = null);

public sealed record ControlRequest(
    string Id,
    string Action,
    LaunchPlan? Launch = null,
    RunIntent? Pause = null,
    JsonElement? Payload = null)
{
    /// <summary>
    /// Defaults to the shared protocol constant unless set at construction.
    /// </summary>
    public int Api { get; init; } = Torvovo.ControlProtocol.ControlProtocol.Api;
}

public sealed record ControlResponse(
    string Id,
    bool Ok = true,
    RuntimeSnapshot State = null!,
    string? Error = null)
{
    public int Api { get; init; } = 1;
    public JsonElement? Payload { get; set; }
}
