using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// A direct pool node the user added for one coin and pool family. It is offered beside the
/// published nodes of that pool and reaches the wrapper as a launch preference and as a
/// recovery candidate list.
/// </summary>
public sealed class CustomPoolNode
{
    internal const string IdPrefix = "custom-node-";
    internal const int MaxNodesPerPool = 64;
    internal const int MaxNodeJsonBytes = 32 * 1024;
    // Room left for the rest of the wrapper command line within the 32767-character Windows limit.
    internal const int MaxRecoveryCommandLineChars = 24 * 1024;

    public string Id { get; set; } = IdPrefix + Guid.NewGuid().ToString("N")[..16];
    public string Coin { get; set; } = "";
    public string PoolFamily { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public bool Tls { get; set; }
    /// <summary>Name checked on the TLS certificate; empty uses Host.</summary>
    public string ServerName { get; set; } = "";

    /// <summary>host:port, with an IPv6 host in brackets.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Address => (Host.Contains(':') ? "[" + Host + "]" : Host) + ":"
        + Port.ToString(CultureInfo.InvariantCulture);

    internal static bool IsCustomId(string? id)
        => id is { Length: > 12 } && id.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts a bare domain or IP (no port, scheme, path or credentials) and a port 1..65535.
    /// The host comes back trimmed, lower-case and, for an IP, in its canonical form.
    /// </summary>
    internal static bool TryEndpoint(string? host, string? port, out string normalizedHost, out int parsedPort)
    {
        normalizedHost = "";
        parsedPort = 0;
        var h = (host ?? "").Trim();
        if (!int.TryParse((port ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var p)
            || p is < 1 or > 65535)
            return false;
        if (h.StartsWith('[') && h.EndsWith(']')) h = h[1..^1];
        if (h.Length is 0 or > 253) return false;
        if (IPAddress.TryParse(h, out var ip))
        {
            // IPAddress also reads "1" or "1.2" as IPv4; only the dotted-quad form is a host here.
            if (ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() != h) return false;
            if (ip.AddressFamily == AddressFamily.InterNetworkV6 && (ip.ScopeId != 0 || h.Contains('%'))) return false;
            normalizedHost = ip.ToString();
            parsedPort = p;
            return true;
        }
        var labels = h.TrimEnd('.').Split('.');
        foreach (var label in labels)
        {
            if (label.Length is 0 or > 63 || label[0] == '-' || label[^1] == '-') return false;
            foreach (var c in label)
                if (!(char.IsAsciiLetterOrDigit(c) || c == '-')) return false;
        }
        // An all-numeric name would be a malformed IP, not a domain.
        if (labels.All(l => l.All(char.IsAsciiDigit))) return false;
        normalizedHost = h.TrimEnd('.').ToLowerInvariant();
        parsedPort = p;
        return true;
    }

    /// <summary>
    /// The wrapper's node preference. Empty selects automatically; a custom id must name a saved
    /// node of the chosen transport.
    /// </summary>
    internal static IReadOnlyList<string> LaunchArguments(string? selected, IReadOnlyList<CustomPoolNode> nodes, bool tls)
    {
        if (string.IsNullOrWhiteSpace(selected)) return [];
        if (IsCustomId(selected) && !nodes.Any(n => n.Id == selected && n.Tls == tls))
            throw new DirectNodeConfigurationException("direct-node-transport");
        return ["--direct-node-profile", selected];
    }

    /// <summary>
    /// The saved custom nodes of one coin and pool family (and transport when given) that the
    /// wrapper may fall back to, the selected one first. Throws when the list breaks the
    /// per-pool count, the JSON size or the command-line limit.
    /// </summary>
    internal static IReadOnlyList<string> RecoveryArguments(
        IReadOnlyList<CustomPoolNode> nodes, string coin, string family, string? selected, bool? tls = null)
    {
        var candidates = nodes
            .Where(n => IsCustomId(n.Id)
                && string.Equals(n.Coin, coin, StringComparison.OrdinalIgnoreCase)
                && string.Equals(n.PoolFamily, family, StringComparison.OrdinalIgnoreCase)
                && (tls is null || n.Tls == tls)
                && TryEndpoint(n.Host, n.Port.ToString(CultureInfo.InvariantCulture), out _, out _))
            .OrderBy(n => n.Id == selected ? 0 : 1)
            .ToList();
        if (candidates.Count == 0) return [];
        if (candidates.Count > MaxNodesPerPool) throw new DirectNodeConfigurationException("direct-node-count");
        var json = JsonSerializer.Serialize(candidates.Select(n => new
        {
            id = n.Id,
            host = n.Host,
            port = n.Port,
            tls = n.Tls,
            server_name = n.ServerName,
        }));
        if (Encoding.UTF8.GetByteCount(json) > MaxNodeJsonBytes) throw new DirectNodeConfigurationException("direct-node-json");
        // The wrapper is an outside program and no file names its flag for custom nodes: assumed.
        string[] args = ["--direct-custom-nodes", json];
        // Each argument is quoted on the Windows command line, and every quote inside it escaped.
        var commandLine = args.Sum(a => a.Length + 3 + a.Count(c => c == '"'));
        if (commandLine > MaxRecoveryCommandLineChars) throw new DirectNodeConfigurationException("direct-node-command-line");
        return args;
    }
}
