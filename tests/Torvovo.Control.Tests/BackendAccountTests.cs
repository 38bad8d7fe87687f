using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Torvovo.Control.Tests;

/// <summary>The full application holds a machine-wide single-instance lock, so these run alone.</summary>
[CollectionDefinition("backend-account-hosts", DisableParallelization = true)]
public sealed class BackendAccountHostCollection;

/// <summary>
/// The backend supervision (BackendProcessOwner) and the account session
/// (AccountSessionService) as Program joins them, against stubs/obvitor-server.
/// </summary>
[Collection("backend-account-hosts")]
public sealed class BackendAccountTests : IDisposable
{
    const string Device = "dev-backend";
    readonly string _dir = Directory.CreateTempSubdirectory("torvovo-backend-account-").FullName;
    readonly int _port = FreePort();
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    string Origin => $"http://127.0.0.1:{_port}";

    public void Dispose()
    {
        _http.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    internal static string Server([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../stubs/obvitor-server/obvitor-server.exe"));

    static string Wrapper([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../stubs/obvitor-wrapper/obvitor-wrapper.exe"));

    static string Sha(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    /// <summary>The built host with the backend stand-in and the account backend it serves.</summary>
    sealed class Host : IAsyncDisposable
    {
        public string Pipe { get; } = HostJobTests.NewPipe();
        public Process Process { get; }
        public ConcurrentQueue<string> Errors { get; } = new();

        /// <summary>Standalone unless <paramref name="full"/>; full without a device id is registration-only mode.</summary>
        public Host(BackendAccountTests test, string? sha = null, bool full = false, string? device = Device)
        {
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            start.Environment["TORVOVO_FAULT_QUEUE_ROOT"] = Path.Combine(test._dir, "faults");
            // The session storage also reads the user's shared session (%APPDATA%), so each host gets its own.
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(test._dir, "config");
            foreach (var argument in new[] { HostProcess.Dll, "--pipe-name", Pipe, "--state-file", Path.Combine(test._dir, "state.json"),
                "--client-root", Path.Combine(test._dir, "root"), "--settings-dir", Path.Combine(test._dir, "settings"),
                "--backend-component-file", Server(), "--backend-component-sha", sha ?? Sha(Server()),
                "--backend-listen", $"127.0.0.1:{test._port}", "--backend-public-peers", "",
                "--account-backend", test.Origin + "/", "--session-cache-dir", Path.Combine(test._dir, "cache") }
                .Concat(device is null ? [] : ["--device-id", device])
                .Concat(full ? ["--mining-component-file", Wrapper(), "--mining-component-sha", Sha(Wrapper())] : []))
                start.ArgumentList.Add(argument);
            Process = Process.Start(start)!;
            Process.ErrorDataReceived += (_, e) => { if (e.Data is not null) Errors.Enqueue(e.Data); };
            Process.BeginErrorReadLine();
            Process.BeginOutputReadLine();
        }

        public async Task<ControlResponse> SendAsync(string action, object? payload = null) =>
            await HostProcess.SendAsync(Pipe, new ControlRequest(Guid.NewGuid().ToString("N"), action,
                Payload: payload is null ? null : JsonSerializer.SerializeToElement(payload)));

        public async Task<JsonElement> SessionAsync(Func<JsonElement, bool> until)
        {
            for (var attempt = 0; ; attempt++)
            {
                var reply = await SendAsync("account.session");
                if (reply.Ok && until(reply.Payload!.Value)) return reply.Payload.Value;
                Assert.True(attempt < 300, "account session never reached the expected state: " + reply.Payload);
                await Task.Delay(50);
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (!Process.HasExited) Process.Kill(true);
            await Process.WaitForExitAsync();
            Process.Dispose();
        }
    }

    async Task<JsonElement?> HealthAsync()
    {
        try { return await _http.GetFromJsonAsync<JsonElement>(Origin + "/healthz"); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
    }

    async Task<JsonElement> WaitHealthAsync(Func<JsonElement, bool> until, Host? host = null)
    {
        for (var attempt = 0; attempt < 400; attempt++)
        {
            if (await HealthAsync() is { } health && until(health)) return health;
            await Task.Delay(50);
        }
        throw new TimeoutException("backend never became healthy " + string.Join('\n', host?.Errors ?? []));
    }

    static async Task WaitAsync(Func<bool> condition, string what)
    {
        for (var attempt = 0; !condition(); attempt++)
        {
            Assert.True(attempt < 400, what);
            await Task.Delay(50);
        }
    }

    async Task<JsonElement> PostAsync(string path, object body)
    {
        using var response = await _http.PostAsync(Origin + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    async Task RegisterAsync(string username, string password, string email)
    {
        await PostAsync("/v1/fleet/register/code", new { email, lang = "en" });
        var outbox = await _http.GetFromJsonAsync<JsonElement>(Origin + "/_stub/outbox");
        var code = outbox.GetProperty("outbox").EnumerateArray().Last(m => m.GetProperty("to").GetString() == email).GetProperty("code").GetString();
        Assert.True((await PostAsync("/v1/fleet/register", new { username, password, email, email_code = code })).GetProperty("ok").GetBoolean());
    }

    static int ParentPid(int pid) => int.Parse(File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1].Split(' ')[1]);

    [Fact]
    public async Task BackendIsStartedRestartedAfterAKillAndItsFaultReported()
    {
        await using var host = new Host(this);
        var first = (await WaitHealthAsync(_ => true)).GetProperty("pid").GetInt32();
        Assert.Equal(host.Process.Id, ParentPid(first));
        Assert.True((await WaitHealthAsync(_ => true)).GetProperty("flags").GetProperty("local-account-fleet").GetBoolean());

        Process.GetProcessById(first).Kill();
        var second = (await WaitHealthAsync(h => h.GetProperty("pid").GetInt32() != first)).GetProperty("pid").GetInt32();
        Assert.Equal(host.Process.Id, ParentPid(second));

        await PostAsync("/_stub/faults", new { path = "/healthz", status = 503, error = "down", count = 1000 });
        await WaitAsync(() => host.Errors.Any(line => line.Contains("\"backend-availability\"")), "backend fault never reported");
    }

    [Fact]
    public async Task WrongShaRefusesToStartTheBackend()
    {
        await using var host = new Host(this, sha: new string('0', 64));
        await WaitAsync(() => host.Errors.Any(line => line.Contains("\"backend-availability\"")), "refusal never reported");
        Assert.Null(await HealthAsync());
        Assert.False(File.Exists(Path.Combine(_dir, "root", "server-state", "obvitor-server-state.json")));
    }

    [Fact]
    public async Task LoginSessionAllocationAndLogoutOverThePipe()
    {
        await using var host = new Host(this);
        await WaitHealthAsync(_ => true);
        await RegisterAsync("rig_owner", "Secret123x", "owner@example.test");
        Assert.Equal("no_session", (await host.SessionAsync(s => s.GetProperty("ready").GetBoolean())).GetProperty("state").GetString());

        var wrong = await host.SendAsync("account.login", new { username = "rig_owner", password = "Wrong123x" });
        Assert.False(wrong.Ok);
        var login = await host.SendAsync("account.login", new { username = "rig_owner", password = "Secret123x" });
        Assert.True(login.Ok);
        var session = await host.SessionAsync(_ => true);
        Assert.Equal(("active", "rig_owner", Device), (session.GetProperty("state").GetString(), session.GetProperty("username").GetString(), session.GetProperty("device_uuid").GetString()));
        var account = session.GetProperty("account_id").GetString();
        Assert.StartsWith("acc_", account);

        await PostAsync("/_stub/allocation", new { username = "rig_owner", config = new { pool = "stratum+tcp://pool.example:3333" } });
        var allocation = await host.SendAsync("allocation.read", new { coin = "etc" });
        Assert.True(allocation.Ok);
        Assert.Equal((Device, account, "stratum+tcp://pool.example:3333"), (allocation.Payload!.Value.GetProperty("device_uuid").GetString(),
            allocation.Payload.Value.GetProperty("account_id").GetString(), allocation.Payload.Value.GetProperty("config").GetProperty("pool").GetString()));

        var logout = await host.SendAsync("account.logout");
        Assert.Equal("signed_out", logout.Payload!.Value.GetProperty("state").GetString());
        Assert.False((await host.SendAsync("allocation.read", new { coin = "etc" })).Ok);
    }

    [Fact]
    public async Task SessionIsResumedFromTheCacheAfterAHostRestart()
    {
        await using (var host = new Host(this))
        {
            await WaitHealthAsync(_ => true);
            await RegisterAsync("night_rig", "Secret123x", "night@example.test");
            Assert.True((await host.SendAsync("account.login", new { username = "night_rig", password = "Secret123x" })).Ok);
            Assert.True((await host.SendAsync("exit")).Ok);
            Assert.True(host.Process.WaitForExit(15000));
        }
        await using var again = new Host(this);
        var resumed = await again.SessionAsync(s => s.GetProperty("state").GetString() == "active");
        Assert.Equal(("night_rig", Device), (resumed.GetProperty("username").GetString(), resumed.GetProperty("device_uuid").GetString()));
        var explicitResume = await again.SendAsync("account.resume");
        Assert.True(explicitResume.Ok);
        Assert.True(explicitResume.Payload!.Value.GetProperty("generation").GetInt64() > resumed.GetProperty("generation").GetInt64());
    }

    async Task<string> MailedCodeAsync(string email, string purpose) =>
        (await _http.GetFromJsonAsync<JsonElement>(Origin + "/_stub/outbox")).GetProperty("outbox").EnumerateArray()
            .Last(m => m.GetProperty("to").GetString() == email && m.GetProperty("purpose").GetString() == purpose).GetProperty("code").GetString()!;

    [Fact]
    public async Task FullApplicationShowsTheBackendAndServesEveryAccountAction()
    {
        await using var host = new Host(this, full: true);
        var pid = (await WaitHealthAsync(_ => true, host)).GetProperty("pid").GetInt32();
        JsonElement backend = default;
        for (var attempt = 0; attempt < 100 && !(backend.ValueKind == JsonValueKind.Object && backend.GetProperty("Available").GetBoolean()); attempt++, await Task.Delay(50))
            backend = (await host.SendAsync("state")).Payload!.Value.GetProperty("Backend");
        Assert.Equal(pid, backend.GetProperty("Pid").GetInt32());

        Assert.True((await host.SendAsync("account.register-code", new { email = "full@example.test", lang = "en" })).Ok);
        var registered = await host.SendAsync("account.register", new { username = "full_rig", password = "Secret123x", email = "full@example.test",
            email_code = await MailedCodeAsync("full@example.test", "register") });
        Assert.Equal((true, "full_rig"), (registered.Ok, registered.Payload!.Value.GetProperty("username").GetString()));

        var wrong = await host.SendAsync("account.login", new { username = "full_rig", password = "Wrong123x" });
        Assert.Equal((false, "invalid_credentials"), (wrong.Ok, wrong.Error));
        Assert.True((await host.SendAsync("account.login", new { username = "full_rig", password = "Secret123x" })).Ok);
        Assert.Equal("active", (await host.SessionAsync(_ => true)).GetProperty("state").GetString());
        var me = (await host.SendAsync("account.me")).Payload!.Value;
        Assert.Equal("full_rig", me.GetProperty("username").GetString());
        Assert.Contains(me.GetProperty("devices").EnumerateArray(), d => d.GetProperty("device_uuid").GetString() == Device);

        await PostAsync("/_stub/notices", new { title = "Maintenance", body = "Pool switch at noon" });
        var notices = (await host.SendAsync("account.notices")).Payload!.Value.GetProperty("notices");
        Assert.Equal("Maintenance", notices.EnumerateArray().Last().GetProperty("title").GetString());

        Assert.True((await host.SendAsync("account.recover-request", new { email = "full@example.test" })).Ok);
        Assert.True((await host.SendAsync("account.recover-reset", new { email = "full@example.test",
            code = await MailedCodeAsync("full@example.test", "recover"), new_password = "Newpass123x" })).Ok);
        Assert.False((await host.SendAsync("account.me")).Ok);
        Assert.True((await host.SendAsync("account.login", new { username = "full_rig", password = "Newpass123x" })).Ok);
        Assert.Equal("signed_out", (await host.SendAsync("account.logout")).Payload!.Value.GetProperty("state").GetString());
    }

    [Fact]
    public async Task RegistrationOnlyModeEndsWithTheComponentsDeviceRegistered()
    {
        await using var host = new Host(this, full: true, device: null);
        await WaitHealthAsync(_ => true);
        var session = await host.SessionAsync(s => s.GetProperty("device_uuid").GetString() is { Length: > 0 });
        var device = File.ReadAllText(Path.Combine(_dir, "root", "config", "obvitor-device-id")).Trim();
        Assert.Equal(device, session.GetProperty("device_uuid").GetString());

        await RegisterAsync("fresh_rig", "Secret123x", "fresh@example.test");
        Assert.True((await host.SendAsync("account.login", new { username = "fresh_rig", password = "Secret123x" })).Ok);
        var devices = (await host.SendAsync("account.me")).Payload!.Value.GetProperty("devices");
        Assert.Contains(devices.EnumerateArray(), d => d.GetProperty("device_uuid").GetString() == device);
    }

    /// <summary>Answers each account request from a queue of canned server replies, noting when it was asked.</summary>
    sealed class Replies(params (HttpStatusCode Status, object Body)[] replies) : HttpMessageHandler
    {
        readonly Queue<(HttpStatusCode, object)> _replies = new(replies);
        public List<(DateTime At, string Path)> Calls { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (Calls) Calls.Add((DateTime.UtcNow, request.RequestUri!.AbsolutePath));
            var (status, body) = _replies.Count > 1 ? _replies.Dequeue() : _replies.Peek();
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") });
        }
    }

    sealed class MemoryStorage(AccountCredential? saved = null) : IAccountSessionStorage
    {
        public AccountCredential? Saved { get; private set; } = saved;
        public AccountCredential? Load() => Saved;
        public bool Save(AccountCredential session, string? portableToken = null) { Saved = session; return true; }
        public bool SignOut() { Saved = null; return true; }
    }

    static object SessionReply(string device, int tokenLength) => new
    {
        token = new string('a', tokenLength), portable_token = new string('b', 64), username = "rig_owner", account_id = "acc_1", device_uuid = device,
    };

    [Theory]
    [InlineData(Device, 64, true)]
    [InlineData("dev-someone-else", 64, false)]
    [InlineData(Device, 63, false)]
    [InlineData(Device, 65, false)]
    public async Task SessionAnswerNeedsThisDeviceAndA64CharacterToken(string device, int tokenLength, bool accepted)
    {
        var storage = new MemoryStorage();
        await using var accounts = new AccountSessionService(new HttpClient(new Replies((HttpStatusCode.OK, SessionReply(device, tokenLength)))),
            new Uri("http://127.0.0.1:1/"), Device, storage, (_, _) => { });
        var login = accounts.LoginAsync("rig_owner", "Secret123x");
        if (accepted) Assert.True((await login).Active);
        else await Assert.ThrowsAnyAsync<Exception>(() => login);
        Assert.Equal(accepted, accounts.Snapshot.Active);
        Assert.True(await accounts.FlushCacheAsync(TimeSpan.FromSeconds(2)));
        Assert.Equal(accepted, storage.Saved is not null);
    }

    [Fact]
    public async Task ResumeBacksOffOnErrorsAndTheErrorCarriesRetryAfter()
    {
        var busy = (HttpStatusCode.ServiceUnavailable, (object)new { error = "busy", retry_after = 7 });
        var server = new Replies(busy, busy, (HttpStatusCode.OK, SessionReply(Device, 64)));
        var faults = new ConcurrentQueue<Exception>();
        await using var accounts = new AccountSessionService(new HttpClient(server), new Uri("http://127.0.0.1:1/"), Device,
            new MemoryStorage(new AccountCredential("acc_1", "rig_owner", Device, new string('c', 64))), (_, e) => faults.Enqueue(e));
        await accounts.ResumeUntilReadyAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(accounts.Snapshot.Active);
        var at = server.Calls.Select(c => c.At).ToArray();
        Assert.Equal(3, at.Length);
        Assert.InRange((at[1] - at[0]).TotalSeconds, 0.9, 1.8);
        Assert.InRange((at[2] - at[1]).TotalSeconds, 1.9, 2.8);
        Assert.All(faults, e => Assert.Equal(503, Assert.IsType<AccountRequestException>(e).Status));

        // Over the pipe's fleet front the refused request answers with the server's retry_after.
        var limited = new Replies((HttpStatusCode.TooManyRequests, new { error = "too_many_attempts", retry_after = 42 }));
        await using var refused = new AccountSessionService(new HttpClient(limited), new Uri("http://127.0.0.1:1/"), Device, new MemoryStorage(), (_, _) => { });
        await using var fleet = new HostFleetService(refused, null!, Path.Combine(_dir, "fleet-executed.jsonl"), new ControlEventJournal());
        var reply = await fleet.HandleAsync(new ControlRequest("login-1", "account.login", Payload: JsonSerializer.SerializeToElement(new { username = "rig_owner", password = "x" })), default);
        Assert.Equal((false, "too_many_attempts", 42), (reply.Ok, reply.Error, reply.Payload!.Value.GetProperty("retry_after").GetInt32()));
    }
}
