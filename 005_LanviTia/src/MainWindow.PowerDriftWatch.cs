/*
 * Re-applies GPU power limits that have drifted from their targets. The watchdog first snapshots
 * the reconnect generation and stop flag and gives up once either changes. It also skips the run
 * when thermal control or smart OC owns the hardware, or when a run is already active. Otherwise,
 * while holding the fan-apply lock, it compares each enabled power-limit row's target watts with
 * the freshly queried limit and re-applies the rows GpuPower.DriftNeedsReapply flags. Failures are
 * logged, and management-lost notices appear once per GPU until a success clears them.
 */
using System;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Torvovo.ControlProtocol;
using Forms = System.Windows.Forms;
using WpfMessageBox = System.Windows.MessageBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace LanviTia;

public partial class MainWindow
{
    private async Task RunGpuPowerDriftWatchdogAsync()
    {
        SyncCloudOcHardwareOwnership();
        // Alive() turns false once _miningReconnectGeneration or _userRequestedStop differs from
        // this snapshot, and it is rechecked after each await.
        var generation = _miningReconnectGeneration;
        var stopped = _userRequestedStop;
        bool Alive() => generation == _miningReconnectGeneration && stopped == _userRequestedStop;
        if (!Alive() || !NetbarOcLink.PowerWatchShouldRun(EnableOverclockToggle?.IsChecked == true, NetbarYieldedNow()))
        {
            return;
        }

        if (ThermalOwnsPowerAndFan()) return;
        // The fan setting is applied before the smart OC and busy checks, so it still runs when
        // the power pass is skipped.
        ApplyFanSetting();
        if (SmartOcOn() || _gpuDriftBusy) return;
        // This flag blocks overlapping runs, and the outer finally clears it on every exit past
        // this point.
        _gpuDriftBusy = true;
        try
        {
            // Cold restart: list empty + mining active — force a one-shot refresh so the
            // watchdog has data to work with.
            if (_gpuTuningRows.Count == 0 && _isMining && !_driftColdLoaded)
            {
                // The flag is set before refreshing, so a refresh that still yields no rows is not
                // retried unless the flag is cleared.
                _driftColdLoaded = true;
                await RefreshGpuTuningAsync();
            }

            if (!Alive()) return;
            var enabled = _gpuTuningRows
                .Where(row => row.Enabled && row.SupportsPowerLimit)
                .ToList();
            // Rows whose resolved target is 0 W or less are dropped; if none remain, nothing is
            // queried or applied.
            var actionable = enabled
                .Where(row => GpuPower.ResolveTargetWatts(row.TargetPercent, row.DefaultPowerW, row.MinPowerW) > 0)
                .ToList();
            if (actionable.Count == 0)
            {
                return;
            }

            if (!IsRunningAsAdministrator())
            {
                // The admin warning is logged at most once every 30 minutes, but the run returns
                // every time.
                if (DateTime.UtcNow - _lastDriftAdminLogUtc >= TimeSpan.FromMinutes(30))
                {
                    _lastDriftAdminLogUtc = DateTime.UtcNow;
                    AppendLog(Txt(
                        "Power drift watchdog: administrator required to re-apply GPU power limit; skipping.",
                        "功耗漂移看护：重新应用显卡功耗上限需要管理员权限；本次跳过。"));
                }
                return;
            }

            var currentRows = await Task.Run(QueryGpuTuningRows);
            // A duplicate Index throws here, which ends the run through the outer catch and its
            // log.
            var currentByIndex = currentRows.ToDictionary(row => row.Index);
            if (!Alive()) return;

            await _fanApplyLock.WaitAsync();
            try
            {
                foreach (var row in actionable)
                {
                    if (!Alive()) break;
                    var desiredW = GpuPower.ResolveTargetWatts(row.TargetPercent, row.DefaultPowerW, row.MinPowerW);
                    // A GPU missing from the fresh query counts as 0 W, e.g. desired 250 W against
                    // current 0 W, and the drift check decides whether to apply.
                    var currentW = currentByIndex.TryGetValue(row.Index, out var cur) ? cur.CurrentLimitW : 0d;
                    if (!GpuPower.DriftNeedsReapply(desiredW, currentW, 5d)) continue;

                    var result = await Task.Run(() => ApplyGpuTuningRow(row));
                    // A null result or a lost Alive() stops processing of the remaining rows.
                    if (result is null || !Alive()) break;
                    if (result.ExitCode == 0)
                    {
                        _gpuMgmtLostNotified.Remove(row.Index);
                        // When current was 0 W the re-apply succeeds silently; only a measured
                        // drift is logged.
                        if (currentW > 0)
                        {
                            AppendLog(Txt(
                                $"Power drift watchdog: GPU{row.Index} drifted {currentW:0} W -> re-applied {desiredW:0} W.",
                                $"功耗漂移看护：GPU{row.Index} 已漂移到 {currentW:0} W，已重新应用 {desiredW:0} W。"));
                        }
                    }
                    else
                    {
                        var error = FirstNonEmptyLine(result.Error, result.Output);
                        if (IsGpuManagementLost(error))
                        {
                            // HashSet.Add returns false for a GPU already notified, so the message
                            // repeats only after a success has removed it.
                            if (!_gpuMgmtLostNotified.Add(row.Index)) continue;
                            AppendLog(GpuManagementLostText(row.Index, IsZh));
                        }
                        else
                        {
                            AppendLog(Txt(
                                $"Power drift watchdog: GPU{row.Index} re-apply failed. {error}",
                                $"功耗漂移看护：GPU{row.Index} 重新应用失败。{error}"));
                        }
                    }
                }
            }
            finally
            {
                _fanApplyLock.Release();
            }
        }
        catch (Exception ex)
        {
            AppendLog(FailUi("Power drift watchdog error", "功耗漂移看护异常", ex));
        }
        finally
        {
            _gpuDriftBusy = false;
        }
    }

}
