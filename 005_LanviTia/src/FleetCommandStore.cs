using System.Text.Json;

namespace LanviTia;

internal sealed record FleetMiningConfig(string Name, string Coin, string Pool, string Kernel,
    string Version, string Mode, string Node, string Wallet, string Profile = "",
    string NodeSelection = "", string EffectiveKernel = "");

internal sealed class FleetMiningConfigRejectedException(string reason) : InvalidOperationException(reason);

internal static class FleetMiningConfiguration
{
    // Resolves every executable choice before persistence, then derives the kernel version
    // from the effective executable identity, not display text.
    internal static FleetMiningConfig Resolve(FleetMiningConfig current, FleetMiningConfigPatch patch,
        IEnumerable<PoolRow> catalog, Func<PoolRow, bool> visible, Func<PoolRow, string, bool> supports,
        Func<string, string, bool> versionKnown, Func<string, string> savedVersion, bool requireIdentity = true)
    {
        // Without identity validation, only name, mode and node may change, and only while no
        // wallet is stored.
        if (!requireIdentity && (current.Wallet.Length > 0 ||
            patch.Fields.Keys.Any(key => key != "name" && key != "mode" && key != "node")))
            throw new FleetMiningConfigRejectedException("identity validation required for this patch");
        string Value(string key, string value) => patch[key] ?? value;
        string coin = Value("coin", current.Coin), pool = Value("pool", current.Pool);
        List<PoolRow> rows = [.. catalog];
        // The pool is looked up by Id only when the patch names one. An unmatched value stays as
        // given and must then equal a PoolFamily below.
        PoolRow? requested = patch["pool"] is null ? null :
            rows.FirstOrDefault(p => p.Id.Equals(pool, StringComparison.OrdinalIgnoreCase));
        if (requested is not null)
        {
            if (!requested.Coin.Equals(coin, StringComparison.OrdinalIgnoreCase)) throw new FleetMiningConfigRejectedException("pool/coin mismatch");
            if (!visible(requested)) throw new FleetMiningConfigRejectedException("pool unavailable");
            pool = requested.PoolFamily;
        }
        string kernel = Value("kernel", current.Kernel);
        // Final identity authority - no current, stale or requested pool may choose an
        // executable that is absent from the supplied catalogue or unsupported by its miner.
        List<PoolRow> executableCandidates = [.. rows
            .Where(p => p.Coin.Equals(coin, StringComparison.OrdinalIgnoreCase) &&
                        p.PoolFamily.Equals(pool, StringComparison.OrdinalIgnoreCase) && visible(p))];
        // The requested row wins, then the current profile, then the lowest positive hashrate
        // rank. A rank of zero or less sorts last, and Id breaks ties so the choice is repeatable.
        PoolRow? executable = executableCandidates
            .Where(p => !p.NodeOnly && supports(p, kernel))
            .OrderBy(p => requested is not null && p.Id.Equals(requested.Id, StringComparison.OrdinalIgnoreCase) ? 0 :
                           p.Id.Equals(current.Profile, StringComparison.OrdinalIgnoreCase) ? 1 : 2)
            .ThenBy(p => p.PoolHashrateRank <= 0 ? int.MaxValue : p.PoolHashrateRank)
            .ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (executable is null) throw new FleetMiningConfigRejectedException("unsupported coin/pool/kernel combination");
        string effectiveKernel = kernel.Equals("auto", StringComparison.OrdinalIgnoreCase) ?
            executable.NormalizedMiner :
            MiningPoolSelection.NormalizeMiner(kernel);
        // When no effective kernel was stored, it falls back to the named kernel, then the current
        // profile's miner, then an empty string.
        string currentEffectiveKernel = current.EffectiveKernel.Length > 0 ? current.EffectiveKernel :
            !current.Kernel.Equals("auto", StringComparison.OrdinalIgnoreCase) ?
                MiningPoolSelection.NormalizeMiner(current.Kernel) :
                rows.FirstOrDefault(p => p.Id.Equals(current.Profile, StringComparison.OrdinalIgnoreCase))?.NormalizedMiner ?? "";
        // An explicit version wins. Otherwise the current version is kept only while the effective
        // kernel is unchanged, else the saved version for the new kernel is used.
        string version = patch["version"] ??
            (effectiveKernel.Equals(currentEffectiveKernel, StringComparison.OrdinalIgnoreCase) ? current.Version : savedVersion(effectiveKernel));
        // An unknown inherited version is cleared, but an unknown version sent in the patch is
        // rejected.
        if (requireIdentity && version.Length > 0 && !versionKnown(effectiveKernel, version))
        {
            if (patch["version"] is not null) throw new FleetMiningConfigRejectedException("unsupported kernel version");
            version = "";
        }
        string mode = Value("mode", current.Mode);
        // A requested pool makes its own Id the default node.
        string node = Value("node", requested?.Id ?? current.Node), nodeSelection = "";
        // A Peryn pool forces node validation even in relay mode.
        bool perynIntent = pool.Equals("Peryn", StringComparison.OrdinalIgnoreCase);
        if (mode is "direct" or "direct-tls" || perynIntent)
        {
            List<PoolRow> nodes = [.. executableCandidates
                .Where(p => MiningLaunchChoices.DirectNodeCompatible(executable, p, mode == "direct-tls") &&
                            MiningLaunchChoices.PerynNodeSupportsMiner(p, effectiveKernel))];
            // TLS needs at least one compatible node that is not a custom one.
            if (mode == "direct-tls" && !nodes.Any(p => !CustomPoolNode.IsCustomId(p.Id)))
                throw new FleetMiningConfigRejectedException("TLS unavailable for final pool");
            // An inherited node that no longer resolves is swapped for a matching transport node
            // if one exists. An explicit node, or a Peryn PPLNS preference, is rejected instead;
            // otherwise the node is cleared.
            if (node.Length > 0 && FleetConnectionModeRules.ResolveNode(nodes, rows, node, current.Node) is null)
            {
                PoolRow? preferred = rows.FirstOrDefault(p => p.Id.Equals(node, StringComparison.OrdinalIgnoreCase));
                PoolRow? match = preferred is null ? null : MiningNodeChoices.MatchingPerynTransportNode(nodes, preferred);
                if (patch["node"] is null && match is not null) node = match.Id;
                else if (patch["node"] is not null || perynIntent && preferred?.IsPerynPplns == true)
                    throw new FleetMiningConfigRejectedException("node unavailable for final pool");
                else node = "";
            }
            if (node.Length > 0)
                nodeSelection = MiningNodeChoices.ResolvePoolNodeChoice(nodes, rows, node, "", false);
            if (nodes.Count == 0) throw new FleetMiningConfigRejectedException("no direct node for final pool");
        }
        else if (patch["node"] is { Length: > 0 }) throw new FleetMiningConfigRejectedException("CF mode has no node selection");
        else node = current.Node;
        string wallet = Value("wallet", current.Wallet);
        // Sending a wallet counts as an identity change even when the value is unchanged.
        bool identityChanged = patch["wallet"] is not null || !coin.Equals(current.Coin, StringComparison.OrdinalIgnoreCase) || !pool.Equals(current.Pool, StringComparison.OrdinalIgnoreCase);
        if (requireIdentity && FleetConfigRules.CheckSelection(coin, pool, wallet, identityChanged) is { } rejected)
            throw new FleetMiningConfigRejectedException(rejected);
        return new(Value("name", current.Name), coin, pool, kernel, version, mode, node, wallet, executable.Id, nodeSelection, effectiveKernel);
    }

