using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>
/// Checks a wallet (or pool username) against the selected coin and pool family, using the coin
/// metadata and the username families of the loaded pool catalog. Fail-closed: a coin without
/// metadata accepts no wallet.
/// </summary>
internal static class MiningConfigurationValidator
{
    // A pool account name: letters, digits, '.', '_' and '-', starting with a letter or digit.
    private static readonly Regex UsernameRegex = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // A Kryptex mining username begins with "krx".
    private static readonly Regex KryptexUsernameRegex = new(@"^krx[A-Za-z0-9]{3,61}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static readonly object Gate = new();
    private static CoinMetadataCatalog _coins = CoinMetadataCatalog.Empty;
    private static HashSet<string> _usernameFamilies = new(StringComparer.OrdinalIgnoreCase);
    private static HashSet<string> _usernameOnlyFamilies = new(StringComparer.OrdinalIgnoreCase);

    internal static void Configure(CoinMetadataCatalog coins)
    {
        lock (Gate) _coins = coins ?? CoinMetadataCatalog.Empty;
    }

    internal static void ConfigureUsernameFamilies(IEnumerable<string> families)
    {
        var set = new HashSet<string>(families.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()),
            StringComparer.OrdinalIgnoreCase);
        lock (Gate) _usernameFamilies = set;
    }

    internal static void ConfigureUsernameOnlyFamilies(IEnumerable<string> families)
    {
        var set = new HashSet<string>(families.Where(f => !string.IsNullOrWhiteSpace(f)).Select(f => f.Trim()),
            StringComparer.OrdinalIgnoreCase);
        lock (Gate) _usernameOnlyFamilies = set;
    }

    private static CoinMetadataCatalog Coins { get { lock (Gate) return _coins; } }

    /// <summary>The kernel versions a coin allows for a miner; null when the table has none.</summary>
    internal static IReadOnlyList<string>? AllowedKernelVersions(string? coin, string? miner)
        => Coins.AllowedKernelVersions(coin, miner);

    /// <summary>The declared default kernel version of a coin for a miner; empty when none.</summary>
    internal static string DefaultKernelVersion(string? coin, string? miner)
        => Coins.DefaultKernelVersion(coin, miner);

    /// <summary>The coin a wallet address belongs to; empty when unknown.</summary>
    internal static string CoinOfWallet(string? wallet) => Coins.CoinOfWallet(wallet, UsernameRegex);

    /// <summary>
    /// A wallet of the coin is valid for any family except a username-only one; a pool username
    /// is valid for username families of coins that allow it. With strictKryptexIdentity a
    /// Kryptex username must be a "krx" mining username.
    /// </summary>
    internal static MiningValidationResult Validate(string? coin, string? family, string? wallet, bool strictKryptexIdentity)
    {
        var w = (wallet ?? "").Trim();
        var f = (family ?? "").Trim();
        if (w.Length == 0)
            return new(false, "Enter a wallet address or pool username.", "请填写钱包地址或矿池用户名。");
        bool usernameOnly, usernameAllowed;
        lock (Gate)
        {
            usernameOnly = _usernameOnlyFamilies.Contains(f);
            usernameAllowed = usernameOnly || _usernameFamilies.Contains(f);
        }
        var meta = Coins.Get(coin);
        if (meta is null)
            return new(false, "This coin is not supported by the loaded pool list.", "当前矿池列表不支持该币种。");
        var isWallet = meta.WalletRegex?.IsMatch(w) == true;
        var isUsername = UsernameRegex.IsMatch(w)
            && (!strictKryptexIdentity || !f.Equals("Kryptex", StringComparison.OrdinalIgnoreCase) || KryptexUsernameRegex.IsMatch(w));
        if (usernameOnly)
            return isUsername && !isWallet
                ? MiningValidationResult.Valid
                : new(false, $"{f} accepts only a pool username.", $"{f} 只接受矿池用户名。");
        if (isWallet) return MiningValidationResult.Valid;
        if (usernameAllowed && meta.PoolUsernameOk && isUsername
            && string.IsNullOrEmpty(CoinOfWallet(w)))
            return MiningValidationResult.Valid;
        return new(false,
            meta.WalletHintEn.Length > 0 ? meta.WalletHintEn : $"This is not a valid {meta.DisplayName} wallet address.",
            meta.WalletHintZh.Length > 0 ? meta.WalletHintZh : $"这不是有效的 {meta.DisplayName} 钱包地址。");
    }
}
