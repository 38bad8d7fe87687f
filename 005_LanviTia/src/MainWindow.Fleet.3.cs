/*
 * Runs the background fleet poll, sends a one-shot exit notice, supplies bilingual guide text,
 * saves settings to a local and a shared copy with fingerprint checks, and refreshes GPU power and
 * overclock data for fleet reports. FleetTimer_Tick calls the current loop's RunOnceAsync, turns
 * the outcome into status text and sets the timer's next interval. Each tick compares the loop it
 * captured against _fleetLoop by reference after every await, so results from a loop that was
 * replaced or cleared are dropped. RefreshGpuCapsAsync fills _powerCaps and the overclock snapshot
 * that BuildGpuCaps merges, and can call KickFleetReport to pull the next poll forward to about
 * one second.
 */
namespace LanviTia
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Windows.Threading;

    public partial class MainWindow : System.Windows.Window
    {
        // background fleet loop. Never blocks mining; a poll failure / 401 just shows in the panel.
        private async void FleetTimer_Tick(object sender, EventArgs e)
        {
            // Capture the loop and batch predicate before any await, so later reference checks can
            // tell whether this poll still belongs to the active loop.
            FleetPollLoop? loop = _fleetLoop;
            Func<bool>? batchCurrent = _fleetBatchCurrent;
            // Re-entry guard: a tick that arrives while an earlier poll is still awaiting returns
            // at once, and so does a tick with no loop.
            if (_fleetLoopRunning || loop == null) return;
            _fleetLoopRunning = true;
            // The interval chosen below takes effect only when the finally block starts the timer
            // again.
            _fleetTimer.Stop();          // no catch-up storm; re-armed in finally
            try
            {
                // The predicate lets RunOnceAsync check mid-run whether its results are still
                // wanted. It turns false once _fleetLoop is replaced, or once the batch predicate
                // says false; a missing batch predicate counts as current.
                FleetPollOutcome r = await loop.RunOnceAsync(
                    () => ReferenceEquals(_fleetLoop, loop) && (batchCurrent?.Invoke() ?? true));
                // The loop was swapped or cleared during the await, so this outcome is stale and
                // must not overwrite the panel. The finally block still clears the running flag.
                if (!ReferenceEquals(_fleetLoop, loop)) return;
                string stamp = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                switch (r.Status)
                {
                    // Device-credential loops only show a retry message; a user session instead
                    // tries to recover below.
                    case FleetPollStatus.Unauthorized:
                        if (_fleetLoopIsDevice)
                        {
                            _fleetPollStatus = Txt(
                                $"{stamp} Fleet is temporarily unavailable; retrying. Mining continues.",
                                $"{stamp} 群控暂不可用，正在重试，挖矿继续。");
                            break;
                        }
                        // Keep the session that was rejected, because the awaits below may let
                        // _fleetSession change.
                        FleetSessionData? rejectedSession = _fleetSession;
                        if (rejectedSession != null)
                        {
                            string? recoveredIdentity = await ResolveFleetDeviceIdAsync();
                            // Recovery runs only if no new loop took over while the device id was
                            // being resolved, and only if an id was found.
                            if (ReferenceEquals(_fleetLoop, loop) && recoveredIdentity != null)
                            {
                                await RecoverFleetSessionAsync(
                                    rejectedSession,
                                    recoveredIdentity);
                            }
                        }
                        // Recovery itself may install a new loop; if it did, leave the status to
                        // that loop.
                        if (!ReferenceEquals(_fleetLoop, loop)) return;
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet is unavailable; retry in {loop.NextDelaySeconds}s. Mining continues.",
                            $"{stamp} 群控暂不可用，{loop.NextDelaySeconds}s 后重试，挖矿继续。");
                        break;
                    case FleetPollStatus.Forbidden:
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet could not connect. Check your sign-in; mining continues.",
                            $"{stamp} 暂时无法连接群控，请核对登录状态，挖矿继续。");
                        break;
                    // Guarded cases must come before the plain Unreachable and ServerError cases,
                    // because C# takes the first case that matches. Unreachable with this exact
                    // error lands here; any other Unreachable error falls through to the generic
                    // message further down.
                    case FleetPollStatus.Unreachable
                        when r.Error == "local signed policy not ready":
                        _fleetPollStatus = Txt(
                            "Fleet is preparing and will retry automatically. Mining continues.",
                            "群控信息正在准备，稍后自动重试，挖矿继续。");
                        break;
                    // Ordinal match against the marker constant; this shows the preparing text
                    // together with the retry delay.
                    case FleetPollStatus.Unreachable
                        when r.Error == NoLocalDeviceIdMarker:
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet is preparing; retry in {loop.NextDelaySeconds}s. Mining continues.",
                            $"{stamp} 群控信息正在准备，{loop.NextDelaySeconds}s 后重试，挖矿继续。");
                        break;
                    // Only this exact server error gets the confirmation warning; other server
                    // errors get the generic retry message.
                    case FleetPollStatus.ServerError
                        when r.Error == "action_unconfirmed":
                        _fleetPollStatus = Txt(
                            "A remote action needs confirmation. Check the miner before repeating it. Mining continues.",
                            "群控操作结果待确认，请核对矿机状态后再操作，挖矿继续。");
                        break;
                    case FleetPollStatus.Unreachable:
                    case FleetPollStatus.ServerError:
                        _fleetPollStatus = Txt(
                            $"{stamp} Fleet is unavailable; retry in {loop.NextDelaySeconds}s. Mining continues.",
                            $"{stamp} 群控暂不可用，{loop.NextDelaySeconds}s 后重试，挖矿继续。");
                        break;
                    // Any other status counts as a successful round and reports how many commands
                    // ran.
                    default:
                        _fleetPollStatus = r.Executed > 0
                            ? Txt(
                                $"{stamp} executed {r.Executed} command(s)",
                                $"{stamp} 执行了 {r.Executed} 条命令")
                            : Txt(
                                $"{stamp} connected, no pending commands",
                                $"{stamp} 已连接,无待执行命令");
                        break;
                }
                // The status is always kept in _fleetPollStatus, but the visible text only changes
                // while fleet mode is the active mode.
                if (_activeMode == "fleet") FleetPollText.Text = _fleetPollStatus;
                // PollAgainNow asks for a follow-up after one second. Otherwise jitter of 0 to 4
                // seconds is added (Random.Next's upper bound is exclusive), so NextDelaySeconds
                // 30 gives 30 to 34 seconds and rigs don't poll in lockstep.
                int nextDelay = r.PollAgainNow ? 1 : loop.NextDelaySeconds + FleetJitter.Next(0, 5);
                _fleetTimer.Interval = TimeSpan.FromSeconds(nextDelay);
            }
            catch (Exception)
            {
                // A stale loop's exception is ignored. For the current loop, any unexpected
                // failure falls back to a fixed 120-second retry.
                if (!ReferenceEquals(_fleetLoop, loop)) return;
                _fleetPollStatus = Txt(
                    "Fleet could not refresh and will retry. Mining continues.",
                    "群控暂时刷新失败，稍后重试，挖矿继续。");
                _fleetTimer.Interval = TimeSpan.FromSeconds(120);
            }
            finally
            {
                _fleetLoopRunning = false;
                // Runs on every exit path, including the stale-loop returns. The timer restarts
                // whenever any loop exists, even a newer one, using the last interval that was
                // set.
                if (_fleetLoop != null) _fleetTimer.Start();   // loop ended meanwhile => stay stopped
            }
        }

        /// <summary>
        /// Serializes as {"exiting":true,"exit":{"reason":...}}, the state sent by the exit notice.
        /// </summary>
        internal static object FleetExitState(string reason) =>
            new { exiting = true, exit = new { reason } };

        /// <summary>
        /// One-shot: the flag is set before the null check, so later calls return even when no exit
        /// poll is configured. The poll runs on the thread pool and the caller blocks for at most
        /// 2.5 seconds. A timeout is ignored, and a fault that Wait rethrows is swallowed, so exit
        /// is never held up longer than that.
        /// </summary>
        private void SendFleetExitNotice(string reason)
        {
            if (_fleetExitSent) return;
            _fleetExitSent = true;
            Func<object, Task<FleetClient.Result>>? exitPoll = _fleetExitPoll;
            if (exitPoll == null) return;

            try
            {
                // Task.Run keeps the poll's continuations off the blocked calling thread; a
                // timeout simply returns false and the poll may keep running.
                Task.Run(() => exitPoll(FleetExitState(reason)))
                    .Wait(TimeSpan.FromMilliseconds(2500));
            }
            catch { }
        }

        /// <summary>
        /// Joins three bilingual blocks with blank lines: the configuration and node guide, the
        /// linked-identity note and the cloud overclock guide from CloudOcUsageGuideText.
        /// </summary>
        private string FleetConnectionStepsGuideText()
        {
            return Txt(
                "**Change configuration**: from a rig’s action list, or after selecting a batch, click “Change configuration…”. When full configuration is supported, set the worker name, coin, pool, miner and version, connection method, direct node and payout wallet or username together. A single rig, including a batch with one selection, shows its current settings. A batch shows shared values or “Multiple values”; expand the details to inspect each rig. Only edited fields are sent. In the full form, editing the name sets the complete fixed worker name and disables the previous prefix or random suffix. Leaving it unchanged preserves the existing naming rules.\r\n\r\nChanging coin or pool preserves compatible saved or manually selected miners and valid versions. Only a missing or incompatible choice receives a legal default: PeakMiner → SRBMiner → OZM (onezerominer). The dropdown follows that order; other legal choices keep their order. Pools supporting only WildRig use WildRig. The version returns to the system recommendation only when the miner changes or the version is invalid. Automatic selection remains automatic, with an effective miner compatible with the final pool. Only supported miner/version combinations are selectable; explicitly invalid combinations are not sent. “Auto (system recommended version)” does not mean latest. In Relay mode the node field stays in place, disabled. Returning to Direct on the same pool preserves node memory; changing pools replaces an invalid node with a valid default choice. Local user-proxy settings are preserved. An identity invalid for the destination pool turns the wallet/username field red and disables Apply until corrected.\r\n\r\nThe wallet or username shows only a verified current value; a value not yet synchronized is clearly marked, never guessed. An unedited field is omitted. Explicitly entering a replacement requires checking the payout destination. When switching to or from F2Pool, enter the destination pool’s username or wallet rather than assuming the previous identity applies. The client validates the final combination before saving. An idle rig only saves, without starting mining; a running rig switches at most once.\r\n\r\nEvery rig and batch uses “Change configuration…”. Clients supporting full configuration show the complete form; otherwise choose one item in the same window. To change several together, download the latest full package from the official website. In mixed batches the full form sends only to supported rigs; “Change one item…” handles the remaining targets. Single-item actions retain the client’s existing naming and identity rules and never automatically chain wallet changes with pool or coin changes. Cancel sends nothing. Queued is not executed: check receipts and subsequent state.\r\n\r\n**Automatic Direct nodes and recovery**: choose “Automatic selection” (the empty option) to select a usable low-latency route from official and saved custom nodes for the current coin and pool. A manually chosen node remains the saved preference; recovery may use another node of the same pool without changing that preference. Official updates do not remove custom nodes. If every node is unavailable, retries continue with backoff and reconnect automatically when a route returns; probe fluctuations alone do not restart a healthy connection. The interface separates the active node, connection/pool-data/user-share status and recent switch reason. A reachable probe does not prove mining or shares have resumed. Relay keeps the node field in place, disabled; your own proxy applies only to Direct. Manual stop, Netbar yielding and rest take priority over recovery. Fleet automatic-node commands use the client’s supported automatic behavior; clients without the new capability retain existing operations. Up to 64 valid custom candidates are supported per coin and pool, with a 32 KiB transfer limit; the complete launch command also has a Windows safety limit. Adding or starting beyond a limit shows a clear message without changing saved data. Remove unused nodes or shorten long settings first.\r\n\r\n**LAN downloads and staged updates**: LAN coordination, peer discovery and validation of received files run automatically, but LAN file distribution does not itself trigger an upgrade. Installation still follows the update setting or a manual command. Fleet “Staged update” schedules predownloads, then offers “Install together once all are downloaded” or “Install each as soon as it’s downloaded”; task progress and stopping further installations are available. Netbar clients do not update automatically: update the master image manually, then distribute it through the diskless system. If LAN coordination is temporarily unavailable, peer discovery still tries broadcasts and can fall back to server download. Netbar clients share on the local network by default. Downloads wait for available LAN peers first. Each machine shares verified files with one peer at a time. Server download is used when no peer is available or the wait expires. Keep Torvovo running and allow local network traffic through the firewall. Sharing runs in the background and respects Netbar yielding and manual stop.",
                "**更改配置**：在单机功能清单中，或勾选批量目标后点击“更改配置…”。支持完整配置时，可一次设置矿工名、币种、矿池、内核及版本、连接方式、直连节点、钱包或用户名。单机或只选一台时显示现有设置；批量相同字段显示共同值，不同字段显示“多种配置”，可展开查看各台当前配置。仅编辑过的字段才下发。 完整表单中显式修改矿工名会设为固定完整名称，不再追加原前缀或随机后缀；未改名则保留原命名规则。\r\n\r\n更改币种或矿池时，兼容的现有或手选内核及合法版本保持不变；只有未选或不兼容时，才从最终池表合法候选中按 PeakMiner → SRBMiner → OZM（onezerominer）补默认。下拉候选按同一顺序，其他合法项保持原序；只有 WildRig 可用的矿池使用 WildRig。内核变化或版本不合法时才回到系统推荐。原自动选择保持自动，实际内核仍须匹配最终矿池。软件和版本只能选择最终组合支持的项目，显式非法组合不下发。“自动选择系统推荐版本”不等于最新版本。中转 的节点框保留原位并灰显，不可选择；同池切回直连保留节点记忆，换池后无效节点改为最终池的有效默认选项，不改变本机自有代理设置。目标矿池身份格式不合时，钱包或用户名框变红并禁用“应用”；修正合法后才可提交。\r\n\r\n钱包或用户名仅回填可核实的当前值；未同步时明确提示，不猜测旧值。未编辑不下发；明确输入替换值需核对收益去向。切入或切出 F2Pool 时，必须填写目标矿池的用户名或钱包，不能默认沿用另一池身份。客户端校验最终组合后才保存；待机只保存，不自动开挖，运行中至多切换一次。\r\n\r\n单机和批量均从“更改配置…”进入。支持完整配置时显示完整表单；否则在同一窗口选择一个修改项目。同时修改多项，请从官网下载最新完整安装包。混合批量的完整表单只向支持的设备下发；“单项修改…”操作其余目标。单项方式沿用客户端既有命名和身份规则，不自动组合钱包与换池、换币命令。取消不下发；入队不表示执行成功，请查看回执及随后上报状态。\r\n\r\n**直连自动选点与恢复**：节点选“自动选择”（空选项）时，会在当前币种和矿池的官方节点及已保存自定义节点中选择可用、低延迟的线路；手选节点仍保存为首选，暂不可用时可使用同池其他节点，恢复过程不改写已保存的选择。官方节点更新不会删除自定义节点。所有节点暂不可达时持续退避重试，恢复可用后自动重新连接；健康连接不会仅因探测波动被重启。界面分别显示实际节点、连接/矿池数据/用户份额状态及最近切换原因，探测连通不等于挖矿或份额已恢复。中转 下节点框仍在原位灰显；自有代理只用于直连。手动停止、网吧让位和休息优先，恢复探测不会擅自开挖。群控将节点设为自动时使用客户端支持的自动行为；不支持新能力的客户端沿用既有操作。 同一币种与矿池最多保存 64 个有效自定义候选，传递列表上限为 32 KiB；完整启动参数还受 Windows 安全长度限制。添加或启动超限时会明确提示并保留原数据，请先删除不用的节点或精简过长配置。\r\n\r\n**LAN 下载与分批更新**：局域网协调、邻居发现与传入文件校验会自动进行，但 LAN 文件分发本身不代表自动升级；安装仍遵循更新开关或手动命令。群控“分批更新”会安排预下载，可选“全部下好后统一安装”或“谁下好谁安装”，并可查看任务进度、停止尚未安装的后续更新。网吧客户机不自动更新；请手动更新母盘，再按无盘系统流程同步镜像。 局域网协调暂不可用时，仍会尝试通过广播发现邻居，必要时从服务器下载；这条提示不是矿池断线或停止挖矿的通知。 网吧模式默认参与局域网分发。只要局域网内有可用的分享机器，下载会优先等待；每台机器同时只向一台邻居分享已校验的文件。没有可用来源或等待超时后，才从服务器下载。机器需保持 Torvovo 运行，并允许防火墙及设备互通。分发在后台运行，网吧让位和手动停止仍照常。") +
                "\r\n\r\n" + Txt(
                    "Account → Payout wallets can also link one Kryptex mining username beginning with krx. This is only a configuration choice, excluded from earnings statistics; it never changes rigs automatically. In Change configuration, use the arrow beside the wallet field to select a linked identity or type one manually: Kryptex accepts the current coin’s wallet or a K mining username; F2Pool accepts only a pool username, which you can type or select from your saved entries; other pools accept the current coin’s wallets only. A batch lists only identities valid for every target. Click Apply and confirm to send changes. Set the mining username and the read-only earnings link separately under Account Management → F2Pool.",
                    "在账户管理的“收款钱包”中可另行绑定一个 krx 开头的 Kryptex 挖矿用户名。该绑定只用于配置选择，不计入收益统计，也不自动修改矿机。更改配置时，钱包栏右侧下拉可选择已绑定身份，也可直接填写：Kryptex 支持当前币种钱包或 K 池用户名；F2Pool 只接受矿池用户名，可直接填写，也可从下拉选用已绑定的用户名；其他矿池只支持当前币种的钱包。批量列表仅展示对所有目标都有效的绑定。选择后仍须点击应用并确认。 在「账户管理 → F2Pool」分别设置挖矿用户名和收益只读链接。") +
                "\r\n\r\n" + CloudOcUsageGuideText();
        }

        /// <summary>
        /// Bilingual explanation of how the fleet sign-in scope depends on netbar mode.
        /// </summary>
        private string FleetDeviceSignInGuideText()
        {
            return Txt(
                "In normal mode, Fleet Control sign-in applies only to this device. When preparing a netbar master image, enable netbar mode before signing in. In netbar mode, the sign-in is copied with the Torvovo folder to the other rigs. A change to netbar mode takes effect for Fleet Control at the next sign-in. Signing out in the client affects only this device. To revoke a shared sign-in, manage sessions in the Fleet Control web console.",
                "普通模式下，登录仅在本机有效。制作网吧母盘时，请先开启网吧模式，再登录群控。网吧模式的登录可随 Torvovo 文件夹复制到分机。开启或关闭网吧模式后，新的登录方式在下次登录时生效。客户端退出只结束本机登录。如需撤销共享登录，请在群控网页管理登录会话。");
        }

        /// <summary>
        /// Writes settings to primaryPath, the local copy, and portablePath, the shared copy. The
        /// candidate's TemplateAuthority records which shared-file fingerprint and device it was
        /// based on. Returns true when the expected copies were written or a local override was
        /// stored, and false when the other copy could not be synchronized. Confirmation failures
        /// throw IOException, and all work runs under _atomicWriteLock.
        /// </summary>
        internal static bool PersistAuthoritativeSettings(
            Settings candidate,
            string primaryPath,
            string portablePath,
            Action<string, string>? write = null,
            string? verifiedDeviceId = null,
            bool requireRestartOcAuthority = false)
        {
            // Callers such as tests can pass their own writer; by default writes go through
            // WriteFileAtomic.
            write ??= WriteFileAtomic;
            lock (_atomicWriteLock)
            {
                byte[]? bytes = null;
                try { bytes = File.ReadAllBytes(portablePath); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                // SHA-256 hex of the shared file as it is now; null when the file or its directory
                // is missing.
                string? fingerprint = bytes == null
                    ? null
                    : Convert.ToHexString(SHA256.HashData(bytes));
                // A candidate that carries an authority must have been loaded from exactly this
                // shared file. An empty recorded fingerprint is treated as null, so it matches
                // only a missing file. Any other mismatch means the shared file changed since
                // loading, and saving would overwrite those changes.
                string? expectedShared = candidate.TemplateAuthority?.Fingerprint;
                if (candidate.TemplateAuthority != null &&
                    !string.Equals(
                        string.IsNullOrEmpty(expectedShared) ? null : expectedShared,
                        fingerprint,
                        StringComparison.Ordinal))
                {
                    throw new IOException(SettingsAuthority.Txt(
                        "Shared settings changed. Reopen Torvovo before saving again.",
                        "共享设置已改变，请重新打开 Torvovo 后再保存。"));
                }
                // An explicitly verified device id wins over the process-wide current id.
                string? device = verifiedDeviceId ?? SettingsAuthority.CurrentDeviceId;
                Settings? current = SettingsAuthority.Read(primaryPath);
                // Refuse while a recovery identity is unresolved, or when the local file is an
                // override but no device id is known to prove the override belongs to this
                // machine.
                if (candidate.TemplateAuthority?.RecoveryIdentityPending == true ||
                    (string.IsNullOrWhiteSpace(device) &&
                        current != null &&
                        current.TemplateAuthority?.Override == true))
                {
                    throw new IOException(SettingsAuthority.Txt(
                        "Local settings could not be confirmed. Reopen Torvovo and try again.",
                        "暂时无法确认本机设置，请重新打开 Torvovo 后重试。"));
                }
                // An authority bound to a different device must not be saved under this device.
                if (candidate.TemplateAuthority?.DeviceId is { Length: > 0 } authorityDevice &&
                    authorityDevice != device)
                {
                    throw new IOException(SettingsAuthority.Txt(
                        "Local settings could not be confirmed. Reopen Torvovo and try again.",
                        "暂时无法确认本机设置，请重新打开 Torvovo 后重试。"));
                }
                // The JSON round trip makes a separate copy, so setting clean.TemplateAuthority
                // below does not touch the caller's object. If deserialization yields null, the
                // candidate itself is used.
                Settings clean = JsonSerializer.Deserialize<Settings>(
                    JsonSerializer.Serialize(candidate)) ?? candidate;
                // Saves only the local file, marked as an override pinned to the shared
                // fingerprint and device, and leaves the shared file alone. Both values are
                // required. The shared file is re-hashed first to catch a change since the read at
                // the top.
                bool WriteLocalOverride()
                {
                    if (string.IsNullOrWhiteSpace(device) || fingerprint == null)
                    {
                        throw new IOException(SettingsAuthority.Txt(
                            "Local settings could not be confirmed. Reopen Torvovo and try again.",
                            "暂时无法确认本机设置，请重新打开 Torvovo 后重试。"));
                    }
                    if (SettingsAuthority.Snapshot(portablePath).Item2 != fingerprint)
                    {
                        throw new IOException(SettingsAuthority.Txt(
                            "Shared settings changed. Reopen Torvovo before saving again.",
                            "共享设置已改变，请重新打开 Torvovo 后再保存。"));
                    }
                    LocalTemplateAuthority origin = SettingsAuthority.Origin(
                        fingerprint, device, true);
                    origin.RecoveryMerged = candidate.TemplateAuthority?.RecoveryMerged ?? false;
                    clean.TemplateAuthority = origin;
                    string localJson = JsonSerializer.Serialize(
                        clean, new JsonSerializerOptions { WriteIndented = true });
                    // Without an explicit id, the current device id must not have changed while
                    // this save was running.
                    if (verifiedDeviceId == null &&
                        SettingsAuthority.CurrentDeviceId != device)
                    {
                        throw new IOException(SettingsAuthority.Txt(
                            "Local settings could not be confirmed. Reopen Torvovo and try again.",
                            "暂时无法确认本机设置，请重新打开 Torvovo 后重试。"));
                    }
                    write(primaryPath, localJson);
                    // The caller's candidate gets the new authority only after the write
                    // succeeded.
                    candidate.TemplateAuthority = origin;
                    // If the shared file or the device id changed during the write, the override
                    // is flagged for recovery when HasRecovery says so. The next save then refuses
                    // at the pending check above, but this call still returns true.
                    if (SettingsAuthority.Snapshot(portablePath).Item2 != fingerprint ||
                        (verifiedDeviceId == null &&
                            SettingsAuthority.CurrentDeviceId != device))
                    {
                        origin.RecoveryIdentityPending =
                            SettingsAuthority.HasRecovery(candidate);
                    }
                    return true;
                }
                // The copies written in the non-override paths carry no authority; that is tracked
                // on the candidate instead.
                clean.TemplateAuthority = null;
                string json = JsonSerializer.Serialize(clean, new JsonSerializerOptions { WriteIndented = true });
                Settings? shared = null;
                // Unreadable JSON leaves shared null, which counts as a shared copy without a
                // wallet.
                if (bytes != null)
                {
                    try { using var reader = new StreamReader(new MemoryStream(bytes, false)); shared = JsonSerializer.Deserialize<Settings>(reader.ReadToEnd()); }
                    catch (JsonException) { }
                }
                // Once this device holds a local override for a known shared file, saves stay
                // local and never touch the shared file.
                LocalTemplateAuthority? authority = current?.TemplateAuthority;
                if (authority?.Override == true && authority.DeviceId == device &&
                    fingerprint != null) return WriteLocalOverride();
                // The shared copy has a wallet, or a restart needs it to keep its manual
                // overclock. In this branch the shared file matters more than the local one.
                if (HasWallet(shared) ||
                    (requireRestartOcAuthority &&
                        SettingsAuthority.InheritsManualOc(shared, candidate)))
                {
                    // A candidate without a wallet goes local first. If the shared write then
                    // fails with an IO or access error, it becomes a local override, so the shared
                    // wallet is never replaced by an empty one.
                    if (!HasWallet(candidate))
                    {
                        write(primaryPath, json);
                        try { write(portablePath, json); }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            return WriteLocalOverride();
                        }
                        // The new fingerprint is the hash of the JSON just written, so the next
                        // save's comparison matches only if the shared file holds exactly those
                        // UTF-8 bytes.
                        candidate.TemplateAuthority = SettingsAuthority.Origin(
                            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))),
                            device, false);
                        return true;
                    }
                    // A candidate with a wallet goes to the shared file first; a failure there
                    // also falls back to a local override.
                    try { write(portablePath, json); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        return WriteLocalOverride();
                    }
                    candidate.TemplateAuthority = SettingsAuthority.Origin(
                        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))),
                        device, false);
                    // The shared copy and its fingerprint are already updated here, so a local
                    // write failure of any kind only returns false.
                    try { write(primaryPath, json); return true; } catch { return false; }
                }
                // Neither copy needs special protection: write local first and let a local failure
                // propagate, then try the shared copy.
                write(primaryPath, json);
                try
                {
                    write(portablePath, json);
                    candidate.TemplateAuthority = SettingsAuthority.Origin(
                        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))),
                        device, false);
                    return true;
                }
                catch
                {
                    // The shared write failed, so keep the fingerprint of the unchanged shared
                    // file (null if absent). The next save still matches it, and false reports the
                    // unsynchronized backup.
                    candidate.TemplateAuthority = SettingsAuthority.Origin(
                        fingerprint, device, false);
                    return false;
                }
            }
        }

        /// <summary>
        /// Takes a synchronization flag like the one PersistAuthoritativeSettings returns. It
        /// returns null when in sync, and otherwise logs the bilingual warning and returns it for
        /// display.
        /// </summary>
        internal string? ReportSettingsBackupPending(bool synchronized)
        {
            if (synchronized) return null;
            string message = Txt(
                "Settings saved and applied; the backup copy could not be synchronized. It will be retried on the next save.",
                "设置已保存并生效，但备份副本未能同步，将在下次保存时重试。");
            AppendLog(message);
            return message;
        }

        /// <summary>
        /// Periodic refresh that never requests a fleet kick; the async lambda awaits the refresh,
        /// which handles its own exceptions.
        /// </summary>
        private void InitGpuCapsTimer()
        {
            _gpuCapsTimer = new DispatcherTimer
            {
                Interval = GpuCapsInterval
            };
            _gpuCapsTimer.Tick += async (_, _) =>
                await RefreshGpuCapsAsync(false);
            _gpuCapsTimer.Start();
        }

        /// <summary>
        /// Overlapping calls merge into one. A call made while a refresh is busy records only
        /// whether it wanted a fleet kick, and the running refresh then repeats once with a kick.
        /// Example: a timer tick (no kick) is running and a kick request arrives, so the flag is
        /// set and a second pass runs with kickFleet true.
        /// </summary>
        internal async Task RefreshGpuCapsAsync(bool kickFleet)
        {
            if (_allowExit) return;   // exiting: no timer tick restarts the caps chain
            if (_gpuCapsBusy) { _gpuCapsRerunKick |= kickFleet; return; }
            _gpuCapsBusy = true;
            try
            {
                // The time is taken before the query, so it marks when the sample was requested
                // rather than when the query finished.
                DateTimeOffset sampledAt = DateTimeOffset.UtcNow;
                List<GpuService.GpuRow> rows =
                    await Task.Run(() => GpuService.Query());
                // An empty query clears both fields, so BuildGpuCaps emits no power-limit rows and
                // no stale sample time.
                _powerCaps = rows.Count > 0 ? rows : null;
                _powerCapsSampledAt = rows.Count > 0 ? sampledAt : null;
                // take the OC gate only if it is free right now and skip this OC
                // refresh otherwise — never wait on it.
                if (await _ocGate.WaitAsync(0))
                {
                    try { await RefreshOcQueryAsync(); }
                    finally { _ocGate.Release(); }
                }
                // The overclock UI and the optional kick run even when the overclock query was
                // skipped.
                RefreshOcUi();
                if (kickFleet) KickFleetReport();
            }
            catch (Exception ex)
            {
                AppendLog(Txt(
                    "Reading GPU limits failed: " + ex.Message,
                    "读取显卡超频参数失败:" + ex.Message));
            }
            finally { _gpuCapsBusy = false; }
            // Checked after the finally so that _gpuCapsBusy is already false and the recursive
            // call is not merged away. Each pass clears the flag first, so another pass runs only
            // if a new kick arrived in the meantime.
            if (_gpuCapsRerunKick && !_allowExit)
            {
                _gpuCapsRerunKick = false;
                await RefreshGpuCapsAsync(true);
            }
        }

        /// <summary>
        /// Needs a timer, a loop and a session. During a poll the timer is stopped and the tick's
        /// finally restarts it with its own interval, so a kick at that moment is dropped.
        /// </summary>
        internal void KickFleetReport()
        {
            if (_fleetTimer == null || _fleetLoop == null || _fleetSession == null || _fleetLoopRunning) return;
            _fleetTimer.Stop();
            // Stopping and starting resets the countdown, so the next tick comes about one second
            // from now, whatever interval was pending.
            _fleetTimer.Interval = TimeSpan.FromSeconds(1);
            _fleetTimer.Start();
        }

        /// <summary>
        /// Merges power-limit rows with the last overclock snapshot, matched by PCI bus. Only
        /// snapshot entries with a known bus id that occurs exactly once are matched. Example: two
        /// entries on bus 3 form a group of two, so neither is matched or added as a leftover.
        /// </summary>
        internal List<object> BuildGpuCaps()
        {
            var list = new List<object>();
            // unique known BusIds
            Dictionary<int, OcHelperClient.GpuInfo> snapByBus = (_ocLastQuery ?? new())
                .Where(g => g.BusKnown)
                .GroupBy(g => g.BusId)
                .Where(g => g.Count() == 1)
                .ToDictionary(g => g.Key, g => g.First());
            var usedBus = new HashSet<int>();
            foreach (GpuService.GpuRow r in _powerCaps ?? new List<GpuService.GpuRow>())
            {
                // A negative bus means the row's index has no known bus, so the row is reported
                // without overclock data.
                int bus = BusOfIndex(r.idx);
                OcHelperClient.GpuInfo? g = null;
                if (bus >= 0 && snapByBus.TryGetValue(bus, out OcHelperClient.GpuInfo? gi))
                {
                    g = gi;
                    usedBus.Add(bus);
                }
                // The name comes from the power row, then the snapshot, then an empty string; the
                // sample time is attached only to power rows.
                list.Add(CapEntry(
                    r.idx,
                    bus,
                    !string.IsNullOrEmpty(r.name) ? r.name : g?.Name ?? "",
                    r.vendor, r, g, _powerCapsSampledAt));
            }
            // OC-panel rows the power-limit read did not list
            foreach (OcHelperClient.GpuInfo g in snapByBus.Values.Where(o => !usedBus.Contains(o.BusId)))
                list.Add(CapEntry(null, g.BusId, g.Name, g.Vendor, null, g, null));
            // AMD with unknown BusId never matched a snapshot
            foreach (OcHelperClient.GpuInfo g in _ocLastQuery?.Where(g => !g.BusKnown && g.Amd != null) ?? Enumerable.Empty<OcHelperClient.GpuInfo>())
                list.Add(CapEntry(null, -1, g.Name, g.Vendor, null, g, null));
            // The order is power rows first, then uniquely-bused snapshot entries with no power
            // row, then AMD entries with unknown bus, which have no timestamp or index.
            return list;
        }
    }
}
