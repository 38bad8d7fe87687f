using System.Text;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

/// <summary>
/// Owns the run log written from the host's events (the miner's lines among them, masked): daily files
/// torvovo-control-yyyyMMdd.log under &lt;root&gt;/test-logs, lines "[HH:mm:ss] ..." in local time,
/// which RigLogCollector collects as torvovo-control.
/// </summary>
public sealed class HostRunLogJournal : IAsyncDisposable
{
    readonly ControlEventJournal _events;
    readonly object _write = new();
    CancellationTokenSource? _stop;
    Task _loop = Task.CompletedTask;
    long _after;

    public HostRunLogJournal(ControlEventJournal events, string root)
    {
        _events = events;
        Directory = Path.Combine(root, "test-logs");
    }

    public string Directory { get; }

    public string PathFor(DateTime localDay) => Path.Combine(Directory, $"torvovo-control-{localDay:yyyyMMdd}.log");

    void Append(string text)
    {
        var now = DateTime.Now;
        var clean = PublicLogSafety.Clean(LanviTia.LogSanitizer.Redact(text, false), false);
        lock (_write)
        {
            try
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(PathFor(now), $"[{now:HH:mm:ss}] {clean}\n", new UTF8Encoding(false));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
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
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                var batch = await _events.ReadAsync(new ControlEventQuery(_after, 256, 1000), cancellation);
                if (batch.Gap) Append($"host events {_after + 1}..{batch.OldestSequence - 1} were dropped before they were logged");
                foreach (var item in batch.Events)
                {
                    Append($"{item.Kind} {item.Code}{(item.IsError ? " error" : "")}{(string.IsNullOrEmpty(item.Text) ? "" : ": " + item.Text)}");
                    _after = item.Sequence;
                }
                if (batch.Gap && batch.Events.Length == 0) _after = batch.OldestSequence - 1;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop?.Cancel();
        try { await _loop; } catch (OperationCanceledException) { }
        _stop?.Dispose();
    }
}
