/*
 * Holds a saved Fleet login session as a property bag for System.Text.Json. AccountId is left out
 * of the output when null; every other property is always written.
 */
namespace LanviTia;

using System.Text.Json.Serialization;

/// <summary>
/// Saved Fleet session.
/// </summary>
internal sealed class FleetSessionData
{
    public string Username { get; set; } = "";
    public string Token { get; set; } = "";
    public string DeviceUuid { get; set; } = "";
    /// <summary>
    /// When this property is missing from the JSON being read, the initializer value of 20 stays in
    /// place.
    /// </summary>
    public int PollSeconds { get; set; } = 20;
    public string LoggedInAt { get; set; } = "";

    /// <summary>Account identity of the session; omitted when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccountId { get; set; }

    public bool CoreCommands { get; set; }

    public bool DeviceScoped { get; set; }

    public bool AccountControl { get; set; }

    public string? PortableSourceHash { get; set; }

    public string? RefreshCredential { get; set; }
}
