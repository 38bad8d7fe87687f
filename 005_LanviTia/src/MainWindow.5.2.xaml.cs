using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one GPU's capability record. AMD data, when present, supplies the core, memory and
    /// voltage ranges and always reports ocEditable false. Otherwise the generic overclock offsets
    /// are used, and only for domains the helper found.
    /// </summary>
    internal static object CapEntry(int? index, int bus, string name, string vendor, GpuService.GpuRow? p,
        OcHelperClient.GpuInfo? o, DateTimeOffset? powerSampledAt = null)
    {
        // Watt-based figures need both a positive default and a positive minimum, so that the
        // percentages below never divide by zero. Without them the helper's own percent range is
        // used instead.
        bool hasPower = p is not null && p.defW > 0 && p.minW > 0;
        bool hasCurrent = hasPower && p!.curW > 0;
        var amd = o?.Amd;
        object? core = null;
        object? mem = null;
        if (amd is not null)
        {
            core = AmdRange(amd.GfxMax, amd.GfxMode ?? "absolute");
            mem = AmdRange(amd.VramMax, amd.VramMode ?? "absolute");
        }
        else if (o is not null)
        {
            core = o.OC.Core.Found
                ? new { cur = o.OC.Core.CurMHz, min = o.OC.Core.MinMHz, max = o.OC.Core.MaxMHz, editable = o.OC.Editable && o.OC.Core.Editable, mode = "offset" }
                : null;
            mem = o.OC.Mem.Found
                ? new { cur = o.OC.Mem.CurMHz, min = o.OC.Mem.MinMHz, max = o.OC.Mem.MaxMHz, editable = o.OC.Editable && o.OC.Mem.Editable, mode = "offset" }
                : null;
        }

        double? curPct;
        // The percent comes from the first source available: measured watts, then the generic
        // helper percent, then AMD's reported power.
        if (hasCurrent)
            curPct = Math.Round(p!.curW / p.defW * 1000) / 10;
        else if (amd is null)
            curPct = o?.PowerPct?.Cur;
        else
            curPct = amd.Power?.Cur;

        // A negative bus is reported as null. powerSampledAt is kept only when a current wattage
        // backs it.
        return new
        {
            index,
            bus = bus < 0 ? (int?)null : bus,
            name,
            vendor = string.IsNullOrEmpty(vendor) ? null : vendor,
            minW = hasPower ? p!.minW : (double?)null,
            defW = hasPower ? p!.defW : (double?)null,
            curW = hasCurrent ? p!.curW : (double?)null,
            powerSampledAt = hasCurrent ? powerSampledAt : null,
            minPct = hasPower ? Math.Ceiling(p!.minW / p.defW * 1000) / 10 : o?.PowerPct?.Min,
            maxPct = hasPower ? (double?)100 : o?.PowerPct?.Max,
            curPct,
            pctMode = hasPower ? "of_default" : o?.PowerPct is not null ? "delta" : null,
            core,
            mem,
            volt = amd is not null ? AmdRange(amd.GfxVolt, amd.VoltMode ?? "absolute") : null,
            ocEditable = amd is null && o is not null && o.OC.Editable,
            error = string.IsNullOrEmpty(o?.Error) ? null : o!.Error,
            source = amd?.Source,
        };
    }

    /// <summary>
    /// The bus id is taken from the tuning rows first, and from the backend power caps only when no
    /// tuning row matches.
    /// </summary>
    private int BusOfIndex(int idx)
    {
        var busId = _gpuTuningRows.FirstOrDefault(r => r.Index == idx)?.BusId
            ?? _powerCaps?.FirstOrDefault(r => r.idx == idx)?.busId;
        return OcHelperClient.BusFromPciId(busId);
    }

    private void DispatchCurrentMinerOutput(Process source, string data, bool isError)
    {
        try
        {
            // Output events arrive on pool threads, and HandleMinerOutput touches UI state, so the
            // call is marshalled onto the dispatcher.
            if (Dispatcher.CheckAccess())
                HandleMinerOutput(source, data, isError);
            else
                Dispatcher.Invoke(() => HandleMinerOutput(source, data, isError));
        }
        catch
        {
            // Ignore UI shutdown and stale-process race during close.
        }
    }

    private void NoteGuardProcessStarted()
    {
        // Bumping the generation invalidates any recovery already waiting in
        // RecoverGuardBacklogAsync. The first start opens an intent, and later starts count as
        // processes within that same intent.
        _guardGeneration++;
        if (!_guardIntentActive)
        {
            _guardRecovery.BeginIntent(DateTimeOffset.UtcNow);
            _guardIntentActive = true;
        }
        else
        {
            _guardRecovery.BeginProcess(DateTimeOffset.UtcNow);
        }
    }

    private void CancelGuardRecovery()
    {
        // The generation bump makes a pending recovery bail out after its delay.
        _guardGeneration++;
        _guardIntentActive = false;
        _guardRecovery.Cancel();
    }

    private bool GuardRecoveryEligible() =>
        _settings.ExpectedMining && _isMining && IsMinerProcessRunning()
        && !_userRequestedStop && !_allowExit && !_startingMining
        && !_restartPending && !_silentPauseInProgress && !_silentPausedByActivity
        && !IsSilentPauseActive() && !IsRestingNow() && !_startupAuthFailed
        && !_netWatchPaused
        // A known kernel fault owns recovery.
        && _kfTracker.CurrentClass == KernelFaultClass.None;

    private void NoteGuardRecoveryOutput(string line)
    {
        // A true result means the tracker decided a restart is due. The restart runs
        // fire-and-forget, so output handling is not blocked.
        if (_guardRecovery.ObserveLiveOutput(line, DateTimeOffset.UtcNow, GuardRecoveryEligible()))
            _ = RecoverGuardBacklogAsync();
    }

    private async Task RecoverGuardBacklogAsync()
    {
        // The generation and process are captured before the 5 s delay. Any start, cancel or
        // process swap during the wait makes the recovery abort.
        var generation = _guardGeneration;
        var process = _minerProcess;
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (generation != _guardGeneration || process != _minerProcess
            || !_guardRecovery.CanExecute(GuardRecoveryEligible()))
            return;
        AppendLog(Txt(
            "Repeated forwarding protection before any accepted share; restarting mining.",
            "首个接受份额前反复触发转发保护，正在重启挖矿程序。")
            + $" ({_guardRecovery.RestartCount}/2)");

        // Do not publish the stopping process through _minerProcess: the ordinary
        // start path intentionally handles "an existing process is still running".
        // The old identity is already captured above.
        _minerProcess = null;
        // The old job is detached and disposed before the kill. The new start then gets a fresh
        // job and never inherits the old one.
        TakeAndDisposeJob(ref _miningJob);
        // Kill(true) takes the whole child tree. A process that has already exited, or an access
        // error, is ignored.
        try { if (process != null && !process.HasExited) process.Kill(true); } catch { }
        await StartMiningSafelyAsync(true, MiningStartSource.GuardRecovery);
    }

    /// <summary>is the heartbeat child alive.</summary>
    private bool IdleHeartbeatRunning()
    {
        try { var p = _idleHeartbeatProcess; return p is not null && !p.HasExited; }
        catch { return false; }
    }

    /// <summary>
    /// This is async void, so every exception is swallowed below; nothing may escape onto the
    /// dispatcher.
    /// </summary>
    private async void EnsureIdleHeartbeat()
    {
        try
        {
            if (_allowExit || _isMining || _startingMining || _restartPending
                || (_minerProcess is Process mp && !mp.HasExited)) return;
            if (IdleHeartbeatRunning()) return;
            // Rate limit: a heartbeat that keeps exiting is relaunched at most once per
            // IdleHeartbeatRestartGap.
            if (DateTime.UtcNow - _lastIdleHeartbeatStartUtc < IdleHeartbeatRestartGap) return;

            var wrapper = ResolveToolPath("obvitor-wrapper.exe");
            if (!File.Exists(wrapper)) return;

            // The timestamp is set before the launch, so a launch that fails still counts against
            // the gap.
            _lastIdleHeartbeatStartUtc = DateTime.UtcNow;
            // Clears any exited process and its job before the new one is stored.
            StopIdleHeartbeat();

            var psi = new ProcessStartInfo
            {
                FileName = wrapper,
                WorkingDirectory = _root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            var prof = string.IsNullOrWhiteSpace(_settings.Profile) ? "" : _settings.Profile.Trim();
            // --idle-heartbeat: the wrapper is given the policy URL and runs the
            // idle heartbeat itself. Wallet/worker/devices are forwarded too.
            var hbArgs = new List<string>
            {
                "--root", _root, "--policy-url", BackendBase + "/v1/policy",
                "--idle-heartbeat",
                "--wallet", _settings.Wallet ?? "",
                "--worker", ComposeWorkerName(), "--devices",
                // Normalize at the wrapper boundary too.
                NormalizeDeviceSetting(_settings.Devices), "--lang", IsZh ? "zh" : "en",
            };
            if (prof.Length > 0)
            {
                hbArgs.Add("--profile");
                hbArgs.Add(prof);
            }

            hbArgs.AddRange(LanShare.NetbarArgs(_settings.SingleBackgroundSilent));

            foreach (var a in hbArgs) psi.ArgumentList.Add(a);
            DisableProxyForChildProcess(psi);
            var hbCaps = await WrapperCapabilities.ReadAsync(wrapper);
            // State can change while the wrapper answers --capabilities (mining
            // start, exit clearing _minerProcess): re-check before launching.
            if (_allowExit || _isMining || _startingMining || _restartPending
                || _minerProcess is { HasExited: false } || IdleHeartbeatRunning())
                return;
            TrustedBackendProcess.ConfigureWrapper(psi, hbCaps.CoreBackendStdin);
            var hbProc = new Process { StartInfo = psi, EnableRaisingEvents = false };
            // Redirected pipes must be drained, or the child can block once a pipe buffer fills.
            // The data is discarded.
            hbProc.OutputDataReceived += (_, ev) => { _ = ev.Data; };
            hbProc.ErrorDataReceived += (_, ev) => { _ = ev.Data; };
            hbProc.Start();
            TrustedBackendProcess.AttachWrapper(hbProc, hbCaps.CoreBackendStdin);
            // Put the heartbeat in its OWN kill-on-close job so every stop
            // path (StopIdleHeartbeat kill, explicit Stop&Exit KillTree,
            // natural heartbeat exit) can never leave a miner child orphaned.
            try
            {
                var hbJob = new JobObjectGuard();
                hbJob.AssignProcess(hbProc);
                // The job is stored only if assignment succeeded. StopIdleHeartbeat disposes it,
                // which ends the processes inside it.
                _idleHeartbeatJob = hbJob;
            }
            catch { /* fail closed enough: normal StopIdleHeartbeat kill path */ }
            hbProc.BeginOutputReadLine();
            hbProc.BeginErrorReadLine();
            _idleHeartbeatProcess = hbProc;
            // The pid is published with Volatile.Write for readers on other threads. It is 0 while
            // no heartbeat is owned.
            Volatile.Write(ref _idleHeartbeatPid, hbProc.Id);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>tear down (called before any miner start path).</summary>
    private void StopIdleHeartbeat()
    {
        // The fields are cleared before any teardown, so concurrent callers never see a process
        // that is being killed.
        var proc = _idleHeartbeatProcess;
        var hbJob = _idleHeartbeatJob;
        _idleHeartbeatProcess = null;
        _idleHeartbeatJob = null;
        Volatile.Write(ref _idleHeartbeatPid, 0);
        // The job is disposed before the direct kill, so children in the job end even if the kill
        // below throws.
        try { hbJob?.Dispose(); } catch { /* KILL_ON_JOB_CLOSE boundary */ }
        try
        {
            if (proc != null && !proc.HasExited)
                proc.Kill(true);
        }
        catch { }
        finally
        {
            try { proc?.Dispose(); } catch { }
        }
    }

    private void CheckInstallIntegrity()
    {
        // Once per process: the client folder does not change under a running
        // instance, and this touches disk.
        if (_installChecked)
            return;
        // The flag is set before the check, so a check that throws is not retried on later calls.
        _installChecked = true;
        try
        {
            var missing = InstallIntegrity.Missing(InstallIntegrity.InstallRoot(AppContext.BaseDirectory, ToolEnv.DetectRoot));
            if (missing.Count == 0)
                return;
            // The missing list is stored only when something is missing. An empty result leaves
            // the earlier value unchanged.
            _installMissing = missing;
            var names = string.Join(", ", missing);
            AppendLog(Txt(
                "Installation incomplete: missing " + names +
                ". Automatic update and remote log upload may fail. Extract the complete Torvovo package again.",
                "安装不完整:缺少 " + names + "。自动更新和远程取日志可能失败。请重新解压完整的 Torvovo 安装包。"));
        }
        catch
        {
            // Display only.
        }
    }

    private string KernelPersistenceGuideText() => Txt(
        "Valid downloaded and imported miner versions are kept in the client folder and reused after client updates; selected versions must still meet current compatibility requirements. Custom import copies the complete folder into downloads and no longer needs the original folder after success. Keep downloads and any legacy custom-kernels folder. If space is low, make room on the disk and retry; an update that cannot preserve the files leaves the previous installation in place.",
        "已下载的有效内核及自定义版本会保留在客户端目录中，更新客户端后仍可复用；选择版本时仍须满足当前兼容要求。自定义导入会完整复制到 downloads 目录，成功后不再依赖原文件夹。请保留 downloads 及旧的 custom-kernels 目录。空间不足时先自行整理磁盘再重试；无法完整保留文件时，本次更新不会替换原安装。");

    /// <summary>
    /// Startup language inference from the OS UI language.
    /// If never explicitly chosen, follow the current system UI language.
    /// Explicit user language wins.
    /// </summary>
    internal static string LanguageForSystemCulture(string cultureName) =>
        ClientI18n.ForSystemCulture(cultureName);
    internal static string ResolveStartupLanguage(string? saved, bool userChosen, string systemCulture)
    {
        // Explicit user language wins and is restored verbatim.
        if (userChosen && !string.IsNullOrWhiteSpace(saved))
            return saved!;
        // Never explicitly chosen: always follow the system UI language.
        return LanguageForSystemCulture(systemCulture);
    }

    /// <summary>
    /// Settings-migration enforcer. Schema 0 wrote the language before any
    /// language control existed. Only a non-zh value makes such history a user
    /// choice; zh is never promoted.
    /// </summary>
    internal static bool MigrateLanguageChosen(int schema, string? saved, bool userChosen)
    {
        if (userChosen) return true;
        // Only schema 0 history can be promoted. For example, schema 0 with "en-US" gives true,
        // schema 0 with "zh-CN" gives false, and schema 1 depends on userChosen alone.
        return schema == 0 && (saved ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Settings-layer enforcer. Run once after Load and before any UI
    /// initialization/localization, so the goal is reached through the same
    /// settings pipeline the language control uses.
    /// </summary>
    private void ResolveLanguageFromSystemIfNotChosen()
    {
        _settings.LanguageUserChosen = MigrateLanguageChosen(
            _settings.LanguageSchema, _settings.Language, _settings.LanguageUserChosen);
        // The schema is written after the migration, so the promotion rule applies at most once
        // per settings file.
        _settings.LanguageSchema = 1;
        _settings.Language = ResolveStartupLanguage(
            _settings.Language,
            _settings.LanguageUserChosen,
            CultureInfo.CurrentUICulture.Name);
    }


    /// <summary>
    /// Refreshes the language control's current value (title text + checkmark items).
    /// Called whenever the language applies: startup ApplyLanguage, item clicks, etc.
    /// </summary>
    private void RefreshLanguageButton()
    {
        EnsureLanguageItems();
        var cur = ClientI18n.TwoLetter(_settings.Language);
        if (LanguageCurrentText is not null)
            LanguageCurrentText.Text =
                ClientI18n.Languages.First(l => l.Item2 == cur).Item4;
        var tip = Txt("Language", "语言");
        // "Language · 语言" only in non-English UI; English shows plain "Language".
        LanguageButton.ToolTip = tip == "Language" ? tip : tip + " · Language";
        System.Windows.Automation.AutomationProperties.SetName(LanguageButton, LanguageButton.ToolTip as string);
        foreach (var item in LanguageMenu.Children.OfType<Button>())
            MarkLanguageItem(item, Equals(item.Tag, cur));
    }

    /// <summary>
    /// Builds the dropdown items (checkmark + label) the first time the
    /// dropdown opens. The checkmark is an outline path (not an emoji, which may
    /// not render), overlaid near the right inside a Grid.
    /// </summary>
    private void EnsureLanguageItems()
    {
        // Runs only once, because an existing item means the menu is already built.
        if (LanguageMenu is null || LanguageMenu.Children.Count > 0) return;
        foreach (var (_, code, label, _) in ClientI18n.Languages)
        {
            var content = new Grid();
            content.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            });
            var check = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M2 7l4 4l8-9"),
                Stroke = (Brush)FindResource("AccentCyan"),
                StrokeThickness = 2,
                Width = 14, Height = 12,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            content.Children.Add(check);
            var item = new Button
            {
                Tag = code,
                Content = content,
                Height = 34,
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Template = (ControlTemplate)LanguageMenu.FindResource("LanguageItemTemplate"),
            };
            System.Windows.Automation.AutomationProperties.SetName(item, label);
            item.Click += LanguageItem_Click;
            LanguageMenu.Children.Add(item);
        }
    }

    /// <summary>
    /// Switches an item's label highlight and checkmark visibility.
    /// </summary>
    private void MarkLanguageItem(Button item, bool current)
    {
        if ((item.Content as Grid) is not { } content) return;
        foreach (var child in content.Children)
        {
            if (child is TextBlock t)
                t.Foreground = (Brush)FindResource(current ? "AccentCyan" : "TextSecondary");
            else if (child is System.Windows.Shapes.Path p)
                p.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void LanguageButton_Click(object sender, RoutedEventArgs e)
    {
        if (LanguagePopup is null) return;
        RefreshLanguageButton(); // checkmark follows current value
        LanguagePopup.HorizontalOffset = 0;
        // A second click on the button closes the popup again.
        LanguagePopup.IsOpen = !LanguagePopup.IsOpen;
        // After the popup actually lays out, align its right edge to the button
        // (HorizontalOffset is in PlacementTarget coordinates; 0 = left edge
        // aligned with the button).
        if (LanguagePopup.IsOpen && LanguagePopup.Child is FrameworkElement fe)
        {
            // The popup child has no size until layout, so it is measured unconstrained to get its
            // width. For example, a button 40 wide and a child 120 wide give an offset of -80.
            fe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            LanguagePopup.HorizontalOffset = LanguageButton.ActualWidth - fe.DesiredSize.Width;
        }
    }

    private void LanguageItem_Click(object sender, RoutedEventArgs e)
    {
        if (LanguagePopup is not null) LanguagePopup.IsOpen = false;
        // A missing tag falls back to "en".
        var target = ClientI18n.FullCode((sender as Button)?.Tag as string ?? "en");
        // After the user has explicitly chosen one, no later auto-detect may override.
        _settings.LanguageUserChosen = true;
        if (string.Equals(_settings.Language, target, StringComparison.OrdinalIgnoreCase))
            return; // already current: only closes the dropdown
        _settings.Language = target;
        ApplyLanguage(); // status text + UI copy + language control value
        RefreshLanguageButton();
        if (!_loading)
            SaveSettingsFromUi(false); // persist so the next boot selects the chosen language
    }

    private bool MiningBusyForLocalServerRelaunch()
    {
        // A heartbeat started within the policy fetch window counts as busy, so the backend is not
        // restarted while it is fetching policy.
        return _allowExit || _isMining || _startingMining || _restartPending || _isTesting
            || _silentPauseInProgress || IsMinerProcessRunning()
            || DateTime.UtcNow - _lastIdleHeartbeatStartUtc < IdleHeartbeatPolicyFetchWindow;
    }

    private int OwnedBackendPid()
    {
        try { return _serverProcess is { HasExited: false } p ? p.Id : 0; }
        catch { return 0; }
    }

    private async Task MaybeRelaunchBackendForDeviceSignAsync()
    {
        // Cheap pre-check outside the gate. The flag stops overlapping runs from a re-entrant
        // caller.
        if (_deviceSignRelaunchRunning
            || !_deviceSignRelaunch.ShouldRelaunch(OwnedBackendPid(), MiningBusyForLocalServerRelaunch()))
            return;
        _deviceSignRelaunchRunning = true;
        try
        {
            await _backendLaunchGate.WaitAsync();
            try
            {
                // Checked again under the gate, because busy state or the owned pid may have
                // changed while waiting.
                if (!_deviceSignRelaunch.ShouldRelaunch(OwnedBackendPid(), MiningBusyForLocalServerRelaunch()))
                    return;

                var old = _serverProcess;
                // The field is cleared first, so nothing else uses or relaunches the old process.
                _serverProcess = null;
                // The old child's exit and disposal must finish before the new
                // backend is started.
                await Task.Run(() =>
                {
                    try
                    {
                        if (old is { HasExited: false })
                        {
                            old.Kill(true);
                            // The wait is bounded at 5 s. Dispose still runs if the process has
                            // not exited by then.
                            old.WaitForExit(5000);
                        }
                    }
                    catch { }
                    finally { old?.Dispose(); }
                });
                await Task.Run(EnsureBackendReadyCoreAsync);
            }
            finally { _backendLaunchGate.Release(); }
        }
        catch (Exception) { }
        finally { _deviceSignRelaunchRunning = false; }
    }

    private void ApplyLocalSessionSnapshot(SessionsResponse? sessions)
    {
        if (sessions is null)
            return;
        // A null session list is treated as empty, so the rendered sessions and node status are
        // cleared rather than left stale.
        RenderSessions(sessions.Sessions ?? new List<SessionPayload>());
        UpdateDirectNodeStatus(sessions.Sessions ?? new List<SessionPayload>());
        _latestGpuHashrates = BuildGpuHashrateMap(sessions.Sessions);
        UpdateGpuTuningStatuses();
    }

    internal void CancelScheduledManualPowerApply()
    {
        // One-off commands whose input can no longer be trusted (file edit/delete,
        // admin token changed) must not fire 1.2 s later and write stale state with
        // existing credentials.
        _manualApplyTimer?.Stop();
    }


    private void ScheduleManualPowerApply(TimeSpan delay)
    {
        _manualApplyTimer ??= CreateManualApplyTimer();
        // Stop and restart reset the countdown, which makes repeated calls debounce to one apply
        // after the last call.
        _manualApplyTimer.Stop();
        _manualApplyTimer.Interval = delay;
        _manualApplyTimer.Start();
    }

    private DispatcherTimer CreateManualApplyTimer()
    {
        var t = new DispatcherTimer();
        t.Tick += async (_, _) =>
        {
            // One-shot: the timer is stopped first and fires again only when rescheduled.
            t.Stop();
            if (_restartPending)
            {
                AppendLog(Txt("Miner is restarting triggered by 'Apply only'; manual settings will be sent and reapplied after restart.", "矿机正被「仅应用」自动重启，手动调参已发送并将在重启后重新应用。"));
                return;
            }

            bool hasActiveBoard = false;
            try
            {
                var sessions = await _api.SessionsAsync();
                UpdateMiningStateFromSessions(sessions);
                ApplyLocalSessionSnapshot(sessions);
                hasActiveBoard = GetPreferredLocalSession(sessions?.Sessions) is not null;
            }
            catch
            {
                // A failed session fetch only changes the advisory text. The apply is still
                // submitted.
                hasActiveBoard = false;
            }

            OptionalResponse result;
            try
            {
                result = await SubmitManualPowerAdminJobAsync();
            }
            catch (BackendBusyException ex)
            {
                ApplyBackendBusyState(ex);
                AppendLog(ClientI18n.BackendBusyText + (_currentBackendJobId is { Length: > 0 } jid ? $" {jid}" : ""));
                return;
            }
            catch (HttpRequestException) { AppendLog(Txt("Auto apply failed; will retry on next edit.", "参数自动应用失败，下次调整会自动重试。")); return; }
            catch (TaskCanceledException) { AppendLog(Txt("Auto apply timed out; will retry on next edit.", "参数自动应用超时，下次调整会自动重试。")); return; }

            if (!result.Ok)
            {
                // Falls back to a generic message when the backend gives no text.
                AppendLog(result.Text is { Length: > 0 } e ? e : Txt("No compatible managed-miner application channel is available.", "当前没有可用的运行中托管矿机可应用参数。"));
                return;
            }

            string extra;
            if (!hasActiveBoard && !_isMining && _settings.ExpectedMining)
            {
                // Advisory only; the command above is still authoritative.
                extra = Txt("; this client has no confirmed active board but the backend will revalidate the per-miner command.", "；当前客户端未确认有活跃板卡，后端会再次校验单矿机指令。");
            }
            else
                extra = "";
            AppendLog(Txt("Power limit applied.", "参数已自动应用。") + extra);
        };
        return t;
    }

    /// <summary>
    /// Machine minimum power lower bound: max of derived lower bounds (ceiling) from each card's power range.
    /// </summary>
    internal double MachineMinPowerPct()
    {
        var pcts = _gpuTuningRows
            .Where(static r => r.SupportsPowerLimit && r.MinPowerW > 0 && r.DefaultPowerW > 0)
            .Select(static r => r.MinimumTargetPercent)
            .ToList();
        if (pcts.Count == 0 && _powerCaps is not null)
        {
            // Fall back to the backend's power caps when no tuning rows are available.
            pcts = _powerCaps
                .Where(static r => r.supports && r.minW > 0 && r.defW > 0)
                .Select(r => Math.Ceiling(r.minW / r.defW * 1000) / 10)
                .ToList();
        }
        if (pcts.Count > 0)
        {
            // Bottom tier must be reachable by every card and rounded up, so no card is driven below its floor.
            var floor = Math.Max(30, Math.Ceiling(pcts.Max()));
            // The floor is saved only when it moves by more than 0.001, so unchanged values do not
            // dirty the settings.
            if (Math.Abs(_settings.MachineMinPowerPctSaved - floor) > 0.001)
                _settings.MachineMinPowerPctSaved = floor;
            return floor;
        }
        // Offline/unavailable: keep last successful floor, so preset availability does not bounce.
        if (_settings.MachineMinPowerPctSaved > 0)
            return Math.Max(30, _settings.MachineMinPowerPctSaved);
        return 30;
    }

    /// <summary>
    /// Presets below machine minimum limit are hidden.
    /// </summary>
    internal void RefreshPowerPresetAvailability()
    {
        if (PerformancePresetBox is null) return;
        double minPct = MachineMinPowerPct();
        foreach (var item in PerformancePresetBox.Items.OfType<ComboBoxItem>())
        {
            // An item whose tag does not parse keeps its current visibility.
            if (double.TryParse(item.Tag as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var pct))
                item.Visibility = pct >= minPct ? Visibility.Visible : Visibility.Collapsed;
        }
        if (PerformancePresetBox.SelectedItem is ComboBoxItem sel && sel.Visibility == Visibility.Collapsed)
        {
            // Current preset no longer allowed: switch to the lowest allowed preset, prevent submitting a violating value.
            var fallback = PerformancePresetBox.Items.OfType<ComboBoxItem>()
                .Where(static i => i.Visibility == Visibility.Visible
                    && double.TryParse(i.Tag as string, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .OrderBy(static i => double.Parse((string)i.Tag!, CultureInfo.InvariantCulture))
                .FirstOrDefault();
            if (fallback is not null) PerformancePresetBox.SelectedItem = fallback;
        }
        ShowThermalInputErrors();
    }

    private void PerformanceGpuCards_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = e.NewSize.Width;
        if (width <= 0 || PerformanceGpuCards is null) return;
        // Fewest rows for a 3-card rig: 3/row once the section is wide enough
        // (>= 3 x 270), else fewer per row.
        var columns = Math.Clamp((int)Math.Floor(width / GpuCardMinSlot), 1, 3);
        // -10: each card has a Margin=5 gutter, so a row needs
        // its slot width minus 10 or the wrap panel breaks the row.
        var cardWidth = Math.Floor(width / columns) - 10;
        // Changes under half a pixel are skipped, which avoids resource churn and re-layout on
        // every size event.
        if (PerformanceGpuCards.Resources["GpuCardWidth"] is double cur && Math.Abs(cur - cardWidth) < 0.5) return;
        PerformanceGpuCards.Resources["GpuCardWidth"] = cardWidth;
    }

    private void PerformanceGpuGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || PerformanceSection is null) return;
        // The inner grid would otherwise swallow the wheel. The event is re-raised on the outer
        // section so the page scrolls.
        e.Handled = true;
        PerformanceSection.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sender,
        });
    }

    private void TargetPercentBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loading) return;
        // Text change restarts the timer, scheduling apply 1.2 s after typing stops.
        ScheduleManualPowerApply(TimeSpan.FromMilliseconds(1200));
    }
}
