/*
 * Locates the working root and tool files, prepares a child process's proxy environment from saved
 * network settings, and checks whether a path lies under the root or the program directory.
 * VerifiedBackendFile keeps a FileStream open and closes it on Dispose unless Transferred has been
 * set. Once Transferred is set, closing is left to whoever took Pin.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LanviTia;

/// <summary>持有已校验后端文件的句柄；未移交时随 Dispose 释放。</summary>
internal sealed class VerifiedBackendFile : IDisposable
{
    internal readonly FileStream Pin;
    internal bool Transferred;
    internal VerifiedBackendFile(FileStream pin) => Pin = pin;
    public void Dispose()
    {
        if (!Transferred) Pin.Dispose();
    }
}

internal static class ToolEnv
{
    public static string DetectRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up at most 8 levels from the base directory looking for tools\obvitor_pools.json, then
        // falls back to the base directory.
        for (var i = 0; i < 8 && dir != null; i++, dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "tools", "obvitor_pools.json")))
                return dir.FullName;
        }

        return AppContext.BaseDirectory;
    }

    public static string ResolveToolPath(string root, string fileName)
    {
        // 先查程序目录下的 tools\ / bin\ / 根目录，再查工作根下的同样位置与 .tmp\；
        // 都没有时返回第一个候选
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "tools", fileName),
            Path.Combine(AppContext.BaseDirectory, "bin", fileName),
            Path.Combine(AppContext.BaseDirectory, fileName),
            Path.Combine(root, "tools", fileName),
            Path.Combine(root, "bin", fileName),
            Path.Combine(root, fileName),
            Path.Combine(root, ".tmp", fileName),
        };

        // Returns the first existing candidate in the order above; when none exists, the tools
        // path under the program directory is returned anyway.
        return candidates.FirstOrDefault(File.Exists) ?? candidates[0];
    }

    /// <summary>按已保存的网络设置配置子进程的代理环境变量。</summary>
    public static void ApplySavedNetworkForChildProcess(ProcessStartInfo psi)
    {
        DisableProxyForChildProcess(psi, SettingsService.Load());
    }

    /// <summary>读出写入子进程环境的本次生效代理（未设则为空）。</summary>
    public static string ChildUserProxy(ProcessStartInfo psi)
    {
        // Returns an empty string when the key is absent or its value is null.
        return psi.Environment.TryGetValue("TORVOVO_USER_PROXY", out var proxy) ? proxy ?? "" : "";
    }

    public static void DisableProxyForChildProcess(ProcessStartInfo psi, Settings networkSettings)
    {
        // Process environment variables are only supported when UseShellExecute is false, so the
        // start info is left as it is.
        if (psi.UseShellExecute)
            return;

        ClientProfile.ConfigureChild(psi);
        // Inherited proxy variables are dropped in both letter cases.
        foreach (var key in new[] { "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY",
                                    "http_proxy", "https_proxy", "all_proxy" })
            psi.Environment.Remove(key);
        // 本次生效的代理经 TORVOVO_USER_PROXY 交给子进程
        var userProxy = MiningNetworkSettings.EffectiveProxy(networkSettings);
        // An empty effective proxy removes any earlier TORVOVO_USER_PROXY, so a reused start info
        // keeps no stale value.
        if (userProxy.Length == 0)
            psi.Environment.Remove("TORVOVO_USER_PROXY");
        else
            psi.Environment["TORVOVO_USER_PROXY"] = userProxy;
        // 其余请求一律不走代理
        psi.Environment["TORVOVO_CLIENT_NETWORK"] = "1";
        psi.Environment["NO_PROXY"] = "*";
        psi.Environment["no_proxy"] = "*";
    }

    public static bool IsUnderRoot(string root, string path)
    {
        // Blank input, or any exception while resolving paths, gives false.
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            return IsUnderDirectory(root, path) || IsUnderDirectory(AppContext.BaseDirectory, path);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsUnderDirectory(string root, string path)
    {
        // Trailing separators are trimmed so "C:\a\" and "C:\a" match; the comparison ignores
        // case.
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var pathFull = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Appending a separator before StartsWith keeps "C:\ab" from counting as inside "C:\a".
        return pathFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
            || pathFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
