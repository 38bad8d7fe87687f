using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanviTia;

/// <summary>
/// One GPU's overclock values. Each domain counts only while its Set flag is on: offsets
/// (CoreMHz/MemMHz) and clock locks (CoreLockMHz/MemLockMHz).
/// </summary>
public sealed class GpuOcSetting
{
    public int Bus { get; set; }
    public string Name { get; set; } = "";
    public string Uuid { get; set; } = "";
    public bool CoreSet { get; set; }
    public int CoreMHz { get; set; }
    public bool MemSet { get; set; }
    public int MemMHz { get; set; }
    public bool CoreLockSet { get; set; }
    public int CoreLockMHz { get; set; }
    public bool CoreLockHasDefault { get; set; }
    public bool MemLockSet { get; set; }
    public int MemLockMHz { get; set; }
    public bool MemLockHasDefault { get; set; }
    public bool OriginalCoreLockSet { get; set; }
    public int OriginalCoreLockMHz { get; set; }
    public bool OriginalCoreLockHasDefault { get; set; }
    public bool OriginalMemLockSet { get; set; }
    public int OriginalMemLockMHz { get; set; }
    public bool OriginalMemLockHasDefault { get; set; }

    [JsonIgnore] public bool AnyOffsetSet => CoreSet || MemSet;
    [JsonIgnore] public bool AnyLockSet => CoreLockSet || MemLockSet;
    [JsonIgnore] public bool AnySet => AnyOffsetSet || AnyLockSet;

    public GpuOcSetting Clone() => (GpuOcSetting)MemberwiseClone();
}

/// <summary>A core clock lock that waits for a measured base clock: the lock is base + DeltaMHz.</summary>
public sealed class GpuCoreLockPending
{
    public int Bus { get; set; }
    public string Uuid { get; set; } = "";
    public int DeltaMHz { get; set; }
}

/// <summary>The clocks a card was seen mining at without any lock or offset.</summary>
public sealed class GpuBaseClock
{
    public int Bus { get; set; }
    public string Uuid { get; set; } = "";
    public int CoreMHz { get; set; }
    public int MemMHz { get; set; }
    public DateTime RecordedUtc { get; set; }
}

/// <summary>
/// What a netbar run left behind for the next start. Kept as written, so a field this build
/// does not know survives a load and save.
/// </summary>
public sealed class NetbarRunContext
{
    [JsonExtensionData] public Dictionary<string, JsonElement> Fields { get; set; } = new();
}

/// <summary>
/// A card as this machine reports it. Key is the tuning key of a card that has no Uuid.
/// </summary>
public sealed record LocalGpu(string Uuid, int Bus, string Name, string Key);

/// <summary>What the driver lets a card lock: a core range and a list of memory clocks.</summary>
public sealed record GpuClockCaps(int Index, int Bus, int CoreMinMHz, int CoreMaxMHz,
    IReadOnlyList<int> MemClocksMHz, int CoreCurMHz, int MemCurMHz)
{
    private readonly string? _uuid;
    /// <summary>The id nvidia-smi -i takes for this card: its UUID when read, else its index.</summary>
    public string Uuid
    {
        get => string.IsNullOrWhiteSpace(_uuid) ? Index.ToString(CultureInfo.InvariantCulture) : _uuid;
        init => _uuid = value;
    }
}

public static class LocalGpuBinding
{
    /// <summary>
    /// The saved tuning row of a card: by Uuid (or tuning key) when exactly one row holds it,
    /// else a row saved without an id for the same bus and model. Null when none or ambiguous.
    /// </summary>
    public static GpuTuningSetting? MatchTuning(IEnumerable<GpuTuningSetting>? tuning, LocalGpu? gpu)
    {
        if (tuning is null || gpu is null) return null;
        var rows = tuning.Where(row => row is not null).ToArray();
        foreach (var id in new[] { gpu.Uuid, gpu.Key })
        {
            if (string.IsNullOrWhiteSpace(id)) continue;
            var byId = rows.Where(row => string.Equals(row.Key, id, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if (byId.Length > 0) return byId.Length == 1 ? byId[0] : null;
        }
        var legacy = rows.Where(row => string.IsNullOrWhiteSpace(row.Key) && row.Bus == gpu.Bus
            && string.Equals(row.Model, gpu.Name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        return legacy.Length == 1 ? legacy[0] : null;
    }

    /// <summary>
    /// Per-card fan plan (bus, fan): each card's own saved fan where its tuning row names one,
    /// else the shared fan. Cards with an unknown bus are left out.
    /// </summary>
    public static List<(int, string)> BuildFanPlan(IEnumerable<GpuTuningSetting>? saved, IEnumerable<LocalGpu> cards, string fan)
    {
        var rows = saved?.ToList() ?? [];
        return cards.Where(card => card.Bus >= 0)
            .Select(card => (card.Bus, MatchTuning(rows, card)?.Fan is { Length: > 0 } own ? own : fan))
            .ToList();
    }
}

public enum CloudOcRecoveryKind { Unknown, PowerFanOnly, Clocks, Active, WorkerOffsetsPending, ResetPending }

public enum MemLockVerdict { Never, Flapping }
