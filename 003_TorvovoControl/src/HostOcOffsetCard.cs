using System.Text.Json;
using Torvovo.ControlProtocol;

namespace Torvovo.Control;

/// <summary>
/// Core and Memory may be null, while their Min and Max bounds always hold values.
/// </summary>
public sealed record HostOcOffsetCard(int Bus, string Name, int? Core, int? Memory, bool CoreEditable,
    bool MemoryEditable, int CoreMin, int CoreMax, int MemoryMin, int MemoryMax);
