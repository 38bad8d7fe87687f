/*
 * Maps English UI text to the current language and back again. SetLanguage or LoadForTests picks a
 * two-letter code and, under one lock, rebuilds the forward tables and the reverse tables from the
 * same dictionary, then clears the caches. The forward tables hold exact keys plus anchored
 * regexes for keys with {n} slots. Tr tries an exact lookup, then a pattern lookup that translates
 * captured slots recursively, then a retry on the whitespace-trimmed text, and caches each result;
 * ToEnglish uses the reverse tables the same way. English and Chinese load no table, so Tr passes
 * text through unchanged and ToEnglish returns null.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>
/// Client language core: literal English phrase -> translated UI text.
///  - No built-in dictionaries. The source English is the key
///  - Translation tables are embedded resources whose names end in
///    client-{lang}.json
///  - {0},{1}... in a key are capture groups; captured text that holds
///    letters is itself looked up again
/// </summary>
internal static class ClientI18n
{
    /// <summary>
    /// TwoLetter and SupportedOrEn test prefixes in this order. FullCode falls back to "en-US"
    /// because FirstOrDefault on this tuple array yields a default tuple whose Full is null.
    /// </summary>
    internal static readonly (string Full, string Two, string Zh, string Short)[] Languages =
    {
        ("zh-CN", "zh", "简体中文", "中文"),
        ("en-US", "en", "English",   "EN"),
        ("ja-JP", "ja", "日本語",     "JA"),
        ("ko-KR", "ko", "한국어",     "KO"),
        ("ru-RU", "ru", "Русский", "RU"),
        ("de-DE", "de", "Deutsch",   "DE"),
        ("fr-FR", "fr", "Français",  "FR"),
        ("es-ES", "es", "Español",   "ES"),
    };

    /// <summary>
    /// Written only under _gate but read without it by Tr and NoteMiss. It starts as "en", so
    /// before any SetLanguage call Tr returns text unchanged.
    /// </summary>
    private static string _lang = "en";                 // two-letter
    /// <summary>
    /// Load replaces this and _patterns with new instances rather than clearing them, so each
    /// language starts from empty tables.
    /// </summary>
    private static Dictionary<string, string> _exact = new(StringComparer.Ordinal);
    /// Patterns sorted by literal length, longest first.
    private static List<(Regex R, string Repl, int LitLen)> _patterns = new();
    /// Finished per-string results. Cleared wholesale above 4000 entries,
    /// and on language switch.
    private static readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes language switches with Tr and ToEnglish, which share the forward and reverse
    /// tables and both caches.
    /// </summary>
    private static readonly object _gate = new();
    // Diagnostic aid: TORVOVO_I18N_MISS=1 records untranslated text in a temp file.
    private static readonly bool MissOn = Environment.GetEnvironmentVariable("TORVOVO_I18N_MISS") == "1";
    /// <summary>
    /// Holds every miss line already written in this process. It is also the lock for the file
    /// append, because the English path of Tr calls NoteMiss outside _gate.
    /// </summary>
    private static readonly HashSet<string> _missSeen = new(StringComparer.Ordinal);

    internal static string Current => _lang;

    /// Two-letter code for a full cycle code ("zh-CN" -> "zh"); "en" fallback.
    internal static string TwoLetter(string code)
    {
        // Null becomes empty and fails every prefix test, giving "en". Matching is by prefix only,
        // so "de-AT" gives "de".
        var t = (code ?? "").Trim();
        foreach (var l in Languages)
            if (t.StartsWith(l.Two, StringComparison.OrdinalIgnoreCase)) return l.Two;
        return "en";
    }

    /// Full cycle code for a two-letter one ("zh" -> "zh-CN").
    internal static string FullCode(string two) =>
        Languages.FirstOrDefault(l => l.Two == two).Full ?? "en-US";

    /// Windows UI culture -> the client's cycle code.
    internal static string ForSystemCulture(string cultureName) =>
        FullCode(TwoLetter(SupportedOrEn(cultureName)));
    /// <summary>
    /// Returns the culture name itself when it starts with a supported code, else "en". For example
    /// ForSystemCulture turns "de-AT" into "de-DE", while "pt-BR" becomes "en" and then "en-US".
    /// </summary>
    private static string SupportedOrEn(string cultureName)
    {
        var c = (cultureName ?? "").Trim();
        return Languages.Any(l => c.StartsWith(l.Two, StringComparison.OrdinalIgnoreCase)) ? c : "en";
    }

    /// Three-way text choice: Chinese returns the Chinese text, other
    /// languages look the English text up in their embedded table and fall
    /// back to English for anything it does not contain.
    internal static string FixedText(string language, string english, string chinese)
    {
        var two = TwoLetter(language);
        if (two == "zh") return chinese;
        // Unlike Tr, this reads the embedded resource on every call and ignores the loaded tables,
        // and only exact keys match; {n} patterns are not applied.
        if (two != "en" && ReadEmbedded(two) is { } table && table.TryGetValue(english, out var hit))
            return hit;
        return english;
    }

    /// Switch the process-wide language (thread-safe).
    internal static void SetLanguage(string code)
    {
        var two = TwoLetter(code);
        lock (_gate)
        {
            // Skips the reload when the language is unchanged and its table is loaded; en and zh
            // need no table. A foreign language whose table came back empty or unreadable leaves
            // _exact empty, so selecting it again retries the read.
            if (two == _lang && (_exact.Count > 0 || two is "en" or "zh")) return;
            _lang = two;
            _cache.Clear();
            // Passing null for en and zh leaves every forward and reverse table empty; a missing
            // or unreadable resource also yields null, with the same effect.
            Load(two is "en" or "zh" ? null : ReadEmbedded(two));
        }
    }

    /// Test harness: install an in-memory table, no disk, no embedded read.
    internal static void LoadForTests(string two, IDictionary<string, string> table)
    {
        // Installs the table without the unchanged-language shortcut, even for en or zh, though Tr
        // and ToEnglish still pass text through for those two codes.
        lock (_gate) { _lang = two; _cache.Clear(); Load(table); }
    }

    private static IDictionary<string, string>? ReadEmbedded(string two)
    {
        try
        {
            var asm = typeof(ClientI18n).Assembly;
            // Takes the first resource whose name ends in client-{two}.json, ignoring case. Any
            // failure to find, read or parse it, malformed JSON included, gives null instead of an
            // exception.
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("client-" + two + ".json", StringComparison.OrdinalIgnoreCase));
            if (name is null) return null;
            using var s = asm.GetManifestResourceStream(name);
            return s is null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(s);
        }
        catch { return null; }
    }

    /// Entries become exact keys, or regex patterns when they carry {n}
    /// quantifiers (capture groups).
    private static void Load(IDictionary<string, string>? table)
    {
        // LoadReverse runs before the null check, so the reverse tables are reset even when no
        // table is given.
        _exact = new Dictionary<string, string>(StringComparer.Ordinal);
        _patterns = new List<(Regex, string, int)>();
        LoadReverse(table);
        if (table is null) return;
        foreach (var (k, v) in table)
        {
            // Entries with an empty value are dropped, so that text falls back to English instead
            // of showing blank.
            if (string.IsNullOrEmpty(k) || string.IsNullOrEmpty(v)) continue;
            if (!Regex.IsMatch(k, @"\{\d+\}"))
            {
                _exact[k] = v;
                continue;
            }
            int lit = 0;
            // Example: key "Saved {0} of {1}" splits into "Saved ", "{0}", " of ", "{1}" and a
            // trailing "". Each placeholder becomes a lazy named group (a0, a1) that also matches
            // newlines, each literal is escaped, and lit sums 6 + 4 = 10.
            var pattern = "^" + string.Concat(Regex.Split(k, @"(\{\d+\})").Select(p =>
            {
                if (Regex.IsMatch(p, @"^\{\d+\}$"))
                    return "(?<a" + p.Trim('{', '}') + @">[\s\S]*?)";
                lit += p.Length;
                return Regex.Escape(p);
            })) + "$";
            // The ^ and $ anchors force a whole-string match. Any pattern the regex engine rejects
            // is dropped silently.
            try { _patterns.Add((new Regex(pattern, RegexOptions.CultureInvariant), v, lit)); }
            catch (ArgumentException) { /* unsupported quantifier shape */ }
        }
        // Sorting by literal length, longest first, lets Lookup try the most specific pattern
        // first. List.Sort is unstable, so patterns of equal length have no fixed order.
        _patterns.Sort((a, b) => b.LitLen.CompareTo(a.LitLen));
    }

    internal static string Tr(string? en)
    {
        // Empty input, and any input under en or zh, passes through unchanged, with null becoming
        // "". Under English, NoteMiss writes a line only for text that shows CJK characters.
        if (string.IsNullOrEmpty(en) || _lang is "en" or "zh")
        {
            if (_lang == "en" && !string.IsNullOrEmpty(en)) NoteMiss(en, en);
            return en ?? "";
        }
        lock (_gate)
        {
            if (!_cache.TryGetValue(en, out var result))
            {
                var translated = Lookup(en) ?? LookupTrimmed(en);
                // Text that already matches the reverse tables is treated as translated and kept
                // as is, so it is not logged as a miss.
                if (translated is null && Reverse(en.Trim()) is not null)
                    translated = en;
                NoteMiss(en, translated ?? en, translated is null);
                result = translated ?? en;
                // Once the cache holds more than 4000 entries, the next new string clears it
                // completely before being stored.
                if (_cache.Count > 4000) _cache.Clear();
                _cache[en] = result;
            }
            return result;
        }
    }

    /// Columns: lang <tab> CJK|MISS <tab> English text, with real newlines
    /// escaped as \n.
    internal static string MissFile => Path.Combine(Path.GetTempPath(), "torvovo-i18n-miss.txt");
    private static void NoteMiss(string en, string shown, bool untranslated = false)
    {
        if (!MissOn) return;
        // The "CJK" flag is set when the shown text contains characters in U+4E00 to U+9FFF,
        // checked for every language except ja.
        var leftoverEnglish = _lang != "ja" && Regex.IsMatch(shown, @"[\u4e00-\u9fff]");
        if (!leftoverEnglish && !untranslated) return;
        // Example: under "de", a missed "Open\nFile" is written as de, MISS and Open\nFile with a
        // literal backslash-n, separated by tabs.
        var line = $"{_lang}\t{(leftoverEnglish ? "CJK" : "MISS")}\t{en.Replace("\r", "\\r").Replace("\n", "\\n")}";
        lock (_missSeen)
        {
            if (!_missSeen.Add(line)) return;       // once per process
            // A failed write to the temp file is ignored, so translation carries on.
            try { File.AppendAllText(MissFile, line + Environment.NewLine); } catch { }
        }
    }

    /// <summary>
    /// Exact keys win over patterns. The first matching pattern decides the result even when none
    /// of its slots translate. The depth limit allows three nested pattern levels; below that,
    /// slots match exact keys only.
    /// </summary>
    private static string? Lookup(string en, int depth = 0)
    {
        if (_exact.TryGetValue(en, out var e)) return e;
        if (depth > 2) return null;
        foreach (var (re, repl, _) in _patterns)
        {
            var m = re.Match(en);
            if (!m.Success) continue;
            // Each {n} in the translation takes the capture a{n}, and a {n} with no such group in
            // the key stays literal. A capture like "5" has no ASCII letters and is copied as is;
            // a capture like " Profile " is looked up as "Profile" and keeps its spaces.
            return Regex.Replace(repl, @"\{(\d+)\}", x =>
            {
                var cap = m.Groups["a" + x.Groups[1].Value];
                if (!cap.Success) return x.Value;
                var v = cap.Value;
                var core = v.Trim();
                if (core.Length == 0 || !Regex.IsMatch(core, "[A-Za-z]")) return v;
                var slot = Lookup(core, depth + 1);
                return slot is null ? v : v.Replace(core, slot);
            });
        }
        return null;
    }

    /// Strip-lookup-restore: translates the trimmed text and puts the
    /// surrounding whitespace back.
    private static string? LookupTrimmed(string en)
    {
        var core = en.Trim();
        // Returns null when the text has no surrounding whitespace, since Lookup already failed on
        // that exact text, or when the text is blank.
        if (core.Length == en.Length || core.Length == 0) return null;
        var t = Lookup(core);
        // Example: "  Save\n" looks up "Save" and returns the two spaces, its translation, then
        // the newline.
        return t is null
            ? null
            : en[..en.IndexOf(core, StringComparison.Ordinal)] + t + en[(en.IndexOf(core, StringComparison.Ordinal) + core.Length)..];
    }

    /// Reverse tables: translated text back to its English source.
    private static Dictionary<string, string> _rexact = new(StringComparer.Ordinal);
    /// <summary>
    /// Each entry's Repl is the English key, and its regex is built from the translated text.
    /// </summary>
    private static List<(Regex R, string Repl, int LitLen)> _rpatterns = new();
    /// <summary>
    /// Also caches misses as null values; it is cleared by LoadReverse and once it holds more than
    /// 4000 entries.
    /// </summary>
    private static readonly Dictionary<string, string> _rcache = new(StringComparer.Ordinal);

    private static void LoadReverse(IDictionary<string, string>? table)
    {
        _rexact = new Dictionary<string, string>(StringComparer.Ordinal);
        _rpatterns = new List<(Regex, string, int)>();
        _rcache.Clear();
        if (table is null) return;
        foreach (var (en, shown) in table)
        {
            if (string.IsNullOrEmpty(en) || string.IsNullOrEmpty(shown)) continue;
            // When several English keys share one translation, TryAdd keeps the first one in the
            // dictionary's enumeration order.
            if (!Regex.IsMatch(shown, @"\{\d+\}")) { _rexact.TryAdd(shown, en); continue; }
            int lit = 0;
            var seen = new HashSet<string>();
            var pattern = "^" + string.Concat(Regex.Split(shown, @"(\{\d+\})").Select(p =>
            {
                if (!Regex.IsMatch(p, @"^\{\d+\}$"))
                {
                    lit += p.Length;
                    return Regex.Escape(p);
                }
                var name = p.Trim('{', '}');
                // A placeholder repeated in the translation becomes a backreference, so every copy
                // must match the same text as the first one.
                return seen.Add(name) ? "(?<a" + name + @">[\s\S]*?)" : @"\k<a" + name + ">";
            })) + "$";
            try { _rpatterns.Add((new Regex(pattern, RegexOptions.CultureInvariant), en, lit)); }
            catch (ArgumentException) { }
        }
        _rpatterns.Sort((a, b) => b.LitLen.CompareTo(a.LitLen));
    }

    internal static string? ToEnglish(string? shown)
    {
        // Returns null, not the input, when nothing maps, and always for en, zh or blank text.
        if (string.IsNullOrWhiteSpace(shown) || _lang is "en" or "zh") return null;
        lock (_gate)
        {
            if (!_rcache.TryGetValue(shown, out var result))
            {
                var core = shown.Trim();
                result = Reverse(core);
                // The whitespace around the input is put back around the English result, the same
                // way LookupTrimmed does.
                if (result is not null && core.Length != shown.Length)
                    result = shown[..shown.IndexOf(core, StringComparison.Ordinal)] + result +
                             shown[(shown.IndexOf(core, StringComparison.Ordinal) + core.Length)..];
                if (_rcache.Count > 4000) _rcache.Clear();
                // Misses are cached as null as well, so repeated unknown text skips the regex
                // scan.
                _rcache[shown] = result!;
            }
            return result;
        }
    }

    private static string? Reverse(string shown, int depth = 0)
    {
        if (_rexact.TryGetValue(shown, out var e)) return e;
        if (depth > 2) return null;
        foreach (var (re, repl, _) in _rpatterns)
        {
            var m = re.Match(shown);
            if (!m.Success) continue;
            return Regex.Replace(repl, @"\{(\d+)\}", x =>
            {
                var cap = m.Groups["a" + x.Groups[1].Value];
                if (!cap.Success) return x.Value;
                var v = cap.Value;
                var core = v.Trim();
                // Unlike Lookup, any non-blank capture is looked up again, whether or not it
                // contains ASCII letters.
                if (core.Length == 0) return v;
                var slot = Reverse(core, depth + 1);
                return slot is null ? v : v.Replace(core, slot);
            });
        }
        return null;
    }
}
