using System;

namespace LanviTia;

// The periodic-rest policy as a pure function of TIME: it needs no UI and can be
// unit-tested. It only decides; pausing and resuming happen elsewhere.
public static class RestPolicy
{
    // The launcher's RunFor knob: a run is either 24h or 48h. Normalise any
    // other value (a hand-edited settings file) to the 24h default.
    public static int NormalizeHours(int hours) => hours == 48 ? 48 : 24;

    public static readonly TimeSpan RestDuration = TimeSpan.FromMinutes(5);

    // What should one town do about its mining given the clock + its own flags?
    //   restUntil set → None while enabled and `now` is before it, else EndRest
    //   enabled+mining+miningSince → StartRest once `now` reaches the END of the
    //     run = miningSince + runFor
    // `runFor` is the EXACT span (TimeSpan); the int hours overload normalises
    // the hours first.
    // Anything else → None. `nowMs` is injected so this is deterministic.
    public static RestAction Evaluate(bool enabled, int hours, bool mining,
        long? miningSinceMs, long? restUntilMs, long nowMs)
        => Evaluate(enabled, TimeSpan.FromHours(NormalizeHours(hours)), mining, miningSinceMs, restUntilMs, nowMs);

    public static RestAction Evaluate(bool enabled, TimeSpan runFor, bool mining,
        long? miningSinceMs, long? restUntilMs, long nowMs)
    {
        // A pending rest outranks everything, including the mining flag. Turning the town off
        // mid-rest ends it at once, and so does reaching `until` exactly.
        if (restUntilMs is { } until)
            return enabled && nowMs < until ? RestAction.None : RestAction.EndRest;
        // The boundary is inclusive: for 24h with since = 0, StartRest fires at nowMs =
        // 86,400,000. A `since` later than `now` gives a negative span, so the result stays None.
        if (enabled && mining && miningSinceMs is { } since &&
            nowMs - since >= (long)runFor.TotalMilliseconds) return RestAction.StartRest;
        return RestAction.None;
    }

    // The window START when a town enters mining. Reset on a fresh launch
    // (IsAutoReconnect=False) or when there's no window yet; a network reconnect
    // (IsAutoReconnect=True) KEEPS the original window. `currentSinceMs`
    // is the window's current start (null if none).
    public static long? SinceOnMiningStart(bool isAutoReconnect, long? currentSinceMs, long nowMs)
        => (isAutoReconnect && currentSinceMs is not null) ? currentSinceMs : nowMs;
}
