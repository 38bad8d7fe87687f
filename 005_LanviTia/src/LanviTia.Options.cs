/*
 * Manages custom pool nodes and direct-connection state for the main window, and tracks state for
 * GPU driver crash and kernel fault detection. A modal dialog adds or deletes custom nodes for the
 * current coin, pool family and TCP/TLS choice. A new node is saved only after
 * CustomPoolNode.RecoveryArguments accepts the enlarged list without throwing; SelectCustomNode
 * then rebuilds the pool choices and saves settings. Session payloads produce the direct-node
 * status text, and TLS mode is offered only when a non-custom TLS node fits a visible execution
 * pool. The _dc and _kf fields are reset when mining starts and updated by hashrate lines, GPU
 * rows, kernel output, power resume and a 15-second timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>
    /// Builds the dialog without showing it. The node list holds only custom nodes whose coin,
    /// family and TLS flag match the current selection, so TCP and TLS custom nodes are managed
    /// separately.
    /// </summary>
    private Window BuildCustomNodeDialog(string family, PoolProfile template)
    {
        var dialog = new Window
        {
            Background = (Brush)FindResource("BgSecondary"),
            Title = Txt("Custom pool nodes", "自定义矿池节点"),
            Width = 540,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        var root = new StackPanel { Margin = new Thickness(20) };
        // Read once when the dialog is built. The list filter and the Add handler both use this
        // value, even if the transport choice changes while the dialog is open.
        var tls = SelectedDirectTls;
        root.Children.Add(new TextBlock { Text = _selectedCoin + " · " + family, FontWeight = FontWeights.Bold });
        root.Children.Add(new TextBlock { Text = CustomNodeTransportHint(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        root.Children.Add(new TextBlock { Text = Txt("Domain or IP", "域名或 IP") });
        var host = new TextBox { Margin = new Thickness(0, 4, 0, 10) };
        root.Children.Add(host);
        root.Children.Add(new TextBlock { Text = Txt("Port", "端口") });
        // Takes the first pool row of the same transport and family that passes CoinMatches, and
        // uses it only to prefill the port.
        var selected = _pools.FirstOrDefault(p => p.UpstreamTls == tls && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase) && CoinMatches(p));
        // Takes the text after the last ':' of that row's Endpoint, so "host:4444" gives "4444".
        // Without such a row it falls back to the template's port, and then to an empty box.
        var port = new TextBox { Text = selected?.Endpoint.Split(':').LastOrDefault() ?? template.Port?.ToString() ?? "", Margin = new Thickness(0, 4, 0, 10) };
        root.Children.Add(port);
        // Always created, but added to the panel only in TLS mode. In TCP mode its check below is
        // skipped because tls is false.
        var certificateName = new TextBox { Margin = new Thickness(0, 4, 0, 10) };
        if (tls)
        {
            root.Children.Add(new TextBlock { Text = Txt("Certificate name (optional)", "证书域名（可选）") });
            root.Children.Add(certificateName);
        }
        // Each entry shows the node's Address property.
        var list = new ListBox { Height = 120, Margin = new Thickness(0, 10, 0, 10), DisplayMemberPath = "Address" };
        foreach (var node in _settings.CustomPoolNodes.Where(n => n.Coin.Equals(_selectedCoin, StringComparison.OrdinalIgnoreCase) && n.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase) && n.Tls == tls))
        {
            list.Items.Add(node);
        }
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        root.Children.Add(error);
        var add = new Button { Style = (Style)FindResource("PrimaryButton"), Content = Txt("Add and select", "添加并选择"), Padding = new Thickness(12, 6, 12, 6) };
        add.Click += (_, _) =>
        {
            // On failure the dialog stays open with an inline error, and nothing is saved.
            if (!CustomPoolNode.TryEndpoint(host.Text, port.Text, out var entry, out var entryPort))
            {
                error.Text = Txt("Enter a valid domain or IP and a port from 1 to 65535.", "请填写有效域名或 IP，以及 1 至 65535 的端口。");
                return;
            }
            // Stays empty when no certificate name is given, so the node's ServerName is empty.
            var certificateHost = "";
            // Reuses TryEndpoint with a placeholder port of "443" only to validate the name as a
            // host. The normalized name comes back in certificateHost, and the port is discarded.
            if (tls && certificateName.Text.Trim().Length > 0 && !CustomPoolNode.TryEndpoint(certificateName.Text, "443", out certificateHost, out _))
            {
                error.Text = Txt("Enter the domain or IP shown on the node's certificate, without a port or URL prefix.", "请填写节点证书对应的域名或 IP，不要填写端口或协议前缀。");
                return;
            }
            var node = new CustomPoolNode { Coin = _selectedCoin, PoolFamily = family, Host = entry, Port = entryPort, Tls = tls, ServerName = certificateHost };
            // Looks for a known pool row with the same coin, family, endpoint and transport. The
            // search runs only when no certificate name was given, so a node with a certificate
            // name is always added as a new entry.
            var existing = _pools.FirstOrDefault(p => p.Coin.Equals(node.Coin, StringComparison.OrdinalIgnoreCase) && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase) && p.Endpoint.Equals(node.Address, StringComparison.OrdinalIgnoreCase) && p.UpstreamTls == tls && string.IsNullOrEmpty(node.ServerName));
            if (existing is not null)
            {
                // A match is selected instead of being stored a second time, and the dialog
                // closes.
                SelectCustomNode(existing.Id);
                dialog.Close();
                return;
            }
            try
            {
                // Dry run on the list with the new node appended; the result is discarded. Its
                // only role is to raise DirectNodeConfigurationException before _settings is
                // touched, so a rejected node leaves saved entries unchanged.
                CustomPoolNode.RecoveryArguments(_settings.CustomPoolNodes.Concat([node]).ToArray(), node.Coin, family, node.Id, tls);
            }
            catch (DirectNodeConfigurationException exception)
            {
                error.Text = DirectNodeConfigurationMessage(exception.Code);
                return;
            }
            // The order matters: the node must be in settings before SelectCustomNode rebuilds the
            // pool choices, or its id would not be found.
            _settings.CustomPoolNodes.Add(node);
            SelectCustomNode(node.Id);
            dialog.Close();
        };
        root.Children.Add(add);
        root.Children.Add(list);
        var delete = new Button { Style = (Style)FindResource("SecondaryButton"), Content = Txt("Delete selected custom node", "删除选中的自定义节点"), Padding = new Thickness(12, 6, 12, 6) };
        delete.Click += (_, _) =>
        {
            if (list.SelectedItem is not CustomPoolNode node)
            {
                return;
            }
            // The node is removed from both the settings and the visible list. If it was the
            // current DirectNodeProfile, an empty id is passed, so RefreshCustomNodeChoices falls
            // back to the first pool entry. Otherwise the current profile is selected again.
            _settings.CustomPoolNodes.Remove(node);
            list.Items.Remove(node);
            SelectCustomNode(_settings.DirectNodeProfile == node.Id ? "" : _settings.DirectNodeProfile);
        };
        root.Children.Add(delete);
        dialog.Content = root;
        return dialog;
    }
    /// <summary>
    /// Rebuilds the pool choices with the given id selected, then saves settings with
    /// SaveSettingsFromUi(false).
    /// </summary>
    private void SelectCustomNode(string id)
    {
        RefreshCustomNodeChoices(id);
        SaveSettingsFromUi(false);
    }
    /// <summary>
    /// Re-renders all pools and repopulates the pool choices for the current miner. It selects the
    /// item whose Tag equals id, or the first item when none does, and leaves the box unchanged
    /// when it is empty.
    /// </summary>
    private void RefreshCustomNodeChoices(string id)
    {
        // _loading is raised for the whole rebuild and then restored to its earlier value rather
        // than cleared, so a caller that had already set it keeps it set.
        var wasLoading = _loading;
        _loading = true;
        try
        {
            ComboValue(PoolFamilyBox, "");
            RenderPools(_allPools);
            PopulatePoolChoices(ComboValue(MinerBox, "auto"));
            if (PoolBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == id) is { } item)
            {
                PoolBox.SelectedItem = item;
            }
            else if (PoolBox.Items.Count > 0)
            {
                PoolBox.SelectedIndex = 0;
            }
        }
        finally
        {
            _loading = wasLoading;
        }
    }
    /// <summary>
    /// Maps exception codes to bilingual messages. Any code not listed, including a command line
    /// that is too long, gets the default message.
    /// </summary>
    private string DirectNodeConfigurationMessage(string code) => code switch
    {
        "direct-tls-unavailable" => Txt("This pool has no available TLS nodes. Choose Direct TCP or Relay mode before starting.", "当前矿池没有可用的 TLS 节点，请选择直连 TCP 或中转模式后再开始。"),
        "direct-node-transport" => Txt("Choose a node that matches Direct TCP or Direct TLS.", "请选择与直连 TCP 或直连 TLS 相符的节点。"),
        "direct-node-count" => Txt("This pool supports up to 64 custom nodes. Remove unused entries before adding or starting; saved entries have not been changed.", "同一矿池最多支持 64 个自定义节点。请先删除不用的节点再添加或启动；已有数据未更改。"),
        "direct-node-json" => Txt("The custom node list exceeds the 32 KiB limit. Shorten the list before adding or starting; saved entries have not been changed.", "自定义节点列表超过 32 KiB 限制。请先精简列表再添加或启动；已有数据未更改。"),
        _ => Txt("The launch settings exceed the Windows command-line safety limit. Shorten custom node entries or other long settings before starting; saved settings have not been changed.", "启动配置超过 Windows 命令行安全长度。请先精简自定义节点或其他过长配置再启动；已有设置未更改。")
    };
    /// <summary>
    /// Shows the message both in the local error area and in the log, then clears the mining flags
    /// and the expected-mining state.
    /// </summary>
    private void BlockInvalidDirectNodeConfiguration(DirectNodeConfigurationException error)
    {
        var message = DirectNodeConfigurationMessage(error.Code);
        SetLocalMiningError(message);
        AppendLog(message);
        _isMining = false;
        SetExpectedMining(false);
        SetMiningState(false);
    }
    private IReadOnlyList<string> DirectNodeLaunchArguments(string executionProfile, string selectedNode)
    {
        // This check comes first, so no arguments are built when TLS is selected and no compatible
        // TLS node exists. The code maps to the first message in DirectNodeConfigurationMessage.
        if (SelectedDirectTls && !HasCompatibleTlsNodes())
        {
            throw new DirectNodeConfigurationException("direct-tls-unavailable");
        }
        var arguments = new List<string>(CustomPoolNode.LaunchArguments(selectedNode, _settings.CustomPoolNodes, SelectedDirectTls));
        if (_allPools.TryGetValue(executionProfile, out var profile))
        {
            // An empty profile coin falls back to "OBVITOR". Recovery arguments are added only for a
            // known execution profile.
            arguments.AddRange(CustomPoolNode.RecoveryArguments(_settings.CustomPoolNodes, string.IsNullOrWhiteSpace(profile.Coin) ? "OBVITOR" : profile.Coin, profile.PoolFamily, selectedNode, SelectedDirectTls));
        }
        return arguments;
    }

    /// <summary>
    /// Drops the last runtime snapshot and resets the owner start time to now; that time is passed
    /// to DirectPoolRuntimePayload.FromSessions on each later update.
    /// </summary>
    private void ClearDirectNodeStatus()
    {
        _directPoolRuntime = null;
        _directPoolOwnerStartedUtc = DateTime.UtcNow;
        if (DirectNodeStatusText is not null)
        {
            DirectNodeStatusText.Text = "";
            DirectNodeStatusText.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateDirectNodeStatus(IEnumerable<SessionPayload> sessions)
    {
        var selectedCoin = CurrentSelectedCoin();
        var selectedFamily = ComboValue(PoolFamilyBox, PoolFamilyForProfile(_settings.Profile));
        // Uses the same conditions that RefreshDirectNodeStatusText uses to decide whether status
        // is shown.
        var expected = _settings.ExpectedMining && _isMining && !_userRequestedStop && !_allowExit && !IsSilentPauseActive();
        // The expected flag passed here is true only while mining is expected and the normalized
        // transport is "direct".
        _directPoolRuntime = DirectPoolRuntimePayload.FromSessions(
            sessions,
            selectedCoin,
            selectedFamily,
            expected && MiningNetworkSettings.NormalizeTransport(_settings.Transport) == "direct",
            _directPoolOwnerStartedUtc,
            DateTime.UtcNow,
            _settings.DirectTls);
        RefreshDirectNodeStatusText();
    }

    /// <summary>
    /// Shows three lines: the active endpoint or a waiting message, the stage text and the reason
    /// text. Because + binds tighter than ?:, a null status shows only "Waiting for node status."
    /// </summary>
    private void RefreshDirectNodeStatusText()
    {
        if (DirectNodeStatusText is null)
        {
            return;
        }
        // Hides the text when mining is not expected, is not running, was stopped by the user, the
        // app is exiting, a silent pause is active, or the transport is not direct.
        if (!_settings.ExpectedMining || !_isMining || _userRequestedStop || _allowExit || IsSilentPauseActive() || MiningNetworkSettings.NormalizeTransport(_settings.Transport) != "direct")
        {
            DirectNodeStatusText.Text = "";
            DirectNodeStatusText.Visibility = Visibility.Collapsed;
            return;
        }
        var status = _directPoolRuntime;
        DirectNodeStatusText.Text = status is null
            ? Txt("Waiting for node status.", "正在等待节点状态。")
            : (status.Stage == "waiting"
                ? Txt("Waiting for a usable node; retrying automatically.", "正在等待可用节点，将持续自动重试。")
                : Txt("Active node: " + status.Endpoint, "实际节点：" + status.Endpoint))
              + Environment.NewLine + DirectNodeStageText(status.Stage)
              + Environment.NewLine + Txt("Recent change: " + DirectNodeReasonText(status.Reason), "最近切换：" + DirectNodeReasonText(status.Reason));
        DirectNodeStatusText.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Stages not listed, including "waiting", fall through to the recovery text.
    /// </summary>
    private string DirectNodeStageText(string stage) => stage switch
    {
        "accepted" => Txt("User share accepted.", "用户份额已接受。"),
        "job" or "pool_data" => Txt("Pool data received.", "已收到矿池数据。"),
        "transport" => Txt("Connected; waiting for pool data.", "连接已建立，等待矿池数据。"),
        "credential_rejected" => Txt("Pool rejected the login identity.", "矿池拒绝了登录身份。"),
        _ => Txt("Recovery remains active.", "正在持续恢复连接。")
    };
    /// <summary>
    /// Some reasons share a text: "waiting" reads as an interrupted connection, and both recovery
    /// reasons read as the node becoming available. Unknown reasons get a generic line.
    /// </summary>
    private string DirectNodeReasonText(string reason) => reason switch
    {
        "initial_selection" => Txt("Initial node selection", "首次选择节点"),
        "preferred_unavailable" => Txt("Preferred node unavailable", "首选节点暂不可用"),
        "connection_failed" or "waiting" => Txt("Connection interrupted", "连接中断"),
        "lower_latency" => Txt("Lower-latency node available", "发现延迟更低的节点"),
        "node_list_updated" => Txt("Node list updated", "节点列表已更新"),
        "pool_silent" => Txt("Pool stopped sending data", "矿池未继续下发数据"),
        "node_recovered" or "preferred_recovered" => Txt("Node became available", "节点恢复可用"),
        "dial_connected" => Txt("Connection established", "连接已建立"),
        _ => Txt("Connection status updated", "连接状态已更新")
    };
    private string DirectTransportGuideText()
    {
        return Txt("Direct TCP lists TCP nodes only. Direct TLS is offered only when the pool publishes compatible TLS nodes, and lists TLS nodes only. Both direct modes support custom nodes and your own proxy. Select a pool and click Add beside Node; enter a pool node or your own relay for that same pool using its domain/IP and port. TLS certificates must validate. For an IP, optionally enter the certificate name; leaving it empty requires a valid IP certificate. Add and select saves the node; only custom entries can be deleted. Automatic selection probes nodes of the same pool and transport. If all are unavailable, retries continue and mining resumes when a route returns, without silently changing TCP/TLS. A log message confirms an actual switch from a custom node to a backup pool node; a successful probe alone does not prove mining has resumed. Relay mode disables the node field for most pools and ignores your proxy setting. With Peryn, use this field to select PPS+ (pool default) or PPLNS. OneZeroMiner, PeakMiner and SRBMiner support both options. The relay still selects the server. Manual stop, Netbar yielding and rest always take priority; stop mining before editing nodes.",
            "直连 TCP 只显示 TCP 节点；矿池公布了可用 TLS 节点时，才提供直连 TLS，并只显示 TLS 节点。两种直连都支持自定义节点和自己的代理。选池后点击节点旁的“添加…”，填写当前矿池节点或自定义同池中转地址的域名/IP和端口。TLS 须通过证书校验；使用 IP 时可填写证书域名，留空则要求证书支持该 IP。添加并选择后会保存，删除仅影响自定义条目。自动选择在同池、同传输节点中探测选点；全部不可达时持续重试，恢复后自动继续，不悄悄切换 TCP/TLS。自定义节点故障后实际改用矿池备用节点会在日志提醒，探测成功不等于已恢复挖矿。中转模式下，多数矿池的节点框灰显，不使用自己的代理设置。选择 Peryn 时，可在此选 PPS+（矿池默认）或 PPLNS。OneZeroMiner、PeakMiner 和 SRBMiner 均支持这两种结算方式。连接服务器仍由中转自动选择。手动停止、网吧让位和休息始终优先；修改节点前先停止挖矿。");
    }
    /// <summary>
    /// _updatingChoices is raised while the choices are repopulated and restored to its earlier
    /// value afterwards, the same pattern used for _loading.
    /// </summary>
    private void RefreshTransportNodeChoices()
    {
        var wasUpdating = _updatingChoices;
        _updatingChoices = true;
        try
        {
            PopulatePoolChoices(ComboValue(MinerBox, "auto"));
        }
        finally
        {
            _updatingChoices = wasUpdating;
        }
    }
    internal static bool DirectNodeCompatible(PoolRow execution, PoolRow node, bool tls) => MiningLaunchChoices.DirectNodeCompatible(execution, node, tls);
    /// <summary>
    /// A node fits the current dialect when at least one visible execution pool (not node-only or
    /// hidden) for the coin supports the miner and passes the Peryn check. When the miner is
    /// "auto", the check uses that pool's own NormalizedMiner. The pool must also be
    /// direct-compatible with the node under the current TLS choice.
    /// </summary>
    private bool NodeMatchesCurrentDialect(PoolRow node, string miner) => _pools.Any(e =>
        !e.NodeOnly && !e.Hidden && CoinMatches(e) && IsSinglePoolVisible(e) && PoolSupportsMiner(e, miner)
        && MiningLaunchChoices.PerynNodeSupportsMiner(node, miner == "auto" ? e.NormalizedMiner : miner)
        && DirectNodeCompatible(e, node, SelectedDirectTls));
    /// <summary>
    /// With no transport chosen, "direct" is used, and whether that counts as TLS is decided by
    /// IsTlsSelection.
    /// </summary>
    private bool SelectedDirectTls => MiningNetworkSettings.IsTlsSelection(ComboValue(TransportBox, "direct"));
    /// <summary>
    /// True only when a visible TLS pool row whose id is not a custom id fits at least one visible
    /// execution pool for the current coin, family and miner. A custom TLS node alone therefore
    /// never makes TLS mode available.
    /// </summary>
    private bool HasCompatibleTlsNodes()
    {
        CurrentSelectedCoin();
        var family = ComboValue(PoolFamilyBox, "");
        var miner = ComboValue(MinerBox, "auto");
        var execution = _pools.Where(p => !p.NodeOnly && !p.Hidden && CoinMatches(p) && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase) && IsSinglePoolVisible(p) && PoolSupportsMiner(p, miner)).ToArray();
        return _pools.Any(p => p.UpstreamTls && !CustomPoolNode.IsCustomId(p.Id) && IsSinglePoolVisible(p) && execution.Any(e => DirectNodeCompatible(e, p, true)));
    }
    /// <summary>
    /// Hides and disables the TLS choice when it is unavailable, but does not change the current
    /// selection. If TLS is already selected, only the tooltip warns about it.
    /// </summary>
    private void RefreshTlsModeAvailability()
    {
        if (TransportTlsItem is null)
        {
            return;
        }
        var available = HasCompatibleTlsNodes();
        TransportTlsItem.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        TransportTlsItem.IsEnabled = available;
        TransportBox.ToolTip = SelectedDirectTls && !available ? Txt("This pool has no available TLS nodes. Choose Direct TCP or Relay mode before starting.", "当前矿池没有可用的 TLS 节点，请选择直连 TCP 或中转模式后再开始。") : null;
    }
    /// <summary>
    /// Environment.TickCount64 counts milliseconds since system start, so it is not affected by
    /// changes to the wall clock.
    /// </summary>
    private static long MonotonicNowMs() => Environment.TickCount64;
    /// <summary>
    /// Boot time is estimated as current UTC minus uptime. Two calls can differ by a few
    /// milliseconds.
    /// </summary>
    private static DateTime CurrentBootUtc() => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    private void InitDriverCrashWatch()
    {
        // Ticks every 15 seconds on the UI thread.
        _dcTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _dcTimer.Tick += async (_, _) =>
        {
            // The handler is async void, so an exception escaping it would surface as an unhandled
            // dispatcher exception. It is logged here instead.
            try
            {
                await DriverCrashTickAsync();
            }
            catch (Exception ex)
            {
                AppendLog(Txt("GPU driver crash watch failed: " + ex.Message, "掉驱动检测出错:" + ex.Message));
            }
        };
        _dcTimer.Start();
        // SystemEvents is static. Unsubscribing on Closed stops the static event from keeping a
        // reference to this window.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnDriverCrashPowerModeChanged;
        Closed += (_, _) => Microsoft.Win32.SystemEvents.PowerModeChanged -= OnDriverCrashPowerModeChanged;
        NoteDriverCrashRebootOnStartup();
    }
    /// <summary>
    /// PowerModeChanged is raised on a SystemEvents thread, so the work is marshalled to the UI
    /// thread. After a resume, the watch clocks restart only if the user still wants mining.
    /// </summary>
    private void OnDriverCrashPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_dcUserWantsMining)
                {
                    NoteDriverWatchResumed();
                }
            }));
        }
    }
    /// <summary>
    /// An automatic reconnect keeps the current session while the user wants mining and the kernel
    /// has not given up. Any other start opens a new session: it increments _dcSession and clears
    /// all peak, evidence and kernel-fault state.
    /// </summary>
    private void NoteDriverWatchMiningStart(bool isAutoReconnect)
    {
        if (isAutoReconnect && _dcUserWantsMining && _dcGaveUpMs == 0)
        {
            return;
        }
        _dcSession++;
        _dcUserWantsMining = true;
        _dcHadPositive = false;
        _dcActiveSinceMs = MonotonicNowMs();
        _dcLastAnyPositiveMs = 0;
        _dcPeakPositiveGpus = 0;
        _dcBelowPeakSinceMs = 0;
        _dcGaveUpMs = 0;
        _dcSuppressed = false;
        _dcEvidence = null;
        _dcTooSoonLogged = false;
        _dcBaseline = null;
        _kfTracker.Reset(DateTime.UtcNow);
        _kfGpuFaultLogged = false;
        _kfLastOutputMs = MonotonicNowMs();
        if (_settings.AutoRebootOnDriverCrash)
        {
            // The baseline read is not awaited; it receives the session number current at this
            // start.
            _ = ReadDriverCrashBaselineAsync(_dcSession);
        }
    }
    private void NoteDriverWatchUserStop()
    {
        _dcUserWantsMining = false;
        _dcGaveUpMs = 0;
        _dcEvidence = null;
        _kfTracker.Reset(DateTime.UtcNow);
    }
    /// <summary>
    /// Only the first give-up time is recorded. Later calls do not move it until a resume, a user
    /// stop or a new session resets it to zero.
    /// </summary>
    private void NoteDriverWatchKernelGaveUp()
    {
        if (_dcUserWantsMining && _dcGaveUpMs == 0)
        {
            _dcGaveUpMs = MonotonicNowMs();
        }
    }
    private void NoteDriverWatchResumed()
    {
        _dcActiveSinceMs = MonotonicNowMs();
        _dcBelowPeakSinceMs = 0;
        _dcGaveUpMs = 0;
        _dcEvidence = null;
    }
    private void NoteDriverWatchPositiveLine()
    {
        if (!_dcUserWantsMining)
        {
            return;
        }
        _dcLastAnyPositiveMs = MonotonicNowMs();
        _dcHadPositive = true;
        _kfTracker.NoteHashrate();
    }
    /// <summary>
    /// Tracks the highest count of GPUs reporting hashrate. For example, with a peak of 4, a row
    /// with 3 starts the below-peak clock, and a later row with 3 keeps that first time. A row with
    /// 4 or more raises or keeps the peak and clears the clock.
    /// </summary>
    private void NoteDriverWatchGpuRows(int positiveGpus)
    {
        if (!_dcUserWantsMining)
        {
            return;
        }
        var nowMs = MonotonicNowMs();
        if (positiveGpus > 0)
        {
            _dcLastAnyPositiveMs = nowMs;
            _dcHadPositive = true;
            _kfTracker.NoteHashrate();
        }
        // Uses >= so that a row matching the peak also clears the below-peak clock.
        if (positiveGpus >= _dcPeakPositiveGpus)
        {
            _dcPeakPositiveGpus = positiveGpus;
            _dcBelowPeakSinceMs = 0;
        }
        else if (_dcBelowPeakSinceMs == 0)
        {
            _dcBelowPeakSinceMs = nowMs;
        }
    }
    private void MaybeRemindKernelRestarts(DateTime nowUtc)
    {
        // Counts the tracked runs that ended within KernelRestartRemindWindow of nowUtc.
        var recent = _kfTracker.Runs.Count(r => nowUtc - r.EndUtc <= KernelRestartRemindWindow);
        // Fewer than three recent runs, or a reminder already given within the same window,
        // suppresses the message.
        if (recent < 3 || nowUtc - _kfRestartRemindedUtc < KernelRestartRemindWindow)
        {
            return;
        }
        _kfRestartRemindedUtc = nowUtc;
        // At least three runs were counted above, so Runs is not empty here.
        var last = _kfTracker.Runs[^1];
        var cause = last.Class switch
        {
            KernelFaultClass.Memory => (en: LikelyCauseMemory.Item1, zh: LikelyCauseMemory.Item2),
            KernelFaultClass.GpuFault => (en: LikelyCauseGpuFault.Item1, zh: LikelyCauseGpuFault.Item2),
            KernelFaultClass.Unsupported => (en: LikelyCauseUnsupported.Item1, zh: LikelyCauseUnsupported.Item2),
            _ => ((string en, string zh)?)null,
        };
        // Matches only when the last run's class mapped to a cause; otherwise the message has no
        // cause sentence.
        if (cause is (var causeEn, var causeZh))
        {
            AppendLog(Txt(
                $"The miner has restarted automatically {recent} times in the last 10 minutes. {causeEn}",
                $"挖矿内核 10 分钟内已自动重启 {recent} 次。{causeZh}"));
        }
        else
        {
            AppendLog(Txt(
                $"The miner has restarted automatically {recent} times in the last 10 minutes.",
                $"挖矿内核 10 分钟内已自动重启 {recent} 次。"));
        }
    }
    private void NoteKernelFaultOutput(string line, string? catalogCode)
    {
        // The output time is stamped before the mining check, so every kernel line updates it even
        // when the user does not want mining.
        _kfLastOutputMs = MonotonicNowMs();
        if (!_dcUserWantsMining)
        {
            return;
        }
        // A relaunch line records a relaunch, may log a reminder and re-runs fault evaluation. Any
        // other line is only classified into the tracker.
        if (OcTrialPolicy.IsKernelRelaunchLine(line))
        {
            var nowUtc = DateTime.UtcNow;
            _kfTracker.NoteRelaunch(nowUtc);
            MaybeRemindKernelRestarts(nowUtc);
            EvaluateKernelFaults();
        }
        else
        {
            _kfTracker.NoteClass(KernelFaultClassifier.Classify(line, catalogCode));
        }
    }
    /// <summary>
    /// Automatic reboot requires the setting to be on, the watch not to be suppressed, the reboot
    /// loop limit not to be reached, and the current boot not to be blocked. A null reboot history
    /// counts as empty.
    /// </summary>
    private bool AutoFaultRebootAvailable()
    {
        return _settings.AutoRebootOnDriverCrash
            && !_dcSuppressed
            && !DriverCrashPolicy.IsLoopLimited(_settings.DriverCrashRebootsUtc ?? [], DateTime.UtcNow)
            && !DriverCrashPolicy.SameBoot(_settings.DriverCrashBlockedBootUtc, CurrentBootUtc());
    }
}
