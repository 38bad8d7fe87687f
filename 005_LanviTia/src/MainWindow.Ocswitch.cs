/*
 * Switches Smart OS overclock on and off, and supplies the texts, card status and startup check
 * that go with it. SetSmartOcCoreAsync snapshots the reconnect generation and the stop flag, and
 * rechecks them after every await, so a superseded call returns "cancelled" instead of writing
 * stale state. Checks and state changes run under _ocGate, but the gate is released around the
 * clock reset. Power-limit writes share _fanApplyLock with the thermal code. Enabling saves the
 * manual overclock settings and disabling restores them, so the two directions must pair up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// Returns null on success or when nothing changes, "cancelled" when the call lost ownership,
    /// and otherwise a reason to show the user.
    /// </summary>
    private async Task<string?> SetSmartOcCoreAsync(bool enabled, int? targetMHz, IReadOnlyDictionary<int, int> perCard)
    {
        var generation = _miningReconnectGeneration;
        var stopped = _userRequestedStop;
        // StillOwn turns false once exit is allowed, the reconnect generation moves on, or the
        // stop flag flips.
        bool StillOwn() => !_allowExit && generation == _miningReconnectGeneration && stopped == _userRequestedStop;
        if (!StillOwn()) return "cancelled";
        // Smart mode needs the master overclock switch. If it is off, it is switched on here, and
        // only when running as administrator with the toggle present.
        if (enabled && !OcMasterOn())
        {
            if (!IsRunningAsAdministrator() || EnableOverclockToggle == null) return "not admin: OC超频需要以管理员身份运行 Torvovo";
            EnableOverclockToggle.IsChecked = true;
            SaveSettingsFromUi(false);
            AppendLog(Txt("Smart OS overclock: overclock switched on.", "智能OS超频:已打开超频总开关。"));
        }
        var cur = _settings;
        // SmartOc is created when missing, so the code below can rely on it being non-null.
        var s = cur.SmartOc ?? (cur.SmartOc = new SmartOcState());
        // A request that matches the stored state returns null without touching the hardware.
        if (enabled == s.Enabled) return null;
        if (enabled)
        {
            // The driver query, support checks and card sync run under the gate. Each check that
            // fails returns its own reason, and the finally releases the gate on every exit.
            await _ocGate.WaitAsync();
            try
            {
                var query = await RefreshOcQueryAsync();
                if (!StillOwn()) return "cancelled";
                if (!query.Ok) return "读不到显卡驱动:" + query.Error;
                var machineReason = SmartOcUnsupportedReason();
                if (machineReason != null) return machineReason;
                if (_isMining && !SmartOcPreset.SupportsCoin(_sessionCoin)) return SmartOcUnsupportedCoinText(_sessionCoin);
                if (_isMining && !SmartOcPreset.SupportsMiner(_sessionMiner)) return SmartOcUnsupportedMinerText(_sessionMiner);
                await SyncSmartOcLockedAsync();
                if (!StillOwn()) return "cancelled";
                // If the sync produced no cards, enabling is abandoned.
                if (s.Cards.Count == 0) return "读不到显卡编号(nvidia-smi),智能OS超频没打开";
            }
            finally { _ocGate.Release(); }
            // Records the advanced flag and the known-good list, so the disable branch below can
            // bring the manual setup back.
            _settings.OcManualBeforeSmart = SmartOcManualSnapshot.Take(OcAdvancedOn(), _settings.GpuOcKnownGood);
            if (OcAdvancedOn())
            {
                // _loadingOcUi stays raised while the toggle is unchecked from code. The finally
                // clears it even if the assignment throws.
                _loadingOcUi = true;
                try { OcAdvancedToggle.IsChecked = false; } finally { _loadingOcUi = false; }
                _settings.OcAdvancedEnabled = false;
            }
        }
        // Both directions reset the clocks first. An error, or a default reset that is still
        // pending, ends the call with that error or "reset_pending".
        var err = await OnOcSwitchTurnedOffAsync(OcResetWhy.SwitchOff);
        if (!StillOwn()) return "cancelled";
        if (err != null || _ocDefaultResetPending) return err ?? "reset_pending";
        SmartOcManualSnapshot? restoreManual = null;
        await _ocGate.WaitAsync();
        try
        {
            // Checked again after taking the gate, because the state may have changed while
            // waiting.
            if (!StillOwn() || _ocDefaultResetPending) return "cancelled";
            // Known-good, trial and watch are cleared so that no tuning carries across the switch.
            // On disable, known-good is refilled with clones from the snapshot, and the snapshot
            // is consumed.
            _settings.GpuOcKnownGood = new();
            _settings.GpuOcTrial = null;
            _settings.GpuOcWatch = null;
            if (!enabled && _settings.OcManualBeforeSmart is { } snap)
            {
                _settings.GpuOcKnownGood = snap.KnownGood.Select(g => g.Clone()).ToList();
                _settings.OcAdvancedEnabled = snap.AdvancedEnabled;
                _settings.OcManualBeforeSmart = null;
                restoreManual = snap;
            }
            s.Enabled = enabled;
            foreach (var c in s.Cards)
            {
                // Each card restarts its search from its target: current equals target, the stage
                // is Trying and the lowered count is zero.
                c.CurrentMHz = c.TargetMHz; c.CoreLockNowMHz = c.CoreLockMHz; c.LastLoweredCore = false;
                c.Stage = SmartOcStage.Trying; c.Lowered = 0; c.LastReason = "";
            }
            // Fault history and the stopped and suspect GPU sets are cleared and persisted while
            // the gate is still held.
            s.MachineFaultsUtc.Clear(); _ocStoppedGpuIndexes.Clear(); _ocSuspectSlots.Clear(); PersistOcState();
        }
        finally { _ocGate.Release(); }
        SaveSettings(_settings);
        string? err2 = null;
        if (enabled)
        {
            AppendLog(Txt("Smart OS overclock on: smart settings per GPU, power back to 100%; applied while mining.", "智能OS超频已打开:每张卡按 30 / 40 / 50 系智能设置;功耗回到 100%。挖矿时生效。"));
            // Power limits go back to default before smart clocks are applied.
            await SmartSetPowerDefaultAsync();
            if (!StillOwn()) return "cancelled";
            if (_isMining)
            {
                // ApplySmartAsync receives StillOwn so it can stop early. Its error becomes the
                // return value.
                err2 = await ApplySmartAsync(StillOwn);
                if (!StillOwn()) return "cancelled";
                await ApplyOcLocksForMiningAsync();
            }
        }
        else
        {
            AppendLog(Txt("Smart OS overclock off: clocks back to factory; your own power setting applies again.", "智能OS超频已关闭:核心 / 显存回到出厂,功耗按你自己的设置。"));
            // The toggle first shows the saved flag, and is then overwritten with the snapshot's
            // flag when a snapshot was restored.
            _loadingOcUi = true; try { if (OcAdvancedToggle != null) OcAdvancedToggle.IsChecked = _settings.OcAdvancedEnabled; } finally { _loadingOcUi = false; }
            if (restoreManual is not null)
            {
                _loadingOcUi = true; try { if (OcAdvancedToggle != null) OcAdvancedToggle.IsChecked = restoreManual.AdvancedEnabled; } finally { _loadingOcUi = false; }
                if (restoreManual.KnownGood.Count > 0 || restoreManual.AdvancedEnabled)
                    AppendLog(Txt("Your manual overclock settings from before Smart OS overclock are back (applied while mining, with the trial period).", "已恢复打开智能OS超频之前的手动超频设置(挖矿时写回,照常走试用期)。"));
            }
            if (_isMining)
            {
                await ApplySavedTuningAsync();
                if (!StillOwn()) return "cancelled";
                // Manual overclocking is re-applied while mining only if the snapshot had advanced
                // mode on.
                if (restoreManual is { AdvancedEnabled: true }) await ApplyOcForMiningStartAsync();
            }
        }
        RefreshOcUi();
        RefreshThermalUi();
        UpdatePerformanceControlsEnabled();
        KickFleetReport();
        return err2;
    }

    internal string SmartOcUnsupportedCoinText(string coin)
    {
        // A blank coin shows as "?"; otherwise it is trimmed and upper-cased, so " rvn " becomes
        // "RVN".
        var c = string.IsNullOrWhiteSpace(coin) ? "?" : coin.Trim().ToUpperInvariant();
        var supported = string.Join(" / ", SmartOcPreset.SupportedCoins);
        return Txt($"Smart OS overclock does not support {c}; it supports only {supported}. Switch the coin to {supported}, or switch to manual overclock mode.",
                   $"智能OS超频不支持 {c} 币种,只支持 {supported}。请切换到 {supported},或切换为手动超频模式");
    }

    internal string SmartOcUnsupportedMinerText(string miner)
    {
        // "onezerominer" gets a fixed display name only when FriendlyMinerName returns it
        // unchanged. The first supported miner is named as the recommended one.
        static string DisplayName(string m) => m == "onezerominer" && FriendlyMinerName(m) == m ? "OneZeroMiner" : FriendlyMinerName(m);
        var minerName = DisplayName(miner ?? "");
        var names = SmartOcPreset.SupportedMiners.Select(DisplayName).ToList();
        var supported = string.Join(" 和 ", names);
        var supportedEn = string.Join(" and ", names);
        var recommended = DisplayName(SmartOcPreset.SupportedMiners.FirstOrDefault() ?? "");
        return Txt($"Smart OS overclock does not support the {minerName} kernel; it supports only {supportedEn} ({recommended} recommended). Choose another kernel, or switch to manual overclock mode.",
                   $"智能OS超频不支持 {minerName} 内核,只支持 {supported}(推荐 {recommended})。请更换内核,或切换为手动超频模式");
    }

    /// <summary>
    /// Sets each GPU that supports it and has a positive default wattage to its rounded default, so
    /// 250.4 W becomes 250. The call returns quietly if superseded, gathers per-GPU failures into
    /// one log line, and logs exceptions instead of throwing.
    /// </summary>
    private async Task SmartSetPowerDefaultAsync()
    {
        SyncCloudOcHardwareOwnership();
        var generation = _miningReconnectGeneration;
        var stopped = _userRequestedStop;
        bool StillCurrent() => !_allowExit && generation == _miningReconnectGeneration && stopped == _userRequestedStop;
        try
        {
            if (!IsRunningAsAdministrator())
            {
                AppendLog(Txt("Smart OS overclock: administrator is required to restore the power limit to 100%.", "智能OS超频:把功耗恢复到 100% 需要管理员权限,本次没改。"));
                return;
            }
            var rows = await Task.Run(GpuService.Query);
            await _fanApplyLock.WaitAsync();
            try
            {
                if (!StillCurrent()) return;
                var failed = new List<string>();
                foreach (var row in rows.Where(r => r.supports && r.defW > 0))
                {
                    if (!StillCurrent()) return;
                    var (ok, reason) = await Task.Run(() => GpuService.SetGpuPowerLimit(row.idx, null, (int)Math.Round(row.defW)));
                    if (!StillCurrent()) return;
                    if (!ok) failed.Add($"GPU {row.idx}:{reason}");
                }
                if (failed.Count > 0) AppendLog(Txt("Smart OS overclock: could not restore power to 100% on some GPUs (" + string.Join("; ", failed) + ").",
                                                     "智能OS超频:部分显卡功耗没能回到 100%(" + string.Join(";", failed) + ")。"));
            }
            finally { _fanApplyLock.Release(); }
        }
        catch (Exception ex) { AppendLog(Txt("Smart OS overclock: power restore failed: " + ex.Message, "智能OS超频:恢复功耗出错:" + ex.Message)); }
    }

    /// <summary>
    /// Returns an empty string when no card has this bus or smart mode is disabled, and paused text
    /// when SmartOcOn is false. Any stage other than Stable or GaveUp shows as searching.
    /// </summary>
    internal string SmartCardStatus(int bus, bool zh)
    {
        var s = _settings.SmartOc?.Cards.FirstOrDefault(x => x.Bus == bus);
        if (s == null || _settings.SmartOc?.Enabled != true) return "";
        if (!SmartOcOn()) return zh ? "智能 暂停 · 目标 " + Signed(s.TargetMHz) : ClientI18n.Tr("Smart paused · target " + Signed(s.TargetMHz));
        var state = s.Stage switch
        {
            SmartOcStage.Stable => zh ? "已稳定" : ClientI18n.Tr("stable"),
            SmartOcStage.GaveUp => zh ? "出厂仍不稳" : ClientI18n.Tr("unstable at factory"),
            _ => zh ? "寻找中" : ClientI18n.Tr("searching")
        };
        return zh ? $"智能 {Signed(s.CurrentMHz)}/{Signed(s.TargetMHz)} · {state}" : $"Smart {Signed(s.CurrentMHz)}/{Signed(s.TargetMHz)} · {state}";
    }

    private async Task<bool> ConfirmStartupMiningStoppedAsync()
    {
        // The stop set is cached in _netbarStopSet, so a failed confirmation leaves it there for
        // the next attempt.
        var stopSet = _netbarStopSet ?? (_netbarStopSet = new NetbarOwnedProcessSet(_root, ProjectMinerProcessNames(includeGpuTreeActivator: true), IsOwnedRootAlive));
        var lastReport = DateTime.MinValue;
        // Each attempt kills the miner and reports success once no owned processes remain. It is
        // paired with a continue predicate, a 1-second delay and an error logger.
        var stopped = await StartupMiningRecovery.ConfirmAsync(
            async () =>
            {
                await StopNetbarMinerProcessAsync();
                // lastReport starts at MinValue, so the first attempt logs, and after that it logs
                // at most once every 20 seconds.
                if ((DateTime.Now - lastReport).TotalSeconds >= 20)
                {
                    lastReport = DateTime.Now;
                    AppendLog(Txt("Killing the miner still running after reboot; it will not start until it is stopped.", "启动时还在跑的矿工要先结束,确认停干净才能开始挖矿。"));
                }
                return stopSet.GetOwnedProcesses().Count == 0;
            },
            () => ShouldContinueStartupMiningRecovery(),
            () => Task.Delay(1000),
            ex => AppendLog(Txt("Checking the miner processes after reboot: " + ex.Message, "检查启动后残留的矿工:" + ex.Message)));
        // Succeeds only if the processes stopped and recovery should still continue. Only then are
        // the stop set and job disposed and _isMining cleared.
        if (!stopped || !ShouldContinueStartupMiningRecovery()) return false;
        _netbarStopSet = null;
        stopSet.Dispose();
        TakeAndDisposeJob(ref _netbarStopJob);
        _isMining = false;
        return true;
    }
}
