/*
 * Tracks which GPU fans this program has taken over and hands them back, and maps a pool family to
 * a profile from a JSON table. OwnedFanControls checks that the ownership record is loaded,
 * resolves each card to a single bus and UUID, and then calls the caller's write delegates. Manual
 * writes open ownership of a card through a callback given to the writer. Restores mark a target
 * complete only after the return to automatic control is confirmed, and they collect per-bus
 * failure reasons. PoolCatalog reads the pool table on each call and falls back to the given
 * family when the table is missing or cannot be parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace LanviTia
{
    internal sealed class OwnedFanControls
    {
        private readonly HardwareOwnershipTargets _owned;

        public OwnedFanControls(HardwareOwnershipJournal? journal = null)
        {
            _owned = new HardwareOwnershipTargets(journal);
        }

        internal bool HasTargets => _owned.HasTargets;
        internal string? LastFailure => _owned.LastFailure;
        /// <summary>
        /// Cleared at the start of each Restore, so it only describes the most recent restore;
        /// RestoreFailures hands out an array copy of it.
        /// </summary>
        private readonly List<(int? Bus, string Detail)> _restoreFailures = new();
        internal IReadOnlyList<(int? Bus, string Detail)> RestoreFailures => _restoreFailures.ToArray();

        internal bool ApplyManual(IReadOnlyList<LocalGpu> cards, int? bus, int percent, Func<int, int, Func<bool>, bool> write, Func<bool> current)
        {
            if (!_owned.Loaded) return false;
            // Visits each distinct bus once, or only the requested bus when one is given, and runs
            // the writer for it.
            return FanApplyExecution.All(cards.Select(card => card.Bus).Distinct()
                .Where(candidate => !bus.HasValue || candidate == bus.Value), candidate =>
            {
                // Checked again before every card, so once current() turns false no further cards
                // are written.
                if (!current()) return false;
                LocalGpu? card = Resolve(cards, candidate);
                // The writer receives a callback that opens ownership for this card's UUID, and
                // the writer decides when to call it; an unresolvable bus fails that card.
                return card != null && write(candidate, percent, () => _owned.TryBeginWrite(card.Uuid, candidate, current));
            });
        }

        internal bool Restore(IReadOnlyList<LocalGpu> cards, int? bus, Func<int, Func<bool>, bool> write, Func<bool> current)
        {
            _restoreFailures.Clear();
            if (!_owned.Loaded) return false;
            bool RestoreOwned(string uuid)
            {
                LocalGpu? card = ResolveByUuid(cards, uuid);
                if (card == null) _restoreFailures.Add((_owned.RecordedBusOf(uuid), "fan_target_unresolved"));
                return card != null && RestoreTarget(card, write, current);
            }
            // With a bus: an owned card there is restored, and otherwise the call succeeds unless
            // an owned UUID recorded at that bus no longer resolves. For example, if bus 3 is
            // requested, the card there is not owned, and owned UUID X was recorded at bus 3 but
            // is absent from cards, the result is false.
            if (bus.HasValue)
            {
                int requestedBus = bus.Value;
                LocalGpu? card = Resolve(cards, requestedBus);
                if (card == null) return false;
                if (_owned.Contains(card.Uuid)) return RestoreTarget(card, write, current);
                return !_owned.SnapshotUuids().Any(uuid =>
                    _owned.RecordedBusOf(uuid) == requestedBus && ResolveByUuid(cards, uuid) == null);
            }
            var targetUuids = _owned.SnapshotUuids();
            // An empty target set counts as a successful restore.
            return targetUuids.Length == 0 || FanApplyExecution.All(targetUuids, RestoreOwned);
        }

        /// <summary>Hands every owned fan back to the driver (automatic).</summary>
        internal bool ReleaseAll() =>
            Restore(GpuService.Query().Select(row => new LocalGpu(row.uuid, row.bus, row.name, "")).ToList(),
                null, (bus, current) => NvapiFanControl.TrySetAutoForBus(bus, current), () => true);

        private static LocalGpu? ResolveByUuid(IReadOnlyList<LocalGpu> cards, string uuid)
        {
            LocalGpu? match = cards.FirstOrDefault(candidate =>
                string.Equals(candidate.Uuid, uuid, StringComparison.OrdinalIgnoreCase));
            // Re-resolves by bus so that the bus and UUID uniqueness checks also apply to lookups
            // by UUID.
            return match == null ? null : Resolve(cards, match.Bus);
        }
        private bool RestoreTarget(LocalGpu card, Func<int, Func<bool>, bool> write, Func<bool> current)
        {
            if (!current()) return false;
            // Complete is reached only after the write reports success, so a fan that was not
            // confirmed stays owned.
            if (!write(card.Bus, current)) { _restoreFailures.Add((card.Bus, "fan_auto_not_confirmed")); return false; }
            return _owned.Complete(card.Uuid);
        }

        private static LocalGpu? Resolve(IReadOnlyList<LocalGpu> cards, int bus)
        {
            if (bus is < 0 or > 255) return null;
            var matches = cards.Where(card => card.Bus == bus).Take(2).ToArray();
            // A card resolves only if it is the single card on a bus in 0..255 and has a non-blank
            // UUID of at most 128 characters. That UUID must also be unique in the list, ignoring
            // case; two cards on one bus give null.
            if (matches.Length != 1 || string.IsNullOrWhiteSpace(matches[0].Uuid)
                || matches[0].Uuid.Length > 128) return null;
            LocalGpu match = matches[0];
            return cards.Count(card => string.Equals(card.Uuid, match.Uuid, StringComparison.OrdinalIgnoreCase)) == 1
                ? match : null;
        }
    }
    public sealed class PoolCatalog
    {
        private readonly string _path;
        public PoolCatalog(string root) { _path = ToolEnv.ResolveToolPath(root, "obvitor_pools.json"); }

        public (string profile, string family) Resolve(string family)
        {
            try
            {
                string text = PoolTableSource.ResolveTextFromBundled(_path);
                // Order of choice: the first profile with a non-empty miner whose pool_family
                // matches, ignoring case; then the default profile's own family; then the default
                // name with the requested family, where the name may be empty. A parse error
                // returns (family, family).
                if (string.IsNullOrWhiteSpace(text)) return (family, family);
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                string defaultProfile = root.TryGetProperty("default_profile", out var d) ? d.GetString() ?? "" : "";
                if (root.TryGetProperty("profiles", out var profiles) && profiles.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in profiles.EnumerateObject())
                    {
                        var v = p.Value;
                        string fam = v.TryGetProperty("pool_family", out var f) ? f.GetString() ?? "" : "";
                        string miner = v.TryGetProperty("miner", out var m) ? m.GetString() ?? "" : "";
                        if (string.IsNullOrEmpty(miner)) continue;
                        if (fam.Equals(family, StringComparison.OrdinalIgnoreCase))
                            return (p.Name, fam);
                    }
                    if (!string.IsNullOrEmpty(defaultProfile)
                        && profiles.TryGetProperty(defaultProfile, out var dp)
                        && dp.TryGetProperty("pool_family", out var fam2))
                        return (defaultProfile, fam2.GetString() ?? family);
                }
                return (defaultProfile, family);
            }
            catch { return (family, family); }
        }
    }
}
