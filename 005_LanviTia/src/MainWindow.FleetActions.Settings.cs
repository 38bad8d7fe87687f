/*
 * Carries out fleet (remote-control) commands against the main window: applying a cloud OC
 * profile, restarting the mining kernel, setting fans for the whole machine or for chosen cards,
 * renaming the worker, toggling Windows autostart and switching coin, pool, kernel or connection
 * mode. Most methods return an error string, with null meaning success, and tuple variants add a
 * human-readable detail. Long operations capture `_miningReconnectGeneration` (and sometimes the
 * fleet session or the stop request) before awaiting and compare it afterwards, answering
 * "cancelled" or "cloud_oc_next_start" once the client has moved on. Selection commands snapshot
 * the combo boxes and settings, change the UI, read the combos back to confirm, and restore the
 * snapshot when validation or commit fails. Settings changes end in `ApplyConfigChangeAsync`,
 * which either restarts the kernel or defers while the netbar pause is active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace LanviTia
{
    public partial class MainWindow
    {
        private sealed partial class FleetActions : IFleetActions
        {
            /// <summary>远程 apply-oc(云 OC):按服务端重拉画像,核对修订、本机权限与显卡,
            /// 然后重启内核并确认已应用。返回 null = 成功,非 null = 失败原因。</summary>
            public async Task<string> ApplyCloudOcAsync(long revision)
            {
                // The generation and session captured here define "still the same run"; every
                // await below is followed by a `StillCurrent` check, so a reconnect or a session
                // swap mid-apply ends with "cloud_oc_next_start" instead of acting for a stale
                // owner.
                var generation = _w._miningReconnectGeneration;
                var session = _w._fleetSession;
                bool StillCurrent() => generation == _w._miningReconnectGeneration &&
                    ReferenceEquals(session, _w._fleetSession);
                if (!StillCurrent()) return "cloud_oc_next_start";
                // `WaitAsync` bounds the device-id lookup at three seconds; on timeout it throws
                // `TimeoutException` rather than returning null, so that case leaves this method
                // as an exception.
                var deviceId = await _w.ResolveFleetDeviceIdAsync().WaitAsync(TimeSpan.FromSeconds(3));
                if (deviceId == null || !StillCurrent() || !_w.IsCurrentFleetDevice(deviceId))
                    return "cloud_oc_next_start";
                // The profile is re-read from the server instead of trusting the command, and the
                // lambda lets the reader fetch a report token for the candidate device as it goes.
                var (profile, readFailure) = await _w.ReadCloudOcProfileAsync(
                    deviceId, session,
                    async (candidate, cancellationToken) =>
                        await _w.EnsureFleetReportTokenAsync(candidate, cancellationToken));
                if (!StillCurrent() || !_w.IsCurrentFleetDevice(deviceId)) return "cloud_oc_next_start";
                if (profile == null) return readFailure ?? "cloud_oc_read_unavailable";
                // The command names the revision it expects; if the server now holds another one,
                // nothing is applied, so an older command cannot push a newer profile.
                if (profile.Revision != revision) return "cloud_oc_profile_changed";
                // Already at this revision and settled as applied or disabled means there is
                // nothing to do, so repeated commands are reported as successes.
                if (_w._cloudOcRevision == revision &&
                    _w._cloudOcStatus is "applied" or "disabled")
                    return null;
                // Any non-zero core/memory offset or lock on any card counts as real GPU tuning,
                // which additionally needs the advanced OC switch; a profile of all zeros only
                // needs the master switch.
                bool requestsGpuTuning =
                    profile.Gpus.Any(g => g.CoreOffset != 0 || g.MemOffset != 0 ||
                        g.CoreLock != 0 || g.MemLock != 0);
                // Refuse before touching settings when this client may not tune the cards.
                if (profile.Enabled &&
                    (!MainWindow.IsRunningAsAdministrator() || !_w.OcMasterOn() ||
                     _w.SmartOcOn() || _w.ThermalOwnsPowerAndFan() ||
                     (requestsGpuTuning && !_w.OcAdvancedOn())))
                {
                    // The fault is recorded locally and the same code is returned, so the server
                    // sees the reason too.
                    _w.RecordClientFault("cloud-oc-apply",
                        "cloud_oc_runtime_permission_required");
                    return "cloud_oc_runtime_permission_required";
                }
                // A disabled profile while cloud OC is not active leaves nothing to undo, so the
                // change is left for the next start rather than restarting the kernel.
                if (!profile.Enabled && !_w._cloudOcActive)
                    return "cloud_oc_next_start";
                if (profile.Enabled)
                {
                    // `GpuService.Query` runs on the thread pool to keep it off the UI thread; the
                    // generation is re-checked afterwards since the query may be slow.
                    var cards = await Task.Run(GpuService.Query);
                    if (!StillCurrent() || !_w.IsCurrentFleetDevice(deviceId))
                        return "cloud_oc_next_start";
                    // Each target must match exactly one card with a physical UUID; zero matches
                    // (card gone) or two or more (ambiguous) both stop the apply before the kernel
                    // restart.
                    if (profile.Gpus.Any(target => cards.Count(card =>
                            MainWindow.CloudOcTargetMatches(target, card) &&
                            GpuService.IsPhysicalGpuUuid(card.uuid)) != 1))
                    {
                        _w.ReportCloudOcIssue("hardware_mismatch",
                            "A configured GPU could not be identified before restart.",
                            profile);
                        return "cloud_oc_issue_hardware_mismatch";
                    }
                }
                // The profile's policy key is passed through so the flush before the restart can
                // check it belongs to this profile.
                var restartFailure = await RestartKernelAsync(profile.PolicyKey);
                if (restartFailure != null)
                    return restartFailure;
                // Polls every 500 ms for at most 60 rounds (about 30 seconds) while the status
                // still reads "ready", the generation matches and mining runs; it exits early once
                // the status moves on or mining stops.
                var restartedGeneration = _w._miningReconnectGeneration;
                for (var i = 0;
                     i < 60 && _w._cloudOcStatus == "ready" &&
                     restartedGeneration == _w._miningReconnectGeneration && _w._isMining;
                     i++)
                    await Task.Delay(500);
                // The fleet report is kicked whether or not the apply worked, so the server learns
                // the new state at once.
                _w.KickFleetReport();
                // A generation change after the restart, another current device, or a session that
                // no longer owns this device all mean the result belongs to someone else:
                // "cancelled".
                if (restartedGeneration != _w._miningReconnectGeneration ||
                    !_w.IsCurrentFleetDevice(deviceId) ||
                    !MainWindow.CloudOcSessionStillOwnsDevice(session, _w._fleetSession, deviceId))
                    return "cancelled";
                // Success needs mining running, the expected revision and the status that fits the
                // profile: "applied" when enabled, "disabled" when not.
                if (_w._isMining && _w._cloudOcRevision == revision &&
                    _w._cloudOcStatus == (profile.Enabled ? "applied" : "disabled"))
                    return null;
                // A read failure wins; otherwise known runtime statuses are prefixed, so
                // "save_failed" becomes "cloud_oc_runtime_save_failed", and any other status gives
                // "cloud_oc_not_applied".
                var issueReason = _w._cloudOcReadFailure ??
                    (_w._cloudOcStatus is "reset_pending" or "permission_required" or
                        "hardware_changed" or "save_failed" or "partial_failure" or "blocked"
                        ? "cloud_oc_runtime_" + _w._cloudOcStatus
                        : "cloud_oc_not_applied");
                _w.RecordClientFault("cloud-oc-apply", issueReason,
                    "Apply state: " + _w._cloudOcStatus);
                // An issue reported for this same revision is more specific than the status, so it
                // replaces the reason, e.g. code "hardware_changed" yields
                // "cloud_oc_issue_hardware_changed"; an issue from another revision is ignored.
                var observedIssue = _w._cloudOcIssue;
                return observedIssue != null && observedIssue.revision == revision
                    ? "cloud_oc_issue_" + observedIssue.code
                    : issueReason;
            }

            /// <summary>
            /// Plain restart for commands without a cloud OC profile: the expected policy key is
            /// null.
            /// </summary>
            public Task<string> RestartKernelAsync() => RestartKernelAsync(null);

            private async Task<string> RestartKernelAsync(string expectedCloudOcPolicyKey)
            {
                // 网吧让位暂停中不重启内核。
                if (_w.IsSilentPauseActive())
                    return "paused: 网吧让位暂停中(客人在用电脑),未重启内核;恢复挖矿时会用最新配置";
                // The generation is read after `StopMining`, so the wait predicate matches the
                // stopped state and any later reconnect or start by someone else makes it false.
                _w.StopMining();
                var stoppedGeneration = _w._miningReconnectGeneration;
                // The predicate must hold (same generation, not mining, not starting) for the
                // flush and then the start to run; the last argument is the answer used for the
                // cancelled case.
                return await FleetMiningConfiguration.WaitAndStartAsync(
                    () => _w._miningReconnectGeneration == stoppedGeneration &&
                          !_w._isMining && !_w._startingMining,
                    async () => await _w.CompleteCloudOcFlushAsync(expectedCloudOcPolicyKey),
                    async () => await StartAsync(expectedCloudOcPolicyKey),
                    // cancelled: 等待期间客户端已不归当前 generation 所有。
                    "cancelled");
            }

            /// <summary>设置写成功后的内核去向:按 FleetConfigRules 决定重启内核,
            /// 或在网吧让位暂停中只记日志、留待恢复挖矿时生效。</summary>
            private async Task<string> ApplyConfigChangeAsync()
            {
                // The decision is made from the pause state and whether mining runs right now, by
                // the rules in `FleetConfigRules`.
                var config = FleetConfigRules.AfterConfigChange(
                    _w.IsSilentPauseActive(), IsMining);
                switch (config)
                {
                    // The restart result (error or null) is the command's result.
                    case FleetApplyAction.Restart:
                        return await RestartKernelAsync();
                    // Deferred changes only log; the settings are already saved and are picked up
                    // when mining resumes.
                    case FleetApplyAction.DeferWhilePaused:
                        _w.AppendLog(_w.Txt("Fleet: netbar pause in progress; the new settings take effect when mining resumes.", "群控:网吧让位暂停中,新设置在恢复挖矿时生效(不打断客人)。"));
                        break;
                }
                // Any other action, and the deferred case, report success without touching the
                // kernel.
                return null;
            }

            /// <summary>本机恢复操作正待确认时是否阻断电压/风扇/频率类改动。</summary>
            private bool HardwareRecoveryPending =>
                _w.NetbarHardwareResetPending || _w._ocDefaultResetPending ||
                (!_w._cloudOcActive && _w._settings?.CloudOcRecovery != null);

            /// <summary>
            /// Runtime facts are fetched fresh on each call, so `HardwarePauseError` reflects the
            /// state at the moment it is read, not when the object was built.
            /// </summary>
            private ControlRuntimeFacts RuntimeFacts() => _w.CurrentRuntimeFacts();
            private string HardwarePauseError => RuntimeFacts().HardwareActionError(false);

            /// <summary>一条命令的两种形态:buses == null → 整机;
            /// 否则只动这些总线号的卡。</summary>
            public async Task<(string? Error, string Detail)> SetFanAsync(IReadOnlyList<int> buses, string fan)
            {
                // The general hardware pause check comes first, then cloud OC ownership: while
                // cloud OC holds the parameters, local fan edits are refused.
                var pauseError = HardwarePauseError;
                if (pauseError != null) return (pauseError, "");
                if (_w.SyncCloudOcHardwareOwnership()) return ("云 OC 正在管理参数，请在群控中修改云配置", "");
                // Besides the generation, the user's stop request is captured; a user start or
                // stop during the apply makes the result "cancelled".
                var generation = _w._miningReconnectGeneration;
                var wasStopped = _w._userRequestedStop;
                bool StillCurrent() =>
                    generation == _w._miningReconnectGeneration && _w._userRequestedStop == wasStopped;
                // Any non-null bus list, an empty one included, goes down the per-card path.
                if (buses != null)
                    return await SetFanPerGpuAsync(buses, fan, StillCurrent);
                // 本机是逐卡模式,整机 fan= 改不动本机 — 拒绝,不静默
                if (_w.IsPerGpuPowerMode())
                    return ("per-gpu mode: 本机的风扇是逐卡设的,请按卡下发(buses),或先用「手动功耗风扇设置」切回一键", "");
                // "auto" is matched case-insensitively, so "AUTO" and "Auto" also hand the fan
                // back to automatic control.
                if (fan.Equals("auto", StringComparison.OrdinalIgnoreCase))
                {
                    var err = await SetFanAllAutoAsync();
                    return StillCurrent() ? (err, err == null ? "风扇:整机交还自动" : "") : ("cancelled", "");
                }
                // Only plain integers from 1 to 100 in invariant culture are accepted; "0", "101"
                // and "50%" are rejected.
                if (!int.TryParse(fan, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pct) || pct is < 1 or > 100)
                    return ("bad params: 风扇必须是 1-100 或 auto", "");
                // The detail reports the combo entry actually chosen, which may differ from the
                // requested percent; see `NearestFanChoice`.
                var status = await SetFanAllAsync(pct);
                return StillCurrent() ? (status, status == null ? "风扇:整机 " + NearestFanChoice(pct) : "") : ("cancelled", "");
            }

            /// <summary>整机风扇恢复自动:与 SetFanAllAsync 的手动档对称。</summary>
            private async Task<string> SetFanAllAutoAsync()
            {
                // `FleetGuards.HardwareBlocked` gets the overclock state and the two flags used
                // for fan actions; any message it returns is the command's error.
                var pauseError = FleetGuards.HardwareBlocked(OverclockOn, true, false);
                if (pauseError != null) return pauseError;
                if (_w.ThermalOwnsPowerAndFan())
                    return "thermal link: 风扇由「自动温度功耗联动」接管,先把联动切回手动";
                // The fan is changed through the UI combo and then saved from the UI, so settings
                // and controls stay in step before the fan is applied.
                _w.SelectComboText(_w.PerformanceFanBox, "auto");
                _w.SaveSettingsFromUi(false);
                if (!(await _w.ApplyFanSettingOutcomeAsync()).Applied) return "fan not applied";
                _w.AppendLog(_w.Txt("Fleet: fan set to auto.", "群控:风扇已交还自动。"));
                return null;
            }

            /// <summary>逐卡设风扇:只动 buses 指定的卡,其它卡沿用整机那一档。</summary>
            private async Task<(string Status, string Changed)> SetFanPerGpuAsync(
                IReadOnlyList<int> buses, string fan,
                Func<bool> shouldContinue = null)
            {
                // Same guards as the whole-machine paths, repeated because this method is reached
                // directly from `SetFanAsync`.
                var pauseError = FleetGuards.HardwareBlocked(
                    OverclockOn, true, false);
                if (pauseError != null) return (pauseError, "");
                if (_w.ThermalOwnsPowerAndFan())
                    return ("thermal link: 风扇由「自动温度功耗联动」接管,先把联动切回手动", "");
                // Rows are loaded on demand when the list is empty; the await is why
                // `shouldContinue` is checked right after.
                if (_w._gpuTuningRows.Count == 0)
                    await _w.RefreshGpuTuningAsync();
                if (shouldContinue != null && !shouldContinue())
                    return ("cancelled", "");
                // A set removes duplicate bus numbers; every requested bus must match at least one
                // row, otherwise the missing ones are listed and nothing changes.
                var want = new HashSet<int>(buses);
                var rows = _w._gpuTuningRows.Where(r => want.Contains(OcHelperClient.BusFromPciId(r.BusId))).ToList();
                var unmatched = want.Where(b => !_w._gpuTuningRows.Any(r => OcHelperClient.BusFromPciId(r.BusId) == b)).ToList();
                if (unmatched.Count > 0)
                    return ("no gpu: 本机找不到总线号 " + string.Join("、", unmatched) + " 的显卡(插槽变了?)", "");
                // Any row whose bus number cannot be read blocks the whole command, even if that
                // row was not targeted, since every card's fan choice is rewritten below.
                var unread = _w._gpuTuningRows.Where(r => OcHelperClient.BusFromPciId(r.BusId) < 0)
                    .Select(r => r.Index.ToString(CultureInfo.InvariantCulture)).ToList();
                if (unread.Count > 0)
                    return ("no bus: GPU " + string.Join("、", unread) + " 读不到 PCI 总线号,这台机器没法逐卡设风扇", "");
                // Cards without their own choice inherit the saved whole-machine fan speed, or
                // "auto" when none is saved.
                var baseline = string.IsNullOrWhiteSpace(_w._settings.FanSpeed) ? "auto" : _w._settings.FanSpeed;
                // The flag marks the row writes as programmatic and is put back in `finally`, so
                // an exception while writing rows cannot leave it set.
                var wasProgrammatic = _w._perGpuProgrammatic;
                _w._perGpuProgrammatic = true;
                try
                {
                    foreach (var row in _w._gpuTuningRows)
                    {
                        // Targeted rows take the new value; others keep their choice and are only
                        // filled in when empty.
                        if (rows.Contains(row)) row.FanChoice = fan;
                        else if (string.IsNullOrEmpty(row.FanChoice)) row.FanChoice = baseline;
                    }
                }
                finally { _w._perGpuProgrammatic = wasProgrammatic; }
                // Per-card fan values only take effect in per-GPU power mode, so the mode is
                // switched and synced to the UI first.
                if (_w._settings.ManualPowerMode != ManualPowerModePerGpu)
                {
                    _w._settings.ManualPowerMode = MainWindow.ManualPowerModePerGpu;
                    _w.SyncManualPowerModeFromSettings();
                }
                _w.SaveSettingsFromUi(false);
                _w.RefreshManualPowerModeUi();
                var applied = await _w.ApplyFanSettingAsync();
                // Cards are listed by their GPU index, not by the bus numbers the command used.
                var idxList = string.Join("、", rows.Select(r => r.Index.ToString(CultureInfo.InvariantCulture)));
                var pctText = fan.Equals("auto", StringComparison.OrdinalIgnoreCase) ? "自动" : fan + "%";
                // A cancellation noticed after the apply is reported the same way as a driver
                // refusal.
                if (!applied || (shouldContinue != null && !shouldContinue()))
                    return ("fan not applied: 驱动没接受逐卡风扇,已退回整机转速", "");
                _w.AppendLog(_w.Txt($"Fleet: fan of GPU {idxList} set to {pctText}.", $"群控:GPU {idxList} 的风扇已设为 {pctText}。"));
                return (null, "GPU " + idxList + ":风扇 " + pctText);
            }

            private async Task<string> SetFanAllAsync(int percent)
            {
                var pauseError = FleetGuards.HardwareBlocked(OverclockOn, true, false);
                if (pauseError != null) return pauseError;
                if (_w.ThermalOwnsPowerAndFan())
                    return "thermal link: 风扇由「自动温度功耗联动」接管,先把联动切回手动";
                // A number that is not in the combo is snapped to the nearest entry, e.g. 63 with
                // entries 30/50/70 becomes the 70 entry.
                var wanted = NearestFanChoice(percent);
                _w.SelectComboText(_w.PerformanceFanBox, wanted);
                _w.SaveSettingsFromUi(false);
                if (!(await _w.ApplyFanSettingOutcomeAsync()).Applied) return "fan not applied";
                _w.AppendLog(_w.Txt("Fleet: fan set to " + wanted + ".", "群控:风扇已设为 " + wanted + "。"));
                return null;
            }

            /// <summary>把数字 PWM 百分比对齐到下拉最近的一档;下拉里没有数字档时原样返回百分比。</summary>
            private string NearestFanChoice(int percent)
            {
                // Every entry's key (Tag, else Content, else the item) has its digits extracted
                // and parsed; entries without digits such as "auto" are skipped.
                var wanted = "";
                var best = int.MaxValue;
                foreach (var item in _w.PerformanceFanBox.Items)
                {
                    var tag = (item is ComboBoxItem cb ? (cb.Tag ?? cb.Content) : item)?.ToString();
                    // The strict `<` keeps the earlier entry on a tie: with "50%" before "70%", 60
                    // picks "50%".
                    if (int.TryParse(new string((tag ?? "").Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                        && Math.Abs(v - percent) < best)
                    {
                        best = Math.Abs(v - percent);
                        wanted = tag ?? "";
                    }
                }
                // With no numeric entry the raw percent is returned as text, e.g. "60".
                return wanted.Length > 0 ? wanted : percent.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>rename-worker 改矿机名:写编辑框并保存设置,再交给 ApplyConfigChangeAsync 决定内核去向。</summary>
            public async Task<string> RenameAsync(string worker)
            {
                // The name goes through the edit box and `SaveSettingsFromUi`, so it is saved by
                // the same path as a manual edit.
                _w.WorkerBox.Text = worker;
                _w.SaveSettingsFromUi(false);
                _w.AppendLog(_w.Txt("Fleet: worker renamed to " + worker + ".", "群控:矿机名已改为 " + worker + "。"));
                return await ApplyConfigChangeAsync();
            }


            /// <summary>开机启动:不走改设置 + 重启内核(开机启动是 Windows 登录层的事,不是挖矿参数)。
            /// 写/删 HKCU ...\Run 下的一条值,失败时回滚。</summary>
            public Task<string> SetAutostartAsync(bool enabled)
            {
                // The candidate settings come from the current UI with only `AutoStart` changed;
                // they become `_settings` only after the commit succeeds.
                var candidate = _w.ReadSettingsFromUi();
                candidate.AutoStart = enabled;
                var synchronized = true;
                // The Run key is opened writable, or created if missing, and disposed when the
                // method returns.
                using var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Run", true)
                    ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                        @"Software\Microsoft\Windows\CurrentVersion\Run", true);
                var entry = ClientProfile.AutostartName;
                // The old value is read without expanding environment names and its kind is kept,
                // so a rollback writes back the exact raw value and type; Unknown stands for "no
                // value".
                var previous = rk.GetValue(entry, null,
                    Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                var previousKind = previous == null
                    ? Microsoft.Win32.RegistryValueKind.Unknown
                    : rk.GetValueKind(entry);
                // Three steps go to `FleetAutostartChange.Commit`: write the registry, persist the
                // settings, and a rollback; a false result means the change did not hold.
                if (!FleetAutostartChange.Commit(
                    () =>
                    {
                        // The command line is the quoted launcher path plus "--startup"; when
                        // disabling, the value is deleted, and deleting an absent value does not
                        // throw.
                        var expected = enabled
                            ? "\"" + ResolveLauncherPath() + "\" --startup"
                            : null;
                        if (expected == null) rk.DeleteValue(entry, false);
                        else rk.SetValue(entry, expected);
                        // The value is read back and compared; a mismatch throws, which the commit
                        // treats as a failed step.
                        if (!Equals(rk.GetValue(entry, null,
                            Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames), expected))
                            throw new InvalidOperationException("Windows startup setting was not applied");
                    },
                    () => synchronized = PersistAuthoritativeSettings(candidate,
                        SettingsPath(), LocalSettingsPath(), null, null, false),
                    () =>
                    {
                        // Rollback leaves the key alone when it already holds the old value;
                        // otherwise it deletes or rewrites it with its original kind.
                        if (Equals(rk.GetValue(entry, null,
                            Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames), previous))
                            return;
                        if (previous == null) rk.DeleteValue(entry, false);
                        else rk.SetValue(entry, previous, previousKind);
                    }))
                    return Task.FromResult("startup_setting_not_applied");
                // `_loading` is raised while the checkbox is set, and restored in `finally`, so
                // the checkbox change is marked as a load rather than a user edit.
                var wasLoading = _w._loading;
                _w._loading = true;
                try
                {
                    _w.AutostartCheck.IsChecked = enabled;
                    _w._settings = candidate;
                }
                finally
                {
                    _w._loading = wasLoading;
                }
                _w.AppendLog(enabled
                    ? _w.Txt("Start with Windows enabled.", "开机启动已开启")
                    : _w.Txt("Start with Windows disabled.", "开机启动已关闭"));
                // Whether the settings were also persisted decides the notice kept in
                // `_settingsCommitNotice`; the registry change stands either way.
                _settingsCommitNotice = _w.ReportSettingsBackupPending(synchronized);
                _w.KickFleetReport();
                return Task.FromResult((string)null);
            }

            /// <summary>只在开关状态与下发值不同时翻转「驱动崩溃自动重启」勾选。</summary>
            public Task<string> SetFaultRestartAsync(bool enabled)
            {
                // `IsChecked` is a nullable bool, so an indeterminate box (null) differs from both
                // values and is always set.
                if (_w.AutoRebootOnDriverCrashCheck.IsChecked != enabled)
                    _w.AutoRebootOnDriverCrashCheck.IsChecked = enabled;
                return Task.FromResult((string)null);
            }

            public Task<(string? Error, string Detail)> ShowNoticeAsync(string commandId, string preset, string text)
                => Task.FromResult(_w.ShowOperatorNotice(commandId, preset, text));
            /// <summary>
            /// Only the checkbox and saved settings change; the kernel is not restarted.
            /// </summary>
            public Task<string> SetAutomineAsync(bool enabled)
            {
                _w.AutoMineCheck.IsChecked = enabled;
                _w.SaveSettingsFromUi(false);
                return Task.FromResult((string)null);
            }

            /// <summary>比较名字时忽略大小写与两端空白:
            /// 服务端发来的值可能与本机 Text 的大小写/空白不同,不能当成"和当前一样"跳过切换。</summary>
            private static bool Same(string a, string b)
                => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

            /// <summary>这个名字在本机的币种下拉里存在吗 — 直接读 Items,不碰 SelectedItem。</summary>
            private bool CoinKnown(string coin)
            {
                // For each entry the Tag, else the Content, else the item itself is compared;
                // blank entries never match.
                foreach (var item in _w.CoinBox.Items)
                {
                    var entry = (item is ComboBoxItem cb ? cb.Tag ?? cb.Content : item)?.ToString();
                    if (!string.IsNullOrWhiteSpace(entry) && Same(entry, coin))
                        return true;
                }
                return false;
            }

            /// <summary>下拉**确实**停在 wanted 上 — 读回比较。</summary>
            private static bool Selected(ComboBox combo, string wanted)
            {
                // 没有项被选中:清空编辑框,视为本轮切换无效。
                if (combo.SelectedItem == null)
                {
                    // Clearing the text keeps a rejected value from lingering in an editable
                    // combo.
                    combo.Text = "";
                    return false;
                }
                var selected = combo.SelectedItem;
                // The display Content and the key (Tag, falling back to Content) are both
                // accepted, so an item whose Tag is an id and whose Content is a label matches
                // either one.
                var entry = (selected is ComboBoxItem sel
                        ? ((ContentControl)sel).Content
                        : selected)?.ToString()
                    ?? "";
                var key = (selected is ComboBoxItem cbi ? (cbi.Tag ?? cbi.Content) : selected)?.ToString() ?? "";
                return Same(key, wanted) || Same(entry, wanted);
            }

            /// <summary>
            /// A name found in `_allPools` is taken as a pool profile id; any other name is tried
            /// as a pool family.
            /// </summary>
            private string SelectPool(string pool)
            {
                if (_w._allPools.TryGetValue(pool, out var entry))
                {
                    // 档先挂到它的家族下,再选档本身。
                    _w.SelectComboText(_w.PoolFamilyBox, entry.PoolFamily);
                    // The family is selected first because the pool list shown depends on it; the
                    // read-back then confirms the profile is offered for the current coin and
                    // kernel.
                    _w.SelectComboText(_w.PoolBox, pool);
                    return Selected(_w.PoolBox, pool)
                        ? null
                        : "unknown pool: 本机当前币种/内核下没有档案 " + pool;
                }
                _w.SelectComboText(_w.PoolFamilyBox, pool);
                return Selected(_w.PoolFamilyBox, pool)
                    ? null
                    : "unknown pool: 本机没有矿池 " + pool + "(既不是家族名也不是档案 id)";
            }

            /// <summary>一次切换前抓住 UI 该停回去的位置。</summary>
            private sealed record SelectionSnapshot(
                string Coin, string Family, string Pool, string Miner, string Version,
                string Wallet, bool? WalletLocked, Settings Settings, Dictionary<string, string> Wallets, bool WasStarting);

            /// <summary>选内核(及可选的版本);校验的是下拉本身。</summary>
            private string SelectKernel(string kernel, string version)
            {
                _w.SelectComboText(_w.MinerBox, kernel);
                if (!Selected(_w.MinerBox, kernel))
                    return "unknown kernel: 当前矿池不支持内核 " + kernel;
                if (version != null)
                {
                    // The version is only set and checked when given; null keeps whatever version
                    // the combo ends up on.
                    _w.SelectComboText(_w.SrbVersionBox, version);
                    if (!Selected(_w.SrbVersionBox, version))
                        return $"unknown version: 内核 {kernel} 没有版本 {version}(本机缓存的版本列表里没有)";
                }
                return null;
            }

            /// <summary>
            /// The settings are deep-copied by a JSON round trip and the wallet map is copied
            /// case-insensitively, so later changes to the live objects do not alter the snapshot.
            /// </summary>
            private SelectionSnapshot TakeSelection() => new(
                _w.ComboValue(_w.CoinBox, ""),
                _w.ComboValue(_w.PoolFamilyBox, ""),
                _w.ComboValue(_w.PoolBox, ""),
                _w.ComboValue(_w.MinerBox, ""),
                _w.ComboValue(_w.SrbVersionBox, ""),
                _w.WalletBox.Text ?? "",
                _w.WalletLockToggle?.IsChecked,
                JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(_w._settings)),
                new Dictionary<string, string>(_w._walletByCoin, StringComparer.OrdinalIgnoreCase),
                _w._startingMining);

            /// <summary>
            /// Combos are restored in dependency order (coin, family, pool, kernel, version) so
            /// each list is refilled before its value is chosen.
            /// </summary>
            private void RestoreSelection(SelectionSnapshot s)
            {
                // A combo is reselected only when it differs (same case-insensitive trimmed
                // comparison as elsewhere), avoiding needless change events.
                void Back(ComboBox box, string value)
                {
                    if (!Same(_w.ComboValue(box, ""), value))
                        _w.SelectComboText(box, value);
                }
                Back(_w.CoinBox, s.Coin);
                Back(_w.PoolFamilyBox, s.Family);
                Back(_w.PoolBox, s.Pool);
                Back(_w.MinerBox, s.Miner);
                Back(_w.SrbVersionBox, s.Version);
                if (!string.Equals(_w.WalletBox.Text ?? "", s.Wallet, StringComparison.Ordinal))
                    _w.WalletBox.Text = s.Wallet;
                // A changed lock state is applied through `ApplyWalletLock`, not just the toggle.
                if (_w.WalletLockToggle != null && _w.WalletLockToggle.IsChecked != s.WalletLocked)
                {
                    _w.WalletLockToggle.IsChecked = s.WalletLocked;
                    _w.ApplyWalletLock();
                }
                _w._settings = s.Settings;
                // The wallet map is cleared and refilled in place, keeping the same dictionary
                // instance and its comparer.
                _w._walletByCoin.Clear();
                foreach (var kvp in s.Wallets)
                    _w._walletByCoin[kvp.Key] = kvp.Value;
                // Stopping the save timer after the UI writes keeps the restored state from being
                // saved as a new change.
                _w._saveTimer.Stop();
                // 证实还原过了:读回比较。
                var now = TakeSelection();
                if (!Same(now.Coin, s.Coin) || !Same(now.Family, s.Family) ||
                    !Same(now.Pool, s.Pool) || !Same(now.Miner, s.Miner) ||
                    !Same(now.Version, s.Version))
                {
                    _w._saveTimer.Stop();
                    _w.AppendLog(_w.Txt("Fleet: could not fully restore the previous pool/kernel selection; settings were not saved.", "群控:没能把矿池/内核下拉完全还原,本次没有保存任何设置。"));
                }
            }

            private async Task<string> CommitSelectionAsync(SelectionSnapshot before, string whatEn, string what)
            {
                // The coin, pool family and wallet now on screen are validated first; a failure
                // restores the snapshot, so nothing is persisted.
                var selectionError = FleetConfigRules.CheckSelection(
                    _w.CurrentSelectedCoin(), _w.CurrentPoolFamilyForWallet(), _w.WalletBox.Text,
                    false);
                if (selectionError != null)
                {
                    RestoreSelection(before);
                    return selectionError;
                }
                // `candidate` is filled by the capture step and read by the persist step, which
                // relies on `CommitAsync` calling them in that order.
                Settings candidate = null;
                try
                {
                    return await FleetMiningConfiguration.CommitAsync(
                        () =>
                        {
                            // The timer is stopped before reading the UI so a pending timed save
                            // cannot write the same change in parallel.
                            _w._saveTimer.Stop();
                            candidate = _w.ReadSettingsFromUi();
                        },
                        () =>
                        {
                            // The settings are persisted first and become `_settings` only once
                            // that call returns.
                            PersistMiningSettings(candidate);
                            _w._settings = candidate;
                        },
                        () => RestoreSelection(before),
                        async () =>
                        {
                            _w.AppendLog(_w.Txt("Fleet: " + whatEn + ".", "群控:" + what + "。"));
                            // A switch made while the kernel was starting goes through
                            // `ApplyCommittedMiningConfigAsync(true)` instead of the
                            // restart-or-defer path.
                            if (before.WasStarting)
                                return await ApplyCommittedMiningConfigAsync(true);
                            return await ApplyConfigChangeAsync();
                        },
                        () => _w.KickFleetReport());
                }
                finally { _w._saveTimer.Stop(); }
            }

            public async Task<string> SwitchConnectionModeAsync(string mode, string node)
            {
                // Mode and optional node become a config patch, so this command uses the same
                // mining-config path as other patches.
                var values = new Dictionary<string, string> { ["mode"] = mode };
                if (node != null) values["node"] = node;
                return await ConfigureMiningAsync(new FleetMiningConfigPatch(values));
            }

            public async Task<string> SwitchPoolAsync(string pool, string kernel)
            {
                var before = TakeSelection();
                // `??` runs the kernel step only after the pool was selected without error; the
                // version stays unspecified.
                var selectionError = SelectPool(pool) ?? (kernel != null ? SelectKernel(kernel, null) : null);
                if (selectionError != null)
                {
                    // 不可执行 = 无副作用:进程内还原。
                    RestoreSelection(before);
                    return selectionError;
                }
                return await CommitSelectionAsync(before,
                    "pool → " + pool + (kernel != null ? ", miner → " + kernel : ""),
                    "矿池 → " + pool + (kernel != null ? ",内核 → " + kernel : ""));
            }

            public async Task<string> SwitchCoinAsync(string coin, string pool, string kernel)
            {
                var before = TakeSelection();
                _w.SelectComboText(_w.CoinBox, coin);
                // A coin missing from the combo is caught by reading the selection back, not by
                // checking the list beforehand.
                var selectionError = Selected(_w.CoinBox, coin)
                    ? null
                    : "unknown coin: 本机池表里没有币种 " + coin;
                // Each step runs only while there is no selection error. Coin goes first because the
                // pool and kernel lists depend on it.
                selectionError ??= pool != null ? SelectPool(pool) : null;
                selectionError ??= kernel != null ? SelectKernel(kernel, null) : null;
                if (selectionError != null)
                {
                    // 同 SwitchPool,进程内还原。
                    RestoreSelection(before);
                    return selectionError;
                }
                return await CommitSelectionAsync(before,
                    "coin → " + coin, "币种 → " + coin);
            }
        }
    }
}
