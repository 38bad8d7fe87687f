using System.Globalization;
using System.Text.Json;

namespace Torvovo.Control;

/// <summary>
/// Owns the mining schedule (timed starts and stops): with ScheduleEnabled, mining starts at
/// ScheduleStart and stops at ScheduleStop (local "HH:mm"), each once a day. ScheduleFiredFor
/// records the last one done, so a restart of the host does not repeat it.
/// </summary>
public sealed class HostScheduleService : IAsyncDisposable
{
    /// <summary>A time passed longer ago than this (the host was off) is not acted on late.</summary>
    static readonly TimeSpan Grace = TimeSpan.FromMinutes(10);
    readonly ControlRuntime _runtime;
    readonly ControlSettingsOwner _settings;
    readonly ControlEventJournal _events;
    readonly Func<string, CancellationToken, Task<ControlResponse>> _send;
    readonly Func<DateTime> _now;
    readonly SemaphoreSlim _tick = new(1, 1);
    CancellationTokenSource? _stop;
    Task _loop = Task.CompletedTask;

    /// <param name="send">Runs a pipe action ("mining.start" or "mining.stop") as the schedule.</param>
    public HostScheduleService(ControlRuntime runtime, ControlSettingsOwner settings, ControlEventJournal events,
        Func<string, CancellationToken, Task<ControlResponse>> send, Func<DateTime>? localNow = null)
    {
        _runtime = runtime;
        _settings = settings;
        _events = events;
        _send = send;
        _now = localNow ?? (() => DateTime.Now);
    }

    public Task StartAsync(CancellationToken lifetime)
    {
        if (_stop is not null) return Task.CompletedTask;
        _stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _loop = LoopAsync(_stop.Token);
        return Task.CompletedTask;
    }

    async Task LoopAsync(CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
        try
        {
            do
            {
                try { await TickAsync(cancellation); }
                catch (Exception error) when (error is not OperationCanceledException)
                {
                    _events.Publish("schedule", "schedule_failed", LanviTia.LogSanitizer.Redact(error.Message, false), true);
                }
            }
            while (await timer.WaitForNextTickAsync(cancellation));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    /// <summary>The latest scheduled start or stop that is due and not yet done, as (action, key).</summary>
    public static (string Action, string Key)? Due(LanviTia.Settings settings, DateTime now)
    {
        if (!settings.ScheduleEnabled) return null;
        (string Action, string Key, DateTime At)? latest = null;
        foreach (var (action, text) in new[] { ("mining.start", settings.ScheduleStart), ("mining.stop", settings.ScheduleStop) })
        {
            if (!TimeSpan.TryParseExact(text?.Trim(), @"hh\:mm", CultureInfo.InvariantCulture, out var time)) continue;
            // Just after midnight, a time late yesterday may still be within the grace.
            foreach (var day in new[] { now.Date, now.Date.AddDays(-1) })
            {
                var at = day + time;
                if (at > now || now - at > Grace) continue;
                if (latest is null || at > latest.Value.At) latest = (action, $"{at:yyyy-MM-dd HH:mm} {action}", at);
            }
        }
        return latest is { } due && due.Key != settings.ScheduleFiredFor ? (due.Action, due.Key) : null;
    }

    public async Task TickAsync(CancellationToken cancellation = default)
    {
        if (!await _tick.WaitAsync(0, cancellation)) return;
        try
        {
            if (Due(_settings.Current, _now()) is not { } due) return;
            var intent = _runtime.Snapshot.Intent;
            // Nothing to do when mining already is where the schedule wants it.
            var needed = due.Action == "mining.start" ? intent != RunIntent.Running : intent is RunIntent.Running or RunIntent.Resting or RunIntent.Yielded;
            ControlResponse? result = needed ? await _send(due.Action, cancellation) : null;
            _settings.Update(settings => settings.ScheduleFiredFor = due.Key, "schedule");
            _events.Publish("schedule", due.Action == "mining.start" ? "schedule_started" : "schedule_stopped",
                result is { Ok: false } ? result.Error : null, result is { Ok: false },
                JsonSerializer.SerializeToElement(new { due.Key, acted = needed }));
        }
        finally { _tick.Release(); }
    }

    public async ValueTask DisposeAsync()
    {
        _stop?.Cancel();
        try { await _loop; } catch (OperationCanceledException) { }
        _stop?.Dispose();
    }
}
