/*
 * Abstracts a registry that reserves, completes and confirms remote command executions by id.
 */
namespace LanviTia;

/// <summary>
/// 命令执行注册簿抽象:预约、完成、确认远端命令的执行记录。
/// </summary>
internal interface IFleetExecutedStore
{
    FleetLegacyExecution Reserve(string id);
    bool Complete(string id, bool ok, string? cloudFailure = null);
    void Confirm(string id, FleetLegacyExecution outcome);
    /// <summary>
    /// The default overload always reports no cloud failure and forwards to Reserve(id).
    /// </summary>
    public FleetLegacyExecution Reserve(string id, out string? cloudFailure)
    {
        cloudFailure = null;
        return Reserve(id);
    }
}
