using System.Globalization;
using System.Text.Json;
using LanviTia;

namespace Torvovo.Control;

/// <summary>
/// Carries the fleet's commands to the host's mining, settings and tuning (IHostFleetExecution).
/// Program creates it over the application; hardware operations go through HostFleetHardwareActions,
/// mining changes through the mining coordinator, the rest through settings, notices, updates and
/// the system-settings service. As a domain of the application it reads the cards from its start,
/// so the check-ins carry them.
/// </summary>
public sealed class HostFleetRuntimeAdapter(ControlApplication application, string clientRoot) : IHostFleetExecution, IControlDomain
{
    private static readonly DateTime Started = DateTime.UtcNow;
    private readonly HostFleetHardwareActions _hardware = new(new HostHardwareActionContext(
        application.Runtime, application.Settings, application.Hardware, application.Oc,
        () => application.Mining.Snapshot!, ct => application.CloudProfile!(ct)!,
        () => application.CloudProfileScope!(), application.RestartWithCloudProfileAsync));
    private HostHardwareReadback? _readback;
    private string? _notice;
    private Task _startRead = Task.CompletedTask;
    private CancellationToken _lifetime;

    public bool CanHandle(string action) => false;
    public Task<ControlResponse> HandleAsync(ControlRequest request, CancellationToken cancellation) => throw new ArgumentException("unsupported_action");
    public Task StartAsync(CancellationToken hostLifetime)
    {
        _lifetime = hostLifetime;
        _startRead = ReadHardwareAsync(hostLifetime);
        return Task.CompletedTask;
    }
    public async ValueTask DisposeAsync() => await _startRead;

    public bool IsMining => application.Runtime.Snapshot is { Intent: RunIntent.Running, MinerPid: not null };
    public bool CloudOcManaged => application.Hardware.Snapshot.CloudSelected;
    public bool CanRecoverCloudClocks => application.Hardware.Snapshot is { RecoveryPending: true, CloudActive: false }
                                        && application.Settings.Current.CloudOcRecovery is not null;
    /// <summary>The wallet the rig mines to, as the fleet shows whose payouts it earns.</summary>
    public string? PayoutIdentity => string.IsNullOrWhiteSpace(application.Settings.Current.Wallet) ? null : application.Settings.Current.Wallet.Trim();

    public string? TakeSettingsCommitNotice() => Interlocked.Exchange(ref _notice, null);

