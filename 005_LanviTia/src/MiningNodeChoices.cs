/*
 * Chooses which pool node id stays selected after the visible node list changes. The preferred id
 * is tried first, then the fallback id. Each is tried as a direct id match among visible rows. If
 * that fails, its profile is looked up in the full list and an equivalent visible row is sought,
 * first by coin, family, TLS, protocol, settlement and endpoint, then by settlement, family and
 * host alone.
 */
namespace LanviTia;

internal static class MiningNodeChoices
{
    internal static string ResolvePoolNodeChoice(
        IEnumerable<PoolRow> visibleNodes, IEnumerable<PoolRow> allNodes,
        string preferredId, string fallbackId = "", bool automaticFallback = false)
    {
        var visible = visibleNodes.ToList();
        var all = allNodes.ToList();
        foreach (var wanted in new[] { preferredId, fallbackId })
        {
            if (string.IsNullOrWhiteSpace(wanted)) continue;
            var sameId = visible.FirstOrDefault(p => p.Id.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            if (sameId is not null) return sameId.Id;
            var profile = all.FirstOrDefault(p => p.Id.Equals(wanted, StringComparison.OrdinalIgnoreCase));
            // An endpoint of "-" marks a profile with no host (see PoolRow.From), which cannot be
            // matched by endpoint, so it is skipped.
            if (profile is not null && !string.IsNullOrWhiteSpace(profile.Endpoint) && profile.Endpoint != "-")
            {
                // Preserve the saved target before Relay/Direct reloads the
                // visible catalog.
                var same = visible.FirstOrDefault(p =>
                    MiningPoolSelection.ProfileCoinMatchesSelected(
                        p.Coin, string.IsNullOrWhiteSpace(profile.Coin) ? "OBVITOR" : profile.Coin)
                    && p.PoolFamily.Equals(profile.PoolFamily, StringComparison.OrdinalIgnoreCase)
                    && p.UpstreamTls == profile.UpstreamTls && p.EffectiveProtocol == profile.EffectiveProtocol
                    && p.Settlement == profile.Settlement
                    && p.Endpoint.Equals(profile.Endpoint, StringComparison.OrdinalIgnoreCase));
                if (same is not null) return same.Id;
                if (MatchingPerynTransportNode(visible, profile) is { } perynNode) return perynNode.Id;
            }
        }
        // When nothing matches, automatic fallback returns "" and leaves the choice to the caller.
        // Otherwise the first visible id is returned, or "" if the list is empty.
        return automaticFallback ? "" : visible.FirstOrDefault()?.Id ?? "";
    }

    /// <summary>
    /// Only rows with a settlement are matched. The text before the first ':' is compared, so the
    /// port is ignored; for example, "pool.x:3333" matches "pool.x:4444".
    /// </summary>
    internal static PoolRow? MatchingPerynTransportNode(IEnumerable<PoolRow> available, PoolRow previous) =>
        previous.Settlement.Length == 0 ? null
            : available.FirstOrDefault(p => p.Settlement == previous.Settlement
                && p.PoolFamily.Equals(previous.PoolFamily, StringComparison.OrdinalIgnoreCase)
                && p.Endpoint.Split(':')[0].Equals(previous.Endpoint.Split(':')[0], StringComparison.OrdinalIgnoreCase));
}
