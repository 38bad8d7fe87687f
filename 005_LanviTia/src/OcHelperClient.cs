using System.Globalization;
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// The wire shape of the overclock helper program (obvitor-oc-helper.exe): it prints one JSON
/// object per run as its last non-blank line, camelCase, and exits 0 on success.
/// </summary>
public static class OcHelperProtocol
{
    public const string Executable = "obvitor-oc-helper.exe";

    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// The bus of a PCI id such as "0000:01:00.0" or "00000000:01:00.0" (domain optional),
    /// or -1 when the id is not one.
    /// </summary>
    public static int BusFromPciId(string? pciId)
    {
        var parts = (pciId ?? "").Trim().Split(':');
        if (parts.Length is < 2 or > 3) return -1;
        var deviceFunction = parts[^1].Split('.');
        if (deviceFunction.Length != 2 || deviceFunction.Any(p => p.Length == 0 || !IsHex(p))) return -1;
        if (parts.Length == 3 && (parts[0].Length == 0 || !IsHex(parts[0]))) return -1;
        string bus = parts[^2];
        if (bus.Length is < 1 or > 2 || !IsHex(bus)) return -1;
        return int.Parse(bus, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
    }

    static bool IsHex(string s) => s.All(Uri.IsHexDigit);
}

public static class OcHelperClient
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public static int BusFromPciId(string? pciId) => OcHelperProtocol.BusFromPciId(pciId);

    /// <summary>One offset domain as the driver reports it.</summary>
    public sealed class ClockDelta
    {
        public bool Found { get; set; }
        public bool Editable { get; set; }
        public int CurMHz { get; set; }
        public int MinMHz { get; set; }
        public int MaxMHz { get; set; }
    }

    public sealed class OcInfo
    {
        public bool Editable { get; set; }
        public ClockDelta Core { get; set; } = new();
        public ClockDelta Mem { get; set; } = new();
    }

    /// <summary>An AMD (ADLX) tuning range.</summary>
    public sealed class AdlxRange
    {
        public bool Ok { get; set; }
        public int Cur { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int Step { get; set; }
        public int Default { get; set; }
    }

    public sealed class AmdInfo
    {
        public AdlxRange? GfxMax { get; set; }
        public string GfxMode { get; set; } = "";
        public AdlxRange? VramMax { get; set; }
        public string VramMode { get; set; } = "";
        public AdlxRange? GfxVolt { get; set; }
        public string VoltMode { get; set; } = "";
        public AdlxRange? Power { get; set; }
        public string? Source { get; set; }
    }

    /// <summary>The helper's own power-limit range in percent, where it reports one.</summary>
    public sealed class PowerPercent
    {
        public double Cur { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
    }

    public sealed class GpuInfo
    {
        public int Index { get; set; }
        public string PciId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Uuid { get; set; } = "";
        public string Vendor { get; set; } = "";
        public OcInfo OC { get; set; } = new();
        public AmdInfo? Amd { get; set; }
        public PowerPercent? PowerPct { get; set; }
        public string? Error { get; set; }
        public int BusId => BusFromPciId(PciId);
        public bool BusKnown => BusId >= 0;
    }

    public sealed class SetPlan
    {
        public bool SetCore { get; set; }
        public int CoreMHz { get; set; }
        public bool SetMem { get; set; }
        public int MemMHz { get; set; }
    }

    public sealed class SetResult
    {
        public SetPlan? Plan { get; set; }
        public OcInfo? After { get; set; }
    }

    public sealed class OutcomeData
    {
        public bool? Ok { get; set; }
        public string? Error { get; set; }
        public bool Unsupported { get; set; }
        public List<GpuInfo> Gpus { get; set; } = new();
        public SetResult? Set { get; set; }
    }

    public sealed class Outcome
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public bool Unsupported { get; set; }
        public bool TimedOut { get; set; }
        public int ExitCode { get; set; }
        public string? RawText { get; set; }
        public OutcomeData? Data { get; set; }
    }

    /// <summary>
    /// Reads the helper's result line. Ok needs exit 0 and a result that reports no error; the
    /// error is the helper's own, else one naming what went wrong.
    /// </summary>
    public static Outcome ParseOutcome(string? text, int exitCode)
    {
        OutcomeData? data = null;
        foreach (var line in (text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Reverse())
        {
            if (!line.StartsWith('{')) continue;
            try { data = JsonSerializer.Deserialize<OutcomeData>(line, OcHelperProtocol.Json); }
            catch (JsonException) { continue; }
            if (data is not null) break;
        }
        bool ok = exitCode == 0 && data is not null && data.Ok != false && string.IsNullOrEmpty(data.Error);
        string? error = ok ? null
            : !string.IsNullOrEmpty(data?.Error) ? data.Error
            : data is null ? "oc_helper_no_result"
            : exitCode != 0 ? "oc_helper_exit_" + exitCode.ToString(CultureInfo.InvariantCulture)
            : "oc_helper_failed";
        return new Outcome { Ok = ok, Error = error, Unsupported = data?.Unsupported == true, ExitCode = exitCode, RawText = text, Data = data };
    }
}
