/*
 * Calls write only if current() and then remember() succeed; otherwise returns default.
 */
namespace LanviTia;

internal static class HardwareWriteAttempt
{
    internal static T? Run<T>(Func<bool> current, Func<bool> remember, Func<T?> write) => current() && remember() ? write() : default;
}
