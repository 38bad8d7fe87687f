namespace LanviTia;

public sealed record GpuCardLabels(string Target, string Power, string Temp, string Fan,
    string Core, string Mem, string Range);
/// <summary>One selectable fan speed choice for a card: the stored Value and
/// the Label shown for it.</summary>
public sealed class FanChoiceOption
{
    public FanChoiceOption(string value, string label)
    {
        Value = value;
        Label = label;
    }
    public string Value { get; }
    public string Label { get; }
}

/// <summary>Resolves the recovery identity and loads settings for it, failing closed
/// when the request is no longer current.</summary>
static class SettingsRecoveryIdentity
{
    internal static async Task<Settings?> ResolveAsync(Func<Task<string>> identify,
        Func<string, Settings> load, Func<bool> current, Func<string, bool>? identityCurrent = null)
    {
        if (!current()) return null;
        var identityTask = identify();
        var identity = await identityTask;
        // The request is checked again after the await because it may have gone stale while
        // identify ran.
        if (!current() || string.IsNullOrWhiteSpace(identity) || identityCurrent is not null && !identityCurrent(identity)) return null;
        var loaded = load(identity);
        // The request is checked once more after load. Settings whose template authority still
        // marks the recovery identity as pending are refused.
        return !current() || identityCurrent is not null && !identityCurrent(identity) || loaded.TemplateAuthority?.RecoveryIdentityPending == true ? null : loaded;
    }
}

static class ManualOcSettingsMerge
{
    internal static bool IsField(string field) => field is "GpuTuning" or "GpuTuningPreset" or "FanSpeed" or "ManualPowerMode" or "OverclockEnabled";

    internal static System.Text.Json.JsonElement? Merge(string name,
        System.Text.Json.JsonElement before, System.Text.Json.JsonElement edited, System.Text.Json.JsonElement current)
    {
        static string Identity(System.Text.Json.JsonElement row)
        {
            // A non-blank Key wins over Bus. A row with neither gets "", which fails Unique.
            if (row.TryGetProperty("Key", out var k) && !string.IsNullOrWhiteSpace(k.GetString())) return k.GetString()!;
            if (row.TryGetProperty("Bus", out var b) && b.TryGetInt32(out var bus) && bus >= 0) return "bus:" + bus;
            return "";
        }
        static bool Unique(string[] keys) => keys.All(key => key.Length > 0) && keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() == keys.Length;
        if (!IsField(name)) return null;
        // Fields other than GpuTuning take the edited value whole, with no three-way merge.
        if (name != "GpuTuning") return edited;
        if (before.ValueKind != System.Text.Json.JsonValueKind.Array || edited.ValueKind != System.Text.Json.JsonValueKind.Array ||
            current.ValueKind != System.Text.Json.JsonValueKind.Array) return null;
        var beforeRows = before.EnumerateArray().ToArray();
        var editedRows = edited.EnumerateArray().ToArray();
        var currentRows = current.EnumerateArray().ToArray();
        // A blank or case-insensitively repeated identity in any input returns null. This check
        // comes first because ToDictionary would throw on a duplicate key.
        if (!Unique(beforeRows.Select(Identity).ToArray()) || !Unique(editedRows.Select(Identity).ToArray()) ||
            !Unique(currentRows.Select(Identity).ToArray())) return null;
        var beforeByIdentity = beforeRows.ToDictionary(Identity, StringComparer.OrdinalIgnoreCase);
        var merged = currentRows.ToDictionary(Identity, row => System.Text.Json.Nodes.JsonNode.Parse(row.GetRawText())!.AsObject(),
            StringComparer.OrdinalIgnoreCase);
        foreach (var row in editedRows)
        {
            var key = Identity(row);
            if (!merged.TryGetValue(key, out var target))
            {
                merged[key] = System.Text.Json.Nodes.JsonNode.Parse(row.GetRawText())!.AsObject();
                continue;
            }
            // A row that is in current but not in before keeps its current values, because there
            // is no baseline to tell what was edited.
            if (!beforeByIdentity.TryGetValue(key, out var baseRow)) continue;
            // Only properties whose raw JSON text changed from before overwrite current. Example:
            // before Core=100, edited Core=150, current Core=120, Mem=500 gives Core=150 and
            // Mem=500. Properties absent from before are never applied, and formatting-only
            // differences count as changes.
            foreach (var p in row.EnumerateObject())
                if (baseRow.TryGetProperty(p.Name, out var baseValue) && p.Value.GetRawText() != baseValue.GetRawText())
                    target[p.Name] = System.Text.Json.Nodes.JsonNode.Parse(p.Value.GetRawText());
        }
        return System.Text.Json.JsonSerializer.SerializeToElement(merged.Values);
    }
}

