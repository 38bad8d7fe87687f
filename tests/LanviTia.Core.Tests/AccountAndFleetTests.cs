using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using LanviTia;

namespace LanviTia.Core.Tests;

/// <summary>The backend stand-in stubs/obvitor-server, started as the standalone client finds it (core transport).</summary>
public sealed class BackendStandIn : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("backend-").FullName;
    readonly Process _server;
    public string Base { get; }

    static string StubPath([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../stubs/obvitor-server/obvitor-server.exe"));

    public BackendStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Base = "http://127.0.0.1:" + port + "/";
        var start = new ProcessStartInfo(StubPath()) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "-listen", "127.0.0.1:" + port, "-root", _dir, "-state-file", Path.Combine(_dir, "state.json"),
            "-fleet-core-only", "-fleet-device-sign" })
            start.ArgumentList.Add(argument);
        _server = Process.Start(start)!;
        _server.OutputDataReceived += (_, _) => { };
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { if (http.GetAsync(Base + "healthz").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new TimeoutException("obvitor-server stand-in did not start");
    }

    public JsonElement Console(string method, string path, object? body = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(new HttpMethod(method), Base + path.TrimStart('/'));
        if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return JsonDocument.Parse(http.Send(request).Content.ReadAsStringAsync().Result).RootElement.Clone();
    }

    public string MailedCode(string email, string purpose) => Console("GET", "/_stub/outbox").GetProperty("outbox").EnumerateArray()
        .Last(m => m.GetProperty("to").GetString() == email && m.GetProperty("purpose").GetString() == purpose).GetProperty("code").GetString()!;

    public void Dispose()
    {
        try { _server.Kill(true); _server.WaitForExit(); } catch (InvalidOperationException) { }
        _server.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}

/// <summary>Window actions recorded by name; each answers success as the window does when an action worked.</summary>
public class RecordingActions : DispatchProxy
{
    internal List<(string Name, object?[] Args)> Calls = [];

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Add((method!.Name, args ?? []));
        var type = method.ReturnType;
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GenericTypeArguments[0])
                .Invoke(null, [type.GenericTypeArguments[0].IsValueType ? Activator.CreateInstance(type.GenericTypeArguments[0]) : null]);
        return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
    }
}

public sealed class AccountAndFleetTests(BackendStandIn backend) : IClassFixture<BackendStandIn>
{
    static int _users;
    const string Password = "Passw0rdOk";

    (string User, string Email) Register(FleetClient fleet)
    {
        var n = Interlocked.Increment(ref _users);
        var (user, email) = ("rig_user" + n, "user" + n + "@example.com");
        Assert.True(fleet.RegisterCodeAsync(email, "en").Result.IsOk);
        Assert.True(fleet.RegisterAsync(user, Password, email, backend.MailedCode(email, "register")).Result.IsOk);
        return (user, email);
    }

    [Fact]
    public async Task Register_with_the_mailed_code_then_sign_in_and_a_wrong_password_shows_the_servers_reason()
    {
        var fleet = new FleetClient(backend.Base);
        var bad = await fleet.RegisterAsync("rig_nobody", Password, "nobody@example.com", "000000");
        Assert.False(bad.IsOk);
        Assert.Null(bad.Error);
        Assert.Equal("code_expired", bad.ErrorText());

        var (user, _) = Register(fleet);
        var wrong = await fleet.LoginAsync(user, "Wrong0password", "dev-a");
        Assert.Equal(401, wrong.Status);
        Assert.Null(wrong.Error);
        Assert.Equal("invalid_credentials", wrong.ErrorText());
        var login = await fleet.LoginAsync(user, Password, "dev-a");
        Assert.True(login.IsOk);
        Assert.Equal(64, login.GetString("token")!.Length);
        Assert.Equal(FleetClient.CoreAuthCapability, login.GetString("core_auth_capability"));
    }

