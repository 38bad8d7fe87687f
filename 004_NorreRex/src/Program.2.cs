/*
 * Runs as a detached updater that verifies a package, replaces a live install directory with
 * staged contents, restarts the client and rolls back if the restart does not stay up. Main
 * validates arguments, optionally takes a named mutex held until exit, then hands ordered
 * callbacks to UpdateFlow: prepare the staged copy, stop processes running from the install, wait
 * for the launching client, carry files over and swap directories. The old install is moved into a
 * per-run work directory beside the install so it can be restored. A recovery marker JSON file
 * records failed or rolled-back attempts, and the work directory is kept whenever it may hold the
 * only good copy.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreRex;

// Updater sidecar. Runs as a detached process launched by the running client.
// Waits for the client's PID to fully exit, swaps the install directory, restarts
// the client and rolls back to the previous install if the restart does not hold.

internal sealed class OwnedMutex : IDisposable
{
    /// <summary>
    /// Owned only after a successful or abandoned wait in AcquireInstallMutex, so Dispose can
    /// release it on the same thread that acquired it.
    /// </summary>
    private readonly Mutex _mutex;
    /// <summary>
    /// Guards against a second Dispose releasing or disposing the mutex again.
    /// </summary>
    private bool _disposed;

    public OwnedMutex(Mutex mutex)
    {
        _mutex = mutex;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // ReleaseMutex throws when the calling thread does not own the mutex, so the failure is
        // ignored and the handle is still disposed.
        try { _mutex.ReleaseMutex(); } catch { /* best effort */ }
        _mutex.Dispose();
        _disposed = true;
    }
}

