namespace LanviTia;

/// <summary>One GPU's entry in the capabilities the fleet state reports (gpus[]); CapEntry is the body of
/// CapEntry in MainWindow.5.2.xaml.cs, moved unchanged.</summary>
internal static class FleetGpuCapabilities
{
    /// <summary>
    /// Builds one GPU's capability record. AMD data, when present, supplies the core, memory and
    /// voltage ranges and always reports ocEditable false. Otherwise the generic overclock offsets
    /// are used, and only for domains the helper found.
    /// </summary>
    internal static object CapEntry(int? index, int bus, string name, string vendor, GpuService.GpuRow? p,
        OcHelperClient.GpuInfo? o, DateTimeOffset? powerSampledAt = null)
    {
        // Watt-based figures need both a positive default and a positive minimum, so that the
        // percentages below never divide by zero. Without them the helper's own percent range is
        // used instead.
        bool hasPower = p is not null && p.defW > 0 && p.minW > 0;
        bool hasCurrent = hasPower && p!.curW > 0;
        var amd = o?.Amd;
        object? core = null;
        object? mem = null;
        if (amd is not null)
        {
            core = AmdRange(amd.GfxMax, amd.GfxMode ?? "absolute");
            mem = AmdRange(amd.VramMax, amd.VramMode ?? "absolute");
        }
        else if (o is not null)
        {
            core = o.OC.Core.Found
                ? new { cur = o.OC.Core.CurMHz, min = o.OC.Core.MinMHz, max = o.OC.Core.MaxMHz, editable = o.OC.Editable && o.OC.Core.Editable, mode = "offset" }
                : null;
            mem = o.OC.Mem.Found
                ? new { cur = o.OC.Mem.CurMHz, min = o.OC.Mem.MinMHz, max = o.OC.Mem.MaxMHz, editable = o.OC.Editable && o.OC.Mem.Editable, mode = "offset" }
                : null;
        }

        double? curPct;
        // The percent comes from the first source available: measured watts, then the generic
        // helper percent, then AMD's reported power.
        if (hasCurrent)
            curPct = Math.Round(p!.curW / p.defW * 1000) / 10;
        else if (amd is null)
            curPct = o?.PowerPct?.Cur;
        else
            curPct = amd.Power?.Cur;

        // A negative bus is reported as null. powerSampledAt is kept only when a current wattage
        // backs it.
        return new
        {
            index,
            bus = bus < 0 ? (int?)null : bus,
            name,
            vendor = string.IsNullOrEmpty(vendor) ? null : vendor,
            minW = hasPower ? p!.minW : (double?)null,
            defW = hasPower ? p!.defW : (double?)null,
            curW = hasCurrent ? p!.curW : (double?)null,
            powerSampledAt = hasCurrent ? powerSampledAt : null,
            minPct = hasPower ? Math.Ceiling(p!.minW / p.defW * 1000) / 10 : o?.PowerPct?.Min,
            maxPct = hasPower ? (double?)100 : o?.PowerPct?.Max,
            curPct,
            pctMode = hasPower ? "of_default" : o?.PowerPct is not null ? "delta" : null,
            core,
            mem,
            volt = amd is not null ? AmdRange(amd.GfxVolt, amd.VoltMode ?? "absolute") : null,
            ocEditable = amd is null && o is not null && o.OC.Editable,
            error = string.IsNullOrEmpty(o?.Error) ? null : o!.Error,
            source = amd?.Source,
        };
    }

    static object? AmdRange(OcHelperClient.AdlxRange? range, string? mode)
        => range is { Ok: true }
            ? new { cur = range.Cur, min = range.Min, max = range.Max, step = range.Step, def = range.Default, mode = string.IsNullOrEmpty(mode) ? "absolute" : mode }
            : null;
}
