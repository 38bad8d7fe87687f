using System.Text.Json;

namespace LanviTia;

public enum SmartOcStage { Trying, Stable, GaveUp }

/// <summary>Smart overclock's progress on one card.</summary>
public sealed class SmartOcCard
{
    public int Bus { get; set; }
    public string Uuid { get; set; } = "";
    public string Name { get; set; } = "";
    public SmartOcStage Stage { get; set; }
    public int CurrentMHz { get; set; }
    public int TargetMHz { get; set; }
    public int MemLockMHz { get; set; }
    public int Lowered { get; set; }
    public string LastReason { get; set; } = "";
}

/// <summary>
/// Smart overclock as saved: whether it is on, whether a reset to driver defaults is still owed,
/// and each card's progress.
/// </summary>
public sealed class SmartOcState
{
    public bool Enabled { get; set; }
    public bool PendingDefaultReset { get; set; }
    public List<SmartOcCard> Cards { get; set; } = new();
}

public static class SmartOcPolicy
{
    /// <summary>The cards on these buses passed their step and hold it.</summary>
    public static void MarkStable(SmartOcState state, IEnumerable<int> buses)
    {
        var set = buses.ToHashSet();
        foreach (var card in state.Cards.Where(c => set.Contains(c.Bus)))
        {
            card.Stage = SmartOcStage.Stable;
            card.LastReason = "";
        }
    }

    /// <summary>The card on this bus starts over.</summary>
    public static void ResetCard(SmartOcState state, int bus)
    {
        foreach (var card in state.Cards.Where(c => c.Bus == bus))
        {
            card.Stage = SmartOcStage.Trying;
            card.Lowered = 0;
            card.LastReason = "";
        }
    }
}

/// <summary>
/// Smart overclock parameters: the "smart_oc" object of the pool catalog, or the fleet's own
/// parameter object. Null when the text holds no usable object.
/// </summary>
public sealed class SmartOcConfig
{
    SmartOcConfig(JsonElement parameters) => Parameters = parameters;

    public JsonElement Parameters { get; }
    /// <summary>False when the parameters say "available": false.</summary>
    public bool Available => !(Parameters.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.False);

    public static SmartOcConfig? Active { get; private set; }
    public static SmartOcConfig? Fleet { get; private set; }

    public static void Configure(SmartOcConfig? config) => Active = config;
    public static void ConfigureFleet(SmartOcConfig? config) => Fleet = config;

    public static SmartOcConfig? FromText(string? text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text ?? "");
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("smart_oc", out var s)
                ? From(s) : null;
        }
        catch (JsonException) { return null; }
    }

    public static SmartOcConfig? FromFleetParams(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            return From(doc.RootElement);
        }
        catch (JsonException) { return null; }
    }

    static SmartOcConfig? From(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object && value.EnumerateObject().Any() ? new(value.Clone()) : null;
}
