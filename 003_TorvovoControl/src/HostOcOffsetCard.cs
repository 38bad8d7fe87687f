using System.Text.Json;
using LanviTia;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

/// <summary>
/// Core and Memory may be null, while their Min and Max bounds always hold values.
/// </summary>
public sealed record HostOcOffsetCard(int Bus, string Name, int? Core, int? Memory, bool CoreEditable,
    bool MemoryEditable, int CoreMin, int CoreMax, int MemoryMin, int MemoryMax);

/// <summary>
/// OcOffsetOwnership's member over the helper's entries: LanviTia.Core, which builds OcOffsetOwnership,
/// can't see this host type.
/// </summary>
internal static class HostOcOffsetOwnership
{
    extension(OcOffsetOwnership)
    {
        /// <summary>The helper addresses offsets by bus, so its entry for a target is the one on the target's bus.</summary>
        internal static bool DriverIdentityMatches(GpuOcSetting target, HostOcOffsetCard entry) => entry.Bus == target.Bus;
    }
}
