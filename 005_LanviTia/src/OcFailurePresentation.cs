/*
 * Turns failure codes from cloud OC reads, checkpoints and local trial rollbacks into short
 * English and Chinese messages. CloudReadError picks a typed read error from a FleetClient result,
 * IssueCode folds raw checkpoint reasons into a key of the message table, and ClassifyRollback
 * folds rollback sentences into one of those keys. Message then looks the key up. Every code that
 * IssueCode and ClassifyRollback return is a key of the table, so Message finds text for each of
 * them.
 */
namespace LanviTia;

using System;
using System.Collections.Generic;

/// <summary>
/// Maps typed Cloud OC readback/checkpoint failures to concise supportable copy.
/// Unknown codes have no message.
/// </summary>
public static class OcFailurePresentation
{
    /// <summary>
    /// Keys use the dictionary's default comparer, so lookups are ordinal and case-sensitive.
    /// </summary>
    static readonly Dictionary<string, (string English, string Chinese)> Messages = new()
    {
        ["cloud_unavailable"] = ("Cloud settings are temporarily unavailable. Mining continues without new tuning; check the connection and try again.", "暂时无法获取云端参数。挖矿继续，暂不应用新的超频；请检查连接后重试。"),
        ["hardware_mismatch"] = ("Cloud OC could not match the GPU. Select the card again and save.", "无法匹配云 OC 的显卡，请重新选择显卡并保存。"),
        ["unsupported_parameter"] = ("Some values are unsupported. Choose values supported by the GPU and driver.", "有参数不受当前显卡或驱动支持，请改用支持的值。"),
        ["driver_query"] = ("Cannot read the GPU state. Check the graphics driver.", "无法读取显卡状态，请检查显卡驱动。"),
        ["power_write"] = ("The power limit was not applied. Check the driver and GPU power range.", "功耗限制未写入，请检查驱动及显卡支持的功耗范围。"),
        ["fan_write"] = ("Fan settings were not confirmed. Check the driver or use automatic fan control.", "风扇设置未得到确认，请检查驱动或改用自动风扇。"),
        ["clock_write"] = ("Clock settings were not applied. Check the driver and supported clock range.", "频率设置未写入，请检查驱动和频率范围。"),
        ["recovery_save"] = ("Cannot save recovery data. Check disk space and write permissions.", "无法保存恢复记录，请检查磁盘空间和写入权限。"),
        ["driver_reset"] = ("The driver reset the clocks. Check the driver. If this repeats after tuning, lower the clock offsets.", "驱动重置了频率，请检查驱动。若调整后反复发生，请降低频率偏移。"),
        ["unstable"] = ("The overclock trial was unstable. Lower the core or memory clocks and retry.", "超频试用期间出现不稳定，请降低核心或显存频率后重试。"),
        ["overheat"] = ("The GPU overheated during the trial. Check cooling and lower power or clocks.", "超频试用期间温度过高，请检查散热并降低功耗或频率。"),
        ["trial_interrupted"] = ("The overclock trial was interrupted. Check the rig log before retrying.", "超频试用中断，请查看矿机日志后再试。"),
        ["apply_error"] = ("Cloud OC failed to apply. Check the rig log before retrying.", "云 OC 应用失败，请查看矿机日志后再试。"),
    };

    internal static bool IsCloudReadError(string? code) => code is
        "cloud_oc_session_expired" or "cloud_oc_profile_missing" or
        "cloud_oc_device_mismatch" or "cloud_oc_profile_invalid" or
        "cloud_oc_access_denied" or "cloud_oc_local_unavailable" or
        "cloud_oc_read_timeout" or "cloud_oc_invalid_response" or
        "cloud_oc_read_unavailable";

    /// <summary>
    /// Checks run in order and the first match wins. An error that is already typed passes through
    /// before the HTTP status is read, so a 401 whose Error is "cloud_oc_read_timeout" stays a
    /// timeout.
    /// </summary>
    internal static string? CloudReadError(FleetClient.Result result, bool requestTimedOut = false)
    {
        if (IsCloudReadError(result.Error)) return result.Error;
        if (result.Status == 401) return "cloud_oc_session_expired";
        if (result.Status == 403) return "cloud_oc_access_denied";
        if (result.Status == 404) return "cloud_oc_profile_missing";
        if (result.FailureKind == "local-unavailable") return "cloud_oc_local_unavailable";
        // Because && binds tighter than ||, requestTimedOut counts only when no status was
        // received (Status 0).
        if (result.FailureKind == "timeout" || requestTimedOut && result.Status == 0) return "cloud_oc_read_timeout";
        // A successful result with a null Body is still treated as an invalid response.
        if (result.FailureKind == "invalid-response" || result.IsOk && result.Body is null) return "cloud_oc_invalid_response";
        // Null is returned only for a successful result that has a body.
        if (!result.IsOk) return "cloud_oc_read_unavailable";
        return null;
    }