    public object BuildClientState()
    {
        var s = application.Settings.Current;
        var runtime = application.Runtime.Snapshot;
        var oc = application.Hardware.Snapshot;
        var mining = application.Mining.Snapshot;
        var pools = LoadPools();
        var config = CurrentConfiguration(s, pools);
        var updates = application.Updates.Snapshot;
        // Until the cards were read once, each check-in tries again, so a later one carries them.
        if (Volatile.Read(ref _readback) is null && _startRead.IsCompleted && !_lifetime.IsCancellationRequested)
            _startRead = ReadHardwareAsync(_lifetime);
        return new
        {
            mining = IsMining,
            config_needed = !IsMining && !s.ExpectedMining,
            paused = runtime.Intent is RunIntent.Yielded or RunIntent.Resting,
            execution = runtime.Execution.ToString(),
            fault = runtime.FaultCode,
            auto_start = s.AutoStart,
            auto_mine = s.AutoMine,
            auto_reboot_on_driver_crash = s.AutoRebootOnDriverCrash,
            notice_read_id = application.OperatorNotices.Notices.LastOrDefault(n => n.Read)?.CommandId,
            fan_speed = string.IsNullOrWhiteSpace(s.FanSpeed) ? "auto" : s.FanSpeed,
            overclock_enabled = s.OverclockEnabled,
            manual_power_mode = string.IsNullOrEmpty(s.ManualPowerMode) ? "oneclick" : s.ManualPowerMode,
            per_gpu_tuning = s.GpuTuning.Where(t => t.Enabled && t.TargetPercent > 0 && !string.IsNullOrEmpty(t.Key))
                .GroupBy(t => t.Key).ToDictionary(g => g.Key, g => (int)Math.Round(g.Last().TargetPercent)),
            selected_coin = config.Coin,
            runtime_worker = mining?.Worker ?? s.Worker,
            runtime_profile = mining?.Profile ?? s.Profile,
            runtime_miner_software = mining?.Miner ?? s.MinerSoftware,
            single_background_silent = s.SingleBackgroundSilent,
            cloud_clock = new
            {
                supported = true, active = oc.CloudActive, status = oc.Status, revision = oc.CloudRevision,
                issue = oc.IssueCode,
                explicit_recovery_buses = CanRecoverCloudClocks ? s.CloudOcRecovery?.Targets.Select(t => t.Bus).ToArray() : null
            },
            direct_pool = new { supported = true, mode = MiningNetworkSettings.UiMode(s), node = s.DirectNodeProfile },
            openzen = new { supported = true, mining_configuration_state = new { name = config.Name, coin = config.Coin, pool = config.Pool,
                kernel = config.Kernel, version = config.Version, mode = config.Mode, node = config.Node, wallet_present = config.Wallet.Length > 0 } },
            netbar = new { mode = s.NetbarMode, d3d_pct = s.NetbarD3dYieldPercent, resume_power_pct = s.NetbarResumePowerPercent,
                smart_watch_input = s.NetbarSmartWatchInput, avoid = s.NetbarAvoidExes },
            netbar_lock_hotkey = s.NetbarLockHotkey,
            oc_state = _hardware.BuildOcState(Volatile.Read(ref _readback)),
            thermal_state = new { mode = s.ThermalMode, config = s.ThermalConfig },
            app_version = application.ProductVersion,
            update = new { auto_apply_updates = s.AutoApplyUpdates, state = updates.Phase, error = updates.Error },
            live = application.Mining.Telemetry,
            uptime_seconds = (long)(DateTime.UtcNow - Started).TotalSeconds,
            started_seconds = mining is null ? (long?)null : (long)(DateTimeOffset.UtcNow - mining.StartedUtc).TotalSeconds
        };
    }

    public async Task<HostFleetActionResult> ExecuteAsync(string operation, JsonElement arguments, CancellationToken cancellation)
    {
        string? Text(string name) => arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        bool? Flag(string name) => arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var v)
            && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
        double? Number(string name) => arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

