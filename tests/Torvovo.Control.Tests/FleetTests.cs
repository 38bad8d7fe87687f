using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanviTia;

namespace Torvovo.Control.Tests;

/// <summary>
/// The control host as Program joins it with an account (ControlApplication, the account
/// session, HostFleetService over HostFleetRuntimeAdapter), polling the fleet of the obvitor-server
/// stand-in; commands are queued on the stand-in's console as the fleet console queues them. The
/// mining component, GPU, shutdown.exe and reg.exe stand-ins are found through PATH and their state
/// variables, so the rig runs alone.
/// </summary>
sealed class FleetRig : IAsyncDisposable
{
    public const string Device = "dev-fleet", User = "fleet_rig", Password = "Secret123x", Wallet = "obv-fleet-wallet";
    static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
    static string Stub(params string[] parts) => Path.Combine([Repo(), "stubs", .. parts]);
    static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    public readonly string Dir = Path.Combine(Path.GetTempPath(), "torvovo-fleet-tests", Guid.NewGuid().ToString("N"));
    public string Root => Path.Combine(Dir, "root");
    public string ExecutedLog => Path.Combine(Root, "config", "fleet-executed.jsonl");
    readonly Dictionary<string, string?> _saved = [];
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    readonly HttpClient _accountHttp = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    readonly CancellationTokenSource _stop = new();
    readonly int _port;
    Process? _server;
    public ControlApplication App { get; private set; } = null!;
    public string Origin => $"http://127.0.0.1:{_port}";

