using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

// Keeps a zip copy of the core executables in a hidden folder beside them, together with a manifest of
// their sha256 digests, so a core file that goes missing can be restored from bytes that were on disk
// before. A restored file is only placed when its digest matches the manifest.
namespace LanviTia
{
    /// <summary>
    /// All paths derive from a bin directory passed in, so the same stash logic serves whichever
    /// directory ResolveBinDir picks.
    /// </summary>
    internal static class CoreBinaryStash
    {
        internal static readonly IReadOnlyList<string> StashedFiles = ["obvitor-wrapper.exe", "obvitor-server.exe"];
        private const string StashDirName = ".restore";
        private const string ZipName = "core.zip";
        private const string ManifestName = "core.json";

        // A candidate that already holds a core file wins; otherwise one that carries a stash manifest;
        // otherwise the fallback.
        internal static string ResolveBinDir(IEnumerable<string> candidateDirs, string fallback)
        {
            // Blank entries are dropped but order is kept, so the first qualifying candidate in
            // caller order wins.
            List<string> candidates = [.. candidateDirs.Where(d => !string.IsNullOrWhiteSpace(d))];
            foreach (string dir in candidates)
                if (StashedFiles.Any(f => File.Exists(Path.Combine(dir, f)))) return dir;
            foreach (string dir in candidates)
                if (File.Exists(ManifestPath(dir))) return dir;
            return fallback;
        }

        internal static string StashDir(string binDir) => Path.Combine(binDir, StashDirName);
        internal static string ZipPath(string binDir) => Path.Combine(StashDir(binDir), ZipName);
        internal static string ManifestPath(string binDir) => Path.Combine(StashDir(binDir), ManifestName);

        internal static string Sha256Hex(string path)
        {
            using FileStream fs = File.OpenRead(path);
            // Lowercase hex of 64 characters; manifest comparisons ignore case, so uppercase
            // digests still match.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }

        // Refresh is needed when there is no (or an empty) manifest while current files exist, or when a current
        // file is missing from the manifest or its sha256 disagrees with it.
        internal static bool NeedsRefresh(IReadOnlyDictionary<string, string> currentHashes, IReadOnlyDictionary<string, string>? stashedManifest)
        {
            // With no usable manifest, refresh only when there is something to stash; no manifest
            // and no files means false.
            if (stashedManifest == null || stashedManifest.Count == 0) return currentHashes.Count > 0;
            foreach ((string name, string hash) in currentHashes)
                if (!stashedManifest.TryGetValue(name, out string? stashed)
                    || !string.Equals(stashed, hash, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Restorable from the stash: the named files the stash set knows, that the stash manifest carries a digest for.
        internal static IReadOnlyList<string> RestorableFrom(IEnumerable<string> missingFiles, IReadOnlyDictionary<string, string>? stashedManifest)
            => stashedManifest == null
                ? Array.Empty<string>()
                : missingFiles.Where(f => StashedFiles.Contains(f, StringComparer.OrdinalIgnoreCase) && stashedManifest.ContainsKey(f))
                              .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        internal static IReadOnlyDictionary<string, string>? ReadManifest(string binDir)
        {
            string manifest = ManifestPath(binDir);
            if (!File.Exists(manifest)) return null;
            try
            {
                Dictionary<string, string>? m = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifest));
                // Rewrapped with OrdinalIgnoreCase so lookups by file name match regardless of
                // case.
                return m == null ? null : new Dictionary<string, string>(m, StringComparer.OrdinalIgnoreCase);
            }
            catch { return null; } // an unreadable manifest is treated as no manifest
        }

        // Rewrites the stash when the current files differ from it: the zip is built at a temp path and moved into
        // place, then the manifest of the digests read from the files is written. Returns true only when the stash
        // was rewritten.
        internal static bool EnsureStash(string binDir)
        {
            try
            {
                // All core files must be present; a partial set is not stashed.
                List<(string Name, string Path)> items = [.. StashedFiles.Select(f => (Name: f, Path: Path.Combine(binDir, f)))
                                                                          .Where(x => File.Exists(x.Path))];
                // A partial set returns false and leaves any existing stash and manifest
                // untouched.
                if (items.Count < StashedFiles.Count) return false;
                Dictionary<string, string> hashes = items.ToDictionary(x => x.Name, x => Sha256Hex(x.Path), StringComparer.OrdinalIgnoreCase);
                // Unchanged digests mean no rewrite, so repeated calls do no disk writes.
                if (!NeedsRefresh(hashes, ReadManifest(binDir))) return false;

                Directory.CreateDirectory(StashDir(binDir));
                string tmpZip = ZipPath(binDir) + ".tmp";
                // A leftover temp zip from an interrupted run is removed first, because Create
                // mode needs a new file.
                if (File.Exists(tmpZip)) File.Delete(tmpZip);
                using (ZipArchive archive = ZipFile.Open(tmpZip, ZipArchiveMode.Create))
                    foreach ((string name, string path) in items)
                        archive.CreateEntryFromFile(path, name, CompressionLevel.Optimal);
                // The zip is replaced before the manifest; if the manifest write then fails, the
                // old manifest disagrees with the files and the next call refreshes again.
                File.Move(tmpZip, ZipPath(binDir), overwrite: true);
                // The manifest records the digests computed before zipping, which are the digests
                // a restore checks against.
                File.WriteAllText(ManifestPath(binDir), JsonSerializer.Serialize(hashes));
                return true;
            }
            catch { return false; } // best-effort
        }

        internal readonly record struct RestoreOutcome(string File, bool Ok);

        // Restores the missing files the stash can supply. Each zip entry is extracted to a temp path and its
        // sha256 is matched against the manifest read at restore time; only on a match is it copied into place.
        // A file that cannot be restored is reported with Ok = false.
        internal static IReadOnlyList<RestoreOutcome> Restore(string binDir, IEnumerable<string> missingFiles)
        {
            IReadOnlyDictionary<string, string>? manifest = ReadManifest(binDir);
            IReadOnlyList<string> candidates = RestorableFrom(missingFiles, manifest);
            List<RestoreOutcome> outcomes = [];
            if (candidates.Count == 0) return outcomes;
            string zipPath = ZipPath(binDir);
            // Without a zip every candidate is reported as failed rather than dropped.
            if (!File.Exists(zipPath)) return candidates.Select(f => new RestoreOutcome(f, false)).ToList();
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            foreach (string name in candidates)
            {
                bool ok = false;
                try
                {
                    ZipArchiveEntry? entry = archive.GetEntry(name);
                    if (entry != null)
                    {
                        string dest = Path.Combine(binDir, name);
                        string tmp = dest + ".restore.tmp";
                        entry.ExtractToFile(tmp, overwrite: true);
                        // Candidates come from RestorableFrom, so the manifest is non-null here
                        // and holds this key.
                        string expected = manifest![name];
                        if (string.Equals(Sha256Hex(tmp), expected, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Copy(tmp, dest, overwrite: true);
                            ok = true;
                        }
                        File.Delete(tmp); // a digest mismatch leaves the missing file missing
                    }
                }
                catch { ok = false; } // restore is best-effort per file
                outcomes.Add(new RestoreOutcome(name, ok));
            }
            return outcomes;
        }
    }
}
