/*
 * Coordinates GPU overclock state around miner start, stop and health polling. Public entry points
 * take the _owner semaphore, reload the working settings with _read, act through _driver, and
 * persist with Commit, undoing in-memory changes when Commit fails. Start and stop increment
 * _generation, and their checks combine the caller's current() with generation == _generation, so
 * a slower call that has been superseded stops early. Start first restores earlier clocks, then
 * reads the cloud profile outside the lock, then either journals and applies an enabled cloud
 * profile or replays manual power and fan settings. Most failures are recorded through Fault
 * instead of being thrown.
 */
using LanviTia;
using Torvovo.ControlProtocol;
using System.Text.Json;
using System.Collections.Concurrent;
namespace Torvovo.Control;
public sealed partial class HostOcExecutionService
{
    /// <summary>
    /// Builds a per-bus map of clones from carry, overlays each requested card, and keeps only
    /// entries with something set. Carry must hold one entry per bus, since ToDictionary throws on
    /// a duplicate key. Example: carry bus 3 with core 100, request bus 3 with the same Uuid and
    /// mem 500 gives one entry with both values. A request whose non-blank Uuid differs from the
    /// carried one starts a fresh entry and discards the carried values.
    /// </summary>
    internal static List<GpuOcSetting> MergeRequested(IEnumerable<GpuOcSetting> carry, IEnumerable<GpuOcSetting> requested)
    {
        var merged = carry.ToDictionary(g => g.Bus, g => g.Clone());
        foreach (var card in requested)
        {
            if (!merged.TryGetValue(card.Bus, out var target))
                merged[card.Bus] = target = new GpuOcSetting { Bus = card.Bus, Uuid = card.Uuid, Name = card.Name };
            else if (!string.IsNullOrWhiteSpace(card.Uuid) && !target.Uuid.Equals(card.Uuid, StringComparison.OrdinalIgnoreCase))
                merged[card.Bus] = target = new GpuOcSetting { Bus = card.Bus, Uuid = card.Uuid, Name = card.Name };
            // Only fields flagged on the request are copied, so a request can override a carried
            // value but never clear it.
            if (card.CoreSet) (target.CoreSet, target.CoreMHz) = (true, card.CoreMHz);
            if (card.MemSet) (target.MemSet, target.MemMHz) = (true, card.MemMHz);
            if (card.CoreLockSet) (target.CoreLockSet, target.CoreLockMHz) = (true, card.CoreLockMHz);
            if (card.MemLockSet) (target.MemLockSet, target.MemLockMHz) = (true, card.MemLockMHz);
        }
        // Drops entries with no flag set, including fresh entries created for requests that set
        // nothing.
        return merged.Values.Where(g => g.AnySet).ToList();
    }
    /// <summary>
    /// Runs three queries, each isolated: a failure records a fault and leaves that part empty. The
    /// warning holds only the last failing query's code, so if both power and capabilities fail the
    /// caller sees gpu_capability_query_failed.
    /// </summary>
    public async Task<HostHardwareReadback> ReadHardwareAsync(CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        IReadOnlyList<GpuService.GpuRow> power = Array.Empty<GpuService.GpuRow>();
        var offsets = new HostOcOffsetQuery(false, [], null); IReadOnlyDictionary<int, GpuClockCaps> caps = new Dictionary<int, GpuClockCaps>(); string? warning = null;
        try { power = await _driver.ReadPowerAsync(); } catch (Exception e) { warning = "gpu_power_query_failed"; Fault(new("query", warning, null, e.GetType().Name), false); }
        // A reply with Ok false counts as a failure even without an exception, and its Detail is
        // logged.
        try { offsets = await _driver.ReadOffsetsAsync(); if (!offsets.Ok) { warning = "gpu_clock_query_failed"; Fault(new("query", warning, null, offsets.Detail), false); } } catch (Exception e) { warning = "gpu_clock_query_failed"; Fault(new("query", warning, null, e.GetType().Name), false); }
        try { caps = await _driver.ReadClockCapsAsync(); } catch (Exception e) { warning = "gpu_capability_query_failed"; Fault(new("query", warning, null, e.GetType().Name), false); }
        return new(power, offsets.Cards, caps, warning, offsets.DisplayCards);
    }
    /// <summary>
    /// Rebinds each setting in place to its current inventory card. Returns false at the first
    /// setting that cannot be resolved, leaving earlier settings already rebound.
    /// </summary>
    internal async Task<bool> BindDeferredManualTargetsAsync(IEnumerable<GpuOcSetting> changes)
    {
        var inventory = await _driver.ReadInventoryAsync();
        foreach (var setting in changes)
        {
            var match = ResolveManualTarget(setting, inventory.Cards);
            if (match is null) return false;
            (setting.Bus, setting.Uuid, setting.Name) = (match.Bus, match.Uuid, match.Name);
        }
        return true;
    }
    private static LocalGpu? ResolveManualTarget(GpuOcSetting setting, IReadOnlyList<LocalGpu> cards)
    {
        // Matches by Uuid when one is present, otherwise by bus; taking two is enough to tell a
        // unique match from an ambiguous one, and both zero and two matches yield null.
        var matches = cards.Where(card => string.IsNullOrWhiteSpace(setting.Uuid) ? card.Bus == setting.Bus : card.Uuid.Equals(setting.Uuid, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
        if (matches.Length != 1) return null;
        return matches[0];
    }
    /// <summary>
    /// Moves trial cards whose bus still has a pending offset write out of the trial and into
    /// deferred recovery, using the trial's restore targets for those buses. Returns true without
    /// changes when no bus is blocked; otherwise clears the trial if nothing is left, sets
    /// _recoveryPending and returns the Commit result.
    /// </summary>
    private bool DetachBlockedTrialCards(OcTrialRecord trial)
    {
        var blocked = trial.Pending.Where(card => _driver.HasPendingOffsetWrite(card.Bus)).Select(card => card.Bus).ToHashSet();
        if (blocked.Count == 0) return true;
        var moved = OcTrialPolicy.RestoreTargets(trial, false).Where(target => blocked.Contains(target.Bus));
        _working.GpuOcDeferredRecovery = MergeRequested(_working.GpuOcDeferredRecovery, moved);
        trial.Pending.RemoveAll(card => blocked.Contains(card.Bus)); trial.Previous.RemoveAll(card => blocked.Contains(card.Bus));
        if (trial.Pending.Count == 0) _working.GpuOcTrial = null;
        _recoveryPending = true; return Commit();
    }
    /// <summary>
    /// Retries saved recovery targets one at a time; with defaults set all four MHz values are
    /// written as zero while the Set flags stay, so each field is driven back to zero.
    /// </summary>
    private async Task RestoreDeferredClocksAsync(Func<bool> current, bool defaults)
    {
        // Iterates a snapshot because entries are removed inside the loop.
        foreach (var saved in _working.GpuOcDeferredRecovery.ToArray())
        {
            // Stops as soon as the caller is no longer current, and skips buses with a write still
            // in flight so they are retried on a later pass.
            if (!current()) return; if (_driver.HasPendingOffsetWrite(saved.Bus)) continue;
            var target = saved.Clone();
            if (defaults) (target.CoreMHz, target.MemMHz, target.CoreLockMHz, target.MemLockMHz) = (0, 0, 0, 0);
            // An entry is removed only after both write and confirmation succeed, and re-added if
            // Commit fails, so a failed save keeps it for retry.
            if (await WriteTargetsLockedAsync([target], current) && await ConfirmOffsetsLockedAsync([target], current))
            {
                _working.GpuOcDeferredRecovery.Remove(saved);
                if (!Commit()) _working.GpuOcDeferredRecovery.Add(saved);
            }
        }
    }
    public async Task PrepareForStartAsync(Func<CancellationToken, Task<CloudOcProfile?>> readCloud, Func<bool> current, CancellationToken cancellation = default, bool reconnect = false)
    {
        // Incrementing first makes any in-flight start or stop see a stale generation and return.
        var generation = Interlocked.Increment(ref _generation);
        if (!await RestoreBeforeStartAsync(() => current() && generation == _generation, reconnect, cancellation)) return;
        CloudOcProfile? cloud = null; Exception? cloudReadFailure = null;
        // The cloud read runs without the lock; cancellation by the caller's token is rethrown,
        // any other failure is kept to be handled under the lock.
        try { cloud = await readCloud(cancellation); } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; } catch (Exception e) { cloudReadFailure = e; }
        if (!(current() && generation == _generation)) return;
        await _owner.WaitAsync(cancellation);
        try
        {
            // Checked again after waiting, since another call may have run while the lock was
            // free.
            if (!(current() && generation == _generation)) return;
            // Reloaded because the settings may have changed while the lock was released.
            _working = _read();
            if (cloudReadFailure is not null)
            {
                var unavailable = cloudReadFailure as HostCloudProfileUnavailableException;
                var code = unavailable?.Code ?? cloudReadFailure.GetType().Name;
                Fault(new("cloud-read", "cloud_profile_read_failed", null, code));
                // Continues only when the failure reports a confirmed selection whose last profile
                // is not enabled or is null; that profile then leads to the manual branch. In
                // every other case the status becomes unavailable and nothing is applied.
                if (unavailable?.HasConfirmedSelection != true ||
                    unavailable.LastConfirmedProfile?.Enabled == true)
                {
                    _cloudSelected = true; _cloud = unavailable?.LastConfirmedProfile; _status = "unavailable";
                    return;
                }
                cloud = unavailable.LastConfirmedProfile;
            }
            if (cloud is not null) _cloud = Copy(cloud);
            if (cloud?.Enabled == true)
            {
                _cloudSelected = true; _cloud = Copy(cloud);
                // An invalid profile stops before any hardware is read.
                if (!cloud.Valid()) { _status = "invalid"; Fault(new("cloud-read", "cloud_profile_invalid")); return; }
                var rows = await _driver.ReadPowerAsync();
                var inventory = await _driver.ReadInventoryAsync(); if (!(current() && generation == _generation)) return;
                var targetUuids = new Dictionary<int, string>();
                foreach (var target in cloud.Gpus)
                {
                    // Each target must match exactly one card by bus and case-insensitive name;
                    // that card's Uuid is recorded so a later start can check the hardware is
                    // unchanged.
                    var matched = inventory.Cards.Where(card => card.Bus == target.Bus && card.Name.Equals(target.Name, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
                    if (matched.Length != 1) { _status = "hardware_changed"; Fault(new("cloud-read", "cloud_target_unavailable", target.Bus)); return; }
                    targetUuids[target.Bus] = matched[0].Uuid;
                }
                var retainedSelection = _working.CloudOcRecovery;
                // An existing journal blocks the new one unless it maps a Uuid for every target
                // and each still matches current hardware. Example: journal bus 1 mapped to Uuid X
                // while bus 1 now reports Y gives partial_failure and no apply.
                if (retainedSelection is not null && (retainedSelection.TargetUuids.Count != retainedSelection.Targets.Count ||
                    retainedSelection.TargetUuids.Any(pair => !targetUuids.TryGetValue(pair.Key, out var v) || !v.Equals(pair.Value, StringComparison.OrdinalIgnoreCase))))
                {
                    Fault(new("cloud-apply", "cloud_previous_targets_not_restored")); _status = "partial_failure"; return;
                }
                // The journal is saved before any hardware change and snapshots local known-good,
                // paused and pending settings.
                _working.CloudOcRecovery = new()
                {
                    PolicyKey = cloud.PolicyKey, StageVersion = 1, PowerFanJournalVersion = 1, Phase = "power_fan_applying",
                    LocalKnownGood = _working.GpuOcKnownGood.Select(g => g.Clone()).ToList(), LocalPaused = _working.OcTrialPaused.Select(g => g.Clone()).ToList(),
                    LocalPending = Copy(_working.GpuCoreLockPending), Targets = Copy(cloud.Gpus), TargetUuids = targetUuids
                };
                // If saving fails the previous journal is put back and no hardware is touched.
                if (!Commit()) { _working.CloudOcRecovery = retainedSelection; _status = "save_pending"; _recoveryPending = true; return; }
                _cloudActive = true; _status = "applying";
                // Any fault raised during the apply advances _faultSequence; for example 7 before
                // and 8 after marks partial failure.
                var before = Interlocked.Read(in _faultSequence);
                var powerFanWork = ApplyPowerFanLockedAsync(rows, inventory.Cards, () => current() && generation == _generation);
                await powerFanWork;
                _powerFanPartial = Interlocked.Read(in _faultSequence) != before; if (_powerFanPartial) _status = "partial_failure";
            }
            else
            {
                // Power and fan are replayed only when overclocking is enabled and the call is
                // still current after both reads.
                _status = "manual";
                if (_working.OverclockEnabled)
                {
                    var rows = await _driver.ReadPowerAsync(); var inventory = await _driver.ReadInventoryAsync();
                    if (current() && generation == _generation)
                    {
                        var powerFanReplayWork = ApplyPowerFanLockedAsync(rows, inventory.Cards, () => current() && generation == _generation);
                        await powerFanReplayWork;
                    }
                }
            }
        }
        catch (Exception e) { Fault(new("prepare", "oc_prepare_failed", null, e.GetType().Name)); _status = "partial_failure"; }
        finally { Refresh(); _owner.Release(); }
    }
    /// <summary>
    /// On reconnect this runs only when a cold recovery is required; otherwise it returns false and
    /// start does nothing more. If RestoreLockedAsync throws, _coldRecoveryRequired stays set for
    /// the next attempt. The last fault is cleared only when no recovery is pending.
    /// </summary>
    private async Task<bool> RestoreBeforeStartAsync(Func<bool> current, bool reconnect, CancellationToken cancellation)
    {
        await _owner.WaitAsync(cancellation);
        try
        {
            if (!current() || (reconnect && !_coldRecoveryRequired)) return false;
            _working = _read(); _cloud = null; _cloudActive = _cloudSelected = _powerFanPartial = false;
            await RestoreLockedAsync(current, _coldRecoveryRequired);
            _coldRecoveryRequired = false;
            if (!current()) return false;
            if (!_recoveryPending) (_lastFaultCode, _lastFaultBus) = (null, null);
            return true;
        }
        catch (Exception e) { Fault(new("prepare", "oc_prepare_failed", null, e.GetType().Name)); _status = "partial_failure"; return false; }
        finally { Refresh(); _owner.Release(); }
    }
    /// <summary>
    /// Returns true when no cloud journal is active. Otherwise records the bus once in the power or
    /// fan list and saves; a bus already listed returns true without saving, and a failed save
    /// removes the bus and returns false.
    /// </summary>
    private bool CloudAttempt(int bus, bool power)
    {
        if (!_cloudActive || _working.CloudOcRecovery is not { } journal) return true;
        var list = power ? journal.PowerAttemptedBuses : journal.FanAttemptedBuses; if (list.Contains(bus)) return true;
        list.Add(bus); if (Commit()) return true; list.Remove(bus); return false;
    }
    /// <summary>
    /// Checks stopped both before and after taking the lock, and bumps the generation so a running
    /// start gives up. A failure marks recovery pending.
    /// </summary>
    public async Task RestoreAfterStopAsync(Func<bool> stopped, CancellationToken cancellation = default)
    {
        if (!stopped()) return;
        var generation = Interlocked.Increment(ref _generation);
        await _owner.WaitAsync(cancellation);
        try
        {
            if (!stopped() || generation != _generation) return;
            _working = _read();
            await RestoreLockedAsync(() => stopped() && generation == _generation, false);
        }
        catch (Exception e) { _recoveryPending = true; Fault(new("defaults", "default_recovery_failed", null, e.GetType().Name)); }
        finally { Refresh(); _owner.Release(); }
    }
    public async Task ObserveHealthAsync(OcHealthSignals health, Func<bool> current, CancellationToken cancellation = default)
    {
        // A zero timeout skips this observation when another operation holds the lock; returning
        // here also skips the Release in finally.
        if (!await _owner.WaitAsync(0, cancellation)) return;
        try
        {
            await RestoreDeferredClocksAsync(current, false);
            if (!current()) return;
            // Deferred clocks are retried first; the health logic is skipped when there is no
            // trial and either a cloud profile is selected or smart overclocking is off.
            if (_working.GpuOcTrial is null && (_cloudSelected || !_working.SmartOc.Enabled)) return;
            health = await ReadActualHealthLockedAsync(health, current);
            if (!current()) return;
            // Elapsed seconds since the last observation, zero on the first call and never
            // negative. Example: last 10000 ms, now 12500 ms gives 2.5.
            var now = _now(); var delta = _lastHealth == 0 ? 0 : Math.Max(0, now - _lastHealth) / 1000.0; _lastHealth = now;
            if (_working.GpuOcTrial is { } trial)
            {
                // Mined time grows only while mining is reported.
                if (health.Mining) _trialMinedSeconds += delta;
                // A rollback already flagged on the trial bypasses evaluation.
                var decision = trial.RollbackPending
                    ? OcTrialDecision.Rollback("pending rollback", trial.RollbackReason)
                    : OcTrialPolicy.Evaluate(trial, health, TimeSpan.FromMilliseconds(now - _trialSince), _trialMinedSeconds);
                if (decision.Verdict == OcTrialVerdict.Commit)
                {
                    // Known-good, smart state and the trial are kept so they can be restored if
                    // Commit fails.
                    var knownGood = _working.GpuOcKnownGood;
                    var smartSnapshot = Copy(_working.SmartOc);
                    _working.GpuOcKnownGood = OcTrialPolicy.Merge(knownGood, trial.Pending);
                    _working.GpuOcTrial = null;
                    if (trial.Origin == "smart" && _working.SmartOc.Enabled)
                        SmartOcPolicy.MarkStable(_working.SmartOc, trial.Pending.Where(card => card.CoreSet).Select(card => card.Bus));
                    if (Commit()) Event("trial_passed");
                    else { _working.GpuOcKnownGood = knownGood; _working.SmartOc = smartSnapshot; _working.GpuOcTrial = trial; }
                }
                else if (decision.Verdict == OcTrialVerdict.Rollback)
                {
                    // Smart-origin trials go through smart fault handling while smart overclocking
                    // stays enabled; all others roll back directly.
                    if (trial.Origin == "smart" && _working.SmartOc.Enabled)
                        await HandleSmartFaultLockedAsync(trial, health, decision.ReasonEn, current);
                    else await RollbackLockedAsync(trial, decision.ReasonEn, current);
                }
            }
            else if (!_cloudSelected && _working.SmartOc.Enabled && health.DriverReadable)
                await ObserveSmartSteadyLockedAsync(health, current);
        }
        finally { Refresh(); _owner.Release(); }
    }
}
