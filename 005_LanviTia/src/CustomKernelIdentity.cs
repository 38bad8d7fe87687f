/*
 * Confirms that an executable file is the miner brand the caller selected, and throws
 * KernelIdentityException otherwise. Check maps the AMD variant names to their base brand, then
 * rejects files over 512 MiB and any image that is not a PE executable. It then scans the whole
 * file in 64 KiB chunks for each brand's marker pattern. The file passes when the expected brand
 * is the only one matched. A wildrig file with no markers passes only if its exact length and
 * SHA-256 appear in the pinned table.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviTia;

internal sealed class KernelIdentityException : InvalidOperationException
{
    public KernelIdentityException() : base("The program cannot be identified as the selected supported miner.") { }
}

internal static class CustomKernelIdentity
{
    /// <summary>
    /// Non-backtracking matching keeps each scan linear in the window length.
    /// </summary>
    private static Regex Pattern(string p) => new(p,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private static readonly Dictionary<string, Regex> Brands = new()
    {
        ["peakminer"] = Pattern(@"peakminer(?:\.exe|::|\s+[vV]?\d+\.)"),
        ["wildrig"] = Pattern(@"wildrig(?:\.exe|\s+multi)"),
        ["onezerominer"] = Pattern(@"onezerominer(?:\.exe|\s+[vV]?\d+\.)"),
        ["srbminer"] = Pattern(@"srbminer-multi(?:\.exe|\s+[vV]?\d+\.)")
    };
    private static readonly Dictionary<long, string> PackedWildRigDigests = new()
    {
        [29_483_008] = "F0CC91E4F6BDEA9E0C90D6A63DC60AF83939BAD9AE03C43E3BC4150103A50CD8",
        [29_568_000] = "49C7095645F0DE7D803172D8133CB7FE10D73848266666CD2086B0F9D694DEDA"
    };
    public static void Check(string path, string expected)
    {
        // The AMD variants carry the same markers as their base brands, so they are checked under
        // the base name.
        expected = expected == "wildrig-amd" ? "wildrig" : expected == "srbminer-amd" ? "srbminer" : expected;
        if (!Brands.ContainsKey(expected)) throw new KernelIdentityException();
        using var file = File.OpenRead(path);
        if (file.Length > 512L * 1024 * 1024) throw new KernelIdentityException();
        try
        {
            using var pe = new System.Reflection.PortableExecutable.PEReader(file, System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
            // Must be an executable image, not a DLL.
            if (pe.PEHeaders.PEHeader is null || pe.PEHeaders.CoffHeader.Characteristics.HasFlag(System.Reflection.PortableExecutable.Characteristics.Dll))
                throw new KernelIdentityException();
        }
        catch (BadImageFormatException) { throw new KernelIdentityException(); }
        // The PE reader moved the stream, so the scan has to start again from byte zero.
        file.Position = 0;
        var matches = new HashSet<string>();
        var buffer = new byte[64 * 1024];
        var tail = "";
        int n;
        while ((n = file.Read(buffer)) > 0)
        {
            // Latin1 turns each byte into exactly one char, so ASCII markers in the binary appear
            // unchanged in the text.
            var window = tail + Encoding.Latin1.GetString(buffer, 0, n);
            foreach (var brand in Brands)
                if (brand.Value.IsMatch(window)) matches.Add(brand.Key);
            // Keep enough suffix for a marker crossing a read boundary; no full-file retention.
            tail = window[^Math.Min(window.Length, 256)..];
        }
        // A file showing markers of two brands is rejected even when one of them is the expected
        // brand.
        if (matches.Count == 1 && matches.Contains(expected)) return;
        // Packed builds carry no identity strings; only accept pinned whole-file digests
        // for known executable sizes.
        if (matches.Count == 0 && expected == "wildrig"
            && PackedWildRigDigests.TryGetValue(file.Length, out var digest))
        {
            // The scan left the stream at its end, so it must be rewound before hashing the whole
            // file.
            file.Position = 0;
            if (Convert.ToHexString(SHA256.HashData(file)) == digest) return;
        }
        throw new KernelIdentityException();
    }
}
