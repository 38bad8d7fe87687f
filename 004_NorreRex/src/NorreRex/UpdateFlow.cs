using System.IO.Compression;
using System.Security.Cryptography;

namespace NorreRex;

/// <summary>
/// Runs the update stages in order: prepare, stop the install, wait for the client, apply. A
/// failure at any stage leaves the live install in place and restarts the old app.
/// </summary>
internal static class UpdateFlow
{
    internal enum Outcome { Applied, NotApplied }

    internal sealed class Plan
    {
        internal Action Prepare { get; init; } = () => { };
        internal Action StopInstall { get; init; } = () => { };
        internal Action WaitForClientExit { get; init; } = () => { };
        internal Action Apply { get; init; } = () => { };
        internal Action<string, Exception> RestartOldApp { get; init; } = (_, _) => { };
        internal Action<string> Log { get; init; } = _ => { };
    }

    internal static Outcome Run(Plan plan)
    {
        var stage = "prepare";
        try
        {
            plan.Prepare();
            stage = "stop-install";
            plan.StopInstall();
            stage = "wait-for-client-exit";
            plan.WaitForClientExit();
            stage = "apply";
            plan.Apply();
            plan.Log("update applied");
            return Outcome.Applied;
        }
        catch (Exception ex)
        {
            plan.Log($"update not applied at {stage}: {ex.Message}");
            plan.RestartOldApp(stage, ex);
            return Outcome.NotApplied;
        }
    }

    /// <summary>
    /// Checks the package against its SHA-256 before anything is extracted, then extracts it
    /// into stageDir, which must then hold the new install as stage/Torvovo/.
    /// </summary>
    internal static void PrepareStaged(string packagePath, string expectedSha256, string stageDir)
    {
        if (!File.Exists(packagePath)) throw new UpdaterFailException($"package not found: {packagePath}");
        string actual;
        using (var stream = File.OpenRead(packagePath))
        {
            actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        if (actual != expectedSha256)
        {
            throw new UpdaterFailException($"package sha256 mismatch: expected={expectedSha256} actual={actual}");
        }

        Directory.CreateDirectory(stageDir);
        ZipFile.ExtractToDirectory(packagePath, stageDir);
        if (!Directory.Exists(Path.Combine(stageDir, "Torvovo")))
        {
            throw new UpdaterFailException("package has no Torvovo/ folder");
        }
    }

    /// <summary>
    /// The work directory may go only when it holds no copy the install still needs: the live
    /// install exists, and either the update succeeded or the backup is no longer in it (never
    /// moved there, or moved back by a rollback).
    /// </summary>
    internal static bool CanDeleteWorkDir(bool installDirExists, bool backupInstallDirExists, bool applied, bool updateSucceeded, bool rollbackSucceeded)
    {
        if (!installDirExists) return false;
        if (applied && updateSucceeded) return true;
        return !backupInstallDirExists && (!applied || rollbackSucceeded);
    }

    /// <summary>
    /// True when path is parent itself or lies below it. Trailing separators are ignored and the
    /// compare ignores case, so C:\a\bc is not under C:\a\b. An empty path is under nothing.
    /// </summary>
    internal static bool IsUnderDirectory(string parent, string path)
    {
        if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(path)) return false;
        var parentFull = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var pathFull = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return pathFull.Equals(parentFull, StringComparison.OrdinalIgnoreCase)
            || pathFull.StartsWith(parentFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
