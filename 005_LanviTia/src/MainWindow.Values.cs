using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace LanviTia;

/// <summary>Named values and one-line readers the MainWindow files share.</summary>
public partial class MainWindow
{
    internal const string ManualPowerModeOneClick = "oneclick";
    internal const string ManualPowerModePerGpu = "pergpu";
    // One uploaded fault part, and the most process output a fault report keeps from the run's
    // start; with the limit marker and the last 25 lines it still fits in one part.
    private const int FaultPartSize = 32 * 1024;
    private const int MaxFaultOutputBytes = 16 * 1024;
    private const string NoLocalDeviceIdMarker = "no_local_device_id";
    private static readonly TimeSpan ThermalTickInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan OcStopWaitLimit = TimeSpan.FromSeconds(15);
    private static readonly Random FleetJitter = new();
    private static readonly Regex AuthEmailRe = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex AuthUsernameRe = new(@"^[A-Za-z0-9_]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A number typed in a box, read with the invariant culture; null when blank or not a number.</summary>
    private static double? Num(TextBox? box) =>
        double.TryParse(box?.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>An offset with its sign: 50 gives "+50", -50 gives "-50", 0 gives "0".</summary>
    private static string Signed(int value) =>
        value > 0 ? "+" + value.ToString(CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);

    private bool IsPerGpuPowerMode() =>
        ManualPerGpuRadio?.IsChecked == true || _settings.ManualPowerMode == ManualPowerModePerGpu;

    private bool OcMasterOn() => EnableOverclockToggle?.IsChecked == true;

    private bool OcAdvancedOn() => OcMasterOn() && OcAdvancedToggle?.IsChecked == true;

    private string CurrentPoolFamilyForWallet() =>
        ComboValue(PoolFamilyBox, PoolFamilyForProfile(CurrentProfileForSave()));

    /// <summary>Folders searched for the core tools, in the order ToolEnv.ResolveToolPath tries them.</summary>
    private IReadOnlyList<string> ToolSearchDirs() =>
    [
        Path.Combine(AppContext.BaseDirectory, "tools"),
        Path.Combine(AppContext.BaseDirectory, "bin"),
        AppContext.BaseDirectory,
        Path.Combine(_root, "tools"),
        Path.Combine(_root, "bin"),
        _root,
    ];
}
