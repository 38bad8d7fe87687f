using System.Linq;

namespace LanviTia;

/// <summary>Pure local rules for choosing the node of a managed connection.</summary>
internal static class FleetConnectionModeRules
{
    /// <summary>
    /// Resolve the node choice before any switch. Null means do not touch the
    /// connection; otherwise empty means direct or an exact endpoint ID.
    /// </summary>
    internal static string? ResolveNode(
        System.Collections.Generic.IEnumerable<PoolRow> visibleNodes,
        System.Collections.Generic.IEnumerable<PoolRow> allNodes,
        string? requested,
        string remembered)
    {
        // Materialised once because both sequences are enumerated several times below.
        var visible = visibleNodes.ToList();
        var all = allNodes.ToList();
        // Portal direct is the existing empty-ID form and needs no saved endpoint.
        if (requested == "")
        {
            // Empty asks for direct, but only while some row is visible; otherwise null leaves the
            // connection alone.
            if (visible.Count <= 0) return null;
            return "";
        }
        // Nothing requested and nothing remembered: direct, if any row is visible.
        if (requested == null && remembered.Length == 0)
        {
            if (visible.Count <= 0) return null;
            return "";
        }
        if (requested != null)
        {
            // Case-insensitive lookup across all nodes, including hidden ones.
            var profile = all.FirstOrDefault(p => p.Id.Equals(requested, System.StringComparison.OrdinalIgnoreCase));
            // The requested ID must be visible itself, or match a visible row in coin, family,
            // settlement, TLS, protocol and a real endpoint.
            if (!visible.Any(p => p.Id.Equals(requested, System.StringComparison.OrdinalIgnoreCase) ||
                (profile != null &&
                 p.Coin.Equals(profile.Coin, System.StringComparison.OrdinalIgnoreCase) &&
                 p.PoolFamily.Equals(profile.PoolFamily, System.StringComparison.OrdinalIgnoreCase) &&
                 p.Settlement == profile.Settlement &&
                 p.UpstreamTls == profile.UpstreamTls &&
                 p.EffectiveProtocol == profile.EffectiveProtocol &&
                 p.Endpoint != "-" && p.Endpoint.Length > 0 &&
                 p.Endpoint.Equals(profile.Endpoint, System.StringComparison.OrdinalIgnoreCase))))
                return null;
        }
        // Without any visible row the connection is left untouched.
        var node = MiningNodeChoices.ResolvePoolNodeChoice(
            visible, all, requested ?? remembered, "", true);
        // The remembered path can arrive here with nothing visible, so the guard repeats.
        return visible.Count == 0 ? null : node;
    }
}
