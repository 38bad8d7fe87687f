/*
 * Groups status flags, optional remaining seconds and a resume failure count into one immutable
 * value.
 */
namespace Torvovo.Control;

/// <summary>
/// As a positional record, two snapshots are equal only when all eight values match.
/// </summary>
public sealed record HostNetbarRestSnapshot(
    bool Enabled,
    string Mode,
    bool Yielded,
    bool Resting,
    long? RestRemainingSeconds,
    long? IdleRemainingSeconds,
    int ResumeFailures,
    bool ResumeExhausted);
