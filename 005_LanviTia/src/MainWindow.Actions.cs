/*
 * Runs the client side of fleet accounts: password recovery by emailed code, sign-out, claiming
 * this machine, and keeping the fleet session valid. Recovery uses a one-second dispatcher timer
 * for a 60-second resend cooldown and a 180-second code expiry. Most handlers either forward a
 * named request through the host when IsControlHostUi is set or call Fleet directly. They share
 * _fleetBusy as a click guard and _fleetSession as the live session. After each await, the async
 * steps check by reference that the session and device are unchanged and drop stale results.
 * _fleetAccountSessionChange serializes sign-out against resume in account-control mode.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Net.Http;
using System.Text;

namespace LanviTia;

public partial class MainWindow
{
    // ===== AI-Fleet Client (群控 / client mode) =====

    private async void AuthSendCode_Click(object sender, RoutedEventArgs e)
    {
        // A second click while any of these handlers has a request in flight is ignored silently;
        // the flag is cleared in the finally block.
        if (_fleetBusy) return;
        var email = AuthRecEmailBox.Text.Trim();
        // An empty box is rejected before the AuthEmailRe shape check, and the same notice covers
        // both cases.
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
            // Both paths yield a result whose Error marks a transport failure and whose
            // IsOk/ErrorText describe the server's answer.
            var result = IsControlHostUi
                ? await HostFleetRequestAsync("account.recover-request", new { email })
                : await Fleet.RecoverRequestAsync(email);
            // Transport failure and server refusal get different notices: the first is shown as
            // unreachable, the second uses the server's own error text when it has one.
            if (result.Error != null) { SetAuthNotice(FleetUnreachableText()); return; }
            if (!result.IsOk) { SetAuthNotice(result.ErrorText() ?? Txt("Could not send the code.", "验证码发送失败。")); return; }
            // The send time drives both the 60-second resend countdown in UpdateAuthSendCodeText
            // and the 180-second expiry in RecoverTimer_Tick. The code, password and reset
            // controls are enabled only after a send succeeds.
            _recoverCodeSentUtc = DateTime.UtcNow;
            AuthRecCodeBox.IsEnabled = true;
            AuthRecPassBox.IsEnabled = true;
            AuthRecPassPlain.IsEnabled = true;
            AuthResetButton.IsEnabled = true;
            SetAuthNotice(result.GetString("message") ?? Txt("If the email is registered, a code has been sent.", "如果该邮箱已注册,验证码已发出。"));
            AuthRecCodeBox.Focus();
            StartRecoverTimer();
        }
        catch (Exception ex)
        {
            // Only the exception type name reaches the notice, not its message.
            SetAuthNotice(Txt("Could not send the code: ", "验证码发送失败:") + ex.GetType().Name);
        }
        finally
        {
            // Recomputing the button here is what re-enables it after a failure or starts the
            // "Resend (Ns)" countdown after a success.
            _fleetBusy = false;
            UpdateAuthSendCodeText();
        }
    }

    /// <summary>
    /// The timer is created once and reused. Removing the handler before adding it keeps exactly
    /// one subscription, so repeated sends do not make Tick fire the handler twice.
    /// </summary>
    private void StartRecoverTimer()
    {
        _recoverTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _recoverTimer.Tick -= RecoverTimer_Tick;
        _recoverTimer.Tick += RecoverTimer_Tick;
        _recoverTimer.Start();
    }

    /// <summary>
    /// Example: code sent at t=0. The label counts down until t=60. On the first tick past 180 s
    /// the reset button is disabled and the expiry notice is shown once, guarded by IsEnabled. The
    /// first tick past 181 s stops the timer, so at least one more label refresh runs after expiry.
    /// </summary>
    private void RecoverTimer_Tick(object? sender, EventArgs e)
    {
        UpdateAuthSendCodeText();
        var elapsed = (DateTime.UtcNow - _recoverCodeSentUtc).TotalSeconds;
        if (elapsed > 180 && AuthResetButton.IsEnabled)
        {
            AuthResetButton.IsEnabled = false;
            SetAuthNotice(Txt("The code has expired — send a new one.", "验证码已过期,请重新发送。"));
        }
        if (elapsed > 181)
        {
            _recoverTimer?.Stop();
        }
    }

    private void UpdateAuthSendCodeText()
    {
        if (AuthSendCodeText == null) return;
        // Example: sent 42.7 s ago gives (int)42.7 = 42, so remain = 18 and the label reads
        // "Resend (18s)". The MinValue check below separates "never sent" from "cooldown over".
        var remain = 60 - (int)(DateTime.UtcNow - _recoverCodeSentUtc).TotalSeconds;
        if (_recoverCodeSentUtc != DateTime.MinValue && remain > 0)
        {
            AuthSendCodeButton.IsEnabled = false;
            AuthSendCodeText.Text = Txt($"Resend ({remain}s)", $"重发({remain}s)");
        }
        else
        {
            // Outside the cooldown the button follows only the busy flag. The label is "Send code"
            // before any send and "Resend" after one.
            AuthSendCodeButton.IsEnabled = !_fleetBusy;
            AuthSendCodeText.Text = _recoverCodeSentUtc == DateTime.MinValue ? Txt("Send code", "发送验证码") : Txt("Resend", "重新发送");
        }
    }

    private async void AuthReset_Click(object sender, RoutedEventArgs e)
    {
        if (_fleetBusy) return;
        var email = AuthRecEmailBox.Text.Trim();
        var code = AuthRecCodeBox.Text.Trim();
        var password = ReadPassword(AuthRecPassBox, AuthRecPassPlain);
        // The code must be exactly six characters, all of them digits. ReadPassword reads from the
        // masked box or its plain-text twin.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            SetAuthNotice(Txt("Enter the 6-digit code.", "请输入 6 位验证码。"));
            return;
        }
        // ValidatePasswordText returns null for an acceptable password and otherwise the message
        // to show.
        var error = ValidatePasswordText(password);
        if (error != null) { SetAuthNotice(error); return; }
        _fleetBusy = true;
        AuthResetButton.IsEnabled = false;
        SetAuthNotice(Txt("Resetting…", "重置中…"));
        try
        {
            var result = IsControlHostUi
                ? await HostFleetRequestAsync("account.recover-reset", new { email, code, new_password = password })
                : await Fleet.RecoverResetAsync(email, code, password);
            // On failure the reset button is re-enabled so the same code can be retried until it
            // expires. The busy flag is still cleared in finally.
            if (result.Error != null) { SetAuthNotice(FleetUnreachableText()); AuthResetButton.IsEnabled = true; return; }
            if (!result.IsOk) { SetAuthNotice(result.ErrorText() ?? Txt("Reset failed.", "重置失败。")); AuthResetButton.IsEnabled = true; return; }
            // Success: old sessions are revoked; back to sign in.
            _recoverTimer?.Stop();
            // Resetting the send time to MinValue makes the finally block restore the "Send code"
            // label and an enabled button for the next recovery.
            _recoverCodeSentUtc = DateTime.MinValue;
            AuthRecCodeBox.Clear();
            OpenAuthOverlay("login");
            SetAuthNotice(Txt("Password reset. All old sign-ins are revoked — sign in again.", "密码已重置,所有旧登录已失效,请重新登录。"));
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

    private async void FleetLogout_Click(object sender, RoutedEventArgs e)
    {
        // Sign-out needs a signed-in UI and no other fleet request in flight.
        if (_fleetBusy || !FleetUiSignedIn) return;
        _fleetBusy = true;
        // Records whether the semaphore was actually taken, so finally releases only what this
        // call acquired.
        var accountChangeHeld = false;
        try
        {
            if (IsControlHostUi)
            {
                // In host mode the host performs the sign-out, and its returned body becomes the
                // new account snapshot. A failure or missing body leaves the state as is and shows
                // unreachable.
                var logoutResult = await HostFleetRequestAsync("account.logout", null);
                if (logoutResult.IsOk && logoutResult.Body is { } body)
                {
                    ApplyHostAccountSnapshot(body);
                    ClearTelegramBound();
                    AppendLog(Txt("Fleet: signed out.", "群控:已退出登录。"));
                    return;
                }
                RenderFleetState(FleetUnreachableText());
                return;
            }
            // In account-control mode, sign-out serializes against sign-in.
            if (Fleet.UsesAccountControl)
            {
                // Held until finally. ResumeAccountFleetSessionAsync takes the same semaphore, so
                // a resume cannot install a new _fleetSession in the middle of this sign-out.
                await _fleetAccountSessionChange.WaitAsync();
                accountChangeHeld = true;
            }
            // Captured before _fleetSession is cleared, so the background revoke below still has
            // the token, device and refresh credential.
            var signingOut = _fleetSession;
            if (signingOut == null) return;
            // If the local session cannot be ended, nothing else changes: polling continues and
            // the session stays.
            if (!FleetSession.EndLocalSession())
            {
                _fleetBusy = false;
                RenderFleetState(Txt(
                    "Could not sign out on this device. Try again.",
                    "本机退出登录失败，请重试。"));
                return;
            }
            StopFleetPolling();
            // Best effort: tell the server to kill it (dead or offline signs out locally anyway).
            if (signingOut.DeviceScoped ||
                (signingOut.AccountControl && !string.IsNullOrEmpty(signingOut.DeviceUuid) &&
                 IsCurrentFleetDevice(signingOut.DeviceUuid)))
            {
                // Fire-and-forget revoke, sent only for a device-scoped session or for an
                // account-control session bound to this device. It first revokes the device
                // session with the refresh credential (third argument true). If there is no
                // credential or the revoke fails, it falls back to a plain logout with the bearer.
                // Exceptions are swallowed, so the local sign-out stands either way.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(signingOut.RefreshCredential))
                        {
                            var revoke = await Fleet.UpdateDeviceSessionAsync(
                                signingOut.DeviceUuid, signingOut.RefreshCredential, true);
                            if (revoke.IsOk)
                            {
                                return;
                            }
                        }
                        await Fleet.LogoutAsync(signingOut.Token);
                    }
                    catch { }
                });
            }
            _fleetSession = null;
            ClearTelegramBound();
            _fleetBusy = false;
            try
            {
                AppendLog(Txt("Fleet: signed out.", "群控:已退出登录。"));
                RenderFleetState(Txt(
                    "Signed out. Ownership stays unchanged. The current owner can transfer this machine in Fleet.",
                    "已退出登录，矿机归属不变。如需换主人，请由当前主人在群控网页转移。"));
            }
            catch { }
            // With _fleetSession now null, StartFleetPolling starts the device-identity loop, or
            // just stops polling in account-control mode.
            StartFleetPolling();                               // logged-out-device enrolment probe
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

    private async void FleetReclaim_Click(object sender, RoutedEventArgs e)
    {
        // In host mode claiming reduces to refreshing the resident account from the host.
        if (IsControlHostUi) { await RefreshResidentAccountAsync(); return; }

        if (_fleetBusy || _fleetSession == null) return;
        _fleetBusy = true;
        RenderFleetState(Txt("Claiming…", "认领中…"));
        try
        {
            // Without a device ID there is nothing to claim. After the claim, finally re-renders
            // whatever notice is visible so it survives the busy-state redraw.
            var id = await ResolveFleetDeviceIdAsync();
            if (id == null)
            {
                RenderFleetState(Txt("Could not create this machine's device ID. Please try again in a moment.", "本机设备标识暂时没能生成,请稍后再试。"));
                return;
            }
            await ReclaimAsync(id, announce: true);
        }
        catch (Exception ex) { RenderFleetState(Txt("Claim failed: ", "认领失败:") + ex.GetType().Name); }
        finally { _fleetBusy = false; RenderFleetState(FleetNoticeText.Visibility == Visibility.Visible ? FleetNoticeText.Text : null); }
    }

    /// <summary>
    /// Claims deviceId under the current session's bearer, only while that ID is still this
    /// machine's. After the await, the result is dropped if the session object was replaced or the
    /// device changed. A 401 hands off to session recovery. On success the device is bound in the
    /// control-mode cache and the session is saved; the reference check above guarantees
    /// _fleetSession is still claimingSession.
    /// </summary>
    private async Task ReclaimAsync(string deviceId, bool announce)
    {
        if (IsControlHostUi) { await RefreshResidentAccountAsync(); return; }
        if (_fleetSession == null || !IsCurrentFleetDevice(deviceId)) return;
        var claimingSession = _fleetSession;
        var result = await Fleet.ClaimAsync(claimingSession.Token, deviceId);
        if (!ReferenceEquals(_fleetSession, claimingSession) || !IsCurrentFleetDevice(deviceId)) return;
        if (result.Error != null) { RenderFleetState(FleetUnreachableText()); return; }
        if (result.Status == 401) { await RecoverFleetSessionAsync(claimingSession, deviceId); return; }
        if (!result.IsOk) { RenderFleetState(result.ErrorText() ?? Txt("Claim failed.", "认领失败。")); return; }
        FleetControlModeCache.BindClaimedDevice(claimingSession, deviceId);
        FleetSession.Save(ClientRootDir(), _fleetSession);
        if (announce) AppendLog(Txt("Fleet: this machine was claimed under your account.", "群控:本机已重新认领到你的账号名下。"));
        RenderFleetState(announce ? Txt("Claimed.", "已认领。") : null);
    }

    /// <summary>
    /// Drops a rejected session. In account-control mode it rejects the cached account by its
    /// source hash instead of ending the local session. It then clears the Telegram binding, logs
    /// the message and restarts polling with no session. Host mode only refreshes from the host.
    /// </summary>
    private void InvalidateFleetSession()
    {
        if (IsControlHostUi)
        {
            _ = RefreshResidentAccountAsync();
            return;
        }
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
        var message = Txt(
            "Your sign-in has expired or was revoked. Please sign in again.",
            "登录已失效或已被吊销,请重新登录。");
        AppendLog(message);
        RenderFleetState(message);
        StartFleetPolling();                                   // fall through to the enrolment probe
    }

    /// <summary>
    /// Re-obtains a valid session after either the account bearer or a saved
    /// per-device bearer is rejected; otherwise the session is invalidated.
    /// </summary>
    private async Task RecoverFleetSessionAsync(FleetSessionData session, string deviceId)
    {
        // In host mode, recovery is a refresh from the host with its flag set to true.
        if (IsControlHostUi) { await RefreshResidentAccountAsync(true); return; }
        // A session that is no longer current has already been replaced, so its rejection is
        // ignored.
        if (!ReferenceEquals(_fleetSession, session)) return;
        if (Fleet.UsesAccountControl)
        {
            // Account-control mode: if the stored portable account holds a different token from
            // the rejected one, resume from it. On success the resume installs a new
            // _fleetSession, so the reference check returns early. Only 401/403 invalidate; other
            // outcomes, including the synthetic 502/503, show unreachable. With no differing
            // stored account, the session is invalidated at once.
            var durable = FleetSession.ReadPortableAccount(ClientRootDir(), session.Username, session.PortableSourceHash);
            if (durable != null && durable.Token != session.Token)
            {
                var changed = await ResumeAccountFleetSessionAsync(session, deviceId, sourceOverride: durable);
                if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(deviceId))
                {
                    return;
                }
                if (changed.Status is 401 or 403)
                {
                    InvalidateFleetSession();
                }
                else
                {
                    RenderFleetState(FleetUnreachableText());
                }
                return;
            }
            InvalidateFleetSession();
            return;
        }
        // Per-device refresh needs a device-scoped session for this very device and a stored
        // refresh credential. Without them, a non-device-scoped session in single silent mode
        // whose netbar enrollment can be prepared is kept and shown as unreachable. Any other case
        // invalidates.
        if (!session.DeviceScoped || session.DeviceUuid != deviceId ||
            string.IsNullOrEmpty(session.RefreshCredential))
        {
            if (!session.DeviceScoped && IsSingleSilentModeEnabled() &&
                FleetSession.PrepareNetbarEnrollment(ClientRootDir(), deviceId) != null)
            {
                RenderFleetState(FleetUnreachableText());
                if (_fleetLoop == null)
                {
                    StartFleetPolling();
                }
                return;
            }
            InvalidateFleetSession();
            return;
        }
        // The third argument false asks for a refresh, as opposed to the revoke sent on sign-out.
        var refresh = await Fleet.UpdateDeviceSessionAsync(
            deviceId, session.RefreshCredential, false);
        if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(deviceId)) return;
        // Only an explicit 401 with code "refresh_rejected" ends the session. Any other failure
        // keeps it and shows unreachable.
        if (refresh.Status == 401 && refresh.GetString("code") == "refresh_rejected")
        {
            InvalidateFleetSession();
            return;
        }
        if (refresh.IsOk && refresh.GetString("device_uuid") == deviceId)
        {
            var bearer = refresh.GetString("token");
            // A 64-character token for the same device_uuid is written into the existing session
            // object. References held elsewhere still match it, and it is saved before polling
            // restarts.
            if (bearer is { Length: 64 })
            {
                session.Token = bearer;
                FleetSession.Save(ClientRootDir(), session);
                RenderFleetState(null);
                StartFleetPolling();
                return;
            }
        }
        RenderFleetState(FleetUnreachableText());
        if (_fleetLoop == null) StartFleetPolling();
    }

    /// <summary>
    /// Answers "am I still signed in?" from the server (/me → status), so a session
    /// revoked while the app was closed is noticed on the next foreground pass — not
    /// only on the next poll's 401.
    /// </summary>
    private async Task VerifyFleetSessionAsync()
    {
        // In account-control mode verification is left to the poll loop itself.
        if (IsControlHostUi) { await RefreshResidentAccountAsync(); return; }
        if (Fleet.UsesAccountControl) { StartFleetPolling(); return; }
        var session = _fleetSession;
        var deviceId = await ResolveFleetDeviceIdAsync();
        if (!ReferenceEquals(_fleetSession, session)) return;
        // Passes true when the device ID could not be resolved but a session exists.
        if (deviceId == null || session == null) { StartFleetPolling(deviceId == null && session != null); return; }
        // A device-scoped session bound to another device is discarded and the saved session is
        // reloaded. A device-scoped reload is discarded too. The recursive call therefore sees
        // either no session or a non-device-scoped one, so it does not come back here.
        if (session.DeviceScoped && deviceId != session.DeviceUuid)
        {
            FleetSession.RemoveDeviceSession();
            _fleetSession = FleetSession.Load(ClientRootDir());
            if (_fleetSession?.DeviceScoped == true) _fleetSession = null;
            await VerifyFleetSessionAsync();
            return;
        }
        FleetClient.Result result;
        // A thrown request keeps polling, but only if the session did not change meanwhile.
        try { result = await Fleet.MeAsync(session.Token); }
        catch { if (ReferenceEquals(_fleetSession, session)) StartFleetPolling(); return; }
        if (!ReferenceEquals(_fleetSession, session))       // relogged while verifying
            return;
        if (!IsCurrentFleetDevice(deviceId))               // machine changed under the probe
        {
            StartFleetPolling(true);
            return;
        }
        if (result.Error != null) { RenderFleetState(FleetUnreachableText()); StartFleetPolling(); return; }   // server unreachable — keep working
        if (result.Status == 401)
        {
            await RecoverFleetSessionAsync(session, deviceId);
            return;
        }
        if (!result.IsOk) { StartFleetPolling(); return; }                           // anything else inconclusive — keep polling
        NoteTelegramBoundFromMe(result);
        // The server accepts the bearer, but the session names another device, so this machine is
        // reclaimed without a log entry or notice.
        if (deviceId != session.DeviceUuid) await ReclaimAsync(deviceId, announce: false);
        else RenderFleetState(null);
        StartFleetPolling();                                                        // converge to the now-correct path
    }

    private void FleetOpenConsole_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(FleetConsoleUrl);
        AppendLog(Txt("Opened the fleet web console.", "已打开群控网页控制台。"));
    }

    /// <summary>
    /// Outside account control the identity object compares against the freshly read device ID. In
    /// account-control mode it is an ordinal match with the cached account device ID, which is read
    /// with Volatile because it is published through Interlocked.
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
    /// Resolves this machine's fleet device ID: the account device ID in
    /// account-control mode, otherwise the verified device identity.
    /// </summary>
    private async Task<string?> ResolveFleetDeviceIdAsync()
    {
        if (Fleet.UsesAccountControl)
        {
            // Once cached, the account device ID is returned without calling the wrapper again.
            var resolvedAccount = Volatile.Read(ref _accountFleetDeviceId);
            if (resolvedAccount != null) return resolvedAccount;
            var wrapperPath = ResolveToolPath("obvitor-wrapper.exe");
            var account = await DeviceIdentity.ResolveAccountDeviceIdAsync(wrapperPath);
            if (account == null) return null;
            // If two resolves race, CompareExchange keeps the first stored value. The re-read
            // returns that winner, so every caller gets and binds the same ID.
            Interlocked.CompareExchange(ref _accountFleetDeviceId, account, null);
            var tokenDevice = Volatile.Read(ref _accountFleetDeviceId);
            SettingsAuthority.BindVerifiedDevice(
                tokenDevice, () => tokenDevice != null && IsCurrentFleetDevice(tokenDevice));
            return tokenDevice;
        }
        // The ID is bound even when null; the currency check passed to SettingsAuthority then
        // always reports false.
        var id = await _fleetIdentity.ResolveAsync(
            DeviceIdentity.ReadDeviceId,
            () => DeviceIdentity.RefreshControlDeviceIdAsync(ResolveToolPath("obvitor-wrapper.exe")));
        SettingsAuthority.BindVerifiedDevice(
            id, () => id != null && _fleetIdentity.IsCurrent(id, DeviceIdentity.ReadDeviceId));
        return id;
    }

    /// <summary>
    /// Re-enters the account's control target for this device. Runs under the
    /// account-session lock; a response is discarded if the session or device
    /// changed meanwhile. On success the resumed device session is saved and
    /// polling restarts.
    /// </summary>
    private async Task<FleetClient.Result> ResumeAccountFleetSessionAsync(
        FleetSessionData session, string id, CancellationToken cancellation = default,
        FleetSessionData? sourceOverride = null)
    {
        // Waits on the account-session semaphore; a cancelled token ends the wait with an
        // exception before anything runs. Return codes: 503 "unavailable" when the session or
        // device changed or the call was cancelled, 401 when no source account exists, 502 for an
        // OK answer that does not match, and otherwise the server's result.
        await _fleetAccountSessionChange.WaitAsync(cancellation);
        try
        {
            if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(id))
            {
                return new FleetClient.Result(503, null, "unavailable");
            }
            // The source is, in order: the override, else the stored portable account when the
            // session is device-scoped to another device, else the session itself.
            var source = sourceOverride ?? (session.DeviceScoped && session.DeviceUuid != id
                ? FleetSession.ReadPortableAccount(ClientRootDir(), session.Username)
                : session);
            if (source == null) { return new FleetClient.Result(401, null, null); }
            var result = await Fleet.ResumeAccountAsync(source.Token, id, cancellation);
            if (!ReferenceEquals(_fleetSession, session) || !IsCurrentFleetDevice(id) || cancellation.IsCancellationRequested)
            {
                return new FleetClient.Result(503, null, "unavailable");
            }
            if (!result.IsOk) { return result; }
            // device_uuid must equal id, the token must be exactly 64 characters, and the username
            // must match ignoring case.
            if (result.GetString("device_uuid") != id ||
                result.GetString("token") is not { Length: 64 } bearer ||
                !string.Equals(result.GetString("username"), session.Username, StringComparison.OrdinalIgnoreCase))
            {
                // Success without a matching device, token and username is rejected.
                return new FleetClient.Result(502, null, "unavailable");
            }
            // PortableSourceHash records which account token produced this session.
            // InvalidateFleetSession later rejects the cache by it, and recovery reads the
            // portable account with it. Without poll_seconds the poll interval defaults to 10.
            var resumed = new FleetSessionData
            {
                Username = session.Username, Token = bearer, DeviceUuid = id,
                AccountControl = true, PortableSourceHash = FleetSession.AccountSourceHash(source.Token),
                PollSeconds = result.GetInt("poll_seconds", 10),
                LoggedInAt = DateTime.UtcNow.ToString("o")
            };
            // Persist the resumed session before it becomes live.
            FleetSession.SaveResumedAccount(resumed);
            _fleetSession = resumed;
            RenderFleetState(null);
            StartFleetPolling();              // enter the device-identity channel
            return result;
        }
        finally { _fleetAccountSessionChange.Release(); }
    }
}
