using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using FormsNotifyIcon = System.Windows.Forms.NotifyIcon;

namespace LanviTia;

/// <summary>
/// Window constants, guide patterns, notices, background mode with its tray icon and silent
/// hotkey, the connectivity probe and log redaction.
/// </summary>
public partial class MainWindow
{
    internal const int ClaimErrorMaxChars = 160;
    private const double GpuCardMinSlot = 320;
    private static readonly TimeSpan GpuCapsInterval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan IdleHeartbeatRestartGap = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan IdleHeartbeatPolicyFetchWindow = TimeSpan.FromMinutes(2);
    // The reminder text says "10 minutes"; it must stay equal to this window.
    private static readonly TimeSpan KernelRestartRemindWindow = TimeSpan.FromMinutes(10);
    private static readonly (string, string) LikelyCauseMemory = (
        "Likely cause: the GPU memory overclock is too high; lower it or reset overclocking.",
        "可能原因：显存超频过高，请调低或恢复默认超频。");
    private static readonly (string, string) LikelyCauseGpuFault = (
        "Likely cause: the GPU or its driver stopped responding; check cooling and power, or restart the computer.",
        "可能原因：显卡或驱动停止响应，请检查散热和供电，或重启电脑。");
    private static readonly (string, string) LikelyCauseUnsupported = (
        "Likely cause: this GPU is not supported by the selected miner; choose another miner or pool.",
        "可能原因：所选挖矿内核不支持这张显卡，请换用其他内核或矿池。");
    private static readonly Regex GuideOrderedRx = new(@"^(\d+)[.)]\s+(.*)$", RegexOptions.Compiled);
    private static readonly Regex GuideBoldLineRx = new(@"^\*\*(.+?)\*\*[:：]?\s*$", RegexOptions.Compiled);
    private static readonly Regex GuideInlineRx = new(@"\*\*.+?\*\*|`[^`]+`", RegexOptions.Compiled);

    private FormsNotifyIcon? _trayIcon;
    private HwndSource? _hotkeySource;
    private const int SilentHotkeyId = 0x5456;
    private const int WmHotkey = 0x0312;

    // ---- guide texts

    private string AvoidListNamesGuideText() => Txt(
        "**Games on the avoid list**: ",
        "**避让名单中的游戏**：") + string.Join(Txt(", ", "、"), NetbarAvoidCatalog.BuiltIn.Select(NetbarAvoidLabels.DisplayName));

    private string AdminRequiredText(bool silentMode) => silentMode
        ? Txt("Netbar mode needs Torvovo to run as administrator. Restart Torvovo with \"Run as administrator\".",
            "网吧模式需要以管理员身份运行 Torvovo，请右键“以管理员身份运行”后重试。")
        : Txt("This needs Torvovo to run as administrator.", "此操作需要以管理员身份运行 Torvovo。");

    // ---- log redaction

    private static string RedactInfrastructureEndpoints(string text, bool zh) => LogSanitizer.Redact(text);

    private string RedactSensitiveLogTerms(string text, bool zh) =>
        FaultTextSanitizer.Redact(text, _settings.Wallet ?? "", _settings.Worker ?? "");

    // ---- connectivity probe

    /// <summary>
    /// Checks the route the selected connection would use: the relay endpoint, or the own proxy
    /// and the reachable direct nodes of the selected pool.
    /// </summary>
    private async Task ProbeSelectedNetworkAsync(string transport)
    {
        if (transport == "relay")
        {
            if (!MiningNetworkSettings.HasCfEndpoint(_settings.CfRelayUrl))
                throw new InvalidOperationException(Txt("The relay endpoint is not configured.", "中转地址未配置。"));
            var relay = new Uri(_settings.CfRelayUrl);
            await TestTcpAsync(relay.Host, relay.Port > 0 ? relay.Port : 443);
            return;
        }
        var profile = CurrentProfileForSave();
        if (!_allPools.TryGetValue(profile, out var pool))
            throw new InvalidOperationException(LocalGpuNoCompatibleMessage());
        var proxy = ProxyBox.Text.Trim();
        if (proxy.Length > 0)
        {
            var host = StripPort(proxy);
            if (!int.TryParse(proxy[(host.Length + 1 > proxy.Length ? proxy.Length : host.Length + 1)..], out var port))
                throw new InvalidOperationException(Txt("The proxy address needs a port (host:port).", "代理地址需要端口（主机:端口）。"));
            await TestTcpAsync(host, port);
        }
        DirectNodeLaunchArguments(profile, ComboValue(PoolBox, ""));
        var (best, _) = await TryDirectPoolNodeAsync(profile, pool);
        if (best is null)
            throw new InvalidOperationException(Txt("No direct node of this pool is reachable.", "此矿池没有可达的直连节点。"));
    }

    // ---- notices

    /// <summary>The first start shows the usage guide once.</summary>
    private void StartNotices()
    {
        if (_settings.SeenStartupNotice) return;
        ShowNotice(Txt("Welcome to Torvovo", "欢迎使用 Torvovo"), FleetDeviceSignInGuideText());
        _settings.SeenStartupNotice = true;
        TrySaveOptionalSettings();
    }

