using Torvovo.ControlProtocol;

namespace LanviTia;

/// <summary>
/// Restores stock GPU clock defaults for retained OC ownership records even when
/// no worker request is visible after a worker failure/restart. The inventory is
/// always fresh, both clock domains are attempted independently, and intent is
/// removed only after the driver has accepted the default reset and it was saved.
/// </summary>
public sealed class OcClockDefaultRecoveryService {
    private readonly Func<Settings> _readSettings;
    private readonly Func<Task<GpuRecoveryInventory>> _readInventory;
    private readonly Func<string, bool, int, string> _write;
    private readonly Func<bool> _persist;
    private readonly Action<OcRecoveryFault>? _report;
    private readonly Func<int, Task<string?>>? _readRecordedPowerUuid;
    /// <summary>
    /// The key is UUID plus domain. The value is inventory identity, a newline, then the driver's
    /// answer.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _unsupported =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Generic.HashSet<string> _reported = new(StringComparer.Ordinal);

    public OcClockDefaultRecoveryService(
        Func<Settings> readSettings,
        Func<Task<GpuRecoveryInventory>> readInventory,
        Func<string, bool, int, string> write,
        Func<bool> persist,
        Action<OcRecoveryFault>? report = null,
        Func<int, Task<string?>>? readRecordedPowerUuid = null) {
        _readSettings = readSettings;
        _readInventory = readInventory;
        _write = write;
        _persist = persist;
        _report = report;
        _readRecordedPowerUuid = readRecordedPowerUuid;
    }

    /// <summary>
    /// Worker restart may replace the OverClock driver. Forget only same-session
    /// unsupported answers; retain all persisted ownership for the next pass.
    /// </summary>
    public void RetryDeferred() => _unsupported.Clear();

