using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace LanviTia;

/// <summary>Reads which command-line flags the local service (obvitor-server.exe) supports.</summary>
internal static class LocalServerFlags
{
    internal const int MaxHelpChars = 64 * 1024;
    internal static readonly TimeSpan HelpTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Runs the service with --help and returns what it printed on both streams.</summary>
    internal static string HelpRunner(string executable)
    {
        var start = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add("--help");
        using var process = Process.Start(start) ?? throw new IOException("backend_help_unavailable");
        try
        {
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(HelpTimeout)) throw new TimeoutException("backend_help_timeout");
            var text = stdout.Result + "\n" + stderr.Result;
            return text.Length > MaxHelpChars ? text[..MaxHelpChars] : text;
        }
        finally
        {
            try { if (!process.HasExited) process.Kill(true); } catch { }
        }
    }

    /// <summary>True when a usage line names the flag, as "-flag" or "--flag" (Go flag style).</summary>
    internal static bool UsageListsFlag(string? help, string flag)
        => !string.IsNullOrEmpty(help) && !string.IsNullOrWhiteSpace(flag)
           && Regex.IsMatch(help, @"(?m)^\s*--?" + Regex.Escape(flag.Trim().TrimStart('-')) + @"(?=[\s=,]|$)");

    /// <summary>True when the text is a usage listing (a usage header and at least one flag line).</summary>
    internal static bool IsDefiniteUsage(string? help)
        => !string.IsNullOrEmpty(help)
           && help.Contains("usage", StringComparison.OrdinalIgnoreCase)
           && Regex.IsMatch(help, @"(?m)^\s*--?[A-Za-z0-9][A-Za-z0-9_-]*(?=[\s=,]|$)");
}

/// <summary>The local service's command line and remote (Fleet) routes.</summary>
internal static class BackendLaunchPlanBuilder
{
    internal const string PeerConfigurationInvalid = "backend_peer_configuration_invalid";
    internal const string PeerUnsupported = "backend_peer_unsupported";
    internal const string AccountRoutesUnsupported = "backend_account_routes_unsupported";

    /// <summary>Install root, listen address and the state folder the callers create.</summary>
    internal static IReadOnlyList<string> BaseArguments(string root, string listen) =>
    [
        "--root", root,
        "--listen", listen,
        "--state-dir", Path.Combine(root, "server-state"),
    ];

    /// <summary>
    /// Passes a comma-separated list of public https peers. Fails with
    /// backend_peer_configuration_invalid for a malformed list, and with backend_peer_unsupported
    /// when the service's usage lacks the peer flags. With overrideProxyBypass the service sends
    /// peer traffic through the user's proxy instead of bypassing it.
    /// </summary>
    internal static bool ApplyPublicPeers(ProcessStartInfo psi, string peers, string? help, out string error,
        bool overrideProxyBypass = false)
    {
        error = "";
        if (!TryPeers(peers, out var list))
        {
            error = PeerConfigurationInvalid;
            return false;
        }
        if (!LocalServerFlags.UsageListsFlag(help, "fleet-peer-url") || !LocalServerFlags.UsageListsFlag(help, "fleet-peer-tls-mode"))
        {
            error = PeerUnsupported;
            return false;
        }
        AddPeers(psi, list, overrideProxyBypass);
        return true;
    }

    /// <summary>
    /// Account-controlled Fleet for the control host: the account flag and the public peers. A
    /// verified desktop backend is known to support them; any other needs its usage to list them.
    /// </summary>
    internal static bool ApplyAccountRoutes(ProcessStartInfo psi, string peers, string? usage, out string? fault,
        bool verifiedDesktopBackend)
    {
        fault = null;
        if (!TryPeers(peers, out var list))
        {
            fault = PeerConfigurationInvalid;
            return false;
        }
        if (!verifiedDesktopBackend
            && !(LocalServerFlags.UsageListsFlag(usage, "local-account-fleet")
                 && (list.Count == 0 || LocalServerFlags.UsageListsFlag(usage, "fleet-peer-url")
                     && LocalServerFlags.UsageListsFlag(usage, "fleet-peer-tls-mode"))))
        {
            fault = AccountRoutesUnsupported;
            return false;
        }
        if (!psi.ArgumentList.Contains("--local-account-fleet")) psi.ArgumentList.Add("--local-account-fleet");
        if (list.Count > 0) AddPeers(psi, list, overrideProxyBypass: true);
        return true;
    }

    internal static void DisableRemote(ProcessStartInfo psi)
    {
        // The peers variable is set to empty, not removed, presumably to override an inherited
        // value.
        psi.Environment["TORVOVO_FLEET_HTTPS_PEERS"] = "";
        psi.Environment.Remove("OBVITOR_FLEET_URL");
        psi.Environment.Remove("OBVITOR_FLEET_PEER_URL");
        psi.Environment.Remove("OBVITOR_FLEET_PEER_TLS_MODE");
    }

    private static void AddPeers(ProcessStartInfo psi, IReadOnlyList<string> peers, bool overrideProxyBypass)
    {
        psi.ArgumentList.Add("--fleet-peer-url");
        psi.ArgumentList.Add(string.Join(',', peers));
        psi.ArgumentList.Add("--fleet-peer-tls-mode");
        psi.ArgumentList.Add("public_pki");
        if (overrideProxyBypass) psi.Environment["TORVOVO_FLEET_PEER_PROXY"] = "user";
        else psi.Environment.Remove("TORVOVO_FLEET_PEER_PROXY");
    }

    /// <summary>An empty list is valid; every entry must be a bare https origin.</summary>
    private static bool TryPeers(string? peers, out List<string> list)
    {
        list = [];
        var value = (peers ?? "").Trim();
        if (value.Length == 0) return true;
        foreach (var peer in value.Split(',', StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(peer, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
                || string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length != 0 || uri.Query.Length != 0
                || uri.Fragment.Length != 0 || uri.AbsolutePath != "/")
                return false;
            if (!list.Contains(peer)) list.Add(peer);
        }
        return true;
    }
}
