using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanviTia
{
    /// <summary>
    /// Flags GTX 10-series cards, which are unsuitable for mining OBVITOR.
    /// </summary>
    public static class OldGpuNotice
    {
        // "GTX" followed by a four-digit number starting with 1.
        static readonly Regex Gtx1xxx = new Regex(@"\bGTX\s*1\d{3}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Distinct GTX 1xxx names in display order, for the warning text.</summary>
        public static List<string> UnsuitableForObvitor(IEnumerable<string> gpuNames) =>
            gpuNames.Where(n => !string.IsNullOrWhiteSpace(n) && Gtx1xxx.IsMatch(n))
                .Distinct().ToList();

        /// <summary>
        /// Null counts as empty. The coin is trimmed and matched ignoring case.
        /// </summary>
        public static bool IsObvitor(string coin) =>
            string.Equals((coin ?? "").Trim(), "OBVITOR", StringComparison.OrdinalIgnoreCase);
    }

    // Snapshot identity for pool-stats poll freshness: a result only counts when the gate's
    // generation and the whole context (profile, family, coin, wallet, session) are unchanged.
    internal sealed class PoolStatsRequestGate
    {
        long _generation;

        /// <summary>
        /// Bumping the generation makes every request captured earlier stale, whatever its context.
        /// </summary>
        internal void Invalidate() => _generation++;
        internal Request Capture(Context context) => new Request(_generation, context);

        internal bool IsCurrent(Request request, Context current)
        {
            // Strings compare by value. Session is typed object, so == here is reference identity.
            return request.Generation == _generation &&
                   request.Context.Profile == current.Profile &&
                   request.Context.Family == current.Family &&
                   request.Context.Coin == current.Coin &&
                   request.Context.Wallet == current.Wallet &&
                   request.Context.Session == current.Session;
        }

        internal async Task<(bool Current, T Value)> AwaitCurrentAsync<T>(
            Task<T> fetch, Request request, Func<Context> current)
        {
            // The current context is read only after the fetch completes, so a change made during
            // the fetch is caught. The value is returned even when stale, and the caller decides
            // what to do with it.
            T value = await fetch;
            return (IsCurrent(request, current()), value);
        }

        internal sealed record Context(string Profile, string Family, string Coin, string Wallet,
            object Session);
        internal sealed record Request(long Generation, Context Context);
    }

    /// <summary>Locates and resolves the pool table: the bundled table and the signed overlays
    /// that sit beside its parent directory.</summary>
    public static class PoolTableSource
    {
        /// <summary>The signed overlay two directory levels above the bundled table, or null when
        /// the path has no such parent.</summary>
        public static string SignedPathFromBundled(string bundledPath)
        {
            // The catch turns path-parsing exceptions into null, the same result as a path with no
            // grandparent.
            try
            {
                string dir = System.IO.Path.GetDirectoryName(bundledPath);
                string root = dir == null ? null : System.IO.Path.GetDirectoryName(dir);
                // For example, "/app/data/pools.json" gives "/app/pools-manifest.signed.json".
                return root == null ? null : System.IO.Path.Combine(root, "pools-manifest.signed.json");
            }
            catch { return null; }
        }

        /// <summary>Control-plane summary sibling of <see cref="SignedPathFromBundled"/>.</summary>
        public static string ControlSignedPathFromBundled(string bundledPath)
        {
            string signed = SignedPathFromBundled(bundledPath);
            // This sits in the same folder as the signed overlay, e.g.
            // "/app/pools-control-manifest.signed.json".
            return signed == null ? null : System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(signed), "pools-control-manifest.signed.json");
        }

        /// <summary>The direct-node authority file, in the config folder beside the signed
        /// overlay.</summary>
        static string AuthoritySignedPathFromBundled(string bundledPath)
        {
            string signed = SignedPathFromBundled(bundledPath);
            return signed == null ? null : System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(signed), "config", "direct-node-authority.signed.json");
        }

        /// <summary>The identity of every present candidate (path, write time and length), so a
        /// change to any of them can be detected.</summary>
        public static string StampFromBundled(string bundledPath)
        {
            var stamp = new System.Text.StringBuilder();
            string signed = SignedPathFromBundled(bundledPath);
            // These are the same candidates, in the same order, that ResolveTextFromBundled reads.
            string[] candidates = { AuthoritySignedPathFromBundled(bundledPath),
                ControlSignedPathFromBundled(bundledPath), signed, bundledPath };
            foreach (var candidate in candidates)
            {
                if (candidate == null) continue;
                try
                {
                    if (System.IO.File.Exists(candidate))
                    {
                        var info = new System.IO.FileInfo(candidate);
                        stamp.Append(candidate).Append(':').Append(info.LastWriteTimeUtc.Ticks)
                            .Append(':').Append(info.Length).Append('|');
                    }
                }
                catch { /* an unstattable candidate is simply not part of the stamp */ }
            }
            // This is empty when no candidate exists, so a stamp change covers files appearing,
            // vanishing or being rewritten.
            return stamp.ToString();
        }

        /// <summary>The text of the effective pool table. A malformed or unreadable candidate is
        /// skipped; among the valid ones the first wins unless a later one carries a higher
        /// direct_nodes_version.</summary>
        public static string ResolveTextFromBundled(string bundledPath)
        {
            // An empty string is returned when no candidate yields a usable table.
            string best = ""; ulong bestVersion = 0;
            foreach (var c in new[] { AuthoritySignedPathFromBundled(bundledPath),
                ControlSignedPathFromBundled(bundledPath), SignedPathFromBundled(bundledPath), bundledPath })
            {
                if (c == null) continue;
                try
                {
                    string j = System.IO.File.ReadAllText(c);
                    // Overlays are envelopes whose pools_b64 holds the table as base64 UTF-8 JSON.
                    // Only the bundled file is read as plain JSON.
                    if (c != bundledPath)
                    {
                        using var env = System.Text.Json.JsonDocument.Parse(j);
                        if (!env.RootElement.TryGetProperty("pools_b64", out var b64)) continue;
                        var raw = b64.GetString();
                        if (string.IsNullOrWhiteSpace(raw)) continue;
                        // Invalid base64 throws here, and the catch below skips the candidate. A
                        // missing or unreadable file is skipped the same way.
                        j = System.Text.Encoding.UTF8.GetString(System.Convert.FromBase64String(raw));
                    }
                    using var d = System.Text.Json.JsonDocument.Parse(j);
                    // The table must have a non-empty profiles object.
                    if (!d.RootElement.TryGetProperty("profiles", out var profiles) ||
                        profiles.ValueKind != System.Text.Json.JsonValueKind.Object ||
                        !profiles.EnumerateObject().MoveNext())
                        continue;
                    // A higher direct_nodes_version always wins; an absent version counts as 0.
                    ulong version = 0;
                    // An explicit null also counts as 0. A present value that is not an unsigned
                    // 64-bit integer (negative, fractional, a string) disqualifies the candidate.
                    if (d.RootElement.TryGetProperty("direct_nodes_version", out var versionElement) &&
                        versionElement.ValueKind != System.Text.Json.JsonValueKind.Null &&
                        !versionElement.TryGetUInt64(out version))
                        continue;
                    // The strict > keeps the earlier candidate on a tie, so priority runs
                    // authority, control, signed, bundled. For example, authority at version 3
                    // loses to bundled at version 5.
                    if (best.Length == 0 || version > bestVersion) { best = j; bestVersion = version; }
                }
                catch { }
            }
            return best;
        }
    }
}
