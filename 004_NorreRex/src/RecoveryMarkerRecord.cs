/// <summary>
/// Immutable recovery marker holding status, reason, restart and pending paths, and write time as
/// strings, serialized to JSON under the camel-case names its attributes set.
/// </summary>
internal sealed record RecoveryMarkerRecord(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string Status,
    [property: System.Text.Json.Serialization.JsonPropertyName("reason")] string Reason,
    [property: System.Text.Json.Serialization.JsonPropertyName("restartPath")] string RestartPath,
    [property: System.Text.Json.Serialization.JsonPropertyName("pendingPath")] string PendingPath,
    [property: System.Text.Json.Serialization.JsonPropertyName("writtenAt")] string WrittenAt);
