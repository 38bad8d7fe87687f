using System.Globalization;
using LanviTia;
using Torvovo.Control;

namespace LanviTia.Core.Rules.Tests;

[Collection("validator")]
public class MiningTests
{
    // The pool list's plainest form: coin metadata and profiles in one text, as MiningPoolCatalog reads it.
    internal const string Catalog = """
    {
      "default_profile": "peak-kryptex",
      "coins": {
        "OBVITOR": { "wallet_regex": "^obv1[0-9a-z]{38}$", "match_order": 1, "wallet_hint_en": "An OBVITOR address starts with obv1.", "wallet_hint_zh": "OBVITOR 地址以 obv1 开头。" },
        "QTC": { "wallet_regex": "^Q[0-9A-Za-z]{33}$", "match_order": 2, "pool_username_ok": false }
      },
      "profiles": {
        "peak-kryptex": { "coin": "OBVITOR", "pool_family": "Kryptex", "host": "pool.example", "port": 7777, "username_login": true },
        "peak-f2pool": { "coin": "OBVITOR", "pool_family": "F2Pool", "host": "f2.example", "port": 3333, "username_only": true },
        "qtc-hero": { "coin": "QTC", "pool_family": "HeroMiners", "host": "hero.example", "port": 1145, "hidden": true }
      }
    }
    """;

    static readonly string Obv = "obv1" + new string('a', 37) + "7";
    static readonly string Qtc = "Q" + new string('b', 32) + "9";

    [Fact]
    public void PoolCatalogLoadsProfilesAndConfiguresWalletValidation()
    {
        var profiles = MiningPoolCatalog.Load(Catalog);
        Assert.Equal(3, profiles.Count);
        Assert.Equal(7777, profiles["peak-kryptex"].Port);
        Assert.True(profiles["qtc-hero"].Hidden);
        Assert.Equal("pool.example:7777", PoolRow.From("peak-kryptex", profiles["peak-kryptex"]).Endpoint);

        Assert.Equal("OBVITOR", MiningConfigurationValidator.CoinOfWallet(Obv));
        Assert.Equal("QTC", MiningConfigurationValidator.CoinOfWallet(Qtc));
        Assert.Null(FleetConfigRules.CheckWallet("OBVITOR", Obv, ["Kryptex", "F2Pool"]));
        Assert.Contains("wallet/coin mismatch", FleetConfigRules.CheckWallet("OBVITOR", Qtc, ["Kryptex"]));
    }

    [Theory]
    [InlineData("OBVITOR", "Kryptex", "wallet", true)]
    [InlineData("OBVITOR", "Kryptex", "krxminer01", true)]
    [InlineData("OBVITOR", "F2Pool", "wallet", false)]
    [InlineData("OBVITOR", "F2Pool", "worker.one", true)]
    [InlineData("OBVITOR", "HeroMiners", "krxminer01", false)]
    [InlineData("QTC", "Kryptex", "wallet", false)]
    [InlineData("QTC", "Kryptex", "krxminer01", false)]
    [InlineData("XTM", "Kryptex", "wallet", false)]
    [InlineData("OBVITOR", "Kryptex", "", false)]
    public void WalletIsCheckedPerCoinAndPoolFamily(string coin, string family, string wallet, bool valid)
    {
        MiningPoolCatalog.Load(Catalog);
        var result = MiningConfigurationValidator.Validate(coin, family, wallet == "wallet" ? Obv : wallet, false);
        Assert.Equal(valid, result.IsValid);
        if (!valid) Assert.False(string.IsNullOrWhiteSpace(result.English) || string.IsNullOrWhiteSpace(result.Chinese));
    }

    [Fact]
    public void StrictKryptexIdentityNeedsAKrxUsernameAndTheCoinHintExplainsAFailure()
    {
        MiningPoolCatalog.Load(Catalog);
        Assert.True(MiningConfigurationValidator.Validate("OBVITOR", "Kryptex", "someuser", false).IsValid);
        Assert.False(MiningConfigurationValidator.Validate("OBVITOR", "Kryptex", "someuser", true).IsValid);
        Assert.True(MiningConfigurationValidator.Validate("OBVITOR", "Kryptex", "krxminer01", true).IsValid);
        var wrong = MiningConfigurationValidator.Validate("OBVITOR", "HeroMiners", "obv2-not-an-address", false);
        Assert.Equal(("An OBVITOR address starts with obv1.", "OBVITOR 地址以 obv1 开头。"), (wrong.English, wrong.Chinese));
    }

    [Theory]
    [InlineData(" Pool.Example.COM ", "443", "pool.example.com", 443)]
    [InlineData("192.168.1.20", "3333", "192.168.1.20", 3333)]
    [InlineData("[2001:db8::1]", "4444", "2001:db8::1", 4444)]
    [InlineData("pool.example.com:443", "443", null, 0)]
    [InlineData("stratum+tcp://pool.example.com", "443", null, 0)]
    [InlineData("pool.example.com/path", "443", null, 0)]
    [InlineData("-bad-.example", "443", null, 0)]
    [InlineData("1.2", "443", null, 0)]
    [InlineData("pool.example.com", "0", null, 0)]
    [InlineData("pool.example.com", "65536", null, 0)]
    [InlineData("pool.example.com", "+80", null, 0)]
    public void CustomNodeEndpointIsABareHostAndAPort(string host, string port, string? expectedHost, int expectedPort)
    {
        var ok = CustomPoolNode.TryEndpoint(host, port, out var normalized, out var parsed);
        Assert.Equal(expectedHost is not null, ok);
        if (ok) Assert.Equal((expectedHost, expectedPort), (normalized, parsed));
    }

