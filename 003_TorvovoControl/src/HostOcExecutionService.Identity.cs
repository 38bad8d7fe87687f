using LanviTia;

namespace Torvovo.Control;

public sealed partial class HostOcExecutionService
{
    /// <summary>
    /// The inventory card a target means: the one with its stored id, or, for a target saved
    /// without one, the card on its bus.
    /// </summary>
    private static bool LogicalIdentityMatches(GpuOcSetting target, LocalGpu candidate) =>
        string.IsNullOrWhiteSpace(target.Uuid)
            ? candidate.Bus == target.Bus
            : string.Equals(candidate.Uuid, target.Uuid, StringComparison.OrdinalIgnoreCase);

    /// <summary>The helper addresses offsets by bus, so its entry for a target is the one on the target's bus.</summary>
    private static bool DriverIdentityMatches(GpuOcSetting target, HostOcOffsetCard entry) => entry.Bus == target.Bus;
}
