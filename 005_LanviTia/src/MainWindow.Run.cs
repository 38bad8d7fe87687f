using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Torvovo.Control;

namespace LanviTia;

/// <summary>
/// Start and stop of mining. Under the control host the host runs the miner (mining.start /
/// mining.stop); otherwise the window launches obvitor-wrapper.exe itself and restarts it after
/// a transient failure.
/// </summary>
public partial class MainWindow
{
    private int _reconnectAttempts;
    private int _reconnectFaults;
    private long? _restSinceMs;

    /// <summary>Keeps the input stamp of a local click for the start that follows it.</summary>
    private void ArmManualMiningStart(MiningStartSource source, uint? localClickStamp)
    {
        _manualStartClickStamp = source == MiningStartSource.LocalButton ? localClickStamp : null;
        _userRequestedStop = false;
        _reconnectAttempts = 0;
        _reconnectFaults = 0;
    }

    private bool StartCancelledByStopRequest() => _userRequestedStop || _allowExit;

    private void NoteRestMiningStart(bool isAutoReconnect) =>
        _restSinceMs = RestPolicy.SinceOnMiningStart(isAutoReconnect, _restSinceMs, Environment.TickCount64);

    private async Task StartMiningInternalAsync(bool isAutoReconnect, MiningStartSource source, string? expectedCloudOcPolicyKey)
    {
        _activeMiningStartGeneration = _miningReconnectGeneration;
        if (IsControlHostUi)
        {
            var stamp = _manualStartClickStamp;
            _manualStartClickStamp = null;
            await StartResidentMiningAsync(source, stamp);
            return;
        }
        _userRequestedStop = false;
        var profile = CurrentProfileForSave();
        var validation = ValidateCurrentMiningConfiguration();
        if (!validation.IsValid)
            throw new InvalidOperationException((IsZh ? validation.Chinese : validation.English));
        if (!ValidatePoolMinerSelection(profile, ComboValue(MinerBox, "auto"), out var miner, out var selectionError))
            throw new InvalidOperationException(selectionError);
        var wrapper = ResolveToolPath("obvitor-wrapper.exe");
        if (!File.Exists(wrapper))
            throw new FileNotFoundException(Txt("Core component not found: ", "找不到核心组件：") + wrapper);
        if (!ResolveExternalMinerConflictsBeforeStart(showDialog: source == MiningStartSource.LocalButton))
            return;
        StopIdleHeartbeat();
        if (!await EnsureBackendReadyAsync())
        {
            ReportLocalStartupServiceUnavailable();
            throw new InvalidOperationException(Txt("The local mining service did not start.", "本地挖矿服务未能启动。"));
        }
        if (_activeMiningStartGeneration != _miningReconnectGeneration || StartCancelledByStopRequest()) return;

        var settings = ReadSettingsFromUi();
        var (manifestDefault, versions) = LoadKernelVersions(miner);
        var allowed = MiningConfigurationValidator.AllowedKernelVersions(CurrentSelectedCoin(), miner) ?? Array.Empty<string>();
        var kernelArgs = BuildLaunchKernelVersionArgs(SelectedKernelVersionFor(miner), manifestDefault,
            MiningConfigurationValidator.DefaultKernelVersion(CurrentSelectedCoin(), miner), allowed, versions);
        var transport = MiningNetworkSettings.NormalizeTransport(settings.Transport);
        IReadOnlyList<string> nodeArgs = Array.Empty<string>();
        if (transport == "direct")
        {
            try { nodeArgs = DirectNodeLaunchArguments(profile, settings.DirectNodeProfile ?? ""); }
            catch (DirectNodeConfigurationException error)
            {
                BlockInvalidDirectNodeConfiguration(error);
                return;
            }
        }
        var plan = new ApprovedMiningLaunchSnapshot(
            _root, BackendBase + "/v1/policy", profile, miner, transport, ComposeWorkerName(),
            NormalizeDeviceSetting(settings.Devices), settings.DirectTls, PoolFamilyForProfile(profile),
            IsZh ? "zh" : "en", kernelArgs, nodeArgs, Array.Empty<string>(),
            LanShare.NetbarArgs(settings.SingleBackgroundSilent));
        var psi = new ProcessStartInfo
        {
            FileName = wrapper,
            WorkingDirectory = _root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
        };
        foreach (var arg in MiningLaunchPlanBuilder.Build(settings, plan)) psi.ArgumentList.Add(arg);
        DisableProxyForChildProcess(psi);
        DirectNodeLaunchLimits.ValidateCommandLine(psi.FileName, psi.ArgumentList);
        var capabilities = await WrapperCapabilities.ReadAsync(wrapper);
        if (_activeMiningStartGeneration != _miningReconnectGeneration || StartCancelledByStopRequest()) return;
        TrustedBackendProcess.ConfigureWrapper(psi, capabilities.CoreBackendStdin);
        await PrepareOcForMiningStartAsync(isAutoReconnect, expectedCloudOcPolicyKey);
        if (_activeMiningStartGeneration != _miningReconnectGeneration || StartCancelledByStopRequest()) return;

        var process = new Process { StartInfo = psi, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, ev) => { if (ev.Data != null) DispatchCurrentMinerOutput(process, ev.Data, false); };
        process.ErrorDataReceived += (_, ev) => { if (ev.Data != null) DispatchCurrentMinerOutput(process, ev.Data, true); };
        process.Exited += (_, _) => Dispatcher.BeginInvoke(new Action(() => OnMinerExited(process)));
        _wrapperRawTail.Clear();
        ResetFaultProcessOutput();
        process.Start();
        TrustedBackendProcess.AttachWrapper(process, capabilities.CoreBackendStdin);
        try
        {
            var job = new JobObjectGuard();
            job.AssignProcess(process);
            _miningJob = job;
        }
        catch { }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _minerProcess = process;
        _residency = new MinerResidencyMonitor(process);
        _isMining = true;
        _sessionKeepProfile = profile;
        _sessionMiner = miner;
        _sessionCoin = CurrentSelectedCoin();
        _miningStartedUtc = DateTime.UtcNow;
        NoteGuardProcessStarted();
        ClearLocalMiningError();
        ClearExpectedMiningRestoreFuse();
        _uptimeTimer.Start();
        AppendLog(Txt($"Mining started: {_sessionCoin} · {PoolFamilyForProfile(profile)} · {FriendlyMinerName(miner)}.",
            $"已开始挖矿：{_sessionCoin} · {PoolFamilyForProfile(profile)} · {FriendlyMinerName(miner)}。"));
        _ = ApplyOcAfterMiningStartAsync();
    }

