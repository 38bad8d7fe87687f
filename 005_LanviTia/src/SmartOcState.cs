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
    /// <summary>The card's core lock from its preset; 0 is no lock.</summary>
    public int CoreLockMHz { get; set; }
    /// <summary>The core lock the search holds now, after step-downs; 0 until the search starts.</summary>
    public int CoreLockNowMHz { get; set; }
    /// <summary>The last step-down lowered the core offset rather than the core lock.</summary>
    public bool LastLoweredCore { get; set; }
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
    /// <summary>A core offset chosen for every card; 0 leaves each card at its preset.</summary>
    public int TargetMHz { get; set; }
    /// <summary>When faults no card could be blamed for happened.</summary>
    public List<DateTime> MachineFaultsUtc { get; set; } = new();
    public List<SmartOcCard> Cards { get; set; } = new();
}

public static class SmartOcPolicy
{
    /// <summary>Step-downs a card takes before it gives up; the fleet report shows it as max_tries.</summary>
    public const int MaxTries = 3;
    /// <summary>Faults no card could be blamed for count over the window driver-crash reboots use.</summary>
    public static readonly TimeSpan MachineFaultWindow = DriverCrashPolicy.LoopWindow;

    /// <summary>What one fault did to one card: its core offset and lock now, or that it gave up.</summary>
    public sealed record FaultStep(int Bus, int CoreMHz, int CoreLockMHz, bool GaveUp);

    /// <summary>
    /// Steps holds the cards lowered. MachineLevel: no card could be blamed. SafeMode: a repeated
    /// machine-level fault lowered every card. StopAll: machine-level faults reached MaxTries in the
    /// window and smart overclock stops.
    /// </summary>
    public sealed record FaultOutcome(IReadOnlyList<FaultStep> Steps, bool MachineLevel, bool SafeMode, bool StopAll);

    /// <summary>The core lock to write now: none once the card gave up (it runs at factory).</summary>
    public static int CoreLockNow(SmartOcCard card) =>
        card.Stage == SmartOcStage.GaveUp ? 0 : card.CoreLockNowMHz > 0 ? card.CoreLockNowMHz : card.CoreLockMHz;

    /// <summary>
    /// The card list becomes the local cards that have a preset. A card keeps its search while its
    /// target and lock stay the same; a new card, or one whose preset changed, starts at its target.
    /// </summary>
    public static void Sync(SmartOcState state, IEnumerable<SmartOcLocalGpu> local)
    {
        var cards = new List<SmartOcCard>();
        foreach (var gpu in local)
        {
            if (SmartOcPreset.For(gpu.Name) is not { } preset) continue;
            var card = state.Cards.Where(c => !cards.Contains(c)).FirstOrDefault(c =>
                !string.IsNullOrEmpty(c.Uuid) && !string.IsNullOrEmpty(gpu.Uuid) ? string.Equals(c.Uuid, gpu.Uuid, StringComparison.OrdinalIgnoreCase) : c.Bus == gpu.Bus);
            int target = state.TargetMHz != 0 ? state.TargetMHz : preset.TargetMHz;
            if (gpu.MaxMHz > gpu.MinMHz) target = Math.Clamp(target, gpu.MinMHz, gpu.MaxMHz);
            if (card is null || card.TargetMHz != target || card.CoreLockMHz != preset.CoreLockMHz)
                card = new SmartOcCard
                {
                    TargetMHz = target, CurrentMHz = target, CoreLockMHz = preset.CoreLockMHz,
                    CoreLockNowMHz = preset.CoreLockMHz, MemLockMHz = preset.MemLockMHz, Stage = SmartOcStage.Trying
                };
            card.Bus = gpu.Bus;
            card.Uuid = gpu.Uuid ?? "";
            card.Name = gpu.Name ?? "";
            cards.Add(card);
        }
        state.Cards = cards;
    }

    /// <summary>
    /// A fault while the cards on these buses ran smart clocks. The cards health blames step down;
    /// with no health, or none blamed among several cards, the fault is machine-level: it is
    /// recorded (recordMachine), every listed card steps down, the second within the window steps
    /// every card (SafeMode), and the MaxTries-th stops smart overclock.
    /// </summary>
    public static FaultOutcome OnFault(SmartOcState state, IEnumerable<int> buses, OcHealthSignals? health,
        Func<int, int?> indexToBus, DateTime nowUtc, string reason, bool recordMachine = false)
    {
        var listed = buses.ToHashSet();
        var tuning = state.Cards.Where(c => listed.Contains(c.Bus) && c.Stage != SmartOcStage.GaveUp).ToList();
        if (tuning.Count == 0) return new([], false, false, false);
        var blamed = health is null ? [] : SmartOcAttribution.CardBuses(health, indexToBus, true).ToHashSet();
        var pinned = tuning.Where(c => blamed.Contains(c.Bus)).ToList();
        if (pinned.Count == 0 && health is not null && tuning.Count == 1) pinned = tuning;
        bool machine = pinned.Count == 0, safe = false;
        if (machine)
        {
            state.MachineFaultsUtc.RemoveAll(t => t > nowUtc || nowUtc - t >= MachineFaultWindow);
            if (recordMachine) state.MachineFaultsUtc.Add(nowUtc);
            if (state.MachineFaultsUtc.Count >= MaxTries) return new([], true, false, true);
            safe = state.MachineFaultsUtc.Count == MaxTries - 1;
        }
        var stepped = safe ? state.Cards.Where(c => c.Stage != SmartOcStage.GaveUp).ToList() : machine ? tuning : pinned;
        return new(stepped.Select(c => StepDown(c, reason)).ToList(), machine, safe, false);
    }

    /// <summary>
    /// One step lowers the core offset or the core lock, taking turns with the offset first; a
    /// card past MaxTries, or with nothing left to lower, gives up and runs at factory clocks.
    /// </summary>
    static FaultStep StepDown(SmartOcCard card, string reason)
    {
        card.LastReason = reason ?? "";
        int step = StepMHz(card), lockNow = CoreLockNow(card);
        bool coreCanDrop = card.CurrentMHz > 0, lockCanDrop = lockNow - step > 0;
        if (card.Lowered >= MaxTries || !coreCanDrop && !lockCanDrop)
        {
            card.Stage = SmartOcStage.GaveUp;
            card.CurrentMHz = 0;
            return new(card.Bus, 0, 0, true);
        }
        card.Lowered++;
        card.Stage = SmartOcStage.Trying;
        if (coreCanDrop && (!card.LastLoweredCore || !lockCanDrop))
        {
            card.CurrentMHz = Math.Max(0, card.CurrentMHz - step);
            card.LastLoweredCore = true;
        }
        else
        {
            card.CoreLockNowMHz = lockNow - step;
            card.LastLoweredCore = false;
        }
        return new(card.Bus, card.CurrentMHz, CoreLockNow(card), false);
    }

    /// <summary>A third of the target (MaxTries offset steps reach 0), on the 10 MHz lock grid.</summary>
    static int StepMHz(SmartOcCard card)
    {
        int grid = GpuClockLock.CoreStepMHz;
        int share = (Math.Max(0, card.TargetMHz) + MaxTries - 1) / MaxTries;
        return Math.Max(grid, (share + grid - 1) / grid * grid);
    }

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
