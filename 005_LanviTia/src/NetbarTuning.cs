namespace LanviTia;

/// <summary>The netbar thresholds as they are stored: percentages, a missing value falls back to the default.</summary>
internal static class NetbarTuning
{
    internal const double DefaultD3dYieldPercent = 40;
    internal const double DefaultResumePowerPercent = 18;

    /// <summary>The customer's 3D load above which mining yields.</summary>
    internal static double ClampD3dYieldPercent(double value) => Clamp(value, DefaultD3dYieldPercent);

    /// <summary>The GPU power share below which a yielded machine may resume.</summary>
    internal static double ClampResumePowerPercent(double value) => Clamp(value, DefaultResumePowerPercent);

    private static double Clamp(double value, double fallback) =>
        double.IsFinite(value) ? Math.Clamp(value, 0, 100) : fallback;
}
