/*
 * Holds outcome flags and a list of bus-numbered error messages for one recovery attempt.
 */
using System.Net.Http;
using System.Text.Json;

namespace LanviTia;

public sealed record OcClockDefaultRecoveryResult(
    bool Complete,
    bool Cancelled,
    bool Changed,
    bool HasNewError,
    System.Collections.Generic.IReadOnlyList<(int Bus, string Error)> Errors);