    [Fact]
    public async Task Recovering_the_password_revokes_the_old_sign_in_and_the_new_password_signs_in()
    {
        var fleet = new FleetClient(backend.Base);
        var (user, email) = Register(fleet);
        var token = (await fleet.LoginAsync(user, Password, "dev-r")).GetString("token")!;
        Assert.True((await fleet.RecoverRequestAsync(email)).IsOk);
        Assert.True((await fleet.RecoverResetAsync(email, backend.MailedCode(email, "recover"), "N3wPassword")).IsOk);
        Assert.Equal(401, (await fleet.MeAsync(token)).Status);
        Assert.True((await fleet.LoginAsync(user, "N3wPassword", "dev-r")).IsOk);
    }

    [Fact]
    public async Task Logging_out_ends_the_session_and_reclaiming_moves_the_account_to_this_device()
    {
        var fleet = new FleetClient(backend.Base);
        var (user, _) = Register(fleet);
        var token = (await fleet.LoginAsync(user, Password, "dev-l1")).GetString("token")!;
        var claim = await fleet.ClaimAsync(token, "dev-l2");
        Assert.True(claim.GetBool("claimed"));
        var session = new FleetSessionData { Username = user, Token = token, DeviceUuid = "dev-l1" };
        FleetControlModeCache.BindClaimedDevice(session, claim.Device!);
        Assert.Equal("dev-l2", session.DeviceUuid);
        Assert.True((await fleet.LogoutAsync(token)).IsOk);
        Assert.Equal(401, (await fleet.MeAsync(token)).Status);
    }

