/*
 * Runs the fleet account side of the main window: sign-in outcome text, registration and password
 * recovery with emailed codes and resend countdowns, sign-out, claiming this machine, and keeping
 * a session valid. Button handlers share the _fleetBusy flag, so a second fleet action is ignored
 * while one is running. Most async paths capture _fleetSession, compare it by reference after each
 * await, and recheck the device identity, dropping any result once either has changed.
 * StartFleetPolling builds a FleetPollLoop whose callbacks capture a generation number, and
 * StopFleetPolling bumps that number so callbacks from an older loop stop acting.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using IOPath = System.IO.Path;

namespace LanviTia;

public partial class MainWindow : Window, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Builds the log line and the optional user-facing notice for a sign-in. The log line is
    /// always produced, and the notice is null only when the session was saved and the claim
    /// succeeded. For example, saved=true, claimed=false and claimError="timeout\r\n" give the
    /// reason "timeout" and the notice "Signed in, but this machine could not be claimed: timeout".
    /// </summary>
    internal static (string, string) FleetLoginOutcomeText(
        string username,
        bool saved,
        bool claimed,
        string claimError,
        bool isZh)
    {
        // English text goes through ClientI18n.Tr, while Chinese text is returned as given
        // whenever isZh is set.
        string T(string en, string zh) => isZh ? zh : ClientI18n.Tr(en);
        // Carriage returns and line feeds become spaces so a multi-line server error stays on one
        // log line. A null error counts as empty, which selects the "will be retried
        // automatically" wording instead of a reason.
        string reason = (claimError ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // Long server errors are cut to their first ClaimErrorMaxChars characters so the log line
        // and notice stay bounded.
        if (reason.Length > ClaimErrorMaxChars)
        {
            reason = reason[..ClaimErrorMaxChars];
        }
        // There are three log cases: claimed; not claimed with a reason; and not claimed without
        // one, which promises an automatic retry.
        string log = claimed
            ? T(
                "Fleet: signed in as " + username + "; this machine is now in your fleet.",
                "群控:已登录 " + username + ",本机已加入你的车队。")
            : reason.Length > 0
                ? T(
                    "Fleet: signed in as " + username + ", but this machine could not be claimed: " + reason,
                    "群控:已登录 " + username + ",但本机没能加入车队:" + reason)
                : T(
                    "Fleet: signed in as " + username + "; claiming this machine will be retried automatically.",
                    "群控:已登录 " + username + ",本机认领稍后会自动重试。");
        string? notice;
        // A failed save outranks the claim result, because the user must know the sign-in is lost
        // on restart. The claim reason is added only when the claim also failed with a reason.
        if (!saved)
        {
            notice = T(
                "Signed in, but the sign-in could not be saved on this machine — you will need to sign in again after a restart.",
                "已登录,但登录态没能存到本机(磁盘只读或加密不可用),重启后需要重新登录。");
            if (!claimed && reason.Length > 0)
            {
                // The English suffix starts with a space and the Chinese one does not, so the
                // result reads correctly when concatenated in either language.
                notice += T(" This machine could not be claimed: " + reason, "本机也没能认领:" + reason);
            }
        }
        else if (claimed)
        {
            notice = null;
        }
        else if (reason.Length > 0)
        {
            notice = T(
                "Signed in, but this machine could not be claimed: " + reason,
                "已登录,但本机没能认领:" + reason);
        }
        else
        {
            notice = T(
                "Signed in, but claiming this machine failed — it will be retried automatically.",
                "已登录,但本机认领暂未成功,稍后会自动重试。");
        }
        return (log, notice);
    }

    /// <summary>
    /// Validates the whole form locally before any network call, and only the first problem found
    /// is shown. The server call runs under _fleetBusy with the button disabled, and finally
    /// restores both whatever the outcome.
    /// </summary>
    private async void AuthRegister_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy)
        {
            return;
        }
        string username = AuthRegUserBox.Text.Trim();
        string password = ReadPassword(AuthRegPassBox, AuthRegPassPlain);
        string confirm = ReadPassword(AuthRegPass2Box, AuthRegPass2Plain);
        string email = AuthRegEmailBox.Text.Trim();
        string code = AuthRegCodeBox.Text.Trim();
        // The ?? chain makes a username problem win over a password problem, so the user fixes
        // fields from the top.
        string? problem = ValidateUsernameText(username) ?? ValidatePasswordText(password);
        if (problem == null && password != confirm)
        {
            problem = Txt("The two passwords differ.", "两次输入的密码不一致。");
        }
        // An empty email is rejected before the regex runs, and the notice stresses that the email
        // is the only recovery route.
        if (problem == null && (email.Length == 0 || !AuthEmailRe.IsMatch(email)))
        {
            problem = Txt(
                "Enter a valid email — it is the only way to recover the password.",
                "请输入有效邮箱——它是找回密码的唯一途径。");
        }
        // This requires exactly six ASCII digits, the same check that RegCodeLooksValid exposes.
        if (problem == null && !RegCodeLooksValid(code))
        {
            problem = Txt(
                "Enter the 6-digit code sent to your email (press Send code first).",
                "请输入邮箱收到的 6 位验证码(先点「发送验证码」)。");
        }
        if (problem != null)
        {
            SetAuthNotice(problem);
            return;
        }
        _fleetBusy = true;
        AuthRegisterButton.IsEnabled = false;
        SetAuthNotice(Txt("Registering…", "注册中…"));
        try
        {
            FleetClient.Result result = await Fleet.RegisterAsync(username, password, email, code);
            // A non-null Error is reported as the fleet server being unreachable. A response with
            // a non-OK status shows the server's own error text when it supplies one.
            if (result.Error != null)
            {
                SetAuthNotice(FleetUnreachableText());
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText() ?? Txt("Registration failed.", "注册失败。"));
                return;
            }
            // On success the login overlay opens with the username already filled in, so only the
            // password is left to type.
            OpenAuthOverlay("login");
            AuthLoginUserBox.Text = username;
            SetAuthNotice(Txt("Registered. Sign in to claim this machine.", "注册成功,请登录以认领本机。"));
            // Focus is posted through the dispatcher at Input priority, so it is set after the
            // overlay switch has been processed rather than during it.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Input, (Func<bool>)(() => AuthLoginPassBox.Focus()));
        }
        catch (Exception ex)
        {
            // Only the exception type name is shown, not its message.
            SetAuthNotice(Txt("Registration failed: ", "注册失败:") + ex.GetType().Name);
        }
        finally
        {
            _fleetBusy = false;
            AuthRegisterButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Checks run in order: empty, then allowed characters, then length. For example, "ab!" fails
    /// the character check before its short length is considered, and "abc" passes the regex but
    /// fails the 4–20 length check.
    /// </summary>
    private string? ValidateUsernameText(string username)
    {
        if (username.Length == 0)
        {
            return Txt("Username is required.", "用户名不能为空。");
        }
        if (!AuthUsernameRe.IsMatch(username))
        {
            return Txt("Username may contain only letters, digits and _.", "用户名只能包含字母、数字和下划线。");
        }
        if (username.Length < 4 || username.Length > 20)
        {
            return Txt("Username must be 4–20 characters.", "用户名长度需为 4–20 位。");
        }
        return null;
    }

    /// <summary>
    /// Needs at least 8 characters, at most 72 UTF-8 bytes, and an upper-case letter, a lower-case
    /// letter and a digit. Registration and password reset both use this check.
    /// </summary>
    private string? ValidatePasswordText(string password)
    {
        if (password.Length < 8)
        {
            return Txt("Password must be at least 8 characters.", "密码长度至少 8 位。");
        }
        // The upper limit counts UTF-8 bytes, not characters. For example, a 30-character password
        // made only of 3-byte characters is 90 bytes and is rejected even though it passes the
        // 8-character minimum.
        if (Encoding.UTF8.GetByteCount(password) > 72)
        {
            return Txt("Password is too long (72 bytes max).", "密码过长(最多 72 字节)。");
        }
        // char.IsUpper, IsLower and IsDigit are Unicode-aware, so letters outside ASCII can meet
        // these requirements.
        if (!password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
        {
            return Txt(
                "Password needs an upper-case letter, a lower-case letter and a digit.",
                "密码必须同时包含大写字母、小写字母和数字。");
        }
        return null;
    }

    /// <summary>
    /// char.IsAsciiDigit accepts only '0'–'9'. For example, "12345" (too short) and "12345a" both
    /// fail.
    /// </summary>
    internal static bool RegCodeLooksValid(string code) => code.Length == 6 && code.All(char.IsAsciiDigit);

    /// <summary>
    /// Requests a registration code for the typed email, passing the two-letter form of the UI
    /// language. On success it records the send time and starts a one-second timer that drives the
    /// resend countdown on the button.
    /// </summary>
    private async void AuthRegSendCode_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy)
        {
            return;
        }
        string email = AuthRegEmailBox.Text.Trim();
        if (email.Length == 0 || !AuthEmailRe.IsMatch(email))
        {
            SetAuthNotice(Txt(
                "Enter a valid email — it is the only way to recover the password.",
                "请输入有效邮箱——它是找回密码的唯一途径。"));
            return;
        }
        _fleetBusy = true;
        AuthRegSendCodeButton.IsEnabled = false;
        SetAuthNotice(Txt("Sending…", "发送中…"));
        try
        {
            FleetClient.Result result = await Fleet.RegisterCodeAsync(email, ClientI18n.TwoLetter(_settings.Language));
            if (result.Error != null)
            {
                SetAuthNotice(FleetUnreachableText());
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText() ?? Txt("Could not send the code.", "验证码发送失败。"));
                return;
            }
            // This timestamp anchors the 60-second resend countdown. DateTime.MinValue means no
            // code has been sent yet.
            _regCodeSentUtc = DateTime.UtcNow;
            SetAuthNotice(Txt("Code sent. Check your email (valid for 5 minutes).", "验证码已发出,请查收邮件(5 分钟内有效)。"));
            AuthRegCodeBox.Focus();
            // The timer is created once and reused for later sends.
            _regCodeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // The handler is removed before it is added, so repeated sends never attach it twice
            // and each tick runs the update once.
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
            // _fleetBusy is cleared before the button text is updated, because the update enables
            // the button from !_fleetBusy once no countdown is running. After a successful send
            // the countdown keeps the button disabled instead.
            _fleetBusy = false;
            UpdateAuthRegSendCodeText();
        }
    }

    /// <summary>
    /// Refreshes the countdown each second. The timer stops only after 61 seconds, one tick past
    /// the end of the countdown, so the plain "Resend" label is drawn before ticking ends.
    /// </summary>
    private void RegCodeTimer_Tick(object? sender, EventArgs e)
    {
        UpdateAuthRegSendCodeText();
        if ((DateTime.UtcNow - _regCodeSentUtc).TotalSeconds > 61)
        {
            _regCodeTimer?.Stop();
        }
    }

    private void UpdateAuthRegSendCodeText()
    {
        // Does nothing while either named element is null.
        if (AuthRegSendCodeText == null || AuthRegSendCodeButton == null)
        {
            return;
        }
        // Whole seconds elapsed are truncated. For example, a code sent 12.7 seconds ago gives
        // (int)12.7 = 12, so remaining is 48 and the button reads "Resend (48s)" and stays
        // disabled.
        int remaining = 60 - (int)(DateTime.UtcNow - _regCodeSentUtc).TotalSeconds;
        if (_regCodeSentUtc != DateTime.MinValue && remaining > 0)
        {
            AuthRegSendCodeButton.IsEnabled = false;
            AuthRegSendCodeText.Text = Txt($"Resend ({remaining}s)", $"重发({remaining}s)");
        }
        else
        {
            AuthRegSendCodeButton.IsEnabled = !_fleetBusy;
            // Without a pending countdown, the label is "Send code" before any send and "Resend"
            // afterwards.
            AuthRegSendCodeText.Text = _regCodeSentUtc == DateTime.MinValue
                ? Txt("Send code", "发送验证码")
                : Txt("Resend", "重新发送");
        }
    }

    /// <summary>
    /// Asks the server for a password-recovery code. Only after a successful request does it enable
    /// the code box, the new-password inputs and the reset button, then start the timer for the
    /// resend countdown and code expiry.
    /// </summary>
    private async void AuthSendCode_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy)
        {
            return;
        }
        string email = AuthRecEmailBox.Text.Trim();
        if (email.Length == 0 || !AuthEmailRe.IsMatch(email))
        {
            SetAuthNotice(Txt("Enter the registered email.", "请输入注册邮箱。"));
            return;
        }
        _fleetBusy = true;
        AuthSendCodeButton.IsEnabled = false;
        SetAuthNotice(Txt("Sending…", "发送中…"));
        try
        {
            FleetClient.Result result = await Fleet.RecoverRequestAsync(email);
            if (result.Error != null)
            {
                SetAuthNotice(FleetUnreachableText());
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText() ?? Txt("Could not send the code.", "验证码发送失败。"));
                return;
            }
            // This send time drives both the 60-second resend countdown and the 180-second expiry
            // in RecoverTimer_Tick.
            _recoverCodeSentUtc = DateTime.UtcNow;
            AuthRecCodeBox.IsEnabled = true;
            AuthRecPassBox.IsEnabled = true;
            AuthRecPassPlain.IsEnabled = true;
            AuthResetButton.IsEnabled = true;
            // A server-supplied message is preferred. The fallback text deliberately does not
            // confirm whether the email is registered.
            SetAuthNotice(
                result.GetString("message")
                ?? Txt("If the email is registered, a code has been sent.", "如果该邮箱已注册,验证码已发出。"));
            AuthRecCodeBox.Focus();
            StartRecoverTimer();
        }
        catch (Exception ex)
        {
            SetAuthNotice(Txt("Could not send the code: ", "验证码发送失败:") + ex.GetType().Name);
        }
        finally
        {
            _fleetBusy = false;
            UpdateAuthSendCodeText();
        }
    }

    /// <summary>
    /// Same create-once and detach-then-attach pattern as the registration timer, so restarting it
    /// never doubles the tick handler.
    /// </summary>
    private void StartRecoverTimer()
    {
        _recoverTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _recoverTimer.Tick -= RecoverTimer_Tick;
        _recoverTimer.Tick += RecoverTimer_Tick;
        _recoverTimer.Start();
    }

    /// <summary>
    /// Resend becomes possible after 60 seconds, and the code is treated as expired after 180
    /// seconds. The IsEnabled guard makes the expiry notice appear once rather than on every later
    /// tick, and the timer stops after 181 seconds.
    /// </summary>
    private void RecoverTimer_Tick(object? sender, EventArgs e)
    {
        UpdateAuthSendCodeText();
        double elapsed = (DateTime.UtcNow - _recoverCodeSentUtc).TotalSeconds;
        if (elapsed > 180 && AuthResetButton.IsEnabled)
        {
            AuthResetButton.IsEnabled = false;
            SetAuthNotice(Txt(
                "The code has expired — send a new one.",
                "验证码已过期,请重新发送。"));
        }
        if (elapsed > 181)
        {
            _recoverTimer?.Stop();
        }
    }

    /// <summary>
    /// Mirrors UpdateAuthRegSendCodeText for the recovery form, using _recoverCodeSentUtc as the
    /// anchor.
    /// </summary>
    private void UpdateAuthSendCodeText()
    {
        if (AuthSendCodeText == null)
        {
            return;
        }
        int remaining = 60 - (int)(DateTime.UtcNow - _recoverCodeSentUtc).TotalSeconds;
        if (_recoverCodeSentUtc != DateTime.MinValue && remaining > 0)
        {
            AuthSendCodeButton.IsEnabled = false;
            AuthSendCodeText.Text = Txt($"Resend ({remaining}s)", $"重发({remaining}s)");
        }
        else
        {
            AuthSendCodeButton.IsEnabled = !_fleetBusy;
            AuthSendCodeText.Text = _recoverCodeSentUtc == DateTime.MinValue
                ? Txt("Send code", "发送验证码")
                : Txt("Resend", "重新发送");
        }
    }

    /// <summary>
    /// Resets the password with the emailed code. Each failure path re-enables the reset button
    /// itself, since finally only clears _fleetBusy and refreshes the send-code button.
    /// </summary>
    private async void AuthReset_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy)
        {
            return;
        }
        string email = AuthRecEmailBox.Text.Trim();
        string code = AuthRecCodeBox.Text.Trim();
        string password = ReadPassword(AuthRecPassBox, AuthRecPassPlain);
        // char.IsDigit accepts any Unicode decimal digit, so this check is looser than
        // RegCodeLooksValid.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            SetAuthNotice(Txt("Enter the 6-digit code.", "请输入 6 位验证码。"));
            return;
        }
        string? problem = ValidatePasswordText(password);
        if (problem != null)
        {
            SetAuthNotice(problem);
            return;
        }
        _fleetBusy = true;
        AuthResetButton.IsEnabled = false;
        SetAuthNotice(Txt("Resetting…", "重置中…"));
        try
        {
            FleetClient.Result result = await Fleet.RecoverResetAsync(email, code, password);
            if (result.Error != null)
            {
                SetAuthNotice(FleetUnreachableText());
                AuthResetButton.IsEnabled = true;
                return;
            }
            if (!result.IsOk)
            {
                SetAuthNotice(result.ErrorText() ?? Txt("Reset failed.", "重置失败。"));
                AuthResetButton.IsEnabled = true;
                return;
            }
            // Stopping the timer prevents a later expiry tick from disabling the button or showing
            // "expired" after a successful reset.
            _recoverTimer?.Stop();
            // Returning the anchor to MinValue makes the finally update show "Send code" and
            // enable the button again.
            _recoverCodeSentUtc = DateTime.MinValue;
            AuthRecCodeBox.Clear();
            OpenAuthOverlay("login");
            SetAuthNotice(Txt(
                "Password reset. All old sign-ins are revoked — sign in again.",
                "密码已重置,所有旧登录已失效,请重新登录。"));
        }
        catch (Exception ex)
        {
            SetAuthNotice(Txt("Reset failed: ", "重置失败:") + ex.GetType().Name);
            AuthResetButton.IsEnabled = true;
        }
        finally
        {
            _fleetBusy = false;
            UpdateAuthSendCodeText();
        }
    }

    /// <summary>
    /// Signs out locally first, then asks the server to end the session in the background, so the
    /// UI never waits on the network. Under account control, the account-session semaphore is held
    /// for the whole sign-out so a concurrent resume cannot swap in a new session halfway through.
    /// </summary>
    private async void FleetLogout_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy || _fleetSession == null)
        {
            return;
        }
        _fleetBusy = true;
        bool accountChangeHeld = false;
        try
        {
            if (Fleet.UsesAccountControl)
            {
                await _fleetAccountSessionChange.WaitAsync();
                accountChangeHeld = true;
            }
            // The session is read again after waiting on the semaphore, because a resume or
            // invalidation during the wait can replace or clear it.
            FleetSessionData? signingOut = _fleetSession;
            if (signingOut == null)
            {
                return;
            }
            // If the local session cannot be ended, nothing else changes: polling keeps running
            // and the session stays loaded.
            if (!FleetSession.EndLocalSession())
            {
                // The busy flag is cleared before this render and before the success render below,
                // so both renders see the window as idle. finally clears it again regardless.
                _fleetBusy = false;
                RenderFleetState(Txt(
                    "Could not sign out on this device. Try again.",
                    "本机退出登录失败，请重试。"));
                return;
            }
            StopFleetPolling();
            // Server-side revocation is attempted only for a device-scoped session, or for an
            // account-control session that belongs to the current device.
            if (signingOut.DeviceScoped || (signingOut.AccountControl
                && !string.IsNullOrEmpty(signingOut.DeviceUuid)
                && IsCurrentFleetDevice(signingOut.DeviceUuid)))
            {
                // This runs as fire-and-forget on the thread pool using the captured signingOut,
                // so later changes to _fleetSession do not affect it. All exceptions are
                // swallowed.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // First it tries to invalidate the device session with the refresh
                        // credential (third argument true). Only if that is unavailable or not OK
                        // does it fall back to a plain logout with the access token.
                        if (!string.IsNullOrEmpty(signingOut.RefreshCredential)
                            && (await Fleet.UpdateDeviceSessionAsync(
                                signingOut.DeviceUuid!,
                                signingOut.RefreshCredential!,
                                true)).IsOk)
                        {
                            return;
                        }
                        await Fleet.LogoutAsync(signingOut.Token);
                    }
                    catch
                    {
                    }
                });
            }
            _fleetSession = null;
            ClearTelegramBound();
            _fleetBusy = false;
            // Logging and rendering are wrapped so that a failure in them cannot prevent polling
            // from restarting below.
            try
            {
                AppendLog(Txt("Fleet: signed out.", "群控:已退出登录。"));
                RenderFleetState(Txt(
                    "Signed out. Ownership stays unchanged. The current owner can transfer this machine in Fleet.",
                    "已退出登录，矿机归属不变。如需换主人，请由当前主人在群控网页转移。"));
            }
            catch
            {
            }
            // With no session, account-control mode simply stops polling inside StartFleetPolling,
            // while other modes run the session-less device loop.
            StartFleetPolling(false);
        }
        finally
        {
            if (accountChangeHeld)
            {
                _fleetAccountSessionChange.Release();
            }
            _fleetBusy = false;
        }
    }

    /// <summary>
    /// Claims this machine again on request. It resolves the device ID first, because without an ID
    /// there is nothing to claim.
    /// </summary>
    private async void FleetReclaim_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy || _fleetSession == null)
        {
            return;
        }
        _fleetBusy = true;
        RenderFleetState(Txt("Claiming…", "认领中…"));
        try
        {
            string? id = await ResolveFleetDeviceIdAsync();
            if (id == null)
            {
                RenderFleetState(Txt(
                    "Could not create this machine's device ID. Please try again in a moment.",
                    "本机设备标识暂时没能生成,请稍后再试。"));
                return;
            }
            await ReclaimAsync(id, announce: true);
        }
        catch (Exception ex)
        {
            RenderFleetState(Txt("Claim failed: ", "认领失败:") + ex.GetType().Name);
        }
        finally
        {
            _fleetBusy = false;
            // Rendering again after _fleetBusy is cleared refreshes the controls while keeping any
            // notice that ReclaimAsync or the catch block left visible.
            RenderFleetState(FleetNoticeText.Visibility == Visibility.Visible ? FleetNoticeText.Text : null);
        }
    }

    /// <summary>Claims this machine for the signed-in account. A 401 hands
    /// over to session recovery; nothing happens once the session or the
    /// device has changed.</summary>
    private async Task ReclaimAsync(string deviceId, bool announce)
    {
        if (_fleetSession == null || !IsCurrentFleetDevice(deviceId))
        {
            return;
        }
        // The session is captured so the reference check after the claim request can tell whether
        // sign-out or recovery replaced it in the meantime.
        FleetSessionData? claimingSession = _fleetSession;
        FleetClient.Result result = await Fleet.ClaimAsync(claimingSession.Token, deviceId);
        if (!ReferenceEquals(_fleetSession, claimingSession) || !IsCurrentFleetDevice(deviceId))
        {
            return;
        }
        if (result.Error != null)
        {
            RenderFleetState(FleetUnreachableText());
            return;
        }
        // A 401 means the token was rejected. Recovery may refresh the token, resume the session
        // or sign out, instead of showing an error.
        if (result.Status == 401)
        {
            await RecoverFleetSessionAsync(claimingSession, deviceId);
            return;
        }
        if (!result.IsOk)
        {
            RenderFleetState(result.ErrorText() ?? Txt("Claim failed.", "认领失败。"));
            return;
        }
        // The claimed device is recorded against the session in the control-mode cache before the
        // session is saved.
        FleetControlModeCache.BindClaimedDevice(claimingSession, deviceId);
        FleetSession.Save(ClientRootDir(), _fleetSession!);
        if (announce)
        {
            AppendLog(Txt("Fleet: this machine was claimed under your account.", "群控:本机已重新认领到你的账号名下。"));
        }
        // A silent reclaim renders with no notice, so verification at startup does not show
        // "Claimed.".
        RenderFleetState(announce ? Txt("Claimed.", "已认领。") : null);
    }

    /// <summary>
    /// Drops the current session after the server rejected it. Under account control only the
    /// cached account matching the session's portable source hash is rejected, while other modes
    /// end the local session. Polling then restarts without a session.
    /// </summary>
    private void InvalidateFleetSession()
    {
        StopFleetPolling();
        if (Fleet.UsesAccountControl)
        {
            FleetSession.RejectAccountCache(_fleetSession?.PortableSourceHash);
        }
        else
        {
            FleetSession.EndLocalSession();
        }
        _fleetSession = null;
        ClearTelegramBound();
        string notice = Txt(
            "Your sign-in has expired or was revoked. Please sign in again.",
            "登录已失效或已被吊销,请重新登录。");
        AppendLog(notice);
        RenderFleetState(notice);
        StartFleetPolling(retryStartupSession: false);
    }

    /// <summary>
    /// Handles a 401 for a session that is still current. Under account control it tries to resume
    /// from a stored portable account whose token differs. Otherwise it refreshes a device-scoped
    /// token with the refresh credential, and it invalidates the session only when no recovery
    /// route remains or the server rejects the refresh.
    /// </summary>
    private async Task RecoverFleetSessionAsync(FleetSessionData session, string deviceId)
    {
        if (!ReferenceEquals(_fleetSession, session))
        {
            return;
        }
        if (Fleet.UsesAccountControl)
        {
            FleetSessionData? source = FleetSession.ReadPortableAccount(
                ClientRootDir(),
                session.Username,
                session.PortableSourceHash);
            // The same token would only be rejected again, so resuming is tried only when the
            // stored portable account carries a different token.
            if (source != null && source.Token != session.Token)
            {
                FleetClient.Result recovered = await ResumeAccountFleetSessionAsync(
                    session,
                    deviceId,
                    sourceOverride: source);
                // A successful resume replaces _fleetSession, so success returns here. Only failed
                // resumes reach the status test below.
                if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(deviceId))
                {
                    return;
                }
                // Only 401 or 403 means the account is really rejected. Any other failure is shown
                // as the server being unreachable and the session is kept.
                if (recovered.Status is not (401 or 403))
                {
                    RenderFleetState(FleetUnreachableText());
                    return;
                }
            }
            InvalidateFleetSession();
            return;
        }
        // A token refresh needs a device-scoped session for this same device that has a refresh
        // credential.
        if (!session.DeviceScoped
            || session.DeviceUuid != deviceId
            || string.IsNullOrEmpty(session.RefreshCredential))
        {
            // A session that is not device-scoped is kept, and polling continues, when single
            // silent mode is on and enrollment for this device can be prepared.
            if (!session.DeviceScoped
                && IsSingleSilentModeEnabled()
                && FleetSession.PrepareNetbarEnrollment(ClientRootDir(), deviceId).HasValue)
            {
                RenderFleetState(FleetUnreachableText());
                // Polling is started only when no loop exists, so an existing loop keeps its
                // state.
                if (_fleetLoop == null)
                {
                    StartFleetPolling(retryStartupSession: false);
                }
                return;
            }
            InvalidateFleetSession();
            return;
        }
        FleetClient.Result result = await Fleet.UpdateDeviceSessionAsync(
            deviceId,
            session.RefreshCredential!,
            invalidate: false);
        if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(deviceId))
        {
            return;
        }
        // Only an explicit "refresh_rejected" 401 ends the session. Other failures keep it and
        // report the server as unreachable.
        if (result.Status == 401 && result.GetString("code") == "refresh_rejected")
        {
            InvalidateFleetSession();
            return;
        }
        // The refresh counts only when the server echoes the same device UUID and returns a
        // 64-character token.
        if (result.IsOk && result.GetString("device_uuid") == deviceId)
        {
            string? token = result.GetString("token");
            if (token != null && token.Length == 64)
            {
                // The token is replaced in place on the session object, so anything holding this
                // reference sees the new token. It is then saved and polling restarts.
                session.Token = token;
                FleetSession.Save(ClientRootDir(), session);
                RenderFleetState(null);
                StartFleetPolling(retryStartupSession: false);
                return;
            }
        }
        RenderFleetState(FleetUnreachableText());
        if (_fleetLoop == null)
        {
            StartFleetPolling(retryStartupSession: false);
        }
    }

    /// <summary>Checks a loaded session with one /me round trip so a signed-in
    /// client shows its state right away. A 401 goes to session recovery;
    /// afterwards the fleet poller takes over.</summary>
    private async Task VerifyFleetSessionAsync()
    {
        // Account-control sessions skip this check and go straight to the poller, which negotiates
        // with the server itself.
        if (Fleet.UsesAccountControl)
        {
            StartFleetPolling(retryStartupSession: false);
            return;
        }
        FleetSessionData? session = _fleetSession;
        string? deviceId = await ResolveFleetDeviceIdAsync();
        if (!ReferenceEquals(_fleetSession, session))
        {
            return;
        }
        // If the device ID could not be resolved while a session exists, polling starts with
        // retryStartupSession set. If there is no session, it starts without that flag.
        if (deviceId == null || session == null)
        {
            StartFleetPolling(retryStartupSession: deviceId == null && session != null);
            return;
        }
        // A device-scoped session stored for another device is removed and the account-level
        // session is loaded instead. The recursion ends because the reloaded session is never
        // device-scoped (it is set to null if it is).
        if (session.DeviceScoped && deviceId != session.DeviceUuid)
        {
            FleetSession.RemoveDeviceSession();
            _fleetSession = FleetSession.Load(ClientRootDir(), includeDeviceScoped: false);
            if (_fleetSession?.DeviceScoped == true)
            {
                _fleetSession = null;
            }
            await VerifyFleetSessionAsync();
            return;
        }
        FleetClient.Result result;
        try
        {
            // If the /me call throws, polling still starts, but only while the session is still
            // current.
            result = await Fleet.MeAsync(session.Token);
        }
        catch
        {
            if (ReferenceEquals(_fleetSession, session))
            {
                StartFleetPolling(retryStartupSession: false);
            }
            return;
        }
        if (!ReferenceEquals(_fleetSession, session))
        {
            return;
        }
        // If the device identity changed during the request, the check is abandoned and polling
        // retries the startup session.
        if (!IsCurrentFleetDevice(deviceId))
        {
            StartFleetPolling(retryStartupSession: true);
            return;
        }
        if (result.Error != null)
        {
            RenderFleetState(FleetUnreachableText());
            StartFleetPolling(retryStartupSession: false);
            return;
        }
        if (result.Status == 401)
        {
            await RecoverFleetSessionAsync(session, deviceId);
            return;
        }
        if (!result.IsOk)
        {
            StartFleetPolling(retryStartupSession: false);
            return;
        }
        NoteTelegramBoundFromMe(result);
        // When the resolved device differs from the one stored in the session, the machine is
        // reclaimed silently. Otherwise the state is rendered without a notice.
        if (deviceId != session.DeviceUuid)
        {
            await ReclaimAsync(deviceId, announce: false);
        }
        else
        {
            RenderFleetState(null);
        }
        StartFleetPolling(retryStartupSession: false);
    }

    private void FleetOpenConsole_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(FleetConsoleUrl);
        AppendLog(Txt("Opened the fleet web console.", "已打开群控网页控制台。"));
    }

    /// <summary>
    /// Outside account control the identity helper compares against the stored device ID. Under
    /// account control the comparison is an ordinal match against the cached account device ID,
    /// read with Volatile.Read because other threads may set it.
    /// </summary>
    private bool IsCurrentFleetDevice(string device)
    {
        if (!Fleet.UsesAccountControl)
        {
            return _fleetIdentity.IsCurrent(device, DeviceIdentity.ReadDeviceId);
        }
        return string.Equals(
            device,
            Volatile.Read(ref _accountFleetDeviceId),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Under account control the device ID is resolved once and then cached in
    /// _accountFleetDeviceId. Other modes use the identity helper, with a read function and a
    /// refresh function. In both paths the result is bound to SettingsAuthority together with a
    /// check that it is still current.
    /// </summary>
    private async Task<string?> ResolveFleetDeviceIdAsync()
    {
        if (Fleet.UsesAccountControl)
        {
            string? current = Volatile.Read(ref _accountFleetDeviceId);
            if (current != null)
            {
                return current;
            }
            string? resolved = await DeviceIdentity.ResolveAccountDeviceIdAsync(ResolveToolPath("obvitor-wrapper.exe"));
            if (resolved == null)
            {
                return null;
            }
            // If two resolutions race, CompareExchange stores only the first result, and the
            // re-read makes every caller return that same winning value.
            Interlocked.CompareExchange(ref _accountFleetDeviceId, resolved, null);
            current = Volatile.Read(ref _accountFleetDeviceId);
            SettingsAuthority.BindVerifiedDevice(current, () => current != null && IsCurrentFleetDevice(current));
            return current;
        }
        string? result = await _fleetIdentity.ResolveAsync(
            DeviceIdentity.ReadDeviceId,
            () => DeviceIdentity.RefreshControlDeviceIdAsync(ResolveToolPath("obvitor-wrapper.exe")));
        string? device = result;
        SettingsAuthority.BindVerifiedDevice(
            device,
            () => device != null && _fleetIdentity.IsCurrent(device, DeviceIdentity.ReadDeviceId));
        return device;
    }

    /// <summary>
    /// Resumes the account session for device id, one call at a time under
    /// _fleetAccountSessionChange. It returns made-up results that callers read by status: 503 if
    /// the session or device changed or the call was cancelled, 401 if no source account exists,
    /// and 502 if the server's reply is inconsistent.
    /// </summary>
    private async Task<FleetClient.Result> ResumeAccountFleetSessionAsync(
        FleetSessionData session,
        string id,
        CancellationToken cancellation = default,
        FleetSessionData? sourceOverride = null)
    {
        await _fleetAccountSessionChange.WaitAsync(cancellation);
        try
        {
            if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(id))
            {
                return new FleetClient.Result(503, null, "unavailable");
            }
            // The source of the resume token is, in order: the explicit override; the portable
            // account (read with no hash filter) when a device-scoped session belongs to another
            // device; otherwise the session itself.
            FleetSessionData? source = sourceOverride ?? (session.DeviceScoped
                && session.DeviceUuid != id
                ? FleetSession.ReadPortableAccount(ClientRootDir(), session.Username, null)
                : session);
            if (source == null)
            {
                return new FleetClient.Result(401, null, null);
            }
            FleetClient.Result response = await Fleet.ResumeAccountAsync(
                source.Token,
                id,
                cancellation);
            // The state is checked again after the network call, because the session or device may
            // have changed while waiting.
            if (!ReferenceEquals(_fleetSession, session)
                || !IsCurrentFleetDevice(id)
                || cancellation.IsCancellationRequested)
            {
                return new FleetClient.Result(503, null, "unavailable");
            }
            if (!response.IsOk)
            {
                return response;
            }
            // The reply must name this device, carry a 64-character token, and belong to the same
            // username (compared case-insensitively). Anything else returns 502.
            if (response.GetString("device_uuid") != id
                || response.GetString("token") is not { Length: 64 } token
                || !string.Equals(
                    response.GetString("username"),
                    session.Username,
                    StringComparison.OrdinalIgnoreCase))
            {
                return new FleetClient.Result(502, null, "unavailable");
            }
            // A new account-control session replaces the old one instead of being edited in place.
            // PortableSourceHash comes from the source token, so later recovery reads the matching
            // stored account. Poll seconds default to a fresh FleetSessionData's value.
            FleetSessionData current = new()
            {
                Username = session.Username,
                Token = token,
                DeviceUuid = id,
                AccountControl = true,
                PortableSourceHash = FleetSession.AccountSourceHash(source.Token),
                PollSeconds = response.GetInt("poll_seconds", new FleetSessionData().PollSeconds),
                LoggedInAt = DateTime.UtcNow.ToString("o")
            };
            FleetSession.SaveResumedAccount(current);
            _fleetSession = current;
            RenderFleetState(null);
            StartFleetPolling(retryStartupSession: false);
            return response;
        }
        finally
        {
            _fleetAccountSessionChange.Release();
        }
    }

    /// <summary>
    /// Replaces any running poll loop with one bound to the current session, then starts a 3-second
    /// timer. Each call increments _fleetChannelGeneration, and every callback compares its
    /// captured generation with the live counter, so callbacks from an older loop abort.
    /// </summary>
    private void StartFleetPolling(bool retryStartupSession = false)
    {
        _fleetFaultReportsSupported = false;
        // Any device channel left from the previous loop is disposed before a new one can be
        // opened.
        _fleetDeviceChannel?.Dispose();
        _fleetDeviceChannel = null;
        _fleetExecuted ??= new FleetExecutedLog(null);
        FleetActions actions = new(this);
        FleetSessionData? session = _fleetSession;
        MainWindow owner = this;
        int generation = ++owner._fleetChannelGeneration;
        string? batchDevice = null;
        // _fleetBatchCurrent is true only while this loop is current and has not switched to batch
        // mode.
        _fleetBatchCurrent = () => batchDevice == null && _fleetChannelGeneration == generation;
        // Account control has no session-less loop, so without a session polling simply stops.
        if (Fleet.UsesAccountControl && session == null)
        {
            StopFleetPolling();
            return;
        }
        // A loop with no session polls as the device itself.
        _fleetLoopIsDevice = session == null;
        // The control-mode cache is created once and stores its pins under the client root
        // directory.
        _fleetControlModes ??= new FleetControlModeCache(
            id => FleetControlPins.Contains(ClientRootDir(), id),
            id => FleetControlPins.Add(ClientRootDir(), id),
            null);
        string? polledIdentity = null;
        DateTimeOffset nextEnrollmentAttempt = DateTimeOffset.MinValue;
        FleetPollFaults pollFaults = new();
        // Enrollment runs only without a session and with single silent mode on. It resolves the
        // device ID, checks the generation and the current ID, starts the enrollment and sends the
        // pending request with device evidence. It returns a made-up 503 when anything becomes
        // stale and 502 when no device ID exists.
        async Task<FleetClient.Result> EnrollAsync(CancellationToken cancellation)
        {
            if (session != null || !IsSingleSilentModeEnabled())
            {
                return new FleetClient.Result(503, null, null);
            }
            string? id = await ResolveFleetDeviceIdAsync();
            if ((owner._fleetChannelGeneration != generation && session == null)
                || (session != null && !ReferenceEquals(_fleetSession, session)))
            {
                return new FleetClient.Result(503, null, null);
            }
            if (id == null)
            {
                return new FleetClient.Result(502, null, null);
            }
            string? currentId = await ResolveCurrentFleetDeviceIdAsync();
            if (owner._fleetChannelGeneration != generation || currentId != id)
            {
                return new FleetClient.Result(503, null, null);
            }
            string client = await FleetSession.BeginNetbarEnrollmentAsync(ClientRootDir(), id);
            string request = await FleetSession.GetOrCreateNetbarRequestAsync(ClientRootDir(), id);
            // An empty enrollment request means nothing can be sent, so the attempt reports 503.
            if (request.Length == 0)
            {
                return new FleetClient.Result(503, null, null);
            }
            FleetClient.Result result = await Fleet.NetbarPendingAsync(
                client,
                request,
                SystemDeviceEvidence.Current(),
                cancellation);
            // Generation, session, device ID and cancellation are all checked again after the
            // network call. A reply for a loop or device that has changed is never used.
            if (owner._fleetChannelGeneration != generation
                || (session != null && !ReferenceEquals(_fleetSession, session))
                || await ResolveCurrentFleetDeviceIdAsync() != id
                || cancellation.IsCancellationRequested)
            {
                return new FleetClient.Result(503, null, null);
            }
            return result;
        }
        // The exit callback ends the session only when given a session object. A device-scoped
        // session asks the server to resume the account as it exits.
        _fleetExitPoll = state =>
        {
            if (state is not FleetSessionData exitingSession)
            {
                return Task.FromResult(new FleetClient.Result(503, null, "unavailable"));
            }
            return Fleet.BeginExitAssistAsync(
                exitingSession.Token,
                resumeAccount: exitingSession.DeviceScoped);
        };
        // The first callback always reports 503. The second fetches commands, enrolling instead
        // when there is no session and the fetch is not device-scoped.
        _fleetLoop = new FleetPollLoop(
            state => Task.FromResult(new FleetClient.Result(503, null, "unavailable")),
            new Func<string, bool, string?, Task<FleetClient.Result>>(async (token, deviceScoped, batch) =>
            {
                if (session == null && !deviceScoped)
                {
                    return await EnrollAsync(CancellationToken.None);
                }
                // A batch fetch first obtains a cancellation token from BeginBatchFetchAsync. If
                // it is already cancelled, no request is sent.
                CancellationToken result = batch == null
                    ? CancellationToken.None
                    : await FleetSession.BeginBatchFetchAsync(ClientRootDir(), batch);
                if (batch != null && result.IsCancellationRequested)
                {
                    return new FleetClient.Result(503, null, "unavailable");
                }
                string devicePath = deviceScoped ? "devices/me" : $"batches/{batch}";
                try
                {
                    return await Fleet.GetCommandsAsync(
                        token,
                        devicePath: devicePath,
                        cancellationToken: result);
                }
                finally
                {
                    // EndBatchFetchAsync runs in finally, so every begun batch fetch is ended even
                    // if the request throws.
                    if (batch != null)
                    {
                        await FleetSession.EndBatchFetchAsync(ClientRootDir(), batch);
                    }
                }
            }),
            actions,
            _fleetExecuted,
            null,
            Fleet.UsesCoreCommands ? new FleetCoreCommandExecutor(Fleet.CoreCommandActionAsync) : null,
            async _ =>
            {
                if (session != null && ReferenceEquals(_fleetSession, session))
                {
                    try
                    {
                        // The hello call is limited to 2 seconds. A timeout or any other failure
                        // is swallowed and leaves fault reports disabled.
                        FleetClient.Result fleetHello = await Fleet.HelloAsync(session.Token)
                            .WaitAsync(TimeSpan.FromSeconds(2));
                        _fleetFaultReportsSupported = fleetHello.IsOk
                            && fleetHello.Data.TryGetProperty("capabilities", out JsonElement fleetCapabilities)
                            && fleetCapabilities.ValueKind == JsonValueKind.Array
                            && fleetCapabilities.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String
                                && item.GetString() == FleetDeviceApi.CapabilityFaultReports);
                    }
                    catch
                    {
                    }
                    _fleetDeviceChannel?.Dispose();
                    // The channel is given a check so it stops once the loop switches to batch
                    // mode or its generation is superseded.
                    _fleetDeviceChannel = new FleetDeviceChannel(
                        session.Token,
                        generation,
                        () => batchDevice == null && owner._fleetChannelGeneration == generation,
                        () => _fleetPollStatus,
                        connected => _fleetDeviceChannelConnected = connected,
                        owner._fleetTraceId);
                    _fleetDeviceChannel.Start();
                    return new FleetNegotiatedPoll(null, new FleetClientProtocol(true));
                }
                if (session == null && IsSingleSilentModeEnabled()
                    && DateTimeOffset.UtcNow >= nextEnrollmentAttempt)
                {
                    // Enrollment is throttled: after each attempt, the next one waits 10
                    // seconds.
                    nextEnrollmentAttempt = DateTimeOffset.UtcNow.AddSeconds(10);
                    FleetClient.Result enrollment = await EnrollAsync(CancellationToken.None);
                    // A reply is accepted only with a pending or approved status, the client ID
                    // persisted under the client root, and a receipt that matches the stored
                    // request. A token is taken only from a valid approved reply.
                    string? id = enrollment.GetString("device_uuid");
                    bool responseValid = (enrollment.GetString("status")
                            == FleetSession.NetbarEnrollmentPending
                        || enrollment.GetString("status")
                            == FleetSession.NetbarEnrollmentApproved)
                        && FleetSession.GetOrCreateNetbarClientId(ClientRootDir())
                            == enrollment.GetString("client_id")
                        && FleetSession.IsNetbarRequestReceipt(ClientRootDir(), id, enrollment);
                    string? pollToken = !responseValid
                            || enrollment.GetString("status")
                                != FleetSession.NetbarEnrollmentApproved
                        ? null
                        : enrollment.GetString("token");
                    // The device route is assigned only when the approved token is 64 characters
                    // long and equals the token stored for this device.
                    bool pollAssigned = pollToken != null
                        && pollToken.Length == 64
                        && FleetSession.ApprovedNetbarPollToken(ClientRootDir(), id) == pollToken;
                    return new FleetNegotiatedPoll(
                        pollAssigned ? FleetRoute.DeviceCommands : null,
                        new FleetClientProtocol());
                }
                // Without a session, device commands are polled only while log-server candidates
                // exist.
                if (session == null)
                {
                    return new FleetNegotiatedPoll(
                        _logServerCandidates.Count != 0 ? FleetRoute.DeviceCommands : null,
                        new FleetClientProtocol());
                }
                FleetClient.Result response = await Fleet.HelloAsync(session.Token);
                if (response.Error != null)
                {
                    // A transport error aborts this negotiation by throwing
                    // OperationCanceledException.
                    throw new OperationCanceledException();
                }
                // When the server reports too many executed IDs, the executed log may be reset and
                // no route is used for this round.
                if (response.Status == 400 && response.GetString("code") == "too_many_executedIds")
                {
                    _fleetExecuted.ResetIfExcessiveSynchronized();
                    return new FleetNegotiatedPoll(null, new FleetClientProtocol());
                }
                Task correction = Task.CompletedTask;
                if (response.IsOk)
                {
                    // For an account-scoped reply naming another device, polling restarts under a
                    // new generation. If the authoritative settings fail to apply, the negotiation
                    // is aborted.
                    if (response.GetString("authority_scope") == FleetAuthority.ScopeAccount)
                    {
                        string? scopedDevice = response.GetString("device_uuid");
                        if (!string.Equals(
                            scopedDevice,
                            Volatile.Read(ref _accountFleetDeviceId),
                            StringComparison.Ordinal))
                        {
                            StartFleetPolling();
                            return new FleetNegotiatedPoll(
                                null,
                                new FleetClientProtocol(true));
                        }
                        if (SettingsAuthority.Apply(_settings, response.GetObject("authoritative_settings"))
                            is SettingsApplyResult.Failed or SettingsApplyResult.InvalidPartition
                            or SettingsApplyResult.DeviceMismatch)
                        {
                            throw new OperationCanceledException();
                        }
                    }
                    // A batch device in the hello reply switches this loop to batch mode. The
                    // captured batchDevice also makes _fleetBatchCurrent false.
                    string? helloBatch = response.GetString("batch_device_uuid");
                    if (helloBatch != null)
                    {
                        batchDevice = helloBatch;
                        return new FleetNegotiatedPoll(
                            FleetRoute.BatchCommands,
                            new FleetClientProtocol(true));
                    }
                    // The control mode is updated only when the reply's username matches the
                    // session. If the server granted the revision assumption, a session copy
                    // carrying that revision is used.
                    if (response.GetString("device_uuid") is string helloDevice
                        && response.GetString("username") == session.Username)
                    {
                        FleetSessionData current = response.Data.TryGetProperty(
                            "runtime_profile_revision_assumption_granted",
                            out JsonElement assumption)
                            && assumption.ValueKind == JsonValueKind.True
                            ? session.WithRuntimeProfileRevisionAssumption(
                                (int)response.GetInt64(
                                    "runtime_profile_revision",
                                    RuntimeProfileEvidence.NoCertifiedRevision))
                            : session;
                        // The update is stored in correction and awaited later, so it finishes
                        // before this negotiation returns.
                        correction = owner._fleetControlModes.UpdateAsync(
                            current,
                            helloDevice,
                            response.GetString("control_mode"),
                            response.GetInt64("control_mode_revision"));
                    }
                }
                bool recovered = false;
                string? suppliedIdentity = response.GetString("device_uuid");
                // On 401 or 403 for a still-current session, a device-scoped session first tries a
                // refresh. That happens only when the server named no device or named the
                // session's own device.
                if (response.Status is 401 or 403 && ReferenceEquals(_fleetSession, session))
                {
                    if (session.DeviceScoped && session.RefreshCredential != null
                        && (suppliedIdentity == null || suppliedIdentity == session.DeviceUuid))
                    {
                        FleetClient.Result refreshed = await Fleet.UpdateDeviceSessionAsync(
                            session.DeviceUuid!,
                            session.RefreshCredential,
                            invalidate: false);
                        if (refreshed.IsOk
                            && refreshed.GetString("device_uuid") == session.DeviceUuid
                            && refreshed.GetString("token") is { Length: 64 } refreshedToken)
                        {
                            session.Token = refreshedToken;
                            FleetSession.Save(ClientRootDir(), session);
                            recovered = true;
                        }
                    }
                    if (!recovered)
                    {
                        string? deviceId = await ResolveCurrentFleetDeviceIdAsync();
                        if (owner._fleetChannelGeneration == generation
                            && ReferenceEquals(_fleetSession, session))
                        {
                            if (!session.AccountControl)
                            {
                                // A session that is not account-controlled cannot recover here, so
                                // invalidation is queued through the window's dispatcher.
                                owner.Dispatcher.BeginInvoke(owner.InvalidateFleetSession);
                            }
                            else if (deviceId != null
                                && string.IsNullOrEmpty(suppliedIdentity))
                            {
                                FleetSessionData? recoverySource = FleetSession.ReadPortableAccount(
                                    ClientRootDir(),
                                    session.Username,
                                    session.PortableSourceHash);
                                if (recoverySource == null)
                                {
                                    owner.Dispatcher.BeginInvoke(owner.InvalidateFleetSession);
                                }
                                else if (recoverySource.Token != session.Token)
                                {
                                    FleetClient.Result resumed = await owner.ResumeAccountFleetSessionAsync(
                                        session,
                                        deviceId,
                                        sourceOverride: recoverySource);
                                    if (resumed.IsOk
                                        && resumed.GetString("device_uuid") == deviceId
                                        && resumed.GetString("token") is { Length: 64 } resumedToken)
                                    {
                                        session.Token = resumedToken;
                                        recovered = true;
                                    }
                                    else if (resumed.Status is not (401 or 403))
                                    {
                                        // A failure other than 401 or 403 still counts as
                                        // recovered, so the session is kept and negotiation
                                        // retries later instead of signing out.
                                        recovered = true;
                                    }
                                }
                            }
                            else if (deviceId != null
                                && suppliedIdentity == deviceId
                                && FleetSession.ReadPortableAccount(
                                    ClientRootDir(),
                                    session.Username,
                                    session.PortableSourceHash) is { } source
                                && (source.Token != session.Token || source.DeviceUuid != deviceId))
                            {
                                FleetClient.Result resumed = await owner.ResumeAccountFleetSessionAsync(
                                    session,
                                    deviceId);
                                if (resumed.IsOk
                                    && resumed.GetString("device_uuid") == deviceId
                                    && resumed.GetString("token") is { Length: 64 } resumedToken)
                                {
                                    session.Token = resumedToken;
                                    string? assigned = resumed.GetString("control_mode");
                                    Task<FleetClient.Result> cached = owner._fleetControlModes.UpdateAsync(
                                        session,
                                        deviceId,
                                        assigned,
                                        resumed.GetInt64("control_mode_revision"));
                                    // If the earlier correction already succeeded only the new
                                    // update is awaited; otherwise both are awaited together.
                                    correction = correction.IsCompletedSuccessfully
                                        ? cached
                                        : Task.WhenAll(correction, cached);
                                    recovered = true;
                                }
                                else if (resumed.Status is not (401 or 403))
                                {
                                    recovered = true;
                                }
                            }
                        }
                    }
                }
                await correction;
                if (recovered)
                {
                    // After a recovery this round returns no route; the next negotiation uses the
                    // new token.
                    return new FleetNegotiatedPoll(null, new FleetClientProtocol());
                }
                // In batch mode the reply must name the bound device, and it must equal the
                // current device ID, or the negotiation aborts.
                if (batchDevice != null)
                {
                    if (response.GetString("device_uuid") is not { } boundDevice)
                    {
                        throw new OperationCanceledException();
                    }
                    string? current = await ResolveCurrentFleetDeviceIdAsync();
                    if (owner._fleetChannelGeneration != generation || current != boundDevice)
                    {
                        throw new OperationCanceledException();
                    }
                    polledIdentity = boundDevice;
                    return new FleetNegotiatedPoll(
                        FleetRoute.BatchCommands,
                        new FleetClientProtocol(true));
                }
                // An OK reply without a device UUID aborts. A failed reply falls back to device
                // commands only while log-server candidates exist.
                if (response.GetString("device_uuid") is not { } helloIdentity)
                {
                    if (response.IsOk)
                    {
                        throw new OperationCanceledException();
                    }
                    return new FleetNegotiatedPoll(
                        owner._logServerCandidates.Count == 0 ? null : FleetRoute.DeviceCommands,
                        new FleetClientProtocol());
                }
                polledIdentity = helloIdentity;
                batchDevice = null;
                string? known = await ResolveCurrentFleetDeviceIdAsync();
                if (owner._fleetChannelGeneration != generation || known != polledIdentity)
                {
                    throw new OperationCanceledException();
                }
                // A 64-character device token is recorded and observed as a log-server candidate,
                // and device commands are polled. Otherwise an empty token is recorded and the
                // candidates are cleared.
                string? device = response.GetString("device_token");
                if (device != null && device.Length == 64)
                {
                    FleetSession.RecordDeviceLogToken(ClientRootDir(), helloIdentity, device);
                    owner._logServerCandidates.Observe(device);
                    return new FleetNegotiatedPoll(
                        FleetRoute.DeviceCommands,
                        new FleetClientProtocol());
                }
                FleetSession.RecordDeviceLogToken(ClientRootDir(), helloIdentity, "");
                owner._logServerCandidates.ClearCandidates();
                return new FleetNegotiatedPoll(null, new FleetClientProtocol());
            },
            async action =>
            {
                string awaited = batchDevice != null
                    ? $"batches/{batchDevice}"
                    : FleetRoute.DeviceCommands;
                FleetRoute before = owner._logServerCandidates.RouteSnapshot();
                FleetClient.Result reply = await Fleet.PostResultAsync(
                    awaited,
                    action,
                    command => owner._logServerCandidates.Send(awaited, command));
                FleetRoute after = owner._logServerCandidates.RouteSnapshot();
                // If the route held two device-channel entries with different 64-character
                // material IDs and was unchanged after the post, the candidates are cleared.
                if (awaited == FleetRoute.DeviceCommands
                    && before is ({ Kind: FleetRouteKind.DeviceChannel, MaterialId: { Length: 64 } firstDevice },
                        { Kind: FleetRouteKind.DeviceChannel, MaterialId: { Length: 64 } secondDevice })
                    && firstDevice != secondDevice
                    && after == before)
                {
                    owner._logServerCandidates.ClearCandidates();
                }
                return reply;
            },
            null);
        // The timer is created once. Its handler is detached then attached, so repeated starts
        // never double the ticks.
        if (_fleetTimer == null)
        {
            _fleetTimer = new DispatcherTimer();
        }
        _fleetTimer.Tick -= FleetTimer_Tick;
        _fleetTimer.Tick += FleetTimer_Tick;
        _fleetTimer.Interval = TimeSpan.FromSeconds(3);
        _fleetTimer.Start();
    }

    /// <summary>
    /// Incrementing the generation makes every callback of the old loop stale. The device channel
    /// is disposed, the timer stopped, the loop dropped and the poll status cleared.
    /// </summary>
    private void StopFleetPolling()
    {
        _fleetFaultReportsSupported = false;
        FleetAllocationSession.Clear();
        _fleetChannelGeneration++;
        _fleetDeviceChannel?.Dispose();
        _fleetDeviceChannel = null;
        _fleetTimer?.Stop();
        _fleetLoop = null;
        _fleetPollStatus = "";
    }
}
