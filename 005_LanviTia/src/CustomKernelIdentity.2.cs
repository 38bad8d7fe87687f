/*
 * Checks that a chosen executable is a non-DLL PE program of the selected supported miner kind,
 * then copies its whole extracted folder into a new generation directory under the client root's
 * downloads store, with a sha256 digest for each file and a kernel.json descriptor. Import scans
 * the folder, copies it into a pending directory, then rescans and rehashes the source to prove
 * nothing changed during the copy. It rechecks the copied executable and only then renames the
 * pending directory to its final GUID name. CustomKernelTransaction then commits the returned
 * descriptor path into settings or discards it through a callback, for which
 * DiscardUnpublishedImport deletes such a generation.
 */
using System.IO;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>
/// Check throws this same exception, with one message, for each rejection it tests, so a caller
/// cannot tell which check failed.
/// </summary>
internal sealed class KernelIdentityException : InvalidOperationException
{
    public KernelIdentityException() : base("The program cannot be identified as the selected supported miner.") { }
}

internal static class CustomKernelIdentity
{
    /// <summary>
    /// Each kind is recognised by its name followed by a suffix such as ".exe" or a version-like
    /// number, searched for in the file's bytes read as Latin1 text; case is ignored.
    /// </summary>
    private static readonly Dictionary<string, Regex> Brands = new()
    {
        ["peakminer"] = Pattern(@"peakminer(?:\.exe|::|\s+[vV]?\d+\.)"),
        ["wildrig"] = Pattern(@"wildrig(?:\.exe|\s+multi)"),
        ["onezerominer"] = Pattern(@"onezerominer(?:\.exe|\s+[vV]?\d+\.)"),
        ["srbminer"] = Pattern(@"srbminer-multi(?:\.exe|\s+[vV]?\d+\.)")
    };

    /// <summary>
    /// Keyed by exact file length. This is used only for the "wildrig" kind when no brand text was
    /// found, and the whole file's sha256 must then equal the stored hex; Convert.ToHexString
    /// yields uppercase and == is case-sensitive, so stored values must stay uppercase.
    /// </summary>
    private static readonly Dictionary<long, string> PackedWildRigDigests = new()
    {
        [29483008] = "F0CC91E4F6BDEA9E0C90D6A63DC60AF83939BAD9AE03C43E3BC4150103A50CD8",
        [29568000] = "49C7095645F0DE7D803172D8133CB7FE10D73848266666CD2086B0F9D694DEDA"
    };

    private static Regex Pattern(string p) => new(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static void Check(string path, string expected)
    {
        // The AMD variants are folded onto their base kind before lookup, so "srbminer-amd" is
        // checked against the "srbminer" pattern.
        expected = expected == "wildrig-amd" ? "wildrig" : expected == "srbminer-amd" ? "srbminer" : expected;
        if (!Brands.ContainsKey(expected)) throw new KernelIdentityException();
        using FileStream fs = File.OpenRead(path);
        // Files above 512 MiB (512 << 20 bytes) are refused before any parsing or scanning.
        if (fs.Length > 512 << 20) throw new KernelIdentityException();
        try
        {
            using PEReader pe = new(fs, PEStreamOptions.LeaveOpen);
            // A PE optional header is required and DLLs are rejected; LeaveOpen keeps the stream
            // usable for the text scan that follows.
            if (pe.PEHeaders.PEHeader is null || (pe.PEHeaders.CoffHeader.Characteristics & Characteristics.Dll) != 0) throw new KernelIdentityException();
        }
        catch (BadImageFormatException) { throw new KernelIdentityException(); }
        // PEReader has moved the stream position, so the scan must start again from the beginning.
        fs.Position = 0;
        HashSet<string> matched = [];
        byte[] buf = new byte[1 << 16];
        // prev carries the last 256 characters of the previous window into the next one, so a name
        // split across a 64 KiB read boundary still matches.
        string prev = "";
        int r;
        while ((r = fs.Read(buf)) > 0)
        {
            string window = prev + Encoding.Latin1.GetString(buf, 0, r);
            foreach (KeyValuePair<string, Regex> kv in Brands) if (kv.Value.IsMatch(window)) matched.Add(kv.Key);
            prev = window.Length <= 256 ? window : window[^256..];
        }
        // Exactly one brand may appear and it must be the expected one; a file whose text matches
        // both the peakminer and wildrig patterns is rejected even when either one was expected.
        if (matched.Count == 1 && matched.Contains(expected)) return;
        // Fallback for files with no brand text at all: only a known length whose full digest
        // matches is accepted.
        if (matched.Count == 0 && expected == "wildrig" && PackedWildRigDigests.TryGetValue(fs.Length, out string? digest))
        {
            fs.Position = 0;
            if (Convert.ToHexString(SHA256.HashData(fs)) == digest) return;
        }
        throw new KernelIdentityException();
    }
}

internal static class CustomKernelStore
{
    private const long MaxImportBytes = 2147483648L;

