using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace LanviTia;

public partial class MainWindow : Window {
    /// <summary>
    /// Blank, whitespace or a lone "-" (after trimming) all count as no value.
    /// </summary>
    internal static bool avk(string? v) => string.IsNullOrWhiteSpace(v) || v.Trim() == "-";

    /// <summary>
    /// True only when nothing is mining or testing, this app owns a running backend that recorded a
    /// proxy at launch, and that proxy now differs by ordinal comparison from the effective one.
    /// </summary>
    private bool avl() => !_isMining && !_isTesting && !IsMinerProcessRunning() &&
                   OwnedBackendPid() != 0 && _backendUserProxyAtLaunch != null &&
                   !string.Equals(_backendUserProxyAtLaunch, MiningNetworkSettings.EffectiveProxy(_settings), StringComparison.Ordinal);

    /// <summary>
    /// One place to lift the AdlxRange the GPU and the BACKGROUND poller both hold into the value
    /// tuple the dialog and the UI render, so the two readings cannot quietly disagree on the
    /// fallback mode or the fields — and the limit shape lives in exactly one place.
    /// </summary>
    internal static object? avu(OcHelperClient.AdlxRange? r, string mode)
        => r is { Ok: true } ? (object?)new { Cur = r.Cur, r.Min, r.Max, r.Step, r.Default, Reported = false, Mode = mode } : null;

    private void avy(object a, KeyEventArgs e) {
        // Escape closes it, but only while the popup is showing: this containing view also sees
        // keys from the main window
        if (e.Key == Key.Escape && NoticePopup?.Visibility == Visibility.Visible) {
            // Marking the key handled keeps Escape from reaching the main window once it closed
            // the popup.
            CloseNoticePopup(); e.Handled = true;
        }
    }

    // A click outside the notice popup and its panel closes an open popup.
    private void avz(object a, MouseButtonEventArgs e) { if (NoticePopup?.Visibility != Visibility.Visible) { return; } if ((((e).OriginalSource as DependencyObject)) is { } src && (IsInside(src, NoticePopup) || IsInside(src, NoticePanel))) { return; } CloseNoticePopup(); }

    /// <summary>
    /// True when this card's saved core or memory offset is set and its bus was applied during
    /// this session.
    /// </summary>
    private bool awi(GpuOcSetting g) =>
        g.AnySet && (g.CoreMHz != 0 || g.MemMHz != 0) && _ocAppliedThisSession.Contains(g.Bus);

    /// <summary>
    /// The double-typed settings textboxes (manual core/memory offsets, voltage point, the custom
    /// fan/temp fields) are read with <c>InvariantCulture</c>, so a value is not mis-parsed or
    /// wrongly rejected in a decimal-comma culture.
    /// </summary>
    internal static double? awy(System.Windows.Controls.TextBox? b) =>
        double.TryParse((b?.Text ?? "").Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var n) ? (double?)n : null;

    /// <summary>
    /// The percent and watts show only when both the current limit and the default power are
    /// positive; otherwise a dash stands in, so no division by zero reaches the percent. Example:
    /// 180 W of 200 W default shows "90% (180 W)".
    /// </summary>
    private string axw(GpuTuningRow r) =>
        r.Name + " · " + Txt("Actual power limit", "实际功耗上限") + " " +
        (r.CurrentLimitW > 0 && r.DefaultPowerW > 0
            ? FormattableString.CurrentCulture($"{GpuPower.PercentFromCurrentLimit(r.CurrentLimitW, r.DefaultPowerW):0}% ({r.CurrentLimitW:0.#} W)")
            : "—");

    /// <summary>
    /// The coin a saved pool targets — the profile's own letter, except a profile saved
    /// before the coin was per-pool: that one always mined Pearl, and saying so beats
    /// letting it silently adopt another coin.
    /// </summary>
    internal static string axy(PoolProfile p) => string.IsNullOrWhiteSpace(p.Coin) ? "OBVITOR" : p.Coin.Trim();

