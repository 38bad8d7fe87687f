/*
 * Runs the main window's background and startup chores. It starts a hidden idle-heartbeat wrapper
 * while nothing is mining and tears it down again, checks the install once at startup, and
 * resolves and switches the UI language. It also relaunches the owned backend server under a
 * launch gate, filters resident mining session rows to the current run, debounces manual power
 * applies, derives the machine's minimum power floor for presets, sizes GPU cards, and supplies
 * localized guide texts. The heartbeat fields are set only by EnsureIdleHeartbeat and cleared by
 * StopIdleHeartbeat, and _lastIdleHeartbeatStartUtc also makes MiningBusyForLocalServerRelaunch
 * report busy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Torvovo.Control;
using Path = System.Windows.Shapes.Path;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// Fire-and-forget launcher for the wrapper in --idle-heartbeat mode. Every exception is
    /// swallowed, so a failed launch simply leaves no heartbeat and a later call may try again.
    /// </summary>
    private async void EnsureIdleHeartbeat()
    {
        // The control-host UI never owns a heartbeat process.
        if (IsControlHostUi) return;
        try
        {
            // Any mining activity, a pending exit or restart, a live miner, or an already running
            // heartbeat makes a heartbeat pointless or conflicting.
            if (_allowExit || _isMining || _startingMining || _restartPending ||
                _minerProcess is { HasExited: false } || IdleHeartbeatRunning())
                return;
            // Throttles restarts: a call within IdleHeartbeatRestartGap of the previous start does
            // nothing.
            if (DateTime.UtcNow - _lastIdleHeartbeatStartUtc < IdleHeartbeatRestartGap)
                return;
            var wrapperPath = ResolveToolPath("obvitor-wrapper.exe");
            // A missing wrapper returns before the timestamp is recorded, so the next call checks
            // the file again without waiting for the gap.
            if (!File.Exists(wrapperPath)) return;
            // Stamped before the await below, so a re-entrant call during ReadAsync is turned away
            // by the gap check instead of starting a second process.
            _lastIdleHeartbeatStartUtc = DateTime.UtcNow;
            // Clears any stale process and job references left from an earlier heartbeat before
            // new ones are stored.
            StopIdleHeartbeat();
            var psi = new ProcessStartInfo
            {
                FileName = wrapperPath,
                WorkingDirectory = _root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // A blank profile becomes an empty string, which keeps --profile off the command line.
            var profileArg = string.IsNullOrWhiteSpace(_settings.Profile) ? "" : _settings.Profile.Trim();
            // A null wallet is passed as an empty value rather than dropping the flag, so the
            // wrapper still receives the --wallet/value pair.
            var heartbeatArgs = new List<string>
            {
                "--root",
                _root,
                "--policy-url",
                BackendBase + "/v1/policy",
                "--idle-heartbeat",
                "--wallet",
                _settings.Wallet ?? "",
                "--worker",
                ComposeWorkerName(),
                "--devices",
                NormalizeDeviceSetting(_settings.Devices),
                "--lang",
                IsZh ? "zh" : "en"
            };
            if (profileArg.Length > 0)
            {
                heartbeatArgs.Add("--profile");
                heartbeatArgs.Add(profileArg);
            }
            // Netbar-related flags come from LanShare and depend on the silent background setting.
            heartbeatArgs.AddRange(LanShare.NetbarArgs(_settings.SingleBackgroundSilent));
            // ArgumentList quotes each entry separately, so a root path containing spaces reaches
            // the wrapper as one argument.
            foreach (var argument in heartbeatArgs) psi.ArgumentList.Add(argument);
            DisableProxyForChildProcess(psi);
            // This await can yield, and mining or exit state may change before it resumes.
            var capabilities = await WrapperCapabilities.ReadAsync(wrapperPath);
            // Re-checks the same conditions after the await, so a miner that started meanwhile is
            // not joined by a heartbeat.
            if (_allowExit || _isMining || _startingMining || _restartPending ||
                _minerProcess is { HasExited: false } || IdleHeartbeatRunning())
                return;
            // Capability-dependent configuration is applied before Start, and the matching
            // AttachWrapper call runs right after Start.
            TrustedBackendProcess.ConfigureWrapper(psi, capabilities.CoreBackendStdin);
            var process = new Process { StartInfo = psi, EnableRaisingEvents = false };
            // The handlers discard each line. They exist only to drain the redirected pipes,
            // because an unread pipe can fill and stall the child.
            process.OutputDataReceived += (_, ev) => _ = ev.Data;
            process.ErrorDataReceived += (_, ev) => _ = ev.Data;
            process.Start();
            TrustedBackendProcess.AttachWrapper(process, capabilities.CoreBackendStdin);
            // Job assignment is best effort; on failure the process keeps running without a guard
            // and _idleHeartbeatJob stays null.
            try
            {
                var guard = new JobObjectGuard();
                guard.AssignProcess(process);
                _idleHeartbeatJob = guard;
            }
            catch { }
            // Asynchronous reads begin only after both handlers are attached, so no output line
            // goes unhandled.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            _idleHeartbeatProcess = process;
            // The pid is published with a volatile write so readers on other threads see the new
            // value.
            Volatile.Write(ref _idleHeartbeatPid, process.Id);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Detaches the fields first, then disposes the job guard, kills the whole process tree and
    /// disposes the process. It is harmless to call when nothing runs, because every step tolerates
    /// null.
    /// </summary>
    private void StopIdleHeartbeat()
    {
        var process = _idleHeartbeatProcess;
        var guard = _idleHeartbeatJob;
        _idleHeartbeatProcess = null;
        _idleHeartbeatJob = null;
        // A pid of 0 marks that no heartbeat is tracked.
        Volatile.Write(ref _idleHeartbeatPid, 0);
        try { guard?.Dispose(); } catch { }
        try
        {
            // Kill and HasExited can throw, for example when the process is already gone. The
            // catch ignores that, and the finally still disposes the handle.
            if (process is { HasExited: false })
                process.Kill(entireProcessTree: true);
        }
        catch { }
        finally
        {
            try { process?.Dispose(); } catch { }
        }
    }

    // Runs once at startup: detect a broken/incomplete install and point at the fix, instead of a
    // later silent failure (e.g. an update that never replaces the loader, or log upload that does
    // nothing).
    private void CheckInstallIntegrity()
    {
        // The flag is set before the try, so even a throwing check is never repeated.
        if (_installChecked) return;
        _installChecked = true;
        try
        {
            var installRoot = InstallIntegrity.InstallRoot(AppContext.BaseDirectory, ToolEnv.DetectRoot);
            var missing = InstallIntegrity.Missing(installRoot);
            if (missing.Count == 0) return;
            // _installMissing is assigned only when something is missing, so a complete install
            // leaves it untouched.
            _installMissing = missing;
            var list = string.Join(", ", missing);
            // Txt picks the English or Chinese text for the active language.
            AppendLog(Txt(
                "Installation incomplete: missing " + list + ". Automatic update and remote log upload may fail. Extract the complete Torvovo package again.",
                "安装不完整:缺少 " + list + "。自动更新和远程取日志可能失败。请重新解压完整的 Torvovo 安装包。"));
        }
        catch { /* never block startup */ }
    }

    private string KernelPersistenceGuideText()
    {
        // Static bilingual guide about keeping downloaded and imported miner versions across
        // client updates.
        return Txt(
            "Valid downloaded and imported miner versions are kept in the client folder and reused after client updates; selected versions must still meet current compatibility requirements. Custom import copies the complete folder into downloads and no longer needs the original folder after success. Keep downloads and any legacy custom-kernels folder. If space is low, make room on the disk and retry; an update that cannot preserve the files leaves the previous installation in place.",
            "已下载的有效内核及自定义版本会保留在客户端目录中，更新客户端后仍可复用；选择版本时仍须满足当前兼容要求。自定义导入会完整复制到 downloads 目录，成功后不再依赖原文件夹。请保留 downloads 及旧的 custom-kernels 目录。空间不足时先自行整理磁盘再重试；无法完整保留文件时，本次更新不会替换原安装。");
    }

    // ---- 语言 / Language ----
    // The supported set and its metadata live in ClientI18n. The two-letter codes ("zh"/"en")
    // flow to the wrapper's --lang.

    internal static string LanguageForSystemCulture(string cultureName) => ClientI18n.ForSystemCulture(cultureName);

    /// <summary>
    /// Example: saved "en-US" with userChosen true returns "en-US". With userChosen false, or with
    /// a blank saved value, the system culture decides through ClientI18n.
    /// </summary>
    internal static string ResolveStartupLanguage(string saved, bool userChosen, string systemCulture)
    {
        if (userChosen && !string.IsNullOrWhiteSpace(saved)) return saved;
        return LanguageForSystemCulture(systemCulture);
    }

    // Schema 0 is an upgrade (existing installs predate language selection): a saved English
    // language counts as chosen, any other saved language does not. From schema 1 on, only an
    // explicit user choice counts.
    internal static bool MigrateLanguageChosen(int schema, string saved, bool userChosen)
    {
        // Example: schema 0 with saved "en-US" and no explicit choice returns true, while saved
        // "zh-CN" returns false. At schema 1, saved "en-US" without a choice returns false.
        if (userChosen) return true;
        if (schema == 0) return (saved ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    // A fresh install has no choice yet: start from the system language. A stored choice is honored.
    private void ResolveLanguageFromSystemIfNotChosen()
    {
        // Must run before the schema is set to 1 below, because the migration reads the old schema
        // value.
        _settings.LanguageUserChosen = MigrateLanguageChosen(
            _settings.LanguageSchema, _settings.Language, _settings.LanguageUserChosen);
        _settings.LanguageSchema = 1;   // migration is one-shot from here on
        // When no choice is recorded, the language is replaced by the system mapping on every
        // startup.
        _settings.Language = ResolveStartupLanguage(
            _settings.Language,
            _settings.LanguageUserChosen,
            System.Globalization.CultureInfo.CurrentUICulture.Name);
    }

    // Show the CURRENT language (not a generic globe).
    private void RefreshLanguageButton()
    {
        // Builds the menu on first use, so the marking loop below has items to mark.
        EnsureLanguageItems();
        var cur = ClientI18n.TwoLetter(_settings.Language);
        if (LanguageCurrentText != null)
            LanguageCurrentText.Text = ClientI18n.Languages.First(l => l.Item2 == cur).Item4;
        var language = Txt("Language", "语言");
        // In English the tooltip is just "Language"; in Chinese it reads "语言 · Language", so an
        // English reader can still find the switch.
        LanguageButton.ToolTip = language == "Language" ? language : language + " · Language";
        AutomationProperties.SetName(LanguageButton, LanguageButton.ToolTip as string);
        // Each item's Tag holds its two-letter code, so only the matching item gets the check mark
        // and accent color.
        foreach (var child in LanguageMenu.Children.OfType<Button>())
            MarkLanguageItem(child, Equals(child.Tag, cur));
    }

    private void EnsureLanguageItems()
    {
        // Returns early once children exist, so repeated calls never duplicate the items.
        if (LanguageMenu == null || LanguageMenu.Children.Count > 0) return;
        foreach (var (_, twoLetterCode, native, _) in ClientI18n.Languages)
        {
            var content = new Grid();
            content.Children.Add(new TextBlock { Text = native, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            // The check mark starts collapsed; MarkLanguageItem shows it on the current language.
            content.Children.Add(new Path
            {
                Data = Geometry.Parse("M2 7l4 4l8-9"),
                Stroke = (Brush)FindResource("AccentCyan"),
                StrokeThickness = 2,
                Width = 14,
                Height = 12,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = Visibility.Collapsed
            });
            // The Tag carries the two-letter code that LanguageItem_Click and
            // RefreshLanguageButton read back.
            var item = new Button
            {
                Tag = twoLetterCode,
                Content = content,
                Height = 34,
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Template = (ControlTemplate)LanguageMenu.FindResource("LanguageItemTemplate")
            };
            AutomationProperties.SetName(item, native);
            item.Click += LanguageItem_Click;
            LanguageMenu.Children.Add(item);
        }
    }

    private void MarkLanguageItem(Button item, bool current)
    {
        // Only buttons built by EnsureLanguageItems, with Grid content, are restyled; anything
        // else is skipped.
        if (item?.Content is not Grid grid) return;
        foreach (var child in grid.Children)
        {
            if (child is TextBlock text) text.Foreground = (Brush)FindResource(current ? "AccentCyan" : "TextSecondary");
            if (child is Path mark) mark.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void LanguageButton_Click(object sender, RoutedEventArgs e)
    {
        if (LanguagePopup == null) return;
        RefreshLanguageButton();
        // The offset is reset before toggling so a stale value from the last opening does not
        // carry over.
        LanguagePopup.HorizontalOffset = 0;
        LanguagePopup.IsOpen = !LanguagePopup.IsOpen;
        if (LanguagePopup.IsOpen && LanguagePopup.Child is FrameworkElement popupChild)
        {
            // The child is measured unconstrained to get its natural width before layout has run.
            popupChild.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Right-aligns the popup with the button. Example: a 40 px button and a 160 px popup
            // give an offset of -120, so both right edges line up.
            LanguagePopup.HorizontalOffset = LanguageButton.ActualWidth - popupChild.DesiredSize.Width;
        }
    }

    private void LanguageItem_Click(object sender, RoutedEventArgs e)
    {
        if (LanguagePopup != null) LanguagePopup.IsOpen = false;
        // A missing or non-string Tag falls back to "en".
        var twoLetterCode = (sender as Button)?.Tag as string ?? "en";
        var code = ClientI18n.FullCode(twoLetterCode);
        // The flag is set before the equality check, so re-picking the current language still
        // marks it as chosen in memory.
        _settings.LanguageUserChosen = true;     // a deliberate pick now overrides any system default
        if (string.Equals(_settings.Language, code, StringComparison.OrdinalIgnoreCase)) return;
        _settings.Language = code;
        ApplyLanguage();
        RefreshLanguageButton();
        // No save during initial loading. restartMining is false because a language change should
        // not restart the miner.
        if (!_loading) SaveSettingsFromUi(restartMining: false);
    }

    /// <summary>
    /// Besides active mining, testing and silent pauses, a heartbeat started within
    /// IdleHeartbeatPolicyFetchWindow also counts as busy.
    /// </summary>
    private bool MiningBusyForLocalServerRelaunch() =>
        _allowExit || _isMining || _startingMining || _restartPending || _isTesting ||
        _silentPauseInProgress || IsMinerProcessRunning() ||
        DateTime.UtcNow - _lastIdleHeartbeatStartUtc < IdleHeartbeatPolicyFetchWindow;

    /// <summary>
    /// Returns 0 when no live owned server exists, including when reading the process state throws.
    /// </summary>
    private int OwnedBackendPid()
    {
        try
        {
            var process = _serverProcess;
            return (process != null && !process.HasExited) ? process.Id : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// The first check is cheap and skips the gate. The second, after the gate is acquired, catches
    /// changes made while waiting. _deviceSignRelaunchRunning keeps overlapping callers out.
    /// </summary>
    private async Task MaybeRelaunchBackendForDeviceSignAsync()
    {
        if (_deviceSignRelaunchRunning) return;
        if (!_deviceSignRelaunch.ShouldRelaunch(OwnedBackendPid(), MiningBusyForLocalServerRelaunch())) return;
        _deviceSignRelaunchRunning = true;
        try
        {
            await _backendLaunchGate.WaitAsync();
            try
            {
                if (!_deviceSignRelaunch.ShouldRelaunch(OwnedBackendPid(), MiningBusyForLocalServerRelaunch()))
                    return;
                // The field is cleared before the kill so other code stops using the old process
                // right away.
                var old = _serverProcess;
                _serverProcess = null;
                // The kill and a wait of up to 5000 ms run off the UI thread. The old handle is
                // disposed even if the kill fails.
                await Task.Run(() =>
                {
                    try
                    {
                        if (old != null && !old.HasExited)
                        {
                            old.Kill(entireProcessTree: true);
                            old.WaitForExit(5000);
                        }
                    }
                    catch { } finally { old?.Dispose(); }
                });
                // The new backend is started while the gate is still held, so no other launch can
                // interleave.
                await Task.Run(EnsureBackendReadyCoreAsync);
            }
            finally
            {
                // The gate is released even when the launch throws, so later launches are not
                // blocked.
                _backendLaunchGate.Release();
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Always reset, so a failed relaunch does not block later attempts.
            _deviceSignRelaunchRunning = false;
        }
    }

    /// <summary>
    /// Returns null rather than stale statistics. Null means suppression before or after the
    /// request, or a different run identity afterwards (epoch, intent revision, launch generation
    /// or miner pid).
    /// </summary>
    private async Task<SessionsResponse> ReadResidentMiningSessionsAsync()
    {
        var before = _residentState;
        if (SuppressResidentMiningStatistics(before)) return null;
        var sessions = await GetJsonAsync<SessionsResponse>("/v1/sessions");
        var after = _residentState;
        if (SuppressResidentMiningStatistics(after))
            return null;
        // A null "before" snapshot skips this identity comparison entirely.
        if (before != null && (after == null || after.Epoch != before.Epoch
            || after.Runtime.IntentRevision != before.Runtime.IntentRevision
            || after.Runtime.LaunchGeneration != before.Runtime.LaunchGeneration
            || after.Runtime.MinerPid != before.Runtime.MinerPid))
            return null;
        // Rows are filtered only while the intent is Running; otherwise the sessions pass through
        // unfiltered.
        var mining = after?.Runtime?.Intent == Torvovo.Control.RunIntent.Running
            ? after.Mining
            : null;
        if (mining is not null && sessions?.Sessions != null)
        {
            // Because && binds tighter than ||, a row is dropped if its Timestamp parses to an
            // earlier second than the start, or its ReceivedAt parses to before StartedUtc. Rows
            // whose timestamps don't parse are kept. Example: start 12:00:00, sample 11:59:59 is
            // removed, sample 12:00:00.6 is kept. AssumeUniversal treats strings without an offset
            // as UTC.
            var started = mining.StartedUtc.ToUnixTimeSeconds();
            sessions.Sessions.RemoveAll(row =>
                DateTimeOffset.TryParse(row.Timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var sampled) &&
                sampled.ToUnixTimeSeconds() < started ||
                DateTimeOffset.TryParse(row.ReceivedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var received) &&
                received < mining.StartedUtc);
        }
        return sessions;
    }

    /// <summary>
    /// Suppressed when the runtime reports mining stopped, or when the intent is Running but no
    /// positive miner pid exists yet. A null snapshot is never suppressed.
    /// </summary>
    private static bool SuppressResidentMiningStatistics(Torvovo.Control.ControlHostSnapshot state) =>
        state is { } snapshot &&
        (ResidentUiRuntime.MiningHasStopped(snapshot.Runtime) ||
        snapshot.Runtime is { Intent: Torvovo.Control.RunIntent.Running, MinerPid: not > 0 });

    private void ApplyLocalSessionSnapshot(SessionsResponse sessions)
    {
        // A null response, such as a suppressed read, keeps the previous render.
        if (sessions == null) return;
        LatestSessionsResponse = sessions;
        RenderSessions(sessions.Sessions ?? new());
        UpdateDirectNodeStatus(sessions.Sessions ?? new());
        // Rebuilt on every snapshot; the power tuning statuses below read this map.
        _latestGpuHashrates = BuildGpuHashrateMap(sessions.Sessions);
        // The cards with a positive rate feed the driver watch's below-peak timer.
        if (_isMining) NoteDriverWatchGpuRows(_latestGpuHashrates.Values.Count(h => MiningHashrate.ParseHashrateValue(h).Value > 0));
        UpdateGpuTuningStatuses();
    }

    internal void CancelScheduledManualPowerApply() => _manualApplyTimer?.Stop();

    /// <summary>
    /// Debounce: each call stops and restarts the single shared timer with the new delay.
    /// </summary>
    private void ScheduleManualPowerApply(TimeSpan delay)
    {
        _manualApplyTimer ??= CreateManualApplyTimer();
        _manualApplyTimer.Stop();
        _manualApplyTimer.Interval = delay;
        _manualApplyTimer.Start();
    }

    private DispatcherTimer CreateManualApplyTimer()
    {
        var timer = new DispatcherTimer();
        timer.Tick += async (_, __) =>
        {
            // Stopped first so each schedule fires exactly once.
            timer.Stop();
            // An invalid thermal policy aborts quietly because no user action triggered this tick.
            if (!ValidateThermalPolicy(interactive: false)) return;
            bool ok;
            // When idle, only the core intent is written; while mining, the master tuning is
            // published together with the mining policy.
            if (!_isMining)
            {
                ok = await WriteCoreIntentAsyncForUi(_engineRun, restartMining: false);
                if (ok) UpdateGpuTuningStatuses();
            }
            else
            {
                ok = await PublishMasterTuningAsync("manual", publishMiningPolicy: true);
            }
            var detail = ok
                ? (IsZh ? "温度与功耗保护已自动应用" : "Thermal and power protection was applied automatically")
                : (IsZh ? "发布失败，将在下一轮自动重试" : "Publishing failed and will be retried automatically");
            // Failure is reported but not retried here; the message refers to the next regular
            // round.
            SetGpuTuningStatus("", detail);
            if (LatestSessionsResponse?.Sessions != null)
                RenderSessions(LatestSessionsResponse.Sessions);
        };
        return timer;
    }

    /// <summary>
    /// Takes the highest minimum percentage across cards, because the floor must satisfy the most
    /// restrictive card. It falls back to _powerCaps and then to the saved value, and never goes
    /// below 30.
    /// </summary>
    internal double MachineMinPowerPct()
    {
        var measured = _gpuTuningRows
            .Where(r => r.SupportsPowerLimit && r.MinPowerW > 0 && r.DefaultPowerW > 0)
            .Select(r => r.MinimumTargetPercent)
            .ToList();
        // Caps are rounded up to a tenth of a percent. Example: minW 143 and defW 150 give 953.33,
        // then ceil 954, which is 95.4.
        if (measured.Count == 0 && _powerCaps != null)
            measured = _powerCaps
                .Where(r => r.supports && r.minW > 0 && r.defW > 0)
                .Select(r => Math.Ceiling(r.minW / r.defW * 1000) / 10)
                .ToList();
        if (measured.Count > 0)
        {
            // Round up to the nearest percent so ~95% (measured 95.4%) stays selectable instead of
            // rejecting a setting the range label displays as 95%.
            var min = Math.Max(30, Math.Ceiling(measured.Max()));
            // The floor is persisted only when it changed, so it survives runs in which no
            // measurement is available.
            if (Math.Abs(_settings.MachineMinPowerPctSaved - min) > 0.001) _settings.MachineMinPowerPctSaved = min;
            return min;
        }
        // Example: with nothing measured, a saved 0 gives 30 and a saved 25 also gives 30.
        return _settings.MachineMinPowerPctSaved > 0 ? Math.Max(30, _settings.MachineMinPowerPctSaved) : 30;
    }

    internal void RefreshPowerPresetAvailability()
    {
        if (PerformancePresetBox == null) return;
        var min = MachineMinPowerPct();
        // Presets whose Tag is not a number keep their visibility.
        foreach (var item in PerformancePresetBox.Items.OfType<ComboBoxItem>())
            if (double.TryParse(item.Tag as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
                item.Visibility = pct >= min ? Visibility.Visible : Visibility.Collapsed;
        // If the selected preset is now hidden, selection moves to the lowest visible numeric
        // preset, if there is one.
        if (PerformancePresetBox.SelectedItem is ComboBoxItem current && current.Visibility == Visibility.Collapsed)
        {
            // Lowest still-available preset never ends up below the machine's measured floor.
            var fallback = PerformancePresetBox.Items.OfType<ComboBoxItem>()
                .Where(i => i.Visibility == Visibility.Visible && double.TryParse(i.Tag as string, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .OrderBy(i => double.Parse((string)i.Tag, CultureInfo.InvariantCulture))
                .FirstOrDefault();
            if (fallback != null) PerformancePresetBox.SelectedItem = fallback;
        }
        // Re-validate with the current floor: an existing target below it surfaces as an input error.
        ShowThermalInputErrors();
    }

    /// <summary>
    /// Card columns are sized in pixels: one to three columns, each at least GpuCardMinSlot wide.
    /// </summary>
    private void PerformanceGpuCards_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Example: with a 1000 px viewport and a 300 px minimum slot, floor(3.33) gives 3 columns,
        // each floor(333.33) - 10 = 323 px wide.
        var viewport = e.NewSize.Width;
        if (viewport <= 0 || PerformanceGpuCards == null) return;
        var columns = Math.Clamp((int)Math.Floor(viewport / GpuCardMinSlot), 1, 3);
        var width = Math.Floor(viewport / columns) - 10;   // 10 = the card's Margin 5+5
        // Changes under half a pixel are skipped so layout does not churn.
        if (PerformanceGpuCards.Resources["GpuCardWidth"] is double current && Math.Abs(current - width) < 0.5) return;
        PerformanceGpuCards.Resources["GpuCardWidth"] = width;
    }

    // The grid wraps its own ScrollViewer, which otherwise swallows the wheel and leaves GPU targets at the
    // bottom unreachable; hand the event to the whole Performance page.
    private void PerformanceGpuGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || PerformanceSection == null) return;
        // Marking the event handled stops the inner ScrollViewer; the copy raised on
        // PerformanceSection scrolls the page instead.
        e.Handled = true;
        PerformanceSection.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender
        });
    }

    private void TargetPercentBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Repeated edits reset one timer, so only the final value is applied.
        if (!_loading) ScheduleManualPowerApply(TimeSpan.FromMilliseconds(1200));
    }

    private string EmergencyNetworkRecoveryGuideText() => Txt(
        "If Relay mode loses its connection, Torvovo tries to reconnect. It keeps retrying while the connection is unavailable and keeps the working connection once service returns. Manual stops, internet café pauses and scheduled breaks take priority.\n\nRecovery keeps the current pool and leaves your saved connection settings as they are.\n\nIn Fleet, open My account → Connection recovery notices, enable notices, link Telegram and verify your email. The first complete failure and later recovery generate results; repeated retries do not repeat notices. Notification delays or failures do not block reconnection. Unlinked channels receive nothing. Automatic recovery must be permitted by the server.\n\nUpgrading keeps your account and device ownership. Existing controls require no new claim. For new controls, check which options are currently available. If an action shows “Result unconfirmed”, check the rig’s actual state before retrying. Unconfirmed actions are never repeated automatically.",
        "中转模式连接失败后，Torvovo 会尝试恢复。暂时无法连接时会持续重试，恢复后保持可用连接。手动停止、网吧让位和定时休息优先。\n\n恢复时会继续使用当前矿池，保存的连接设置不会改变。\n\n在群控“我的账户→线路恢复通知”中启用提醒，并绑定Telegram和验证邮箱。首次全部失败和后续恢复时发送结果，重复重试不重复提醒。通知延迟或发送失败不影响继续连接；未绑定的渠道不发送。自动恢复须由服务器允许。\n\n升级后保留现有账号和矿机归属，原有功能无需重新认领。新增功能以当前页面的可用项为准。若操作显示“结果待确认”，请先核对矿机实际状态，再决定是否重试。结果待确认的操作不会自动重复。");

    private string FleetDeviceVerificationGuideText() => Txt(
        "Fleet Control connects after account sign-in without an extra claim or device verification. Check the rig’s current connection state and command result; saving settings alone does not confirm application.",
        "群控在账号登录后自动连接，无需额外认领或验证本机。请查看矿机的当前连接状态和命令执行结果；保存配置不代表已经应用。");

    /// <summary>
    /// Returns a Markdown heading and body joined with CRLF line breaks, unlike the plain guide
    /// texts around it.
    /// </summary>
    private string ModularUpdateGuideText() =>
        "## " + Txt("Component updates", "组件更新") + "\r\n\r\n" + Txt(
            "New complete packages that support component updates can update the interface, background control and mining parts separately. Fixes may be available without a product-version change. Torvovo checks for updates in the background. For manual installation, use Fleet Control’s existing Update now and Batch update actions, based on the updates actually offered. Use the same actions for a complete client update: Torvovo downloads, verifies and extracts the complete package before restarting to install it. Older packages keep their existing update method.\n\nAn interface-only update keeps existing mining running. Replacing control or mining components stops the old mining process, then the new version restores the previous mining state. A manually stopped rig is not started. Updates that need to restart mining wait while the rig is yielding, on a scheduled break or awaiting a PC restart.\n\nDownloaded, prepared or Waiting for result does not mean installed. Fleet Control uses the final receipt. After the background program restarts, it continues checking the same task rather than reporting a pending result as failure or sending it again. Temporary network or update-check failures keep the current version running.\n\nEnabling netbar mode turns off Automatic seamless updates and saves that setting. Automatic installation follows the existing Automatic seamless updates switch. In ordinary mode, clients can prepare updates with the switch off. Netbar clients skip standalone component downloads and automatic installation. Update the master image manually, then synchronize client PCs through the diskless system. Turning netbar mode off does not turn automatic updates back on.\n\nMining-software downloads and version selection remain separate, preserving pool compatibility and the current recommendation. Official versions do not overwrite custom miners. Interface updates include their matching languages, guides and supporting files. Use the complete update rather than replacing a single program file manually.",
            "支持组件更新的新版完整安装包可分别更新界面、后台控制和挖矿部分；产品版本号相同也可能有修复。程序会在后台检查更新；需要手动安装时，使用群控现有的“立即更新”或“分批更新”，以实际显示的可用更新为准。需要更新完整客户端时，也使用这些入口；程序会先下载、校验并解压完整安装包，准备成功后再重启更新。旧安装包继续使用其原有更新方式。\n\n只更新界面时，正在运行的挖矿继续。更换后台控制或挖矿组件时，会停止旧挖矿进程，再由新版按更新前的状态恢复。已手动停止的不会被自动开挖；需要重新启动挖矿的更新，会在让位、定时休息或等待电脑重启期间延后安装。\n\n下载完成、准备就绪或“等待结果”不代表安装完成。群控以最终回执为准；后台程序重启后仍继续核对同一任务，不会把等待误报成失败或重复下发。网络或更新检查暂时失败时，继续使用当前版本。\n\n开启网吧模式会自动关闭并保存“自动无感更新”。 普通模式关闭该开关后仍可准备更新。网吧客户机跳过单独的组件下载和自动安装。请在母盘手动安装新版客户端，再按无盘系统流程同步客户机。关闭网吧模式不会自动重新开启自动更新。\n\n挖矿内核的下载和版本选择仍单独管理，保持矿池兼容要求及当前推荐设置；自定义内核不会被官方版本覆盖。界面更新包含对应的语言、指南和配套文件，请使用完整更新，不要只手动替换单个程序文件。");

    /// <summary>
    /// Shown in place of automatic updates while netbar mode is enabled.
    /// </summary>
    private string NetbarUpdateGuidance() =>
        Txt("Automatic updates are unavailable while Netbar mode is enabled. Update the client version in the master disk image manually; alternatively, find the master disk's fixed worker name in the fleet console and click Manual update.",
            "开启网吧模式后，不支持自动更新。请手动更新母盘镜像中的客户端版本；也可以在群控找到母盘对应的固定矿工名，点击手动更新。");
}
