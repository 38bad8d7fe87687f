using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Security.Principal;

namespace LanviTia
{
    /// <summary>
    /// Kernel relaunch classification from restart log lines: each relaunch
    /// is counted and attributed to a preceding wedge restart, to a recent
    /// non-OC kernel exit, or left as an OC suspect.
    /// </summary>
    public sealed class KernelRelaunchLedger
    {
        /// <summary>
        /// Number of following lines in which a relaunch still counts as
        /// explained by a non-OC kernel exit.
        /// </summary>
        public const int ExplainedExitWindowLines = 50;

        /// <summary>
        /// All kernel relaunch lines seen.
        /// </summary>
        public int All { get; private set; }

        /// <summary>
        /// Subset of All preceded by a wedge-restart attribution line.
        /// </summary>
        public int Wedge { get; private set; }

        /// <summary>
        /// Relaunches within ExplainedExitWindowLines of a non-OC kernel exit line.
        /// </summary>
        public int Explained { get; private set; }

        private bool _wedgePending;
        private int _explainedLinesLeft;

        /// <summary>Exits NOT explained by an external restart.</summary>
        public int OcSuspect => All - Explained;

        /// <summary>Kernel exits that were neither a wedge attribution nor explained.</summary>
        public int NonWedge => All - Wedge - Explained;

        /// <summary>
        /// The window shrinks only on lines matching no predicate. After an exit line it is 50, so
        /// a relaunch on the 50th following plain line still counts as explained (1 left), but one
        /// on the 51st does not.
        /// </summary>
        public void Note(string? line)
        {
            // Checks run in this order, so a line matching more than one predicate counts only as
            // the first match. A wedge flag stays set across any number of lines until the next
            // relaunch consumes it.
            if (OcTrialPolicy.IsWedgeRestartLine(line)) _wedgePending = true;
            else if (OcTrialPolicy.IsNonOcKernelExitLine(line))
                _explainedLinesLeft = ExplainedExitWindowLines;
            else if (OcTrialPolicy.IsKernelRelaunchLine(line))
            {
                All++;
                // Wedge takes precedence over an open explained window, so one relaunch is never
                // counted as both. That keeps Wedge and Explained disjoint, so NonWedge never goes
                // negative.
                if (_wedgePending) { Wedge++; _wedgePending = false; }
                else if (_explainedLinesLeft > 0) Explained++;
                // Any relaunch closes the window, so one non-OC exit explains at most one
                // relaunch.
                _explainedLinesLeft = 0;
            }
            else if (_explainedLinesLeft > 0) _explainedLinesLeft--;
        }
    }

    /// <summary>
    /// The record behind a watch window: the window as a trial plus
    /// the KnownGood that was in force before it.
    /// </summary>
    public sealed class OcWatchRecord
    {
        public OcTrialRecord Trial { get; set; } = new();
        public List<GpuOcSetting> KnownGoodBefore { get; set; } = new();
        public DateTime StartedUtc { get; set; }

        public bool EndedByUser { get; set; }
    }

    /// <summary>
    /// UI policy for old GPU cards that the OBVITOR coin cannot use.
    /// </summary>
    public static class OldGpuNotice
    {
        /// <summary>
        /// Matches GTX 1xxx card names.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Gtx1xxx = new(
            @"\bGTX\s*1\d{3}\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// The card names in a roster that OBVITOR will reject.
        /// Distinct, roster order preserved. Empty means the roster is fine.
        /// </summary>
        public static List<string> UnsuitableForObvitor(IEnumerable<string> gpuNames)
            => gpuNames.Where(n => !string.IsNullOrWhiteSpace(n) && Gtx1xxx.IsMatch(n))
                       .Distinct().ToList();

