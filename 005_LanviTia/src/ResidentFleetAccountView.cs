/*
 * Holds the latest view of the fleet account session, built from JSON snapshots, together with a
 * Scope object that is replaced whenever the identity behind the view changes. Apply validates
 * each snapshot, merges it over the current view and renews Scope, so a previously held Scope
 * reference stops matching after an identity change.
 */
using System.Text.Json;

namespace LanviTia;

internal sealed record ResidentFleetAccountView(
    bool Active,
    bool Ready,
    string Username,
    string AccountId,
    string DeviceId,
    long Generation,
    string State);

internal sealed class ResidentFleetAccountProjection
{
    /// <summary>
    /// The initial view is inactive and not ready, with empty identity, generation 0 and state
    /// "reconnecting".
    /// </summary>
    internal ResidentFleetAccountView Current { get; private set; } =
        new(false, false, "", "", "", 0, "reconnecting");
    internal object Scope { get; private set; } = new();

    /// <summary>
    /// Returns false and leaves everything unchanged when the snapshot is not an object, lacks a
    /// boolean "active", or has a "ready" that is not a boolean; an absent "ready" counts as true.
    /// </summary>
    internal bool Apply(JsonElement snapshot)
    {
        if (snapshot.ValueKind != JsonValueKind.Object ||
            !snapshot.TryGetProperty("active", out var activeProperty) ||
            activeProperty.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
            snapshot.TryGetProperty("ready", out var readyProperty) &&
            readyProperty.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            return false;
        bool active = Boolean(snapshot, "active", false), ready = Boolean(snapshot, "ready", true);
        // A snapshot that is neither ready nor active keeps the previous identity and generation,
        // only marking the view as reconnecting, and leaves Scope untouched.
        if (!ready && !active)
        {
            Current = Current with { Ready = false, State = "reconnecting" };
            return true;
        }
        // Missing fields fall back to the current values; username and account id are cleared when
        // inactive, while the device id is kept, and state defaults to "active" or "no_session".
        var next = new ResidentFleetAccountView(
            active,
            ready,
            active ? Text(snapshot, "username", Current.Username) : "",
            active ? Text(snapshot, "account_id", Current.AccountId) : "",
            Text(snapshot, "device_uuid", Current.DeviceId),
            snapshot.TryGetProperty("generation", out var generation) &&
                generation.ValueKind == JsonValueKind.Number && generation.TryGetInt64(out var value)
                    ? value : Current.Generation,
            Text(snapshot, "state", active ? "active" : "no_session"));
        // An account id counts as changed only when both sides are non-empty, so "" becoming "a1"
        // under the same username, device and active flag keeps Scope, while a username differing
        // only in case never renews it.
        if (Current.Active != next.Active ||
            !string.Equals(Current.Username, next.Username, StringComparison.OrdinalIgnoreCase) ||
            Current.DeviceId != next.DeviceId ||
            (Current.AccountId.Length is not 0 && next.AccountId.Length is not 0 &&
             Current.AccountId != next.AccountId))
            Scope = new();
        Current = next;
        return true;
    }

    private static bool Boolean(JsonElement snapshot, string key, bool fallback = false)
    {
        return snapshot.TryGetProperty(key, out var property) &&
            property.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? property.GetBoolean()
                : fallback;
    }

    private static string Text(JsonElement snapshot, string key, string fallback = "")
    {
        return snapshot.TryGetProperty(key, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? fallback
            : fallback;
    }
}
