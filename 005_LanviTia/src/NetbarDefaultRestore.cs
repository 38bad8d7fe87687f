/*
 * Plans the restore of GPU defaults only through injected callbacks, so it needs no real card or
 * helper process. The current callback acts as a generation check and is called again after each
 * await, so a stale run returns false without reporting faults. The power restore resolves one
 * card by UUID, applies the default limit through the bus number, then re-reads and resolves the
 * card again to confirm the result.
 */
namespace LanviTia;

/// <summary>纯依赖注入的恢复规划，便于无显卡、权限或 OCHelper 的测试。</summary>
internal static class NetbarDefaultRestore
{
    /// <summary>
    /// This is true only with no pending reset of either kind, zero locked and zero applied clocks,
    /// no trial and no cloud recovery; a single locked clock (locked = 1) already gives false.
    /// </summary>
    internal static bool ClocksConfirmed(
        bool defaultResetPending, bool smartResetPending,
        int locked, int applied, bool hasTrial, bool hasCloudRecovery)
        => !defaultResetPending && !smartResetPending && locked == 0 && applied == 0 && !hasTrial && !hasCloudRecovery;

    internal static async Task<bool> RestorePowerAsync(
        IEnumerable<GpuService.GpuRow> rows,
        string uuid,
        Func<GpuService.GpuRow, int, Task<bool>> apply,
        Func<bool> current,
        Func<Task<IEnumerable<GpuService.GpuRow>>> readBack,
        Action<string>? fault = null)
    {
        GpuService.GpuRow? original;
        // Once the run is stale it stops before any work and reports no fault.
        if (!current()) return false;
        if ((original = ResolvePowerTarget(rows, uuid)) is null) { fault?.Invoke("power_target_unresolved"); return false; }

        // Skips apply when the limit is already at default, but still verifies through a fresh
        // read. apply gets the card's bus.
        if (!IsDefaultWall(original) && !await apply(original, OcHelperClient.BusFromPciId(original.busId)))
        {
            // A failed apply is reported only while this run is still current; failures in a
            // superseded run stay silent.
            if (current()) fault?.Invoke("power_default_not_applied");
            return false;
        }
        if (!current()) return false;

        // The card is re-resolved from a fresh read, so it must still be the single supported card
        // with that UUID on a bus of its own.
        var freshRow = ResolvePowerTarget(await readBack(), uuid);
        // The default limit must be unchanged and the current limit must sit on it; e.g. defW
        // 250.00 then 250.01 with curW 250.005 passes, being within 0.015 W.
        bool restored = current() && freshRow is not null
            && Math.Abs(freshRow.defW - original.defW) <= .015
            && IsDefaultWall(freshRow);
        if (!restored && current()) fault?.Invoke("power_default_not_confirmed");
        return restored;
    }

    /// <summary>芯片读数必须有限且落到 100%；浮点比较保留厘瓦级容差。</summary>
    private static bool IsDefaultWall(GpuService.GpuRow row)
        => double.IsFinite(row.curW) && row.curW > 0
            && Math.Abs(row.curW - row.defW) <= .015;

    /// <summary>恢复目标必须精确标识一张可控显卡；按 UUID 而非“当前唯一总线”匹配，避免只剩一张卡时把它误判为另一张总线卡。</summary>
    private static GpuService.GpuRow? ResolvePowerTarget(
        IEnumerable<GpuService.GpuRow> input, string uuid)
    {
        // UUIDs that GpuService does not treat as a physical GPU are rejected before any row is
        // examined.
        if (!GpuService.IsPhysicalGpuUuid(uuid)) return null;
        // The input is materialized once because it is scanned twice, for the UUID and then for
        // the bus count.
        var rows = input.ToArray();
        // Two matches are enough to tell that the UUID is ambiguous, so the scan stops there.
        var matches = rows.Where(row => row.uuid.Equals(uuid, StringComparison.OrdinalIgnoreCase))
            .Take(2).ToArray();
        if (matches.Length != 1 || !matches[0].supports
            || !double.IsFinite(matches[0].defW) || matches[0].defW <= 0) return null;
        // A negative bus means the PCI id could not be parsed; the bus must also appear on exactly
        // one row, so two rows sharing a bus give null.
        int bus = OcHelperClient.BusFromPciId(matches[0].busId);
        if (bus < 0 || rows.Count(row => OcHelperClient.BusFromPciId(row.busId) == bus) != 1)
            return null;
        return matches[0];
    }

    /// <summary>顺序短路执行恢复步骤，并在每个异步边界后检查当前代。</summary>
    internal static async Task<bool> RunAsync(
        IEnumerable<Func<Task<bool>>> steps,
        Func<bool> current)
    {
        // The result is ANDed, so a false step or an exception makes the whole run false, but the
        // later steps still run; an empty sequence returns true.
        bool result = true;
        foreach (var step in steps)
        {
            // Each step is preceded and followed by the generation check, so a run superseded
            // mid-step returns false immediately.
            if (!current()) return false;
            try { result &= await step(); }
            catch { result = false; }
            if (!current()) return false;
        }
        return result;
    }
}
