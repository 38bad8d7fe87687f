/*
 * Tracks whether the signed-in fleet account has Telegram bound, and hides the alert button once
 * it is. The bound flag comes from Fleet.MeAsync, is throttled to once every 60 seconds, and is
 * rechecked on window activation through a handler hooked once.
 */
using System;
using System.Threading.Tasks;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// The button is shown unless the user is both signed in and bound; signed in but unbound still
    /// shows it.
    /// </summary>
    internal static bool ShouldShowTelegramAlertButton(bool signedIn, bool bound) => !(signedIn && bound);

    private void ApplyTelegramAlertButtonVisibility()
    {
        if (TelegramAlertButton == null) return;
        TelegramAlertButton.Visibility = ShouldShowTelegramAlertButton(_fleetSession != null, _telegramBound)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
    }

    private void NoteTelegramBoundFromMe(FleetClient.Result r)
    {
        _telegramBoundCheckedUtc = DateTime.UtcNow;
        _telegramBound = r.IsOk && r.GetBool("telegram_bound");
        ApplyTelegramAlertButtonVisibility();
        HookTelegramBoundRecheck();
    }

    private void ClearTelegramBound()
    {
        _telegramBound = false;
        ApplyTelegramAlertButtonVisibility();
    }

    private async Task RefreshTelegramBoundAsync(bool force = false)
    {
        var session = _fleetSession;
        if (session == null) { ClearTelegramBound(); return; }
        // The timestamp is set before the request, so activations during the call do not start
        // another one.
        if (!force && DateTime.UtcNow - _telegramBoundCheckedUtc < TimeSpan.FromSeconds(60)) return;
        _telegramBoundCheckedUtc = DateTime.UtcNow;
        try
        {
            var r = await Fleet.MeAsync(session.Token);
            // The result is dropped if the session changed while awaiting.
            if (!ReferenceEquals(session, _fleetSession)) return;
            if (r.Error != null || !r.IsOk) return;
            NoteTelegramBoundFromMe(r);
        }
        catch { }
    }

    private void HookTelegramBoundRecheck()
    {
        // The flag keeps repeated calls from stacking Activated handlers.
        if (_telegramBoundHooked) return;
        _telegramBoundHooked = true;
        Activated += (_, _) =>
        {
            if (_fleetSession != null && !_telegramBound) _ = RefreshTelegramBoundAsync();
        };
    }
}
