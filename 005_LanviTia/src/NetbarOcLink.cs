/*
 * Holds pure decisions that link the overclock setting with the netbar power settings: migration
 * of the old auto-power percentage, applying the overclock on start, and running the power watch.
 */
namespace LanviTia;

/// <summary>
/// 超频与网吧功耗设置的联动决策（纯函数，便于回归）。
/// </summary>
public static class NetbarOcLink
{
    /// <summary>旧版网吧自动功耗设置的迁移结果。</summary>
    public readonly record struct LegacyPowerMigration(bool Migrate, int PowerPercent);

    /// <summary>网吧与自动功耗均开启且未超频时才迁移；70/80/90 以外的百分比回落到 80。</summary>
    public static LegacyPowerMigration PlanLegacyPowerMigration(
        bool netbarOn, bool autoPowerOn, int autoPowerPercent, bool overclockOn)
    {
        // If any precondition fails, the result is (false, 0); otherwise an unknown percentage
        // such as 75 migrates as (true, 80).
        if (!netbarOn || !autoPowerOn || overclockOn) return new(false, 0);
        bool known = autoPowerPercent is 70 or 80 or 90;
        return new(true, known ? autoPowerPercent : 80);
    }

    /// <summary>非自动重连启动，或上次应用后超频已被重置时，才在启动时应用超频。</summary>
    public static bool ShouldApplyOcOnStart(bool isAutoReconnect, bool ocResetSinceLastApply)
        => !isAutoReconnect || ocResetSinceLastApply;

    /// <summary>超频开启且网吧未让出时运行功耗监视。</summary>
    public static bool PowerWatchShouldRun(bool overclockOn, bool netbarYielded)
        => overclockOn && !netbarYielded;
}
