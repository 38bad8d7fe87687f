/*
 * Keeps the fleet-control UI, GPU capability reports and miner-output handling of the main window
 * in step. In control-host mode, JSON snapshots from a host process are projected into account
 * state and the fleet poll text. A remembered fault message overrides status text until a healthy
 * status clears it. Otherwise a local fleet session and timer drive reporting. A timer-driven GPU
 * query fills power caps and the OC query result, which BuildGpuCaps merges by PCI bus. Miner
 * output is marshalled to the UI thread and feeds kernel-fault tracking and guard recovery, which
 * may restart mining after a checked delay.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows.Controls.Primitives;
using Torvovo;

namespace LanviTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The three FleetUi properties pick their source by IsControlHostUi: the resident account
        /// snapshot in host mode, otherwise the local _fleetSession. Signed-in means an active
        /// resident account or a non-null session. The username falls back to "" when there is no
        /// session.
        /// </summary>
        private bool FleetUiSignedIn => IsControlHostUi
            ? _residentFleetAccount.Current.Active
            : _fleetSession != null;
        private string FleetUiUsername => IsControlHostUi
            ? _residentFleetAccount.Current.Username
            : _fleetSession?.Username ?? "";
        /// <summary>
        /// The scope object stands for the current account context, and account switches are
        /// detected by comparing it by reference, as ApplyResidentAccountProjection does.
        /// </summary>
        private object FleetUiAccountScope => IsControlHostUi
            ? _residentFleetAccount.Scope
            : _fleetSession;
        /// <summary>Applies the host's account snapshot; when the account scope changes, clears the
        /// scope-bound state, then re-renders the fleet UI.</summary>
        private void ApplyResidentAccountProjection(JsonElement snapshot)
        {
            // Scope and current values are captured before Apply so the checks below compare old
            // against new.
            object previousScope = _residentFleetAccount.Scope;
            var before = _residentFleetAccount.Current;
            // A false return from Apply leaves everything untouched, and an accepted snapshot that
            // is equal under == also returns without re-rendering.
            if (!_residentFleetAccount.Apply(snapshot)) return;
            if (before == _residentFleetAccount.Current) return;
            // Only a reference change of the scope counts as an account switch. The remembered
            // fault text, pool-stats selection and Telegram binding of the previous account are
            // then cleared so they do not carry over to the new one.
            if (!ReferenceEquals(previousScope, _residentFleetAccount.Scope))
            {
                _residentLastFleetFaultText = null;
                InvalidatePoolStatsSelection();
                ClearTelegramBound();
            }
            // Null renders from current state with no override message.
            RenderFleetState(null);
        }
        /// <summary>Projects the host snapshot's account and fleet status into the fleet poll text.</summary>
        private void ApplyResidentFleetProjection(JsonElement snapshot)
        {
            // A non-object snapshot is ignored entirely and leaves the previous poll text in
            // place.
            if (snapshot.ValueKind != JsonValueKind.Object) return;
            // Field tries the exact PascalCase name first, then the same name with a lowercased
            // first letter, so "Status" also matches "status". It returns null when neither
            // exists, and it needs a non-empty name because name[0] is read.
            static JsonElement? Field(JsonElement parent, string name)
            {
                if (parent.TryGetProperty(name, out var exact)) return exact;
                var lower = char.ToLowerInvariant(name[0]) + name[1..];
                return parent.TryGetProperty(lower, out var value) ? value : null;
            }
            // The account part is applied only when it is a JSON object.
            if (Field(snapshot, "Account") is { ValueKind: JsonValueKind.Object } account)
                ApplyHostAccountSnapshot(account);
            // A missing or non-string Status becomes null, which falls through to the default
            // message in the switch below.
            var status = Field(snapshot, "Status")?.ValueKind == JsonValueKind.String
                ? Field(snapshot, "Status")!.Value.GetString() : null;
            var lastSuccessValue = Field(snapshot, "LastSuccessUtc");
            // The timestamp is parsed invariantly with RoundtripKind so a UTC value keeps its kind
            // before being converted to local HH:mm:ss. Any missing or unparsable value gives an
            // empty prefix.
            var lastSuccess = lastSuccessValue?.ValueKind == JsonValueKind.String
                && DateTime.TryParse(lastSuccessValue.Value.GetString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                ? parsed.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                : "";
            var executedValue = Field(snapshot, "Executed");
            // Executed must be a JSON number that fits Int32; anything else counts as 0 and
            // selects the "no pending commands" wording.
            var executed = executedValue?.ValueKind == JsonValueKind.Number
                && executedValue.Value.TryGetInt32(out var n) ? n : 0;
            // Healthy or transitional statuses clear a remembered fault so the status message
            // shows. Every other status keeps any earlier fault text.
            if (status is "ok" or "waiting" or "connecting")
                _residentLastFleetFaultText = null;
            // For example, status "ok" with executed 3 and a last success of 12:00:05 UTC, viewed
            // in a UTC+8 zone, gives the English text "20:00:05 executed 3 command(s)".
            _fleetPollStatus = status switch
            {
                "ok" => executed > 0
                    ? Txt($"{lastSuccess} executed {executed} command(s)", $"{lastSuccess} 执行了 {executed} 条命令")
                    : Txt($"{lastSuccess} connected, no pending commands", $"{lastSuccess} 已连接,无待执行命令"),
                "waiting" or "connecting" => Txt("Fleet is preparing and will retry automatically. Mining continues.",
                    "群控信息正在准备，稍后自动重试，挖矿继续。"),
                "forbidden" or "unauthorized" => Txt($"{status} Fleet could not connect. Check your sign-in; mining continues.",
                    $"{status} 暂时无法连接群控，请核对登录状态，挖矿继续。"),
                _ => Txt("Fleet could not refresh and will retry. Mining continues.",
                    "群控暂时刷新失败，稍后重试，挖矿继续。")
            };
            // A remembered fault from ApplyResidentFleetFaultProjection wins over the computed
            // status text until an ok, waiting or connecting status arrives.
            if (_residentLastFleetFaultText != null)
                _fleetPollStatus = _residentLastFleetFaultText;
            // FleetPollText may be null before the UI exists; _fleetPollStatus still holds the
            // text for later use.
            if (FleetPollText != null) FleetPollText.Text = _fleetPollStatus.Trim();
        }
        private void ApplyResidentFleetFaultProjection(JsonElement fault)
        {
            // Classify turns the fault element into a category and an HTTP status code; categories
            // not listed get the generic retry message.
            var (category, statusCode) = ResidentFleetFaultText.Classify(fault);
            var text = category switch
            {
                ResidentFleetFaultCategory.Timeout => Txt(
                    "Server response timed out and will be retried; if it persists, check your network.",
                    "服务器响应超时，将自动重试；如果持续出现，请检查网络。"),
                ResidentFleetFaultCategory.SignIn => Txt(
                    "Sign-in has expired or is unavailable. Re-enter your account password and click Sign In to restore fleet connection." + " Fleet could not connect. Check your sign-in; mining continues.",
                    "登录已失效或暂不可用，请重新输入账号密码并登录以恢复群控连接。" + " 暂时无法连接群控，请核对登录状态，挖矿继续。"),
                ResidentFleetFaultCategory.Service => Txt(
                    "Settings, referrals, and fleet cannot connect; retrying. Mining continues." + " Fleet is temporarily unavailable; retrying. Mining continues.",
                    "设置、邀请和群控连接失败，正在重试，挖矿继续。" + " 群控暂时不可用，正在重试，挖矿继续。"),
                ResidentFleetFaultCategory.Network => Txt(
                    "The Torvovo server is temporarily unreachable. Mining continues and it reconnects by itself, no action needed; if it lasts, check your network.",
                    "Torvovo 服务器暂时连不上，挖矿继续并会自动重连；若持续出现，请检查网络。"),
                _ => Txt("Fleet could not refresh and will retry. Mining continues.", "群控暂时刷新失败，稍后重试，挖矿继续。")
            };
            // A positive code is appended: a SignIn fault with 401 ends in " (HTTP 401)". Zero or
            // negative codes add nothing.
            if (statusCode > 0) text += $" (HTTP {statusCode})";
            // Storing the text in _residentLastFleetFaultText makes it stick over later
            // non-healthy status snapshots. Unlike the status path, each fault is also written to
            // the log.
            _fleetPollStatus = _residentLastFleetFaultText = text.Trim();
            if (FleetPollText != null) FleetPollText.Text = _fleetPollStatus;
            AppendLog(_fleetPollStatus);
        }
        private Task<FleetClient.Result> HostFleetRequestAsync(string action, object payload = null, CancellationToken cancellation = default)
        {
            // The action name and optional payload go over the host channel through HostSendAsync,
            // and the result is returned unchanged.
            return ResidentFleetRpc.SendAsync(HostSendAsync, action, payload, cancellation);
        }
        private async Task RefreshResidentAccountAsync(bool resume = false)
        {
            // Outside control-host mode this returns at once without sending any request.
            if (!IsControlHostUi) return;
            // resume selects "account.resume" instead of "account.session".
            var result = await HostFleetRequestAsync(resume ? "account.resume" : "account.session");
            // A non-ok result or an empty body shows the unreachable text and leaves account state
            // as it was.
            if (result.IsOk && result.Body is { } snapshot)
                ApplyHostAccountSnapshot(snapshot);
            else
                RenderFleetState(FleetUnreachableText());
        }
        private void InitGpuCapsTimer()
        {
            // Each tick refreshes without a fleet kick. The async handler is not awaited by the
            // timer, so overlapping runs are left to the busy flag in RefreshGpuCapsAsync.
            _gpuCapsTimer = new DispatcherTimer { Interval = GpuCapsInterval };
            _gpuCapsTimer.Tick += async (_, _) => await RefreshGpuCapsAsync(kickFleet: false);
            _gpuCapsTimer.Start();
        }
        /// <summary>定时刷新显卡电源范围与超频查询结果;kickFleet 时随后立即触发一次群控汇报。</summary>
        internal async Task RefreshGpuCapsAsync(bool kickFleet)
        {
            // Once exit is allowed, no new query starts.
            if (_allowExit) return;
            // A call that arrives during a run is not queued itself; only its kick request is ORed
            // into _gpuCapsRerunKick, so one rerun with kickFleet true follows. A plain timer tick
            // during a busy run is simply dropped.
            if (_gpuCapsBusy) { _gpuCapsRerunKick |= kickFleet; return; }
            _gpuCapsBusy = true;
            try
            {
                // The timestamp is taken before the query, so it marks when sampling began.
                var sampledAt = DateTimeOffset.UtcNow;
                // GpuService.Query runs on the thread pool to keep the dispatcher free. An empty
                // result sets both the caps and their timestamp to null.
                var snapshot = await Task.Run(() => GpuService.Query());
                _powerCaps = snapshot.Count > 0 ? snapshot : null;
                _powerCapsSampledAt = snapshot.Count > 0 ? sampledAt : null;
                // WaitAsync(0) takes the OC gate only if it is free. If another OC operation holds
                // it, the OC query is skipped this round and the last result is kept, but
                // RefreshOcUi still runs.
                if (await _ocGate.WaitAsync(0))
                    try { await RefreshOcQueryAsync(); } finally { _ocGate.Release(); }
                RefreshOcUi();
                // The kick happens only on success; an exception skips it and is logged instead.
                if (kickFleet) KickFleetReport();
            }
            catch (Exception ex) { AppendLog(Txt("Reading GPU limits failed: " + ex.Message, "读取显卡超频参数失败:" + ex.Message)); }
            finally { _gpuCapsBusy = false; }
            // The rerun check comes after finally clears the busy flag so the recursive call is
            // not rejected. The flag is reset first, so a kick requested during the rerun causes
            // one more.
            if (_gpuCapsRerunKick && !_allowExit) { _gpuCapsRerunKick = false; await RefreshGpuCapsAsync(kickFleet: true); }
        }
        /// <summary>立即触发一次设备状态汇报:驻留模式交给宿主唤醒,否则把汇报计时器重置为 1 秒。</summary>
        internal void KickFleetReport()
        {
            // In host mode the host is asked to wake the fleet loop. The task is not awaited, so
            // its result and any failure are ignored here.
            if (IsControlHostUi)
            {
                _ = HostFleetRequestAsync("fleet.wake");
                return;
            }
            // Nothing is rescheduled without a timer, loop and session, or while a loop iteration
            // is already running.
            if (_fleetTimer == null || _fleetLoop == null || _fleetSession == null || _fleetLoopRunning) return;
            // Stop and Start restart the countdown so the next tick comes in one second, and the
            // interval stays at one second until something else sets it.
            _fleetTimer.Stop();
            _fleetTimer.Interval = TimeSpan.FromSeconds(1);
            _fleetTimer.Start();
        }
        /// <summary>构建提交里的 gpus[]:先按电源查询行(按总线号配对唯一的超频查询结果),
        /// 再追加未配对的超频查询显卡,最后追加总线号未知的 AMD 显卡。</summary>
        internal List<object> BuildGpuCaps()
        {
            var caps = new List<object>();
            // Only OC entries with a known bus whose id occurs exactly once are indexed. Two GPUs
            // both reporting bus 3 are both left out, so neither is paired nor added as an orphan
            // below.
            var ocByBus = _ocLastQuery?
                .Where(g => g.BusKnown)
                .GroupBy(g => g.BusId)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First())
                ?? new Dictionary<int, OcHelperClient.GpuInfo>();
            var usedBus = new HashSet<int>();
            // Every power row yields one entry, paired or not, and a null _powerCaps yields none.
            foreach (var row in _powerCaps ?? new List<GpuService.GpuRow>())
            {
                int bus = BusOfIndex(row.idx);
                OcHelperClient.GpuInfo oc = null;
                // A negative bus never pairs. usedBus marks matched OC entries so the orphan pass
                // below does not add them again.
                if (bus >= 0 && ocByBus.TryGetValue(bus, out var hit)) { oc = hit; usedBus.Add(bus); }
                // The power row's name wins, and the OC name fills in only when that name is null
                // or empty.
                var name = !string.IsNullOrEmpty(row.name) ? row.name : oc?.Name ?? "";
                // Only power-backed entries carry the sampling timestamp.
                caps.Add(CapEntry(row.idx, bus, name, row.vendor, row, oc, _powerCapsSampledAt));
            }
            // OC GPUs with a unique bus but no power row are added with a null index and no power
            // row.
            foreach (var orphan in ocByBus.Values.Where(o => !usedBus.Contains(o.BusId)))
                caps.Add(CapEntry(null, orphan.BusId, orphan.Name, orphan.Vendor, null, orphan));
            // GPUs with no known bus are added only when they carry AMD data; those without it are
            // not reported.
            foreach (var amd in _ocLastQuery?.Where(g => !g.BusKnown && g.Amd != null) ?? Enumerable.Empty<OcHelperClient.GpuInfo>())
                caps.Add(CapEntry(null, -1, amd.Name, amd.Vendor, null, amd));
            return caps;
        }

        /// <summary>
        /// Forwards all arguments unchanged to FleetGpuCapabilities.CapEntry.
        /// </summary>
        internal static object CapEntry(int? index, int bus, string name, string vendor, GpuService.GpuRow p,
            OcHelperClient.GpuInfo o, DateTimeOffset? powerSampledAt = null)
            => FleetGpuCapabilities.CapEntry(index, bus, name, vendor, p, o, powerSampledAt);

        /// <summary>把显卡行 idx 映射到总线号:先查调参行,查不到时回退到电源查询行。</summary>
        private int BusOfIndex(int idx)
        {
            // Tuning rows are checked first. No match or a null BusId there falls back to the
            // power row's busId, and if both miss, null is passed to BusFromPciId. Callers treat a
            // negative result as an unknown bus.
            var bus = _gpuTuningRows.FirstOrDefault(r => r.Index == idx)?.BusId
                ?? _powerCaps?.FirstOrDefault(r => r.idx == idx)?.busId;
            return OcHelperClient.BusFromPciId(bus);
        }

        private void DispatchCurrentMinerOutput(Process source, string data, bool isError)
        {
            try
            {
                // Output callbacks can arrive off the UI thread, so the work is run synchronously
                // on the dispatcher. Any exception is swallowed so it does not reach the output
                // callback.
                if (Dispatcher.CheckAccess()) Apply();
                else Dispatcher.Invoke(Apply);
            }
            catch { }
            void Apply()
            {
                // Lines from a process that is no longer the current miner are dropped, so late
                // output from a replaced process cannot change state.
                if (!ReferenceEquals(source, _minerProcess)) return;
                // Lines consumed as pool events are logged raw and skip residency sampling, fault
                // tracking and guard recovery.
                if (TryPublishKfPoolEvent(data))
                {
                    Log(data, isError);
                    return;
                }
                _residency?.Sample();
                MaybePublishResidencyDetection(data);
                // The null check matters because a null source passes the ReferenceEquals test
                // above when _minerProcess is also null; no kernel-fault transition is tracked
                // then.
                if (_minerProcess != null) HandleKfTransition(_kfTracker.Observe(data, TriggerSource.LiveOutput));
                NoteGuardRecoveryOutput(data);
                // The stripped line may be null, in which case Log receives null.
                Log(StripWindowRecoveryNoise(data)?.Trim(), isError);
            }
        }
        private void NoteGuardProcessStarted()
        {
            // Bumping the generation invalidates any pending RecoverGuardBacklogAsync started for
            // an earlier process.
            _guardGeneration++;
            // The first start after a cancel opens a new recovery intent. Later starts are
            // recorded as further processes of that same intent, which lets restarts accumulate
            // against one intent.
            if (!_guardIntentActive)
            {
                _guardRecovery.BeginIntent(DateTimeOffset.UtcNow);
                _guardIntentActive = true;
            }
            else _guardRecovery.BeginProcess(DateTimeOffset.UtcNow);
        }
        private void CancelGuardRecovery()
        {
            // Cancelling also bumps the generation, so a delayed recovery in flight aborts, and
            // the next start opens a fresh intent.
            _guardGeneration++;
            _guardIntentActive = false;
            _guardRecovery.Cancel();
        }
        /// <summary>
        /// Recovery is allowed only while mining is expected and running, and nothing is stopping,
        /// starting, restarting, pausing, resting, auth-failed or network-paused it. No kernel
        /// fault may be classified, and any single condition blocks it.
        /// </summary>
        private bool GuardRecoveryEligible() => _settings.ExpectedMining && _isMining && IsMinerProcessRunning()
            && !_userRequestedStop && !_allowExit && !_startingMining && !_restartPending
            && !_silentPauseInProgress && !_silentPausedByActivity && !IsSilentPauseActive()
            && !IsRestingNow() && !_startupAuthFailed && !_netWatchPaused
            && _kfTracker.CurrentClass == KernelFaultClass.None;
        private void NoteGuardRecoveryOutput(string line)
        {
            // ObserveLiveOutput decides from the line, the time and eligibility whether to
            // trigger. The recovery task is started without being awaited.
            if (_guardRecovery.ObserveLiveOutput(line, DateTimeOffset.UtcNow, GuardRecoveryEligible()))
                _ = RecoverGuardBacklogAsync();
        }
        private async Task RecoverGuardBacklogAsync()
        {
            // Generation and process are captured before the five-second delay. Any start, cancel
            // or miner-process change during the wait makes the check below return without
            // restarting.
            int generation = _guardGeneration;
            Process process = _minerProcess;
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (generation != _guardGeneration || !ReferenceEquals(process, _minerProcess)
                || !_guardRecovery.CanExecute(GuardRecoveryEligible())) return;
            AppendLog(Txt("Repeated forwarding protection before any accepted share; restarting mining.",
                "首个接受份额前反复触发转发保护，正在重启挖矿程序。") + $" ({_guardRecovery.RestartCount}/{2})");
            // _minerProcess is cleared before the kill so DispatchCurrentMinerOutput ignores
            // output from the dying process.
            _minerProcess = null;
            TakeAndDisposeJob(ref _miningJob);
            // Kill(true) ends the whole process tree. Failures such as the process already exiting
            // are ignored.
            try { if (process != null && !process.HasExited) process.Kill(true); } catch { }
            await StartMiningSafelyAsync(true, MiningStartSource.GuardRecovery);
        }
        private bool IdleHeartbeatRunning()
        {
            // HasExited throws when the Process object has no associated process; that case, like
            // any other exception, counts as not running.
            try { return _idleHeartbeatProcess is { HasExited: false }; }
            catch { return false; }
        }

        /// <summary>
        /// The English and Chinese help texts cover configuration changes, automatic direct nodes
        /// and LAN updates. They are followed by the payout-identity note and the cloud OC guide,
        /// separated by blank lines.
        /// </summary>
        private string FleetConnectionStepsGuideText()
            => Txt(
                "**Change configuration**: from a rig’s action list, or after selecting a batch, click “Change configuration…”. When full configuration is supported, set the worker name, coin, pool, miner and version, connection method, direct node and payout wallet or username together. A single rig, including a batch with one selection, shows its current settings. A batch shows shared values or “Multiple values”; expand the details to inspect each rig. Only edited fields are sent. In the full form, editing the name sets the complete fixed worker name and disables the previous prefix or random suffix. Leaving it unchanged preserves the existing naming rules.\r\n\r\nChanging coin or pool preserves compatible saved or manually selected miners and valid versions. Only a missing or incompatible choice receives a legal default: PeakMiner → SRBMiner → OZM (onezerominer). The dropdown follows that order; other legal choices keep their order. Pools supporting only WildRig use WildRig. The version returns to the system recommendation only when the miner changes or the version is invalid. Automatic selection remains automatic, with an effective miner compatible with the final pool. Only supported miner/version combinations are selectable; explicitly invalid combinations are not sent. “Auto (system recommended version)” does not mean latest. In Relay mode the node field stays in place, disabled. Returning to Direct on the same pool preserves node memory; changing pools replaces an invalid node with a valid default choice. Local user-proxy settings are preserved. An identity invalid for the destination pool turns the wallet/username field red and disables Apply until corrected.\r\n\r\nThe wallet or username shows only a verified current value; a value not yet synchronized is clearly marked, never guessed. An unedited field is omitted. Explicitly entering a replacement requires checking the payout destination. When switching to or from F2Pool, enter the destination pool’s username or wallet rather than assuming the previous identity applies. The client validates the final combination before saving. An idle rig only saves, without starting mining; a running rig switches at most once.\r\n\r\nEvery rig and batch uses “Change configuration…”. Clients supporting full configuration show the complete form; otherwise choose one item in the same window. To change several together, download the latest full package from the official website. In mixed batches the full form sends only to supported rigs; “Change one item…” handles the remaining targets. Single-item actions retain the client’s existing naming and identity rules and never automatically chain wallet changes with pool or coin changes. Cancel sends nothing. Queued is not executed: check receipts and subsequent state.\r\n\r\n**Automatic Direct nodes and recovery**: choose “Automatic selection” (the empty option) to select a usable low-latency route from official and saved custom nodes for the current coin and pool. A manually chosen node remains the saved preference; recovery may use another node of the same pool without changing that preference. Official updates do not remove custom nodes. If every node is unavailable, retries continue with backoff and reconnect automatically when a route returns; probe fluctuations alone do not restart a healthy connection. The interface separates the active node, connection/pool-data/user-share status and recent switch reason. A reachable probe does not prove mining or shares have resumed. Relay keeps the node field in place, disabled; your own proxy applies only to Direct. Manual stop, Netbar yielding and rest take priority over recovery. Fleet automatic-node commands use the client’s supported automatic behavior; clients without the new capability retain existing operations. Up to 64 valid custom candidates are supported per coin and pool, with a 32 KiB transfer limit; the complete launch command also has a Windows safety limit. Adding or starting beyond a limit shows a clear message without changing saved data. Remove unused nodes or shorten long settings first.\r\n\r\n**LAN downloads and staged updates**: LAN coordination, peer discovery and validation of received files run automatically, but LAN file distribution does not itself trigger an upgrade. Installation still follows the update setting or a manual command. Fleet “Staged update” schedules predownloads, then offers “Install together once all are downloaded” or “Install each as soon as it’s downloaded”; task progress and stopping further installations are available. Netbar clients do not update automatically: update the master image manually, then distribute it through the diskless system. If LAN coordination is temporarily unavailable, peer discovery still tries broadcasts and can fall back to server download. Netbar clients share on the local network by default. Downloads wait for available LAN peers first. Each machine shares verified files with one peer at a time. Server download is used when no peer is available or the wait expires. Keep Torvovo running and allow local network traffic through the firewall. Sharing runs in the background and respects Netbar yielding and manual stop.",
                "**更改配置**：在单机功能清单中，或勾选批量目标后点击“更改配置…”。支持完整配置时，可一次设置矿工名、币种、矿池、内核及版本、连接方式、直连节点、钱包或用户名。单机或只选一台时显示现有设置；批量相同字段显示共同值，不同字段显示“多种配置”，可展开查看各台当前配置。仅编辑过的字段才下发。 完整表单中显式修改矿工名会设为固定完整名称，不再追加原前缀或随机后缀；未改名则保留原命名规则。\r\n\r\n更改币种或矿池时，兼容的现有或手选内核及合法版本保持不变；只有未选或不兼容时，才从最终池表合法候选中按 PeakMiner → SRBMiner → OZM（onezerominer）补默认。下拉候选按同一顺序，其他合法项保持原序；只有 WildRig 可用的矿池使用 WildRig。内核变化或版本不合法时才回到系统推荐。原自动选择保持自动，实际内核仍须匹配最终矿池。软件和版本只能选择最终组合支持的项目，显式非法组合不下发。“自动选择系统推荐版本”不等于最新版本。中转 的节点框保留原位并灰显，不可选择；同池切回直连保留节点记忆，换池后无效节点改为最终池的有效默认选项，不改变本机自有代理设置。目标矿池身份格式不合时，钱包或用户名框变红并禁用“应用”；修正合法后才可提交。\r\n\r\n钱包或用户名仅回填可核实的当前值；未同步时明确提示，不猜测旧值。未编辑不下发；明确输入替换值需核对收益去向。切入或切出 F2Pool 时，必须填写目标矿池的用户名或钱包，不能默认沿用另一池身份。客户端校验最终组合后才保存；待机只保存，不自动开挖，运行中至多切换一次。\r\n\r\n单机和批量均从“更改配置…”进入。支持完整配置时显示完整表单；否则在同一窗口选择一个修改项目。同时修改多项，请从官网下载最新完整安装包。混合批量的完整表单只向支持的设备下发；“单项修改…”操作其余目标。单项方式沿用客户端既有命名和身份规则，不自动组合钱包与换池、换币命令。取消不下发；入队不表示执行成功，请查看回执及随后上报状态。\r\n\r\n**直连自动选点与恢复**：节点选“自动选择”（空选项）时，会在当前币种和矿池的官方节点及已保存自定义节点中选择可用、低延迟的线路；手选节点仍保存为首选，暂不可用时可使用同池其他节点，恢复过程不改写已保存的选择。官方节点更新不会删除自定义节点。所有节点暂不可达时持续退避重试，恢复可用后自动重新连接；健康连接不会仅因探测波动被重启。界面分别显示实际节点、连接/矿池数据/用户份额状态及最近切换原因，探测连通不等于挖矿或份额已恢复。中转 下节点框仍在原位灰显；自有代理只用于直连。手动停止、网吧让位和休息优先，恢复探测不会擅自开挖。群控将节点设为自动时使用客户端支持的自动行为；不支持新能力的客户端沿用既有操作。 同一币种与矿池最多保存 64 个有效自定义候选，传递列表上限为 32 KiB；完整启动参数还受 Windows 安全长度限制。添加或启动超限时会明确提示并保留原数据，请先删除不用的节点或精简过长配置。\r\n\r\n**LAN 下载与分批更新**：局域网协调、邻居发现与传入文件校验会自动进行，但 LAN 文件分发本身不代表自动升级；安装仍遵循更新开关或手动命令。群控“分批更新”会安排预下载，可选“全部下好后统一安装”或“谁下好谁安装”，并可查看任务进度、停止尚未安装的后续更新。网吧客户机不自动更新；请手动更新母盘，再按无盘系统流程同步镜像。 局域网协调暂不可用时，仍会尝试通过广播发现邻居，必要时从服务器下载；这条提示不是矿池断线或停止挖矿的通知。 网吧模式默认参与局域网分发。只要局域网内有可用的分享机器，下载会优先等待；每台机器同时只向一台邻居分享已校验的文件。没有可用来源或等待超时后，才从服务器下载。机器需保持 Torvovo 运行，并允许防火墙及设备互通。分发在后台运行，网吧让位和手动停止仍照常。")
              + "\r\n\r\n" + Txt(
                  "Account → Payout wallets can also link one Kryptex mining username beginning with krx. This is only a configuration choice, excluded from earnings statistics; it never changes rigs automatically. In Change configuration, use the arrow beside the wallet field to select a linked identity or type one manually: Kryptex accepts the current coin’s wallet or a K mining username; F2Pool accepts only a pool username, which you can type or select from your saved entries; other pools accept the current coin’s wallets only. A batch lists only identities valid for every target. Click Apply and confirm to send changes. Set the mining username and the read-only earnings link separately under Account Management → F2Pool.",
                  "在账户管理的“收款钱包”中可另行绑定一个 krx 开头的 Kryptex 挖矿用户名。该绑定只用于配置选择，不计入收益统计，也不自动修改矿机。更改配置时，钱包栏右侧下拉可选择已绑定身份，也可直接填写：Kryptex 支持当前币种钱包或 K 池用户名；F2Pool 只接受矿池用户名，可直接填写，也可从下拉选用已绑定的用户名；其他矿池只支持当前币种的钱包。批量列表仅展示对所有目标都有效的绑定。选择后仍须点击应用并确认。 在「账户管理 → F2Pool」分别设置挖矿用户名和收益只读链接。")
              + "\r\n\r\n" + CloudOcUsageGuideText();
        private string FleetDeviceSignInGuideText()
            => Txt(
                "Normal mode, netbar master images and client PCs use the same Fleet Control sign-in. Sign in to connect automatically; no extra claim or device verification is needed, and changing netbar mode does not require signing in again. When preparing a master image, sign in and copy the complete Torvovo folder. Each client PC restores its connection on startup and appears as a separate rig. Copy it only to PCs this account should manage. Temporary network failures preserve the saved sign-in and retry automatically without stopping existing mining. Signing out affects only this PC. When changing accounts, check the ownership shown after a successful sign-in; an unsuccessful switch does not select the new account.",
                "普通模式、网吧母盘和客户机使用相同的群控登录方式。登录账号后自动连接群控，无需额外认领或验证本机；切换网吧模式无需重新登录。制作母盘时，登录后同步完整 Torvovo 文件夹，客户机启动后会自动恢复连接，并分别显示为独立机器。请只复制到该账号需要管理的电脑。网络暂时不可达时会保留已保存的登录并自动重试，不会因此停止正在进行的挖矿。客户端退出只结束本机登录；换账号请核对成功登录后的群控归属，未成功切换不会改为新账号。");

        /// <summary>
        /// The candidate, paths, writer, verified device id and OC-authority flag are passed
        /// unchanged to SettingsPersistence.Persist.
        /// </summary>
        internal static bool PersistAuthoritativeSettings(Settings candidate, string primaryPath,
            string portablePath, Action<string, string> write = null, string verifiedDeviceId = null,
            bool requireRestartOcAuthority = false)
            => SettingsPersistence.Persist(
                candidate, primaryPath, portablePath, write, verifiedDeviceId,
                requireRestartOcAuthority);
        internal string ReportSettingsBackupPending(bool synchronized)
        {
            // Null means there is nothing to report.
            if (synchronized) return null;
            // In host mode with resident settings pending, the warning says changes may not
            // survive a restart. Otherwise the primary save worked and only the backup lagged.
            // Both texts are logged and returned.
            if (IsControlHostUi && ResidentSettingsPending)
            {
                var residentText = Txt(
                    "Settings could not be saved; this session can continue, but the changes may not survive a restart.",
                    "设置暂时无法保存，本次运行可以继续，但改动可能不会在重启后保留。");
                AppendLog(residentText);
                return residentText;
            }
            var text = Txt(
                "Settings saved and applied; the backup copy could not be synchronized. It will be retried on the next save.",
                "设置已保存并生效，但备份副本未能同步，将在下次保存时重试。");
            AppendLog(text);
            return text;
        }
    }
}