/// <summary>
/// Watches committed memory clock locks per bus under load and reports, once
/// per bus until Reset, whether the lock never took effect or keeps dropping
/// in and out.
/// </summary>
sealed class MemLockStability
{
    /// <summary>Time after the lock commits before samples count.</summary>
    internal static readonly TimeSpan Warmup = TimeSpan.FromSeconds(90);
    /// <summary>Rolling window of kept samples.</summary>
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Minimum age of the oldest kept sample before a verdict.
    /// </summary>
    internal static readonly TimeSpan MinSpan = TimeSpan.FromMinutes(3);
    /// <summary>Minimum samples in the window before a verdict.</summary>
    internal const int MinSamples = 6;
    /// <summary>Minimum GPU utilization for a sample to count.</summary>
    internal const int BusyUtilPercent = 50;

    /// <summary>
    /// Keyed by bus only, so a changed lock value on the same bus shares its history until Reset.
    /// </summary>
    readonly Dictionary<int, List<(DateTime T, bool On, int CurMemMHz)>> _samples = new();
    readonly HashSet<int> _reported = new();

    /// <summary>Clear all samples and reported verdicts.</summary>
    public void Reset() { _samples.Clear(); _reported.Clear(); }

    /// <summary>Sample one lock. Returns a verdict the first time this lock
    /// qualifies, then the lock is silenced until the next Reset.</summary>
    public MemLockVerdict? Add(int bus, int lockMHz, int curMemMHz, int utilPercent,
        DateTime now, DateTime lockedAt)
    {
        if (lockMHz <= 0 || curMemMHz <= 0 || utilPercent < BusyUtilPercent || now - lockedAt < Warmup) return null;
        // A reported bus stores no further samples, so its history is frozen until Reset.
        if (_reported.Contains(bus)) return null;
        if (!_samples.TryGetValue(bus, out var s)) _samples[bus] = s = new();
        // MemLockTookEffect's result is compared with true, so an undetermined (null) result is
        // stored as off. Samples older than Window are pruned only after the new one is added.
        s.Add((now, GpuClockLock.MemLockTookEffect(lockMHz, curMemMHz, true) == true, curMemMHz)); s.RemoveAll(x => now - x.T > Window);
        // A verdict needs at least 6 kept samples, with the oldest at least 3 minutes before now.
        if (s.Count < MinSamples || now - s[0].T < MinSpan) return null;
        // Example: 10 samples with 8 on gives 8 < 9, so Flapping. 9 on with the one off sample in
        // the middle gives 2 transitions, so Flapping. 9 on with the off sample last gives 1
        // transition and 9 is not below 9, so the lock holds.
        int onCount = s.Count(x => x.On), transitions = s.Zip(s.Skip(1), (a, b) => a.On != b.On).Count(x => x);
        MemLockVerdict? v =
            onCount == 0 ? MemLockVerdict.Never :
            // Flapping when off samples reach 10% of the window or the state
            // changes at least twice; otherwise the lock holds.
            onCount < s.Count * 0.9 || transitions >= 2 ? MemLockVerdict.Flapping :
            null;
        // A null verdict leaves the bus open, so sampling continues.
        if (v.HasValue) _reported.Add(bus);
        return v;
    }