    public async Task<OcClockDefaultRecoveryResult> RestoreAsync(Func<bool> current) {
        var errors = new System.Collections.Generic.List<(int Bus, string Detail)>();
        var changed = false;
        var newError = false;
        string? saveError = null;
        // Success means no errors and no cancellation. Skipped buses count as errors.
        OcClockDefaultRecoveryResult Result(bool cancelled = false) =>
            new(errors.Count == 0 && !cancelled, cancelled, changed, newError, errors);
        void Attention(int bus, string code, string detail, string? privateDetail = null) {
            errors.Add((bus, detail));
            var key = bus + ":" + code + ":" + detail;
            // The error is always added to this pass's result, but a fault is reported once per
            // bus, code and detail for the life of the service. RetryDeferred does not clear this
            // set.
            if (!_reported.Add(key + ":" + privateDetail)) return;
            newError = true;
            try {
                _report?.Invoke(new OcRecoveryFault("clock-defaults", code, bus,
                    LogSanitizer.Redact(privateDetail ?? detail)));
            } catch {
                // Diagnostics must not change hardware recovery outcomes.
            }
        }
        if (!current()) return Result(cancelled: true);
        var settings = _readSettings();
        var locked = settings.GpuOcLockedBuses ??= new System.Collections.Generic.List<int>();
        var owners = settings.GpuOcLockOwners ??= new System.Collections.Generic.List<GpuOcSetting>();
        // Duplicate bus entries are processed once.
        var managedBuses = locked.Distinct().ToArray();
        if (managedBuses.Length == 0) return Result();
        var inventory = await _readInventory();
        if (!current()) return Result(cancelled: true);
        // A new or replaced GPU must not inherit an old unsupported answer.
        var inventoryIdentity = string.Join("|", inventory.Cards
            .OrderBy(c => c.Uuid).Select(c => c.Uuid + ":" + c.Bus));
        bool WriteRecord(int bus) {
            saveError = null;
            try { return _persist(); }
            catch (Exception ex) {
                saveError = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }
        // Inventory successfully read; an earlier sticky save timeout must not
        // suppress sibling/standby default recovery forever. Only this pass's
        // record-write result controls whether each record may be cleared.
        saveError = null;
        // A bus appears at most once after the worker owner rewrite. Clear duplicated
        // legacy/current bookkeeping so one record restores both retained clocks once.
        foreach (var bus in managedBuses) {
            if (!current()) return Result(cancelled: true);
            var owned = owners.Where(g => g.Bus == bus).ToArray();
            var retained = (settings.GpuOcKnownGood ?? new()).Concat(settings.GpuOcTrial?.Pending ?? new())
                .Concat(settings.GpuOcWatch?.Trial.Pending ?? new())
                .Where(g => g.Bus == bus && g.AnyLockSet).ToArray();
            // Owner rows that carry a UUID win. Otherwise the known-good or trial rows that still
            // hold a lock are used, and only then UUID-less owner rows.
            var records = owned.Any(g => !string.IsNullOrWhiteSpace(g.Uuid)) ? owned
                : retained.Length != 0 ? retained : owned;
            var recordedUuids = records.Select(g => g.Uuid)
                .Where(uuid => !string.IsNullOrWhiteSpace(uuid)).ToList();
            var journal = settings.CloudOcRecovery;
            var recordedTargetUuid = journal is not null && journal.RecoveryKind != CloudOcRecoveryKind.PowerFanOnly
                && (journal.Targets?.Any(g => g != null && g.Bus == bus
                    && (g.CoreLock > 0 || g.MemLock > 0)) ?? false)
                    ? journal.TargetUuids?.GetValueOrDefault(bus)
                    : null;
            if (!string.IsNullOrWhiteSpace(recordedTargetUuid))
                recordedUuids.Add(recordedTargetUuid);
            // UUIDs that disagree between owner rows, retained rows and the journal mean the
            // target is uncertain. Nothing is written and the bus stays locked.
            if (recordedUuids.Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) {
                Attention(bus, "clock_recovery_record_conflict",
                    "显卡恢复记录对应多个目标，尚未更改频率；挖矿可以继续。");
                continue;
            }
            var fromJournal = false;
            // The journal is used only when no other record exists and it describes a clock
            // recovery. Take(2) is enough to tell one target from many.
            if (records.Length == 0 && journal?.RecoveryKind == CloudOcRecoveryKind.Clocks) {
                var targets = journal.Targets
                    .Where(g => g.Bus == bus && (g.CoreLock > 0 || g.MemLock > 0)).Take(2).ToArray();
                if (targets.Length > 1) {
                    Attention(bus, "clock_recovery_target_ambiguous",
                        "显卡恢复记录对应多个目标，尚未更改频率；挖矿可以继续。");
                    continue;
                }
                if (targets.Length == 1) {
                    var recordedUuid = journal.TargetUuids?.GetValueOrDefault(bus);
                    // The power-step UUID is consulted only when the journal lacks one and power
                    // was attempted on this bus.
                    if (string.IsNullOrWhiteSpace(recordedUuid)
                        && journal.PowerAttemptedBuses.Contains(bus) && _readRecordedPowerUuid is not null)
                        recordedUuid = await _readRecordedPowerUuid(bus);
                    // The read is async; do not persist a recovered UUID or record
                    // stale mutation ownership after the controlling Torvovo has exited.
                    if (!current()) return Result(cancelled: true);
                    records = new[] {
                        new GpuOcSetting {
                            Bus = bus,
                            Name = targets[0].Name,
                            Uuid = recordedUuid ?? "",
                            CoreLockSet = targets[0].CoreLock > 0,
                            MemLockSet = targets[0].MemLock > 0
                        }
                    };
                    fromJournal = true;
                }
            }
            var identified = records.Where(g => !string.IsNullOrWhiteSpace(g.Uuid)).ToArray();
            var legacyVersion = identified.Length == 0;
            // Without any UUID the card can only be matched by bus, which needs the full
            // inventory.
            if (legacyVersion && !inventory.Complete) {
                Attention(bus, "clock_recovery_inventory_unavailable",
                    "读取显卡列表失败，恢复记录已保留；挖矿可以继续。", inventory.Error);
                continue;
            }
            // With no records at all, a bus-only row is resolved instead, so a locked bus still
            // gets a target.
            var resolved = (records.Length == 0 ? new[] { new GpuOcSetting { Bus = bus } } : records)
                .Select(g => OcOffsetOwnership.ResolvePhysicalCard(g, inventory.Cards, legacyVersion && inventory.Complete))
                .ToArray();
            // Every record must resolve, and all to one physical card. Duplicate UUIDs or a shared
            // bus are reported as ambiguous rather than unavailable.
            if (resolved.Any(c => c is null)
                || resolved.Select(c => c.Uuid).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1) {
                var identityUnknown = records.Any(g => !string.IsNullOrWhiteSpace(g.Uuid)
                        && inventory.Cards.Count(card => string.Equals(card.Uuid, g.Uuid, StringComparison.OrdinalIgnoreCase)) > 1)
                    || (legacyVersion && inventory.Cards.Count(card => card.Bus == bus) > 1);
                Attention(bus, identityUnknown ? "clock_recovery_target_ambiguous" : "clock_recovery_target_unavailable",
                    "无法定位需要恢复的显卡，恢复记录已保留；挖矿可以继续。");
                continue;
            }
            LocalGpu target = resolved[0]!;
            // Writers never emit an empty UUID. Never guess an adapter from an
            // un-recorded bus; malformed bookkeeping stays pending until its writer exits.
            if (!GpuService.IsPhysicalGpuUuid(target.Uuid)) {
                Attention(bus, "clock_recovery_target_unavailable", "无法定位需要恢复的显卡，恢复记录已保留；挖矿可以继续。");
                continue;
            }
            // Restore only the exact roles Torvovo retained for this GPU. Carry
            // that role intent to the new target identity until every retained
            // lock is attempted and acknowledged. (Reconstruction from current
            // inventory may attribute only a complete, unique, physical GPU
            // move; an unreadable/ambiguous missing target keeps this record.)
            var retainedTemplate = owned.FirstOrDefault()?.Clone() ?? new GpuOcSetting { Bus = bus };
            var remaining = retainedTemplate;
            remaining.Uuid = target.Uuid;
            remaining.Name = target.Name;
            // Retained rows without an owner give no per-domain intent, so both domains are reset.
            if (owned.Length == 0 && !fromJournal) { remaining.CoreLockSet = true; remaining.MemLockSet = true; }
            else if (fromJournal) {
                remaining.CoreLockSet = records.Any(g => g.CoreLockSet);
                remaining.MemLockSet = records.Any(g => g.MemLockSet);
            }
            else {
                remaining.CoreLockSet = owned.Any(g => g.CoreLockSet);
                remaining.MemLockSet = owned.Any(g => g.MemLockSet);
            }
            // A resolved row without lock intent has no sticky driver state.
            // Drain it rather than retaining a zero-intent identity forever.
            if (!remaining.AnyLockSet) { remaining.CoreLockSet = true; remaining.MemLockSet = true; }
            // Lock values are zeroed, so the row now asks only for defaults.
            remaining.CoreLockMHz = remaining.MemLockMHz = 0;
            // The ownership row is rewritten to the resolved card and saved before any driver
            // call. After a crash mid-reset, the next pass then finds the new identity, not the
            // pre-move bus.
            owners.RemoveAll(g => g.Bus == bus);
            owners.Add(remaining);
            if (!WriteRecord(bus)) {
                // Rolls back the in-memory rewrite so settings match what is on disk. No driver
                // write has happened yet.
                owners.Remove(remaining); owners.AddRange(owned);
                Attention(bus, "clock_recovery_journal_write_failed",
                    "恢复记录暂未保存，尚未确认恢复完成；挖矿可以继续。", saveError);
                continue;
            }
            // Set once the ownership rewrite is saved, even if both driver writes later fail.
            changed = true;
            bool? committedResetCore = null;
            foreach (var core in new[] { true, false }) {
                if (!current()) return Result(cancelled: true);
                if (core ? !remaining.CoreLockSet : !remaining.MemLockSet) continue;
                var unsupportedKey = target.Uuid + ":" + (core ? "core" : "memory");
                string? error;
                // A remembered "unsupported" answer is reused only while the card set is the same.
                // For example, with identity "A:1|B:2" the cache holds "A:1|B:2\nnot supported",
                // and slicing past the separator gives back "not supported". Any change to a UUID
                // or bus misses the cache.
                if (_unsupported.TryGetValue(unsupportedKey, out var rememberedAnswer)
                    && rememberedAnswer.StartsWith(inventoryIdentity + "\n", StringComparison.Ordinal)) {
                    error = rememberedAnswer[(inventoryIdentity.Length + 1)..];
                } else {
                    // The write runs on a pool thread and checks current() again just before
                    // calling the driver. A value of 0 requests the default for that domain. Any
                    // exception becomes an error string, so one domain's failure never skips the
                    // other domain.
                    try { error = await Task.Run(() => current() ? _write(target.Uuid, core, 0) : "cancelled"); }
                    catch (Exception writeEx) { error = writeEx.GetType().Name + ": " + writeEx.Message; }
                    // Only unsupported answers are cached. Other rejections are retried on every
                    // pass. This uses the same substring test as IsUnsupported.
                    if (error is not null && (error.Contains("not supported", StringComparison.OrdinalIgnoreCase)
                        || error.Contains("unsupported", StringComparison.OrdinalIgnoreCase))) {
                        _unsupported[unsupportedKey] = inventoryIdentity + "\n" + error;
                    }
                }
                if (!current()) return Result(cancelled: true);
                if (error is not null) {
                    var driverUnsupported = OcClockDefaultRecoveryService.IsUnsupported(error);
                    Attention(bus,
                        driverUnsupported ? "clock_default_driver_unsupported" : "clock_default_driver_rejected",
                        (core ? "core: " : "memory: ") + OcClockDefaultRecoveryService.VisibleDriverError(error), error);
                    continue;
                }
                // The driver accepted this domain's default reset. Persist that
                // per-domain progress before touching the other domain; a save
                // failure keeps the lock (and the whole record) for the next pass.
                if (core) remaining.CoreLockSet = false; else remaining.MemLockSet = false;
                // When the last pending domain is reset, the per-domain save is skipped because
                // the final save below covers it. committedResetCore remembers which flag to put
                // back if that save fails.
                if (!remaining.AnyLockSet) {
                    committedResetCore = core;
                    continue;
                }
                // Keep this resolved identity for the next pass. Dropping the
                // just-reset core here would leave memory recoverable only from
                // stale pre-move bookkeeping, which is the exact lost-identity bug.
                if (!WriteRecord(bus)) {
                    // The save failed, so the lock flag is set back and this domain is retried
                    // next pass.
                    if (core) remaining.CoreLockSet = true; else remaining.MemLockSet = true;
                    Attention(bus, "clock_recovery_journal_write_failed",
                        "恢复记录暂未保存，尚未确认恢复完成；挖矿可以继续。", saveError);
                }
            }
            // Both domains are confirmed. The owner row and the locked bus are dropped together
            // and saved once.
            if (!remaining.AnyLockSet) {
                // Do not leave an empty target-identity row repeatedly applying
                // +0/+0 after both real clock domains have been confirmed.
                owners.Remove(remaining);
                locked.RemoveAll(b => b == bus);
                if (!WriteRecord(bus)) {
                    // Only the last domain's flag is put back. An earlier domain's reset was
                    // already saved by the per-domain write.
                    if (committedResetCore == true) remaining.CoreLockSet = true;
                    else if (committedResetCore == false) remaining.MemLockSet = true;
                    owners.Add(remaining);
                    if (!locked.Contains(bus)) locked.Add(bus);
                    Attention(bus, "clock_recovery_journal_write_failed",
                        "恢复记录暂未保存，尚未确认恢复完成；挖矿可以继续。", saveError);
                }
            }
        }
        return Result();
    }

    internal static bool IsUnsupported(string error) =>
        error.Contains("not supported", StringComparison.OrdinalIgnoreCase)
        || error.Contains("unsupported", StringComparison.OrdinalIgnoreCase);

    internal static string VisibleDriverError(string error) {
        // A permission message takes priority over the unsupported text.
        if (error.Contains("管理员", StringComparison.OrdinalIgnoreCase)
            || error.Contains("permission", StringComparison.OrdinalIgnoreCase))
            return "需要以管理员身份运行 Torvovo";
        return IsUnsupported(error)
            ? "驱动不支持这项频率恢复，未确认的记录已保留；挖矿可以继续。"
            : "显卡驱动未接受恢复默认，未确认的记录已保留；挖矿可以继续。";
    }
}
