/*
 * Keeps the program's settings as one JSON-serialized object graph and saves it to two files, a
 * primary file and a shared portable file. Persist copies a candidate, then chooses from the
 * portable file's current bytes, its wallet and the primary file's authority record which files to
 * write and in what order. It stamps the candidate with a TemplateAuthority holding the SHA-256 of
 * the shared bytes it last saw. The next save checks that fingerprint, so an edit based on shared
 * bytes that have since changed is refused. Both methods serialize on SyncRoot, and
 * WriteFileAtomic is the default writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace LanviTia;

/// <summary>
/// Ties saved settings to the shared file. Fingerprint is the uppercase hex SHA-256 of the shared
/// bytes the settings came from, and an empty value counts as none. DeviceId names the device that
/// wrote the record. Override set on the primary file's record sends later saves from a matching
/// device down the local-only path. RecoveryMerged is never serialized, so Persist copies it onto
/// each new record by hand.
/// </summary>
public sealed class LocalTemplateAuthority
{
    public bool Override { get; set; }
    public bool RecoveryIdentityPending { get; set; }
    [JsonIgnore] public bool RecoveryMerged { get; set; }
    public string Fingerprint { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public sealed class Settings
{
    bool _singleBackgroundSilent;
    /// <summary>
    /// The property is left out of the JSON when null. Persist relies on this so the shared file's
    /// content carries no authority record.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public LocalTemplateAuthority? TemplateAuthority { get; set; }
    public bool FleetAutomaticSoftware { get; set; }
    public bool KernelVersionsAreUserPins { get; set; }
    public string Wallet { get; set; } = "";
    public Dictionary<string, string> WalletByCoin { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string Profile { get; set; } = "peak-kryptex";
    public string MinerSoftware { get; set; } = "auto";
    public List<string> FleetPreservedKernelVersions { get; set; } = new();
    public string SrbVersion { get; set; } = "";
    public Dictionary<string, string> KernelVersions { get; set; } = new();
    public string Worker { get; set; } = Environment.MachineName;
    public string WorkerPrefix { get; set; } = "";
    public bool WorkerPrefixEnabled { get; set; }
    public bool WorkerRandomEnabled { get; set; }
    public string Devices { get; set; } = "all";
    public string Transport { get; set; } = "direct";
    public int NetworkModeSchema { get; set; }
    /// <summary>
    /// New settings start at schema 1. A loaded file without the field reads 0, so the two cases
    /// can be told apart.
    /// </summary>
    public static Settings Default() => new() { NetworkModeSchema = 1 };
    public bool DirectTls { get; set; }
    public string DirectProxyAddr { get; set; } = "";
    public string DirectNodeProfile { get; set; } = "";
    public List<CustomPoolNode> CustomPoolNodes { get; set; } = new();
    public string CfRelayUrl { get; set; } = ClientProfile.CfRelayUrl;
    public Dictionary<string, string> CustomKernels { get; set; } = new();
    public Dictionary<string, bool> CustomKernelEnabled { get; set; } = new();
    public bool AutoStart { get; set; }
    public bool AutoMine { get; set; }
    public bool MinimizeToTray { get; set; }
    bool _autoApplyUpdates = true;
    /// <summary>
    /// Reads false whenever SingleBackgroundSilent is on, and setting it in that state stores
    /// false. For example, silent on followed by AutoApplyUpdates = true leaves the field false.
    /// Both setters enforce this, so the order of properties in the JSON doesn't change the loaded
    /// result.
    /// </summary>
    public bool AutoApplyUpdates
    {
        get => !_singleBackgroundSilent && _autoApplyUpdates;
        set => _autoApplyUpdates = !_singleBackgroundSilent && value; // setter assigns the private storage
    }
    public string Language { get; set; } = "zh-CN";
    public double LogPanelHeight { get; set; } = 210;
    public bool LanguageUserChosen { get; set; }
    public int LanguageSchema { get; set; }
    public bool SeenStartupNotice { get; set; }
    /// <summary>
    /// Turning this on clears the stored auto-update flag. Turning it off again does not restore
    /// the flag, so AutoApplyUpdates stays false until it is set again.
    /// </summary>
    public bool SingleBackgroundSilent
    {
        get => _singleBackgroundSilent;
        set { _singleBackgroundSilent = value; if (value) _autoApplyUpdates = false; }
    }
    public bool NetbarLockHotkey { get; set; }
    public string ActiveMode { get; set; } = "single";
    public bool ExpectedMining { get; set; }
    public int ExpectedMiningRestoreAttempts { get; set; }
    public string ResumeMiningOnceId { get; set; } = "";
    public bool ExitedForUpdate { get; set; }
    public bool LastBackgroundSilent { get; set; }
    public bool SilentHideTrayIcon { get; set; }
    public int SilentIdleResumeMinutes { get; set; } = 2;
    public string SilentHotkey { get; set; } = "Ctrl+Alt+V";
    public NetbarRunContext? NetbarRunContext { get; set; }
    public bool NetbarSmartWatchInput { get; set; }
    public string NetbarMode { get; set; } = "avoid";
    public bool NetbarAutoPower { get; set; }
    public int NetbarAutoPowerPercent { get; set; } = 80;
    public List<string> NetbarAvoidExes { get; set; } = new();
    public List<NetbarCustomEntry> NetbarCustomGames { get; set; } = new();
    public bool NetbarListInitialized { get; set; }
    public double NetbarD3dYieldPercent { get; set; } = 40;
    public double NetbarResumePowerPercent { get; set; } = 18;
    public double MachineMinPowerPctSaved { get; set; }
    public bool OverclockEnabled { get; set; }
    public bool OcAdvancedEnabled { get; set; }
    public string GpuTuningPreset { get; set; } = "100";
    public CloudOcRecoveryState? CloudOcRecovery { get; set; }
    public long DeferredManualOcRevision { get; set; }
    public bool OcMem810Migrated { get; set; }
    public bool SmartOcInheritReset { get; set; }
    public SmartOcManualSnapshot? OcManualBeforeSmart { get; set; }
    public string? SmartOcFleetParams { get; set; }
    public string FanSpeed { get; set; } = "auto";
    public string ManualPowerMode { get; set; } = "oneclick";
    public List<GpuTuningSetting> GpuTuning { get; set; } = new();
    public List<GpuOcSetting> GpuOcKnownGood { get; set; } = new();
    public List<string> CloudOcBlockedKeys { get; set; } = new();
    public List<int> GpuOcAppliedBuses { get; set; } = new();
    public List<int> GpuOcLockedBuses { get; set; } = new();
    public List<GpuOcSetting> GpuOcLockOwners { get; set; } = new();
    public List<GpuBaseClock> GpuMiningBase { get; set; } = new();
    public List<GpuCoreLockPending> GpuCoreLockPending { get; set; } = new();
    public OcTrialRecord? GpuOcTrial { get; set; }
    public OcWatchRecord? GpuOcWatch { get; set; }

    /// <summary>
    /// Returns false if no watch is recorded. Otherwise, for a smart-origin trial while SmartOc is
    /// enabled, it marks as stable only the buses of pending cards whose core was set. It then
    /// clears the watch in every case and returns true.
    /// </summary>
    internal bool FinishLegacyOcWatch()
    {
        var watch = GpuOcWatch;
        if (watch == null) return false;
        if (watch.Trial.Origin == "smart" && SmartOc.Enabled)
            SmartOcPolicy.MarkStable(SmartOc, watch.Trial.Pending.Where(card => card.CoreSet).Select(card => card.Bus));
        GpuOcWatch = null;
        return true;
    }

    public List<GpuOcSetting> OcTrialPaused { get; set; } = new();
    public List<DeferredManualOcEdit> DeferredManualOcEdits { get; set; } = new();
    public List<int> OcMem810ClearBuses { get; set; } = new();
    public List<GpuOcSetting> GpuOcDeferredRecovery { get; set; } = new();
    public SmartOcState SmartOc { get; set; } = new();
    public string GpuOcLastRollback { get; set; } = "";
    public string ThermalMode { get; set; } = "manual";
    public ThermalSettings ThermalConfig { get; set; } = new();
    /// <summary>"manual" while power is set per GPU, else "auto" (the one-click preset).</summary>
    [JsonIgnore] public string ThermalControlMode => ManualPowerMode == "pergpu" ? "manual" : "auto";
    /// <summary>
    /// Deserializing can leave ThermalConfig null. This replaces null with a new instance and
    /// returns the stored object, so callers never get null.
    /// </summary>
    public ThermalSettings EnsureThermal() => ThermalConfig ??= new();
    /// <summary>The power policy the setup page applied, as the mining core reads it (hw_tune.*).</summary>
    public System.Text.Json.Nodes.JsonObject? SyncPolicy { get; set; }
    /// <summary>The mining core's argument groups kept by the setup page; null once the applied policy speaks for them.</summary>
    public List<string>? Args { get; set; }
    public bool EnableAutoRestart { get; set; } = true;
    public bool AutoRebootOnDriverCrash { get; set; }
    public bool RestEnabled { get; set; }
    public bool ScheduleEnabled { get; set; }
    public int RestEveryHours { get; set; } = 24;
    public string ScheduleStart { get; set; } = "";
    public string ScheduleStop { get; set; } = "";
    public string ScheduleFiredFor { get; set; } = "";
    public List<DateTime> DriverCrashRebootsUtc { get; set; } = new();
    public string DriverCrashRebootNotice { get; set; } = "";
    public DateTime DriverCrashBlockedBootUtc { get; set; } = DateTime.MinValue;
    public List<DateTime> FaultAppRestartsUtc { get; set; } = new();
    public string FaultAppRestartNotice { get; set; } = "";
    public string UiFamily { get; set; } = "";
    public string UiNode { get; set; } = "";
}

public sealed class GpuTuningSetting
{
    public string Key { get; set; } = "";
    public string Fan { get; set; } = "";
    /// <summary>
    /// Defaults to -1 rather than 0 when no bus is set.
    /// </summary>
    public int Bus { get; set; } = -1;
    public string Model { get; set; } = "";
    public bool Enabled { get; set; }
    public double TargetPercent { get; set; }
    public double TargetPowerW { get; set; }
}

public sealed class NetbarCustomEntry
{
    /// <summary>
    /// Both properties map to lowercase JSON names, so files written with those names bind here.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("exe")] public string Exe { get; set; } = "";
}

static class SettingsPersistence
{
    /// <summary>
    /// Persist and WriteFileAtomic share this lock. C# locks are re-entrant, so the default writer
    /// can take it again while Persist holds it.
    /// </summary>
    internal static readonly object SyncRoot = new();

    /// <summary>
    /// Returns true once the chosen files are written. Returns false after a mirror write fails,
    /// passing the exception to mirrorFailure if one is given. Throws IOException when the shared
    /// bytes no longer match the candidate's fingerprint.
    /// </summary>
    internal static bool Persist(
        Settings candidate, string primaryPath, string portablePath,
        Action<string, string>? write = null, string? verifiedDeviceId = null,
        bool requireRestartOcAuthority = false, Action<Exception>? mirrorFailure = null)
    {
        write ??= WriteFileAtomic;
        lock (SyncRoot)
        {
            // Observe committed bytes only. Corrupt/transitional JSON means "no
            // provable third-party wallet" and must never impersonate a wallet.
            byte[]? portableBytes = null;
            // A missing file or directory leaves the bytes null, which gives a null fingerprint.
            // Any other read error propagates out of Persist.
            try { portableBytes = File.ReadAllBytes(portablePath); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            var portableFingerprint = portableBytes == null
                ? null : Convert.ToHexString(SHA256.HashData(portableBytes));
            // An edit derived from the shared file must still name the same shared
            // bytes at save time.  Opening the factory template leaves this null:
            // its first write is the deliberate local conversion.
            if (candidate.TemplateAuthority != null &&
                (candidate.TemplateAuthority.Fingerprint is { Length: > 0 } readFingerprint ? readFingerprint : null)
                != portableFingerprint)
                throw new IOException(SettingsAuthority.Txt(
                    "Shared settings changed. Reopen Torvovo before saving again.",
                    "共享设置已改变，请重新打开 Torvovo 后再保存。"));
            var device = verifiedDeviceId ?? SettingsAuthority.CurrentDeviceId;
            var primary = SettingsAuthority.Read(primaryPath);
            // The serialize-then-deserialize round trip gives a separate copy, so setting
            // clean.TemplateAuthority never touches the candidate. The copy also drops
            // RecoveryMerged, because that property is not serialized.
            var clean = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(candidate))!;
            // Writes the primary file alone, with an authority record built from the shared
            // fingerprint and true as Origin's last argument. The portable file is never touched
            // on this path.
            bool WriteLocalOverride()
            {
                if (portableFingerprint == null) throw new IOException(SettingsAuthority.Txt(
                    "Local settings could not be confirmed. Reopen Torvovo and try again.","暂时无法确认本机设置，请重新打开 Torvovo 后重试。"));
                // Re-reads the shared file at write time. A change made since the first read, even
                // within this save, is refused rather than overwritten.
                if (SettingsAuthority.Snapshot(portablePath).fingerprint != portableFingerprint)
                    throw new IOException(SettingsAuthority.Txt(
                        "Shared settings changed. Reopen Torvovo before saving again.",
                        "共享设置已改变，请重新打开 Torvovo 后再保存。"));
                var origin = SettingsAuthority.Origin(portableFingerprint, device, true)!;
                // Carries RecoveryMerged over by hand, since the clean copy lost it.
                origin.RecoveryMerged = candidate.TemplateAuthority?.RecoveryMerged == true;
                clean.TemplateAuthority = origin;
                var cleanJson = JsonSerializer.Serialize(clean, new JsonSerializerOptions { WriteIndented = true });
                write(primaryPath, cleanJson);
                candidate.TemplateAuthority = origin;
                // This clears the flag only after serialization, and only on the in-memory record,
                // so the file keeps the value Origin produced.
                origin.RecoveryIdentityPending = false;
                return true;
            }
            // Shared content must carry no authority record; with null here the property is
            // omitted entirely.
            clean.TemplateAuthority = null;
            var cleanContent = JsonSerializer.Serialize(clean, new JsonSerializerOptions { WriteIndented = true });
            Settings? portable = null;
            if (portableBytes != null)
            {
                try
                {
                    using var reader = new StreamReader(new MemoryStream(portableBytes));
                    portable = JsonSerializer.Deserialize<Settings>(reader.ReadToEnd());
                }
                catch (JsonException) { }
            }
            var local = primary?.TemplateAuthority;
            // Stays local when the primary file holds an Override record and the shared file
            // exists. The device must match, or either side's id must be blank.
            if (local is { Override: true } && (string.IsNullOrWhiteSpace(device) || string.IsNullOrWhiteSpace(local.DeviceId) || local.DeviceId == device) && portableFingerprint != null)
                return WriteLocalOverride();
            // The shared file holds a wallet, or it is needed for inherited manual overclock
            // settings.
            if (SettingsAuthority.HasWallet(portable) ||
                (requireRestartOcAuthority && SettingsAuthority.InheritsManualOc(portable, candidate)))
            {
                if (!SettingsAuthority.HasWallet(candidate))
                {
                    // Without a wallet of its own, the candidate writes the primary file first. If
                    // the shared write is then refused, the local-override path rewrites the
                    // primary file with an authority record.
                    write(primaryPath, cleanContent);
                    try { write(portablePath, cleanContent); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        return WriteLocalOverride();
                    }
                    candidate.TemplateAuthority = SettingsAuthority.Origin(
                        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cleanContent))), device, false);
                    return true;
                }
                // With a wallet of its own, the candidate writes the shared file first. A shared
                // write refused for IO or access reasons falls back to saving locally only.
                try { write(portablePath, cleanContent); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return WriteLocalOverride();
                }
                candidate.TemplateAuthority = SettingsAuthority.Origin(
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cleanContent))), device, false);
                // By this point the shared file and the candidate's fingerprint are already
                // updated. A failed primary write is only reported, and the call returns false.
                try { write(primaryPath, cleanContent); return true; }
                catch (Exception ex)
                {
                    if (mirrorFailure != null) mirrorFailure(ex);
                    return false;
                }
            }

            // Plain case with no shared wallet involved. A failure writing the primary file
            // propagates, while a failure on the mirror is reported.
            write(primaryPath, cleanContent);
            try
            {
                write(portablePath, cleanContent);
                candidate.TemplateAuthority = SettingsAuthority.Origin(
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cleanContent))), device, false);
                return true;
            }
            catch (Exception ex)
            {
                // Keeps the fingerprint of the shared bytes still on disk. The next save then
                // passes the match check instead of failing against content that was never
                // written.
                candidate.TemplateAuthority = SettingsAuthority.Origin(portableFingerprint, device, false);
                if (mirrorFailure != null) mirrorFailure(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Encoding.UTF8.GetBytes emits no BOM, so the file holds the same bytes Persist hashes.
    /// </summary>
    internal static void WriteFileAtomic(string path, string contents) => WriteFileAtomic(path, Encoding.UTF8.GetBytes(contents));

    internal static void WriteFileAtomic(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits beside the target, so File.Move stays within one directory. The lock
        // keeps writers in this process from sharing the .tmp file.
        var tmp = path + ".tmp";
        lock (SyncRoot)
        {
            using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                f.Write(bytes, 0, bytes.Length);
                // Flushing to disk before the move means the renamed file already holds the full
                // content.
                f.Flush(flushToDisk: true);
            }
            // Replaces the target in one move, so readers find either the old file or the new one
            // and not a partial write.
            File.Move(tmp, path, overwrite: true);
        }
    }
}
