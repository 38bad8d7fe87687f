using System.Windows;
using System.Windows.Media;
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
