/*
 * Undoes cloud overclock power and fan changes using a recovery journal saved in settings, and
 * drives the custom miner kernel import and custom pool node controls. The restore path reads
 * _settings.CloudOcRecovery, resets power caps and fans for each journal target under
 * _fanApplyLock, then, holding _ocGate and _fanApplyLock, puts back the local OC settings, clears
 * the journal and persists. Most failed checks keep the journal and set _cloudOcStatus to
 * "reset_pending" so the reset can be retried. The kernel handlers share
 * CustomKernelChoiceAllowed, the _customKernelImportBusy flag and CommitCustomKernelChoice, and
 * call RefreshCustomKernelUi after each change. Custom pool nodes from settings are merged into
 * the pool map as NodeOnly profiles copied from a standard profile with the same coin and pool
 * family.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Media = System.Windows.Media;

namespace LanviTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns early at many checkpoints; the journal stays in settings until every step
        /// succeeds. A return caused by a change of the selected occupation session leaves
        /// _cloudOcStatus untouched, while other refusals mark it "reset_pending".
        /// </summary>
        private async Task RestoreCloudOcDefaultsCoreAsync(bool allowWhileMining, bool beforeCloudClocks)
        {
            CloudOcRecoveryRecord? journal = _settings.CloudOcRecovery;
            if (journal == null) { return; }
            // A journal of kind ResetPending is not retried here; it only reports the pending
            // state.
            if (journal.RecoveryKind == CloudOcRecoveryKind.ResetPending) { _cloudOcStatus = "reset_pending"; return; }
            // A PowerFanOnly journal skips clock marker reconciliation and the restore of local
            // clock settings. Skipping clocks also lets the reset run while mining.
            beforeCloudClocks |= journal.RecoveryKind == CloudOcRecoveryKind.PowerFanOnly;
            allowWhileMining |= beforeCloudClocks;
            // BlockCloudOcRevision is called before any hardware step, and only when the journal
            // requires a block. Its result is checked just before the journal is cleared, so a
            // failed block leaves the journal in place.
            bool blockSaved = !journal.BlockRequired || BlockCloudOcRevision(journal.PolicyKey);
            // Cloud OC is marked inactive up front, even if a later step returns early.
            _cloudOcActive = false;
            // Clock markers are reconciled only if clocks are in scope and at least one target is
            // no longer active.
            if (!beforeCloudClocks && journal.Targets.Any(p => !p.Active)) { await ReconcileDefaultCloudClockMarkersAsync(journal, allowWhileMining); }
            // The session is checked again after each await, because it may have changed while the
            // code was suspended.
            if (!SelectedNetbarOccupationSessionIsCurrent()) { return; }
            if (_isMining && !allowWhileMining) { _cloudOcStatus = "reset_pending"; return; }
            // Only version 1 journals that record both attempted power buses and attempted fan
            // buses can be replayed. Any other journal is left pending.
            if (journal.PowerFanJournalVersion != 1 || journal.PowerAttemptedBuses == null || journal.FanAttemptedBuses == null) { _cloudOcStatus = "reset_pending"; return; }
            // Power and fan are not touched while thermal control owns them or is busy.
            if (ThermalOwnsPowerAndFan() || _thermalBusy) { _cloudOcStatus = "reset_pending"; return; }
            // A single GPU snapshot, queried off the UI thread, is used for matching by name and
            // by UUID for every target.
            var rows = await Task.Run(GpuService.Query);
            bool ok = true;
            if (!SelectedNetbarOccupationSessionIsCurrent()) { return; }
            // _fanApplyLock serializes these writes with other fan and power writers. The finally
            // block releases it on every return inside the loop.
            await _fanApplyLock.WaitAsync();
            try
            {
                foreach (CloudOcGpu p in journal.Targets)
                {
                    if (!SelectedNetbarOccupationSessionIsCurrent() || (_isMining && !allowWhileMining)) { return; }
                    if (ThermalOwnsPowerAndFan() || _thermalBusy) { _cloudOcStatus = "reset_pending"; return; }
                    var power = journal.PowerFanResetFor(p.Bus);
                    bool resetPower = power.resetPower, resetFan = power.resetFan;
                    if (!resetPower && !resetFan) { continue; }
                    if (resetPower)
                    {
                        try
                        {
                            // The UUID recorded in the journal for this bus takes priority, then
                            // the unique UUID known at the recorded bus.
                            string? uuid = journal.TargetUuids?.GetValueOrDefault(p.Bus) ?? _netbarPowerTargets.UniqueUuidAtRecordedBus(p.Bus);
                            if (uuid == null)
                            {
                                // Taking two matches is enough to detect ambiguity: the name is
                                // accepted only when exactly one GPU has it, compared
                                // case-insensitively. Two identical cards give no UUID, so the
                                // power reset fails for that target.
                                GpuService.GpuRow[] candidates = rows.Where(g => g.name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
                                if (candidates.Length == 1 && candidates[0].name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) { uuid = candidates[0].uuid; }
                            }
                            // The setter callback writes candidate.cap when dpm is 0 and
                            // candidate.capMax otherwise. RestorePowerAsync also receives the
                            // session check and a fresh GPU query. A missing UUID counts as a
                            // failure.
                            bool restored = uuid != null && await NetbarDefaultRestore.RestorePowerAsync(rows, uuid, (candidate, dpm) => GpuService.SetPowerCap(candidate.uuid, dpm == 0 ? candidate.cap : candidate.capMax), () => SelectedNetbarOccupationSessionIsCurrent(), async () => await Task.Run(GpuService.Query));
                            ok &= restored;
                        }
                        catch { ok = false; }
                    }
                    if (!SelectedNetbarOccupationSessionIsCurrent()) { return; }
                    if (resetFan)
                    {
                        // The fan path always needs exactly one GPU with the target's name. When a
                        // UUID is known for the bus it must also equal that GPU's UUID, otherwise
                        // the reset fails.
                        GpuService.GpuRow[] candidates = rows.Where(g => g.name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
                        string? expectedFan = journal.TargetUuids?.GetValueOrDefault(p.Bus) ?? _netbarPowerTargets.UniqueUuidAtRecordedBus(p.Bus);
                        if (candidates.Length != 1 || !candidates[0].name.Equals(p.Name, StringComparison.OrdinalIgnoreCase) || (expectedFan != null && !expectedFan.Equals(candidates[0].uuid, StringComparison.OrdinalIgnoreCase))) { ok = false; }
                        else
                        {
                            // The fan is set to 0 first, then handed back to automatic control;
                            // if that handover fails it is tried once more, and only
                            // RestoreAutoFan's result decides success.
                            try { ok &= await Task.Run(() => { try { GpuService.SetFan(candidates[0].uuid, 0); if (GpuService.RestoreAutoFan(candidates[0].uuid)) { return true; } } catch { } return GpuService.RestoreAutoFan(candidates[0].uuid); }); }
                            catch { ok = false; }
                        }
                    }
                }
            }
            finally { _fanApplyLock.Release(); }
            // Any single failed target makes ok false, so the journal is kept and the whole reset
            // is retried later.
            if (!SelectedNetbarOccupationSessionIsCurrent()) { return; }
            if (!ok) { _cloudOcStatus = "reset_pending"; return; }
            // Both locks are held while settings change: _ocGate is taken outside and
            // _fanApplyLock inside.
            await _ocGate.WaitAsync();
            try
            {
                await _fanApplyLock.WaitAsync();
                try
                {
                    if (!SelectedNetbarOccupationSessionIsCurrent()) { return; }
                    if (!beforeCloudClocks)
                    {
                    // Local clock settings are not restored while an OC trial, an OC watch, locked
                    // buses or still-active targets remain.
                    if (_settings.GpuOcTrial != null || _settings.GpuOcWatch != null || OcLockedBuses().Count > 0 || journal.Targets.Any(p => p.Active)) { _cloudOcStatus = "reset_pending"; return; }
                    // Deep clones from the journal replace the current lists, so later edits to
                    // settings do not change the saved journal.
                    _settings.GpuOcKnownGood = journal.LocalKnownGood.Select(g => g.Clone()).ToList();
                    _settings.OcTrialPaused = journal.LocalPaused.Select(g => g.Clone()).ToList();
                    _settings.GpuCoreLockPending = CopyCloudOcValue(journal.LocalPending);
                    }
                    // Checked after the local settings were copied back. A failed block still
                    // keeps the journal.
                    if (!blockSaved) { _cloudOcStatus = "reset_pending"; return; }
                    _settings.CloudOcRecovery = null;
                    // The journal is cleared before persisting so it is not written to disk. If
                    // the write fails, the journal is put back in memory and hardware ownership is
                    // synced again to match it.
                    if (!PersistOcState(true)) { _settings.CloudOcRecovery = journal; SyncCloudOcHardwareOwnership(); _cloudOcStatus = "reset_pending"; return; }
                    SyncCloudOcHardwareOwnership();
                }
                finally { _fanApplyLock.Release(); }
            }
            finally { _ocGate.Release(); }
            // Reached only when all steps succeeded and the journal was cleared and persisted.
            _cloudOcStatus = "idle";
            UpdatePerformanceControlsEnabled();
            RefreshOcUi();
            // Runs without being awaited.
            RefreshGpuCapsAsync(true);
        }
        /// <summary>
        /// Each text is built by passing an English and a Chinese version to Txt.
        /// </summary>
        private string CloudOcUsageGuideText() => Txt(
            "On the Fleet OC page, use “Edit and save…” to set values per GPU. Settings are saved per device and survive a rename. Use the checkbox on the main panel to turn cloud OC on or off, then confirm once. Supported clients that are mining restart the miner once to switch. Paused café devices switch when mining resumes. Other devices that cannot switch now do so at the next mining start. While mining, the checkbox reflects the client’s report.\n\n" +
            "If the rig is mining with cloud OC, saving offers to restart the miner once and apply the new settings. Choose No to save without restarting. With cloud OC enabled, the client loads the saved values the next time mining starts. Both normal and café modes are supported. Run as administrator and enable local OC and manual power and fan control. Clock changes also require the advanced switch. Open Clock offsets (advanced) in the device’s Fleet panel or on the PC. If cloud OC is already active, this only saves the switch. Cloud clock settings apply the next time the miner starts.\n\n" +
            "On stop or exit, power, fan, core/memory offsets and clock locks written by this feature return to defaults; saved local settings are retained. An unfinished reset keeps its recovery record and retries, without layering new cloud settings. If cloud settings cannot be fetched, mining continues. Check the reported application status: saved does not mean applied. A new owner does not inherit the previous owner’s cloud settings.",
            "在群控超频页点“编辑并保存…”填写各卡参数。参数按设备保存，改名不影响。用主面板的复选框启用或关闭云 OC，并确认一次。挖矿中的兼容客户端会重启一次挖矿内核来切换。让位中的矿机会在恢复挖矿时切换，其余无法立即切换的矿机会在下次开始挖矿时切换。挖矿中请以客户端回报的勾选状态为准。\n\n" +
            "矿机正在使用云 OC 挖矿时，保存后可选择重启一次内核并应用新参数。选“否”只保存，不重启。启用云 OC 后，下次开始挖矿会读取已保存的参数。普通和网吧模式均可使用，需以管理员运行，在本机开启 OC 和手动功耗与风扇控制。调频还需开启高级开关。 在群控的设备面板或本机开启「频率偏移(高级)」。若云 OC 正在运行，此操作只保存开关，云 OC 频率参数在下次启动内核时应用。\n\n" +
            "停止或退出后，本功能写入的功耗、风扇、核心／显存偏移及锁频恢复默认，本机原有保存值保留。恢复未完成时会保留记录并继续重试，不叠加新云参数。暂时取不到云设置时挖矿继续，请查看群控中的实际应用状态；保存成功不等于已经应用。设备换归属后不继承原主人的云参数。");
        private string CustomKernelFilenameGuide() => Txt(
            "A renamed EXE is fine if its contents match the selected miner.",
            "主程序改过文件名也可以导入，文件内容须与所选内核一致。");
        /// <summary>
        /// Saves proxy edits at once, except during loading or while choices are being filled in by
        /// code, so those updates do not trigger saves.
        /// </summary>
        private void UserProxy_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loading || _updatingChoices) { return; }
            SaveSettingsFromUi(false);
        }

        /// <summary>
        /// True only when nothing is mining, starting, restarting or silently pausing, no miner
        /// process runs, no occupation stop is pending, and the app is not exiting or exited for an
        /// update.
        /// </summary>
        private bool CustomKernelChoiceAllowed() => !_isMining && !_startingMining && !IsMinerProcessRunning() && !_restartPending && !_silentPauseInProgress && _netbarStopSet == null && !_allowExit && !_settings.ExitedForUpdate;

        /// <summary>
        /// Applies the kernel choice to settings read from the current UI and persists it through
        /// CommitChoice. The returned settings replace _settings even when committed is false.
        /// </summary>
        private bool CommitCustomKernelChoice(string miner, string? descriptor, bool enabled)
        {
            // The save timer is stopped both before and after, so no pending timer save runs
            // alongside this commit or right after it.
            _saveTimer.Stop();
            try
            {
                (Settings settings, bool committed) = CustomKernelTransaction.CommitChoice(
                ReadSettingsFromUi(), miner, descriptor, enabled,
                candidate => PersistAuthoritativeSettings(candidate, SettingsPath(), LocalSettingsPath()));
                _settings = settings;
                return committed;
            }
            finally { _saveTimer.Stop(); }
        }

        /// <summary>
        /// Called after each state change. It returns at once if the controls do not exist yet.
        /// </summary>
        private void RefreshCustomKernelUi()
        {
            if (CustomKernelButton == null || UseCustomKernelCheck == null) { return; }
            string miner = CurrentKernelMiner();
            CustomKernelButton.IsEnabled = !_customKernelImportBusy && CustomKernelChoiceAllowed() && CustomKernelStore.Supports(miner);
            if (MinerAutoTag?.Parent is FrameworkElement automaticText) { automaticText.Visibility = CustomKernelStore.Supports(miner) ? Visibility.Collapsed : Visibility.Visible; }
            // The checkbox is shown when a non-blank imported descriptor is stored for this miner
            // or its enable flag is already set.
            bool available = (_settings.CustomKernels.TryGetValue(miner, out string? customDescriptor) && !string.IsNullOrWhiteSpace(customDescriptor))
                || _settings.CustomKernelEnabled.GetValueOrDefault(miner);
            UseCustomKernelCheck.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            UseCustomKernelCheck.IsEnabled = !_customKernelImportBusy && CustomKernelChoiceAllowed();
            // The flag makes UseCustomKernel_Changed ignore this change made by code, so
            // refreshing the UI does not commit a choice.
            _refreshingCustomKernelUi = true;
            try { UseCustomKernelCheck.IsChecked = available && _settings.CustomKernelEnabled.GetValueOrDefault(miner); }
            finally { _refreshingCustomKernelUi = false; }
            CustomKernelButton.Content = Txt("Custom...", "自定义…");
            UseCustomKernelCheck.Content = Txt("Use imported version", "使用自定义版本");
            CustomKernelHelp.Content = !CustomKernelStore.Supports(miner)
                ? Txt("Local import supports WildRig, PeakMiner, OneZeroMiner and SRBMiner only.", "仅支持导入 WildRig、PeakMiner、OneZeroMiner 和 SRBMiner，不支持其他软件。")
                : Txt("1. Download and fully extract the miner version you want into any folder.\n2. Click Custom and select " + CustomKernelStore.ExecutableName(miner) + " from the extracted folder, not a ZIP file.\n3. Torvovo imports the folder and uses this local version. Run a compatibility test before mining.\nUncheck Use imported version to return to the official version.", "1. 自行下载所需内核版本，完整解压到任意方便的位置。\n2. 点击“自定义”，选择解压目录中的 " + CustomKernelStore.ExecutableName(miner) + "，不要选择压缩包。\n3. Torvovo 会导入整个目录并启用该本地版本；请先做兼容性测试。\n取消勾选“使用自定义版本”，即可切回官方版本。");
            if (CustomKernelStore.Supports(miner)) { CustomKernelHelp.Content = CustomKernelHelp.Content + "\n" + CustomKernelFilenameGuide(); }
            // While mining, the stop-mining notice is put before the rest of the help text. The
            // button's automation help text below copies the final text.
            if (_isMining) { CustomKernelHelp.Content = Txt("Stop mining before importing a local version.", "请先停止挖矿，再导入本地内核版本。") + "\n\n" + CustomKernelHelp.Content; }
            AutomationProperties.SetHelpText(CustomKernelButton, CustomKernelHelp.Content?.ToString() ?? "");
            UseCustomKernelCheck.ToolTip = Txt("Uncheck to use the official version again. Your imported files are kept.", "取消勾选即可切回官方版本，已导入的文件会保留。");
        }

        /// <summary>
        /// An async void event handler, so every failure is caught here and logged.
        /// </summary>
        private async void CustomKernel_Click(object sender, RoutedEventArgs e)
        {
            if (_customKernelImportBusy || !CustomKernelChoiceAllowed()) { return; }
            // The reconnect generation and the miner are captured before the modal dialogs. They
            // are compared again afterwards, and during the import, to reject a choice made while
            // the state changed.
            int generation = _miningReconnectGeneration;
            string miner = CurrentKernelMiner();
            if (!CustomKernelStore.Supports(miner)) { return; }
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "*.exe|*.exe",
                Title = Txt("Select the executable from the extracted kernel folder", "选择已解压内核目录中的主程序"),
                CheckFileExists = true
            };
            if (dialog.ShowDialog(this) != true) { return; }
            if (MessageBox.Show(this, Txt("Import this entire folder as a custom kernel? This version is supplied by you and has not been compatibility-tested by Torvovo. It will not be overwritten by official kernel updates.", "将此完整目录导入为自定义内核？该版本由你自行提供，未经 Torvovo 兼容验证，不会被官方内核更新覆盖。"),
                Txt("Custom kernel", "自定义内核"), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) { return; }
            // The checks are repeated because mining or the selected miner may have changed while
            // the dialogs were open.
            if (!CustomKernelChoiceAllowed() || _miningReconnectGeneration != generation || CurrentKernelMiner() != miner) { return; }
            _customKernelImportBusy = true;
            RefreshCustomKernelUi();
            try
            {
                bool synchronized = true;
                // The import gets the chosen path, a predicate that is re-checked during the
                // import, and a commit callback. A commit that does not complete clears
                // synchronized, which is then reported as a pending settings backup.
                if (!await CustomKernelTransaction.ImportAsync(() => Task.FromResult(dialog.FileName),
                    () => CustomKernelChoiceAllowed() && _miningReconnectGeneration == generation && CurrentKernelMiner() == miner,
                    descriptor => { if (!CommitCustomKernelChoice(miner, descriptor, true)) { synchronized = false; } },
                    _ => { }))
                {
                    AppendLog(Txt("Custom kernel selection was not changed because mining or the selected miner changed during import. Stop mining and import again.", "导入期间挖矿状态或所选内核发生变化，自定义内核选择未更改。请停止挖矿后重新导入。"));
                    return;
                }
                ReportSettingsBackupPending(synchronized);
                AppendLog(Txt("Custom kernel imported. Run a compatibility test before mining.", "自定义内核已导入，请先进行兼容性测试再正式挖矿。"));
            }
            catch (KernelIdentityException)
            {
                AppendLog(Txt("The selected program does not match the chosen miner or cannot be identified. Select the original miner executable.", "所选程序与当前内核类型不符，或无法确认其身份。请选择该内核原始的主程序文件。"));
            }
            catch (KernelImportChangedException)
            {
                AppendLog(Txt("The selected folder changed during import. Finish extracting it, then import it again.", "所选文件夹在导入时发生变化，请完整解压后重新导入。"));
            }
            catch (Exception ex)
            {
                AppendLog(FailUi("Custom kernel import failed", "自定义内核导入失败", ex));
            }
            finally
            {
                _customKernelImportBusy = false;
                RefreshCustomKernelUi();
            }
        }

        private void UseCustomKernel_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _updatingChoices || _refreshingCustomKernelUi) { return; }
            // When a change is not allowed now, the refresh puts the checkbox back to the stored
            // state.
            if (_customKernelImportBusy || !CustomKernelChoiceAllowed()) { RefreshCustomKernelUi(); return; }
            string miner = CurrentKernelMiner();
            bool enabled = UseCustomKernelCheck.IsChecked == true;
            // Does nothing when the checkbox already matches the stored flag, so a redundant
            // change does not persist again.
            if (_settings.CustomKernelEnabled.GetValueOrDefault(miner) == enabled) { return; }
            try { ReportSettingsBackupPending(CommitCustomKernelChoice(miner, null, enabled)); }
            catch (Exception ex) { AppendLog(FailUi("Custom kernel import failed", "自定义内核导入失败", ex)); }
            finally { RefreshCustomKernelUi(); }
        }

        /// <summary>
        /// Builds the pool map shown in the UI: the source without any custom ids, plus one
        /// NodeOnly profile for each valid custom node in settings. A later node with a duplicate
        /// id overwrites an earlier one.
        /// </summary>
        private Dictionary<string, PoolProfile> CustomPoolNodesForUi(Dictionary<string, PoolProfile> source)
        {
            // Custom entries are dropped from the source first, so only nodes that still exist in
            // settings reappear.
            var result = source.Where(p => !CustomPoolNode.IsCustomId(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            foreach (CustomPoolNode node in _settings.CustomPoolNodes)
            {
                // Nodes with a non-custom id or an endpoint that does not parse are skipped. The
                // parsed values are not used; the node's own Host and Port are copied.
                if (!CustomPoolNode.IsCustomId(node.Id) || !CustomPoolNode.TryEndpoint(node.Host, node.Port.ToString(), out string parsedHost, out int parsedPort)) { continue; }
                // Only non-NodeOnly profiles can act as the template, so custom entries added in
                // earlier iterations are never picked. Example: a node for coin A and family B is
                // skipped unless a standard A/B profile exists.
                PoolProfile? staged = result.Values.FirstOrDefault(p => !p.NodeOnly && p.Coin.Equals(node.Coin, StringComparison.OrdinalIgnoreCase) && p.PoolFamily.Equals(node.PoolFamily, StringComparison.OrdinalIgnoreCase));
                if (staged == null) { continue; }
                // Coin, family, protocols and hashrate rank come from the template; host, port,
                // TLS and server name come from the node.
                result[node.Id] = new PoolProfile { NodeOnly = true, Coin = staged.Coin, PoolFamily = staged.PoolFamily, Protocol = staged.Protocol, PoolProtocol = staged.PoolProtocol,
                    Host = node.Host, Port = node.Port, UpstreamTls = node.Tls, UpstreamServerName = node.ServerName, PoolHashrateRank = staged.PoolHashrateRank };
            }
            return result;
        }

        private string CustomNodeTransportHint()
        {
            if (!SelectedDirectTls)
            {
                return Txt("Enter a TCP node for the selected pool, or your own TCP relay address. TLS addresses belong in Direct TLS mode.",
                    "填写所选矿池的 TCP 节点或自定义 TCP 中转地址；TLS 地址请在直连 TLS 模式添加。");
            }
            return Txt("Enter a TLS node for the selected pool, or your own TLS relay address. A domain must match its certificate. For an IP, enter the certificate name if needed; leaving it empty requires a valid IP certificate.",
                "填写所选矿池的 TLS 节点或自定义 TLS 中转地址。域名须与证书匹配；使用 IP 时可填写证书域名，留空则要求证书支持该 IP。");
        }

        private void RefreshCustomNodeUi()
        {
            if (CustomNodeButton == null) { return; }
            CustomNodeButton.Content = Txt("Add...", "添加…");
            // Disabled while mining or when the transport is relay.
            CustomNodeButton.IsEnabled = !_isMining && ComboValue(TransportBox, "direct") != "relay";
            CustomNodeButton.ToolTip = CustomNodeTransportHint();
        }

        private void CustomNode_Click(object sender, RoutedEventArgs e)
        {
            // The same conditions are checked again here, because the button state can be stale
            // when the click arrives.
            if (_isMining || ComboValue(TransportBox, "direct") == "relay") { return; }
            string family = ComboValue(PoolFamilyBox, "");
            // A custom node needs a standard profile for the selected coin and family as its
            // template; without one the click does nothing.
            PoolProfile? standard = _allPools.Values.FirstOrDefault(p => !p.NodeOnly && p.Coin.Equals(_selectedCoin, StringComparison.OrdinalIgnoreCase) && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase));
            if (standard == null) { return; }
            var dialog = BuildCustomNodeDialog(family, standard);
            dialog.Owner = this;
            dialog.ShowDialog();
        }
    }
}
