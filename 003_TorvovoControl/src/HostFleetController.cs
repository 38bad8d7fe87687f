/*
 * Defines immutable records for a fleet poll's state and for a grouped fault report, plus an
 * IOException subtype that carries one such report to callers.
 */
using System.Text.Json;
using System.Security.Cryptography;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

public sealed record HostFleetSnapshot(
    AccountSessionSnapshot Account,
    string Status,
    DateTime? LastSuccessUtc,
    int PollSeconds,
    int Delivered,
    int Executed,
    bool FaultReportsSupported);

public sealed record HostFleetFaultReport(
    string AccountId,
    string DeviceId,
    string Code,
    int Status,
    string Phase,
    int Occurrences,
    DateTimeOffset FirstAt,
    DateTimeOffset LastAt,
    string FirstTrace,
    string LastTrace);

public sealed class HostFleetPollException : IOException
{
    /// <summary>
    /// The message is fixed and generic, so callers get failure details from Report rather than
    /// from the exception text.
    /// </summary>
    public HostFleetPollException(HostFleetFaultReport report) : base("fleet_communication_failure") => Report = report;
    public HostFleetFaultReport Report { get; }
}