    /// <summary>
    /// Same rule as for a saved pool profile: a blank coin means Pearl.
    /// </summary>
    internal static string aya(PoolRow p) => string.IsNullOrWhiteSpace(p.Coin) ? "OBVITOR" : p.Coin.Trim();

    private sealed record CloudOcIssue(string code, long revision, int? bus = null);

    internal sealed class CloudOcWalPersistenceException : Exception;

    internal sealed record F2Card(double? Balance, double? Paid, double HashrateHs, int Online);

    private sealed partial class FleetActions : IFleetActions
    {
        private readonly MainWindow _w;
        private string? _settingsCommitNotice;

        public FleetActions(MainWindow w)
        {
            _w = w;
        }

        public bool CloudOcManaged => _w.SyncCloudOcHardwareOwnership();

        public bool CanRecoverCloudClocks => _w.CanExplicitlyRecoverCloudClocks();

        public bool IsMining => _w._isMining || _w.IsMinerProcessRunning() || _w.IsSilentPauseActive();

        public Task<string?> StartAsync() =>
            StartAsync(null);

        private async Task<string?> StartAsync(string? expectedCloudOcPolicyKey)
        {
            if (string.IsNullOrWhiteSpace(_w._settings.Wallet)) return "no wallet: 本机未设置钱包,无法开始挖矿";
            await _w.StartMiningSafelyAsync(false, MiningStartSource.Remote, expectedCloudOcPolicyKey);
            // Start counts as success when either the flag is set or a miner process is running,
            // since one may lag the other.
            if (_w._isMining || _w.IsMinerProcessRunning()) return null;
            // A real refusal is reported with its reason, or the fleet's log shows a failed start
            // with nothing in it to say why.
            return string.IsNullOrWhiteSpace(_w._localMiningError) ? "start failed: 启动失败" : $"start failed: {_w._localMiningError}";
        }

        public Task<string?> StopAsync()
        {
            _w.StopMining();
            return Task.FromResult<string?>(null);
        }

