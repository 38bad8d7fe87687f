/*
 * Turns the configured fleet endpoints into arguments for the local service process, in either
 * core-only mode or peer-URL mode. Core-only mode runs unless requireCoreOnly is false or, by
 * default, the build is a test build. It accepts a fixed set of hosts, derives stream gateway URLs
 * from some of them, and checks the service's help output for each flag it passes. Every failure
 * returns false with a localized message in error and adds no arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace LanviTia;

internal static class FleetRouting
{
    /// <summary>
    /// Chinese UI gets the inline Chinese text; every other language passes the English text
    /// through ClientI18n.Tr.
    /// </summary>
    private static string Text(string en, string zh) =>
        ClientI18n.Current == "zh" ? zh : ClientI18n.Tr(en);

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
        var peerValue = (publicPeers ?? ClientProfile.PublicApiPeers).Trim();
        if (requireCoreOnly ?? !ClientProfile.IsTestBuild)
        {
            string? helpText;
            // An exception from the help runner is swallowed and treated as no help text, leaving
            // the flag checks below to decide.
            try { helpText = (helpRunner ?? LocalServerFlags.HelpRunner)(server); }
            catch { helpText = null; }
            var gatewayUrls = new List<string>();
            var hasHongKong = false;
            // An empty peer value still yields one empty entry, which fails Uri parsing, so
            // core-only mode rejects an empty configuration.
            foreach (var endpoint in peerValue.Split(',', StringSplitOptions.TrimEntries))
            {
                if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
                    || uri.Scheme != "https"
                    || uri.UserInfo.Length != 0
                    || uri.Query.Length != 0
                    || uri.Fragment.Length != 0
                    || uri.Port != 443
                    || uri.AbsolutePath != "/")
                {
                    error = Text("Fleet HTTPS endpoint configuration is invalid.", "群控 HTTPS 入口配置无效。");
                    return false;
                }
                switch (uri.Host)
                {
                    case "api-hk.fleet.example":
                        hasHongKong = true;
                        break;
                    case "api-us-next.fleet.example":
                    case "api-jp.fleet.example":
                        var gateway = $"wss://{uri.Host}/v1/fleet-core-stream";
                        if (!gatewayUrls.Contains(gateway)) gatewayUrls.Add(gateway);
                        break;
                    default:
                        error = Text("Fleet HTTPS endpoint configuration is invalid.", "群控 HTTPS 入口配置无效。");
                        return false;
                }
            }
            // Version 0.3.36 and newer expose the selected local-device
            // capability. Keep the legacy flag as a fail-closed fallback
            // when an unexpected version cannot be read locally.
            var currentVersion = typeof(FleetRouting).Assembly.GetName().Version;
            // The newer flag is used only when both the assembly version and the help output allow
            // it; otherwise the device-sign flag must be listed instead.
            var deviceSign = currentVersion is not null && currentVersion >= new Version(0, 3, 36)
                && LocalServerFlags.UsageListsFlag(helpText, "local-account-fleet");
            // Any missing prerequisite, including an endpoint list without the api-hk host, shows
            // the update message and leaves psi untouched.
            if (!hasHongKong
                || !LocalServerFlags.UsageListsFlag(helpText, "fleet-core-only")
                || !LocalServerFlags.UsageListsFlag(helpText, "fleet-core-gateway-urls")
                || (!deviceSign && !LocalServerFlags.UsageListsFlag(helpText, "fleet-device-sign"))
                || !LocalServerFlags.UsageListsFlag(helpText, "local-control-stdin"))
            {
                error = Text(
                    "Update the complete Torvovo package to use Fleet. Local mining remains available.",
                    "请更新完整 Torvovo 安装包后使用群控，本机挖矿仍可继续。");
                return false;
            }
            psi.ArgumentList.Add("--fleet-core-only");
            psi.ArgumentList.Add("--local-control-stdin");
            psi.RedirectStandardInput = true;
            if (deviceSign) psi.ArgumentList.Add("--local-account-fleet");
            else psi.ArgumentList.Add("-fleet-device-sign");
            // Skipped when only the api-hk host was configured, since that host contributes no
            // gateway URL.
            if (gatewayUrls.Count != 0)
            {
                psi.ArgumentList.Add("--fleet-core-gateway-urls");
                psi.ArgumentList.Add(string.Join(',', gatewayUrls));
            }
            return true;
        }

        // Peer-URL mode: an empty value succeeds without consulting the help output, adding the
        // built-in legacy peer list only when asked.
        if (peerValue.Length == 0)
        {
            if (addLegacyPeers)
            {
                psi.ArgumentList.Add("--fleet-peer-url");
                psi.ArgumentList.Add(
                    "https://hk2.fleet.example:8080,https://203.0.113.10:8080,https://hkyear.fleet.example:8080,https://203.0.113.11:8080,https://203.0.113.12:8080");
            }
            return true;
        }

        var peers = peerValue.Split(',', StringSplitOptions.TrimEntries);
        foreach (var peer in peers)
        {
            // Unlike core-only mode, any host, port and path pass here.
            if (!Uri.TryCreate(peer, UriKind.Absolute, out var uri)
                || uri.Scheme != "https"
                || string.IsNullOrEmpty(uri.Host)
                || uri.UserInfo.Length != 0
                || uri.Query.Length != 0
                || uri.Fragment.Length != 0)
            {
                error = Text("Fleet HTTPS endpoint configuration is invalid.", "群控 HTTPS 入口配置无效。");
                return false;
            }
        }

        string? helpText2;
        try { helpText2 = (helpRunner ?? LocalServerFlags.HelpRunner)(server); }
        catch { helpText2 = null; }
        // Help text that cannot be read or lacks the TLS-mode flag rejects the peers before any
        // argument is added.
        if (!LocalServerFlags.UsageListsFlag(helpText2, "fleet-peer-tls-mode"))
        {
            error = Text(
                "The local service does not support Fleet HTTPS. Update the complete Torvovo package.",
                "本地服务不支持群控 HTTPS，请更新完整 Torvovo 安装包。");
            return false;
        }

        psi.ArgumentList.Add("--fleet-peer-url");
        psi.ArgumentList.Add(string.Join(',', peers));
        psi.ArgumentList.Add("--fleet-peer-tls-mode");
        psi.ArgumentList.Add("public_pki");
        return true;
    }

    /// <summary>
    /// The peers variable is set to empty rather than removed, so the child sees it defined but
    /// blank; the other three are removed outright.
    /// </summary>
    internal static void DisableRemoteForChild(ProcessStartInfo psi)
    {
        psi.Environment["TORVOVO_FLEET_HTTPS_PEERS"] = "";
        psi.Environment.Remove("OBVITOR_FLEET_URL");
        psi.Environment.Remove("OBVITOR_FLEET_PEER_URL");
        psi.Environment.Remove("OBVITOR_FLEET_PEER_TLS_MODE");
    }
}
