/*
 * Runs a write only after the current-state check and recording succeed.
 */
using System;

namespace LanviTia;

internal static class HardwareWriteAttempt
{
    internal static T? Run<T>(Func<bool> current, Func<bool> remember, Func<T> write) =>
        current() && remember() ? write() : default;
}
