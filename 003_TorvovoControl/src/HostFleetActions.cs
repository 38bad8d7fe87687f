/*
 * Turns each fleet action into a named operation run by the injected execution. Each action packs
 * its arguments into an anonymous object or a dictionary, serializes it to a JsonElement, and
 * passes the operation name, that payload and the lifetime token to the execution. Results come
 * back as HostFleetActionResult; actions return either only the Error string or both Error and
 * Detail. State properties and client state are forwarded straight to the execution. UpdateAsync
 * is the only action that throws on one particular error value instead of returning it.
 */
using System.Text.Json;

using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// Outcome of one execution run; Detail falls back to an empty string when the run supplies none.
/// </summary>
public sealed record HostFleetActionResult(string Error, string Detail = "");

internal sealed class HostFleetActions(
    IHostFleetExecution execution,
    CancellationToken lifetime)
    : IFleetActions, IFleetComponentUpdateActions
{
    public bool IsMining => execution.IsMining;
    public bool CloudOcManaged => execution.CloudOcManaged;
    public bool CanRecoverCloudClocks => execution.CanRecoverCloudClocks;

    public object BuildClientState() => execution.BuildClientState();
    public string? TakeSettingsCommitNotice() => execution.TakeSettingsCommitNotice();

    /// <summary>
    /// Every action goes through here with the lifetime token passed at construction, not a
    /// per-call token. Payload property names come from the C# member names, so renaming a
    /// parameter changes the JSON field name unless the payload gives it an explicit name, as with
    /// pct or gpu.
    /// </summary>
    private Task<HostFleetActionResult> Run(string operation, object value)
        => execution.ExecuteAsync(operation, JsonSerializer.SerializeToElement(value), lifetime);

    /// <summary>
    /// Used by actions whose interface returns only the error string; Detail is dropped.
    /// </summary>
    private async Task<string> Error(string operation, object value)
        => (await Run(operation, value)).Error;

    private async Task<(string Error, string Detail)> Detail(string operation, object value)
    {
        HostFleetActionResult result = await Run(operation, value);
        return (result.Error, result.Detail);
    }

    /// <summary>
    /// An empty anonymous object serializes to {}, so parameterless operations still receive a JSON
    /// object.
    /// </summary>
    public Task<string> StartAsync() => Error("start", new { });

    public Task<string> StopAsync() => Error("stop", new { });

    public Task<string> RestartKernelAsync() => Error("restart_kernel", new { });

    public Task<string> ApplyCloudOcAsync(long revision, string commandId) =>
        Error("apply_cloud_oc", new { revision, commandId });

    public Task<(string Error, string Detail)> SetFanAsync(IReadOnlyList<int> buses, string fan) =>
        Detail("set_fan", new { buses, fan });

    public Task<string> RenameAsync(string worker) => Error("rename", new { worker });

    public Task<string> SetAutostartAsync(bool enabled) => Error("set_autostart", new { enabled });

    public Task<string> SetAutomineAsync(bool enabled) => Error("set_automine", new { enabled });

    public Task<string> SwitchPoolAsync(string pool, string? kernel) => Error("switch_pool", new { pool, kernel });

    public Task<string> ConfigureMiningAsync(FleetMiningConfigPatch patch) =>
        Error("configure_mining", patch.Fields);

    public Task<string> SwitchConnectionModeAsync(string mode, string? node) =>
        Error("switch_connection_mode", new { mode, node });

    public Task<string> SwitchCoinAsync(string coin, string? pool, string? kernel) => Error("switch_coin", new { coin, pool, kernel });

    public Task<string> SwitchKernelAsync(string kernel, string? version) => Error("switch_kernel", new { kernel, version });

    public Task<(string Error, string Detail)> UploadLogsAsync(string commandId, int hours) =>
        Detail("upload_logs", new { commandId, hours });

    public Task<(string Error, string Detail)> SetPowerLimitAsync(IReadOnlyList<int> buses, int? gpu, bool all, int percent) =>
        Detail("set_power_limit", new { buses, gpu, all, pct = percent });

    public Task<string> SetOverclockAsync(bool enabled) => Error("set_overclock", new { enabled });

    public Task<(string Error, string Detail)> SetManualTuningAsync(int percent, string fan) =>
        Detail("set_manual_tuning", new { pct = percent, fan });

    public Task<string> SetOcAdvancedAsync(bool enabled) => Error("set_oc_advanced", new { enabled });

    public Task<string> SetSmartOcAsync(bool enabled, int? targetMHz, string? paramsJson) =>
        Error("set_smart_oc", new
        {
            enabled,
            targetMHz,
            @params = paramsJson is null ? (JsonElement?)null : JsonSerializer.Deserialize<JsonElement>(paramsJson)
        });

    public Task<string> SwitchWalletAsync(string coin, string wallet) => Error("switch_wallet", new { coin, wallet });

    public Task<(string Error, string Detail)> SetNetbarAsync(string? mode, double? d3dPercent, double? resumePowerPercent, bool? smartWatchInput) =>
        Detail("set_netbar", new { mode, d3dPercent, resumePowerPercent, smartWatchInput });

    public Task<(string Error, string Detail)> SetNetbarEnabledAsync(bool enabled, string? mode, bool? lockHotkey) =>
        Detail("set_netbar_enabled", new { enabled, mode, lockHotkey });

    public Task<(string Error, string Detail)> SetGpuOffsetsAsync(IReadOnlyList<int> buses, int? gpuIndex, bool all, int? coreMHz, int? memMHz, int? coreLockMHz = null, int? memLockMHz = null) =>
        Detail("set_gpu_offsets", new { buses, gpu = gpuIndex, all, core = coreMHz, mem = memMHz, core_lock = coreLockMHz, mem_lock = memLockMHz });

    public Task<(string Error, string Detail)> SetThermalAsync(string? mode, ThermalSettings patch, IReadOnlyCollection<string> given)
    {
        // Only mode and the names listed in given end up in the payload. An unlisted setting is
        // absent, while a listed one whose value is null is sent as null.
        var values = new Dictionary<string, object?>();
        if (mode is not null)
            values["mode"] = mode;
        var all = new Dictionary<string, object?>
        {
            ["trigger_c"] = patch.TriggerC,
            ["fallback_c"] = patch.FallbackC,
            ["power_step"] = patch.PowerStepPct,
            ["fan_step"] = patch.FanStepPct,
            ["base_power"] = patch.BasePowerPct,
            ["base_fan"] = patch.BaseFanPct,
            ["fan_auto"] = patch.FanAuto
        };
        // Every name must be one of the keys in all, or the lookup throws KeyNotFoundException; a
        // repeated name simply overwrites. Example: mode "auto" with given ["fan_auto"] produces
        // {"mode":"auto","fan_auto":<FanAuto>}.
        foreach (string name in given)
            values[name] = all[name];
        return Detail("set_thermal", values);
    }

    public Task<(string Error, string Detail)> EditNetbarAvoidListAsync(string op, IReadOnlyList<string> exes) =>
        Detail("edit_netbar_avoid", new { op, exes });

    public Task<string> RebootAsync() => Error("reboot", new { });

    public Task<string> ShutdownAsync() => Error("shutdown", new { });

    public Task<string> SetAutoUpdateAsync(bool enabled) => Error("set_auto_update", new { enabled });

    public Task<(string Error, string Detail)> UpdateNowAsync() => Detail("update_now", new { });

    public Task<(string Error, string Detail)> PrefetchUpdateAsync() => Detail("prefetch_update", new { });

    /// <summary>
    /// Unlike the other actions, the operation name comes from the caller, and the three arguments
    /// form the payload.
    /// </summary>
    public async Task<(string Error, string Detail)> UpdateAsync(string commandId, string operation, string expectedDigest, bool resumeOnly)
    {
        HostFleetActionResult result = await Run(operation, new { commandId, expectedDigest, resumeOnly });
        // Only the exact string update_pending becomes FleetCommandPendingException; every other
        // error is returned as usual.
        if (result.Error == "update_pending")
            throw new FleetCommandPendingException();
        return (result.Error, result.Detail);
    }
    public Task<string> SetFaultRestartAsync(bool enabled) => Error("set_fault_restart", new { enabled });

    public Task<(string Error, string Detail)> ShowNoticeAsync(string commandId, string preset, string text) =>
        Detail("show_notice", new { commandId, preset, text });
}
