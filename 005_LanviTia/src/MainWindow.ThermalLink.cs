/*
 * Ties the auto thermal-to-power link to the GPU cards and to the power-and-fan panel. On each
 * armed poll, ThermalTickAsync reads the cards, turns their watts into percentages of each card's
 * default limit, asks ThermalLinkPolicy.Tick for new power and fan targets, and writes them
 * through GpuService. Every power or fan write goes through _fanApplyLock. The resulting per-card
 * state is kept in _thermalState and passed back into the next tick. The panel's number boxes are
 * checked against ThermalLinkPolicy.Validate as the owner types, then saved after an 800 ms
 * debounce through UpdateThermalConfig. That call sets _thermalForceApply so the next tick
 * rewrites every card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow
{
    // ======================================================================
    // Auto thermal ↔ power link
    //
    // The rule itself lives in ThermalLinkPolicy; this part feeds it the
    // card readings and applies its power and fan decisions.
    // ======================================================================

    /// <summary>Runs on the GPU poll while auto mode is armed.</summary>
    private async Task ThermalTickAsync()
    {
        // Captured before the first await, so a stop or a reconnect that
        // happens meanwhile is noticed.
        var gen = _miningReconnectGeneration;
        // The stop flag and generation are captured together, so StillCurrent can pass both to
        // IsStopped after each await.
        var stopped = _userRequestedStop;
        bool StillCurrent() => IsLoaded && !IsStopped(stopped, gen);
        // No await comes between this check and setting _thermalBusy, so a second tick that
        // arrives while this one is awaiting returns here instead of overlapping.
        if (!ThermalOwnsPowerAndFan() || _thermalBusy || _allowExit) return;
        var cfg = _settings.ThermalConfig ?? new ThermalSettings();
        // An invalid saved config skips the tick entirely. The cards keep whatever limits they
        // already have.
        if (ThermalLinkPolicy.Validate(cfg) != null) return;

        _thermalBusy = true;
        try
        {
            var gpus = await Task.Run(GpuService.Query);
            // Ownership and currency are checked again after the off-thread query, because either
            // can change while it runs. A query that returns no cards ends the tick.
            if (!StillCurrent() || gpus.Count == 0 || !ThermalOwnsPowerAndFan()) return;

            // Power percentages are relative to each card's own default
            // limit.
            var inputs = gpus.Select(r => new ThermalCardInput
            {
                Index = r.idx,
                TempC = r.temp > 0 ? r.temp : double.NaN,
                MinPowerPct = r.defW > 0 && r.minW > 0
                    ? Math.Ceiling(r.minW / r.defW * 1000) / 10.0
                    : 0,
                CurrentPowerPct = r.defW > 0 && r.curW > 0
                    ? r.curW / r.defW * 100.0
                    : 0,
            }).ToList();

            // prev is null on the first tick and after a mode switch or config update. Tick
            // receives it as the starting point, and a null value also forces a full reapply.
            var prev = _thermalState;
            var res = ThermalLinkPolicy.Tick(cfg, inputs, prev);

            _thermalTickCount++;
            // Every 20th tick reapplies all cards even if the policy changed nothing, so a limit
            // changed outside the link is written back. For example, ticks 20 and 40 force a
            // reapply, and tick 21 does not.
            var force = _thermalForceApply || prev == null || _thermalTickCount % 20 == 0;
            _thermalForceApply = false;

            // The fan is machine-wide, so any card crossing up speeds it up.
            var fanChanged = res.FanChanged || force;

            // A forced tick walks every card. Otherwise only the indices the policy reported as
            // changed are written.
            var powerIndices = force ? res.Cards.Select(c => c.Index).ToList() : res.PowerChanged;
            if (powerIndices.Count > 0)
            {
                // Both lookups assume each card index appears only once, since ToDictionary does
                // not accept duplicate keys.
                var prevByIdx = (prev ?? new List<ThermalCardState>()).ToDictionary(c => c.Index);
                var byIdx = gpus.ToDictionary(r => r.idx);
                var admin = IsRunningAsAdministrator();
                // The missing-admin notice is logged at most once every 30 minutes, however many
                // ticks skip the power write.
                if (!admin && DateTime.UtcNow - _thermalLastAdminLogUtc >= TimeSpan.FromMinutes(30))
                {
                    _thermalLastAdminLogUtc = DateTime.UtcNow;
                    AppendLog(Txt(
                        "Auto thermal link: administrator is required to change power limits; only the fan is being adjusted.",
                        "自动温度功耗联动:改功耗墙需要管理员权限,当前只在调风扇。"));
                }

                foreach (var idx in powerIndices)
                {
                    var card = res.Cards.First(c => c.Index == idx);
                    var applied = false;
                    if (admin && byIdx.TryGetValue(idx, out var row) && row.supports)
                    {
                        // Returning here also skips storing _thermalState, so the next tick still
                        // starts from the previous state. The finally block still clears
                        // _thermalBusy.
                        if (!ThermalOwnsPowerAndFan()) return;
                        var err = "";
                        // The lock keeps this power write from running at the same moment as a fan
                        // write. Ownership and currency are checked again once the lock is held.
                        await _fanApplyLock.WaitAsync();
                        try
                        {
                            if (!StillCurrent() || !ThermalOwnsPowerAndFan()) return;
                            var (ok, reason) = await Task.Run(() => GpuService.ApplyPowerPct(row, card.PowerPct));
                            if (!StillCurrent()) return;
                            applied = ok;
                            err = reason;
                        }
                        finally { _fanApplyLock.Release(); }
                        // Only changes the policy asked for are logged. Forced periodic reapplies
                        // stay silent.
                        if (res.PowerChanged.Contains(idx))
                        {
                            AppendLog(Txt(
                                $"Auto thermal link: GPU {idx} {row.temp:0}°C → power {card.PowerPct:0}% ({(applied ? "ok" : err)}).",
                                $"自动温度功耗联动:GPU {idx} {row.temp:0}℃ → 功耗墙 {card.PowerPct:0}%({(applied ? "已生效" : err)})"));
                        }
                    }
                    // card is mutated in place, so the stored state records what is really in
                    // effect. Example: with no admin rights and a previous value of 80, the card
                    // stays at 80. With no previous state and a current draw of 250 W on a 300 W
                    // default, it becomes 83.33. If the current draw reads 0, it keeps the
                    // policy's number.
                    if (!applied)
                    {
                        // Not writable (no admin, no support, or the write
                        // failed): keep the previous number, or else the
                        // card's current limit, instead of the policy's.
                        card.PowerPct = prevByIdx.TryGetValue(idx, out var old)
                            ? old.PowerPct
                            : inputs.First(i => i.Index == idx).CurrentPowerPct is > 0 and var cur ? cur : card.PowerPct;
                    }
                }
            }

            // This list becomes prev on the next tick, including the power values corrected above.
            _thermalState = res.Cards;

            // When the config says fan auto, the fan is handed back to automatic on every tick,
            // whether or not fanChanged is set.
            if (cfg.FanAuto)
            {
                if (ThermalOwnsPowerAndFan())
                {
                    await _fanApplyLock.WaitAsync();
                    try { await Task.Run(() => GpuService.SetFanAuto(out _)); }
                    finally { _fanApplyLock.Release(); }
                }
            }
            else if (fanChanged && ThermalOwnsPowerAndFan())
            {
                // The policy's fan value is rounded, and only a result from 1 to 100 is written.
                // For example, 99.6 becomes 100 and is written, while 0.4 rounds to 0 and nothing
                // is sent.
                var pct = (int)Math.Round(res.FanPct);
                if (pct is >= 1 and <= 100)
                {
                    await _fanApplyLock.WaitAsync();
                    try
                    {
                        if (StillCurrent() && ThermalOwnsPowerAndFan())
                            await Task.Run(() => GpuService.SetFanPercent(pct, out _));
                    }
                    finally { _fanApplyLock.Release(); }
                }
            }

            // The panel is refreshed even when no write happened, so it reflects the new
            // _thermalState.
            RefreshThermalUi();
        }
        finally
        {
            _thermalBusy = false;
        }
    }

    /// <returns>A user-facing message describing the outcome.</returns>
    internal string SetThermalMode(bool auto)
    {
        // Asking for auto returns this message at once, and no setting or state is touched.
        if (auto)
            return Txt("Auto link has been removed; power stays manual.",
                       "「自动联动」已下线,功耗保持手动。");
        // If the configured mode already matches, a message is returned and nothing is saved.
        var alreadyAuto = ThermalAutoConfigured();
        if (auto == alreadyAuto)
        {
            return auto
                ? Txt("Already on \"Auto link\".", "已是「自动联动」")
                : Txt("Already manual.", "已是「手动」");
        }

        _settings.ThermalMode = auto ? "auto" : "manual";

        string msg;
        if (!auto)
        {
            // What the link left in place is the most honest starting point
            // for manual control: the boxes end up showing the real limits
            // and fan, and nothing changes until the owner acts.
            var cards = _thermalState;
            // The last link state is copied into the manual per-GPU rows. Rows whose card does not
            // support a power limit are left alone.
            if (cards != null && cards.Count > 0)
            {
                var desc = new List<string>();
                foreach (var c in cards)
                {
                    var row = _gpuTuningRows.FirstOrDefault(r => r.Index == c.Index);
                    if (row is not { SupportsPowerLimit: true }) continue;
                    row.TargetPercent = Math.Round(c.PowerPct);
                    desc.Add($"GPU {c.Index} {c.PowerPct:0}%");
                }
                // One fan speed covers the whole machine, so the highest card fan value is taken
                // and snapped to the nearest preset, unless the thermal config has fan on auto.
                var maxFan = (int)Math.Round(cards.Max(c => c.FanPct));
                _settings.FanSpeed = (_settings.ThermalConfig?.FanAuto ?? false)
                    ? "auto"
                    : NearestFanPreset(maxFan).ToString(CultureInfo.InvariantCulture);
                SelectComboText(PerformanceFanBox, _settings.FanSpeed);
                if (desc.Count > 0)
                {
                    // The preset switches to custom only when at least one row was actually
                    // rewritten.
                    SelectPerformancePresetWithoutChangingRows("custom");
                    UpdatePerformanceTargetText();
                }
                msg = Txt(
                    $"Switched to manual. Boxes now show what the link left in place: " +
                    $"{string.Join(", ", desc)}; fan {(_settings.FanSpeed == "auto" ? "auto" : NearestFanPreset(maxFan) + "%")}.",
                    $"已切回「手动」。框里已回填成联动交还时的实际值:{string.Join("、", desc)};风扇 {(_settings.FanSpeed == "auto" ? "自动" : NearestFanPreset(maxFan) + "%")}。");
            }
            else msg = auto ? Txt("Switched to \"Auto link\" (manual power and fan are paused).", "已切到「自动联动」(手动功耗与风扇已停用)")
                           : Txt("Switched to manual.", "已切回「手动」");
        }
        else msg = auto ? Txt("Switched to \"Auto link\" (manual power and fan are paused).", "已切到「自动联动」(手动功耗与风扇已停用)")
                        : Txt("Switched to manual.", "已切回「手动」");
        // Clearing the state and setting the force flag make the next armed tick start from
        // scratch and write every card.
        _thermalState = null;
        _thermalForceApply = true;
        SaveSettingsFromUi(refreshThermalUi: false);
        UpdatePerformanceControlsEnabled();
        LoadThermalUi();
        // Only the manual path pushes the selected fan setting straight to the hardware.
        if (!auto) ApplyFanSetting();
        return msg;
    }

    /// <summary>
    /// Finds the preset closest to pct, and an exact tie goes to the higher preset. For example,
    /// with presets 50 and 60, a value of 55 picks 60.
    /// </summary>
    internal static int NearestFanPreset(int pct) =>
        FanPresets.OrderBy(p => Math.Abs(p - pct)).ThenByDescending(p => p).First();

    /// <summary>Validated, persisted, and picked up by the next poll.
    /// Returns a user-facing reason when the config is rejected.</summary>
    internal string UpdateThermalConfig(ThermalSettings next, bool reloadUi = true)
    {
        // The config is checked against the machine's minimum power percentage, so a baseline
        // below what some card allows is rejected. Success returns null.
        var err = ThermalLinkPolicy.Validate(next, out _, MachineMinPowerPct());
        if (err != null) return err;
        _settings.ThermalConfig = next;
        // Forcing the next tick makes a new config take effect on every card at once, not only on
        // cards whose policy step changes.
        _thermalForceApply = true;
        SaveSettingsFromUi(refreshThermalUi: false);
        if (reloadUi) LoadThermalUi();
        return null;
    }

    /// <summary>
    /// Builds an anonymous snapshot of the mode and every config field. The per-card list is
    /// included only while the link owns power and fan, and otherwise it is null.
    /// </summary>
    internal object BuildThermalState()
    {
        var cfg = _settings.ThermalConfig ?? new ThermalSettings();
        var active = ThermalOwnsPowerAndFan();
        var mode = ThermalAutoConfigured() ? "auto" : "manual";
        return new
        {
            mode,
            active,
            triggerC = cfg.TriggerC,
            fallbackC = cfg.FallbackC,
            powerStepPct = cfg.PowerStepPct,
            fanStepPct = cfg.FanStepPct,
            fanAuto = cfg.FanAuto,
            basePowerPct = cfg.BasePowerPct,
            baseFanPct = cfg.BaseFanPct,
            cards = active ? _thermalState?.Select(s => new
            {
                gpu = s.Index,
                powerPct = s.PowerPct,
                fanPct = s.FanPct,
            }).ToList() : null,
        };
    }

    private void ApplyThermalLabels()
    {
        // Until ThermalTitle exists, no label is set and the panel is not refreshed.
        if (ThermalTitle == null) return;
        ThermalTitle.Text = Txt("Power & fan", "功耗与风扇");
        if (AutoSectionTitle != null) AutoSectionTitle.Text = Txt("Auto thermal power link", "自动温度功耗联动");
        if (ManualPowerTitle != null) ManualPowerTitle.Text = Txt("Manual power control", "手动功耗控制");
        if (ManualOneClickRadio != null) ManualOneClickRadio.Content = Txt("One click", "一键");
        if (ManualPerGpuRadio != null) ManualPerGpuRadio.Content = Txt("Per-GPU", "逐卡");
        if (PerGpuColGpu != null) PerGpuColGpu.Text = Txt("GPU", "显卡");
        if (PerGpuColModel != null) PerGpuColModel.Text = Txt("Model", "型号");
        if (PerGpuColTarget != null) PerGpuColTarget.Text = Txt("Power", "功耗");
        if (PerGpuColFan != null) PerGpuColFan.Text = Txt("Fan", "风扇");
        if (PerGpuColNow != null) PerGpuColNow.Text = Txt("Limit", "上限");
        // The manual mode radios are synced before the thermal radios are relabelled.
        SyncManualPowerModeFromSettings();
        ThermalManualRadio.Content = Txt("Manual", "手动");
        ThermalAutoRadio.Content = Txt("Auto link", "自动联动");
        ThermalBaseLabel.Text = Txt("Normal-temperature baseline:", "常温基线:");
        ThermalBasePowerLabel.Text = Txt("power limit", "功耗墙");
        ThermalBaseFanLabel.Text = Txt("fan", "风扇");
        ThermalTriggerLabel.Text = Txt("When a GPU is above", "当 GPU 温度高于");
        ThermalPowerStepLabel.Text = Txt("→ lower power by", "→ 功耗每档下降");
        ThermalFanStepLabel.Text = Txt("· raise fan by", "· 风扇每档增加");
        ThermalFallbackLabel.Text = Txt("Back below", "回落到");
        ThermalFallbackTail.Text = Txt("→ step back to the baseline", "以下 → 逐档恢复到常温基线");
        if (ThermalBaseFanCombo != null)
        {
            // The auto fan entry is found by its Tag, not by position, so presets inserted before
            // it do not matter.
            var auto = ThermalBaseFanCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag as string == "auto");
            if (auto != null) auto.Content = Txt("Auto", "自动");
        }
        RefreshThermalUi();
    }

    // ======================================================================
    // UI
    // ======================================================================

    private void LoadThermalUi()
    {
        // While this flag is set, the change handlers neither validate nor schedule an auto-save,
        // so filling the boxes from settings does not save them back. The finally block clears the
        // flag even if filling fails.
        _loadingThermalUi = true;
        try
        {
            var cfg = _settings.ThermalConfig ?? new ThermalSettings();
            if (ThermalManualRadio != null) ThermalManualRadio.IsChecked = !ThermalAutoConfigured();
            if (ThermalAutoRadio != null) ThermalAutoRadio.IsChecked = ThermalAutoConfigured();
            // Values use an invariant culture with at most one decimal. For example, 72.0 shows as
            // "72" and 72.5 as "72.5".
            string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
            if (ThermalBasePowerBox != null) ThermalBasePowerBox.Text = F(cfg.BasePowerPct);
            if (ThermalBaseFanBox != null) ThermalBaseFanBox.Text = F(cfg.BaseFanPct);
            SelectThermalFanCombo(cfg.FanAuto, cfg.BaseFanPct);
            if (ThermalTriggerBox != null) ThermalTriggerBox.Text = F(cfg.TriggerC);
            if (ThermalFallbackBox != null) ThermalFallbackBox.Text = F(cfg.FallbackC);
            if (ThermalPowerStepBox != null) ThermalPowerStepBox.Text = F(cfg.PowerStepPct);
            if (ThermalFanStepBox != null) ThermalFanStepBox.Text = F(cfg.FanStepPct);
        }
        finally { _loadingThermalUi = false; }
        ShowThermalInputErrors();
        RefreshThermalUi();
    }

    /// <summary>Read the number boxes, tolerating a momentarily empty or
    /// mid-typed value. NaN marks an unreadable box; Validate rejects it.</summary>
    private ThermalSettings ReadThermalInputs()
    {
        // DwellTicks has no box on the panel, so it is carried over from the saved config rather
        // than read from the UI.
        var cfg = _settings.ThermalConfig ?? new ThermalSettings();
        return new ThermalSettings
        {
            BasePowerPct = ThermalValue(ThermalBasePowerBox) ?? double.NaN,
            BaseFanPct = ThermalValue(ThermalBaseFanBox) ?? double.NaN,
            TriggerC = ThermalValue(ThermalTriggerBox) ?? double.NaN,
            FallbackC = ThermalValue(ThermalFallbackBox) ?? double.NaN,
            PowerStepPct = ThermalValue(ThermalPowerStepBox) ?? double.NaN,
            FanStepPct = ThermalValue(ThermalFanStepBox) ?? double.NaN,
            DwellTicks = cfg.DwellTicks,
            FanAuto = ThermalFanAutoSelected(),
        };
    }

    /// <summary>
    /// During a programmatic load, edits are ignored. Otherwise each keystroke re-validates and
    /// restarts the save debounce.
    /// </summary>
    private void ThermalInput_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingThermalUi) return;
        ShowThermalInputErrors();
        ScheduleThermalAutoSave();
    }

    private void ShowThermalInputErrors()
    {
        if (ThermalErrorText == null) return;
        // bad lists the keys of the offending fields. Only those boxes are tinted, and every other
        // box goes back to its styled background.
        var err = ThermalLinkPolicy.Validate(ReadThermalInputs(), out var bad,
            MachineMinPowerPct());
        var map = new (TextBox?, string)[]
        {
            (ThermalTriggerBox, "trigger"), (ThermalFallbackBox, "fallback"),
            (ThermalPowerStepBox, "power_step"), (ThermalFanStepBox, "fan_step"),
            (ThermalBasePowerBox, "base_power"), (ThermalBaseFanBox, "base_fan"),
        };
        foreach (var (tb, key) in map)
        {
            if (tb == null) continue;
            if (err != null && Array.IndexOf(bad, key) >= 0)
                tb.Background = new SolidColorBrush(Color.FromArgb(0x55, 0xF8, 0x71, 0x71));
            else tb.ClearValue(BackgroundProperty);
        }
        // A valid config clears and collapses the error row.
        ThermalErrorText.Text = err ?? "";
        ThermalErrorText.Visibility = err == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // Auto-save
    //
    // Each field commits 0.8 s after the last keystroke that still
    // validates; leaving the card flushes a pending edit immediately.
    // ------------------------------------------------------------------

    private void ScheduleThermalAutoSave()
    {
        // Stopping and restarting the timer on each edit moves the save to 800 ms after the last
        // change.
        _thermalAutoSaveTimer ??= CreateThermalAutoSaveTimer();
        _thermalAutoSaveTimer.Stop();
        _thermalAutoSaveTimer.Start();
    }

    private DispatcherTimer CreateThermalAutoSaveTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        t.Tick += (_, _) =>
        {
            // The timer is stopped first, so it fires once for each burst of edits instead of
            // every 800 ms.
            t.Stop();
            AutoSaveThermalInputs();
        };
        return t;
    }

    private void ThermalBody_LostKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // Flush rather than wait out the debounce: leaving the card is exactly
        // the moment the owner expects the last edit to be what the link uses.
        FlushThermalAutoSave();
    }

    /// <summary>Save a pending edit now. No-op when nothing is scheduled or
    /// the inputs are invalid (the red error row already says so).</summary>
    private void FlushThermalAutoSave()
    {
        // Saves only if a debounce is pending. Nothing happens when the timer was never created or
        // has already fired.
        if (_thermalAutoSaveTimer?.IsEnabled == true)
        {
            _thermalAutoSaveTimer.Stop();
            AutoSaveThermalInputs();
        }
    }

    /// <summary>Validate the number boxes and persist them as the running
    /// link's config. An invalid box saves nothing, so the running link never
    /// gets half-typed input.</summary>
    private void AutoSaveThermalInputs()
    {
        var inputs = ReadThermalInputs();
        // An invalid config, or one equal field by field to the saved one, returns without saving
        // or logging. This is why an idle focus change writes nothing.
        if (ThermalLinkPolicy.Validate(inputs, out _, MachineMinPowerPct()) != null
            || SameThermalConfig(inputs, _settings.ThermalConfig ?? new ThermalSettings())) return;

        // UpdateThermalConfig validates again, and the summary is logged only when it accepts the
        // config.
        if (UpdateThermalConfig(inputs, reloadUi: false) == null)
        {
            var summary = Txt(
                $"Auto thermal link saved: baseline {inputs.BasePowerPct:0.#}% / fan {inputs.BaseFanPct:0.#}%, " +
                $"above {inputs.TriggerC:0.#}°C −{inputs.PowerStepPct:0.#}% power " +
                $"+{inputs.FanStepPct:0.#}% fan, back below {inputs.FallbackC:0.#}°C.",
                $"自动温度功耗联动已保存:常温基线 功耗墙 {inputs.BasePowerPct:0.#}% / 风扇 {(inputs.FanAuto ? "自动" : inputs.BaseFanPct.ToString("0.#") + "%")}," +
                $"高于 {inputs.TriggerC:0.#}℃ 每档降功耗 {inputs.PowerStepPct:0.#}%、提风扇 {inputs.FanStepPct:0.#}%,回落到 {inputs.FallbackC:0.#}℃ 以下逐档恢复。");
            AppendLog(summary);
        }
    }

    /// <summary>
    /// Compares with exact double equality on every field, DwellTicks and FanAuto included.
    /// </summary>
    private static bool SameThermalConfig(ThermalSettings a, ThermalSettings b) =>
        a.TriggerC == b.TriggerC && a.FallbackC == b.FallbackC
        && a.PowerStepPct == b.PowerStepPct && a.FanStepPct == b.FanStepPct
        && a.BasePowerPct == b.BasePowerPct && a.BaseFanPct == b.BaseFanPct
        && a.DwellTicks == b.DwellTicks && a.FanAuto == b.FanAuto;

    /// <summary>
    /// Auto is recognised only by the selected item's Tag being "auto". Having no selection counts
    /// as not auto.
    /// </summary>
    private bool ThermalFanAutoSelected() => (ThermalBaseFanCombo?.SelectedItem as ComboBoxItem)?.Tag as string == "auto";

    private void SelectThermalFanCombo(bool fanAuto, double basePct)
    {
        if (ThermalBaseFanCombo == null) return;
        // The target Tag is "auto", or the baseline written with at most one decimal, such as "55"
        // or "62.5".
        var want = fanAuto ? "auto" : basePct.ToString("0.#", CultureInfo.InvariantCulture);
        // Drop a leftover "off the preset grid" entry from an earlier open.
        foreach (var old in ThermalBaseFanCombo.Items.OfType<ComboBoxItem>()
                     .Where(i => Equals(i.Name, "OffGridFanItem")).ToList())
            ThermalBaseFanCombo.Items.Remove(old);
        var item = ThermalBaseFanCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (i.Tag as string) == want);
        // When fan auto is wanted and no auto entry exists, item stays null and the selection is
        // cleared.
        if (item == null && !fanAuto)
        {
            // A baseline that is not one of the presets (e.g. 55%): show it as
            // its own entry instead of silently snapping to a preset.
            item = new ComboBoxItem { Name = "OffGridFanItem", Content = want + "%", Tag = want };
            ThermalBaseFanCombo.Items.Insert(0, item);
        }
        ThermalBaseFanCombo.SelectedItem = item;
        // The step box is re-enabled or greyed out to match the item just selected.
        UpdateThermalFanStepEnabled();
    }

    private void UpdateThermalFanStepEnabled()
    {
        // With fan: auto there is no percent to step, so the box is disabled
        // rather than silently ignored.
        var auto = ThermalFanAutoSelected();
        // The step box and its labels are dimmed to 0.45 opacity rather than hidden, so the layout
        // stays put.
        if (ThermalFanStepBox != null) ThermalFanStepBox.IsEnabled = !auto;
        if (ThermalFanStepLabel != null) ThermalFanStepLabel.Opacity = auto ? 0.45 : 1;
        if (ThermalFanStepUnit != null) ThermalFanStepUnit.Opacity = auto ? 0.45 : 1;
    }

    private void ThermalFanCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The step box state follows the combo even during a load, but saving is skipped while
        // loading.
        UpdateThermalFanStepEnabled();
        if (_loadingThermalUi) return;
        // Picking a percent preset copies its Tag into the base fan box, so both controls show the
        // same baseline before validation.
        if (!ThermalFanAutoSelected() && (ThermalBaseFanCombo?.SelectedItem as ComboBoxItem)?.Tag is string pct
            && ThermalBaseFanBox != null)
            ThermalBaseFanBox.Text = pct;
        ShowThermalInputErrors();
        ScheduleThermalAutoSave();
    }
}