    /// <summary>The miner ended: a wanted run is restarted after the policy's delay.</summary>
    private async void OnMinerExited(Process process)
    {
        if (!ReferenceEquals(process, _minerProcess)) return;
        // Exited is raised before the last redirected lines are read; a child can hold the pipes open.
        using (var drain = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
            try { await process.WaitForExitAsync(drain.Token); } catch (OperationCanceledException) { }
        if (!ReferenceEquals(process, _minerProcess)) return;
        int exitCode;
        try { exitCode = process.ExitCode; } catch { exitCode = -1; }
        _minerProcess = null;
        TakeAndDisposeJob(ref _miningJob);
        _isMining = false;
        _uptimeTimer.Stop();
        SetMiningState(false);
        if (_userRequestedStop || _allowExit || !_settings.ExpectedMining) return;
        WrapperExitWatch.AppendCrashNote(WrapperExitWatch.BuildCrashNote(exitCode, _wrapperRawTail, DateTimeOffset.Now));
        var kind = MiningNetworkRecoveryPolicy.ClassifyExit(_wrapperRawTail);
        RecordClientFault("mining", MiningNetworkRecoveryPolicy.ExitFaultCode(kind, exitCode), exitCode: exitCode, includeProcessOutput: true);
        if (kind == MiningExitKind.PermanentFailure)
        {
            SetExpectedMining(false);
            AppendLog(Txt($"Mining stopped (exit code {exitCode}).", $"挖矿已停止（退出码 {exitCode}）。"));
            return;
        }
        var decision = kind == MiningExitKind.MalformedStartupInput
            ? MiningReconnectPolicy.DecideMalformedStartup(_malformedStartupRetryCount)
            : MiningReconnectPolicy.Decide(_reconnectFaults, 3, false,
                kind == MiningExitKind.TransientNetwork, _reconnectAttempts++, Random.Shared.NextDouble());
        if (kind == MiningExitKind.MalformedStartupInput) _malformedStartupRetryCount = decision.FaultAttempts;
        else _reconnectFaults = decision.FaultAttempts;
        if (decision.Stop)
        {
            NoteDriverWatchKernelGaveUp();
            SetExpectedMining(false);
            AppendLog(Txt($"Mining stopped after repeated failures (exit code {exitCode}).",
                $"多次失败后已停止挖矿（退出码 {exitCode}）。"));
            return;
        }
        var generation = ++_miningReconnectGeneration;
        _restartPending = true;
        SetMiningState(false);
        AppendLog(Txt($"Mining exited (code {exitCode}); restarting in {decision.Delay.TotalSeconds:0} s.",
            $"挖矿程序已退出（代码 {exitCode}），{decision.Delay.TotalSeconds:0} 秒后重启。"));
        await Task.Delay(decision.Delay);
        if (!CanReconnectMining(generation)) { _restartPending = false; SetMiningState(false); return; }
        _restartPending = false;
        await StartMiningSafelyAsync(true, MiningStartSource.Background);
    }

    /// <summary>A start that failed on the network is retried later instead of failing for good.</summary>
    private bool TryScheduleNetworkStartupRecovery(Exception error)
    {
        if (IsControlHostUi || !_settings.ExpectedMining || !MiningNetworkRecoveryPolicy.IsTransientFailure(error)) return false;
        var decision = MiningReconnectPolicy.Decide(_reconnectFaults, 3, false, true, _reconnectAttempts++, Random.Shared.NextDouble());
        var generation = ++_miningReconnectGeneration;
        _startingMining = false;
        _restartPending = true;
        SetMiningState(false);
        AppendLog(Txt($"Network not ready ({error.Message}); retrying in {decision.Delay.TotalSeconds:0} s.",
            $"网络暂不可用（{error.Message}），{decision.Delay.TotalSeconds:0} 秒后重试。"));
        _ = Task.Delay(decision.Delay).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(async () =>
        {
            if (!CanReconnectMining(generation)) { _restartPending = false; SetMiningState(false); return; }
            _restartPending = false;
            await StartMiningSafelyAsync(true, MiningStartSource.Background);
        })));
        return true;
    }

    private void CancelMiningReconnect(bool announce)
    {
        var pending = _restartPending;
        _miningReconnectGeneration++;
        _restartPending = false;
        _reconnectAttempts = 0;
        if (announce && pending) AppendLog(Txt("Pending mining restart cancelled.", "已取消待进行的挖矿重启。"));
    }

    /// <summary>Stops mining: through the host under the control host, else the own miner.</summary>
    private void StopMining()
    {
        _userRequestedStop = true;
        NoteDriverWatchUserStop();
        if (IsControlHostUi)
        {
            _ = StopResidentMiningAsync();
            return;
        }
        CancelMiningReconnect(announce: true);
        CancelGuardRecovery();
        var wasRunning = IsMinerProcessRunning();
        StopMinerProcess();
        _isMining = false;
        if (wasRunning || _settings.CloudOcRecovery != null) _ocStopTask = StopOcForMiningAsync();
        _startingMining = false;
        _miningStartedUtc = null;
        _uptimeTimer.Stop();
        SetMiningState(false);
        if (wasRunning) AppendLog(Txt("Mining stopped.", "已停止挖矿。"));
    }

    private void StopMiningWithDiagnosis(string reason)
    {
        SetLocalMiningError(reason);
        AppendLog(reason);
        SetExpectedMining(false);
        StopMining();
    }

    private void StopMinerProcess()
    {
        var process = _minerProcess;
        _minerProcess = null;
        TakeAndDisposeJob(ref _miningJob);
        try { if (process is { HasExited: false }) process.Kill(true); } catch { }
        CleanupProjectMinerProcesses(false);
    }

    private bool IsMinerProcessRunning()
    {
        if (IsControlHostUi) return _residentState is { } state && !ResidentUiRuntime.MiningHasStopped(state.Runtime);
        try { return _minerProcess is { HasExited: false }; }
        catch { return false; }
    }

    /// <summary>
    /// The project's miner executables and the wrapper. The GPU tree activator has no known
    /// executable name in this version, so includeGpuTreeActivator adds none (open point).
    /// </summary>
    private static IEnumerable<string> ProjectMinerProcessNames(bool includeGpuTreeActivator) =>
        MinerMetadataCatalog.Active.AllProcessNames()
            .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n)
            .Append("obvitor-wrapper")
            .Distinct(StringComparer.OrdinalIgnoreCase);

    private bool IsUnderOwnRoot(Process process)
    {
        try { return ToolEnv.IsUnderRoot(_root, process.MainModule?.FileName ?? ""); }
        catch { return false; }
    }

    /// <summary>
    /// Ends leftover miner processes started from this install (never others'); includeWrapper
    /// also ends the wrapper itself.
    /// </summary>
    private void CleanupProjectMinerProcesses(bool includeWrapper)
    {
        foreach (var name in ProjectMinerProcessNames(false))
        {
            if (!includeWrapper && name == "obvitor-wrapper") continue;
            foreach (var p in Process.GetProcessesByName(name))
            {
                try
                {
                    if (!IsOwnedRootAlive(p.Id) && IsUnderOwnRoot(p)) p.Kill(true);
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
    }

    /// <summary>
    /// A miner of this project already running from another folder would fight for the GPU; it
    /// blocks the start, and with showDialog the user may end it.
    /// </summary>
    private bool ResolveExternalMinerConflictsBeforeStart(bool showDialog)
    {
        var foreign = ProjectMinerProcessNames(false)
            .SelectMany(Process.GetProcessesByName)
            .Where(p => !IsOwnedRootAlive(p.Id) && !IsUnderOwnRoot(p))
            .ToList();
        if (foreign.Count == 0) return true;
        var names = string.Join(", ", foreign.Select(p => p.ProcessName).Distinct());
        if (showDialog && MessageBox.Show(this,
                Txt($"Another miner is running ({names}). End it and start mining?", $"另一个挖矿程序正在运行（{names}）。结束它并开始挖矿？"),
                "Torvovo", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            foreach (var p in foreign) { try { p.Kill(true); } catch { } }
            return true;
        }
        AppendLog(Txt($"Start cancelled: another miner is running ({names}).", $"已取消启动：另一个挖矿程序正在运行（{names}）。"));
        return false;
    }

    private bool IsRestingNow() => _residentState is { } s ? ResidentUiRuntime.FromHost(s).Resting : false;

    private bool IsSingleSilentModeEnabled() => _settings.SingleBackgroundSilent;

    private bool IsSilentPauseActive() => _silentPausedByActivity || _silentPauseInProgress;

    private ControlRuntimeFacts CurrentRuntimeFacts() => _residentState is { } state
        ? ResidentUiRuntime.FromHost(state)
        : new ControlRuntimeFacts(IsMinerProcessRunning(), _settings.ExpectedMining, _userRequestedStop, _allowExit,
            _startingMining, _restartPending, _silentPausedByActivity, false, IsRestingNow(), false);

    private string RuntimeToggleText(ControlRuntimeFacts facts, bool running) =>
        facts.Starting ? Txt("Starting…", "启动中…")
        : facts.Reconnecting ? Txt("Reconnecting…", "重连中…")
        : facts.Yielding ? Txt("Paused", "已让位")
        : running ? Txt("Mining · Stop", "挖矿中 · 停止") : Txt("Start mining", "开始挖矿");

    /// <summary>Buttons and locks follow the mining state.</summary>
    private void SetMiningState(bool mining)
    {
        if (IsControlHostUi)
        {
            ApplyResidentMiningPresentation();
            return;
        }
        var busy = mining || _startingMining || _restartPending || IsMinerProcessRunning();
        SettingsPanel.IsEnabled = !busy;
        StartButton.IsEnabled = !busy && !_isTesting;
        StopButton.IsEnabled = busy;
        TestSelectedButton.IsEnabled = !busy && !_isTesting;
        TestVisibleButton.IsEnabled = !busy && !_isTesting;
        foreach (var row in _gpuTuningRows) row.NotMining = !mining;
        if (!busy) UpdateRunButtonsForCompatibility();
        SyncBigMiningToggle();
        SyncRuntimeStatusPresentation();
        UpdateUptimeDisplay();
    }

    private void SetTestingState(bool testing)
    {
        _isTesting = testing;
        SetMiningState(_isMining);
        if (testing)
        {
            StartButton.IsEnabled = false;
            TestSelectedButton.IsEnabled = false;
            TestVisibleButton.IsEnabled = false;
        }
    }

    private void SetApiHealth(bool online)
    {
        ReadyBadge.Text = online ? Txt("Service ready", "服务就绪") : Txt("Service offline", "服务离线");
        ReadyBadge.Foreground = (System.Windows.Media.Brush)FindResource(online ? "AccentGreen" : "TextMuted");
    }

    private void SyncRuntimeStatusPresentation()
    {
        var facts = CurrentRuntimeFacts();
        var text = facts.Starting ? Txt("Starting…", "启动中…")
            : facts.Reconnecting ? Txt("Reconnecting…", "重连中…")
            : facts.Yielding ? Txt("Yielding to the customer", "已为客户让位")
            : facts.Resting ? Txt("Resting", "休息中")
            : facts.Mining ? Txt("Mining", "挖矿中")
            : !string.IsNullOrWhiteSpace(_localMiningError) ? _localMiningError
            : Txt("Idle", "空闲");
        Title = "Torvovo · " + text;
    }

    private void UpdateUptimeDisplay()
    {
        if (_miningStartedUtc is { } started && _isMining)
        {
            var up = DateTime.UtcNow - started;
            StopButton.ToolTip = Txt("Mining for ", "已挖矿 ") + $"{(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00}";
        }
        else StopButton.ToolTip = null;
    }
}
