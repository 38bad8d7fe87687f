/*
 * Applies power limits and fan speeds to local GPUs, and runs one step of the smart overclock
 * loop. Both methods take a `current` callback and stop once it returns false, so a superseded run
 * goes no further. The power and fan path holds the hardware semaphore and, for each card, picks a
 * target from the cloud plan, smart mode, per-GPU tuning or the global preset, then writes it
 * through the driver. The smart path reads driver state, builds per-card clock targets, saves them
 * as a trial, and only then writes them, rolling back if the write fails. Failures are reported as
 * recovery faults rather than thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanviTia;

namespace Torvovo.Control
{
    public sealed partial class HostOcExecutionService
    {
        public async Task ApplyPowerFanLockedAsync(IReadOnlyList<GpuService.GpuRow> rows, IReadOnlyList<LocalGpu> cards, Func<bool> current, IReadOnlyCollection<int> buses = null, bool applyPower = true, bool applyFan = true, bool drift = false)
        {
            // Holding the semaphore keeps other hardware writers out until the finally block
            // releases it, including on the early return below.
            await _hardware.WaitAsync();
            try
            {
                foreach (var card in cards)
                {
                    if (!current()) break;
                    if (buses != null && !buses.Contains(card.Bus)) continue;
                    // While the cloud plan is active, only cards it lists are touched;
                    // SingleOrDefault throws if two entries share a bus.
                    CloudOcGpu cloud = _cloudActive ? _cloud?.Gpus.SingleOrDefault(g => g.Bus == card.Bus) : null;
                    if (_cloudActive && cloud == null) continue;
                    var tune = LocalGpuBinding.MatchTuning(_working.GpuTuning, card);
                    // A preset that does not parse as a number falls back to 100, which the code
                    // treats as the default power level.
                    double pct = double.TryParse(_working.GpuTuningPreset, NumberStyles.Float, CultureInfo.InvariantCulture, out var global) ? global : 100;
                    bool perGpu = _working.ManualPowerMode == "pergpu";
                    // The cloud value wins, then smart mode pins 100, then enabled per-GPU tuning.
                    // Example: no cloud, smart off, pergpu mode and an enabled tune of 80 give 80;
                    // if the tune is disabled, the global preset is used.
                    double target = cloud?.PowerPercent ?? (_working.SmartOc.Enabled ? 100
                        : (perGpu && tune != null && tune.Enabled ? tune.TargetPercent : pct));
                    var row = rows.SingleOrDefault(r => r.bus == card.Bus);
                    // In pergpu mode a card whose tuning is disabled is skipped, while a card with
                    // no tuning (null) still passes. In drift mode, the write happens only when
                    // the resolved watts need reapplying against the current watts with a
                    // tolerance of 5.
                    if (applyPower && (_cloudActive || !perGpu || tune?.Enabled != false) && row != null && row.supports
                        && (!drift || GpuPower.DriftNeedsReapply(GpuPower.ResolveTargetWatts(target, row.defW, row.minW), row.curW, 5)))
                    {
                        // Only a non-default target is journaled before the write; a target of 100
                        // skips this step.
                        if (target != 100 && !_power.TryBeginWrite(card.Uuid, card.Bus, current, () => true, () => true))
                        { Fault(new OcRecoveryFault("power", "power_journal_failed", card.Bus, _power.LastFailure)); }
                        // A cloud write is recorded as attempted before it is made.
                        else if (!CloudAttempt(card.Bus, true))
                        { Fault(new OcRecoveryFault("power", "power_journal_failed", card.Bus, null)); }
                        else
                        {
                            var write = await _driver.WritePowerAsync(row, target, current);
                            if (!write.Ok) Fault(new OcRecoveryFault("power", "driver_power_failed", card.Bus, write.Detail));
                        }
                    }
                    else if (applyPower && row?.supports != true && cloud != null && target != 100)
                        Fault(new OcRecoveryFault("power", "power_control_unsupported", card.Bus, null));
                    if (!current()) return;
                    if (applyFan)
                    {
                        // The cloud fan value wins, then a non-empty per-GPU fan in pergpu mode,
                        // then the global fan speed.
                        string fan = cloud?.Fan ?? ((_working.ManualPowerMode == "pergpu" && !string.IsNullOrEmpty(tune?.Fan))
                            ? tune.Fan
                            : _working.FanSpeed);
                        if (!CloudAttempt(card.Bus, false))
                            Fault(new OcRecoveryFault("fans", "fan_journal_failed", card.Bus, null));
                        else if (fan == "auto")
                        {
                            // Restoring auto is attempted only when manual fan targets exist.
                            if (_fans.HasTargets && !_fans.Restore(cards, card.Bus, _driver.RestoreFanAuto, current))
                                Fault(new OcRecoveryFault("fans", "fan_auto_failed", card.Bus, _fans.LastFailure));
                        }
                        else if (int.TryParse(fan, out int fr))
                        {
                            // A value that is neither "auto" nor an integer is left unapplied
                            // without a fault.
                            if (!_fans.ApplyManual(cards, card.Bus, fr, _driver.WriteFan, current))
                                Fault(new OcRecoveryFault("fans", "driver_fan_failed", card.Bus, _fans.LastFailure));
                        }
                    }
                }
            }
            finally { _hardware.Release(); }
        }

        public async Task ApplySmartLockedAsync(Func<bool> current)
        {
            if (!ConfigureSmart()) { Fault(new OcRecoveryFault("smart", "smart_parameters_unavailable", null, null)); return; }
            var miningSelection = Volatile.Read(ref _miningSelection);
            if (miningSelection != null && (!SmartOcPreset.SupportsCoin(miningSelection.Coin) || !SmartOcPreset.SupportsMiner(miningSelection.Miner)))
            {
                Fault(new OcRecoveryFault("smart", "smart_selection_unsupported", null, null));
                _status = "partial_failure";
                return;
            }
            var inventory = await _driver.ReadInventoryAsync();
            var offsetQuery = await _driver.ReadOffsetsAsync();
            var offsetCards = offsetQuery.Cards;
            var caps = await _driver.ReadClockCapsAsync();
            // All three reads finish before the cancellation check, and a failed sync ends the
            // step.
            if (!current() || !SyncSmartLocked(inventory, offsetQuery)) return;
            var desired = new List<GpuOcSetting>();
            foreach (var card in _working.SmartOc.Cards)
            {
                var current_card = offsetCards.SingleOrDefault(g => g.Bus == card.Bus);
                if (current_card?.Core == null) continue;
                // A card that gave up is driven back to a zero core offset.
                int drifted = card.Stage == SmartOcStage.GaveUp ? 0 : card.CurrentMHz;
                if (card.Stage == SmartOcStage.Stable && current_card.Core == drifted) continue;
                if (card.Stage == SmartOcStage.GaveUp && current_card.Core == 0) continue;
                // A card already at zero with a zero target is marked Stable without any write.
                if (drifted == 0 && current_card.Core == 0 && card.TargetMHz == 0)
                { card.Stage = SmartOcStage.Stable; continue; }
                caps.TryGetValue(card.Bus, out var card_caps);
                // An unsupported memory lock is dropped, but the card still gets its core
                // settings.
                if (card.MemLockMHz > 0 && (card_caps == null || !card_caps.MemClocksMHz.Contains(card.MemLockMHz)))
                {
                    card.MemLockMHz = 0;
                    Fault(new OcRecoveryFault("smart", "smart_memory_lock_unsupported", card.Bus, null));
                }
                int plan_core = SmartOcPolicy.CoreLockNow(card);
                desired.Add(new GpuOcSetting { Bus = card.Bus, Uuid = card.Uuid, Name = card.Name,
                    CoreSet = true, CoreMHz = drifted, CoreLockSet = plan_core > 0, CoreLockMHz = plan_core,
                    MemLockSet = card.MemLockMHz > 0, MemLockMHz = card.MemLockMHz });
            }
            // Committing here still saves stage changes and sync results even when there is
            // nothing to write.
            if (desired.Count == 0) { Commit(); return; }
            // The baseline copies the set flags and identity but leaves the clock values at their
            // defaults; this is the state a rollback returns to.
            var baseline = desired.Select(g => new GpuOcSetting {
                Bus = g.Bus, Uuid = g.Uuid, Name = g.Name, CoreSet = g.CoreSet, MemSet = g.MemSet,
                CoreLockSet = g.CoreLockSet, MemLockSet = g.MemLockSet }).ToList();
            _working.GpuOcTrial = OcTrialPolicy.Start(desired, baseline, inventory.Cards.Count, DateTime.UtcNow, "smart");
            _working.GpuOcWatch = null;
            // The trial is saved before any hardware write, so a failed save leaves the cards
            // untouched.
            if (!Commit()) { _status = "save_pending"; return; }
            _trialSince = _lastHealth = _now(); _trialMinedSeconds = 0;
            Event("trial_started");
            // A failed write rolls the just-saved trial back.
            if (!await WriteTargetsLockedAsync(desired, current)) { Fault(new OcRecoveryFault("smart", "smart_step_apply_failed", null, null)); await RollbackLockedAsync(_working.GpuOcTrial, "could not apply smart step", current); }
            else _status = "smart";
        }
    }
}