    internal static bool KeepAutomaticSoftwareChoice(Settings settings, string preferred) =>
        settings.FleetAutomaticSoftware &&
        string.Equals(settings.MinerSoftware, "auto", StringComparison.OrdinalIgnoreCase) &&
        preferred.Equals("auto", StringComparison.OrdinalIgnoreCase);

    internal static void PreserveSoftwareSettings(Settings candidate, Settings previous,
        FleetMiningConfig plan, FleetMiningConfigPatch patch)
    {
        candidate.MinerSoftware = patch["kernel"] ?? previous.MinerSoftware;
        // The copy keeps later pins on the candidate from writing into the previous settings.
        candidate.KernelVersions = new(previous.KernelVersions);
        candidate.KernelVersionsAreUserPins = previous.KernelVersionsAreUserPins;
        candidate.FleetAutomaticSoftware = candidate.MinerSoftware.Equals("auto",
            StringComparison.OrdinalIgnoreCase);
        // Every kernel that had a pinned version is remembered, without duplicates regardless of
        // case.
        candidate.FleetPreservedKernelVersions = [.. (previous.FleetPreservedKernelVersions ?? [])
            .Concat(previous.KernelVersions.Keys).Distinct(StringComparer.OrdinalIgnoreCase)];
        candidate.SrbVersion = previous.SrbVersion;
        if (patch["version"] is not null)
        {
            candidate.KernelVersions[plan.EffectiveKernel] = plan.Version;
            candidate.FleetPreservedKernelVersions.RemoveAll(k =>
                k.Equals(plan.EffectiveKernel, StringComparison.OrdinalIgnoreCase));
            candidate.KernelVersionsAreUserPins = true;
            // This is an ordinal, case-sensitive comparison.
            if (plan.EffectiveKernel == "srbminer") candidate.SrbVersion = plan.Version;
        }
    }

    internal static Settings IdleRename(Settings current, string name)
    {
        // The serialize round trip yields a separate copy. Members that System.Text.Json does not
        // serialize come back as defaults.
        Settings candidate = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(current))!;
        SetFixedName(candidate, name);
        candidate.FleetAutomaticSoftware = candidate.MinerSoftware.Equals("auto",
            StringComparison.OrdinalIgnoreCase);
        candidate.FleetPreservedKernelVersions = [.. (current.FleetPreservedKernelVersions ?? [])
            .Concat(current.KernelVersions.Keys).Distinct(StringComparer.OrdinalIgnoreCase)];
        return candidate;
    }

    internal static void SetFixedName(Settings settings, string name)
    {
        settings.Worker = name;
        settings.WorkerPrefixEnabled = false;
        settings.WorkerRandomEnabled = false;
    }

    internal static async Task<string?> RestartOnceAsync(Action stop, Func<int> generation,
        Func<bool> allowed, Func<Task> wait, Func<Task<string?>> start)
    {
        stop();
        // The generation is read after stop, so any later change to it cancels this start.
        int stoppedGeneration = generation();
        return await WaitAndStartAsync(() => generation() == stoppedGeneration && allowed(), wait, start);
    }

    internal static async Task<string?> WaitAndStartAsync(Func<bool> current,
        Func<Task> wait, Func<Task<string?>> start, string? cancelledError = null)
    {
        // The state is checked both before and after the wait, because it can change while
        // waiting.
        if (!current()) return cancelledError;
        await wait();
        return current() ? await start() : cancelledError;
    }

    internal static async Task<string?> CommitAsync(Action stage, Action persist,
        Action rollback, Func<Task<string?>> apply, Action report)
    {
        // Rollback covers only stage and persist. If apply throws, nothing is rolled back and
        // report is skipped.
        try { stage(); persist(); }
        catch { rollback(); throw; }
        string? result = await apply();
        report();
        return result;
    }
}
