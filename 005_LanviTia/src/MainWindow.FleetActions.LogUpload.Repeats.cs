using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;

namespace LanviTia;

// Repeats of members kept in another built file; moved here unchanged from MainWindow.FleetActions.LogUpload.cs. Not compiled.
public partial class MainWindow
{
    private sealed partial class FleetActions
    {

        public async Task<(string? Error, string Details)> SetPowerLimitAsync(
            IReadOnlyList<int>? buses, int? gpu, bool all, int percent)
        {
            string? blocked = HardwarePauseError;
            if (blocked != null) return (blocked, "");
            if (_w.SyncCloudOcHardwareOwnership())
                return ("云 OC 正在管理参数，请在群控中修改云配置", "");
            int generation = _w._miningReconnectGeneration;
            bool stopped = _w._userRequestedStop;
            // Every exit below, including the "cancelled" returns, releases the lock in the
            // finally.
            await _w._fanApplyLock.WaitAsync();
            try
            {
                // Checked again after each await, because the pause or stop state can change while
                // waiting on the lock, the refresh or nvidia-smi.
                if (!HardwareActionCanWrite())
                    return ("cancelled", "");
                string? admin = FleetGuards.HardwareBlocked(OverclockOn, MainWindow.IsRunningAsAdministrator(), true);
                if (admin != null) return (admin, "");
                if (_w.SmartOcOn())
                    return ("智能OS超频开着:功耗固定 100%,要远程设功耗先把这台的「功耗与风扇」切回手动", "");
                if (_w.ThermalOwnsPowerAndFan())
                    return ("thermal link: 功耗墙由「自动温度功耗联动」接管,先把联动切回手动", "");
                if (_w._gpuTuningRows.Count == 0)
                {
                    await _w.RefreshGpuTuningAsync();
                    // A manual power apply left pending would run after the writes below and
                    // overwrite them, so it is dropped here.
                    _w.CancelScheduledManualPowerApply();
                }
                if (!HardwareActionCanWrite())
                    return ("cancelled", "");

                List<GpuTuningRow> rows;
                if (buses != null)
                {
                    var want = new HashSet<int>(buses);
                    rows = _w._gpuTuningRows.Where(r => want.Contains(OcHelperClient.BusFromPciId(r.BusId))).ToList();
                    // Every requested bus must match a local card; one missing bus fails the whole
                    // command before any card is written. Duplicate bus numbers collapse in the
                    // set.
                    var missingBus = want.Where(b => !rows.Any(r => OcHelperClient.BusFromPciId(r.BusId) == b)).ToList();
                    if (missingBus.Count > 0)
                        return ("no gpu: 本机找不到总线号 " + string.Join("、", missingBus) + " 的显卡(插槽变了?)", "");
                    // With an explicit bus list, a card that can't take a power limit fails the
                    // command. In index mode such cards are filtered out silently instead.
                    var bad = rows.Where(r => !r.SupportsPowerLimit)
                                  .Select(r => r.Index.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
                    if (bad.Count > 0)
                        return ("no gpu: GPU " + string.Join("、", bad) + " 不支持功耗墙", "");
                }
                else
                {
                    rows = _w._gpuTuningRows
                        .Where(r => r.SupportsPowerLimit && (all || r.Index == gpu)).ToList();
                }
                if (rows.Count == 0)
                    return (all ? "no gpu: 本机没有支持功耗墙的显卡"
                                : $"no gpu: 本机没有 GPU {gpu}(或该卡不支持功耗墙)", "");
                // Per-bus targets only show and persist in per-GPU mode, so the mode is switched
                // before the rows are changed.
                if (buses != null && _w._settings.ManualPowerMode != MainWindow.ManualPowerModePerGpu)
                {
                    _w._settings.ManualPowerMode = MainWindow.ManualPowerModePerGpu;
                    _w.SyncManualPowerModeFromSettings();
                    _w.RefreshManualPowerModeUi();
                }

                var details = new List<string>();
                string? firstError = null;
                // While set, the row edits below count as programmatic. The previous value is
                // restored in the finally, even on an early "cancelled" return.
                bool wasProgrammaticPl = _w._perGpuProgrammatic;
                _w._perGpuProgrammatic = true;
                try
                {
                    foreach (var row in rows)
                    {
                        // Example: DefaultPowerW 200 at 70% asks for 140 W. With MinPowerW 150 the
                        // clamp gives 150 W, which is reported as 75%, "clamped from 70%".
                        double want = row.DefaultPowerW * percent / 100.0;
                        double target = MainWindow.ClampPowerToDefault(want, row.MinPowerW, row.DefaultPowerW);
                        if (!HardwareActionCanWrite())
                            return ("cancelled", "");
                        var result = await Task.Run(() => _w.RunSmiPowerLimit(row, target));
                        if (result == null || !HardwareActionCanWrite())
                            return ("cancelled", "");
                        // One failed card does not stop the others. Only the first error is kept,
                        // and details still list every card.
                        if (result.ExitCode != 0)
                        {
                            firstError ??= $"GPU{row.Index}: nvidia-smi 失败";
                            details.Add($"GPU{row.Index}: failed");
                            continue;
                        }
                        // A zero default power would divide by zero, so the requested percent is
                        // reported as it stands.
                        int actualPercent = row.DefaultPowerW > 0
                            ? (int)Math.Round(target / row.DefaultPowerW * 100.0)
                            : percent;
                        row.Enabled = true;
                        row.IsCustomTargetMode = true;
                        row.TargetPercent = actualPercent;
                        details.Add(actualPercent == percent
                            ? $"GPU{row.Index}: {target:0}W = {actualPercent}%"
                            : $"GPU{row.Index}: {target:0}W = {actualPercent}% (clamped from {percent}%, min {row.MinPowerW:0}W)");
                    }
                }
                finally
                {
                    _w._perGpuProgrammatic = wasProgrammaticPl;
                }
                // Cancelled once more right before saving, so the saved rows stay the values just
                // written.
                _w.CancelScheduledManualPowerApply();
                _w.SaveSettingsFromUi(false);
                _w.AppendLog(_w.Txt("Fleet: power limit applied: ", "群控:功耗墙已下发:") + string.Join("; ", details));
                _ = _w.RefreshGpuCapsAsync(true);
                // A non-null error can come back together with details for the cards that did
                // succeed.
                return (firstError, string.Join("; ", details));
            }
            finally { _w._fanApplyLock.Release(); }
        }

        public async Task<(string? Error, string Details)> SetManualTuningAsync(int percent, string fan)
        {
            string? blocked = HardwarePauseError;
            if (blocked != null) return (blocked, "");
            int generation = _w._miningReconnectGeneration;
            bool stopped = _w._userRequestedStop;
            if (!MainWindow.IsRunningAsAdministrator())
                return ("not admin: 设置功耗墙需要管理员权限,请以管理员身份运行 Torvovo", "");
            if (_w.EnableOverclockToggle == null || _w.PerformancePresetBox == null || _w.PerformanceFanBox == null)
                return ("unsupported: 本机没有 OC超频 页控件", "");

            if (_w._gpuTuningRows.Count == 0) await _w.RefreshGpuTuningAsync();
            // Plan up front: refuse before flipping anything if no GPU is tunable.
            string? noGpu = FleetGuards.NoPowerLimitGpu(_w._gpuTuningRows.Count(r => r.SupportsPowerLimit));
            if (noGpu != null)
            {
                _w.CancelScheduledManualPowerApply();
                return (noGpu, "");
            }
            blocked = HardwarePauseError;
            if (blocked != null) return (blocked, "");
            if (!HardwareActionCanWrite())
                return ("cancelled", "");

            var notes = new List<string>();
            bool thermalTurnedOff = false;
            bool overclockTurnedOn = false;
            // The power writes below need the overclock master switch, so it is turned on first
            // and reported in the notes.
            if (_w.EnableOverclockToggle.IsChecked != true)
            {
                _w.EnableOverclockToggle.IsChecked = true;
                notes.Add("超频总开关已开启");
                overclockTurnedOn = true;
            }
            if (_w.ThermalAutoConfigured())
            {
                _w.SetThermalMode(false);
                thermalTurnedOff = true;
                notes.Add("已从自动联动切到手动功耗控制");
            }
            _w.CancelScheduledManualPowerApply();
            // 逐卡模式下一键用的根本不是总滑块;起手把它扳回一键,整机统一再调才打得出去。
            if (_w._settings.ManualPowerMode != MainWindow.ManualPowerModeOneClick)
            {
                _w._settings.ManualPowerMode = MainWindow.ManualPowerModeOneClick;
                _w.SyncManualPowerModeFromSettings();
                _w.RefreshManualPowerModeUi();
                notes.Add("已从逐卡切回一键");
            }
            // Clamp up to this machine's lowest tuning stop (OC helper) when the fleet asks
            // for something it can't reach - version skew must not be a hard failure.
            int minPct = (int)Math.Ceiling(_w.MachineMinPowerPct());
            // Example: a machine minimum of 54.2 rounds up to 55, so a request for 50% is applied
            // as 55%.
            int eff = Math.Max(percent, minPct);
            if (eff != percent) notes.Add($"功耗 {percent}% 低于本机下限,按 {eff}% 设");
            string tag = eff.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // The preset is matched by exact ordinal tag, using the same invariant formatting as
            // the tag.
            var preset = _w.PerformancePresetBox.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.Ordinal));
            // SetPowerLimitAsync waits on _fanApplyLock itself, so this method must not already
            // hold that lock when it gets here.
            var (perr, pdetail) = await SetPowerLimitAsync(buses: null, gpu: null, all: true, percent: eff);
            if (!HardwareActionCanWrite())
                return ("cancelled", pdetail);
            // 盒面位置只是显示,绝不覆盖真实百分比:只有选项恰好对上档位、且这一下真的
            // 下发成功了,才把显示位置对到档位;否则(自定义值 / 卡失败)一律显示「自定义」。
            _w.SelectPerformancePresetWithoutChangingRows(
                preset != null && perr == null ? tag : "custom");

