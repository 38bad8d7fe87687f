/*
 * Coordinates GPU overclock state: settings are read through a supplied delegate into the private
 * working copy `_working`, hardware is driven through `IHostOcDriver`, and owned state is
 * persisted back through a commit delegate. Public operations serialize on the `_owner` semaphore,
 * re-read settings on entry, and end by rebuilding a snapshot that readers get without locking
 * through `Volatile`. Each operation-affecting fault bumps a sequence counter, so an operation can
 * tell whether anything failed during its run by comparing before and after values. Sampling turns
 * live clocks into mining baselines and resolves pending core-lock deltas into absolute locks,
 * while reset writes zero offsets and strips the reset domains from trial and known-good state.
 */
using System.Text.Json;
using LanviTia;
namespace Torvovo.Control;

public sealed partial class HostOcExecutionService
{
    /// <summary>
    /// Monotonic milliseconds of the last accepted baseline sample, accessed with `Interlocked`
    /// because the throttle check runs before `_owner` is taken.
    /// </summary>
    private long _lastBaseSample;
    private readonly Func<Settings> _read;
    private readonly Func<Settings, CancellationToken, Task<bool>> _commit;
    private readonly IHostOcDriver _driver;
    private readonly Action<HostRunEvent>? _events;
    private readonly Action<OcRecoveryFault>? _privateFault;
    private readonly Func<long> _now;
    private readonly HardwareOwnershipTargets _power;
    private readonly OwnedFanControls _fans;
    private readonly OcHardwareRecoveryService _recovery;
    private readonly OcClockDefaultRecoveryService _clockDefaults;
    private readonly OcClockLockService _clocks;
    /// <summary>
    /// `_owner` guards `_working` and the status fields across public operations; `_hardware` is
    /// handed only to the recovery service.
    /// </summary>
    private readonly SemaphoreSlim _owner = new(1,1), _hardware = new(1,1);
    /// <summary>
    /// `_faultSequence` counts faults that affect the current operation; callers capture it before
    /// hardware work and compare afterwards.
    /// </summary>
    private Settings _working; private CloudOcProfile? _cloud; private bool _cloudSelected, _cloudActive, _recoveryPending, _powerFanPartial; private long _generation, _trialSince, _lastHealth, _lastDrift, _faultSequence;
    private string? _lastFaultCode; private int? _lastFaultBus; private bool _coldRecoveryRequired = true;
    private string _status = "idle";
    private IReadOnlyList<HostOcOffsetCard> _offsets = Array.Empty<HostOcOffsetCard>();
    private IReadOnlyList<HostOcClockSample> _liveClockSamples = Array.Empty<HostOcClockSample>();
    private double _trialMinedSeconds; private int _smartSteadyTicks;
    private Selection _miningSelection;
    public async Task SampleMiningDefaultsAsync(Func<bool> current, CancellationToken cancellation = default)
    {
        // Throttles to one sample per minute: last sample at 100000 ms and now at 150000 ms gives
        // 50000 < 60000, so the call returns.
        if (_now() - Interlocked.Read(ref _lastBaseSample) < TimeSpan.FromMinutes(1).TotalMilliseconds || !current()) return;
        // A zero timeout means a busy owner skips this round instead of queuing behind another
        // operation.
        if (!await _owner.WaitAsync(0, cancellation)) return;
        var resolved = new List<(GpuCoreLockPending Pending, GpuOcSetting Target)>();
        try
        {
            if (!current()) return;
            // The stamp is set only after `current()` passes again under the lock, so an abandoned
            // run does not delay the next sample.
            Interlocked.Exchange(ref _lastBaseSample, _now());
            _working = _read();
            var samples = await _driver.ReadClockSamplesAsync();
            if (!current()) return;
            _liveClockSamples = samples;
            if (_cloudSelected || _working.SmartOc.Enabled) return;
            // Known-good settings plus the pending trial entries count as trusted offsets or locks
            // when deciding whether a sample reflects stock clocks.
            var trusted = _working.GpuOcKnownGood.Concat(_working.GpuOcTrial?.Pending ?? new()).ToArray();
            var lockOwners = _working.GpuOcLockOwners;
            var miningBase = _working.GpuMiningBase;
            var changed = false;
            foreach (var sample in samples)
            {
                var bus = sample.Bus;
                var locked = _working.GpuOcLockedBuses.Contains(bus) || trusted.Any(g => g.Bus == bus && g.AnyLockSet);
                bool loadTrusted = trusted.Any(g => g.Bus == bus && (g.CoreSet && g.CoreMHz != 0 || g.MemSet && g.MemMHz != 0 || g.AnyLockSet));
                var recordFull = OcBaseClock.ShouldRecord(sample.Utilization, locked, loadTrusted, sample.CoreMHz);
                var coreLocked = lockOwners.Any(g => g.Bus == bus && g.CoreLockSet) || trusted.Any(g => g.Bus == bus && g.CoreLockSet && g.CoreLockMHz > 0);
                var coreOffsetSet = trusted.Any(g => g.Bus == bus && g.CoreSet && g.CoreMHz != 0);
                var pendingUsable = _working.GpuCoreLockPending.Any(g => g.Bus == bus);
                var storedBase = OcBaseClock.Find(miningBase, bus, sample.Uuid);
                // A core-only record is allowed when the full record was refused, a pending core
                // lock waits on this bus, and no positive core baseline exists; it uses
                // core-specific lock and offset checks and keeps the stored memory base, or 0.
                var recordCoreOnly = !recordFull && pendingUsable && (storedBase == null || storedBase.CoreMHz <= 0) &&
                    OcBaseClock.ShouldRecord(sample.Utilization, coreLocked, coreOffsetSet, sample.CoreMHz);
                if (recordFull || recordCoreOnly)
                    changed |= OcBaseClock.Record(miningBase, bus, sample.CoreMHz, recordFull ? sample.MemoryMHz : storedBase?.MemMHz ?? 0, DateTime.UtcNow, sample.Uuid);
            }
            // A failed commit stops here, so no lock is resolved from baselines that were not
            // persisted.
            if (changed && !Commit()) return;
            if (!_working.OverclockEnabled || !_working.OcAdvancedEnabled || _working.GpuCoreLockPending.Count == 0) return;
            var caps = await _driver.ReadClockCapsAsync();
            if (!current()) return;
            foreach (var pending in _working.GpuCoreLockPending)
            {
                // `Take(2)` is enough to tell none, one or several matches apart; an empty pending
                // UUID matches any card on the bus.
                var matches = samples.Where(sample => sample.Bus == pending.Bus &&
                    (string.IsNullOrEmpty(pending.Uuid) || sample.Uuid.Equals(pending.Uuid, StringComparison.OrdinalIgnoreCase))).Take(2).ToArray();
                // No match or an ambiguous match leaves the pending entry for a later pass.
                if (matches.Length != 1) continue;
                var sample = matches[0];
                var baseline = OcBaseClock.Find(miningBase, sample.Bus, sample.Uuid);
                if (baseline is not { CoreMHz: > 0 }) continue;
                // Example: baseline 1500 MHz with delta +200 gives 1700, and caps of 800 to 1650
                // clamp it to 1650; clamping happens only when a positive maximum is reported.
                var clock = baseline.CoreMHz + pending.DeltaMHz;
                if (caps.TryGetValue(sample.Bus, out var cap) && cap.CoreMaxMHz > 0)
                    clock = Math.Clamp(clock, cap.CoreMinMHz, cap.CoreMaxMHz);
                resolved.Add((pending, new GpuOcSetting { Bus = sample.Bus, Uuid = sample.Uuid, CoreLockSet = true, CoreLockMHz = clock }));
            }
        }
        catch(Exception exception)
        { Fault(new("mining-default", "mining_default_sample_failed", null, exception.GetType().Name)); }
        finally { Refresh(); _owner.Release(); }
        // Resolved locks are applied after `_owner` was released in the finally block; each
        // success reacquires it only to drop the matching pending entry.
        foreach (var resolution in resolved)
        {
            if (!current()) return;
            // Only a "trial" or "manual" outcome counts as applied; any other status keeps the
            // pending entry so a later sample retries it.
            if ((await ApplyManualAsync(new[] { resolution.Target }, current, true, "local", cancellation)).Status
                is "trial" or "manual")
            {
                await _owner.WaitAsync(cancellation); try {
                    // Settings are re-read under the lock so the removal works on the latest
                    // committed state, not the copy taken before the apply.
                    _working = _read();
                    // Matching on bus, delta and UUID leaves an entry that was replaced in the
                    // meantime with a different delta.
                    _working.GpuCoreLockPending.RemoveAll(item =>
                        item.Bus == resolution.Pending.Bus && item.DeltaMHz == resolution.Pending.DeltaMHz &&
                        item.Uuid == resolution.Pending.Uuid);
                    if (!Commit()) Fault(new("mining-default", "pending_clock_commit_failed", resolution.Target.Bus));
                } finally { Refresh(); _owner.Release(); }
            }
        }
    }
    /// <summary>
    /// A null bus collection resets every card in the inventory; otherwise only cards whose bus is
    /// listed.
    /// </summary>
    public async Task<HostOcSnapshot> ResetSelectedClocksAsync(IReadOnlyCollection<int>? buses, Func<bool> current, CancellationToken cancellation = default)
    {
        await _owner.WaitAsync(cancellation); try
        {
            _working = _read();
            // While a cloud profile is active, nothing is written and the status reports cloud
            // management.
            if (_cloudActive) { _status = "cloud_managed"; return BuildSnapshot(); }
            if (_working.SmartOc.Enabled)
            {
                _working.SmartOc.Enabled = false;
                // The manual settings saved before Smart OC are restored only on a full reset,
                // because a partial one cannot tell which saved entries belong to the selected
                // cards.
                if (buses is null && _working.OcManualBeforeSmart is { } snapshot)
                {
                    _working.GpuOcKnownGood = snapshot.KnownGood.Select(g => g.Clone()).ToList();
                    _working.OcManualBeforeSmart = null;
                }
                // This commit's result is not checked; the final commit decides the status.
                Commit();
            }
            var inventory=await _driver.ReadInventoryAsync();
            var query=await _driver.ReadOffsetsAsync();
            var cards = inventory.Cards.Where(card => buses == null || buses.Contains(card.Bus)).ToArray();
            if (cards.Length == 0) { Fault(new("defaults", "selected_gpu_unavailable")); _status = "reset_pending"; return BuildSnapshot(); }
            // Zero core and memory offsets are the reset targets for every selected card.
            var targets = cards.Select(card => new GpuOcSetting { Bus=card.Bus,Uuid=card.Uuid,CoreSet=true,CoreMHz=0,MemSet=true,MemMHz=0 }).ToArray();
            // Any fault raised from here on, including the readback warning below, makes the final
            // status "reset_pending" even if writes succeed.
            var before = Interlocked.Read(ref _faultSequence);
            if (!query.Ok || targets.Any(g => !g.CoreSet || !g.MemSet))
                Fault(new("defaults", "offset_default_readback_unavailable", Detail: query.Detail));
            // Confirmation runs only when the write succeeded, because `&&` short-circuits.
            var ok = await WriteTargetsLockedAsync(targets, current) && await ConfirmOffsetsLockedAsync(targets, current);
            if (!ok) { _status = "reset_pending"; return BuildSnapshot(); }
            // Reset domains are removed from known-good and paused lists via
            // `OcTrialPolicy.RemoveDomains` with the same targets.
            _working.GpuOcKnownGood = OcTrialPolicy.RemoveDomains(_working.GpuOcKnownGood, targets);
            _working.OcTrialPaused = OcTrialPolicy.RemoveDomains(_working.OcTrialPaused, targets);
            if (_working.GpuOcTrial is { } trial)
            {
                trial.Pending = OcTrialPolicy.RemoveDomains(trial.Pending, targets);
                trial.Previous = OcTrialPolicy.RemoveDomains(trial.Previous, targets);
                // A trial with no pending entries left is cleared entirely; the watch below
                // follows the same rule.
                if (trial.Pending.Count == 0) _working.GpuOcTrial = null;
            }
            if (_working.GpuOcWatch is { } watch)
            {
                watch.Trial.Pending = OcTrialPolicy.RemoveDomains(watch.Trial.Pending, targets);
                watch.Trial.Previous = OcTrialPolicy.RemoveDomains(watch.Trial.Previous, targets);
                if (watch.Trial.Pending.Count == 0) _working.GpuOcWatch = null;
            }
            foreach (var target in targets.Where(g => g.CoreSet && g.MemSet)) _working.GpuOcAppliedBuses.Remove(target.Bus);
            var committed = Commit();
            _status = committed && Interlocked.Read(ref _faultSequence) == before ? "manual" : "reset_pending";
            // Recovery stays pending when the commit failed or any clock evidence, power target or
            // fan target remains.
            _recoveryPending = !committed || HasClockEvidence(_working) || _power.HasTargets || _fans.HasTargets;
            return BuildSnapshot();
        }
        catch (Exception exception)
        { Fault(new("defaults", "explicit_gpu_restore_failed", Detail: exception.GetType().Name)); _status = "reset_pending"; return BuildSnapshot(); }
        finally { Refresh(); _owner.Release(); }
    }
    /// <summary>
    /// Placeholder snapshot until the constructor's `Refresh` publishes a real one.
    /// </summary>
    private HostOcSnapshot _snapshot = new(false, false, null, "idle", false, false, false, Array.Empty<HostOcOffsetCard>());
    public HostOcSnapshot Snapshot => Volatile.Read(ref _snapshot);
    public HostOcExecutionService(Func<Settings> readSettings, Func<Settings, CancellationToken, Task<bool>> commitOwnedState,
        IHostOcDriver driver, OcRecoveryJournalStorage journals, Action<HostRunEvent>? publish = null,
        Func<long>? monotonicMs = null, Action<OcRecoveryFault>? privateFault = null)
    { _read=readSettings;_commit=commitOwnedState;_driver=driver;_events=publish;_privateFault=privateFault;_now=monotonicMs??(() => Environment.TickCount64);_working=readSettings();
      _power=new(new(journals.PowerPath, journals.Protect, journals.Unprotect, journals.WriteAtomic)); _fans=new(new(journals.FanPath, journals.Protect, journals.Unprotect, journals.WriteAtomic));
      // The recovery, default and lock services read `_working` through closures and share
      // `Commit` and `Fault`, so their changes and faults land in this instance's state.
      _recovery=new(_power,_fans,_hardware,driver,Fault); _clockDefaults=new(()=>_working,driver.ReadInventoryAsync,driver.WriteClock,Commit,Fault,null); _clocks=new(()=>_working,(_, _) => driver.ReadClockCapsAsync(),async () => (await driver.ReadInventoryAsync()).Cards, driver.WriteClock, Commit, Fault); _recoveryPending=HasClockEvidence(_working)||_power.HasTargets||_fans.HasTargets;Refresh(); }
    /// <summary>
    /// Deep copy through a JSON round trip; a null input serializes to "null" and deserializes back
    /// to null.
    /// </summary>
    private static T Copy<T>(T value)=>JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    private void Fault(OcRecoveryFault fault) => Fault(fault, true);
    /// <summary>
    /// With `affectOperation` false, the fault is still reported but neither the sequence nor the
    /// last fault code and bus change.
    /// </summary>
    private void Fault(OcRecoveryFault fault, bool affectOperation)
    {
        if (affectOperation)
        {
            Interlocked.Increment(ref _faultSequence);
            _lastFaultCode = fault.Code;
            _lastFaultBus = fault.Bus;
        }
        // Detail is redacted before reaching the private sink; sink exceptions are swallowed so
        // reporting cannot abort the operation.
        try { _privateFault?.Invoke(fault with { Detail = LogSanitizer.Redact(fault.Detail ?? "", false) }); } catch { }
        // The public event carries only step, bus and whether detail existed, never the detail
        // text.
        try { _events?.Invoke(new("oc", fault.Code, new { fault.Step, fault.Bus, HasDetail = !string.IsNullOrEmpty(fault.Detail) }, true)); } catch { }
    }
    /// <summary>
    /// Returns false and marks recovery pending while the driver still reports an unconfirmed
    /// offset write on the bus.
    /// </summary>
    private bool HardwareWriterReady(int bus)
    {
        if (!_driver.HasPendingOffsetWrite(bus)) return true;
        _recoveryPending = true;
        Fault(new("helper", "owned_driver_write_unconfirmed", bus));
        return false;
    }
    private void Event(string code, object? value=null, bool error=false){try{_events?.Invoke(new("oc",code,value,error));}catch{}}
    private bool Commit() {
        // Blocks synchronously on the async commit and passes a copy, so later edits to `_working`
        // cannot alter what was persisted.
        try { return _commit(Copy(_working), CancellationToken.None).ConfigureAwait(false).GetAwaiter().GetResult(); }
        catch (Exception exception) { Fault(new("journal", "settings_commit_failed", Detail: exception.GetType().Name)); return false; }
    }
    /// <summary>
    /// Any of these fields means clocks may differ from stock and recovery must stay pending.
    /// </summary>
    private static bool HasClockEvidence(Settings value) => value.GpuOcTrial is not null || value.GpuOcDeferredRecovery.Count > 0 || value.CloudOcRecovery is not null ||
        value.GpuOcAppliedBuses.Count > 0 || value.GpuOcLockedBuses.Count > 0 || value.SmartOc?.PendingDefaultReset == true;
    private HostOcSnapshot BuildSnapshot() => new(_cloudSelected, _cloudActive, _cloud?.PolicyKey, _status, _recoveryPending,
        _working.GpuOcTrial != null, false, _offsets.ToArray())
    {
        CloudRevision = _cloud?.Revision??0,
        IssueCode = _cloudSelected && _status is "partial_failure" or "failed" or "reset_pending" or "invalid" or "blocked" or "hardware_changed" or "save_pending" or "unavailable" ? OcFailurePresentation.IssueCode(_lastFaultCode) : null,
        LastFaultCode = _lastFaultCode, LastFaultBus=_lastFaultBus, TrialElapsedSeconds=_working.GpuOcTrial==null?0d:Math.Max(0,_now()-_trialSince)/1000d,
        TrialMinedSeconds=_trialMinedSeconds, LiveClocks=_liveClockSamples.ToArray()
    };
    private void Refresh() => Volatile.Write(ref _snapshot, BuildSnapshot());
    public void InvalidateRun() => Interlocked.Increment(ref _generation);
    /// <summary>
    /// Copies every owned overclock field from source to target as independent copies, then replays
    /// deferred manual edits newer than the source revision: with source revision 5, edits at
    /// revisions 4 and 6 leave only revision 6 merged.
    /// </summary>
    public static void CopyOwnedState(Settings source, Settings target)
    {
        target.GpuOcKnownGood = source.GpuOcKnownGood.Select(g => g.Clone()).ToList(); target.GpuOcTrial = Copy(source.GpuOcTrial);
        target.GpuOcWatch = Copy(source.GpuOcWatch); target.GpuOcDeferredRecovery = Copy(source.GpuOcDeferredRecovery);
        target.OcTrialPaused = source.OcTrialPaused.Select(g => g.Clone()).ToList(); target.GpuCoreLockPending = Copy(source.GpuCoreLockPending);
        target.GpuOcLockedBuses = source.GpuOcLockedBuses.ToList(); target.GpuOcLockOwners =
            source.GpuOcLockOwners.Select(g => g.Clone()).ToList(); target.GpuOcAppliedBuses = source.GpuOcAppliedBuses.ToList();
        target.GpuOcLastRollback = source.GpuOcLastRollback;
        target.CloudOcRecovery = Copy(source.CloudOcRecovery); target.CloudOcBlockedKeys = source.CloudOcBlockedKeys.ToList();
        target.DeferredManualOcEdits.RemoveAll(edit => edit.Revision<=source.DeferredManualOcRevision);
        foreach(DeferredManualOcEdit edit in target.DeferredManualOcEdits)MergeDeferredManualSettings(target,edit.Changes);
        target.GpuMiningBase = Copy(source.GpuMiningBase);
        target.SmartOc = Copy(source.SmartOc);
        target.OcManualBeforeSmart = Copy(source.OcManualBeforeSmart);
    }
    /// <summary>
    /// Known-good and paused settings are combined with `MergeRequested`, then the changes are
    /// merged onto that result to form the new paused list; cloud recovery's local lists get the
    /// same treatment when present.
    /// </summary>
    internal static void MergeDeferredManualSettings(Settings settings,List<GpuOcSetting>changes){
        List<GpuOcSetting> requested=MergeRequested(settings.GpuOcKnownGood,settings.OcTrialPaused);
        settings.OcTrialPaused=MergeRequested(requested,changes);
        if(settings.CloudOcRecovery is{}recovery){
            List<GpuOcSetting> local=MergeRequested(recovery.LocalKnownGood,recovery.LocalPaused);
            recovery.LocalPaused=MergeRequested(local,changes);
        }
    }
}
