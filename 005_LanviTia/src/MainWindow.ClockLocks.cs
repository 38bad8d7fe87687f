/*
 * Applies, records and releases GPU core and memory clock locks per PCI bus. The hardware calls go
 * through GpuClockLock on background tasks. The in-memory ownership lists (OcLockedBuses,
 * OcLockOwners) are kept in step with persisted state, and are put back whenever PersistOcState
 * fails. ApplyOcLocksForMiningAsync merges known-good and pending trial settings through
 * EffectiveOcLocks, applies each lock under _ocGate, logs the results, starts a memory-clock watch
 * timer and schedules power limits 30 seconds later. ReleaseOcLocksAsync resets each locked bus
 * whose owner identity matches a physical card; when no owner is recorded, it takes the identity
 * from settings or from a cloud recovery journal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Interop;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace LanviTia;

public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    // 应用锁频。返回 null=成功。
    private async Task<string?> ApplyClockLocksAsync(
        int bus, int? coreLock, int? memLock, Func<bool>? shouldContinue = null, string? expectedUuid = null)
    {
        Func<bool>? caller = shouldContinue;
        // The caller's predicate is wrapped so that HardwareRecoveryIdentityPending cancels the
        // operation whatever the caller passed; from here on shouldContinue is never null.
        shouldContinue = () => !HardwareRecoveryIdentityPending && (caller is null || caller());
        // When neither dimension is requested there is nothing to change, and null reports
        // success.
        if (!coreLock.HasValue && !memLock.HasValue) return null;
        var caps = _ocClockCaps;
        // A value of 0 means reset to default, and then the caps are queried fresh instead of read
        // from the cache; an exception from the query is reported as the card not being found.
        if (coreLock == 0 || memLock == 0)
        {
            try { caps = await Task.Run(GpuClockLock.Query).ConfigureAwait(true); }
            catch { return "nvidia-smi 里找不到这张卡"; }
        }
        else
        {
            // For lock requests the cached caps are reused, and they are refreshed once only when
            // this bus is missing from the cache.
            if (!_ocClockCaps.ContainsKey(bus)) await RefreshOcClockCapsAsync().ConfigureAwait(true);
            caps = _ocClockCaps;
        }
        if (!caps.TryGetValue(bus, out var caps0)) return "nvidia-smi 里找不到这张卡";
        if (shouldContinue is not null && !shouldContinue()) return "cancelled";
        // Positive values are locks, so the card identity is verified and ownership is persisted
        // before any hardware call.
        if (coreLock is > 0 || memLock is > 0)
        {
            var cards = await LocalGpusAsync();
            if (!shouldContinue())
                return "cancelled";
            // Take(2) is enough to tell zero, one or several cards apart: anything but exactly one
            // match on this bus, or a UUID that differs from expectedUuid (compared
            // case-insensitively), stops the operation.
            var wanted = cards.Where(g => g.Bus == bus).Take(2).ToArray();
            if (wanted.Length != 1 || expectedUuid is not null
                && !string.Equals(expectedUuid, wanted[0].Uuid, StringComparison.OrdinalIgnoreCase))
            {
                return "未能核对显卡身份，频率设置未更改。";
            }
            var owners = OcLockOwners().Where(g => g.Bus == bus).ToArray();
            // Every owner already recorded for this bus must still match a physical card;
            // otherwise nothing is changed.
            if (owners.Any(g => !OcOffsetOwnership.MatchesPhysicalCard(g, cards)))
            {
                return "未能核对显卡身份，频率设置未更改。";
            }
            // The stored owner is cloned so it stays untouched until it is replaced; when there is
            // none, a new record is built from the local card.
            var knownForCard = owners.FirstOrDefault()?.Clone();
            knownForCard ??= new GpuOcSetting { Bus = bus, Name = wanted[0].Name, Uuid = wanted[0].Uuid };
            var updated = knownForCard;
            if (coreLock is > 0) { updated.CoreLockSet = true; updated.CoreLockMHz = coreLock.Value; }
            if (memLock is > 0) { updated.MemLockSet = true; updated.MemLockMHz = memLock.Value; }
            var wasLocked = OcLockedBuses().Contains(bus);
            if (!wasLocked) OcLockedBuses().Add(bus);
            OcLockOwners().RemoveAll(g => g.Bus == bus);
            OcLockOwners().Add(updated);
            // If saving fails, the bus and owner lists go back to their earlier contents and
            // "save_pending" is returned before the hardware is touched.
            if (!PersistOcState(checkCloudRecovery: false))
            {
                if (!wasLocked) OcLockedBuses().Remove(bus);
                OcLockOwners().Remove(updated);
                OcLockOwners().AddRange(owners);
                return "save_pending";
            }
            expectedUuid = wanted[0].Uuid;
        }
        // When both values are 0, both clocks are reset through ResetBothClockLocksAsync, whose
        // persist callback drops every owner record for this bus.
        if (coreLock == 0 && memLock == 0)
        {
            var resetErr = await ResetBothClockLocksAsync(
                bus, OcLockedBuses(), shouldContinue,
                _ => Task.FromResult<string?>(PersistWithoutClockOwners(bus) ? null : "save_pending"),
                () => shouldContinue()).ConfigureAwait(true);
            if (resetErr is null) _ocLockErrors.Remove(bus);
            return resetErr;
        }
        string? err = null;
        // The core clock goes first and the memory clock only if the core call succeeded; a null
        // dimension is skipped. For example core=1500 with mem=null makes a single Apply call.
        if (coreLock is not null) err = await Task.Run(() => GpuClockLock.Apply(caps0.Uuid, core: true, coreLock.Value)).ConfigureAwait(true);
        if (err is null && memLock is not null) err = await Task.Run(() => GpuClockLock.Apply(caps0.Uuid, core: false, memLock.Value)).ConfigureAwait(true);
        if (shouldContinue is not null && !shouldContinue())
            return "cancelled";
        // Only failed lock attempts are stored in _ocLockErrors; a failed pure reset (both values
        // 0 or null) leaves it unchanged.
        if (err is not null && ((coreLock is > 0) || (memLock is > 0)))
            _ocLockErrors[bus] = err;
        if (err is null)
        {
            _ocLockErrors.Remove(bus);
            var lockedBuses = OcLockedBuses();
            if (((coreLock is > 0) || (memLock is > 0)) && !lockedBuses.Contains(bus))
                lockedBuses.Add(bus);

            // Mixed requests, such as core=0 with mem=null, clear just that dimension on the
            // existing owner. If no lock is left, the owner and the bus are dropped; a failed save
            // restores the clone and re-adds the bus.
            if (OcLockOwners().FirstOrDefault(g => g.Bus == bus) is { } existing
                && (coreLock == 0 || memLock == 0))
            {
                var previous = existing.Clone();
                if (coreLock == 0) existing.CoreLockSet = false;
                if (memLock == 0) existing.MemLockSet = false;
                if (!existing.AnyLockSet)
                {
                    OcLockOwners().Remove(existing);
                    lockedBuses.Remove(bus);
                }
                if (!PersistOcState(checkCloudRecovery: false))
                {
                    OcLockOwners().Remove(existing);
                    OcLockOwners().Add(previous);
                    if (!lockedBuses.Contains(bus)) lockedBuses.Add(bus);
                    return "save_pending";
                }
            }
        }
        return err;
    }

    /// <summary>
    /// Removes every owner record for the bus and persists; if the save fails the removed records
    /// are appended back and false is returned.
    /// </summary>
    private bool PersistWithoutClockOwners(int bus)
    {
        var previous = OcLockOwners().Where(g => g.Bus == bus).ToArray();
        OcLockOwners().RemoveAll(g => g.Bus == bus);
        if (PersistOcState(checkCloudRecovery: false)) return true;
        OcLockOwners().AddRange(previous);
        return false;
    }

    // Recover only the clock identity from an active cloud clock-recovery journal.
    // Returns null when the card cannot be identified.
    internal static GpuOcSetting? RecoverCloudClockIdentity(
        CloudOcRecoveryState? journal,
        int bus,
        string? powerUuid,
        IReadOnlyList<LocalGpu>? stoppedLocalCards = null)
    {
        // Only a journal whose recovery kind is Clocks can supply an identity.
        if (journal?.RecoveryKind != CloudOcRecoveryKind.Clocks)
            return null;

        // SingleOrDefault throws if the journal holds more than one target for the same bus; a
        // target with no positive core or memory lock yields null.
        var target = journal.Targets.SingleOrDefault(g => g.Bus == bus);
        if (target is null || (target.CoreLock <= 0 && target.MemLock <= 0))
            return null;

        // The UUID is looked up in this order: the journal's own map, then the power UUID if power
        // was attempted on this bus, then a single stopped local card on this bus with a physical
        // UUID and the same name.
        var uuid = journal.TargetUuids?.GetValueOrDefault(bus);
        if (string.IsNullOrWhiteSpace(uuid) && journal.PowerAttemptedBuses.Contains(bus))
            uuid = powerUuid;
        if (string.IsNullOrWhiteSpace(uuid) && stoppedLocalCards is not null)
        {
            var localMatches = stoppedLocalCards.Where(g => g.Bus == bus).Take(2).ToArray();
            if (localMatches.Length == 1 && GpuService.IsPhysicalGpuUuid(localMatches[0].Uuid)
                && string.Equals(localMatches[0].Name, target.Name, StringComparison.OrdinalIgnoreCase))
            {
                uuid = localMatches[0].Uuid;
            }
        }
        if (string.IsNullOrWhiteSpace(uuid))
            return null;

        // Only which dimensions were locked is carried over; the MHz values stay at their
        // defaults.
        return new GpuOcSetting
        {
            Bus = bus,
            Name = target.Name,
            Uuid = uuid,
            CoreLockSet = target.CoreLock > 0,
            MemLockSet = target.MemLock > 0,
        };
    }

    // flag read = knownGood + trial.Pending(后者优先).
    internal static List<GpuOcSetting> EffectiveOcLocks(
        IEnumerable<GpuOcSetting>? knownGood, OcTrialRecord? trial)
    {
        // Entries are merged per bus with trial pending entries applied after known-good ones, so
        // they win. For example, known-good core 1500 followed by a pending CoreLockSet entry with
        // 0 MHz leaves the core unlocked, and a bus with no lock left is filtered out at the end.
        var byBus = new Dictionary<int, GpuOcSetting>();
        foreach (var g in (knownGood ?? Enumerable.Empty<GpuOcSetting>())
            .Concat(trial?.Pending ?? Enumerable.Empty<GpuOcSetting>()))
        {
            if (!g.AnyLockSet) continue;
            // The merged record keeps the name and UUID of the first entry seen for the bus.
            if (!byBus.TryGetValue(g.Bus, out var e)) byBus[g.Bus] = e = new GpuOcSetting { Bus = g.Bus, Name = g.Name, Uuid = g.Uuid };
            if (g.CoreLockSet) { e.CoreLockSet = g.CoreLockMHz > 0; e.CoreLockMHz = g.CoreLockMHz; }
            if (g.MemLockSet) { e.MemLockSet = g.MemLockMHz > 0; e.MemLockMHz = g.MemLockMHz; }
        }
        return byBus.Values.Where(g => g.AnyLockSet).OrderBy(g => g.Bus).ToList();
    }

    private async Task ApplyOcLocksForMiningAsync(int? expectedGeneration = null)
    {
        SyncCloudOcHardwareOwnership();
        // Live pins the generation; once _miningReconnectGeneration differs, every later check
        // returns without further work.
        var generation = expectedGeneration ?? _miningReconnectGeneration;
        bool Live()
        {
            return _miningReconnectGeneration == generation;
        }
        if (!Live())
            return;
        // 只在超频总开关开启且(专业超频或智能OS超频)开启时锁频。
        if (!OcMasterOn() || (!OcAdvancedOn() && !SmartOcOn())) return;

        // _ocGate serialises lock application, and Live is checked again after each await because
        // a reconnect can happen while waiting.
        await _ocGate.WaitAsync().ConfigureAwait(true);
        try
        {
            if (!Live()) return;
            var locks = EffectiveOcLocks(_settings.GpuOcKnownGood, _settings.GpuOcTrial);
            if (locks.Count == 0) return;
            // The caps are refreshed here so that ApplyClockLocksAsync can use the cached caps for
            // each positive lock.
            await RefreshOcClockCapsAsync().ConfigureAwait(true);
            if (!Live()) return;
            var notes = new List<string>();
            var notesEn = new List<string>();
            var failsEn = new List<string>();
            foreach (var g in locks)
            {
                if (!Live()) return;
                var bus = g.Bus;
                var coreLock = g.CoreLockSet ? g.CoreLockMHz : (int?)null;
                var memLock = g.MemLockSet ? g.MemLockMHz : (int?)null;
                // Live is passed as the continuation predicate, and a blank UUID becomes null so
                // the identity check only requires a single card on the bus.
                var err = await ApplyClockLocksAsync(
                    bus, coreLock, memLock, Live,
                    string.IsNullOrWhiteSpace(g.Uuid) ? null : g.Uuid).ConfigureAwait(true);
                if (!Live()) return;
                notes.Add(err is null
                    ? $"总线 {g.Bus}" + (g.CoreLockSet ? $" 核心锁 {g.CoreLockMHz}" : "") + (g.MemLockSet ? $" 显存锁 {g.MemLockMHz}" : "")
                    : $"总线 {g.Bus} 锁频失败:{err}");
                // The English mining log speaks English too: ApplyClockLocksAsync may return a Chinese
                // message -> reuse the UI translation table.
                var entryEn = err is null
                    ? $"bus {g.Bus}" + (g.CoreLockSet ? $" core {g.CoreLockMHz}" : "") + (g.MemLockSet ? $" memory {g.MemLockMHz}" : "")
                    : $"bus {g.Bus} lock failed: {OcTextEn.Translate(err)}";
                notesEn.Add(entryEn);
                if (err is not null) failsEn.Add(entryEn);
            }
            if (SmartOcOn())
            {
                // Failures still go into the log for diagnostics.
                var fails = notes.Where(n => n.Contains("锁频失败")).ToList();
                AppendLog(fails.Count == 0
                    ? Txt("Smart OS overclock applied for mining.", "开始挖矿,智能OS超频参数已应用。")
                    : Txt("Smart OS overclock: some clock locks failed: " + string.Join("; ", failsEn), "智能OS超频:部分锁频失败:" + string.Join(";", fails)));
            }
            else AppendLog(Txt("Clock locks applied for mining: " + string.Join("; ", notesEn), "开始挖矿,锁定频率:" + string.Join(";", notes)));
            // 有显存锁的卡:挖矿期间定时检查显存频率是否稳定。
            if (locks.Any(g => g.MemLockSet)) StartMemLockWatch();
            // Power limits are applied 30 seconds later on the UI thread, only if the generation is
            // unchanged and mining still runs. The task result is discarded.
            _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ =>
                Live() && _isMining ? ApplySavedTuningAsync() : Task.CompletedTask,
                TaskScheduler.FromCurrentSynchronizationContext());
        }
        catch { }
        finally { _ocGate.Release(); }
    }

    // 解开所有频率锁定。whyEn 是 why 的英文说明。
    private async Task<string?> ReleaseOcLocksAsync(string whyEn, string why, Func<bool>? shouldContinue = null)
    {
        // Same wrapping as in ApplyClockLocksAsync: a pending hardware-recovery identity cancels
        // the release.
        Func<bool>? caller = shouldContinue;
        shouldContinue = () => !HardwareRecoveryIdentityPending && (caller is null || caller());
        if (shouldContinue is not null && !shouldContinue())
            return "cancelled";
        // The memory watch is stopped even when no bus turns out to be locked.
        StopMemLockWatch();
        var buses = OcLockedBuses().ToList();
        if (buses.Count == 0) return null;
        Dictionary<int, GpuClockCaps> fresh;
        // A failed query gives an empty map, so each identified bus then reports that the card was
        // not found.
        try { fresh = await Task.Run(GpuClockLock.Query).ConfigureAwait(true); } catch { fresh = new(); }
        if (shouldContinue is not null && !shouldContinue())
            return "cancelled";
        var physicalCards = await LocalGpusAsync();
        if (shouldContinue is not null && !shouldContinue())
            return "cancelled";
        // Recorded ownership is the primary source; otherwise fall back to the
        // known-good and pending trial settings.
        var ownership = (_settings.GpuOcKnownGood ?? new())
            .Concat(_settings.GpuOcTrial?.Pending ?? new())
            .Concat(_settings.GpuOcWatch?.Trial.Pending ?? new())
            .ToList();
        var failed = new List<string>();
        var failedEn = new List<string>();
        var retiredOwners = new List<GpuOcSetting>();
        foreach (var b in buses)
        {
            if (shouldContinue is not null && !shouldContinue())
                return "cancelled";
            var recordedOwners = OcLockOwners().Where(g => g.Bus == b).ToList();
            // Recorded owners take precedence; the fallback settings are used only when none are
            // recorded, and only entries with some lock set count.
            var records = recordedOwners.Count > 0
                ? recordedOwners.ToList()
                : ownership.Where(g => g.Bus == b && g.AnyLockSet).ToList();
            GpuOcSetting? recoveredOwner = null;
            // The cloud journal is consulted only when no record exists for the bus and the
            // journal is of the Clocks kind.
            if (records.Count == 0 && _settings.CloudOcRecovery?.RecoveryKind == CloudOcRecoveryKind.Clocks)
            {
                // Local cards are only trusted for identity while no miner is running.
                await _fanApplyLock.WaitAsync().ConfigureAwait(true);
                try
                {
                    // Local cards are passed for identity only when mining is neither running nor
                    // starting, no miner process runs, and no settings entry for the bus already
                    // carries a UUID.
                    var stoppedLocal = !_isMining && !_startingMining
                        && !IsMinerProcessRunning()
                        && !ownership.Any(g => g.Bus == b && !string.IsNullOrWhiteSpace(g.Uuid))
                        ? physicalCards : null;
                    recoveredOwner = RecoverCloudClockIdentity(
                        _settings.CloudOcRecovery, b, _netbarPowerTargets.UniqueUuidAtRecordedBus(b),
                        stoppedLocal);
                }
                finally { _fanApplyLock.Release(); }
                if (recoveredOwner is not null) records.Add(recoveredOwner);
            }
            string? e;
            // Every record must match a physical card; one mismatch leaves this bus unchanged.
            if (records.Count == 0
                || records.Any(g => !OcOffsetOwnership.MatchesPhysicalCard(g, physicalCards)))
            {
                e = "未能核对显卡身份，频率设置未更改。";
            }
            else if (!fresh.ContainsKey(b))
            {
                e = "nvidia-smi 里找不到这张卡";
            }
            else
            {
                var uuid = records[0].Uuid;
                var resets = new List<Func<Task<string?>>>();
                // Without a recorded or recovered owner both clocks are reset;
                // otherwise only the locked dimensions.
                bool resetAll = recoveredOwner is null && recordedOwners.Count == 0;
                if (resetAll || records.Any(g => g.CoreLockSet))
                    resets.Add(() => Task.Run(() =>
                        shouldContinue is not null && !shouldContinue()
                            ? "cancelled" : GpuClockLock.Apply(uuid, core: true, 0)));
                if (resetAll || records.Any(g => g.MemLockSet))
                    resets.Add(() => Task.Run(() =>
                        shouldContinue is not null && !shouldContinue()
                            ? "cancelled" : GpuClockLock.Apply(uuid, core: false, 0)));
                var errs = await ResetOcDimensionsAsync(resets).ConfigureAwait(true);
                e = errs.Count == 0 ? null : string.Join("; ", errs);
            }
            if (shouldContinue is not null && !shouldContinue())
                return "cancelled";
            // Only on full success are the bus and its owners forgotten, and the removed owners
            // are kept so that a failed save can restore them.
            if (e is null)
            {
                // Forget this bus only after every owned dimension has
                // actually returned to default.
                OcLockedBuses().Remove(b);
                retiredOwners.AddRange(recordedOwners);
                OcLockOwners().RemoveAll(g => g.Bus == b);
            }
            else { failed.Add($"总线 {b}:{e}"); failedEn.Add($"bus {b}: {OcTextEn.Translate(e)}"); }
        }
        // State is persisted once after all buses. If that fails, the original buses and retired
        // owners are restored and "save_pending" is reported with the other failures.
        if (!PersistOcState(checkCloudRecovery: false))
        {
            foreach (var bus in buses)
                if (!OcLockedBuses().Contains(bus))
                    OcLockedBuses().Add(bus);
            OcLockOwners().AddRange(retiredOwners);
            failed.Add("save_pending");
        }
        AppendLog(failed.Count == 0 ? Txt("Clock locks released (" + whyEn + ").", "已解开频率锁定(" + why + ")。")
            : Txt("Could not release some clock locks (" + whyEn + "): " + string.Join("; ", failedEn),
                $"部分频率锁定没能解开({why}):{string.Join(";", failed)}(重启电脑后也会解开)"));
        // Returns null when every bus was released, otherwise the failures joined by "; ".
        return failed.Count == 0 ? null : string.Join("; ", failed);
    }

    private void StartMemLockWatch()
    {
        // Restarting also resets the stability tracker and the clock-up time that the watch
        // measures from.
        StopMemLockWatch();
        _memLockSince = DateTime.UtcNow;
        _memLockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        // Ticks run every 20 seconds on the dispatcher thread.
        _memLockTimer.Tick += async (_, _) => await MemLockWatchTickAsync().ConfigureAwait(true);
        _memLockTimer.Start();
    }

    private void StopMemLockWatch()
    {
        _memLockTimer?.Stop();
        _memLockTimer = null;
        _memLockWatch.Reset();
        // The UI is refreshed only if any unstable marker was actually cleared.
        if (_ocMemLockUnstable.Count > 0) { _ocMemLockUnstable.Clear(); RefreshOcUi(); }
    }

    private async Task MemLockWatchTickAsync()
    {
        // The busy flag keeps ticks from overlapping while nvidia-smi runs (its wait is capped at
        // 5000), and ticks do nothing when not mining.
        if (_memLockTickBusy || !_isMining) return;
        _memLockTickBusy = true;
        try
        {
            var locks = EffectiveOcLocks(_settings.GpuOcKnownGood, _settings.GpuOcTrial)
                .Where(g => g.MemLockSet).ToList();
            if (locks.Count == 0 || !OcMasterOn()) return;
            // The query columns are bus, current memory clock, GPU utilisation and display-active,
            // read as CSV without headers or units.
            var r = await Task.Run(() => GpuService.RunProcessCapture(GpuService.ResolveNvidiaSmi(),
                new[] { "--query-gpu=pci.bus,clocks.current.memory,utilization.gpu,display_active", "--format=csv,noheader,nounits" }, 5000)).ConfigureAwait(true);
            if (r.ExitCode != 0 || !_isMining) return;
            var rows = MemLockStability.ParseRows(r.Output);
            var now = DateTime.UtcNow;
            foreach (var g in locks)
            {
                var cur = rows.FirstOrDefault(x => x.Bus == g.Bus);
                // A bus mismatch means no row was found for this card, so it is skipped.
                if (cur.Bus != g.Bus) continue;
                var verdict = _memLockWatch.Add(g.Bus, g.MemLockMHz, cur.MemMHz, cur.UtilPercent, now, _memLockSince);
                // A null verdict means the tracker has nothing to report yet for this bus.
                if (verdict is null) continue;
                var name = string.IsNullOrWhiteSpace(g.Name) ? "GPU" : g.Name;
                var lastOff = _memLockWatch.LastOffLockMHz(g.Bus);
                // The message is built in both languages; the UI text is stored per bus in
                // _ocMemLockUnstable for RefreshOcUi.
                var m = MemLockStability.Message(verdict.Value, name, g.Bus, g.MemLockMHz, lastOff,
                    cur.DisplayActive, SmartOcOn());
                var me = MemLockStability.Message(verdict.Value, name, g.Bus, g.MemLockMHz, lastOff,
                    cur.DisplayActive, SmartOcOn(), english: true);
                AppendLog(Txt(m.Log, me.Log));
                _ocMemLockUnstable[g.Bus] = Txt(m.Ui, me.Ui);
                RefreshOcUi();
            }
        }
        catch { }
        finally { _memLockTickBusy = false; }
    }
}
