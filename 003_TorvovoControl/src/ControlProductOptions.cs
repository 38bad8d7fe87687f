/*
 * Declares two immutable records: the settings that configure a control product, and optional
 * collaborators for the application that runs it.
 */
namespace Torvovo.Control;

/// <summary>
/// Root, StateFile and Mining are required; other members have defaults, and records compare by
/// value.
/// </summary>
public sealed record ControlProductOptions(
    string Root,
    string StateFile,
    HostMiningComponent Mining,
    string? HelperExecutable = null,
    string? HelperSha256 = null,
    string? SettingsDirectory = null,
    string? DeviceId = null,
    string ProductVersion = "0.3.38",
    string? ComponentVersion = null,
    bool RestoreCheckpointOnly = false);

/// <summary>
/// Every member defaults to null, so an instance built without arguments supplies none of them.
/// </summary>
public sealed record ControlApplicationDependencies(
    IHostOcDriver? HardwareDriver = null,
    IHostNetbarSignals? NetbarSignals = null,
    LanviTia.OcRecoveryJournalStorage? Journals = null,
    Func<LanviTia.LocalGpuCompatibility>? GpuDiscovery = null,
    IHostDriverCrashEvidence? DriverEvidence = null,
    IHostDriverCrashActions? DriverActions = null,
    IHostFleetPlatform? Platform = null);
