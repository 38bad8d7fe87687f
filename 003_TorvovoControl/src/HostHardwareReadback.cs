/*
 * Carries one hardware readback: power rows, offset cards and clock capabilities keyed by int,
 * plus optional warning code and raw display JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using LanviTia;
using static LanviTia.GpuService;

namespace Torvovo.Control;

public sealed record HostHardwareReadback(
    IReadOnlyList<GpuRow> Power,
    IReadOnlyList<HostOcOffsetCard> Offsets,
    IReadOnlyDictionary<int, GpuClockCaps> ClockCapabilities,
    string? WarningCode = null,
    JsonElement? DisplayCards = null);
