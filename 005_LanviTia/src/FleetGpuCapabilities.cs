namespace LanviTia;

/// <summary>One GPU's entry in the capabilities the fleet state reports (gpus[]).</summary>
internal static class FleetGpuCapabilities
{
    /// <summary>
    /// AMD data, when present, gives the core and memory ranges and never reports ocEditable;
    /// otherwise the helper's offsets are used, only for the domains it found. Watt figures need a
    /// positive default and minimum, so no percentage divides by zero.
    /// </summary>
    internal static object CapEntry(int? index, int bus, string name, string vendor, GpuService.GpuRow? p,
        OcHelperClient.GpuInfo? o, DateTimeOffset? powerSampledAt = null)
    {
        bool hasPower = p is not null && p.defW > 0 && p.minW > 0;
        bool hasCurrent = hasPower && p!.curW > 0;
        var amd = o?.Amd;
        object? core = null;
        object? mem = null;
        if (amd is not null)
        {
            core = AmdRange(amd.GfxMax, amd.GfxMode);
            mem = AmdRange(amd.VramMax, amd.VramMode);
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
        // A negative bus is reported as null; powerSampledAt only with a current wattage behind it.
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
            minPct = hasPower ? Math.Ceiling(p!.minW / p.defW * 1000) / 10 : (double?)null,
            maxPct = hasPower ? 100 : (double?)null,
            curPct = hasCurrent ? Math.Round(p!.curW / p.defW * 1000) / 10 : (double?)null,
            pctMode = hasPower ? "of_default" : null,
            core,
            mem,
            ocEditable = amd is null && o is not null && o.OC.Editable,
        };
    }

    static object? AmdRange(OcHelperClient.AdlxRange? range, string? mode)
        => range is { Ok: true }
            ? new { cur = range.Cur, min = range.Min, max = range.Max, step = range.Step, def = range.Default, mode = string.IsNullOrEmpty(mode) ? "absolute" : mode }
            : null;
}
