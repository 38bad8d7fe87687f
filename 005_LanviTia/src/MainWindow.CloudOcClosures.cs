/*
 * Holds small state objects that MainWindow's cloud overclocking, mining overclock, OC editor and
 * recovery code pass to lambdas and callbacks. Each captures the window together with a generation
 * number, profile, fleet session, recovery journal or UI row, so a later callback can check
 * whether its run is still current before touching hardware or the UI. Cloud power writes go
 * through RunOwnedPowerWrite with one callback that records the attempt in the recovery journal
 * and another that takes it back out. Recovery objects restore default power and automatic fan
 * only while the journal they captured is still the active one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;

namespace LanviTia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Ties a cloud OC preparation to the reconnect generation it started under and to the fleet
    /// session it is working from.
    /// </summary>
    private sealed class ps
    {
        public MainWindow efw = default!;
        public int generation;
        public FleetSessionData? sourceSession;

        /// <summary>
        /// A lighter check than efy: it only compares the generation and the stop request, and
        /// ignores which fleet session is active.
        /// </summary>
        internal bool efx()
        {
            return generation == efw._miningReconnectGeneration
                && !efw.StartCancelledByStopRequest();
        }

        /// <summary>
        /// Also requires the window's current fleet session to agree with sourceSession, so work
        /// prepared for a replaced session counts as stale.
        /// </summary>
        internal bool efy()
        {
            return CloudOcPreparationCurrent(
                efw._miningReconnectGeneration,
                generation,
                efw.StartCancelledByStopRequest(),
                efw._fleetSession,
                sourceSession);
        }
    }

    /// <summary>
    /// Per-device state for cloud OC preparation; it shares its ps with the other devices of the
    /// same run, so replacing sourceSession in egb affects all of them.
    /// </summary>
    private sealed class pt
    {
        public string id = default!;
        public List<GpuService.GpuRow> gpus = default!;
        public ps efz = default!;

        internal bool ega()
        {
            return efz.efy() && efz.efw.IsCurrentFleetDevice(id);
        }

        public CloudOcProfile profile = default!;

        /// <summary>
        /// Returns null if account recovery failed or the generation or stop state has moved on;
        /// otherwise the assignment stores the recovered session in the shared ps and returns it.
        /// </summary>
        internal async Task<FleetSessionData?> egb(
            FleetSessionData rejected,
            CancellationToken cancellation)
        {
            FleetSessionData? recovered = await efz.efw
                .RecoverCloudOcAccountAsync(rejected, id, cancellation, ega);
            return recovered is null || !efz.efx()
                ? null
                : efz.sourceSession = recovered;
        }

        /// <summary>
        /// True when the target matches no listed GPU or more than one, so a target that is missing
        /// or ambiguous is treated as not uniquely resolvable.
        /// </summary>
        internal bool egc(CloudOcGpu p)
        {
            return gpus.Count(g => CloudOcTargetMatches(p, g)) != 1;
        }

        internal bool egd(CloudOcGpu p)
        {
            return gpus.Count(g => CloudOcTargetMatches(p, g)) != 1;
        }

        /// <summary>
        /// Single throws unless exactly one row matches, which is the case egc and egd reject.
        /// </summary>
        internal string ege(CloudOcGpu p)
        {
            return gpus.Single(g => CloudOcTargetMatches(p, g)).uuid;
        }

        /// <summary>
        /// Sets the partial-controls flag before reporting, so the outcome shows that only some
        /// controls were applied.
        /// </summary>
        internal void egf(int bus, string detail)
        {
            efz.efw._cloudOcPartialControls = true;
            efz.efw.ReportCloudOcIssue("unsupported_parameter",
                detail, profile, bus);
        }
    }

    /// <summary>
    /// Generation check for the mining OC path, plus follow-up work once a clock apply finishes.
    /// </summary>
    private sealed class qe
    {
        public MainWindow egr = default!;

        public int generation;

        internal bool egs()
        {
            return egr.MiningOcCallerCurrent(generation);
        }

        /// <summary>
        /// A setting only counts here when its memory lock is set and no lock error has been
        /// recorded for its bus.
        /// </summary>
        internal bool egt(GpuOcSetting g)
        {
            return g.MemLockSet && !egr._ocLockErrors.ContainsKey(g.Bus);
        }

        /// <summary>
        /// The clock caps are awaited before RefreshOcUi is queued on the UI thread, so the refresh
        /// reads the updated caps.
        /// </summary>
        internal async Task egu(Task a)
        {
            await egr.RefreshOcClockCapsAsync();
            await egr.Dispatcher.InvokeAsync(egr.RefreshOcUi);
        }
    }

    private sealed class qh
    {
        public MainWindow egx = default!;

        public int generation;

        internal bool egy()
        {
            return egx.MiningOcCallerCurrent(generation);
        }
    }

    private sealed class ql
    {
        public SmartOcCard c = default!;

        /// <summary>
        /// Matches a tuning row to the card by the bus number parsed from its PCI id.
        /// </summary>
        internal bool ehh(GpuTuningRow r)
        {
            return OcHelperClient.BusFromPciId(r.BusId) == c.Bus;
        }
    }

    /// <summary>
    /// Shared state for the power and fan stage of one cloud profile apply; ehp is the freshness
    /// test every step checks.
    /// </summary>
    private sealed class qp
    {
        public MainWindow eho = default!;

        public CloudOcProfile profile = default!;

        public int generation;

        public List<GpuService.GpuRow> rows = default!;

        internal bool ehp()
        {
            return eho.CloudOcPowerFanCallerCurrent(profile, generation);
        }

        internal async Task<bool> ehq(CloudOcGpu p)
        {
            // Single throws unless exactly one row has both this bus and this name, compared
            // case-insensitively.
            GpuService.GpuRow row = rows.Single(g =>
                OcHelperClient.BusFromPciId(g.busId) == p.Bus &&
                g.name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            CloudOcRecoveryState? journal = eho._settings.CloudOcRecovery;
            // Writes nothing unless the journal recorded this row's UUID for the bus. A card
            // swapped onto the same bus, or a missing journal, gives a mismatch and a false
            // result.
            if (!string.Equals(journal?.TargetUuids?.GetValueOrDefault(p.Bus),
                row.uuid, StringComparison.OrdinalIgnoreCase))
                return false;
            // An unsupported power limit counts as success once it is flagged as partial, so the
            // clock and fan stages still proceed.
            if (!row.supports)
            {
                eho._cloudOcPartialControls = true;
                eho.ReportCloudOcIssue("unsupported_parameter",
                    "Power limit control is unavailable; supported clock and fan controls can still apply.",
                    profile, p.Bus);
                return true;
            }
            // A journal that already lists a power attempt for this bus without a matching netbar
            // power target is an inconsistent state, and it aborts through the persistence
            // exception.
            if ((journal?.PowerAttemptedBuses?.Contains(p.Bus) ?? false)
                && !eho._netbarPowerTargets.Contains(row.uuid))
                throw new CloudOcWalPersistenceException();
            // Set by the record callback through its out parameter and read by the rollback
            // callback, so rollback only removes an entry this call added.
            bool added = false;
            (bool ok, string detail) = await Task.Run(() =>
                eho.RunOwnedPowerWrite(row.uuid, row.busId, ehp,
                    () => GpuService.ApplyByUuid(row.uuid, p.PowerPercent, row.defW, row.minW),
                    () => eho.Dispatcher.Invoke(() =>
                    {
                        // When the run is stale, the record callback declines without throwing and
                        // the write does not happen.
                        if (!ehp())
                            return false;
                        // Throws if the journal was replaced since the start or the attempt could
                        // not be recorded.
                        if (!ReferenceEquals(eho._settings.CloudOcRecovery, journal)
                            || !eho.RecordCloudOcPowerFanAttempt(profile, p.Bus,
                            true, out added))
                            throw new CloudOcWalPersistenceException();
                        return true;
                    }),
                    () => eho.Dispatcher.Invoke(() =>
                    {
                        // Rollback removes the bus and persists the change; if persisting fails,
                        // it adds the bus back so the in-memory journal still matches what is
                        // stored.
                        if (added
                            && ReferenceEquals(eho._settings.CloudOcRecovery, journal)
                            && journal?.PowerAttemptedBuses is { } attempts
                            && attempts.Remove(p.Bus))
                        {
                            if (eho.PersistOcState(false))
                                return true;
                            attempts.Add(p.Bus);
                        }
                        return false;
                    })));
            // Failures are only reported while the run is current, so a cancelled or stale run
            // raises no issue.
            if (!ok && ehp())
                eho.ReportCloudOcIssue("power_write", detail, profile, p.Bus);
            return ok;
        }

        internal async Task<bool> ehr(CloudOcGpu p)
        {
            // A request for automatic fan on a card whose fan cannot be read is treated as already
            // done.
            if (!rows.Single(g => CloudOcTargetMatches(p, g)).fanReadable
                && p.Fan == "auto")
                return true;
            // The attempt is recorded before the fan write starts, so recovery can find it if the
            // write is interrupted.
            if (!eho.RecordCloudOcPowerFanAttempt(profile, p.Bus, false))
                throw new CloudOcWalPersistenceException();
            // ehp is checked again on the worker thread right before the write. "auto" is compared
            // case-sensitively, and any other value must parse as an invariant-culture integer or
            // int.Parse throws.
            bool ok = await Task.Run(() =>
                ehp()
                && (p.Fan == "auto"
                    ? NvapiFanControl.TrySetAutoForBus(p.Bus, null)
                    : NvapiFanControl.TrySetFanPercentForBus(p.Bus,
                        int.Parse(p.Fan, System.Globalization.CultureInfo.InvariantCulture),
                        null)));
            // As with power, the failure is reported only while the run is still current.
            if (!ok && ehp())
                eho.ReportCloudOcIssue("fan_write",
                    "The driver did not confirm the fan write or read-back.", profile, p.Bus);
            return ok;
        }
    }

    /// <summary>
    /// Holds the values of one GPU's power write as fields; ehz issues the same RunOwnedPowerWrite
    /// sequence as ehq, with added again linking record and rollback.
    /// </summary>
    private sealed class qq
    {
        public CloudOcGpu p = default!;

        public bool added;

        public CloudOcRecoveryState? journal;

        public GpuService.GpuRow row = default!;

        public qp ehs = default!;

        /// <summary>
        /// Same bus-and-name predicate that ehq passes to Single.
        /// </summary>
        internal bool ehy(GpuService.GpuRow g)
        {
            return OcHelperClient.BusFromPciId(g.busId) == p.Bus &&
                g.name.Equals(p.Name, StringComparison.OrdinalIgnoreCase);
        }

        internal (bool ok, string detail) ehz()
        {
            return ehs.eho.RunOwnedPowerWrite(
                row.uuid, row.busId, ehs.ehp,
                () => GpuService.ApplyByUuid(row.uuid, p.PowerPercent, row.defW, row.minW),
                () => ehs.eho.Dispatcher.Invoke(() =>
                {
                    if (!ehs.ehp())
                        return false;
                    if (!ReferenceEquals(ehs.eho._settings.CloudOcRecovery, journal)
                        || !ehs.eho.RecordCloudOcPowerFanAttempt(ehs.profile,
                        p.Bus, true, out added))
                        throw new CloudOcWalPersistenceException();
                    return true;
                }),
                () => ehs.eho.Dispatcher.Invoke(() =>
                {
                    if (added
                        && ReferenceEquals(ehs.eho._settings.CloudOcRecovery, journal)
                        && journal?.PowerAttemptedBuses is { } attempts
                        && attempts.Remove(p.Bus))
                    {
                        if (ehs.eho.PersistOcState(false))
                            return true;
                        attempts.Add(p.Bus);
                    }
                    return false;
                }));
        }
    }

    private sealed class qr
    {
        public CloudOcGpu p = default!;

        internal bool eig(GpuService.GpuRow g)
        {
            return CloudOcTargetMatches(p, g);
        }

        public qp eif = default!;

        /// <summary>
        /// The freshness check runs before the fan call, and the short-circuit skips the write once
        /// the run is stale.
        /// </summary>
        internal bool eih()
        {
            return eif.ehp() && (p.Fan == "auto"
                ? NvapiFanControl.TrySetAutoForBus(p.Bus, null)
                : NvapiFanControl.TrySetFanPercentForBus(p.Bus,
                    int.Parse(p.Fan, System.Globalization.CultureInfo.InvariantCulture), null));
        }
    }

    /// <summary>
    /// State for the clock stage of a cloud profile: a freshness check and the call that begins the
    /// stage.
    /// </summary>
    private sealed class qu
    {
        public MainWindow eik = default!;

        public CloudOcProfile profile = default!;

        public int generation;

        internal bool eil()
        {
            return eik.CloudOcCallerCurrent(profile, generation);
        }

        internal bool eim()
        {
            return eik.BeginCloudOcClockStage(profile);
        }
    }

    /// <summary>
    /// State for one clock-lock editor row: the input box, whether it edits core or memory, and the
    /// current value to fall back on.
    /// </summary>
    private sealed class qv
    {
        public MainWindow ein = default!;

        public bool enabled;

        public MainWindow.OcRowUi r = default!;

        public TextBox box = default!;

        public bool isCore;

        public int cur;

        /// <summary>
        /// Builds a 28 by 28 step button with the glyph, enabled or disabled to match the row; the
        /// negative top margin shifts the glyph up.
        /// </summary>
        internal Button eio(string glyph)
        {
            Button b = new()
            {
                Style = (Style)ein.FindResource("SecondaryButton"),
                Width = 28, Height = 28, Padding = new Thickness(0),
                IsEnabled = enabled,
                Content = new TextBlock
                {
                    Text = glyph, FontSize = 18, FontWeight = FontWeights.Bold,
                    Foreground = ein.Res("TextPrimary"),
                    Margin = new Thickness(0, -3, 0, 0)
                }
            };
            return b;
        }

        /// <summary>
        /// Does nothing until clock caps are known for the row.
        /// </summary>
        internal void eip(int dir)
        {
            if (r.Caps == null) return;
            int v;
            if (isCore)
            {
                GpuBaseClock? baseClock = ein.BaseClockOf(r.Bus);
                // The core path delegates to StepCoreLockText and passes 0 when no positive base
                // core clock is known.
                box.Text = StepCoreLockText(box.Text, dir, r.Caps,
                    baseClock != null && baseClock.CoreMHz > 0 ? baseClock.CoreMHz : 0,
                    ein.CoreLockPrefix);
            }
            else
            {
                // Uses the box value when it parses, otherwise cur. A positive value is stepped;
                // otherwise a start value is taken from the base clock. For example, an unparsable
                // box with cur at 0 gives v = 0, so the start value is used instead of a step.
                v = OcLockBoxValue(box.Text, r.Caps, isCore) ?? cur;
                int target = v > 0 ? isCore ? GpuClockLock.StepCore(v, dir, r.Caps)
                    : GpuClockLock.StepMem(v, dir, r.Caps) :
                    isCore ? OcBaseClock.CoreLockStart(ein.BaseClockOf(r.Bus), r.Caps.CoreMinMHz, r.Caps.CoreMaxMHz, r.Name) :
                        OcBaseClock.MemLockStart(ein.BaseClockOf(r.Bus), r.Caps.MemClocksMHz);
                box.Text = ein.OcLockText(target);
            }
        }

        internal void eiq(object a, RoutedEventArgs b)
        {
            eip(-1);
        }

        internal void eir(object a, RoutedEventArgs b)
        {
            eip(1);
        }

        /// <summary>
        /// Any edit revalidates this row and then the shared OC buttons.
        /// </summary>
        internal void eis(object a, TextChangedEventArgs b)
        {
            ein.UpdateOcRowState(r);
            ein.UpdateOcButtons();
        }
    }

    /// <summary>
    /// State for one clock-offset editor row with its box, delta limits and row UI.
    /// </summary>
    private sealed class qw
    {
        public MainWindow eit = default!;

        public bool enabled;

        public TextBox box = default!;

        public OcHelperClient.ClockDelta d = default!;

        public MainWindow.OcRowUi r = default!;

        internal Button eiu(string glyph)
        {
            Button b = new()
            {
                Style = (Style)eit.FindResource("SecondaryButton"),
                Width = 28, Height = 28, Padding = new Thickness(0),
                IsEnabled = enabled,
                Content = new TextBlock
                {
                    Text = glyph, FontSize = 18, FontWeight = FontWeights.Bold,
                    Foreground = eit.Res("TextPrimary"),
                    Margin = new Thickness(0, -3, 0, 0)
                }
            };
            return b;
        }

        internal void eiv(int delta)
        {
            // Starts from the parsed box, or CurMHz when it does not parse, adds the delta and
            // clamps to MinMHz..MaxMHz. For example, a box parsing to 100 with a range of
            // -200..200 and a delta of -10 gives 90. When SafeClamp yields null, the box is left
            // unchanged.
            if (SafeClamp((OcBoxValue(box.Text, d) ?? d.CurMHz) + delta,
                d.MinMHz, d.MaxMHz) is { } v)
                box.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal void eiw(object a, RoutedEventArgs b)
        {
            eiv(-10);
        }

        internal void eix(object a, RoutedEventArgs b)
        {
            eiv(OcStepMHz);
        }

        internal void eiy(object a, TextChangedEventArgs b)
        {
            eit.UpdateOcRowState(r);
            eit.UpdateOcButtons();
        }
    }

    /// <summary>
    /// Guards recovery work: it stays valid only while the captured journal is still the active one
    /// and no cloud OC apply is running.
    /// </summary>
    private sealed class ra
    {
        public MainWindow ejd = default!;

        public CloudOcRecoveryState? journal;

        public bool allowWhileMining;

        internal bool eje()
        {
            return ReferenceEquals(ejd._settings.CloudOcRecovery, journal) && !ejd._cloudOcActive;
        }

        internal bool ejf(CloudOcGpu p)
        {
            return ejd._ocAppliedThisSession.Contains(p.Bus);
        }

        /// <summary>
        /// Also blocks recovery while mining, unless allowWhileMining was set.
        /// </summary>
        internal bool ejg()
        {
            return eje() && (!ejd._isMining || allowWhileMining);
        }

        internal bool ejh(CloudOcGpu p)
        {
            return ejd._ocAppliedThisSession.Contains(p.Bus);
        }
    }

    private sealed class rb
    {
        public CloudOcGpu p = default!;

        public ra eji = default!;

        internal bool ejj(GpuService.GpuRow g)
        {
            return OcHelperClient.BusFromPciId(g.busId) == p.Bus;
        }

        internal bool ejk(GpuService.GpuRow g)
        {
            return OcHelperClient.BusFromPciId(g.busId) == p.Bus;
        }

        internal bool ejl()
        {
            // Passes eje as the continuation check, so the fan driver can stop once the journal is
            // replaced or a cloud apply starts.
            return NvapiFanControl.TrySetAutoForBus(p.Bus, eji.eje);
        }
    }

    private sealed class rc
    {
        public bool mayWrite;

        public string driverDetail = default!;

        public rb ejm = default!;

        /// <summary>
        /// Checks permission and freshness before the worker starts and again inside it; a state
        /// change in between yields a false result with the detail "cancelled".
        /// </summary>
        internal async Task<bool> ejn(GpuService.GpuRow row, int a)
        {
            if (!mayWrite || !ejm.eji.ejg()) return false;
            (bool ok, string detail) = await Task.Run(() =>
                ejm.eji.ejg() ? GpuService.RestoreDefaultPowerByUuid(row.uuid, row.defW)
                : (false, "cancelled"));
            // Keeps the driver's failure detail so ejo can attach it to the fault report.
            if (!ok) driverDetail = detail;
            return ok;
        }

        internal void ejo(string reason)
        {
            ejm.eji.ejd.ReportHardwareRecoveryFault("power", reason,
                ejm.p.Bus, driverDetail);
        }
    }

    /// <summary>
    /// Generation check with an optional extra condition; a null condition counts as permission to
    /// continue.
    /// </summary>
    private sealed class ri
    {
        public MainWindow ejy = default!;

        public int generation;

        public Func<bool>? shouldContinue;

        internal bool ejz()
        {
            return ejy.MiningOcCallerCurrent(generation)
                && (shouldContinue?.Invoke() ?? true);
        }
    }

    private sealed class rj
    {
        public MainWindow eka = default!;

        public int generation;

        public Func<bool>? shouldContinue;

        internal bool ekc()
        {
            return eka.MiningOcCallerCurrent(generation)
                && (shouldContinue?.Invoke() ?? true);
        }

        public Action ekb = default!;

        /// <summary>
        /// Runs the cloud OC work with ekc as its continuation check, and enforces smart OC
        /// availability afterwards only if the run is still current.
        /// </summary>
        internal async Task<string> ekd()
        {
            string profileResult = await eka.ApplyCloudOcWorkAsync(ekc);
            if (ekc())
                eka.EnforceSmartOcAvailabilityAsync();
            return profileResult;
        }

        /// <summary>
        /// The same availability enforcement, without applying any cloud work first.
        /// </summary>
        internal void eke()
        {
            if (ekc()) eka.EnforceSmartOcAvailabilityAsync();
        }
    }
}
