/*
 * Immutable record of host overclock state: cloud selection and activity, policy key, status,
 * recovery and trial flags, per-card offsets and, set through init, fault details, trial timings,
 * restored power defaults and live clock samples.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Torvovo.ControlProtocol;
namespace Torvovo.Control;
public sealed record HostOcSnapshot(bool CloudSelected, bool CloudActive, string PolicyKey, string Status,
    bool RecoveryPending, bool TrialRunning, bool Watching, IReadOnlyList<HostOcOffsetCard> Offsets)
{
    public IReadOnlyList<LanviTia.LocalGpu> PowerDefaultsRestored { get; init; } = [];
    public long CloudRevision { get; init; }
    public string? IssueCode { get; init; }
    public string? LastFaultCode { get; init; }
    /// <summary>
    /// Null by default, like the other nullable fault fields.
    /// </summary>
    public int? LastFaultBus { get; init; }
    public double TrialElapsedSeconds { get; init; }
    public double TrialMinedSeconds { get; init; }
    public IReadOnlyList<HostOcClockSample> LiveClocks { get; init; } = [];
}
