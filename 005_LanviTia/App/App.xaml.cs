using System.Windows;

namespace LanviTia;

/// <summary>
/// The desktop client. It opens the main window; the window decides whether it shows itself
/// (netbar silent mode starts in the background) and ends the application when it closes.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        MainWindow = new MainWindow();
    }
}
