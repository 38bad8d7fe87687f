using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// Holds the operator notices the fleet sends for the customer's screen (HostOperatorNotice):
/// notice.state answers the latest, notice.read marks one read. Kept in a file beside the state.
/// </summary>
public sealed class HostOperatorNoticeService : IControlDomain
{
    const int MaxNotices = 20;
    readonly object _gate = new();
    readonly ControlEventJournal _events;
    readonly string? _file;
    readonly List<HostOperatorNotice> _notices = [];

    public HostOperatorNoticeService(ControlEventJournal events, string? file = null)
    {
        _events = events;
        _file = file;
        try
        {
            if (file is not null && File.Exists(file))
                _notices.AddRange(JsonSerializer.Deserialize<List<HostOperatorNotice>>(File.ReadAllBytes(file)) ?? []);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
    }

    public HostOperatorNotice? Latest { get { lock (_gate) return _notices.LastOrDefault(); } }

    public IReadOnlyList<HostOperatorNotice> Notices { get { lock (_gate) return [.. _notices]; } }

    /// <summary>Keeps a fleet notice: a known preset's text, else the text sent; a repeated command id is kept once.</summary>
    public (string? Error, string Detail) Show(string commandId, string? preset, string? text)
    {
        var known = string.IsNullOrWhiteSpace(preset) ? null : FleetNoticePresets.Text(preset);
        var body = known is { } p ? (ClientI18n.Current == "zh" ? p.Zh : p.En) : text;
        if (string.IsNullOrWhiteSpace(body)) return ("empty_notice", "");
        HostOperatorNotice notice;
        lock (_gate)
        {
            if (_notices.Any(item => item.CommandId == commandId)) return (null, commandId);
            notice = new HostOperatorNotice(commandId, preset, body, false, DateTimeOffset.UtcNow);
            _notices.Add(notice);
            if (_notices.Count > MaxNotices) _notices.RemoveRange(0, _notices.Count - MaxNotices);
            SaveLocked();
        }
        _events.Publish("operator-notice", "shown", body, false, JsonSerializer.SerializeToElement(notice));
        return (null, commandId);
    }

    /// <summary>Marks one notice (or, with no id, every notice) read.</summary>
    public bool MarkRead(string? commandId)
    {
        HostOperatorNotice? latest;
        lock (_gate)
        {
            var found = false;
            for (var i = 0; i < _notices.Count; i++)
                if (commandId is null || _notices[i].CommandId == commandId)
                {
                    _notices[i] = _notices[i] with { Read = true };
                    found = true;
                }
            if (!found) return false;
            SaveLocked();
            latest = _notices.LastOrDefault();
        }
        _events.Publish("operator-notice", "read", null, false, JsonSerializer.SerializeToElement(latest));
        return true;
    }

    void SaveLocked()
    {
        if (_file is null) return;
        try { FaultReportQueue.Write(_file, JsonSerializer.SerializeToUtf8Bytes(_notices), true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public bool CanHandle(string action) => action is "notice.state" or "notice.read";

    public Task StartAsync(CancellationToken hostLifetime) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation)
    {
        if (request.Action == "notice.read")
        {
            string? id = request.Payload is { ValueKind: JsonValueKind.Object } payload
                && payload.TryGetProperty("command_id", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            if (!MarkRead(id)) return Task.FromResult(new ControlResponse(request.Id, false, null, "notice_not_found"));
        }
        return Task.FromResult(new ControlResponse(request.Id, true, null, null)
        {
            Payload = Latest is { } latest ? JsonSerializer.SerializeToElement(latest) : null
        });
    }
}
