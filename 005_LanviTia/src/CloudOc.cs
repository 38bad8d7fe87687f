/*
 * Describes a per-GPU overclock profile, whose Valid rejects any profile outside fixed shape and
 * range limits, and a persisted recovery record, whose RecoveryKind classifies a staged apply from
 * its phase and journal fields. The profile's JSON names are fixed by attributes. The recovery
 * record's derived members read only its own fields.
 */
using System.Text.Json.Serialization;

namespace LanviTia;

public sealed class CloudOcProfile
{
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("scope")] public string Scope { get; set; } = "";
    [JsonPropertyName("revision")] public long Revision { get; set; }
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("gpus")] public List<CloudOcGpu> Gpus { get; set; } = [];
    /// <summary>
    /// Not serialized. It joins scope and revision, so Revision 7 gives "&lt;scope&gt;:7", and two
    /// profiles match only when both parts agree exactly.
    /// </summary>
    [JsonIgnore] public string PolicyKey => Scope + ":" + Revision.ToString();

    /// <summary>
    /// A null expected key accepts any profile. Otherwise the comparison is ordinal, so a case
    /// difference in the scope counts as a mismatch.
    /// </summary>
    internal bool MatchesStartPolicy(string? expectedPolicyKey)
        => expectedPolicyKey is null ||
           string.Equals(PolicyKey, expectedPolicyKey, StringComparison.Ordinal);

    public bool Valid()
    {
        // Scope must be exactly 64 lowercase hex characters, so an uppercase digest fails. The
        // null-entry check runs before the distinct-bus check because selecting Bus from a null
        // entry would throw.
        if (Scope is not { Length: 64 } || !Scope.All(c =>
                (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) || Version != 1 ||
            Revision < 0 ||
            Gpus is null || Gpus.Count > 32 || (Enabled && Gpus.Count == 0) ||
            Gpus.Any(g => g is null) ||
            Gpus.Select(g => g.Bus).Distinct().Count() != Gpus.Count) return false;
        // Every bound is inclusive. Fan is either the literal auto or a whole number from 1 to
        // 100, so "0" or "50%" fails.
        return Gpus.All(g => g is not null && g.Bus is >= 0 and <= 65535 &&
                             !string.IsNullOrWhiteSpace(g.Name) && g.Name.Length <= 160 &&
                             g.Name.IndexOfAny(['\r', '\n', '\0']) < 0 &&
                             g.PowerPercent is >= 20 and <= 100 &&
                             (g.Fan == "auto" || (int.TryParse(g.Fan, out var fan) &&
                                                  fan is >= 1 and <= 100)) &&
                             g.CoreOffset is >= -1000 and <= 1000 &&
                             g.MemOffset is >= -3000 and <= 3000 &&
                             g.CoreLock is >= 0 and <= 5000 &&
                             g.MemLock is >= 0 and <= 30000);
    }
}

public sealed class CloudOcRecoveryState
{
    public string PolicyKey { get; set; } = "";
    public string Phase { get; set; } = "applying";
    public int StageVersion { get; set; }
    public bool ClocksStarted { get; set; }
    public bool BlockRequired { get; set; }
    public int PowerFanJournalVersion { get; set; }
    public List<int> PowerAttemptedBuses { get; set; } = [];
    public List<int> FanAttemptedBuses { get; set; } = [];
    public List<GpuOcSetting> LocalKnownGood { get; set; } = [];
    public List<GpuOcSetting> LocalPaused { get; set; } = [];
    public List<GpuCoreLockPending> LocalPending { get; set; } = [];
    public List<CloudOcGpu> Targets { get; set; } = [];
    public Dictionary<int, string> TargetUuids { get; set; } = [];

    internal CloudOcRecoveryKind RecoveryKind
    {
        get
        {
            // An inconsistent journal yields Unknown. Both versions must be 1, targets must be
            // non-empty with unique buses, and every attempted bus must also be a target bus.
            if (StageVersion != 1 || PowerFanJournalVersion != 1 ||
                PowerAttemptedBuses is null || FanAttemptedBuses is null ||
                Targets is not { Count: > 0 } || Targets.Any(t => t is null) ||
                Targets.Select(t => t.Bus).Distinct().Count() != Targets.Count ||
                PowerAttemptedBuses.Any(b => !Targets.Any(t => t.Bus == b)) ||
                FanAttemptedBuses.Any(b => !Targets.Any(t => t.Bus == b)) ||
                string.IsNullOrWhiteSpace(PolicyKey))
                return CloudOcRecoveryKind.Unknown;
            // The when guard covers both phases of its arm. So power_fan_applying with
            // ClocksStarted true falls through to Unknown, as does the initial applying phase.
            return Phase switch
            {
                "power_fan_applying" or "resetting_power_fan" when !ClocksStarted =>
                    CloudOcRecoveryKind.PowerFanOnly,
                "clock_applying" or "resetting" when ClocksStarted =>
                    CloudOcRecoveryKind.Clocks,
                "active" => ClocksStarted ? CloudOcRecoveryKind.Active :
                    CloudOcRecoveryKind.Unknown,
                _ => CloudOcRecoveryKind.Unknown
            };
        }
    }

    internal (bool Power, bool Fan) PowerFanResetFor(int bus)
    {
        // A journal of another version reports nothing to reset, and a null attempted list counts
        // as not attempted.
        if (PowerFanJournalVersion != 1) return (false, false);
        return (PowerAttemptedBuses?.Contains(bus) == true,
                FanAttemptedBuses?.Contains(bus) == true);
    }
}
