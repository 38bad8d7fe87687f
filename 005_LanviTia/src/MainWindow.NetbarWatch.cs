using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Torvovo.Control;

namespace LanviTia;

public partial class MainWindow
{
    /// <summary>The games to avoid and the 3D load that yields, from the saved netbar settings.</summary>
    private NetbarPolicySettings BuildNetbarPolicySettings() => NetbarPolicySettings.FromSettings(_settings);

    /// <summary>Netbar mode changed GPU power and its defaults are not yet restored.</summary>
    private bool NetbarHardwareResetPending => _netbarPowerTargets.HasTargets;

    /// <summary>The netbar stop set is closed: every owned miner and game process has exited (none tracked: no miner runs).</summary>
    private bool ConfirmNetbarMiningSetExited()
    {
        var set = _netbarStopSet;
        return set is null ? !IsMinerProcessRunning() : set.ConfirmExited();
    }

    /// <summary>The netbar setup guide (three steps, the four modes and the avoid list).</summary>
    private void NetbarGuide_Click(object sender, RoutedEventArgs e) =>
        ShowNotice(Txt("Netbar mode", "网吧模式"), BuildNetbarGuideText());

    private DispatcherTimer? _netbarTimer;
    private bool _netbarTickBusy;
    private long _netbarClearSinceMs;

    /// <summary>
    /// The standalone netbar watch (under the control host the host's netbar service yields and the
    /// window follows its state). Every 5 s in avoid and smart mode: a customer seen on two checks
    /// in a row (_netbarYieldTicks, reset when the netbar settings change) yields mining; it
    /// resumes after a clear minute (smart: the saved idle minutes), as the host does.
    /// </summary>
    private void InitNetbarWatch()
    {
        _netbarTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _netbarTimer.Tick += async (_, _) =>
        {
            if (_netbarTickBusy) return;
            _netbarTickBusy = true;
            try { await NetbarWatchTickAsync(); }
            catch (Exception ex) { AppendLog(FailUi("Netbar watch failed", "网吧模式检测出错", ex)); }
            finally { _netbarTickBusy = false; }
        };
        _netbarTimer.Start();
    }

    private async Task NetbarWatchTickAsync()
    {
        if (IsControlHostUi || _allowExit || _silentPauseInProgress) return;
        var mode = NetbarPolicy.ParseMode(_settings.NetbarMode);
        var watching = IsSingleSilentModeEnabled() && mode is NetbarMode.Avoid or NetbarMode.Smart;
        if (!_silentPausedByActivity)
        {
            if (!watching || !IsMinerProcessRunning() || _userRequestedStop) { _netbarYieldTicks = 0; return; }
            var (busy, whyEn, whyZh) = await NetbarCustomerPresentAsync(mode);
            _netbarYieldTicks = busy ? _netbarYieldTicks + 1 : 0;
            if (_netbarYieldTicks >= 2 && IsMinerProcessRunning() && !_userRequestedStop && !_allowExit)
                await YieldMiningForNetbarAsync(whyEn, whyZh);
            return;
        }
        // A stop or start by anyone else replaces the pause.
        if (_userRequestedStop || IsMinerProcessRunning() || _startingMining) { _silentPausedByActivity = false; return; }
        var stillBusy = watching && (await NetbarCustomerPresentAsync(mode)).Busy;
        var now = Environment.TickCount64;
        if (stillBusy) { _netbarClearSinceMs = 0; return; }
        if (_netbarClearSinceMs == 0) _netbarClearSinceMs = now;
        var idle = mode == NetbarMode.Smart ? TimeSpan.FromMinutes(Math.Max(1, _settings.SilentIdleResumeMinutes)) : TimeSpan.FromMinutes(1);
        if (watching && now - _netbarClearSinceMs < idle.TotalMilliseconds) return;
        _silentPausedByActivity = false;
        _netbarYieldTicks = 0;
        _netbarClearSinceMs = 0;
        SetMiningState(false);
        if (!_settings.ExpectedMining) return;
        AppendLog(Txt("Nobody is using the PC; mining resumes.", "电脑没人用了,恢复挖矿。"));
        await StartMiningSafelyAsync(true, MiningStartSource.Background);
    }

