using System.Text.Json;

namespace LanviTia;

/// <summary>Keeps a resumed account session (as FleetClient.SessionStateJson gives it) where the session file is.</summary>
internal static class FleetPairingStore
{
    internal static bool Save(string? sessionJson)
    {
        if (string.IsNullOrWhiteSpace(sessionJson)) return false;
        FleetSessionData? session;
        try { session = JsonSerializer.Deserialize<FleetSessionData>(sessionJson); }
        catch (JsonException) { return false; }
        return session is { Token.Length: > 0 } && FleetSession.SaveResumedAccount(session);
    }
}
