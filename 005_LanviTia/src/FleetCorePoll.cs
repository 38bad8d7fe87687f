using System.Globalization;
using System.Text;
using System.Text.Json;

namespace LanviTia;

/// <summary>
/// The enrolment-core command poll (capability cmd-poll-v1). Read strictly: duplicate keys, a
/// malformed command or a payload that does not match its envelope reject the whole poll.
/// </summary>
internal sealed class FleetCorePoll
{
    internal const int MaxCommands = 64;
    private const int MaxDepth = 32;

    public int PollSeconds { get; private init; } = FleetPollLoop.DefaultPollSeconds;
    public DateTime ServerTime { get; private init; }
    public IReadOnlyList<FleetCoreCommand> Commands { get; private init; } = [];

    /// <summary>True when no object at any depth repeats a property name.</summary>
    internal static bool Unique(JsonElement element, int depth = 0)
    {
        if (depth > MaxDepth) return false;
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in element.EnumerateObject())
                    if (!names.Add(property.Name) || !Unique(property.Value, depth + 1)) return false;
                return true;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    if (!Unique(item, depth + 1)) return false;
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// poll_seconds is optional (5..600); server_time is required; every command carries id,
    /// execution_ticket and payload_b64, and the payload decodes to a command of the same id.
    /// </summary>
    internal static bool TryRead(JsonElement? body, out FleetCorePoll? poll)
    {
        poll = null;
        try
        {
            if (body is not { ValueKind: JsonValueKind.Object } root || !Unique(root)) return false;
            var pollSeconds = FleetPollLoop.DefaultPollSeconds;
            if (root.TryGetProperty("poll_seconds", out var ps))
            {
                if (!ps.TryGetInt32(out pollSeconds) || pollSeconds is < 5 or > 600) return false;
            }
            if (!FleetCoreCommand.ReadString(root, "server_time", out var timeText)
                || !DateTime.TryParse(timeText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var serverTime))
                return false;
            var commands = new List<FleetCoreCommand>();
            if (root.TryGetProperty("commands", out var array))
            {
                if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > MaxCommands) return false;
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in array.EnumerateArray())
                {
                    if (!FleetCoreCommand.TryRead(item, out var command) || !ids.Add(command!.Id)) return false;
                    commands.Add(command);
                }
            }
            poll = new FleetCorePoll { PollSeconds = pollSeconds, ServerTime = serverTime, Commands = commands };
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>One core command: the envelope the core will prepare, and the action it carries.</summary>
internal sealed record FleetCoreCommand(string Id, string Ticket, string PayloadBase64, FleetCommand Action)
{
    internal const int MaxPayloadBytes = 64 * 1024;

    /// <summary>Reads a string property; false when it is missing or not a string.</summary>
    internal static bool ReadString(JsonElement item, string name, out string value)
    {
        value = "";
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.String)
            return false;
        value = property.GetString() ?? "";
        return true;
    }

    internal static bool TryRead(JsonElement item, out FleetCoreCommand? command)
    {
        command = null;
        if (item.ValueKind != JsonValueKind.Object
            || !ReadString(item, "id", out var id) || string.IsNullOrWhiteSpace(id)
            || !ReadString(item, "execution_ticket", out var ticket) || ticket.Length is < 1 or > 2048
            || !ReadString(item, "payload_b64", out var payload) || payload.Length == 0)
            return false;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(payload); }
        catch (FormatException) { return false; }
        if (bytes.Length > MaxPayloadBytes) return false;
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
        var action = document.RootElement;
        if (action.ValueKind != JsonValueKind.Object || !FleetCorePoll.Unique(action)) return false;
        // The payload is read with the same rules as a legacy poll entry.
        var (commands, _, _) = FleetCommandParser.Parse(
            JsonSerializer.SerializeToElement(new { commands = new[] { action } }), FleetPollLoop.DefaultPollSeconds);
        if (commands.Count != 1 || commands[0].Id != id) return false;
        command = new FleetCoreCommand(id, ticket, payload, commands[0]);
        return true;
    }
}
