/*
 * Builds the extra command-line arguments used for recovery; both methods give nothing unless the
 * feature is supported and the transport normalizes to "relay". NodeArguments joins CustomPoolNode
 * recovery and launch arguments with the direct pool transport, and Arguments adds an emergency
 * direct proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviTia;

static class MiningRecoveryLaunchOptions
{
    internal static IReadOnlyList<string> NodeArguments(
        string transport, IReadOnlyList<CustomPoolNode> nodes,
        string coin, string family, string selected,
        bool savedTls, bool supported)
    {
        if (!supported
            || MiningNetworkSettings.NormalizeTransport(transport) != "relay")
        {
            // Recovery node arguments apply only to the relay transport.
            return [];
        }
        var args = new List<string>(
            CustomPoolNode.RecoveryArguments(nodes, coin, family, selected));
        var preference = selected;
        // A custom preference survives only if some node has the same id and TLS setting, the same
        // coin and family ignoring case, and a host and port TryEndpoint accepts; otherwise
        // LaunchArguments receives an empty preference.
        if (CustomPoolNode.IsCustomId(preference)
            && !nodes.Any(n =>
                n.Id == preference
                && n.Tls == savedTls
                && string.Equals(n.Coin, coin, StringComparison.OrdinalIgnoreCase)
                && string.Equals(n.PoolFamily, family, StringComparison.OrdinalIgnoreCase)
                && CustomPoolNode.TryEndpoint(
                        n.Host, n.Port.ToString(
                            System.Globalization.CultureInfo.InvariantCulture),
                        out _, out _)))
        {
            // Drop a custom preference that no longer matches a valid node.
            preference = "";
        }
        args.AddRange(CustomPoolNode.LaunchArguments(
            preference, nodes, savedTls));
        // The direct pool transport follows the saved TLS choice.
        args.Add("--direct-pool-transport");
        // tls or tcp is appended last even when no node arguments were produced.
        args.Add(savedTls ? "tls" : "tcp");
        return args;
    }

    internal static IEnumerable<string> Arguments(
        string transport, string savedProxy, bool supported = true)
    {
        // As an iterator, these checks run only when the result is enumerated; a blank proxy
        // yields nothing, and any other proxy is trimmed.
        if (!supported
            || MiningNetworkSettings.NormalizeTransport(transport) != "relay"
            || string.IsNullOrWhiteSpace(savedProxy))
        {
            yield break;
        }
        yield return "--emergency-direct-proxy-addr";
        yield return savedProxy.Trim();
    }
}
