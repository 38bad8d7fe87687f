/*
 * Links GPU temperature to power limit and fan. A DispatcherTimer runs ThermalTickAsync, which
 * reads the GPUs, builds per-card inputs, asks ThermalLinkPolicy.Tick for new power and fan
 * values, and writes them under _fanApplyLock. _thermalState carries the previous tick's cards
 * into the next one, and _thermalForceApply makes the next tick rewrite every card. The mode
 * switch and config update reset or force that state, and BuildThermalState exports it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// Returns false, so ThermalOwnsPowerAndFan is false too.
    /// </summary>
    internal bool ThermalAutoConfigured() => false;

    internal bool ThermalOwnsPowerAndFan() => ThermalAutoConfigured() && EnableOverclockToggle?.IsChecked == true;

    private void InitThermalTimer()
    {
        _thermalTimer = new DispatcherTimer { Interval = ThermalTickInterval };
        // Exceptions are logged inside the handler so they do not escape the dispatcher.
        _thermalTimer.Tick += async (_, _) =>
        {
            try { await ThermalTickAsync(); }
            catch (Exception ex) { AppendLog(Txt("Auto thermal link tick failed: " + ex.Message, "自动温度功耗联动本拍失败:" + ex.Message)); }
        };
        _thermalTimer.Start();
    }

    private async Task ThermalTickAsync()
    {
        var generation = _miningReconnectGeneration;
        var stopped = _userRequestedStop;
        bool StillMine() => !_allowExit && generation == _miningReconnectGeneration && stopped == _userRequestedStop;
        // _thermalBusy skips a tick while the previous one is still awaiting hardware.
        if (!ThermalOwnsPowerAndFan() || _thermalBusy || _allowExit) return;
        var cfg = _settings.ThermalConfig ?? new ThermalSettings();
        // 改之前用过滤规则校验;不通过就停手(可能用户正在输入)。
        if (ThermalLinkPolicy.Validate(cfg) != null) return;
        _thermalBusy = true;
        try
        {
            var rows = await Task.Run(GpuService.Query);
            if (!StillMine() || rows.Count == 0 || !ThermalOwnsPowerAndFan()) return;
            // A temperature of 0 or less becomes NaN. The minimum power is rounded up to a tenth:
            // 100 W min of 320 W default gives 31.25, which becomes 31.3. 240 W current gives 75.
            var inputs = rows.Select(r => new ThermalCardInput
            {
                Index = r.idx,
                TempC = r.temp > 0 ? r.temp : double.NaN,
                MinPowerPct = r.defW > 0 && r.minW > 0 ? Math.Ceiling(r.minW / r.defW * 1000) / 10 : 0,
                CurrentPowerPct = r.defW > 0 && r.curW > 0 ? r.curW / r.defW * 100 : 0
            }).ToList();
            var prev = _thermalState;
            var res = ThermalLinkPolicy.Tick(cfg, inputs, prev);
            _thermalTickCount++;
            // Every card is rewritten when forced, on the first tick (prev is null), and on every
            // 20th tick. Otherwise only cards whose power changed are written.
            var force = _thermalForceApply || prev == null || _thermalTickCount % 20 == 0;
            _thermalForceApply = false;
            var powerIdx = force ? res.Cards.Select(c => c.Index).ToList() : res.PowerChanged;
            if (powerIdx.Count > 0)
            {
                var prevByIdx = (prev ?? new List<ThermalCardState>()).ToDictionary(c => c.Index);
                var byIdx = rows.ToDictionary(r => r.idx);
                var admin = IsRunningAsAdministrator();
                // A missing administrator right is logged at most once every 30 minutes.
                if (!admin && DateTime.UtcNow - _thermalLastAdminLogUtc >= TimeSpan.FromMinutes(30))
                {
                    _thermalLastAdminLogUtc = DateTime.UtcNow;
                    AppendLog(Txt("Auto thermal link: administrator is required to change power limits; only the fan is being adjusted.",
                                  "自动温度功耗联动:改功耗墙需要管理员权限,当前只在调风扇。"));
                }
                foreach (var idx in powerIdx)
                {
                    var card = res.Cards.First(c => c.Index == idx);
                    var ok = false;
                    if (admin && byIdx.TryGetValue(idx, out var row) && row.supports)
                    {
                        // 等锁的这段时间可能切换;进入设备操作再确认。
                        if (!ThermalOwnsPowerAndFan()) return;
                        var err = "";
                        await _fanApplyLock.WaitAsync();
                        try
                        {
                            if (!StillMine() || !ThermalOwnsPowerAndFan()) return;
                            (ok, err) = await Task.Run(() => GpuService.SetGpuPowerLimit(idx, null, (int)Math.Round(row.defW * card.PowerPct / 100)));
                            if (!StillMine()) return;
                        }
                        finally { _fanApplyLock.Release(); }
                        // Forced rewrites of unchanged cards are not logged.
                        if (res.PowerChanged.Contains(idx))
                            AppendLog(Txt($"Auto thermal link: GPU {idx} {row.temp:0}°C → power {card.PowerPct:0}% ({(ok ? "ok" : err)}).",
                                          $"自动温度功耗联动:GPU {idx} {row.temp:0}℃ → 功耗墙 {card.PowerPct:0}%({(ok ? "已生效" : err)})"));
                    }
                    if (!ok)
                    {
                        // 没调成(没管理员 / 显卡不支持):框里退回上一拍的值或当前实际功耗,
                        // 别一直显示从没生效过的数。
                        card.PowerPct = prevByIdx.TryGetValue(idx, out var pc) ? pc.PowerPct
                            : (inputs.First(i => i.Index == idx).CurrentPowerPct is var cur && cur > 0 ? cur : card.PowerPct);
                    }
                }
            }
            // The corrected values are stored and fed back as prev on the next tick.
            _thermalState = res.Cards;
            // Auto fan hands the fan back through SetFanSpeed(null) on every tick, changed or not.
            if (cfg.FanAuto)
            {
                if (ThermalOwnsPowerAndFan())
                {
                    await _fanApplyLock.WaitAsync();
                    try { if (StillMine()) await Task.Run(() => GpuService.SetFanSpeed(null)); }
                    finally { _fanApplyLock.Release(); }
                }
            }
            else if ((res.FanChanged || force) && ThermalOwnsPowerAndFan())
            {
                var pct = (int)Math.Round(res.FanPct);
                // A rounded fan value outside 1 to 100 is not written.
                if (pct is >= 1 and <= 100)
                {
                    await _fanApplyLock.WaitAsync();
                    try { if (StillMine() && ThermalOwnsPowerAndFan()) await Task.Run(() => GpuService.SetFanSpeed(pct)); }
                    finally { _fanApplyLock.Release(); }
                }
            }
            RefreshThermalUi();
        }
        finally { _thermalBusy = false; }
    }

    internal string SetThermalMode(bool auto)
    {
        // A request for auto returns a notice at once, with nothing saved.
        if (auto) return Txt("Auto link has been removed; power stays manual.", "「自动联动」已下线,功耗保持手动。");
        var want = auto ? "auto" : "manual";
        // A request matching ThermalAutoConfigured returns a notice without saving.
        if (auto == ThermalAutoConfigured()) return auto ? Txt("Already on \"Auto link\".", "已是「自动联动」") : Txt("Already manual.", "已是「手动」");
        _settings.ThermalMode = want;
        string tip;
        if (!auto)
        {
            var last = _thermalState;
            if (last is { Count: > 0 })
            {
                var applied = new List<string>();
                foreach (var c in last)
                {
                    var row = _gpuTuningRows.FirstOrDefault(r => r.Index == c.Index);
                    if (row == null || !row.SupportsPowerLimit) continue;
                    row.TargetPercent = Math.Round(c.PowerPct);
                    applied.Add($"GPU {c.Index} {c.PowerPct:0}%");
                }
                // Uses the hottest-running card's fan, the maximum FanPct, snapped to a preset.
                var fan = NearestFanPreset((int)Math.Round(last.Max(c => c.FanPct)));
                _settings.FanSpeed = _settings.ThermalConfig?.FanAuto == true ? "auto"
                    : fan.ToString(CultureInfo.InvariantCulture);
                SelectComboText(PerformanceFanBox, _settings.FanSpeed);
                if (applied.Count > 0) { SelectPerformancePresetWithoutChangingRows("custom"); UpdatePerformanceTargetText(); }
                tip = Txt($"Switched to manual. Boxes now show what the link left in place: {string.Join(", ", applied)}; fan {(_settings.FanSpeed == "auto" ? "auto" : fan + "%")}.",
                          $"已切回「手动」。框里已回填成联动交还时的实际值:{string.Join("、", applied)};风扇 {(_settings.FanSpeed == "auto" ? "自动" : fan + "%")}。");
            }
            else tip = auto ? Txt("Switched to \"Auto link\" (manual power and fan are paused).", "已切到「自动联动」(手动功耗与风扇已停用)") : Txt("Switched to manual.", "已切回「手动」");
        }
        else
        {
            tip = auto ? Txt("Switched to \"Auto link\" (manual power and fan are paused).", "已切到「自动联动」(手动功耗与风扇已停用)") : Txt("Switched to manual.", "已切回「手动」");
        }
        // A null state makes the next tick act as the first one and force a full write.
        _thermalState = null;
        _thermalForceApply = true;
        SaveSettingsFromUi(false);
        UpdatePerformanceControlsEnabled();
        LoadThermalUi();
        if (!auto) ApplyFanSetting();
        return tip;
    }

    /// <summary>把百分比吸附到风扇预设里最近的那一档(常量约束)。</summary>
    internal
    static int NearestFanPreset(int pct) => FanPresets.OrderBy(p => Math.Abs(p - pct)).ThenByDescending(p => p).First();

    /// <summary>校验并应用用户保存动作里的联动规则;校验不通过时返回原因。
    /// reloadUi = false 时不回填联动页输入框(用户还在打字时用)。</summary>
    internal string? UpdateThermalConfig(ThermalSettings next, bool reloadUi = true)
    {
        // Validates against the machine's minimum power percentage. On failure the reason is
        // returned and the settings stay untouched.
        var bad = ThermalLinkPolicy.Validate(next, out _, MachineMinPowerPct());
        if (bad != null) return bad;
        _settings.ThermalConfig = next;
        // The next tick rewrites every card with the new rules.
        _thermalForceApply = true;
        SaveSettingsFromUi(false);
        if (reloadUi) LoadThermalUi();
        return null;
    }

    /// <summary>
    /// Config fields fall back to defaults when unset. cards is null unless the link owns power and
    /// fan and a state exists.
    /// </summary>
    internal object BuildThermalState()
    {
        var cfg = _settings.ThermalConfig ?? new ThermalSettings();
        var owns = ThermalOwnsPowerAndFan();
        return new
        {
            mode = ThermalAutoConfigured() ? "auto" : "manual",
            enabled = owns,
            triggerC = cfg.TriggerC,
            fallbackC = cfg.FallbackC,
            powerStepPct = cfg.PowerStepPct,
            fanStepPct = cfg.FanStepPct,
            fanAuto = cfg.FanAuto,
            basePowerPct = cfg.BasePowerPct,
            baseFanPct = cfg.BaseFanPct,
            cards = owns && _thermalState is { } ts
                ? ts.Select(s => new { index = s.Index, powerPct = s.PowerPct, fanPct = s.FanPct }).ToList()
                : null
        };
    }
}
