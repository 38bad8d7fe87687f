/*
 * Turns a backend exit into a stop-or-retry decision with a delay. Only the fault branch of Decide
 * and DecideMalformedStartup advance their counters, and CanRestart then vets a scheduled restart
 * against the current state.
 */
using System;

namespace LanviTia;

readonly record struct MiningReconnectDecision(
    bool Stop, int FaultAttempts, TimeSpan Delay);

static class MiningReconnectPolicy
{
    internal const int MaxMalformedStartupRetries = 5;

    internal static bool RetryInstalledBackend(bool executableExists)
    {
        return executableExists;
    }

    internal static MiningReconnectDecision Decide(
        int faultAttempts, int faultLimit,
        bool verificationPending,
        bool transientNetwork = false,
        int networkAttempt = 0,
        double jitter = 0.5)
    {
        if (transientNetwork)
        {
            // 5s doubles per attempt up to 120s, then jitter scales it to 75–100%: attempt 2 with
            // jitter 0.5 gives 20 × 0.875 = 17.5s; attempt 5 or more gives 90–120s.
            var seconds = Math.Min(
                120.0, 5.0 * Math.Pow(2.0, Math.Clamp(networkAttempt, 0, 5)))
                * (0.75 + 0.25 * Math.Clamp(jitter, 0, 1));
            // Network backoff does not count toward the fault limit.
            return new MiningReconnectDecision(
                false, faultAttempts, TimeSpan.FromSeconds(seconds));
        }
        if (verificationPending)
        {
            // A pending verification does not count as a fault either.
            return new MiningReconnectDecision(
                false, faultAttempts, TimeSpan.FromSeconds(30));
        }
        // Stop only once the count exceeds the limit: with limit 3, the fourth fault stops.
        var attempts = faultAttempts + 1;
        return new MiningReconnectDecision(
            attempts > faultLimit,
            attempts,
            TimeSpan.FromSeconds(5));
    }

    // Malformed startup faults count up to MaxMalformedStartupRetries.
    internal static MiningReconnectDecision DecideMalformedStartup(int attempts)
    {
        // Delays grow 30, 60, 90, 120, 120s, and the sixth call stops.
        var next = attempts + 1;
        return new MiningReconnectDecision(
            next > MaxMalformedStartupRetries,
            next,
            TimeSpan.FromSeconds(Math.Min(120, 30 * next)));
    }

    internal static bool CanRestart(
        int scheduledGeneration, int currentGeneration,
        bool intent, bool userStopped, bool exiting, bool paused,
        bool resting, bool updating, bool processAlive)
    {
        // A restart scheduled under an older generation is discarded.
        return scheduledGeneration == currentGeneration
            && intent && !userStopped && !exiting
            && !paused && !resting && !updating && !processAlive;
    }
}
