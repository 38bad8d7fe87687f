namespace Torvovo.Control;

// Domain-only structured facts. Presentation layers own rendering, because the
// desktop client has one event sink and the headless daemon has another.
public sealed record HostRunEvent(
    string Kind,
    string Code,
    object? Details = null,
    bool Error = false,
    string? English = null,
    string? Chinese = null);
