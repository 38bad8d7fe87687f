namespace Torvovo.Control;

/// <summary>
/// Holds the operator notices the fleet sends for the customer's screen (HostOperatorNotice).
/// ControlApplication creates it; its behaviour is written with the application.
/// </summary>
public sealed class HostOperatorNoticeService
{
}
