/*
 * Validates temperature-linked power and fan settings and applies them to each GPU on every tick.
 * Validate checks fields in a fixed order and returns the first failing message with the offending
 * field names, or null when all pass. Tick takes current readings and the previous card states and
 * returns new states without changing the old objects. It also lists cards whose power limit moved
 * and sets one shared fan value to the highest card fan. Hot and cool counters live in Cards, so
 * the caller passes that list back as state on the next tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanviTia;

public sealed class ThermalSettings
{
    public double TriggerC { get; set; } = 75;
    public double FallbackC { get; set; } = 70;
    public double PowerStepPct { get; set; } = 5;
    public double FanStepPct { get; set; } = 10;
    public double BasePowerPct { get; set; } = 100;
    public double BaseFanPct { get; set; } = 60;
    public int DwellTicks { get; set; } = 2;
    public bool FanAuto { get; set; }
}

public sealed class ThermalCardInput
{
    public int Index { get; init; }
    public double TempC { get; init; }
    public double MinPowerPct { get; init; }
    public double CurrentPowerPct { get; init; }
}

public sealed class ThermalCardState
{
    public int Index { get; init; }
    public double PowerPct { get; set; }
    public double FanPct { get; set; }
    public int HotTicks { get; set; }
    public int CoolTicks { get; set; }
}

public sealed class ThermalTickResult
{
    public List<ThermalCardState> Cards { get; init; } = new();
    public double FanPct { get; init; }
    public List<int> PowerChanged { get; init; } = new();
    public bool FanChanged { get; init; }
}

public static class ThermalLinkPolicy
{
    /// <summary>
    /// Smallest allowed gap between trigger and fallback temperature, in degrees C.
    /// </summary>
    public const double MinGapC = 3;

    /// <summary>目标功耗墙下限（%）：历史默认值，亦是「偏好值缺省 / 探测未知」时的兜底。</summary>
    public const double MinBasePowerPct = 30;

    public static string? Validate(ThermalSettings s)
        => Validate(s, out _);

    public static string? Validate(ThermalSettings s, out string[] badFields)
        => Validate(s, out badFields, MinBasePowerPct);

    /// <param name="minBasePowerPct">
    /// 本机显卡能设到的最低功耗墙（%）。向上取整后与 30% 取较大者作为常温功耗墙下限。
    /// </param>
    public static string? Validate(ThermalSettings s, out string[] badFields, double minBasePowerPct)
    {
        // 非数是独立的一类错误：给具体原因 + 指明是哪些阈值坏
        var bad = new List<string>();
        foreach (var (val, field) in new[]
        {
            (s.TriggerC, "trigger"), (s.FallbackC, "fallback"),
            (s.PowerStepPct, "power_step"), (s.FanStepPct, "fan_step"),
            (s.BasePowerPct, "base_power"), (s.BaseFanPct, "base_fan"),
        })
        {
            // All non-finite values are collected before any range check, so one message can name
            // several fields.
            if (!double.IsFinite(val)) bad.Add(field);
        }
        if (bad.Count > 0) { badFields = bad.ToArray(); return "阈值必须是具体数字"; }

        // badFields is set just before each check, so on return it names the field behind the
        // first failure; DwellTicks is absent from the finiteness list because it is an int.
        badFields = new[] { "trigger" };
        if (s.TriggerC is < 50 or > 90) return "触发温度须在 50~90℃ 之间";
        badFields = new[] { "fallback" };
        if (s.FallbackC is < 40 or > 85) return "回落温度须在 40~85℃ 之间";
        // 差须至少 MinGapC，否则会在阈值附近一跳一回
        badFields = new[] { "trigger", "fallback" };
        if (s.TriggerC - s.FallbackC < MinGapC)
            return $"回落温度必须比触发温度至少低 {MinGapC:0}℃(否则会在阈值上来回抖)";
        badFields = new[] { "power_step" };
        if (s.PowerStepPct is < 0 or > 20) return "功耗每档须在 0~20% 之间(0 = 不降功耗)";
        badFields = new[] { "fan_step" };
        if (s.FanStepPct is < 1 or > 30) return "风扇每档须在 1~30% 之间";
        // 风扇自动时功耗每档为 0 则联动什么也不做
        badFields = new[] { "power_step" };
        if (s.FanAuto && s.PowerStepPct <= 0)
            return "风扇选了自动时,功耗每档不能是 0(否则联动什么也不做)";
        badFields = new[] { "base_power" };
        // The floor rounds the card minimum up and never goes below 30: a minimum of 33.2 gives
        // 34, and a minimum of 20 gives 30.
        var floorPct = Math.Max(MinBasePowerPct, Math.Ceiling(minBasePowerPct));
        if (s.BasePowerPct < floorPct || s.BasePowerPct > 100)
            return minBasePowerPct > MinBasePowerPct
                ? $"常温功耗墙须在 {floorPct:0}~100% 之间(本机显卡最低只能到 {floorPct:0}%)"
                : $"常温功耗墙须在 {floorPct:0}~100% 之间";
        badFields = new[] { "base_fan" };
        if (s.BaseFanPct is < 30 or > 100) return "常温风扇须在 30~100% 之间";
        badFields = new[] { "dwell" };
        if (s.DwellTicks is < 1 or > 10) return "连续判断拍数须在 1~10 之间";
        badFields = Array.Empty<string>();
        return null;
    }

    /// <summary>
    /// 每张卡独立做策略：超温就降自己的功耗墙并抬风扇，低于回落温度则回升；
    /// 读不到温度时只做常温档钳制，不推进计数。
    /// </summary>
    public static ThermalTickResult Tick(ThermalSettings s,
        IReadOnlyList<ThermalCardInput> inputs,
        IReadOnlyList<ThermalCardState> state)
    {
        // A null state counts as empty; duplicate Index values make ToDictionary throw.
        var map = (state ?? Array.Empty<ThermalCardState>()).ToDictionary(c => c.Index);
        var newState = new List<ThermalCardState>();
        var powerChanged = new List<int>();

        foreach (var input in inputs)
        {
            // A card minimum of zero or less falls back to 30%.
            var min = input.MinPowerPct > 0 ? input.MinPowerPct : MinBasePowerPct;
            // e.g. a base of 25 with a minimum of 40 gives 40; a base of 120 gives 100.
            var baseP = Math.Max(min, Math.Min(100, s.BasePowerPct));
            // Current power is used only when the card has no prior state; a missing reading
            // starts the card at baseP.
            var currentP = input.CurrentPowerPct > 0
                ? Math.Clamp(input.CurrentPowerPct, min, 100)
                : baseP;

            var existing = map.TryGetValue(input.Index, out var found) ? found : null;
            // Existing state is copied so the caller's previous list stays unchanged.
            var cur = existing is null
                ? new ThermalCardState { Index = input.Index, PowerPct = currentP, FanPct = s.BaseFanPct }
                : new ThermalCardState
                {
                    Index = input.Index,
                    PowerPct = existing.PowerPct,
                    FanPct = existing.FanPct,
                    HotTicks = existing.HotTicks,
                    CoolTicks = existing.CoolTicks,
                };

            var prevPower = cur.PowerPct;
            // 功耗墙不高于常温档，风扇不低于常温档
            if (cur.PowerPct > baseP) cur.PowerPct = baseP;
            if (cur.FanPct < s.BaseFanPct) cur.FanPct = s.BaseFanPct;

            // A NaN temperature keeps both counters as they were.
            if (double.IsNaN(input.TempC))
            {
                if (Math.Abs(cur.PowerPct - prevPower) > 1e-6) powerChanged.Add(cur.Index);
                newState.Add(cur);
                continue;
            }

            if (input.TempC > s.TriggerC)
            {
                cur.CoolTicks = 0;
                // With DwellTicks 2 and the default steps, the first hot tick only counts; the
                // second drops power from 100 to 95, raises the fan from 60 to 70 and resets the
                // counter.
                if (++cur.HotTicks >= s.DwellTicks)
                {
                    cur.HotTicks = 0;
                    cur.PowerPct = Math.Max(min, cur.PowerPct - s.PowerStepPct);
                    cur.FanPct = Math.Min(100, cur.FanPct + s.FanStepPct);
                }
            }
            else if (input.TempC < s.FallbackC)
            {
                cur.HotTicks = 0;
                if (++cur.CoolTicks >= s.DwellTicks)
                {
                    cur.CoolTicks = 0;
                    // A power step of 0 returns the limit straight to baseP once the card is cool.
                    cur.PowerPct = s.PowerStepPct > 0
                        ? Math.Min(baseP, cur.PowerPct + s.PowerStepPct)
                        : baseP;
                    cur.FanPct = Math.Max(s.BaseFanPct, cur.FanPct - s.FanStepPct);
                }
            }
            else
            {
                // A reading between fallback and trigger resets both counters, so a step needs
                // DwellTicks consecutive hot or cool readings.
                cur.HotTicks = 0;
                cur.CoolTicks = 0;
            }

            // The small tolerance keeps floating-point noise out of powerChanged.
            if (Math.Abs(cur.PowerPct - prevPower) > 1e-6) powerChanged.Add(cur.Index);
            newState.Add(cur);
        }

        // With no previous cards prevFan is NaN, so FanChanged is true on the first tick.
        var prevFan = map.Count == 0 ? double.NaN : map.Values.Max(c => c.FanPct);
        // No inputs give the base fan value.
        var fan = newState.Count == 0 ? s.BaseFanPct : newState.Max(c => c.FanPct);
        return new ThermalTickResult
        {
            Cards = newState,
            FanPct = fan,
            PowerChanged = powerChanged,
            FanChanged = double.IsNaN(prevFan) || Math.Abs(prevFan - fan) > 1e-6,
        };
    }
}
