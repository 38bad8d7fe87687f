/*
 * Immutable records form a host snapshot: epoch and runtime are required, settings, backend and
 * capabilities default to null, and other parts come through initializers.
 */
namespace Torvovo.Control;

using System.Text.Json;

public sealed record ControlMiningSnapshot(
    string Profile,
    string Miner,
    string Coin,
    string Worker,
    string Transport,
    string KernelVersion,
    DateTimeOffset StartedUtc)
{
    public bool WaitingForServer { get; init; }
}

public sealed record ControlHostSnapshot(
    string Epoch,
    RuntimeSnapshot Runtime,
    ControlSettingsSnapshot? Settings = null,
    ControlBackendSnapshot? Backend = null,
    string[]? Capabilities = null)
{
    public ControlUiSnapshot? Ui { get; init; }

    public ControlMiningSnapshot? Mining { get; init; }

    /// <summary>
    /// Hardware and netbar stay as raw JSON, so these types don't check their shape.
    /// </summary>
    public JsonElement? Hardware { get; init; }

    public JsonElement? Netbar { get; init; }

    public int HostPid { get; init; }
}
