namespace NorreRex;

/// <summary>
/// Appends timestamped lines to obvitor-updater.log. The client reads it from the folder of
/// update-recovery.json, which is the folder of --pending. Writing never throws.
/// </summary>
internal static class UpdaterLog
{
    internal const string FileName = "obvitor-updater.log";
    private static readonly object Gate = new();
    private static string _path = "";

    internal static string ResolvePath(string pendingPath, string logRoot)
    {
        // Beside the pending file first, then the install's parent folder, then the temp folder.
        try
        {
            var dir = !string.IsNullOrWhiteSpace(pendingPath)
                ? Path.GetDirectoryName(Path.GetFullPath(pendingPath))
                : null;
            if (string.IsNullOrWhiteSpace(dir)) dir = string.IsNullOrWhiteSpace(logRoot) ? Path.GetTempPath() : logRoot;
            return Path.Combine(dir, FileName);
        }
        catch
        {
            return Path.Combine(Path.GetTempPath(), FileName);
        }
    }

    internal static void Init(string path)
    {
        lock (Gate) _path = path;
        Write($"norrerex started: pid={Environment.ProcessId}");
    }

    internal static void Write(string message)
    {
        lock (Gate)
        {
            if (string.IsNullOrWhiteSpace(_path)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // ReadWrite sharing lets the client read the log while this process writes it.
                using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream);
                writer.WriteLine($"{DateTimeOffset.UtcNow:O} {message}");
            }
            catch
            {
                // best effort
            }
        }
    }
}
