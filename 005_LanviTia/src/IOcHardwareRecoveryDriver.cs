namespace LanviTia;

/// <summary>The hardware reads and writes owed-state recovery needs (power, fans).</summary>
public interface IOcHardwareRecoveryDriver
{
    Task<IReadOnlyList<GpuService.GpuRow>> ReadPowerAsync();
    Task<IReadOnlyList<LocalGpu>> ReadFanCardsAsync();
    Task<(bool Ok, string? Detail)> RestorePowerAsync(GpuService.GpuRow card, Func<bool> current);
    bool RestoreFanAuto(int bus, Func<bool> current);
}
