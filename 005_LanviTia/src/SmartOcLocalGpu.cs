/*
 * Immutable record of one GPU's identity, bus and clock limits in MHz; CurMHz and CoreFloorMHz
 * default to 0.
 */
namespace LanviTia;

public readonly record struct SmartOcLocalGpu(
    string Uuid,
    int Bus,
    string Name,
    int MinMHz,
    int MaxMHz,
    int CurMHz = 0,
    int CoreFloorMHz = 0
);
