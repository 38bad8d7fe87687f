/*
 * Manages direct-mode pool nodes and the GPU driver crash watch for the main window. The first
 * half builds the custom-node dialog, checks each new node against the launch-argument limits
 * before saving it, and rebuilds the node combo. It also builds the direct launch arguments, shows
 * runtime node status from session payloads, and filters pool rows so TCP and TLS endpoints never
 * mix. The second half keeps per-session watch state in the `_dc*` and `_kf*` fields. Mining start
 * resets that state, GPU rows and hashrate lines refresh timestamps and peaks, and kernel relaunch
 * lines feed `_kfTracker`. A 15-second timer drives `DriverCrashTickAsync`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace LanviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns the dialog without showing it. The TLS mode is read once here, so the listed nodes,
    /// the certificate field and any node added all keep that mode even if the transport combo
    /// changes while the dialog is open.
    /// </summary>
    private Window BuildCustomNodeDialog(string family, PoolProfile template)
    {
        Window dialog = new()
        {
            Background = (Brush)FindResource("BgSecondary"), Title = Txt("Custom pool nodes", "自定义矿池节点"), Width = 540, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize
        };
        StackPanel panel = new() { Margin = new Thickness(20) };
        bool tls = SelectedDirectTls;
        panel.Children.Add(new TextBlock { Text = _selectedCoin + " · " + family, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = CustomNodeTransportHint(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 10) });
        panel.Children.Add(new TextBlock { Text = Txt("Domain or IP", "域名或 IP") });
        TextBox host = new() { Margin = new Thickness(0, 4, 0, 10) };
        panel.Children.Add(host);
        panel.Children.Add(new TextBlock { Text = Txt("Port", "端口") });
        // Seeds the port from the first pool row with the same TLS mode, family and coin, taking
        // the text after the last colon of its Endpoint. For example, "host:3333" gives "3333".
        // With no such row it falls back to the template port, or else to an empty box.
        string seedPortText = _pools.FirstOrDefault(p => p.UpstreamTls == tls
            && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase) && CoinMatches(p))?.Endpoint.Split(':').LastOrDefault();
        TextBox port = new() { Text = seedPortText ?? (template.Port?.ToString() ?? ""), Margin = new Thickness(0, 4, 0, 10) };
        panel.Children.Add(port);
        // Created in both modes but only added to the panel for TLS, so in TCP mode it stays empty
        // and the certificate check below never runs.
        TextBox certificateName = new() { Margin = new Thickness(0, 4, 0, 10) };
        if (tls)
        {
            panel.Children.Add(new TextBlock { Text = Txt("Certificate name (optional)", "证书域名（可选）") });
            panel.Children.Add(certificateName);
        }
        // Lists only custom nodes for the current coin and family (case-insensitive) in the same
        // TLS mode as the dialog, showing each node's Address.
        ListBox list = new() { Height = 120, Margin = new Thickness(0, 10, 0, 10), DisplayMemberPath = "Address" };
        foreach (CustomPoolNode n in _settings.CustomPoolNodes.Where(n => n.Coin.Equals(_selectedCoin, StringComparison.OrdinalIgnoreCase)
            && n.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase) && n.Tls == tls))
            list.Items.Add(n);
        TextBlock error = new() { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        Button add = new() { Style = (Style)FindResource("PrimaryButton"), Content = Txt("Add and select", "添加并选择"), Padding = new Thickness(12, 6, 12, 6) };
        add.Click += (_, _) =>
        {
            // On invalid input the error text is set and the dialog stays open, with nothing
            // saved.
            if (!CustomPoolNode.TryEndpoint(host.Text, port.Text, out string normalizedHost, out int parsedPort))
            { error.Text = Txt("Enter a valid domain or IP and a port from 1 to 65535.", "请填写有效域名或 IP，以及 1 至 65535 的端口。"); return; }
            string serverName = "";
            // Checks the certificate name by reusing TryEndpoint with a placeholder port "443", so
            // only the host part is validated and normalized. A blank name skips the check and
            // leaves serverName empty.
            if (tls && certificateName.Text.Trim().Length > 0
                && !CustomPoolNode.TryEndpoint(certificateName.Text, "443", out serverName, out _))
            { error.Text = Txt("Enter the domain or IP shown on the node's certificate, without a port or URL prefix.", "请填写节点证书对应的域名或 IP，不要填写端口或协议前缀。"); return; }
            CustomPoolNode node = new() { Coin = _selectedCoin, PoolFamily = family, Host = normalizedHost, Port = parsedPort, Tls = tls, ServerName = serverName };
            // A built-in row is reused only when no certificate name was given. A node with a
            // ServerName is always stored as a custom record, even if the address matches.
            PoolRow existing = _pools.FirstOrDefault(p => p.Coin.Equals(node.Coin, StringComparison.OrdinalIgnoreCase)
                && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase) && p.Endpoint.Equals(node.Address, StringComparison.OrdinalIgnoreCase)
                && p.UpstreamTls == tls && string.IsNullOrEmpty(node.ServerName));
            if (existing != null) // Reuse a built-in entry instead of storing a duplicate custom record.
            { SelectCustomNode(existing.Id); dialog.Close(); return; }
            try
            {
                // A dry run whose result is discarded: building recovery arguments for the list
                // plus the new node throws DirectNodeConfigurationException if the list breaks a
                // limit. Settings are not touched until this passes, so a rejected node leaves the
                // saved list unchanged.
                CustomPoolNode.RecoveryArguments([.. _settings.CustomPoolNodes, node], node.Coin, family, node.Id, tls);
            }
            catch (DirectNodeConfigurationException ex)
            {
                error.Text = DirectNodeConfigurationMessage(ex.Code);
                return;
            }
            // Added to settings before selection, because RefreshCustomNodeChoices and
            // SaveSettingsFromUi read the saved node list.
            _settings.CustomPoolNodes.Add(node);
            SelectCustomNode(node.Id);
            dialog.Close();
        };
        panel.Children.Add(add);
        panel.Children.Add(list);
        Button remove = new() { Style = (Style)FindResource("SecondaryButton"), Content = Txt("Delete selected custom node", "删除选中的自定义节点"), Padding = new Thickness(12, 6, 12, 6) };
        remove.Click += (_, _) =>
        {
            // Removes the node from both the settings and the list box. If the deleted node was
            // the saved DirectNodeProfile, the empty id makes the refresh fall back to the first
            // pool choice. Otherwise the current profile stays selected.
            if (list.SelectedItem is not CustomPoolNode n) return;
            _settings.CustomPoolNodes.Remove(n);
            list.Items.Remove(n);
            SelectCustomNode(_settings.DirectNodeProfile == n.Id ? "" : _settings.DirectNodeProfile);
        };
        panel.Children.Add(remove);
        dialog.Content = panel;
        return dialog;
    }

    /// <summary>
    /// Rebuilds the pool choices with the given id selected, then saves, passing false to
    /// SaveSettingsFromUi.
    /// </summary>
    private void SelectCustomNode(string id)
    {
        RefreshCustomNodeChoices(id);
        SaveSettingsFromUi(false);
    }

    /// <summary>
    /// Raises `_loading` for the rebuild and restores its previous value in finally rather than
    /// clearing it, so a call made while already loading does not end that state early. If no
    /// item's Tag equals the id, including an empty id, the first pool choice is selected when one
    /// exists.
    /// </summary>
    private void RefreshCustomNodeChoices(string id)
    {
        bool oldLoading = _loading;
        _loading = true;
        try
        {
            ComboValue(PoolFamilyBox, "");
            RenderPools(_allPools);
            PopulatePoolChoices(ComboValue(MinerBox, "auto"));
            ComboBoxItem choice = PoolBox.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == id);
            if (choice != null) PoolBox.SelectedItem = choice;
            else if (PoolBox.Items.Count > 0) PoolBox.SelectedIndex = 0;
        }
        finally
        {
            _loading = oldLoading;
        }
    }

    /// <summary>
    /// Maps DirectNodeConfigurationException codes to bilingual messages. Any unrecognized code
    /// falls through to the command-line length message.
    /// </summary>
    private string DirectNodeConfigurationMessage(string code)
    {
        return code switch
        {
            "direct-tls-unavailable" => Txt("This pool has no available TLS nodes. Choose Direct TCP or Relay mode before starting.", "当前矿池没有可用的 TLS 节点，请选择直连 TCP 或中转模式后再开始。"),
            "direct-node-transport" => Txt("Choose a node that matches Direct TCP or Direct TLS.", "请选择与直连 TCP 或直连 TLS 相符的节点。"),
            "direct-node-count" => Txt("This pool supports up to 64 custom nodes. Remove unused entries before adding or starting; saved entries have not been changed.", "同一矿池最多支持 64 个自定义节点。请先删除不用的节点再添加或启动；已有数据未更改。"),
            "direct-node-json" => Txt("The custom node list exceeds the 32 KiB limit. Shorten the list before adding or starting; saved entries have not been changed.", "自定义节点列表超过 32 KiB 限制。请先精简列表再添加或启动；已有数据未更改。"),
            _ => Txt("The launch settings exceed the Windows command-line safety limit. Shorten custom node entries or other long settings before starting; saved settings have not been changed.", "启动配置超过 Windows 命令行安全长度。请先精简自定义节点或其他过长配置再启动；已有设置未更改。")
        };
    }

    /// <summary>
    /// Shows and logs the configuration message, then marks mining as neither running nor expected,
    /// so a launch rejected for its node list ends in the stopped state.
    /// </summary>
    private void BlockInvalidDirectNodeConfiguration(DirectNodeConfigurationException error)
    {
        string message = DirectNodeConfigurationMessage(error.Code);
        SetLocalMiningError(message);
        AppendLog(message);
        _isMining = false;
        SetExpectedMining(false);
        SetMiningState(false);
    }

    /// <summary>
    /// Throws "direct-tls-unavailable" before building anything when TLS is selected but no
    /// compatible TLS node exists. The selected-node arguments come first. Recovery arguments are
    /// appended only if the execution profile is found in `_allPools`, with a blank coin replaced
    /// by "OBVITOR". Both CustomPoolNode calls may also throw DirectNodeConfigurationException.
    /// </summary>
    private IReadOnlyList<string> DirectNodeLaunchArguments(string executionProfile, string selectedNode)
    {
        if (SelectedDirectTls && !HasCompatibleTlsNodes())
            throw new DirectNodeConfigurationException("direct-tls-unavailable");
        List<string> arguments = new(CustomPoolNode.LaunchArguments(
            selectedNode, _settings.CustomPoolNodes, SelectedDirectTls));
        if (_allPools.TryGetValue(executionProfile, out PoolProfile execution))
            arguments.AddRange(CustomPoolNode.RecoveryArguments(_settings.CustomPoolNodes,
                string.IsNullOrWhiteSpace(execution.Coin) ? "OBVITOR" : execution.Coin,
                execution.PoolFamily,
                selectedNode,
                SelectedDirectTls));
        return arguments;
    }

    /// <summary>
    /// Drops the last runtime payload and restarts the owner start time that UpdateDirectNodeStatus
    /// passes to FromSessions. The status text is hidden only if the control exists.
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

    /// <summary>
    /// The owner flag given to FromSessions is true only while mining is expected and running, not
    /// stopped by the user, not exiting, not in a silent pause, and the transport normalizes to
    /// "direct". The family falls back to the family of the saved profile.
    /// </summary>
    private void UpdateDirectNodeStatus(IEnumerable<SessionPayload> sessions)
    {
        string coin = CurrentSelectedCoin();
        string family = ComboValue(PoolFamilyBox, PoolFamilyForProfile(_settings.Profile));
        bool ownerActive = _settings.ExpectedMining && _isMining && !_userRequestedStop
            && !_allowExit && !IsSilentPauseActive();
        _directPoolRuntime = DirectPoolRuntimePayload.FromSessions(
            sessions, coin, family,
            ownerActive && MiningNetworkSettings.NormalizeTransport(_settings.Transport) == "direct",
            _directPoolOwnerStartedUtc, DateTime.UtcNow, _settings.DirectTls);
        RefreshDirectNodeStatusText();
    }

    /// <summary>
    /// Uses the same active test as UpdateDirectNodeStatus and hides the text outside direct mode.
    /// When shown, it has three lines: the endpoint (or a waiting note), the stage, and the most
    /// recent switch reason.
    /// </summary>
    private void RefreshDirectNodeStatusText()
    {
        if (DirectNodeStatusText is null)
            return;
        bool active = _settings.ExpectedMining && _isMining && !_userRequestedStop
            && !_allowExit && !IsSilentPauseActive();
        if (!active || MiningNetworkSettings.NormalizeTransport(_settings.Transport) != "direct")
        {
            DirectNodeStatusText.Text = "";
            DirectNodeStatusText.Visibility = Visibility.Collapsed;
            return;
        }
        DirectPoolRuntimePayload status = _directPoolRuntime;
        DirectNodeStatusText.Text = status is null
            ? Txt("Waiting for node status.", "正在等待节点状态。")
            : (status.Stage == "waiting"
                ? Txt("Waiting for a usable node; retrying automatically.", "正在等待可用节点，将持续自动重试。")
                : Txt("Active node: " + status.Endpoint, "实际节点：" + status.Endpoint))
              + Environment.NewLine
              + DirectNodeStageText(status.Stage) + Environment.NewLine
              + Txt("Recent change: " + DirectNodeReasonText(status.Reason), "最近切换：" + DirectNodeReasonText(status.Reason));
        DirectNodeStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// "job" and "pool_data" share one message. Any other stage, including "waiting", reads as
    /// ongoing recovery.
    /// </summary>
    private string DirectNodeStageText(string stage)
    {
        return stage switch
        {
            "accepted" => Txt("User share accepted.", "用户份额已接受。"),
            "job" or "pool_data" => Txt("Pool data received.", "已收到矿池数据。"),
            "transport" => Txt("Connected; waiting for pool data.", "连接已建立，等待矿池数据。"),
            "credential_rejected" => Txt("Pool rejected the login identity.", "矿池拒绝了登录身份。"),
            _ => Txt("Recovery remains active.", "正在持续恢复连接。")
        };
    }

    /// <summary>
    /// "connection_failed" and "waiting" map to the same text, as do both recovery reasons. Unknown
    /// reasons get a generic update message.
    /// </summary>
    private string DirectNodeReasonText(string reason)
    {
        return reason switch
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
    }

    private string DirectTransportGuideText()
    {
        return Txt("Direct TCP lists TCP nodes only. Direct TLS is offered only when the pool publishes compatible TLS nodes, and lists TLS nodes only. Both direct modes support custom nodes and your own proxy. Select a pool and click Add beside Node; enter a pool node or your own relay for that same pool using its domain/IP and port. TLS certificates must validate. For an IP, optionally enter the certificate name; leaving it empty requires a valid IP certificate. Add and select saves the node; only custom entries can be deleted. Automatic selection probes nodes of the same pool and transport. If all are unavailable, retries continue and mining resumes when a route returns, without silently changing TCP/TLS. A log message confirms an actual switch from a custom node to a backup pool node; a successful probe alone does not prove mining has resumed. Relay mode keeps the node field in place, disabled, and ignores your proxy setting. Manual stop, Netbar yielding and rest always take priority; stop mining before editing nodes.",
            "直连 TCP 只显示 TCP 节点；矿池公布了可用 TLS 节点时，才提供直连 TLS，并只显示 TLS 节点。两种直连都支持自定义节点和自己的代理。选池后点击节点旁的“添加…”，填写当前矿池节点或自定义同池中转地址的域名/IP和端口。TLS 须通过证书校验；使用 IP 时可填写证书域名，留空则要求证书支持该 IP。添加并选择后会保存，删除仅影响自定义条目。自动选择在同池、同传输节点中探测选点；全部不可达时持续重试，恢复后自动继续，不悄悄切换 TCP/TLS。自定义节点故障后实际改用矿池备用节点会在日志提醒，探测成功不等于已恢复挖矿。中转模式的节点框保留原位、灰显不可选，不使用自己的代理设置。手动停止、网吧让位和休息始终优先；修改节点前先停止挖矿。");
    }

    /// <summary>
    /// Raises `_updatingChoices` while repopulating and restores the prior value afterwards, so
    /// nested refreshes keep an outer update in progress.
    /// </summary>
    private void RefreshTransportNodeChoices()
    {
        bool oldUpdating = _updatingChoices;
        _updatingChoices = true;
        try { PopulatePoolChoices(ComboValue(MinerBox, "auto")); }
        finally { _updatingChoices = oldUpdating; }
    }

    // Rows must match the selected Direct/Direct TLS mode exactly so selection cannot
    // silently mix plaintext and encrypted endpoints. Protocols must match as well.
    internal static bool DirectNodeCompatible(PoolRow execution, PoolRow node, bool tls)
    {
        // Hidden rows and rows with InsecureTls are never compatible. In TLS mode the execution
        // row must also have a non-empty EffectiveProtocol. For example, tls true with both
        // protocols empty returns false, while tls false with both empty returns true.
        return !node.Hidden && !node.InsecureTls && node.UpstreamTls == tls
            && execution.Coin.Equals(node.Coin, StringComparison.OrdinalIgnoreCase)
            && execution.PoolFamily.Equals(node.PoolFamily, StringComparison.OrdinalIgnoreCase)
            && (!tls || execution.EffectiveProtocol.Length > 0)
            && execution.EffectiveProtocol == node.EffectiveProtocol;
    }

    /// <summary>
    /// A node fits the current dialect when at least one visible, non-node-only execution row for
    /// the coin supports the miner and is compatible with it in the selected mode.
    /// </summary>
    private bool NodeMatchesCurrentDialect(PoolRow node, string miner) => _pools.Any(e =>
        !e.NodeOnly && !e.Hidden && CoinMatches(e) && IsSinglePoolVisible(e)
        && PoolSupportsMiner(e, miner) && DirectNodeCompatible(e, node, SelectedDirectTls));

    /// <summary>
    /// Reads the transport combo, defaulting to "direct" when nothing is selected.
    /// </summary>
    private bool SelectedDirectTls =>
        MiningNetworkSettings.IsTlsSelection(ComboValue(TransportBox, "direct"));

    private bool HasCompatibleTlsNodes()
    {
        // The execution row contains the real protocol; the selected entry may be a shared node selector.
        string coin = CurrentSelectedCoin();
        // The family comes from the combo with an empty default, so with no family selected only
        // rows whose PoolFamily is empty can qualify.
        string family = ComboValue(PoolFamilyBox, "");
        string miner = ComboValue(MinerBox, "auto");
        PoolRow[] execution = _pools.Where(p => !p.NodeOnly && !p.Hidden && CoinMatches(p)
            && p.PoolFamily.Equals(family, StringComparison.OrdinalIgnoreCase)
            && IsSinglePoolVisible(p) && PoolSupportsMiner(p, miner)).ToArray();
        // Custom ids are excluded, so a user's own TLS nodes never make the TLS mode available by
        // themselves. Only published TLS rows count.
        return _pools.Any(p => p.UpstreamTls && !CustomPoolNode.IsCustomId(p.Id) && IsSinglePoolVisible(p)
            && execution.Any(e => DirectNodeCompatible(e, p, true)));
    }

    /// <summary>
    /// Hides and disables the TLS item when unavailable. If TLS is already selected, it only sets a
    /// warning tooltip and does not change the selection. DirectNodeLaunchArguments then blocks the
    /// start.
    /// </summary>
    private void RefreshTlsModeAvailability()
    {
        if (TransportTlsItem is null)
            return;
        bool available = HasCompatibleTlsNodes();
        TransportTlsItem.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        TransportTlsItem.IsEnabled = available;
        TransportBox.ToolTip = SelectedDirectTls && !available
            ? Txt("This pool has no available TLS nodes. Choose Direct TCP or Relay mode before starting.",
                  "当前矿池没有可用的 TLS 节点，请选择直连 TCP 或中转模式后再开始。")
            : null;
    }

    /// <summary>
    /// Milliseconds since system start from a monotonic counter, so watch intervals are not
    /// affected by wall-clock changes.
    /// </summary>
    private static long MonotonicNowMs() => Environment.TickCount64;

    /// <summary>
    /// Estimates boot time as now minus uptime. The result can differ by a few milliseconds between
    /// calls.
    /// </summary>
    private static DateTime CurrentBootUtc() => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// The tick handler catches and logs every exception so a failing check never escapes the async
    /// lambda. The static PowerModeChanged subscription is removed when the window closes. Startup
    /// reboot notes are handled after the timer starts.
    /// </summary>
    private void InitDriverCrashWatch()
    {
        _dcTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _dcTimer.Tick += async (_, _) =>
        {
            try { await DriverCrashTickAsync(); }
            catch (Exception ex) { AppendLog(Txt("GPU driver crash watch failed: " + ex.Message, "掉驱动检测出错:" + ex.Message)); }
        };
        _dcTimer.Start();
        SystemEvents.PowerModeChanged += OnDriverCrashPowerModeChanged;
        Closed += (_, _) => SystemEvents.PowerModeChanged -= OnDriverCrashPowerModeChanged;
        NoteDriverCrashRebootOnStartup();
    }

    /// <summary>
    /// The power event is raised off the UI thread, so the resume handling is queued to the
    /// dispatcher. It re-baselines only if the user still wants mining.
    /// </summary>
    private void OnDriverCrashPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
            Dispatcher.BeginInvoke(new Action(() => { if (_dcUserWantsMining) NoteDriverWatchResumed(); }));
    }

    /// <summary>
    /// An auto-reconnect inside a live session that has not given up keeps all counters. Otherwise
    /// the session number is increased and passed to the baseline read, which is started without
    /// waiting, so a late result can be matched to its session. Every peak, timestamp and evidence
    /// field is then reset.
    /// </summary>
    private void NoteDriverWatchMiningStart(bool isAutoReconnect)
    {
        if (isAutoReconnect && _dcUserWantsMining && _dcGaveUpMs == 0)
            return; // Reconnect of the same session: no re-baseline, no streak reset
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
            ReadDriverCrashBaselineAsync(_dcSession);
    }

    /// <summary>
    /// Clears the intent to mine, so later GPU rows and hashrate lines are ignored until the next
    /// start.
    /// </summary>
    private void NoteDriverWatchUserStop()
    {
        _dcUserWantsMining = false;
        _dcGaveUpMs = 0;
        _dcEvidence = null;
        _kfTracker.Reset(DateTime.UtcNow);
    }

    /// <summary>
    /// Records only the first give-up time. Later calls keep it until a start, a resume or a stop
    /// clears it.
    /// </summary>
    private void NoteDriverWatchKernelGaveUp()
    {
        if (_dcUserWantsMining && _dcGaveUpMs == 0)
            _dcGaveUpMs = MonotonicNowMs();
    }

    /// <summary>
    /// Restarts the active clock and clears the below-peak, give-up and evidence state. It keeps
    /// the peak GPU count and positive-hashrate history, so a drop after resume is still measured
    /// against the earlier peak.
    /// </summary>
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
            return;
        _dcLastAnyPositiveMs = MonotonicNowMs();
        _dcHadPositive = true;
        _kfTracker.NoteHashrate();
    }

    /// <summary>
    /// A count equal to or above the peak raises the peak and clears the below-peak time. A drop
    /// starts that time only once. For example, with peak 4, a report of 3 sets the time, a further
    /// 2 keeps it, and a return to 4 clears it.
    /// </summary>
    private void NoteDriverWatchGpuRows(int positiveGpus)
    {
        if (!_dcUserWantsMining)
            return;
        long now = MonotonicNowMs();
        if (positiveGpus > 0)
        {
            _dcLastAnyPositiveMs = now;
            _dcHadPositive = true;
            _kfTracker.NoteHashrate();
        }
        if (positiveGpus >= _dcPeakPositiveGpus)
        {
            _dcPeakPositiveGpus = positiveGpus;
            _dcBelowPeakSinceMs = 0;
        }
        else if (_dcBelowPeakSinceMs == 0)
        {
            _dcBelowPeakSinceMs = now;
        }
    }

    /// <summary>
    /// Counts tracked runs that ended within KernelRestartRemindWindow. It logs only for a streak
    /// of 3 or more, and at most once per window. The likely cause comes from the most recent run's
    /// fault class, with no cause added for other classes.
    /// </summary>
    private void MaybeRemindKernelRestarts(DateTime nowUtc)
    {
        int streak = _kfTracker.Runs.Count(r => nowUtc - r.EndUtc <= KernelRestartRemindWindow);
        if (streak < 3 || nowUtc - _kfRestartRemindedUtc < KernelRestartRemindWindow)
            return;
        _kfRestartRemindedUtc = nowUtc;
        (string, string)? cause = _kfTracker.Runs[^1].Class switch
        {
            KernelFaultClass.Memory => LikelyCauseMemory,
            KernelFaultClass.GpuFault => LikelyCauseGpuFault,
            KernelFaultClass.Unsupported => LikelyCauseUnsupported,
            _ => null
        };
        if (cause is { } likely)
            AppendLog(Txt($"The miner has restarted automatically {streak} times in the last 10 minutes. {likely.Item1}",
                          $"挖矿内核 10 分钟内已自动重启 {streak} 次。{likely.Item2}"));
        else
            AppendLog(Txt($"The miner has restarted automatically {streak} times in the last 10 minutes.",
                          $"挖矿内核 10 分钟内已自动重启 {streak} 次。"));
    }

    /// <summary>
    /// The output time is refreshed before the intent check, so any kernel output counts as recent
    /// output even when mining is not wanted. Relaunch lines close a run and trigger the reminder
    /// and fault checks. Other lines only add a fault class.
    /// </summary>
    private void NoteKernelFaultOutput(string line, string catalogCode)
    {
        _kfLastOutputMs = MonotonicNowMs();
        if (!_dcUserWantsMining)
            return;
        if (OcTrialPolicy.IsKernelRelaunchLine(line))
        {
            DateTime now = DateTime.UtcNow;
            _kfTracker.NoteRelaunch(now);
            MaybeRemindKernelRestarts(now);
            EvaluateKernelFaults();
        }
        else
        {
            _kfTracker.NoteClass(KernelFaultClassifier.Classify(line, catalogCode));
        }
    }

    /// <summary>
    /// Automatic reboot requires the setting to be enabled and the watch not suppressed. The reboot
    /// history (null is treated as empty) must not hit the loop limit, and the current boot must
    /// not be the one that was blocked.
    /// </summary>
    private bool AutoFaultRebootAvailable()
    {
        if (!_settings.AutoRebootOnDriverCrash || _dcSuppressed)
            return false;
        return !DriverCrashPolicy.IsLoopLimited(_settings.DriverCrashRebootsUtc ?? new List<DateTime>(), DateTime.UtcNow)
            && !DriverCrashPolicy.SameBoot(_settings.DriverCrashBlockedBootUtc, CurrentBootUtc());
    }
}
