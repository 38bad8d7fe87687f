namespace NorreRex;

/// <summary>
/// Carries the runtime state kept inside the install (settings, sessions, downloaded kernels,
/// logs) into the staged install before the swap. Every live file the package does not ship is
/// copied; a file the package ships is kept in its package version. A file that cannot be copied
/// is counted and logged, and never fails the update.
/// </summary>
internal static class UpdateCarryOver
{
    internal readonly record struct Result(int Copied, int SkippedExisting, int Failed);

    internal static Result Carry(string liveInstallDir, string stagedInstallDir, Action<string> log)
    {
        int copied = 0, skipped = 0, failed = 0;
        IEnumerable<string> files;
        try
        {
            files = Directory.EnumerateFiles(liveInstallDir, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception ex)
        {
            log($"carry-over: cannot list live install: {ex.Message}");
            return new Result(0, 0, 1);
        }

        foreach (var source in files)
        {
            var relative = Path.GetRelativePath(liveInstallDir, source);
            var target = Path.Combine(stagedInstallDir, relative);
            try
            {
                if (File.Exists(target) || Directory.Exists(target))
                {
                    skipped++;
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(source, target);
                copied++;
            }
            catch (Exception ex)
            {
                failed++;
                log($"carry-over failed: {relative}: {ex.Message}");
            }
        }

        return new Result(copied, skipped, failed);
    }
}
