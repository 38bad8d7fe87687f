namespace Torvovo.Control;

/// <summary>
/// Applies the machine settings the host owns (autostart, power plan). ControlApplication creates
/// it; its behaviour is written with the application.
/// </summary>
public sealed class HostSystemSettingsService
{
}