        if (HostFleetHardwareActions.CanHandle(operation))
        {
            var result = await _hardware.ExecuteAsync(operation, arguments, cancellation);
            await ReadHardwareAsync(cancellation);
            return result;
        }
        switch (operation)
        {
            case "start":
                return await MiningAsync("mining.start", new ControlMiningStart("remote"), cancellation);
            case "stop":
                return await MiningAsync("mining.stop", null, cancellation);
            case "restart_kernel":
                return await MiningAsync("mining.restart", new ControlMiningStart("remote", true, application.Runtime.Snapshot.IntentRevision), cancellation);
            case "configure_mining":
                return await ConfigureAsync(arguments.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString()), cancellation);
            case "rename":
                return await ConfigureAsync(new() { ["name"] = Text("worker") }, cancellation);
            case "switch_pool":
                return await ConfigureAsync(new() { ["pool"] = Text("pool"), ["kernel"] = Text("kernel") }, cancellation);
            case "switch_kernel":
                return await ConfigureAsync(new() { ["kernel"] = Text("kernel"), ["version"] = Text("version") }, cancellation);
            case "switch_connection_mode":
                return await ConfigureAsync(new() { ["mode"] = Text("mode"), ["node"] = Text("node") }, cancellation);
            case "switch_coin":
            {
                var coin = Text("coin")!;
                var pool = Text("pool");
                // Without a pool the coin's first listed pool family is taken, as the client's coin
                // box falls to its first pool.
                pool ??= LoadPools().Select(p => PoolRow.From(p.Key, p.Value))
                    .Where(row => row.Coin.Equals(coin, StringComparison.OrdinalIgnoreCase) && !row.NodeOnly)
                    .OrderBy(row => row.PoolHashrateRank <= 0 ? int.MaxValue : row.PoolHashrateRank).ThenBy(row => row.Id, StringComparer.OrdinalIgnoreCase)
                    .FirstOrDefault()?.PoolFamily;
                if (pool is null) return new("unknown coin: " + coin);
                // The coin's own saved wallet comes with it, as the client's wallet box shows it.
                return await ConfigureAsync(new() { ["coin"] = coin, ["pool"] = pool, ["kernel"] = Text("kernel"),
                    ["wallet"] = application.Settings.Current.WalletByCoin.FirstOrDefault(w => w.Key.Equals(coin, StringComparison.OrdinalIgnoreCase)).Value }, cancellation);
            }
            case "switch_wallet":
            {
                var wallet = Text("wallet")!;
                var pools = LoadPools();
                var current = CurrentConfiguration(application.Settings.Current, pools);
                var coin = Text("coin") ?? current.Coin;
                if (coin.Equals(current.Coin, StringComparison.OrdinalIgnoreCase))
                    return await ConfigureAsync(new() { ["wallet"] = wallet }, cancellation);
                // A wallet for a coin not mined now is only kept for that coin.
                var families = pools.Values.Where(p => MiningPoolSelection.ProfileCoin(p).Equals(coin, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.PoolFamily ?? "").Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (families.Length == 0) return new("unknown coin: " + coin);
                if (FleetConfigRules.CheckWallet(coin, wallet, families) is { } refused) return new(refused);
                return await SaveAsync(s => s.WalletByCoin[coin] = wallet, cancellation);
            }
            case "set_autostart":
            {
                var saved = await SaveAsync(s => s.AutoStart = Flag("enabled") == true, cancellation);
                if (saved.Error is not null) return saved;
                return await application.SystemSettings.ApplyStartupAsync(cancellation) ? new(null!) : new("autostart_apply_failed");
            }
            case "set_automine":
                return await SaveAsync(s => s.AutoMine = Flag("enabled") == true, cancellation);
            case "set_fault_restart":
                return await SaveAsync(s => s.AutoRebootOnDriverCrash = Flag("enabled") == true, cancellation);
            case "set_auto_update":
            {
                var enabled = Flag("enabled") == true;
                // Netbar (silent background) mode keeps automatic updates off.
                if (enabled && application.Settings.Current.SingleBackgroundSilent) return new("netbar_auto_update_off");
                return await SaveAsync(s => s.AutoApplyUpdates = enabled, cancellation);
            }
            case "set_netbar":
                return await NetbarAsync(Text("mode"), Number("d3dPercent"), Number("resumePowerPercent"), Flag("smartWatchInput"), [], cancellation);
            case "set_netbar_enabled":
            {
                var enabled = Flag("enabled") == true;
                var lockHotkey = Flag("lockHotkey");
                var parts = new List<string> { enabled ? "on" : "off" };
                if (lockHotkey is { } hotkey) parts.Add("lock_hotkey=" + (hotkey ? "on" : "off"));
                return await NetbarAsync(Text("mode"), null, null, null, parts, cancellation, s =>
                {
                    s.SingleBackgroundSilent = enabled;
                    if (lockHotkey is { } value) s.NetbarLockHotkey = value;
                });
            }
            case "edit_netbar_avoid":
            {
                var op = Text("op");
                var exes = arguments.GetProperty("exes").EnumerateArray().Select(e => NetbarPolicy.NormExe(e.GetString())).Where(e => e.Length > 0).ToList();
                var before = 0;
                var after = 0;
                var result = await SaveAsync(s =>
                {
                    var items = NetbarPolicySettings.AvoidList(s);
                    before = items.Count;
                    if (op == "add") items.UnionWith(exes);
                    else if (op == "remove") items.ExceptWith(exes);
                    else items = [.. exes];
                    s.NetbarAvoidExes = [.. items];
                    s.NetbarListInitialized = true;
                    after = items.Count;
                }, cancellation);
                return result.Error is null ? result with { Detail = $"{op}: {before} → {after}" } : result;
            }
            case "show_notice":
            {
                var (error, detail) = application.OperatorNotices.Show(Text("commandId")!, Text("preset"), Text("text"));
                return new(error!, detail);
            }
            case "upload_logs":
            {
                var fleet = application.Fleet;
                if (fleet is null) return new("account_not_signed_in");
                var hours = arguments.GetProperty("hours").GetInt32();
                return await fleet.UploadLogsAsync(Text("commandId")!, hours, clientRoot,
                    Path.Combine(ClientProfile.RoamingData, "Torvovo"), application.Settings.Current.Wallet ?? "", cancellation);
            }
            case "update_now":
            case "prefetch_update":
            {
                var response = await application.Updates.RequestFleetAsync(Text("commandId") ?? "",
                    operation == "update_now" ? "apply" : "prefetch", Text("expectedDigest"), cancellation, Flag("resumeOnly") == true);
                var phase = response.Payload is { ValueKind: JsonValueKind.Object } payload && payload.TryGetProperty("Phase", out var p) ? p.GetString() ?? "" : "";
                return new(response.Ok ? null! : response.Error ?? "component_update_failed", phase);
            }
            case "reboot":
            case "shutdown":
            {
                // Mining stops first so the miner is not killed mid-run by the system.
                var stopped = await MiningAsync("mining.stop", null, cancellation);
                if (stopped.Error is not null) return stopped;
                var reboot = operation == "reboot";
                var run = await Task.Run(() => GpuService.RunProcessCapture("shutdown.exe",
                    [reboot ? "/r" : "/s", "/t", "5", "/c", reboot ? "Torvovo: restart requested by the fleet" : "Torvovo: shutdown requested by the fleet"], 10000), cancellation);
                return run.ExitCode == 0 ? new(null!, reboot ? "restarting in 5 s" : "shutting down in 5 s")
                    : new("shutdown_failed: exit " + run.ExitCode.ToString(CultureInfo.InvariantCulture));
            }
            default:
                return new("unsupported: " + operation);
        }
    }

    private async Task ReadHardwareAsync(CancellationToken cancellation)
    {
        // A failed or cancelled read keeps the readings the state had.
        try { Volatile.Write(ref _readback, await application.Hardware.ReadHardwareAsync(cancellation)); }
        catch (Exception) { }
    }

    private async Task<HostFleetActionResult> MiningAsync(string action, ControlMiningStart? start, CancellationToken cancellation)
    {
        var response = await application.Mining.HandleAsync(new ControlRequest(Guid.NewGuid().ToString("N"), action, null, null,
            start is null ? null : JsonSerializer.SerializeToElement(start)), cancellation);
        return new(response.Ok ? null! : response.Error ?? "mining_action_failed");
    }

    private async Task<HostFleetActionResult> SaveAsync(Action<Settings> change, CancellationToken cancellation)
    {
        var saved = application.Settings.Update(change, "fleet");
        return await application.Settings.FlushRevisionAsync(saved.Revision, cancellation) ? new(null!) : new("settings_save_failed");
    }

    private async Task<HostFleetActionResult> NetbarAsync(string? mode, double? d3d, double? resume, bool? watchInput, List<string> parts,
        CancellationToken cancellation, Action<Settings>? first = null)
    {
        var result = await SaveAsync(s =>
        {
            first?.Invoke(s);
            if (mode is not null)
            {
                s.NetbarMode = NetbarPolicy.ModeToString(NetbarPolicy.ParseMode(mode));
                parts.Add("mode=" + s.NetbarMode);
            }
            if (watchInput is { } watch)
            {
                s.NetbarSmartWatchInput = watch;
                parts.Add("smart_watch_input=" + (watch ? "on" : "off"));
            }
            if (d3d is { } yieldAt)
            {
                s.NetbarD3dYieldPercent = NetbarTuning.ClampD3dYieldPercent(yieldAt);
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"d3d={s.NetbarD3dYieldPercent:0.#}%"));
            }
            if (resume is { } resumeAt)
            {
                s.NetbarResumePowerPercent = NetbarTuning.ClampResumePowerPercent(resumeAt);
                parts.Add(string.Create(CultureInfo.InvariantCulture, $"resume_power={s.NetbarResumePowerPercent:0.#}%"));
            }
        }, cancellation);
        return result.Error is null ? result with { Detail = string.Join(",", parts) } : result;
    }

    /// <summary>The pool list the install ships (tools/obvitor_pools.json), as the mining coordinator reads it.</summary>
    private Dictionary<string, PoolProfile> LoadPools()
    {
        try
        {
            var text = PoolTableSource.ResolveTextFromBundled(ToolEnv.ResolveToolPath(clientRoot, "obvitor_pools.json"));
            return string.IsNullOrWhiteSpace(text) ? new() : MiningPoolCatalog.Load(text);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    private static FleetMiningConfig CurrentConfiguration(Settings s, Dictionary<string, PoolProfile> pools)
    {
        pools.TryGetValue(s.Profile ?? "", out var profile);
        var miner = s.MinerSoftware ?? "";
        var effective = string.IsNullOrWhiteSpace(miner) || miner.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? profile is null ? "" : MiningPoolSelection.NormalizeMiner(profile.Miner)
            : MiningPoolSelection.NormalizeMiner(miner);
        return new FleetMiningConfig(s.Worker ?? "", profile is null ? "OBVITOR" : MiningPoolSelection.ProfileCoin(profile),
            profile?.PoolFamily ?? "", miner, s.KernelVersions.GetValueOrDefault(effective) ?? "", MiningNetworkSettings.UiMode(s),
            s.DirectNodeProfile ?? "", s.Wallet ?? "", s.Profile ?? "", "", effective);
    }

    /// <summary>
    /// One mining-configuration change (the fleet's configure_mining and the switch commands):
    /// resolved against the pool list, saved, and applied by a restart when mining.
    /// </summary>
    private async Task<HostFleetActionResult> ConfigureAsync(Dictionary<string, string?> fields, CancellationToken cancellation)
    {
        var given = fields.Where(f => f.Value is not null).ToDictionary(f => f.Key, f => f.Value);
        if (!FleetMiningConfigPatch.TryParse(JsonSerializer.SerializeToElement(given), out var patch) || patch is null)
            return new("bad params: mining config patch");
        var previous = application.Settings.Current;
        var pools = LoadPools();
        var current = CurrentConfiguration(previous, pools);
        var mining = IsMining;
        var finalCoin = patch["coin"] ?? current.Coin;
        // An idle rig with no wallet may take a name, mode or node before its identity is set.
        var allowDefaults = !mining && current.Wallet.Length == 0 && patch.Fields.Keys.All(field => field is "name" or "mode" or "node");
        FleetMiningConfig plan;
        try
        {
            plan = FleetMiningConfiguration.Resolve(current, patch, pools.Select(p => PoolRow.From(p.Key, p.Value)),
                _ => true, MiningPoolSelection.PoolSupportsMiner,
                (miner, version) => MiningConfigurationValidator.AllowedKernelVersions(finalCoin, miner) is not { } allowed
                                    || allowed.Contains(version, StringComparer.OrdinalIgnoreCase),
                miner => previous.KernelVersions.GetValueOrDefault(miner) ?? "", !allowDefaults);
        }
        catch (FleetMiningConfigRejectedException rejected) { return new(rejected.Message); }
        if (plan.Mode == "relay" && !MiningNetworkSettings.HasCfEndpoint(previous.CfRelayUrl)) return new("CF endpoint unavailable");
        if (plan with { NodeSelection = "" } == current with { NodeSelection = "" }
            && (patch["name"] is null || (!previous.WorkerPrefixEnabled && !previous.WorkerRandomEnabled)))
            return new(null!, "unchanged");
        var saved = await SaveAsync(s =>
        {
            s.Profile = plan.Profile;
            FleetMiningConfiguration.PreserveSoftwareSettings(s, previous, plan, patch);
            s.Transport = MiningNetworkSettings.NormalizeTransport(plan.Mode);
            s.DirectTls = plan.Mode == "relay" ? previous.DirectTls : MiningNetworkSettings.IsTlsSelection(plan.Mode);
            s.DirectNodeProfile = plan.Node;
            s.Worker = plan.Name;
            s.Wallet = plan.Wallet;
            if (patch["name"] is not null) FleetMiningConfiguration.SetFixedName(s, plan.Name);
            s.WalletByCoin[plan.Coin] = plan.Wallet;
        }, cancellation);
        if (saved.Error is not null) return saved;
        var detail = $"{plan.Coin} {plan.Profile} {plan.EffectiveKernel} {plan.Mode}".Trim();
        if (!mining)
        {
            Volatile.Write(ref _notice, "saved: applies when mining starts");
            return new(null!, detail);
        }
        return (await MiningAsync("mining.restart", new ControlMiningStart("remote", true, application.Runtime.Snapshot.IntentRevision), cancellation))
            with { Detail = detail };
    }
}
