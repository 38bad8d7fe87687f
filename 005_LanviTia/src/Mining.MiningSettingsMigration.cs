/*
 * Upgrades loaded Settings in place. Apply makes sure the kernel pin map exists, copies the legacy
 * SrbVersion into it, clears pins left by old auto-updates once, retires group mode and then
 * migrates legacy auto-power.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LanviTia;

static class MiningSettingsMigration
{
    internal static void Apply(Settings settings)
    {
        settings.KernelVersions ??= [];
        // Copying before clearing means a legacy SrbVersion equal to an old auto-update version
        // gets cleared too.
        if (!string.IsNullOrWhiteSpace(settings.SrbVersion)
            && !settings.KernelVersions.ContainsKey("srbminer"))
        {
            settings.KernelVersions["srbminer"] = settings.SrbVersion;
        }
        // Setting the flag afterwards makes this clearing run once; pins set later are kept.
        if (!settings.KernelVersionsAreUserPins)
        {
            ClearAutoResolvedKernelPins(settings.KernelVersions);
            // SrbVersion is re-synced, so it becomes empty when its pin was just cleared.
            settings.SrbVersion = settings.KernelVersions.GetValueOrDefault("srbminer") ?? "";
            settings.KernelVersionsAreUserPins = true;
        }
        if ((settings.ActiveMode ?? "").Equals(
                "group", StringComparison.OrdinalIgnoreCase))
        {
            // The retired group mode falls back to single mode.
            settings.ActiveMode = "single";
        }
        MigrateLegacyPower(settings, out _);
    }

    /// <summary>Turns legacy auto-power off and, when the plan migrates it, switches
    /// to one-click overclocking at the planned power. Returns true when migrated
    /// or when legacy auto-power was on.</summary>
    internal static bool MigrateLegacyPower(Settings settings,
                                            out int? migratedPercent)
    {
        // The plan is built before NetbarAutoPower is switched off, since it reads the old value.
        var plan = NetbarOcLink.PlanLegacyPowerMigration(
            settings.SingleBackgroundSilent, settings.NetbarAutoPower,
            settings.NetbarAutoPowerPercent, settings.OverclockEnabled);
        var hadLegacy = settings.NetbarAutoPower;
        // Legacy auto-power is switched off even when the plan does not migrate.
        settings.NetbarAutoPower = false;
        migratedPercent = null;
        if (!plan.Migrate)
        {
            return hadLegacy;
        }
        migratedPercent = plan.PowerPercent;
        settings.OverclockEnabled = true;
        if (settings.SmartOc is not null)
        {
            settings.SmartOc.Enabled = false;
        }
        settings.ManualPowerMode = "oneclick";
        // The preset stores the percent as invariant text, e.g. 80 becomes "80".
        settings.GpuTuningPreset = plan.PowerPercent.ToString(
            CultureInfo.InvariantCulture);
        foreach (var tuning in settings.GpuTuning ?? [])
        {
            tuning.TargetPercent = plan.PowerPercent;
        }
        return true;
    }

    internal static void ClearAutoResolvedKernelPins(
        Dictionary<string, string> pins)
    {
        if (pins is null)
        {
            return;
        }
        var oldAutoUpdates = new Dictionary<string, string[]>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["srbminer"] = new[] { "3.6.5", "3.6.6", "3.6.7",
                                   "3.6.8", "3.7.0", "3.7.1" },
            ["peakminer"] = new[] { "2.16.0", "2.16.1", "2.16.2",
                                    "2.16.4", "2.17.3", "2.17.4",
                                    "2.17.6" }
        };
        // Keys are copied first so entries can be rewritten inside the loop.
        foreach (var miner in pins.Keys.ToList())
        {
            var pin = (pins[miner] ?? "").Trim();
            // A pin is cleared only if, trimmed, it equals one of that miner's listed versions
            // ignoring case: srbminer "3.7.0" becomes empty, "3.7.2" stays. The key remains with
            // an empty value, and a null pin counts as empty.
            if (pin.Length > 0
                && oldAutoUpdates.TryGetValue(miner, out var old)
                && old.Any(version => version.Equals(pin, StringComparison.OrdinalIgnoreCase)))
            {
                pins[miner] = "";
            }
        }
    }
}
