using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LanviTia;

namespace LanviTia.Core.Rules.Tests;

public sealed class BackendLaunchTests : IDisposable
{
    readonly string _root = Directory.CreateTempSubdirectory("backend-rules-").FullName;
    public void Dispose() => Directory.Delete(_root, true);

    static string Server([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../stubs/obvitor-server/obvitor-server.exe"));

    (string Listen, ProcessStartInfo Start) Launch()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var listen = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var start = new ProcessStartInfo(Server()) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in BackendLaunchPlanBuilder.BaseArguments(_root, listen)) start.ArgumentList.Add(argument);
        return (listen, start);
    }

    [Fact]
    public void DesktopRoutingTurnsOnOnlyTheFlagsTheServerLists()
    {
        var help = LocalServerFlags.HelpRunner(Server());
        Assert.True(LocalServerFlags.IsDefiniteUsage(help));
        Assert.True(LocalServerFlags.UsageListsFlag(help, "fleet-core-only"));
        Assert.False(LocalServerFlags.UsageListsFlag(help, "account-fleet"));
        Assert.False(LocalServerFlags.IsDefiniteUsage("flag provided but not defined"));

        var psi = new ProcessStartInfo(Server());
        Assert.True(FleetRouting.TryApply(psi, Server(), false, out var error, "https://api-jp.gateway.example/", requireCoreOnly: true), error);
        Assert.Equal(["--fleet-core-only", "--local-control-stdin", "--local-account-fleet",
            "--fleet-core-gateway-urls", "wss://api-jp.gateway.example/v1/fleet-core-stream"], psi.ArgumentList);

        var legacy = new ProcessStartInfo(Server());
        Assert.False(FleetRouting.TryApply(legacy, Server(), false, out _, "http://plain.example/", requireCoreOnly: false));
        Assert.True(FleetRouting.TryApply(legacy, Server(), false, out _, "https://a.example/,https://b.example/", requireCoreOnly: false));
        Assert.Equal(["--fleet-peer-url", "https://a.example/,https://b.example/", "--fleet-peer-tls-mode", "public_pki"], legacy.ArgumentList);
        Assert.False(BackendLaunchPlanBuilder.ApplyPublicPeers(new ProcessStartInfo(), "https://a.example/", "Usage of old:\n  -listen string\n", out var old));
        Assert.Equal("backend_peer_unsupported", old);
    }

    [Fact]
    public async Task HostStartsTheServerWithItsBaseArgumentsAndAccountRoutes()
    {
        var (listen, start) = Launch();
        Assert.True(BackendLaunchPlanBuilder.ApplyAccountRoutes(start, "https://fleet.example/", LocalServerFlags.HelpRunner(Server()), out var fault, false), fault);
        Assert.False(BackendLaunchPlanBuilder.ApplyAccountRoutes(new ProcessStartInfo(), "https://fleet.example/", "Usage:\n  -listen string\n", out fault, false));
        Assert.Equal("backend_account_routes_unsupported", fault);
        BackendLaunchPlanBuilder.DisableRemote(start);

        using var process = Process.Start(start)!;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            JsonElement health = default;
            for (var attempt = 0; attempt < 50 && health.ValueKind != JsonValueKind.Object; attempt++)
            {
                try { health = JsonDocument.Parse(await http.GetStringAsync($"http://{listen}/healthz")).RootElement; }
                catch (HttpRequestException) { await Task.Delay(100); }
            }
            Assert.True(health.GetProperty("flags").GetProperty("local-account-fleet").GetBoolean());
            Assert.Equal("https://fleet.example/", health.GetProperty("peers")[0].GetString());
            Assert.True(health.GetProperty("remote_env_cleared").GetBoolean());
            Assert.True(File.Exists(Path.Combine(_root, "server-state", "obvitor-server-state.json")));
        }
        finally
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task TheClientsFleetSignsInToTheBackendAsFleetRoutingStartsIt()
    {
        var (listen, start) = Launch();
        Assert.True(FleetRouting.TryApply(start, Server(), false, out var error), error);
        TrustedBackendProcess.ConfigureServer(start, Server());
        using var process = Process.Start(start)!;
        try
        {
            for (var i = 0; i < 50 && !(await BackendReadinessProbe.CheckAsync(new Uri($"http://{listen}/healthz"), TimeSpan.FromSeconds(2))).Ready; i++)
                await Task.Delay(100);
            // As the window's Fleet and FleetDeviceBindings build it: core transport, account control by FleetRouting's rule.
            var fleet = new FleetClient($"http://{listen}", accountControl: FleetRouting.AccountFleet);
            Assert.Equal(200, (await fleet.RegisterCodeAsync("rig@example.test", "en")).Status);
            using var http = new HttpClient();
            var outbox = JsonDocument.Parse(await http.GetStringAsync($"http://{listen}/_stub/outbox")).RootElement;
            Assert.True((await fleet.RegisterAsync("rig_owner", "Secret123x", "rig@example.test",
                outbox.GetProperty("outbox")[0].GetProperty("code").GetString()!)).IsOk);
            Assert.Equal(401, (await fleet.LoginAsync("rig_owner", "Wrong123x", "dev-1")).Status);
            Assert.Equal("dev-1", (await fleet.LoginAsync("rig_owner", "Secret123x", "dev-1")).GetString("device_uuid"));
        }
        finally
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
    }
}
