using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using LanviTia;
using Torvovo.Control;

namespace LanviTia.Core.Tests;

public class ClientUpdateTests
{
    static ServerControlResponse Control(string version, string url, string sha) => new()
    {
        Update = JsonSerializer.SerializeToElement(new { version, url, sha256 = sha, size = 0 }),
    };

    /// <summary>A live install (Torvovo.exe is a shell script) and the update cache in a temporary folder.</summary>
    sealed class Install : IDisposable
    {
        internal readonly string Dir = Directory.CreateTempSubdirectory("client-update-").FullName;
        internal string Live => Path.Combine(Dir, "root", "Torvovo");
        internal string Cache => Path.Combine(Dir, "cache");
        internal string Launcher => Path.Combine(Live, "Torvovo.exe");

        internal Install()
        {
            Directory.CreateDirectory(Live);
            Directory.CreateDirectory(Cache);
            File.WriteAllText(Launcher, "#!/bin/sh\necho $$ >> \"$(dirname \"$0\")/relaunched.log\"\n");
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Launcher, (UnixFileMode)0b111_101_101);
        }

        internal SeamlessUpdateController Controller(string version, Func<Task>? exit = null) =>
            new(Live, Launcher, version, new HttpClient(), () => true, _ => { }, exit ?? (() => Task.CompletedTask), Cache);

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    [Fact]
    public async Task UpdateRunsTheUpdaterAndItsFailureIsReadBackAfterRestart()
    {
        using var install = new Install();
        // A package the updater cannot open: it leaves its marker and restarts the old client.
        var package = Path.Combine(install.Cache, SeamlessUpdateController.PackageName);
        File.WriteAllBytes(package, RandomNumberGenerator.GetBytes(512));
        var sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(package))).ToLowerInvariant();
        var exited = false;
        var updates = install.Controller("1.0.0", () => { exited = true; return Task.CompletedTask; });
        Assert.True(updates.ObserveControl(Control("2.0.0", "https://updates.example/torvovo.zip", sha)));

        var (code, _) = await updates.RequestUpdateNowAsync();

        Assert.Null(code);
        Assert.True(exited);
        Assert.Equal("applying", updates.StatusState);
        var marker = Path.Combine(install.Cache, SeamlessUpdateController.RecoveryName);
        var clock = Stopwatch.StartNew();
        while (!File.Exists(Path.Combine(install.Live, "relaunched.log")) && clock.Elapsed < TimeSpan.FromSeconds(60))
            await Task.Delay(100);
        Assert.True(File.Exists(marker));
        Assert.True(File.Exists(Path.Combine(install.Cache, SeamlessUpdateController.LogName)));

        var restarted = install.Controller("1.0.0");
        var outcome = restarted.ReadBackAfterRestart();
        Assert.StartsWith("Update to 2.0.0 failed: not_applied_old_restarted", outcome);
        Assert.Equal("failed", restarted.StatusState);
        Assert.True(restarted.TakeMiningRestoreIntent());
        Assert.False(restarted.TakeMiningRestoreIntent());
        // The same package is held off after the failed round.
        restarted.ObserveControl(Control("2.0.0", "https://updates.example/torvovo.zip", sha));
        Assert.Equal("update_held_off", (await restarted.RequestPrefetchAsync()).Code);
        Assert.Null(restarted.ReadBackAfterRestart());
    }

    [Fact]
    public void AnAttemptOfThisVersionReadsBackAsApplied()
    {
        using var install = new Install();
        File.WriteAllBytes(Path.Combine(install.Cache, SeamlessUpdateController.AttemptName), JsonSerializer.SerializeToUtf8Bytes(
            new SeamlessUpdateController.Attempt("2.0.0", new string('a', 64), DateTimeOffset.UtcNow)));
        var updates = install.Controller("2.0.0");
        Assert.Equal("Updated to 2.0.0.", updates.ReadBackAfterRestart());
        Assert.Equal("applied", updates.StatusState);
    }

    [Theory]
    [InlineData("2.0.0", "https://updates.example/a.zip", true)]
    [InlineData("2.0.0", "http://updates.example/a.zip", false)]
    [InlineData("latest", "https://updates.example/a.zip", false)]
    [InlineData("1.0.0", "https://updates.example/a.zip", false)]
    public void OnlyANewerHttpsOfferIsTaken(string version, string url, bool taken)
    {
        using var install = new Install();
        var updates = install.Controller("1.0.0");
        Assert.Equal(taken, updates.ObserveControl(Control(version, url, new string('b', 64))));
        Assert.Equal(taken ? version : null, updates.LatestSeen);
        Assert.Null(SeamlessUpdateController.ParseOffer(JsonSerializer.SerializeToElement(new { version = "2.0.0", url, sha256 = "abc" })));
    }
}

