/*
 * Runs the Performance tab of the main window and the periodic local-API refresh. GPU rows are
 * read either from nvidia-smi on a worker thread or from the resident readback on the control
 * host. Saved settings are then layered onto each row, and the rows go into _gpuTuningRows.
 * Telemetry ticks later update only the live readings on those rows. Applying power limits
 * serializes hardware writes through _fanApplyLock and aborts once the mining connection changes.
 * It then saves settings and rebuilds the rows. _perGpuProgrammatic, _loading and _performanceBusy
 * mark programmatic changes and busy periods for the control-enabling logic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace LanviTia;

public partial class MainWindow
{
    // Numeric percent entry: only digits, capped at 100 inclusive; no blanket MaxLength,
    // it would wedge a 3-digit replace.
    private void TargetPercentBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Rejects input from anything but a TextBox, empty compositions and any text containing a
        // non-digit, so signs, decimal points and spaces never reach the box.
        if (sender is not System.Windows.Controls.TextBox box ||
            string.IsNullOrEmpty(e.Text) ||
            !e.Text.All(char.IsDigit))
        {
            e.Handled = true;
            return;
        }

        // Builds the text as it would read after this keystroke, replacing any selection: with
        // "10" and the caret at the end, typing "5" proposes "105", which is over 100 and blocked;
        // with "85" fully selected, typing "9" proposes "9" and passes.
        var proposed = box.Text.Remove(box.SelectionStart, box.SelectionLength)
            .Insert(box.SelectionStart, e.Text);
        // Leading zeros parse away, so "0100" counts as 100 and is accepted while "0101" is
        // blocked.
        if (int.TryParse(proposed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var percent) && percent > 100)
        {
            e.Handled = true;
        }
    }

    private void TargetPercentBox_Pasting(object sender, System.Windows.DataObjectPastingEventArgs e)
    {
        // Clipboard data that is not a string gives null here, which the check below treats as
        // empty and cancels.
        var text = (e.DataObject.GetData(typeof(string)) as string)?.Trim();
        // Because && binds tighter than ||, the paste is cancelled when the text is empty, holds a
        // non-digit, or parses to more than 100. The pasted text is checked on its own, not merged
        // with the box's current text.
        if (string.IsNullOrEmpty(text) || !text.All(char.IsDigit) ||
            int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var percent) && percent > 100)
        {
            e.CancelCommand();
        }
    }

    private void PerformanceGpuGrid_BeginningEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
    {
        // Only the power-setting column is gated; edits in other columns proceed normally.
        if (!ReferenceEquals(e.Column, PerfTargetPercentColumn))
        {
            return;
        }

        // Items that are not GpuTuningRow pass through; only a row reporting its percent as not
        // editable cancels the edit.
        if (e.Row?.Item is GpuTuningRow row && !row.IsTargetPercentEditable)
        {
            e.Cancel = true;
        }
    }

    // A single click on an editable power-setting cell focuses it and begins the edit right away.
    private void PerformanceGridCell_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Cells already editing, read-only, or in another column keep the grid's default click
        // handling.
        if (sender is not System.Windows.Controls.DataGridCell cell || cell.IsEditing || cell.IsReadOnly ||
            !ReferenceEquals(cell.Column, PerfTargetPercentColumn))
        {
            return;
        }

        if (cell.DataContext is GpuTuningRow row && row.IsTargetPercentEditable)
        {
            if (!cell.IsFocused)
            {
                // The cell is focused first so the grid treats it as the current cell when
                // BeginEdit runs on the same click.
                cell.Focus();
            }

            PerformanceGpuGrid.BeginEdit(e);
        }
    }

    private static Dictionary<string, string> BuildGpuHashrateMap(IReadOnlyList<SessionPayload> sessions)
    {
        // Keys match case-insensitively. Later sessions overwrite earlier ones for the same GPU
        // key, but a blank hashrate is skipped and never replaces a value already found. A null
        // list gives an empty map.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (sessions is null)
        {
            return map;
        }

        foreach (var session in sessions)
        {
            if (session.Metrics?.GPUs is not { } gpus)
            {
                continue;
            }

            foreach (var kv in gpus)
            {
                var hr = kv.Value?.Hashrate ?? "";
                if (!string.IsNullOrWhiteSpace(hr))
                {
                    map[kv.Key] = hr;
                }
            }
        }

        return map;
    }

    private void UpdatePerformanceTargetText()
    {
        if (PerformancePresetBox is null)
        {
            return;
        }

        double.TryParse(ComboValue(PerformancePresetBox, "custom"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out _);
        // The only lasting effect here is the column header in the current UI language; the method
        // returns early until the preset box exists.
        PerfTargetPercentColumn.Header = Txt("Power setting", "功耗设置");
    }

    private async Task RefreshGpuTuningAsync()
    {
        if (PerformanceRefreshButton is null)
        {
            return;
        }

        // Marks the page busy so the enabling logic disables Refresh, Apply and Restore while rows
        // are rebuilt.
        SetPerformanceBusy(true, Txt("Refreshing...", "刷新中..."));
        _perGpuProgrammatic = true;  // saved-state apply is programmatic
        try
        {
            // On the control host the rows come from the resident readback.
            if (IsControlHostUi)
            {
                // The resident readback is refreshed first so ResidentGpuTuningRows returns
                // current values instead of the previous snapshot.
                await RefreshResidentGpuReadbackAsync();
            }
            var rows = IsControlHostUi
                ? ResidentGpuTuningRows()
                : await Task.Run(QueryGpuTuningRows);
            // Rows are rebuilt from new objects each time, so handlers attached to old rows do not
            // carry over.
            _gpuTuningRows.Clear();
            foreach (var row in rows)
            {
                // Saved settings are applied before the handler below is attached, so setting
                // Enabled here does not schedule a power apply.
                ApplySavedGpuTuning(row);
                ApplyGpuTuningLanguage(row);
                row.NotMiningText = Txt("not mining", "未挖矿");
                row.NotMining = !_isMining;
                row.SmartText = Txt("Smart", "智能");
                row.SmartMasked = SmartOcShown();
                // Only a switch of Enabled to true outside settings loading schedules a manual
                // power apply after 300 ms; unchecking a GPU schedules nothing.
                row.PropertyChanged += (_, pe) =>
                {
                    if (pe.PropertyName == nameof(GpuTuningRow.Enabled) && !_loading && row.Enabled)
                    {
                        ScheduleManualPowerApply(TimeSpan.FromMilliseconds(300));
                    }
                };
                _gpuTuningRows.Add(row);
            }

            // Statuses, cloud readback, preset availability and the header are recomputed once,
            // after the whole list is filled.
            UpdateGpuTuningStatuses();
            RefreshCloudPowerReadback(rows);
            RefreshPowerPresetAvailability();
            UpdatePerformanceTargetText();
            if (_gpuTuningRows.Count == 0)
            {
                AppendLog(Txt("Performance tuning: no supported GPU tuning interface was detected.", "性能调节：未检测到可用的硬件调节接口。"));
            }
            else
            {
                AppendLog(Txt($"Performance tuning: detected {_gpuTuningRows.Count} GPU(s).", $"性能调节：已识别 {_gpuTuningRows.Count} 张显卡。"));
            }
        }
        catch (Exception ex)
        {
            // Any failure while querying or building rows is logged; the finally block still
            // clears the programmatic flag and busy state.
            AppendLog(FailUi("Performance tuning refresh failed", "性能调节刷新失败", ex));
        }
        finally
        {
            _perGpuProgrammatic = false;
            SetPerformanceBusy(false);
        }
    }

    private async Task RefreshGpuTelemetryAsync()
    {
        // Skips the tick off the Performance tab, before RefreshGpuTuningAsync has produced rows,
        // or while a previous tick is still running, so ticks never overlap.
        if (_activeMode != "performance" || _gpuTuningRows.Count == 0 || _perfTelemetryBusy)
        {
            return;
        }

        _perfTelemetryBusy = true;
        try
        {
            List<GpuTuningRow> fresh;
            try
            {
                if (IsControlHostUi)
                {
                    await RefreshResidentGpuReadbackAsync();
                    fresh = ResidentGpuTuningRows();
                }
                else
                {
                    fresh = await Task.Run(QueryGpuTuningRows);
                }
            }
            catch
            {
                // A failed read drops this tick silently; the next timer tick tries again.
                return;
            }

            // The user may have left the tab during the await, so the fresh values are discarded.
            if (_activeMode != "performance")
            {
                return;
            }

            RefreshCloudPowerReadback(fresh);
            foreach (var r in fresh)
            {
                // Fresh readings are matched by Key. GPUs absent from the current list are
                // ignored, and listed GPUs missing from the reading keep their old values.
                var row = _gpuTuningRows.FirstOrDefault(x => x.Key == r.Key);
                if (row is null)
                {
                    continue;
                }

                // Only live readings and display flags are copied. Target, Enabled and custom mode
                // stay as they are, so pending user edits survive each tick.
                row.CurrentPowerW = r.CurrentPowerW;
                row.CurrentLimitW = r.CurrentLimitW;
                row.TemperatureC = r.TemperatureC;
                row.FanPercent = r.FanPercent;
                row.CoreClockMhz = r.CoreClockMhz;
                row.MemoryClockMhz = r.MemoryClockMhz;
                row.NotMiningText = Txt("not mining", "未挖矿");
                row.NotMining = !_isMining;
                row.SmartText = Txt("Smart", "智能");
                row.SmartMasked = SmartOcShown();
            }
            // Statuses are deliberately not recomputed on each telemetry tick.
        }
        finally
        {
            _perfTelemetryBusy = false;
        }
    }

    private async Task ApplyGpuTuningAsync(bool restoreDefault)
    {
        if (IsControlHostUi)
        {
            // On the control host the whole apply is handed to the resident path, and none of the
            // local checks below run.
            await ApplyResidentPowerFanAsync(false, restoreDefault, true, false);
            return;
        }

        // Snapshots the reconnect generation and the stop flag. ConnectionStillCurrent turns false
        // if the user had stopped or stops later, or if a reconnect bumped the generation. It is
        // rechecked after the lock wait, before each GPU and after each write.
        var generation = _miningReconnectGeneration;
        var stopped = _userRequestedStop;
        bool ConnectionStillCurrent() => !stopped && !_userRequestedStop && generation == _miningReconnectGeneration;
        if (!ConnectionStillCurrent())
        {
            return;
        }

        // While cloud OC owns the hardware, nothing is written locally.
        if (SyncCloudOcHardwareOwnership())
        {
            AppendLog(Txt("Cloud OC is managing these settings. Edit the cloud profile in Fleet.", "云 OC 正在管理参数，请在群控中修改云配置"));
            return;
        }

        // Commits the cell and then the row, so a value still being typed in the grid is part of
        // the targets read below.
        PerformanceGpuGrid?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        PerformanceGpuGrid?.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        // Only checked GPUs that support a power limit are written.
        var selected = _gpuTuningRows.Where(row => row.Enabled && row.SupportsPowerLimit).ToList();
        if (selected.Count == 0)
        {
            AppendLog(Txt("Performance tuning: select at least one supported GPU first.", "性能调节：请先勾选至少一张支持的显卡。"));
            return;
        }

        // On apply, the first row with an out-of-range target stops the whole apply before any GPU
        // is written; a restore skips this check.
        if (!restoreDefault && selected.FirstOrDefault(row => !row.IsTargetPercentValid) is { } invalidTargetRow)
        {
            AppendLog(Txt(
                $"Performance tuning: GPU{invalidTargetRow.Index} power setting must be between {invalidTargetRow.MinimumTargetPercent:0.#}% and {invalidTargetRow.MaximumTargetPercent:0.#}%.",
                $"功耗限制：GPU{invalidTargetRow.Index} 功耗设置必须在 {invalidTargetRow.MinimumTargetPercent:0.#}% 到 {invalidTargetRow.MaximumTargetPercent:0.#}% 之间。"));
            return;
        }

        // The admin check also runs before any write, so a missing elevation leaves every GPU
        // untouched.
        if (!IsRunningAsAdministrator())
        {
            AppendLog(Txt(
                "Performance tuning: administrator is required to set the GPU power limit. Please restart Torvovo as administrator and try again.",
                "性能调节：设置显卡功耗上限需要管理员权限。请以管理员身份重新启动 Torvovo 后再试。"));
            return;
        }

        SetPerformanceBusy(true, restoreDefault ? Txt("Restoring...", "正在恢复...") : Txt("Applying...", "正在应用..."));
        _perGpuProgrammatic = true;
        bool gateHeld = false;       // only the gate holder releases it
        try
        {
            // Same-process callers share this tuning/fan write gate. Use asynchronous acquisition
            // so the modal UI remains responsive while serializing GPU writes.
            await _fanApplyLock.WaitAsync();
            gateHeld = true;
            // State may have changed while waiting for the gate.
            if (!ConnectionStillCurrent())
            {
                return;
            }

            var restoredAny = false;
            foreach (var row in selected)
            {
                if (!ConnectionStillCurrent())
                {
                    return;
                }

                // A restore passes the default as both value and ceiling. An apply passes the
                // row's effective target with the row's minimum and default.
                var target = restoreDefault
                    ? ClampPowerToDefault(row.DefaultPowerW, row.MinPowerW, row.DefaultPowerW)
                    : ClampPowerToDefault(row.EffectiveTargetPowerW, row.MinPowerW, row.DefaultPowerW);
                // A null result or a stale connection returns at once. The finally block still
                // releases the gate, but settings are not saved and rows are not refreshed.
                var result = await Task.Run(() => GpuPowerExec.ApplyAsync(row.Key, row.Index, target));
                if (result is null || !ConnectionStillCurrent())
                {
                    return;
                }

                // Exit code 0 counts as success. A restore also resets the row to non-custom mode
                // at 100% with no watt target.
                if (result.ExitCode == 0)
                {
                    if (restoreDefault)
                    {
                        row.IsCustomTargetMode = false;
                        row.TargetPercent = 100;
                        row.TargetPowerW = 0;
                        restoredAny = true;
                    }

                    AppendLog(restoreDefault
                        ? Txt($"Performance tuning: GPU{row.Index} restored to default power limit.", $"性能调节：GPU{row.Index} 已恢复默认功耗上限。")
                        : Txt($"Performance tuning: GPU{row.Index} power limit set to {target:0.#} W.", $"性能调节：GPU{row.Index} 功耗上限已设为 {target:0.#} W。"));
                }
                else
                {
                    // The failure reason is the first non-empty line of stderr, falling back to
                    // stdout.
                    var reason = FirstNonEmptyLine(result.Error, result.Output);
                    AppendLog(Txt(
                        $"Performance tuning: GPU{row.Index} apply failed. {reason}",
                        $"性能调节：GPU{row.Index} 应用失败。{reason}"));
                }
            }

            // Release the gate before saving and refreshing.
            _fanApplyLock.Release();
            // Clearing gateHeld keeps the finally block from releasing the semaphore a second
            // time, which would raise its count and let two writers in at once.
            gateHeld = false;

            // A restore puts every GPU back on its default, so the preset box shows 100
            // without touching the per-row grid.
            if (restoreDefault && restoredAny)
            {
                // Runs only if at least one GPU was actually restored.
                SelectPerformancePresetWithoutChangingRows("100");
            }

            // Applied/restored values are written back as saved state.
            SaveSettingsFromUi(false);
            // The refresh re-reads the hardware and layers saved state back onto the new rows. It
            // resets _perGpuProgrammatic and busy state in its own finally, and this method's
            // finally resets them again.
            await RefreshGpuTuningAsync();
        }
        finally
        {
            if (gateHeld)
            {
                _fanApplyLock.Release();
            }
            _perGpuProgrammatic = false;
            SetPerformanceBusy(false);
        }
    }

    private void SelectPerformancePresetWithoutChangingRows(string value)
    {
        var was = _loading;
        // Holding _loading marks the combo change as programmatic for handlers that check it.
        // Restoring the previous value rather than false keeps an outer load still flagged.
        _loading = true;
        try
        {
            SelectComboText(PerformancePresetBox, value);
        }
        finally
        {
            _loading = was;
        }

        UpdatePerformanceTargetText();
    }

    private void SetPerformanceBusy(bool busy, string? text = null)
    {
        // The busy flag is set before the enabled state is recomputed, since
        // UpdatePerformanceControlsEnabled reads it.
        _performanceBusy = busy;
        UpdatePerformanceControlsEnabled();
        UpdatePerformanceTargetText();
    }

    private void RefreshPerformanceWarning()
    {
        if (PerformanceWarningBox is null || PerformanceWarningText is null)
        {
            return;
        }

        // Once both controls exist, the warning is always shown with the admin confirmation text.
        PerformanceWarningText.Text = AdminConfirmText();
        PerformanceWarningBox.Visibility = Visibility.Visible;
    }

    // Actual power limit per GPU, shown while hardware is cloud-managed.
    private void RefreshCloudPowerReadback(IEnumerable<GpuTuningRow> rows)
    {
        // Does nothing while the readback is hidden, so callers can pass rows on every refresh or
        // tick.
        if (CloudPowerReadback is null || CloudPowerReadback.Visibility != Visibility.Visible)
        {
            return;
        }

        // One line per GPU. A GPU whose current or default limit is not positive shows a dash
        // instead of a percent and watt value.
        var lines = rows.Select(r => $"{r.Name} · {Txt("Actual power limit", "实际功耗上限")} {(r.CurrentLimitW > 0 && r.DefaultPowerW > 0 ? $"{GpuPower.PercentFromCurrentLimit(r.CurrentLimitW, r.DefaultPowerW):0}% ({r.CurrentLimitW:0.#} W)" : "—")}");
        // The managed-by-cloud header is prepended as the first line.
        CloudPowerReadback.Text = string.Join("\n", lines.Prepend(Txt("Managed by cloud OC", "由云 OC 管理")));
    }

    private void UpdatePerformanceControlsEnabled()
    {
        RefreshPerformanceWarning();
        var overclockOff = EnableOverclockToggle is null || EnableOverclockToggle.IsChecked != true;
        var cloud = SyncCloudOcHardwareOwnership();
        if (CloudPowerReadback is not null && LocalPowerModes is not null && LocalPowerControls is not null)
        {
            // The previous visibility is remembered so the readback is filled only when it first
            // appears. An empty list gives just the header until the next refresh or tick supplies
            // rows.
            var wasReadbackVisible = CloudPowerReadback.Visibility == Visibility.Visible;
            CloudPowerReadback.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
            LocalPowerModes.Visibility = LocalPowerControls.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
            if (cloud && !wasReadbackVisible) { RefreshCloudPowerReadback([]); }
        }
        // Apply and Restore freeze for cloud ownership, busy state, overclock off, thermal
        // ownership or Smart OC. Refresh depends only on busy, so rows can be re-read even when
        // frozen.
        var controlsFrozen = cloud || _performanceBusy || overclockOff || ThermalOwnsPowerAndFan() || SmartOcOn();
        if (PerformanceRefreshButton is not null) { PerformanceRefreshButton.IsEnabled = !_performanceBusy; }
        if (PerformanceApplyButton is not null) { PerformanceApplyButton.IsEnabled = !controlsFrozen; }
        if (PerformanceRestoreButton is not null) { PerformanceRestoreButton.IsEnabled = !controlsFrozen; }
        RefreshManualPowerModeUi();
        // The preset box ignores busy state but is also disabled in per-GPU power mode.
        var presetFrozen = SyncCloudOcHardwareOwnership() || overclockOff || ThermalOwnsPowerAndFan() || SmartOcOn();

        if (PerformancePresetBox is not null) { PerformancePresetBox.IsEnabled = !presetFrozen && !IsPerGpuPowerMode(); }
        // Select-all and clear depend only on the overclock toggle.
        if (PerformanceSelectAllButton is not null) { PerformanceSelectAllButton.IsEnabled = !overclockOff; }
        if (PerformanceClearSelectionButton is not null) { PerformanceClearSelectionButton.IsEnabled = !overclockOff; }
        if (PerformanceGpuGrid is not null) { PerformanceGpuGrid.IsEnabled = !SyncCloudOcHardwareOwnership() && !overclockOff && !ThermalOwnsPowerAndFan() && !SmartOcOn(); }

        // Fan control needs NVAPI.
        var fanCapable = NvapiFanControl.IsAvailable;
        // The fan box ignores busy state and Smart OC but requires NVAPI fan control to be
        // available.
        if (PerformanceFanBox is not null) { PerformanceFanBox.IsEnabled = !(SyncCloudOcHardwareOwnership() || overclockOff) && !ThermalOwnsPowerAndFan() && fanCapable; }
        if (PerformanceFanUnsupportedText is not null)
        {
            PerformanceFanUnsupportedText.Visibility = fanCapable ? Visibility.Collapsed : Visibility.Visible;
        }

        // Smart OC grays the GPU power setting column while active. The Performance
        // tab is also a frozen display while cloud OC owns hardware or the local page is busy.
        var smartOwnsPower = SmartOcOn();
        // Each row carries its own edit flags, so changing state here updates existing rows
        // without rebuilding them.
        foreach (var row in _gpuTuningRows)
        {
            row.ManualEditable = !controlsFrozen;
            row.SmartPowerFixed = smartOwnsPower;
        }
    }

    private void ApplySavedGpuTuning(GpuTuningRow row)
    {
        // After the core runs, Enabled always ends up equal to SupportsPowerLimit, whatever the
        // core set.
        ApplySavedGpuTuningCore(row);

        row.Enabled = row.SupportsPowerLimit;

        // The fan choice is read from the saved tuning matched to this GPU.
        var localGpu = ToLocalGpu(row);
        var setting = LocalGpuBinding.MatchTuning(_settings.GpuTuning, localGpu);
        var saved = setting?.Fan;
        // A missing or blank saved fan choice becomes an empty string.
        row.FanChoice = string.IsNullOrWhiteSpace(saved) ? "" : saved;
    }

    private void ApplySavedGpuTuningCore(GpuTuningRow row)
    {
        // Takes the saved-settings entry matched to this GPU. One of three paths follows: custom
        // preset, no saved entry, or a saved entry.
        _ = row.Key;

        var localGpuForTuning = ToLocalGpu(row);
        var savedRow = LocalGpuBinding.MatchTuning(_settings.GpuTuning, localGpuForTuning);

        // Custom preset: each supported GPU keeps its own saved percent.
        if (PerformancePresetBox is not null &&
            !double.TryParse(ComboValue(PerformancePresetBox, "custom"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _) &&
            row.SupportsPowerLimit)
        {
            row.Enabled = savedRow?.Enabled ?? true;
            row.IsCustomTargetMode = true;
            row.TargetPercent = savedRow?.TargetPercent ?? 0;
            row.TargetPowerW = 0;
            return;
        }

        // Without a saved entry, a valid uniform preset wins. Otherwise the GPU's live limit is
        // shown as a percent of its default.
        if (savedRow is null)
        {
            // No saved row for this GPU: use the saved uniform preset when it is a valid percent.
            if (TryGetPortableGpuPreset(_settings, out var presetPctCross) && row.SupportsPowerLimit)
            {
                row.Enabled = true;
                row.IsCustomTargetMode = false;
                row.TargetPercent = presetPctCross;
                row.TargetPowerW = 0;
                return;
            }

            // Otherwise show the live limit as a percent of the default.
            row.Enabled = row.SupportsPowerLimit;
            row.IsCustomTargetMode = false;
            row.TargetPercent = GpuPower.PercentFromCurrentLimit(row.CurrentLimitW, row.DefaultPowerW);
            row.TargetPowerW = 0;
            return;
        }

        // A saved entry can only keep a GPU enabled if the GPU supports a power limit.
        row.Enabled = savedRow.Enabled && row.SupportsPowerLimit;

        // A saved percent above zero is a custom target; otherwise take the live limit.
        if (savedRow.TargetPercent > 0)
        {
            row.IsCustomTargetMode = true;
            row.TargetPercent = savedRow.TargetPercent;
        }
        else
        {
            row.IsCustomTargetMode = false;
            row.TargetPercent = GpuPower.PercentFromCurrentLimit(row.CurrentLimitW, row.DefaultPowerW);
        }
        // Every path clears the watt target, so only the percent drives what is applied.
        row.TargetPowerW = 0;
    }

    // Uniform preset saved in the settings; only a percent from 1 to 100 counts.
    private static bool TryGetPortableGpuPreset(Settings settings, out double percent)
    {
        // "85" gives 85 and true. "0" and "120" parse but return false. "custom" fails to parse
        // and returns false with percent 0. Callers use percent only on true.
        if (double.TryParse(settings.GpuTuningPreset, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out percent))
        {
            return percent >= 1 && percent <= 100;
        }

        return false;
    }

    private static List<GpuTuningRow> QueryGpuTuningRows()
    {
        // Asks for 13 fields in a fixed order as CSV without header or units. The parts indexes
        // below depend on that order.
        var result = RunProcessCapture("nvidia-smi.exe", new[]
        {
            "--query-gpu=index,uuid,pci.bus_id,name,power.draw,power.limit,power.default_limit,power.min_limit,power.max_limit,temperature.gpu,fan.speed,clocks.gr,clocks.mem",
            "--format=csv,noheader,nounits",
        }, 7000);

        // A failed, timed-out or empty run yields no rows, which the refresh logs as no supported
        // GPU.
        if (result.ExitCode != 0 || string.IsNullOrWhiteSpace(result.Output))
        {
            return new List<GpuTuningRow>();
        }

        var rows = new List<GpuTuningRow>();
        foreach (var line in result.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(',').Select(part => part.Trim()).ToArray();
            // Lines with fewer than 13 fields or a non-integer index are skipped.
            if (parts.Length < 13 || !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var index))
            {
                continue;
            }

            var uuid = parts[1];
            var bus = parts[2];
            var name = parts[3];
            var currentPower = ParseOptionalDouble(parts[4]);
            var currentLimit = ParseOptionalDouble(parts[5]);
            var defaultLimit = ParseOptionalDouble(parts[6]);
            var minLimit = ParseOptionalDouble(parts[7]);
            var maxLimit = ParseOptionalDouble(parts[8]);
            var temperature = ParseOptionalDouble(parts[9]);
            var fanPercent = ParseOptionalDouble(parts[10]);
            var coreClock = ParseOptionalDouble(parts[11]);
            var memoryClock = ParseOptionalDouble(parts[12]);
            // Needs all three limits positive, min ≤ default ≤ max, and at least one whole watt
            // between min and max. Min 100.5 with max 100.9 gives ceiling 101 > floor 100, so the
            // GPU is read-only.
            var supportsPowerLimit = defaultLimit > 0 && minLimit > 0 && maxLimit > 0 && minLimit <= defaultLimit && defaultLimit <= maxLimit && Math.Ceiling(minLimit) <= Math.Floor(maxLimit);
            // A current limit of 280 W on a 350 W default gives 80%. Unsupported GPUs or a missing
            // current limit show 100%.
            var currentPercent = supportsPowerLimit && currentLimit > 0
                ? currentLimit / defaultLimit * 100.0
                : 100.0;

            // Enabled starts true here; ApplySavedGpuTuning later sets it from power-limit
            // support.
            rows.Add(new GpuTuningRow
            {
                Enabled = true,
                Index = index,
                Vendor = "NVIDIA",
                Name = name,
                Uuid = uuid,
                BusId = bus,
                CurrentPowerW = currentPower,
                CurrentLimitW = currentLimit,
                DefaultPowerW = defaultLimit,
                MinPowerW = minLimit,
                MaxPowerW = maxLimit,
                TargetPercent = currentPercent,
                TargetPowerW = 0,
                TemperatureC = temperature,
                FanPercent = fanPercent,
                CoreClockMhz = coreClock,
                MemoryClockMhz = memoryClock,
                SupportsPowerLimit = supportsPowerLimit,
                Status = supportsPowerLimit ? "Ready" : "Read-only",
            });
        }

        // Ordered by index so rows line up with the GPUs positionally.
        return rows.OrderBy(row => row.Index).ToList();
    }

    private static CommandResult RunProcessCapture(string fileName, IReadOnlyList<string> args, int timeoutMs)
    {
        try
        {
            using var process = new System.Diagnostics.Process();
            process.StartInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
            };

            foreach (var arg in args)
            {
                process.StartInfo.ArgumentList.Add(arg);
            }

            if (!process.Start())
            {
                return new CommandResult(-1, string.Empty, "process did not start");
            }

            // Both streams are drained asynchronously before waiting, so a full output pipe cannot
            // stall the child until the timeout.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed. The result carries -1, stdout only if
            // its read had finished, and "timeout" as the error.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return new CommandResult(-1, stdout.IsCompleted ? stdout.Result : string.Empty, "timeout");
            }

            return new CommandResult(process.ExitCode, stdout.GetAwaiter().GetResult(), stderr.GetAwaiter().GetResult());
        }
        catch (Exception ex)
        {
            // Any exception, such as the executable not being found, becomes exit code -1 with the
            // exception message as the error.
            return new CommandResult(-1, string.Empty, ex.Message);
        }
    }

    private static double ParseOptionalDouble(string value)
    {
        var text = (value ?? string.Empty).Trim();
        // Blank, "N/A" and "[N/A]" all become 0, so callers treat 0 as unknown; this is why
        // power-limit support requires positive limits.
        if (string.IsNullOrWhiteSpace(text) || text.Equals("N/A", StringComparison.OrdinalIgnoreCase) || text.Equals("[N/A]", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        // Percent signs are stripped, so "45 %" parses as 45; anything still unparseable also
        // gives 0.
        text = text.Replace("%", string.Empty, StringComparison.Ordinal).Trim();
        return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    private static double ClampPowerToDefault(double value, double min, double defaultW)
        => GpuPower.ClampToDefault(value, min, defaultW);

    private static string FirstNonEmptyLine(params string[] values)
    {
        foreach (var value in values)
        {
            // Null values count as empty. ("", "first\nsecond") returns "first", and all-blank
            // inputs return an empty string.
            var line = (value ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (!string.IsNullOrWhiteSpace(line))
            {
                return line;
            }
        }

        return string.Empty;
    }

    private async Task RefreshAsync()
    {
        // The control host presents resident state instead and skips the local API reads below.
        if (IsControlHostUi)
        {
            await RefreshResidentPresentationAsync();
            return;
        }

        KickFaultUpload(); // first tick flushes faults queued during prewarm/backend start
        // The heartbeats are ensured before the in-progress check, so they still run on a tick
        // that is skipped.
        EnsureFaultHeartbeat();
        EnsureIdleHeartbeat();
        // Prevents overlapping refreshes when a tick fires before the previous one finished.
        if (_refreshInProgress)
        {
            return;
        }

        _refreshInProgress = true;
        try
        {
            await MaybeRelaunchBackendForDeviceSignAsync();

            // All reads start at once; sessions are applied as soon as they arrive.
            var healthTask = this.TryGetJsonAsync<HealthResponse>("/healthz");
            var sessionsTask = this.TryGetJsonAsync<SessionsResponse>("/v1/sessions");
            var poolsTask = this.TryGetJsonAsync<PoolsResponse>("/v1/pools");
            var controlTask = this.TryGetJsonAsync<ServerControlResponse>("/v1/control");
            var remoteControlTask = TryGetRemoteControlAsync();

            // Sessions are applied as soon as they arrive, before the slower reads finish.
            var sessions = await sessionsTask;
            ApplyLocalSessionSnapshot(sessions);
            await Task.WhenAll(healthTask, poolsTask, controlTask, remoteControlTask);

            var health = await healthTask;
            var pools = await poolsTask;

            // Health and sessions are required, while pools and control may be missing. The throw
            // sends this tick to the failure counting below.
            if (health is null || sessions is null)
            {
                throw new InvalidOperationException("local API refresh failed");
            }

            SetApiHealth(true);
            // The failure streak resets only on a fully successful read.
            _apiRefreshFailStreak = 0;

            // Local pool profiles take precedence; the API's profiles are used only when none are
            // stored locally.
            var profileSource = LoadLocalPoolProfiles();
            if (profileSource.Count == 0)
            {
                profileSource = pools?.Profiles ?? new Dictionary<string, PoolProfile>();
            }

            var catalogSig = BuildPoolCatalogSignature(profileSource);
            // The pool list is re-rendered only when the pool read succeeded and the catalog
            // signature changed.
            if (pools is not null && catalogSig != _lastPoolCatalogSig)
            {
                _lastPoolCatalogSig = catalogSig;
                RenderPools(profileSource);
                _poolChoicesDirty = true;
            }

            // Local control is applied before remote control.
            ApplyServerControl(await controlTask, "local");
            ApplyServerControl(await remoteControlTask, "remote");

            // A pool repaint is deferred while a pool drop-down is open.
            if (_poolChoicesDirty && !AnyPoolChoiceDropdownOpen())
            {
                _poolChoicesDirty = false;
                UpdatePoolChoices(false, false);
            }

            // Post-increment tests the old value, so prices refresh on every 60th successful tick,
            // including the one where the counter reads 0.
            if (_priceTick++ % 60 == 0)
            {
                RefreshPriceAsync();
            }
        }
        catch (Exception)
        {
            SetApiHealth(false);
            // On the second failure in a row, and every 24th after that, make sure the backend is up.
            _apiRefreshFailStreak++;
            // The backend check runs when the streak reaches 2, then at 24, 48 and so on.
            if (_apiRefreshFailStreak == 2 || _apiRefreshFailStreak % 24 == 0)
            {
                try
                {
                    // Errors from the backend check are swallowed so the failure path never throws
                    // out of the tick.
                    await EnsureBackendReadyAsync();
                }
                catch
                {
                }
            }
        }
        finally
        {
            _refreshInProgress = false;
        }
    }
}