            // fan must be "auto" or an invariant integer. Anything else, such as "60%", makes
            // int.Parse throw. The number is snapped to the nearest fan preset.
            string fanTag = fan == "auto"
                ? "auto"
                : MainWindow.NearestFanPreset(int.Parse(fan, System.Globalization.CultureInfo.InvariantCulture))
                        .ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The fan box is changed as a load, not a user edit. The previous _loading value comes
            // back in the finally.
            bool wasLoading = _w._loading; _w._loading = true;
            try
            {
                _w.SelectComboText(_w.PerformanceFanBox, fanTag);
            }
            finally { _w._loading = wasLoading; }
            _w.SaveSettingsFromUi(false);
            var fanOutcome = await _w.ApplyFanSettingOutcomeAsync();
            if (!HardwareActionCanWrite())
                return ("cancelled", pdetail);
            // A fan failure still returns the power outcome and notes, with the fan error added.
            string? ferr = fanOutcome.Applied ? null : "fan not applied";
            if (fanOutcome.Applied) notes.Add(fanTag == "auto" ? "风扇 自动" : "风扇 " + fanTag + "%");
            if (ferr != null)
            {
                _w.AppendLog(_w.Txt(
                    "Some power or fan settings were not applied. Check the GPU status and try again.",
                    "部分功耗或风扇设置未应用，请检查显卡状态后重试。"));
                return FleetGuards.ManualTuningOutcome(perr, pdetail, notes,
                    thermalTurnedOff, overclockTurnedOn, ferr);
            }
            _w.AppendLog(_w.Txt(
                $"Fleet: manual power {eff}%, fan {fanTag}.",
                $"群控:手动功耗风扇设置 —— 功耗 {eff}%,风扇 {(fanTag == "auto" ? "自动" : fanTag + "%")}。")
                + (perr != null ? _w.Txt(" Some GPUs failed: " + perr, " 部分显卡功耗没设上:" + perr) : ""));
            return FleetGuards.ManualTuningOutcome(perr, pdetail, notes,
                thermalTurnedOff, overclockTurnedOn, null);
        }

