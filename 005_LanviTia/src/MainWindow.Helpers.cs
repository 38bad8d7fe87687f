/*
 * Helpers for the main window read the window's mining, testing, settings and backend fields to
 * decide small questions. They cover reading string, flag and number fields from JSON, checking
 * GPU overclock values against driver support and clock limits, closing the notice popup, and
 * gating reconnects and power-limit text. Overclock problems go to an unsupported(bus, message)
 * callback, and the value comes back as null so it is not applied. FleetActions lets remote fleet
 * commands start and stop mining through the same window methods the local UI uses.
 */
using Torvovo.ControlProtocol;
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataObject = System.Windows.DataObject;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using MessageBox = System.Windows.MessageBox;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RegistryKey = Microsoft.Win32.RegistryKey;
using RuntimeInformation = System.Runtime.InteropServices.RuntimeInformation;
using TextBlock = System.Windows.Controls.TextBlock;
using Timer = System.Threading.Timer;

namespace LanviTia
{
public partial class MainWindow : Window
{
    private sealed record CloudOcIssue(string code, long revision, int? bus);
    internal sealed class CloudOcWalPersistenceException : Exception;
    internal sealed record F2Card(double? Balance, double? Paid, double HashrateHs, int Online);

    /// <summary>
    /// Null, blank, or a lone dash after trimming all count as unknown, so " - " is unknown but "0"
    /// is not.
    /// </summary>
    internal static bool IsUnknownDisplay(string? v) =>
        string.IsNullOrWhiteSpace(v) || v.Trim() == "-";

    private bool IsNonInteractiveShutdownActive()
    {
        // While mining, testing, or with a miner process running, this is always false.
        if (_isMining || _isTesting || IsMinerProcessRunning())
            return false;
        int pid = OwnedBackendPid();
        // Otherwise it needs an owned backend process, a proxy recorded at its launch, and a
        // current effective proxy that differs by exact ordinal comparison.
        return pid != 0 && _backendUserProxyAtLaunch != null
            && !string.Equals(_backendUserProxyAtLaunch,
                MiningNetworkSettings.EffectiveProxy(_settings), StringComparison.Ordinal);
    }

    private void ReloadSettingsToProgram()
        => AppendLog(Txt("Settings changed elsewhere. The current saved settings have been reloaded; review them before editing again.", "设置已在其他位置变更，已重新载入当前保存值，请核对后再修改。"));


    /// <summary>
    /// A supported item keeps its value. An unsupported nonzero value is reported before being
    /// dropped, while an unsupported zero is dropped silently.
    /// </summary>
    private static int? UnsupportedGroup(int value, bool supported, string item,
        Action<int, string> unsupported, int bus)
    {
        if (supported) return value;
        if (value != 0) unsupported(bus, item + " is not supported by the current driver.");
        return null;
    }
    private static int? ClockClaim(int value, bool core,
        Action<int, string> unsupported, int bus, string name, GpuClockCaps? limits)
    {
        // Only the clock being claimed is validated: core passes value as core and null as memory,
        // and the reverse for memory.
        string? issue = GpuClockLock.Validate(limits,
            core ? value : null, core ? null : value,
            name, bus);
        if (issue != null)
        {
            unsupported(bus, issue);
            return null;
        }
        // A zero offset becomes null unless the limits show that clock exists; with null limits
        // the lifted comparisons are false, so 0 gives null, while 0 with CoreMaxMHz 2100 on a
        // core claim stays 0.
        return value == 0 && !(core ? limits?.CoreMaxMHz > 0 : limits?.MemClocksMHz.Count > 0)
            ? null : value;
    }

    /// <summary>
    /// A missing property or a non-string kind, such as a number 5, gives null rather than
    /// throwing.
    /// </summary>
    internal static string? JsonString(JsonElement value, string name) =>
        value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null;

    private static bool IsRequestCurrent(Func<bool> current) => current();

