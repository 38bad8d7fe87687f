using System.Runtime.InteropServices;

namespace LanviTia;

/// <summary>
/// The foreground window's process and whether the window covers its whole monitor. Where there is
/// no foreground window (no desktop, or not Windows) the result is not Ok.
/// </summary>
internal static class ForegroundAppReader
{
    internal readonly record struct Result(bool Ok, int Pid, bool Fullscreen);

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public Rect Monitor; public Rect Work; public uint Flags; }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    private const uint MonitorDefaultToNearest = 2;

    internal static Result Read()
    {
        if (!OperatingSystem.IsWindows()) return default;
        IntPtr window = GetForegroundWindow();
        if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out uint pid) == 0 || pid == 0) return default;
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        IntPtr monitor = MonitorFromWindow(window, MonitorDefaultToNearest);
        // The desktop itself covers the monitor but is nobody's fullscreen app.
        if (window == GetShellWindow() || !GetWindowRect(window, out Rect rect) || monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
            return new(true, (int)pid, false);
        bool fullscreen = rect.Left <= info.Monitor.Left && rect.Top <= info.Monitor.Top
            && rect.Right >= info.Monitor.Right && rect.Bottom >= info.Monitor.Bottom;
        return new(true, (int)pid, fullscreen);
    }
}
