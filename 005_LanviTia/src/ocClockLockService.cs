/*
 * Applies or resets GPU core and memory clock locks for one card, found by bus number or by UUID,
 * and keeps a saved record of active locks in the settings. ApplyAsync finds the card and reads
 * its clock capabilities. For positive locks it records and persists ownership before calling the
 * driver, then sets each domain. A zero value resets a domain, and CommitDefaultDomains clears the
 * matching records. Shared state is the settings' locked-bus markers and owner records; each
 * change that fails to persist is undone in memory. The static helpers run a per-domain reset on
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace LanviTia;

public sealed class OcClockLockService
{
    /// <summary>
    /// Called on every access rather than cached, so each Locked() or Owners() call reads whatever
    /// Settings object this returns at that moment.
    /// </summary>
    private readonly Func<Settings> readSettings;
    /// <summary>
    /// Takes the bus and a flag that is true when either domain is being reset to zero, and returns
    /// capabilities keyed by bus.
    /// </summary>
    private readonly Func<int, bool, Task<IReadOnlyDictionary<int, GpuClockCaps>>> readCaps;
    private readonly Func<Task<IReadOnlyList<LocalGpu>>> readCards;
    /// <summary>
    /// Arguments are the target (UUID or index text), true for core or false for memory, and MHz.
    /// Null means success, "cancelled" passes through, and any other string is treated as driver
    /// rejection.
    /// </summary>
    private readonly Func<string, bool, int, string> setLock;
    private readonly Func<bool> persist;
    private readonly Action<OcRecoveryFault> faultObserver;

    public OcClockLockService(Func<Settings> readSettings,
        Func<int, bool, Task<IReadOnlyDictionary<int, GpuClockCaps>>> readCaps,
        Func<Task<IReadOnlyList<LocalGpu>>> readCards, Func<string, bool, int, string> setLock,
        Func<bool> persist, Action<OcRecoveryFault> faultObserver = null)
    {
        this.readSettings = readSettings;
        this.readCaps = readCaps;
        this.readCards = readCards;
        this.setLock = setLock;
        this.persist = persist;
        this.faultObserver = faultObserver;
    }

    /// <summary>
    /// Creates and stores an empty list when the setting is null, so later additions land in the
    /// settings object that persist writes.
    /// </summary>
    private List<int> Locked()
    {
        var settings = this.readSettings();
        return settings.GpuOcLockedBuses ?? (settings.GpuOcLockedBuses = new List<int>());
    }

    private List<GpuOcSetting> Owners()
    {
        var settings = this.readSettings();
        return settings.GpuOcLockOwners ?? (settings.GpuOcLockOwners = new List<GpuOcSetting>());
    }

    /// <summary>
    /// Observer exceptions are swallowed so reporting a fault can never abort a clock operation.
    /// </summary>
    private void Fault(string code, int bus, string detail = null)
    {
        try { this.faultObserver?.Invoke(new OcRecoveryFault("clocks", code, bus, detail)); }
        catch { }
    }

    /// <summary>
    /// True only when persist reports success. A false return and a thrown exception become faults
    /// with different codes.
    /// </summary>
    private bool Persist(int bus)
    {
        try
        {
            if (this.persist()) return true;
            Fault("settings_commit_failed", bus);
        }
        catch (Exception exception) { Fault("settings_commit_exception", bus,
            exception.GetType().Name + ": " + exception.Message); }
        return false;
    }

    /// <summary>
    /// The default readers query the native tools on the thread pool, and the capability reader
    /// ignores both of its arguments. Each driver result is also forwarded as a
    /// "clock_driver_output" fault with no bus and redacted output.
    /// </summary>
    public static OcClockLockService CreateNative(Func<Settings> readSettings,
        Func<bool> persist, Action<OcRecoveryFault> faultObserver = null,
        Func<int, bool, Task<IReadOnlyDictionary<int, GpuClockCaps>>> readCaps = null,
        Func<Task<IReadOnlyList<LocalGpu>>> readCards = null)
    {
        readCaps ??= async (_, _) => await Task.Run(() => GpuClockLock.Query());
        readCards ??= async () => await Task.Run(() => (IReadOnlyList<LocalGpu>)GpuService.Query()
            .Select(row => new LocalGpu(row.uuid,
                OcHelperClient.BusFromPciId(row.busId), row.name, ""))
            .ToArray());
        return new OcClockLockService(readSettings, readCaps, readCards, (gpu, core, value) =>
            GpuClockLock.Apply(gpu, core, value, result =>
            {
                try
                {
                    faultObserver?.Invoke(new OcRecoveryFault("clock-driver",
                        "clock_driver_output", null, JsonSerializer.Serialize(new
                        {
                            gpu,
                            domain = core ? "core" : "memory",
                            exitCode = result.ExitCode,
                            output = LogSanitizer.Redact(result.Output, false),
                            error = LogSanitizer.Redact(result.Error, false)
                        })));
                }
                catch { }
            }), persist, faultObserver);
    }

    /// <summary>
    /// Per domain, null leaves it alone, 0 resets it and a positive value locks it. After each
    /// await, a stale request returns "cancelled" before anything else changes.
    /// </summary>
    public async Task<OcClockLockResult> ApplyAsync(OcClockLockRequest request)
    {
        int bus = request.Bus;
        int? coreLock = request.CoreLock, memLock = request.MemLock;
        string expectedUuid = request.ExpectedUuid;
        if (coreLock == null && memLock == null) return new OcClockLockResult(null, false, false);
        if (!request.Current()) return new OcClockLockResult("cancelled", false, false);
        // Example: core 0 with memory null gives true; core 1500 with memory 0 gives false.
        var defaultsOnly = (coreLock == null || coreLock == 0) && (memLock == null || memLock == 0);
        OcClockLockResult Unavailable(string code, string error)
        {
            if (error != "cancelled") Fault(code, bus, error);
            return new OcClockLockResult(error, false, false);
        }
        IReadOnlyList<LocalGpu> resolvedCards = null;
        // With a UUID, the bus is re-derived from the live card list and exactly one match is
        // required. Take(2) is enough to detect a duplicate.
        if (!string.IsNullOrWhiteSpace(expectedUuid))
        {
            IReadOnlyList<LocalGpu> cards;
            try { cards = await this.readCards(); }
            catch (Exception exception)
            {
                Fault("physical_gpu_query_exception", bus, exception.GetType().Name + ": " + exception.Message);
                return new OcClockLockResult("读取显卡列表失败，恢复记录已保留；挖矿可以继续。", false, false);
            }
            if (!request.Current()) return new OcClockLockResult("cancelled", false, false);
            var matches = cards.Where(card => string.Equals(card.Uuid, expectedUuid, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            if (matches.Length != 1) return Unavailable("physical_gpu_missing_or_ambiguous", "无法定位需要恢复的显卡，恢复记录已保留；挖矿可以继续。");
            bus = matches[0].Bus;
            resolvedCards = cards;
        }
        GpuClockCaps caps = null;
        try
        {
            // Capabilities are skipped only when resetting a UUID-identified card, because Apply
            // then targets the UUID instead of caps.Index.
            if (!defaultsOnly || string.IsNullOrWhiteSpace(expectedUuid))
            {
                var capabilities = await this.readCaps(bus, coreLock == 0 || memLock == 0);
                if (!request.Current()) return new OcClockLockResult("cancelled", false, false);
                if (!capabilities.TryGetValue(bus, out caps)) return Unavailable("clock_target_unavailable", "nvidia-smi 里找不到这张卡");
            }
        }
        catch (Exception exception) { Fault("clock_capability_query_failed", bus,
            exception.GetType().Name + ": " + exception.Message); return new OcClockLockResult("nvidia-smi 里找不到这张卡", false, false); }
        if (!request.Current()) return new OcClockLockResult("cancelled", false, false);
        // When expectedUuid is blank the capability step always ran, so caps is set here.
        // Defaults-only failures show driver detail through VisibleDriverError; other failures get
        // a generic message.
        string Apply(bool core, int mhz)
        {
            if (!request.Current()) return "cancelled";
            try
            {
                var output = this.setLock(expectedUuid is { Length: > 0 } ? expectedUuid : caps.Index.ToString(System.Globalization.CultureInfo.InvariantCulture), core, mhz);
                if (output == null || output == "cancelled") return output;
                Fault("clock_driver_rejected", bus, LogSanitizer.Redact(output, false));
                return defaultsOnly ? OcClockDefaultRecoveryService.VisibleDriverError(output) : "显卡驱动未接受频率设置，详情已记录；挖矿可以继续。";
            }
            catch (Exception exception) { Fault("clock_driver_exception", bus, exception.GetType().Name + ": " + exception.Message); return defaultsOnly ? OcClockDefaultRecoveryService.VisibleDriverError(exception.Message) : "显卡驱动未接受频率设置，详情已记录；挖矿可以继续。"; }
        }
        // A positive lock needs a unique card at the bus whose UUID matches any expected one. Its
        // owner record is saved before the hardware is touched.
        if (coreLock is > 0 || memLock is > 0)
        {
            IReadOnlyList<LocalGpu> cards;
            try { cards = await this.readCards(); }
            catch (Exception exception) { Fault("physical_gpu_query_exception", bus, exception.GetType().Name + ": " + exception.Message); throw; }
            if (!request.Current()) return new OcClockLockResult("cancelled", false, false);
            var capturedCards = cards.Where(card => card.Bus == bus).Take(2).ToArray();
            if (capturedCards.Length != 1 || (expectedUuid != null && !string.Equals(expectedUuid, capturedCards[0].Uuid, StringComparison.OrdinalIgnoreCase))) return Unavailable("physical_gpu_missing_or_ambiguous", "未能核对显卡身份，频率设置未更改。");
            var capturedCard = capturedCards[0];
            // Records matching either this bus or the expected UUID. If they name two different
            // UUIDs, the target is ambiguous and nothing changes.
            var previous = Owners().Where(owner => owner.Bus == bus
                || (expectedUuid != null && string.Equals(owner.Uuid, expectedUuid, StringComparison.OrdinalIgnoreCase))).ToArray();
            if (previous.Select(owner => owner.Uuid).Where(uuid => !string.IsNullOrWhiteSpace(uuid))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).Count() > 1)
            {
                return Unavailable("physical_gpu_owner_conflict",
                    "显卡恢复记录对应多个目标，尚未更改频率；挖矿可以继续。");
            }
            if (previous.Any(owner => !OcOffsetOwnership.MatchesPhysicalCard(owner, cards)))
                return Unavailable("physical_gpu_owner_mismatch", "未能核对显卡身份，频率设置未更改。");
            // Cloning the first previous record keeps its other fields. Only positive domains are
            // set, so an existing lock in the other domain survives. Identity always comes from
            // the captured card.
            var retained = previous.FirstOrDefault()?.Clone() ?? new GpuOcSetting { Bus = bus, Name = capturedCard.Name, Uuid = capturedCard.Uuid };
            retained.Bus = bus; retained.Name = capturedCard.Name; retained.Uuid = capturedCard.Uuid;
            if (coreLock is > 0) { retained.CoreLockSet = true; retained.CoreLockMHz = coreLock.Value; }
            if (memLock is > 0) { retained.MemLockSet = true; retained.MemLockMHz = memLock.Value; }
            // Snapshot taken for rollback if persisting fails.
            var previousMarkers = Locked().ToArray();
            if (!Locked().Contains(bus)) Locked().Add(bus);
            Owners().RemoveAll(existing => previous.Contains(existing));
            Owners().Add(retained);
            // A record that moved from another bus drops that bus's marker once no owner remains
            // there. Example: a record at bus 3 for the UUID now on bus 5 removes marker 3 and
            // adds marker 5.
            foreach (var retiredBus in previous.Select(old => old.Bus).Distinct().Where(oldBus => oldBus != bus))
            {
                if (!Owners().Any(owner => owner.Bus == retiredBus))
                    Locked().RemoveAll(oldBus => oldBus == retiredBus);
            }
            // On failure the markers and owners are restored and no driver call is made.
            if (!Persist(bus))
            {
                Locked().Clear(); Locked().AddRange(previousMarkers); Owners().Remove(retained);
                Owners().AddRange(previous);
                return new OcClockLockResult("save_pending", false, false);
            }
            // From here on, Apply targets this UUID and CommitDefaultDomains matches owners by it.
            expectedUuid = capturedCard.Uuid;
        }
        // Both domains are attempted even if the first fails. Only the domains that succeeded are
        // cleared from the records, and errors are joined with "; ".
        if (coreLock == 0 && memLock == 0)
        {
            var coreError = await Task.Run(() => Apply(true, 0));
            var memError = await Task.Run(() => Apply(false, 0));
            if (!request.Current()) return new OcClockLockResult("cancelled", false, false);
            var errors = new List<string>();
            if (coreError != null) errors.Add(coreError);
            if (memError != null) errors.Add(memError);
            if (coreError == null || memError == null)
            {
                var ownershipError = CommitDefaultDomains(bus, expectedUuid, coreError == null,
                    memError == null, resolvedCards);
                if (ownershipError != null) errors.Add(ownershipError);
            }
            var result = errors.Count == 0 ? null : string.Join("; ", errors);
            if (result != null && result != "cancelled") Fault("clock_defaults_failed", bus, result);
            return new OcClockLockResult(result, result == null, false);
        }
        // Memory is skipped once core fails. The third result flag is true when a positive lock
        // was requested, and so already recorded, but the driver failed.
        string error = null;
        if (coreLock != null) error = await Task.Run(() => Apply(true, coreLock.Value));
        if (error == null && memLock != null) error = await Task.Run(() => Apply(false, memLock.Value));
        if (!request.Current()) return new OcClockLockResult("cancelled", false, false);
        if (error != null) return new OcClockLockResult(error, false, (coreLock is > 0) || (memLock is > 0));
        var lockedBuses = Locked();
        if ((coreLock is > 0 || memLock is > 0) && !lockedBuses.Contains(bus))
            lockedBuses.Add(bus);
        // A domain reset to zero alongside a lock or no-op clears just that domain's ownership. A
        // save failure still reports the driver change as applied.
        if (coreLock == 0 || memLock == 0)
        {
            var commitError = CommitDefaultDomains(bus, expectedUuid, coreLock == 0,
                memLock == 0, resolvedCards);
            if (commitError != null) return new OcClockLockResult(commitError, true, false);
        }
        return new OcClockLockResult(null, true, false);
    }

    private string CommitDefaultDomains(int bus, string uuid, bool core, bool memory,
        IReadOnlyList<LocalGpu> cards)
    {
        // Match only the actual owner so that another saved record cannot
        // take over this card's recovery obligation.
        var previous = Owners().Where(owner => !string.IsNullOrWhiteSpace(uuid)
            ? string.Equals(owner.Uuid, uuid, StringComparison.OrdinalIgnoreCase)
            : owner.Bus == bus).ToArray();
        // Owners are edited in place below, so these clones are what rollback restores.
        var previousOwners = previous.Select(owner => owner.Clone()).ToArray();
        var previousMarkers = Locked().ToArray();
        foreach (var owner in previous)
        {
            if (core) owner.CoreLockSet = false;
            if (memory) owner.MemLockSet = false;
            if (!owner.AnyLockSet) Owners().Remove(owner);
        }
        // A marker is dropped only for a bus left with no owner record.
        foreach (var oldBus in previous.Select(owner => owner.Bus).Distinct())
        {
            if (!Owners().Any(owner => owner.Bus == oldBus))
                Locked().RemoveAll(marker => marker == oldBus);
        }
        // With no owner record, a full reset removes the bus marker only when no card list was
        // given or exactly one card sits at that bus.
        if (previous.Length == 0 && core && memory && (cards == null ||
            cards.Count(card => card.Bus == bus) == 1))
            Locked().RemoveAll(marker => marker == bus);
        // Skips persisting when nothing changed. Markers removed above still force a save.
        if (previous.Length == 0 && previousMarkers.SequenceEqual(Locked())) return null;
        if (Persist(bus)) return null;
        // The edited live records are replaced by the clones and the markers restored, leaving
        // memory as it was before this call.
        Owners().RemoveAll(owner => previous.Contains(owner));
        Owners().AddRange(previousOwners);
        Locked().Clear(); Locked().AddRange(previousMarkers);
        return "save_pending";
    }

    /// <summary>
    /// Drops owner records for the bus, persists, and puts them back if saving fails. Locked-bus
    /// markers are not touched.
    /// </summary>
    private bool PersistWithoutOwners(int bus)
    {
        var previousOwners = Owners().Where(owner => owner.Bus == bus).ToArray();
        Owners().RemoveAll(owner => owner.Bus == bus);
        if (Persist(bus)) return true;
        Owners().AddRange(previousOwners);
        return false;
    }

    /// <summary>
    /// Runs steps in order and collects non-null errors. A throwing step adds the generic driver
    /// message and the loop continues.
    /// </summary>
    public static async Task<List<string>> ResetDimensionsAsync(
        IEnumerable<Func<Task<string>>> steps)
    {
        var errors = new List<string>();
        foreach (var step in steps)
        {
            try
            {
                var error = await step();
                if (error != null) errors.Add(error);
            }
            catch { errors.Add("显卡驱动未接受频率设置，详情已记录；挖矿可以继续。"); }
        }
        return errors;
    }

    /// <summary>
    /// Resets core then memory, each checked against current() first. The marker is removed only
    /// after both succeed. If the bus had no marker, it returns null without persisting; if saving
    /// fails, the marker is re-added at the end and "save_pending" is returned.
    /// </summary>
    public static async Task<string> ResetBothAsync(int bus, List<int> lockedBuses,
        Func<bool> current, Func<bool, Task<string>> reset, Func<bool> persist)
    {
        var errors = await ResetDimensionsAsync(new Func<Task<string>>[]
        {
            () => current() ? reset(true) : Task.FromResult<string>("cancelled"),
            () => current() ? reset(false) : Task.FromResult<string>("cancelled")
        });
        if (!current()) return "cancelled";
        if (errors.Count != 0) return string.Join("; ", errors);
        if (!lockedBuses.Remove(bus)) return null;
        if (persist()) return null;
        lockedBuses.Add(bus);
        return "save_pending";
    }
}
