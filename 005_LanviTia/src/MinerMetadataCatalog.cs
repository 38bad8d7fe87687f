/*
 * Builds a case-insensitive catalog of miner metadata from a JSON object keyed by miner id. It
 * answers questions about a miner name: canonical id, display name, sort and pick order, GPU
 * vendor eligibility, protocol-prefix inference and known process names. The embedded JSON table
 * is parsed once into a static built-in catalog, and Active starts as that catalog. Configure
 * overlays another catalog on the built-in one by id and publishes the merge through Active.
 * Lookups resolve a name by exact id, then alias, then Normalize's hyphen/underscore variants, and
 * parse or load failures yield the shared Empty catalog instead of throwing.
 */
using System.Text.Json;

namespace LanviTia;

/// <summary>Per-miner metadata table.</summary>
internal sealed class MinerMetadataCatalog
{
    /// <summary>
    /// Keyed by id, ignoring case; if two entries share an id, the later one overwrites the
    /// earlier.
    /// </summary>
    private readonly Dictionary<string, MinerMetadata> _byId;
    /// <summary>
    /// Holds every id mapped to itself plus each alias mapped to its owning id. An id always claims
    /// its own key, even over an earlier miner's alias of the same text, while an alias never
    /// displaces an existing key.
    /// </summary>
    private readonly Dictionary<string, string> _aliasToId;
    /// <summary>
    /// Ordered by ascending Sort, ties broken by ordinal Id; this order drives Miners,
    /// SelectableMiners and protocol tie-breaks.
    /// </summary>
    private readonly List<MinerMetadata> _bySort;

    /// <summary>
    /// Returned by FromText and Load on any failure; it must stay declared before BuiltInCatalog,
    /// because static initializers run in textual order and FromText may hand it back.
    /// </summary>
    internal static readonly MinerMetadataCatalog Empty = new(new List<MinerMetadata>());

