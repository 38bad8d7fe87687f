namespace LanviTia;

public partial class MainWindow
{
    private sealed partial class FleetActions
    {
        /// <summary>
        /// Fleet switch of netbar (silent background) mode: the same prerequisites as the local
        /// checkbox, then the mode and the lock hotkey when given.
        /// </summary>
        public Task<(string? Error, string Detail)> SetNetbarEnabledAsync(bool enabled, string? mode, bool? lockHotkey)
        {
            var parts = new List<string>();
            _w.SingleSilentCheck.IsChecked = enabled;
            if (enabled && !_w.ApplySilentModePrerequisites())
                return Task.FromResult<(string?, string)>(("netbar_prerequisites", _w._localMiningError));
            _w._settings.SingleBackgroundSilent = enabled;
            parts.Add(enabled ? "on" : "off");
            if (lockHotkey.HasValue)
            {
                _w._settings.NetbarLockHotkey = lockHotkey.Value;
                parts.Add("lock_hotkey=" + (lockHotkey.Value ? "on" : "off"));
            }
            _w.SaveSettings(_w._settings);
            _w.UpdateHotkeyRegistration();
            _w.UpdateSilentTransportLock();
            var detail = string.Join(",", parts);
            if (mode != null) return SetNetbarAsync(mode, null, null, null);
            _w.AppendLog(_w.Txt("Fleet: netbar mode " + detail + ".", "群控:网吧模式 " + detail + "。"));
            return Task.FromResult<(string?, string)>((null, detail));
        }
    }
}
