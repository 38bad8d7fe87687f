/*
 * After a start, this reapplies saved GPU clock settings under the async lock `_owner`. The
 * targets come either from the cloud configuration or from the local paused-trial or known-good
 * lists. A trial is recorded with each requested setting plus a lock-free baseline copy and
 * committed before anything is written to the driver. The final `_status` is one of
 * partial_failure, save_pending, applied or manual, and a generation snapshot lets the call stop
 * if it has become stale.
 */
using LanviTia;

namespace Torvovo.Control;

public sealed partial class HostOcExecutionService
{
	public async Task ApplyAfterStartAsync(
		Func<bool> current,
		CancellationToken cancellation = default)
	{
		// `StillCurrent` becomes false once the caller's predicate fails or `_generation` moves
		// past this snapshot, and it is checked again after each await.
		var generation = Interlocked.Read(in _generation);
		bool StillCurrent() => current() && Interlocked.Read(in _generation) == generation;
		await _owner.WaitAsync(cancellation);
		try
		{
			try
			{
				_working = _read();
				// These early returns leave `_status` untouched, though `finally` still refreshes.
				if (!StillCurrent() || _cloudSelected && !_cloudActive) return;
				if (!_cloudSelected && !_working.OverclockEnabled) return;
				// An already recorded trial is never replaced here.
				if (_working.GpuOcTrial != null) return;
				if (!_cloudActive && _working.SmartOc.Enabled)
				{
					await ApplySmartLockedAsync(StillCurrent);
					return;
				}
				bool anyTarget;
				if (_cloudActive)
				{
					var cloud = _cloud;
					// A null cloud configuration, or one whose GPUs are all zero, counts as having
					// no target.
					anyTarget = cloud != null && cloud.Gpus.Any(g =>
						g.CoreOffset != 0 || g.MemOffset != 0 || g.CoreLock != 0 || g.MemLock != 0);
				}
				else
					anyTarget = _working.OcAdvancedEnabled
						&& (_working.OcTrialPaused.Any(g => g.AnySet)
							|| _working.GpuOcKnownGood.Any(g => g.AnySet));
				if (!anyTarget)
				{
					// With nothing to apply, a recovery record is still moved to active; if saving
					// fails, the status becomes save_pending so the save can be retried.
					var idleRecovery = _working.CloudOcRecovery;
					if (idleRecovery != null)
					{
						idleRecovery.Phase = "active";
						if (!Commit())
						{
							_recoveryPending = true;
							_status = "save_pending";
							return;
						}
					}
					_status = _powerFanPartial
						? "partial_failure"
						: _cloudActive ? "applied" : "manual";
					return;
				}
				// Any fault raised after this snapshot turns the final status into
				// partial_failure.
				var faultSequence = Interlocked.Read(in _faultSequence);
				var keepStatus = false;
				var inventory = await _driver.ReadInventoryAsync();
				var query = await _driver.ReadOffsetsAsync();
				_offsets = query.Cards;
				var caps = await _driver.ReadClockCapsAsync();
				if (!StillCurrent()) return;
				var requested = new List<GpuOcSetting>();
				if (_cloudActive && _cloud != null)
				{
					foreach (var target in _cloud.Gpus)
					{
						var uuid = _working.CloudOcRecovery!.TargetUuids[target.Bus];
						var setting = new GpuOcSetting
						{ Bus = target.Bus, Name = target.Name, Uuid = uuid };
						// `SingleOrDefault` throws if two rows share a bus, and that lands in the
						// catch as oc_apply_failed.
						var record = query.Cards.SingleOrDefault(row => row.Bus == target.Bus);
						if (target.CoreOffset != 0 && record is { CoreEditable: true })
						{
							setting.CoreSet = true;
							// For example, an offset of 250 against a range of -200..200 is
							// applied as 200.
							setting.CoreMHz = Math.Clamp(
								target.CoreOffset, record.CoreMin, record.CoreMax);
						}
						else if (target.CoreOffset != 0)
							Fault(new OcRecoveryFault(
								"clocks",
								"core_offset_unsupported",
								target.Bus));
						if (target.MemOffset != 0 && record is { MemoryEditable: true })
						{
							setting.MemSet = true;
							setting.MemMHz = Math.Clamp(
								target.MemOffset, record.MemoryMin, record.MemoryMax);
						}
						else if (target.MemOffset != 0)
							Fault(new OcRecoveryFault(
								"clocks",
								"memory_offset_unsupported",
								target.Bus));
						// When the bus has no caps entry, `targetCaps` stays default and
						// `Validate` judges with that.
						caps.TryGetValue(target.Bus, out var targetCaps);
						if (target.CoreLock > 0)
						{
							if (GpuClockLock.Validate(
								targetCaps, target.CoreLock, null,
								target.Name, target.Bus) == null)
							{
								setting.CoreLockSet = true;
								setting.CoreLockMHz = target.CoreLock;
							}
							else
								Fault(new OcRecoveryFault(
									"clocks",
									"core_lock_unsupported",
									target.Bus));
						}
						if (target.MemLock > 0)
						{
							if (GpuClockLock.Validate(
								targetCaps, null, target.MemLock,
								target.Name, target.Bus) == null)
							{
								setting.MemLockSet = true;
								setting.MemLockMHz = target.MemLock;
							}
							else
								Fault(new OcRecoveryFault(
									"clocks",
									"memory_lock_unsupported",
									target.Bus));
						}
						if (setting.AnySet) requested.Add(setting);
					}
				}
				else if (_working.OcAdvancedEnabled)
				{
					// Paused trial settings take precedence over known-good ones whenever any
					// exist.
					foreach (var source in _working.OcTrialPaused.Count > 0
						? _working.OcTrialPaused
						: _working.GpuOcKnownGood)
					{
						// The bus and name are taken from the matching live card, not from the
						// saved setting.
						var live = OcOffsetOwnership.ResolvePhysicalCard(
							source, inventory.Cards, false);
						if (live == null)
						{
							Fault(new OcRecoveryFault(
								"clocks",
								"clock_target_unavailable",
								source.Bus));
							_status = "partial_failure";
							continue;
						}
						var setting = source.Clone();
						setting.Bus = live.Bus;
						setting.Name = live.Name;
						requested.Add(setting);
					}
				}
				if (requested.Count > 0)
				{
					// If the offset query failed, rows with only offsets are dropped, and the
					// remaining rows keep just their locks. For example, a row with core offset
					// and core lock keeps only the lock.
					if (!query.Ok && requested.Any(row => row.AnyOffsetSet))
					{
						Fault(new OcRecoveryFault(
							"clocks",
							"offset_query_failed",
							Detail: query.Detail));
						requested.RemoveAll(row => row.AnyOffsetSet && !row.AnyLockSet);
						foreach (var selected in requested)
							selected.CoreSet = selected.MemSet = false;
					}
					// Each baseline has its locks turned off but keeps the requested lock values
					// in the `Original*` fields.
					var safe = requested.Select(setting =>
						{
							var baseline = setting.Clone();
							baseline.CoreLockSet = false;
							baseline.MemLockSet = false;
							baseline.OriginalCoreLockSet = setting.CoreLockSet;
							baseline.OriginalCoreLockMHz = setting.CoreLockMHz;
							baseline.OriginalCoreLockHasDefault = setting.CoreLockHasDefault;
							baseline.OriginalMemLockSet = setting.MemLockSet;
							baseline.OriginalMemLockMHz = setting.MemLockMHz;
							baseline.OriginalMemLockHasDefault = setting.MemLockHasDefault;
							return baseline;
						}).ToList();
					_working.GpuOcTrial = OcTrialPolicy.Start(
						requested, safe, inventory.Cards.Count, DateTime.UtcNow,
						_cloudActive ? "cloud" : "startup-replay", 10);
					var cloudRecovery = _working.CloudOcRecovery;
					if (cloudRecovery != null)
					{
						cloudRecovery.ClocksStarted = true;
						cloudRecovery.Phase = "clock_applying";
					}
					// The trial is committed before `WriteTargetsLockedAsync`, so the stored state
					// shows a trial before any clocks change.
					if (!Commit())
					{
						_recoveryPending = true;
						_status = "save_pending";
						return;
					}
					// Trial timers start only once the commit has succeeded.
					_trialSince = _lastHealth = _now();
					_trialMinedSeconds = 0;
					Event("trial_started", null, false);
					if (!await WriteTargetsLockedAsync(requested, StillCurrent))
					{
						_status = "partial_failure";
						keepStatus = true;
					}
				}
				// This runs even when nothing was requested, for example when every target
				// faulted.
				var finalRecovery = _working.CloudOcRecovery;
				if (finalRecovery != null)
				{
					finalRecovery.Phase = "active";
					if (!Commit())
					{
						_recoveryPending = true;
						_status = "save_pending";
						keepStatus = true;
					}
				}
				// A partial_failure or save_pending set earlier in this call is kept rather than overwritten.
				if (!keepStatus)
					_status = _powerFanPartial
						|| faultSequence != Interlocked.Read(in _faultSequence)
						? "partial_failure"
						: _cloudActive ? "applied" : "manual";
			}
			catch (Exception error)
			{
				// Only the exception type name is recorded as detail.
				Fault(new OcRecoveryFault(
					"clocks",
					"oc_apply_failed",
					Detail: error.GetType().Name));
				_status = "partial_failure";
			}
		}
		finally
		{
			// This runs on every exit, including the early returns, before the lock is released.
			Refresh();
			_owner.Release();
		}
	}
}
