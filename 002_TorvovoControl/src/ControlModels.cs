/*
 * Immutable records for control-channel messages: event queries and batches, backend, UI and
 * tool-path snapshots, UI ready and detach notices, and mining start requests.
 */
namespace Torvovo.Control;

public sealed record ControlEventQuery(long AfterSequence = 0,
    int MaxCount = 200,
    int WaitMilliseconds = 1000);

public sealed record ControlEventBatch(string Epoch, long OldestSequence, long LatestSequence, bool Gap, ControlEventRecord[] Events);

public sealed record ControlBackendSnapshot(bool Available, int? Pid, string? FaultCode = null);

public sealed record ControlToolPaths(string Mining, string Backend, string Helper);

public sealed record ControlUiSnapshot(int Pid, string Version, bool Ready);

public sealed record ControlUiReady(int Pid, string? Version = null);

public sealed record ControlUiDetach(int Pid, string Reason = "detach");

public sealed record ControlMiningStart(string Source = "local", bool ApplySavedConfiguration = true, long? ExpectedIntentRevision = null)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays null unless set in an object
    /// initializer, as in new ControlMiningStart { LocalClickStamp = 5 }.
    /// </summary>
    public uint? LocalClickStamp { get; init; }
}
