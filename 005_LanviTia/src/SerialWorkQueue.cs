namespace LanviTia;

/// <summary>
/// Runs scheduled background work one piece at a time, in the order it was scheduled, so two
/// writes of the fault queue never overlap. A failing piece does not stop the ones after it.
/// </summary>
internal sealed class SerialWorkQueue
{
    private readonly object _gate = new();
    private Task _tail = Task.CompletedTask;

    internal Task Schedule(Func<Task> work)
    {
        lock (_gate)
        {
            _tail = _tail.ContinueWith(async _ =>
            {
                try { await work().ConfigureAwait(false); }
                catch { }
            }, TaskScheduler.Default).Unwrap();
            return _tail;
        }
    }
}
