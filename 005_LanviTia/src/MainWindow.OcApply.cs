/*
 * Applies GPU overclock and power changes, either by forwarding them to a resident control host or
 * by driving the hardware locally. ApplyOcChangeRevisionedAsync runs a request through
 * origin-based admission checks and wraps its continuation predicate so that a reconnect or a stop
 * invalidates it. It then serializes on _ocGate, clears the changed cards' pending entries, and
 * dispatches to a reset or an apply path. ApplySavedTuningAsync pushes saved power limits to the
 * driver at mining start under _fanApplyLock, and it stops once the mining generation or the stop
 * flag changes. SendHostPowerFanAsync commits grid edits, saves, and sends a power/fan,
 * power-defaults or master action to the host.
 */
using System;
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Torvovo.Control;
using Microsoft.Win32;

namespace LanviTia
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Every exit taken in this method itself returns an empty revision, so only
        /// ResetOcToDefaultsLockedAsync or ApplyOcLockedAsync can supply a non-empty one.
        /// </summary>
        public async Task<(string Status, string NewRevision)> ApplyOcChangeRevisionedAsync(
            IReadOnlyList<OcChange> changes, string origin, Func<bool> shouldContinue = null,
            Func<bool> prepareCloudClockStage = null, IReadOnlyList<GpuOcSetting> previousOverride = null)
        {
            if (IsControlHostUi)
            {
                // In the host UI, the changes are forwarded as "oc.apply" and none of the local
                // admission checks below run.
                string status = await SendResidentOcAsync("oc.apply", new { changes = ResidentOcChanges(changes) });
                return (status, "");
            }
            // This is computed before the predicate is wrapped, so during an explicit cloud
            // recovery a flip of _userRequestedStop does not cancel the request.
            bool recoveringCloud = CanExplicitlyRecoverCloudClocks();
            // Only local or fleet resets count here, and such a reset skips the master, smart-OS
            // and advanced switch checks below.
            bool explicitLocalReset = (origin == "local" || origin == "fleet") && IsResetToDefaults(changes);
            // Cloud stop propagation must not cancel an owned start, and emergency stop cancels up front.
            if (origin != "cloud")
            {
                // The generation and stop flag are captured at entry. For example, if the
                // generation is 5 here and a reconnect raises it to 6, every later predicate call
                // returns false. Cloud requests are not wrapped and keep the caller's predicate.
                var callerCurrent = shouldContinue;
                int generation = _miningReconnectGeneration;
                bool stopped = _userRequestedStop;
                shouldContinue = () => callerCurrent?.Invoke() != false
                    && _miningReconnectGeneration == generation
                    && (recoveringCloud || _userRequestedStop == stopped);
            }
            // A null predicate lets the request continue here, because a null Invoke result is not
            // equal to false.
            if (shouldContinue?.Invoke() == false) return ("cancelled", "");
            // Cheap non-UI admission before waiting for the serializer.
            if (shouldContinue?.Invoke() == false) return ("cancelled", "");
            if (!OcRequestMayWrite(origin, explicitLocalReset)) return ("云 OC 正在管理参数，请在群控中修改云配置", "");
            // For cloud requests a null predicate cancels, because the check demands true rather
            // than just not false.
            if (origin == "cloud" && (shouldContinue?.Invoke() != true || !_cloudOcActive || !_isMining)) return ("cancelled", "");
            if (changes.Count == 0) return ("没有要改的显卡", "");
            if (!explicitLocalReset && !OcMasterOn()) return ("超频总开关关闭,不改动硬件(先在 OC超频 页打开「启用 OC超频」)", "");
            // Don't fight the smart-OS tuning engine — it owns the clocks while it's active.
            if (!explicitLocalReset && SmartOcOn()) return ("智能OS超频开着,手动超频暂停;要手动调,先在「功耗与风扇」里选回「手动」", "");
            if (!explicitLocalReset && !OcAdvancedOn()) return ("「频率偏移(高级)」未开启。请在群控网页或本机打开这个开关", "");

            // _ocGate serializes hardware writes, so the checks are repeated after the wait
            // because the switches or cloud state may change while the request is queued.
            await _ocGate.WaitAsync();
            try
            {
                if (shouldContinue?.Invoke() == false) return ("cancelled", "");
                if (!OcRequestMayWrite(origin, explicitLocalReset)) return ("云 OC 正在管理参数，请在群控中修改云配置", "");
                // && binds tighter than ||, so the cloud clause rejects a cloud request even when
                // explicitLocalReset is set.
                if (!explicitLocalReset && (!OcMasterOn() || !OcAdvancedOn()) ||
                    (origin == "cloud" && (shouldContinue?.Invoke() != true || !_cloudOcActive || !_isMining)))
                    return ("超频开关已关闭,不改动硬件", "");
                if (origin == "cloud" && shouldContinue?.Invoke() != true) return ("cancelled", "");
                // A missing or failing stage callback returns "save_pending" instead of writing
                // clocks.
                if (origin == "cloud" && prepareCloudClockStage?.Invoke() != true) return ("save_pending", "");
                var paused = _settings.OcTrialPaused;
                // Clears the changed cards' paused-trial entries. Cloud requests must persist through
                // PersistOcState and return "save_pending" if that fails; other origins save
                // settings directly.
                if (paused != null && paused.Count > 0 && paused.RemoveAll(s => changes.Any(c => c.Bus == s.Bus)) > 0)
                {
                    if (origin == "cloud")
                    {
                        if (!PersistOcState(false)) return ("save_pending", "");
                    }
                    else SaveSettings(_settings);
                }
                var locked = _settings.GpuCoreLockPending;
                // The pending core-lock entries for the changed cards are cleared under the same
                // rule as the paused trials above.
                if (locked != null && locked.Count > 0 && locked.RemoveAll(s => changes.Any(c => c.Bus == s.Bus)) > 0)
                {
                    if (origin == "cloud")
                    {
                        if (!PersistOcState(false)) return ("save_pending", "");
                    }
                    else SaveSettings(_settings);
                }
                // Cloud, smart and startup-replay origins never take the reset path, even when the
                // changes equal the defaults.
                if (origin != "cloud" && origin != "smart" && origin != "startup-replay" && IsResetToDefaults(changes))
                    return await ResetOcToDefaultsLockedAsync(changes, origin, shouldContinue);
                return await ApplyOcLockedAsync(changes, origin, previousOverride, shouldContinue);
            }
            finally { _ocGate.Release(); }
        }

        // Apply saved tuning rows to the driver when mining starts.
        private async Task ApplySavedTuningAsync()
        {
            if (IsControlHostUi) return;
            // When the cloud owns the hardware or has already handled this start, the locally
            // saved tuning is skipped.
            if (SyncCloudOcHardwareOwnership() || _cloudOcHandledStart) return;
            int generation = _miningReconnectGeneration;
            bool stopped = _userRequestedStop;
            // This checks the same reconnect-generation and stop-flag snapshot as in
            // ApplyOcChangeRevisionedAsync. It is checked before each row, so a stop or reconnect
            // ends the loop early.
            Func<bool> stillCurrent = () => _miningReconnectGeneration == generation && _userRequestedStop == stopped;
            if (EnableOverclockToggle?.IsChecked != true) return;
            if (ThermalOwnsPowerAndFan())
            {
                // Thermal control owns power and fan, so a forced apply is flagged for it and no
                // limits are set here.
                _thermalForceApply = true;
                return;
            }
            if (SmartOcOn())
            {
                await SmartSetPowerDefaultAsync();
                return;
            }
            try
            {
                List<GpuTuningRow> saved;
                // In-memory rows are used when present. Otherwise rows are queried off the UI
                // thread, and ApplySavedGpuTuning runs on each row before the Enabled filter, so
                // the filter sees the rows after the saved values have been applied.
                if (_gpuTuningRows.Count > 0)
                    saved = _gpuTuningRows.Where(row => row.Enabled && row.SupportsPowerLimit).ToList();
                else
                {
                    saved = await Task.Run(() => QueryGpuTuningRows().Where(row => row.SupportsPowerLimit).ToList());
                    foreach (GpuTuningRow row in saved) ApplySavedGpuTuning(row);
                    saved = saved.Where(row => row.Enabled).ToList();
                }
                if (saved.Count == 0) return;
                // Without elevation the limits are not attempted, and mining starts at the current
                // limit.
                if (!IsRunningAsAdministrator())
                {
                    AppendLog(Txt(
                        "Power setting: administrator is required to set the GPU power limit; mining will start at the current limit.",
                        "功耗设置：设置显卡功耗上限需要管理员权限；将以当前功耗上限开始挖矿。"));
                    return;
                }
                // The lock is held across all rows so that other holders of _fanApplyLock cannot
                // interleave their writes with these power writes.
                await _fanApplyLock.WaitAsync();
                try
                {
                    if (!stillCurrent()) return;
                    foreach (GpuTuningRow row in saved)
                    {
                        if (!stillCurrent()) break;
                        // Fan-only rows request no power change.
                        double effective = GpuPower.EffectivePercent(row.TargetPercent);
                        // A target of 0 or less means there is nothing to set for that row.
                        double target = GpuPower.ResolveTargetWatts(row.TargetPercent, row.DefaultPowerW, row.MinPowerW);
                        if (target <= 0) continue; // nothing tunable — keep the current power limit
                        // Each row is sent on its own call on the thread pool, so one failing card
                        // only logs and does not block the next.
                        CommandResult result = await Task.Run(() => SetGpuPowerLimitsNow(
                            new[] { new GpuPowerLimit { Index = row.Index, PowerWatts = target } }));
                        // A null result or a stale generation abandons the remaining rows.
                        if (result == null || !stillCurrent()) break;
                        if (result.ExitCode == 0)
                        {
                            // On success the row keeps the effective percent and TargetPowerW is
                            // zeroed.
                            row.TargetPercent = effective;
                            row.TargetPowerW = 0;
                            AppendLog(Txt(
                                $"Power setting: GPU{row.Index} power limit set to {target:0} W ({effective:0.#}% of default) before mining.",
                                $"功耗设置：挖矿前已将 GPU{row.Index} 功耗上限设为 {target:0} W（默认的 {effective:0.#}%）。"));
                        }
                        else
                        {
                            string message = FirstNonEmptyLine(result.Error, result.Output);
                            AppendLog(Txt(
                                $"Power setting: GPU{row.Index} power-limit apply failed; starting at current limit. {message}",
                                $"功耗设置：GPU{row.Index} 功耗上限应用失败，将以当前功耗上限开始。{message}"));
                        }
                    }
                }
                finally { _fanApplyLock.Release(); }
            }
            catch (Exception exception)
            {
                AppendLog(Txt(
                    $"Power setting: apply skipped ({exception.Message}).",
                    $"功耗设置：应用已跳过（{exception.Message}）。"));
            }
        }

        // Send the power/fan (or master / power-defaults) request to the resident host.
        private async Task SendHostPowerFanAsync(bool power, bool fan, bool restorePower = false, bool master = false)
        {
            try
            {
                if (_loading) return;
                // The cell edit is committed before the row edit so that values still being typed
                // reach the rows before SaveSettingsFromUi reads them.
                PerformanceGpuGrid?.CommitEdit(DataGridEditingUnit.Cell, true);
                PerformanceGpuGrid?.CommitEdit(DataGridEditingUnit.Row, true);
                if (!restorePower && !master)
                {
                    SaveSettingsFromUi(false);
                    // Power/fan sends wait for the resident save and stop if it failed or was
                    // rejected. Master and power-defaults actions skip the save.
                    if (!await _residentSaveTask || _residentSaveRejected) return;
                }
                // buses stays null for master actions and outside per-GPU mode.
                int[] buses = null;
                if (!master && IsPerGpuPowerMode())
                {
                    // Power requests take only the rows that support a power limit. Bus values
                    // below 0 are dropped and duplicates are removed, so two rows on bus 3 yield a
                    // single 3.
                    buses = _gpuTuningRows
                        .Where(row => row.Enabled && (!power || row.SupportsPowerLimit))
                        .Select(row => OcHelperClient.BusFromPciId(row.BusId))
                        .Where(bus => bus >= 0)
                        .Distinct()
                        .ToArray();
                    if (buses.Length == 0)
                    {
                        AppendLog(Txt("Performance tuning: select at least one supported GPU first.", "性能调节：请先勾选至少一张支持的显卡。"));
                        return;
                    }
                }
                // master takes precedence over restorePower when both are set.
                string action = master ? "oc.master" : restorePower ? "oc.power-defaults" : "oc.power-fan";
                ControlResponse response = await HostSendAsync(action, TimeSpan.FromMinutes(2),
                    new { enabled = EnableOverclockToggle?.IsChecked == true, buses, power, fan });
                // Any deferred OC payload from the reply is shown first, and then host state is
                // refreshed so the UI reflects the result.
                PresentDeferredOc(response.Payload);
                await RequestHostStateRefreshAsync(true);
            }
            catch (Exception exception) { AppendLog(ResidentActionFailure(exception)); }
        }
    }
}
