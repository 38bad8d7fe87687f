/*
 * Captures manual overclock state for later reuse: the advanced flag plus clones of the GPU
 * settings that have any value set. Take returns null when advanced is off and no setting survives
 * the filter, including when the list is null.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanviTia;

public sealed class SmartOcManualSnapshot
{
    public bool AdvancedEnabled { get; set; }

    public List<GpuOcSetting> KnownGood { get; set; } = new();

    public static SmartOcManualSnapshot? Take(bool advancedEnabled, IEnumerable<GpuOcSetting>? knownGood)
    {
        var good = (knownGood ?? Enumerable.Empty<GpuOcSetting>())
            .Where(g => g.AnySet)
            .Select(g => g.Clone())
            .ToList();
        if (!advancedEnabled && good.Count == 0)
            return null;
        return new SmartOcManualSnapshot
        {
            AdvancedEnabled = advancedEnabled,
            KnownGood = good,
        };
    }
}