    FleetRig()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Directory.CreateDirectory(Path.Combine(Root, "tools"));
        Set("PATH", string.Join(Path.PathSeparator, Stub("nvidia-smi"), Stub("shutdown"), Stub("reg"), Environment.GetEnvironmentVariable("PATH")));
        Set("TORVOVO_GPU_STATE", Path.Combine(Dir, "gpu-state.json"));
        Set("TORVOVO_SHUTDOWN_STATE", Path.Combine(Dir, "shutdown-state.json"));
        Set("TORVOVO_REGISTRY_STATE", Path.Combine(Dir, "registry.json"));
        Set("TORVOVO_FAULT_QUEUE_ROOT", Path.Combine(Dir, "faults"));
        File.Copy(Stub("nvidia-smi", "gpu-state.default.json"), Path.Combine(Dir, "gpu-state.json"));
        // Two pools of one coin and a second coin, each mined by the component stand-in.
        File.WriteAllText(Path.Combine(Root, "tools", "obvitor_pools.json"), JsonSerializer.Serialize(new
        {
            default_profile = "peak-kryptex",
            coins = new Dictionary<string, object>
            {
                ["OBVITOR"] = new { display_name = "OBVITOR", wallet_regex = "^obv-[\\w-]+$", match_order = 1 },
                ["RVN"] = new { display_name = "RVN", wallet_regex = "^R\\w{20,}$", match_order = 2 }
            },
            profiles = new Dictionary<string, object>
            {
                ["peak-kryptex"] = new { coin = "OBVITOR", pool_family = "Kryptex", miner = "peakminer", host = "127.0.0.1", port = 7777, username_login = true },
                ["peak-hero"] = new { coin = "OBVITOR", pool_family = "HeroMiners", miner = "peakminer", host = "127.0.0.1", port = 7778, username_login = true },
                ["peak-rvn"] = new { coin = "RVN", pool_family = "RvnPool", miner = "peakminer", host = "127.0.0.1", port = 7779 }
            }
        }));
    }

    void Set(string name, string? value)
    {
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>A signed-in rig polling the stand-in; <paramref name="executed"/> seeds the executed-command log.</summary>
    public static async Task<FleetRig> StartAsync(string? executed = null)
    {
        var rig = new FleetRig();
        try { await rig.OpenAsync(executed); return rig; }
        catch { await rig.DisposeAsync(); throw; }
    }

    async Task OpenAsync(string? executed)
    {
        var start = new ProcessStartInfo(Stub("obvitor-server", "obvitor-server.exe")) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-listen", $"127.0.0.1:{_port}", "-root", Root, "-state-file", Path.Combine(Dir, "server", "state.json") })
            start.ArgumentList.Add(argument);
        _server = Process.Start(start)!;
        _server.BeginErrorReadLine();
        _server.BeginOutputReadLine();
        await Until(async () => { try { return (await _http.GetAsync(Origin + "/healthz")).IsSuccessStatusCode; } catch (HttpRequestException) { return false; } }, "stand-in never listened");
        await PostAsync("/v1/fleet/register/code", new { email = "fleet@example.test", lang = "en" });
        var code = (await _http.GetFromJsonAsync<JsonElement>(Origin + "/_stub/outbox")).GetProperty("outbox")[0].GetProperty("code").GetString();
        await PostAsync("/v1/fleet/register", new { username = User, password = Password, email = "fleet@example.test", email_code = code });

        var seed = new Settings { Profile = "peak-kryptex", MinerSoftware = "peakminer", Wallet = Wallet, Worker = "rig01", WorkerPrefixEnabled = false, WorkerRandomEnabled = false };
        Directory.CreateDirectory(Path.Combine(Dir, "settings", "Torvovo"));
        File.WriteAllText(Path.Combine(Dir, "settings", "Torvovo", "settings.json"), JsonSerializer.Serialize(seed));
        if (executed is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ExecutedLog)!);
            File.WriteAllText(ExecutedLog, executed);
        }
        var wrapper = Stub("obvitor-wrapper", "obvitor-wrapper.exe");
        var helper = Stub("obvitor-oc-helper", "obvitor-oc-helper.exe");
        // The application holds the machine-wide instance lock; another host on this machine may still hold it.
        for (var attempt = 0; App is null; attempt++)
            try { App = Open(); }
            catch (IOException busy) when (busy.Message == "mining_host_already_running" && attempt < 120) { await Task.Delay(500); }
        ControlApplication Open() => new(new ControlProductOptions(Root, Path.Combine(Dir, "state", "control-state.json"),
                new HostMiningComponent(wrapper, Sha(wrapper), Root, Origin + "/v1/policy"), helper, Sha(helper), Path.Combine(Dir, "settings"), Device),
            (_, _) => Task.CompletedTask, RunIntent.Stopped, 0, null, null);
        var accounts = ControlAccountBootstrap.Create(_accountHttp, new Uri(Origin + "/"), Device, Root, null, Path.Combine(Dir, "cache"));
        App.RegisterFleet(accounts, new HostFleetRuntimeAdapter(App, Root), ExecutedLog);
        await App.StartAsync(_stop.Token);
        await App.RestoreMiningIntentAsync(_stop.Token);
        var login = await SendAsync("account.login", new { username = User, password = Password });
        Assert.True(login.Ok, login.Error);
        await Until(async () => (await FleetAsync()).GetProperty("Status").GetString() == "ok", "the fleet never polled");
    }

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        using var response = await _http.PostAsync(Origin + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task<ControlResponse> SendAsync(string action, object? payload = null)
        => await App.Dispatcher.HandleAsync(new ControlRequest(Guid.NewGuid().ToString("N"), action,
            Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload)), CancellationToken.None);

    public async Task<JsonElement> FleetAsync() => (await SendAsync("fleet.state")).Payload!.Value;

    public async Task<JsonElement[]> CommandsAsync()
        => [.. (await _http.GetFromJsonAsync<JsonElement>(Origin + "/_stub/commands?device_uuid=" + Device)).GetProperty("commands").EnumerateArray()];

    /// <summary>Queues a command as the fleet console does, wakes the poll and returns the command once acknowledged.</summary>
    public async Task<(string Status, string Message)> RunAsync(string type, object? parameters = null, string? id = null, int? expiresIn = null, bool redeliver = false)
    {
        var body = new Dictionary<string, object?> { ["device_uuid"] = Device, ["type"] = type, ["params"] = parameters ?? new { } };
        if (id is not null) body["id"] = id;
        if (expiresIn is not null) body["expires_in"] = expiresIn;
        if (redeliver) body["redeliver"] = true;
        // The poll may answer before the console is read again, so the acknowledgements are counted before queueing.
        var acks = id is null ? 0 : (await CommandsAsync()).Where(c => c.GetProperty("id").GetString() == id).Sum(c => c.GetProperty("acks").GetArrayLength());
        var queued = (await PostAsync("/_stub/commands", body)).GetProperty("id").GetString();
        for (var attempt = 0; ; attempt++)
        {
            Assert.True((await SendAsync("fleet.wake")).Ok);
            var command = (await CommandsAsync()).Single(c => c.GetProperty("id").GetString() == queued);
            if (command.GetProperty("acks").GetArrayLength() > acks)
                return (command.GetProperty("status").GetString()!, command.GetProperty("message").GetString() ?? "");
            Assert.True(attempt < 300, $"{type} was never acknowledged: {command} {(await SendAsync("fleet.state")).Payload}");
            await Task.Delay(100);
        }
    }

    public async Task<(string Status, string Message)> OkAsync(string type, object? parameters = null, string? id = null)
    {
        var result = await RunAsync(type, parameters, id);
        Assert.True(result.Status == "ok", $"{type}: {result.Status} {result.Message}");
        return result;
    }

    public static async Task Until(Func<Task<bool>> condition, string what)
    {
        for (var attempt = 0; !await condition(); attempt++)
        {
            Assert.True(attempt < 300, what);
            await Task.Delay(100);
        }
    }

    public Settings Saved => App.Settings.Current;
    public JsonNode Card(int index) => JsonNode.Parse(File.ReadAllText(Path.Combine(Dir, "gpu-state.json")))!["gpus"]![index]!;

    public async ValueTask DisposeAsync()
    {
        try
        {
            _stop.Cancel();
            var miner = App?.Runtime.Snapshot.MinerPid;
            if (App is not null) await App.DisposeAsync();
            if (miner is { } pid) try { using var process = Process.GetProcessById(pid); process.Kill(true); } catch (ArgumentException) { }
        }
        finally
        {
            if (_server is { HasExited: false }) { _server.Kill(true); await _server.WaitForExitAsync(); }
            _server?.Dispose();
            _http.Dispose();
            _accountHttp.Dispose();
            foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

[Collection("gpu-stand-ins")]
public class FleetTests
{
    [Fact]
    public async Task MiningCommandsStartRestartAndStopTheMiner()
    {
        await using var rig = await FleetRig.StartAsync();
        Assert.Equal("failed", (await rig.RunAsync("restart_kernel")).Status);
        await rig.OkAsync("start");
        var first = rig.App.Runtime.Snapshot.MinerPid;
        Assert.NotNull(first);
        await rig.OkAsync("restart_kernel");
        Assert.NotEqual(first, rig.App.Runtime.Snapshot.MinerPid);
        // A configuration change while mining restarts the miner on the new pool.
        await rig.OkAsync("switch_pool", new { pool = "peak-hero" });
        Assert.Equal(("peak-hero", RunIntent.Running), (rig.App.Mining.Snapshot?.Profile, rig.App.Runtime.Snapshot.Intent));
        await rig.OkAsync("stop");
        Assert.Equal((RunIntent.Stopped, (int?)null), (rig.App.Runtime.Snapshot.Intent, rig.App.Runtime.Snapshot.MinerPid));
        // The rig's state reaches the stand-in with the polls, the card readings once they were read.
        JsonElement device = default;
        await FleetRig.Until(async () =>
        {
            await rig.SendAsync("fleet.wake");
            device = (await new HttpClient().GetFromJsonAsync<JsonElement>(rig.Origin + "/_stub/devices")).GetProperty("devices")
                .EnumerateArray().Single(d => d.GetProperty("device_uuid").GetString() == FleetRig.Device);
            return device.GetProperty("client_state").GetProperty("oc_state").GetProperty("offsets") is { ValueKind: JsonValueKind.Array } cards
                && cards.GetArrayLength() == 3;
        }, "the card readings never reached the stand-in");
        Assert.Equal((false, "peak-hero", FleetRig.Wallet), (device.GetProperty("client_state").GetProperty("mining").GetBoolean(),
            device.GetProperty("client_state").GetProperty("runtime_profile").GetString(), device.GetProperty("payout_identity").GetString()));
    }

    [Fact]
    public async Task ConfigurationCommandsChangeTheSavedMiningSettings()
    {
        await using var rig = await FleetRig.StartAsync();
        await rig.OkAsync("configure_mining", new { name = "rack07", mode = "direct" });
        Assert.Equal(("rack07", "direct", false), (rig.Saved.Worker, rig.Saved.Transport, rig.Saved.DirectTls));
        await rig.OkAsync("rename", new { name = "rack08" });
        await rig.OkAsync("switch_kernel", new { kernel = "auto" });
        Assert.Equal(("failed", "TLS unavailable for final pool"), await rig.RunAsync("switch_connection_mode", new { mode = "direct-tls" }));
        await rig.OkAsync("switch_wallet", new { wallet = "obv-other-wallet" });
        Assert.Equal(("rack08", "auto", false, "obv-other-wallet"), (rig.Saved.Worker, rig.Saved.MinerSoftware, rig.Saved.DirectTls, rig.Saved.Wallet));
        await rig.OkAsync("switch_wallet", new { coin = "RVN", wallet = "R1234567890abcdefghijKLMN" });
        Assert.Equal(("obv-other-wallet", "R1234567890abcdefghijKLMN"), (rig.Saved.Wallet, rig.Saved.WalletByCoin["RVN"]));
        await rig.OkAsync("switch_coin", new { coin = "RVN" });
        Assert.Equal(("peak-rvn", "R1234567890abcdefghijKLMN"), (rig.Saved.Profile, rig.Saved.Wallet));
        Assert.Equal("failed", (await rig.RunAsync("switch_pool", new { pool = "no-such-pool" })).Status);
        Assert.Equal("peak-rvn", rig.Saved.Profile);
    }

    [Fact]
    public async Task HardwareCommandsReachTheGpuStandIns()
    {
        await using var rig = await FleetRig.StartAsync();
        await rig.OkAsync("set_manual_tuning", new { pct = 80, fan = "auto" });
        Assert.True(rig.Saved.OverclockEnabled);
        var limit = (double)rig.Card(0)["power_limit"]!;
        await rig.OkAsync("set_power_limit", new { gpu = 0, pct = 70 });
        Assert.Equal(Math.Round((double)rig.Card(0)["power_default_limit"]! * 0.7), Math.Round((double)rig.Card(0)["power_limit"]!));
        Assert.Equal((176.0, 160.0), (limit, (double)rig.Card(1)["power_limit"]!));
        await rig.OkAsync("set_oc_advanced", new { enabled = true });
        await rig.OkAsync("set_gpu_offsets", new { buses = new[] { 3 }, core = 100, mem = 400 });
        Assert.Equal((100, 400), ((int)rig.Card(1)["core_offset"]!, (int)rig.Card(1)["mem_offset"]!));
        await rig.OkAsync("set_smart_oc", new { enabled = true, @params = new { coins = new[] { "OBVITOR" }, miners = new[] { "peakminer" },
            cards = new Dictionary<string, object> { ["30"] = new { target_mhz = 120, core_lock_mhz = 0, mem_lock_mhz = 0 } } } });
        Assert.Equal((true, false), (rig.Saved.SmartOc.Enabled, rig.Saved.OcAdvancedEnabled));
        await rig.OkAsync("set_smart_oc", new { enabled = false });
        Assert.Equal((false, true), (rig.Saved.SmartOc.Enabled, rig.Saved.OcAdvancedEnabled));
        // A fan percent needs the NVIDIA fan library, which this machine lacks: the refusal is the acknowledged result.
        Assert.Equal(("failed", "partial_failure"), await rig.RunAsync("set_fan", new { buses = new[] { 1 }, pct = "65" }));
        await rig.OkAsync("set_thermal", new { trigger_c = 80 });
        Assert.Equal((80d, "manual"), (rig.Saved.ThermalConfig!.TriggerC, rig.Saved.ThermalMode));
        await rig.OkAsync("set_overclock", new { enabled = false });
        Assert.False(rig.Saved.OverclockEnabled);
        // Cloud tuning only applies to a running miner; it is acknowledged as waiting for the next start.
        Assert.Equal(("failed", "cloud_oc_next_start"), await rig.RunAsync("apply_cloud_oc", new { revision = "1" }));
    }

    [Fact]
    public async Task MachineCommandsChangeSettingsNoticesLogsAndThePowerState()
    {
        await using var rig = await FleetRig.StartAsync();
        await rig.OkAsync("set_netbar", new { mode = "avoid", d3d_pct = 30.0 });
        await rig.OkAsync("set_netbar_enabled", new { enabled = true, lock_hotkey = true });
        await rig.OkAsync("edit_netbar_avoid", new { op = "add", exes = new[] { "Game.exe", "other.exe" } });
        Assert.Equal(("avoid", 30d, true, true), (rig.Saved.NetbarMode, rig.Saved.NetbarD3dYieldPercent, rig.Saved.SingleBackgroundSilent, rig.Saved.NetbarLockHotkey));
        Assert.Subset(NetbarPolicySettings.FromSettings(rig.Saved).AvoidExeLower, new HashSet<string> { "game.exe", "other.exe", "cs2.exe" });
        Assert.Equal("failed", (await rig.RunAsync("set_auto_update", new { enabled = true })).Status);
        await rig.OkAsync("set_automine", new { enabled = true });
        await rig.OkAsync("set_fault_restart", new { enabled = true });
        await rig.OkAsync("set_autostart", new { enabled = true });
        Assert.True(rig.Saved.AutoMine && rig.Saved.AutoRebootOnDriverCrash && rig.Saved.AutoStart);
        Assert.Contains("--startup", File.ReadAllText(Path.Combine(rig.Dir, "registry.json")));
        await rig.OkAsync("show_notice", new { text = "Maintenance at noon" });
        Assert.Equal("Maintenance at noon", rig.App.OperatorNotices.Latest?.Text);
        Directory.CreateDirectory(Path.Combine(rig.Root, "test-logs"));
        File.WriteAllText(Path.Combine(rig.Root, "test-logs", $"torvovo-control-{DateTime.Now:yyyyMMdd}.log"), $"[{DateTime.Now:HH:mm:ss}] miner started\n");
        Assert.StartsWith("uploaded", (await rig.OkAsync("upload_logs", new { hours = 2 })).Message);
        Assert.Contains("miner started", File.ReadAllText((await new HttpClient().GetFromJsonAsync<JsonElement>(rig.Origin + "/_stub/uploads"))
            .GetProperty("uploads")[0].GetProperty("path").GetString()!));
        // With no newer component offered, an update request settles as current once the worker has its receipt.
        Assert.Equal(("ok", "current"), await rig.RunAsync("prefetch_update"));
        Assert.Equal(("ok", "current"), await rig.RunAsync("update_now"));
        await rig.OkAsync("reboot");
        Assert.Equal("restart", JsonNode.Parse(File.ReadAllText(Path.Combine(rig.Dir, "shutdown-state.json")))!["pending"]!["action"]!.GetValue<string>());
        Assert.Equal("failed", (await rig.RunAsync("shutdown")).Status);
    }

    [Fact]
    public async Task CloudProfileIsAppliedByARestartAndItsWritesAreJournaled()
    {
        await using var rig = await FleetRig.StartAsync();
        await rig.OkAsync("start");
        await rig.PostAsync("/_stub/cloud-oc", new { device_uuid = FleetRig.Device, profile = new { gpus = new[] {
            new { bus = 1, name = "NVIDIA GeForce RTX 3070", power_percent = 60, fan = "auto", core_offset = 50, mem_offset = 300 } } } });
        var read = await rig.SendAsync("fleet.cloud-oc");
        Assert.Equal(1, read.Payload!.Value.GetProperty("profile").GetProperty("revision").GetInt64());
        await rig.OkAsync("apply_cloud_oc", new { revision = "1" });
        Assert.Equal((132.0, 50, 300), ((double)rig.Card(0)["power_limit"]!, (int)rig.Card(0)["core_offset"]!, (int)rig.Card(0)["mem_offset"]!));
        Assert.Equal([1], rig.Saved.CloudOcRecovery!.PowerAttemptedBuses);
        Assert.Equal([1], rig.Saved.CloudOcRecovery.FanAttemptedBuses);
        // While the cloud profile manages the cards, local tuning commands are refused.
        Assert.Equal("failed", (await rig.RunAsync("set_power_limit", new { all = true, pct = 90 })).Status);
        Assert.Equal(132.0, (double)rig.Card(0)["power_limit"]!);
    }

    [Fact]
    public async Task ExpiredRepeatedAndMalformedCommandsAreNotRun()
    {
        await using var rig = await FleetRig.StartAsync();
        var expired = await rig.RunAsync("set_automine", new { enabled = true }, expiresIn: -60);
        Assert.Equal("failed", expired.Status);
        Assert.StartsWith("expired", expired.Message);
        Assert.False(rig.Saved.AutoMine);

        await rig.OkAsync("show_notice", new { text = "once" }, "cmd_notice_once");
        rig.App.OperatorNotices.MarkRead(null);
        var repeated = await rig.RunAsync("show_notice", new { text = "once" }, "cmd_notice_once", redeliver: true);
        Assert.Equal("ok", repeated.Status);
        Assert.StartsWith("duplicate", repeated.Message);
        Assert.Single(rig.App.OperatorNotices.Notices);

        var bad = await rig.RunAsync("set_power_limit", new { gpu = 0, pct = 0 });
        Assert.Equal("failed", bad.Status);
        Assert.StartsWith("bad params", bad.Message);
    }

    [Fact]
    public async Task AnInterruptedCommandIsAcknowledgedAsUnknownAndNotRunAgain()
    {
        await using var rig = await FleetRig.StartAsync("[\"!cmd_interrupted\",\"?cmd_interrupted\",\"+cmd_interrupted\"]");
        Assert.Equal("unknown", (await rig.RunAsync("show_notice", new { text = "late" }, "cmd_interrupted")).Status);
        Assert.Empty(rig.App.OperatorNotices.Notices);
    }

    [Fact]
    public async Task PollFailuresBackOffAndASuccessRestoresTheCadence()
    {
        await using var rig = await FleetRig.StartAsync();
        var cadence = (await rig.FleetAsync()).GetProperty("PollSeconds").GetInt32();
        await rig.PostAsync("/_stub/faults", new { path = "/v1/client/account/poll", status = 503, count = 2 });
        rig.App.Fleet!.Wake();
        await FleetRig.Until(async () => (await rig.FleetAsync()).GetProperty("PollSeconds").GetInt32() == cadence * 2, "no backoff after a failed poll");
        Assert.Equal("servererror", (await rig.FleetAsync()).GetProperty("Status").GetString());
        rig.App.Fleet.Wake();
        await FleetRig.Until(async () => (await rig.FleetAsync()).GetProperty("PollSeconds").GetInt32() == cadence * 4, "no longer backoff after two failures");
        rig.App.Fleet.Wake();
        await FleetRig.Until(async () => (await rig.FleetAsync()).GetProperty("Status").GetString() == "ok", "the poll never recovered");
        Assert.Equal(cadence, (await rig.FleetAsync()).GetProperty("PollSeconds").GetInt32());
    }
}