        /// <summary>Case-insensitive COIN equality for the OBVITOR-only gate.</summary>
        public static bool IsObvitor(string? coin)
            => string.Equals((coin ?? "").Trim(), "OBVITOR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Request ordering for GUI-loaded pool stats. A generation counter plus
    /// the captured context revoke stale results.
    /// </summary>
    internal sealed class PoolStatsRequestGate
    {
        private long _generation;

        internal sealed record Context(
            string Profile, string Family, string Coin,
            string Wallet, object? Session);

        internal sealed record Request(long Generation, Context Context);

        /// <summary>
        /// Every request captured before this call becomes stale, whatever its context.
        /// </summary>
        internal void Invalidate() => _generation++;

        internal Request Capture(Context context)
            => new(_generation, context);

        /// <summary>
        /// Session is typed object, so this compares references. An equal but distinct session
        /// object counts as a different context.
        /// </summary>
        internal bool IsCurrent(Request request, Context current)
            => request.Generation == _generation
               && request.Context.Profile == current.Profile
               && request.Context.Family == current.Family
               && request.Context.Coin == current.Coin
               && request.Context.Wallet == current.Wallet
               && request.Context.Session == current.Session;

        /// <summary>
        /// Await first, then revalidate against the current context. A false tuple
        /// must cause the caller to discard the value without publishing it.
        /// </summary>
        internal async Task<(bool Accepted, T Value)> AwaitCurrentAsync<T>(
            Task<T> fetch, Request request, Func<Context> current)
        {
            T value = await fetch;
            // The context is read after the fetch completes, so a switch or Invalidate during the
            // await rejects the value. A faulted fetch throws here instead of returning.
            return (IsCurrent(request, current()), value);
        }
    }

    /// <summary>
    /// Startup source selection for the per-coin pool list from the bundled
    /// pools.json and the signed manifests beside it. Local file reads only.
    /// </summary>
    public static class PoolTableSource
    {
        /// <summary>
        /// Signed manifest path two directory levels above a pools.json path.
        /// Null when the input cannot be a path.
        /// </summary>
        public static string? SignedPathFromBundled(string? bundledPath)
        {
            try
            {
                string? dir = Path.GetDirectoryName(bundledPath);
                // The file two levels up, for example a\gpu\pools\pools.json gives
                // a\gpu\pools-manifest.signed.json. Null when either level has no parent.
                string? gpuDir = dir is null ? null : Path.GetDirectoryName(dir);
                return gpuDir is null ? null
                    : Path.Combine(gpuDir, "pools-manifest.signed.json");
            }
            catch
            {
                return null;
            }
        }

        public static string? ControlSignedPathFromBundled(string? bundledPath)
        {
            string? legacy = SignedPathFromBundled(bundledPath);
            // The legacy path was built from a non-null directory, so its parent is that same
            // directory.
            return legacy is null ? null : Path.Combine(
                Path.GetDirectoryName(legacy)!,
                "pools-control-manifest.signed.json");
        }

        private static string? AuthoritySignedPathFromBundled(string? bundledPath)
        {
            string? legacy = SignedPathFromBundled(bundledPath);
            // Same directory as the legacy manifest, under its config subfolder.
            return legacy is null ? null : Path.Combine(
                Path.GetDirectoryName(legacy)!,
                "config",
                "direct-node-authority.signed.json");
        }

        /// <summary>
        /// Highest-version non-empty profile graph. Equal versions prefer the
        /// earlier candidate, so Control wins over the older migration mirror.
        /// Every signed file is parsed from pools_b64, then must hold a
        /// non-empty JSON profiles object. Unreadable candidates are skipped.
        /// </summary>
        public static string ResolveTextFromBundled(string? bundledPath)
        {
            string best = "";
            ulong bestVersion = 0;
            foreach (string? trustedPath in new[]
            {
                AuthoritySignedPathFromBundled(bundledPath),
                ControlSignedPathFromBundled(bundledPath),
                SignedPathFromBundled(bundledPath),
                bundledPath,
            })
            {
                if (trustedPath is null) continue;
                try
                {
                    string candidateText = File.ReadAllText(trustedPath);
                    // Only the bundled file is read as plain profile JSON. Every other candidate
                    // must carry its profiles base64-encoded in pools_b64, and invalid base64
                    // throws and is skipped by the catch below.
                    if (trustedPath != bundledPath)
                    {
                        using var envelope = JsonDocument.Parse(candidateText);
                        if (!envelope.RootElement.TryGetProperty(
                                "pools_b64",
                                out var wrapped))
                        {
                            continue;
                        }
                        string? encoded = wrapped.GetString();
                        if (string.IsNullOrWhiteSpace(encoded)) continue;
                        candidateText = Encoding.UTF8.GetString(
                            Convert.FromBase64String(encoded));
                    }
                    using var profilesDoc = JsonDocument.Parse(candidateText);
                    if (!profilesDoc.RootElement.TryGetProperty(
                        "profiles",
                        out var p)
                        || p.ValueKind != JsonValueKind.Object
                        || !p.EnumerateObject().MoveNext())
                    {
                        continue;
                    }
                    // A missing or null direct_nodes_version counts as 0. A negative, fractional
                    // or non-numeric one drops the candidate entirely.
                    ulong candidateVersion = 0;
                    if (profilesDoc.RootElement.TryGetProperty(
                        "direct_nodes_version",
                        out var versionElement)
                        && versionElement.ValueKind != JsonValueKind.Null
                        && !versionElement.TryGetUInt64(out candidateVersion))
                    {
                        continue;
                    }
                    // Strict greater-than means an equal version keeps the earlier candidate in
                    // authority, control, legacy, bundled order. The first valid candidate is
                    // always taken, even at version 0.
                    if (best.Length == 0 || candidateVersion > bestVersion)
                    {
                        best = candidateText;
                        bestVersion = candidateVersion;
                    }
                }
                catch { /* candidate not readable this poll; skip */ }
            }
            // Empty string when no candidate held a non-empty profiles object.
            return best;
        }

        /// <summary>
        /// Cheap change stamp over every existing candidate (path, write time,
        /// length), so a swap of any source counts as a change and the
        /// profile list can invalidate.
        /// </summary>
        public static string StampFromBundled(string? bundledPath)
        {
            var sb = new StringBuilder();
            string? legacySigned = SignedPathFromBundled(bundledPath);
            foreach (string? path in new[]
            {
                AuthoritySignedPathFromBundled(bundledPath),
                ControlSignedPathFromBundled(bundledPath),
                legacySigned,
                bundledPath,
            })
            {
                if (path is null) continue;
                try
                {
                    // Absent files add nothing, so a candidate appearing or disappearing changes
                    // the stamp. Contents are not read, so only write time and length reveal a
                    // rewrite.
                    if (File.Exists(path))
                    {
                        var fi = new FileInfo(path);
                        sb.Append(path).Append(':')
                          .Append(fi.LastWriteTimeUtc.Ticks).Append(':')
                          .Append(fi.Length).Append('|');
                    }
                }
                catch { /* stamp is best-effort; resolve picks the file */ }
            }
            return sb.ToString();
        }
    }
}
