/*
 * Replaces an install directory with a verified staged package and relaunches the app, rolling
 * back when the new version does not come up. It parses `--key value` arguments, checks the
 * package path, hash and live install location, and takes a named mutex. It then hands
 * `UpdateFlow.Run` callbacks for staging, stopping install processes, waiting for the launching
 * client, swapping directories and restarting the old app on failure. After a swap it starts the
 * restart executable and judges its health itself or through `OwnerHandoff`. It writes a recovery
 * marker and restores the backup when that fails. The package is deleted only after confirmed
 * success, and the work directory only when `UpdateFlow.CanDeleteWorkDir` allows it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using NorreRex;

sealed class Program
{
    static int Main(string[] args)
    {
        // A lone `--print-capabilities` flag prints a fixed JSON feature record and exits 0 before
        // any logging or validation, so a caller can probe whether owner handoff is supported.
        if (args.Length == 1 && args[0] == "--print-capabilities")
        {
            Console.WriteLine("{\"schema\":1,\"features\":[\"owner-handoff-v3\"]}");
            return 0;
        }
        var parsed = Parse(args);
        var packagePath = parsed.GetValueOrDefault("package", "");
        var installRoot = parsed.GetValueOrDefault("install-root", "");
        var target = parsed.GetValueOrDefault("target", "");
        // A value that is not exactly 64 hex characters comes back empty, so a malformed hash is
        // rejected below as if it were missing.
        var expectedSha256 = ValidSha256(parsed.GetValueOrDefault("sha256", ""));
        var restartPath = parsed.GetValueOrDefault("restart", "");
        var pendingPath = parsed.GetValueOrDefault("pending", "");
        // Logging starts before validation so that argument rejections are recorded; the log
        // location comes from the pending path or, failing that, the install's parent.
        UpdaterLog.Init(UpdaterLog.ResolvePath(pendingPath, LogRootFor(installRoot, target)));

        string root;
        string liveInstallDir;
        try
        {
            if (string.IsNullOrWhiteSpace(packagePath))
            {
                Fail("--package is required");
            }
            packagePath = Path.GetFullPath(packagePath);
            // `--install-root` wins over `--target`. For example, an install root of
            // `C:\Apps\Torvovo` gives root `C:\Apps`, where the work directory is later created
            // beside the install.
            if (!string.IsNullOrWhiteSpace(installRoot))
            {
                liveInstallDir = Path.GetFullPath(installRoot);
                var parent = Directory.GetParent(liveInstallDir)?.FullName
                    ?? throw new UpdaterFailException("--install-root cannot be a filesystem root");
                root = parent;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(target))
                {
                    Fail("--install-root or --target is required");
                }
                // With only `--target`, the target is the parent and the live install is taken to
                // be its `Torvovo` subfolder.
                root = Path.GetFullPath(target);
                liveInstallDir = Path.Combine(root, "Torvovo");
            }
            if (string.IsNullOrWhiteSpace(expectedSha256))
            {
                Fail("--sha256 is required");
            }
            if (!Directory.Exists(root))
            {
                Fail($"target directory not found: {root}");
            }
            if (!Directory.Exists(liveInstallDir)) Fail($"live install directory not found: {liveInstallDir}");
            RequireValidInstall(liveInstallDir);
            // The updater's own executable must not sit inside the directory that gets moved aside
            // during the swap.
            if (IsUnder(liveInstallDir, Environment.ProcessPath ?? ""))
            {
                Fail("norrerex must be launched from outside the live install");
            }
        }
        catch (Exception ex)
        {
            // Every rejection, including those raised through `Fail`, ends with exit code 1 before
            // any mutex is taken.
            UpdaterLog.Write($"updater arguments rejected: {ex.Message}");
            return 1;
        }

        IDisposable? mutex;
        try
        {
            // With no `--mutex-name`, the name is derived from the live install directory so that
            // two updaters for the same install serialize. The wait is bounded at two minutes.
            mutex = AcquireMutex(
                string.IsNullOrWhiteSpace(parsed.GetValueOrDefault("mutex-name"))
                ? OwnerHandoff.InstallMutexName(liveInstallDir)
                : parsed["mutex-name"],
                TimeSpan.FromMinutes(2));
        }
        catch (Exception ex)
        {
            UpdaterLog.Write(ex.Message);
            return 1;
        }

        var result = 0;
        OwnerHandoff? ownerHandoff = null;
        try
        {
            if (parsed.TryGetValue("owner-handoff", out var handoffPath))
            {
                // Owner mode needs a parseable `--target-version`; an unparseable `--wait-pid` is
                // passed to `OwnerHandoff` as 0.
                if (!Version.TryParse(parsed.GetValueOrDefault("target-version"), out var owner) || owner is null)
                {
                    throw new UpdaterFailException("target version is required for owner replacement");
                }
                ownerHandoff = new OwnerHandoff(
                    handoffPath,
                    parsed.GetValueOrDefault("owner-nonce", ""),
                    int.TryParse(parsed.GetValueOrDefault("wait-pid"), out var ownerPid) ? ownerPid : 0,
                    UpdaterLog.Write)
                {
                    TargetVersion = owner,
                };
            }
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. The mutex is released by hand because the
            // `using` block below has not started yet.
            UpdaterLog.Write($"owner handoff rejected: {ex.GetType().Name}");
            mutex?.Dispose();
            return 1;
        }

        using (mutex)
        {
            var pids = ParsePidList(parsed);
            // A GUID-named work directory per run sits beside the install, on the same parent as
            // the live directory. It holds `stage` and `backup/install`, so leftovers from earlier
            // runs never collide.
            var workDir = Path.Combine(root, $".obvitor-update-{Guid.NewGuid():N}");
            var stagingDir = Path.Combine(workDir, "stage");
            var backupInstallDir = Path.Combine(workDir, "backup", "install");
            var applied = false;
            // With no restart path there is nothing to relaunch, so a successful apply already
            // counts as started and allows the package to be deleted.
            var started = string.IsNullOrWhiteSpace(restartPath);
            var attemptedRollback = false;

            try
            {
                // Only `Outcome.Applied` counts as applied; any other outcome gives exit code 1
                // but still runs the cleanup in `finally`.
                applied = UpdateFlow.Run(new UpdateFlow.Plan
                {
                    Prepare = () =>
                    {
                        UpdateFlow.PrepareStaged(packagePath, expectedSha256, stagingDir);
                        // In owner mode, after staging, the updater waits on the owner before any
                        // processes are stopped.
                        ownerHandoff?.PreparedAndWait();
                    },
                    StopInstall = () => StopInstallOwnedProcesses(pids, liveInstallDir),
                    WaitForClientExit = () =>
                    {
                        // Owner mode already stopped the owner between prepare and this
                        // point.
                        if (ownerHandoff is not null && !ownerHandoff.Committed)
                        {
                            throw new UpdaterFailException("owner is still running; preparation did not stop it");
                        }
                        WaitForLaunchingClient(parsed);
                    },
                    Apply = () =>
                    {
                        // Carry mutable runtime state that lives inside the install
                        // dir across the swap. Best-effort and intentionally greedy:
                        // existing-but-mismatched is kept. Must not fail the update.
                        var newInstallDir = Path.Combine(stagingDir, "Torvovo");
                        // `newInstallDir` is the `Torvovo` folder inside the extracted stage; that
                        // folder is what replaces the live directory.
                        var carry = UpdateCarryOver.Carry(liveInstallDir, newInstallDir, UpdaterLog.Write);
                        UpdaterLog.Write($"carry-over: copied={carry.Copied} kept-package-version={carry.SkippedExisting} failed={carry.Failed}");
                        ApplyStaged(newInstallDir, liveInstallDir, backupInstallDir);
                    },
                    RestartOldApp = (stage, ex) =>
                    {
                        // The marker is written before the relaunch so recovery information exists
                        // even if the old app cannot be started.
                        WriteRecoveryMarker(pendingPath, restartPath, "not_applied_old_restarted",
                            $"update not applied at {stage}: {ex.Message}");
                        RelaunchOldApp(restartPath, liveInstallDir);
                    },
                    Log = UpdaterLog.Write,
                }) == UpdateFlow.Outcome.Applied;
                if (!applied) result = 1;

                if (applied && !string.IsNullOrWhiteSpace(restartPath))
                {
                    // A missing restart executable after the swap is treated like a failed start:
                    // the backup is restored and the previous client is relaunched from it.
                    if (!File.Exists(restartPath))
                    {
                        WriteRecoveryMarker(pendingPath, restartPath, "applied_relaunch_failed",
                            "restart path was not found after update");
                        try
                        {
                            RollbackAndRestart(liveInstallDir, backupInstallDir, restartPath);
                            // Set only when `RestoreBackup` succeeded, because `RelaunchOldApp`
                            // never throws.
                            attemptedRollback = true;
                            UpdaterLog.Write("update rolled back: restart path was not found after update");
                        }
                        catch (Exception rollbackEx)
                        {
                            UpdaterLog.Write($"update applied but restart path was missing and rollback failed: {rollbackEx.Message}");
                        }
                    }
                    else
                    {
                        try
                        {
                            var psi = new ProcessStartInfo
                            {
                                FileName = restartPath,
                                WorkingDirectory = Path.GetDirectoryName(restartPath) ?? liveInstallDir,
                                UseShellExecute = false,
                            };
                            using var process = Process.Start(psi);
                            var healthy = false;
                            if (process is not null)
                            {
                                if (ownerHandoff is not null)
                                {
                                    // The owner journals the final mutex-handshake result
                                    // before exiting. Do not promote this updater journal
                                    // or clear the fallback package/marker here: the owner
                                    // may still rollback and restart after a failure.
                                    healthy = ownerHandoff.WaitForReplacement(
                                        process,
                                        TimeSpan.FromSeconds(75),
                                        TimeSpan.FromSeconds(8));
                                }
                                else
                                {
                                    // Without owner handoff, health means the launched process, or
                                    // some process under the install, is still alive after eight
                                    // seconds.
                                    healthy = StillRunning(process, liveInstallDir, TimeSpan.FromSeconds(8));
                                }
                                if (healthy)
                                {
                                    started = true;
                                    // In owner mode the pending file is left alone here and
                                    // cleared only after `RecordResult` succeeds below.
                                    if (ownerHandoff is null) ClearRecoveryMarker(pendingPath);
                                }
                            }
                            if (!healthy)
                            {
                                var reason = process is null
                                    ? "restart did not return a process"
                                    : $"restart exited before health window; exitCode={ProcessState(process)}";
                                WriteRecoveryMarker(pendingPath, restartPath, "applied_relaunch_failed", reason);
                                // No local `try` here: a failure in this rollback falls to the
                                // `catch` below, which rewrites the marker and tries the rollback
                                // once more.
                                RollbackAndRestart(liveInstallDir, backupInstallDir, restartPath);
                                attemptedRollback = true;
                                UpdaterLog.Write($"update rolled back: {reason}");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteRecoveryMarker(pendingPath, restartPath, "applied_relaunch_failed",
                                $"restart failed: {ex.Message}");
                            try
                            {
                                RollbackAndRestart(liveInstallDir, backupInstallDir, restartPath);
                                attemptedRollback = true;
                            }
                            catch (Exception rollbackEx)
                            {
                                UpdaterLog.Write($"update applied but relaunch failed and rollback failed: {rollbackEx.Message}");
                            }
                            UpdaterLog.Write($"update applied but relaunch failed: {ex.Message}");
                        }
                    }
                }
            }
            finally
            {
                // Delete the staged package only once the new install is confirmed
                // healthy (applied AND the relaunched app stayed alive). Every failure
                // or rollback path keeps the package so a recovered app can retry
                // without making the user download again.
                if (applied && started && ownerHandoff is null) DeleteUpdatePackage(packagePath);

                try
                {
                    // The existence flags are read now, after any rollback, so the decision
                    // reflects where the live and backup installs actually ended up.
                    if (UpdateFlow.CanDeleteWorkDir(
                        Directory.Exists(liveInstallDir),
                        Directory.Exists(backupInstallDir),
                        applied,
                        started,
                        attemptedRollback))
                    {
                        if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
                    }
                    else
                    {
                        UpdaterLog.Write($"preserving update work directory for recovery: {workDir}");
                    }
                }
                catch { /* best-effort cleanup */ }
            }

            // Even a successful apply returns 1 if the relaunched app never proved healthy.
            if (!started) result = 1;

            if (ownerHandoff is not null)
            {
                // Mapping: applied and started gives "applied"; otherwise a rollback that got past
                // the restore gives "rolled_back"; anything else gives "failed".
                var status = applied && started ? "applied" :
                    attemptedRollback ? "rolled_back" : "failed";
                // If the owner does not acknowledge the result, the exit code is 1 and both the
                // pending file and the package are kept.
                if (!ownerHandoff.RecordResult(status))
                {
                    result = 1;
                }
                else if (applied && started)
                {
                    // Promote private owner-owned upload state only after the original
                    // owner has acknowledged the publisher mutex and exit proof.
                    ClearRecoveryMarker(pendingPath);
                    DeleteUpdatePackage(packagePath);
                }
            }
        }

        return result;
    }

    private static void WaitForLaunchingClient(Dictionary<string, string> args)
    {
        // A missing, non-positive or own PID means there is nothing to wait for. `GetProcessById`
        // throws `ArgumentException` when no such process exists, which is treated as already
        // exited.
        if (!Int32.TryParse(args.GetValueOrDefault("wait-pid"), out var pid) || pid <= 0 || pid == Environment.ProcessId) return;
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return;
        }
        using (process)
        {
            // Thirty seconds is allowed; a timeout aborts before the install is touched.
            if (!process.WaitForExit(30000)) throw new UpdaterFailException("launching client has not exited; installation left untouched");
        }
    }

    private static void StopInstallOwnedProcesses(IEnumerable<int> initialPids, string installDir)
    {
        // Explicitly listed PIDs get 30 s to exit on their own plus 30 s after a forced tree kill.
        // A sweep then catches any other process whose image lives under the install.
        foreach (var pid in initialPids)
        {
            if (!TryStopKnownPid(pid, installDir, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)))
            {
                Fail($"install-owned process is still running after timeout: pid={pid}");
            }
        }

        if (!StopInstallUsers(installDir))
        {
            Fail("one or more install-owned processes are still running after timeout");
        }
    }

    private static string LogRootFor(string installRootArg, string targetArg)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(installRootArg))
            {
                // Mirrors the root choice in `Main` without throwing, because it runs before
                // validation; any bad path yields "" and lets the logger pick its default.
                return Directory.GetParent(Path.GetFullPath(installRootArg))?.FullName ?? "";
            }
            return string.IsNullOrWhiteSpace(targetArg) ? "" : Path.GetFullPath(targetArg);
        }
        catch
        {
            return "";
        }
    }

    private static void RollbackAndRestart(string liveInstallDir, string backupInstallDir, string restartPath)
    {
        // `RestoreBackup` throws when there is no backup, while `RelaunchOldApp` only logs, so an
        // exception from here always means the restore failed.
        RestoreBackup(liveInstallDir, backupInstallDir);
        RelaunchOldApp(restartPath, liveInstallDir);
    }

    private static bool StillRunning(Process process, string installDir, TimeSpan timeout)
    {
        // Polls every 250 ms until the deadline. The launched process may exit after handing off
        // to another process under the install, so its exit alone does not end the wait.
        var deadline = DateTime.UtcNow + timeout;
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
                // Process already exited or was not readable. Check later processes in the tree.
            }

            ReapInstallProcesses(installDir);
            Thread.Sleep(250);
        }

        try
        {
            // A launched process still alive at the deadline counts as healthy; otherwise the
            // answer is whether any install process is running.
            if (!process.HasExited) return true;
        }
        catch
        {
            // If the process handle cannot be read, fall back to a launched-process-tree check.
        }

        return ReapInstallProcesses(installDir);
    }

    private static bool ReapInstallProcesses(string installDir)
    {
        List<Process> processes;
        try
        {
            // If inspection fails because a known install process cannot be read, the relaunch is
            // treated as healthy rather than rolled back.
            processes = GetInstallProcesses(installDir);
        }
        catch (UpdaterFailException)
        {
            // Process inspection is best-effort. The update was already applied and
            // validated before the app is relaunched.
            return true;
        }

        var anyRunning = false;
        foreach (var process in processes)
        {
            try
            {
                // One running process is enough; every `Process` object is disposed whether or not
                // its state could be read.
                anyRunning |= !process.HasExited;
            }
            catch
            {
                // Some system processes refuse handles; treat them as not ours.
                continue;
            }
            finally
            {
                process.Dispose();
            }
        }

        return anyRunning;
    }

    private static string ProcessState(Process process)
    {
        try
        {
            // Gives the exit code as text, "running", or "unknown" when the handle cannot be read;
            // used only for log and marker text.
            return process.HasExited ? process.ExitCode.ToString() : "running";
        }
        catch
        {
            return "unknown";
        }
    }

    private static void RestoreBackup(string liveInstallDir, string backupInstallDir)
    {
        if (!Directory.Exists(backupInstallDir))
        {
            // Throws before touching the live directory, so a missing backup never leaves the
            // install deleted.
            throw new DirectoryNotFoundException($"backup install directory not found: {backupInstallDir}");
        }

        if (Directory.Exists(liveInstallDir))
        {
            // The live directory now holds the new version and is removed, so the move below has a
            // free destination.
            Directory.Delete(liveInstallDir, true);
        }

        Directory.Move(backupInstallDir, liveInstallDir);
    }

    private static void RelaunchOldApp(string restartPath, string liveInstallDir)
    {
        try
        {
            // Fire-and-forget: the old client is started without waiting, and every failure is
            // only logged, so callers can rely on this never throwing.
            if (!string.IsNullOrWhiteSpace(restartPath) && File.Exists(restartPath))
            {
                var psi = new ProcessStartInfo
                {
                    FileName = restartPath,
                    WorkingDirectory = Path.GetDirectoryName(restartPath) ?? liveInstallDir,
                    UseShellExecute = false,
                };
                Process.Start(psi);
                UpdaterLog.Write($"previous client relaunched: {restartPath}");
            }
            else
            {
                UpdaterLog.Write("previous client not relaunched: restart path missing");
            }
        }
        catch (Exception ex)
        {
            UpdaterLog.Write($"previous client relaunch failed: {ex.Message}");
        }
    }

    static Dictionary<string, string> Parse(string[] args)
    {
        // Keys are case-insensitive. A flag takes the next token as its value unless that token
        // starts with `--`, in which case the value is "true".
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            var key = arg[2..];
            // Example: `--package a.zip --force --sha256 abc` gives package=a.zip, force=true,
            // sha256=abc. Stray tokens are skipped, and a repeated key keeps its last value.
            var value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[++i]
                : "true";
            map[key] = value;
        }

        return map;
    }

    static HashSet<int> ParsePidList(Dictionary<string, string> parsed)
    {
        var result = new HashSet<int>();
        if (Int32.TryParse(parsed.GetValueOrDefault("wait-pid"), out var one) && one > 0)
        {
            result.Add(one);
        }

        if (parsed.TryGetValue("wait-pids", out var many))
        {
            // `--wait-pids` accepts commas, semicolons or spaces. For example, "12, 34;0 x" yields
            // 12 and 34, because zero and non-numbers are dropped and the set removes duplicates.
            foreach (var part in many.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (Int32.TryParse(part, out var pid) && pid > 0) result.Add(pid);
            }
        }

        // The updater never tries to stop itself, even if its own PID was passed in.
        result.Remove(Environment.ProcessId);
        return result;
    }

    static IDisposable? AcquireMutex(string? name, TimeSpan timeout)
    {
        // A blank name means no cross-process lock at all; `null` is allowed by the `using` in
        // `Main`.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var mutex = new Mutex(false, name);
        try
        {
            // Timing out raises `UpdaterBusyException`, which `Main` logs and turns into exit code
            // 1.
            if (!mutex.WaitOne(timeout))
                throw new UpdaterBusyException("another updater is already applying this install");
            return new OwnedMutex(mutex);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous holder died while holding it; the wait still
            // grants ownership, so it is treated as acquired.
            return new OwnedMutex(mutex);
        }
        catch
        {
            // Any other failure disposes the unowned mutex before rethrowing so the handle does
            // not leak.
            mutex.Dispose();
            throw;
        }
    }

    static bool TryStopKnownPid(int pid, string installDir, TimeSpan graceful, TimeSpan force)
    {
        try
        {
            // Returns true when the PID is gone, already exited, or runs from outside the install.
            // `ArgumentException` from `GetProcessById` means no such process.
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return true;
            if (!TryGetProcessImage(process, out var img))
            {
                // A mining child may be protected from process-image queries. It must
                // not keep an install live forever. Updater itself is excluded.
                if (IsKnownInstallProcess(process))
                {
                    // An unreadable image is only fatal for a process with a known install name;
                    // an unknown unreadable process is assumed not to belong to the install.
                    Fail($"could not inspect known install process before update: pid={process.Id} name={ProcessName(process)}");
                }
                return true;
            }
            if (!IsUnder(installDir, img)) return true;
            return TryStopProcess(process, graceful, force);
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
            // Errors other than `Fail` and a missing process report the process as not stopped,
            // which makes the caller abort.
            return false;
        }
    }

    static bool TryStopProcess(Process process, TimeSpan graceful, TimeSpan force)
    {
        try
        {
            // First waits the graceful period for a voluntary exit, then kills the whole process
            // tree and waits the forced period. In `StopInstallUsers` that is 5 s and then 20 s.
            if (process.HasExited || process.WaitForExit((int)graceful.TotalMilliseconds))
                return true;
            try { process.Kill(true); } catch { }
            try
            {
                // `HasExited` is checked on both sides of the wait so that an exit racing the wait
                // still counts as stopped.
                return process.HasExited || process.WaitForExit((int)force.TotalMilliseconds) || process.HasExited;
            }
            catch { return process.HasExited; }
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

    static bool StopInstallUsers(string installDir)
    {
        // The first pass stops every matching process; the second re-enumerates to catch processes
        // started meanwhile, and any survivor fails the stop.
        foreach (var process in GetInstallProcesses(installDir))
        {
            using (process) if (!TryStopProcess(process, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20))) return false;
        }
        foreach (var process in GetInstallProcesses(installDir))
        {
            using (process) if (!process.HasExited) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns undisposed `Process` objects the caller must dispose, one for each live process
    /// whose image is under the install, excluding this updater.
    /// </summary>
    static List<Process> GetInstallProcesses(string installDir)
    {
        var result = new List<Process>();
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                if (process.Id == Environment.ProcessId || process.HasExited) { process.Dispose(); continue; }
                if (TryGetProcessImage(process, out var img))
                {
                    if (IsUnder(installDir, img)) result.Add(process);
                    else process.Dispose();
                }
                else if (IsKnownInstallProcess(process))
                {
                    // `Fail` is caught just below so the objects already collected can be disposed
                    // before the exception propagates.
                    Fail($"could not inspect known install process before update: pid={process.Id} name={ProcessName(process)}");
                }
                else process.Dispose();
            }
            catch (UpdaterFailException)
            {
                process.Dispose();
                foreach (var owned in result) owned.Dispose();
                throw;
            }
            catch { process.Dispose(); }
        }
        return result;
    }

    static bool TryGetProcessImage(Process process, out string imagePath)
    {
        imagePath = "";
        try
        {
            // `MainModule` is tried first; when it throws or is empty, the path comes from the
            // native limited query instead.
            imagePath = process.MainModule?.FileName ?? "";
            if (!string.IsNullOrWhiteSpace(imagePath)) return true;
        }
        catch
        {
            // Some mining processes are protected from MainModule queries.
        }

        return TryQueryLimitedImagePath(process.Id, out imagePath);
    }

    static bool IsKnownInstallProcess(Process process)
    {
        var name = ProcessName(process);
        // Names are compared without extension and case-insensitively; a match marks a process
        // whose unreadable image must abort the update.
        return name.Equals("Torvovo", StringComparison.OrdinalIgnoreCase)
            || name.Equals("obvitor-wrapper", StringComparison.OrdinalIgnoreCase)
            || name.Equals("obvitor-server", StringComparison.OrdinalIgnoreCase)
            || name.Equals("norrerex", StringComparison.OrdinalIgnoreCase)
            || name.Equals("alpha-miner-windows", StringComparison.OrdinalIgnoreCase)
            || name.Equals("SRBMiner-MULTI", StringComparison.OrdinalIgnoreCase)
            || name.Equals("pearl-gpu-miner", StringComparison.OrdinalIgnoreCase)
            || name.Equals("wildrig", StringComparison.OrdinalIgnoreCase)
            || name.Equals("lpminer", StringComparison.OrdinalIgnoreCase);
    }

    static string ProcessName(Process process)
    {
        try { return process.ProcessName; }
        catch { return ""; }
    }

    static bool TryQueryLimitedImagePath(int pid, out string imagePath)
    {
        imagePath = "";
        // `PROCESS_QUERY_LIMITED_INFORMATION` asks for the least access that can still read an
        // image path; a zero handle means the process could not be opened.
        var handle = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == IntPtr.Zero) return false;
        try
        {
            var size = 32768;
            var buffer = new char[size];
            // `size` goes in as the buffer capacity of 32768 characters and comes back as the
            // number of characters written, which bounds the string taken below.
            if (!NativeMethods.QueryFullProcessImageName(handle, 0, buffer, ref size) || size <= 0)
                return false;
            imagePath = new string(buffer, 0, size);
            return !string.IsNullOrWhiteSpace(imagePath);
        }
        finally
        {
            NativeMethods.CloseHandle(handle);
        }
    }

    static void RequireValidInstall(string installDir)
    {
        // The presence of `Torvovo.exe` is the only check that the live directory is a complete
        // install.
        if (!File.Exists(Path.Combine(installDir, "Torvovo.exe")))
        {
            Fail("live install is incomplete: missing Torvovo.exe");
        }
    }

    static void ApplyStaged(string stagingDir, string liveInstallDir, string backupInstallDir)
    {
        if (!Directory.Exists(stagingDir))
        {
            Fail($"staged install directory not found: {stagingDir}");
        }

        // `Directory.Move` needs a destination that does not exist, so the parent is created and
        // any stale backup is removed first.
        Directory.CreateDirectory(Path.GetDirectoryName(backupInstallDir)!);
        if (Directory.Exists(backupInstallDir)) Directory.Delete(backupInstallDir, true);

        var movedLiveToBackup = false;
        try
        {
            Directory.Move(liveInstallDir, backupInstallDir);
            movedLiveToBackup = true;
            Directory.Move(stagingDir, liveInstallDir);
        }
        catch (Exception ex)
        {
            // The restoring move runs only when the live directory was really moved aside and its
            // slot is still empty.
            if (movedLiveToBackup && !Directory.Exists(liveInstallDir) && Directory.Exists(backupInstallDir))
            {
                try
                {
                    Directory.Move(backupInstallDir, liveInstallDir);
                }
                catch (Exception rollbackEx)
                {
                    // If even the restore fails, the update is aborted with a message saying the
                    // original install could not be restored.
                    Fail($"failed to apply update and rollback could not restore the original install: {rollbackEx.Message}");
                }
            }

            throw new IOException("failed to apply update; original install was restored", ex);
        }
    }

    static void WriteRecoveryMarker(string pendingPath, string restartPath, string phase, string reason)
    {
        try
        {
            // The marker goes next to the pending file, or next to the restart executable when
            // there is no pending path. It overwrites any previous `update-recovery.json`.
            var dir = !string.IsNullOrWhiteSpace(pendingPath)
                ? Path.GetDirectoryName(pendingPath)!
                : Path.GetDirectoryName(restartPath)!;
            if (string.IsNullOrWhiteSpace(dir)) return;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "update-recovery.json");
            var record = new RecoveryMarkerRecord(phase, reason, restartPath, pendingPath, DateTimeOffset.UtcNow.ToString("O"));
            File.WriteAllText(path, JsonSerializer.Serialize(record, UpdaterJsonContext.Default.RecoveryMarkerRecord));
        }
        catch
        {
            // best effort
        }
    }

    static bool ClearRecoveryMarker(string pendingPath)
    {
        try
        {
            // Deletes the pending file itself. The result is true when there was no path, or the
            // file is confirmed gone; it is false on any error.
            if (string.IsNullOrWhiteSpace(pendingPath)) return true;
            if (File.Exists(pendingPath)) File.Delete(pendingPath);
            return !File.Exists(pendingPath);
        }
        catch
        {
            return false;
        }
    }

    static void DeleteUpdatePackage(string packagePath)
    {
        try
        {
            if (File.Exists(packagePath)) File.Delete(packagePath);
            var parent = Path.GetDirectoryName(packagePath);
            // The package's folder is removed too, but only when it is left empty, so shared
            // download folders survive.
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
            {
                Directory.Delete(parent);
            }
        }
        catch
        {
            // best effort
        }
    }

    static string ValidSha256(string value)
    {
        var hash = (value ?? "").Trim().ToLowerInvariant();
        // For example, " ABC…" is trimmed and lowercased before the check, while a 63-character or
        // non-hex value returns "".
        return hash.Length == 64 && hash.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')) ? hash : "";
    }

    static bool IsUnder(string parent, string candidate) =>
        UpdateFlow.IsUnderDirectory(parent, candidate);

    /// <summary>
    /// `DoesNotReturn` lets nullable analysis treat code after `Fail` as unreachable.
    /// </summary>
    [DoesNotReturn]
    static void Fail(string message) => throw new UpdaterFailException(message);
}

/// <summary>
/// Releases the named mutex and disposes it at most once; a failed release is ignored so that
/// disposal still happens.
/// </summary>
sealed class OwnedMutex : IDisposable
{
    private readonly Mutex _mutex;
    private bool _disposed;

    public OwnedMutex(Mutex mutex) => _mutex = mutex;

    public void Dispose()
    {
        if (_disposed) return;
        try { _mutex.ReleaseMutex(); } catch { }
        _mutex.Dispose();
        _disposed = true;
    }
}
