namespace LanviTia;

/// <summary>
/// Pure GPU power-limit conversions between saved percentages and watts.
/// </summary>
public static class GpuPower
{
    /// <summary>
    /// Rounds a wattage and clamps it between the minimum and the default limit.
    /// </summary>
    public static double ClampToDefault(double value, double min, double defaultW)
    {
        // A NaN, zero or negative wattage falls back to the minimum, or to 1 when there is no
        // minimum.
        if (double.IsNaN(value) || value <= 0)
        {
            value = min > 0 ? min : 1;
        }

        // Bounds are whole watts inside the range: a minimum of 99.4 gives 100, and a default of
        // 250.7 gives 250. With no default there is no upper bound.
        var lo = min > 0 ? (int)Math.Ceiling(min) : 1;
        var hi = defaultW > 0 ? (int)Math.Floor(defaultW) : int.MaxValue;
        // When the minimum exceeds the default, the minimum wins.
        if (hi < lo)
        {
            return lo;
        }

        return Math.Clamp((int)Math.Round(value, 0, MidpointRounding.AwayFromZero), lo, hi);
    }

    /// <summary>
    /// Saved chip percent, with unsaved/invalid (≤ 0) values treated as 100% (use default).
    /// </summary>
    public static double EffectivePercent(double savedTargetPercent)
        => savedTargetPercent > 0 ? savedTargetPercent : 100;

    /// <summary>
    /// Convert a saved chip percent to watts, honouring the unsaved/invalid → default guard.
    /// </summary>
    public static double ResolveTargetWatts(double savedTargetPercent, double defaultW, double minW)
    {
        var pct = EffectivePercent(savedTargetPercent);
        // At or above 100% the default is used, so a saved 120% never exceeds the default. At 80%
        // of 250 W the result is 200 W.
        var raw = pct >= 100 ? defaultW : defaultW * pct / 100.0;
        return ClampToDefault(raw, minW, defaultW);
    }

    /// <summary>
    /// Re-apply only when the card's live limit diverges from the desired cap by more than
    /// tolerance. An unreadable card (actual ≤ 0) always re-applies.
    /// </summary>
    public static bool DriftNeedsReapply(double desiredW, double actualW, double toleranceW)
    {
        if (desiredW <= 0)
        {
            return false;
        }

        if (actualW <= 0) { return true; }

        // A negative tolerance counts as zero. A difference exactly equal to the tolerance does
        // not re-apply.
        return Math.Abs(actualW - desiredW) > (toleranceW > 0 ? toleranceW : 0);
    }

    /// <summary>
    /// Reverse of <see cref="ResolveTargetWatts"/> when reading a user-set limit back out.
    /// </summary>
    public static double PercentFromCurrentLimit(double currentLimitW, double defaultW)
    {
        // Negated comparisons also send NaN inputs to 100.
        if (!(defaultW > 0) || !(currentLimitW > 0))
        {
            return 100;
        }

        // Returns 80 for 200 W of 250 W. The result is not capped, so a limit above the default
        // gives over 100.
        return Math.Round(currentLimitW / defaultW * 100.0);
    }
}
