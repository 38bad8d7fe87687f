/*
 * Defines the operations the application exposes to remote fleet commands and pushed
 * configuration, each returning result text for the command. Tuple results split an error, null on
 * success, from a detail string. The default-implemented members at the end let an implementation
 * leave out settings notices, cloud overclocking, mining patches and connection switching: the
 * defaults report off, none or unsupported.
 */
namespace LanviTia;

/// <summary>
/// App 实现的方法面:远端命令执行与在线配置下发走的全是这里。
/// 返回文案给中控工单。
/// </summary>
internal interface IFleetActions
{
    bool IsMining { get; }
    Task<string> StartAsync();
    Task<string> StopAsync();
    Task<string> RestartKernelAsync();
    Task<(string? Error, string Detail)> SetFanAsync(IReadOnlyList<int> buses, string fan);
    Task<string> RenameAsync(string worker);
    Task<string> SetAutostartAsync(bool enabled);
    Task<string> SetAutomineAsync(bool enabled);
    Task<string> SwitchPoolAsync(string pool, string kernel);
    Task<string> SwitchCoinAsync(string coin, string pool, string kernel);
    Task<string> SwitchKernelAsync(string kernel, string version);
    Task<(string? Error, string Detail)> UploadLogsAsync(string commandId, int hours);
    Task<(string? Error, string Detail)> SetPowerLimitAsync(
        IReadOnlyList<int> buses, int? gpu, bool all, int percent);
    Task<string> SetOverclockAsync(bool enabled);
    Task<(string? Error, string Detail)> SetManualTuningAsync(int percent, string fan);
    Task<string> SetOcAdvancedAsync(bool enabled);
    Task<string> SetSmartOcAsync(bool enabled, int? targetMHz, string? paramsJson);
    Task<string> SwitchWalletAsync(string coin, string wallet);
    Task<(string? Error, string Detail)> SetNetbarAsync(
        string? mode, double? d3dPercent, double? resumePowerPercent, bool? smartWatchInput);
    Task<(string? Error, string Detail)> SetNetbarEnabledAsync(bool enabled, string? mode, bool? lockHotkey);
    Task<(string? Error, string Detail)> SetGpuOffsetsAsync(
        IReadOnlyList<int> buses, int? gpuIndex, bool all, int? coreMHz, int? memMHz,
        int? coreLockMHz = null, int? memLockMHz = null);
    Task<(string? Error, string Detail)> SetThermalAsync(
        string mode, ThermalSettings patch, IReadOnlyCollection<string> given);
    Task<(string? Error, string Detail)> EditNetbarAvoidListAsync(
        string op, IReadOnlyList<string> exes);
    Task<string> RebootAsync();
    Task<string> ShutdownAsync();
    Task<string> SetAutoUpdateAsync(bool enabled);
    Task<(string? Error, string Detail)> UpdateNowAsync();
    Task<(string? Error, string Detail)> PrefetchUpdateAsync();
    Task<string> SetFaultRestartAsync(bool enabled);
    Task<(string? Error, string Detail)> ShowNoticeAsync(string commandId, string preset, string text);
    object BuildClientState();
    public string? TakeSettingsCommitNotice() => null;
    public bool CloudOcManaged => false;
    public bool CanRecoverCloudClocks => false;
    public Task<string> ApplyCloudOcAsync(long revision) => Task.FromResult("unsupported");
    /// <summary>
    /// By default the command id is dropped and the call forwards to the revision-only overload, so
    /// an implementation overriding only that one still serves both.
    /// </summary>
    public Task<string> ApplyCloudOcAsync(long revision, string commandId) => ApplyCloudOcAsync(revision);
    /// <summary>
    /// This default and SwitchConnectionModeAsync answer with text asking for a client update.
    /// </summary>
    public Task<string> ConfigureMiningAsync(FleetMiningConfigPatch patch)
        => Task.FromResult("unsupported: update client");
    public Task<string> SwitchConnectionModeAsync(string mode, string? node)
        => Task.FromResult("unsupported: update client");
}
