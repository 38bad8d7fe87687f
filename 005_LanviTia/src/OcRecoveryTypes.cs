/*
 * Immutable records for recovery: callback-based requests, journal storage with byte-transform and
 * write delegates, and results with confirmation flags and faults.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanviTia;

public sealed record OcRecoveryJournalStorage(string PowerPath, string FanPath, Func<byte[], byte[]> Protect, Func<byte[], byte[]> Unprotect, Action<string, byte[]> WriteAtomic);
/// <summary>
/// Bus and Detail default to null, so a fault needs only its step and code.
/// </summary>
public sealed record OcRecoveryFault(string Step, string Code, int? Bus = null, string? Detail = null);
public sealed record OcRecoveryResult(bool Complete, bool Cancelled, bool ClocksConfirmed, bool FansConfirmed, bool PowerConfirmed, IReadOnlyList<OcRecoveryFault> Faults);
public sealed record OcRecoveryRequest(Func<bool> Current, Func<Settings> ReadSettings, Func<Task> WaitForPreviousClockWriter, Func<Task> RestoreClocks, Func<bool> ClockDefaultResetPending);
