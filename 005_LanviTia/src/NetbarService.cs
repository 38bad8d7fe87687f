/*
 * Tracks the processes that the netbar feature may kill, adopting them by image path rather than
 * by parent. Refresh drops processes that have exited, then scans the process list and adopts
 * those under the install root that have a known name or live under downloads. It keeps each
 * adopted process open by PID and disposes every wrapper it does not adopt. A complete flag
 * records whether every relevant process could be checked. ConfirmExited trusts it, while KillAll
 * acts only on the processes already tracked.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace LanviTia;

/// <summary>真实 System.Diagnostics.Process 适配器。</summary>
internal sealed class NetbarSystemProcess : INetbarObservedProcess
{
    private readonly Process process;

    public NetbarSystemProcess(Process process) => this.process = process;

    public int Id => process.Id;

    public string Name => process.ProcessName;

    /// <summary>
    /// Reading MainModule can throw for processes this one cannot open; Refresh catches that.
    /// </summary>
    public string Path => process.MainModule?.FileName ?? "";

    public bool HasExited => process.HasExited;

    public void Pin()
    {
        // Dispose 后再访问该属性会抛异常，因此不能延迟到退出检测循环。
        _ = process.SafeHandle;
    }

    /// <summary>
    /// The whole process tree is killed, so children started by a game go down with it.
    /// </summary>
    public void Kill() => process.Kill(entireProcessTree: true);

    public void Dispose() => process.Dispose();
}

/// <summary>
/// 网吧控制的精确进程集合。安装器退出后游戏会继续运行，不能用子进程关系推导；
/// 只纳入映像在安装根下、且为已知游戏名或位于 downloads 目录的进程。
/// </summary>
internal sealed class NetbarOwnedProcessSet : IDisposable
{
    /// <summary>
    /// The PID is the key, and this set owns and disposes each stored wrapper.
    /// </summary>
    private readonly Dictionary<int, INetbarObservedProcess> processes = [];
    private readonly string root;
    private readonly HashSet<string> names;
    private readonly Func<int, bool> excluded;
    private readonly Func<INetbarObservedProcess[]> enumerate;
    /// <summary>
    /// This is false when some tracked or known-name process could not be inspected, so
    /// ConfirmExited cannot report success.
    /// </summary>
    private bool complete;

    internal NetbarOwnedProcessSet(
        string root, IEnumerable<string> names, Func<int, bool> excluded,
        Func<INetbarObservedProcess[]>? enumerate = null)
    {
        // The trailing separator stops "D:\games" from matching a path under "D:\games2".
        this.root = Path.GetFullPath(root).TrimEnd('\\', '/') + '\\';
        this.names = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        this.excluded = excluded;
        // By default every running process is wrapped, and Refresh disposes each wrapper it does
        // not adopt.
        this.enumerate = enumerate ?? (() => Process.GetProcesses().Select(p => (INetbarObservedProcess)new NetbarSystemProcess(p)).ToArray());
    }

    /// <summary>映像路径必须能被精确归因到安装根。</summary>
    internal static bool Owns(string root, string? path, string name, ISet<string> names)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        // Both sides are made full paths with backslashes; e.g. root "D:\nb" and path
        // "D:/nb/downloads/x.exe" with an unknown name match through the downloads rule, while
        // "D:\nb\bin\x.exe" does not.
        path = Path.GetFullPath(path).Replace('/', '\\');
        var normalizedRoot = Path.GetFullPath(root).Replace('/', '\\').TrimEnd('\\') + '\\';
        return path.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase)
                && (names.Contains(name)
                    || path.StartsWith(normalizedRoot + "downloads\\",
                        StringComparison.OrdinalIgnoreCase));
    }

    internal void Refresh()
    {
        complete = true;
        // The keys are copied because entries are removed during the loop; an entry whose exit
        // status cannot be read is kept and the set is marked incomplete.
        foreach (var pid in new List<int>(processes.Keys))
        {
            try { if (!processes[pid].HasExited) continue; }
            catch { complete = false; continue; }
            processes[pid].Dispose();
            processes.Remove(pid);
        }
        INetbarObservedProcess[] all;
        // A failed enumeration leaves the existing entries and marks the set incomplete.
        try { all = enumerate(); } catch { complete = false; return; }
        foreach (var process in all)
        {
            bool adopted = false;
            bool requiredIdentity = false;
            try
            {
                // A skipped PID still reaches the finally block, which disposes the new duplicate
                // wrapper.
                if (excluded(process.Id) || processes.ContainsKey(process.Id)) continue;
                // This is set before the riskier property reads, so a failure on a known-name
                // process marks the set incomplete, while failures on others are ignored.
                requiredIdentity = names.Contains(process.Name);
                if (process.HasExited) continue;
                var path = process.Path;
                // 已知游戏名但路径不可读时，集合保持未闭合。
                if (requiredIdentity && string.IsNullOrWhiteSpace(path)) { complete = false; continue; }
                if (!Owns(root, path, process.Name, names)) continue;
                // The handle is pinned before the entry is stored, so the later exit checks can
                // still read it.
                process.Pin();
                processes.Add(process.Id, process);
                adopted = true;
            }
            catch { if (requiredIdentity) complete = false; }
            finally { if (!adopted) process.Dispose(); }
        }
    }

    internal void KillAll(Action<Exception> report)
    {
        // No refresh is done here; a failure to kill one process is reported and the loop moves
        // on.
        foreach (var process in processes.Values)
        {
            try
            {
                if (!process.HasExited) process.Kill();
            }
            catch (Exception e) { report(e); }
        }
    }

    /// <summary>The owned processes still running, after a fresh look at the process list.</summary>
    internal IReadOnlyList<INetbarObservedProcess> GetOwnedProcesses()
    {
        Refresh();
        // A process whose state cannot be read is listed as still running.
        return processes.Values.Where(p => { try { return !p.HasExited; } catch { return true; } }).ToList();
    }

    internal bool ConfirmExited()
    {
        // This succeeds only if the scan was complete and every tracked process has exited; any
        // read error gives false.
        Refresh();
        if (!complete) return false;
        foreach (var process in processes.Values)
        {
            try { if (!process.HasExited) return false; } catch { return false; }
        }
        return true;
    }

    public void Dispose()
    {
        foreach (var process in processes.Values) process.Dispose();
        processes.Clear();
    }
}