    /// <summary>The most recent CurMemMHz among this bus's off-lock samples,
    /// or 0 if there are none.</summary>
    public int LastOffLockMHz(int bus)
    {
        if (!_samples.TryGetValue(bus, out var s)) return 0;
        // The default tuple supplies 0 when no sample is off.
        return s.LastOrDefault(sample => !sample.On).CurMemMHz;
    }

    /// <summary>Parses CSV rows of bus, current memory MHz, utilization percent and the
    /// display_active "Enabled" flag.</summary>
    internal static List<(int Bus, int MemMHz, int UtilPercent, bool DisplayActive)> ParseRows(string output)
    {
        var rows = new List<(int, int, int, bool)>();
        foreach (var line in (output ?? "").Split('\n'))
        {
            // Trim also removes the \r left by CRLF line endings.
            var f = line.Split(',').Select(p => p.Trim()).ToArray();
            if (f.Length < 4) continue;
            // The bus column is hexadecimal, with or without a 0x prefix.
            var hex = f[0].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? f[0][2..] : f[0];
            if (!int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int bus)) continue;
            if (!int.TryParse(f[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int lockMHz)) continue;
            // An unparsable current clock becomes 0 instead of dropping the row. Add then ignores
            // such a sample.
            int.TryParse(f[2], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int curMemMHz);
            rows.Add((bus, lockMHz, curMemMHz, f[3].Equals("Enabled", StringComparison.OrdinalIgnoreCase)));
        }
        return rows;
    }

    /// <summary>Detail text and short chrome text for a verdict, in Chinese
    /// or through ClientI18n.</summary>
    internal static (string Log, string Ui) Message(MemLockVerdict v, string gpuName, int bus, int lockMHz, int offMHz, bool displayActive, bool smart, bool english = false)
    {
        bool zh = !english;
        string lockStr = smart ? (zh ? "锁定值" : ClientI18n.Tr("the locked value")) : $"{lockMHz} MHz";
        // The leading space lives here, so with no off clock the text reads "actual)".
        string offStr = offMHz > 0 ? $" {offMHz} MHz" : "";
        string displayNote = displayActive ? (zh ? "(这张卡现在有显示输出)" : ClientI18n.Tr(" (this GPU is driving a display right now)")) : "";
        string reason = zh
            ? (v == MemLockVerdict.Never
                ? $"显存一直锁不上(锁 {lockStr},实际{offStr})"
                : $"显存锁定不稳定,在 {lockStr} 和{offStr}之间来回跳,算力和功耗会跟着忽高忽低")
            : (v == MemLockVerdict.Never
                ? $"memory never locked (lock {lockStr}, actual{offStr})"
                : $"memory lock is unstable, jumping between {lockStr} and{offStr}; hashrate and power will swing with it");
        string fixHint = zh
            ? "显示器是不是插在这张独显上?有核显的话请把显示器插到核显(主板上的接口),然后重启电脑。"
            : "Is the monitor plugged into this graphics card? If the PC has integrated graphics, plug the monitor into the motherboard port instead, then restart the PC.";
        // English is interpolated before Tr, so the translation key is the whole formatted
        // sentence.
        string d = zh ? $"{gpuName}(总线 {bus}):{reason}{displayNote}。{fixHint}" : ClientI18n.Tr($"{gpuName} (bus {bus}): {reason}{displayNote}. {fixHint}");
        string chromeText = zh ? "显存锁不稳,显示器插在这张卡上?请插核显并重启电脑" : ClientI18n.Tr("Memory lock unstable: monitor on this GPU? Use integrated graphics and restart");
        return (d, chromeText);
    }
}

sealed class MinerMetadata
{
    public bool Hidden { get; init; }
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public IReadOnlyList<string> Protocols { get; init; } = Array.Empty<string>();
    /// <summary>
    /// An entry that omits GpuVendors defaults to nvidia only.
    /// </summary>
    public IReadOnlyList<string> GpuVendors { get; init; } = new[] { "nvidia" };
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ProcessNames { get; init; } = Array.Empty<string>();
    public int Sort { get; init; } = 100;
    public int PickOrder { get; init; } = 2;
    public bool Selectable { get; init; } = true;
}
