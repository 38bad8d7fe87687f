/*
 * Keeps a bounded in-memory log of control events and serves them to readers by sequence number.
 * Publish shrinks oversized records, appends them under one lock with increasing sequence numbers,
 * evicts the oldest entries past count and byte limits, then completes a pulse task. ReadAsync
 * returns records after a caller's cursor, long-polling on that pulse until data arrives, the wait
 * expires or the cursor must resync. Epoch is a new value for each journal instance.
 */
using System.Text.Json;
using Torvovo.ControlProtocol;
namespace Torvovo.Control;

public sealed class ControlEventJournal
{
    private readonly object _gate = new();
    /// <summary>
    /// Each entry keeps its serialized size, so _bytes stays a running total without reserializing
    /// on eviction.
    /// </summary>
    private readonly Queue<(ControlEventRecord Record, int Bytes)> _events = new();
    /// <summary>
    /// Replaced on every publish after the old one is completed, so every reader holding the old
    /// task wakes once.
    /// </summary>
    private TaskCompletionSource _pulse = NewPulse();
    private long _sequence;
    private int _bytes;
    public string Epoch { get; } = Guid.NewGuid().ToString("N");

    private static TaskCompletionSource NewPulse() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    public long LatestSequence { get { lock (_gate) return _sequence; } }

    public void Publish(
        string kind,
        string? code = null,
        string? text = null,
        bool isError = false,
        JsonElement? payload = null)
    {
        if (String.IsNullOrWhiteSpace(kind)) throw new ArgumentException("event_kind_required");
        bool truncated = false;
        if (text is not null && System.Text.Encoding.UTF8.GetByteCount(text) > 128 * 1024)
        {
            text = text[..Math.Min(text.Length, 32 * 1024)];
            truncated = true;
        }
        // Cloning detaches the payload from the caller's JsonDocument, so it stays readable after
        // that document is disposed.
        JsonElement? stored = payload?.Clone();
        if (stored is not null && System.Text.Encoding.UTF8.GetByteCount(stored.Value.GetRawText()) > 256 * 1024)
        {
            stored = null;
            truncated = true;
        }
        lock (_gate)
        {
            var record = new ControlEventRecord(
                ++_sequence,
                DateTimeOffset.UtcNow,
                kind,
                truncated ? "event_truncated" : code,
                text,
                isError,
                stored);
            int bytes = JsonSerializer.SerializeToUtf8Bytes(record).Length;
            // Each pass drops the payload and halves the text, so a 600 KiB text becomes 300 KiB
            // and then fits.
            while (bytes > 512 * 1024)
            {
                record = record with
                {
                    Code = "event_truncated",
                    Payload = null,
                    Text = record.Text?[..(record.Text.Length / 2)],
                };
                bytes = JsonSerializer.SerializeToUtf8Bytes(record).Length;
            }
            _events.Enqueue((record, bytes));
            _bytes += bytes;
            // Eviction keeps at most 4096 events and 8 MiB.
            while (_events.Count > 4096 || _bytes > 8L * 1024 * 1024)
            {
                var dropped = _events.Dequeue();
                _bytes -= dropped.Bytes;
            }
            var old = _pulse;
            _pulse = NewPulse();
            old.TrySetResult();
        }
    }

    public async Task<ControlEventBatch> ReadAsync(ControlEventQuery query, CancellationToken cancellation = default)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(Math.Clamp(query.WaitMilliseconds, 0, 10000));
        while (true)
        {
            Task wait;
            lock (_gate)
            {
                // With an empty queue, oldest is one past the latest sequence, so oldest - 1
                // equals _sequence.
                long oldest = _events.Count == 0 ? _sequence + 1 : _events.Peek().Record.Sequence;
                // A cursor ahead of the latest sequence, or behind a gap left by eviction, must
                // resync. With oldest 100 and cursor 98, record 99 is gone, so reading restarts
                // after 99.
                bool mustResync = query.AfterSequence > _sequence || query.AfterSequence < oldest - 1;
                long firstWanted = mustResync ? oldest - 1 : query.AfterSequence;
                var records = new List<ControlEventRecord>();
                var maxCount = Math.Clamp(query.MaxCount, 1, 256);
                var bytes = 0;
                foreach (var item in _events)
                {
                    if (item.Record.Sequence <= firstWanted) continue;
                    // A record is at most 512 KiB, so the first one always fits under 700 KiB and
                    // a non-empty backlog never yields an empty batch.
                    if (records.Count >= maxCount || bytes + item.Bytes > 700 * 1024) break;
                    records.Add(item.Record);
                    bytes += item.Bytes;
                }
                if (records.Count > 0 || query.WaitMilliseconds <= 0 || DateTime.UtcNow >= until || mustResync)
                    return new ControlEventBatch(Epoch, oldest, _sequence, mustResync, [.. records]);
                // The task is taken under the lock, so a publish right after release still wakes
                // this wait.
                wait = _pulse.Task;
            }
            TimeSpan delay = until - DateTime.UtcNow;
            if (delay <= TimeSpan.Zero) continue;
            // A timeout is swallowed; the next pass returns because the deadline has passed.
            // Cancellation still propagates.
            try { await wait.WaitAsync(delay, cancellation); }
            catch (TimeoutException) { }
        }
    }
}