    /// <summary>
    /// Copies at most remaining bytes and returns the count copied. Each read asks for one byte
    /// more than the budget, so an oversized source is caught without writing past it; e.g. with
    /// remaining 10 and an 11-byte source, n is 11 &gt; 10 and it throws.
    /// </summary>
    internal static long CopyWithinBudget(Stream source, Stream target, long remaining)
    {
        if (remaining < 0) throw new IOException("Kernel folder exceeds the import limit (2 GB / 10000 files).");
        byte[] b = new byte[81920]; long copied = 0;
        while (true)
        {
            int n = source.Read(b, 0, (int)Math.Min(b.Length, remaining + 1));
            if (n == 0) return copied;
            if (n > remaining) throw new IOException("Kernel folder exceeds the import limit (2 GB / 10000 files).");
            target.Write(b, 0, n); remaining -= n; copied += n;
        }
    }

    /// <summary>
    /// Deletes only when the descriptor is root/downloads/custom-kernels/&lt;miner&gt;/&lt;32-hex
    /// GUID&gt;/kernel.json; any other path, such as a ".import-" pending folder or a settings
    /// file, is left alone.
    /// </summary>
    internal static void DiscardUnpublishedImport(string root, string miner, string descriptor)
    {
        if (!Supports(miner)) return;
        string exact = Path.GetFullPath(Path.Combine(root, "downloads", "custom-kernels", miner));
        string full = Path.GetFullPath(descriptor);
        string? generation = Path.GetDirectoryName(full);
        if (generation is null || !Path.GetFileName(full).Equals("kernel.json", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetDirectoryName(generation), exact, StringComparison.OrdinalIgnoreCase)
            || !Guid.TryParseExact(Path.GetFileName(generation), "N", out _)) return;
        // Walks from the generation folder up to the root and returns without deleting if any
        // existing directory on the way is a reparse point.
        for (DirectoryInfo? d = new(generation); d is not null; d = d.Parent)
        {
            if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) return;
            if (string.Equals(d.FullName, Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) break;
        }
        if (Directory.Exists(generation)) Directory.Delete(generation, true); // delete exactly the unpublished generation, never descriptors or settings
    }

    /// <summary>
    /// The AMD variants map to the same executable names as their base kinds.
    /// </summary>
    public static bool Supports(string miner) => miner is "wildrig" or "wildrig-amd" or "peakminer" or "onezerominer" or "srbminer" or "srbminer-amd";
    public static string ExecutableName(string miner) => miner switch
    {
        "wildrig" or "wildrig-amd" => "wildrig.exe",
        "peakminer" => "peakminer.exe",
        "onezerominer" => "onezerominer.exe",
        "srbminer" or "srbminer-amd" => "SRBMiner-MULTI.exe",
        _ => throw new InvalidOperationException("This kernel type is not supported for custom import.")
    };

    /// <summary>Imports the extracted folder holding the miner's executable into the client root's store.</summary>
    internal static Task<string> ImportFromDirectoryAsync(string miner, string directory) =>
        Task.Run(() => Import(ClientSettingsPaths.ClientRootDir(), miner, Path.Combine(directory, ExecutableName(miner))));

