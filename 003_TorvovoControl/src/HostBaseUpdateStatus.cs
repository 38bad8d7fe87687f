using System.Text.Json;

namespace Torvovo.Control;

/// <summary>
/// Observed update source: current version, control version, validity and the update payload.
/// </summary>
public sealed record HostBaseUpdateSourceSnapshot(
    string CurrentVersion,
    int ControlVersion = 0,
    DateTime? ValidUntilUtc = null,
    JsonElement? Update = null,
    string? Error = null);

/// <summary>
/// Status of one system update request: phase, versions, availability, error and request id.
/// </summary>
public sealed record HostBaseUpdateStatus(
    string Phase = "idle",
    string? Version = null,
    string? ReadyVersion = null,
    bool Available = false,
    string? Error = null,
    string? RequestId = null);