    /// <summary>
    /// The issue prefix is accepted only when the rest is a message key. "cloud_oc_issue_overheat"
    /// passes; "cloud_oc_issue_foo" does not. The suffix is not passed through IssueCode aliases.
    /// </summary>
    internal static bool IsCloudCommandReason(string? code) => IsCloudReadError(code) ||
        code is "cloud_oc_profile_changed" or "cloud_oc_runtime_blocked" or
            "cloud_oc_next_start" or "cloud_oc_not_applied" or
            "cloud_oc_runtime_reset_pending" or "cloud_oc_runtime_permission_required" or
            "cloud_oc_runtime_hardware_changed" or "cloud_oc_runtime_save_failed" or
            "cloud_oc_runtime_partial_failure" ||
        code != null && code.StartsWith("cloud_oc_issue_", StringComparison.Ordinal) && Message(code["cloud_oc_issue_".Length..]) is not null;

    public static (string English, string Chinese)? Message(string? code)
        => code is not null && Messages.TryGetValue(code, out var message) ? message : null;

    public static string? IssueCode(string? raw)
    {
        // Null and empty are the only inputs that yield null, since every other input reaches a
        // return below.
        if (string.IsNullOrEmpty(raw)) return null;
        // Codes that already match a key are returned unchanged.
        if (Messages.ContainsKey(raw)) return raw;

        // Aliases for older internal checkpoint reasons.
        if (raw == "cloud_profile_read_failed") return "cloud_unavailable";
        // Substring checks run in order, so earlier groups win. "journal_read_failed" contains
        // "read" but maps to recovery_save here.
        if (raw.Contains("journal", StringComparison.Ordinal) ||
            raw.Contains("commit", StringComparison.Ordinal) ||
            raw.Contains("save", StringComparison.Ordinal)) return "recovery_save";
        // These checks run before the "unavailable" check, so "target_unavailable" maps to
        // hardware_mismatch, not driver_query.
        if (raw.Contains("target_unavailable", StringComparison.Ordinal) ||
            raw.Contains("target_ambiguous", StringComparison.Ordinal) ||
            raw.Contains("record_conflict", StringComparison.Ordinal)) return "hardware_mismatch";
        if (raw.Contains("unsupported", StringComparison.Ordinal)) return "unsupported_parameter";
        if (raw == "driver_power_failed" || raw == "driver_default_power_failed") return "power_write";
        if (raw == "driver_fan_failed" || raw == "fan_auto_failed") return "fan_write";
        if (raw == "clock_write_failed" || raw == "offset_write_failed") return "clock_write";
        // This is a broad catch-all, so it stays after the exact driver and write matches above.
        if (raw.Contains("query", StringComparison.Ordinal) ||
            raw.Contains("read", StringComparison.Ordinal) ||
            raw.Contains("unavailable", StringComparison.Ordinal)) return "driver_query";
        // Any unrecognised non-empty reason falls back to the generic apply failure.
        return "apply_error";
    }

    /// <summary>Classifies a local rollback reason into a message code without exposing the raw sentence.</summary>
    public static string ClassifyRollback(string reason)
    {
        // The prefix is stripped case-sensitively, and then the checks below ignore case. "after
        // the trial: Overheating ..." maps to overheat.
        const string afterTrialPrefix = "after the trial: ";
        if (reason.StartsWith(afterTrialPrefix, StringComparison.Ordinal)) reason = reason[afterTrialPrefix.Length..];
        if (reason.StartsWith("overheating", StringComparison.OrdinalIgnoreCase)) return "overheat";
        if (reason.StartsWith("driver reset", StringComparison.OrdinalIgnoreCase)) return "driver_reset";
        if (reason.StartsWith("GPU driver", StringComparison.OrdinalIgnoreCase) ||
            reason.StartsWith("GPU dropped", StringComparison.OrdinalIgnoreCase)) return "driver_query";
        if (reason.StartsWith("miner restarted", StringComparison.OrdinalIgnoreCase) ||
            reason.StartsWith("a GPU stayed at zero", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("compute hang", StringComparison.OrdinalIgnoreCase)) return "unstable";
        // Reasons that match no pattern are reported as an interrupted trial.
        return "trial_interrupted";
    }
}
