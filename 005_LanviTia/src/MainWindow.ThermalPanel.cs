/*
 * Drives the window's power-and-fan panel: bilingual labels, loading the saved thermal settings
 * into text boxes and the fan combo, validating edits with per-field red tints, and a debounced
 * auto-save. The flag _loadingThermalUi mutes the change handlers while LoadThermalUi fills the
 * controls. An edit flows through ThermalInput_Changed, ShowThermalInputErrors and
 * ScheduleThermalAutoSave to a timer tick that calls AutoSaveThermalInputs, which writes only
 * valid, changed values. ThermalMode_Changed turns the radios into a SetupSaveIntent and rolls
 * settings back if applying it fails, and RefreshThermalUi recomputes visibility and highlighting.
 * Further helpers merge an update guide into text once, build the self-heal orchestrator lazily,
 * and word lost GPU management interfaces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace LanviTia;

public partial class MainWindow : System.Windows.Window
{
    // Apply the i18n labels in code.
    private void ApplyThermalLabels()
    {
        // Without the title control nothing is relabelled, including the radios and labels further
        // down that are used with no null check.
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
        // Only the combo entry tagged "auto" is translated; the preset entries show plain
        // percentages.
        if (ThermalBaseFanCombo?.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == "auto") is ComboBoxItem autoItem)
            autoItem.Content = Txt("Auto", "自动");

        // Refreshing last rebuilds the status line, which also goes through Txt, in the new
        // language.
        RefreshThermalUi();
    }

    private void LoadThermalUi()
    {
        // Invariant culture with at most one decimal: 85.0 shows as "85" and 72.5 as "72.5", with
        // '.' as the separator in every locale.
        string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
        // While set, the text, combo and mode handlers return early, so filling the boxes neither
        // validates nor schedules a save; the finally block clears it even if a step throws.
        _loadingThermalUi = true;
        try
        {
            // A missing config falls back to the defaults of a new ThermalSettings.
            var t = _settings.ThermalConfig ?? new ThermalSettings();
            if (ThermalManualRadio != null) ThermalManualRadio.IsChecked = !ThermalAutoConfigured();
            if (ThermalAutoRadio != null) ThermalAutoRadio.IsChecked = ThermalAutoConfigured();
            if (ThermalBasePowerBox != null) ThermalBasePowerBox.Text = F(t.BasePowerPct);
            if (ThermalBaseFanBox != null) ThermalBaseFanBox.Text = F(t.BaseFanPct);
            SelectThermalFanCombo(t.FanAuto, t.BaseFanPct);
            if (ThermalTriggerBox != null) ThermalTriggerBox.Text = F(t.TriggerC);
            if (ThermalFallbackBox != null) ThermalFallbackBox.Text = F(t.FallbackC);
            if (ThermalPowerStepBox != null) ThermalPowerStepBox.Text = F(t.PowerStepPct);
            if (ThermalFanStepBox != null) ThermalFanStepBox.Text = F(t.FanStepPct);
        }
        finally { _loadingThermalUi = false; }
        // These run after the flag is cleared, so an invalid stored config is tinted as soon as it
        // is loaded.
        ShowThermalInputErrors();
        RefreshThermalUi();
    }

    private async void ThermalMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingThermalUi) return;
        // Prior state is captured before anything is mutated; it serves both the no-op check and
        // the rollback.
        var wasAutoConfigured = ThermalAutoConfigured();
        var wasManualPower = _settings.ThermalControlMode == "manual";
        var wasSmartOc = IsSmartOverclockConfigured();
        bool autoIntent = ThermalAutoRadio.IsChecked == true;
        bool powerIntent = ManualPerGpuRadio.IsChecked == true;
        var intent = new SetupSaveIntent
        {
            ThermalAuto = autoIntent,
            ThermalAutoEnabled = autoIntent,
            ThermalManualPower = powerIntent,
            ManualPowerMode = powerIntent ? "manual" : "auto"
        };
        // No-op: the previous state's radio policy already matches the request (and, when auto is
        // not requested, so does the power radio policy), so the visuals are refreshed and nothing
        // is saved.
        if (PolicyControlsState.ThermalRadioPolicy(wasAutoConfigured) == autoIntent
            && (autoIntent || PolicyControlsState.ManualPowerRadioPolicy(wasManualPower, wasSmartOc) == powerIntent))
        {
            RefreshThermalUi();
            return;
        }
        // Stays -1 unless the Smart OC argument group is removed in the last branch; the rollback
        // re-inserts it only when this is in range.
        var guardInsertAt = -1;
        // Captured only when Smart OC is configured; the rollback reads them only when
        // guardInsertAt was set.
        var prevConfig = wasSmartOc ? CloneSetupConfig(_settings.SyncPolicy) : null;
        var prevTriple = wasSmartOc ? GetSmartOcTripleOrNull() : null;
        // Manual requested with the power mode unchanged: the power radios are reset to the stored
        // mode and a note is logged before the intent is applied.
        if (!autoIntent && powerIntent == wasManualPower)
        {
            if (ManualOneClickRadio != null) ManualOneClickRadio.IsChecked = !wasManualPower;
            if (ManualPerGpuRadio != null) ManualPerGpuRadio.IsChecked = wasManualPower;
            AppendLog(Txt(
                "Power limit is already configured per GPU; turning off Smart OC only removes the factory clock layer.",
                "功耗已由逐卡上限控制;关闭智能超频只会关闭出厂频率层。"));
        }
        else if (!autoIntent && powerIntent)
        {
            // Per-GPU power requested: if the switch is not allowed, one-click is re-selected and
            // the method returns without saving.
            if (!CanSwitchToPerGpuPower(wasSmartOc))
            {
                if (ManualOneClickRadio != null) ManualOneClickRadio.IsChecked = true;
                AppendLog(Txt(
                    "Smart OC is preserved. To use per-GPU Power alone, stop mining before the next save.",
                    "请保留智能超频;仅使用逐卡功耗前,请先停止挖矿再保存。"));
                RefreshThermalUi();
                return;
            }
            SyncManualPowerModeFromRadios();
            // Smart OC defaults are reset only when leaving one-click mode with Smart OC on.
            intent.ResetSmartOcDefaults = !wasManualPower && wasSmartOc;
            intent.ThermalManualPower = true;
            // autoIntent is false in this branch, so the stored thermal config always gets FanAuto
            // set to true here.
            if (!autoIntent)
                _settings.EnsureThermal().FanAuto = true;
            AppendLog(Txt(
                "Manual per-GPU power is selected.",
                "已选择逐卡手动功耗。"));
        }
        else if (powerIntent && !wasManualPower)
        {
            guardInsertAt = IndexOfArgument(_settings.Args, CoreCli.SyncSmartOverclock);
            RemoveArgumentGroup(_settings.Args, CoreCli.SyncSmartOverclock);
            if (ManualOneClickRadio != null) ManualOneClickRadio.IsChecked = true;
            AppendLog(Txt(
                "Manual per-GPU power is selected. Smart OC is off.",
                "已选择逐卡手动功耗,智能超频已关闭。"));
        }
        // Policy and restart flag are snapshotted before auto-restart is forced on for the apply.
        var previous = CloneSetupConfig(_settings.SyncPolicy);
        var previousRestart = HighPerformanceRestartEnabled();
        _settings.EnableAutoRestart = true;
        // On failure the policy, removed Smart OC group, Smart OC triple and restart flag are put
        // back, then the thermal state is re-read.
        if (!ApplySetupIntent(intent))
        {
            // The current list still lacks the removed group; it is mutated in place and assigned
            // back.
            var previousArgs = _settings.Args;
            _settings.SyncPolicy = previous;
            if (guardInsertAt >= 0 && guardInsertAt <= previousArgs.Count)
            {
                InsertArgumentGroup(previousArgs, guardInsertAt, CoreCli.SyncSmartOverclock, prevConfig!.GetPath("hw_tune.power_dynamic_guard"));
                _settings.Args = previousArgs;
                SetSmartOcTriple(prevTriple!);
            }
            _settings.EnableAutoRestart = previousRestart;
            _thermalState = ReadThermalStateFromConfig();
            RefreshThermalUi();
        }
        else
        {
            // After a successful apply the args are set to null, controls are resynced from the
            // policy, and the settings are applied asynchronously before the panels are refreshed.
            _settings.Args = null;
            SyncSetupControlsFromPolicy();
            _thermalState = ReadThermalStateFromConfig();
            await ApplyCurrentSettingsAsync();
            RefreshManualPowerModeUi();
            RefreshThermalUi();
        }
    }

    // Current UI inputs
    private ThermalSettings ReadThermalInputs()
    {
        // DwellTicks has no input box, so it is carried over from the saved config.
        var unchanged = _settings.ThermalConfig ?? new ThermalSettings();
        // A box for which Num yields null becomes NaN; since NaN never equals itself,
        // SameThermalConfig never reports such a draft as unchanged.
        return new ThermalSettings
        {
            BasePowerPct = Num(ThermalBasePowerBox) ?? double.NaN,
            BaseFanPct = Num(ThermalBaseFanBox) ?? double.NaN,
            TriggerC = Num(ThermalTriggerBox) ?? double.NaN,
            FallbackC = Num(ThermalFallbackBox) ?? double.NaN,
            PowerStepPct = Num(ThermalPowerStepBox) ?? double.NaN,
            FanStepPct = Num(ThermalFanStepBox) ?? double.NaN,
            DwellTicks = unchanged.DwellTicks,
            FanAuto = ThermalFanAutoSelected(),
        };
    }

    private void ThermalInput_Changed(object sender, TextChangedEventArgs e)
    {
        // Fills made by LoadThermalUi skip validation and autosave.
        if (_loadingThermalUi) return;
        ShowThermalInputErrors();
        ScheduleThermalAutoSave();
    }

    // Mark only the broken fields (red tint) and show the full sentence under the section.
    // Empty when the inputs are good.
    private void ShowThermalInputErrors()
    {
        if (ThermalErrorText == null) return;
        // Validate returns a message or null and lists the failing keys in bad; the keys paired
        // with the boxes below must match those names.
        var err = ThermalLinkPolicy.Validate(ReadThermalInputs(), out var bad, MachineMinPowerPct());
        var boxes = new (TextBox Box, string Key)[]
        {
            (ThermalTriggerBox, "trigger"),
            (ThermalFallbackBox, "fallback"),
            (ThermalPowerStepBox, "power_step"),
            (ThermalFanStepBox, "fan_step"),
            (ThermalBasePowerBox, "base_power"),
            (ThermalBaseFanBox, "base_fan"),
        };
        // A box is tinted only when an error exists and its key is listed; every other box is
        // reset to its style background, so fixing a field removes its tint.
        foreach (var (box, key) in boxes)
        {
            if (box == null) continue;
            if (err != null && Array.IndexOf(bad, key) >= 0)
                box.Background = new SolidColorBrush(Color.FromArgb(85, 0xf8, 0x71, 0x71));
            else
                box.ClearValue(Control.BackgroundProperty);
        }
        ThermalErrorText.Text = err ?? "";
        // Collapsed when there is no error, so no empty line takes up space.
        ThermalErrorText.Visibility = err == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Debounce: each edit restarts the 800 ms countdown, so keystrokes at 0, 300 and 600 ms lead
    /// to one save at about 1400 ms.
    /// </summary>
    private void ScheduleThermalAutoSave()
    {
        // The timer is created on first use and then reused.
        _thermalAutoSaveTimer ??= CreateThermalAutoSaveTimer();
        _thermalAutoSaveTimer.Stop();
        _thermalAutoSaveTimer.Start();
    }

    private DispatcherTimer CreateThermalAutoSaveTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        timer.Tick += (_, _) =>
        {
            // Stopping in the tick makes it fire once per schedule and leaves IsEnabled false,
            // which FlushThermalAutoSave reads as "nothing pending".
            timer.Stop();
            AutoSaveThermalInputs();
        };
        return timer;
    }

    // Focus left the thermal section (e.g. the user clicked Save): the pending debounce
    // would only re-write the same values — flush it at once, without leaking the timer.
    private void ThermalBody_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => FlushThermalAutoSave();

    // Explicit save points (profile switch, app close) call this BEFORE settings are
    // reloaded/written, so a pending debounce can't fire afterwards and mix profiles.
    private void FlushThermalAutoSave()
    {
        // Saves only when a countdown is running; with no pending edit nothing is written.
        if (_thermalAutoSaveTimer?.IsEnabled == true)
        {
            _thermalAutoSaveTimer.Stop();
            AutoSaveThermalInputs();
        }
    }

    private void AutoSaveThermalInputs()
    {
        // Invalid drafts are not saved (their errors are already shown), unchanged drafts are
        // skipped, and the message is logged only when UpdateThermalConfig returns null.
        var draft = ReadThermalInputs();
        if (ThermalLinkPolicy.Validate(draft, out _, MachineMinPowerPct()) != null) return;
        if (SameThermalConfig(draft, _settings.ThermalConfig ?? new ThermalSettings())) return;
        if (UpdateThermalConfig(draft, false) == null)
            AppendLog(Txt($"Auto thermal link saved: baseline {draft.BasePowerPct:0.#}% / fan {draft.BaseFanPct:0.#}%, above {draft.TriggerC:0.#}°C −{draft.PowerStepPct:0.#}% power +{draft.FanStepPct:0.#}% fan, back below {draft.FallbackC:0.#}°C.", $"自动温度功耗联动已保存:常温基线 功耗墙 {draft.BasePowerPct:0.#}% / 风扇 {(draft.FanAuto ? "自动" : draft.BaseFanPct.ToString("0.#") + "%")},高于 {draft.TriggerC:0.#}℃ 每档降功耗 {draft.PowerStepPct:0.#}%、提风扇 {draft.FanStepPct:0.#}%,回落到 {draft.FallbackC:0.#}℃ 以下逐档恢复。"));
    }

    /// <summary>
    /// Exact double comparison over every stored field, DwellTicks and FanAuto included.
    /// </summary>
    private static bool SameThermalConfig(ThermalSettings a, ThermalSettings b)
        => a.TriggerC == b.TriggerC && a.FallbackC == b.FallbackC
            && a.PowerStepPct == b.PowerStepPct && a.FanStepPct == b.FanStepPct
            && a.BasePowerPct == b.BasePowerPct && a.BaseFanPct == b.BaseFanPct
            && a.DwellTicks == b.DwellTicks && a.FanAuto == b.FanAuto;

    /// <summary>True when "fan auto" is the selected baseline-fan option.</summary>
    private bool ThermalFanAutoSelected() => (ThermalBaseFanCombo?.SelectedItem as ComboBoxItem)?.Tag is "auto";

    /// <summary>Select the baseline-fan option matching a config value; a non-preset value
    /// inserts a pinned "custom" entry.</summary>
    private void SelectThermalFanCombo(bool fanAuto, double basePct)
    {
        if (ThermalBaseFanCombo == null) return;
        // The wanted tag is "auto" or the formatted percent, e.g. 62.5 gives "62.5" and 70 gives
        // "70".
        var want = fanAuto ? "auto" : basePct.ToString("0.#", CultureInfo.InvariantCulture);
        // Removing any earlier custom entry first keeps at most one in the list; ToList avoids
        // changing Items while enumerating it.
        foreach (var stale in ThermalBaseFanCombo.Items.OfType<ComboBoxItem>().Where(i => Equals(i.Name, "OffGridFanItem")).ToList())
            ThermalBaseFanCombo.Items.Remove(stale);
        var pick = ThermalBaseFanCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == want);
        // With fanAuto and no "auto" entry, pick stays null and the selection is cleared.
        if (pick == null && !fanAuto)
        {
            // Custom non-preset baseline (hand-edited config): pin it as an explicit pick
            pick = new ComboBoxItem { Name = "OffGridFanItem", Content = want + "%", Tag = want };
            // A config value of 73 with no "73" preset adds a "73%" entry at the top.
            ThermalBaseFanCombo.Items.Insert(0, pick);
        }
        ThermalBaseFanCombo.SelectedItem = pick;
        // Called directly because assigning the same item raises no selection change.
        UpdateThermalFanStepEnabled();
    }

    private void UpdateThermalFanStepEnabled()
    {
        // fan_step is meaningless while the fan is auto-curved: grey it out
        var auto = ThermalFanAutoSelected();
        // The disabled step box and the 0.45 opacity on its label and unit show that the step does
        // not apply.
        if (ThermalFanStepBox != null) ThermalFanStepBox.IsEnabled = !auto;
        if (ThermalFanStepLabel != null) ThermalFanStepLabel.Opacity = auto ? 0.45 : 1.0;
        if (ThermalFanStepUnit != null) ThermalFanStepUnit.Opacity = auto ? 0.45 : 1.0;
    }

    private void ThermalFanCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Runs before the loading check so the greyed state also follows selections made during
        // load.
        UpdateThermalFanStepEnabled();
        if (_loadingThermalUi) return;
        // Setting the text raises ThermalInput_Changed when the value differs; restarting the same
        // timer twice still yields one save.
        if (!ThermalFanAutoSelected()
            && (ThermalBaseFanCombo?.SelectedItem as ComboBoxItem) is { Tag: string val }
            && ThermalBaseFanBox != null)
            ThermalBaseFanBox.Text = val;
        // Clear a stale reject tint now
        ShowThermalInputErrors();
        ScheduleThermalAutoSave();
    }

    internal void RefreshThermalUi()
    {
        if (ThermalStatusText == null) return;
        // Three states: overclock off dims both sections; on with auto makes the auto link active;
        // on without auto makes manual power active.
        var on = EnableOverclockToggle?.IsChecked == true;
        var auto = ThermalAutoConfigured();
        foreach (var c in new Control[] { ThermalManualRadio, ThermalAutoRadio })
            if (c != null) c.IsEnabled = on;
        // Only the selected thermal provider is usable — grey the other one out
        bool thermalActive = on && auto;
        if (ThermalBody != null) { ThermalBody.IsEnabled = thermalActive; ThermalBody.Opacity = thermalActive ? 1.0 : 0.4; }
        ThermalStatusText.Foreground = (Brush)FindResource(thermalActive ? "TextSecondary" : "TextMuted");
        bool manualPowerActive = on && !auto;
        var green = (Brush)FindResource("AccentGreen");
        var softBorder = (Brush)FindResource("BorderBrushSoft");
        var secondaryText = (Brush)FindResource("TextSecondary");
        // Exactly one of the two sections is visible, chosen by auto alone, even while the toggle
        // is off.
        if (AutoSection != null) AutoSection.Visibility = auto ? Visibility.Visible : Visibility.Collapsed;
        if (ManualSection != null) ManualSection.Visibility = auto ? Visibility.Collapsed : Visibility.Visible;
        bool smart = SmartOcShown();
        // When Smart OC is shown, its body replaces the manual power header.
        if (ManualPowerHeader != null) ManualPowerHeader.Visibility = smart ? Visibility.Collapsed : Visibility.Visible;
        if (SmartOcBody != null) SmartOcBody.Visibility = smart ? Visibility.Visible : Visibility.Collapsed;
        RefreshManualPowerModeUi();
        // The section you are using glows: auto link / manual power (per-GPU)
        if (AutoSection != null) AutoSection.BorderBrush = thermalActive ? green : softBorder;
        if (AutoSectionTitle != null) AutoSectionTitle.Foreground = thermalActive ? green : secondaryText;
        if (ManualSection != null) ManualSection.BorderBrush = manualPowerActive ? green : softBorder;
        if (ManualPowerTitle != null) ManualPowerTitle.Foreground = manualPowerActive ? green : secondaryText;
        // The panel greys when manual power is not in use
        if (ManualBody != null) ManualBody.Opacity = manualPowerActive ? 1.0 : 0.4;
        // The status line exists only while the auto link is active; otherwise it is emptied and
        // collapsed.
        if (!thermalActive)
        {
            ThermalStatusText.Text = "";
            ThermalStatusText.Visibility = Visibility.Collapsed;
            return;
        }
        ThermalStatusText.Visibility = Visibility.Visible;
        // Two readings at 85% and 80% with fans at 60% and 70% give "Now: GPU 0: 85%  GPU 1: 80%
        // · fan 70%", the fan being the highest across GPUs; a null or empty state shows the
        // waiting text.
        var curText = _thermalState is { Count: > 0 }
            ? string.Join("  ", _thermalState.Select(c => $"GPU {c.Index}: {c.PowerPct:0}%"))
              + (_settings.ThermalConfig?.FanAuto == true
                 ? Txt("  · fan auto", "  · 风扇 自动")
                 : Txt($"  · fan {_thermalState.Max(c => c.FanPct):0}%", $"  · 风扇 {_thermalState.Max(c => c.FanPct):0}%"))
            : Txt("waiting for the first reading…", "等待第一次读数…");
        ThermalStatusText.Text = Txt("Now: ", "当前:") + curText;
    }

    private string UpdateCacheGuideText()
        => Txt(
            "Downloaded installation packages are kept. After Torvovo restarts, it checks the current update information before reusing a package, then follows your update setting or manual action to install it. If the network is temporarily unavailable, the current version keeps running.",
            "已下载的安装包会保留。重启 Torvovo 后，会先取得当前更新信息，再复用安装包并按更新设置或手动操作安装。网络暂不可用时继续运行当前版本。"
        );

    private string UpdateCacheGuideHeading()
        => Txt("Background update checks", "后台更新检查");

    private string UpdateCacheSettingHint()
        => Txt(
            "When enabled, a downloaded update can restart Torvovo automatically. When disabled, updates are only prepared and are not installed automatically.",
            "打开后，已下载的更新可自动重启 Torvovo 安装。关闭时只准备更新，不自动安装。"
        );

    /// <summary>
    /// A Markdown level-two heading, a blank line with CRLF endings, then the guide text.
    /// </summary>
    private string UpdateCacheGuideSection()
        => "## " + UpdateCacheGuideHeading() + "\r\n\r\n" + UpdateCacheGuideText();

    private static bool ContainsUsageGuide(string text, string guide)
    {
        // Whitespace-insensitive: a hand-edit that rewraps the guide, or a CRLF/LF
        // re-save by the user, must not make the next load append a duplicate copy.
        string Norm(string s) => Regex.Replace(s, @"\s+", "");
        // Norm strips all whitespace, so "a b\nc" and "ab c" match; the comparison stays ordinal
        // and case-sensitive.
        return Norm(text).Contains(Norm(guide), StringComparison.Ordinal);
    }

    internal static string AppendUsageGuideIfMissing(string text, string guide)
    {
        // Text that already holds the guide comes back unchanged, so repeated calls add only one
        // copy.
        return ContainsUsageGuide(text, guide)
            ? text
            : text + "\r\n\r\n" + guide;
    }

    internal static string EnsureUpdateCacheGuide(string text, string guide, string heading)
    {
        // A blank guide would normalize to an empty string, which every text contains, so it could
        // never be added.
        if (string.IsNullOrWhiteSpace(guide) || string.IsNullOrWhiteSpace(heading))
            throw new ArgumentException("Missing update guide copy");
        if (ContainsUsageGuide(text, guide))
            return text;

        // Any CRLF in the text selects CRLF output; the work happens on an LF-only copy.
        var useCrLf = text.Contains("\r\n", StringComparison.Ordinal);
        var normalized = text.Replace("\r\n", "\n");
        // Matches a whole line "## heading", allowing trailing spaces or tabs.
        var section = Regex.Match(normalized, @"(?m)^##[ \t]+" + Regex.Escape(heading) + @"[ \t]*$");
        if (section.Success)
        {
            // The guide goes at the end of that section, before the next "## " line or at the end
            // of the text: "## A\nold\n\n## B" with heading A becomes "## A\nold\n\n" + guide +
            // "\n\n## B".
            var next = Regex.Match(normalized[(section.Index + section.Length)..], @"(?m)^## ");
            var insertAt = next.Success ? section.Index + section.Length + next.Index : normalized.Length;
            normalized = normalized[..insertAt].TrimEnd() + "\n\n" + guide + "\n\n" + normalized[insertAt..];
        }
        else
        {
            // With no such heading, a new heading and the guide are appended in the text's own
            // line-ending style and returned directly.
            var nl = useCrLf ? "\r\n" : "\n";
            return text.TrimEnd() + nl + nl + "## " + heading + nl + nl + guide;
        }

        // Converting back turns every line ending into CRLF, including LF-only lines in mixed
        // text.
        return useCrLf ? normalized.Replace("\n", "\r\n") : normalized;
    }

    /// <summary>
    /// Built once and cached in _selfHeal; the bin directory comes from the tool search dirs with
    /// root\bin as the fallback.
    /// </summary>
    private SelfHealOrchestrator SelfHeal()
    {
        // Lazy: the bin dir and tools resolve once the shell's search dirs are known.
        if (_selfHeal == null)
        {
            var binDir = CoreBinaryStash.ResolveBinDir(ToolSearchDirs(), System.IO.Path.Combine(_root, "bin"));
            _selfHeal = new SelfHealOrchestrator(binDir, _root, ResolveToolPath, IsZh, this, s => AppendLog(s));
        }
        return _selfHeal;
    }

    // A GPU whose management interface dropped ("GPU is lost" / "Unable to determine the
    // device handle") — mining is unaffected.
    internal static bool IsGpuManagementLost(string evidence)
        => !string.IsNullOrWhiteSpace(evidence)
           && (evidence.IndexOf("GPU is lost", StringComparison.OrdinalIgnoreCase) >= 0
               || evidence.IndexOf("Unable to determine the device handle", StringComparison.OrdinalIgnoreCase) >= 0);

    // Tells the user WHICH card lost its management interface and that a restart recovers it.
    internal static string GpuManagementLostText(int gpuIndex, bool zh) => zh
        ? $"提示：显卡 GPU{gpuIndex} 的驱动管理接口暂时连不上（驱动报告 GPU is lost），它的功耗上限这次设不了；挖矿不受影响。方便时重启电脑即可恢复。"
        : $"Note: GPU{gpuIndex}'s driver management interface is unreachable (driver reports \"GPU is lost\"), so its power limit can't be set right now; mining is not affected. Restart the PC when convenient to restore it.";
}