    /// <summary>
    /// This behaves like JsonString with the key and element arguments swapped.
    /// </summary>
    private static string? NoticeString(string key, JsonElement notice) =>
        notice.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null;

    private void NoticePopup_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape is marked handled only when it actually closes a visible popup, so other handlers
        // still see it otherwise.
        if (NoticePopup?.Visibility == Visibility.Visible)
        {
            CloseNoticePopup();
            e.Handled = true;
        }
    }

    private void NoticePopupOutside_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (NoticePopup == null || NoticePopup.Visibility != Visibility.Visible) return;
        // Clicks that originate inside the popup or the notice panel are ignored, so only clicks
        // elsewhere dismiss it.
        if (e.OriginalSource is DependencyObject source
            && (IsInside(source, NoticePopup) || IsInside(source, NoticePanel)))
            return;
        CloseNoticePopup();
    }

    /// <summary>
    /// Power-only settings do not count; a core or memory offset must be nonzero and its bus
    /// recorded as applied this session.
    /// </summary>
    private bool IsClockOcAppliedThisSession(GpuOcSetting g) =>
        g.AnySet && (g.CoreMHz != 0 || g.MemMHz != 0) && _ocAppliedThisSession.Contains(g.Bus);

    private static bool ResidentOcFlag(string name, JsonElement oc)
    {
        // A missing field or any kind other than JSON true reads as false.
        JsonElement? field = ResidentOcField(oc, name);
        return field.HasValue && field.Value.ValueKind == JsonValueKind.True;
    }

    private static double ResidentOcNumber(string name, JsonElement oc)
    {
        JsonElement? field = ResidentOcField(oc, name);
        // A missing or non-numeric field, or one that does not fit a double, reads as 0.
        return field.HasValue && field.Value.ValueKind == JsonValueKind.Number
            && field.Value.TryGetDouble(out double number) ? number : 0d;
    }

    private bool CanReconnectMining(int generation) =>
        generation == _miningReconnectGeneration && !_isMining && !_userRequestedStop
            && !_allowExit && !IsRestingNow();

    internal static double? ParseInvariantDouble(TextBox? box) =>
        double.TryParse((box?.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            ? value
            : null;

    private string PowerLimitSummary(GpuTuningRow r) =>
        r.Name + " · " + Txt("Actual power limit", "实际功耗上限") + " "
        + (r.CurrentLimitW > 0d && r.DefaultPowerW > 0d
            ? FormattableString.CurrentCulture($"{GpuPower.PercentFromCurrentLimit(r.CurrentLimitW, r.DefaultPowerW):0}% ({r.CurrentLimitW:0.#} W)")
            : "—");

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

        /// <summary>
        /// A silent pause also counts as mining, so remote callers do not see it as stopped.
        /// </summary>
        public bool IsMining => _w._isMining || _w.IsMinerProcessRunning() || _w.IsSilentPauseActive();

        public Task<string?> StartAsync() => StartAsync(null);

        private async Task<string?> StartAsync(string? expectedCloudOcPolicyKey)
        {
            // A missing wallet is rejected before any start attempt, and the message is returned
            // to the caller as the error.
            if (string.IsNullOrWhiteSpace(_w._settings.Wallet))
                return "no wallet: 本机未设置钱包,无法开始挖矿";
            await _w.StartMiningSafelyAsync(false, MiningStartSource.Remote, expectedCloudOcPolicyKey);
            // Success is judged only after the start attempt, by the mining flag or a running
            // miner process; otherwise the local mining error is appended when there is one.
            if (_w._isMining || _w.IsMinerProcessRunning())
                return null;
            return string.IsNullOrWhiteSpace(_w._localMiningError)
                ? "start failed: 启动失败"
                : "start failed: " + _w._localMiningError;
        }

        public Task<string?> StopAsync()
        {
            // Stopping runs synchronously and always reports success as a completed null.
            _w.StopMining();
            return Task.FromResult<string?>(null);
        }
    }
}
}