    /// <summary>
    /// Returns the full path of the published kernel.json descriptor.
    /// </summary>
    public static string Import(string root, string miner, string executable)
    {
        if (!Supports(miner)) throw new InvalidOperationException("This kernel type is not supported for custom import.");
        string exe = Path.GetFullPath(executable);
        if (!File.Exists(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Select the kernel executable from its extracted folder.");
        string dir = Path.GetDirectoryName(exe)!;
        string source = Path.GetFullPath(Path.Combine(root, "downloads", "custom-kernels")) + Path.DirectorySeparatorChar;
        string live = Path.GetFullPath(Path.Combine(root, "custom-kernels")) + Path.DirectorySeparatorChar;
        // Rejects a folder inside either store, and a folder that contains the downloads store,
        // whose copy would include the store itself.
        if ((dir + Path.DirectorySeparatorChar).StartsWith(source, StringComparison.OrdinalIgnoreCase)
            || (dir + Path.DirectorySeparatorChar).StartsWith(live, StringComparison.OrdinalIgnoreCase)
            || source.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Select the original extracted folder, not an existing import.");
        CustomKernelIdentity.Check(exe, miner);
        List<string> paths = [];
        long bytes = 0;
        void Scan(string d)
        {
            // A link is a path redirection — following it would copy files that never
            // entered the import, so the whole tree (links included) is rejected.
            if ((File.GetAttributes(d) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked folders cannot be imported.");
            foreach (string f in Directory.EnumerateFiles(d))
            {
                if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked files cannot be imported.");
                long len = new FileInfo(f).Length;
                // Limits are 10000 files and 2 GiB in total; writing the test as len >
                // MaxImportBytes - bytes avoids overflowing bytes + len.
                if (paths.Count >= 10000 || len < 0 || len > MaxImportBytes - bytes) throw new IOException("Kernel folder exceeds the import limit (2 GB / 10000 files).");
                paths.Add(f); bytes += len;
            }
            foreach (string e in Directory.EnumerateDirectories(d)) Scan(e);
        }
        Scan(dir);
        // proved is the file set from the first scan, compared after copying.
        HashSet<string> proved = new(paths, StringComparer.OrdinalIgnoreCase); string id = Guid.NewGuid().ToString("N");
        // The copy is built under a ".import-" name and becomes visible under its GUID name only
        // through the final Directory.Move.
        string pending = Path.Combine(source, miner, ".import-" + id);
        string final = Path.Combine(source, miner, id);
        string linkCheck = Path.GetFullPath(root);
        // Checks the root itself (the "" part), then downloads, custom-kernels and the miner
        // folder for links before anything is created beneath them.
        foreach (string part in (string[])["", "downloads", "custom-kernels", miner])
        {
            linkCheck = Path.Combine(linkCheck, part);
            if (Directory.Exists(linkCheck) && (File.GetAttributes(linkCheck) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked import destinations are not supported.");
        }
        Directory.CreateDirectory(pending);
        try
        {
            // remaining is shared across all files, so the total copied stays within 2 GiB even if
            // files grew after the scan.
            Dictionary<string, string> hashes = new(StringComparer.Ordinal); long remaining = MaxImportBytes;
            foreach (string src in paths)
            {
                string rel = Path.GetRelativePath(dir, src);
                if (rel.Equals("kernel.json", StringComparison.OrdinalIgnoreCase)) throw new IOException("The name kernel.json is reserved for the import descriptor.");
                string p = Path.Combine(pending, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // Link check again right before reading: a file swapped for a link after the scan
                // must not be followed into the import.
                if ((File.GetAttributes(src) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Linked files cannot be imported.");
                using (FileStream sFs = new(src, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (FileStream dFs = new(p, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    remaining -= CopyWithinBudget(sFs, dFs, remaining);
                using FileStream hFs = File.OpenRead(p);
                // The digest is taken from the copy, keyed by relative path with forward slashes.
                hashes[rel.Replace('\\', '/')] = Convert.ToHexString(SHA256.HashData(hFs)).ToLowerInvariant();
            }
            // Second scan: the source must still hold the same file set, and each source file must
            // hash to the same digest as its copy, else KernelImportChangedException.
            paths.Clear(); bytes = 0; Scan(dir);
            if (!proved.SetEquals(paths)) throw new KernelImportChangedException();
            foreach (string src in paths)
            {
                string rel = Path.GetRelativePath(dir, src).Replace('\\', '/');
                using FileStream hFs = new(src, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (Convert.ToHexString(SHA256.HashData(hFs)).ToLowerInvariant() != hashes[rel]) throw new KernelImportChangedException();
            }
            string file = Path.GetFileName(exe), kernelPath = Path.Combine(pending, file);
            // Identity is checked again on the copied bytes, which are the ones that get
            // published.
            CustomKernelIdentity.Check(kernelPath, miner);
            string desired = ExecutableName(miner);
            // A differently named executable is renamed to the kind's canonical name, and its
            // digest entry moves with it; it sits at the folder root, so its relative key is just
            // the file name.
            if (!file.Equals(desired, StringComparison.OrdinalIgnoreCase))
            {
                File.Move(kernelPath, Path.Combine(pending, desired));
                hashes[desired] = hashes[file]; hashes.Remove(file); file = desired;
            }
            File.WriteAllText(Path.Combine(pending, "kernel.json"), System.Text.Json.JsonSerializer.Serialize(new { miner, source = "custom", file, sha256 = hashes }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Directory.Move(pending, final); return Path.Combine(final, "kernel.json");
        }
        catch
        {
            // Discard only this generation's pending directory — never a descriptor, setting, or prior import.
            if (Path.GetFullPath(pending).StartsWith(source, StringComparison.OrdinalIgnoreCase)) Directory.Delete(pending, true);
            throw;
        }
    }
}

/// <summary>
/// Signals that the source folder changed between the copy and the verification.
/// </summary>
internal sealed class KernelImportChangedException : IOException { public KernelImportChangedException() { } }

// Transaction helpers for choosing and importing a custom kernel. Persistence and the import steps
// are passed in as callbacks, so the helpers hold no state of their own.
internal static class CustomKernelTransaction
{
    /// <summary>
    /// Works on a deep copy made by a JSON round-trip, so current is not modified by a validation
    /// throw or a failed persist. Enabling requires a descriptor path that exists as a file, and
    /// the result pairs the copy with persist's answer.
    /// </summary>
    internal static (Settings Settings, bool Committed) CommitChoice(
        Settings current, string miner, string? descriptor, bool enabled, Func<Settings, bool> persist)
    {
        if (!CustomKernelStore.Supports(miner)) throw new InvalidOperationException("This kernel type is not supported for custom import.");
        Settings d = System.Text.Json.JsonSerializer.Deserialize<Settings>(System.Text.Json.JsonSerializer.Serialize(current))!;
        if (descriptor is not null) d.CustomKernels[miner] = descriptor;
        if (enabled && (!d.CustomKernels.TryGetValue(miner, out string? valid) || !File.Exists(valid)))
            throw new FileNotFoundException("Select the kernel executable from its extracted folder.");
        d.CustomKernelEnabled[miner] = enabled;
        return (d, persist(d));
    }

    /// <summary>
    /// If import itself throws, nothing is discarded and the exception propagates.
    /// </summary>
    internal static async Task<bool> ImportAsync(
        Func<Task<string>> import, Func<bool> current, Action<string> commit, Action<string> discard)
    {
        // Whether the import is still wanted is checked after it finishes; a stale import is discarded.
        string descriptor = await import();
        try
        {
            if (!current()) { discard(descriptor); return false; }
            commit(descriptor);
            return true;
        }
        catch
        {
            // A failure in discard is swallowed so that the commit's exception is the one
            // rethrown.
            try { discard(descriptor); } catch { } // a failed commit discards the import
            throw;
        }
    }
}
