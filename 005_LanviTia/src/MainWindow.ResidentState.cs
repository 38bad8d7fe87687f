/*
 * Restores GPU power, fan and clock defaults recorded in a cloud OC recovery journal, and runs
 * this window as a presentation front end for a separate control host reached through a pipe named
 * by an environment variable. Recovery runs in three phases. First, clock markers are reconciled
 * under _ocGate. Next, power and fan are reset under _fanApplyLock. Last, the journal is cleared
 * and persisted with both locks held, taken in the order _ocGate then _fanApplyLock, and a
 * ReferenceEquals check after each await abandons the run if the journal was replaced. In resident
 * mode, startup reads a host snapshot and subscribes to host events, each refresh applies the host
 * state on the dispatcher, and local setting edits are diffed and queued as patches back to the
 * host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Threading;
using System.IO.Compression;
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using ColorConverter = System.Windows.Media.ColorConverter;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;
using SystemParameters = System.Windows.SystemParameters;
using Torvovo.Control;

namespace LanviTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// For each journal target with a recovery record, marks the offset reset complete only
        /// when exactly one queried GPU sits at the recorded bus and it reads back zero core and
        /// zero memory offset. Nothing happens while mining (unless allowed), during a local OC
        /// trial, or while any bus is OC-locked.
        /// </summary>
        private async Task ReconcileDefaultCloudClockMarkersAsync(CloudOcRecoveryState journal, bool allowWhileMining)
        {
            // A cheap check before waiting on the gate. It is repeated after the gate is acquired
            // because the state can change while waiting.
            if ((_isMining && !allowWhileMining) ||
                _settings.GpuOcTrial != null || OcLockedBuses().Count > 0) return;
            await _ocGate.WaitAsync();
            try
            {
                if ((_isMining && !allowWhileMining) ||
                    _settings.GpuOcTrial != null || OcLockedBuses().Count > 0) return;
                // The query is refreshed first. The run stops if the journal was replaced, cloud
                // OC became active, or the query failed or left no result to match against.
                var query = await RefreshOcQueryAsync();
                if (!ReferenceEquals(_settings.CloudOcRecovery, journal) ||
                    _cloudOcActive || !query.Ok || _ocLastQuery == null) return;
                // Reading the inventory is another await, so the journal identity and the cloud OC
                // flag are checked again afterwards.
                var inventory = await ReadOcRecoveryInventoryAsync();
                if (!ReferenceEquals(_settings.CloudOcRecovery, journal) || _cloudOcActive) return;
                foreach (var target in journal.Targets)
                {
                    var record = OcOffsetOwnership.CloudOffsetRecoveryRecord(
                        journal, target.Bus, inventory.Cards, inventory.Complete);
                    // A null record means this bus has nothing to recover, so the target is
                    // skipped.
                    if (record == null) continue;
                    // Take(2) is enough to tell exactly one match from ambiguity. Two cards
                    // reporting the same bus, or none, leave the target untouched.
                    var matches = _ocLastQuery.Where(g =>
                        g.BusKnown && g.BusId == record.Bus).Take(2).ToList();
                    // Both readbacks must be zero. A card reading core 0 and memory 500, for
                    // example, stays pending.
                    if (matches.Count == 1 &&
                        OcOffsetOwnership.CoreReadback(matches[0]) == 0 &&
                        OcOffsetOwnership.MemoryReadback(matches[0]) == 0)
                        CompleteOwnedOffsetReset(target.Bus);
                }
            }
            finally
            {
                _ocGate.Release();
            }
        }
        /// <summary>
        /// Every early exit sets _cloudOcStatus to "reset_pending" and keeps the journal for a
        /// retry, except when the journal was replaced or is null; then the method returns without
        /// touching the status.
        /// </summary>
        private async Task RestoreCloudOcDefaultsCoreAsync(
            bool allowWhileMining, bool beforeCloudClocks)
        {
            var journal = _settings.CloudOcRecovery;
            if (journal == null) return;
            // Journals still waiting on worker offsets are not handled here at all.
            if (journal.RecoveryKind == CloudOcRecoveryKind.WorkerOffsetsPending)
            {
                _cloudOcStatus = "reset_pending";
                return;
            }
            // A power/fan-only journal skips clock reconciliation. Any before-clocks recovery is
            // also allowed to run while mining.
            beforeCloudClocks |= journal.RecoveryKind == CloudOcRecoveryKind.PowerFanOnly;
            allowWhileMining |= beforeCloudClocks;
            // Cleared before reconciling, because ReconcileDefaultCloudClockMarkersAsync returns
            // early while _cloudOcActive is true.
            _cloudOcActive = false;
            if (!beforeCloudClocks &&
                journal.Targets.Any(target => target.Succeeded))
                await ReconcileDefaultCloudClockMarkersAsync(
                    journal, allowWhileMining);
            if (!ReferenceEquals(_settings.CloudOcRecovery, journal)) return;
            if (_isMining && !allowWhileMining)
            {
                _cloudOcStatus = "reset_pending";
                return;
            }
            // Only a version 1 journal with both attempted-bus lists can drive the per-bus power
            // and fan decision. Any other shape stays pending.
            if (journal.PowerFanJournalVersion != 1 || journal.PowerAttemptedBuses == null || journal.FanAttemptedBuses == null)
            {
                _cloudOcStatus = "reset_pending";
                return;
            }
            // While thermal control owns power and fan, or is busy, this reset must not compete
            // with it.
            if (ThermalOwnsPowerAndFan() || _thermalBusy)
            {
                _cloudOcStatus = "reset_pending";
                return;
            }
            // One GPU query snapshot is used to match every target in the loop below.
            var rows = await Task.Run(GpuService.Query);
            var ok = true;
            if (!ReferenceEquals(_settings.CloudOcRecovery, journal)) return;
            // The fan lock also blocks new power/fan applies, so the job cannot restart while
            // cloud OC waits. Hold it until both actuators have been reset.
            await _fanApplyLock.WaitAsync();
            try
            {
                // The journal, mining and thermal conditions are re-checked for each target
                // because every power or fan step awaits.
                foreach (var target in journal.Targets)
                {
                    if (!ReferenceEquals(_settings.CloudOcRecovery, journal) ||
                        (_isMining && !allowWhileMining))
                        return;
                    if (ThermalOwnsPowerAndFan() || _thermalBusy)
                    {
                        _cloudOcStatus = "reset_pending";
                        return;
                    }
                    // PowerFanResetFor decides per bus. When both flags are false, the target is
                    // skipped.
                    var (resetPower, resetFan) = journal.PowerFanResetFor(target.Bus);
                    if (resetPower || resetFan)
                    {
                        if (resetPower)
                        {
                            try
                            {
                                // A changed index stays eligible when this session saw the
                                // target's stable UUID reported at its saved bus.
                                string uuid = journal.TargetUuids?.GetValueOrDefault(target.Bus) ??
                                    _netbarPowerTargets.UniqueUuidAtRecordedBus(target.Bus);
                                if (uuid == null)
                                {
                                    // A row with a negative bus falls back to its index. For
                                    // example, a row with bus -1 and index 2 matches a target
                                    // recorded at bus 2.
                                    var matches = rows.Where(g =>
                                        (int)(g.bus >= 0 ? g.bus : g.index) == target.Bus)
                                        .Take(2).ToArray();
                                    if (matches.Length == 1 &&
                                        matches[0].name.Equals(target.Name, StringComparison.OrdinalIgnoreCase))
                                        uuid = matches[0].uuid;
                                }
                                // No stable UUID means this session saw none for the target.
                                string driverDetail = null;
                                // Without a UUID the power restore is not attempted and the
                                // attempt counts as failed.
                                var readyToRestore = uuid != null;
                                if (readyToRestore)
                                    readyToRestore = await NetbarDefaultRestore.RestorePowerAsync(
                                        rows, uuid,
                                        (row, index) => Task.Run(() =>
                                        _netbarPowerTargets.RestoreDefault(row, index)),
                                        () => ReferenceEquals(_settings.CloudOcRecovery, journal),
                                        async () => await Task.Run(GpuService.Query),
                                        detail => driverDetail = detail);
                                // A failure marks the whole run as not ok, but later targets are
                                // still processed.
                                ok = ok && readyToRestore;
                            }
                            catch { ok = false; }
                        }
                        if (!ReferenceEquals(_settings.CloudOcRecovery, journal)) return;
                        if (resetFan)
                        {
                            // The fan reset needs exactly one row at the bus with a
                            // case-insensitively equal name. A UUID is compared only when one is
                            // expected; without it, bus and name are enough.
                            var matches = rows.Where(g =>
                                (int)(g.bus >= 0 ? g.bus : g.index) == target.Bus)
                                .Take(2).ToArray();
                            var expectedUuid = journal.TargetUuids?.GetValueOrDefault(target.Bus) ??
                                _netbarPowerTargets.UniqueUuidAtRecordedBus(target.Bus);
                            if (matches.Length != 1 ||
                                !matches[0].name.Equals(target.Name, StringComparison.OrdinalIgnoreCase) ||
                                (expectedUuid != null && !expectedUuid.Equals(matches[0].uuid, StringComparison.OrdinalIgnoreCase)))
                                ok = false;
                            else
                            {
                                // The single & is deliberate: RestoreAutoFan still runs when an earlier
                                // power restore already failed, so the fan is reset even though
                                // the job will stay pending. With &&, a failed power step would
                                // skip the fan.
                                var fanReset = new CardFanReset(matches[0].bus);
                                // An exception from RestoreAutoFan counts as a failure, the same
                                // as a false result.
                                try { ok = ok & await Task.Run(fanReset.RestoreAutoFan); }
                                catch { ok = false; }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Released before _ocGate is taken below, so the final phase acquires both locks
                // in a single order.
                _fanApplyLock.Release();
            }
            if (!ReferenceEquals(_settings.CloudOcRecovery, journal)) return;
            // Any failed power or fan step leaves the journal in place so the next run retries it.
            if (!ok)
            {
                _cloudOcStatus = "reset_pending";
                return;
            }
            // Holding both locks keeps new OC and power/fan applies from interleaving with the
            // journal clear and the persist.
            await _ocGate.WaitAsync();
            try
            {
                await _fanApplyLock.WaitAsync();
                try
                {
                    if (!ReferenceEquals(_settings.CloudOcRecovery, journal)) return;
                    if (!beforeCloudClocks)
                    {
                        // Local saved clocks are restored only when no trial, watch or locked bus
                        // remains and no target still reports Succeeded, so reconciliation must
                        // have cleared every clock marker first.
                        if (_settings.GpuOcTrial != null || _settings.GpuOcWatch != null ||
                            OcLockedBuses().Count > 0 ||
                            journal.Targets.Any(target => target.Succeeded))
                        {
                            _cloudOcStatus = "reset_pending";
                            return;
                        }
                        // Active saved clocks and pending confirmations return together.
                        _settings.GpuOcKnownGood = journal.LocalKnownGood.Select(g => g.Clone()).ToList();
                        _settings.OcTrialPaused = journal.LocalPaused.Select(
                            g => g.Clone()).ToList();
                        _settings.GpuCoreLockPending = CopyCloudOcValue(journal.LocalPending);
                    }
                    // The journal is cleared before persisting. If the persist fails, the journal
                    // is put back so the recovery record is not lost.
                    _settings.CloudOcRecovery = null;
                    if (!PersistOcState(true))
                    {
                        _settings.CloudOcRecovery = journal;
                        // Hardware ownership is resynchronized on both the failure path and the
                        // success path.
                        SyncCloudOcHardwareOwnership();
                        _cloudOcStatus = "reset_pending";
                        return;
                    }
                    SyncCloudOcHardwareOwnership();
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
            // Status and UI are updated only after both locks are released.
            _cloudOcStatus = "idle";
            UpdatePerformanceControlsEnabled();
            RefreshOcUi();
            RefreshGpuCapsAsync(true);
        }

        /// <summary>
        /// Returns the usage guide through Txt, with the English text first and the Chinese text
        /// second.
        /// </summary>
        private string CloudOcUsageGuideText()
        {
            return Txt("On the Fleet OC page, use “Edit and save…” to set values per GPU. Settings are saved per device and survive a rename. " +
                "Use the checkbox on the main panel to turn cloud OC on or off, then confirm once. Supported clients that are mining restart the miner once to switch. " +
                "Paused café devices switch when mining resumes. Other devices that cannot switch now do so at the next mining start. " +
                "While mining, the checkbox reflects the client’s report.\n\n" +
                "If the rig is mining with cloud OC, saving offers to restart the miner once and apply the new settings. Choose No to save without restarting. " +
                "With cloud OC enabled, the client loads the saved values the next time mining starts. " +
                "Both normal and café modes are supported. Run as administrator and enable local OC and manual power and fan control. " +
                "Clock changes also require the advanced switch. Open Clock offsets (advanced) in the device’s Fleet panel or on the PC. If cloud OC is already active, this only saves the switch. " +
                "Cloud clock settings apply the next time the miner starts.\n\n" +
                "On stop or exit, power, fan, core/memory offsets and clock locks written by this " +
                "feature return to defaults; saved local settings are retained. An unfinished reset " +
                "keeps its recovery record and retries, without layering new cloud settings. If cloud settings cannot be fetched, mining continues. Check the reported application status: " +
                "saved does not mean applied. A new owner does not inherit the previous owner’s cloud settings.",
                "在群控超频页点“编辑并保存…”填写各卡参数。参数按设备保存，改名不影响。" +
                "用主面板的复选框启用或关闭云 OC，并确认一次。挖矿中的兼容客户端会重启一次挖矿内核来切换。" +
                "让位中的矿机会在恢复挖矿时切换，其余无法立即切换的矿机会在下次开始挖矿时切换。挖矿中请以客户端回报的勾选状态为准。\n\n" +
                "矿机正在使用云 OC 挖矿时，保存后可选择重启一次内核并应用新参数。选“否”只保存，不重启。" +
                "启用云 OC 后，下次开始挖矿会读取已保存的参数。普通和网吧模式均可使用，需以管理员运行，在本机开启 OC 和手动功耗与风扇控制。" +
                "调频还需开启高级开关。 在群控的设备面板或本机开启「频率偏移(高级)」。若云 OC 正在运行，此操作只保存开关，云 OC 频率参数在下次启动内核时应用。\n\n" +
                "停止或退出后，本功能写入的功耗、风扇、核心／显存偏移及锁频恢复默认，本机原有" +
                "保存值保留。恢复未完成时会保留记录并继续重试，不叠加新云参数。暂时取不到云设置时挖矿继续，请查看群控中的实际应用状态；" +
                "保存成功不等于已经应用。设备换归属后不继承原主人的云参数。");
        }
        /// <summary>
        /// Resident mode is detected solely by a non-blank TORVOVO_CONTROL_PIPE variable, the same
        /// pipe that StartResidentPresentationAsync connects to.
        /// </summary>
        internal static bool IsResidentPresentationLaunch =>
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("TORVOVO_CONTROL_PIPE"));
        private bool IsControlHostUi => IsResidentPresentationLaunch;
        /// <summary>
        /// True while any settings work is outstanding: queued submissions, an unsent patch, a
        /// recorded save failure, or persistence that the host reports as pending. It is read under
        /// the settings gate.
        /// </summary>
        private bool ResidentSettingsPending
        {
            get
            {
                lock (_residentSettingsGate)
                    return _residentSettingsQueued > 0 ||
                        _residentUnsentPatch != null ||
                        _residentSaveFailure != null ||
                        (_residentSettings?.PersistencePending ?? false);
            }
        }
        /// <summary>
        /// Because this is expression-bodied and not async, a missing host connection throws
        /// IOException "control_not_connected" synchronously at the call, not through the returned
        /// task.
        /// </summary>
        private Task<ControlResponse> HostSendAsync(
            string action, object payload = null,
            CancellationToken cancellation = default)
            => (_controlHost ?? throw new IOException("control_not_connected")).SendAsync(
                action, payload, cancellation);
        /// <summary>
        /// Same as above, but passes a response timeout instead of a cancellation token.
        /// </summary>
        private Task<ControlResponse> HostSendAsync(
            string action, TimeSpan responseTimeout, object payload = null) =>
            (_controlHost ?? throw new IOException("control_not_connected")).SendAsync(
                action, payload, responseTimeout: responseTimeout);
        /// <summary>
        /// Turns a failed host action into a bilingual user message and records a client fault.
        /// Exceptions that are not request exceptions get the code "communication_unavailable".
        /// </summary>
        private string ResidentActionFailure(Exception error)
        {
            if (error is ControlUiReplyPendingException)
            {
                RecordClientFault("ui-control", "control_reply_pending");
                return Txt("Command sent. The result has not been confirmed yet.",
                    "命令已发送，结果尚未确认。");
            }
            var code = (error as ControlUiRequestException)?.Code ?? "communication_unavailable";
            RecordClientFault("ui-control", code, error.GetType().Name);
            // For an invalid mining identity, the host's reported validation is preferred and
            // local validation is the fallback. A valid result falls through to the generic
            // mapping below.
            if (code == "mining_identity_invalid")
            {
                var reported = ResidentActionFailureText.ReadValidation(
                    (error as ControlUiRequestException)?.Response?.Payload);
                var validation = reported ?? ValidateCurrentMiningConfiguration();
                if (!validation.IsValid)
                    return Txt("Startup blocked: " + validation.English,
                        "启动已阻止：" + validation.Chinese);
            }
            // Selection guidance takes precedence over the fixed code table.
            var guidance = ResidentActionFailureText.SelectionGuidance(code);
            if (guidance is { } guided)
                return Txt(guided.English, guided.Chinese);
            // Unknown codes get the generic retry message.
            return code switch
            {
                "mining_component_missing" or "mining_component_integrity_missing" or
                    "mining_component_integrity_failed" => Txt(
                    "Torvovo files are missing or damaged. Download and extract the complete package again.",
                    "Torvovo 文件缺失或损坏，请重新下载并解压完整安装包。"),
                "mining_start_not_confirmed" => Txt(
                    "Mining has not started yet. Check the error log for details.",
                    "挖矿尚未启动，请查看错误日志了解详情。"),
                "settings_save_failed" => Txt(
                    "Settings could not be saved; this session can continue, but the changes may not survive a restart.",
                    "设置暂时无法保存，本次运行可以继续，但改动可能不会在重启后保留。"),
                "update_pending" => Txt("Update is still in progress. Check its status again shortly.",
                    "更新仍在进行中，请稍后查看状态。"),
                _ => Txt(
                    "Could not complete this action. Details have been recorded; please retry shortly.",
                    "暂时无法完成操作，详情已记录，请稍后重试。")
            };
        }

        /// <summary>
        /// Order matters: connect, read the host state without optional parts, prepare the UI and
        /// timers, and only then open the event stream. If the first read fails, only backend
        /// health is probed and startup continues.
        /// </summary>
        private async Task StartResidentPresentationAsync()
        {
            _controlHost = new ControlHostUiConnection(
                Environment.GetEnvironmentVariable("TORVOVO_CONTROL_PIPE"));
            // Warm UI preferences follow the same safe save rule as ordinary settings.
            _residentSettingsSink = SaveResidentSettings;
            try { await RequestHostStateRefreshAsync(false); }
            catch { SetApiHealth(await IsBackendOnlineAsync()); }
            LoadLocalPoolsForUi();
            ApplyResidentSettingsToUi();
            UpdateHotkeyRegistration();
            _startupHardwareRecoveryPending = false;
            _loading = false;
            IsEnabled = true;
            // The host loads settings before creating the first UI.
            _residentStartupVisibilityPending = _residentSettings == null;
            if (!_residentStartupVisibilityPending) ApplyResidentStartupVisibility();
            StartNotices();
            _pollTimer.Start();
            _poolStatsTimer.Interval = TimeSpan.FromSeconds(1);
            _poolStatsTimer.Start();
            _overlayTimer.Start();
            InitPerformanceTimer();
            // replaceAfter holds the latest sequence of the ready batch. Replace events at or
            // below it are ignored, so a retained replace request cannot close a UI that announced
            // itself after it.
            long replaceAfter = 0;
            // The callbacks, in order, are: per event; a desired-state change, which triggers a
            // refresh; errors, which are ignored; and the ready batch, which sets the watermark
            // and sends ui.ready with the process id and version.
            await _controlHost.StartEventsAsync(async (item, cancellation) =>
            {
                // A replace closes this window unless an exit is already pending or confirmed. The
                // flags let Close proceed as a replacement.
                if (item.Kind == "ui" && item.Code == "replace")
                {
                    if (item.Sequence <= replaceAfter) return;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_residentExitPending || _residentExitConfirmed) return;
                        _residentUiReplacement = true;
                        _allowExit = true;
                        Close();
                    });
                    return;
                }
                // The current event is already rendered with the snapshot. Retained
                // startup events stop at the matching ready-event watermark.
                if (item.Kind == "operator-notice" &&
                    item.Payload is { } notice)
                    await Dispatcher.InvokeAsync(() =>
                        ApplyResidentNoticeProjection(notice));
                if (item.Kind == "fleet-fault" &&
                    item.Payload is { } fleetFault)
                    await Dispatcher.InvokeAsync(() =>
                        ApplyResidentFleetFaultProjection(fleetFault));
                // Domain event kinds trigger a re-read of the mandatory state only. Optional
                // families are skipped.
                if (item.Kind is "settings" or "runtime" or "account" or
                    "hardware" or "mining" or "ui")
                    await RequestHostStateRefreshAsync(false);
                var eventText = ResidentDomainEventText(item);
                if (!string.IsNullOrWhiteSpace(eventText))
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // The flag marks AppendLog calls that render host events, and it is reset
                        // in finally even when logging throws.
                        _presentingResidentEvent = true;
                        try { AppendLog(eventText); }
                        finally { _presentingResidentEvent = false; }
                    });
            }, async (desired, cancellation) => await RequestHostStateRefreshAsync(false),
            error => { }, async (batch, cancellation) =>
            {
                replaceAfter = batch.LatestSequence;
                await HostSendAsync("ui.ready", new ControlUiReady(
                    Environment.ProcessId, CurrentAppVersion), cancellation);
            });
        }
        /// <summary>
        /// The mandatory read is serialized by _residentRefreshGate. The optional part uses
        /// Wait(0), so a concurrent caller skips it rather than queueing.
        /// </summary>
        private async Task RequestHostStateRefreshAsync(bool includeOptional = true)
        {
            await _residentRefreshGate.WaitAsync();
            try
            {
                var state = await (_controlHost ?? throw new IOException("control_not_connected"))
                    .ReadStateAsync();
                await Dispatcher.InvokeAsync(() => ApplyResidentState(state));
                // The epoch is recorded only after the state has been applied on the dispatcher.
                _residentEpoch = state.Epoch;
            }
            finally
            {
                _residentRefreshGate.Release();
            }
            if (!includeOptional || !_residentOptionalRefreshGate.Wait(0)) return;
            try
            {
                var latest = _residentState?.Settings;
                if (latest != null)
                {
                    // If the retry changed the settings revision, the current state is re-applied
                    // with only its Settings replaced.
                    var retried = await RetryResidentSettingsAsync(latest);
                    if (retried.Revision != latest.Revision)
                        await Dispatcher.InvokeAsync(() => ApplyResidentState(
                            _residentState with { Settings = retried }));
                }
                try
                {
                    // Each optional family has its own try, so a request error keeps its
                    // neighbours. Account and fleet share one try, however, so an account failure
                    // skips the fleet request.
                    if ((await HostSendAsync("failure.read")).Payload is { } crash)
                        await ApplyLatestOptionalSnapshotAsync(
                            crash, ApplyResidentDriverCrashProjection);
                }
                catch (ControlUiRequestException) { }
                try
                {
                    // Independent optional families preserve successful neighbors.
                    // Exact revision/epoch guards reject old overlapping responses.
                    if ((await HostSendAsync("account.session")).Payload is { } account)
                        await ApplyLatestOptionalSnapshotAsync(account, ApplyHostAccountSnapshot);
                    if ((await HostSendAsync("fleet.state")).Payload is { } fleet)
                        await ApplyLatestOptionalSnapshotAsync(fleet, ApplyResidentFleetProjection);
                }
                catch (ControlUiRequestException) { }
                try
                {
                    if ((await HostSendAsync("notice.state")).Payload is { } notice)
                        await ApplyLatestOptionalSnapshotAsync(
                            notice, ApplyResidentNoticeProjection);
                }
                catch (ControlUiRequestException) { }
                try
                {
                    if ((await HostSendAsync("oc.read")).Payload is { } oc)
                        await ApplyLatestOptionalSnapshotAsync(
                            oc, ApplyResidentOcProjection);
                }
                catch (ControlUiRequestException) { }
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or
                JsonException)
            {
                // Transport, cancellation and JSON errors end the optional refresh and are
                // recorded. Other exceptions propagate after the gate is released.
                RecordClientFault("ui-optional-refresh", "communication_unavailable", error.GetType().Name);
            }
            finally
            {
                _residentOptionalRefreshGate.Release();
            }
        }

        private void ApplyHostAccountSnapshot(JsonElement snapshot)
        {
            ApplyResidentAccountProjection(snapshot);
        }
        private void ApplyResidentState(ControlHostSnapshot state)
        {
            // settingsReset is true only when a previous state existed and mining has just gone
            // from running to stopped.
            var hostStopped = ResidentUiRuntime.MiningHasStopped(state.Runtime);
            var settingsReset = hostStopped &&
                _residentState != null && !ResidentUiRuntime.MiningHasStopped(_residentState.Runtime);
            // A host-level stop change resets recent-share views before later events.
            _residentState = state;
            // Aggregates ignore a stopped instance; the stop event remains flagged.
            // The host renders a saved snapshot before the control endpoint opens.
            if (state.Settings is { } snapshot)
            {
                lock (_residentSettingsGate)
                {
                    // A local settings copy from the same epoch with an equal or newer revision
                    // wins. For example, local revision 7 against snapshot revision 6 in the same
                    // epoch skips the snapshot.
                    var pollingDraft = _residentSettings?.Epoch == snapshot.Epoch &&
                        _residentSettings.Revision >= snapshot.Revision;
                    // The rendered pair is compared against state.Epoch and the snapshot revision,
                    // so an identical snapshot is not re-rendered.
                    var alreadyRendered = _renderedResidentSettings is (var renderedEpoch,
                        var renderedRevision) && renderedEpoch == state.Epoch &&
                        renderedRevision == snapshot.Revision;
                    // The host snapshot replaces local settings only when no save timer, queued
                    // submission, unsent patch or newer draft exists, so in-flight local edits are
                    // never overwritten.
                    if (!_saveTimer.IsEnabled && _residentSettingsQueued == 0 &&
                        _residentUnsentPatch == null && !pollingDraft &&
                        (_residentSettings == null || !alreadyRendered))
                    {
                        var previous = _settings;
                        // A null deserialization falls back to the default settings.
                        _settings = System.Text.Json.JsonSerializer.Deserialize<Settings>(
                            snapshot.Settings) ?? Settings.Default();
                        _residentSettings = snapshot;
                        _residentUiDraft = snapshot;
                        _residentSaveFailure = null;
                        _residentSaveRejected = false;
                        _residentMiningSettingsRejected = false;
                        var wasLoading = _loading;
                        // _loading is raised while the UI is filled and then restored to its prior
                        // value, not forced to false.
                        _loading = true;
                        try { ApplyResidentSettingsToUi(); }
                        finally { _loading = wasLoading; }
                        _renderedResidentSettings = (state.Epoch, snapshot.Revision);
                        // Hotkeys are re-registered only when the silent-mode flag or the hotkey
                        // itself changed.
                        if (previous.SingleBackgroundSilent !=
                            _settings.SingleBackgroundSilent ||
                            previous.SilentHotkey != _settings.SilentHotkey)
                            UpdateHotkeyRegistration();
                    }
                }
            }
            // Completes the startup visibility deferred in StartResidentPresentationAsync, and
            // only once.
            if (_residentStartupVisibilityPending && _residentSettings != null)
            {
                _residentStartupVisibilityPending = false;
                if (!IsVisible) ApplyResidentStartupVisibility();
            }
            var facts = ResidentUiRuntime.FromHost(state);
            _isMining = facts.Mining;
            _startingMining = facts.Starting;
            _restartPending = facts.Reconnecting;
            _userRequestedStop = facts.UserStopped;
            _silentPausedByActivity = facts.Yielding;
            // The start time is cleared whenever the host reports mining as stopped.
            _miningStartedUtc = hostStopped ?
                null : state.Mining?.StartedUtc.UtcDateTime;
            if (state.Mining is { } mining)
            {
                _sessionKeepProfile = mining.Profile;
                _sessionMiner = mining.Miner;
                _sessionCoin = mining.Coin;
            }
            // Session and direct-node views are cleared only on the running-to-stopped transition.
            if (settingsReset)
            {
                ClearSessionsForUi();
                ClearDirectNodeStatus();
            }
            SetApiHealth(state.Backend?.Available == true);
            SetMiningState(facts.Mining);
            SyncRuntimeStatusPresentation();
            UpdatePoolCardIdentity();
        }
        private void ApplyResidentStartupVisibility()
        {
            if (ShouldStartHiddenForNetbar()) EnterBackgroundMode();
            else Show();
        }
        /// <summary>
        /// Pool stats context is captured before and after the settings are applied. If the
        /// profile, family, coin or wallet differs, stats are reset and polling restarts at 1
        /// second.
        /// </summary>
        private void ApplyResidentSettingsToUi()
        {
            var previousContext = CurrentPoolStatsContext();
            // The saved profile's coin is selected before ApplySettingsToUi, so pool choices are
            // built for that coin.
            var chosen = CoinOfSavedProfile();
            if (!string.IsNullOrWhiteSpace(chosen))
            {
                _selectedCoin = chosen;
                SelectComboText(CoinBox, chosen);
            }
            ApplySettingsToUi();
            UpdatePoolChoices(false, true);
            UpdateWalletLabelForPool();
            UpdateWalletBoxValidity();
            var latestContext = CurrentPoolStatsContext();
            if (previousContext.Profile != latestContext.Profile ||
                previousContext.Family != latestContext.Family ||
                previousContext.Coin != latestContext.Coin ||
                previousContext.Wallet != latestContext.Wallet)
            {
                InvalidatePoolStatsSelection();
                ClearPoolStatsValues();
                SetPoolSource(null);
                _poolStatsTimer.Interval = TimeSpan.FromSeconds(1);
                _poolStatsTimer.Start();
            }
        }
        /// <summary>
        /// Diffs the candidate against the latest draft and queues the patch, passing the prior
        /// save task to SubmitResidentSettingsAsync. An empty diff returns true without queueing
        /// anything.
        /// </summary>
        private bool SaveResidentSettings(Settings candidate)
        {
            lock (_residentSettingsGate)
            {
                var baseline = _residentUiDraft ?? _residentSettings;
                // Without a baseline, the save is rejected and recorded as "settings_unavailable".
                if (baseline == null)
                {
                    _residentSaveRejected = true;
                    _residentSaveFailure = "settings_unavailable";
                    return false;
                }
                var patch = ControlHostUiConnection.ChangedSettings(baseline, candidate);
                if (!patch.Changes.EnumerateObject().Any()) return true;
                // Later saves diff against this draft. For example, edits A and then B made before
                // the host replies produce a second patch containing only B's changes.
                _residentUiDraft = baseline with
                {
                    Settings = JsonSerializer.SerializeToElement(candidate)
                };
                _residentSettingsQueued++;
                _residentSaveTask = SubmitResidentSettingsAsync(_residentSaveTask, patch);
                return true;
            }
        }
    }
}
