/*
 * Decides which Fleet backend arguments the local service child process is started with. TryApply
 * picks core-only mode from the caller or from the build type, then either turns the configured
 * HTTPS peers into wss gateway URLs and checks the child's help output for the needed flags, or
 * hands the peers to BackendLaunchPlanBuilder. In core-only mode, arguments are added only after
 * every check passes. On failure it returns false with a message localized through Text.
 */
namespace LanviTia;

using System.Diagnostics;

/// <summary>
/// Builds the Fleet/backend entry selection for the local service child.
/// </summary>
internal static class FleetRouting
{
    /// <summary>
    /// Uses the literal Chinese text when the UI language is "zh"; otherwise passes the English
    /// text through ClientI18n.Tr.
    /// </summary>
    private static string Text(string en, string zh) =>
        ClientI18n.Current == "zh" ? zh : ClientI18n.Tr(en);

    /// <summary>
    /// Appends backend entry arguments. Core-only builds require the local service to
    /// support the Fleet core flags; other builds pass the configured public peers.
    /// </summary>
    internal static bool TryApply(
        ProcessStartInfo psi,
        string server,
        bool addLegacyPeers,
        out string error,
        string? publicPeers = null,
        Func<string, string?>? helpRunner = null,
        bool? requireCoreOnly = null)
    {
        error = "";
        // An explicit requireCoreOnly wins; otherwise every non-test build runs core-only.
        var officialCore = requireCoreOnly ?? !ClientProfile.IsTestBuild;
        // A non-null publicPeers is used even when empty; only null falls back to the profile's
        // peer list for the chosen mode.
        var selectedPeers = (publicPeers ?? (officialCore
            ? ClientProfile.PublicApiPeers
            : ClientProfile.FleetAccountApiPeers)).Trim();
        if (officialCore)
        {
            string? help;
            // If the help runner throws, the help text is treated as null instead of letting the
            // exception escape.
            try { help = (helpRunner ?? LocalServerFlags.HelpRunner)(server); }
            catch { help = null; }
            var gateways = new List<string>();
            // Entries are not dropped when empty, so an empty peer list yields one "" entry, which
            // fails Uri.TryCreate and makes core-only mode report invalid configuration.
            foreach (var raw in selectedPeers.Split(',', StringSplitOptions.TrimEntries))
            {
                if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                    || uri.Scheme != "https"
                    || uri.UserInfo.Length != 0
                    || uri.Query.Length != 0
                    || uri.Fragment.Length != 0
                    || uri.Port != 443
                    || uri.AbsolutePath != "/")
                {
                    error = Text(
                        "Fleet HTTPS endpoint configuration is invalid.",
                        "群控 HTTPS 入口配置无效。");
                    return false;
                }
                // This host counts as valid but contributes no gateway URL.
                if (uri.Host.Equals(
                        "api-hk.gateway.example",
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var gatewayUrl = "wss://" + uri.Authority + "/v1/fleet-core-stream";
                // Duplicates collapse, keeping the order of first appearance.
                if (!gateways.Contains(gatewayUrl)) gateways.Add(gatewayUrl);
            }
            var version = typeof(FleetRouting).Assembly.GetName().Version;
            // The account flag is used only when the assembly version is at least 0.3.36 and the
            // child lists it; a null version counts as too old.
            var hasAccountFlag = version is not null
                && version >= new Version(0, 3, 36)
                && LocalServerFlags.UsageListsFlag(help, "local-account-fleet");
            // The child must list core-only, gateway URLs and stdin control, plus the account flag
            // when usable or device signing otherwise.
            if (!LocalServerFlags.UsageListsFlag(help, "fleet-core-only")
                || !LocalServerFlags.UsageListsFlag(help, "fleet-core-gateway-urls")
                || (!hasAccountFlag
                    && !LocalServerFlags.UsageListsFlag(help, "fleet-device-sign"))
                || !LocalServerFlags.UsageListsFlag(help, "local-control-stdin"))
            {
                error = Text(
                    "Update the complete Torvovo package to use Fleet. Local mining remains available.",
                    "请更新完整 Torvovo 安装包后使用群控，本机挖矿仍可继续。");
                return false;
            }
            psi.ArgumentList.Add("--fleet-core-only");
            psi.ArgumentList.Add("--local-control-stdin");
            // Standard input is redirected so the parent holds the child's stdin, matching the
            // stdin-control flag.
            psi.RedirectStandardInput = true;
            if (hasAccountFlag)
            {
                psi.ArgumentList.Add("--local-account-fleet");
            }
            else
            {
                psi.ArgumentList.Add("-fleet-device-sign");
            }
            // When every peer was the skipped host, no gateway argument is passed at all.
            if (gateways.Count != 0)
            {
                psi.ArgumentList.Add("--fleet-core-gateway-urls");
                psi.ArgumentList.Add(string.Join(',', gateways));
            }
            return true;
        }

        // Without peers, the non-core path succeeds without asking the child for help text, adding
        // only the optional legacy peer.
        if (selectedPeers.Length == 0)
        {
            if (addLegacyPeers)
            {
                psi.ArgumentList.Add("--fleet-peer-url");
                psi.ArgumentList.Add("https://203.0.113.10:8080");
            }
            return true;
        }

        string? publicHelp;
        try { publicHelp = (helpRunner ?? LocalServerFlags.HelpRunner)(server); }
        catch { publicHelp = null; }
        if (!BackendLaunchPlanBuilder.ApplyPublicPeers(
                psi,
                selectedPeers,
                publicHelp,
                out var publicError,
                overrideProxyBypass: false))
        {
            // Only the builder's invalid-configuration code maps to the configuration message; any
            // other code is reported as an unsupported local service.
            error = publicError == "backend_peer_configuration_invalid"
                ? Text(
                    "Fleet HTTPS endpoint configuration is invalid.",
                    "群控 HTTPS 入口配置无效。")
                : Text(
                    "The local service does not support Fleet HTTPS. Update the complete Torvovo package.",
                    "本地服务不支持群控 HTTPS，请更新完整 Torvovo 安装包。");
            return false;
        }
        return true;
    }

    /// <summary>
    /// This assembly is at least 0.3.36: the backend is started with --local-account-fleet, and the
    /// clients that talk to it run in account-control mode.
    /// </summary>
    internal static bool AccountFleet => typeof(FleetRouting).Assembly.GetName().Version >= new Version(0, 3, 36);

    internal static void DisableRemoteForChild(ProcessStartInfo psi) =>
        BackendLaunchPlanBuilder.DisableRemote(psi);
}
