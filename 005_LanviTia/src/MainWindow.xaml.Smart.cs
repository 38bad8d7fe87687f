/*
 * Keeps per-GPU live clocks and stored baseline clocks in step with nvidia-smi while mining,
 * toggles Smart OC from the power radio, and fetches the remote control response.
 * RefreshLiveClocksAsync rebuilds _liveClocks and the bus-to-uuid map, then, unless Smart OC is
 * on, records baselines into _settings, saves them and resolves pending core locks.
 * FetchCloudControlAsync limits itself to one fetch per 30 seconds and prefers the broadcast cache
 * to HTTP endpoints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace LanviTia;

public partial class MainWindow
{
    internal enum CloudOcPowerFanOutcome { Applied, Interrupted, Failed, PersistenceFailed }

    internal enum OcResetWhy { SwitchOff, MiningStopped, AppExit, Startup }

    private async Task RefreshLiveClocksAsync()
    {
        // Outside mining or during exit the live clocks are emptied, so stale readings are not
        // kept.
        if (!_isMining || _allowExit)
        {
            _liveClocks.Clear();
            return;
        }
        // The flag is set before awaiting, so the base caps fetch is tried at most once, even if
        // it yields nothing.
        if (_ocClockCaps.Count == 0 && !_baseCapsTried)
        {
            _baseCapsTried = true;
            await RefreshOcClockCapsAsync();
        }

        var result = await Task.Run(() => GpuService.RunProcessCapture(GpuService.ResolveNvidiaSmi(),
            new[] { "--query-gpu=pci.bus,clocks.current.graphics,clocks.current.memory,utilization.gpu,uuid", "--format=csv,noheader,nounits" }, 5000));
        if (result.ExitCode != 0) return;

        var current = OcBaseClock.ParseCurrent(result.Output);
        // Entries are only added or overwritten, so a GPU missing from one query keeps its last
        // uuid.
        foreach (var (bus, uuid) in OcBaseClock.ParseUuids(result.Output))
            _busUuid[bus] = uuid;

        _liveClocks.Clear();
        foreach (var (bus, core, mem, util) in current)
            _liveClocks[bus] = (core, mem, util, DateTime.UtcNow);

        // With Smart OC on, only live clocks are updated; baseline recording and pending lock
        // resolution are skipped.
        if (SmartOcOn()) return;

        var locked = OcLockedBuses();
        var configured = (_settings.GpuOcKnownGood ?? new List<GpuOcSetting>())
            .Concat(_settings.GpuOcTrial?.Pending ?? new List<GpuOcSetting>());
        // Known-good and pending trial settings both count: a bus with MemSet and MemMHz 500 lands
        // here even with no core offset.
        var offsetBuses = configured
            .Where(g => (g.CoreSet && g.CoreMHz != 0) || (g.MemSet && g.MemMHz != 0) || g.AnyLockSet)
            .Select(g => g.Bus).ToHashSet();
        var coreOffsetBuses = configured
            .Where(g => g.CoreSet && g.CoreMHz != 0)
            .Select(g => g.Bus).ToHashSet();
        var pendingLockBuses = (_settings.GpuCoreLockPending ??= new List<GpuCoreLockPending>())
            .Select(p => p.Bus).ToHashSet();
        var coreLockBuses = EffectiveOcLocks(_settings.GpuOcKnownGood, _settings.GpuOcTrial)
            .Where(g => g.CoreLockSet)
            .Select(g => g.Bus).ToHashSet();
        var baseClocks = _settings.GpuMiningBase ??= new List<GpuBaseClock>();

        var changed = false;
        foreach (var (bus, core, mem, util) in current)
        {
            // Example: a memory-only offset plus a pending core lock with no positive core
            // baseline makes record false, so ShouldRecord is asked again with core lock and core
            // offset only.
            var record = OcBaseClock.ShouldRecord(util, locked.Contains(bus), offsetBuses.Contains(bus), core);
            // A pending core lock still needs a core baseline even while a memory-only offset is active.
            var recordCoreOnly = !record && pendingLockBuses.Contains(bus) && BaseClockOf(bus) is not { CoreMHz: > 0 }
                && OcBaseClock.ShouldRecord(util, coreLockBuses.Contains(bus), coreOffsetBuses.Contains(bus), core);
            if (!record && !recordCoreOnly) continue;

            // In the core-only case the stored memory baseline, or 0, is kept, so the offset
            // memory clock is not saved.
            var memMHz = record ? mem : baseClocks.FirstOrDefault(x => x.Bus == bus)?.MemMHz ?? 0;
            changed |= OcBaseClock.Record(baseClocks, bus, core, memMHz, DateTime.UtcNow, _busUuid.GetValueOrDefault(bus));
        }

        // Settings are saved once per pass, only when some Record call reported a change.
        if (changed)
        {
            SaveSettings(_settings);
            RefreshOcUi();
        }
        await ResolvePendingCoreLocksAsync();
    }

    private async void OnPowerSmartChecked(object sender, RoutedEventArgs e)
    {
        if (_loadingThermalUi || _loading) return;
        var on = PowerSmartRadio?.IsChecked == true;
        // Guards skip programmatic UI loads, and a click matching the stored state does nothing.
        if (on == (_settings.SmartOc?.Enabled ?? false)) return;

        try
        {
            var message = await SetSmartOcAsync(on, null, null, null);
            if (message != null)
                AppendLog(Txt("Smart OS overclock: " + message, "智能OS超频:" + message));
        }
        catch (Exception ex)
        {
            AppendLog(Txt("Smart OS overclock failed: " + ex.Message, "智能OS超频出错:" + ex.Message));
        }
        // Both panels are redrawn after success or a caught exception.
        RefreshOcUi();
        RefreshThermalUi();
    }

    private async Task<ServerControlResponse?> FetchCloudControlAsync()
    {
        if (_cachedRemoteControl?.VerifiedUntilUtc is DateTime until && until <= DateTime.UtcNow) _cachedRemoteControl = null;
        // The timestamp is set before fetching, so a failed fetch at t=0 makes a call at t=10
        // return the cache, possibly null.
        if (DateTime.UtcNow - _lastRemoteControlFetchUtc < TimeSpan.FromSeconds(30)) return _cachedRemoteControl;
        _lastRemoteControlFetchUtc = DateTime.UtcNow;
        // A verified response must come again from the broadcast cache; an unverified one survives
        // and is returned below without HTTP.
        if (_cachedRemoteControl?.VerifiedUntilUtc is not null) _cachedRemoteControl = null;

        var broadcast = await UnifiedBroadcastCache.TryReadAsync(_root, null);
        if (broadcast is { }) { _cachedRemoteControl = broadcast; return broadcast; }
        if (_cachedRemoteControl is { }) return _cachedRemoteControl;

        // Endpoints are tried in order, each with a 5-second timeout and 128 * 1024 byte limit;
        // any exception moves to the next.
        foreach (var endpoint in LoadRemoteControlEndpoints())
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var client = CreateEndpointHttpClient(endpoint);
                using var request = new HttpRequestMessage(HttpMethod.Get, endpoint.ControlUrl);
                // A non-empty HostHeader replaces the Host header while the URL decides where the
                // request goes.
                if (!string.IsNullOrWhiteSpace(endpoint.HostHeader)) request.Headers.Host = endpoint.HostHeader;
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                response.EnsureSuccessStatusCode();
                var data = await UnifiedBroadcastCache.ReadResponseAsync(response, 128 * 1024, cts.Token);
                _cachedRemoteControl = JsonSerializer.Deserialize<ServerControlResponse>(data, _json);
                return _cachedRemoteControl;
            }
            catch { /* try next candidate */ }
        }
        return _cachedRemoteControl;
    }
}
