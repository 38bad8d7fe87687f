/*
 * Sends this window's resident actions to a separate control host through HostSendAsync and
 * repaints controls from the host's state. The actions are startup sync, mining start and stop,
 * exit or update hand-off, custom kernel import and custom pool nodes. Refresh methods set their
 * own in-progress flag, so an overlapping call returns at once instead of stacking. Start, stop
 * and exit share _residentLocalActionGeneration, so a later stop or exit cancels an older start
 * that is still waiting. Settings writes finish through _residentSaveTask, which startup sync and
 * mining start await before they talk to the host.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;
using Torvovo.Control;

namespace LanviTia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Startup sync runs only after the pending settings save has finished. Any failure,
        /// including the host call, is written to the log and is not rethrown.
        /// </summary>
        private async Task ApplyResidentStartupSettingsAsync()
        {
            try
            {
                // The save task yields false when the save did not succeed. In that case, or when
                // the host rejected the settings, the host is not asked to sync startup
                // registration.
                if (!await _residentSaveTask! || _residentSaveRejected)
                {
                    return;
                }
                var result = await HostSendAsync("system.startup-sync");
                // Only an object payload with a boolean "autostart" produces a log line. A missing
                // property, or a string or number value, ends the sync silently.
                if (result.Payload is JsonElement payload
                    && payload.ValueKind == JsonValueKind.Object
                    && payload.TryGetProperty("autostart", out var actual)
                    && actual.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    AppendLog(actual.GetBoolean()
                        ? Txt("Start with Windows enabled.", "开机启动已开启")
                        : Txt("Start with Windows disabled.", "开机启动已关闭"));
                }
            }
            catch (Exception error)
            {
                AppendLog(ResidentActionFailure(error));
            }
        }

        private Task RefreshResidentPresentationAsync()
        {
            // These views are independent. Publishing one after another would let
            // a slow price endpoint or file scan make the entire presentation late.
            return Task.WhenAll(
                RefreshResidentMiningStatisticsAsync(),
                RefreshResidentControlStateAsync(),
                RefreshResidentPriceAsync());
        }

        /// <summary>
        /// Throttles price fetches. For example, after a successful fetch at 12:00:00 the next one
        /// is allowed at 12:05:00, so a tick at 12:03 returns at once.
        /// </summary>
        private async Task RefreshResidentPriceAsync()
        {
            // The flag stops a second fetch from starting while an earlier one is still awaiting,
            // since every presentation refresh calls this method.
            if (_residentPriceRefreshInProgress || DateTimeOffset.UtcNow < _residentPriceNextRefresh)
            {
                return;
            }
            _residentPriceRefreshInProgress = true;
            try
            {
                var priceCurrent = await RefreshPriceAsync();
                // After a successful refresh the next one waits 300 seconds (5 minutes). Otherwise
                // it retries after 30 seconds. If RefreshPriceAsync throws, the time stays
                // unchanged, so the next tick tries again straight away.
                _residentPriceNextRefresh = DateTimeOffset.UtcNow.AddSeconds(priceCurrent ? 300 : 30);
            }
            finally
            {
                _residentPriceRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Refreshes host state including optional data, and skips the call while another refresh
        /// guarded by the same flag is running.
        /// </summary>
        private async Task RefreshResidentControlStateAsync()
        {
            if (_refreshInProgress)
            {
                return;
            }
            _refreshInProgress = true;
            try
            {
                await RequestHostStateRefreshAsync(includeOptional: true);
            }
            catch
            {
                // When the state request fails, a plain backend probe still updates the API health
                // indicator, so it shows whether the backend answers at all.
                SetApiHealth(await IsBackendOnlineAsync());
            }
            finally
            {
                _refreshInProgress = false;
            }
        }

        /// <summary>
        /// Reads the mining session records and applies them as the local snapshot. Failures are
        /// swallowed here so the other two refreshes in the WhenAll still publish.
        /// </summary>
        private async Task RefreshResidentMiningStatisticsAsync()
        {
            if (_residentStatisticsRefreshInProgress)
            {
                return;
            }
            _residentStatisticsRefreshInProgress = true;
            try
            {
                ApplyLocalSessionSnapshot(await ReadResidentMiningSessionsAsync());
            }
            catch (Exception error)
            {
                var now = DateTimeOffset.UtcNow;
                if (now >= _nextResidentStatisticsFault)
                {
                    // Rate-limits fault records to one per minute. For example, failures at 0 s,
                    // 20 s and 61 s record only the first and the third.
                    _nextResidentStatisticsFault = now.AddMinutes(1);
                    // An HttpRequestException that carries a status gives a code such as "HTTP
                    // 503". Any other error gives its type name, such as "IOException".
                    var code = error is HttpRequestException { StatusCode: { } status }
                        ? $"HTTP {(int)status}"
                        : error.GetType().Name;
                    RecordClientFault("ui-session-display", "session_display_unavailable", code);
                }
                // Statistics are independent from mining/control/price presentation.
                // A failed session read must not stop the real mining state
                // from being announced.
            }
            finally
            {
                _residentStatisticsRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Local or automatic start. The order is: read host state, save settings, check for
        /// conflicts, confirm the request is still current, send mining.start, then refresh.
        /// </summary>
        private async Task StartResidentMiningAsync(MiningStartSource source, uint? localClickStamp = null)
        {
            // Stop and exit also increment this counter, so the check below finds a mismatch when
            // either happens while this start is still waiting.
            var actionGeneration = Interlocked.Increment(ref _residentLocalActionGeneration);
            try
            {
                // Reading the state before anything else captures the host's intent revision at
                // request time, which is sent as ExpectedIntentRevision. With no host connected,
                // the IOException goes to the general catch and is logged.
                var before = await (_controlHost ?? throw new IOException("control_not_connected")).ReadStateAsync();
                // The UI settings are saved and the save is awaited, so the host starts from what
                // the user last entered. A rejected save aborts the start with a logged failure.
                SaveSettingsFromUi(false);
                await _residentSaveTask!;
                if (_residentMiningSettingsRejected)
                {
                    AppendLog(ResidentActionFailure(new ControlUiRequestException("settings_save_failed")));
                    return;
                }
                // Only a start from the local button checks for external miners, and only when
                // this app's miner process is not already running. An unresolved conflict ends the
                // start without a log line.
                if (source == MiningStartSource.LocalButton
                    && !IsMinerProcessRunning()
                    && !ResolveExternalMinerConflictsBeforeStart(showDialog: false))
                {
                    return;
                }
                // Honor a later user stop or a pending exit instead of
                // starting mining for an older request.
                if (actionGeneration != Interlocked.Read(ref _residentLocalActionGeneration) || _residentExitPending)
                {
                    return;
                }
                // The host gets two minutes. If its intent revision no longer matches the one read
                // above, the host can reply with start_superseded, which is caught below and
                // ignored.
                await HostSendAsync("mining.start", TimeSpan.FromMinutes(2), new ControlMiningStart(
                    ResidentUiRuntime.StartSource(source),
                    true,
                    null)
                {
                    ExpectedIntentRevision = before.Runtime.IntentRevision,
                    LocalClickStamp = localClickStamp,
                });
                await RequestHostStateRefreshAsync(includeOptional: true);
            }
            catch (ControlUiRequestException error) when (error.Code == "start_superseded")
            {
                // A newer control/local intent has authority. Do not invent a
                // failure or automatically restore the older target.
            }
            catch (Exception error)
            {
                AppendLog(ResidentActionFailure(error));
                // After a failure, host state is refreshed so the controls show what actually
                // happened. If that refresh also fails, the failure is only recorded as a client
                // fault.
                try { await RequestHostStateRefreshAsync(includeOptional: true); }
                catch (Exception refreshError)
                {
                    RecordClientFault("ui-control-refresh", "communication_unavailable", refreshError.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Incrementing the generation first means a start still awaiting the settings save sees
        /// the change and returns instead of sending mining.start after this stop.
        /// </summary>
        private async Task StopResidentMiningAsync()
        {
            Interlocked.Increment(ref _residentLocalActionGeneration);
            try
            {
                await HostSendAsync("mining.stop", TimeSpan.FromMinutes(2));
                // The refresh after a stop leaves out optional data.
                await RequestHostStateRefreshAsync(includeOptional: false);
            }
            catch (Exception error)
            {
                AppendLog(ResidentActionFailure(error));
            }
        }

        /// <summary>
        /// Handles both a user close and an update replacement. It notifies the host, tears down
        /// timers, overlay, tray icon, hotkey and host connection, then shuts down the WPF
        /// application.
        /// </summary>
        private async Task ExitResidentPresentationAsync()
        {
            // Repeated close requests return here while an exit is already in progress.
            if (_residentExitPending)
            {
                return;
            }
            _residentExitPending = true;
            // The replacement flag is read once, so the same choice drives the close record, the
            // host message, the failure handling and the exit code.
            var replacing = _residentUiReplacement;
            if (!replacing)
            {
                // Only a user close writes the close record. An update replacement skips it.
                RecordResidentUserClose();
            }
            // Supersede any local start still in flight for this window.
            Interlocked.Increment(ref _residentLocalActionGeneration);
            try
            {
                // The debounce timer is stopped and one final save runs synchronously. A save
                // error is ignored so the exit can go on.
                _saveTimer.Stop();
                try { SaveSettingsFromUi(showChanges: false); } catch { }
                if (replacing)
                {
                    // A replacement detaches with this process ID and the reason "update". A user
                    // close asks the host itself to exit.
                    await HostSendAsync("ui.detach", new ControlUiDetach(Environment.ProcessId, "update"));
                }
                else
                {
                    await HostSendAsync("exit");
                }
            }
            catch (Exception error)
            {
                // A user close still closes the view even when the core is
                // already absent; only a failed update detach keeps it open.
                RecordClientFault(
                    "ui-close",
                    replacing ? "replacement_detach_failed" : "user_exit_unconfirmed",
                    error is ControlUiRequestException control ? control.Code : error.GetType().Name);
                // Only a failed update detach keeps the window open. All three flags are reset so
                // it stays usable and can be closed again later. A failed user exit falls through
                // to teardown and shutdown.
                if (replacing)
                {
                    _residentUiReplacement = false;
                    _allowExit = false;
                    _residentExitPending = false;
                    AppendLog(ResidentActionFailure(error));
                    return;
                }
            }
            // The exit is marked confirmed before teardown starts.
            _residentExitConfirmed = true;
            try
            {
                // If any teardown step throws, the steps after it are skipped and the fault is
                // recorded, but the finally block still shuts the application down.
                _pollTimer.Stop();
                _overlayTimer.Stop();
                _poolStatsTimer.Stop();
                _uptimeTimer.Stop();
                _floatOverlay?.Close();
                DisposeTrayIcon();
                UnregisterSilentHotkey();
                if (_controlHost != null)
                {
                    await _controlHost.DisposeAsync();
                }
            }
            catch (Exception error)
            {
                RecordClientFault("ui-close", "window_cleanup_failed", error.GetType().Name);
            }
            finally
            {
                // Always release the owning WPF application.
                // Update replacement exits with 20; a normal user close with 0.
                Application.Current.Shutdown(replacing ? 20 : 0);
            }
        }

        /// <summary>
        /// Writes "processId startTime" to the file named by TORVOVO_UI_CLOSE_FILE, with start time
        /// as UTC file time. Together they identify this process instance even if the ID is reused
        /// later. Nothing is written when the variable is unset or empty.
        /// </summary>
        private void RecordResidentUserClose()
        {
            var path = Environment.GetEnvironmentVariable("TORVOVO_UI_CLOSE_FILE");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // The temporary name adds the process ID. For example, process 4120 writes
            // "<path>.4120.tmp" first.
            var temporary = path + "." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp";
            try
            {
                using var process = Process.GetCurrentProcess();
                File.WriteAllText(
                    temporary,
                    FormattableString.Invariant($"{process.Id} {process.StartTime.ToUniversalTime().ToFileTimeUtc()}"));
                // The target is overwritten only after the full text has been written to the
                // temporary file.
                File.Move(temporary, path, true);
            }
            catch (Exception error)
            {
                RecordClientFault("ui-close", "user_close_record_failed", error.GetType().Name);
                // On failure the temporary file is removed. Only IO and access errors from that
                // delete are ignored.
                try { File.Delete(temporary); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Enables and disables controls from the last host state, and starts or stops the uptime
        /// and pool-stats timers. Returns when no state has been received yet.
        /// </summary>
        private void ApplyResidentMiningPresentation()
        {
            var state = _residentState;
            if (state is null)
            {
                return;
            }
            var runtime = ResidentUiRuntime.FromHost(state);
            // Settings are locked while mining is expected, the miner process runs, or a start is
            // pending. That is wider than runtime.Mining, which only drives the GPU rows and the
            // timers.
            var lockMining = runtime.ExpectedMining || runtime.ProcessRunning || runtime.Starting;
            SettingsPanel.IsEnabled = !lockMining;
            if (OpenSingleSettingsButton is not null)
            {
                OpenSingleSettingsButton.IsEnabled = !lockMining;
            }
            AutostartCheck.IsEnabled = !lockMining;
            AutoMineCheck.IsEnabled = !lockMining;
            MinimizeToTrayCheck.IsEnabled = !lockMining;
            SingleSilentCheck.IsEnabled = !lockMining;
            // Start stays enabled while the runtime is yielding, even though settings are locked,
            // so the user can take mining back.
            StartButton.IsEnabled = !lockMining || runtime.Yielding;
            StopButton.IsEnabled = lockMining;
            TestSelectedButton.IsEnabled = !lockMining && !_isTesting;
            TestVisibleButton.IsEnabled = !lockMining && !_isTesting;
            foreach (var row in _gpuTuningRows)
            {
                row.NotMining = !runtime.Mining;
            }
            SyncBigMiningToggle();
            SyncRuntimeStatusPresentation();

            if (runtime.Mining)
            {
                if (!_uptimeTimer.IsEnabled)
                {
                    _uptimeTimer.Start();
                }
                // The pool-stats timer only gets its five-second first interval when it is not
                // already running. It is not stopped when mining ends.
                if (!_poolStatsTimer.IsEnabled)
                {
                    // Poll soon after mining starts.
                    _poolStatsTimer.Interval = TimeSpan.FromSeconds(5);
                    _poolStatsTimer.Start();
                }
            }
            else
            {
                _uptimeTimer.Stop();
            }
            UpdateUptimeDisplay();
            UpdateGpuTuningStatuses();
        }

        /// <summary>
        /// Changes made while loading or while choices are updated by code are ignored. Otherwise
        /// the proxy is saved without showing changes.
        /// </summary>
        private void UserProxy_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loading || _updatingChoices)
            {
                return;
            }
            SaveSettingsFromUi(false);
        }

        private string CustomKernelFilenameGuide() => Txt(
            "A renamed EXE is fine if its contents match the selected miner.",
            "主程序改过文件名也可以导入，文件内容须与所选内核一致。");

        // A custom kernel choice may only change while no mining, restart,
        // pause or exit is in progress.
        private bool CustomKernelChoiceAllowed()
            => !_isMining && !_startingMining && !IsMinerProcessRunning() && !_restartPending && !_silentPauseInProgress
               && _netbarStopSet is null && !_allowExit && !_settings.ExitedForUpdate;

        /// <summary>
        /// Stops the debounce timer, commits the kernel choice against settings read from the UI,
        /// and adopts the returned settings. It returns whether they were persisted. If the commit
        /// throws, _settings is left as it was.
        /// </summary>
        private bool CommitCustomKernelChoice(string miner, string? descriptor, bool enabled)
        {
            _saveTimer.Stop();
            try
            {
                (_settings, var persisted) = CustomKernelTransaction.CommitChoice(
                    ReadSettingsFromUi(), miner, descriptor, enabled, candidate => SaveSettings(candidate));
                return persisted;
            }
            finally
            {
                // Keep the debounced save from persisting a stale read afterwards.
                _saveTimer.Stop();
            }
        }

        /// <summary>
        /// Rebuilds the custom kernel button, checkbox and help text for the current miner. Returns
        /// without changes when either control is absent.
        /// </summary>
        private void RefreshCustomKernelUi()
        {
            if (CustomKernelButton is null || UseCustomKernelCheck is null)
            {
                return;
            }

            var miner = CurrentKernelMiner();
            CustomKernelButton.IsEnabled = !_customKernelImportBusy
                && CustomKernelChoiceAllowed()
                && CustomKernelStore.Supports(miner);
            // The auto tag is hidden for miners that support import and shown for the rest.
            if (MinerAutoTag?.Parent is FrameworkElement parent)
            {
                parent.Visibility = CustomKernelStore.Supports(miner) ? Visibility.Collapsed : Visibility.Visible;
            }
            // A choice exists when the miner has a non-blank imported path or an enabled flag. For
            // example, no path with enabled true still shows the checkbox, checked.
            var hasChoice = (_settings.CustomKernels.TryGetValue(miner, out var imagePath)
                             && !string.IsNullOrWhiteSpace(imagePath))
                            || _settings.CustomKernelEnabled.GetValueOrDefault(miner);
            UseCustomKernelCheck.Visibility = hasChoice
                ? Visibility.Visible
                : Visibility.Collapsed;
            UseCustomKernelCheck.IsEnabled = !_customKernelImportBusy && CustomKernelChoiceAllowed();
            // While this flag is set, UseCustomKernel_Changed ignores the IsChecked change made by
            // code here.
            _refreshingCustomKernelUi = true;
            try
            {
                UseCustomKernelCheck.IsChecked = hasChoice && _settings.CustomKernelEnabled.GetValueOrDefault(miner);
            }
            finally
            {
                _refreshingCustomKernelUi = false;
            }
            CustomKernelButton.Content = Txt("Custom...", "自定义…");
            UseCustomKernelCheck.Content = Txt("Use imported version", "使用自定义版本");
            CustomKernelHelp.Content = !CustomKernelStore.Supports(miner)
                ? Txt("Local import supports WildRig, PeakMiner, OneZeroMiner and SRBMiner only.", "仅支持导入 WildRig、PeakMiner、OneZeroMiner 和 SRBMiner，不支持其他软件。")
                : Txt(
                    "1. Download and fully extract the miner version you want into any folder.\n2. Click Custom and select " + CustomKernelStore.ExecutableName(miner) + " from the extracted folder, not a ZIP file.\n3. Torvovo imports the folder and uses this local version. Run a compatibility test before mining.\nUncheck Use imported version to return to the official version.",
                    "1. 自行下载所需内核版本，完整解压到任意方便的位置。\n2. 点击“自定义”，选择解压目录中的 " + CustomKernelStore.ExecutableName(miner) + "，不要选择压缩包。\n3. Torvovo 会导入整个目录并启用该本地版本；请先做兼容性测试。\n取消勾选“使用自定义版本”，即可切回官方版本。");
            if (CustomKernelStore.Supports(miner))
            {
                CustomKernelHelp.Content = $"{CustomKernelHelp.Content}\n{CustomKernelFilenameGuide()}";
            }

            // While mining, the stop-first notice is placed before the rest of the help text.
            if (_isMining)
            {
                CustomKernelHelp.Content = Txt(
                    "Stop mining before importing a local version.",
                    "请先停止挖矿，再导入本地内核版本。") + "\n\n" + CustomKernelHelp.Content;
            }

            // The screen-reader help text copies the final help content, using an empty string
            // when none is set.
            AutomationProperties.SetHelpText(CustomKernelButton, CustomKernelHelp.Content?.ToString() ?? "");
            UseCustomKernelCheck.ToolTip = Txt(
                "Uncheck to use the official version again. Your imported files are kept.",
                "取消勾选即可切回官方版本，已导入的文件会保留。");
        }

        /// <summary>
        /// Import flow: check it is allowed, pick the executable, confirm, check again, then import
        /// the whole containing folder and commit the choice.
        /// </summary>
        private async void CustomKernel_Click(object sender, RoutedEventArgs e)
        {
            if (_customKernelImportBusy || !CustomKernelChoiceAllowed())
            {
                return;
            }
            // The reconnect generation, miner and allowed state are captured now and checked again
            // after each modal dialog and during the import by StillChanged.
            var generation = _miningReconnectGeneration;
            var miner = CurrentKernelMiner();
            if (!CustomKernelStore.Supports(miner))
            {
                return;
            }
            var dialog = new OpenFileDialog
            {
                Filter = "*.exe|*.exe",
                Title = Txt(
                    "Select the executable from the extracted kernel folder",
                    "选择已解压内核目录中的主程序"),
                CheckFileExists = true,
            };
            if (!dialog.ShowDialog(this).GetValueOrDefault())
            {
                return;
            }

            if (MessageBox.Show(
                    this,
                    Txt(
                        "Import this entire folder as a custom kernel? This version is supplied by you and has not been compatibility-tested by Torvovo. It will not be overwritten by official kernel updates.",
                        "将此完整目录导入为自定义内核？该版本由你自行提供，未经 Torvovo 兼容验证，不会被官方内核更新覆盖。"),
                    Txt("Custom kernel", "自定义内核"),
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Information) != MessageBoxResult.OK)
            {
                return;
            }
            bool StillChanged() => _miningReconnectGeneration != generation
                || CurrentKernelMiner() != miner
                || CustomKernelChoiceAllowed() is false;

            if (StillChanged())
            {
                return;
            }
            // The busy flag disables both custom kernel controls through the refresh until the
            // finally block clears it.
            _customKernelImportBusy = true;
            RefreshCustomKernelUi();
            try
            {
                // This holds whether the commit callback persisted the settings. It stays true if
                // the commit is never called.
                var afterDecision = true;
                // The importer gets a copy step for the folder of the chosen file, a validity
                // check, a commit callback and a discard callback for an unpublished copy. A false
                // result means the state changed and nothing was selected.
                if (!await CustomKernelTransaction.ImportAsync(
                        () => CustomKernelStore.ImportFromDirectoryAsync(miner, Path.GetDirectoryName(dialog.FileName) ?? ""),
                        () => !StillChanged(),
                        descriptor => afterDecision = CommitCustomKernelChoice(miner, descriptor, true),
                        path => CustomKernelStore.DiscardUnpublishedImport(ClientSettingsPaths.ClientRootDir(), miner, path)))
                {
                    AppendLog(Txt(
                        "Custom kernel selection was not changed because mining or the selected miner changed during import. Stop mining and import again.",
                        "导入期间挖矿状态或所选内核发生变化，自定义内核选择未更改。请停止挖矿后重新导入。"));
                    return;
                }
                ReportSettingsBackupPending(afterDecision);
                AppendLog(Txt(
                    "Custom kernel imported. Run a compatibility test before mining.",
                    "自定义内核已导入，请先进行兼容性测试再正式挖矿。"));
            }
            catch (KernelIdentityException)
            {
                AppendLog(Txt(
                    "The selected program does not match the chosen miner or cannot be identified. Select the original miner executable.",
                    "所选程序与当前内核类型不符，或无法确认其身份。请选择该内核原始的主程序文件。"));
            }
            catch (KernelImportChangedException)
            {
                AppendLog(Txt(
                    "The selected folder changed during import. Finish extracting it, then import it again.",
                    "所选文件夹在导入时发生变化，请完整解压后重新导入。"));
            }
            catch (Exception error)
            {
                AppendLog(FailUi("Custom kernel import failed", "自定义内核导入失败", error));
            }
            finally
            {
                // Clearing the busy flag and refreshing in finally re-enables the controls after
                // success, a change or any failure.
                _customKernelImportBusy = false;
                RefreshCustomKernelUi();
            }
        }

        /// <summary>
        /// Applies a checkbox toggle as a commit with no descriptor. Changes made by code, during
        /// loading or during a refresh are ignored.
        /// </summary>
        private void UseCustomKernel_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _updatingChoices || _refreshingCustomKernelUi)
            {
                return;
            }
            // When a change is not allowed, the refresh puts the checkbox back to the stored
            // value.
            if (_customKernelImportBusy || !CustomKernelChoiceAllowed())
            {
                RefreshCustomKernelUi();
                return;
            }
            var miner = CurrentKernelMiner();
            var enabled = UseCustomKernelCheck.IsChecked ?? false;
            // If the stored flag already matches the checkbox, nothing is committed.
            if (_settings.CustomKernelEnabled.GetValueOrDefault(miner) == enabled)
            {
                return;
            }
            try
            {
                ReportSettingsBackupPending(CommitCustomKernelChoice(miner, null, enabled));
            }
            catch (Exception error)
            {
                AppendLog(FailUi("Custom kernel import failed", "自定义内核导入失败", error));
            }
            finally
            {
                RefreshCustomKernelUi();
            }
        }

        /// <summary>
        /// Builds the pools shown in the UI. Any custom-ID entries are first removed from the
        /// source, then each stored custom node is added as a node-only profile.
        /// </summary>
        private Dictionary<string, PoolProfile> CustomPoolNodesForUi(Dictionary<string, PoolProfile> source)
        {
            var visible = source
                .Where(pool => !CustomPoolNode.IsCustomId(pool.Key))
                .ToDictionary(pool => pool.Key, pool => pool.Value);
            foreach (var node in _settings.CustomPoolNodes)
            {
                // A node is skipped when its ID is not a custom ID or its host and port do not
                // form a valid endpoint.
                if (!CustomPoolNode.IsCustomId(node.Id)
                    || !CustomPoolNode.TryEndpoint(
                        node.Host,
                        node.Port.ToString(CultureInfo.InvariantCulture),
                        out _,
                        out _))
                {
                    continue;
                }
                // Protocol, pool protocol and hashrate rank come from the first full pool with the
                // same coin and family, compared without case. A node with no such pool is left
                // out.
                var template = visible.Values.FirstOrDefault(pool =>
                    !pool.NodeOnly
                    && pool.Coin.Equals(node.Coin, StringComparison.OrdinalIgnoreCase)
                    && pool.PoolFamily.Equals(node.PoolFamily, StringComparison.OrdinalIgnoreCase));
                if (template is null)
                {
                    continue;
                }
                // Host, port, TLS and server name come from the node itself. A later node with the
                // same ID replaces an earlier one.
                visible[node.Id] = new PoolProfile
                {
                    NodeOnly = true,
                    Coin = template.Coin,
                    PoolFamily = template.PoolFamily,
                    Protocol = template.Protocol,
                    PoolProtocol = template.PoolProtocol,
                    Host = node.Host,
                    Port = node.Port,
                    UpstreamTls = node.Tls,
                    UpstreamServerName = node.ServerName,
                    PoolHashrateRank = template.PoolHashrateRank,
                };
            }
            return visible;
        }

        /// <summary>
        /// The hint depends on whether direct TLS is selected, so it tells the user which kind of
        /// address to enter.
        /// </summary>
        private string CustomNodeTransportHint() => SelectedDirectTls
            ? Txt(
                "Enter a TLS node for the selected pool, or your own TLS relay address. A domain must match its certificate. For an IP, enter the certificate name if needed; leaving it empty requires a valid IP certificate.",
                "填写所选矿池的 TLS 节点或自定义 TLS 中转地址。域名须与证书匹配；使用 IP 时可填写证书域名，留空则要求证书支持该 IP。")
            : Txt(
                "Enter a TCP node for the selected pool, or your own TCP relay address. TLS addresses belong in Direct TLS mode.",
                "填写所选矿池的 TCP 节点或自定义 TCP 中转地址；TLS 地址请在直连 TLS 模式添加。");

        private void RefreshCustomNodeUi()
        {
            if (CustomNodeButton is null)
            {
                return;
            }
            CustomNodeButton.Content = Txt("Add...", "添加…");
            // Adding a node is allowed only while not mining and when transport is not relay. An
            // empty transport box counts as "direct".
            CustomNodeButton.IsEnabled = !_isMining && ComboValue(TransportBox, "direct") != "relay";
            CustomNodeButton.ToolTip = CustomNodeTransportHint();
        }

        /// <summary>
        /// The same guard is checked again on click, because the state may have changed after the
        /// button was last refreshed.
        /// </summary>
        private void CustomNode_Click(object sender, RoutedEventArgs e)
        {
            if (_isMining || ComboValue(TransportBox, "direct") == "relay")
            {
                return;
            }
            var family = ComboValue(PoolFamilyBox, "");
            // The dialog is built on the first full pool matching the selected coin and family.
            // With no match, the click does nothing.
            var template = _allPools.Values.FirstOrDefault(p => !p.NodeOnly
                && p.Coin.Equals(_selectedCoin, StringComparison.OrdinalIgnoreCase)
                && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase));
            if (template is null)
            {
                return;
            }
            var dialog = BuildCustomNodeDialog(family, template);
            dialog.Owner = this;
            dialog.ShowDialog();
        }
    }
}
