/*
 * Declares the result records and the interface for a host-side overclocking driver that reads GPU
 * inventory, clock limits, offsets and clock samples, and writes offsets, clocks, power and fan
 * settings. The write methods take a callback from the caller and return either a result record or
 * a success flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using Torvovo.ControlProtocol;
using Microsoft.Win32.SafeHandles;
using LanviTia;

namespace Torvovo.Control;

public sealed record HostOcOffsetQuery(
    bool Ok,
    IReadOnlyList<HostOcOffsetCard> Cards,
    string? Detail = null,
    JsonElement? DisplayCards = null);

public sealed record HostOcWriteResult(bool Ok, string? Detail = null);

public sealed record HostOcClockSample(
    int Bus,
    string Uuid,
    int CoreMHz,
    int MemoryMHz,
    int Utilization);

public sealed record HostOcHelperBinding(string Executable, string Sha256);

public interface IHostOcDriver : IOcHardwareRecoveryDriver
{
    Task<GpuRecoveryInventory> ReadInventoryAsync();
    Task<IReadOnlyDictionary<int, GpuClockCaps>> ReadClockCapsAsync();
    Task<HostOcOffsetQuery> ReadOffsetsAsync();
    Task<HostOcWriteResult> WriteOffsetsAsync(
        int bus,
        int? core,
        int? memory,
        Func<bool> current);
    /// <summary>
    /// Unlike the other writes, this one is synchronous, addresses the card by UUID rather than
    /// bus, and returns a string.
    /// </summary>
    string WriteClock(string uuid, bool core, int value);
    Task<HostOcWriteResult> WritePowerAsync(
        GpuService.GpuRow card,
        double percent,
        Func<bool> current);
    bool WriteFan(int bus, int percent, Func<bool> beforeWrite);

    /// <summary>
    /// Implementations that don't override these report no pending writes.
    /// </summary>
    bool HasPendingHardwareWrites => false;
    bool HasPendingOffsetWrite(int bus) => false;
    /// <summary>
    /// The default returns an already-completed empty list rather than null.
    /// </summary>
    Task<IReadOnlyList<HostOcClockSample>> ReadClockSamplesAsync()
        => Task.FromResult<IReadOnlyList<HostOcClockSample>>(Array.Empty<HostOcClockSample>());
}