    /// <summary>A customer on the PC: a listed program runs; in smart mode also recent input (when watched) or another program's 3D load over the line.</summary>
    private async Task<(bool Busy, string WhyEn, string WhyZh)> NetbarCustomerPresentAsync(NetbarMode mode)
    {
        var policy = BuildNetbarPolicySettings();
        if (await Task.Run(() => IsAnyProcessRunning(policy.AvoidExeLower)))
            return (true, "a listed program is running", "避让名单中的程序正在运行");
        if (mode != NetbarMode.Smart) return (false, "", "");
        if (_settings.NetbarSmartWatchInput && GetUserIdleTime().TotalSeconds < 60)
            return (true, "keyboard/mouse in use", "键盘鼠标有人在用");
        var exclude = new HashSet<int> { Environment.ProcessId };
        try { if (_minerProcess is { HasExited: false } miner) exclude.Add(miner.Id); } catch { }
        _dcGpuReader ??= new GpuUsageReader();
        var reader = _dcGpuReader;
        var usage = await Task.Run(() => reader.Sample(exclude));
        return usage.Readable && usage.Max3d > policy.D3dYieldPercent
            ? (true, $"another program's 3D load {usage.Max3d:0}%", $"其他程序 3D 占用 {usage.Max3d:0}%")
            : (false, "", "");
    }

    /// <summary>Stops the miner without counting as the user's stop, then ends this install's miner processes that outlived it.</summary>
    private async Task YieldMiningForNetbarAsync(string whyEn, string whyZh)
    {
        var observed = _minerProcess;
        var wanted = _dcUserWantsMining;
        _silentPauseInProgress = true;
        _silentPausedByActivity = true;
        _netbarClearSinceMs = 0;
        AppendLog(Txt("Someone is using the PC (" + whyEn + "); mining yields the GPU.", "电脑有人在用(" + whyZh + "),挖矿让出显卡。"));
        try
        {
            StopMining();
            _userRequestedStop = false;
            _dcUserWantsMining = wanted;
            var pause = new NetbarPause { Owner = this, Generation = _miningReconnectGeneration, Observed = observed };
            pause.StopSet = _netbarStopSet = new NetbarOwnedProcessSet(_root, ProjectMinerProcessNames(true), pause.IsProtectedPid);
            await Task.Run(() =>
            {
                pause.StopSet.Refresh();
                pause.KillYielded(observed);
            });
            for (var i = 0; i < 10 && pause.StopSetCurrent() && !await Task.Run(pause.MiningExited); i++)
                await Task.Delay(500);
            if (ReferenceEquals(_netbarStopSet, pause.StopSet)) _netbarStopSet = null;
            pause.StopSet.Dispose();
        }
        catch (Exception ex) { AppendLog(FailUi("Netbar mode pause failed", "网吧模式暂停失败", ex)); }
        finally
        {
            _silentPauseInProgress = false;
            SetMiningState(false);
        }
    }

    /// <summary>The reboot reason when the miner itself reported a hung GPU.</summary>
    private static (string En, string Zh) KernelGpuFaultReason =>
        ("The miner reported that a GPU stopped responding (hung), and restarting the miner did not help.",
         "挖矿内核报告显卡已停止响应(卡死),重启挖矿内核后仍未恢复。");

    /// <summary>Dialogs of the netbar screens (and the small dialogs that share them) in the app's colours.</summary>
    private static class NetbarAvoidEditor
    {
        internal static void ApplyAppTheme(Window window)
        {
            var resources = Application.Current?.Resources;
            if (resources is null) return;
            if (resources["BgSecondary"] is Brush background) window.Background = background;
            if (resources["TextPrimary"] is Brush foreground) window.Foreground = foreground;
            window.Resources.MergedDictionaries.Add(resources);
        }
    }
}
