using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LanviTia;

public sealed class LocalGpuCompatibility
{
    public bool Detected { get; init; }
    public List<string> Names { get; init; } = [];
    public bool HasNvidia { get; init; }
    public bool HasAmd { get; init; }
    public bool HasRtx50OrBlackwell { get; init; }
    public string DisplayText => Names.Count == 0 ? "" : string.Join(", ", Names);
    public string DisplayTextOrDash => string.IsNullOrWhiteSpace(DisplayText) ? "-" : DisplayText;

    public static LocalGpuCompatibility Unknown() => new();

    public static LocalGpuCompatibility FromNames(IEnumerable<string> names)
    {
        var clean = names.Select(name => (name ?? "").Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name) && name != "-")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (clean.Count == 0) return Unknown();
        return new()
        {
            Detected = true,
            Names = clean,
            HasNvidia = clean.Any(IsNvidiaName),
            HasAmd = clean.Any(IsAmdName),
            HasRtx50OrBlackwell = clean.Any(IsRtx50OrBlackwellName)
        };
    }

    public static LocalGpuCompatibility FromText(string? text)
    {
        var clean = (text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(clean) || clean == "-") return Unknown();
        return FromNames(clean.Split(new[] { ',', ';', '，', '、' }, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
    }

    private static bool IsNvidiaName(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("nvidia") || lower.Contains("geforce") || lower.Contains("rtx")
            || lower.Contains("gtx") || lower.Contains("quadro") || lower.Contains("tesla") || lower.Contains("cmp ");
    }

    private static bool IsAmdName(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("amd") || lower.Contains("radeon")
            || Regex.IsMatch(lower, @"\brx\s*[0-9]{4}\b", RegexOptions.IgnoreCase)
            || Regex.IsMatch(lower, @"\bmi[0-9]{3}\b", RegexOptions.IgnoreCase);
    }

    private static bool IsRtx50OrBlackwellName(string name)
    {
        var lower = name.ToLowerInvariant();
        return lower.Contains("blackwell") || lower.Contains("sm_120")
            || Regex.IsMatch(lower, @"\brtx\s*50\d{2}\b", RegexOptions.IgnoreCase)
            || lower.Contains("rtx 50");
    }
}

public sealed class PoolRow
{
    public string Id { get; init; } = "";
    public string Coin { get; init; } = "OBVITOR";
    public string PoolFamily { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public string Miner { get; init; } = "";
    public string NormalizedMiner { get; init; } = "";
    public string Compatibility { get; init; } = "";
    public string Status { get; init; } = "";
    public string PoolProtocol { get; init; } = "";
    public string Protocol { get; init; } = "";
    public string EffectiveProtocol => PoolProtocol.Length > 0 ? PoolProtocol : Protocol;
    public bool Hidden { get; init; }
    public bool InsecureTls { get; init; }
    public bool UpstreamTls { get; init; }
    public bool NodeOnly { get; init; }
    public string NodeRegion { get; init; } = "";
    public string Settlement { get; init; } = "";
    public bool IsPerynPplns => Settlement == "pplns";
    public int PoolHashrateRank { get; init; }
    public static PoolRow From(string id, PoolProfile profile) => new()
    {
        NodeOnly = profile.NodeOnly || id.StartsWith("node-obvitor-", StringComparison.OrdinalIgnoreCase),
        NodeRegion = profile.NodeRegion,
        Settlement = string.Equals(profile.PoolFamily, "Peryn", StringComparison.OrdinalIgnoreCase)
            ? profile.Mode ?? "" : "",
        UpstreamTls = profile.UpstreamTls, Protocol = profile.Protocol, PoolProtocol = profile.PoolProtocol,
        Hidden = profile.Hidden,
        InsecureTls = profile.UpstreamInsecureSkipVerify,
        Id = id, Coin = string.IsNullOrWhiteSpace(profile.Coin) ? "OBVITOR" : profile.Coin.Trim(), PoolFamily = profile.PoolFamily,
        Endpoint = string.IsNullOrWhiteSpace(profile.Host) ? "-" : $"{(profile.Host.Contains(':') ? $"[{profile.Host}]" : profile.Host)}:{profile.Port}",
        Miner = profile.Miner, NormalizedMiner = MiningPoolSelection.NormalizeMiner(profile.Miner),
        Compatibility = MiningPoolSelection.CompatibilityLabel(MiningPoolSelection.NormalizeMiner(profile.Miner), profile.Status),
        Status = profile.Status,
        PoolHashrateRank = profile.PoolHashrateRank
    };
}
