/*
 * Bundles the runtime, settings, hardware services and callbacks that host hardware actions need,
 * including the mining snapshot, the cloud profile and scope, and a restart that applies a
 * confirmed cloud profile.
 */
using LanviTia;

namespace Torvovo.Control;

public sealed record HostHardwareActionContext(
    ControlRuntime Runtime,
    ControlSettingsOwner Settings,
    HostOcExecutionService Hardware,
    HostOcDomain Oc,
    Func<ControlMiningSnapshot> MiningSnapshot,
    Func<CancellationToken, Task<CloudOcProfile>> CloudProfile,
    Func<HostCloudProfileScope> CloudScope,
    Func<ControlRequest, ConfirmedCloudOcApply, CancellationToken, Task<ControlResponse>> RestartWithCloudProfile);
