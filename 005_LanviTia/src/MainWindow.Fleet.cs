/*
 * Drives the Fleet page and its sign-in overlay: it localizes their captions, renders signed-in or
 * signed-out state from _fleetSession, and runs the login, registration and registration-code
 * requests. Each request goes through HostFleetRequestAsync when IsControlHostUi is true and
 * through Fleet otherwise, and its result is checked in a fixed order: Error first (shown as
 * unreachable), then IsOk (server error text), then the shape of the response. _fleetBusy is
 * shared by all these actions; it is set before the first await and cleared in finally, so a
 * second click while a request runs does nothing. _fleetVerificationSession links the overlay to a
 * "verify this device" pass and is cleared whenever the overlay opens or closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// Rewrites every Fleet page and overlay caption through Txt for the current language, then
    /// re-runs the state-dependent renderers so that computed text (countdowns, title, account
    /// line) is refreshed too.
    /// </summary>
    private void ApplyFleetLanguage()
    {
        if (FleetButton == null) return; // fleet view not built yet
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
        // overlay auth strings (login/register/recover)
        AuthLoginUserLabel.Text = Txt("Username", "用户名");
        AuthLoginPassLabel.Text = Txt("Password", "密码");
        AuthLoginButtonText.Text = Txt("Sign in", "登录");
        AuthGoRegisterButton.Content = Txt("Register", "注册");
        AuthGoRecoverButton.Content = Txt("Forgot password", "忘记密码");
        // Hidden in host UI and account-control mode, the same condition that hides the reclaim
        // and verify buttons in RenderFleetState.
        AuthLoginHintText.Visibility = IsControlHostUi || Fleet.UsesAccountControl ? Visibility.Collapsed : Visibility.Visible;
        AuthLoginHintText.Text = Txt(
            "Normal mode signs in on this device. In netbar mode, sign-in can be copied with the master image.",
            "普通模式仅登录本机。网吧模式的登录可随母盘复制。");
        AuthRegUserLabel.Text = Txt("Username (4–20 letters/digits/_)", "用户名(4–20 位字母/数字/下划线)");
        AuthRegPassLabel.Text = Txt("Password (≥8, upper + lower + digit)", "密码(≥8 位,含大写、小写、数字)");
        AuthRegPass2Label.Text = Txt("Confirm password", "确认密码");
        AuthRegEmailLabel.Text = Txt("Email (required — the only way to recover your password)", "邮箱(必填,找回密码的唯一途径)");
        AuthRegCodeLabel.Text = Txt("Email verification code", "邮箱验证码");
        AuthRegCodeHint.Text = Txt(
            "Didn't get the code? Check your spam folder first. Still nothing? Use a different email address (QQ Mail sometimes doesn't receive it).",
            "收不到验证码?请先看看垃圾邮件箱;还是收不到,请换一个邮箱(QQ 邮箱有时会收不到)。");
        // The send-code caption depends on the time since the last send, so it is recomputed here
        // rather than set to a fixed string.
        UpdateAuthRegSendCodeText();
        AuthRegisterButtonText.Text = Txt("Register", "注册");
        AuthBackFromRegisterButton.Content = Txt("Back to sign in", "返回登录");
        AuthRegHintText.Text = Txt(
            "The username is not a wallet address. Payout wallets are bound per coin in the web console after signing in; machines are claimed by signing in on them with this account.",
            "账号名不是钱包;收款钱包登录后在网页控制台的账户设置里按币种绑定;机器靠在客户端登录同一账号来认领。");
        AuthRecEmailLabel.Text = Txt("Registered email", "注册邮箱");
        AuthRecCodeLabel.Text = Txt("6-digit code (valid 180 s)", "6 位验证码(180 秒内有效)");
        AuthRecPassLabel.Text = Txt("New password", "新密码");
        AuthResetButtonText.Text = Txt("Reset password", "重置密码");
        AuthBackFromRecoverButton.Content = Txt("Back to sign in", "返回登录");
        AuthRecHintText.Text = Txt(
            "The code is emailed to the registered address. Lost the email too? Register a new account and sign in on your machines again.",
            "验证码发到注册邮箱。邮箱也丢了就注册新账号、在机器上重新登录认领。");
        UpdateAuthSendCodeText();
        // Re-applying the current mode re-localizes the overlay title, which SetAuthMode chooses
        // per mode.
        SetAuthMode(_authMode);
        // Passing null hides any inline notice, because RenderFleetState writes notice ?? "" and
        // collapses the text when it is empty.
        RenderFleetState(null);
    }

    // Re-renders the Fleet page, the sidebar account button and the overlay's
    // signed-in summary from _fleetSession. notice != null shows an inline
    // error/hint on the Fleet page; pass null to leave it (or clear it).
    private void RenderFleetState(string? notice)
    {
        // Returns early until the page and header are built, so calls made during startup are
        // harmless.
        if (FleetLoginCard == null || HeaderAccountText == null) return;
        // Side effect: each render also starts a pool-stats refresh without awaiting it, but only
        // when the selected pool family is the F2Pool one.
        if (PoolFamilyBox != null && IsF2PoolFamily(ComboValue(PoolFamilyBox, string.Empty))) RefreshPoolStatsAsync();
        bool signedIn = FleetUiSignedIn;
        HeaderAccountText.Text = signedIn ? FleetUiUsername : Txt("Register / sign in to Fleet", "注册 / 登录群控");
        // unsigned-in account slot uses the gold accent
        var gold = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF5, 0xC4, 0x51));
        HeaderAccountText.Foreground = signedIn ? (Brush)FindResource("TextPrimary") : gold;
        if (HeaderAccountButton != null)
            HeaderAccountButton.BorderBrush = signedIn ? (Brush)FindResource("BorderBrushStrong") : gold;
        FleetLoginCard.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        FleetAccountCard.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (signedIn)
        {
            FleetAccountText.Text = Txt("Signed in as " + FleetUiUsername, "已登录:" + FleetUiUsername);
            // The host UI reads no local device ID, and in that case accountMode is true anyway,
            // so the machine line is hidden.
            string? localDeviceId = IsControlHostUi ? null : DeviceIdentity.ReadDeviceId();
            bool accountMode = IsControlHostUi || Fleet.UsesAccountControl;
            FleetMachineText.Visibility = accountMode ? Visibility.Collapsed : Visibility.Visible;
            // Three cases for a device-level session: no ID yet, ID equal to the session's
            // DeviceUuid (claimed), or a different ID (for example an image cloned to a new
            // machine). The ! assumes _fleetSession is set whenever FleetUiSignedIn is true.
            FleetMachineText.Text = accountMode
                ? ""
                : localDeviceId == null
                    ? Txt("This machine's device ID is not ready yet — click \"Claim again\" in a moment.",
                        "本机设备标识还在生成,请稍后点「重新认领」。")
                    : localDeviceId == _fleetSession!.DeviceUuid
                        ? Txt("This machine is claimed under your account.",
                            "本机已归到你的账号名下。")
                        : Txt("This machine's device ID differs from the one used at sign-in — click \"Claim again\".",
                            "本机的设备标识与登录时不同(比如母盘克隆到了新机器),请点「重新认领」。");
            FleetPollText.Text = _fleetPollStatus;
        }
        // Reclaim and verify act on this device's claim, so they are hidden when the host UI or
        // account-level control manages the session.
        FleetReclaimButton.Visibility = IsControlHostUi || Fleet.UsesAccountControl ? Visibility.Collapsed : Visibility.Visible;
        FleetVerifyButton.Visibility = IsControlHostUi || Fleet.UsesAccountControl ? Visibility.Collapsed : Visibility.Visible;
        // Both buttons start Fleet requests, so they are disabled while any request holds
        // _fleetBusy.
        FleetReclaimButton.IsEnabled = !_fleetBusy;
        FleetLogoutButton.IsEnabled = !_fleetBusy;
        FleetNoticeText.Text = notice ?? "";
        FleetNoticeText.Visibility = string.IsNullOrEmpty(notice) ? Visibility.Collapsed : Visibility.Visible;
    }

    private string FleetUnreachableText() => Txt(
        "The control plane is unreachable right now. Mining is not affected; try again later.",
        "控制面暂时连不上。不影响挖矿,请稍后再试。");

    /// <summary>
    /// Signed-in users go to the Fleet page; everyone else gets the login overlay.
    /// </summary>
    private void HeaderAccount_Click(object sender, RoutedEventArgs e)
    {
        if (FleetUiSignedIn) ShowMode("fleet");
        else OpenAuthOverlay("login");
    }

    /// <summary>
    /// Does nothing in the host UI, during a request, or without a session, because verification
    /// re-authenticates an existing session.
    /// </summary>
    private void FleetVerify_Click(object sender, RoutedEventArgs e)
    {
        if (IsControlHostUi || _fleetBusy || _fleetSession == null) return;
        // Captured before OpenAuthOverlay, which clears _fleetVerificationSession; it is set again
        // only after the overlay is open.
        var verifyingSession = _fleetSession;
        OpenAuthOverlay("login");
        _fleetVerificationSession = verifyingSession;
        AuthLoginUserBox.Text = verifyingSession.Username;
        // The username is locked so the password check runs against the account already holding
        // this session.
        AuthLoginUserBox.IsReadOnly = true;
        AuthLoginPassBox.Clear();
        SetAuthNotice(Txt("Enter your account password to verify this device. Its owner stays the same.",
            "输入账号密码验证本机，设备归属保持不变。"));
    }

    // ---- auth overlay open/close + view switching ------------------------
    private void OpenAuthOverlay(string mode)
    {
        // Resetting the verification link and the read-only lock here means a normal login opened
        // after a verify pass does not inherit either.
        _fleetVerificationSession = null;
        AuthLoginUserBox.IsReadOnly = false;
        SetAuthMode(mode);
        SetAuthNotice(null);
        FleetAuthOverlay.Visibility = Visibility.Visible;
        // Focus is deferred at Input priority so that it runs after the visibility change has been
        // processed; a collapsed control cannot take focus.
        Dispatcher.BeginInvoke(() =>
            (mode == "register" ? (Control)AuthRegUserBox :
             mode == "recover" ? AuthRecEmailBox : AuthLoginUserBox).Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Clears both the masked and the plain twin of each password field so that no typed secret
    /// stays in the hidden overlay; the login box has no plain twin.
    /// </summary>
    private void CloseAuthOverlay()
    {
        _fleetVerificationSession = null;
        FleetAuthOverlay.Visibility = Visibility.Collapsed;
        AuthLoginPassBox.Clear();
        AuthRegPassBox.Clear();
        AuthRegPass2Box.Clear();
        AuthRegPassPlain.Clear();
        AuthRegPass2Plain.Clear();
        AuthRecPassBox.Clear();
        AuthRecPassPlain.Clear();
    }

    private void SetAuthMode(string mode)
    {
        // Any unknown mode string falls back to login.
        _authMode = mode is "register" or "recover" ? mode : "login";
        // Before the overlay is built, only the mode is recorded; a later SetAuthMode call (for
        // example from ApplyFleetLanguage) applies it to the panels.
        if (AuthLoginPanel == null) return;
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

    private void SetAuthNotice(string? text)
    {
        // Null or empty text collapses the notice line.
        AuthNoticeText.Text = text ?? "";
        AuthNoticeText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // Clicking the dimmed backdrop (but not the card itself) closes the dialog.
    private void FleetAuthOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // OriginalSource equals the overlay only when the press lands on the backdrop itself;
        // presses inside the card come from its child elements.
        if (ReferenceEquals(e.OriginalSource, FleetAuthOverlay)) CloseAuthOverlay();
    }

    private void FleetAuthClose_Click(object sender, RoutedEventArgs e) => CloseAuthOverlay();
    private void AuthGoRegister_Click(object sender, RoutedEventArgs e) => OpenAuthOverlay("register");
    private void AuthGoRecover_Click(object sender, RoutedEventArgs e) => OpenAuthOverlay("recover");
    private void AuthGoLogin_Click(object sender, RoutedEventArgs e) => OpenAuthOverlay("login");

    /// <summary>
    /// Enter in the password box submits the login; Handled stops the key from being processed
    /// further.
    /// </summary>
    private void AuthLoginPassBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        AuthLogin_Click(sender, e);
    }

    /// <summary>
    /// Switches a password field between its masked PasswordBox and its plain TextBox twin, chosen
    /// by the button's Tag, copying the value across in each direction so the visible control
    /// always holds the latest text.
    /// </summary>
    private void AuthEye_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button toggle) return;
        (PasswordBox? pb, TextBox? plain) = (toggle.Tag as string) switch
        {
            "reg" => ((PasswordBox?)AuthRegPassBox, (TextBox?)AuthRegPassPlain),
            "reg2" => (AuthRegPass2Box, AuthRegPass2Plain),
            "rec" => (AuthRecPassBox, AuthRecPassPlain),
            _ => (null, null),
        };
        // Unknown tags match no pair and are ignored.
        if (pb == null || plain == null) return;
        if (plain.Visibility == Visibility.Visible)
        {
            pb.Password = plain.Text;
            plain.Visibility = Visibility.Collapsed;
            pb.Visibility = Visibility.Visible;
            toggle.Content = "\uE7B3";
        }
        else
        {
            plain.Text = pb.Password;
            // The plain twin copies the enabled state so that showing the password does not make a
            // disabled field editable.
            plain.IsEnabled = pb.IsEnabled;
            pb.Visibility = Visibility.Collapsed;
            plain.Visibility = Visibility.Visible;
            toggle.Content = "\uED1A";
        }
    }

    /// <summary>
    /// Reads whichever twin is visible, because only that one has the user's latest edits.
    /// </summary>
    private static string ReadPassword(PasswordBox pb, TextBox plain)
        => plain.Visibility == Visibility.Visible ? plain.Text : pb.Password;

    // ---- login / register / recover actions ------------------------------
    private async void AuthLogin_Click(object sender, RoutedEventArgs e)
    {
        // Login flow: validate input, take the busy flag, then either the host path or the device
        // path, which resolves the device ID, sends the login, checks the response against what
        // was asked, builds and saves the session, and starts polling.
        if (_fleetBusy) return;
        string username = AuthLoginUserBox.Text.Trim();
        string password = AuthLoginPassBox.Password;
        var verifyingSession = _fleetVerificationSession;
        // The session is bound to this device except in the host UI or account-control mode; among
        // the rest, only silent single mode without a verify pass skips the binding.
        bool deviceScoped = !IsControlHostUi && !Fleet.UsesAccountControl
            && (verifyingSession != null || !IsSingleSilentModeEnabled());
        if (username.Length == 0 || password.Length == 0)
        {
            SetAuthNotice(Txt("Enter your username and password.", "请输入用户名和密码。"));
            return;
        }
        _fleetBusy = true;
        AuthLoginButton.IsEnabled = false;
        SetAuthNotice(Txt("Signing in…", "登录中…"));
        // Records whether the semaphore was acquired, so finally releases it only on paths that
        // took it.
        bool accountChangeHeld = false;
        try
        {
            // The host process performs the login itself; this window only adopts the snapshot it
            // returns.
            if (IsControlHostUi)
            {
                var hostLogin = await HostFleetRequestAsync("account.login",
                    new { username, password });
                if (hostLogin.Error != null)
                {
                    SetAuthNotice(FleetUnreachableText());
                    return;
                }
                if (!hostLogin.IsOk)
                {
                    SetAuthNotice(hostLogin.ErrorText()
                        ?? Txt("Sign-in failed.", "登录失败。"));
                    return;
                }
                // A successful reply must carry a body and active = true; anything else is treated
                // as a malformed answer.
                if (hostLogin.Body is not { } hostBody || !hostLogin.GetBool("active"))
                {
                    SetAuthNotice(Txt("Sign-in failed: unexpected response.", "登录失败:响应异常。"));
                    return;
                }
                ApplyHostAccountSnapshot(hostBody);
                AppendLog(Txt("Signed in as " + FleetUiUsername,
                    "已登录:" + FleetUiUsername));
                CloseAuthOverlay();
                RefreshTelegramBoundAsync(force: true);
                RequestHostStateRefreshAsync(includeOptional: true);
                return;
            }
            if (Fleet.UsesAccountControl)
            {
                // In account-control mode, session changes are serialized; the semaphore is held
                // until the new session is saved.
                await _fleetAccountSessionChange.WaitAsync();
                accountChangeHeld = true;
            }
            string? deviceId = await ResolveFleetDeviceIdAsync();
            if (deviceId == null)
            {
                SetAuthNotice(Txt("Could not create this machine's device ID. Please try again in a moment.",
                    "本机设备标识暂时没能生成,请稍后再试。"));
                return;
            }
            // If a verify pass started and the session was replaced, or the overlay was closed or
            // reopened during the await, the attempt is silently abandoned.
            if (verifyingSession != null
                && (!ReferenceEquals(_fleetSession, verifyingSession)
                    || !ReferenceEquals(_fleetVerificationSession, verifyingSession)))
                return;
            // Only sessions that are not bound to a device and that use core commands are treated
            // as a netbar image login.
            bool netbarImage = !deviceScoped && Fleet.UsesCoreCommands;
            var result = await Fleet.LoginAsync(username, password, deviceId,
                verifyExisting: verifyingSession != null, deviceScoped: deviceScoped,
                netbarImage: netbarImage);
            // Drops the result if this machine's device ID changed while the request was in
            // flight.
            if (!IsCurrentFleetDevice(deviceId)) return;
            // Same staleness check as before the request, repeated because the network await gives
            // the user time to close or reopen the overlay.
            if (verifyingSession != null
                && (!ReferenceEquals(_fleetSession, verifyingSession)
                    || !ReferenceEquals(_fleetVerificationSession, verifyingSession)))
                return;
            if (result.Error != null)
            {
                SetAuthNotice(FleetUnreachableText());
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText()
                    ?? Txt("Sign-in failed.", "登录失败。"));
                return;
            }
            string? token = result.GetString("token");
            // The reply must match the request: a token, the same device_uuid in account-control
            // mode, verified_existing on a verify pass, device_scoped with this device_uuid when
            // device-bound, and the expected capability string when core commands are used. Any
            // mismatch rejects the login without storing anything.
            if (string.IsNullOrEmpty(token)
                || (Fleet.UsesAccountControl && result.GetString("device_uuid") != deviceId)
                || (verifyingSession != null && !result.GetBool("verified_existing"))
                || (deviceScoped && (!result.GetBool("device_scoped")
                    || result.GetString("device_uuid") != deviceId))
                || (Fleet.UsesCoreCommands
                    && result.GetString("core_auth_capability") != "core-auth-v1"))
            {
                SetAuthNotice(Txt("Sign-in failed: unexpected response.", "登录失败:响应异常。"));
                return;
            }
            // The old allocation state is cleared before the new session replaces the old one.
            FleetAllocationSession.Clear();
            _fleetSession = new FleetSessionData
            {
                Username = result.GetString("username") ?? username,
                Token = token,
                // The per-install device identity, never the server's account
                // claim.
                DeviceUuid = deviceId,
                PollSeconds = result.GetInt("poll_seconds", new FleetSessionData().PollSeconds),
                LoggedInAt = DateTime.UtcNow.ToString("o"),
                CoreCommands = Fleet.UsesCoreCommands,
                DeviceScoped = deviceScoped,
                AccountControl = Fleet.UsesAccountControl,
                RefreshCredential = deviceScoped ? result.GetString("refresh_credential") : null,
            };
            // saved reports whether the session reached disk; it feeds the restart warning in
            // FleetLoginOutcomeText.
            bool saved = Fleet.UsesAccountControl
                ? FleetSession.SaveAccountLogin(ClientRootDir(), _fleetSession,
                    result.GetString("portable_token"))
                : FleetSession.Save(ClientRootDir(), _fleetSession);
            // In netbar mode also stash the newly issued standby secret so the
            // whole image (not just this machine) can restore sign-in.
            if (netbarImage && saved)
            {
                string? enrollment = result.GetString("netbar_enrollment");
                // A netbar login also counts as saved only if the reply carried an enrollment and
                // it was stored too.
                saved = enrollment != null && FleetSession.SaveNetbarEnrollment(ClientRootDir(), enrollment);
            }
            else if (netbarImage)
            {
                // The session save failed, so the enrollment is not stored either.
                saved = false;
            }
            // Account-control mode always counts as claimed, so no claim warning is shown for it.
            var (logText, noticeText) = FleetLoginOutcomeText(_fleetSession.Username, saved,
                Fleet.UsesAccountControl || result.GetBool("claimed"),
                result.GetString("claim_error"), IsZh);
            AppendLog(logText);
            CloseAuthOverlay();
            RenderFleetState(noticeText);
            RefreshTelegramBoundAsync(force: true);
            // Polling starts only after the session is stored and rendered.
            StartFleetPolling(retryStartupSession: false);
        }
        catch (Exception ex)
        {
            // Only the exception's type name is shown, never its message.
            SetAuthNotice(Txt("Sign-in failed: ", "登录失败:") + ex.GetType().Name);
        }
        finally
        {
            // Released before the busy flag is cleared, so no new login can start while the
            // semaphore is still held.
            if (accountChangeHeld) _fleetAccountSessionChange.Release();
            _fleetBusy = false;
            AuthLoginButton.IsEnabled = true;
            // Re-renders but keeps any notice already showing, including the one just set on
            // success, because finally runs after that render.
            RenderFleetState(FleetNoticeText.Visibility == Visibility.Visible ? FleetNoticeText.Text : null);
        }
    }

    // Login log line + inline notice text. `saved` = the signed-in token
    // actually reached the state file and key store (a false here means the
    // user will be logged out again after a restart, even though the session
    // is live right now).
    internal static (string Log, string? Notice) FleetLoginOutcomeText(
        string username, bool saved, bool claimed, string? claimError, bool isZh)
    {
        // English text goes through ClientI18n.Tr, so it can be translated into languages other
        // than Chinese; Chinese text is used as given.
        string T(string en, string zh) => isZh ? zh : ClientI18n.Tr(en);
        // The server's claim error is flattened to one line, trimmed and clipped to
        // ClaimErrorMaxChars; for example "  quota\r\nfull " becomes "quota  full".
        string reason = (claimError ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        if (reason.Length > ClaimErrorMaxChars) reason = reason.Substring(0, ClaimErrorMaxChars);
        // Log line: claimed, not claimed with a reason, or not claimed without a reason (the claim
        // will be retried).
        string log = claimed
            ? T("Fleet: signed in as " + username + "; this machine is now in your fleet.",
                "群控:已登录 " + username + ",本机已加入你的车队。")
            : reason.Length > 0
                ? T("Fleet: signed in as " + username + ", but this machine could not be claimed: " + reason,
                    "群控:已登录 " + username + ",但本机没能加入车队:" + reason)
                : T("Fleet: signed in as " + username + "; claiming this machine will be retried automatically.",
                    "群控:已登录 " + username + ",本机认领稍后会自动重试。");
        string? notice;
        // An unsaved session always gets a warning, with the claim reason added when there is one.
        // A saved one gets no notice if claimed, else the reason, else a retry hint. Example:
        // saved=true, claimed=false, reason "quota  full" gives "Signed in, but this machine could
        // not be claimed: quota  full".
        if (!saved)
        {
            notice = T("Signed in, but the sign-in could not be saved on this machine — you will need to sign in again after a restart.",
                "已登录,但登录态没能存到本机(磁盘只读或加密不可用),重启后需要重新登录。");
            if (!claimed && reason.Length > 0)
                notice += T(" This machine could not be claimed: " + reason, "本机也没能认领:" + reason);
        }
        else if (claimed)
        {
            // A null notice makes RenderFleetState hide the notice line.
            notice = null;
        }
        else if (reason.Length > 0)
        {
            notice = T("Signed in, but this machine could not be claimed: " + reason,
                "已登录,但本机没能认领:" + reason);
        }
        else
        {
            notice = T("Signed in, but claiming this machine failed — it will be retried automatically.",
                "已登录,但本机认领暂未成功,稍后会自动重试。");
        }
        return (log, notice);
    }

    private async void AuthRegister_Click(object sender, RoutedEventArgs e)
    {
        // Registration shares _fleetBusy with login and send-code, but it changes no session, so
        // no semaphore is taken.
        if (_fleetBusy) return;
        string username = AuthRegUserBox.Text.Trim();
        string password = ReadPassword(AuthRegPassBox, AuthRegPassPlain);
        string password2 = ReadPassword(AuthRegPass2Box, AuthRegPass2Plain);
        string email = AuthRegEmailBox.Text.Trim();
        string code = AuthRegCodeBox.Text.Trim();
        // Checks run in order (username, password, confirmation, email, code) and stop at the
        // first failure because each later check needs invalid == null.
        string? invalid = ValidateUsernameText(username) ?? ValidatePasswordText(password);
        if (invalid == null && password != password2)
            invalid = Txt("The two passwords differ.", "两次输入的密码不一致。");
        // Email is mandatory: it is the only way to recover the password later.
        if (invalid == null && (email.Length == 0 || !AuthEmailRe.IsMatch(email)))
            invalid = Txt("Enter a valid email — it is the only way to recover the password.",
                "请输入有效邮箱——它是找回密码的唯一途径。");
        if (invalid == null && !RegCodeLooksValid(code))
            invalid = Txt("Enter the 6-digit code sent to your email (press Send code first).",
                "请输入邮箱收到的 6 位验证码(先点「发送验证码」)。");
        if (invalid != null)
        {
            SetAuthNotice(invalid);
            return;
        }
        _fleetBusy = true;
        AuthRegisterButton.IsEnabled = false;
        SetAuthNotice(Txt("Registering…", "注册中…"));
        try
        {
            // Both paths return the same result shape, so the checks below serve either path.
            var result = IsControlHostUi
                ? await HostFleetRequestAsync("account.register",
                    new { username, password, email, email_code = code })
                : await Fleet.RegisterAsync(username, password, email, code);
            if (result.Error != null)
            {
                SetAuthNotice(FleetUnreachableText());
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText()
                    ?? Txt("Registration failed.", "注册失败。"));
                return;
            }
            // Matches the web console: registration does not sign in or claim.
            OpenAuthOverlay("login");
            // Pre-fills the login form with the new username; OpenAuthOverlay has just reset it to
            // editable.
            AuthLoginUserBox.Text = username;
            SetAuthNotice(Txt("Registered. Sign in to claim this machine.", "注册成功,请登录以认领本机。"));
            // Queued after the username focus that OpenAuthOverlay queued at the same priority, so
            // the password box ends up focused.
            Dispatcher.BeginInvoke(() => AuthLoginPassBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
        catch (Exception ex)
        {
            SetAuthNotice(Txt("Registration failed: ", "注册失败:") + ex.GetType().Name);
        }
        finally
        {
            _fleetBusy = false;
            AuthRegisterButton.IsEnabled = true;
        }
    }

    // Client-side mirror of the web console's register gate.
    private string? ValidateUsernameText(string username)
    {
        // The character check runs before the length check, so "ab!" reports the character rule
        // rather than the length rule.
        if (username.Length == 0) return Txt("Username is required.", "用户名不能为空。");
        if (!AuthUsernameRe.IsMatch(username))
            return Txt("Username may contain only letters, digits and _.", "用户名只能包含字母、数字和下划线。");
        if (username.Length < 4 || username.Length > 20)
            return Txt("Username must be 4–20 characters.", "用户名长度需为 4–20 位。");
        return null;
    }
    private string? ValidatePasswordText(string password)
    {
        if (password.Length < 8) return Txt("Password must be at least 8 characters.", "密码长度至少 8 位。");
        // The limit is 72 bytes of UTF-8, not characters: 30 CJK characters take 90 bytes and are
        // rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(password) > 72)
            return Txt("Password is too long (72 bytes max).", "密码过长(最多 72 字节)。");
        // char.IsUpper, IsLower and IsDigit follow Unicode categories, so non-ASCII letters and
        // digits also meet the rule.
        if (!password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
            return Txt("Password needs an upper-case letter, a lower-case letter and a digit.",
                "密码必须同时包含大写字母、小写字母和数字。");
        return null;
    }

    // The registration code is six ASCII digits.
    internal static bool RegCodeLooksValid(string code)
        => code.Length == 6 && code.All(char.IsAsciiDigit);

    // ---- registration email code (server sends 6 digits, valid 5 min) ----
    private async void AuthRegSendCode_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same email check as registration, so a code is never requested for an address
        // that registration would reject.
        if (_fleetBusy) return;
        string email = AuthRegEmailBox.Text.Trim();
        if (email.Length == 0 || !AuthEmailRe.IsMatch(email))
        {
            SetAuthNotice(Txt("Enter a valid email — it is the only way to recover the password.",
                "请输入有效邮箱——它是找回密码的唯一途径。"));
            return;
        }
        _fleetBusy = true;
        AuthRegSendCodeButton.IsEnabled = false;
        SetAuthNotice(Txt("Sending…", "发送中…"));
        try
        {
            var result = IsControlHostUi
                ? await HostFleetRequestAsync("account.register-code",
                    new { email, lang = ClientI18n.TwoLetter(_settings.Language) })
                : await Fleet.RegisterCodeAsync(email, ClientI18n.TwoLetter(_settings.Language));
            if (result.Error != null)
            {
                SetAuthNotice(FleetUnreachableText());
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText()
                    ?? Txt("Could not send the code.", "验证码发送失败。"));
                return;
            }
            // The send time drives the 60-second resend lock in UpdateAuthRegSendCodeText.
            _regCodeSentUtc = DateTime.UtcNow;
            SetAuthNotice(Txt("Code sent. Check your email (valid for 5 minutes).", "验证码已发出,请查收邮件(5 分钟内有效)。"));
            AuthRegCodeBox.Focus();
            // The timer is created once and reused for every send.
            if (_regCodeTimer == null)
            {
                _regCodeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            }
            // Removing the handler before adding it keeps exactly one subscription across repeated
            // sends.
            _regCodeTimer.Tick -= RegCodeTimer_Tick;
            _regCodeTimer.Tick += RegCodeTimer_Tick;
            _regCodeTimer.Start();
        }
        catch (Exception ex)
        {
            SetAuthNotice(Txt("Could not send the code: ", "验证码发送失败:") + ex.GetType().Name);
        }
        finally
        {
            // finally re-applies the button state: after a successful send the lock keeps it
            // disabled, and after a failure _regCodeSentUtc is unchanged, so the button is enabled
            // again.
            _fleetBusy = false;
            UpdateAuthRegSendCodeText();
        }
    }

    /// <summary>
    /// Each tick updates the countdown caption.
    /// </summary>
    private void RegCodeTimer_Tick(object? sender, EventArgs e)
    {
        UpdateAuthRegSendCodeText();
        // Stops one second after the 60-second lock ends, so the last tick has already shown the
        // plain "Resend" caption.
        if ((DateTime.UtcNow - _regCodeSentUtc).TotalSeconds > 61)
            _regCodeTimer?.Stop();
    }

    private void UpdateAuthRegSendCodeText()
    {
        // Does nothing until the overlay controls exist.
        if (AuthRegSendCodeText == null || AuthRegSendCodeButton == null) return;
        // Whole seconds left, truncated: a send 12.7 s ago gives 60 − 12 = 48, shown as "Resend
        // (48s)".
        int left = 60 - (int)(DateTime.UtcNow - _regCodeSentUtc).TotalSeconds;
        // DateTime.MinValue means no code has been sent yet, which shows "Send code"; that also
        // covers the earlier left computed from it.
        if (_regCodeSentUtc != DateTime.MinValue && left > 0)
        {
            AuthRegSendCodeButton.IsEnabled = false;
            AuthRegSendCodeText.Text = Txt($"Resend ({left}s)", $"重发({left}s)");
        }
        else
        {
            // Outside the lock, the button is enabled only when no other Fleet request is running.
            AuthRegSendCodeButton.IsEnabled = !_fleetBusy;
            AuthRegSendCodeText.Text = _regCodeSentUtc == DateTime.MinValue
                ? Txt("Send code", "发送验证码")
                : Txt("Resend", "重新发送");
        }
    }
}
