using LanviTia;

namespace Torvovo.Control;

// Left out of the build: the older copy of WriteTargetsLockedAsync, moved unchanged from
// HostOcExecutionService.RestoreDefaults.cs. It refuses to write unless the card already reads back
// the target; the build uses the copy in HostOcExecutionService.WriteTargets.cs. The enum Selection,
// moved unchanged from HostOcExecutionService.cs, clashes with the record Selection of
// HostOcExecutionService.RestorePower.cs.
public sealed partial class HostOcExecutionService
{
    enum Selection { None, Gpu, Cloud, Both }
    /// <summary>
    /// Returns false at the first target that is not current, has no single card matching both bus
    /// and UUID, or fails a write or lock; later targets are not attempted.
    /// </summary>
    private async Task<bool> WriteTargetsLockedAsync(
        IEnumerable<GpuOcSetting> targets, Func<bool> current)
    {
        var final = await _driver.ReadInventoryAsync();
        foreach (var target in targets)
        {
            if (!current() || !final.Complete) return false;
            var set = final.Cards.Where(
                c => c.Bus == target.Bus && c.UniqueId == target.Uuid).Take(2).ToArray();
            var offsetQuery = await _driver.ReadOffsetsAsync();
            var matches = offsetQuery.Cards.Where(
                c => c.UniqueId == target.Uuid).Take(2).ToArray();
            if (set.Length != 1 || matches.Length != 1) return false;
            if (target.CoreSet && (matches[0].Core != target.CoreMHz
                || matches[0].Core == 0)) return false;
            if (target.MemSet && (matches[0].Memory != target.MemMHz
                || matches[0].Memory == 0)) return false;
            var write = await _driver.WriteOffsetsAsync(
                target.Bus,
                target.CoreSet ? target.CoreMHz : null,
                target.MemSet ? target.MemMHz : null);
            if (!write.Ok) return false;
            var locks = await _driver.LockClocksAsync(target.Bus, null);
            if (!locks.Ok || !current()) return false;
        }
        return HardwareLayoutDenominatorComplete(final);
    }
}
