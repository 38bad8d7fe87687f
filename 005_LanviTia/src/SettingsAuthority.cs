using System.Security.Cryptography;
using System.Text.Json;
using System.IO;

namespace LanviTia;

// Resolves the effective settings. A remote TemplateOverride applies only when it was issued for
// the current local template (by fingerprint) and the current device. Otherwise the override is
// dropped and the local template governs.
internal static class SettingsAuthority
{
    // Device identity, bound once it has been verified.
    private sealed record DeviceBinding(string Id, Func<bool> Current);

    private static DeviceBinding _binding;

    internal static string Txt(string en, string zh) => ClientI18n.Current == "zh" ? zh : ClientI18n.Tr(en);

    internal static bool HasWallet(Settings value) => !string.IsNullOrWhiteSpace(value?.Wallet);

    /// <summary>
    /// Every pending overclock trial, watch, pause or lock in backup, or SmartOc on either side,
    /// blocks inheritance.
    /// </summary>
    internal static bool InheritsManualOc(Settings template, Settings backup)
        => template is { SingleBackgroundSilent: true, OverclockEnabled: true } && HasWallet(backup) && backup.SingleBackgroundSilent
           && !string.IsNullOrWhiteSpace(template.Profile)
           && string.Equals(template.Profile, backup.Profile, StringComparison.OrdinalIgnoreCase)
           && backup.GpuOcTrial == null
           && backup.GpuOcWatch == null
           && (backup.OcTrialPaused == null || backup.OcTrialPaused.Count <= 0)
           && (backup.GpuCoreLockPending == null || backup.GpuCoreLockPending.Count <= 0)
           && backup.SmartOc?.Enabled != true
           && template.SmartOc?.Enabled != true;

    internal static void BindVerifiedDevice(string id, Func<bool> current)
        => Volatile.Write(ref _binding, string.IsNullOrWhiteSpace(id) ? null : new(id, current));

    /// <summary>The device id last bound by BindVerifiedDevice, whether or not it is still current.</summary>
    internal static string RegisteredBinding => Volatile.Read(ref _binding)?.Id;

    internal static string CurrentDeviceId
    {
        get
        {
            // One volatile read, so the check and the returned Id come from the same binding even
            // if BindVerifiedDevice runs concurrently. A false or throwing Current() yields null,
            // which later code treats as "no device".
            var binding = Volatile.Read(ref _binding);
            try { return binding is not null && binding.Current() ? binding.Id : null; }
            catch { return null; }
        }
    }

    internal static (Settings settings, string fingerprint) Snapshot(string path)
    {
        try
        {
            var data = File.ReadAllBytes(path);
            // The fingerprint covers the raw bytes, not the parsed settings. Any byte change to
            // the local file, even whitespace, makes an earlier override stop matching.
            var fingerprint = Convert.ToHexString(SHA256.HashData(data));
            try
            {
                using var reader = new StreamReader(new MemoryStream(data));
                var settings = JsonSerializer.Deserialize<Settings>(reader.ReadToEnd());
                // AfterLoad runs only on a non-null result. A file holding the JSON literal null
                // still returns a fingerprint.
                return (settings is null ? null : MiningNetworkSettings.AfterLoad(settings), fingerprint);
            }
            catch (JsonException)
            {
                // An invalid local snapshot has a stable fingerprint but no usable payload.
                return (null, fingerprint);
            }
        }
        catch
        {
            // Missing/unreadable — never claim to have observed any particular contents.
            return (null, null);
        }
    }

    internal static Settings Read(string path) => Snapshot(path).settings;

    // The override applies exactly when it was seen from the current local template (by
    // fingerprint) from the current device.
    internal static bool OverrideMatches(Settings value, string fingerprint, string device)
        => value?.TemplateAuthority is { Override: true } authority
           && !string.IsNullOrWhiteSpace(device) && !string.IsNullOrWhiteSpace(fingerprint)
           && authority.Fingerprint == fingerprint && authority.DeviceId == device;

    internal static LocalTemplateAuthority Origin(string hash, string device, bool localOverride = false)
        => hash is null ? null : new() { Fingerprint = hash, DeviceId = device ?? "", Override = localOverride };

    // The settings still hold live overclock recovery state.
    internal static bool HasRecovery(Settings s)
        => s.CloudOcRecovery is not null || s.GpuOcTrial is not null || s.GpuOcWatch is not null
           || s.GpuOcAppliedBuses?.Count > 0 || s.GpuOcLockedBuses?.Count > 0 || s.GpuOcLockOwners?.Count > 0
           || s.OcMem810ClearBuses?.Count > 0 || s.SmartOc?.PendingDefaultReset == true;

