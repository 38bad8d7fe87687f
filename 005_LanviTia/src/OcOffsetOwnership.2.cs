/*
 * Decides whether a saved GPU offset record can be tied to exactly one physical card, and whether
 * requested core and memory offsets leave saved offsets at default. The card match needs one card
 * on the record's bus and one card with the record's UUID, with matching UUID and name; default
 * checks compare only the domains that some record set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviTia;

internal static class OcOffsetOwnership
{
    public const string IdentityWarning = "未能核对显卡身份，频率设置未更改。";

    public static bool MatchesPhysicalCard(GpuOcSetting record, IEnumerable<LocalGpu> cards)
    {
        if (string.IsNullOrWhiteSpace(record.Uuid)) return false;
        var list = cards.ToArray();
        // Taking two is enough to tell one card on the bus from several.
        var inBus = list.Where(g => g.Bus == record.Bus).Take(2).ToArray();
        // Two cards on the bus, or the UUID appearing twice, gives false.
        return inBus.Length == 1 &&
            list.Count(g => string.Equals(g.Uuid, record.Uuid, StringComparison.OrdinalIgnoreCase)) == 1 &&
            string.Equals(inBus[0].Uuid, record.Uuid, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(inBus[0].Name, record.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null for either value yields false, since null == 0 is false.
    /// </summary>
    public static bool UnknownDomainsAreDefault(int? core, int? memory) =>
        core == 0 && memory == 0;

    public static bool AreDefault(IEnumerable<GpuOcSetting> records, int bus, string? name,
                                  int? core, int? memory)
    {
        // Only records on this bus with at least one offset set are checked.
        var outcomes = records.Where(g => g.Bus == bus && g.AnyOffsetSet).ToArray();
        if (outcomes.Length == 0 || name == null ||
            outcomes.Any(g => !string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            return false;
        // Any domain that a record set must be requested as exactly 0, so null fails.
        if (outcomes.Any(g => g.CoreSet) && core != 0) return false;
        if (outcomes.Any(g => g.MemSet) && memory != 0) return false;
        return true;
    }
}