    /// <summary>
    /// Fields an entry omits take the FromText defaults: gpu_vendors becomes nvidia only, sort
    /// becomes 100, pick_order becomes 2 and selectable becomes true.
    /// </summary>
    private const string BuiltInJson = @"{
  ""miners"": {
    ""tw-pearl-miner"": { ""display_name"": ""TW Pearl Miner"", ""protocols"": [""tw-""], ""aliases"": [""tw_pearl_miner"",""pearl_gpu_miner"",""pearl-gpu-miner""], ""process_names"": [""pearl-gpu-miner"",""pearl-miner"",""pearl_miner""], ""sort"": 10, ""pick_order"": 2, ""selectable"": false },
    ""srbminer"":       { ""display_name"": ""SRBMiner"",       ""protocols"": [""srbminer""], ""aliases"": [""srbminer_multi"",""srbminer_multi_3_3_4""], ""process_names"": [""SRBMiner-MULTI"",""SRBMiner""], ""sort"": 15, ""pick_order"": 1 },
    ""srbminer-amd"":   { ""display_name"": ""SRBMiner (AMD)"", ""gpu_vendors"": [""amd""], ""process_names"": [""SRBMiner-MULTI"",""SRBMiner""], ""sort"": 15, ""pick_order"": 1 },
    ""onezerominer"":   { ""display_name"": ""OneZeroMiner"", ""protocols"": [""onezerominer""], ""gpu_vendors"": [""nvidia""], ""aliases"": [""ozm"",""one_zero_miner""], ""process_names"": [""onezerominer""], ""sort"": 16, ""pick_order"": 4 },
    ""peakminer"":      { ""display_name"": ""PeakMiner"",      ""protocols"": [""peakminer""], ""aliases"": [""peak_miner""], ""process_names"": [""peakminer""], ""sort"": 5, ""pick_order"": 0 },
    ""pearlski"":       { ""display_name"": ""PEARLSKI"",       ""protocols"": [""pearlski""], ""aliases"": [""pearlski_miner"",""pearlski-miner""], ""process_names"": [""pearlski"",""pearlski-miner""], ""sort"": 17, ""pick_order"": 3 },
    ""wildrig"":        { ""display_name"": ""WildRig"",        ""protocols"": [""wildrig""], ""aliases"": [""wildrig_multi""], ""process_names"": [""wildrig""], ""sort"": 18 },
    ""wildrig-amd"":    { ""display_name"": ""WildRig (AMD)"",  ""gpu_vendors"": [""amd""], ""process_names"": [""wildrig""], ""sort"": 19 },
    ""alphaminer"":     { ""display_name"": ""AlphaMiner"",     ""protocols"": [""alphaminer""], ""aliases"": [""alpha_miner""], ""process_names"": [""alphaminer"",""alpha-miner"",""alpha-miner-windows"",""alpha-miner-win-v1.0.0""], ""sort"": 25, ""selectable"": false },
    ""lolminer"":       { ""display_name"": ""lolMiner"",       ""protocols"": [""lolminer""], ""gpu_vendors"": [""nvidia"",""amd""], ""process_names"": [""lolminer"",""lolMiner""], ""sort"": 100, ""selectable"": false },
    ""lpminer"":        { ""display_name"": ""LPMiner"",        ""process_names"": [""lpminer""], ""selectable"": false, ""sort"": 30 },
    ""pearl_miner_v11"": { ""display_name"": ""Pearl Miner"",   ""aliases"": [""pearl_miner_linux"",""pearl-miner-linux""], ""gpu_vendors"": [""linux""], ""selectable"": false, ""sort"": 100 }
  }
}";

    /// <summary>
    /// Must be initialized before _active, which copies this reference.
    /// </summary>
    private static readonly MinerMetadataCatalog BuiltInCatalog = FromText(BuiltInJson);

    private static MinerMetadataCatalog _active = BuiltInCatalog;

    private MinerMetadataCatalog(List<MinerMetadata> miners)
    {
        _byId = new Dictionary<string, MinerMetadata>(StringComparer.OrdinalIgnoreCase);
        _aliasToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var m in miners)
        {
            _byId[m.Id] = m;
            _aliasToId[m.Id] = m.Id;
            foreach (var a in m.Aliases)
            {
                if (!_aliasToId.ContainsKey(a))
                    _aliasToId[a] = m.Id;
            }
        }

        // Example: two entries with Sort 15 are ordered by ordinal Id, so "abc" comes before
        // "abc-x".
        _bySort = miners.OrderBy(m => m.Sort).ThenBy(m => m.Id, StringComparer.Ordinal).ToList();
    }

    internal bool IsEmpty => _byId.Count == 0;

    internal IReadOnlyList<MinerMetadata> Miners => _bySort;

    /// <summary>
    /// Tries the trimmed name as an id, then as an alias, then through Normalize. For example, with
    /// alias "foo_bar", the input "FOO-BAR" misses both direct lookups, Normalize turns it into
    /// "FOO_BAR", and the case-insensitive alias map returns the id.
    /// </summary>
    internal MinerMetadata? Get(string miner)
    {
        if (string.IsNullOrWhiteSpace(miner))
            return null;
        var k = miner.Trim();
        if (_byId.TryGetValue(k, out var m))
            return m;
        if (_aliasToId.TryGetValue(k, out var id) && _byId.TryGetValue(id, out m))
            return m;
        var norm = Normalize(k);
        return _byId.TryGetValue(norm, out m) ? m : null;
    }

    /// <summary>
    /// Never returns null. An unknown name comes back trimmed and lowercased, so a caller cannot
    /// tell a known miner from an unknown one by the result alone.
    /// </summary>
    internal string Normalize(string miner)
    {
        var k = (miner ?? "").Trim();
        if (k.Length == 0)
            return "";
        if (_aliasToId.TryGetValue(k, out var id))
            return id;
        var underscore = k.Replace('-', '_');
        if (_aliasToId.TryGetValue(underscore, out id))
            return id;
        var hyphen = k.Replace('_', '-');
        if (_aliasToId.TryGetValue(hyphen, out id))
            return id;
        return k.ToLowerInvariant();
    }

    internal string InferFromProtocol(string protocol)
    {
        var p = (protocol ?? "").Trim();
        if (p.Length == 0)
            return "";
        string best = "";
        var bestLen = -1;
        foreach (var m in _bySort)
        {
            foreach (var pr in m.Protocols)
            {
                if (pr.Length > bestLen && p.StartsWith(pr, StringComparison.OrdinalIgnoreCase))
                {
                    best = m.Id;
                    bestLen = pr.Length;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Returns false for an unknown miner even when detection is off. When GPUs were not detected,
    /// allowUnknown decides alone. Otherwise only the vendors nvidia and amd count, each paired
    /// with its detection flag, so any other vendor string never allows the miner.
    /// </summary>
    internal bool IsAllowedByGpu(string miner, bool hasNvidia, bool hasAmd, bool detected, bool allowUnknown)
    {
        var m = Get(miner);
        if (m == null)
            return false;
        if (!detected)
            return allowUnknown;
        if (m.GpuVendors.Any(v => v.Equals("nvidia", StringComparison.OrdinalIgnoreCase)) && hasNvidia)
            return true;
        if (m.GpuVendors.Any(v => v.Equals("amd", StringComparison.OrdinalIgnoreCase)) && hasAmd)
            return true;
        return false;
    }

    internal IReadOnlyList<string> SelectableMiners()
    {
        return _bySort.Where(m => m.Selectable).Select(m => m.Id).ToList();
    }

    internal IReadOnlyList<string> AllProcessNames()
    {
        // Removes duplicate process names ignoring case, keeping the first spelling met in sort
        // order.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in _bySort)
        {
            foreach (var p in m.ProcessNames)
                set.Add(p);
        }
        return set.ToList();
    }

    /// <summary>
    /// Falls back to the trimmed input, or to a dash placeholder for blank input, when the miner is
    /// unknown or its display name is blank.
    /// </summary>
    internal string DisplayNameOf(string miner)
    {
        var m = Get(miner);
        if (!string.IsNullOrWhiteSpace(m?.DisplayName))
            return m!.DisplayName;
        return string.IsNullOrWhiteSpace(miner) ? "—" : miner.Trim();
    }

    /// <summary>
    /// These fallbacks match the FromText defaults, so an unknown miner ranks like an entry that
    /// omits sort and pick_order.
    /// </summary>
    internal int SortOf(string miner) => Get(miner)?.Sort ?? 100;

    internal int PickOrderOf(string miner) => Get(miner)?.PickOrder ?? 2;

    internal static MinerMetadataCatalog BuiltIn => BuiltInCatalog;

    internal static MinerMetadataCatalog Active => _active;

    /// <summary>
    /// A null or empty catalog leaves Active unchanged. Otherwise the override is merged onto the
    /// built-in catalog, not onto the current Active, so repeated calls do not stack. A matching id
    /// replaces the whole built-in entry, including its aliases.
    /// </summary>
    internal static void Configure(MinerMetadataCatalog catalog)
    {
        if (catalog == null || catalog.IsEmpty)
            return;
        var merged = new Dictionary<string, MinerMetadata>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in BuiltInCatalog.Miners)
            merged[m.Id] = m;
        foreach (var m in catalog.Miners)
            merged[m.Id] = m;
        // The constructor re-sorts the entries, so the dictionary's value order does not matter
        // here.
        _active = new MinerMetadataCatalog(merged.Values.ToList());
    }

    internal static void ResetToBuiltInForTests() => _active = BuiltInCatalog;

    /// <summary>
    /// Malformed JSON, a missing or non-object "miners" member, or zero usable entries all give
    /// Empty. Entries that are not objects, or whose trimmed id is blank, are skipped.
    /// </summary>
    internal static MinerMetadataCatalog FromText(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("miners", out var minersEl) || minersEl.ValueKind != JsonValueKind.Object)
                return Empty;

            var miners = new List<MinerMetadata>();
            foreach (var prop in minersEl.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Object)
                    continue;
                var e = prop.Value;
                var id = prop.Name.Trim();
                if (id.Length == 0)
                    continue;
                var display = Str(e, "display_name");
                var vendors = StrList(e, "gpu_vendors");
                // An empty or missing gpu_vendors list becomes nvidia only, and a blank
                // display_name falls back to the id.
                miners.Add(new MinerMetadata
                {
                    Id = id,
                    DisplayName = string.IsNullOrWhiteSpace(display) ? id : display,
                    Protocols = StrList(e, "protocols"),
                    GpuVendors = vendors.Count > 0 ? vendors : new[] { "nvidia" },
                    Aliases = StrList(e, "aliases"),
                    ProcessNames = StrList(e, "process_names"),
                    Sort = Int(e, "sort", 100),
                    PickOrder = Int(e, "pick_order", 2),
                    Selectable = Bool(e, "selectable", true),
                    Hidden = Bool(e, "hidden", false)
                });
            }
            return miners.Count == 0 ? Empty : new MinerMetadataCatalog(miners);
        }
        catch
        {
            return Empty;
        }
    }

    /// <summary>
    /// Exceptions from resolving the text are swallowed as well, and blank text gives Empty without
    /// parsing.
    /// </summary>
    internal static MinerMetadataCatalog Load(string? bundledPath)
    {
        try
        {
            var text = PoolTableSource.ResolveTextFromBundled(bundledPath);
            return string.IsNullOrWhiteSpace(text) ? Empty : FromText(text);
        }
        catch
        {
            return Empty;
        }
    }

    private static string Str(JsonElement e, string key)
    {
        // A missing key, a non-string value or a JSON null all yield "".
        return e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    }

    private static int Int(JsonElement e, string key, int dflt)
    {
        if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Number)
            return dflt;
        // TryGetInt32 fails for fractions or values outside Int32, so for example 10.5 falls back
        // to dflt.
        return v.TryGetInt32(out var i) ? i : dflt;
    }

    private static bool Bool(JsonElement e, string key, bool dflt)
    {
        // Only JSON true or false literals count; a string such as "true" falls back to dflt.
        if (e.TryGetProperty(key, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False))
            return v.GetBoolean();
        return dflt;
    }

    /// <summary>
    /// Items are trimmed, and non-string or blank items are dropped, so the list may be shorter
    /// than the JSON array.
    /// </summary>
    private static IReadOnlyList<string> StrList(JsonElement e, string key)
    {
        if (!e.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var list = new List<string>();
        foreach (var item in v.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var s = (item.GetString() ?? "").Trim();
                if (s.Length > 0)
                    list.Add(s);
            }
        }
        return list;
    }
}
