using System.Text.Json;

namespace LanviTia;

/// <summary>
/// Decides whether a poll carries the client state. An unchanged state is left out until a
/// refresh falls due; after a refused poll, or before any state was accepted, it is always sent.
/// A state counts as delivered only once Commit sees the accepted reply.
/// </summary>
internal sealed class FleetStateReporter
{
    /// <summary>An unchanged state is sent again after this long, so the server view never ages out.</summary>
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private string? _committed;
    private DateTime _committedAtUtc;

    /// <summary>A check-in being sent: Body is the state object, or null when it is left out.</summary>
    internal sealed record Pending(object? Body, string Fingerprint);

    internal Pending Build(object? state, DateTime nowUtc, bool rejected)
    {
        var fingerprint = state is null ? "" : JsonSerializer.Serialize(state);
        lock (_gate)
        {
            var due = rejected || _committed is null || _committed != fingerprint
                || nowUtc - _committedAtUtc >= RefreshInterval || nowUtc < _committedAtUtc;
            return new Pending(due ? state : null, fingerprint);
        }
    }

    /// <summary>Records a sent state as delivered when the reply is a JSON object.</summary>
    internal void Commit(Pending pending, JsonElement? response, DateTime nowUtc)
    {
        if (pending.Body is null || response is not { ValueKind: JsonValueKind.Object }) return;
        lock (_gate)
        {
            _committed = pending.Fingerprint;
            _committedAtUtc = nowUtc;
        }
    }
}
