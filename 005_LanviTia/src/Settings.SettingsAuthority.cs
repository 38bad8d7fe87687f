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

static class SettingsAuthority
{
    static DeviceBinding? _binding;

    internal static string Txt(string en, string zh)
        => ClientI18n.Current == "zh" ? zh : ClientI18n.Tr(en);

    private sealed record DeviceBinding(string Id, Func<bool> Current);

    internal static bool HasWallet(Settings? value) => !string.IsNullOrWhiteSpace(value?.Wallet);

    /// <summary>
    /// Both sides must be silent with the same profile, compared case-insensitively, and with smart
    /// OC off. The backup must have no trial, paused cards or pending core locks. A "Count is not
    /// &gt; 0" test passes for null as well as for zero.
    /// </summary>
    internal static bool InheritsManualOc(Settings? template, Settings? backup)
        => template is { SingleBackgroundSilent: true, OverclockEnabled: true } &&
           HasWallet(backup) && backup!.SingleBackgroundSilent &&
           !string.IsNullOrWhiteSpace(template.Profile) &&
           string.Equals(template.Profile, backup.Profile, StringComparison.OrdinalIgnoreCase) &&
           backup.GpuOcTrial == null && backup.OcTrialPaused?.Count is not > 0 &&
           backup.GpuCoreLockPending?.Count is not > 0 && backup.SmartOc?.Enabled != true &&
           template.SmartOc?.Enabled != true;

    /// <summary>
    /// Volatile publish, so other threads see a fully built binding. A blank id unbinds.
    /// </summary>
    internal static void BindVerifiedDevice(string? id, Func<bool> current)
        => Volatile.Write(ref _binding, string.IsNullOrWhiteSpace(id) ? null : new DeviceBinding(id, current));
    internal static string? CurrentDeviceId
    {
        get
        {
            var binding = Volatile.Read(ref _binding);
            // The id counts only while the bound predicate holds. A throwing predicate counts as
            // no verified device.
            try { return binding != null && binding.Current() ? binding.Id : null; }
            catch { return null; }
        }
    }