        public async Task<string?> SetOcAdvancedAsync(bool enabled)
        {
            string? blocked = HardwarePauseError;
            if (blocked != null) return blocked;
            bool cloudManaged = _w.SyncCloudOcHardwareOwnership();
            // While cloud OC owns the hardware, the only change let through is switching on, and
            // only when cloud OC is active and not pending reset.
            if (cloudManaged && (!enabled || !_w._cloudOcActive || _w._cloudOcStatus == "reset_pending"))
                return "云 OC 正在管理参数，请在群控中修改云配置";
            if (_w.OcAdvancedToggle == null)
                return "unsupported: 本机没有「频率偏移(高级)」开关";
            if (enabled && !OverclockOn)
                return "overclock off: 超频功能未启用,先用「手动功耗风扇设置」启用";
            if (enabled && !MainWindow.IsRunningAsAdministrator())
                return "not admin: OC超频需要以管理员身份运行 Torvovo";
            // 智能开着手动是死的;关需要放行(好转换手动),开才拦。
            if (_w.SmartOcShown())
                return enabled ? "smart oc on: 智能OS超频开着,手动超频打不开;先在群控关掉智能OS超频" : null;

            // An unchanged switch mutates nothing and reports success instead of an error.
            if (!_w.CommitAdvancedOcPreference(enabled)) return null;
            _w.AppendLog(_w.Txt(
                "Fleet: clock offsets (advanced) " + (enabled ? "on" : "off") + ".",
                "群控:「频率偏移(高级)」已" + (enabled ? "打开" : "关闭") + "。"));
            // Under cloud control nothing is written to the hardware here; only the UI is
            // refreshed.
            var err = cloudManaged ? null : await _w.ApplyOcAdvancedSwitchAsync();
            if (cloudManaged) _w.RefreshOcUi();
            _w.KickFleetReport();
            return err == null ? null : "switched " + (enabled ? "on" : "off") + " but: " + err;
        }

