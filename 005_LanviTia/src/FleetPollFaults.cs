/*
 * Reduces a stream of poll results to one notice per distinct failure per five-minute window.
 * Observe first flushes expired windows. It then reports a new failure at once and opens its
 * window, and it folds later matching failures into a pending summary that is emitted when a later
 * call finds the window expired.
 */
using System;
using System.Collections.Generic;

namespace LanviTia;

internal sealed record FleetPollFault(
    string Code,
    int Status,
    string Phase,
    int Occurrences,
    DateTimeOffset FirstAt,
    DateTimeOffset LastAt,
    string? FirstTrace,
    string? LastTrace)
{
    public static FleetPollFault FromResult(FleetClient.Result result, DateTimeOffset now)
    {
        // Only a TraceId that parses in the 32-hex-digit N format is kept, reformatted through
        // Guid; anything else becomes null.
        var trace = Guid.TryParseExact(result.TraceId, "N", out var parsed)
            ? parsed.ToString("N")
            : null;
        return new FleetPollFault(
            result.FailureKind ?? $"http-{result.Status}",
            result.Status,
            result.FailurePhase ?? "http-response",
            1,
            now,
            now,
            trace,
            trace);
    }

    /// <summary>
    /// Keeps the code, status, phase, FirstAt and FirstTrace of the summary and takes only the end
    /// time and trace from next.
    /// </summary>
    public FleetPollFault Include(FleetPollFault next) => this with
    {
        Occurrences = Occurrences + 1,
        LastAt = next.LastAt,
        LastTrace = next.LastTrace,
    };
}

internal sealed class FleetPollFaults
{
    // Repeated ticks are expected while an endpoint stays down. A five-minute
    // fingerprint keeps the UI and logs at one row per distinct failure.
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One entry per failure fingerprint: BlockedUntil ends the window, and Pending holds the
    /// repeats seen since the first notice, or null if there were none.
    /// </summary>
    private readonly Dictionary<(string Code, int Status, string Phase),
        (DateTimeOffset BlockedUntil, FleetPollFault? Pending)> _windows = new();

    public IReadOnlyList<FleetPollFault> Observe(FleetClient.Result result, DateTimeOffset now)
    {
        var notices = new List<FleetPollFault>();
        // Expiry is checked only here, so a summary waits for the first call at or after its
        // deadline. A failure of the same fingerprint in that call opens a fresh window after the
        // flush.
        foreach (var (key, (blockedUntil, pending)) in _windows)
        {
            if (now < blockedUntil) continue;
            if (pending is not null) notices.Add(pending);
            _windows.Remove(key);
        }

        if (result.IsOk) return notices;

        var next = FleetPollFault.FromResult(result, now);
        var fingerprint = (next.Code, next.Status, next.Phase);
        if (_windows.TryGetValue(fingerprint, out var open))
        {
            // The first repeat becomes the summary with one occurrence. For example, repeats at 1
            // and 2 minutes after the first notice give Occurrences 2 spanning those two times.
            _windows[fingerprint] = (open.BlockedUntil, open.Pending?.Include(next) ?? next);
        }
        else
        {
            _windows[fingerprint] = (now + Window, null);
            notices.Add(next);
        }
        return notices;
    }
}
