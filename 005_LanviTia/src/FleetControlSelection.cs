using Torvovo.ControlProtocol;

namespace LanviTia;

/// <summary>Decide whether a manager pins its own pool to the core ControlProtocol.</summary>
internal sealed record FleetControlSelection(bool? Core, FleetClient.Result? Failure);
