/*
 * Builds overclock-health signals for the mining host from a polled runtime snapshot, a metrics
 * JSON sample and miner output lines, with every step taken under one lock. NoteRuntime,
 * NoteOutput and NoteDomainEvent update exit counts, stopped GPU indexes and trial baselines
 * between reads. Read polls runtime and metrics and resets per-launch trackers when the launch
 * generation changes. It then derives zero-rate timers and slot lists from per-card hashrates and
 * returns an OcHealthSignals snapshot whose restart count is relative to the last "trial_started"
 * event.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using LanviTia;

namespace Torvovo.Control;

public sealed class HostMiningHealthFacts
{
    private readonly object _gate = new();
    private readonly Func<JsonElement?> _metrics;
    private readonly Func<RuntimeSnapshot> _runtime;
    private readonly Func<DateTimeOffset?>? _metricsAtUtc;
    private readonly ZeroAtHighPowerTracker _highPower = new();
    private readonly PartialZeroTracker _partial = new();
    private readonly KernelRelaunchLedger _relaunch = new();
    private readonly HashSet<int> _stopped = new();
    private readonly Dictionary<string, DateTime> _suspects = new();
    private readonly Func<long> _now;
    private readonly Func<DateTimeOffset> _utc;
    /// <summary>
    /// Monotonic-ms times at which all cards, or only some cards, first showed a zero rate while
    /// mining; null while that condition is not holding.
    /// </summary>
    private long? _allZero, _partialZero;
    private long _generation = -1;
    private int _unexpectedExits;
    private int _trialBaseline;
    private RuntimeSnapshot? _lastRuntime;

    public HostMiningHealthFacts(Func<JsonElement?> metrics, Func<RuntimeSnapshot> runtime,
        Func<DateTimeOffset?>? metricsAtUtc = null, Func<long>? monotonicMs = null,
        Func<DateTimeOffset>? utcNow = null)
    {
        _metrics = metrics;
        _runtime = runtime;
        _metricsAtUtc = metricsAtUtc;
        _now = monotonicMs ?? (() => Environment.TickCount64);
        _utc = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public void NoteRuntime(RuntimeSnapshot state) { lock (_gate) NoteRuntimeLocked(state); }

    /// <summary>
    /// Caller must hold _gate. An exit counts only when the previous snapshot was running with a
    /// PID and the new one still intends to run but has lost its PID while recovering or failed.
    /// </summary>
    private void NoteRuntimeLocked(RuntimeSnapshot state)
    {
        if (_lastRuntime?.Intent == RunIntent.Running && _lastRuntime.MinerPid is not null
            && state.Intent == RunIntent.Running && state.MinerPid is null
            && state.Execution is ExecutionState.Recovering or ExecutionState.Failed) _unexpectedExits++;
        _lastRuntime = state;
    }

    public void NoteOutput(string line) { lock (_gate) { _relaunch.Note(line); if (SmartOcAttribution.StoppedGpuIndex(line) is { } index) _stopped.Add(index); } }

    // Baseline streams that existed before this exact hardware trial.
    public void NoteDomainEvent(HostRunEvent value)
    {
        lock (_gate)
            if (value.Code == "trial_started")
            {
                // Later reads subtract this, e.g. 2 exits plus 1 suspect gives baseline 3, and a
                // later 3 exits plus 1 suspect reports 1 restart.
                _trialBaseline = _unexpectedExits + _relaunch.OcSuspect;
                _stopped.Clear();
                _suspects.Clear();
                _allZero = _partialZero = null;
                _highPower.Reset();
                _partial.Reset();
            }
    }

    private static JsonElement? Field(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out var raw) ? raw : null;

    internal static bool TryNumber(JsonElement? value, out double result)
    {
        result = 0;
        if (value is { ValueKind: JsonValueKind.Number } raw && raw.TryGetDouble(out result))
            return double.IsFinite(result);
        if (value is not { ValueKind: JsonValueKind.String } text) return false;
        // Takes only a leading numeric prefix, so " 12.5 MH/s" yields 12.5 and "abc" fails; values
        // that overflow to infinity are rejected.
        var match = Regex.Match(text.GetString() ?? "", @"^\s*([+-]?(?:\d+(?:\.\d*)?|\.\d+)(?:[eE][+-]?\d+)?)");
        return match.Success && double.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out result) && double.IsFinite(result);
    }

    /// <summary>
    /// Missing, unparsable or non-finite values read as 0.
    /// </summary>
    private static double Number(JsonElement? value) => TryNumber(value, out var result) ? result : 0;

    public OcHealthSignals Read()
    {
        lock (_gate)
        {
        var state = _runtime();
        var now = _now();
        // One timestamp for all trackers in this read; negative monotonic values clamp to the
        // epoch.
        var checkedAt = DateTime.UnixEpoch.AddMilliseconds(Math.Max(0, now));
        var mining = state.MinerPid is not null && state.Intent == RunIntent.Running;
        if (_generation != state.LaunchGeneration)
        {
            _generation = state.LaunchGeneration;
            _highPower.Reset(); _partial.Reset(); _allZero = _partialZero = null;
        }
        NoteRuntimeLocked(state);
        JsonElement? metrics;
        // A throwing metrics source is treated like no sample.
        try { metrics = _metrics(); } catch { metrics = null; }
        var metricsAt = _metricsAtUtc?.Invoke();
        // Samples older than 90 s or more than 5 s in the future are dropped; without a
        // metricsAtUtc delegate no freshness check runs.
        if (metricsAt is { } sampledAt && (_utc() - sampledAt > TimeSpan.FromSeconds(90)
            || sampledAt > _utc().AddSeconds(5)))
            metrics = null;
        var cards = new List<ZeroAtHighPowerTracker.Reading>();
        double maxTemp = 0;
        if (metrics is { } value && Field(value, "gpus") is { ValueKind: JsonValueKind.Array } allCards)
            foreach (var raw in allCards.EnumerateArray())
            {
                // The fallback id is the number of cards already added, not the array index,
                // because cards without a rate are skipped.
                string id = Field(raw, "id")?.ToString() ?? cards.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // Cards without a parsable "hr" still contribute temperature but no reading.
                if (TryNumber(Field(raw, "hr"), out var pairedRate))
                    cards.Add(new ZeroAtHighPowerTracker.Reading(id, pairedRate, Number(Field(raw, "w"))));
                maxTemp = Math.Max(maxTemp, Number(Field(raw, "t")));
            }
        bool hasMining = cards.Any(card => card.Hashrate > 0), hasPartialZero = cards.Any(card => card.Hashrate <= 0);
        // Observed card rates only. Lifetime/session pool counters intentionally
        // do not feed this hardware-hangup signal.
        if (mining && hasMining && hasPartialZero) _partialZero ??= now; else _partialZero = null;
        // An empty card list never starts the all-zero timer.
        if (mining && cards.Count > 0 && !hasMining) _allZero ??= now; else _allZero = null;
        // The dwell tracker sees every relaunch, unlike the trial-relative restart count below.
        double dwell = _highPower.Update(mining, _unexpectedExits + _relaunch.All, cards, checkedAt);
        _partial.Update(mining, cards, checkedAt);
        // Keep the same under-mutex clock reading; otherwise the 60 s suspect
        // association is always already expired for the same sample.
        var suspects = SmartOcAttribution.UpdateSuspects(_suspects,
            _highPower.SlotsOver(60, checkedAt).Concat(_partial.SlotsOver(60, checkedAt)), checkedAt);
        var snapshot = new OcHealthSignals
        {
            Mining = mining && (hasMining || (metrics is { } source && Number(Field(source, "hr")) > 0)),
            MinerRunning = mining,
            DriverReadable = true,
            PartialZeroSeconds = _partialZero is { } since ? Math.Max(0, now - since) / 1000.0 : 0,
            AllZeroSeconds = _allZero is { } zeroSince ? Math.Max(0, now - zeroSince) / 1000.0 : 0,
            // Process churn is ordinary surviving-miner operating context, not a
            // clock-owned event. Only an in-run clock kernel crash can fail a
            // candidate. Preserve the dimension for precise incident telemetry.
            KernelRestartsSinceStart = Math.Max(0,
                _unexpectedExits + _relaunch.OcSuspect - _trialBaseline),
            MaxTempC = maxTemp,
            ZeroAtHighPowerSeconds = dwell,
            ZeroAtHighPowerSlots = _highPower.SlotsOver(120, checkedAt),
            PartialZeroSlots = _partial.SlotsOver(180, checkedAt),
            StoppedGpuIndexes = _stopped.ToArray(),
            SuspectSlots = suspects
        };
        return snapshot;
        }
    }
}
