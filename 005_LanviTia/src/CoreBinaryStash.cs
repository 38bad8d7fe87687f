using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// Keeps a spare copy of the core executables. After provisioning, the installed files are
/// packed into bin/.restore/core.zip next to a sha256 manifest of exactly what was installed.
/// When one of those files is gone, it is copied back out of the zip only if the extracted
/// bytes match the manifest hash, so a stale or tampered zip never yields an unverified binary.
/// </summary>
internal static class CoreBinaryStash
{
    internal static readonly IReadOnlyList<string> StashedFiles =
        ["obvitor-wrapper.exe", "obvitor-server.exe"];

    private const string StashDirName = ".restore";
    private const string ZipName = "core.zip";
    private const string ManifestName = "core.json";

    /// <summary>
    /// The directory that actually holds the installed core. Prefer a candidate that already
    /// holds the files, then one that holds the stash, then the fallback.
    /// </summary>
    internal static string ResolveBinDir(IEnumerable<string> candidateDirs, string fallback)
    {
        // Blank candidates are dropped. Within each pass the earlier candidate wins, and any
        // directory holding a core file beats one holding only a stash.
        var ordered = candidateDirs.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
        foreach (var dir in ordered)
            if (StashedFiles.Any(f => File.Exists(Path.Combine(dir, f)))) return dir;
        foreach (var dir in ordered)
            if (File.Exists(ManifestPath(dir))) return dir;
        return fallback;
    }

    internal static string StashDir(string binDir) => Path.Combine(binDir, StashDirName);
    internal static string ZipPath(string binDir) => Path.Combine(StashDir(binDir), ZipName);
    internal static string ManifestPath(string binDir) => Path.Combine(StashDir(binDir), ManifestName);

    internal static string Sha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// True when the installed core differs from what the existing zip holds — a new
    /// package arrived, so the stale zip must be replaced or a later file loss could extract
    /// an older kernel.
    /// </summary>
    internal static bool NeedsRefresh(IReadOnlyDictionary<string, string> currentHashes,
        IReadOnlyDictionary<string, string>? stashedManifest)
    {
        // A missing, unreadable or empty manifest forces a refresh whenever anything is installed.
        if (stashedManifest is null || stashedManifest.Count == 0) return currentHashes.Count > 0;
        // Only installed files are checked against the manifest, so extra manifest entries alone
        // never trigger a refresh.
        foreach (var (file, hash) in currentHashes)
            if (!stashedManifest.TryGetValue(file, out var stashed)
                || !string.Equals(stashed, hash, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Stashed files that are absent from disk AND vouched for by a manifest. Names are
    /// compared case-insensitively.
    /// </summary>
    internal static IReadOnlyList<string> RestorableFrom(
        IEnumerable<string> missingFiles, IReadOnlyDictionary<string, string>? stashedManifest) =>
        stashedManifest is null ? Array.Empty<string>()
            : missingFiles.Where(f => StashedFiles.Contains(f, StringComparer.OrdinalIgnoreCase))
                .Where(stashedManifest.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    internal static IReadOnlyDictionary<string, string>? ReadManifest(string binDir)
    {
        var path = ManifestPath(binDir);
        if (!File.Exists(path)) return null;
        try
        {
            // Bad JSON or a null document is treated as no manifest. EnsureStash then rewrites the
            // stash, and Restore restores nothing.
            var m = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
            // Case-insensitive so file names match regardless of their capitalization.
            return m is null ? null
                : new Dictionary<string, string>(m, StringComparer.OrdinalIgnoreCase);
        }
        catch { return null; }
    }

    /// <summary>
    /// Reconciles the stash with what is actually installed: writes the zip + manifest when
    /// the package changed (or nothing is stashed yet), no-op otherwise. Returns true when
    /// the stash was (re)written. Only the two stock files are considered — if either is
    /// missing the package itself is broken and there is nothing valid to stash.
    /// </summary>
    internal static bool EnsureStash(string binDir)
    {
        try
        {
            var present = StashedFiles
                .Select(f => (File: f, Path: Path.Combine(binDir, f)))
                .Where(x => File.Exists(x.Path))
                .ToList();
            // Only the complete package is stashed; a partial zip would not match its manifest.
            if (present.Count < StashedFiles.Count) return false;
            // Keys use the StashedFiles spelling, the same names given to the zip entries below.
            var currentHashes = present.ToDictionary(x => x.File, x => Sha256Hex(x.Path),
                StringComparer.OrdinalIgnoreCase);
            if (!NeedsRefresh(currentHashes, ReadManifest(binDir))) return false;

            Directory.CreateDirectory(StashDir(binDir));
            // Write to a sibling tmp then atomically rename, so a dropped/corrupt write can never
            // replace the only valid spare with garbage.
            var zipTmp = ZipPath(binDir) + ".tmp";
            // A leftover tmp from an interrupted run is removed so Create mode starts from an
            // empty file.
            if (File.Exists(zipTmp)) File.Delete(zipTmp);
            using (var archive = ZipFile.Open(zipTmp, ZipArchiveMode.Create))
                foreach (var (file, path) in present)
                    archive.CreateEntryFromFile(path, file, CompressionLevel.Optimal);
            // The zip is replaced before the manifest is written. If the manifest write fails, the
            // old hashes no longer match the new zip, so Restore rejects those extractions and the
            // next EnsureStash sees the mismatch and rewrites both.
            File.Move(zipTmp, ZipPath(binDir), overwrite: true);
            File.WriteAllText(ManifestPath(binDir), JsonSerializer.Serialize(currentHashes));
            return true;
        }
        catch { return false; } // a failed stash only means "no spare" — never worth failing a provision/startup
    }

    internal readonly record struct RestoreOutcome(string File, bool Ok);

    /// <summary>
    /// Copies any manifest-vouched stashed file that is currently missing back from the zip.
    /// Extracts into the bin/ root only and only after the extracted bytes hash-match the
    /// manifest.
    /// </summary>
    internal static IReadOnlyList<RestoreOutcome> Restore(string binDir, IEnumerable<string> missingFiles)
    {
        var manifest = ReadManifest(binDir);
        var restorable = RestorableFrom(missingFiles, manifest);
        var outcome = new List<RestoreOutcome>();
        // When nothing requested is stashable or no manifest exists, this returns an empty list
        // rather than failures.
        if (restorable.Count == 0) return outcome;
        var zipPath = ZipPath(binDir);
        // Without the zip, every restorable file is reported as failed so the caller still learns
        // which ones stay missing.
        if (!File.Exists(zipPath))
            return restorable.Select(f => new RestoreOutcome(f, false)).ToList();
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var file in restorable)
        {
            var ok = false;
            try
            {
                var entry = archive.GetEntry(file);
                if (entry is not null)
                {
                    var target = Path.Combine(binDir, file);
                    // Extracting to a staging file beside the target keeps unverified bytes away
                    // from the executable's own path.
                    var staging = target + ".restore.tmp";
                    entry.ExtractToFile(staging, overwrite: true);
                    // The manifest is non-null here because RestorableFrom returns nothing for a
                    // null manifest.
                    var expectedHash = manifest![file];
                    if (string.Equals(Sha256Hex(staging),
                            expectedHash, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(staging, target, overwrite: true);
                        ok = true;
                    }
                    File.Delete(staging);
                }
            }
            catch { ok = false; }
            outcome.Add(new RestoreOutcome(file, ok));
        }
        return outcome;
    }
}