        public async Task<string?> SetSmartOcAsync(bool enabled, int? targetMHz, string? paramsJson)
        {
            string? blocked = HardwarePauseError;
            if (blocked != null) return blocked;
            _w.AppendLog(enabled
                ? _w.Txt("Fleet: Smart OS overclock on.", "群控:智能OS超频打开。")
                : _w.Txt("Fleet: Smart OS overclock off.", "群控:智能OS超频关闭。"));
            var err = await _w.SetSmartOcAsync(enabled, targetMHz, null, paramsJson);
            _w.RefreshOcUi();
            return err;
        }

        public Task<string?> SetOverclockAsync(bool enabled)
        {
            string? blocked = HardwarePauseError;
            // Turning the switch off does not need administrator rights; only turning it on does.
            if (blocked != null) return Task.FromResult<string?>(blocked);
            if (enabled && !MainWindow.IsRunningAsAdministrator())
                return Task.FromResult<string?>("not admin: OC超频需要以管理员身份运行 Torvovo");
            if (_w.EnableOverclockToggle == null)
                return Task.FromResult<string?>("unsupported: 本机没有超频开关");
            _w.EnableOverclockToggle.IsChecked = enabled;
            _w.SaveSettingsFromUi(false);
            _w.AppendLog(_w.Txt("Fleet: overclock master switch " + (enabled ? "on" : "off") + ".",
                "群控:超频总开关已" + (enabled ? "开启" : "关闭") + "。"));
            return Task.FromResult<string?>(null);
        }

