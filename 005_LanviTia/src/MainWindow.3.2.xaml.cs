/*
 * Queues client fault reports as JSON files and uploads them in parts to the fleet backend, and
 * runs the fleet panel with its sign-in, register and recover overlays. RecordClientFault writes a
 * report into a directory keyed by account and device, or into a shared local directory, while
 * holding _faultQueueLock, then has the UI thread call KickFaultUpload. KickFaultUpload starts one
 * background worker that collects pending files, sends the oldest and sets the next start time
 * through _faultUploadAfter. The language and render methods rebuild labels from _fleetSession,
 * _fleetBusy and _authMode. AuthLogin_Click resolves a device ID, signs in, checks the reply
 * against the current device and session, then stores a new _fleetSession and starts polling.
 */
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace LanviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a directory only for an account-control session whose stored device UUID equals the
    /// given device, and null otherwise. The folder name is the uppercase hex SHA-256 of the
    /// uppercased username, a newline and the device ID. So "alice" and "ALICE" on device "d1"
    /// share one folder, while the same account on "d2" gets a different one.
    /// </summary>
    string FaultQueuePath(FleetSessionData session, string? device)
    {
        var id = session != null && session.AccountControl &&
                 !string.IsNullOrWhiteSpace(device) &&
                 session.DeviceUuid == device
            ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                session.Username.ToUpperInvariant() + "\n" + device)))
            : null;
        return id is null ? null : Path.Combine(ClientProfile.RoamingData, "Torvovo", "fault-queue", id);
    }
    /// <summary>
    /// Captures session, wallet and process output on the calling thread, then serializes and
    /// writes the report on a pool task so the caller never waits on disk I/O.
    /// </summary>
    void RecordClientFault(string stage, string code, string? detail = null,
        int? exitCode = null, bool includeProcessOutput = false,
        FleetPollFault? fleetFault = null)
    {
        var session = _fleetSession;
        // The account fleet device ID wins and the session's UUID is the fallback. If
        // FaultQueuePath rejects the pair, the report goes to the shared "local" folder instead.
        var device = Volatile.Read(ref _accountFleetDeviceId) ?? session?.DeviceUuid;
        var directory = FaultQueuePath(session, device) ??
            Path.Combine(ClientProfile.RoamingData, "Torvovo", "fault-queue", "local");
        var wallet = _settings.Wallet;
        // When the captured output hit its limit, the last 25 raw wrapper lines are appended after
        // a marker so the end of the output is still in the report.
        var output = includeProcessOutput ? _faultProcessOutput.ToString() : "";
        var truncated = includeProcessOutput && _faultOutputTruncated;
        if (truncated) output += "\n[output limit reached; last lines follow]\n" +
            string.Join("\n", _wrapperRawTail.TakeLast(25));
        // The name is the UTC time to the millisecond, a hyphen and the GUID, e.g.
        // yyyyMMddHHmmssfff-<32 hex>.json. Ordinal name order is therefore oldest first, and the
        // "N" GUID has no hyphens, so the uploader's Split('-').Last() recovers it whole.
        var now = DateTimeOffset.UtcNow;
        var reportId = Guid.NewGuid().ToString("N");
        _ = Task.Run(async () =>
        {
            try
            {
                // Detail and output pass through RedactFaultOutput with the session token and
                // wallet before they are serialized. The relaxed encoder keeps non-ASCII text such
                // as Chinese log lines unescaped.
                byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    at = now,
                    app_version = CurrentAppVersion,
                    stage,
                    code,
                    exit_code = exitCode,
                    truncated,
                    fleet_fault = fleetFault is null ? null : new
                    {
                        status = fleetFault.Status,
                        phase = fleetFault.Phase,
                        occurrences = fleetFault.Occurrences,
                        first_at = fleetFault.FirstAt,
                        last_at = fleetFault.LastAt,
                        first_trace = fleetFault.FirstTrace,
                        last_trace = fleetFault.LastTrace,
                    },
                    detail = RedactFaultOutput(detail ?? "", session?.Token, wallet),
                    output = RedactFaultOutput(output, session?.Token, wallet),
                }, new JsonSerializerOptions
                { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
                // Serializing before taking the lock keeps the critical section to the file
                // operations it shares with the uploader.
                await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    Directory.CreateDirectory(directory);
                    string path = Path.Combine(directory,
                        now.ToString("yyyyMMddHHmmssfff") + "-" + reportId + ".json");
                    // The uploader lists only *.json, so writing to .tmp first and then renaming
                    // means it never reads a half-written report.
                    await File.WriteAllBytesAsync(path + ".tmp", payload).ConfigureAwait(false);
                    File.Move(path + ".tmp", path);
                    // TrimLocalFaults runs under the same lock, so it cannot race the uploader's
                    // reads or deletes.
                    TrimLocalFaults(directory);
                }
                finally { _faultQueueLock.Release(); }
                // Hands control back to the UI thread, because KickFaultUpload reads window state.
                // It may still decline to start if uploads are unsupported, delayed or already
                // running.
                await Dispatcher.InvokeAsync(KickFaultUpload);
            }
            catch (Exception)
            {
                // Diagnostics must never make a lifecycle action fail.
            }
        });
    }

    /// <summary>
    /// Allows at most one record every two minutes. The deadline moves forward before recording, so
    /// repeated calls inside the window return at once.
    /// </summary>
    void ReportLocalStartupServiceUnavailable()
    {
        if (DateTimeOffset.UtcNow < _nextLocalServiceFault) return;
        _nextLocalServiceFault = DateTimeOffset.UtcNow.AddMinutes(2);
        RecordClientFault("mining-start", "local_service_unavailable");
    }

    /// <summary>
    /// Allows one worker at a time: Interlocked.Exchange moves _faultUploadRunning from 0 to 1, and
    /// only the worker's finally block sets it back to 0 on the UI thread. Each run ends after one
    /// report is fully sent, so the queue drains one report per run with _faultUploadAfter spacing
    /// the runs.
    /// </summary>
    void KickFaultUpload()
    {
        var session = _fleetSession;
        var device = Volatile.Read(ref _accountFleetDeviceId);
        var directory = FaultQueuePath(session, device);
        // All other checks come before the Exchange, so a refused call never leaves the running
        // flag set.
        if (!_fleetFaultReportsSupported || directory is null || session is null ||
            device is null || _allowExit ||
            DateTimeOffset.UtcNow < _faultUploadAfter ||
            Interlocked.Exchange(ref _faultUploadRunning, 1) != 0) return;
        // The client is read on the UI thread and captured here, so the lazy Fleet getter is not
        // evaluated from the pool thread.
        var fleet = Fleet;
        _ = Task.Run(async () =>
        {
            // These two flags choose the next delay in the finally block: 5 seconds after a report
            // completed, 60 after an attempt that did not complete, and 0 when nothing was tried.
            bool sent = false;
            bool attempted = false;
            try
            {
                try
                {
                    await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // Errors from importing updater faults are swallowed so they cannot stop
                        // the rest of the queue from uploading.
                        ImportUpdaterFault(directory);
                    }
                    catch (Exception) { }
                    finally { _faultQueueLock.Release(); }
                    var early = EarlyFaultQueuePath();
                    // Reports queued before a session existed are moved into this session's
                    // folder, but only while that session is still the current one.
                    if (Directory.Exists(early) &&
                        ReferenceEquals(Volatile.Read(ref _fleetSession), session))
                    {
                        await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            Directory.CreateDirectory(directory);
                            // If a file of the same name already exists in the target, File.Move
                            // throws, and the outer catch ends this run.
                            foreach (var file in Directory.EnumerateFiles(early, "*.json"))
                                File.Move(file, Path.Combine(directory, Path.GetFileName(file)));
                            TrimLocalFaults(directory);
                        }
                        finally { _faultQueueLock.Release(); }
                    }
                    if (!Directory.Exists(directory)) return;
                    // Ordinal order on the timestamped names sends the oldest report first.
                    foreach (var path in Directory.EnumerateFiles(directory, "*.json")
                        .OrderBy(Path.GetFileName, StringComparer.Ordinal))
                    {
                        // A sign-out or session switch stops the run, because the captured token
                        // belongs to a session that is no longer current.
                        if (!ReferenceEquals(Volatile.Read(ref _fleetSession), session)) return;
                        byte[] bytes;
                        await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // The file can disappear between listing and reading, for example
                            // trimmed by RecordClientFault. The continue still releases the lock
                            // through finally.
                            if (!File.Exists(path)) continue;
                            bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
                        }
                        finally { _faultQueueLock.Release(); }
                        var id = Path.GetFileNameWithoutExtension(path).Split('-').Last();
                        // This is ceiling division. If FaultPartSize were 1000, a 2500-byte file
                        // would give (2500 + 999) / 1000 = 3 parts. An empty file gives 0, and a
                        // report over 128 parts is skipped and stays on disk.
                        int parts = (bytes.Length + FaultPartSize - 1) / FaultPartSize;
                        if (parts < 1 || parts > 128) continue;
                        bool rejectedBySchema = false;
                        for (int part = 0; part < parts; ++part)
                        {
                            if (!ReferenceEquals(Volatile.Read(ref _fleetSession), session))
                                return;
                            // Part 2 of that example starts at offset 2000 and takes
                            // Math.Min(1000, 500) = 500 bytes, so only the last part is short.
                            int offset = part * FaultPartSize;
                            var partBytes = bytes.AsSpan(offset,
                                Math.Min(FaultPartSize, bytes.Length - offset)).ToArray();
                            // Set before the request, so even a request that throws counts as an
                            // attempt and delays the next run by 60 seconds.
                            attempted = true;
                            var response = await fleet.UploadFaultPartAsync(session.Token,
                                device, id, part, parts, partBytes).ConfigureAwait(false);
                            // Only an explicit schema rejection means this
                            // payload can never succeed; any other failure
                            // leaves it queued.
                            if (response.Status == 400 &&
                                response.ErrorText() is "invalid fault report" or "invalid fault part")
                            {
                                rejectedBySchema = true;
                                break;
                            }
                            // Any other failure, or a reply without "ok", ends the run and leaves
                            // the report queued for a later try.
                            if (!response.IsOk || !response.GetBool("ok")) return;
                            // The server signals that every part has arrived with "complete". Only
                            // that reply marks the report as sent.
                            if (response.GetBool("complete")) { sent = true; break; }
                            // If the loop runs out of parts without a "complete" reply, sent stays
                            // false and the report is kept.
                            sent = false;
                        }
                        if (rejectedBySchema)
                        {
                            await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                            try
                            {
                                // The .rejected suffix removes the file from the *.json listing.
                                // Newest-first by name, only 20 rejected files are kept.
                                if (File.Exists(path))
                                    File.Move(path, path + ".rejected", true);
                                // Rejected reports must not become an
                                // unlimited local store.
                                foreach (var old in Directory.EnumerateFiles(directory, "*.rejected")
                                    .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                                    .Skip(20)) File.Delete(old);
                            }
                            finally { _faultQueueLock.Release(); }
                            // A schema rejection moves on to the next report in the same run
                            // instead of ending it.
                            continue;
                        }
                        // A report is deleted only after the server confirms it complete, and the
                        // run then ends, having sent one report.
                        if (!sent) return;
                        await _faultQueueLock.WaitAsync().ConfigureAwait(false);
                        try { File.Delete(path); } finally { _faultQueueLock.Release(); }
                        return;
                    }
                }
                catch (Exception) { /* Diagnostics queue only. */ }
            }
            finally
            {
                // During shutdown there is no need to continue diagnostics;
                // the next launch will restore its single-worker invariant.
                if (!Dispatcher.HasShutdownStarted)
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The delay follows the flags: a completed report waits 5 seconds, a
                        // failed attempt 60, and an untried run 0.
                        _faultUploadAfter = DateTimeOffset.UtcNow.AddSeconds(
                            sent ? 5 : attempted ? 60 : 0);
                        Volatile.Write(ref _faultUploadRunning, 0);
                    });
            }
        });
    }

    /// <summary>
    /// Test builds open the root of the public API base, and other builds use the fixed console
    /// address.
    /// </summary>
    internal static string FleetConsoleUrl =>
        ClientProfile.IsTestBuild
            ? ClientProfile.PublicApiBase + "/"
            : "https://app.fleet-console.example/";

    /// <summary>
    /// Created once on first use. The last argument is true only if CurrentAppVersion parses and is
    /// 0.3.36 or later; an unparsable version gives false.
    /// </summary>
    FleetClient Fleet => _fleetClient ??= new FleetClient(BackendBase, null, null,
        new FleetConnectionTrace(Path.Combine(ClientProfile.LocalData, "Torvovo",
            "fleet-diagnostics")),
        Version.TryParse(CurrentAppVersion, out var fleetVersion) &&
        fleetVersion >= new Version(0, 3, 36));

    /// <summary>
    /// Reapplies every fleet and overlay label in the current language through Txt, and returns
    /// before the controls exist. It ends by reapplying the auth mode and re-rendering the panel,
    /// so the overlay title and panel text switch language too.
    /// </summary>
    void ApplyFleetLanguage()
    {
        if (FleetButton is null) return;
        FleetButton.Content = Txt("Stats & Fleet", "算力&群控");
        FleetTitle.Text = Txt("Fleet Control", "群控");
        FleetVerifyText.Text = Txt("Verify this device", "验证本机");
        FleetIntroText.Text = Txt(
            "Sign in and this machine joins your account, so you can watch and manage all your rigs from the web console. Mining never depends on this: not signing in, or the control plane being unreachable, changes nothing about mining.",
            "登录后这台机器会归到你的账号名下,你就能在网页控制台里集中查看、管理自己的所有矿机。挖矿不依赖这里:不登录、控制面暂时连不上,都不影响挖矿。");
        FleetLoginHintText.Text = Txt(
            "Use the same account as the web console (username, not wallet). This machine needs a device ID first: if you have never mined on it, start mining once before signing in.",
            "用网页控制台的同一个账号(用户名,不是钱包地址)。本机要先有设备标识:如果这台机从没挖过,先开始一次挖矿再登录。");
        FleetLoginText.Text = Txt("Sign in", "登录");
        FleetRegisterText.Text = Txt("Register", "注册");
        FleetRecoverText.Text = Txt("Forgot password", "找回密码");
        FleetOpenConsoleText.Text = Txt("Open web console", "打开网页控制台");
        FleetReclaimText.Text = Txt("Claim again", "重新认领");
        FleetLogoutText.Text = Txt("Sign out", "退出登录");
        FleetConsoleHintText.Text = Txt(
            "The web console always asks for your password — being signed in on this machine does not open it. Signing in on another machine with the same account claims that machine too.",
            "网页控制台每次都要重新输密码,本机的登录态不能直接进控制台。用同一账号在别的机器上登录,那台机器也会归到你名下。");
        // Login overlay
        AuthLoginUserLabel.Text = Txt("Username", "用户名");
        AuthLoginPassLabel.Text = Txt("Password", "密码");
        AuthLoginButtonText.Text = Txt("Sign in", "登录");
        AuthGoRegisterButton.Content = Txt("Register", "注册");
        AuthGoRecoverButton.Content = Txt("Forgot password", "忘记密码");
        // This hint is hidden when the client uses account control.
        AuthLoginHintText.Visibility = Fleet.UsesAccountControl ? Visibility.Collapsed : Visibility.Visible;
        AuthLoginHintText.Text = Txt(
            "Normal mode signs in on this device. In netbar mode, sign-in can be copied with the master image.",
            "普通模式仅登录本机。网吧模式的登录可随母盘复制。");
        // Register overlay
        AuthRegUserLabel.Text = Txt("Username (4–20 letters/digits/_)", "用户名(4–20 位字母/数字/下划线)");
        AuthRegPassLabel.Text = Txt("Password (≥8, upper + lower + digit)", "密码(≥8 位,含大写、小写、数字)");
        AuthRegPass2Label.Text = Txt("Confirm password", "确认密码");
        AuthRegEmailLabel.Text = Txt("Email (required — the only way to recover your password)", "邮箱(必填,找回密码的唯一途径)");
        AuthRegCodeLabel.Text = Txt("Email verification code", "邮箱验证码");
        AuthRegCodeHint.Text = Txt(
            "Didn't get the code? Check your spam folder first. Still nothing? Use a different email address (QQ Mail sometimes doesn't receive it).",
            "收不到验证码?请先看看垃圾邮件箱;还是收不到,请换一个邮箱(QQ 邮箱有时会收不到)。");
        // The send-code labels come from helpers that also account for the resend cooldown.
        UpdateAuthRegSendCodeText();
        AuthRegisterButtonText.Text = Txt("Register", "注册");
        AuthBackFromRegisterButton.Content = Txt("Back to sign in", "返回登录");
        AuthRegHintText.Text = Txt(
            "The username is not a wallet address. Payout wallets are bound per coin in the web console after signing in; machines are claimed by signing in on them with this account.",
            "账号名不是钱包;收款钱包登录后在网页控制台的账户设置里按币种绑定;机器靠在客户端登录同一账号来认领。");
        // Recover overlay
        AuthRecEmailLabel.Text = Txt("Registered email", "注册邮箱");
        AuthRecCodeLabel.Text = Txt("6-digit code (valid 180 s)", "6 位验证码(180 秒内有效)");
        AuthRecPassLabel.Text = Txt("New password", "新密码");
        AuthResetButtonText.Text = Txt("Reset password", "重置密码");
        AuthBackFromRecoverButton.Content = Txt("Back to sign in", "返回登录");
        AuthRecHintText.Text = Txt(
            "The code is emailed to the registered address. Lost the email too? Register a new account and sign in on your machines again.",
            "验证码发到注册邮箱。邮箱也丢了就注册新账号、在机器上重新登录认领。");
        // The send-code button label and cooldown
        UpdateAuthSendCodeText();
        SetAuthMode(_authMode);
        // A null notice here clears any notice shown in the old language.
        RenderFleetState(null);
    }

    /// <summary>
    /// Rebuilds the header entry, the sign-in and account cards and the notice from _fleetSession
    /// and _fleetBusy. It is also the point where the pool-stats section is refreshed.
    /// </summary>
    void RenderFleetState(string? notice)
    {
        if (FleetLoginCard is null || HeaderAccountText is null) return;
        // The pool-stats section (shown only for F2Pool) is refreshed whenever
        // the fleet panel state changes.
        if (PoolFamilyBox is not null && IsF2PoolFamily(ComboValue(PoolFamilyBox, "")))
            RefreshPoolStatsAsync();
        var session = _fleetSession;
        bool signedIn = session is not null;
        HeaderAccountText.Text = signedIn
            ? session!.Username
            : Txt("Register / sign in to Fleet", "注册 / 登录群控");
        // Unsigned state wears the same yellow as the "click to sign in" text,
        // so the header entry point is consistent; signed-in state stays
        // neutral like every other interactive label.
        var attention = new SolidColorBrush(Color.FromRgb(0xf5, 0xc4, 0x51));
        // Signed out, the header uses the attention yellow; signed in, it uses the theme
        // resources.
        HeaderAccountText.Foreground = signedIn ? (Brush)FindResource("TextPrimary") : attention;
        if (HeaderAccountButton is not null)
            HeaderAccountButton.BorderBrush = signedIn
                ? (Brush)FindResource("BorderBrushStrong") : attention;
        FleetLoginCard.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        FleetAccountCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (signedIn)
        {
            FleetAccountText.Text = Txt("Signed in as " + session!.Username,
                "已登录:" + session!.Username);
            // Compares the device ID on disk with the one saved at sign-in. Null means it has not
            // been generated yet, and a different value, such as after a disk image is cloned,
            // asks the user to claim again.
            string? local = DeviceIdentity.ReadDeviceId();
            FleetMachineText.Visibility = Fleet.UsesAccountControl ? Visibility.Collapsed : Visibility.Visible;
            FleetMachineText.Text = Fleet.UsesAccountControl ? "" : local is null
                ? Txt("This machine's device ID is not ready yet — click \"Claim again\" in a moment.",
                    "本机设备标识还在生成,请稍后点「重新认领」。")
                : local == session.DeviceUuid
                    ? Txt("This machine is claimed under your account.", "本机已归到你的账号名下。")
                    : Txt("This machine's device ID differs from the one used at sign-in — click \"Claim again\".",
                        "本机的设备标识与登录时不同(比如母盘克隆到了新机器),请点「重新认领」。");
            FleetPollText.Text = _fleetPollStatus;
        }
        // Claim and verify apply only to device-bound sign-in, so both buttons are hidden under
        // account control.
        FleetReclaimButton.Visibility = Fleet.UsesAccountControl ? Visibility.Collapsed : Visibility.Visible;
        FleetVerifyButton.Visibility = Fleet.UsesAccountControl ? Visibility.Collapsed : Visibility.Visible;
        // While a fleet call is in flight, claim and sign-out are disabled so they cannot overlap
        // it.
        FleetReclaimButton.IsEnabled = !_fleetBusy;
        FleetLogoutButton.IsEnabled = !_fleetBusy;
        FleetNoticeText.Text = notice ?? "";
        FleetNoticeText.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
    }

    string FleetUnreachableText() => Txt(
        "The control plane is unreachable right now. Mining is not affected; try again later.",
        "控制面暂时连不上。不影响挖矿,请稍后再试。");

    void HeaderAccount_Click(object sender, RoutedEventArgs e)
    {
        // Signed in, the header opens the fleet view; otherwise it opens the login overlay.
        if (_fleetSession is not null)
        {
            ShowMode("fleet");
            return;
        }
        OpenAuthOverlay("login");
    }

    /// <summary>
    /// Reuses the login overlay to re-verify the current account on this device. OpenAuthOverlay
    /// clears _fleetVerificationSession, so the session must be set after that call, and the
    /// username is locked to the signed-in account.
    /// </summary>
    void FleetVerify_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy || _fleetSession is null) return;
        var session = _fleetSession;
        OpenAuthOverlay("login");
        _fleetVerificationSession = session;
        AuthLoginUserBox.Text = session.Username;
        AuthLoginUserBox.IsReadOnly = true;
        AuthLoginPassBox.Clear();
        SetAuthNotice(Txt("Enter your account password to verify this device. Its owner stays the same.",
            "输入账号密码验证本机，设备归属保持不变。"));
    }

    void OpenAuthOverlay(string mode)
    {
        _fleetVerificationSession = null;
        // Reopening the ordinary login entry must also restore editability:
        // ReRegister can dismiss this overlay while it is read-only.
        AuthLoginUserBox.IsReadOnly = false;
        SetAuthMode(mode);
        SetAuthNotice(null);
        FleetAuthOverlay.Visibility = Visibility.Visible;
        // Focus is queued at Input priority so it runs after the overlay has become visible.
        Dispatcher.BeginInvoke(() => (mode switch
        {
            "register" => (Control)AuthRegUserBox,
            "recover" => AuthRecEmailBox,
            _ => AuthLoginUserBox,
        }).Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    void CloseAuthOverlay()
    {
        // Clearing the verification session means the next login is treated as an ordinary
        // sign-in.
        _fleetVerificationSession = null;
        FleetAuthOverlay.Visibility = Visibility.Collapsed;
        // Never leave credential characters sitting in controls that a
        // later overlay reopen might reveal with the eye toggle.
        AuthLoginPassBox.Clear();
        AuthRegPassBox.Clear(); AuthRegPass2Box.Clear();
        AuthRegPassPlain.Clear(); AuthRegPass2Plain.Clear();
        AuthRecPassBox.Clear(); AuthRecPassPlain.Clear();
    }

    void SetAuthMode(string mode)
    {
        // Any unknown mode becomes "login". The mode is stored before the control check, so
        // ApplyFleetLanguage can apply it once the panels exist.
        _authMode = mode is "register" or "recover" ? mode : "login";
        if (AuthLoginPanel is null) return;
        AuthLoginPanel.Visibility = _authMode == "login" ? Visibility.Visible : Visibility.Collapsed;
        AuthRegisterPanel.Visibility = _authMode == "register" ? Visibility.Visible : Visibility.Collapsed;
        AuthRecoverPanel.Visibility = _authMode == "recover" ? Visibility.Visible : Visibility.Collapsed;
        AuthTitle.Text = _authMode switch
        {
            "register" => Txt("Register", "注册账号"),
            "recover" => Txt("Reset password", "找回密码"),
            _ => Txt("Sign in", "登录"),
        };
    }

    void SetAuthNotice(string? text)
    {
        AuthNoticeText.Text = text ?? "";
        AuthNoticeText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    void FleetAuthOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the backdrop itself closes the overlay. Clicks that bubble up from the
        // dialog inside have a different OriginalSource.
        if (ReferenceEquals(e.OriginalSource, FleetAuthOverlay)) CloseAuthOverlay();
    }

    void FleetAuthClose_Click(object sender, RoutedEventArgs e) => CloseAuthOverlay();
    void AuthGoRegister_Click(object sender, RoutedEventArgs e) => OpenAuthOverlay("register");
    void AuthGoRecover_Click(object sender, RoutedEventArgs e) => OpenAuthOverlay("recover");
    void AuthGoLogin_Click(object sender, RoutedEventArgs e) => OpenAuthOverlay("login");

    void AuthLoginPassBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            AuthLogin_Click(sender, e);
        }
    }

    /// <summary>
    /// Button Tag selects a password box and its plain-text twin. Each toggle copies the value into
    /// the box about to be shown, so the visible control always holds the current password, which
    /// ReadPassword relies on.
    /// </summary>
    void AuthEye_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var (pb, plain) = (btn.Tag as string) switch
        {
            "reg" => (AuthRegPassBox, AuthRegPassPlain),
            "reg2" => (AuthRegPass2Box, AuthRegPass2Plain),
            "rec" => (AuthRecPassBox, AuthRecPassPlain),
            _ => (null, null),
        };
        if (pb is null || plain is null) return;
        if (plain.Visibility == Visibility.Visible)
        {
            pb.Password = plain.Text;
            plain.Visibility = Visibility.Collapsed;
            pb.Visibility = Visibility.Visible;
            btn.Content = "\uE7B3"; // eye
        }
        else
        {
            plain.Text = pb.Password;
            // The plain-text box copies the password box's enabled state, so revealing the text
            // cannot make a locked field editable.
            plain.IsEnabled = pb.IsEnabled;
            pb.Visibility = Visibility.Collapsed;
            plain.Visibility = Visibility.Visible;
            btn.Content = "\uED1A"; // eye-off
        }
    }

    static string ReadPassword(PasswordBox pb, TextBox plain)
        => plain.Visibility == Visibility.Visible ? plain.Text : pb.Password;

    async void AuthLogin_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy) return;
        string username = AuthLoginUserBox.Text.Trim();
        string password = AuthLoginPassBox.Password;
        var verifyingSession = _fleetVerificationSession;
        // Device-scoped sign-in applies only without account control, and then only when verifying
        // or when single silent mode is off. For example, with account control off, no
        // verification and silent mode on, it is false.
        bool deviceScoped = !Fleet.UsesAccountControl && (verifyingSession is not null || !IsSingleSilentModeEnabled());
        if (username.Length == 0 || password.Length == 0)
        {
            SetAuthNotice(Txt("Enter your username and password.", "请输入用户名和密码。"));
            return;
        }
        // Set before the first await so a second click or Enter returns at the top; finally clears
        // it on every path.
        _fleetBusy = true;
        AuthLoginButton.IsEnabled = false;
        SetAuthNotice(Txt("Signing in…", "登录中…"));
        bool accountChangeHeld = false;
        try
        {
            // Account-control sign-ins are serialized on this semaphore. The flag makes finally
            // release it only if it was actually acquired.
            if (Fleet.UsesAccountControl)
            {
                await _fleetAccountSessionChange.WaitAsync();
                accountChangeHeld = true;
            }
            string? deviceId = await ResolveFleetDeviceIdAsync();
            if (deviceId is null)
            {
                SetAuthNotice(Txt("Could not create this machine's device ID. Please try again in a moment.",
                    "本机设备标识暂时没能生成,请稍后再试。"));
                // Returning here still runs finally, which clears the busy state and re-renders.
                return;
            }
            // The UI thread remains responsive while this protected HTTP call
            // is in flight. A concurrent logout invalidates its result.
            if (verifyingSession is not null &&
                (!ReferenceEquals(_fleetSession, verifyingSession) ||
                 !ReferenceEquals(_fleetVerificationSession, verifyingSession)))
                return;
            // The enrollment for copying a sign-in with a master image is requested only for
            // non-device-scoped sign-ins that use core commands.
            bool netbarImage = !deviceScoped && Fleet.UsesCoreCommands;
            var result = await Fleet.LoginAsync(username, password, deviceId,
                verifyingSession is not null, deviceScoped, netbarImage);
            // A reply for another device or session must never be saved.
            if (!IsCurrentFleetDevice(deviceId)) return;
            if (verifyingSession is not null &&
                (!ReferenceEquals(_fleetSession, verifyingSession) ||
                 !ReferenceEquals(_fleetVerificationSession, verifyingSession)))
                return;
            // Error covers a call that never got a reply, so it shows the unreachable text; a
            // server refusal shows the server's own message below.
            if (result.Error is not null)
            {
                SetAuthNotice(FleetUnreachableText());
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText() ?? Txt("Sign-in failed.", "登录失败。"));
                return;
            }
            string? token = result.GetString("token");
            // Rejects a reply without a token, or one whose device UUID, verification flag,
            // device-scope flag or core-auth capability does not match what this request asked
            // for.
            if (string.IsNullOrEmpty(token) ||
                (Fleet.UsesAccountControl && result.GetString("device_uuid") != deviceId) ||
                (verifyingSession is not null && !result.GetBool("verified_existing")) ||
                (deviceScoped && (!result.GetBool("device_scoped") ||
                    result.GetString("device_uuid") != deviceId)) ||
                (Fleet.UsesCoreCommands && result.GetString("core_auth_capability") != "core-auth-v1"))
            {
                SetAuthNotice(Txt("Sign-in failed: unexpected response.", "登录失败:响应异常。"));
                return;
            }
            // Any allocation state from the previous session is cleared before the new session
            // replaces it.
            FleetAllocationSession.Clear();
            _fleetSession = new FleetSessionData
            {
                Username = result.GetString("username") ?? username,
                Token = token!,
                DeviceUuid = deviceId,
                PollSeconds = result.GetInt("poll_seconds", new FleetSessionData().PollSeconds),
                LoggedInAt = DateTime.UtcNow.ToString("o"),
                CoreCommands = Fleet.UsesCoreCommands,
                DeviceScoped = deviceScoped,
                AccountControl = Fleet.UsesAccountControl,
                RefreshCredential = deviceScoped ? result.GetString("refresh_credential") : null,
            };
            // Account control saves the login together with the portable token, and other modes
            // save the session alone. Either way the new session is already active in memory.
            bool persisted = Fleet.UsesAccountControl
                ? FleetSession.SaveAccountLogin(ClientRootDir(), _fleetSession,
                    result.GetString("portable_token"))
                : FleetSession.Save(ClientRootDir(), _fleetSession);
            // In that mode, persisted also requires an enrollment string in the reply that saves
            // successfully; a missing one makes it false.
            if (netbarImage)
                persisted = persisted &&
                    result.GetString("netbar_enrollment") is string enrollment &&
                    FleetSession.SaveNetbarEnrollment(ClientRootDir(), enrollment);
            // Under account control the machine always counts as claimed; otherwise the server's
            // "claimed" flag and claim_error decide the log line and notice.
            var (logLine, notice) = FleetLoginOutcomeText(_fleetSession.Username, persisted,
                Fleet.UsesAccountControl || result.GetBool("claimed"),
                result.GetString("claim_error"), IsZh);
            AppendLog(logLine);
            // The overlay is closed first, which clears the password fields, and then the panel,
            // the Telegram binding state and polling pick up the new session.
            CloseAuthOverlay();
            RenderFleetState(notice);
            RefreshTelegramBoundAsync(true);
            StartFleetPolling(false);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is shown, not its message.
            SetAuthNotice(Txt("Sign-in failed: ", "登录失败:") + ex.GetType().Name);
        }
        finally
        {
            if (accountChangeHeld) _fleetAccountSessionChange.Release();
            _fleetBusy = false;
            AuthLoginButton.IsEnabled = true;
            // Re-renders with the busy state cleared and keeps whatever notice was visible.
            RenderFleetState(FleetNoticeText.Visibility == Visibility.Visible ? FleetNoticeText.Text : null);
        }
    }
}
