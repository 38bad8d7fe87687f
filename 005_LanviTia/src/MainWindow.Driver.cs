/*
 * Drives the window's automatic-restart-on-failure switch, its restart notice and its cancel path,
 * shows the F2Pool pool-stats card, and builds the start info for the fault heartbeat process. In
 * local mode the window tracks the pending reboot in fields such as _dcRebootScheduled,
 * _dcSuppressed and _dcNoticeWindow, and aborts a Windows shutdown through "shutdown /a". Under
 * the control host (IsControlHostUi) it sends configure and cancel requests to the host instead,
 * then mirrors the host's failure projection into the same fields. F2Pool refreshes are gated by
 * _poolStatsRequests: results for a selection that has changed meanwhile are dropped, and
 * otherwise either fill the card or overlay a hint.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Torvovo.Control;

namespace LanviTia
{
    public partial class MainWindow
    {
        // ==================================================================================================
        // Automatic reboot on driver crash
        //
        // Torvovo detects the faults that ordinary miner restarts cannot fix and then restarts
        // either the App or the whole computer:
        //   Restart App: the background program exits or stops responding, or the miner produces
        //     no long-running output.
        //   Restart computer: the GPU driver stops responding, the GPU disappears from the
        //     system or reports a device error, or the operating system reports a GPU hang.
        // Failures caused by an unsupported GPU, missing virtual/GPU memory, a lost network or
        // pool connection, antivirus removal, or wrong settings stop mining with a clear reason.
        // ==================================================================================================

        // Tells the user the PC is about to restart, and how to stop it.
        private void ShowDriverCrashRebootNotice()
        {
            // Closing the previous notice first means only one restart dialog is open at a time.
            _dcNoticeWindow?.Close();
            // The dialog is owned by the main window only while that window is shown and not in
            // background mode; otherwise it has no owner and is centered on the screen.
            bool ownerVisible = IsVisible && !_isInBackgroundMode;
            var window = new Window
            {
                Title = "Torvovo",
                Owner = ownerVisible ? this : null,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = ownerVisible
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true,
            };
            NetbarAvoidEditor.ApplyAppTheme(window);
            var stack = new StackPanel { Margin = new Thickness(16) };
            // The two texts match the two cancel paths: under the control host, cancelling resumes
            // mining; locally, mining has already stopped and CancelDriverCrashRebootAsync keeps
            // it stopped by setting _dcSuppressed.
            stack.Children.Add(new TextBlock
            {
                Text = IsControlHostUi
                    ? Txt("A GPU failure was detected. The PC will restart automatically. Cancelling the restart resumes mining if you have not stopped it.",
                        "检测到显卡故障，电脑将自动重启。取消重启后，如未手动停止，将恢复挖矿。")
                    : Txt("A GPU failure was detected and mining stopped. The PC will restart in 60 seconds "
                        + "and mining will resume after the restart.\n\nIf you cancel, mining stays stopped; "
                        + "press Start when you want to mine again.",
                        "检测到显卡故障,挖矿已停止。电脑将在 60 秒后自动重启,重启后自动接着挖。\n\n"
                        + "点「取消重启」后挖矿保持停止,需要时请手动点开始挖矿。"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14),
            });
            // IsCancel makes Escape trigger this button, so pressing Escape also attempts to
            // cancel the restart.
            var cancel = new Button
            {
                Content = Txt("Cancel restart", "取消重启"),
                MinWidth = 110,
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Right,
                IsCancel = true,
            };
            cancel.Click += async (_, _) =>
            {
                // The button stays disabled while the cancel is awaited, so repeated clicks cannot
                // send several aborts at once.
                cancel.IsEnabled = false;
                try
                {
                    // The window closes only when cancellation reports success; in that case the
                    // early return leaves the button disabled on a closing window.
                    if (await CancelDriverCrashRebootAsync())
                    {
                        window.Close();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    AppendLog(Txt("Could not cancel the restart: " + ex.Message,
                        "没能取消重启:" + ex.Message));
                }
                // This line is reached only after a failure or an exception, so the user can retry
                // while the countdown keeps running.
                cancel.IsEnabled = true;
            };
            stack.Children.Add(cancel);
            window.Content = stack;
            // The ReferenceEquals check stops a superseded window's Closed event from clearing the
            // field once it already points to a newer notice.
            window.Closed += (_, _) => { if (ReferenceEquals(_dcNoticeWindow, window)) _dcNoticeWindow = null; };
            _dcNoticeWindow = window;
            window.Show();
        }
        /// <summary>
        /// Returns true when no reboot is left pending, which is the signal for the dialog to
        /// close; the control-host path delegates to the host instead.
        /// </summary>
        private async Task<bool> CancelDriverCrashRebootAsync()
        {
            if (IsControlHostUi) return await CancelResidentDriverCrashAsync();
            // With nothing scheduled locally there is nothing to abort, so this counts as success.
            if (!_dcRebootScheduled) return true;
            // shutdown.exe runs on a worker thread so the UI thread is not blocked while it waits
            // for the process.
            CommandResult r = await Task.Run(() => RunProcessCapture("shutdown.exe", new[] { "/a" }, 10000));
            // DriverCrashPolicy.AbortSucceeded judges the exit code; on failure none of the state
            // below changes, so the scheduled flag and the countdown remain in place.
            if (!DriverCrashPolicy.AbortSucceeded(r.ExitCode))
            {
                // Leave the reboot armed: the window says so, and the countdown continues.
                AppendLog(Txt(
                    $"Could not cancel the restart (shutdown /a returned {r.ExitCode}). " +
                    "Run \"shutdown /a\" in a command prompt right away.",
                    $"没能取消重启(shutdown /a 返回 {r.ExitCode}),请马上在命令行里运行 shutdown /a。"));
                return false;
            }
            // Clear the flag first, then stop the countdown, then set _dcSuppressed so no new
            // automatic reboot is armed until the user presses Start again.
            _dcRebootScheduled = false;
            _dcCountdownTimer?.Stop();
            _dcSuppressed = true;
            // Hands the scheduled reboot time to UndoDriverCrashRebootRecord, because this reboot
            // is no longer going to happen.
            UndoDriverCrashRebootRecord(_dcScheduledRebootUtc, "");
            AppendLog(Txt(
                "Restart cancelled. Mining stays stopped; press Start to mine again "
                + "(automatic reboot is paused until then).",
                "已取消重启。挖矿保持停止,需要时请手动点开始挖矿(在那之前不会再自动重启)。"));
            return true;
        }

        /// <summary>
        /// Runs at startup and reports two one-shot notices saved before a restart, clearing each
        /// one so it is shown at most once.
        /// </summary>
        private void NoteDriverCrashRebootOnStartup()
        {
            string faultApp = _settings.FaultAppRestartNotice;
            if (!string.IsNullOrWhiteSpace(faultApp))
            {
                AppendLog(Txt(
                    "Torvovo was restarted automatically because the mining background program stopped responding (" + faultApp + ").",
                    "上次因挖矿后台程序无响应,自动重启了 Torvovo(" + faultApp + ")。"));
                _settings.FaultAppRestartNotice = "";
                // A failed save is ignored; the notice has already been cleared in memory for this
                // session.
                try { SaveSettings(_settings); } catch { }
            }
            string notice = _settings.DriverCrashRebootNotice;
            if (string.IsNullOrWhiteSpace(notice)) return;
            // The recorded reboot only counts if Windows actually shut down after it was recorded:
            // the notice is kept until mining restarts, so a launch that never reached it (the
            // user rebooted by hand) must not be reported as an automatic one.
            DateTime rebootUtc = (_settings.DriverCrashRebootsUtc ?? new List<DateTime>()).DefaultIfEmpty(DateTime.MinValue).Max();
            // Estimates boot time as now minus system uptime. Example: at 12:00 with 5 minutes of
            // uptime, boot is 11:55; a reboot recorded at 11:54 is earlier than that, so the
            // reboot is reported as automatic.
            DateTime bootUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
            if (rebootUtc != DateTime.MinValue && bootUtc >= rebootUtc)
                AppendLog(Txt(
                    "Last restart was automatic because of a GPU failure (" + notice + ").",
                    "上次因显卡故障自动重启(" + notice + ")"));
            // The notice is cleared even when it was not reported, so a manual reboot does not
            // keep it waiting for a later launch.
            _settings.DriverCrashRebootNotice = "";
            try { SaveSettings(_settings); } catch { }
        }

        private void AutoRebootOnDriverCrash_Changed(object sender, RoutedEventArgs e)
        {
            // The warning is refreshed even while settings are loading, so it matches the loaded
            // checkbox state.
            UpdateDriverCrashWarn();
            // During loading nothing else runs, so restoring saved settings neither changes the
            // prerequisites nor writes to the log.
            if (_loading) return;
            if (IsControlHostUi)
            {
                // The host owns the setting in this mode. The task is not awaited, and
                // ConfigureResidentDriverCrashAsync catches its own errors.
                _ = ConfigureResidentDriverCrashAsync(AutoRebootOnDriverCrashCheck?.IsChecked == true);
                return;
            }
            if (AutoRebootOnDriverCrashCheck?.IsChecked == true)
            {
                // The feature needs the app to start with Windows and to start mining there; turn
                // both on so the switch is sufficient on its own.
                _applyingSilentPrerequisites = true;
                try
                {
                    // These two boxes are set in code with _applyingSilentPrerequisites raised;
                    // the finally block lowers the flag even if a change handler throws.
                    if (AutostartCheck != null) AutostartCheck.IsChecked = true;
                    if (AutoMineCheck != null) AutoMineCheck.IsChecked = true;
                }
                finally { _applyingSilentPrerequisites = false; }
                // A fresh switch gets the full budget rather than inheriting a loop counted
                // while it was off.
                _settings.DriverCrashRebootsUtc = new List<DateTime>();
                // Clears the logged-loop and suppression flags as well, so the fresh switch starts
                // with no pause carried over.
                _dcLoopLogged = false;
                _dcSuppressed = false;
                SaveSettingsFromUi(true);
                // Starts reading a baseline without awaiting it, and only when the user wants to
                // mine and no baseline has been captured yet.
                if (_dcUserWantsMining && _dcBaseline == null) ReadDriverCrashBaselineAsync(_dcSession);
                AppendLog(Txt(
                    "Auto restart on failure enabled: Start with Windows and auto mining were turned on.",
                    "已开启故障自动重启:已自动打开开机启动和启动后自动挖矿。"));
            }
            else
            {
                // Turning the switch off is also what cancels a restart that is already pending:
                // disabling automation must not leave the machine about to shut itself down.
                if (_dcRebootScheduled) AbortScheduledRebootAsync("the switch was turned off", "开关被关掉了", false);
                SaveSettingsFromUi(false);
                AppendLog(Txt("Auto restart on failure disabled.", "已关闭故障自动重启。"));
            }
            // Refreshed again because the branch above may have checked the two prerequisite
            // boxes.
            UpdateDriverCrashWarn();
            KickFleetReport();
        }

        /// <summary>
        /// The warning shows only when the switch is on and at least one prerequisite is off.
        /// Example: switch on, autostart on, auto mine off gives Visible; with the switch off it is
        /// always Collapsed.
        /// </summary>
        private void UpdateDriverCrashWarn()
        {
            if (AutoRebootOnDriverCrashWarn == null) return;
            bool show = AutoRebootOnDriverCrashCheck?.IsChecked == true
                && !(AutostartCheck?.IsChecked == true && AutoMineCheck?.IsChecked == true);
            // The text is reset on every call, so a language change also updates it.
            AutoRebootOnDriverCrashWarn.Text = Txt(
                "\"Start with Windows\" or \"Start mining when app opens\" is off: after an automatic restart, "
                + "mining will not resume by itself.",
                "「开机启动」或「启动后自动挖矿」没开:自动重启后不会自动接着挖。");
            AutoRebootOnDriverCrashWarn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NoteDriverCrashPrerequisiteChanged(object sender)
        {
            UpdateDriverCrashWarn();
            // The log line is written only when the switch is on, the sender is one of the two
            // prerequisite boxes, and that box has just been unchecked.
            if (AutoRebootOnDriverCrashCheck?.IsChecked == true
                && (ReferenceEquals(sender, AutostartCheck) || ReferenceEquals(sender, AutoMineCheck))
                && sender is CheckBox changed
                && changed.IsChecked != true)
            {
                AppendLog(Txt(
                    "Note: with this off, mining will not resume by itself after an automatic restart.",
                    "注意:关掉这项后,故障自动重启后不会自动接着挖。"));
            }
        }

        private void ApplyDriverCrashLabels()
        {
            if (AutoRebootOnDriverCrashTitle != null)
                AutoRebootOnDriverCrashTitle.Text = Txt("Auto restart on failure", "故障自动重启");
            if (AutoRebootOnDriverCrashHint != null)
                AutoRebootOnDriverCrashHint.Text = Txt(
                    "When mining hits one of the faults below and restarting the miner does not fix it, Torvovo restarts itself or the PC, and mining resumes automatically afterwards:\n"
                    + "· Restart Torvovo: the mining background program exits or stops responding, or the miner produces no output for a long time.\n"
                    + "· Restart the PC: the GPU driver stops responding, a GPU disappears from the system or reports a device error, or a GPU hangs (and restarting the miner does not recover it).\n"
                    + "In the following cases nothing is restarted; mining stops and the reason is shown: unsupported GPU model, not enough virtual memory or GPU memory, network or pool connection lost, antivirus deleted the miner, wrong settings.\n"
                    + "Turning this on also turns on Start with Windows and auto mining. Before the PC restarts there is a 60-second countdown that can be cancelled; at most 3 automatic PC restarts in 6 hours; a fault within 20 minutes after the PC starts does not restart the PC automatically.",
                    "挖矿出现以下故障、且重启挖矿内核无法恢复时,自动重启软件或电脑,重启后自动继续挖矿:\n"
                    + "· 重启软件:挖矿后台程序退出或无响应,或挖矿内核长时间无输出。\n"
                    + "· 重启电脑:显卡驱动停止响应,显卡从系统中消失或报设备错误,或显卡卡死(重启挖矿内核后仍无法恢复)。\n"
                    + "以下情况不会重启,而是停止挖矿并提示原因:显卡型号不支持,虚拟内存或显存不足,网络或矿池连接中断,杀毒软件删除内核,设置错误。\n"
                    + "开启后同时开启开机启动和启动后自动挖矿。重启电脑前有 60 秒倒计时,可以取消;6 小时内最多自动重启电脑 3 次;开机 20 分钟内发生的故障不会自动重启电脑。");
            // Called after the labels so the warning text is also switched to the current
            // language.
            UpdateDriverCrashWarn();
        }

        private string ResidentDomainEventText(ControlEventRecord item)
        {
            // A blank event text returns null rather than an empty line.
            if (string.IsNullOrWhiteSpace(item.Text)) return null;
            // When the payload carries a string message_zh, it becomes the Chinese half passed to
            // Txt; otherwise the event text is used as it is.
            var localized = item.Payload is JsonElement messagePayload
                ? ResidentOcField(messagePayload, "message_zh")
                : null;
            string text = localized?.ValueKind == JsonValueKind.String
                ? Txt(item.Text, localized.Value.GetString() ?? item.Text)
                : item.Text;
            // Only netbar-rest events with one of these two codes can gain a reason suffix.
            if (item.Kind == "netbar-rest" && item.Code is "netbar_waiting_before_start" or "netbar_yielded"
                && item.Payload is JsonElement eventPayload) {
                // The reason is read from a "details" object when present, otherwise from the
                // payload itself.
                var details = ResidentOcField(eventPayload, "details") ?? eventPayload;
                var reason = ResidentOcField(details, "reason");
                var reasonZh = ResidentOcField(details, "reason_zh");
                // The suffix is added only when both the English and the Chinese reason are
                // strings.
                if (reason?.ValueKind == JsonValueKind.String && reasonZh?.ValueKind == JsonValueKind.String) {
                    string detail = Txt(reason.Value.GetString() ?? "", reasonZh.Value.GetString() ?? "");
                    // An empty reason for the current language adds nothing.
                    if (!string.IsNullOrWhiteSpace(detail))
                        text += " " + Txt("Reason: " + detail, "原因：" + detail);
                }
            }
            return text;
        }

        /// <summary>
        /// Does nothing outside control-host mode. Once the host reports that no reboot is
        /// scheduled, any open notice is closed.
        /// </summary>
        private void ApplyResidentDriverCrashProjection(JsonElement failure)
        {
            if (!IsControlHostUi) return;
            bool noticeChanged = ApplyResidentDriverCrashProjectionCore(failure);
            if (!_dcRebootScheduled)
            {
                _dcNoticeWindow?.Close();
                return;
            }
            // Push a dialog only for a newly minted reboot. The same scheduled projection
            // repeated by a snapshot or acknowledgement remains one timeline entry.
            if (noticeChanged) ShowDriverCrashRebootNotice();
        }

        /// <summary>
        /// Copies the host's failure projection into local state. Only a JSON true counts for
        /// RebootScheduled and Suppressed, so a missing field means false. Returns true only for a
        /// scheduled reboot whose RebootAtUtc parses and differs from the last one seen.
        /// </summary>
        internal bool ApplyResidentDriverCrashProjectionCore(JsonElement failure)
        {
            bool scheduled = ResidentOcField(failure, "RebootScheduled") is JsonElement r
                && r.ValueKind == JsonValueKind.True;
            DateTime? rebootAt = ResidentOcField(failure, "RebootAtUtc") is JsonElement u
                && u.ValueKind == JsonValueKind.String && u.TryGetDateTime(out DateTime parsed)
                ? parsed : (DateTime?)null;
            _dcRebootScheduled = scheduled;
            _dcSuppressed = ResidentOcField(failure, "Suppressed") is JsonElement s
                && s.ValueKind == JsonValueKind.True;
            // Forgetting the remembered time means a later schedule, even one with the same time,
            // shows the dialog again.
            if (!scheduled)
            {
                _residentDriverNoticeAt = null;
                return false;
            }
            // Example: two snapshots with the same RebootAtUtc return true and then false. A
            // scheduled projection with a missing or unparsable time returns false and keeps the
            // earlier remembered time.
            if (rebootAt == null || _residentDriverNoticeAt == rebootAt) return false;
            _residentDriverNoticeAt = rebootAt;
            return true;
        }

        private async Task<bool> CancelResidentDriverCrashAsync()
        {
            try
            {
                // The result is the host's Ok flag; any projection in the reply is applied first
                // so the window shows the host's actual state.
                var response = await HostSendAsync("failure.cancel");
                if (response.Payload is JsonElement payload)
                    ApplyResidentDriverCrashProjection(payload);
                return response.Ok;
            }
            catch (ControlUiRequestException ex)
            {
                // A rejected request can still carry the host's projection, and it is applied
                // before returning false.
                if (ex.Response?.Payload is JsonElement payload)
                    ApplyResidentDriverCrashProjection(payload);
                AppendLog(Txt("Could not cancel the automatic restart. Check the rig log.",
                    "未能取消自动重启，请查看矿机日志。"));
                return false;
            }
            catch (Exception)
            {
                AppendLog(Txt("Could not cancel the automatic restart. Check the rig log.",
                    "未能取消自动重启，请查看矿机日志。"));
                return false;
            }
        }

        /// <summary>
        /// Sends the new switch value, applies the returned projection, then requests a full host
        /// state refresh. Errors are only logged, because the caller discards the task.
        /// </summary>
        private async Task ConfigureResidentDriverCrashAsync(bool enabled)
        {
            try
            {
                var response = await HostSendAsync("failure.configure", new { enabled });
                if (response.Payload is JsonElement payload)
                    ApplyResidentDriverCrashProjection(payload);
                await RequestHostStateRefreshAsync(includeOptional: true);
            }
            catch (Exception)
            {
                AppendLog(Txt("Could not update automatic restart settings. Check the rig log.",
                    "未能更新自动重启设置，请查看矿机日志。"));
            }
        }

        // The fleet console's F2Pool read-only link binding pane.
        internal static string F2PoolBindUrl => FleetConsoleUrl + "#f2pool";

        /// <summary>
        /// Captures the inputs a pool-stats request depends on. The Fleet account scope is included
        /// only for F2Pool, and the request gate compares requests against this snapshot to drop
        /// stale results.
        /// </summary>
        private PoolStatsRequestGate.Context CurrentPoolStatsContext()
        {
            string family = ComboValue(PoolFamilyBox, "");
            return new PoolStatsRequestGate.Context(
                CurrentProfileForSave(),
                family,
                CurrentSelectedCoin(),
                WalletBox.Text.Trim(),
                IsF2PoolFamily(family) ? FleetUiAccountScope : null);
        }

        private void InvalidatePoolStatsSelection()
        {
            // Invalidating first makes any pending request stale. The hint is hidden only once the
            // selection has left F2Pool, and the null check covers calls made before the combo box
            // exists.
            _poolStatsRequests.Invalidate();
            if (PoolFamilyBox != null && !IsF2PoolFamily(ComboValue(PoolFamilyBox, "")))
                HideF2PoolHint();
        }

        /// <summary>
        /// Null-safe, trimmed and case-insensitive, so " f2pool " matches and null does not.
        /// </summary>
        internal static bool IsF2PoolFamily(string family) =>
            string.Equals((family ?? "").Trim(), "F2Pool", StringComparison.OrdinalIgnoreCase);

        // F2Pool's username is the worker-wallet string up to the first dot.
        internal static string F2PoolUser(string walletBoxText)
        {
            // Examples: "alice.rig1" gives "alice", "alice" gives "alice", ".rig" gives "", and
            // null gives "".
            string trimmed = (walletBoxText ?? "").Trim();
            int dot = trimmed.IndexOf('.');
            return dot < 0 ? trimmed : trimmed.Substring(0, dot);
        }

        // Maps F2Pool's data body: balance/paid come from the account summary and hashrate
        // /workers from the linked account's own worker.
        internal static F2Card ParseF2PoolCard(JsonElement body)
        {
            // Returns null unless o is an object holding a numeric property. A default
            // JsonElement, used when summary or workers is missing, therefore gives null.
            static double? Num(JsonElement o, string n) =>
                o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v)
                && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : (double?)null;
            // Returns null when links is missing, is not an array or is empty; only the first link
            // is read.
            if (!body.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array
                || links.GetArrayLength() == 0)
                return null;
            var data = links[0];
            if (!data.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object)
                return null;
            var summary = d.TryGetProperty("summary", out var s) ? s : default;
            var workers = d.TryGetProperty("workers", out var w) ? w : default;
            // Missing worker data gives 0 hashrate and 0 online workers, while a missing balance
            // or payout stays null and is shown as a dash.
            double hashrateTh = Num(workers, "hashrate_th") ?? 0;
            int online = (int)(Num(workers, "online") ?? 0);
            // Converts TH/s to H/s, so 1.5 becomes 1.5e12; the online count is truncated to an
            // int.
            return new F2Card(Num(summary, "balance"), Num(summary, "total_payout"), hashrateTh * 1e12, online);
        }

        // F2Pool has no locally derivable numbers (its API is the only source), so it owns
        // the whole card while selected. A hint overlays the card when the API has nothing.
        private void ShowF2PoolHint(string en, string zh)
        {
            // Does nothing unless F2Pool is still selected, so a late result cannot cover another
            // pool's card.
            if (!IsF2PoolFamily(ComboValue(PoolFamilyBox, "")))
                return;
            ClearPoolStatsValues();
            // Remembering the English/Chinese pair lets ApplyF2PoolHintLanguage translate the hint
            // again later.
            _f2HintLabel = (en, zh);
            PoolF2HintText.Text = Txt(en, zh);
            PoolF2BindButton.Content = Txt("Link read-only link", "绑定只读链接");
            PoolStatsGrid.Visibility = Visibility.Collapsed;
            PoolF2HintPanel.Visibility = Visibility.Visible;
            SetPoolSource(null, null);
        }

        // Only hides the overlay: callers clear the stale values first.
        private void HideF2PoolHint()
        {
            // The label is cleared before the null check, so a later language pass does not bring
            // back a hint even if the controls did not exist yet.
            _f2HintLabel = null;
            if (PoolF2HintPanel == null) return;  // XAML not loaded yet (early theme/language pass)
            PoolF2HintPanel.Visibility = Visibility.Collapsed;
            PoolStatsGrid.Visibility = Visibility.Visible;
        }

        private void ApplyF2PoolHintLanguage()
        {
            if (PoolF2BindButton != null)
                PoolF2BindButton.Content = Txt("Link read-only link", "绑定只读链接");
            // The hint text is rewritten only while a hint is active.
            if (_f2HintLabel is { } label && PoolF2HintText != null)
                PoolF2HintText.Text = Txt(label.Item1, label.Item2);
        }

        private void OpenF2PoolBind_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl(F2PoolBindUrl);
            AppendLog(Txt("Opened F2Pool read-only link binding in the fleet console (sign in first if asked).",
                "已打开群控的 F2Pool 只读链接绑定页(没登录会先让你登录)。"));
        }

        /// <summary>
        /// Returns false only when the F2Pool reply cannot be turned into a card. Stale requests,
        /// hints, the disabled state and success all return true.
        /// </summary>
        private async Task<bool> RefreshF2PoolStatsAsync(
            string walletBoxText, PoolStatsRequestGate.Request request)
        {
            // Returns immediately when F2Pool is no longer selected or a newer request has
            // replaced this one.
            if (!IsF2PoolFamily(ComboValue(PoolFamilyBox, ""))
                || !_poolStatsRequests.IsCurrent(request, CurrentPoolStatsContext()))
                return true;
            string user = F2PoolUser(walletBoxText);
            // The session is read before the await, so the token used belongs to this refresh.
            FleetSessionData session = _fleetSession;
            if (!FleetUiSignedIn)
            {
                ShowF2PoolHint("Sign in to Fleet and link an F2Pool read-only link to see F2Pool data here.",
                    "登录群控并绑定 F2Pool 只读链接,即可在这里查看 F2Pool 数据。");
                return true;
            }
            SetPoolSource("refreshing...", "刷新中…");
            // Under the control host the host makes the Fleet call; otherwise it is made directly
            // with the session token. The context factory lets the gate check again after the
            // await.
            var result = await _poolStatsRequests.AwaitCurrentAsync(IsControlHostUi
                    ? HostFleetRequestAsync("account.f2pool", new { user })
                    : Fleet.F2PoolDataAsync(session.Token, user),
                request, CurrentPoolStatsContext);
            // A false first item means the selection changed during the await, so the result is
            // dropped.
            if (!result.Item1) return true;
            var r = result.Item2;
            // A 404 whose code is "not_bound" means this username has no read-only link yet, so
            // the hint names the user.
            if (r.Status == 404 && r.Body is { } nb
                && nb.TryGetProperty("code", out var code) && code.GetString() == "not_bound")
            {
                ShowF2PoolHint("F2Pool username " + user + " has no read-only link yet. Link the read-only link for this username.",
                    "F2Pool 用户名 " + user + " 还没有绑定只读链接,请绑定这个用户名的只读链接。");
                return true;
            }
            // An OK reply with "enabled": false switches the card to the unsupported-stats view
            // instead of showing values.
            if (r.IsOk && r.Body is { } disabledBody
                && disabledBody.TryGetProperty("enabled", out var enabled)
                && enabled.ValueKind == JsonValueKind.False)
            {
                HideF2PoolHint();
                ShowUnsupportedPoolStats();
                return true;
            }
            // Any other non-OK reply, or a body that cannot be parsed, leaves the card empty and
            // marked unavailable.
            var card = r.IsOk && r.Body is { } b ? ParseF2PoolCard(b) : null;
            if (card == null)
            {
                HideF2PoolHint();
                ClearPoolStatsValues();
                SetPoolSource("unavailable", "暂不可用");
                return false;
            }
            HideF2PoolHint();
            // Two decimals in invariant culture: 0.127 becomes "0.13" whatever the locale, and
            // null becomes a dash.
            PoolBalanceValue.Text = card.Balance?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—";
            PoolPaidValue.Text = card.Paid?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—";
            // A zero hashrate is shown as a dash rather than a formatted zero.
            PoolHashrateValue.Text = card.HashrateHs > 0
                ? SessionRow.FormatHashrate(card.HashrateHs, HashUnitForCoin(CurrentSelectedCoin()))
                : "—";
            // The card carries no share counts, so the shares field is switched to its
            // not-available text.
            _poolSharesNa = true;
            ApplyPoolSharesNaText();
            PoolWorkersValue.Text = card.Online.ToString(CultureInfo.InvariantCulture);
            SetPoolSource(null, null);
            return true;
        }

        // Presence-only probe: any queued fault report under local or startup counts.
        internal static bool HasCommonFaultReports(string root)
        {
            // A missing folder counts as empty, and the check stops at the first JSON file found.
            return new[] { "local", "startup" }.Any(sub =>
            {
                string dir = Path.Combine(root, sub);
                return Directory.Exists(dir)
                    && Directory.EnumerateFiles(dir, "*.json").Any();
            });
        }

        internal static ProcessStartInfo BuildFaultHeartbeatStart(string wrapper, string root,
            string queueRoot, Settings settings)
        {
            // Output and error are redirected as UTF-8 and no window is shown, so the heartbeat
            // runs without a console.
            var psi = new ProcessStartInfo
            {
                FileName = wrapper,
                WorkingDirectory = root,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            // ArgumentList passes each value as its own argument, so a root path that contains
            // spaces reaches the wrapper intact.
            foreach (string a in new[] { "--root", root, "--policy-url",
                ClientProfile.BackendBase + "/v1/policy", "--fault-heartbeat" })
                psi.ArgumentList.Add(a);
            ToolEnv.DisableProxyForChildProcess(psi, settings);
            // The queue root reaches the child process through an environment variable rather than
            // a command-line argument.
            psi.Environment["TORVOVO_FAULT_QUEUE_ROOT"] = queueRoot;
            return psi;
        }
    }
}
