/*
 * Reads this device's cloud overclock profile and checks it against local settings and GPUs. It
 * saves a durable recovery record before any hardware write, applies power limit and fan per GPU,
 * applies clock offsets and locks later while mining, and restores defaults on failure or stop. A
 * UI attached to a control host leaves both the read and the apply to the host. Staleness is
 * tracked with a snapshot of _miningReconnectGeneration plus the published profile or session
 * reference, so a superseded run stops without changing state. _ocGate and _fanApplyLock serialize
 * publishing with other OC and fan writers. The expected order is PrepareCloudOcForStartAsync,
 * then ApplyCloudOcPowerFanAsync, then ApplyCloudOcClocksAsync, and RestoreCloudOcDefaultsAsync on
 * stop or exit.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Path = System.IO.Path;

namespace LanviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns either a valid profile with a null failure code, or a null profile with a failure
    /// code. The optional recoverAccount callback is used at most once, only to retry after a 401
    /// in account-control mode.
    /// </summary>
    private async Task<(CloudOcProfile Profile, string Failure)> ReadCloudOcProfileAsync(string id, FleetSessionData session, Func<FleetSessionData, CancellationToken, Task<FleetSessionData>> recoverAccount = null)
    {
        if (IsControlHostUi)
        {
            // The account scope is captured before the await so that a sign-out or account switch
            // during the host request discards its answer.
            var scope = FleetUiAccountScope;
            var hostResult = await HostFleetRequestAsync("fleet.cloud-oc", null, default);
            if (!FleetUiSignedIn || scope != FleetUiAccountScope) return (null, "cloud_oc_account_changed");
            var hostFailure = CloudOcResponseFailure(hostResult);
            if (hostFailure != null) return (null, hostFailure);
            var hostBody = hostResult.Body;
            // The host path needs only a "profile" property. It does no device_uuid check, and it
            // reports any profile that fails Valid() as missing.
            if (hostBody is { } hostItem && hostItem.TryGetProperty("profile", out var hostProfile))
            {
                try
                {
                    var hostParsed = hostProfile.Deserialize<CloudOcProfile>();
                    return hostParsed?.Valid() == true ? (hostParsed, null) : (null, "cloud_oc_profile_missing");
                }
                catch (JsonException)
                {
                    return (null, "cloud_oc_profile_invalid");
                }
            }
            return (null, "cloud_oc_invalid_response");
        }
        // This one 8-second token bounds the first request, the account recovery callback and the
        // retry together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        // A heartbeat token from the client root is sent only when account control is off;
        // account-control requests rely on the session token alone.
        var result = await Fleet.CloudOcAsync(id, session?.Token, Fleet.UsesAccountControl ? null : UnifiedBroadcastCache.ReadHeartbeatToken(ClientRootDir()), timeout.Token);
        FleetSessionData recovered = null;
        // The assignment to recovered inside the condition runs only after the 401, mode, session
        // and callback checks all pass. A null result from the callback skips the retry and keeps
        // the 401 result.
        if (result.Status == 401 && Fleet.UsesAccountControl && session != null && recoverAccount != null &&
            (recovered = await recoverAccount(session, timeout.Token)) != null)
        {
            result = await Fleet.CloudOcAsync(id, recovered.Token, null, timeout.Token);
        }
        var failure = CloudOcResponseFailure(result);
        if (failure != null)
        {
            RecordClientFault("cloud-oc-read", failure, $"HTTP status: {result.Status}\nResponse size: {result.ResponseBytes}\nParse offset: {result.ParseOffset}", fleetFault: FleetPollFault.FromResult(result, DateTimeOffset.UtcNow));
            return (null, failure);
        }
        // The body must be a JSON object with a string device_uuid and a profile property of any
        // kind, including JSON null, which is handled below.
        if (result.Body is not { ValueKind: JsonValueKind.Object } item || item.TryGetProperty("device_uuid", out var device) is false || device.ValueKind != JsonValueKind.String || item.TryGetProperty("profile", out var profileElement) is false)
        {
            RecordClientFault("cloud-oc-read", "cloud_oc_invalid_response");
            return (null, "cloud_oc_invalid_response");
        }
        // A profile addressed to a different device id is rejected even though the request
        // succeeded.
        if (device.GetString() != id)
        {
            RecordClientFault("cloud-oc-read", "cloud_oc_device_mismatch");
            return (null, "cloud_oc_device_mismatch");
        }
        string profileFailure;
        try
        {
            var profile = profileElement.Deserialize<CloudOcProfile>();
            if (profile?.Valid() == true) return (profile, null);
            // JSON null means no profile is assigned, which is a normal state. Any other value
            // that deserializes to null or fails Valid() counts as invalid.
            profileFailure = profileElement.ValueKind == JsonValueKind.Null ? "cloud_oc_profile_missing" : "cloud_oc_profile_invalid";
        }
        catch (JsonException)
        {
            profileFailure = "cloud_oc_profile_invalid";
        }
        // A missing profile is returned to the caller without recording a client fault.
        if (profileFailure != "cloud_oc_profile_missing") RecordClientFault("cloud-oc-read", profileFailure);
        return (null, profileFailure);
    }

    /// <summary>
    /// Decides whether cloud OC owns this start and leaves the outcome in _cloudOcStatus. The
    /// profile is published as active only after its recovery record has been saved, and power and
    /// fan are applied only after that.
    /// </summary>
    private async Task PrepareCloudOcForStartAsync(bool reconnect, string expectedPolicyKey)
    {
        if (IsControlHostUi)
        {
            // The desktop UI host owns the HTTP poll and the one cached read token.
            await RequestHostStateRefreshAsync(true);
            return;
        }
        // Cloud Fleet is not a standard OC profile. It needs its own poll and session
        // cleanup order instead of being mixed into the manual OC UI.
        if (!NetbarOcLink.ShouldApplyOcOnStart(reconnect, _ocNeedsReapplyOnStart))
        {
            return;
        }
        // If this counter changes during any await, the run has been superseded by a newer start
        // or stop and must not touch shared state.
        int generation = _miningReconnectGeneration;
        if (Fleet.UsesAccountControl)
        {
            var candidate = _fleetSession;
            // A resume is tried only for a session that is not an account-control session or that
            // belongs to another device. A 6-second budget bounds the resume call.
            if (candidate is not null && (!candidate.AccountControl || !IsCurrentFleetDevice(candidate.DeviceUuid)))
            {
                using var resumeBudget = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                var id = await ResolveFleetDeviceIdAsync();
                // The session and generation are checked again after the await so that a resume
                // never runs against a session that was replaced meanwhile.
                if (id != null && ReferenceEquals(_fleetSession, candidate) && generation == _miningReconnectGeneration)
                {
                    try { await ResumeAccountFleetSessionAsync(candidate, id, resumeBudget.Token); } catch (OperationCanceledException) { }
                }
            }
        }
        // Captured after the optional resume, so StillCurrent compares against the session this
        // run actually uses. SameGeneration ignores session replacement and is used where only a
        // newer start should silence this run.
        var sourceSession = _fleetSession;
        bool SameGeneration() => generation == _miningReconnectGeneration;
        bool StillCurrent() => generation == _miningReconnectGeneration && ReferenceEquals(_fleetSession, sourceSession);
        CloudOcProfile published = null;
        try
        {
            // Per-start state is cleared before any wait, so an early return below leaves no
            // leftover profile, plan or failure from an earlier start.
            if (!StillCurrent()) return;
            _cloudOcReadFailure = null;
            _cloudOcActive = false;
            _cloudOcProfile = null;
            _cloudOcHandledStart = false;
            _cloudOcPartialControls = false;
            _cloudOcClockPlan = [];
            // The wait for a pending OC stop is capped at OcStopWaitLimit. If the stop is still
            // running afterwards, the start is marked handled with reset_pending and nothing is
            // applied.
            if (!_ocStopTask.IsCompleted)
            {
                await Task.WhenAny(_ocStopTask, Task.Delay(OcStopWaitLimit));
            }
            if (!StillCurrent()) return;
            if (!_ocStopTask.IsCompleted)
            {
                _cloudOcHandledStart = true;
                _cloudOcStatus = "reset_pending";
                return;
            }
            // A leftover recovery record means an earlier cloud OC was never fully undone, so
            // defaults are restored first. If the record survives the restore, this start gives up
            // with reset_pending.
            if (_settings.CloudOcRecovery != null)
            {
                await RestoreCloudOcDefaultsAsync();
                if (!StillCurrent()) return;
                if (_settings.CloudOcRecovery != null)
                {
                    _cloudOcHandledStart = true;
                    _cloudOcStatus = "reset_pending";
                    return;
                }
            }
            _cloudOcActive = false;
            _cloudOcProfile = null;
            // WaitAsync throws a TimeoutException after 3 seconds. The outer catch turns it into
            // unavailable, or reset_pending if a recovery record exists.
            var id = await ResolveFleetDeviceIdAsync().WaitAsync(TimeSpan.FromSeconds(3));
            if (!StillCurrent()) return;
            if (id is null)
            {
                _cloudOcStatus = "unavailable";
                return;
            }
            if (!StillCurrent()) return;
            // After a successful resume, the callback saves the resumed session and makes it the
            // cloud OC source session only while this run is current. It returns null when the run
            // was superseded, so the read does not retry.
            var (profile, readFailure) = await ReadCloudOcProfileAsync(id, sourceSession, async (candidate, token) =>
            {
                var recovered = await Fleet.ResumeAccountSessionAsync(candidate, token);
                if (StillCurrent() && Fleet.Session != null)
                {
                    _cloudOcSourceSession = Fleet.Session;
                    FleetPairingStore.Save(Fleet.SessionStateJson());
                }
                return recovered != null && StillCurrent() ? recovered : null;
            });
            if (!StillCurrent()) return;
            if (profile is null)
            {
                _cloudOcReadFailure = readFailure;
                // Failure codes map to statuses: profile_invalid gives invalid, profile_missing
                // gives idle, and every other code gives unavailable.
                _cloudOcStatus = readFailure == "cloud_oc_profile_invalid" ? "invalid" : readFailure == "cloud_oc_profile_missing" ? "idle" : "unavailable";
                return;
            }
            // A profile written for a different start policy is ignored as idle rather than
            // reported as a fault.
            if (!profile.MatchesStartPolicy(expectedPolicyKey))
            {
                _cloudOcStatus = "idle";
                return;
            }
            _cloudOcRevision = profile.Revision;
            // An issue recorded against an older revision is dropped so it is not shown for this
            // revision.
            if (_cloudOcIssue?.revision != profile.Revision)
            {
                _cloudOcIssue = null;
            }
            if (!profile.Enabled)
            {
                // A disabled profile is a valid idle state, not an operator-actionable
                // hardware issue. Clear any stale issue and do not record an app failure.
                _cloudOcIssue = null;
                _cloudOcStatus = "disabled";
                return;
            }
            // From here on, cloud OC owns this start even when a later check stops the apply.
            _cloudOcHandledStart = true;
            // These checks are repeated under both locks before publishing, because settings can
            // change during the awaits in between.
            if (!IsRunningAsAdministrator() || !OcMasterOn() || SmartOcOn() || ThermalOwnsPowerAndFan())
            {
                _cloudOcStatus = "permission_required";
                AppendLog(Txt("Cloud OC was not applied. Run Torvovo as administrator, enable OC and select manual controls. Mining continues.", "云 OC 未应用。请以管理员身份运行 Torvovo，开启 OC 超频并选用手动控制。挖矿继续。"));
                return;
            }
            // Only nonzero clock offsets or locks need advanced controls; power limit and fan
            // alone do not.
            if (profile.Gpus.Any(g => g.CoreOffset != 0 || g.MemOffset != 0 || g.CoreLock != 0 || g.MemLock != 0) && !OcAdvancedOn())
            {
                _cloudOcStatus = "permission_required";
                AppendLog(Txt("Cloud OC needs Clock offsets (advanced). Turn it on in Fleet or on this PC, then restart the miner to apply the saved settings. Mining continues.", "云 OC 频率参数需要开启「频率偏移(高级)」。可在群控网页或本机开启，重启内核后应用已保存的参数。挖矿继续。"));
                return;
            }
            var rows = await Task.Run(GpuService.Query);
            if (!StillCurrent()) return;
            // Each profile GPU must match exactly one queried row by PCI bus and case-insensitive
            // name. For example, zero or two rows for bus 3 give hardware_changed, reported
            // against the first such GPU.
            if (profile.Gpus.Any(p => rows.Count(g => PciBusMatches(g.Bus, p.Bus) && g.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) != 1))
            {
                _cloudOcStatus = "hardware_changed";
                var changed = profile.Gpus.First(p => rows.Count(g => PciBusMatches(g.Bus, p.Bus) && g.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) != 1);
                ReportCloudOcIssue("hardware_mismatch", "The selected GPU is missing, ambiguous or unsupported.", profile, changed.Bus);
                return;
            }
            // ToDictionary throws if two profile entries share a bus. The outer catch handles that
            // as an apply error.
            var targetUuids = profile.Gpus.ToDictionary(p => p.Bus, p => rows.First(g => PciBusMatches(g.Bus, p.Bus)).Uuid);
            // Each matched UUID must be a physical GPU, and the UUIDs must be distinct so that no
            // two targets resolve to the same card.
            if (targetUuids.Values.Any(uuid => !GpuService.IsPhysicalGpuUuid(uuid)) || targetUuids.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != targetUuids.Count)
            {
                _cloudOcStatus = "hardware_changed";
                ReportCloudOcIssue("hardware_mismatch", "GPU identity unavailable or ambiguous.", profile);
                return;
            }
            if (profile.Gpus.Any(g => g.CoreOffset != 0 || g.MemOffset != 0 || g.CoreLock != 0 || g.MemLock != 0))
            {
                // OC writes are relative to the current driver values. Refresh both rows
                // and limits immediately before the manual apply so its first offset delta
                // cannot double-count the switch cycle's cached values.
                var query = await RefreshOcQueryAsync();
                await RefreshOcClockCapsAsync();
                if (!StillCurrent()) return;
                // If the driver query fails, the clock plan stays empty and is marked partial;
                // power and fan settings are still applied.
                if (!query.Ok)
                {
                    _cloudOcPartialControls = true;
                    ReportCloudOcIssue("driver_query", query.Error ?? "Could not read current clock values.", profile);
                }
                else
                {
                    // The callback runs once for each GPU or clock group the plan cannot cover, so
                    // skipped items surface as issues while the rest of the plan still applies.
                    _cloudOcClockPlan = BuildCloudOcClockPlan(profile, _ocLastQuery ?? [], _ocClockCaps, (bus, reason) =>
                    {
                        _cloudOcPartialControls = true;
                        ReportCloudOcIssue("clock_unavailable", reason, profile, bus);
                    });
                }
            }
            if (!StillCurrent()) return;
            // This gate serializes with ApplyOcAsync and ensures a stale task cannot publish
            // after a fresh cycle started.
            await _ocGate.WaitAsync();
            try
            {
                // Both locks are held while publishing. ApplyCloudOcPowerFanAsync takes
                // _fanApplyLock again itself, so it must run only after both are released here.
                await _fanApplyLock.WaitAsync();
                try
                {
                    if (!StillCurrent()) return;
                    // An active profile or an existing recovery record means another cycle still
                    // owns the hardware.
                    if (_cloudOcActive || _settings.CloudOcRecovery != null)
                    {
                        _cloudOcStatus = "reset_pending";
                        return;
                    }
                    if (!IsRunningAsAdministrator() || !OcMasterOn() || SmartOcOn() || ThermalOwnsPowerAndFan() || _thermalBusy || _performanceBusy || profile.Gpus.Any(g =>
                        g.CoreOffset != 0 || g.MemOffset != 0 || g.CoreLock != 0 || g.MemLock != 0) && !OcAdvancedOn())
                    {
                        _cloudOcStatus = "permission_required";
                        return;
                    }
                    // The record snapshots the local known-good, paused and pending OC settings
                    // together with the targets and their UUIDs, with phase power_fan_applying, so
                    // the pre-cloud state can be rebuilt after a crash.
                    _settings.CloudOcRecovery = new CloudOcRecoveryState
                    {
                        PolicyKey = profile.PolicyKey,
                        StageVersion = 1,
                        Phase = "power_fan_applying",
                        PowerFanJournalVersion = 1,
                        LocalKnownGood = _settings.GpuOcKnownGood.Select(g => g.Clone()).ToList(),
                        LocalPaused = _settings.OcTrialPaused.Select(g => g.Clone()).ToList(),
                        LocalPending = CopyCloudOcValue<List<GpuCoreLockPending>>(_settings.GpuCoreLockPending),
                        Targets = CopyCloudOcValue<List<CloudOcGpu>>(profile.Gpus),
                        TargetUuids = targetUuids
                    };
                    SyncCloudOcHardwareOwnership();
                    if (!PersistOcState(report: false))
                    {
                        // The first write has not touched hardware. Never make a best-effort
                        // overclock survive a crash without the durable recovery record.
                        _settings.CloudOcRecovery = null;
                        SyncCloudOcHardwareOwnership();
                        _cloudOcStatus = "save_failed";
                        return;
                    }
                    Interlocked.Increment(ref _fanApplyGen);
                    // Volatile writes publish the device id and source session so that readers on
                    // other threads see them in order.
                    Volatile.Write(ref _cloudOcDeviceId, id);
                    Volatile.Write(ref _cloudOcSourceSession, sourceSession);
                    _cloudOcProfile = profile;
                    _cloudOcActive = true;
                    _cloudOcStatus = "ready";
                    published = profile;
                }
                finally
                {
                    _fanApplyLock.Release();
                }
            }
            finally
            {
                _ocGate.Release();
            }
            UpdatePerformanceControlsEnabled();
            RefreshOcUi();
            // Power and fan are applied outside the locks after the UI refresh. If the session
            // changed during that apply while this profile is still published, the apply is rolled
            // back without counting it as a hardware failure.
            await ApplyCloudOcPowerFanAsync(generation, rows);
            if (SameGeneration() && !StillCurrent() && ReferenceEquals(_cloudOcProfile, profile)) await RecoverFailedCloudOcPowerFanAsync(profile, false);
        }
        catch (Exception error)
        {
            // A newer start owns all cloud OC state, so a superseded run reports nothing and
            // changes nothing.
            if (!SameGeneration()) return;
            // During disable/revision/stop, the poll is superseded. Do not expose an issue
            // for a published revision that no longer owns the current session.
            if (StillCurrent() || ReferenceEquals(_cloudOcProfile, published) && published != null)
            {
                ReportCloudOcIssue("apply_error", error.ToString(), published);
            }
            // A published profile is rolled back. If that rollback throws, reset_pending is kept,
            // but only while no newer start has taken over.
            if (published != null && _cloudOcActive && ReferenceEquals(_cloudOcProfile, published))
            {
                try { await RecoverFailedCloudOcPowerFanAsync(published); }
                catch { if (SameGeneration()) _cloudOcStatus = "reset_pending"; }
            }
            else if (StillCurrent())
            {
                // When nothing was published, the status depends only on whether an unfinished
                // recovery record is still waiting to be reset.
                _cloudOcHandledStart = _settings.CloudOcRecovery != null;
                _cloudOcStatus = _cloudOcHandledStart ? "reset_pending" : "unavailable";
            }
        }
    }

    /// <summary>
    /// Builds one OcChange per GPU that still has clock work, reporting every skipped GPU or clock
    /// group through the unsupported callback. For example, two query rows on the target's bus
    /// cause unsupported(bus, "...") and no change for that GPU.
    /// </summary>
    internal static List<OcChange> BuildCloudOcClockPlan(CloudOcProfile profile, IEnumerable<OcHelperClient.GpuInfo> query, IReadOnlyDictionary<int, GpuClockCaps> caps, Action<int, string> unsupported)
    {
        // Rows with an unknown bus are dropped. The lookup returns an empty sequence for a bus
        // that is absent, which becomes the zero-match case instead of an exception.
        var byBus = query.Where(g => g.BusKnown).ToLookup(g => g.BusId);
        var plan = new List<OcChange>();
        foreach (var target in profile.Gpus)
        {
            if (target.CoreOffset == 0 && target.MemOffset == 0 && target.CoreLock == 0 && target.MemLock == 0) continue;
            var matches = byBus[target.Bus].ToArray();
            if (matches.Length != 1 || !matches[0].Name.Equals(target.Name, StringComparison.OrdinalIgnoreCase))
            {
                unsupported(target.Bus, "Clock control target is unavailable or ambiguous.");
                continue;
            }
            var row = matches[0];
            // A bus with no caps entry leaves limits at its default value, and ClockClaim still
            // receives it.
            caps.TryGetValue(target.Bus, out var limits);
            var change = new OcChange(target.Bus,
                UnsupportedGroup(target.CoreOffset, row.OC.Core.Found && row.OC.Core.Editable, "Core offset", unsupported, target.Bus),
                UnsupportedGroup(target.MemOffset, row.OC.Mem.Found && row.OC.Mem.Editable, "Memory offset", unsupported, target.Bus),
                ClockClaim(target.CoreLock, true, unsupported, target.Bus, target.Name, limits),
                ClockClaim(target.MemLock, false, unsupported, target.Bus, target.Name, limits));
            // A change is kept only if at least one offset or lock survived the support checks.
            if (change.AnyOffset || change.AnyLock) plan.Add(change);
        }
        return plan;
    }

    /// <summary>
    /// Writes power and then fan for each target in order and stops at the first false result.
    /// stillCurrent is checked before and after every await, so a superseded run returns
    /// Interrupted even when a write failed. For example, if the second target's fan write returns
    /// false, the result is Failed and the first target stays written.
    /// </summary>
    internal static async Task<CloudOcPowerFanOutcome> ApplyCloudPowerFanSequenceAsync<T>(
        IEnumerable<T> targets, Func<bool> stillCurrent, Func<T, Task<bool>> power, Func<T, Task<bool>> fan)
    {
        try
        {
            foreach (var target in targets)
            {
                if (!stillCurrent()) return CloudOcPowerFanOutcome.Interrupted;
                var powerResult = await power(target);
                if (!stillCurrent()) return CloudOcPowerFanOutcome.Interrupted;
                if (!powerResult) return CloudOcPowerFanOutcome.Failed;
                var fanResult = await fan(target);
                if (!stillCurrent()) return CloudOcPowerFanOutcome.Interrupted;
                if (!fanResult) return CloudOcPowerFanOutcome.Failed;
            }
            return CloudOcPowerFanOutcome.Applied;
        }
        catch (CloudOcWalPersistenceException)
        {
            return stillCurrent() ? CloudOcPowerFanOutcome.PersistenceFailed : CloudOcPowerFanOutcome.Interrupted;
        }
        catch
        {
            return stillCurrent() ? CloudOcPowerFanOutcome.Failed : CloudOcPowerFanOutcome.Interrupted;
        }
    }

    /// <summary>
    /// Overload for callers that do not need to know whether the bus was newly journaled.
    /// </summary>
    private bool RecordCloudOcPowerFanAttempt(CloudOcProfile profile, int bus, bool power)
    {
        return RecordCloudOcPowerFanAttempt(profile, bus, power, out _);
    }

    /// <summary>
    /// Adds the bus to the power or fan attempt list and saves it to disk before a hardware write.
    /// It requires a record for the same policy with stage and journal version 1 and both lists
    /// present. A bus already in the list returns true without saving again.
    /// </summary>
    private bool RecordCloudOcPowerFanAttempt(CloudOcProfile profile, int bus, bool power, out bool added)
    {
        added = false;
        var state = _settings.CloudOcRecovery;
        if (state == null || state.PolicyKey != profile.PolicyKey || state.StageVersion != 1 || state.PowerFanJournalVersion != 1 ||
            state.PowerAttemptedBuses == null || state.FanAttemptedBuses == null) return false;
        var list = power ? state.PowerAttemptedBuses : state.FanAttemptedBuses;
        if (list.Contains(bus)) return true;
        list.Add(bus);
        if (PersistOcState(report: false))
        {
            added = true;
            return true;
        }
        // If the save fails, the bus is removed again so the in-memory list matches what is on
        // disk.
        list.Remove(bus);
        return false;
    }

    /// <summary>
    /// The profile is unpublished first, so any apply still running sees itself as stale. A failed
    /// save of the resetting phase sets reset_pending but does not stop the restore. After the
    /// restore, a cleared record gives partial_failure for a hardware failure and save_failed
    /// otherwise.
    /// </summary>
    private async Task RecoverFailedCloudOcPowerFanAsync(CloudOcProfile profile, bool hardwareFailure = true)
    {
        var generation = _miningReconnectGeneration;
        _cloudOcActive = false;
        _cloudOcProfile = null;
        if (_settings.CloudOcRecovery is { } state) state.Phase = "resetting_power_fan";
        if (!PersistOcState(report: false)) _cloudOcStatus = "reset_pending";
        await RestoreCloudOcDefaultsAsync(true, true);
        // If a newer run or another published profile took over during the restore, its status is
        // left alone.
        if (generation != _miningReconnectGeneration || _cloudOcProfile != null) return;
        if (_settings.CloudOcRecovery == null) _cloudOcStatus = hardwareFailure ? "partial_failure" : "save_failed";
        KickFleetReport();
    }

    /// <summary>
    /// Applies the published profile's power limit and fan per GPU using the rows queried before
    /// publishing. Applied and Interrupted outcomes leave the status as it is.
    /// </summary>
    private async Task ApplyCloudOcPowerFanAsync(int generation, List<GpuService.GpuRow> rows)
    {
        if (!_cloudOcActive || _cloudOcProfile is not { } profile) return;
        CloudOcPowerFanOutcome outcome;
        await _fanApplyLock.WaitAsync();
        try
        {
            outcome = await ApplyCloudPowerFanSequenceAsync(profile.Gpus, () => generation == _miningReconnectGeneration && ReferenceEquals(_cloudOcProfile, profile),
                async target =>
                {
                    var row = rows.FirstOrDefault(g => PciBusMatches(g.Bus, target.Bus) && g.Name.Equals(target.Name, StringComparison.OrdinalIgnoreCase));
                    // The power step saves the selection, journals the power bus, writes the limit
                    // and then journals the fan bus. Each bus is therefore on disk before its
                    // hardware is touched, and the fan step itself journals nothing.
                    if (row is null || !PersistCloudOcSelection(profile, target)) return false;
                    if (!RecordCloudOcPowerFanAttempt(profile, target.Bus, true) || !await GpuService.WritePowerLimitAsync(row.Bus, target.PowerLimit)) return false;
                    return RecordCloudOcPowerFanAttempt(profile, target.Bus, false);
                }, async target =>
                {
                    var row = rows.FirstOrDefault(g => PciBusMatches(g.Bus, target.Bus) && g.Name.Equals(target.Name, StringComparison.OrdinalIgnoreCase));
                    if (row is null) return false;
                    var result = await GpuService.WriteFanOutcomeAsync(row.Bus, target.Fan);
                    // Any fan outcome other than Failed counts as success.
                    return result != FanWriteOutcome.Failed;
                });
        }
        finally
        {
            _fanApplyLock.Release();
        }
        if (generation == _miningReconnectGeneration && ReferenceEquals(_cloudOcProfile, profile))
        {
            if (outcome is CloudOcPowerFanOutcome.Failed or CloudOcPowerFanOutcome.PersistenceFailed)
            {
                if (outcome == CloudOcPowerFanOutcome.PersistenceFailed) ReportCloudOcIssue("recovery_save", "Could not save the recovery record before a hardware write.", profile);
                else if (_cloudOcIssue?.revision != profile.Revision) ReportCloudOcIssue("apply_error", "Could not apply power or fan settings.", profile);
                await RecoverFailedCloudOcPowerFanAsync(profile, outcome == CloudOcPowerFanOutcome.Failed);
            }
        }
    }

    /// <summary>
    /// Applies the prepared clock plan while mining with a published profile. An empty plan only
    /// moves the recovery phase to active and sets the final status.
    /// </summary>
    private async Task ApplyCloudOcClocksAsync()
    {
        if (!_cloudOcActive || _cloudOcProfile == null || !_isMining) return;
        var profile = _cloudOcProfile;
        var generation = _miningReconnectGeneration;
        bool StillCurrent() => generation == _miningReconnectGeneration && ReferenceEquals(_cloudOcProfile, profile);
        if (!StillCurrent()) return;
        if (_cloudOcClockPlan.Count == 0)
        {
            if (_settings.CloudOcRecovery is { } empty)
            {
                empty.Phase = "active";
                if (!PersistOcState(report: false))
                {
                    await RecoverFailedCloudOcPowerFanAsync(profile, false);
                    return;
                }
            }
            if (!_cloudOcPartialControls) _cloudOcIssue = null;
            _cloudOcStatus = _cloudOcPartialControls ? "partial_failure" : "applied";
            // Board-power modification changes the settable cap. Do not keep the old
            // earlier value in the GPU status until the background refresh happens.
            RefreshGpuCapsAsync(true);
            return;
        }
        (string reason, string detail) result;
        // An exception becomes reason apply_pending, which is reported as clock_write and ends in
        // partial_failure.
        try { result = await ApplyOcAsync(_cloudOcClockPlan, "cloud", null, StillCurrent, () => _isMining); }
        catch (Exception error) { result = ("apply_pending", error.ToString()); }
        if (!StillCurrent()) return;
        var reason = result.reason;
        if (reason is not null and not "cancelled")
        {
            // Issue kinds map as follows: save_pending to recovery_save, hardware_changed to
            // hardware_mismatch, and any other reason to clock_write. A cancelled apply is not
            // reported.
            ReportCloudOcIssue(reason == "save_pending" ? "recovery_save" : reason == "hardware_changed" ? "hardware_mismatch" : "clock_write", $"{reason}\n{result.detail}", profile);
        }
        if (result.reason == "save_pending")
        {
            // Unless the record shows clocks were started, the restore is told the failure
            // happened before any cloud clocks were written.
            var preClocksUnknown = _settings.CloudOcRecovery?.ClocksStarted != true;
            _cloudOcActive = false;
            _cloudOcProfile = null;
            MarkCloudOcResetStarted();
            await RestoreCloudOcDefaultsAsync(true, preClocksUnknown);
            // reset_pending is set only when the recovery record survives the restore.
            if (_settings.CloudOcRecovery != null) _cloudOcStatus = "reset_pending";
        }
        else if (result.reason != null)
        {
            _cloudOcStatus = "partial_failure";
        }
        else
        {
            // On success without a recovery record, the status set at publish time is kept.
            if (_settings.CloudOcRecovery is { } applied)
            {
                applied.Phase = "active";
                if (!PersistOcState(report: false))
                {
                    // The durable phase above is the authoritative recovery
                    // state; never report success if it could not be saved.
                    _cloudOcStatus = "reset_pending";
                    ReportCloudOcIssue("recovery_save", "Could not save applied clock recovery state.", profile);
                }
                else
                {
                    _cloudOcStatus = _cloudOcPartialControls ? "partial_failure" : "applied";
                    if (!_cloudOcPartialControls) _cloudOcIssue = null;
                }
            }
        }
        // Refresh UI bounds after either a successful apply or a failed post-stop restore.
        RefreshGpuCapsAsync(true);
    }

    /// <summary>
    /// The profile is unpublished and the reset is marked as started before the switch-off. The
    /// finally block restores defaults even if switching off throws.
    /// </summary>
    private async Task StopOcForMiningAsync()
    {
        _cloudOcActive = false;
        MarkCloudOcResetStarted();
        try { await OnOcSwitchTurnedOffAsync(OcResetWhy.MiningStopped); }
        catch { _cloudOcStatus = "reset_pending"; }
        finally { await RestoreCloudOcDefaultsAsync(); }
    }

    /// <summary>
    /// Like the mining stop, but for app exit. A control-host UI skips it because the host owns the
    /// hardware.
    /// </summary>
    private async Task StopCloudOcForExitAsync()
    {
        if (IsControlHostUi) return;
        _cloudOcActive = false;
        MarkCloudOcResetStarted();
        try { await OnOcSwitchTurnedOffAsync(OcResetWhy.AppExit); }
        catch { _cloudOcStatus = "reset_pending"; }
        finally { await RestoreCloudOcDefaultsAsync(); }
    }

    /// <summary>
    /// Never throws. A failed restore sets reset_pending only while the same recovery record
    /// object, or the same absence of one, is still current, so a record swapped in by a newer
    /// cycle keeps its own status.
    /// </summary>
    private async Task RestoreCloudOcDefaultsAsync(bool allowWhileMining = false, bool beforeCloudClocks = false)
    {
        var expectedJournal = _settings.CloudOcRecovery;
        try
        {
            await RestoreCloudOcDefaultsCoreAsync(allowWhileMining, beforeCloudClocks);
        }
        catch
        {
            if (ReferenceEquals(_settings.CloudOcRecovery, expectedJournal)) _cloudOcStatus = "reset_pending";
        }
    }
}
