using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTia;

/// <summary>
/// The backend's GET /v1/control answer (also the control part of a verified broadcast); named
/// apart from the control pipe's ControlResponse.
/// </summary>
public sealed class ServerControlResponse
{
    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("update")]
    public JsonElement? Update { get; set; }

    [JsonPropertyName("resume_mining")]
    public JsonElement? ResumeMining { get; set; }

    /// <summary>Set only for a verified broadcast: when its signature stops counting.</summary>
    [JsonIgnore]
    public DateTime? VerifiedUntilUtc { get; set; }

    [JsonIgnore]
    public bool SignatureVerified { get; set; }
}
