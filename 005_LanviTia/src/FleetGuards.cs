/*
 * Holds guard checks that return a ready result message, or null to proceed, before a remote
 * command touches GPU hardware, and folds manual-tuning results into one message. HardwareBlocked
 * tests the overclock switch before admin rights, so with both missing the overclock message wins.
 * ManualTuningOutcome uses AllPowerCardsFailed to tell a total power failure from a partial one.
 */
namespace LanviTia;

/// <summary>
/// 远端命令的保护规则(纯规则,与界面解耦以便测试)。
/// 道理:只动被请求的东西;动手前校验目标对象存在;失败要可见。
/// </summary>
internal static class FleetGuards
{
    /// <summary>硬件操作的总开关。返回已有的那种结果文案(分片实现沿用)。</summary>
    public static string? HardwareBlocked(bool overclockOn, bool isAdmin, bool needsAdmin)
    {
        if (!overclockOn) return "overclock off: 超频总开关未开启,不碰硬件(先发 set_overclock)";
        if (needsAdmin && !isAdmin) return "not admin: 设置功耗墙需要管理员权限,请以管理员身份运行 Torvovo";
        return null;
    }

    /// <summary>本机没有支持功耗墙的显卡时返回结果文案,否则 null。</summary>
    public static string? NoPowerLimitGpu(int powerLimitCapableGpus)
        => powerLimitCapableGpus <= 0
            ? "no gpu: 本机没有支持功耗墙的显卡(A 卡本版不支持),未做任何改动"
            : null;

    /// <summary>
    /// 手动调谐(功耗墙 / 风扇 / 超频总开关 / 温度联动)的落地结果翻译成结果文案。
    /// 风扇失败 → manual_tuning_incomplete 加各项标记;全成功=(null,明细);
    /// 仅功耗墙失败 → 按是否所有显卡都失败区分 failed / partial。
    /// </summary>
    public static (string? PowerError, string PowerDetail) ManualTuningOutcome(
        string? powerError, string? powerDetail, IReadOnlyList<string> notes,
        bool thermalTurnedOff, bool overclockTurnedOn = false, string? fanError = null)
    {
        var parts = new List<string>(notes);
        if (!string.IsNullOrWhiteSpace(powerDetail)) parts.Add(powerDetail);
        var detail = string.Join("; ", parts);
        // A fan failure outranks any power result: fan and power both failing with thermal turned
        // off gives "manual_tuning_incomplete: fan_failed; power_failed; thermal_disabled".
        if (fanError is not null)
        {
            var fanFailure = "manual_tuning_incomplete: fan_failed";
            if (powerError is not null) fanFailure += "; power_failed";
            if (thermalTurnedOff) fanFailure += "; thermal_disabled";
            if (overclockTurnedOn) fanFailure += "; overclock_enabled";
            return (fanFailure, detail);
        }
        // The second tuple item is always the notes plus power detail joined by "; ". When
        // powerDetail is null or empty, AllPowerCardsFailed returns true over no parts, so the
        // message reads failed rather than partial.
        if (powerError is null) return (null, detail);
        // powerDetail 的每个片段都以 ": failed" 收尾才算全部失败,否则算 partial。
        var message = AllPowerCardsFailed(powerDetail)
            ? $"failed: 所有显卡功耗都没设上({powerError});风扇已按要求设置"
            : $"partial: 有显卡功耗没设上({powerError});风扇已按要求设置";
        if (overclockTurnedOn) message += ";超频总开关已被打开";
        if (thermalTurnedOff) message += ";注意:自动温度功耗联动已切成手动,温度保护已停";
        return ($"{message}{(detail.Length > 0 ? ";明细:" + detail : "")}", detail);
    }

    /// <summary>powerDetail 的每枚片段以 ": failed" 收尾(= 纯失败面,无 skipped/cancelled)。</summary>
    public static bool AllPowerCardsFailed(string? powerDetail)
        => (powerDetail ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(p => p.EndsWith(": failed", StringComparison.OrdinalIgnoreCase));
}
