namespace LanviTia;

// Pure offset ownership/readback decisions. A matching setting must uniquely
// identify one current card; duplicate or otherwise ambiguous proof is a
// failure. The nullable domain distinguishes an unqueryable current clock from
// a legitimate 0 MHz clock.
internal static class OcOffsetOwnership
{
    internal const string IdentityWarning = "未能核对显卡身份，频率设置未更改。";

    /// <summary>
    /// A record without a stored id never matches here, because bus-only matching is off.
    /// </summary>
    internal static bool MatchesPhysicalCard(GpuOcSetting record,
        IEnumerable<LocalGpu> cards) =>
        !string.IsNullOrWhiteSpace(record.Uuid)
            && ResolvePhysicalCard(record, cards, false) is not null;

    // Without a stored id, a record is matched by bus only when
    // ``allowLegacyDefault`` is set; otherwise the id must match exactly once.
    internal static LocalGpu? ResolvePhysicalCard(
        GpuOcSetting record, IEnumerable<LocalGpu> cards, bool allowLegacyDefault)
    {
        // Take(2) is enough to tell a single match from an ambiguous one; ids compare
        // case-insensitively.
        LocalGpu[] matches = string.IsNullOrWhiteSpace(record.Uuid)
            ? allowLegacyDefault
                ? cards.Where(card => card.Bus == record.Bus).Take(2).ToArray()
                : Array.Empty<LocalGpu>()
            : cards.Where(card => string.Equals(
                card.Uuid, record.Uuid, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        return matches.Length == 1 ? matches[0] : null;
    }

    /// <summary>
    /// An unqueryable domain (null) is never treated as default; both must read exactly 0.
    /// </summary>
    internal static bool UnknownDomainsAreDefault(int? core, int? memory) =>
        core == 0 && memory == 0;

    // ``null`` when the row is missing or the domain was not found.
    internal static int? CoreReadback(OcHelperClient.GpuInfo? row) =>
        row?.OC.Core.Found == true ? row.OC.Core.CurMHz : null;

    internal static int? MemoryReadback(OcHelperClient.GpuInfo? row) =>
        row?.OC.Mem.Found == true ? row.OC.Mem.CurMHz : null;

    // Uses only the typed target journal.
    internal static GpuOcSetting? CloudOffsetRecoveryRecord(
        CloudOcRecoveryState? journal, int bus, IReadOnlyList<LocalGpu> cards,
        bool inventoryComplete = true)
    {
        if (journal?.RecoveryKind != CloudOcRecoveryKind.Clocks
            || !inventoryComplete) return null;

        // The bus must appear in exactly one target; duplicates are ambiguous.
        CloudOcGpu[] matches = journal.Targets.Where(
            target => target.Bus == bus).Take(2).ToArray();
        if (matches.Length != 1) return null;
        CloudOcGpu target = matches[0];
        // A zero offset counts as not set for that domain.
        var record = new GpuOcSetting
        {
            Bus = bus, Name = target.Name,
            Uuid = journal.TargetUuids?.GetValueOrDefault(bus) ?? "",
            CoreSet = target.CoreOffset != 0, MemSet = target.MemOffset != 0,
            CoreMHz = target.CoreOffset, MemMHz = target.MemOffset
        };

        if (string.IsNullOrWhiteSpace(record.Uuid)
            && !inventoryComplete) return null;
        // Bus-only matching is allowed only when the journal holds no id for this bus.
        LocalGpu? current = ResolvePhysicalCard(
            record, cards, string.IsNullOrWhiteSpace(record.Uuid));
        // Even a resolved card is rejected if another card shares its bus.
        if (current is null || cards.Count(card => card.Bus == current.Bus) != 1) return null;
        // Rebind to the card as it is now, since an id match can land on a different bus.
        record.Bus = current.Bus;
        record.Name = current.Name;
        record.Uuid = current.Uuid;
        return record;
    }

    // True only when the bus has offset records, the card name is known, and
    // every domain any of those records sets reads back as 0.
    internal static bool AreDefault(IEnumerable<GpuOcSetting> records, int bus, string? name,
        int? core, int? memory)
    {
        GpuOcSetting[] settings = records.Where(
            g => g.Bus == bus && g.AnyOffsetSet).ToArray();
        return settings.Length > 0 && name is not null
            && (!settings.Any(g => g.CoreSet) || core == 0)
            && (!settings.Any(g => g.MemSet) || memory == 0);
    }

    /// <summary>
    /// The inventory card a target means: the one with its stored id, or, for a target saved
    /// without one, the card on its bus.
    /// </summary>
    internal static bool LogicalIdentityMatches(GpuOcSetting target, LocalGpu candidate) =>
        string.IsNullOrWhiteSpace(target.Uuid)
            ? candidate.Bus == target.Bus
            : string.Equals(candidate.Uuid, target.Uuid, StringComparison.OrdinalIgnoreCase);
}