public class ClientRuleTests
{
    const string Guard = "relay guard: forwarding protection engaged, backlog 12";

    [Fact]
    public void RepeatedGuardLinesBeforeAnyShareMakeOneRestartDue()
    {
        var guard = new GuardBacklogRecovery();
        var now = DateTimeOffset.UtcNow;
        guard.BeginIntent(now);
        Assert.False(guard.ObserveLiveOutput(Guard, now, true));
        Assert.False(guard.ObserveLiveOutput(Guard, now, true));
        Assert.True(guard.ObserveLiveOutput(Guard, now, true));
        Assert.False(guard.ObserveLiveOutput(Guard, now, true));
        Assert.True(guard.CanExecute(true));
        Assert.False(guard.CanExecute(true));
        Assert.Equal(1, guard.RestartCount);

        // A second process of the intent may restart once more, then the intent has used both.
        guard.BeginProcess(now);
        for (var i = 0; i < 3; i++) guard.ObserveLiveOutput(Guard, now, true);
        Assert.True(guard.CanExecute(true));
        guard.BeginProcess(now);
        for (var i = 0; i < 5; i++) Assert.False(guard.ObserveLiveOutput(Guard, now, true));
        Assert.Equal(2, guard.RestartCount);
    }

    [Fact]
    public void AnAcceptedShareOrIneligibilityOrCancelStopsTheRestart()
    {
        var guard = new GuardBacklogRecovery();
        var now = DateTimeOffset.UtcNow;
        guard.BeginIntent(now);
        guard.ObserveLiveOutput("GPU0 share accepted (1/0)", now, true);
        for (var i = 0; i < 5; i++) Assert.False(guard.ObserveLiveOutput(Guard, now, true));

        guard.BeginProcess(now);
        for (var i = 0; i < 5; i++) Assert.False(guard.ObserveLiveOutput(Guard, now, false));

        guard.BeginProcess(now);
        for (var i = 0; i < 3; i++) guard.ObserveLiveOutput(Guard, now, true);
        guard.Cancel();
        Assert.False(guard.CanExecute(true));
        Assert.Equal(0, guard.RestartCount);
    }

    [Fact]
    public void ABackendStartedBeforeTheSignInIsRelaunchedOnceSignedAndIdle()
    {
        var signed = false;
        var relaunch = new DeviceSignRelaunch { DeviceSigned = () => signed };
        relaunch.NoteBackendLaunched(100);
        Assert.False(relaunch.ShouldRelaunch(100, false));
        signed = true;
        Assert.False(relaunch.ShouldRelaunch(100, true));
        Assert.True(relaunch.ShouldRelaunch(100, false));
        Assert.False(relaunch.ShouldRelaunch(0, false));
        relaunch.NoteBackendLaunched(200);
        Assert.False(relaunch.ShouldRelaunch(200, false));
    }

    [Fact]
    public void TheLaunchCommandLineIsRefusedOverTheWindowsLimit()
    {
        DirectNodeLaunchLimits.ValidateCommandLine("obvitor-wrapper.exe", ["--direct-node-profile", "custom-node-1"]);
        var error = Assert.Throws<DirectNodeConfigurationException>(() => DirectNodeLaunchLimits.ValidateCommandLine(
            "obvitor-wrapper.exe", ["--direct-custom-nodes", new string('"', DirectNodeLaunchLimits.MaxCommandLineChars / 2)]));
        Assert.Equal("direct-node-command-line", error.Code);
        Assert.Equal("all", DeviceInputRules.Normalize("  "));
        Assert.Equal("0,2", DeviceInputRules.Normalize(" 0,2 "));
    }