        public Task<(string? Error, string Details)> SetNetbarAsync(
            string? mode, double? d3dPercent, double? resumePowerPercent, bool? smartWatchInput)
        {
            var changed = new List<string>();
            // Null arguments leave their setting untouched. With every argument null the settings
            // are only saved again.
            if (mode != null)
            {
                var parsed = NetbarPolicy.ParseMode(mode);
                // The mode goes through parse and back, so the stored text is always the canonical
                // form.
                mode = NetbarPolicy.ModeToString(parsed);
                _w._settings.NetbarMode = mode;
                if (_w.NetbarFullRadio != null) _w.NetbarFullRadio.IsChecked = parsed == NetbarMode.Full;
                if (_w.NetbarAvoidRadio != null) _w.NetbarAvoidRadio.IsChecked = parsed == NetbarMode.Avoid;
                if (_w.NetbarSmartRadio != null) _w.NetbarSmartRadio.IsChecked = parsed == NetbarMode.Smart;
                if (_w.NetbarManualRadio != null) _w.NetbarManualRadio.IsChecked = parsed == NetbarMode.Manual;
                changed.Add("模式=" + mode);
            }
            if (smartWatchInput is bool swi)
            {
                _w._settings.NetbarSmartWatchInput = swi;
                if (_w.NetbarSmartWatchInputCheck != null) _w.NetbarSmartWatchInputCheck.IsChecked = swi;
                changed.Add("看鼠标键盘=" + (swi ? "开" : "关"));
            }
            if (d3dPercent is double d3d)
            {
                double v = NetbarTuning.ClampD3dYieldPercent(d3d);
                _w._settings.NetbarD3dYieldPercent = v;
                changed.Add($"让位线={v:0.#}%");
            }
            if (resumePowerPercent is double rp)
            {
                double v = NetbarTuning.ClampResumePowerPercent(rp);
                _w._settings.NetbarResumePowerPercent = v;
                changed.Add($"恢复功率线={v:0.#}%");
            }
            _w.LoadNetbarUi();
            SaveSettings(_w._settings);
            // The yield counter restarts, so the new thresholds apply from a clean count.
            _w._netbarYieldTicks = 0;
            string d = string.Join(",", changed);
            _w.AppendLog(_w.Txt("Fleet: netbar settings updated (" + d + ").", "群控:网吧模式已更新（" + d + "）。"));
            return Task.FromResult<(string? Error, string Details)>((null, d));
        }

        public Task<(string? Error, string Details)> SetThermalAsync(
            string? mode, ThermalSettings patch, IReadOnlyCollection<string> given)
        {
            // Only keys listed in given take the patch value. DwellTicks is never taken from the
            // patch.
            var current = _w._settings.ThermalConfig ?? new ThermalSettings();
            var next = new ThermalSettings
            {
                TriggerC      = given.Contains("trigger_c")      ? patch.TriggerC      : current.TriggerC,
                FallbackC     = given.Contains("fallback_c")     ? patch.FallbackC     : current.FallbackC,
                PowerStepPct  = given.Contains("power_step")     ? patch.PowerStepPct  : current.PowerStepPct,
                FanStepPct    = given.Contains("fan_step")       ? patch.FanStepPct    : current.FanStepPct,
                BasePowerPct  = given.Contains("base_power")     ? patch.BasePowerPct  : current.BasePowerPct,
                BaseFanPct    = given.Contains("base_fan")       ? patch.BaseFanPct    : current.BaseFanPct,
                DwellTicks    = current.DwellTicks,
                FanAuto       = given.Contains("fan_auto")       ? patch.FanAuto       : current.FanAuto,
            };
            {
                // 这台机实际能降到几 %:不讲这个下限,一套参数往装不同 OC helper 的机器上一发,
                // 各机解出来的起点就不一样。
                var violation = ThermalLinkPolicy.Validate(next, out _, _w.MachineMinPowerPct());
                // The merged config is validated against this machine's minimum before anything is
                // stored or switched.
                if (violation != null) return Task.FromResult<(string? Error, string Details)>(("bad params: " + violation, ""));
            }
            var changed = new List<string>();
            // An empty key list leaves the config alone, so a command can change only the mode.
            if (given.Count > 0)
            {
                _w.UpdateThermalConfig(next, true);
                changed.Add($"触发 {next.TriggerC:0}℃ / 回落 {next.FallbackC:0}℃ / 每档 −{next.PowerStepPct:0}% 功耗 +{next.FanStepPct:0}% 风扇 / 常温 {next.BasePowerPct:0}% · 风扇 {(next.FanAuto ? "自动" : next.BaseFanPct.ToString("0") + "%")}");
            }
            if (mode != null)
                changed.Add(_w.SetThermalMode(mode == "auto"));

            // 没开超频总开关联动会半途而废 —— Tick 直接 return —— 说出来。
            if (_w.ThermalAutoConfigured() && !OverclockOn)
                changed.Add("注意:超频总开关关着,联动不会生效,直到打开总开关");
            string d = string.Join(";", changed);
            _w.AppendLog(_w.Txt("Fleet: thermal link updated (" + d + ").", "群控:自动温度功耗联动已更新（" + d + "）。"));
            return Task.FromResult<(string? Error, string Details)>((null, d));
        }
    }
}
