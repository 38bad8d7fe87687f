/*
 * Reads each NVIDIA GPU's current clocks and supported clocks through nvidia-smi and keys them by
 * PCI bus number. It also validates and steps requested core and memory locks against those
 * capabilities, and applies or resets a lock. Query makes one row query, then two supported-clock
 * queries per GPU, and all of them draw on one retry budget measured from the start of the call.
 * Merge lays a fresh read over an older one so that a failed supported-clock query does not erase
 * values already known. Process execution is passed in as a delegate, so parsing and retry logic
 * can run without a driver.
 */
using System.Globalization;
using System.Text.Json;

namespace LanviTia;

public static class GpuClockLock
{
    public const int CoreStepMHz = 10;
    /// <summary>
    /// A supported-clock query first gets 5 s. It is retried only when at least 2 s remain of the
    /// 20 s budget, and the retry is capped at 15 s.
    /// </summary>
    internal const int FirstTimeoutMs = 5000;
    internal const int RetryTimeoutMs = 15000;
    internal const int MinRetryMs = 2000;
    internal static readonly TimeSpan RetryBudget = TimeSpan.FromSeconds(20);

    public static Dictionary<int, GpuClockCaps> Query()
    {
        string smi = GpuService.ResolveNvidiaSmi();
        return Query((args, timeoutMs) => GpuService.RunProcessCapture(smi, args, timeoutMs));
    }

    internal static Dictionary<int, GpuClockCaps> Query(
        Func<IReadOnlyList<string>, int, GpuService.CommandLine> run, Func<TimeSpan>? elapsed = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // By default the budget is measured from entry to Query, so slow queries for earlier GPUs
        // shrink the retry time left for later ones.
        elapsed ??= () => sw.Elapsed;

        var caps = new Dictionary<int, GpuClockCaps>();
        GpuService.CommandLine rows = run(new[]
            {
                "--query-gpu=index,pci.bus,clocks.current.graphics,clocks.current.memory",
                "--format=csv,noheader,nounits"
            }, FirstTimeoutMs);
        // A failed row query returns an empty map, which Merge treats as "keep the old
        // capabilities".
        if (rows.ExitCode != 0) return caps;

        foreach ((int index, int bus, int graphicsMHz, int memMHz) in ParseGpuRows(rows.Output))
        {
            var memClocksMHz = SupportedClocks(run, index, "memory", elapsed);
            var coreClocksMHz = SupportedClocks(run, index, "graphics", elapsed);
            // The first row for a bus wins, and later rows with the same bus are dropped.
            if (caps.ContainsKey(bus)) continue;
            // An empty supported-clock list gives a 0/0 core range, which Validate rejects and
            // StepCore turns into unlock.
            caps[bus] = new GpuClockCaps(
                Index: index, Bus: bus,
                CoreMinMHz: coreClocksMHz.Count == 0 ? 0 : coreClocksMHz.Min(),
                CoreMaxMHz: coreClocksMHz.Count == 0 ? 0 : coreClocksMHz.Max(),
                MemClocksMHz: memClocksMHz, CoreCurMHz: graphicsMHz, MemCurMHz: memMHz);
        }
        return caps;
    }

    internal static List<int> SupportedClocks(
        Func<IReadOnlyList<string>, int, GpuService.CommandLine> run, int index,
        string kind, Func<TimeSpan> elapsed)
    {
        string[] args =
        {
            "-i", index.ToString(CultureInfo.InvariantCulture),
            "--query-supported-clocks=" + kind, "--format=csv,noheader,nounits"
        };
        var q = run(args, FirstTimeoutMs);
        var list = q.ExitCode == 0 ? ParseClockList(q.Output) : new List<int>();
        if (list.Count > 0) return list;

        // Example: at 8 s elapsed, left is 12000, so the retry runs with a 12000 ms timeout. At 19
        // s, left is 1000, which is below 2000, so the empty list is returned.
        int left = (int)(RetryBudget - elapsed()).TotalMilliseconds;
        if (left < MinRetryMs) return list;

        q = run(args, Math.Min(RetryTimeoutMs, left));
        return q.ExitCode == 0 ? ParseClockList(q.Output) : new List<int>();
    }

