/*
 * Adapts GPU queries and writes to the recovery driver interface, running reads and power restores
 * on the thread pool and checking the current-check delegate before any write.
 */
namespace LanviTia {
 public sealed class NativeOcHardwareRecoveryDriver : IOcHardwareRecoveryDriver {
  readonly Func<IReadOnlyList<LocalGpu>> _readFanCards;
  /// <summary>
  /// Without a supplied reader, fan cards come from a GPU query, each PCI id converted to a bus,
  /// last field empty.
  /// </summary>
  public NativeOcHardwareRecoveryDriver(Func<IReadOnlyList<LocalGpu>>?
   readFanCards=null) => _readFanCards=readFanCards??(() => [.. GpuService.Query()
    .Select(row => new LocalGpu(row.uuid,OcHelperClient.BusFromPciId(row.busId),
    row.name,""))]);
  public async Task<IReadOnlyList<GpuService.GpuRow>> ReadPowerAsync() =>
   await Task.Run(GpuService.Query);
  public async Task<IReadOnlyList<LocalGpu>> ReadFanCardsAsync() =>
   await Task.Run(_readFanCards);
  public async Task<(bool Ok,string? Detail)> RestorePowerAsync(GpuService.GpuRow card,
   Func<bool> current) => await Task.Run(() => current()
    ? GpuService.RestoreDefaultPowerByUuid(card.uuid,card.defW)
    : (false,"cancelled"));
  public bool RestoreFanAuto(int bus,Func<bool> current) => current()
   && NvapiFanControl.TrySetAutoForBus(bus,current);
 }
}