/// <summary>
/// Static helpers shared by Main and the UpdateFlow callbacks; several of them fail by throwing
/// UpdaterFailException through ExitUpdaterFail rather than returning an error.
/// </summary>
class Program
{
    /// <summary>
    /// Returns 0 only when the update was applied and, if a restart path was given, the restarted
    /// client held for its health window; argument errors, a busy mutex, a flow that does not apply
    /// or a rollback all return 1.
    /// </summary>
    static int Main(string[] args)
    {
        var opts = ParseArgs(args);
        var installRoot = opts.GetValueOrDefault("install-root", "");
        var target = opts.GetValueOrDefault("target", "");
        var restartPath = opts.GetValueOrDefault("restart", "");
        var pendingPath = opts.GetValueOrDefault("pending", "");
        // The log is set up before any validation so rejected arguments can still be written;
        // InstallRootFromInputs never throws and falls back to an empty root.
        UpdaterLog.Init(UpdaterLog.ResolvePath(pendingPath, InstallRootFromInputs(installRoot, target)));

        string packagePath;
        string stagingParent;
        string installDir;
        string expectedSha256;
        try
        {
            if (!opts.TryGetValue("package", out var package) || string.IsNullOrWhiteSpace(package))
            {
                ExitUpdaterFail("--package is required");
            }
            packagePath = Path.GetFullPath(package);
            if (!string.IsNullOrWhiteSpace(installRoot))
            {
                // With --install-root, the staging parent is the install's parent, so the work
                // directory and the install share a volume and Directory.Move can rename between
                // them.
                installDir = Path.GetFullPath(installRoot);
                var parentPath = Directory.GetParent(installDir)?.FullName;
                if (parentPath is null)
                {
                    throw new UpdaterFailException("--install-root cannot be a filesystem root");
                }

                stagingParent = parentPath;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(target))
                {
                    ExitUpdaterFail("--install-root or --target is required");
                }
                // With only --target, the install is assumed to be the Torvovo folder inside the
                // target directory.
                stagingParent = Path.GetFullPath(target);
                installDir = Path.Combine(stagingParent, "Torvovo");
            }
            // An invalid or missing hash normalizes to an empty string, so a malformed value is
            // reported the same way as an absent one.
            expectedSha256 = NormalizeSha256(opts.GetValueOrDefault("sha256", ""));
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                ExitUpdaterFail("--sha256 is required");
            }
            if (!Directory.Exists(stagingParent))
            {
                ExitUpdaterFail("target directory not found: " + stagingParent);
            }
            if (!Directory.Exists(installDir))
            {
                ExitUpdaterFail("live install directory not found: " + installDir);
            }
            ValidateLiveLayout(installDir);
            // The updater must not run from inside the directory it is about to move away and
            // replace.
            if (IsPathUnderDirectory(installDir, Environment.ProcessPath ?? ""))
            {
                ExitUpdaterFail("norrerex must be launched from outside the live install");
            }
        }
        catch (Exception ex)
        {
            UpdaterLog.Write("updater arguments rejected: " + ex.Message);
            return 1;
        }

        IDisposable? installMutex;
        try
        {
            // An empty --mutex-name yields null and no locking; a timeout after two minutes
            // surfaces as UpdaterBusyException and exits with 1.
            installMutex = AcquireInstallMutex(opts.GetValueOrDefault("mutex-name", ""), TimeSpan.FromMinutes(2));
        }
        catch (Exception ex)
        {
            UpdaterLog.Write(ex.Message);
            return 1;
        }

        // A using declaration on a null value is allowed and simply disposes nothing at scope end.
        using var _installMutex = installMutex;
        var exitCode = 0;
        var trackedPids = GetTrackedPids(opts);
        // A fresh GUID suffix gives each run its own work directory, so a preserved directory from
        // an earlier failed run is never reused or overwritten.
        var workDir = Path.Combine(stagingParent, ".obvitor-update-" + Guid.NewGuid().ToString("N"));
        var stagingDir = Path.Combine(workDir, "stage");
        var backupInstallDir = Path.Combine(workDir, "backup", "install");
        var applied = false;
        // With no restart path there is nothing to verify, so success starts true and depends only
        // on the flow applying.
        var updateSucceeded = string.IsNullOrWhiteSpace(restartPath);
        var rollbackSucceeded = false;

        try
        {
            applied = UpdateFlow.Run(new UpdateFlow.Plan
            {
                Prepare = () => UpdateFlow.PrepareStaged(packagePath, expectedSha256, stagingDir),
                StopInstall = () => StopTrackedInstallProcesses(trackedPids, installDir),
                WaitForClientExit = () => WaitForClientExit(opts),
                Apply = () =>
                {
                    // The package is expected to contain a Torvovo folder; files carried over from
                    // the live install go into it before it becomes the new install.
                    var carryDir = Path.Combine(stagingDir, "Torvovo");
                    var carryResult = UpdateCarryOver.Carry(installDir, carryDir, UpdaterLog.Write);
                    UpdaterLog.Write($"carry-over: copied={carryResult.Copied} kept-package-version={carryResult.SkippedExisting} failed={carryResult.Failed}");
                    // After this call the previous install lives at backupInstallDir, which
                    // RollbackInstall later relies on.
                    SwapInstallDirectories(carryDir, installDir, backupInstallDir);
                },
                RestartOldApp = (stage, ex) =>
                {
                    // Used when the flow fails before the swap completes: the marker records the
                    // stage and the existing client is started again.
                    TryWriteRecoveryMarker(pendingPath, restartPath, "not_applied_old_restarted",
                        $"update not applied at {stage}: {ex.Message}");
                    RelaunchPreviousClient(restartPath, installDir);
                },
                Log = UpdaterLog.Write,
            }) == UpdateFlow.Outcome.Applied;
            if (!applied)
            {
                exitCode = 1;
            }

            if (applied && !string.IsNullOrWhiteSpace(restartPath))
            {
                // A missing restart executable after the swap means the new package lacks the
                // client, so the old install is put back.
                if (!File.Exists(restartPath))
                {
                    TryWriteRecoveryMarker(pendingPath, restartPath, "applied_relaunch_failed",
                        "restart path was not found after update");
                    try
                    {
                        RollbackInstall(installDir, backupInstallDir, restartPath);
                        rollbackSucceeded = true;
                        UpdaterLog.Write("update rolled back: restart path was not found after update");
                    }
                    catch (Exception rollbackEx)
                    {
                        UpdaterLog.Write("update applied but restart path was missing and rollback failed: " + rollbackEx.Message);
                    }
                }
                else
                {
                    try
                    {
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = restartPath,
                            WorkingDirectory = Path.GetDirectoryName(restartPath) ?? installDir,
                            UseShellExecute = false,
                        };
                        using var restarted = Process.Start(startInfo);
                        // The restarted client must survive an eight-second window, or another
                        // process must be running from the install at its end, for the update to
                        // count as successful.
                        if (restarted is not null && WaitForRestartStability(restarted, installDir, TimeSpan.FromSeconds(8)))
                        {
                            updateSucceeded = true;
                            // A healthy restart clears the pending file, so the next client start
                            // sees no outstanding update.
                            TryDeleteRecoveryMarker(pendingPath);
                        }
                        else
                        {
                            var detail = restarted is null
                                ? "restart did not return a process"
                                : $"restart exited before health window; exitCode={LogRestartExitCode(restarted)}";
                            TryWriteRecoveryMarker(pendingPath, restartPath, "applied_relaunch_failed", detail);
                            // Rollback deletes the new install, moves the backup back and starts
                            // the old client; if it throws, the outer catch writes a second marker
                            // and tries rollback again.
                            RollbackInstall(installDir, backupInstallDir, restartPath);
                            rollbackSucceeded = true;
                            UpdaterLog.Write("update rolled back: " + detail);
                        }
                    }
                    catch (Exception ex)
                    {
                        TryWriteRecoveryMarker(pendingPath, restartPath, "applied_relaunch_failed", "restart failed: " + ex.Message);
                        try
                        {
                            RollbackInstall(installDir, backupInstallDir, restartPath);
                            rollbackSucceeded = true;
                        }
                        catch (Exception rollbackEx)
                        {
                            UpdaterLog.Write("update applied but relaunch failed and rollback failed: " + rollbackEx.Message);
                        }
                        UpdaterLog.Write("update applied but relaunch failed: " + ex.Message);
                    }
                }
            }
        }
        finally
        {
            // The package is kept unless the update is both applied and verified, so a failed
            // attempt can be retried from the same file.
            if (applied && updateSucceeded)
            {
                TryDeletePackage(packagePath);
            }

            try
            {
                // UpdateFlow decides whether the work directory may go; when it is kept, the
                // backup of the old install inside it survives for manual recovery.
                if (UpdateFlow.CanDeleteWorkDir(
                    installDirExists: Directory.Exists(installDir),
                    backupInstallDirExists: Directory.Exists(backupInstallDir),
                    applied: applied,
                    updateSucceeded: updateSucceeded,
                    rollbackSucceeded: rollbackSucceeded))
                {
                    if (Directory.Exists(workDir))
                    {
                        Directory.Delete(workDir, true);
                    }
                }
                else
                {
                    UpdaterLog.Write("preserving update work directory for recovery: " + workDir);
                }
            }
            catch
            {
                // staging cleanup is best-effort
            }
        }

        if (!updateSucceeded)
        {
            exitCode = 1;
        }

        return exitCode;
    }

    /// <summary>
    /// Only waits when --wait-pid names a positive id other than the updater's own; a process that
    /// is already gone counts as exited.
    /// </summary>
    internal static void WaitForClientExit(Dictionary<string, string> opts)
    {
        if (!int.TryParse(opts.GetValueOrDefault("wait-pid"), out var pid) || pid <= 0) return;
        if (pid == Environment.ProcessId) return;

        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            // Process already exited
            return;
        }

        using (process)
        {
            // The client gets 30 seconds to exit; after that the install is not touched and the
            // failure propagates as UpdaterFailException.
            if (!process.WaitForExit(30000))
                throw new UpdaterFailException("launching client has not exited; installation left untouched");
        }
    }

    /// <summary>
    /// Each tracked PID gets 30 seconds to exit gracefully and 30 more after a forced kill; any
    /// process still alive aborts the update before files are moved.
    /// </summary>
    internal static void StopTrackedInstallProcesses(IEnumerable<int> trackedPids, string installDir)
    {
        foreach (var pid in trackedPids)
        {
            if (!StopProcessIfInstallOwned(pid, installDir, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)))
            {
                ExitUpdaterFail($"install-owned process is still running after timeout: pid={pid}");
            }
        }

        // A second sweep catches processes from the install that were not in the tracked list,
        // such as children started by the client.
        if (!WaitForRemainingInstallOwnedProcesses(installDir))
        {
            ExitUpdaterFail("one or more install-owned processes are still running after timeout");
        }
    }

    /// <summary>
    /// Gives the directory used to place the log: the parent of --install-root, else the full
    /// --target path, else an empty string when both are blank or path resolution throws.
    /// </summary>
    internal static string InstallRootFromInputs(string installRoot, string targetRoot)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(installRoot))
            {
                return Directory.GetParent(Path.GetFullPath(installRoot))?.FullName ?? "";
            }

            return string.IsNullOrWhiteSpace(targetRoot) ? "" : Path.GetFullPath(targetRoot);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Expects the new install at installDir and the old one at backupInstallDir; it swaps them
    /// back by deleting the new one first.
    /// </summary>
    internal static void RollbackInstall(string installDir, string backupInstallDir, string restartPath)
    {
        MoveInstallDirectory(installDir, backupInstallDir);
        RelaunchPreviousClient(restartPath, installDir);
    }

    /// <summary>
    /// Polls every 250 ms until the window ends, without returning early; the verdict comes only
    /// after the deadline.
    /// </summary>
    internal static bool WaitForRestartStability(Process process, string installDir, TimeSpan window)
    {
        var deadline = DateTime.UtcNow + window;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (!process.HasExited)
                {
                    Thread.Sleep(250);
                    continue;
                }
            }
            catch
            {
            }

            HasRunningInstallOwnedProcess(installDir);
            Thread.Sleep(250);
        }

        try
        {
            // A client still running at the deadline is healthy; if it exited, a replacement
            // process launched from the install (for example one it handed off to) also counts as
            // healthy.
            if (!process.HasExited) return true;
        }
        catch
        {
            // fall through to process-list check
        }

        return HasRunningInstallOwnedProcess(installDir);
    }

    /// <summary>
    /// Reports whether any process launched from installDir is still alive, disposing every Process
    /// object from the snapshot either way.
    /// </summary>
    internal static bool HasRunningInstallOwnedProcess(string installDir)
    {
        List<Process> processes;
        try
        {
            processes = GetInstallOwnedProcessesSnapshot(installDir);
        }
        catch (UpdaterFailException)
        {
            // If we cannot inspect processes, assume the old app is not gone.
            return true;
        }

        var running = false;
        foreach (var process in processes)
        {
            try
            {
                running |= !process.HasExited;
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        return running;
    }

    /// <summary>
    /// Produces text for the rollback log message: the exit code, "running", or "unknown" when the
    /// process state cannot be read.
    /// </summary>
    internal static string LogRestartExitCode(Process process)
    {
        try
        {
            return process.HasExited ? process.ExitCode.ToString() : "running";
        }
        catch
        {
            return "unknown";
        }
    }

    /// <summary>
    /// Replaces sourceDir with the backup; the backup is checked first so the current directory is
    /// not deleted when there is nothing to restore.
    /// </summary>
    internal static void MoveInstallDirectory(string sourceDir, string backupInstallDir)
    {
        if (!Directory.Exists(backupInstallDir))
        {
            throw new DirectoryNotFoundException("backup install directory not found: " + backupInstallDir);
        }

        if (Directory.Exists(sourceDir))
        {
            Directory.Delete(sourceDir, true);
        }

        Directory.Move(backupInstallDir, sourceDir);
    }

    /// <summary>
    /// Starts the client without waiting on it or checking its health; every failure is logged and
    /// swallowed so rollback paths always finish.
    /// </summary>
    internal static void RelaunchPreviousClient(string restartPath, string installDir)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(restartPath) && File.Exists(restartPath))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = restartPath,
                    WorkingDirectory = Path.GetDirectoryName(restartPath) ?? installDir,
                    UseShellExecute = false
                });
                UpdaterLog.Write("previous client relaunched: " + restartPath);
            }
            else
            {
                UpdaterLog.Write("previous client not relaunched: restart path missing");
            }
        }
        catch (Exception ex)
        {
            UpdaterLog.Write("previous client relaunch failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Keys are case-insensitive and the last duplicate wins; a flag not followed by a value maps
    /// to "true". Example: --package a.zip --force --SHA256 ab gives package=a.zip, force=true,
    /// sha256=ab, and a token that follows no flag is ignored.
    /// </summary>
    internal static Dictionary<string, string> ParseArgs(string[] args)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i].StartsWith("--", StringComparison.Ordinal))
            {
                var key = args[i].Substring(2);
                var value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                    ? args[++i]
                    : "true";
                dict[key] = value;
            }
        }

        return dict;
    }

    /// <summary>
    /// Collects --wait-pid plus the comma, semicolon or space separated --wait-pids list; for "12,
    /// 34;12" with wait-pid 7 the set is {7, 12, 34}, and the updater's own PID is always removed.
    /// </summary>
    internal static HashSet<int> GetTrackedPids(Dictionary<string, string> opts)
    {
        var result = new HashSet<int>();
        if (int.TryParse(opts.GetValueOrDefault("wait-pid"), out var parentPid) && parentPid > 0)
            result.Add(parentPid);

        if (opts.TryGetValue("wait-pids", out var pidsText))
        {
            foreach (var raw in pidsText.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (int.TryParse(raw, out var pid) && pid > 0)
                    result.Add(pid);
            }
        }

        result.Remove(Environment.ProcessId);
        return result;
    }

    /// <summary>
    /// The mutex is created unowned and then waited on, so ownership comes only from a successful
    /// wait.
    /// </summary>
    internal static IDisposable? AcquireInstallMutex(string mutexName, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(mutexName)) return null;

        var mutex = new Mutex(initiallyOwned: false, name: mutexName);
        try
        {
            if (!mutex.WaitOne(timeout))
                throw new UpdaterBusyException("another updater is already applying this install");

            return new OwnedMutex(mutex);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous holder ended without releasing it; the wait
            // still grants ownership, so this run proceeds.
            return new OwnedMutex(mutex);
        }
        catch
        {
            mutex.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns true when the process is gone, no longer exists, or runs from outside the install;
    /// false on an unexpected error, which makes the caller abort the update.
    /// </summary>
    internal static bool StopProcessIfInstallOwned(int pid, string installDir, TimeSpan gracefulTimeout, TimeSpan forcedTimeout)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return true;
            // When the executable path cannot be read, a process with a known install name aborts
            // the update instead of being assumed harmless.
            if (!TryGetModuleFilePath(process, out var processPath))
            {
                if (IsKnownInstallProcess(process))
                    ExitUpdaterFail($"could not inspect known install process before update: pid={process.Id} name={GetProcessNameSafe(process)}");
                return true;
            }
            if (!IsPathUnderDirectory(installDir, processPath)) return true;

            return WaitOrKill(process, gracefulTimeout, forcedTimeout);
        }
        catch (UpdaterFailException)
        {
            throw;
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Waits gracefully first, then kills the whole process tree and waits again; an
    /// ArgumentException means the process is gone and counts as stopped.
    /// </summary>
    internal static bool WaitOrKill(Process process, TimeSpan gracefulTimeout, TimeSpan forcedTimeout)
    {
        try
        {
            if (process.HasExited || process.WaitForExit((int)gracefulTimeout.TotalMilliseconds))
            {
                return true;
            }

            // Graceful timeout expired — force kill including detached descendants
            try { process.Kill(entireProcessTree: true); } catch { }

            // Wait a bit for the OS to release the exe file handle
            try
            {
                // The second HasExited check covers a process that exits just as the timed wait
                // returns.
                return process.HasExited || process.WaitForExit((int)forcedTimeout.TotalMilliseconds) || process.HasExited;
            }
            catch
            {
                return process.HasExited;
            }
        }
        catch (ArgumentException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses shorter waits than the tracked-PID pass, 5 seconds graceful and 20 forced, then takes a
    /// fresh snapshot to confirm nothing from the install is alive.
    /// </summary>
    internal static bool WaitForRemainingInstallOwnedProcesses(string installDir)
    {
        foreach (var process in GetInstallOwnedProcessesSnapshot(installDir))
        {
            using (process)
            {
                if (!WaitOrKill(process, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20)))
                {
                    return false;
                }
            }
        }

        foreach (var process in GetInstallOwnedProcessesSnapshot(installDir))
        {
            using (process)
            {
                if (!process.HasExited) { return false; }
            }
        }

        return true;
    }

    /// <summary>
    /// Returns live processes whose executable lies under installDir; the caller owns and must
    /// dispose each one, and every other Process object is disposed here.
    /// </summary>
    internal static List<Process> GetInstallOwnedProcessesSnapshot(string installDir)
    {
        var result = new List<Process>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == Environment.ProcessId || process.HasExited)
                {
                    process.Dispose();
                    continue;
                }

                if (TryGetModuleFilePath(process, out var processPath))
                {
                    if (IsPathUnderDirectory(installDir, processPath))
                    {
                        result.Add(process);
                    }
                    else
                    {
                        process.Dispose();
                    }
                    continue;
                }

                // An unreadable path on a process with a known install name is fatal, because it
                // might still hold files in the install.
                if (IsKnownInstallProcess(process))
                    ExitUpdaterFail($"could not inspect known install process before update: pid={process.Id} name={GetProcessNameSafe(process)}");
                else
                    process.Dispose();
            }
            catch (UpdaterFailException)
            {
                process.Dispose();
                // Processes already collected are disposed before rethrowing, since the caller
                // never receives the list.
                foreach (var p in result) p.Dispose();
                throw;
            }
            catch
            {
                process.Dispose();
            }
        }

        return result;
    }

    /// <summary>
    /// MainModule can throw for processes the updater may not open fully, so the native image-name
    /// query is tried as a fallback.
    /// </summary>
    internal static bool TryGetModuleFilePath(Process process, out string filePath)
    {
        filePath = "";
        try
        {
            filePath = process.MainModule?.FileName ?? "";
            if (!string.IsNullOrWhiteSpace(filePath)) return true;
        }
        catch { }

        return TryGetQueryFullProcessImageName(process.Id, out filePath);
    }

    /// <summary>
    /// Matches ProcessName, which has no .exe extension, case-insensitively against a fixed list of
    /// names; an unreadable name is empty and matches none.
    /// </summary>
    internal static bool IsKnownInstallProcess(Process process)
    {
        var name = GetProcessNameSafe(process);
        return name.Equals("Torvovo", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("obvitor-wrapper", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("obvitor-server", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("norrerex", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("alpha-miner-windows", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("SRBMiner-MULTI", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("pearl-gpu-miner", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("wildrig", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("lpminer", StringComparison.OrdinalIgnoreCase);
    }

    internal static string GetProcessNameSafe(Process process)
    {
        try
        {
            return process.ProcessName;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// The handle is closed in finally on every path once OpenProcess succeeds; a zero handle means
    /// the process could not be opened and no path is returned.
    /// </summary>
    internal static bool TryGetQueryFullProcessImageName(int pid, out string filePath)
    {
        filePath = "";
        var handle = NativeMethods.OpenProcess(0x1000u, false, pid);
        if (handle == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            // The buffer length is passed by reference and read back as the number of characters
            // of the returned path.
            var capacity = 32768;
            var builder = new char[capacity];
            if (!NativeMethods.QueryFullProcessImageName(handle, 0, builder, ref capacity) ||
                capacity <= 0)
            {
                return false;
            }

            filePath = new string(builder, 0, capacity);
            return !string.IsNullOrWhiteSpace(filePath);
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Refuses to swap a directory that does not hold Torvovo.exe, so a wrong --install-root is not
    /// replaced.
    /// </summary>
    internal static void ValidateLiveLayout(string installDir)
    {
        if (!File.Exists(Path.Combine(installDir, "Torvovo.exe")))
        {
            ExitUpdaterFail("live install is incomplete: missing Torvovo.exe");
        }
    }

    internal static void SwapInstallDirectories(string sourceDir, string installDir, string backupInstallDir)
    {
        if (!Directory.Exists(sourceDir))
        {
            ExitUpdaterFail("staged install directory not found: " + sourceDir);
        }

        // The backup's parent is created first, and any leftover backup is deleted so
        // Directory.Move has a free destination.
        Directory.CreateDirectory(Path.GetDirectoryName(backupInstallDir)!);
        if (Directory.Exists(backupInstallDir))
        {
            Directory.Delete(backupInstallDir, true);
        }

        var oldMovedToBackup = false;
        try
        {
            Directory.Move(installDir, backupInstallDir);
            oldMovedToBackup = true;
            Directory.Move(sourceDir, installDir);
        }
        catch (Exception ex)
        {
            // Restores the original only when it was moved and nothing has yet taken its place; if
            // restoring also fails, that failure is raised instead.
            if (oldMovedToBackup && !Directory.Exists(installDir) && Directory.Exists(backupInstallDir))
            {
                try { Directory.Move(backupInstallDir, installDir); }
                catch (Exception restoreEx) { ExitUpdaterFail("failed to apply update and rollback could not restore the original install: " + restoreEx.Message); }
            }
            throw new IOException("failed to apply update; original install was restored", ex);
        }
    }

    /// <summary>
    /// Writes update-recovery.json beside the pending file, or beside the restart executable when
    /// no pending path was given; all errors are ignored.
    /// </summary>
    internal static void TryWriteRecoveryMarker(string pendingPath, string restartPath, string status, string reason)
    {
        try
        {
            var dir = !string.IsNullOrWhiteSpace(pendingPath) ? Path.GetDirectoryName(pendingPath) : Path.GetDirectoryName(restartPath);
            if (string.IsNullOrWhiteSpace(dir)) return;
            Directory.CreateDirectory(dir);
            var markerPath = Path.Combine(dir, "update-recovery.json");
            var record = new RecoveryMarkerRecord(status, reason, restartPath, pendingPath, DateTimeOffset.UtcNow.ToString("O"));
            File.WriteAllText(markerPath, JsonSerializer.Serialize(record, UpdaterJsonContext.Default.RecoveryMarkerRecord));
        }
        catch
        {
            // best-effort marker only
        }
    }

    /// <summary>
    /// Deletes the file at pendingPath and returns true when it no longer exists; a blank path
    /// counts as already removed.
    /// </summary>
    internal static bool TryDeleteRecoveryMarker(string pendingPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(pendingPath)) return true;
            if (File.Exists(pendingPath))
            {
                File.Delete(pendingPath);
            }
            return !File.Exists(pendingPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Removes the package, then its folder only if that folder is now empty.
    /// </summary>
    internal static void TryDeletePackage(string packagePath)
    {
        try
        {
            if (File.Exists(packagePath))
                File.Delete(packagePath);
            var parent = Path.GetDirectoryName(packagePath);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                Directory.Delete(parent);
        }
        catch { }
    }

    /// <summary>
    /// Trims and lowercases the hash; it is kept only if exactly 64 hex characters remain, so a
    /// 63-character value or one with a non-hex letter becomes an empty string.
    /// </summary>
    internal static string NormalizeSha256(string? value)
    {
        var normalized = (value ?? "").Trim().ToLowerInvariant();
        return normalized.Length == 64 && normalized.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')
            ? normalized
            : "";
    }

    internal static bool IsPathUnderDirectory(string possibleParent, string candidatePath)
    {
        return UpdateFlow.IsUnderDirectory(possibleParent, candidatePath);
    }

    /// <summary>
    /// DoesNotReturn lets nullable analysis treat code after a call as unreachable, so values
    /// checked just before it count as non-null.
    /// </summary>
    [DoesNotReturn]
    internal static void ExitUpdaterFail(string message)
    {
        throw new UpdaterFailException(message);
    }
}

/// <summary>
/// Serialized through UpdaterJsonContext with fixed camelCase property names; writtenAt holds a UTC
/// timestamp in the round-trip "O" format.
/// </summary>
internal sealed record RecoveryMarkerRecord(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("reason")] string Reason,
    [property: JsonPropertyName("restartPath")] string RestartPath,
    [property: JsonPropertyName("pendingPath")] string PendingPath,
    [property: JsonPropertyName("writtenAt")] string WrittenAt);