    [Fact]
    public void LanShareStateIsReadWhileFreshAndNetbarSharesByDefault()
    {
        var root = Directory.CreateTempSubdirectory("lanshare-").FullName;
        try
        {
            Assert.Null(LanShare.ReadState(root, DateTimeOffset.UtcNow));
            Directory.CreateDirectory(Path.GetDirectoryName(LanShare.StatePath(root))!);
            File.WriteAllText(LanShare.StatePath(root), "{\"peers\":2,\"sharing\":true}");
            var state = LanShare.ReadState(root, DateTimeOffset.UtcNow);
            Assert.NotNull(state);
            Assert.Equal(2, ((JsonElement)state!["peers"]).GetInt32());
            Assert.True(state.ContainsKey("age_seconds"));
            Assert.Null(LanShare.ReadState(root, DateTimeOffset.UtcNow + LanShare.StateFreshFor + TimeSpan.FromMinutes(1)));
            Assert.NotEmpty(LanShare.NetbarArgs(true));
            Assert.Empty(LanShare.NetbarArgs(false));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void InstallIntegrityNamesWhatIsMissing()
    {
        var root = Directory.CreateTempSubdirectory("install-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "tools"));
            File.WriteAllText(Path.Combine(root, "Torvovo.exe"), "");
            foreach (var name in InstallIntegrity.RequiredTools.Skip(1))
                File.WriteAllText(Path.Combine(root, "tools", name), "");
            Assert.Equal(new[] { "obvitor-wrapper.exe" }, InstallIntegrity.Missing(root));
            Assert.Equal(root, InstallIntegrity.InstallRoot("/base", () => root));
            Assert.Equal("/base", InstallIntegrity.InstallRoot("/base", () => ""));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task AFolderImportNeedsTheMinersOwnExecutable()
    {
        var folder = Directory.CreateTempSubdirectory("kernel-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "other.exe"), "");
            await Assert.ThrowsAsync<InvalidOperationException>(() => CustomKernelStore.ImportFromDirectoryAsync("wildrig", folder));
            File.WriteAllText(Path.Combine(folder, "wildrig.exe"), "not a program");
            await Assert.ThrowsAsync<KernelIdentityException>(() => CustomKernelStore.ImportFromDirectoryAsync("wildrig", folder));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void NetbarPolicyAndTuningFollowTheSavedSettings()
    {
        var settings = new Settings { NetbarListInitialized = false, NetbarD3dYieldPercent = 35 };
        settings.NetbarCustomGames.Add(new NetbarCustomEntry { Name = "Mine", Exe = "C:\\Games\\MyGame.EXE" });
        var policy = NetbarPolicySettings.FromSettings(settings);
        Assert.Superset(new HashSet<string>(NetbarAvoidCatalog.DefaultCheckedExesLower()), new HashSet<string>(policy.AvoidExeLower));
        Assert.Contains(NetbarPolicy.NormExe("MyGame.EXE"), policy.AvoidExeLower);
        Assert.Equal(35, policy.D3dYieldPercent);

        settings.NetbarListInitialized = true;
        settings.NetbarAvoidExes = ["dota2.exe"];
        settings.NetbarCustomGames.Clear();
        Assert.Equal(new[] { NetbarPolicy.NormExe("dota2.exe") }, NetbarPolicySettings.FromSettings(settings).AvoidExeLower.ToArray());

        Assert.Equal(100, NetbarTuning.ClampD3dYieldPercent(250));
        Assert.Equal(0, NetbarTuning.ClampResumePowerPercent(-5));
        Assert.Equal(NetbarTuning.DefaultResumePowerPercent, NetbarTuning.ClampResumePowerPercent(double.NaN));
    }
}