    internal static void MergeRecovery(Settings target, Settings prior)
    {
        // Deep copy: keep the two stores independent.
        var snap = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(prior));
        target.CloudOcRecovery = snap.CloudOcRecovery;
        target.GpuOcTrial = snap.GpuOcTrial;
        target.GpuOcWatch = snap.GpuOcWatch;
        // Null lists become empty, so the HashSet built from them below never sees null.
        target.GpuOcAppliedBuses = snap.GpuOcAppliedBuses ?? [];
        target.GpuOcLockedBuses = snap.GpuOcLockedBuses ?? [];
        target.GpuOcLockOwners = snap.GpuOcLockOwners ?? [];
        target.OcMem810ClearBuses = snap.OcMem810ClearBuses ?? [];
        // KnownGood is per-BUS: keep the prior record for buses the local state still owns,
        // and the incoming record for the rest.
        var owned = target.GpuOcAppliedBuses.Concat(target.GpuOcLockedBuses).ToHashSet();
        // Buses still listed as applied or locked take their record from prior. All other buses
        // keep the target's record. Example: with owned {1}, target {1,2} and prior {1,3}, the
        // result is target's 2 plus prior's 1.
        target.GpuOcKnownGood = (target.GpuOcKnownGood ?? [])
            .Where(x => !owned.Contains(x.Bus))
            .Concat((snap.GpuOcKnownGood ?? []).Where(x => owned.Contains(x.Bus)))
            .ToList();
        if (snap.SmartOc?.PendingDefaultReset == true)
        {
            target.SmartOc ??= new();
            target.SmartOc.PendingDefaultReset = true;
            // Cards are replaced wholesale, not merged, whenever a pending default reset is
            // carried over.
            target.SmartOc.Cards = snap.SmartOc.Cards ?? [];
        }
    }

    // Resolves the template. A matching override is returned as is. A stale override is dropped
    // in favour of the local template; its recovery state is merged back only on the same device.
    internal static Settings Load(string appDataPath, string localPath, string verifiedDeviceId = null)
    {
        var device = verifiedDeviceId ?? CurrentDeviceId;
        var file = Read(appDataPath);
        var local = Snapshot(localPath);
        var localTemplate = local.settings;
        // A matching override is returned untouched, so its TemplateAuthority keeps Override set
        // and it keeps winning until the local file or device changes.
        if (OverrideMatches(file, local.fingerprint, device)) return file; // authoritative override
        var staleOverride = file is { TemplateAuthority.Override: true } ? file : null;
        // Clearing file keeps a stale override from being chosen as the template below. It is
        // still held in staleOverride for the recovery merge.
        if (staleOverride is not null) file = null;                        // mismatch/mid-flight: local governs
        Settings loadedTemplate;
        if (HasWallet(localTemplate)) loadedTemplate = localTemplate;
        else if (file is not null)
        {
            var migratedTemplate = file;
            if (HasWallet(migratedTemplate))
            {
                loadedTemplate = migratedTemplate;
                // Only a matching manual-mode setup inherits the local overclock controls.
                if (localTemplate is { } backup && InheritsManualOc(backup, migratedTemplate))
                {
                    migratedTemplate.OverclockEnabled = backup.OverclockEnabled;
                    migratedTemplate.OcAdvancedEnabled = backup.OcAdvancedEnabled;
                    migratedTemplate.GpuTuningPreset = backup.GpuTuningPreset;
                    migratedTemplate.FanSpeed = backup.FanSpeed;
                    migratedTemplate.ManualPowerMode = backup.ManualPowerMode;
                    migratedTemplate.GpuTuning = backup.GpuTuning;
                    migratedTemplate.GpuOcKnownGood = backup.GpuOcKnownGood;
                    migratedTemplate.OcMem810Migrated = backup.OcMem810Migrated;
                }
            }
            else loadedTemplate = file ?? localTemplate ?? Settings.Default();
        }
        else loadedTemplate = localTemplate ?? Settings.Default();

        // Origin returns null when the local file was unreadable, which leaves TemplateAuthority
        // null. That is why the recovery branches below use ??= before setting flags.
        loadedTemplate.TemplateAuthority = Origin(local.fingerprint, device);
        if (staleOverride is { } prior && HasRecovery(prior))
        {
            // Without a verified device, ownership of the recovery state cannot be decided. So
            // nothing is merged, and the template is only flagged for a later retry.
            if (string.IsNullOrWhiteSpace(device))
            {
                loadedTemplate.TemplateAuthority ??= new();
                loadedTemplate.TemplateAuthority.RecoveryIdentityPending = true;
            }
            else if (prior.TemplateAuthority.DeviceId == device)
            {
                MergeRecovery(loadedTemplate, prior);
                loadedTemplate.TemplateAuthority ??= new() { DeviceId = device };
                loadedTemplate.TemplateAuthority.RecoveryMerged = true;
            }
        }
        return loadedTemplate;
    }
}
