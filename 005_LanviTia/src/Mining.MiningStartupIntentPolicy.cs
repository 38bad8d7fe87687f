/*
 * Startup rules for restoring mining, plus attempt counting.
 */
using System;

namespace LanviTia;

static class MiningStartupIntentPolicy
{
    /// <summary>
    /// autoMine alone always restores.
    /// </summary>
    internal static bool ShouldRestore(
        bool expectedMining, bool manualSkipBootMine, bool autoMine) =>
        expectedMining && !manualSkipBootMine || autoMine;

    /// <summary>
    /// Negatives restart at zero; the count saturates at int.MaxValue.
    /// </summary>
    internal static int RecordAttempt(int attempts) =>
        attempts == int.MaxValue ? int.MaxValue : Math.Max(0, attempts) + 1;
}
