/*
 * Holds log lines for the UI up to a fixed capacity, discarding the oldest when full and counting
 * discards so Drain can report them. Writers and the reader touch the counters only through
 * interlocked operations.
 */
using System.Collections.Concurrent;

namespace LanviTia;

internal sealed class BoundedUiLogQueue
{
    private readonly ConcurrentQueue<string> _queue = new();
    private readonly int _capacity;
    private int _count;
    private int _dropped;

    internal BoundedUiLogQueue(int capacity)
    {
        if (capacity < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        _capacity = capacity;
    }

    internal bool HasItems => Volatile.Read(ref _count) > 0;
    internal int Count => Volatile.Read(ref _count);

    internal void Enqueue(string line)
    {
        _queue.Enqueue(line);
        Interlocked.Increment(ref _count);
        // Trims while the count exceeds capacity: a compare-exchange claims one slot before
        // dequeuing, so capacity 3 with count 4 goes to 3 and drops the head; if the queue was
        // already empty the claim is undone.
        while (true)
        {
            int observed = Volatile.Read(ref _count);
            if (observed <= _capacity) break;
            if (Interlocked.CompareExchange(ref _count, observed - 1, observed) != observed)
                continue;
            if (!_queue.TryDequeue(out _))
            {
                Interlocked.Increment(ref _count);
                break;
            }
            Interlocked.Increment(ref _dropped);
        }
    }

    internal IReadOnlyList<string> Drain(int maxItems, out int dropped)
    {
        if (maxItems < 1) throw new ArgumentOutOfRangeException(nameof(maxItems));
        var result = new List<string>(Math.Min(maxItems, Math.Max(0, Count)));
        while (result.Count < maxItems && _queue.TryDequeue(out string? line))
        {
            Interlocked.Decrement(ref _count);
            result.Add(line);
        }
        dropped = Interlocked.Exchange(ref _dropped, 0);
        return result;
    }
}
