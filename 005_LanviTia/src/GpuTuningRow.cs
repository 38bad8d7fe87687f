/*
 * One GPU as a bindable grid row: init-only identity and power limits, live telemetry (power,
 * temperature, fan, clocks) and a target power percent. Each setter drops changes within a small
 * tolerance and otherwise raises PropertyChanged for its own name and for every derived text or
 * flag that reads it, so bound cells refresh. TargetPercent is the single store for the target;
 * TargetPercentInput, TargetPercentNumber and PowerChoice parse user text into it, cap it at 100
 * and clear TargetPowerW. The validity and required flags combine the target with limits derived
 * from MinPowerW and DefaultPowerW. For the clock cells, smart masking wins over not-mining, which
 * wins over the readings.
 */
using System.ComponentModel;
using System.Globalization;

namespace LanviTia;

/// <summary>One GPU's manual tuning state, bound to a DataGrid row. Addressed by uuid
/// when we know it (stable against PCIe re-ordering); otherwise by vendor, bus id and index.</summary>
public sealed class GpuTuningRow : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private bool _isCustomTargetMode;
    /// <summary>
    /// 0 means no target; a positive value is a percent of DefaultPowerW.
    /// </summary>
    private double _targetPercent;
    private double _targetPowerW;
    private double _currentPowerW;
    private double _currentLimitW;
    private double _temperatureC;
    private double _fanPercent;
    private double _coreClockMhz;
    private double _memoryClockMhz;
    /// <summary>
    /// Built once on first read of PowerChoices and never reset; it depends only on init-only
    /// values.
    /// </summary>
    private IReadOnlyList<string>? _powerChoices;
    private bool _manualEditable = true;
    private string _fanChoice = "";
    private string _status = "";
    // Checkbox bound in One-Click 方式 to control which cards the Save & Apply (and whole-machine
    // Tun) sends: checked cards get their percent-of-stock applied, unchecked are skipped.
    private bool _enabled;
    /// <summary>
    /// Also re-notifies IsTargetPercentRequired, because Enabled is one of that flag's conditions.
    /// </summary>
    public bool Enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; Notify(nameof(Enabled)); Notify(nameof(IsTargetPercentRequired)); } }
    public int Index { get; init; }
    public string Vendor { get; init; } = "";
    public string Name { get; init; } = "";
    public string Uuid { get; init; } = "";
    public string BusId { get; init; } = "";
    public double CurrentPowerW
    {
        get => _currentPowerW;
        set
        {
            // Readings that move by less than 0.01 are dropped, so telemetry jitter raises no
            // notifications.
            if (Math.Abs(_currentPowerW - value) < 0.01) return;
            _currentPowerW = value;
            Notify(nameof(CurrentPowerW));
            Notify(nameof(CurrentPowerText));
        }
    }
    public double CurrentLimitW
    {
        get => _currentLimitW;
        // Uses exact equality, and no text property reads this value, so only its own name is
        // notified.
        set { if (_currentLimitW.Equals(value)) return; _currentLimitW = value; Notify(nameof(CurrentLimitW)); }
    }
    public double DefaultPowerW { get; init; }
    public double MinPowerW { get; init; }
    public double MaxPowerW { get; init; }
    public double TargetPercent
    {
        get => _targetPercent;
        set
        {
            // "Not set" is 0 on both sides: the row starts at 0 when nothing is
            // configured, and reset puts it back to 0. A positive value is the
            // percent/watts the user asked for and Save & Apply applies verbatim.
            var v = value > 0 ? value : 0;
            // Zero or negative input is stored as 0 (not set); changes under 0.0001 are ignored.
            if (Math.Abs(_targetPercent - v) < 0.0001) return;
            _targetPercent = v;
            // Every property that reads TargetPercent is notified here; a new derived property
            // needs its own Notify added to this list.
            Notify(nameof(TargetPercent));
            Notify(nameof(TargetPercentInput));
            Notify(nameof(TargetPercentDisplay));
            Notify(nameof(TargetPercentNumber));
            Notify(nameof(PowerChoice));
            Notify(nameof(TargetWattsText));
            Notify(nameof(EffectiveTargetPowerW));
            Notify(nameof(IsTargetPercentValid));
            Notify(nameof(IsTargetPercentRequired));
        }
    }
    public double TargetPowerW
    {
        get => _targetPowerW;
        // Same clamp as TargetPercent. Each percent-entry setter clears it to 0, so a percent
        // typed or chosen later replaces a watt target.
        set { var v = value > 0 ? value : 0; if (Math.Abs(_targetPowerW - v) < 0.0001) return; _targetPowerW = v; Notify(nameof(TargetPowerW)); }
    }
    public string TargetWattsText
    {
        get
        {
            // Without a stock power the watts are unknown. An unset target counts as 100%:
            // DefaultPowerW 320 at 75% gives "240W", and unset gives "320W".
            if (DefaultPowerW <= 0) return "-";
            var pct = TargetPercent > 0 ? TargetPercent : 100;
            return ((pct / 100d) * DefaultPowerW).ToString("0", CultureInfo.InvariantCulture) + "W";
        }
    }
    public double TemperatureC
    {
        get => _temperatureC;
        set
        {
            if (Math.Abs(_temperatureC - value) < 0.01) return;
            _temperatureC = value;
            Notify(nameof(TemperatureC));
            Notify(nameof(TemperatureText));
        }
    }
    public double FanPercent
    {
        get => _fanPercent;
        set
        {
            if (Math.Abs(_fanPercent - value) < 0.01) return;
            _fanPercent = value;
            Notify(nameof(FanPercent));
            Notify(nameof(FanText));
        }
    }
    public double CoreClockMhz
    {
        get => _coreClockMhz;
        set
        {
            if (Math.Abs(_coreClockMhz - value) < 0.01) return;
            _coreClockMhz = value;
            Notify(nameof(CoreClockMhz));
            Notify(nameof(CoreClockText));
        }
    }
    public double MemoryClockMhz
    {
        get => _memoryClockMhz;
        set
        {
            if (Math.Abs(_memoryClockMhz - value) < 0.01) return;
            _memoryClockMhz = value;
            Notify(nameof(MemoryClockMhz));
            Notify(nameof(MemoryClockText));
        }
    }
    public IReadOnlyList<string> PowerChoices
    {
        get
        {
            if (_powerChoices is not null) return _powerChoices;
            // A card without power-limit support falls back to 30. With MinPowerW 100 and
            // DefaultPowerW 320, MinimumTargetPercent is 31.3 and its ceiling is 32, so the list
            // runs 100%, 95% … 35%.
            double minPercent = SupportsPowerLimit ? Math.Ceiling(MinimumTargetPercent) : 30;
            var values = new List<string>();
            for (int percent = 100; percent >= minPercent; percent -= 5)
                values.Add(percent.ToString(CultureInfo.InvariantCulture) + "%");
            // When the minimum is above 100 (MinPowerW over DefaultPowerW) the loop adds nothing.
            // "100%" keeps the list non-empty, because the PowerChoice getter indexes
            // PowerChoices[0].
            if (values.Count == 0) values.Add("100%");
            _powerChoices = values;
            return _powerChoices;
        }
    }
    public string PowerChoice
    {
        get
        {
            // Picks the list entry nearest the target, reading an unset target as 100. The test is
            // strict, so ties keep the earlier, higher entry: 77 gives 75%, while 77.5 gives 80%.
            var target = TargetPercent > 0 ? TargetPercent : 100d;
            var best = PowerChoices[0];
            var bestDelta = double.MaxValue;
            foreach (var choice in PowerChoices)
            {
                if (!double.TryParse(choice.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var intPct)) continue;
                var delta = Math.Abs(intPct - target);
                if (delta < bestDelta) { bestDelta = delta; best = choice; }
            }
            return best;
        }
        set
        {
            // Unparsable or non-positive text is ignored without clearing anything. Values over
            // 100 are capped.
            var normalized = (value ?? "").Trim().TrimEnd('%').Trim();
            if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) || percent <= 0) return;
            var clamped = Math.Min(percent, MaximumTargetPercent);
            // Re-selecting the value already shown returns here, before custom mode is switched
            // on.
            if (Math.Abs(TargetPercent - clamped) < 0.001) return;
            IsCustomTargetMode = true;
            TargetPowerW = 0;
            TargetPercent = clamped;
        }
    }
    /// <summary>
    /// Null is stored as "".
    /// </summary>
    public string FanChoice { get => _fanChoice; set { var normalized = value ?? ""; if (_fanChoice == normalized) return; _fanChoice = normalized; Notify(nameof(FanChoice)); } }
    public bool SupportsPowerLimit { get; init; }
    public string Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            Notify(nameof(Status));
        }
    }
    public bool ManualEditable
    {
        get => _manualEditable;
        set
        {
            if (_manualEditable == value) return;
            _manualEditable = value;
            Notify(nameof(ManualEditable));
            Notify(nameof(IsTargetPercentEditable));
            Notify(nameof(IsTargetPercentRequired));
            Notify(nameof(TargetPercentDisplay));
        }
    }
    public double EffectiveTargetPowerW
    {
        get => DefaultPowerW * TargetPercent / 100.0;
    }
    /// <summary>
    /// The Uuid when present; otherwise Vendor, BusId and Index joined with colons.
    /// </summary>
    public string Key => string.IsNullOrWhiteSpace(Uuid) ? $"{Vendor}:{BusId}:{Index}" : Uuid;
    public string DisplayIndex => Index.ToString(CultureInfo.InvariantCulture);
    public string ShortName => ShortGpuModel(Name);
    /// <summary>
    /// Truncates only a Uuid longer than 12 characters; otherwise it shows the full Key, including
    /// the composite key when there is no Uuid.
    /// </summary>
    public string ShortKey => string.IsNullOrWhiteSpace(Uuid) || Uuid.Length <= 12 ? Key : Uuid[..12];
    public string PowerRangeText => SupportsPowerLimit
        ? $"{MinPowerW:0.#}-{MaxPowerW:0.#}"
        : "-";
    /// <summary>
    /// With MinPowerW 100 and DefaultPowerW 320 this reads "31.3~100% (100-320W)".
    /// </summary>
    public string PowerBoundsText => SupportsPowerLimit && DefaultPowerW > 0
        ? $"{MinimumTargetPercent:0.#}~100% ({MinPowerW:0}-{DefaultPowerW:0}W)"
        : "-";
    private string _powerUnit = "W";
    public string PowerUnit
    {
        get => _powerUnit;
        set
        {
            // A blank unit resets to "W". CurrentPowerText is re-notified because it embeds the
            // unit.
            var normalized = string.IsNullOrWhiteSpace(value) ? "W" : value;
            if (string.Equals(_powerUnit, normalized, StringComparison.Ordinal)) return;
            _powerUnit = normalized;
            Notify(nameof(PowerUnit));
            Notify(nameof(CurrentPowerText));
        }
    }
    /// <summary>
    /// A reading of 0 or less shows "-"; the same rule applies to temperature and fan.
    /// </summary>
    public string CurrentPowerText => CurrentPowerW > 0 ? $"{CurrentPowerW:0.#}{PowerUnit}" : "-";
    public string TemperatureText => TemperatureC > 0 ? $"{TemperatureC:0.#} C" : "-";
    public string FanText => FanPercent > 0 ? $"{FanPercent:0.#}%" : "-";
    // No mining engine on this machine: Core/Mem show the not-mining wording, never
    // synthesized values.
    private bool _notMining;
    /// <summary>
    /// Both clock texts depend on this flag, so both are re-notified.
    /// </summary>
    public bool NotMining { get => _notMining; set { if (_notMining == value) return; _notMining = value; Notify(nameof(NotMining)); Notify(nameof(CoreClockText)); Notify(nameof(MemoryClockText)); } }
    // Default zh-CN wording (未挖矿) used for both clock columns; re-notified when it
    // changes while the row is in the not-mining state.
    private string _notMiningText = "未挖矿";
    public string NotMiningText { get => _notMiningText; set { if (_notMiningText == value) return; _notMiningText = value; Notify(nameof(NotMiningText)); if (NotMining) { Notify(nameof(CoreClockText)); Notify(nameof(MemoryClockText)); } } }
    // Smart Tuning takeover: when set, the Core/Memory cells read SmartText and the
    // clocks' 未挖矿 wording is suppressed while tuning owns the card.
    private bool _smartMasked;
    public bool SmartMasked { get => _smartMasked; set { if (_smartMasked == value) return; _smartMasked = value; Notify(nameof(SmartMasked)); Notify(nameof(CoreClockText)); Notify(nameof(MemoryClockText)); } }
    private string _smartText = "智能";
    /// <summary>
    /// Only the clock texts are re-notified, and only while masked; when unmasked the new wording
    /// appears on the next mask.
    /// </summary>
    public string SmartText { get => _smartText; set { if (_smartText == value) return; _smartText = value; if (SmartMasked) { Notify(nameof(CoreClockText)); Notify(nameof(MemoryClockText)); } } }
    /// <summary>
    /// Precedence: the smart wording, then the not-mining wording, then the reading, then "-" for
    /// no reading.
    /// </summary>
    public string CoreClockText => SmartMasked ? SmartText : NotMining ? NotMiningText : CoreClockMhz > 0 ? $"{CoreClockMhz:0} MHz" : "-";
    public string MemoryClockText => SmartMasked ? SmartText : NotMining ? NotMiningText : MemoryClockMhz > 0 ? $"{MemoryClockMhz:0} MHz" : "-";
    public bool IsCustomTargetMode
    {
        get => _isCustomTargetMode;
        set
        {
            if (_isCustomTargetMode == value) return;
            _isCustomTargetMode = value;
            Notify(nameof(IsCustomTargetMode));
            Notify(nameof(IsTargetPercentEditable));
            Notify(nameof(IsTargetPercentRequired));
        }
    }
    public bool IsTargetPercentEditable => ManualEditable && IsCustomTargetMode;
    /// <summary>
    /// Stock power as a fraction of the minimum, rounded up to one decimal: 100/320 gives 312.5 per
    /// mille, ceiling 313, so 31.3. It is 1 when either power is unknown.
    /// </summary>
    public double MinimumTargetPercent => DefaultPowerW > 0 && MinPowerW > 0
        ? Math.Ceiling((MinPowerW / DefaultPowerW) * 1000.0) / 10.0
        : 1;
    public double MaximumTargetPercent => 100;
    /// <summary>
    /// The minimum is always positive, so an unset target of 0 is never valid. A card without
    /// power-limit support is never valid either.
    /// </summary>
    public bool IsTargetPercentValid => SupportsPowerLimit && TargetPercent >= MinimumTargetPercent && TargetPercent <= MaximumTargetPercent;
    /// <summary>
    /// Flags an enabled, editable, custom-mode, limit-capable row whose target is unset or out of
    /// range.
    /// </summary>
    public bool IsTargetPercentRequired => ManualEditable && IsCustomTargetMode && Enabled && SupportsPowerLimit && !IsTargetPercentValid;
    public string TargetPercentInput
    {
        get => TargetPercent > 0 ? TargetPercent.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";
        set
        {
            var normalized = (value ?? "").Trim().TrimEnd('%').Trim();
            // Unlike PowerChoice, bad or non-positive text clears the target to 0, and custom mode
            // is left as it is: "85 %" gives 85, "120%" gives 100, "abc" gives 0.
            TargetPercent = double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) && percent > 0
                ? Math.Min(percent, MaximumTargetPercent) : 0;
            TargetPowerW = 0;
        }
    }
    // 智能调优模式下行内目标功耗框恒显示 100% —— 智能调优接管全部卡的目标功耗。
    private bool _smartPowerFixed;
    public bool SmartPowerFixed
    {
        get => _smartPowerFixed;
        set { if (_smartPowerFixed == value) return; _smartPowerFixed = value; Notify(nameof(SmartPowerFixed)); Notify(nameof(TargetPercentDisplay)); }
    }
    // What the row's "目标功耗" cell actually shows: the fixed 100% while smart tuning is on,
    // otherwise the real target percent.
    public string TargetPercentDisplay => SmartPowerFixed ? "100%" : TargetPercent > 0
        ? TargetPercent.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "";

    /// <summary>
    /// Parses input the same way as TargetPercentInput, but the getter shows the number without a
    /// "%".
    /// </summary>
    public string TargetPercentNumber
    {
        get => TargetPercent > 0 ? TargetPercent.ToString("0.#", CultureInfo.InvariantCulture) : "";
        set
        {
            var normalized = (value ?? "").Trim().TrimEnd('%').Trim();
            TargetPercent = double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var percent) && percent > 0
                ? Math.Min(percent, MaximumTargetPercent) : 0;
            TargetPowerW = 0;
        }
    }
    private void Notify(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>The model without vendor and brand words, e.g. "NVIDIA GeForce RTX 3080" gives "RTX 3080".</summary>
    internal static string ShortGpuModel(string? name)
    {
        // Whole words, in any letter case, and the (TM)/(R) marks become spaces; the next step
        // collapses the runs of spaces this leaves.
        var text = System.Text.RegularExpressions.Regex.Replace(name ?? "",
            @"(?i)\b(NVIDIA|GeForce|AMD|ATI|Radeon|Intel)\b|\((TM|R)\)", " ");
        text = string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // If nothing is left, as for the name "NVIDIA GeForce", the trimmed original is returned
        // instead.
        return text.Length > 0 ? text : (name ?? "").Trim();
    }
}
