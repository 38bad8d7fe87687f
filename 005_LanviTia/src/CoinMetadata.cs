/*
 * Turns a bundled JSON metadata document into per-coin records and indexes them two ways: a list
 * sorted by match order for wallet detection, and a case-insensitive map by coin for lookups. Load
 * reads the text through PoolTableSource and hands it to FromText. Any failure along that path
 * yields the shared Empty catalog instead of an exception. Kernel-version lookups and the fallback
 * coin resolve through Get, so they inherit its trimming and case rules.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviTia;

internal sealed class CoinMetadata
{
    public string Coin = "";
    public string DisplayName = "";
    public Regex? WalletRegex;
    // The coin's own wallet/username format guidance, in Chinese and English.
    public string WalletHintZh = "";
    public string WalletHintEn = "";
    /// <summary>
    /// When set, a wallet that matches this coin's pattern and also matches the caller's username
    /// pattern is treated as unknown rather than as this coin.
    /// </summary>
    public bool UsernameAmbiguous;
    public bool Hidden;
    /// <summary>
    /// Lower values are tried first by CoinOfWallet, and coins with equal values are ordered by
    /// code.
    /// </summary>
    public int MatchOrder = 1000;
    public string PriceSymbol = "";
    public int PriceDecimals = 4;
    public string DeviceClass = "gpu";
    public bool PoolUsernameOk = true;
    // Per-miner supported kernel versions, read from the bundled coin_metadata.json.
    public Dictionary<string, List<string>> KernelVersions =
        new(StringComparer.OrdinalIgnoreCase);
    // The declared default version per miner; always an entry of that miner's KernelVersions list.
    public Dictionary<string, string> KernelDefaultVersion =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Parsed mirror of the bundled config/coin_metadata.json. Fail-closed: if the parse fails
/// (malformed JSON, missing sections) Empty is returned and every metadata-driven capability
/// degrades OFF — never a guessed value.
/// </summary>
internal sealed class CoinMetadataCatalog
{
    /// <summary>
    /// Its default coin is empty, so Fallback returns null and IsEmpty is true.
    /// </summary>
    internal static readonly CoinMetadataCatalog Empty =
        new(new List<CoinMetadata>(), "");

    private readonly List<CoinMetadata> _byMatchOrder;
    private readonly Dictionary<string, CoinMetadata> _byCoin;
    private readonly string _defaultCoin;

    private CoinMetadataCatalog(List<CoinMetadata> coins, string defaultCoin)
    {
        _defaultCoin = defaultCoin ?? "";
        // Ties on MatchOrder are broken by ordinal coin code, which keeps the detection order
        // stable whatever the JSON order.
        _byMatchOrder = coins
            .OrderBy(c => c.MatchOrder)
            .ThenBy(c => c.Coin, StringComparer.Ordinal)
            .ToList();
        _byCoin = new Dictionary<string, CoinMetadata>(StringComparer.OrdinalIgnoreCase);
        // Codes that collide after upper-casing, such as abc and ABC, leave only the later record
        // in this map, while both stay in the ordered list.
        foreach (var c in coins) _byCoin[c.Coin] = c;
    }

    internal bool IsEmpty => _byMatchOrder.Count == 0;
    internal IReadOnlyList<CoinMetadata> Coins => _byMatchOrder;
    /// <summary>
    /// Null when the resolved default coin has no entry in this catalog.
    /// </summary>
    internal CoinMetadata? Fallback => Get(_defaultCoin);

    internal CoinMetadata? Get(string? coin)
    {
        if (string.IsNullOrWhiteSpace(coin)) return null;
        // Trimmed and case-insensitive, so " obvitor " finds "OBVITOR".
        return _byCoin.TryGetValue(coin.Trim(), out var c) ? c : null;
    }

    /// <summary>
    /// The kernel versions a miner supports for a coin, in the table's order. Null when the
    /// coin/miner has no non-empty `kernel_versions.&lt;miner&gt;` entry, or the miner is empty.
    /// </summary>
    internal IReadOnlyList<string>? AllowedKernelVersions(string? coin, string? miner)
    {
        if (string.IsNullOrWhiteSpace(miner)) return null;
        var c = Get(coin);
        if (c is null) return null;
        // The Count check also rejects an empty list assigned directly to the public field, since
        // FromText never stores one.
        return c.KernelVersions.TryGetValue(miner.Trim(), out var list) && list.Count > 0
            ? list
            : null;
    }

    /// <summary>
    /// The declared default kernel version for a coin+miner. Empty when the coin/miner has no
    /// declared default.
    /// </summary>
    internal string DefaultKernelVersion(string? coin, string? miner)
    {
        if (string.IsNullOrWhiteSpace(miner)) return "";
        var c = Get(coin);
        if (c is null) return "";
        // The returned default is the trimmed text from the JSON, which may differ in case from
        // the listed version it matched.
        return c.KernelDefaultVersion.TryGetValue(miner.Trim(), out var v) ? v : "";
    }

    /// <summary>
    /// Resolves the coin a wallet address belongs to, in match_order ascending. A match on a
    /// username_ambiguous coin whose pattern also matches the username pattern yields "".
    /// Empty = unknown.
    /// </summary>
    internal string CoinOfWallet(string? wallet, Regex usernameRegex)
    {
        var w = (wallet ?? "").Trim();
        if (w.Length == 0) return "";
        // Only the first coin whose pattern matches decides. An ambiguous hit returns empty at
        // once instead of trying later coins: if a wallet matches an ambiguous coin at order 10
        // and also the username pattern, a coin at order 20 that would match is never consulted.
        foreach (var m in _byMatchOrder)
        {
            if (m.WalletRegex is null || !m.WalletRegex.IsMatch(w)) continue;
            if (m.UsernameAmbiguous && usernameRegex.IsMatch(w)) return "";
            return m.Coin;
        }
        return "";
    }

    internal static CoinMetadataCatalog FromText(string json)
    {
        try
        {
            // Malformed JSON throws here and is caught at the end, which returns Empty. A bad
            // wallet pattern only clears that coin's regex.
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("coins", out var coins) ||
                coins.ValueKind != JsonValueKind.Object)
                return Empty;
            var list = new List<CoinMetadata>();
            foreach (var prop in coins.EnumerateObject())
            {
                var el = prop.Value;
                // Non-object coin entries are skipped rather than failing the whole catalog.
                if (el.ValueKind != JsonValueKind.Object) continue;
                // Coin codes are stored trimmed and upper-cased, so the keys " abc" and "ABC"
                // produce the same code.
                var coin = prop.Name.Trim().ToUpperInvariant();
                var wallet = Str(el, "wallet_regex");
                Regex? rx = null;
                if (!string.IsNullOrWhiteSpace(wallet))
                {
                    // An invalid pattern leaves WalletRegex null, so CoinOfWallet never attributes
                    // any wallet to this coin.
                    try { rx = new Regex(wallet, RegexOptions.Compiled | RegexOptions.CultureInvariant); }
                    catch { rx = null; }
                }
                var display = Str(el, "display_name");
                var priceSym = Str(el, "price_symbol");
                var dev = Str(el, "device_class");
                // Per-miner supported kernel versions, either a plain array or
                // {"default": "<version>", "versions": ["..."]}.
                var kernelVersions = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                var kernelDefault = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (el.TryGetProperty("kernel_versions", out var kv) && kv.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in kv.EnumerateObject())
                    {
                        string dflt = "";
                        JsonElement arr;
                        // An array is used directly as the version list. An object must carry a
                        // versions array, and any other shape skips this miner.
                        if (p.Value.ValueKind == JsonValueKind.Array) arr = p.Value;
                        else if (p.Value.ValueKind == JsonValueKind.Object
                                 && p.Value.TryGetProperty("versions", out arr)
                                 && arr.ValueKind == JsonValueKind.Array)
                            dflt = Str(p.Value, "default").Trim();
                        else continue;
                        var versions = new List<string>();
                        foreach (var x in arr.EnumerateArray())
                            if (x.ValueKind == JsonValueKind.String)
                            {
                                // Non-string and blank entries are dropped, so ["", 5, " v1 "]
                                // yields just v1.
                                var s = x.GetString()?.Trim() ?? "";
                                if (s.Length > 0) versions.Add(s);
                            }
                        // A miner with no usable versions is left out entirely, so
                        // AllowedKernelVersions returns null for it and no default is recorded.
                        if (versions.Count == 0) continue;
                        var miner = p.Name.Trim();
                        kernelVersions[miner] = versions;
                        // A default is only kept when it names one of the listed versions.
                        if (dflt.Length > 0 && versions.Any(v => v.Equals(dflt, StringComparison.OrdinalIgnoreCase)))
                            kernelDefault[miner] = dflt;
                    }
                }
                // A missing display name or price symbol falls back to the upper-cased code. The
                // other fields take the same defaults as the class initializers.
                list.Add(new CoinMetadata
                {
                    Coin = coin,
                    DisplayName = string.IsNullOrWhiteSpace(display) ? coin : display,
                    WalletRegex = rx,
                    WalletHintZh = Str(el, "wallet_hint_zh"),
                    WalletHintEn = Str(el, "wallet_hint_en"),
                    PriceSymbol = string.IsNullOrWhiteSpace(priceSym) ? coin : priceSym,
                    PriceDecimals = Int(el, "price_decimals", 4),
                    DeviceClass = string.IsNullOrWhiteSpace(dev) ? "gpu" : dev,
                    PoolUsernameOk = Bool(el, "pool_username_ok", true),
                    UsernameAmbiguous = Bool(el, "username_ambiguous", false),
                    MatchOrder = Int(el, "match_order", 1000),
                    Hidden = Bool(el, "hidden", false),
                    KernelVersions = kernelVersions,
                    KernelDefaultVersion = kernelDefault,
                });
            }
            // The fallback coin is resolved from the same root even if no coin record names it.
            return new CoinMetadataCatalog(list, ResolveDefaultCoin(doc.RootElement));
        }
        catch { return Empty; }
    }

    internal static CoinMetadataCatalog Load(string bundledPath)
    {
        try
        {
            var text = PoolTableSource.ResolveTextFromBundled(bundledPath);
            // Blank text gives Empty without parsing, and exceptions from reading the bundled file
            // are caught the same way.
            return string.IsNullOrWhiteSpace(text) ? Empty : FromText(text);
        }
        catch { return Empty; }
    }

    private static string ResolveDefaultCoin(JsonElement root)
    {
        try
        {
            // Follows default_profile to the profile of that name and takes its coin, so
            // {"default_profile":"main","profiles":{"main":{"coin":" abc "}}} gives ABC. Any
            // missing or mistyped step falls back to the fixed code below.
            var dp = root.TryGetProperty("default_profile", out var d) &&
                     d.ValueKind == JsonValueKind.String
                ? d.GetString() ?? ""
                : "";
            if (!string.IsNullOrWhiteSpace(dp) &&
                root.TryGetProperty("profiles", out var profs) &&
                profs.ValueKind == JsonValueKind.Object &&
                profs.TryGetProperty(dp, out var profile) &&
                profile.ValueKind == JsonValueKind.Object)
            {
                var coin = Str(profile, "coin");
                if (!string.IsNullOrWhiteSpace(coin))
                    return coin.Trim().ToUpperInvariant();
            }
        }
        catch { }
        return "OBVITOR";
    }

    private static string Str(JsonElement e, string key)
        => e.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString() ?? ""
            : "";

    /// <summary>
    /// Values that are not whole 32-bit integers, such as 4.5 or a quoted "4", return the default.
    /// </summary>
    private static int Int(JsonElement e, string key, int dflt)
        => e.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.Number &&
           p.TryGetInt32(out var v)
            ? v
            : dflt;

    private static bool Bool(JsonElement e, string key, bool dflt)
    {
        // Only JSON true or false literals count. A string "true" or a number returns the default.
        if (e.TryGetProperty(key, out var p) &&
            (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False))
            return p.GetBoolean();
        return dflt;
    }
}
