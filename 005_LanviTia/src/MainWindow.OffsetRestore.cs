/*
 * Resets GPU core and memory clock offsets to factory defaults for a given reason, such as mining
 * stopping or the app exiting, and returns a fault string, or null when everything succeeded. It
 * first releases clock locks and clears any offset watch. It then rolls back an unconfirmed trial,
 * keeping some trial values aside to retry when mining starts. Once no trial remains, it builds
 * reset targets from two sources: known-good settings applied this session, and recorded applied
 * buses. It writes those targets, queries the cards again, and clears a card's ownership record
 * only when readback shows defaults. Every await is followed by a shouldContinue check, so
 * cancellation returns "cancelled" before any further step.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;

namespace LanviTia;

public partial class MainWindow : Window
{

    /// <summary>
    /// Besides null, the result can be "cancelled", "save_pending", "reset_pending" or a
    /// user-facing message, and later steps may overwrite an earlier fault.
    /// </summary>
    private async Task<string?> RestoreOffsetResetAsync(OcResetWhy why, Func<bool>? shouldContinue)
    {
        if (shouldContinue != null && !shouldContinue()) return "cancelled";
        string? fault = null;
        var (reasonEn, reasonZh) = OcResetWhyText(why);
        // Stale paused trial values are dropped when mining stops; the trial rollback below may
        // park a fresh set.
        if (why == OcResetWhy.MiningStopped && _settings.OcTrialPaused is { Count: > 0 })
        {
            _settings.OcTrialPaused.Clear();
            PersistOcState(false);
        }
        fault = await ReleaseOcLocksAsync(reasonEn, reasonZh, shouldContinue);
        if (shouldContinue != null && !shouldContinue()) return "cancelled";

        if (_settings.GpuOcWatch != null)
        {
            _settings.GpuOcWatch = null;
            PersistOcState(false);
        }

        var trial = _settings.GpuOcTrial;
        if (trial != null)
        {
            // Trial values are kept only when mining stopped or the app is exiting, no rollback is
            // already pending, and the trial came from a local or fleet origin.
            bool keepTrial = (why == OcResetWhy.MiningStopped || why == OcResetWhy.AppExit)
                && !trial.RollbackPending
                && (trial.Origin == "local" || trial.Origin == "fleet");
            // The kept list holds clones, so it does not share entries with the trial object being
            // rolled back.
            List<GpuOcSetting>? keptValues = keepTrial ? trial.Pending.Select(p => p.Clone()).ToList() : null;
            await RollbackOcTrialLockedAsync(trial,
                keepTrial ? reasonEn + "; these trial values are kept and tried again when mining starts" : reasonEn + " during the trial",
                keepTrial ? reasonZh + ":这组还在试用的值先回到默认,已记住,下次开始挖矿接着试用" : "试用期内" + reasonZh + ",已撤销这组还没确认安全的频率偏移",
                null, false, true, shouldContinue, true);
            if (shouldContinue != null && !shouldContinue()) return "cancelled";
            // The kept values are parked only if the rollback actually removed the trial.
            if (keptValues != null && _settings.GpuOcTrial == null)
            {
                _settings.OcTrialPaused = keptValues;
                PersistOcState(false);
            }
            // A trial that survives the rollback means the clock driver refused it; this fault
            // replaces any lock-release fault.
            if (_settings.GpuOcTrial != null)
                fault = "试用中的频率驱动还没接受撤回,每 15 秒重试";
        }

        // Offsets are reset only after no trial is active, so a trial rollback and a factory reset
        // never write the same card in one pass.
        if (_settings.GpuOcTrial == null)
        {
            // Candidates are known-good entries with a nonzero core or memory offset on a bus
            // written during this session.
            var candidates = (_settings.GpuOcKnownGood ?? new List<GpuOcSetting>())
                .Where(g => g.AnySet && (g.CoreMHz != 0 || g.MemMHz != 0) && _ocAppliedThisSession.Contains(g.Bus))
                .ToList();
            var targets = new List<GpuOcSetting>();
            var restoredSourceBuses = new Dictionary<GpuOcSetting, int>();
            var expected = new Dictionary<GpuOcSetting, GpuOcSetting>();
            var completed = new HashSet<int>();
            // Recorded buses already covered by a candidate are removed, so each bus is handled by
            // one loop only; for example, [3, 3, 5] with a candidate on bus 5 becomes [3].
            var appliedBuses = (_settings.GpuOcAppliedBuses ?? new List<int>())
                .Where(bus => candidates.All(c => c.Bus != bus))
                .Distinct()
                .ToList();

            // The card query and inventory read run only when there is something to restore.
            OcHelperClient.Outcome? query = candidates.Count > 0 || appliedBuses.Count > 0
                ? await RefreshOcQueryAsync()
                : null;
            if (shouldContinue != null && !shouldContinue()) return "cancelled";
            // On a failed query, both loops below are skipped, so every recovery record stays
            // saved for a later attempt.
            if (query != null && !query.Ok)
            {
                fault = "读取显卡列表失败，恢复记录已保留；挖矿可以继续。";
                ReportHardwareRecoveryFault("offsets", "offset_query_failed", null,
                    LogSanitizer.Redact(query.Error + "\n" + query.RawText, false));
            }

            GpuRecoveryInventory inventory = candidates.Count > 0 || appliedBuses.Count > 0
                ? await ReadOcRecoveryInventoryAsync()
                : new GpuRecoveryInventory(true, Array.Empty<LocalGpu>(), null);
            var cards = inventory.Cards;
            if (shouldContinue != null && !shouldContinue()) return "cancelled";

            if (query != null && query.Ok && _ocLastQuery != null)
            {
                foreach (int sourceBus in appliedBuses)
                {
                    // The record maps the recorded source bus to a card in the current inventory,
                    // which may now sit on a different bus.
                    var record = OcOffsetOwnership.CloudOffsetRecoveryRecord(_settings.CloudOcRecovery, sourceBus, cards, inventory.Complete);
                    string? targetUuid = _settings.CloudOcRecovery?.TargetUuids?.GetValueOrDefault(sourceBus);
                    // A target UUID that was recorded but no longer matches any card leaves the
                    // record in place and is reported.
                    if (!string.IsNullOrWhiteSpace(targetUuid) && record == null)
                    {
                        fault ??= "无法定位需要恢复的显卡，恢复记录已保留；挖矿可以继续。";
                        ReportHardwareRecoveryFault("offsets", "offset_recovery_target_unavailable", sourceBus, null);
                        continue;
                    }

                    int targetBus = record?.Bus ?? sourceBus;
                    // Without a record, the source bus is trusted only if the inventory is
                    // complete and exactly one card sits on that bus.
                    if (record == null && (!inventory.Complete || cards.Count(card => card.Bus == targetBus) != 1))
                    {
                        fault ??= "无法定位需要恢复的显卡，恢复记录已保留；挖矿可以继续。";
                        continue;
                    }

                    // Take(2) is enough to tell a unique match from a duplicate; if two query
                    // entries share the bus, info stays null.
                    var matches = _ocLastQuery.Where(x => x.BusKnown && x.BusId == targetBus).Take(2).ToList();
                    var info = matches.Count == 1 ? matches[0] : null;
                    // A card whose unknown domains already read as default needs no write, so its
                    // ownership record is completed directly.
                    if (info != null && OcOffsetOwnership.UnknownDomainsAreDefault(OcOffsetOwnership.CoreReadback(info), OcOffsetOwnership.MemoryReadback(info)))
                    {
                        if (!CompleteOwnedOffsetReset(sourceBus))
                            fault = "save_pending";
                    }
                    else if (record?.AnyOffsetSet == true && info != null)
                    {
                        record.Name = info.Name;
                        // The plan returns the domains still to write as target; done marks the
                        // source bus for completion once the write is verified.
                        var (target, done) = PlanOwnedOffsetReset(record, info.Name,
                            OcOffsetOwnership.CoreReadback(info), OcOffsetOwnership.MemoryReadback(info));
                        if (done)
                            completed.Add(sourceBus);
                        if (target.AnyOffsetSet)
                        {
                            targets.Add(target);
                            restoredSourceBuses[target] = sourceBus;
                            expected[target] = record;
                        }
                        else
                        {
                            fault ??= "部分显卡频率没能回到出厂";
                        }
                    }
                    else
                    {
                        fault ??= "部分显卡频率没能回到出厂";
                    }
                }

                foreach (var candidate in candidates)
                {
                    // The candidate is resolved to a physical card, and its current bus is used if
                    // the card has moved.
                    var card = OcOffsetOwnership.ResolvePhysicalCard(candidate, cards, false);
                    int currentBus = card?.Bus ?? candidate.Bus;
                    if (card != null && cards.Count(c => c.Bus == currentBus) != 1)
                    {
                        fault ??= "无法定位需要恢复的显卡，恢复记录已保留；挖矿可以继续。";
                        continue;
                    }

                    var matches = _ocLastQuery.Where(x => x.BusKnown && x.BusId == currentBus).Take(2).ToList();
                    var info = matches.Count == 1 ? matches[0] : null;
                    // A candidate that matches no physical card is completed only when it has no
                    // UUID and its recorded bus already reads as default; otherwise its record is
                    // kept and the failure is reported.
                    if (!OcOffsetOwnership.MatchesPhysicalCard(candidate, cards))
                    {
                        if (string.IsNullOrWhiteSpace(candidate.Uuid)
                            && OcOffsetOwnership.AreDefault(new[] { candidate }, candidate.Bus, info?.Name,
                                OcOffsetOwnership.CoreReadback(info), OcOffsetOwnership.MemoryReadback(info)))
                        {
                            if (!CompleteOwnedOffsetReset(candidate.Bus))
                                fault = "save_pending";
                            continue;
                        }
                        fault = "无法定位需要恢复的显卡，恢复记录已保留；挖矿可以继续。";
                        ReportHardwareRecoveryFault("offsets", "offset_recovery_target_unavailable", candidate.Bus, null);
                        continue;
                    }

                    var restore = candidate.Clone();
                    // The restore copy is retargeted to the card's current bus, and its name comes
                    // from the query or else the inventory.
                    restore.Bus = currentBus;
                    restore.Name = info?.Name ?? card!.Name;
                    var (target, done) = PlanOwnedOffsetReset(restore, info?.Name,
                        OcOffsetOwnership.CoreReadback(info), OcOffsetOwnership.MemoryReadback(info));
                    if (done)
                        completed.Add(candidate.Bus);
                    else
                        fault += ";部分显卡频率没能回到出厂";
                    if (target.AnyOffsetSet)
                    {
                        targets.Add(target);
                        restoredSourceBuses[target] = candidate.Bus;
                        expected[target] = restore;
                    }
                    else if (done && !CompleteOwnedOffsetReset(candidate.Bus))
                    {
                        fault = "save_pending";
                    }
                }
            }

            if (targets.Count > 0)
            {
                // Each failure pairs a bus with its message; the fresh query afterwards supplies
                // readback for verification.
                var failures = await WriteOcTargetsWithBusAsync(targets, shouldContinue);
                if (shouldContinue != null && !shouldContinue()) return "cancelled";
                var failedMessages = failures.Select(f => f.Item2).ToList();
                var after = await RefreshOcQueryAsync();
                if (shouldContinue != null && !shouldContinue()) return "cancelled";

                // Only targets whose source bus was marked done and whose write did not fail are
                // checked; their records are cleared only if readback now equals defaults.
                foreach (var g in targets.Where(t => completed.Contains(restoredSourceBuses[t]) && failures.All(f => f.Item1 != t.Bus)))
                {
                    var matches = after.Ok
                        ? _ocLastQuery?.Where(x => x.BusKnown && x.BusId == g.Bus).Take(2).ToList()
                        : null;
                    var info = matches?.Count == 1 ? matches[0] : null;
                    if (!OcOffsetOwnership.AreDefault(new[] { expected[g] }, g.Bus, info?.Name,
                            OcOffsetOwnership.CoreReadback(info), OcOffsetOwnership.MemoryReadback(info)))
                    {
                        fault ??= "部分显卡频率没能回到出厂";
                    }
                    else if (!CompleteOwnedOffsetReset(restoredSourceBuses[g]))
                    {
                        // A failed save overrides other faults with "save_pending", so the record
                        // is saved again on a later pass.
                        fault = "save_pending";
                    }
                }

                if (failedMessages.Count != 0)
                    fault = fault + ";部分显卡频率没能回到出厂:" + string.Join(";", failedMessages);

                _ocDropTyped = true;
                KickFleetReport();

                string message;
                if (failedMessages.Count != 0 || fault != null)
                {
                    // Write-failure messages are preferred; otherwise the single accumulated fault
                    // is shown.
                    var reasons = failedMessages.Count > 0 ? failedMessages : new List<string> { fault ?? "save_pending" };
                    message = Txt(reasonEn + ": could not reset some clocks: " + OcTextEn.JoinEn(reasons),
                        reasonZh + ":部分显卡频率没能回到出厂:" + string.Join(";", reasons));
                }
                else
                {
                    message = Txt(reasonEn + ": core / memory offsets back to factory (saved values are kept and written back when mining starts).",
                        reasonZh + ":核心 / 显存偏移已回到出厂(记住的值保留,开始挖矿时写回)。");
                }
                LogClockRecovery(message);
            }
        }

        // Any remaining locked bus, applied bus or trial keeps the result non-null, unless a more
        // specific fault is already set.
        if ((_settings.GpuOcLockedBuses?.Count ?? 0) != 0
            || (_settings.GpuOcAppliedBuses?.Count ?? 0) != 0
            || _settings.GpuOcTrial != null)
        {
            fault ??= "reset_pending";
        }

        // A pending smart default reset is applied only after a fully clean reset.
        if (fault == null)
        {
            var smart = _settings.SmartOc;
            if (smart != null && smart.PendingDefaultReset)
            {
                var knownGood = _settings.GpuOcKnownGood ?? new List<GpuOcSetting>();
                // All four domains, core and memory offsets and locks, are removed from known-good
                // for every smart-managed card.
                _settings.GpuOcKnownGood = OcTrialPolicy.RemoveDomains(knownGood,
                    smart.Cards.Select(c => new GpuOcSetting { Bus = c.Bus, CoreSet = true, MemSet = true, CoreLockSet = true, MemLockSet = true }));
                smart.PendingDefaultReset = false;
                // If saving fails, both the known-good list and the pending flag are restored so
                // the removal is retried.
                if (!PersistOcState(false))
                {
                    _settings.GpuOcKnownGood = knownGood;
                    smart.PendingDefaultReset = true;
                    fault = "save_pending";
                }
            }
        }

        // The identity warning is logged at most once every 30 seconds, even when resets repeat
        // faster.
        if (fault?.Contains("未能核对显卡身份，频率设置未更改。", StringComparison.Ordinal) == true
            && DateTime.UtcNow - _lastOcIdentityWarningUtc >= TimeSpan.FromSeconds(30))
        {
            _lastOcIdentityWarningUtc = DateTime.UtcNow;
            LogClockRecovery(Txt("The GPU could not be verified. Its clock settings were left alone.", "未能核对显卡身份，频率设置未更改。"));
        }

        return fault;
    }
}
