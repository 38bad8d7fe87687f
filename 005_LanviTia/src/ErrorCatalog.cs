/*
 * Loads an embedded JSON catalog of error-classification entries the first time it is used, then
 * classifies raw text by returning the first entry whose keyword and regex rules all hold. Match
 * walks the entries in catalog order, so earlier entries take precedence. A second lazy map links
 * each entry's Chinese and English sentences, both plain and redacted through LogSanitizer, to
 * that entry's severity. SeverityOfMessage uses this map to recover a severity from text that is
 * already displayed, and retries with the ClientI18n.ToEnglish form. Parse can also be called
 * directly on any JSON text.
 */
namespace LanviTia;

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

internal static class ErrorCatalog
{
    /// <summary>
    /// Load runs once, on the first read of Entries, and the list it returns is cached from then
    /// on; a failed load caches an empty list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<Entry>> _entries = new(Load);
    // sentence text (Chinese and/or English, both redacted and plain) -> catalog severity.
    private static readonly Lazy<Dictionary<string, ErrorSeverity>> _bySentence = new(() =>
    {
        var map = new Dictionary<string, ErrorSeverity>(StringComparer.Ordinal);
        foreach (var entry in Entries)
        {
            foreach (var s in new[] { entry.Chinese, entry.English, LogSanitizer.Redact(entry.Chinese, true), LogSanitizer.Redact(entry.English, false) })
            {
                var t = (s ?? "").Trim();
                // The first writer wins: when two entries share a sentence, the earlier entry's
                // severity is kept, and blank sentences are skipped.
                if (t.Length > 0 && !map.ContainsKey(t)) map[t] = entry.Severity;
            }
        }
        return map;
    });

    internal static IReadOnlyList<Entry> Entries => _entries.Value;

    internal static Entry? Match(string raw)
    {
        var text = (raw ?? "").Trim();
        if (text.Length == 0) return null;
        // The first match in catalog order wins, so a broader entry placed before a narrower one
        // hides it for every text both of them match.
        foreach (var entry in Entries)
            if (entry.Matches(text)) return entry;
        return null;
    }

    // The severity the catalog gave the sentence that produced this displayed (Chinese/English) text, redacted or not.
    // Null when it's not from the catalog.
    internal static ErrorSeverity? SeverityOfMessage(string displayed)
    {
        if (string.IsNullOrWhiteSpace(displayed)) return null;
        if (_bySentence.Value.TryGetValue(displayed.Trim(), out var s)) return s;
        // also try the English form of the displayed text.
        var opposite = ClientI18n.ToEnglish(displayed);
        return opposite != null && _bySentence.Value.TryGetValue(opposite.Trim(), out s) ? s : null;
    }

    internal static IReadOnlyList<Entry> Parse(string json)
    {
        // Comments and trailing commas are accepted. A missing "entries" property throws
        // KeyNotFoundException, and a non-array one throws InvalidOperationException.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var list = new List<Entry>();
        foreach (var el in doc.RootElement.GetProperty("entries").EnumerateArray())
        {
            // Missing or non-array fields become empty arrays and empty strings are dropped. An
            // "all" group left empty can never be satisfied, so its entry never matches.
            string[] Arr(string name) => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                : [];
            string[][] Groups(string name) => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(g => g.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()).ToArray()
                : [];
            string Str(string name) => el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
            // Severity names are compared case-insensitively. A missing or unknown severity
            // throws, and that aborts the whole parse.
            var severity = Str("severity").ToLowerInvariant() switch
            {
                "fatal" => ErrorSeverity.Fatal,
                "error" => ErrorSeverity.Error,
                "warn" => ErrorSeverity.Warn,
                "info" => ErrorSeverity.Info,
                "hidden" => ErrorSeverity.Hidden,
                var s => throw new InvalidDataException($"error catalog: bad severity '{s}' in {Str("code")}"),
            };
            var regexText = Str("regex");
            list.Add(new Entry(
                Str("code"), severity,
                Arr("any"), Groups("all"),
                regexText.Length > 0 ? new Regex(regexText, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant) : null,
                Arr("none"),
                Str("zh"), Str("en"),
                Arr("samples"), Arr("counter_samples")));
        }
        return list;
    }

    private static IReadOnlyList<Entry> Load()
    {
        var asm = typeof(ErrorCatalog).Assembly;
        var name = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("ErrorCatalog.json", StringComparison.OrdinalIgnoreCase));
        // When no resource name ends with this suffix, the catalog is empty and Match returns null
        // for every text.
        if (name is null) return [];
        try
        {
            using var stream = asm.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch
        {
            // Any read or parse failure yields an empty catalog instead of an exception.
            return [];
        }
    }

    private static bool ContainsAny(string text, string[] values)
    {
        foreach (var value in values)
            if (text.Contains(value, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    internal sealed record Entry(
        string Code, ErrorSeverity Severity,
        string[] Any, string[][] All, Regex? Pattern, string[] None,
        string Chinese, string English,
        string[] Samples, string[] CounterSamples)
    {
        /// <summary>
        /// Chinese text is returned as stored; English text is passed through ClientI18n.Tr.
        /// </summary>
        internal string Message(bool zh) => zh ? Chinese : ClientI18n.Tr(English);

        /// <summary>
        /// Every rule must hold. At least one Any value must appear unless Any is empty, each All
        /// group needs one hit, Pattern must match, and no None value may appear; all substring
        /// checks ignore case. Example: Any ["timeout"], All [["pool","stratum"]], None ["retry"]
        /// matches "Stratum TIMEOUT" but rejects "pool timeout, retry".
        /// </summary>
        internal bool Matches(string text)
        {
            if (Any.Length > 0 && !ContainsAny(text, Any)) return false;
            foreach (var group in All)
                if (!ContainsAny(text, group)) return false;
            if (Pattern is not null && !Pattern.IsMatch(text)) return false;
            if (None.Length > 0 && ContainsAny(text, None)) return false;
            return true;
        }
    }
}
