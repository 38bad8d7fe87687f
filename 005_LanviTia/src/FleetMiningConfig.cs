/*
 * Resolves a fleet device's final mining configuration from its current state and a patch, checked
 * against a pool catalog through caller-supplied visibility, kernel-support and version
 * predicates. Every rule failure throws a rejection that carries only a reason string. The
 * remaining helpers copy software preferences into a candidate Settings, rename an idle device
 * with a fixed worker name, and run the steps of a restart or commit in a set order. Restart and
 * commit are guarded by caller-supplied delegates, so a stale generation or a failed stage stops
 * the sequence.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Threading;

namespace LanviTia;

/// <summary>The final desired state of one fleet device.</summary>
internal sealed record FleetMiningConfig(
    string Name,
    string Coin,
    string Pool,
    string Kernel,
    string Version,
    string Mode,
    string Node,
    string Wallet,
    string Profile = "",
    string NodeSelection = "",
    string EffectiveKernel = "");

/// <summary>A rejection names the reason but never carries a submitted value.</summary>
internal sealed class FleetMiningConfigRejectedException : InvalidOperationException
{
    public FleetMiningConfigRejectedException(string reason) : base(reason) { }
}

/// <summary>Fleet configuration selected by the CPU executing one command.</summary>
internal static class FleetMiningConfiguration
{
    /// <summary>
    /// Checks run in a fixed order: coin and pool, kernel support, version, connection mode and
    /// node, then wallet. The first failing check throws, so later checks never run on a rejected
    /// patch.
    /// </summary>
    internal static FleetMiningConfig Resolve(
        FleetMiningConfig current, FleetMiningConfigPatch patch, IEnumerable<PoolRow> catalog,
        Func<PoolRow, bool> visible, Func<PoolRow, string, bool> supports,
        Func<string, string, bool> versionKnown, Func<string, string> savedVersion, bool requireIdentity = true)
    {
        // Compatibility callers without identity can change only presentation settings.
        if (!requireIdentity && (current.Wallet.Length > 0 || patch.Fields.Keys.Any(
            k => k is not ("name" or "mode" or "node"))))
            throw new FleetMiningConfigRejectedException("identity validation required for this patch");
        // A key the patch leaves out comes back null, so the current value is kept.
        string Text(string key, string value) => patch[key] ?? value;
        var coin = Text("coin", current.Coin);
        var pool = Text("pool", current.Pool);
        var all = catalog.ToList();
        // A pool value that matches a catalog row id must belong to the chosen coin and be
        // visible. It is then replaced by that row's pool family, so later filters and the stored
        // Pool use the family.
        var requested = all.FirstOrDefault(p => Same(p.Id, pool));
        if (requested != null)
        {
            if (!Same(requested.Coin, coin)) throw new FleetMiningConfigRejectedException("pool/coin mismatch");
            if (!visible(requested)) throw new FleetMiningConfigRejectedException("pool unavailable");
            pool = requested.PoolFamily;
        }
        var kernel = Text("kernel", current.Kernel);
        var visibleForSelection = all.Where(p => Same(p.Coin, coin) && Same(p.PoolFamily, pool) && visible(p)).ToList();
        // Preference goes to the requested row, then the current profile, then the lowest positive
        // hashrate rank, with rank zero or below sorted last, then the id. For example,
        // unrequested rows A (rank 3), B (rank 0) and C (rank 1) order as C, A, B, so C is chosen.
        var executable = visibleForSelection
            .Where(p => !p.NodeOnly && supports(p, kernel))
            .OrderBy(p => requested != null && Same(p.Id, requested.Id) ? 0 : Same(p.Id, current.Profile) ? 1 : 2)
            .ThenBy(p => p.PoolHashrateRank <= 0 ? int.MaxValue : p.PoolHashrateRank)
            .ThenBy(p => p.Id, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        if (executable == null) throw new FleetMiningConfigRejectedException("unsupported coin/pool/kernel combination");
        // "auto" takes the miner of the chosen profile row. Any other value is normalized as
        // given.
        var selectedKernel = Same(kernel, "auto") ? executable.NormalizedMiner : MainWindow.NormalizeMiner(kernel);
        // A stored effective kernel wins. Otherwise "auto" looks up the current profile's miner
        // and falls back to an empty string when that profile is not in the catalog.
        var currentKernel = current.EffectiveKernel.Length > 0 ? current.EffectiveKernel :
            Same(current.Kernel, "auto") ? all.FirstOrDefault(p => Same(p.Id, current.Profile))?.NormalizedMiner ?? "" :
            MainWindow.NormalizeMiner(current.Kernel);
        // Without a patched version, the current version is kept only if the kernel stays the
        // same. A kernel switch takes that kernel's saved version instead.
        var version = patch["version"] ?? (Same(selectedKernel, currentKernel) ? current.Version : savedVersion(selectedKernel));
        // An explicitly patched unknown version is rejected, while an inherited one is cleared.
        // The check is skipped for identity-free callers.
        if (requireIdentity && version.Length > 0 && !versionKnown(selectedKernel, version))
        {
            if (patch["version"] != null) throw new FleetMiningConfigRejectedException("unsupported kernel version");
            version = ""; // an unknown saved version is dropped
        }
        var mode = Text("mode", current.Mode);
        // When the pool matched a catalog row, that row's id becomes the default node.
        var node = Text("node", requested?.Id ?? current.Node);
        var nodeSelection = "";
        if (mode is "direct" or "direct-tls")
        {
            var compatibleNodes = visibleForSelection.Where(p =>
                MainWindow.DirectNodeCompatible(executable, p, mode == "direct-tls")).ToList();
            // TLS direct mining requires a non-custom compatible node.
            if (mode == "direct-tls" && !compatibleNodes.Any(p => !CustomPoolNode.IsCustomId(p.Id)))
                throw new FleetMiningConfigRejectedException("TLS unavailable for final pool");
            // An unresolvable node is only an error when the patch named it.
            if (node.Length > 0 && FleetConnectionModeRules.ResolveNode(compatibleNodes, all, node, current.Node) == null)
            {
                if (patch["node"] != null) throw new FleetMiningConfigRejectedException("node unavailable for final pool");
                node = ""; // applying the same patch on another device selects its own node
            }
            nodeSelection = node.Length == 0 ? "" :
                MainWindow.ResolvePoolNodeChoice(compatibleNodes, all, node, "", false);
            // This runs after the node choice, so a direct mode with no compatible nodes is
            // rejected even when the node was cleared.
            if (compatibleNodes.Count == 0)
                throw new FleetMiningConfigRejectedException("no direct node for final pool");
        }
        else
        {
            // CF mode has no per-device node choice, so a patch-supplied node is rejected.
            if (patch["node"]?.Length > 0)
                throw new FleetMiningConfigRejectedException("CF mode has no node selection");
            // The current node value is kept as-is in CF mode.
            node = current.Node;
        }
        var wallet = Text("wallet", current.Wallet);
        // Pool here is already the family value, so naming a row of the current family does not
        // count as a pool change.
        var changed = patch["wallet"] != null || !Same(coin, current.Coin) || !Same(pool, current.Pool);
        if (requireIdentity)
        {
            var walletError = FleetConfigRules.CheckSelection(coin, pool, wallet, changed);
            if (walletError != null) throw new FleetMiningConfigRejectedException(walletError);
        }
        // Profile stores the chosen row id, and EffectiveKernel stores the concrete kernel, never
        // "auto".
        return new FleetMiningConfig(Text("name", current.Name), coin, pool, kernel, version, mode, node,
            wallet, executable.Id, nodeSelection, selectedKernel);
    }
    /// <summary>Whether automatic software choice may use every preferred target.</summary>
    internal static bool KeepAutomaticSoftwareChoice(Settings settings, string preferred) =>
        settings.FleetAutomaticSoftware
        && string.Equals(settings.MinerSoftware, "auto", StringComparison.OrdinalIgnoreCase)
        && preferred.Equals("auto", StringComparison.OrdinalIgnoreCase);

    internal static ComboBoxItem? AddAutomaticSoftwareChoice(ComboBox box, string label)
    {
        // Returns null when an "auto"-tagged item exists, so repeated calls never add a duplicate
        // entry.
        if (box.Items.OfType<ComboBoxItem>().Any(i => i.Tag?.ToString() == "auto")) return null;
        var item = new ComboBoxItem { Content = label, Tag = "auto" };
        box.Items.Insert(0, item);
        return item;
    }

    internal static void PreserveSoftwareSettings(
        Settings candidate, Settings previous, FleetMiningConfig plan, FleetMiningConfigPatch patch)
    {
        // A patched kernel overrides the previous software choice; otherwise the previous one
        // carries over.
        candidate.MinerSoftware = patch["kernel"] ?? previous.MinerSoftware;
        candidate.KernelVersions = new Dictionary<string, string>(previous.KernelVersions);
        candidate.KernelVersionsAreUserPins = previous.KernelVersionsAreUserPins;
        candidate.FleetAutomaticSoftware = candidate.MinerSoftware.Equals("auto", StringComparison.OrdinalIgnoreCase);
        // A null preserved list counts as empty. It is merged with every kernel that had a saved
        // version and de-duplicated case-insensitively.
        candidate.FleetPreservedKernelVersions = (previous.FleetPreservedKernelVersions ?? [])
            .Concat(previous.KernelVersions.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        candidate.SrbVersion = previous.SrbVersion;
        if (patch["version"] != null)
        {
            // A patched version pins that kernel and removes it from the preserved list, so it is
            // no longer treated as merely carried over.
            candidate.KernelVersions[plan.EffectiveKernel] = plan.Version;
            candidate.FleetPreservedKernelVersions.RemoveAll(k => k.Equals(plan.EffectiveKernel, StringComparison.OrdinalIgnoreCase));
            candidate.KernelVersionsAreUserPins = true;
            if (plan.EffectiveKernel == "srbminer") candidate.SrbVersion = plan.Version;
        }
    }

    /// <summary>An idle fleet rename keeps all restart-only software preferences unchanged.</summary>
    internal static Settings IdleRename(Settings current, string name)
    {
        // The serialize-then-deserialize round trip builds a separate Settings object, so the
        // edits below leave the caller's instance unchanged.
        var candidate = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(current))!;
        SetFixedName(candidate, name);
        candidate.FleetAutomaticSoftware = candidate.MinerSoftware.Equals("auto", StringComparison.OrdinalIgnoreCase);
        candidate.FleetPreservedKernelVersions = (current.FleetPreservedKernelVersions ?? [])
            .Concat(current.KernelVersions.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return candidate;
    }

    /// <summary>Apply the displayed device name with worker prefix and randomization turned off.</summary>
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
        // The generation is read after stop, so any later change to it cancels the start.
        var stoppedGeneration = generation();
        // The start happens only if the generation is unchanged and starting is still allowed,
        // checked both before and after the wait.
        return await WaitAndStartAsync(() => generation() == stoppedGeneration && allowed(), wait, start);
    }

    internal static async Task<string?> WaitAndStartAsync(Func<bool> current, Func<Task> wait,
        Func<Task<string?>> start, string? cancelledError = null)
    {
        // The condition is checked before the wait and again after it. If it fails either time,
        // cancelledError is returned (null by default) and start is never called.
        if (!current()) return cancelledError;
        await wait();
        return current() ? await start() : cancelledError;
    }

    internal static async Task<string> CommitAsync(Action stage, Action persist,
        Action rollback, Func<Task<string>> apply, Action report)
    {
        // Only a failure in stage or persist triggers rollback, and the exception is rethrown.
        // Errors reported by apply do not roll anything back.
        try { stage(); persist(); }
        catch { rollback(); throw; }
        // Report runs after apply whatever error string apply returns, and that string is passed
        // back to the caller.
        var commandError = await apply();
        report();
        return commandError;
    }

    /// <summary>
    /// Used by Resolve for every id, coin, pool, kernel and mode-free comparison, so these matches
    /// ignore case.
    /// </summary>
    internal static bool Same(string a, string b) => a.Equals(b, StringComparison.OrdinalIgnoreCase);
}