        public async Task<string?> ApplyCloudOcAsync(long revision)
        {
            // Revision alone is not a lifecycle fence, so the running generation and the fleet
            // session are part of the command's lifetime.
            var generation = _w._miningReconnectGeneration;
            var session = _w._fleetSession;
            // The command stays valid only while both the mining generation and the fleet session
            // object are the ones captured at entry; a restart or a new session turns later steps
            // into "next start".
            bool Current() => _w._miningReconnectGeneration == generation &&
                              ReferenceEquals(session, _w._fleetSession);
            if (!Current()) return "cloud_oc_next_start";
            var id = await _w.ResolveFleetDeviceIdAsync().WaitAsync(TimeSpan.FromSeconds(3));
            if (id == null || !Current() || !_w.IsCurrentFleetDevice(id)) return "cloud_oc_next_start";
            var (profile, readError) = await _w.ReadCloudOcProfileAsync(
                id, session,
                (unsafeServerSession, cancel) => _w.RefreshCloudOcSessionFromLoginAsync(unsafeServerSession, cancel));
            if (!Current() || !_w.IsCurrentFleetDevice(id)) return "cloud_oc_next_start";
            if (profile == null) return readError ?? "cloud_oc_read_unavailable";
            if (profile.Revision != revision) return "cloud_oc_profile_changed";
            // Re-sending a revision that is already applied or disabled is a no-op success, so a
            // repeated command does not restart the kernel.
            if (_w._cloudOcRevision == revision && _w._cloudOcStatus is "applied" or "disabled") return null;
            bool advanced = profile.Gpus.Any(g => g.CoreOffset != 0 || g.MemOffset != 0
                || g.CoreLock != 0 || g.MemLock != 0);
            // While a cloud profile is enabled, it is refused unless the process is elevated, the
            // overclock master switch is on, smart OC and thermal control do not hold the card,
            // and advanced OC is on whenever any GPU sets an offset or a lock.
            if (profile.Enabled && (!IsRunningAsAdministrator() || !_w.OcMasterOn() || _w.SmartOcOn() || _w.ThermalOwnsPowerAndFan() || (advanced && !_w.OcAdvancedOn()))) { _w.RecordClientFault("cloud-oc-apply", "cloud_oc_runtime_permission_required", null); return "cloud_oc_runtime_permission_required"; }
            if (profile.Enabled && ((_w._settings.CloudOcBlockedKeys ?? []).Contains(profile.PolicyKey))) { _w.RecordClientFault("cloud-oc-apply", "cloud_oc_runtime_blocked", null); return "cloud_oc_runtime_blocked"; }
            // Disabling a profile that never took effect needs no restart; it is left for the next
            // start.
            if (!profile.Enabled && !_w._cloudOcActive) return "cloud_oc_next_start";
            if (profile.Enabled)
            {
                var cards = await Task.Run(GpuService.Query);
                if (!Current() || !_w.IsCurrentFleetDevice(id)) return "cloud_oc_next_start";
                // Each target GPU must match exactly one supported physical card by bus and name
                // (case-insensitive); zero or two matches both fail, so a swapped or duplicated
                // card never gets another card's clocks.
                if (profile.Gpus.Any(target => cards.Count(card =>
                        card.supports &&
                        GpuService.IsPhysicalGpuUuid(card.uuid) &&
                        OcHelperClient.BusFromPciId(card.busId) == target.Bus &&
                        card.name.Equals(target.Name, StringComparison.OrdinalIgnoreCase)) != 1))
                {
                    // Every configured GPU must match exactly one physical card before restarting.
                    _w.ReportCloudOcIssue("hardware_mismatch",
                        "A configured GPU could not be identified before restart.", profile);
                    return "cloud_oc_issue_hardware_mismatch";
                }
            }
            var restart = await RestartKernelAsync(profile.PolicyKey);
            if (restart != null) return restart;
            // The generation after the restart is the one the wait and the final check compare
            // against, so a second restart during the wait ends with "cancelled".
            var restartedGeneration = _w._miningReconnectGeneration;
            // Wait up to 30 seconds while the restarted kernel still reports "ready".
            for (int i = 0; i < 60 && _w._cloudOcStatus == "ready" &&
                            _w._miningReconnectGeneration == restartedGeneration && _w._isMining; i++)
                await Task.Delay(500);
            // Publish the latest state even when the wait ran out.
            _w.KickFleetReport();
            // The session check after the wait uses the ownership helper, not the captured
            // reference alone, because the report above may run while ownership moves.
            if (_w._miningReconnectGeneration != restartedGeneration || !_w.IsCurrentFleetDevice(id) ||
                !CloudOcSessionStillOwnsDevice(session, _w._fleetSession, id)) return "cancelled";
            if (_w._isMining && _w._cloudOcRevision == revision &&
                _w._cloudOcStatus == (profile.Enabled ? "applied" : "disabled")) return null;
            // A read failure wins over the status; only the listed statuses map to a specific
            // runtime reason, and any other leftover status is reported as "cloud_oc_not_applied".
            var reason = _w._cloudOcReadFailure ?? (_w._cloudOcStatus is "reset_pending" or "permission_required" or "hardware_changed" or "save_failed" or "partial_failure" or "blocked"
                ? "cloud_oc_runtime_" + _w._cloudOcStatus : "cloud_oc_not_applied");
            _w.RecordClientFault("cloud-oc-apply", reason, "Apply state: " + _w._cloudOcStatus);
            // An issue recorded for this same revision is the more specific answer; an issue from
            // another revision is ignored.
            return _w._cloudOcIssue is { } issue && issue.revision == revision ? "cloud_oc_issue_" + issue.code : reason;
        }

        public Task<string?> RestartKernelAsync() => RestartKernelAsync(null);
    }
}
