namespace LanviTia;

/// <summary>
/// One card's requested clock change. A null field leaves that domain as it is; 0 returns it to
/// the factory value (offset 0, lock released).
/// </summary>
public sealed record OcChange(int Bus, int? CoreMHz, int? MemMHz, int? CoreLockMHz = null, int? MemLockMHz = null)
{
    public bool AnyOffset => CoreMHz.HasValue || MemMHz.HasValue;
    public bool AnyLock => CoreLockMHz.HasValue || MemLockMHz.HasValue;

    /// <summary>Something is asked and every asked domain goes back to default.</summary>
    public bool IsDefault => (AnyOffset || AnyLock)
        && CoreMHz.GetValueOrDefault() == 0 && MemMHz.GetValueOrDefault() == 0
        && CoreLockMHz.GetValueOrDefault() == 0 && MemLockMHz.GetValueOrDefault() == 0;

    /// <summary>The change as the saved/host form: each asked domain is Set with its value.</summary>
    public GpuOcSetting ToSetting() => new()
    {
        Bus = Bus,
        CoreSet = CoreMHz.HasValue, CoreMHz = CoreMHz ?? 0,
        MemSet = MemMHz.HasValue, MemMHz = MemMHz ?? 0,
        CoreLockSet = CoreLockMHz.HasValue, CoreLockMHz = CoreLockMHz ?? 0,
        MemLockSet = MemLockMHz.HasValue, MemLockMHz = MemLockMHz ?? 0,
    };
}
