/*
 * Reads NVIDIA GPU power, temperature, fan and clock data by running nvidia-smi and parsing its
 * CSV output, and writes power limits through the same tool. Query builds the GpuRow list that the
 * power writers use to choose a card by bus and to get its default and minimum limits. Fan writes
 * go through NvapiFanControl, keyed by the PCI bus number derived from each row's busId. Every
 * external call funnels through RunProcessCapture, which turns start failures, timeouts and
 * exceptions into exit code -1, so callers only check ExitCode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace LanviTia;

public static class GpuService
{
    public sealed record GpuRow(
        int idx,
        string vendor,
        string name,
        bool enabled,
        double percent,
        double curW,
        double defW,
        double minW,
        double temp,
        double fan,
        double core,
        double mem,
        string status,
        bool supports,
        string busId = "",
        double drawW = 0,
        string uuid = "")
    {
        /// <summary>The PCI bus number from busId, -1 when it is unknown.</summary>
        public int bus => OcHelperClient.BusFromPciId(busId);
        /// <summary>
        /// These aliases are excluded from JSON, so serialized rows carry the bus and index values
        /// once, under bus and idx.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore] public int Bus => bus;
        [System.Text.Json.Serialization.JsonIgnore] public int index => idx;
        // Fields, so JSON binds the constructor's name and uuid to one member each.
        public readonly string Name = name;
        public readonly string Uuid = uuid;
    }

    public static List<GpuRow> Query()
    {
        var output = RunProcessCapture(
            ResolveNvidiaSmi(),
            [
                "--query-gpu=index,uuid,pci.bus_id,name,power.draw,power.limit,power.default_limit,power.min_limit,power.max_limit,temperature.gpu,fan.speed,clocks.gr,clocks.mem",
                "--format=csv,noheader,nounits"
            ],
            timeoutMs: 7000);
        if (output.ExitCode != 0 || string.IsNullOrWhiteSpace(output.Output))
            return [];

        var rows = new List<GpuRow>();
        // Each non-empty output line is one GPU; the column order matches the query list above, so
        // parts[0] is index and parts[12] is memory clock.
        foreach (var line in output.Output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split(',').Select(part => part.Trim()).ToArray();
            // Lines with fewer than 13 columns or a non-integer index are skipped rather than
            // failing the whole query.
            if (parts.Length < 13 || !int.TryParse(parts[0], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var idx))
                continue;

            var name = parts[3];
            // drawW here holds parts[5], the current power.limit, and becomes the row's curW; the
            // measured power.draw is parts[4], passed later as the row's drawW.
            var drawW = ParseOptionalDouble(parts[5]);
            var defW = ParseOptionalDouble(parts[6]);
            var minW = ParseOptionalDouble(parts[7]);
            var maxW = ParseOptionalDouble(parts[8]);
            // Writable only when min, default and max are positive and ordered and at least one
            // whole watt lies between them: min 100.5 and max 100.9 give 101 > 100, so the card is
            // read-only.
            var supports = defW > 0 && minW > 0 && maxW > 0 && minW <= defW && defW <= maxW
                && Math.Ceiling(minW) <= Math.Floor(maxW);
            // Percent of the current limit against the default: limit 225 W with default 300 W
            // gives 75; unsupported cards or a zero limit report 100.
            var pctVsDefault = supports && drawW > 0 ? Math.Round(drawW / defW * 100.0) : 100;

            rows.Add(new GpuRow(
                idx,
                "NVIDIA",
                name,
                true,
                pctVsDefault,
                drawW,
                defW,
                minW,
                ParseOptionalDouble(parts[9]),
                ParseOptionalDouble(parts[10]),
                ParseOptionalDouble(parts[11]),
                ParseOptionalDouble(parts[12]),
                supports ? "工作中" : "只读",
                supports,
                parts[2],
                ParseOptionalDouble(parts[4]),
                parts[1]));
        }

        // Output is sorted by nvidia-smi index so callers see a stable order.
        return rows.OrderBy(row => row.idx).ToList();
    }

    public static (bool ok, string msg) Apply(int index, double percent, double defaultW, double minW)
    {
        // nvidia-smi -i accepts an index as well as a UUID, so both overloads share the
        // string-based path.
        var result = Apply(index.ToString(CultureInfo.InvariantCulture), percent, defaultW, minW);
        return (result.ok, "GPU " + index + ": " + result.msg);
    }

    internal static bool IsPhysicalGpuUuid(string? uuid)
    {
        // Accepts only "GPU-" followed by a hyphenated GUID; null, other prefixes or malformed
        // GUIDs return false, so callers fall back to the index or refuse.
        return uuid?.StartsWith("GPU-", StringComparison.OrdinalIgnoreCase) == true &&
            Guid.TryParseExact(uuid.AsSpan(4), "D", out _);
    }

    internal static (bool ok, string msg) ApplyByUuid(string? uuid, double percent, double defaultW, double minW)
    {
        if (!IsPhysicalGpuUuid(uuid)) return (false, "GPU identity unavailable");
        return Apply(uuid!, percent, defaultW, minW);
    }

    internal static (bool ok, string msg) RestoreDefaultPowerByUuid(string? uuid, double defaultW)
    {
        if (!IsPhysicalGpuUuid(uuid) || FormatDefaultPowerLimit(defaultW) is not { } target)
            return (false, "GPU default power limit unavailable");
        return ApplyPowerLimit(uuid!, target);
    }

    internal static string? FormatDefaultPowerLimit(double watts)
    {
        // Rejects NaN, infinity, zero and negatives; 250.12345 becomes "250.123" and 300 becomes
        // "300", always with a dot separator.
        if (!double.IsFinite(watts) || watts <= 0) return null;
        return watts.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private static (bool ok, string msg) Apply(string device, double percent, double defaultW, double minW)
    {
        var target = GpuPower.ResolveTargetWatts(percent, defaultW, minW);
        if (target <= 0) return (false, "无有效功耗上限");
        // Preserve the vendor's valid power range.
        var minimum = (int)Math.Ceiling(minW);
        // Max keeps the range non-empty when floor(default) would fall below ceil(min), which
        // Math.Clamp would otherwise reject.
        var maximum = Math.Max(minimum, (int)Math.Floor(defaultW));
        var watts = Math.Clamp((int)Math.Round(target), minimum, maximum);
        return ApplyPowerLimit(device, watts.ToString(CultureInfo.InvariantCulture));
    }

    private static (bool ok, string msg) ApplyPowerLimit(string device, string target)
    {
        var output = RunProcessCapture(ResolveNvidiaSmi(), ["-i", device, "-pl", target], timeoutMs: 10000);
        // Any non-zero exit, including the -1 used for timeouts and start failures, is reported as
        // a write failure.
        if (output.ExitCode != 0)
            return (false, "下发失败(需管理员权限)");
        return (true, "已设为 " + target + "W");
    }

    /// <summary>Sets a card's limit to whole watts: by its physical UUID when given, else by index.</summary>
    internal static (bool ok, string msg) SetGpuPowerLimit(int index, string? uuid, int watts)
    {
        if (watts <= 0) return (false, "无有效功耗上限");
        return ApplyPowerLimit(IsPhysicalGpuUuid(uuid) ? uuid! : index.ToString(CultureInfo.InvariantCulture),
            watts.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Every card's fan: a percent (1-100) sets it, null hands the fans back to the driver. True
    /// only when every card with a known bus took it.
    /// </summary>
    internal static bool SetFanSpeed(int? percent)
    {
        var buses = Query().Select(row => row.bus).Where(bus => bus >= 0).Distinct().ToList();
        if (buses.Count == 0) return false;
        var ok = true;
        foreach (var bus in buses)
            ok &= percent is { } pct ? NvapiFanControl.TrySetFanPercentForBus(bus, pct) : NvapiFanControl.TrySetAutoForBus(bus);
        return ok;
    }

    /// <summary>
    /// Sets the one card on <paramref name="bus"/> to a percent of its default limit (at most the
    /// default). False when no single writable card is on that bus or the write fails.
    /// </summary>
    internal static Task<bool> WritePowerLimitAsync(int bus, int percent) => Task.Run(() =>
    {
        // Take(2) is enough to tell one match from several; a negative bus matches nothing, so
        // unknown buses return false.
        var rows = Query().Where(row => bus >= 0 && row.bus == bus).Take(2).ToList();
        if (rows.Count != 1 || !rows[0].supports || percent <= 0) return false;
        var row = rows[0];
        // The UUID is preferred because it identifies the physical card regardless of index
        // ordering.
        return (IsPhysicalGpuUuid(row.uuid)
            ? ApplyByUuid(row.uuid, percent, row.defW, row.minW)
            : Apply(row.idx, percent, row.defW, row.minW)).ok;
    });

    /// <summary>"auto" (or empty) hands the fan of the card on the bus back to the driver; a
    /// percent 1-100 sets it. Anything else, or a refused write, is Failed.</summary>
    internal static Task<FanWriteOutcome> WriteFanOutcomeAsync(int bus, string? fan) => Task.Run(() =>
    {
        // A trailing percent sign is dropped, so "75%" and "75" both set 75, and null counts as
        // empty, meaning automatic.
        var text = (fan ?? "").Trim().TrimEnd('%');
        if (text.Length == 0 || text.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return NvapiFanControl.TrySetAutoForBus(bus) ? FanWriteOutcome.Automatic : FanWriteOutcome.Failed;
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pct) || pct is < 1 or > 100)
            return FanWriteOutcome.Failed;
        return NvapiFanControl.TrySetFanPercentForBus(bus, pct) ? FanWriteOutcome.Applied : FanWriteOutcome.Failed;
    });

    public static (bool ok, string msg) Restore(int index, double defaultW, double minW) =>
        Apply(index, 100, defaultW, minW);

    internal static List<(double draw, double limit)> QueryPowerDrawAndLimit()
    {
        var res = RunProcessCapture(ResolveNvidiaSmi(),
            new[] { "--query-gpu=power.draw,power.limit", "--format=csv,noheader,nounits" },
            timeoutMs: 2000);
        // A failed or timed-out query yields an empty list rather than partial values.
        if (res.ExitCode != 0) return new List<(double, double)>();
        return GpuPowerGate.ParseCsv(res.Output);
    }

    internal static string ResolveNvidiaSmi()
    {
        var system32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");
        if (File.Exists(system32)) return system32;
        var programFiles = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "NVIDIA Corporation",
            "NVSMI",
            "nvidia-smi.exe");
        if (File.Exists(programFiles)) return programFiles;
        // The bare file name leaves lookup to the process search path; if nothing is found, Start
        // throws and RunProcessCapture returns -1.
        return "nvidia-smi.exe";
    }

    internal sealed record CommandLine(int ExitCode, string Output, string Error);

    internal static CommandLine RunProcessCapture(string fileName, IReadOnlyList<string> args, int timeoutMs)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = fileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // ArgumentList passes each argument separately, so values such as a UUID need no
            // manual quoting.
            foreach (var arg in args) process.StartInfo.ArgumentList.Add(arg);
            if (!process.Start()) return new CommandLine(-1, "", "process did not start");
            // Both streams are drained asynchronously before waiting, so a full stdout or stderr
            // pipe cannot block the child until the timeout.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs))
            {
                // Killing the tree can throw if the process already exited; that is ignored
                // because the result is a timeout either way.
                try { process.Kill(entireProcessTree: true); } catch { }
                // Output is returned only when the reader already finished, so a timeout never
                // blocks on the pipe.
                return new CommandLine(-1, outputTask.IsCompleted ? outputTask.Result : "", "timeout");
            }
            return new CommandLine(process.ExitCode, outputTask.GetAwaiter().GetResult(), errorTask.GetAwaiter().GetResult());
        }
        catch (Exception e)
        {
            // Any exception, such as a missing executable, becomes exit code -1 with the message
            // as the error text.
            return new CommandLine(-1, "", e.Message);
        }
    }

    private static double ParseOptionalDouble(string? value)
    {
        var text = (value ?? "").Trim();
        // nvidia-smi prints N/A or [N/A] for unsupported fields; these and blanks read as 0, as do
        // unparseable values.
        if (string.IsNullOrWhiteSpace(text) ||
            text.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
            text.Equals("[N/A]", StringComparison.OrdinalIgnoreCase))
            return 0;

        // A value such as "45 %" becomes 45.
        text = text.Replace("%", "", StringComparison.Ordinal).Trim();
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0.0;
    }
}
