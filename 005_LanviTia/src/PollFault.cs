namespace LanviTia;

/// <summary>
/// An aggregate of one poll-fault (code, status, phase) tuple.
/// </summary>
internal sealed record FleetPollFault(
    string Code,
    int Status,
    string Phase,
    int Occurrences,
    DateTimeOffset FirstAt,
    DateTimeOffset LastAt,
    string FirstTrace,
    string LastTrace)
{
    /// <summary>Build a fault record from a failed poll result.</summary>
    public static FleetPollFault FromResult(FleetClient.Result result, DateTimeOffset now)
    {
        // Keep the trace id only when it is exactly the compact 32-hex form.
        string? trace = Guid.TryParseExact(result.TraceId, "N", out var g) ? g.ToString("N") : null;
        // Without a failure kind, the HTTP status becomes the code, e.g. status 503 gives
        // "http-503".
        var code = result.FailureKind ?? $"http-{result.Status}";
        // A fresh fault counts one occurrence, and its first and last time and trace are the same.
        return new FleetPollFault(code, result.Status, result.FailurePhase ?? "http-response", 1, now, now, trace, trace)
        {
            Detail = result.ErrorText() ?? "",
            RetryAfter = result.Body is { ValueKind: System.Text.Json.JsonValueKind.Object } body &&
                body.TryGetProperty("retry_after", out var retry) && retry.TryGetInt32(out var seconds) ? seconds : null
        };
    }

    /// <summary>The server's error text for the fault, "" when it sent none.</summary>
    public string Detail { get; init; } = "";

    /// <summary>The seconds the server asked to wait (retry_after), when it sent them.</summary>
    public int? RetryAfter { get; init; }

    /// <summary>
    /// Adds exactly one occurrence whatever next.Occurrences holds. The first time and trace stay
    /// from this record, and the last ones come from next.
    /// </summary>
    public FleetPollFault Include(FleetPollFault next) => this with
    {
        Occurrences = Occurrences + 1,
        LastAt = next.LastAt,
        LastTrace = next.LastTrace
    };
}

/// <summary>
/// Deduplicates faults per (code, status, phase) within a five-minute window. The first fault
/// of a window is returned at once; repeats are aggregated and returned when the window closes.
/// </summary>
internal sealed class FleetPollFaults
{
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    private readonly Dictionary<(string Code, int Status, string Phase), (DateTimeOffset WindowEnds, FleetPollFault? Aggregate)>
        _windows = new();

    /// <summary>
    /// Returns every pending aggregate and clears all open windows.
    /// </summary>
    internal IReadOnlyList<FleetPollFault> Drain()
    {
        // Windows that saw only their first fault have no aggregate, so nothing is returned for
        // them.
        var ready = _windows.Values
            .Where(window => window.Aggregate != null)
            .Select(window => window.Aggregate!)
            .ToArray();
        _windows.Clear();
        return ready;
    }

    public IReadOnlyList<FleetPollFault> Observe(FleetClient.Result result, DateTimeOffset now)
    {
        var ready = new List<FleetPollFault>();
        // Iterates a snapshot because entries are removed inside the loop.
        foreach (var (key, window) in _windows.ToArray())
        {
            // Windows close only when some later Observe call runs, so a closed aggregate is
            // reported late if polling pauses.
            if (now >= window.WindowEnds)
            {
                if (window.Aggregate is { } due) ready.Add(due);
                _windows.Remove(key);
            }
        }

        // Successful polls still close expired windows above, but they never open or extend one.
        if (result.IsOk) return ready;

        var fault = FleetPollFault.FromResult(result, now);
        var faultKey = (fault.Code, fault.Status, fault.Phase);
        if (_windows.TryGetValue(faultKey, out var existing))
        {
            // Count repeats within the open window, keeping the first repeat's timestamp and trace.
            _windows[faultKey] = (existing.WindowEnds, existing.Aggregate?.Include(fault) ?? fault);
        }
        else
        {
            // The first fault opens a five-minute window and is returned at once. Example: faults
            // at 0:00, 1:00 and 2:00 return the first immediately. The next Observe at or after
            // 5:00 returns one aggregate with Occurrences 2.
            _windows[faultKey] = (now + Window, null);
            ready.Add(fault);
        }
        return ready;
    }
}
