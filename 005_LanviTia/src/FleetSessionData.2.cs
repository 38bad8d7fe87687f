/*
 * Settable holder for a fleet login session; non-nullable strings start empty, the flags false and
 * PollSeconds at 20, so a new instance needs no null checks on them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTia;

internal sealed class FleetSessionData
{
    public string Username { get; set; } = "";
    public string Token { get; set; } = "";
    public string DeviceUuid { get; set; } = "";
    public int PollSeconds { get; set; } = 20;
    public string LoggedInAt { get; set; } = "";

    public bool CoreCommands { get; set; }

    public bool DeviceScoped { get; set; }
    public bool AccountControl { get; set; }

    public string? PortableSourceHash { get; set; }
    public string? RefreshCredential { get; set; }
}