    /// <summary>An unread operator notice from the host is shown once.</summary>
    private void ApplyResidentNoticeProjection(JsonElement notice)
    {
        if (notice.ValueKind != JsonValueKind.Object) return;
        var id = NoticeString("CommandId", notice) ?? NoticeString("commandId", notice) ?? NoticeString("command_id", notice);
        var text = NoticeString("Text", notice) ?? NoticeString("text", notice);
        var read = (notice.TryGetProperty("Read", out var r) || notice.TryGetProperty("read", out r)) && r.ValueKind == JsonValueKind.True;
        if (string.IsNullOrWhiteSpace(text) || read || id == _noticeReadId) return;
        _noticeReadId = id;
        ShowNotice(Txt("Message from your fleet", "来自群控的消息"), text);
        AppendLog(Txt("Fleet message: ", "群控消息：") + text);
    }

    /// <summary>A fleet notice: a known preset's text, or the text sent with it.</summary>
    private (string? Error, string Detail) ShowOperatorNotice(string commandId, string preset, string text)
    {
        var known = string.IsNullOrWhiteSpace(preset) ? null : FleetNoticePresets.Text(preset);
        var body = known is { } p ? Txt(p.En, p.Zh) : text;
        if (string.IsNullOrWhiteSpace(body)) return ("empty_notice", "");
        _noticeReadId = commandId;
        ShowNotice(Txt(FleetNoticePresets.Title.En, FleetNoticePresets.Title.Zh), body);
        AppendLog(Txt("Fleet message: ", "群控消息：") + body);
        return (null, commandId);
    }

    private void ShowNotice(string title, string markdown)
    {
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
        var guide = new StackPanel();
        RenderGuideMarkdown(markdown, guide);
        body.Children.Add(new ScrollViewer { Content = guide, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var ok = new Button { Content = Txt("OK", "知道了"), Style = (Style)FindResource("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        ok.Click += (_, _) => CloseNoticePopup();
        body.Children.Add(ok);
        NoticePanel.Child = body;
        NoticePopup.Visibility = Visibility.Visible;
        NoticePopup.Focus();
    }

    // ---- background mode, tray icon and silent hotkey

    private bool ShouldStartHiddenForNetbar() => IsSingleSilentModeEnabled();

    private void EnterBackgroundMode()
    {
        _isInBackgroundMode = true;
        Hide();
        if (_settings.SilentHideTrayIcon) return;
        if (_trayIcon == null)
        {
            _trayIcon = new FormsNotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "Torvovo",
            };
            _trayIcon.DoubleClick += (_, _) => Dispatcher.BeginInvoke(new Action(LeaveBackgroundMode));
        }
        _trayIcon.Visible = true;
    }

    private void LeaveBackgroundMode()
    {
        _isInBackgroundMode = false;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (_trayIcon != null) _trayIcon.Visible = false;
    }

    private void DisposeTrayIcon()
    {
        if (_trayIcon == null) return;
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _trayIcon = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>In silent mode the saved hotkey (e.g. Ctrl+Alt+V) brings the hidden window back.</summary>
    private void UpdateHotkeyRegistration()
    {
        UnregisterSilentHotkey();
        if (!IsSingleSilentModeEnabled() || !TryParseHotkey(_settings.SilentHotkey, out var modifiers, out var key)) return;
        var handle = new WindowInteropHelper(this).EnsureHandle();
        _hotkeySource = HwndSource.FromHwnd(handle);
        _hotkeySource?.AddHook(SilentHotkeyHook);
        if (!RegisterHotKey(handle, SilentHotkeyId, modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
            AppendLog(Txt($"The hotkey {_settings.SilentHotkey} is taken by another program.", $"快捷键 {_settings.SilentHotkey} 已被其他程序占用。"));
    }

    private void UnregisterSilentHotkey()
    {
        if (_hotkeySource == null) return;
        UnregisterHotKey(_hotkeySource.Handle, SilentHotkeyId);
        _hotkeySource.RemoveHook(SilentHotkeyHook);
        _hotkeySource = null;
    }

    private nint SilentHotkeyHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam == SilentHotkeyId)
        {
            LeaveBackgroundMode();
            handled = true;
        }
        return 0;
    }

    private static bool TryParseHotkey(string? text, out uint modifiers, out Key key)
    {
        modifiers = 0;
        key = Key.None;
        foreach (var part in (text ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl": case "control": modifiers |= 0x2; break;
                case "alt": modifiers |= 0x1; break;
                case "shift": modifiers |= 0x4; break;
                case "win": modifiers |= 0x8; break;
                default:
                    if (!Enum.TryParse(part, true, out key)) return false;
                    break;
            }
        }
        return key != Key.None && modifiers != 0;
    }

    /// <summary>Silent mode keeps the transport the netbar image was set up with.</summary>
    private void UpdateSilentTransportLock() =>
        TransportBox.IsEnabled = SingleSilentCheck.IsChecked != true && !_isMining;

    private void ForgetNetbarRun() => _settings.NetbarRunContext = null;
}