    internal static Dictionary<int, GpuClockCaps> Merge(
        IReadOnlyDictionary<int, GpuClockCaps> old, Dictionary<int, GpuClockCaps> fresh)
    {
        // An empty fresh read returns a copy of old rather than old itself.
        if (fresh.Count == 0) return new Dictionary<int, GpuClockCaps>(old);

        var result = new Dictionary<int, GpuClockCaps>();
        foreach ((int bus, GpuClockCaps freshCaps) in fresh)
        {
            GpuClockCaps c = freshCaps;
            if (old.TryGetValue(bus, out GpuClockCaps? prev))
            {
                // The fill-in is per domain: fresh current clocks are always kept, and only an
                // empty core range or memory list is taken from prev. Buses missing from fresh are
                // dropped.
                if (c.CoreMaxMHz <= 0 && prev.CoreMaxMHz > 0)
                    c = c with { CoreMinMHz = prev.CoreMinMHz, CoreMaxMHz = prev.CoreMaxMHz };
                if (c.MemClocksMHz.Count == 0 && prev.MemClocksMHz.Count > 0)
                    c = c with { MemClocksMHz = prev.MemClocksMHz };
            }
            result[bus] = c;
        }
        return result;
    }

    internal static List<(int Index, int Bus, int GraphicsMHz, int MemMHz)>
        ParseGpuRows(string output)
    {
        var rows = new List<(int, int, int, int)>();
        // Each line is "index, bus, graphics, memory", and the bus is hex with an optional 0x, so
        // "0x0A" gives 10. Lines with fewer than four fields, or with a bad index or bus, are
        // skipped. Unparseable clocks become 0.
        string[] lines = (output ?? "").Split('\n');
        foreach (string line in lines)
        {
            string[] f = line.Split(',').Select(x => x.Trim()).ToArray();
            if (f.Length < 4) continue;
            if (!int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)) continue;

            string busRaw = f[1].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? f[1][2..] : f[1];
            if (!int.TryParse(busRaw, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int bus))
                continue;
            _ = int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int g);
            _ = int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int m);
            rows.Add((index, bus, g, m));
        }
        return rows;
    }

    internal static List<int> ParseClockList(string output)
    {
        // Non-numeric and non-positive lines are dropped. The rest are deduplicated and sorted
        // ascending, which StepMem relies on as its ladder order.
        return (output ?? "").Split('\n')
            .Select(l => int.TryParse(l.Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int v) ? v : 0)
            .Where(v => v > 0)
            .Distinct()
            .OrderBy(v => v)
            .ToList();
    }

    // Error message for a lock outside what the card reports as lockable, or
    // null when the request is acceptable.
    internal static string? Validate(GpuClockCaps? caps, int? coreLock, int? memLock,
        string name, int bus)
    {
        // A null or non-positive lock means unlock and always passes. Example: with a range of
        // 210–2100, a core lock of 2200 gets the range message.
        if (coreLock is > 0)
        {
            if (caps is null || caps.CoreMaxMHz <= 0)
                return $"{name}(总线 {bus})读不到可锁的核心频率范围";
            if (coreLock < caps.CoreMinMHz || coreLock > caps.CoreMaxMHz)
                return $"{name}(总线 {bus})核心频率只能锁在 {caps.CoreMinMHz}~{caps.CoreMaxMHz} MHz";
        }
        if (memLock is > 0)
        {
            if (caps is null || caps.MemClocksMHz.Count == 0)
                return $"{name}(总线 {bus})读不到可锁的显存档位";
            // Only the listed memory clocks are accepted; 0 still means unlock.
            if (!caps.MemClocksMHz.Contains(memLock.Value))
                return $"{name}(总线 {bus})显存频率只能锁在这几档:{string.Join(" / ", caps.MemClocksMHz)} MHz";
        }
        return null;
    }

    internal static int StepCore(int cur, int dir, GpuClockCaps caps)
    {
        // Example: with a range of 210–2100, stepping up from 0 gives 210. Stepping down from 210
        // gives 200, which is below the floor, so it returns 0 (unlock). Stepping up from 2095
        // clamps to 2100.
        if (caps.CoreMaxMHz <= 0) return 0;
        if (cur <= 0)
            // Start from the hardware's floor rather than entering a gap between
            // the floor and the first 10 MHz multiple.
            return dir > 0 ? caps.CoreMinMHz : 0;
        int next = cur + dir * CoreStepMHz;
        if (next < caps.CoreMinMHz) return 0;
        return Math.Min(next, caps.CoreMaxMHz);
    }

    internal static int StepMem(int cur, int dir, GpuClockCaps caps)
    {
        IReadOnlyList<int> ladder = caps.MemClocksMHz;
        if (ladder.Count == 0) return 0;
        // Example: with a ladder of 405, 5001, 9501, stepping up from 9501 stays at 9501. Stepping
        // down from 405 gives 0. Stepping down from an unlisted 7000 gives 5001.
        if (cur <= 0) return dir > 0 ? ladder[0] : 0;
        if (dir > 0)
        {
            var up = ladder.Where(v => v > cur).ToList();
            return up.Count > 0 ? up[0] : ladder[^1];
        }
        var down = ladder.Where(v => v < cur).ToList();
        return down.Count > 0 ? down[^1] : 0;
    }

    public static string? Apply(int index, bool core, int lockMHz) =>
        Apply(index.ToString(CultureInfo.InvariantCulture), core, lockMHz);

    internal static string? Apply(string gpu, bool core, int lockMHz) =>
        Apply(gpu, core, lockMHz, null);

    internal static string? Apply(string gpu, bool core, int lockMHz,
        Action<GpuService.CommandLine>? observeFailure) =>
        Apply(gpu, core, lockMHz, observeFailure,
            (args, timeout) => GpuService.RunProcessCapture(GpuService.ResolveNvidiaSmi(), args, timeout));

    internal static string? Apply(string gpu, bool core, int lockMHz,
        Action<GpuService.CommandLine>? observeFailure,
        Func<IReadOnlyList<string>, int, GpuService.CommandLine> run)
    {
        string v = lockMHz.ToString(CultureInfo.InvariantCulture);
        // A lock passes the same value as both min and max, for example "-lgc 1500,1500". A zero
        // or negative value resets instead.
        var args = lockMHz > 0
            ? new[] { "-i", gpu, (core ? "-lgc" : "-lmc"), v + "," + v }
            : new[] { "-i", gpu, (core ? "-rgc" : "-rmc") };
        var result = run(args, 10_000);
        if (result.ExitCode == 0) return null;
        // Let the caller observe the raw failure; its errors are ignored.
        try { observeFailure?.Invoke(result); } catch { }
        // Output and error text are joined. Permission-like words map to the administrator
        // message, and anything else is cut to 120 characters.
        string msg = (result.Output + " " + result.Error).Trim();
        return msg.Contains("permission", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("root", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("Administrator", StringComparison.OrdinalIgnoreCase)
            ? "需要以管理员身份运行 Torvovo"
            : "驱动没接受(" + (msg.Length > 120 ? msg[..120] : msg) + ")";
    }

    // Null when unknown: no lock, no current reading, or not mining.
    internal static bool? MemLockTookEffect(int lockMHz, int curMemMHz, bool mining)
    {
        // The clock counts as locked within 10% of the target. Example: with a lock of 9501 and a
        // reading of 9000, the difference of 501 is at most 950.1, so the result is true.
        if (lockMHz <= 0 || curMemMHz <= 0 || !mining) return null;
        return Math.Abs(curMemMHz - lockMHz) <= lockMHz * 0.1;
    }
}
