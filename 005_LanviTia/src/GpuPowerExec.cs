using System.Globalization;

namespace LanviTia;

/// <summary>One card's wanted power limit in watts; the card is named by Uuid when it has one.</summary>
public sealed class GpuPowerLimit
{
    public int Index { get; set; }
    public string? Uuid { get; set; }
    public double PowerWatts { get; set; }
}

/// <summary>How a fan write ended: set to the asked percent, handed back to the driver, or not done.</summary>
public enum FanWriteOutcome { Applied, Automatic, Failed }

/// <summary>Power-limit writes through nvidia-smi, with the tool's exit code and output.</summary>
public static class GpuPowerExec
{
    /// <summary>
    /// Sets one card to <paramref name="watts"/> (up to three decimals): by its physical UUID key,
    /// else by index. Null when the watts are not a positive number, so nothing was run.
    /// </summary>
    public static Task<CommandResult?> ApplyAsync(string? key, int index, double watts) =>
        Task.Run(() => Apply(new GpuPowerLimit { Index = index, Uuid = key, PowerWatts = watts }));

    public static CommandResult? Apply(GpuPowerLimit limit)
    {
        if (GpuService.FormatDefaultPowerLimit(limit.PowerWatts) is not { } target) return null;
        var device = GpuService.IsPhysicalGpuUuid(limit.Uuid) ? limit.Uuid! : limit.Index.ToString(CultureInfo.InvariantCulture);
        var run = GpuService.RunProcessCapture(GpuService.ResolveNvidiaSmi(), ["-i", device, "-pl", target], timeoutMs: 10000);
        return new CommandResult(run.ExitCode, run.Output, run.Error);
    }
}
