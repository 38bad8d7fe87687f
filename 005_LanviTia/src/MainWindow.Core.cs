using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Torvovo.Control;

namespace LanviTia;

/// <summary>
/// The window's own core: start-up and close, language and log, saved settings and the helpers
/// the other MainWindow files call. Started from App.
/// </summary>
public partial class MainWindow : Window
{
    internal static readonly DateTime AppStartedUtc = DateTime.UtcNow;
    internal static string CurrentAppVersion =>
        typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private const int MaxLogLines = 2000;
    private readonly BackendService _backend;
    private uint? _manualStartClickStamp;

    public MainWindow()
    {
        InitializeComponent();
        ApplyTelegramAlertButtonVisibility();
        _backend = new BackendService(_root);
        _deviceSignRelaunch.DeviceSigned = () => _fleetSession != null;
        PerformanceGpuGrid.ItemsSource = _gpuTuningRows;
        PerformanceGpuCards.ItemsSource = _gpuTuningRows;
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            SaveSettingsFromUi(false);
        };
        _pollTimer.Tick += async (_, _) => await RefreshAsync();
        _poolStatsTimer.Tick += async (_, _) =>
        {
            _poolStatsTimer.Interval = TimeSpan.FromSeconds(60);
            await RefreshPoolStatsAsync();
        };
        _uptimeTimer.Tick += (_, _) => UpdateUptimeDisplay();
        Closing += MainWindow_Closing;
        // With "minimize to tray" a minimized window goes to the tray icon.
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized && _settings.MinimizeToTray) EnterBackgroundMode();
        };
        // Controls stay disabled until the saved settings are in them.
        IsEnabled = false;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(async () => await StartWindowAsync()));
    }

    /// <summary>
    /// Started by the control host (TORVOVO_CONTROL_PIPE) the host owns settings and mining, and
    /// the window presents them; otherwise the window loads its own settings and runs mining
    /// directly.
    /// </summary>
    private async Task StartWindowAsync()
    {
        try
        {
            // The miner choices follow this machine's cards.
            _localGpu = LocalGpuCompatibility.FromNames((await Task.Run(GpuService.Query)).Select(row => row.name));
            if (IsControlHostUi)
            {
                await StartResidentPresentationAsync();
                ApplyLanguage();
                return;
            }
            LoadSettings();
            ResolveLanguageFromSystemIfNotChosen();
            ApplyLanguage();
            LoadLocalPoolsForUi();
            ApplySettingsToUi();
            UpdatePoolChoices(false, true);
            UpdateWalletLabelForPool();
            UpdateWalletBoxValidity();
            CheckInstallIntegrity();
            _ = SelfHeal().RunAsync();
            InitUpdates();
            InitDriverCrashWatch();
            InitNetbarWatch();
            InitGpuCapsTimer();
            InitThermalTimer();
            InitPerformanceTimer();
            // Miners of this install still running from before a reboot are ended first.
            if (ProjectMinerProcessNames(true).SelectMany(Process.GetProcessesByName)
                    .Any(p => !IsOwnedRootAlive(p.Id) && IsUnderOwnRoot(p)))
                await ConfirmStartupMiningStoppedAsync();
            _startupHardwareRecoveryPending = false;
            _loading = false;
            IsEnabled = true;
            SetMiningState(false);
            UpdateHotkeyRegistration();
            if (ShouldStartHiddenForNetbar()) EnterBackgroundMode();
            else if (!IsVisible) Show();
            StartNotices();
            _pollTimer.Start();
            _poolStatsTimer.Interval = TimeSpan.FromSeconds(1);
            _poolStatsTimer.Start();
            await RefreshAsync();
            // The saved account session is checked with the server before its fleet poll starts.
            _fleetSession = FleetSession.Load(ClientRootDir());
            _ = VerifyFleetSessionAsync();
            // A start with Windows mines right away when the user asked for it.
            if (_updates?.TakeMiningRestoreIntent() == true || _settings.AutoMine || _settings.ExpectedMining)
            {
                SetExpectedMining(true);
                StartMining(MiningStartSource.Background);
            }
        }
        catch (Exception ex)
        {
            _loading = false;
            IsEnabled = true;
            if (!IsVisible) Show();
            AppendLog(FailUi("Startup failed", "启动失败", ex));
        }
    }

    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowExit && !IsControlHostUi) { SendFleetExitNotice("restart"); return; }
        if (IsControlHostUi)
        {
            // The host decides; the window closes once ExitResidentPresentationAsync shuts the app.
            if (_residentExitConfirmed) return;
            e.Cancel = true;
            await ExitResidentPresentationAsync();
            return;
        }
        e.Cancel = true;
        ShutdownWindow();
    }

    /// <summary>Stops the miner and the timers, saves, and ends the application.</summary>
    private void ShutdownWindow()
    {
        _allowExit = true;
        SendFleetExitNotice("exit");
        _saveTimer.Stop();
        try { SaveSettingsFromUi(false); } catch { }
        if (IsMinerProcessRunning()) StopMining();
        _pollTimer.Stop();
        _poolStatsTimer.Stop();
        _uptimeTimer.Stop();
        DisposeTrayIcon();
        UnregisterSilentHotkey();
        _ = ShutdownAfterHardwareRestoreAsync();
    }

    /// <summary>
    /// The application ends once the clocks (and a cloud profile's power and fans) are back: the stop's
    /// reset is awaited, then the exit reset is retried until it holds, both within OcStopWaitLimit.
    /// </summary>
    private async Task ShutdownAfterHardwareRestoreAsync()
    {
        var until = DateTime.UtcNow + OcStopWaitLimit;
        try
        {
            await Task.WhenAny(_ocStopTask, Task.Delay(OcStopWaitLimit));
            await ExitHardwareCleanup.RunAsync(async () =>
            {
                await StopCloudOcForExitAsync();
                return !_ocDefaultResetPending && _settings.CloudOcRecovery == null;
            }, () => DateTime.UtcNow < until, () => Task.Delay(TimeSpan.FromSeconds(1)));
        }
        finally { Application.Current.Shutdown(0); }
    }

    // ---- language

    private static bool IsZh => ClientI18n.Current == "zh";

    private string Txt(string en, string zh) => ClientI18n.Current == "zh" ? zh : ClientI18n.Tr(en);

    /// <summary>Switches the whole window to the saved language.</summary>
    private void ApplyLanguage()
    {
        ClientI18n.SetLanguage(_settings.Language);
        StartButton.Content = Txt("Start", "开始");
        StopButton.Content = Txt("Stop", "停止");
        TestSelectedButton.Content = Txt("Test selected", "测试所选");
        TestVisibleButton.Content = Txt("Test all visible", "测试全部");
        OpenPoolDashboardButton.Content = Txt("Pool dashboard", "矿池面板");
        TelegramAlertButton.Content = Txt("Telegram alerts", "Telegram 告警");
        CustomNodeButton.Content = Txt("Add…", "添加…");
        NavMiningButton.Content = Txt("Mining", "挖矿");
        NavPerformanceButton.Content = Txt("Performance", "性能");
        NavSettingsButton.Content = Txt("Settings", "设置");
        AutostartCheck.Content = Txt("Start with Windows", "开机启动");
        AutoMineCheck.Content = Txt("Start mining when Torvovo starts", "启动后自动挖矿");
        MinimizeToTrayCheck.Content = Txt("Minimize to tray", "最小化到托盘");
        SingleSilentCheck.Content = Txt("Netbar (silent background) mode", "网吧模式（后台静默）");
        AutoApplyUpdatesCheck.Content = Txt("Install updates automatically", "自动安装更新");
        ApplyFleetLanguage();
        ApplyDriverCrashLabels();
        ApplyF2PoolHintLanguage();
        ApplyThermalLabels();
        UpdateWalletLabelForPool();
        UpdateCompatibilityText();
        SyncBigMiningToggle();
        RefreshLanguageButton();
    }

    // ---- log

    private void AppendLog(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => AppendLog(message)));
            return;
        }
        var now = DateTime.Now;
        var line = $"[{now:HH:mm:ss}] {message.Trim()}";
        // The day's UI log under test-logs is what a fleet log upload collects.
        try
        {
            var dir = Path.Combine(_root, "test-logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, $"torvovo-ui-{now:yyyyMMdd}.log"), line + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        ReportLoggedFault(message);
        // LineCount is -1 until the box has a layout (hidden or background), so the text's lines are counted.
        if (LogBox.Text.AsSpan().Count('\n') >= MaxLogLines)
            LogBox.Text = LogBox.Text[(LogBox.Text.IndexOf('\n', LogBox.Text.Length / 2) + 1)..];
        LogBox.AppendText((LogBox.Text.Length > 0 ? Environment.NewLine : "") + line);
        LogBox.ScrollToEnd();
    }

    /// <summary>A line of miner output shown in the log (kernel faults go through HandleKfTransition).</summary>
    private void Log(string? line, bool isError)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        CaptureFaultProcessOutput(line, isError);
        // The mining component's short-connection event is a fault report, not a log line.
        if (TryReadShortMiningFault(line, out var shortFault)) { ReportShortMiningFault(shortFault); return; }
        AppendLog(line);
    }

    private string FailUi(string en, string zh, Exception error) =>
        Txt(en + ": " + error.Message, zh + "：" + error.Message);

    // ---- settings

    internal static string ClientRootDir() => ClientSettingsPaths.ClientRootDir();
    internal static string SettingsPath() =>
        Path.Combine(ClientProfile.RoamingData, "Torvovo", "settings.json");
    internal static string LocalSettingsPath() => ClientSettingsPaths.LocalSettingsPath();
    internal static string ResolveLauncherPath() => ClientSettingsPaths.ResolveLauncherPath();

    private void LoadSettings()
    {
        _settings = SettingsAuthority.Load(SettingsPath(), LocalSettingsPath());
        foreach (var (coin, wallet) in _settings.WalletByCoin)
            _walletByCoin[coin] = wallet;
    }

    /// <summary>Writes the settings through the authority rules; a failed write throws.</summary>
    private bool SaveSettings(Settings candidate)
    {
        if (IsControlHostUi)
        {
            if (!(_residentSettingsSink ?? SaveResidentSettings)(candidate))
                throw new IOException(Txt("Settings could not be saved.", "设置无法保存。"));
            _settings = candidate;
            return true;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath())!);
        Directory.CreateDirectory(Path.GetDirectoryName(LocalSettingsPath())!);
        var synchronized = PersistAuthoritativeSettings(candidate, SettingsPath(), LocalSettingsPath());
        _settings = candidate;
        ReportSettingsBackupPending(synchronized);
        return true;
    }

    /// <summary>Saves settings whose loss only costs a later retry; a failure is logged.</summary>
    private bool TrySaveOptionalSettings()
    {
        try
        {
            SaveSettings(_settings);
            return true;
        }
        catch (Exception ex)
        {
            AppendLog(FailUi("Settings could not be saved", "设置无法保存", ex));
            return false;
        }
    }

    /// <summary>
    /// Reads the controls into a copy of the current settings and saves it. With restartMining a
    /// running direct miner is restarted so the new choice takes effect.
    /// </summary>
    private void SaveSettingsFromUi(bool restartMining = false, bool showChanges = true)
    {
        if (_loading) return;
        var candidate = ReadSettingsFromUi();
        var changed = JsonSerializer.Serialize(candidate) != JsonSerializer.Serialize(_settings);
        var autostartChanged = ShouldApplyAutostart(candidate) != ShouldApplyAutostart(_settings);
        try
        {
            SaveSettings(candidate);
        }
        catch (Exception ex)
        {
            if (IsControlHostUi) _residentMiningSettingsRejected = true;
            AppendLog(FailUi("Settings could not be saved", "设置无法保存", ex));
            return;
        }
        if (IsControlHostUi) _residentMiningSettingsRejected = false;
        if (autostartChanged) ApplyAutostartSetting(candidate);
        if (changed && showChanges) SettingsHintText.Text = Txt("Settings saved.", "设置已保存。");
        if (changed && restartMining && !IsControlHostUi && _isMining && IsMinerProcessRunning())
        {
            AppendLog(Txt("Settings changed; restarting mining.", "设置已更改，正在重启挖矿。"));
            StopMinerProcess();
            StartMining(MiningStartSource.LocalButton);
        }
    }

    /// <summary>
    /// A changed "Start with Windows": under the control host the host syncs its Run entry once the
    /// save is through; standalone the window writes the entry as the fleet's autostart does.
    /// </summary>
    private async void ApplyAutostartSetting(Settings saved)
    {
        if (IsControlHostUi) { await ApplyResidentStartupSettingsAsync(); return; }
        try
        {
            if (await new FleetActions(this).SetAutostartAsync(ShouldApplyAutostart(saved)) is { } fault)
                throw new InvalidOperationException(fault);
        }
        catch (Exception ex) { AppendLog(FailUi("Start with Windows", "开机启动", ex)); }
    }

    private Settings ReadSettingsFromUi()
    {
        var s = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(_settings)) ?? Settings.Default();
        s.TemplateAuthority = _settings.TemplateAuthority;
        var coin = CurrentSelectedCoin();
        var profile = CurrentProfileForSave();
        s.Profile = string.IsNullOrWhiteSpace(profile) ? _settings.Profile : profile;
        s.UiFamily = ComboValue(PoolFamilyBox, _settings.UiFamily);
        s.UiNode = ComboValue(PoolBox, "");
        s.DirectNodeProfile = s.UiNode;
        s.MinerSoftware = CurrentMinerSoftwareForSave(s.Profile);
        var miner = CurrentKernelMiner();
        if (!string.IsNullOrWhiteSpace(miner) && SrbVersionPanel.Visibility == Visibility.Visible)
            s.KernelVersions[miner] = SelectedKernelVersionFor(miner);
        var transport = ComboValue(TransportBox, "direct");
        s.DirectTls = transport == "direct-tls";
        s.Transport = transport == "direct-tls" ? "direct" : transport;
        s.DirectProxyAddr = ProxyBox.Text.Trim();
        s.Wallet = WalletBox.Text.Trim();
        if (!string.IsNullOrWhiteSpace(coin))
        {
            _walletByCoin[coin] = s.Wallet;
            s.WalletByCoin = new Dictionary<string, string>(_walletByCoin, StringComparer.OrdinalIgnoreCase);
        }
        s.Worker = WorkerBox.Text.Trim();
        s.WorkerPrefixEnabled = WorkerPrefixCheck.IsChecked == true;
        s.WorkerRandomEnabled = WorkerRandomCheck.IsChecked == true;
        s.AutoStart = AutostartCheck.IsChecked == true;
        s.AutoMine = AutoMineCheck.IsChecked == true;
        s.MinimizeToTray = MinimizeToTrayCheck.IsChecked == true;
        s.SingleBackgroundSilent = SingleSilentCheck.IsChecked == true;
        s.AutoApplyUpdates = AutoApplyUpdatesCheck.IsChecked == true;
        s.AutoRebootOnDriverCrash = AutoRebootOnDriverCrashCheck.IsChecked == true;
        s.NetbarSmartWatchInput = NetbarSmartWatchInputCheck.IsChecked == true;
        s.NetbarMode = NetbarAvoidRadio.IsChecked == true ? NetbarPolicy.ModeToString(NetbarMode.Avoid)
            : NetbarSmartRadio.IsChecked == true ? NetbarPolicy.ModeToString(NetbarMode.Smart)
            : NetbarFullRadio.IsChecked == true ? NetbarPolicy.ModeToString(NetbarMode.Full)
            : NetbarManualRadio.IsChecked == true ? NetbarPolicy.ModeToString(NetbarMode.Manual) : _settings.NetbarMode;
        ReadPerformanceSettingsFromUi(s);
        s.Language = _settings.Language;
        s.LanguageUserChosen = _settings.LanguageUserChosen;
        s.LanguageSchema = _settings.LanguageSchema;
        return s;
    }

    /// <summary>Fills the controls from _settings without firing saves.</summary>
    private void ApplySettingsToUi()
    {
        var wasLoading = _loading;
        _loading = true;
        try
        {
            SelectComboText(TransportBox, MiningNetworkSettings.UiMode(_settings));
            ProxyBox.Text = _settings.DirectProxyAddr ?? "";
            var coin = CurrentSelectedCoin();
            WalletBox.Text = !string.IsNullOrWhiteSpace(coin) && _settings.WalletByCoin.TryGetValue(coin, out var w)
                && !string.IsNullOrWhiteSpace(w) ? w : _settings.Wallet ?? "";
            WorkerBox.Text = _settings.Worker ?? "";
            WorkerPrefixCheck.IsChecked = _settings.WorkerPrefixEnabled;
            WorkerRandomCheck.IsChecked = _settings.WorkerRandomEnabled;
            AutostartCheck.IsChecked = _settings.AutoStart;
            AutoMineCheck.IsChecked = _settings.AutoMine;
            MinimizeToTrayCheck.IsChecked = _settings.MinimizeToTray;
            SingleSilentCheck.IsChecked = _settings.SingleBackgroundSilent;
            AutoApplyUpdatesCheck.IsChecked = _settings.AutoApplyUpdates;
            AutoRebootOnDriverCrashCheck.IsChecked = _settings.AutoRebootOnDriverCrash;
            LoadNetbarUi();
            UpdateNetbarUpdateUi();
            UseCustomKernelCheck.IsChecked = _settings.CustomKernelEnabled.GetValueOrDefault(CurrentKernelMiner());
            ApplyPerformanceSettingsToUi();
        }
        finally
        {
            _loading = wasLoading;
        }
    }

    /// <summary>Netbar clients do not update by themselves: the master image is updated instead.</summary>
    private void UpdateNetbarUpdateUi()
    {
        AutoApplyUpdatesCheck.IsEnabled = !_settings.SingleBackgroundSilent;
        AutoApplyUpdatesCheck.ToolTip = _settings.SingleBackgroundSilent ? NetbarUpdateGuidance() : null;
    }

    /// <summary>The netbar mode and its input watch from the settings.</summary>
    private void LoadNetbarUi()
    {
        var wasLoading = _loading;
        _loading = true;
        try
        {
            var mode = NetbarPolicy.ParseMode(_settings.NetbarMode);
            NetbarAvoidRadio.IsChecked = mode == NetbarMode.Avoid;
            NetbarSmartRadio.IsChecked = mode == NetbarMode.Smart;
            NetbarFullRadio.IsChecked = mode == NetbarMode.Full;
            NetbarManualRadio.IsChecked = mode == NetbarMode.Manual;
            NetbarSmartWatchInputCheck.IsChecked = _settings.NetbarSmartWatchInput;
        }
        finally
        {
            _loading = wasLoading;
        }
    }

    /// <summary>Any edit of a plain setting is saved shortly after the last change.</summary>
    private void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading || _updatingChoices) return;
        if (ReferenceEquals(sender, WalletBox)) UpdateWalletBoxValidity();
        NoteDriverCrashPrerequisiteChanged(sender);
        if (ReferenceEquals(sender, SingleSilentCheck) && !_applyingSilentPrerequisites
            && SingleSilentCheck.IsChecked == true && !ApplySilentModePrerequisites())
            return;
        UpdateCompatibilityText();
        UpdateRunButtonsForCompatibility();
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    // ---- combos and small helpers

    /// <summary>Selects the item whose Tag, or else whose text, matches value (ignoring case).</summary>
    private void SelectComboText(ComboBox combo, string? value)
    {
        if (combo == null) return;
        value ??= "";
        foreach (var item in combo.Items)
        {
            var key = item is ComboBoxItem ci ? ci.Tag?.ToString() ?? ci.Content?.ToString() : item?.ToString();
            var text = item is ComboBoxItem c2 ? c2.Content?.ToString() : item?.ToString();
            if (string.Equals(key, value, StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
        combo.SelectedIndex = combo.Items.Count > 0 && !combo.IsEditable ? -1 : combo.SelectedIndex;
        if (combo.IsEditable) combo.Text = value;
    }

    private static void OpenExternalUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private void OpenPoolDashboard_Click(object sender, RoutedEventArgs e) => OpenExternalUrl(BuildPoolDashboardUrl());

    private string ResolveToolPath(string name) => ResidentToolPathResolver.Resolve(
        IsControlHostUi, name, _controlHost, () => ToolEnv.ResolveToolPath(_root, name),
        error => RecordClientFault("ui-tools", "tool_path_unavailable", error.GetType().Name));

    private void DisableProxyForChildProcess(ProcessStartInfo psi) => ToolEnv.DisableProxyForChildProcess(psi, _settings);

    private static void TakeAndDisposeJob(ref JobObjectGuard? job)
    {
        var taken = Interlocked.Exchange(ref job, null);
        taken?.Dispose();
    }

    // ---- pages

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string mode }) ShowMode(mode);
    }

    private void ShowMode(string mode)
    {
        _activeMode = mode;
        MiningPage.Visibility = mode == "mining" ? Visibility.Visible : Visibility.Collapsed;
        PerformancePage.Visibility = mode == "performance" ? Visibility.Visible : Visibility.Collapsed;
        FleetPage.Visibility = mode == "fleet" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = mode == "settings" ? Visibility.Visible : Visibility.Collapsed;
        Nav.SetIsActive(NavMiningButton, mode == "mining");
        Nav.SetIsActive(NavPerformanceButton, mode == "performance");
        Nav.SetIsActive(FleetButton, mode == "fleet");
        Nav.SetIsActive(NavSettingsButton, mode == "settings");
        if (mode == "fleet") FleetPollText.Text = _fleetPollStatus;
        if (mode == "performance" && _gpuTuningRows.Count == 0) _ = RefreshGpuTuningAsync();
    }

    private void BigMiningToggle_Click(object sender, RoutedEventArgs e)
    {
        // The toggle mirrors Start/Stop: a running miner is stopped, otherwise mining starts.
        if (StopButton.IsEnabled) Stop_Click(sender, e);
        else if (StartButton.IsEnabled) Start_Click(sender, e);
        SyncBigMiningToggle();
    }

    // ---- local backend

    private Task<bool> IsBackendOnlineAsync() => _backend.IsOnlineAsync();

    /// <summary>Starts the local service when it is not online; one launch at a time.</summary>
    private async Task<bool> EnsureBackendReadyAsync()
    {
        await _backendLaunchGate.WaitAsync();
        try { return await EnsureBackendReadyCoreAsync(); }
        finally { _backendLaunchGate.Release(); }
    }

    private async Task<bool> EnsureBackendReadyCoreAsync()
    {
        _backendUserProxyAtLaunch = MiningNetworkSettings.EffectiveProxy(_settings);
        var ready = await _backend.EnsureReadyAsync();
        // The server this client launched, so a later relaunch can end it.
        _serverProcess = TrustedBackendProcess.Current()?.Process ?? _serverProcess;
        _deviceSignRelaunch.NoteBackendLaunched(OwnedBackendPid());
        return ready;
    }

    private async Task<T?> GetJsonAsync<T>(string pathAndQuery)
    {
        // The backend answers null for any failure; here that is an error (TryGetJsonAsync gives null).
        var text = await _backend.GetJsonAsync(pathAndQuery)
            ?? throw new HttpRequestException("local service gave no answer for " + pathAndQuery);
        return JsonSerializer.Deserialize<T>(text, _json);
    }

    private async Task<T?> TryGetJsonAsync<T>(string pathAndQuery)
    {
        try { return await GetJsonAsync<T>(pathAndQuery); }
        catch { return default; }
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>
    /// The last keyboard/mouse input: whether it could be read, its tick stamp and the idle time
    /// since. The stamp travels with a local start so the host can tell a click on this machine.
    /// </summary>
    private static (bool Ok, uint Stamp, TimeSpan Idle) ReadUserInput()
    {
        var info = new LastInputInfo { CbSize = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!OperatingSystem.IsWindows() || !GetLastInputInfo(ref info)) return (false, 0, TimeSpan.Zero);
        var idleMs = unchecked((uint)Environment.TickCount - info.DwTime);
        return (true, info.DwTime, TimeSpan.FromMilliseconds(idleMs));
    }

    private static TimeSpan GetUserIdleTime() => ReadUserInput().Idle;
}
