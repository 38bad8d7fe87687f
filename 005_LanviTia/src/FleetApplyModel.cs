/*
 * Decides what to do once a fleet config change has landed, and checks wallets before a wallet,
 * coin or pool switch. AfterConfigChange gives the netbar pause priority over mining, so a paused
 * machine defers even while mining. CheckWallet and CheckSelection each return null to proceed or
 * a ready result message, and both rely on MiningConfigurationValidator for the actual address
 * rules.
 */
namespace LanviTia;

/// <summary>分片配置落地后的统一动作(规则层,可测):客人在用时不碰内核。</summary>
internal enum FleetApplyAction
{
    None,               // 本机没有在跑 → 什么都不做
    Restart,            // 在跑、没让位暂停 → 重启内核让新配置生效
    DeferWhilePaused,   // 网吧让位暂停中 → 不重启;恢复挖矿时会重新读最新配置
}

/// <summary>配置落地与钱包校验的规则(纯规则,可测)。</summary>
internal static class FleetConfigRules
{
    /// <summary>网吧让位暂停说明(出现在 set_config/config.xml 的 apply_result 里),map 侧白名单。</summary>
    public const string PausedNoRestart =
        "paused: 网吧让位暂停中(客人在用电脑),未重启内核;恢复挖矿时会用最新配置";

    /// <summary>配置已落地之后该做什么。</summary>
    public static FleetApplyAction AfterConfigChange(bool netbarPaused, bool mining)
        => netbarPaused ? FleetApplyAction.DeferWhilePaused
                        : (mining ? FleetApplyAction.Restart : FleetApplyAction.None);

    /// <summary>换钱包前校验:地址所属币种须与目标币一致,且对任一矿池族格式合法;通过返回 null。</summary>
    public static string? CheckWallet(string targetCoin, string wallet, IEnumerable<string>? families)
    {
        var walletCoin = MiningConfigurationValidator.CoinOfWallet(wallet);
        // A wallet whose coin is not recognised (blank result) skips the mismatch check and falls
        // through to format validation.
        if (!string.IsNullOrWhiteSpace(walletCoin) &&
            !string.Equals(walletCoin.Trim(), targetCoin.Trim(), StringComparison.OrdinalIgnoreCase))
            return $"wallet/coin mismatch: 这个地址是 {walletCoin} 的,不是 {targetCoin} 的";
        var list = new List<string>();
        if (families != null)
            foreach (var f in families) list.Add(f ?? "");
        // With no families given, one empty family is validated so the loop still runs once.
        if (list.Count == 0) list.Add("");
        var first = MiningValidationResult.Valid;
        for (var i = 0; i < list.Count; i++)
        {
            var result = MiningConfigurationValidator.Validate(targetCoin, list[i], wallet, false);
            if (result.IsValid) return null;
            // Only the first family's failure is reported: with families [A, B] both failing, A's
            // Chinese reason goes into the message.
            if (i == 0) first = result;
        }
        return $"bad wallet: {targetCoin} 钱包格式不对,未做任何改动({first.Chinese})";
    }

    /// <summary>换币/换矿池前校验本机该币钱包是否可用于所选矿池;通过返回 null。</summary>
    public static string? CheckSelection(string coin, string poolFamily, string wallet,
        bool strictKryptexIdentity = false)
    {
        // A blank wallet is rejected before the validator runs, so the validator never sees an
        // empty address here.
        if (string.IsNullOrWhiteSpace(wallet))
            return $"no wallet: 本机没有 {coin} 的钱包,未做任何改动(先用 switch_wallet 带 coin={coin} 设置钱包,再换)";
        var result = MiningConfigurationValidator.Validate(coin, poolFamily, wallet, strictKryptexIdentity);
        if (!result.IsValid)
            return $"bad wallet: 本机的 {coin} 钱包不能用于所选矿池,未做任何改动({result.Chinese})";
        return null;
    }
}