    [Fact]
    public async Task With_a_session_the_poll_runs_each_command_on_the_window_and_acknowledges_it()
    {
        var fleet = new FleetClient(backend.Base);
        var (user, _) = Register(fleet);
        // The window's plain sign-in on a machine outside netbar mode is device-scoped.
        var login = await fleet.LoginAsync(user, Password, "dev-p", deviceScoped: true);
        Assert.True(login.GetBool("device_scoped") && login.Device == "dev-p" && login.GetString("refresh_credential") != null);
        var token = login.GetString("token")!;
        var queued = backend.Console("POST", "/_stub/commands", new { device_uuid = "dev-p", type = "rename", @params = new { name = "rig-7" } });
        var actions = DispatchProxy.Create<IFleetActions, RecordingActions>();
        // As the window's loop with a session: the bearer polls, acks and reports unknown outcomes.
        var loop = new FleetPollLoop(_ => Task.FromResult(new FleetClient.Result(503, null, "unavailable")),
            (id, ok, message) => fleet.AckAsync(token, id, ok, message ?? ""), actions, new FleetExecutedLog(),
            null, new FleetCoreCommandExecutor(fleet.CoreCommandActionAsync),
            async state => new FleetNegotiatedPoll(await fleet.PollAsync(token, "dev-p", state, fleet.UsesCoreCommands), fleet.UsesCoreCommands),
            id => fleet.AckUnknownAsync(token, id));

        var outcome = await loop.RunOnceAsync();

        Assert.Equal(FleetPollStatus.Ok, outcome.Status);
        Assert.Equal(1, outcome.Executed);
        Assert.Contains(((RecordingActions)actions).Calls, c => c.Name == nameof(IFleetActions.RenameAsync) && (string?)c.Args[0] == "rig-7");
        var id = queued.GetProperty("id").GetString();
        var command = backend.Console("GET", "/_stub/commands?device_uuid=dev-p").GetProperty("commands").EnumerateArray()
            .Single(c => c.GetProperty("id").GetString() == id);
        Assert.Equal("ok", command.GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_resumed_account_session_must_name_the_same_device_and_user_and_is_kept_where_the_session_file_is()
    {
        var fleet = new FleetClient(backend.Base, accountControl: true);
        var (user, _) = Register(fleet);
        var login = await fleet.LoginAsync(user, Password, "dev-s");
        var portable = new FleetSessionData { Username = user, Token = login.GetString("portable_token")!, DeviceUuid = "dev-s" };
        Assert.Null(await fleet.ResumeAccountSessionAsync(new FleetSessionData { Username = "someone_else", Token = portable.Token, DeviceUuid = "dev-s" }, default));
        Assert.Null(fleet.SessionStateJson());

        var resumed = await fleet.ResumeAccountSessionAsync(portable, default);

        Assert.NotNull(resumed);
        Assert.Same(resumed, fleet.Session);
        Assert.NotEqual(portable.Token, resumed!.Token);
        Assert.Equal(FleetSession.AccountSourceHash(portable.Token), resumed.PortableSourceHash);
        var cache = Directory.CreateTempSubdirectory("session-").FullName;
        Assert.True(FleetSession.InCacheDirectory(cache, () => FleetPairingStore.Save(fleet.SessionStateJson())));
        Assert.Equal(resumed.Token, FleetSession.InCacheDirectory(cache, () => FleetSession.Load(cache, false))!.Token);
        Assert.False(FleetPairingStore.Save("{not json"));
    }

    [Fact]
    public void A_poll_fault_keeps_the_servers_reason_and_retry_after()
    {
        var body = JsonDocument.Parse("""{"error":"code_rate_limited","retry_after":42}""").RootElement;
        var fault = FleetPollFault.FromResult(new FleetClient.Result(429, body, null), DateTimeOffset.UtcNow);
        Assert.Equal(("code_rate_limited", 42), (fault.Detail, fault.RetryAfter));
        var plain = FleetPollFault.FromResult(new FleetClient.Result(0, null, "timeout"), DateTimeOffset.UtcNow);
        Assert.Equal(("timeout", (int?)null), (plain.Detail, plain.RetryAfter));
    }

    [Fact]
    public async Task A_device_identity_pass_answers_with_a_refused_negotiation_or_a_missing_device_before_polling()
    {
        var polled = new List<string>();
        var poller = new FleetDevicePoller(false, (device, _) =>
        {
            polled.Add(device);
            return Task.FromResult(new FleetClient.Result(200, JsonDocument.Parse("""{"commands":[]}""").RootElement, null));
        });
        async Task<FleetPollOutcome> Pass(FleetClient.Result? negotiation, string? device) =>
            await new FleetPollLoop(_ => throw new InvalidOperationException(), (_, _, _) => throw new InvalidOperationException(),
                DispatchProxy.Create<IFleetActions, RecordingActions>(), new FleetExecutedLog(),
                negotiatedPoll: _ => Task.FromResult(new FleetNegotiatedPoll(poller, negotiation, null, new FleetDeviceSnapshot(device, device))))
                .RunOnceAsync();

        Assert.Equal(FleetPollStatus.Forbidden, (await Pass(new FleetClient.Result(403, null, null), "dev-1")).Status);
        var missing = await Pass(new FleetClient.Result(200, null, null), null);
        Assert.Equal((FleetPollStatus.Unreachable, FleetDeviceBindings.NoLocalDeviceId), (missing.Status, missing.Error));
        Assert.Empty(polled);
        Assert.Equal(FleetPollStatus.Ok, (await Pass(new FleetClient.Result(200, null, null), "dev-1")).Status);
        Assert.Equal(["dev-1"], polled);
    }

    [Fact]
    public async Task The_device_id_is_what_the_wrapper_prints_and_a_failing_wrapper_binds_nothing()
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("wrapper-").FullName;
        string Wrapper(string name, string body)
        {
            var path = Path.Combine(dir, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return path;
        }
        var good = Wrapper("good", "[ \"$3\" = --ensure-device-id ] || exit 2\necho\necho '  dev-77ab  '");
        var failing = Wrapper("failing", "echo dev-other; exit 3");

        Assert.Equal(new FleetDeviceBinding(null, DeviceIdentity.ResolutionFailed), await DeviceIdentity.BindingAsync(failing));
        Assert.Equal(new FleetDeviceBinding("dev-77ab", "wrapper"), await DeviceIdentity.BindingAsync(good));
        Assert.Equal("dev-77ab", DeviceIdentity.ReadDeviceId());
        Assert.Equal(new FleetDeviceBinding("dev-bound", "verified"), await AdminController.ResolveDeviceBindingAsync(failing, "dev-77ab", "dev-bound"));
        Assert.Equal(new FleetDeviceBinding("dev-77ab", "registered"), await AdminController.ResolveDeviceBindingAsync(failing, "dev-77ab", null));
        Assert.Equal(DeviceIdentity.ResolutionFailed, (await AdminController.ResolveDeviceBindingAsync(good, "dev-gone", null))!.Identity);
        Assert.Null(await AdminController.ResolveDeviceBindingAsync(good, null, null));
    }

    [Fact]
    public void A_gpu_capability_gives_power_percentages_only_with_watts_and_drops_an_unknown_bus()
    {
        var row = new GpuService.GpuRow(0, "NVIDIA", "RTX", true, 80, 160, 200, 100, 60, 50, 0, 0, "", true);
        var helper = new OcHelperClient.GpuInfo { OC = new() { Editable = true, Core = new() { Found = true, Editable = true, CurMHz = 50, MinMHz = -200, MaxMHz = 300 } } };
        var entry = JsonSerializer.SerializeToElement(FleetGpuCapabilities.CapEntry(0, 3, "RTX", "NVIDIA", row, helper));
        Assert.Equal((50.0, 100.0, 80.0, "of_default"), (entry.GetProperty("minPct").GetDouble(), entry.GetProperty("maxPct").GetDouble(),
            entry.GetProperty("curPct").GetDouble(), entry.GetProperty("pctMode").GetString()));
        Assert.Equal(300, entry.GetProperty("core").GetProperty("max").GetInt32());
        Assert.Equal(JsonValueKind.Null, entry.GetProperty("mem").ValueKind);
        var orphan = JsonSerializer.SerializeToElement(FleetGpuCapabilities.CapEntry(null, -1, "RX", "AMD", null, null));
        Assert.Equal((JsonValueKind.Null, JsonValueKind.Null, false), (orphan.GetProperty("bus").ValueKind, orphan.GetProperty("minPct").ValueKind,
            orphan.GetProperty("ocEditable").GetBoolean()));
    }

    [Fact]
    public void Without_watts_a_gpu_capability_takes_the_helpers_power_percent_and_the_amd_ranges()
    {
        var gpus = OcHelperClient.ParseOutcome("""{"ok":true,"gpus":[{"pciId":"0000:01:00.0","powerPct":{"cur":-10,"min":-50,"max":20},"oc":{"editable":true}},""" +
            """{"pciId":"0000:02:00.0","error":"adlx_partial","amd":{"power":{"ok":true,"cur":90},"gfxVolt":{"ok":true,"cur":1100,"max":1200},"voltMode":"offset","source":"adlx"}}]}""", 0).Data!.Gpus;
        var nvidia = JsonSerializer.SerializeToElement(FleetGpuCapabilities.CapEntry(0, 1, "RTX", "NVIDIA", null, gpus[0]));
        Assert.Equal((-10.0, -50.0, 20.0, "delta"), (nvidia.GetProperty("curPct").GetDouble(), nvidia.GetProperty("minPct").GetDouble(),
            nvidia.GetProperty("maxPct").GetDouble(), nvidia.GetProperty("pctMode").GetString()));
        var amd = JsonSerializer.SerializeToElement(FleetGpuCapabilities.CapEntry(null, 2, "RX", "AMD", null, gpus[1]));
        Assert.Equal((90.0, 1200, "offset", "adlx_partial", "adlx"), (amd.GetProperty("curPct").GetDouble(), amd.GetProperty("volt").GetProperty("max").GetInt32(),
            amd.GetProperty("volt").GetProperty("mode").GetString(), amd.GetProperty("error").GetString(), amd.GetProperty("source").GetString()));
    }
}
