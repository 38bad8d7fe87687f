using System.Globalization;

namespace LanviTia;

/// <summary>
/// The clocks each card mines at with no lock or offset, sampled from nvidia-smi
/// (pci.bus, clocks.current.graphics, clocks.current.memory, utilization.gpu, uuid), and the
/// lock editor's starting points and notices derived from them.
/// </summary>
public static class OcBaseClock
{
    /// <summary>Below this load the card is not mining hard enough for its clocks to count.</summary>
    public const int MinUtilPercent = 80;
    public const int CoreOffsetNoticeMHz = 200;
    public const int CoreLockNoticeAboveBaseMHz = 100;

    public static List<(int Bus, int Core, int Mem, int Util)> ParseCurrent(string? output)
    {
        var rows = new List<(int, int, int, int)>();
        foreach (var f in Rows(output))
        {
            if (f.Length < 4 || !TryBus(f[0], out int bus) || !TryInt(f[1], out int core)
                || !TryInt(f[2], out int mem) || !TryInt(f[3], out int util)) continue;
            rows.Add((bus, core, mem, util));
        }
        return rows;
    }

    /// <summary>Bus to uuid; the first row of a bus wins.</summary>
    public static Dictionary<int, string> ParseUuids(string? output)
    {
        var uuids = new Dictionary<int, string>();
        foreach (var f in Rows(output))
            if (f.Length >= 5 && TryBus(f[0], out int bus) && f[4].Length > 0) uuids.TryAdd(bus, f[4]);
        return uuids;
    }

    public static bool ShouldRecord(int utilPercent, bool locked, bool offset, int coreMHz) =>
        !locked && !offset && utilPercent >= MinUtilPercent && coreMHz > 0;

    /// <summary>The card's entry: by uuid when one is known, else the bus entry saved without one.</summary>
    public static GpuBaseClock? Find(IEnumerable<GpuBaseClock>? table, int bus, string? uuid)
    {
        var rows = (table ?? []).Where(x => x is not null).ToArray();
        if (!string.IsNullOrWhiteSpace(uuid))
        {
            var byUuid = rows.FirstOrDefault(x => string.Equals(x.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
            if (byUuid is not null) return byUuid;
        }
        return rows.FirstOrDefault(x => x.Bus == bus && string.IsNullOrWhiteSpace(x.Uuid));
    }

    /// <summary>Stores a sample; true when the table changed.</summary>
    public static bool Record(List<GpuBaseClock> table, int bus, int coreMHz, int memMHz, DateTime nowUtc, string? uuid)
    {
        if (coreMHz <= 0) return false;
        var entry = Find(table, bus, uuid);
        if (entry is null)
        {
            table.Add(new GpuBaseClock { Bus = bus, Uuid = uuid ?? "", CoreMHz = coreMHz, MemMHz = memMHz, RecordedUtc = nowUtc });
            return true;
        }
        if (entry.Bus == bus && entry.CoreMHz == coreMHz && entry.MemMHz == memMHz
            && (string.IsNullOrWhiteSpace(uuid) || entry.Uuid == uuid)) return false;
        entry.Bus = bus;
        if (!string.IsNullOrWhiteSpace(uuid)) entry.Uuid = uuid;
        entry.CoreMHz = coreMHz;
        entry.MemMHz = memMHz;
        entry.RecordedUtc = nowUtc;
        return true;
    }

    /// <summary>The core lock the editor starts from: the base clock on the 10 MHz grid, inside the card's range.</summary>
    public static int CoreLockStart(GpuBaseClock? baseClock, int coreMinMHz, int coreMaxMHz, string name)
    {
        if (coreMaxMHz <= 0) return 0;
        if (baseClock is not { CoreMHz: > 0 }) return coreMaxMHz;
        int stepped = baseClock.CoreMHz / GpuClockLock.CoreStepMHz * GpuClockLock.CoreStepMHz;
        return Math.Clamp(stepped, coreMinMHz, coreMaxMHz);
    }

    /// <summary>The listed memory clock nearest the base one, or the highest when no base is known.</summary>
    public static int MemLockStart(GpuBaseClock? baseClock, IReadOnlyList<int>? memClocksMHz)
    {
        if (memClocksMHz is not { Count: > 0 }) return 0;
        if (baseClock is not { MemMHz: > 0 }) return memClocksMHz.Max();
        return memClocksMHz.OrderBy(c => Math.Abs(c - baseClock.MemMHz)).ThenByDescending(c => c).First();
    }

    public static int CoreOffsetWarnAbove(string name) => CoreOffsetNoticeMHz;

    /// <summary>A core lock above base + 100 MHz gets a notice; 0 (none) while no base is known.</summary>
    public static int CoreLockWarnAbove(string name, GpuBaseClock? baseClock) =>
        baseClock is { CoreMHz: > 0 } ? baseClock.CoreMHz + CoreLockNoticeAboveBaseMHz : 0;

    static IEnumerable<string[]> Rows(string? output) =>
        (output ?? "").Split('\n').Select(line => line.Split(',').Select(p => p.Trim()).ToArray());

    static bool TryBus(string raw, out int bus) =>
        int.TryParse(raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? raw[2..] : raw,
            NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bus);

    static bool TryInt(string raw, out int value) =>
        int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
