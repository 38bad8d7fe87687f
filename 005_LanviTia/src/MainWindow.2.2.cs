/*
 * Drives three window features: the GPU-failure restart flow, the F2Pool stats panel, and fault
 * capture for reporting. When a restart is scheduled, a topmost notice offers a cancel button.
 * That button runs shutdown /a and, on success, clears the scheduled flag, stops the countdown and
 * holds off automatic reboots until mining is started by hand. F2Pool stats go through the shared
 * request gate, which checks each refresh against a snapshot of profile, pool family, coin, wallet
 * and session and drops stale answers. Logged faults are filtered, deduplicated and reported,
 * while startup and updater faults are written as JSON files into a local queue that is trimmed to
 * the 20 newest after each write.
 */
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Brush = System.Windows.Media.Brush;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Ellipse = System.Windows.Shapes.Ellipse;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Timer = System.Timers.Timer;
using WpfTimer = System.Windows.Threading.DispatcherTimer;
using WpfTimerTick = System.EventHandler;

namespace LanviTia
{
    public partial class MainWindow : Window
    {
        private void ShowDriverCrashRebootNotice()
        {
            // Only one notice is kept. An earlier one is closed first; its Closed handler still
            // finds it in _dcNoticeWindow and clears the field before the new window is stored
            // below.
            _dcNoticeWindow?.Close();
            // The notice is owned by and centred on this window only when it is visible and not in
            // background mode; otherwise it has no owner and is centred on the screen.
            bool owned = IsVisible && !_isInBackgroundMode;
            var notice = new Window
            {
                Title = "Torvovo",
                Owner = owned ? this : null,
                Width = 440,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = owned ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };
            NetbarAvoidEditor.ApplyAppTheme(notice);
            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new TextBlock
            {
                Text = Txt(
                    "A GPU failure was detected and mining stopped. The PC will restart in 60 seconds and mining will resume after the restart.\n\nIf you cancel, mining stays stopped; press Start when you want to mine again.",
                    "检测到显卡故障,挖矿已停止。电脑将在 60 秒后自动重启,重启后自动接着挖。\n\n点「取消重启」后挖矿保持停止,需要时请手动点开始挖矿。"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });
            // IsCancel makes the Escape key click this button too, so Escape also tries to cancel
            // the restart instead of just closing the notice.
            var cancel = new Button { Content = Txt("Cancel restart", "取消重启"), MinWidth = 110, Height = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, IsCancel = true };
            cancel.Click += async (_, _) =>
            {
                // Disabled while the abort runs so repeated clicks cannot start a second shutdown
                // /a. It is re-enabled only when cancelling failed or threw, which leaves the
                // notice open for another try.
                cancel.IsEnabled = false;
                try
                {
                    if (await CancelDriverCrashRebootAsync())
                    {
                        notice.Close();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    AppendLog(Txt("Could not cancel the restart: " + ex.Message, "没能取消重启:" + ex.Message));
                }
                cancel.IsEnabled = true;
            };
            panel.Children.Add(cancel);
            notice.Content = panel;
            notice.Closed += (_, _) =>
            {
                // The identity check stops a closing older notice from clearing the reference to a
                // newer one.
                if (ReferenceEquals(_dcNoticeWindow, notice))
                {
                    _dcNoticeWindow = null;
                }
            };
            _dcNoticeWindow = notice;
            notice.Show();
        }

        private async Task<bool> CancelDriverCrashRebootAsync()
        {
            // Nothing scheduled counts as success, so the notice simply closes.
            if (!_dcRebootScheduled)
            {
                return true;
            }
            // shutdown /a aborts a pending Windows shutdown; it runs on the thread pool with a
            // 10000 ms limit so the UI thread does not wait on the process.
            var result = await Task.Run(() => RunProcessCapture("shutdown.exe", new[] { "/a" }, 10000));
            // When the exit code is not accepted, the flag, timer and stored record stay as they
            // are, and false keeps the notice open.
            if (!DriverCrashPolicy.AbortSucceeded(result.ExitCode))
            {
                AppendLog(Txt(
                    $"Could not cancel the restart (shutdown /a returned {result.ExitCode}). Run \"shutdown /a\" in a command prompt right away.",
                    $"没能取消重启(shutdown /a 返回 {result.ExitCode}),请马上在命令行里运行 shutdown /a。"));
                return false;
            }
            // State changes only after the abort was confirmed, so a failed abort never leaves the
            // app believing no restart is coming.
            _dcRebootScheduled = false;
            _dcCountdownTimer?.Stop();
            // 用户明确取消了重启:在用户自己点「开始挖矿」之前不再自动重启。
            _dcSuppressed = true;
            UndoDriverCrashRebootRecord(_dcScheduledRebootUtc, "");
            AppendLog(Txt(
                "Restart cancelled. Mining stays stopped; press Start to mine again (automatic reboot is paused until then).",
                "已取消重启。挖矿保持停止,需要时请手动点开始挖矿(在那之前不会再自动重启)。"));
            return true;
        }

        private void NoteDriverCrashRebootOnStartup()
        {
            // Two independent notices are consumed here. Each is logged at most once, then cleared
            // and saved right away; save errors are ignored so startup continues.
            string faultNotice = _settings.FaultAppRestartNotice;
            if (!string.IsNullOrWhiteSpace(faultNotice))
            {
                AppendLog(Txt(
                    "Torvovo was restarted automatically because the mining background program stopped responding (" + faultNotice + ").",
                    "上次因挖矿后台程序无响应,自动重启了 Torvovo(" + faultNotice + ")。"));
                _settings.FaultAppRestartNotice = "";
                try { SaveSettings(_settings); } catch { }
            }
            string driverNotice = _settings.DriverCrashRebootNotice;
            if (string.IsNullOrWhiteSpace(driverNotice))
            {
                return;
            }
            // An empty or missing reboot list yields DateTime.MinValue, which skips the message
            // below.
            DateTime lastRebootUtc = (_settings.DriverCrashRebootsUtc ?? new List<DateTime>()).DefaultIfEmpty(DateTime.MinValue).Max();
            // Boot time is the current time minus system uptime from TickCount64. Example: an
            // uptime of 5 minutes at 10:07 gives a boot at 10:02. With the last recorded reboot at
            // 10:00, 10:02 >= 10:00, so the restart did happen and is logged.
            DateTime bootUtc = DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
            if (lastRebootUtc != DateTime.MinValue && bootUtc >= lastRebootUtc)
            {
                AppendLog(Txt("Last restart was automatic because of a GPU failure (" + driverNotice + ").", "上次因显卡故障自动重启(" + driverNotice + ")"));
            }
            // The driver notice is cleared even when nothing was logged, so a notice whose
            // recorded reboot is later than the boot is dropped too.
            _settings.DriverCrashRebootNotice = "";
            try { SaveSettings(_settings); } catch { }
        }

        private void AutoRebootOnDriverCrash_Changed(object sender, RoutedEventArgs e)
        {
            // Called first so the warning follows the box even while settings are loading, when
            // the rest is skipped.
            UpdateDriverCrashWarn();
            if (_loading)
            {
                return;
            }
            if (AutoRebootOnDriverCrashCheck?.IsChecked == true)
            {
                // True only while the two prerequisite boxes are set here; finally resets it even
                // if one of their handlers throws.
                _applyingSilentPrerequisites = true;
                try
                {
                    if (AutostartCheck != null) AutostartCheck.IsChecked = true;
                    if (AutoMineCheck != null) AutoMineCheck.IsChecked = true;
                }
                finally
                {
                    _applyingSilentPrerequisites = false;
                }
                // 有意从头开防抖预算：关掉再打开 = 用户明确的新决定，前面累计的记录不再拿来判停重启。
                _settings.DriverCrashRebootsUtc = new List<DateTime>();
                _dcLoopLogged = false;
                _dcSuppressed = false;
                SaveSettingsFromUi(true);
                // 还没有显卡基线时读取一次。
                if (_dcUserWantsMining && _dcBaseline == null)
                {
                    ReadDriverCrashBaselineAsync(_dcSession);
                }
                AppendLog(Txt("Auto restart on failure enabled: Start with Windows and auto mining were turned on.", "已开启故障自动重启:已自动打开开机启动和启动后自动挖矿。"));
            }
            else
            {
                // Turning the switch off while a restart is pending aborts it; the call is not
                // awaited.
                if (_dcRebootScheduled)
                {
                    // 开关关掉后中止已安排的重启。
                    AbortScheduledRebootAsync("the switch was turned off", "开关被关掉了", false);
                }
                SaveSettingsFromUi(false);
                AppendLog(Txt("Auto restart on failure disabled.", "已关闭故障自动重启。"));
            }
            // Called again because the prerequisite boxes may have just been changed above.
            UpdateDriverCrashWarn();
            KickFleetReport();
        }

        private void UpdateDriverCrashWarn()
        {
            if (AutoRebootOnDriverCrashWarn == null)
            {
                return;
            }
            // The warning shows only when auto restart is on and at least one of Start with
            // Windows or auto mining is off. The text is set on every call so it follows the
            // current language.
            bool show = AutoRebootOnDriverCrashCheck?.IsChecked == true
                && (AutostartCheck?.IsChecked != true || AutoMineCheck?.IsChecked != true);
            AutoRebootOnDriverCrashWarn.Text = Txt(
                "\"Start with Windows\" or \"Start mining when app opens\" is off: after an automatic restart, mining will not resume by itself.",
                "「开机启动」或「启动后自动挖矿」没开:自动重启后不会自动接着挖。");
            AutoRebootOnDriverCrashWarn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void NoteDriverCrashPrerequisiteChanged(object sender)
        {
            UpdateDriverCrashWarn();
            // Logs only when auto restart is on and the sender is one of the two prerequisite
            // boxes, just unchecked; any other sender only refreshes the warning.
            if (AutoRebootOnDriverCrashCheck?.IsChecked == true
                && (sender == AutostartCheck || sender == AutoMineCheck)
                && sender is CheckBox box && box.IsChecked != true)
            {
                AppendLog(Txt(
                    "Note: with this off, mining will not resume by itself after an automatic restart.",
                    "注意:关掉这项后,故障自动重启后不会自动接着挖。"));
            }
        }

        private void ApplyDriverCrashLabels()
        {
            // The null checks allow calls before the controls exist.
            if (AutoRebootOnDriverCrashTitle != null)
            {
                AutoRebootOnDriverCrashTitle.Text = Txt("Auto restart on failure", "故障自动重启");
            }
            if (AutoRebootOnDriverCrashHint != null)
            {
                AutoRebootOnDriverCrashHint.Text = Txt(
                    "When mining hits one of the faults below and restarting the miner does not fix it, Torvovo restarts itself or the PC, and mining resumes automatically afterwards:\n· Restart Torvovo: the mining background program exits or stops responding, or the miner produces no output for a long time.\n· Restart the PC: the GPU driver stops responding, a GPU disappears from the system or reports a device error, or a GPU hangs (and restarting the miner does not recover it).\nIn the following cases nothing is restarted; mining stops and the reason is shown: unsupported GPU model, not enough virtual memory or GPU memory, network or pool connection lost, antivirus deleted the miner, wrong settings.\nTurning this on also turns on Start with Windows and auto mining. Before the PC restarts there is a 60-second countdown that can be cancelled; at most 3 automatic PC restarts in 6 hours; a fault within 20 minutes after the PC starts does not restart the PC automatically.",
                    "挖矿出现以下故障、且重启挖矿内核无法恢复时,自动重启软件或电脑,重启后自动继续挖矿:\n· 重启软件:挖矿后台程序退出或无响应,或挖矿内核长时间无输出。\n· 重启电脑:显卡驱动停止响应,显卡从系统中消失或报设备错误,或显卡卡死(重启挖矿内核后仍无法恢复)。\n以下情况不会重启,而是停止挖矿并提示原因:显卡型号不支持,虚拟内存或显存不足,网络或矿池连接中断,杀毒软件删除内核,设置错误。\n开启后同时开启开机启动和启动后自动挖矿。重启电脑前有 60 秒倒计时,可以取消;6 小时内最多自动重启电脑 3 次;开机 20 分钟内发生的故障不会自动重启电脑。");
            }
            UpdateDriverCrashWarn();
        }

        internal static string F2PoolBindUrl => FleetConsoleUrl + "#f2pool";

        /// <summary>
        /// Snapshot of everything a pool stats answer depends on. IsCurrent and AwaitCurrentAsync
        /// compare requests against it, so any change of profile, pool family, coin, wallet text or
        /// session makes older answers stale.
        /// </summary>
        private PoolStatsRequestGate.Context CurrentPoolStatsContext() => new(
            CurrentProfileForSave(),
            ComboValue(PoolFamilyBox, ""),
            CurrentSelectedCoin(),
            WalletBox.Text.Trim(),
            _fleetSession);

        private void InvalidatePoolStatsSelection()
        {
            // Requests in flight are invalidated on every selection change, before the hint is
            // considered.
            _poolStatsRequests.Invalidate();
            // 离开 F2Pool 矿池族时,清掉"绑定只读链接"提示,否则换矿池后提示还挂在界面上。
            if (PoolFamilyBox != null && !IsF2PoolFamily(ComboValue(PoolFamilyBox, "")))
            {
                HideF2PoolHint();
            }
        }

        /// <summary>
        /// Null and surrounding spaces are tolerated and case is ignored, so " f2pool " matches.
        /// </summary>
        internal static bool IsF2PoolFamily(string? family)
            => string.Equals((family ?? "").Trim(), "F2Pool", StringComparison.OrdinalIgnoreCase);

        // 钱包填 "账户.矿机名"(F2Pool 子账户)时,F2Pool 用户名用账户段;没有点号就是整段。
        internal static string F2PoolUser(string walletBoxText)
        {
            // Example: "acct.rig1" gives "acct", "acct" gives "acct", and ".rig1" gives an empty
            // string. Only the first dot counts, so "a.b.c" gives "a".
            string t = (walletBoxText ?? "").Trim();
            int dot = t.IndexOf('.');
            return dot < 0 ? t : t.Substring(0, dot);
        }

        // 从 links[0].data 里取出汇总与算力。
        internal static F2Card? ParseF2PoolCard(JsonElement body)
        {
            // Returns null unless o is an object with a numeric property n. A default JsonElement
            // (missing summary or workers) has kind Undefined, so every lookup on it yields null.
            static double? Num(JsonElement o, string n)
                => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
            // Needs a non-empty links array whose first item has an object data; otherwise null
            // tells the caller the answer is unusable.
            if (!body.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array || links.GetArrayLength() == 0)
            {
                return null;
            }
            if (!links[0].TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            var summary = data.TryGetProperty("summary", out var s) ? s : default;
            var workers = data.TryGetProperty("workers", out var w) ? w : default;
            // hashrate_th is scaled from TH/s to H/s, so 0.5 becomes 5e11. A missing hashrate or
            // online count becomes 0, and a fractional online count is truncated by the int cast.
            double thPerSec = Num(workers, "hashrate_th") ?? 0;
            return new F2Card(Num(summary, "balance"), Num(summary, "total_payout"), thPerSec * 1e12, (int)(Num(workers, "online") ?? 0));
        }

        private void ShowF2PoolHint(string en, string zh)
        {
            // Hints appear only while F2Pool is the selected family, so a late call after
            // switching pools does nothing.
            if (!IsF2PoolFamily(ComboValue(PoolFamilyBox, "")))
            {
                return;
            }
            ClearPoolStatsValues();
            // The text pair is kept so ApplyF2PoolHintLanguage can redraw the hint after a
            // language change.
            _f2HintLabel = (en, zh);
            PoolF2HintText.Text = Txt(en, zh);
            PoolF2BindButton.Content = Txt("Link read-only link", "绑定只读链接");
            // The hint takes the place of the stats grid; HideF2PoolHint swaps them back.
            PoolStatsGrid.Visibility = Visibility.Collapsed;
            PoolF2HintPanel.Visibility = Visibility.Visible;
            SetPoolSource(null, null);
        }

        private void HideF2PoolHint()
        {
            // Cleared before the null check so the stored hint is dropped even when the panel does
            // not exist yet.
            _f2HintLabel = null;
            if (PoolF2HintPanel == null)
            {
                return;
            }
            PoolF2HintPanel.Visibility = Visibility.Collapsed;
            PoolStatsGrid.Visibility = Visibility.Visible;
        }

        private void ApplyF2PoolHintLanguage()
        {
            if (PoolF2BindButton != null)
            {
                PoolF2BindButton.Content = Txt("Link read-only link", "绑定只读链接");
            }
            if (_f2HintLabel is { } label && PoolF2HintText != null)
            {
                PoolF2HintText.Text = Txt(label.En, label.Zh);
            }
        }

        private void OpenF2PoolBind_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl(F2PoolBindUrl);
            AppendLog(Txt(
                "Opened F2Pool read-only link binding in the fleet console (sign in first if asked).",
                "已打开群控的 F2Pool 只读链接绑定页(没登录会先让你登录)。"));
        }

        private async Task<bool> RefreshF2PoolStatsAsync(string walletBoxText, PoolStatsRequestGate.Request request)
        {
            // Returns true without touching the UI when F2Pool is no longer selected or the
            // request is stale. False is returned only when a current answer cannot be parsed.
            if (!IsF2PoolFamily(ComboValue(PoolFamilyBox, "")) || !_poolStatsRequests.IsCurrent(request, CurrentPoolStatsContext()))
            {
                return true;
            }
            string user = F2PoolUser(walletBoxText);
            // The session is read once so the same value is both checked and used for the call.
            var session = _fleetSession;
            if (session == null)
            {
                ShowF2PoolHint(
                    "Sign in to Fleet and link an F2Pool read-only link to see F2Pool data here.",
                    "登录群控并绑定 F2Pool 只读链接,即可在这里查看 F2Pool 数据。");
                return true;
            }
            SetPoolSource("refreshing...", "刷新中…");
            // The context getter is passed as a delegate so it is evaluated after the await.
            // completed is false when the request went stale in the meantime, and the result is
            // then ignored.
            var (completed, r) = await _poolStatsRequests.AwaitCurrentAsync(Fleet.F2PoolDataAsync(session.Token, user), request, CurrentPoolStatsContext);
            if (!completed)
            {
                return true;
            }
            // A 404 whose body code is not_bound means this username has no link yet, so the bind
            // hint is shown instead of an error.
            if (r.Status == 404 && r.Body is { } nb && nb.TryGetProperty("code", out var code) && code.GetString() == "not_bound")
            {
                ShowF2PoolHint(
                    "F2Pool username " + user + " has no read-only link yet. Link the read-only link for this username.",
                    "F2Pool 用户名 " + user + " 还没有绑定只读链接,请绑定这个用户名的只读链接。");
                return true;
            }
            // An OK answer with enabled set to false switches to the unsupported view rather than
            // showing empty numbers.
            if (r.IsOk && r.Body is { } bo && bo.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.False)
            {
                HideF2PoolHint();
                ShowUnsupportedPoolStats();
                return true;
            }
            // A non-OK status, a missing body or unusable JSON all end here as null.
            F2Card? card = r.IsOk && r.Body is { } b ? ParseF2PoolCard(b) : null;
            if (card == null)
            {
                HideF2PoolHint();
                ClearPoolStatsValues();
                SetPoolSource("unavailable", "暂不可用");
                return false;
            }
            HideF2PoolHint();
            // Invariant culture with two decimals keeps a dot as separator whatever the locale.
            // For example, 0.1234 shows as "0.12", and a missing value shows a dash.
            PoolBalanceValue.Text = card.Balance?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            PoolPaidValue.Text = card.Paid?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
            // A zero hashrate, including a missing one, shows a dash rather than a formatted zero.
            PoolHashrateValue.Text = card.HashrateHs > 0 ? SessionRow.FormatHashrate(card.HashrateHs, HashUnitForCoin(CurrentSelectedCoin())) : "—";
            // This source gives no share counts, so the shares field is marked not available.
            _poolSharesNa = true;
            ApplyPoolSharesNaText();
            PoolWorkersValue.Text = card.Online.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SetPoolSource(null, null);
            return true;
        }

        // 本地启发式:只有像故障的日志才当故障上报,其他日志一律忽略。
        internal static bool IsFaultLog(string raw)
        {
            // Status JSON lines, update notes and any line containing "No error" are never faults,
            // even when they contain fault words.
            if (raw.StartsWith("API: [status-json]", StringComparison.OrdinalIgnoreCase)
                || raw.Contains("No error", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("Update note:", StringComparison.OrdinalIgnoreCase)
                || raw.StartsWith("更新说明", StringComparison.Ordinal))
            {
                return false;
            }
            // Otherwise a line counts when it matches FaultWords or when ErrorCatalog rates it
            // Warn or Critical.
            return FaultWords.IsMatch(raw)
                || ErrorCatalog.SeverityOfMessage(raw) is ErrorSeverity.Warn or ErrorSeverity.Critical;
        }

        private void ReportLoggedFault(string raw)
        {
            if (!IsFaultLog(raw))
            {
                return;
            }
            // The key has the timestamp stripped, so repeats of one message with different
            // timestamps share a key. The same message is reported at most once per 30 seconds.
            string norm = LogSanitizer.StripGoLogTimestamp(raw);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (_loggedFaults.TryGetValue(norm, out var last) && now - last < TimeSpan.FromSeconds(30))
            {
                return;
            }
            // At 256 keys, the 32 with the oldest report times are removed. The keys are copied
            // with ToArray first because removing entries while enumerating the dictionary would
            // throw.
            if (_loggedFaults.Count >= 256)
            {
                foreach (string stale in _loggedFaults.OrderBy(entry => entry.Value).Take(32).Select(entry => entry.Key).ToArray())
                {
                    _loggedFaults.Remove(stale);
                }
            }
            _loggedFaults[norm] = now;
            // The code comes from the classifier when it recognises the raw line. Anything that is
            // not 1 to 80 letters, digits, underscores or hyphens falls back to reported_error.
            string code = MiningFailureClassifier.TryClassify(raw, out var info) ? info.Code : "reported_error";
            if (!Regex.IsMatch(code, @"^[A-Za-z0-9_-]{1,80}$"))
            {
                code = "reported_error";
            }
            // The raw line is classified, but the timestamp-free text is what gets reported.
            RecordClientFault("client-log", code, norm);
        }

        private static string EarlyFaultQueuePath()
        {
            return Path.Combine(ClientProfile.RoamingData, "Torvovo", "fault-queue", "startup");
        }

        internal static void PersistAppFault(string source, Exception error)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            string directory = EarlyFaultQueuePath();
            Directory.CreateDirectory(directory);
            // The name starts with a millisecond UTC timestamp, so ordinal name order is time
            // order for TrimLocalFaults; the GUID keeps two faults from the same millisecond
            // apart.
            string path = Path.Combine(directory, now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".json");
            string detail = error.ToString();
            // Exception text beyond 262144 characters is cut, and outputTruncated records the cut.
            // The limit counts characters, not bytes.
            bool truncated = detail.Length > 262144;
            // Written to a .tmp file and then renamed, so anything listing *.json never sees a
            // half-written file. The relaxed encoder leaves non-ASCII text unescaped.
            File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(new
            {
                occurredAtUtc = now,
                appVersion = typeof(App).Assembly.GetName().Version?.ToString(),
                source = "app-" + source,
                reason = "unhandled_exception",
                outputTruncated = truncated,
                exceptionType = error.GetType().Name,
                processOutput = RedactFaultOutput(truncated ? detail[..262144] : detail)
            }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            File.Move(path + ".tmp", path);
            TrimLocalFaults(directory);
        }

        private static void TrimLocalFaults(string directory)
        {
            // Names are sorted in descending order, the first 20 (newest) are kept, and every
            // older .json is deleted. .tmp files and updater.last do not match the pattern.
            foreach (string old in Directory.EnumerateFiles(directory, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Skip(20))
            {
                File.Delete(old);
            }
        }

        private static void ImportUpdaterFault(string directory)
        {
            string cacheRoot = SeamlessUpdateController.FaultLogCacheRoot();
            string marker = Path.Combine(cacheRoot, "update-recovery.json");
            // A missing marker, or one above 64 KiB, is ignored.
            if (!File.Exists(marker) || new FileInfo(marker).Length > 64 * 1024)
            {
                return;
            }
            byte[] markerBytes = File.ReadAllBytes(marker);
            // The SHA-256 of the marker bytes identifies it. When updater.last holds the same
            // digest, this exact marker was already imported and is skipped on later starts.
            string digest = Convert.ToHexString(SHA256.HashData(markerBytes)).ToLowerInvariant();
            string seenPath = Path.Combine(directory, "updater.last");
            if (File.Exists(seenPath) && File.ReadAllText(seenPath) == digest)
            {
                return;
            }
            // Invalid JSON throws out of this method. A marker without a string writtenAt that
            // parses as a date, or without a string reason, returns before the digest is stored,
            // so it is checked again next time.
            using var document = JsonDocument.Parse(markerBytes);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("writtenAt", out var written) || written.ValueKind != JsonValueKind.String
                || !DateTimeOffset.TryParse(written.GetString(), out var occurred)
                || !root.TryGetProperty("reason", out var reason) || reason.ValueKind != JsonValueKind.String)
            {
                return;
            }
            string logPath = Path.Combine(cacheRoot, "obvitor-updater.log");
            string output = "";
            bool truncated = false;
            if (File.Exists(logPath))
            {
                // ReadWrite sharing allows reading while another process still has the log open
                // for writing.
                using var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                truncated = stream.Length > 262144;
                // Only the last 262144 bytes are read. Example: a 300000-byte log starts at
                // position 37856, reads 262144 bytes and sets truncated. A 1000-byte log starts at
                // 0 and reads 1000 bytes.
                stream.Position = Math.Max(0, stream.Length - 262144);
                var buffer = new byte[262144];
                int count = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                output = Encoding.UTF8.GetString(buffer, 0, count);
            }
            Directory.CreateDirectory(directory);
            // The name is built from the marker's own time and the first 32 digest characters. The
            // same marker therefore always maps to one file, and an existing file is not
            // rewritten.
            string path = Path.Combine(directory, occurred.UtcDateTime.ToString("yyyyMMddHHmmssfff") + "-" + digest[..32] + ".json");
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(new
                {
                    occurredAtUtc = occurred,
                    appVersion = CurrentAppVersion,
                    source = "updater",
                    reason = "update_apply_failed",
                    detail = RedactFaultOutput(reason.GetString() ?? ""),
                    processOutput = RedactFaultOutput(output),
                    outputTruncated = truncated
                }, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                File.Move(path + ".tmp", path);
            }
            // The digest is stored only after the entry exists, which marks this marker as
            // handled.
            File.WriteAllText(seenPath, digest);
            TrimLocalFaults(directory);
        }

        private void ResetFaultProcessOutput()
        {
            // Buffer, byte count and truncation flag are reset together so the budget below starts
            // from zero.
            _faultProcessOutput.Clear();
            _faultOutputBytes = 0;
            _faultOutputTruncated = false;
        }

        private void CaptureFaultProcessOutput(string line, bool stderr)
        {
            if (_faultOutputTruncated)
            {
                return;
            }
            // Cost is the line's UTF-8 byte count plus 9 for the eight-character prefix and the
            // newline, so "abc" costs 12.
            int cost = Encoding.UTF8.GetByteCount(line) + 9;
            // Comparing against the remaining room avoids adding to the counter first. Once a line
            // does not fit, the flag drops every later line, even short ones, so the kept text is
            // an unbroken prefix.
            if (cost > MaxFaultOutputBytes - _faultOutputBytes)
            {
                _faultOutputTruncated = true;
                return;
            }
            _faultOutputBytes += cost;
            _faultProcessOutput.Append(stderr ? "stderr: " : "stdout: ").Append(line).Append('\n');
        }

        // 启发式脱敏:隐藏给定的私密值、密钥块、认证头、URL 凭据和各类口令/令牌/钱包字段。
        internal static string RedactFaultOutput(string output, params string[] privateValues)
        {
            // The given values are replaced regardless of case. Blank ones are skipped, because
            // Replace throws on an empty search string.
            foreach (string value in privateValues)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    output = output.Replace(value, "[hidden]", StringComparison.OrdinalIgnoreCase);
                }
            }
            // Key blocks are removed from the BEGIN line to the matching END line, or to the end
            // of the text when END is missing.
            output = Regex.Replace(output, @"(?is)-----BEGIN [^-\r\n]+-----.*?(?:-----END [^-\r\n]+-----|\z)", "[hidden]");
            // A header line is replaced from its name to the end of the line, name included.
            output = Regex.Replace(output, @"(?im)\b(?:authorization|proxy-authorization|set-cookie|cookie)\s*:\s*[^\r\n]*", "[hidden]");
            output = Regex.Replace(output, @"(?i)\b([a-z][a-z0-9+.-]*://)[^/\s@]+@", "$1[hidden]@");
            // The whole key and its value are replaced, quoted or bare: password="a b" and
            // token=xyz each become [hidden]. user is in the list too, so user: x disappears.
            output = Regex.Replace(output, @"(?im)\b(?:password|passwd|pwd|cookie|session|api[_-]?key|[a-z0-9_-]*token|device[_-]?key|private[_-]?key|wallet|username|user)""?\s*[:=]\s*(?:""[^""\r\n]*""|'[^'\r\n]*'|[^\s,;]+)", "[hidden]");
            // Long runs are treated as secrets: 40 or more hex characters, or 64 or more
            // base64-like characters.
            output = Regex.Replace(output, @"(?i)\b(?:[a-f0-9]{40,}|[a-z0-9_+/=-]{64,})\b", "[hidden]");
            // Control characters other than tab, line feed and carriage return are stripped.
            output = Regex.Replace(output, @"[\x00-\x08\x0b\x0c\x0e-\x1f]", "");
            // Each line then goes through LogSanitizer.Redact separately.
            return string.Join("\n", output.Split('\n').Select(line => LogSanitizer.Redact(line, false)));
        }
    }
}
