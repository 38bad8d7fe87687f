/*
 * Resets the selected cards' clock offsets to factory, and restores fan control and power limits
 * after overclocking is switched off. The reset path queries the helper, builds per-bus default
 * targets, writes them, and reads them back to check them. It then removes those buses from the
 * trial, watch and known-good records. It saves with a rollback if the save fails, then finishes
 * the owned-offset cleanup and disables smart OC. Each await is followed by a shouldContinue check
 * that returns "cancelled". The fan/power path snapshots the reconnect generation and stop flag,
 * abandons its work if either changes, and holds _fanApplyLock around each hardware step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace LanviTia;

public partial class MainWindow : Window
{
    // 把选中的卡的频率偏移恢复出厂;返回 (错误, 提示)
    private async Task<(string, string)> ResetOcToFactoryAsync(IReadOnlyList<OcChange> changes, string origin, Func<bool> shouldContinue)
    {
        ClockDefaultRecoveryService().RetryDeferred();
        if (shouldContinue != null && !shouldContinue()) return ("cancelled", "");
        // The pending flag is cleared only by UpdateOcDefaultResetPending(null) near the end, so
        // any early return leaves it set.
        _ocDefaultResetPending = true;
        OcHelperClient.Outcome before = await RefreshOcQueryAsync();
        if (shouldContinue != null && !shouldContinue()) return ("cancelled", "");
        // Only buses reported by exactly one GPU are kept: if two GPUs both report bus 3, bus 3 is
        // left out. A failed query gives an empty map.
        Dictionary<int, OcHelperClient.GpuInfo> byBus = before.Ok && _ocLastQuery != null
            ? _ocLastQuery.Where(g => g.BusKnown).GroupBy(g => g.BusId).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.First())
            : new Dictionary<int, OcHelperClient.GpuInfo>();
        Dictionary<int, string> currentIdentities = await LocalGpuUuidsByBusAsync();
        if (shouldContinue != null && !shouldContinue()) return ("cancelled", "");
        // Targets with nothing to write are dropped before the write.
        List<GpuOcSetting> targets = changes.Select(c => DefaultResetTarget(c, byBus, currentIdentities)).Where(t => t.AnySet).ToList();
        List<(int, string)> failures = await WriteOcTargetsWithBusAsync(targets, shouldContinue);
        if (shouldContinue != null && !shouldContinue()) return ("cancelled", "");
        OcHelperClient.Outcome after = await RefreshOcQueryAsync();
        if (shouldContinue != null && !shouldContinue()) return ("cancelled", "");

        // 同一总线只认唯一一张卡的回读
        OcHelperClient.GpuInfo SingleReadback(int bus)
        {
            // Take(2) is enough to tell one match from several. A failed post-write query yields
            // null, so gpu is null for every bus.
            List<OcHelperClient.GpuInfo> matches = after.Ok
                ? _ocLastQuery?.Where(g => g.BusKnown && g.BusId == bus).Take(2).ToList()
                : null;
            return matches?.Count == 1 ? matches[0] : null;
        }

        // Buses whose write already failed are skipped, so they are not reported twice.
        foreach (GpuOcSetting target in targets.Where(t => !failures.Any(f => f.Item1 == t.Bus)))
        {
            OcHelperClient.GpuInfo gpu = SingleReadback(target.Bus);
            if (!OcOffsetOwnership.AreDefault(new GpuOcSetting[] { target }, target.Bus, gpu?.Name, OcOffsetOwnership.CoreReadback(gpu), OcOffsetOwnership.MemoryReadback(gpu)))
                failures.Add((target.Bus, "部分显卡频率没能回到出厂"));
        }
        // Nothing has been saved yet at this point, so a verification failure leaves the settings
        // untouched.
        if (failures.Count > 0) return (string.Join(";", failures.Select(f => f.Item2)), "");

        // 先留底,保存失败时整体回滚
        List<GpuOcSetting> knownGood = _settings.GpuOcKnownGood ?? new List<GpuOcSetting>();
        OcTrialRecord trial = _settings.GpuOcTrial;
        List<GpuOcSetting> trialPending = trial != null ? trial.Pending.ToList() : null;
        List<GpuOcSetting> trialPrevious = trial != null ? trial.Previous.ToList() : null;
        OcWatchRecord watch = _settings.GpuOcWatch;
        List<GpuOcSetting> watchPending = watch != null ? watch.Trial.Pending.ToList() : null;
        HashSet<int> buses = targets.Select(t => t.Bus).ToHashSet();

        if (trial != null)
        {
            trial.Pending = trial.Pending.Where(s => !buses.Contains(s.Bus)).ToList();
            trial.Previous = trial.Previous.Where(s => !buses.Contains(s.Bus)).ToList();
            // Once no pending entries remain, the whole trial record is dropped and its watch
            // timer is reset.
            if (trial.Pending.Count == 0)
            {
                _settings.GpuOcTrial = null;
                _ocTrialWatch.Reset();
            }
        }
        if (watch != null)
        {
            watch.Trial.Pending = watch.Trial.Pending.Where(s => !buses.Contains(s.Bus)).ToList();
            if (watch.Trial.Pending.Count == 0) _settings.GpuOcWatch = null;
        }
        _settings.GpuOcKnownGood = OcTrialPolicy.RemoveDomains(_settings.GpuOcKnownGood ?? new List<GpuOcSetting>(), targets);
        // Smart OC per-card state is reset only for targets that write a core offset.
        foreach (GpuOcSetting t in targets.Where(t => t.CoreSet))
            SmartOcPolicy.ResetCard(_settings.SmartOc, t.Bus);

        // If the save fails, every record and list is restored to its snapshot, so memory matches
        // the last saved state.
        if (!PersistOcState(false))
        {
            _settings.GpuOcKnownGood = knownGood;
            _settings.GpuOcTrial = trial;
            if (trial != null)
            {
                trial.Pending = trialPending;
                trial.Previous = trialPrevious;
            }
            _settings.GpuOcWatch = watch;
            if (watch != null) watch.Trial.Pending = watchPending;
            return ("save_pending", "");
        }

        foreach (GpuOcSetting t in targets)
        {
            // The offsets this app owns for the bus are taken from the pre-reset known-good and
            // trial lists. If there are none, the target itself is used.
            List<GpuOcSetting> owned = knownGood.Concat(trialPending ?? new List<GpuOcSetting>())
                .Where(g => g.Bus == t.Bus && g.AnyOffsetSet).ToList();
            if (owned.Count == 0) owned = targets.Where(g => g.Bus == t.Bus && g.AnyOffsetSet).ToList();
            OcHelperClient.GpuInfo gpu = SingleReadback(t.Bus);
            // If the readback shows the owned offsets are not at default, cleanup for that bus is
            // skipped rather than failed.
            if (owned.Count != 0 && !OcOffsetOwnership.AreDefault(owned, t.Bus, gpu?.Name, OcOffsetOwnership.CoreReadback(gpu), OcOffsetOwnership.MemoryReadback(gpu)))
                continue;
            // The first save has already succeeded here, so returning "save_pending" leaves
            // earlier buses completed.
            if (!CompleteOwnedOffsetReset(t.Bus)) return ("save_pending", "");
        }

        SmartOcState smart = _settings.SmartOc;
        if (smart != null)
        {
            smart.Enabled = false;
            smart.PendingDefaultReset = false;
        }
        // A second save is needed because smart OC was changed after the first one.
        if (!PersistOcState(false)) return ("save_pending", "");
        UpdateOcDefaultResetPending(null);
        _ocDropTyped = true;
        await RefreshOcQueryAsync();
        string info = $"已恢复出厂({targets.Count} 张卡:核心 / 显存偏移 = 0,核心 / 显存频率不锁,立即生效),记住的值已清除";
        AppendLog(Txt($"Clock offsets restored to factory ({OcOriginEn(origin)}): {targets.Count} GPU(s); saved values cleared.",
            $"频率偏移已恢复出厂({OcOriginZh(origin)}):{targets.Count} 张卡,立即生效,记住的值已清除。"));
        RefreshOcUi();
        KickFleetReport();
        // A null error with the info text tells the caller the reset succeeded.
        return (null, info);
    }

    // 超频关闭后:风扇交还驱动,功耗墙回到常温基线
    private async Task RestoreFanAndPowerAfterOcOffAsync()
    {
        var generation = _miningReconnectGeneration;
        bool stopped = _userRequestedStop;
        // Returns false once a reconnect or a stop toggle has happened since this call began.
        bool StillCurrent() => _miningReconnectGeneration == generation && _userRequestedStop == stopped;

        try
        {
            await _fanApplyLock.WaitAsync();
            try
            {
                // Fans are released only while OC is still off and there are owned fan targets.
                // handedBack then takes ReleaseAll's result, so the log appears only on success.
                bool handedBack = StillCurrent() && EnableOverclockToggle?.IsChecked != true && _ownedFanControls.HasTargets;
                if (handedBack) handedBack = await Task.Run(() => _ownedFanControls.ReleaseAll());
                if (handedBack)
                    AppendLog(Txt("Overclocking off: fan handed back to the driver (automatic).", "超频已关闭:风扇已交还驱动自动控制。"));
            }
            finally
            {
                _fanApplyLock.Release();
            }

            // Power limits are touched only when thermal auto is configured and OC is still off.
            if (!ThermalAutoConfigured() || EnableOverclockToggle?.IsChecked == true) return;
            ThermalSettings cfg = _settings.ThermalConfig ?? new ThermalSettings();
            if (!IsRunningAsAdministrator())
            {
                AppendLog(Txt("Overclocking off: returning power limits to the baseline needs administrator; power limits were left as they are.",
                    "超频已关闭:把功耗墙恢复到常温基线需要管理员权限,功耗墙保持原样。"));
                return;
            }
            // The GPU query runs before the lock is taken, so StillCurrent is checked again once
            // the lock is held.
            List<GpuService.GpuRow> rows = await Task.Run(() => GpuService.Query());
            await _fanApplyLock.WaitAsync();
            try
            {
                if (!StillCurrent()) return;
                var applied = new List<string>();
                foreach (GpuService.GpuRow row in rows.Where(r => r.supports && r.defW > 0d))
                {
                    // If OC is switched back on partway through, the loop stops; cards already set
                    // keep the baseline and nothing is logged.
                    if (!StillCurrent() || EnableOverclockToggle?.IsChecked == true) return;
                    (bool ok, string error) = await Task.Run(() => SetBasePowerLimit(row, cfg));
                    if (!StillCurrent()) return;
                    // With BasePowerPct 80 this gives entries like "GPU 0 80%".
                    applied.Add(ok ? $"GPU {row.idx} {cfg.BasePowerPct:0}%" : $"GPU {row.idx}: {error}");
                }
                // The stored thermal state is cleared and a forced apply is flagged after the
                // baseline is written.
                _thermalState = null;
                _thermalForceApply = true;
                if (applied.Count > 0)
                    AppendLog(Txt("Overclocking off: power limits back to the baseline (" + string.Join(", ", applied) + ").",
                        "超频已关闭:功耗墙已恢复到常温基线(" + string.Join("、", applied) + ")。"));
            }
            finally
            {
                _fanApplyLock.Release();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged, not rethrown. The finally blocks have already released the
            // lock.
            AppendLog(Txt("Overclocking off: restore failed: " + ex.Message, "超频已关闭:恢复风扇/功耗失败:" + ex.Message));
        }
    }
}
