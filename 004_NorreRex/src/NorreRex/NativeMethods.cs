using System.Runtime.InteropServices;

namespace NorreRex;

/// <summary>
/// kernel32 image-name query, the fallback when Process.MainModule cannot be read. Off Windows
/// kernel32 is absent, so OpenProcess yields no handle and the process counts as unreadable.
/// </summary>
internal static class NativeMethods
{
    internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    internal static IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId) =>
        OperatingSystem.IsWindows() ? OpenProcessNative(desiredAccess, inheritHandle, processId) : IntPtr.Zero;

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern IntPtr OpenProcessNative(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern bool QueryFullProcessImageName(IntPtr process, int flags, [Out] char[] exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);
}