    internal static (Settings? settings, string? fingerprint) Snapshot(string path)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            // The hash covers the raw bytes, including any BOM, and is taken before parsing.
            // Corrupt JSON still yields a fingerprint with null settings, so a save can be checked
            // against it.
            var fp = Convert.ToHexString(SHA256.HashData(bytes));
            try
            {
                using var reader = new StreamReader(new MemoryStream(bytes));
                var value = JsonSerializer.Deserialize<Settings>(reader.ReadToEnd());
                return (value == null ? null : MiningNetworkSettings.AfterLoad(value), fp);
            }
            catch (JsonException) { return (null, fp); }
        }
        catch { return (null, null); }
    }

    internal static Settings? Read(string path) => Snapshot(path).settings;

    internal static bool OverrideMatches(Settings? value, string? fingerprint, string? device)
        => value?.TemplateAuthority is { Override: true } origin && !string.IsNullOrWhiteSpace(fingerprint)
           && origin.Fingerprint == fingerprint && (string.IsNullOrWhiteSpace(device) || string.IsNullOrWhiteSpace(origin.DeviceId) || origin.DeviceId == device);

    internal static LocalTemplateAuthority? Origin(string? hash, string? device, bool localOverride = false)
        => hash == null ? null : new() { Fingerprint = hash, DeviceId = device ?? "", Override = localOverride };

    internal static bool HasRecovery(Settings s) =>
        s.CloudOcRecovery != null || s.GpuOcTrial != null || s.GpuOcAppliedBuses?.Count > 0 ||
        s.GpuOcLockedBuses?.Count > 0 || s.GpuOcLockOwners?.Count > 0 ||
        s.OcMem810ClearBuses?.Count > 0 || s.SmartOc?.PendingDefaultReset == true;

    internal static void MergeRecovery(Settings target, Settings prior)
    {
        // A deep copy, so target never shares lists with prior.
        var p = JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(prior)!)!;
        target.CloudOcRecovery = p.CloudOcRecovery;
        target.GpuOcTrial = p.GpuOcTrial;
        target.GpuOcWatch = p.GpuOcWatch;
        target.GpuOcAppliedBuses = p.GpuOcAppliedBuses ?? new();
        target.GpuOcLockedBuses = p.GpuOcLockedBuses ?? new();
        target.GpuOcLockOwners = p.GpuOcLockOwners ?? new();
        target.OcMem810ClearBuses = p.OcMem810ClearBuses ?? new();
        // Known-good entries for buses the prior state owns come from the prior, and all others
        // stay as they are. Example: owned {1,3}, target buses {1,2}, prior buses {1,3,4} gives
        // buses {2,1,3}.
        var owned = target.GpuOcAppliedBuses.Concat(target.GpuOcLockedBuses).ToHashSet();
        target.GpuOcKnownGood = (target.GpuOcKnownGood ?? new())
            .Where(x => !owned.Contains(x.Bus)).Concat((p.GpuOcKnownGood ?? new()).Where(x => owned.Contains(x.Bus))).ToList();
        if (p.SmartOc?.PendingDefaultReset == true)
        {
            (target.SmartOc ??= new()).PendingDefaultReset = true;
            target.SmartOc.Cards = p.SmartOc.Cards ?? new();
        }
    }

    internal static Settings Load(string appDataPath, string localPath, string? verifiedDeviceId = null)
    {
        var device = verifiedDeviceId ?? CurrentDeviceId;
        var localRaw = (JsonRead: Read(appDataPath), Raw: Snapshot(localPath));
        var portable = localRaw.Raw.settings;
        var hash = localRaw.Raw.fingerprint;
        // A local override bound to the current shared bytes and this device wins outright, and
        // the shared copy is ignored.
        if (OverrideMatches(localRaw.JsonRead, localRaw.Raw.fingerprint, device))
        {
            localRaw.JsonRead!.TemplateAuthority!.RecoveryIdentityPending = false;
            return localRaw.JsonRead;
        }

        // A stale override leaves the candidate list but is kept as local, so its recovery state
        // can still be merged below.
        var local = localRaw.JsonRead?.TemplateAuthority?.Override == true ? localRaw.JsonRead : null;
        if (local is not null) localRaw.JsonRead = null;
        // Priority order: shared file with a wallet, then local file with a wallet, then local
        // file, then shared file, then defaults.
        var file = HasWallet(portable) ? portable
                   : HasWallet(localRaw.JsonRead) ? localRaw.JsonRead!
                   : localRaw.JsonRead ?? portable ?? Settings.Default();
        if (file == localRaw.JsonRead && portable != null && InheritsManualOc(portable, localRaw.JsonRead))
        {
            // A local file with its own wallet keeps its personal/network fields,
            // but refreshes the OC fields from the portable profile.
            localRaw.JsonRead!.OverclockEnabled = portable.OverclockEnabled;
            localRaw.JsonRead.OcAdvancedEnabled = portable.OcAdvancedEnabled;
            localRaw.JsonRead.GpuTuningPreset = portable.GpuTuningPreset;
            localRaw.JsonRead.FanSpeed = portable.FanSpeed;
            localRaw.JsonRead.ManualPowerMode = portable.ManualPowerMode;
            localRaw.JsonRead.GpuTuning = portable.GpuTuning;
            localRaw.JsonRead.GpuOcKnownGood = portable.GpuOcKnownGood;
            localRaw.JsonRead.OcMem810Migrated = portable.OcMem810Migrated;
        }
        // If the shared file could not be read, the fingerprint is null and so is the authority.
        file.TemplateAuthority = Origin(localRaw.Raw.fingerprint, device);
        if (local != null && HasRecovery(local) && (string.IsNullOrWhiteSpace(device) || string.IsNullOrWhiteSpace(local.TemplateAuthority!.DeviceId) || local.TemplateAuthority.DeviceId == device))
        {
            MergeRecovery(file, local);
            // Reached when there was no shared fingerprint. The empty Fingerprint is treated as
            // null at save time, so the save is allowed only while the shared file is still
            // absent.
            file.TemplateAuthority ??= new() { DeviceId = device ?? "" };
            file.TemplateAuthority.RecoveryMerged = true;
        }
        return file;
    }
}
