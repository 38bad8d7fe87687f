/*
 * Filters pool profiles and pool rows and picks a pool and a miner for the Windows client, using
 * the active miner metadata catalog and a coin catalog. Miner names are compared only after
 * NormalizeMiner, and a missing coin is read as OBVITOR through ProfileCoin or RowCoin.
 * SelectPoolForCoinFamilyMiner narrows rows by node flag, coin, Selectable miner and requested
 * miner, then by family, and returns a pool id or an empty string. Each pool has at most one
 * compatible miner, its own normalized miner, which PreferredMinerForPool then checks against the
 * GPU rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviTia;

// Platform-neutral pool/miner/profile selection, decoupled from WPF windows.
static class MiningPoolSelection
{
    // Drops profiles hidden by their own flag, by their coin or by their miner,
    // but keeps keepProfile; when nothing is left, all profiles are returned.
    internal static Dictionary<string, PoolProfile> WithoutHiddenProfiles(
        Dictionary<string, PoolProfile> profiles,
        CoinMetadataCatalog coins,
        string? keepProfile = null)
    {
        // A profile is hidden by its own flag, by Hidden metadata for its coin, or by Hidden
        // metadata for its normalized miner; a coin or miner the catalog does not know (Get gives
        // null) never hides it.
        bool IsHidden(PoolProfile p) =>
            p.Hidden
            || (coins.Get(ProfileCoin(p))?.Hidden ?? false)
            || (MinerMetadataCatalog.Active.Get(NormalizeMiner(p.Miner))?.Hidden ?? false);

        // 当前选中的那一格（keepProfile）即使被标记隐藏也保留下来。
        var visibleProfiles = profiles
            .Where(kv => !IsHidden(kv.Value)
                         || (!string.IsNullOrWhiteSpace(keepProfile)
                             && kv.Key.Equals(keepProfile, StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
        // When everything is filtered out, the original dictionary instance is returned, not a
        // copy. The filtered copy has ordinal keys even though keepProfile is matched ignoring
        // case.
        return visibleProfiles.Count > 0 ? visibleProfiles : profiles;
    }

    // 按币种、矿池家族和矿工筛选：preferredPool 仍在候选中时优先保留，否则按算力排名选第一个。
    internal static string SelectPoolForCoinFamilyMiner(
        IEnumerable<PoolRow> pools,
        string coin,
        string family,
        string miner,
        string preferredPool)
    {
        // Unranked rows (rank zero or below) sort last: ranks 3, 0 and 1 order as 1, 3, then the
        // unranked row.
        static int RankOf(PoolRow p) => p.PoolHashrateRank > 0 ? p.PoolHashrateRank : int.MaxValue;

        // Node-only rows never count as pools. An empty coin accepts every coin, and a row with no
        // coin counts as OBVITOR.
        var candidates = pools
            .Where(p => !p.NodeOnly)
            .Where(p => string.IsNullOrWhiteSpace(coin) || MiningPoolSelection.RowCoin(p).Equals(coin.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(IsWindowsPool)
            .Where(p => PoolSupportsMiner(p, miner))
            .ToList();
        if (candidates.Count == 0)
        {
            return "";
        }
        // A blank family skips this filter; otherwise a preferred pool from another family is no
        // longer a candidate.
        if (!string.IsNullOrWhiteSpace(family))
        {
            candidates = candidates
                .Where(p => p.PoolFamily.Equals(family.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (candidates.Count == 0)
            {
                return "";
            }
        }
        // The preferred id is matched ignoring case but returned exactly as passed in, not with
        // the row's casing.
        if (!string.IsNullOrWhiteSpace(preferredPool) && candidates.Any(p => p.Id.Equals(preferredPool, StringComparison.OrdinalIgnoreCase)))
        {
            return preferredPool;
        }
        // Ties on rank fall back to id ignoring case, so the same rows always give the same pick.
        return candidates
            .OrderBy(RankOf)
            .ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
            .First()
            .Id;
    }

    /// <summary>
    /// Yields at most one miner, the pool's normalized miner, and only when its metadata is
    /// Selectable, the same test IsWindowsPool makes.
    /// </summary>
    internal static IEnumerable<string> CompatibleMinersForPool(PoolRow pool)
        => MinerMetadataCatalog.Active.Get(pool.NormalizedMiner)?.Selectable == true
            ? new[] { pool.NormalizedMiner }
            : Array.Empty<string>();

    /// <summary>
    /// True when the pool's own miner is selectable and the requested miner is blank, auto, or
    /// normalizes to that miner.
    /// </summary>
    internal static bool PoolSupportsMiner(PoolRow pool, string miner)
    {
        // Ids starting with "node-obvitor-" are refused even when NodeOnly is false.
        if (pool.NodeOnly || pool.Id.StartsWith("node-obvitor-", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return CompatibleMinersForPool(pool)
            .Any(candidate => PoolProfileMatchesSelectedMiner(miner, candidate));
    }

    public static bool PoolProfileMatchesSelectedMiner(string selectedMiner, string profileMiner)
    {
        if (string.IsNullOrWhiteSpace(selectedMiner))
        {
            return true;
        }
        // Both names go through NormalizeMiner, and the auto check is also made on the normalized
        // name.
        var selected = NormalizeMiner(selectedMiner);
        return selected.Equals(
                   "auto",
                   StringComparison.OrdinalIgnoreCase)
            || NormalizeMiner(profileMiner)
                .Equals(selected, StringComparison.OrdinalIgnoreCase);
    }

    // 按机器 GPU 能力给 pool 选第一个允许的 miner。
    internal static string PreferredMinerForPool(PoolRow pool, LocalGpuCompatibility gpu, bool allowUnknown)
    {
        // With at most one compatible miner, the result is that miner if the GPU rules allow it,
        // otherwise the empty string.
        var candidates = CompatibleMinersForPool(pool)
            .ToList();
        if (candidates.Count == 0)
        {
            return "";
        }
        return candidates.FirstOrDefault(miner => IsMinerAllowedByGpu(miner, gpu, allowUnknown)) ?? "";
    }

    // Windows 可用与否由矿工元数据决定。
    internal static bool IsWindowsPool(PoolRow pool)
        => MinerMetadataCatalog.Active.Get(pool.NormalizedMiner)?.Selectable == true;

    // Detected hardware without NVIDIA or AMD GPUs is treated as unknown.
    internal static LocalGpuCompatibility GpuForChoices(
        LocalGpuCompatibility gpu) =>
        !gpu.Detected || gpu.HasNvidia || gpu.HasAmd
            ? gpu
            : LocalGpuCompatibility.Unknown();

    /// <summary>
    /// Every GPU rule, including how undetected hardware and allowUnknown are treated, is decided
    /// by the active miner catalog.
    /// </summary>
    internal static bool IsMinerAllowedByGpu(
        string miner,
        LocalGpuCompatibility gpu,
        bool allowUnknown) =>
        MinerMetadataCatalog.Active.IsAllowedByGpu(
            miner, gpu.HasNvidia, gpu.HasAmd, gpu.Detected, allowUnknown);

    // TLS 变体不显示；SRB-LuckyPool 只显示最低难度档，其他池始终可见。
    internal static bool IsVisibleSrbLuckyProfile(string poolId)
    {
        // 只保留明文 TCP，不保留 TLS 变体
        if (poolId.EndsWith("-tls", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // The -tls check above applies to every pool id, not only SRB-LuckyPool ones. After it,
        // non-SRB ids (tier -1) and tier 0 stay visible, while tiers 1 and 2 are hidden: a plain
        // id containing -3361 gives tier 1 and is dropped.
        var tier = SrbLuckyDifficultyTierForProfile(poolId);
        return tier < 0 || tier == 0;
    }

    // -1 = 非 SRB-LuckyPool；2 = -3362 档，1 = -3361 档，其余为 0
    internal static int SrbLuckyDifficultyTierForProfile(string poolId)
    {
        // Lowercasing once makes the prefix and Contains checks case-insensitive; -3362 is tested
        // first, so an id holding both markers gets tier 2.
        var id = poolId.ToLowerInvariant();
        if (!id.StartsWith("srb-luckypool-", StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }
        if (id.Contains("-3362"))
        {
            return 2;
        }
        if (id.Contains("-3361"))
        {
            return 1;
        }
        return 0;
    }

    // 把矿工名规范化为元数据中的标准名，无法识别时返回 "unknown"。
    public static string NormalizeMiner(string miner)
    {
        var normalized = (miner ?? "").Trim().ToLowerInvariant();
        if (normalized.Length == 0)
        {
            return "unknown";
        }
        // Spaces become underscores, so "Foo Bar" and "foo_bar" reach the catalog as the same key.
        var underscored = normalized.Replace(' ', '_');
        if (underscored == "unknown")
        {
            return "unknown";
        }
        var canonical = MinerMetadataCatalog.Active.Normalize(underscored);
        return string.IsNullOrWhiteSpace(canonical) ? "unknown" : canonical;
    }

    // 显示用的兼容性文案，不参与选矿决策。
    public static string CompatibilityLabel(string miner, string status)
    {
        // status must not be null, and miner must already be normalized lowercase, since the list
        // below matches exactly.
        var lower = status.ToLowerInvariant();
        if (miner is "lpminer" or "wildrig" or "alphaminer" or "srbminer" or "pearlski" or "lolminer" or "srbminer-amd" or "onezerominer" or "peakminer" or "wildrig-amd" or "tw-pearl-miner")
        {
            if (lower.Contains("verified"))
            {
                return "Verified";
            }
            if (lower.Contains("candidate"))
            {
                return "Candidate";
            }
            if (lower.Contains("incompatible"))
            {
                return "Not compatible with other miners";
            }
            return "Supported miner, needs runtime test";
        }
        if (miner == "pearl_miner_v11")
        {
            return "Linux-only miner";
        }
        if (lower.Contains("missing"))
        {
            return "Missing endpoint";
        }
        if (lower.Contains("incompatible"))
        {
            return "Incompatible";
        }
        return "Not supported in the Windows client";
    }

    internal static bool ProfileCoinMatchesSelected(string profileCoin, string selectedCoin)
    {
        if (string.IsNullOrWhiteSpace(selectedCoin))
        {
            return true;
        }
        // An empty profile coin counts as OBVITOR, the same default ProfileCoin uses.
        var coin = string.IsNullOrWhiteSpace(profileCoin) ? "OBVITOR" : profileCoin.Trim();
        // Both sides are trimmed and compared ignoring case, so " obvitor" matches a blank profile
        // coin.
        return coin.Equals(selectedCoin.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    // The coin of a profile or row, defaulting to OBVITOR when none is set.
    internal static string ProfileCoin(PoolProfile p) => !string.IsNullOrWhiteSpace(p.Coin) ? p.Coin.Trim() : "OBVITOR";
    internal static string RowCoin(PoolRow p) => !string.IsNullOrWhiteSpace(p.Coin) ? p.Coin.Trim() : "OBVITOR";
}