    static CustomPoolNode Node(string host, bool tls, string family = "Kryptex", string coin = "OBVITOR") =>
        new() { Coin = coin, PoolFamily = family, Host = host, Port = 4444, Tls = tls };

    [Fact]
    public void RelayLaunchCarriesTheMatchingCustomNodesAndDropsAStalePreference()
    {
        var chosen = Node("a.example", true);
        var other = Node("2001:db8::1", true);
        CustomPoolNode[] nodes = [other, chosen, Node("tcp.example", false), Node("b.example", true, "F2Pool"), Node("c.example", true, coin: "QTC")];

        var args = MiningRecoveryLaunchOptions.NodeArguments("relay", nodes, "obvitor", "kryptex", chosen.Id, true, true);
        Assert.Equal("--direct-custom-nodes", args[0]);
        using (var list = System.Text.Json.JsonDocument.Parse(args[1]))
        {
            var ids = list.RootElement.EnumerateArray().Select(n => n.GetProperty("id").GetString()).ToArray();
            // Every node of the coin and family is a recovery candidate, the selected one first.
            Assert.Equal(new string?[] { chosen.Id, other.Id, nodes[2].Id }, ids);
        }
        Assert.Equal(["--direct-node-profile", chosen.Id, "--direct-pool-transport", "tls"], args.Skip(2));
        Assert.Equal("[2001:db8::1]:4444", other.Address);

        // The saved TLS choice no longer matches the chosen node: the preference is dropped, not refused.
        var tcp = MiningRecoveryLaunchOptions.NodeArguments("relay", nodes, "OBVITOR", "Kryptex", chosen.Id, false, true);
        Assert.DoesNotContain("--direct-node-profile", tcp);
        Assert.Equal(["--direct-pool-transport", "tcp"], tcp.TakeLast(2));
        Assert.Empty(MiningRecoveryLaunchOptions.NodeArguments("direct", nodes, "OBVITOR", "Kryptex", chosen.Id, true, true));
    }

    [Fact]
    public void CustomNodeLimitsRefuseTheLaunch()
    {
        var tcpNode = Node("tcp.example", false);
        var ex = Assert.Throws<DirectNodeConfigurationException>(() => CustomPoolNode.LaunchArguments(tcpNode.Id, [tcpNode], true));
        Assert.Equal("direct-node-transport", ex.Code);
        Assert.Equal(["--direct-node-profile", "node-obvitor-1"], CustomPoolNode.LaunchArguments("node-obvitor-1", [], true));

        var many = Enumerable.Range(0, 65).Select(i => Node($"n{i}.example", true)).ToArray();
        Assert.Equal("direct-node-count", Assert.Throws<DirectNodeConfigurationException>(
            () => CustomPoolNode.RecoveryArguments(many, "OBVITOR", "Kryptex", "", true)).Code);
        Assert.Equal(2, CustomPoolNode.RecoveryArguments(many[..64], "OBVITOR", "Kryptex", "", true).Count);
        CustomPoolNode[] Long(int serverName) => Enumerable.Range(0, 64).Select(i =>
        {
            var node = Node(string.Join('.', Enumerable.Repeat($"n{i}" + new string('x', 58), 4)), true);
            node.ServerName = new string('s', serverName);
            return node;
        }).ToArray();
        Assert.Equal("direct-node-command-line", Assert.Throws<DirectNodeConfigurationException>(
            () => CustomPoolNode.RecoveryArguments(Long(100), "OBVITOR", "Kryptex", "", true)).Code);
        Assert.Equal("direct-node-json", Assert.Throws<DirectNodeConfigurationException>(
            () => CustomPoolNode.RecoveryArguments(Long(200), "OBVITOR", "Kryptex", "", true)).Code);
    }

    [Theory]
    [InlineData(RunIntent.Running, ExecutionState.Running, 42, false, "running")]
    [InlineData(RunIntent.Running, ExecutionState.Starting, null, false, "starting")]
    [InlineData(RunIntent.Running, ExecutionState.Recovering, null, false, "recovering")]
    [InlineData(RunIntent.Stopped, ExecutionState.Idle, null, false, "stopped")]
    [InlineData(RunIntent.Stopped, ExecutionState.Idle, 42, false, "stopping")]
    [InlineData(RunIntent.Stopped, ExecutionState.Idle, null, true, "starting")]
    [InlineData(RunIntent.Yielded, ExecutionState.Idle, null, false, "yielded")]
    [InlineData(RunIntent.Yielded, ExecutionState.Running, 42, false, "yielding")]
    [InlineData(RunIntent.Resting, ExecutionState.Idle, null, false, "resting")]
    [InlineData(RunIntent.Exiting, ExecutionState.Running, 42, false, "exiting")]
    public void HostRuntimeStateReadsAsTheClientState(RunIntent intent, ExecutionState execution, int? pid, bool rebootPending, string state)
    {
        var snapshot = new RuntimeSnapshot(1, intent, execution, pid, 1, "") { RebootPending = rebootPending };
        Assert.Equal(state, ResidentUiRuntime.Facts(snapshot).State);
    }
}
