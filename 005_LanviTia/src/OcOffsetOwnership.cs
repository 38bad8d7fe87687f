/*
 * Decides whether stored GPU clock-offset records belong to a physical card present now, and
 * whether readback values count as default. Cards are matched by UUID, ignoring case, or by bus
 * only when the legacy fallback is allowed, and a match must be unique. The journal-recovery path
 * rebuilds one bus's offsets and then rebinds them to the resolved card's bus, name and UUID.
 */
using OcHelperClient;

namespace LanviTia;

internal static class OcOffsetOwnership
{
    internal const string IdentityWarning = "未能核对显卡身份，频率设置未更改。";

    internal static bool MatchesPhysicalCard(GpuOcSetting record, IEnumerable<LocalGpu> cards)
    {
        if (string.IsNullOrWhiteSpace(record.Uuid)) return false;
        // Take(2) is enough to tell one match from duplicates; two cards sharing the UUID give
        // length 2 and false.
        LocalGpu[] matches = cards.Where(g => string.Equals(g.Uuid, record.Uuid, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        return matches.Length == 1;
    }

    internal static LocalGpu? ResolvePhysicalCard(GpuOcSetting record, IEnumerable<LocalGpu> cards, bool allowLegacyDefault)
    {
        LocalGpu[] all = cards.ToArray();
        LocalGpu[] matches;
        if (!string.IsNullOrWhiteSpace(record.Uuid))
            matches = all.Where(g => string.Equals(g.Uuid, record.Uuid, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        else if (allowLegacyDefault)
            matches = all.Where(g => g.Bus == record.Bus).Take(2).ToArray();
        else
            matches = Array.Empty<LocalGpu>();
        // Zero matches or two or more matches both yield null.
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// A null readback is not 0, so an unknown domain never counts as default.
    /// </summary>
    internal static bool UnknownDomainsAreDefault(int? core, int? memory) =>
        core == 0 && memory == 0;

    internal static int? CoreReadback(GpuInfo? row) =>
        row?.OC.Core.Found == true ? row.OC.Core.CurMHz : null;

    internal static int? MemoryReadback(GpuInfo? row) =>
        row?.OC.Mem.Found == true ? row.OC.Mem.CurMHz : null;

    internal static GpuOcSetting? CloudOffsetRecoveryRecord(CloudOcRecoveryState? journal, int bus, IReadOnlyList<LocalGpu> cards, bool inventoryComplete = true)
    {
        // Journals of any other kind, or an incomplete card inventory, give no record.
        if (journal?.RecoveryKind != CloudOcRecoveryKind.Clocks || !inventoryComplete) return null;
        CloudOcGpu[] targets = journal.Targets.Where(target => target.Bus == bus).Take(2).ToArray();
        if (targets.Length != 1) return null;
        CloudOcGpu target = targets[0];
        GpuOcSetting setting = new GpuOcSetting
        {
            Bus = bus,
            Name = target.Name,
            Uuid = journal.TargetUuids?.GetValueOrDefault(bus) ?? "",
            CoreSet = target.CoreOffset != 0,
            MemSet = target.MemOffset != 0,
            CoreMHz = target.CoreOffset,
            MemMHz = target.MemOffset
        };
        if (string.IsNullOrWhiteSpace(setting.Uuid) && !inventoryComplete) return null;
        // Bus matching is used only when the journal holds no UUID for this bus.
        LocalGpu? current = ResolvePhysicalCard(setting, cards, string.IsNullOrWhiteSpace(setting.Uuid));
        // Rejected as well when another card reports the same bus as the resolved card.
        if (current is null || cards.Count(card => card.Bus == current.Bus) != 1) return null;
        setting.Bus = current.Bus;
        setting.Name = current.Name;
        setting.Uuid = current.Uuid;
        return setting;
    }

    internal static bool AreDefault(IEnumerable<GpuOcSetting> records, int bus, string? name, int? core, int? memory)
    {
        GpuOcSetting[] scoped = records.Where(g => g.Bus == bus && g.AnyOffsetSet).ToArray();
        if (scoped.Length == 0 || name == null) return false;
        // A set core offset with readback null or 15 returns false.
        if (scoped.Any(g => g.CoreSet) && core != 0) return false;
        if (scoped.Any(g => g.MemSet) && memory != 0) return false;
        return true;
    }
}
