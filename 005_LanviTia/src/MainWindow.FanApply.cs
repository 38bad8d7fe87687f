/*
 * Applies smart overclock, fan speed and the advanced overclock switch to local GPUs, or forwards
 * the request to the resident process when this window is only a control host UI. The fan path
 * returns early when cloud or thermal logic owns the hardware. Window state is read before work
 * moves off the UI thread. Results are dropped when a generation counter shows a newer request or
 * a changed mining session.
 */
using System;
using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Torvovo.ControlProtocol;
    using Microsoft.Win32;
    using static LanviTia.OcHelperClient;
    using System.Net.Http;
    using System.Net.WebSockets;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
namespace LanviTia
{
    public partial class MainWindow : Window
    {

        private async Task<string?> ApplySmartAtLocalStartAsync()
        {
            if (SmartOcOn())
            {
                var buses = _ocLastQuery;
                // The unsupported check runs only once the last query has at least one known bus;
                // with no query or no known bus, smart apply goes ahead.
                if (buses != null && buses.Any(g => g.BusKnown))
                {
                    var reason = SmartOcUnsupportedReason();
                    if (reason != null)
                    {
                        // The badge is queued through the dispatcher, and the reason string is
                        // returned to the caller instead of applying.
                        Dispatcher.BeginInvoke(() => ReadyBadge.Text = "Unsupported");
                        return reason;
                    }
                }
            }
            return SmartOcOn()
                ? await ApplySmartLockedAsync(LocalHardwareOwnerStillCurrent)
                : null;
        }

        private async Task<FanApplyOutcome> ApplyFanToMinerAsync()
        {
            if (IsControlHostUi)
            {
                if (!_loading)
                {
                    await ApplyResidentPowerFanAsync(false, false, false, true);
                }
                return default;
            }
            if (SyncCloudOcHardwareOwnership() || _cloudOcHandledStart && _startingMining)
            {
                return default;
            }
            var generation = _miningReconnectGeneration;
            var stopped = _userRequestedStop;
            var ocEnabled = EnableOverclockToggle?.IsChecked == true;
            // A blank fan setting is treated as auto.
            var fan = string.IsNullOrWhiteSpace(_settings.FanSpeed) ? "auto" : _settings.FanSpeed;
            var perGpu = IsPerGpuPowerMode();
            var savedTuning = (_settings.GpuTuning ?? new List<GpuTuningSetting>()).ToList();
            // The counter is bumped before the enable and thermal checks, so even a skipped call
            // makes any in-flight apply stale.
            var gen = Interlocked.Increment(ref _fanApplyGen);
            if (!ocEnabled)
            {
                return default;
            }
            if (ThermalOwnsPowerAndFan())
            {
                return default;
            }
            var outcome = await Task.Run(() => ApplyFanToMinerCoreAsync(fan, perGpu, savedTuning, gen, generation, stopped));
            // Drop the result if another apply started meanwhile, or if the reconnect generation
            // or stop flag captured above no longer matches.
            if (gen != Volatile.Read(ref _fanApplyGen) || !LocalHardwareCallerCurrent(generation, stopped))
            {
                return default;
            }
            return outcome;
        }

        private async Task<string?> ApplyOcAdvancedToggleAsync()
        {
            if (IsControlHostUi)
            {
                return await SendResidentOcAsync("oc.advanced", new { enabled = OcAdvancedToggle?.IsChecked == true });
            }
            string? result;
            if (OcAdvancedToggle?.IsChecked != true)
            {
                result = await OnOcSwitchTurnedOffAsync(OcResetWhy.SwitchOff);
            }
            else
            {
                await ReadOcFromDriverAsync();
                // Known-good values are replayed and mining locks applied only while mining;
                // otherwise enabling just reads current driver values.
                result = _isMining ? await ReplayKnownGoodOcAsync(null) : null;
                if (_isMining)
                {
                    await ApplyOcLocksForMiningAsync(null);
                }
            }
            // The UI is refreshed after either switch branch, before the result is returned.
            RefreshOcUi();
            return result;
        }
    }
}
