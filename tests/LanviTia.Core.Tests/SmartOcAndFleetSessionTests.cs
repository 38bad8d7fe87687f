using LanviTia;

namespace LanviTia.Core.Tests;

public class SmartOcPolicyTests
{
    const string Params = """
        {"coins": ["OBVITOR"], "miners": ["onezerominer", "peakminer"],
         "cards": {"30": {"target_mhz": 150, "core_lock_mhz": 1500, "mem_lock_mhz": 5001}, "40": {"target_mhz": 90}}}
        """;

    static SmartOcState Synced(params SmartOcLocalGpu[] gpus)
    {
        SmartOcConfig.ConfigureFleet(SmartOcConfig.FromFleetParams(Params));
        var state = new SmartOcState { Enabled = true };
        SmartOcPolicy.Sync(state, gpus);
        return state;
    }

    static OcHealthSignals Stopped(params int[] indexes) => new() { StoppedGpuIndexes = indexes };

    [Fact]
    public void PresetsCoinsAndMinersComeFromTheConfiguredParameters()
    {
        SmartOcConfig.ConfigureFleet(SmartOcConfig.FromFleetParams(Params));
        Assert.Equal(new SmartOcPreset(150, 1500, 5001), SmartOcPreset.For("NVIDIA GeForce RTX 3080 Ti"));
        Assert.Null(SmartOcPreset.For("NVIDIA GeForce RTX 5090"));
        Assert.Null(SmartOcPreset.For("NVIDIA GeForce GTX 1080"));
        Assert.True(SmartOcPreset.SupportsCoin(" obvitor ") && SmartOcPreset.SupportsMiner("OZM"));
        Assert.False(SmartOcPreset.SupportsCoin("XTM") || SmartOcPreset.SupportsMiner("wildrig"));
        Assert.Equal("onezerominer", SmartOcPreset.SupportedMiners.First());

        SmartOcConfig.ConfigureFleet(null);
        Assert.Null(SmartOcPreset.For("RTX 3080"));
        Assert.False(SmartOcPreset.SupportsCoin("OBVITOR"));
    }

    [Fact]
    public void SyncKeepsEachCardsSearchAndDropsCardsWithoutPresetOrGone()
    {
        var state = Synced(new("GPU-a", 1, "RTX 3080", -200, 100), new("GPU-b", 2, "RTX 4070", -200, 1000), new("GPU-c", 3, "RTX 5090", 0, 1000));
        Assert.Equal([(1, 100, 1500, 5001), (2, 90, 0, 0)], state.Cards.Select(c => (c.Bus, c.CurrentMHz, c.CoreLockNowMHz, c.MemLockMHz)));

        state.Cards[1].CurrentMHz = 50;
        state.Cards[1].Lowered = 1;
        SmartOcPolicy.Sync(state, [new("GPU-b", 5, "RTX 4070", -200, 1000)]);
        var card = Assert.Single(state.Cards);
        Assert.Equal((5, 50, 1), (card.Bus, card.CurrentMHz, card.Lowered));

        state.TargetMHz = 60;
        SmartOcPolicy.Sync(state, [new("GPU-b", 5, "RTX 4070", -200, 1000)]);
        Assert.Equal((60, 60, 0), (state.Cards[0].TargetMHz, state.Cards[0].CurrentMHz, state.Cards[0].Lowered));
    }

    [Fact]
    public void ABlamedCardStepsDownOffsetThenLockAndGivesUpAfterMaxTries()
    {
        var state = Synced(new("GPU-a", 1, "RTX 3080", -200, 1000), new("GPU-b", 2, "RTX 3080", -200, 1000));
        var line = "[2026-12-13 10:00:01] GPU 1: illegal memory access was encountered";
        Assert.Equal(1, SmartOcAttribution.StoppedGpuIndex(line));
        int? Bus(int index) => index + 1;

        var steps = new List<(int Core, int Lock, bool GaveUp)>();
        for (int i = 0; i <= SmartOcPolicy.MaxTries; i++)
        {
            var outcome = SmartOcPolicy.OnFault(state, [1, 2], Stopped(1), Bus, DateTime.UtcNow, "hang", recordMachine: true);
            Assert.False(outcome.MachineLevel || outcome.StopAll);
            var step = Assert.Single(outcome.Steps);
            Assert.Equal(2, step.Bus);
            steps.Add((step.CoreMHz, step.CoreLockMHz, step.GaveUp));
        }
        Assert.Equal([(100, 1500, false), (100, 1450, false), (50, 1450, false), (0, 0, true)], steps);
        Assert.Equal((SmartOcStage.GaveUp, 0), (state.Cards[1].Stage, SmartOcPolicy.CoreLockNow(state.Cards[1])));
        Assert.Equal((SmartOcStage.Trying, 150), (state.Cards[0].Stage, state.Cards[0].CurrentMHz));
        Assert.Empty(state.MachineFaultsUtc);
        Assert.Empty(SmartOcPolicy.OnFault(state, [2], Stopped(1), Bus, DateTime.UtcNow, "again").Steps);
    }

    [Fact]
    public void UnblamedFaultsAreMachineLevelTheSecondLowersEveryCardAndTheThirdStops()
    {
        var state = Synced(new("GPU-a", 1, "RTX 3080", -200, 1000), new("GPU-b", 2, "RTX 3080", -200, 1000), new("GPU-c", 3, "RTX 4070", -200, 1000));
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        state.MachineFaultsUtc.Add(now - SmartOcPolicy.MachineFaultWindow);

        var first = SmartOcPolicy.OnFault(state, [1, 2], null, _ => null, now, "driver reset", recordMachine: true);
        Assert.Equal((true, false, false), (first.MachineLevel, first.SafeMode, first.StopAll));
        Assert.Equal([1, 2], first.Steps.Select(s => s.Bus));
        Assert.Equal([now], state.MachineFaultsUtc);

        var second = SmartOcPolicy.OnFault(state, [1, 2], new OcHealthSignals(), _ => null, now.AddMinutes(5), "driver reset", recordMachine: true);
        Assert.True(second.MachineLevel && second.SafeMode);
        Assert.Equal([1, 2, 3], second.Steps.Select(s => s.Bus));

        var third = SmartOcPolicy.OnFault(state, [3], null, _ => null, now.AddMinutes(10), "driver reset", recordMachine: true);
        Assert.True(third.StopAll);
        Assert.Empty(third.Steps);
    }

    [Fact]
    public void SuspectsLastSixtySecondsAfterTheyWereLastSeen()
    {
        var suspects = new Dictionary<string, DateTime>();
        var t = DateTime.UnixEpoch.AddMinutes(10);
        Assert.Equal(["0", "1"], SmartOcAttribution.UpdateSuspects(suspects, ["1", "0"], t));
        Assert.Equal(["0", "1"], SmartOcAttribution.UpdateSuspects(suspects, ["1"], t.AddSeconds(60)));
        Assert.Equal(["1"], SmartOcAttribution.UpdateSuspects(suspects, [], t.AddSeconds(61)));

        var health = new OcHealthSignals { SuspectSlots = ["1"], MismatchBuses = [9], MissingBuses = [7] };
        Assert.Equal([4, 9], SmartOcAttribution.CardBuses(health, i => i + 3, false));
        Assert.Equal([4, 7, 9], SmartOcAttribution.CardBuses(health, i => i + 3, true));
        Assert.Null(SmartOcAttribution.StoppedGpuIndex("GPU 2: mining stopped by user"));
        Assert.Null(SmartOcAttribution.StoppedGpuIndex("RTX 3080 stopped"));
    }
}

public class FleetSessionTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("fleet-session-").FullName;
    string Root => Path.Combine(_dir, "install");
    string Cache => Path.Combine(_dir, "cache");
    public void Dispose() => Directory.Delete(_dir, true);

    T InCache<T>(Func<T> f) => FleetSession.InCacheDirectory(Cache, f);

    static FleetSessionData Session(string token, bool deviceScoped = false) =>
        new() { Username = "Alice", Token = token, DeviceUuid = "dev-1", AccountId = "acct-1", AccountControl = true, DeviceScoped = deviceScoped };

    [Fact]
    public void ALoginSavesTheSessionAndThePortableCopyAndLoadsThemBack()
    {
        FleetSession.AccountSaveCopies copies = default;
        Assert.True(InCache(() => FleetSession.SaveAccountLogin(Root, Session("bearer-1"), "portable-1", out copies)));
        Assert.Equal(new FleetSession.AccountSaveCopies(true, true, false, false), copies);

        var loaded = InCache(() => FleetSession.Load(Root, allowEnvForRead: true));
        Assert.Equal(("Alice", "bearer-1", "dev-1", "acct-1"), (loaded!.Username, loaded.Token, loaded.DeviceUuid, loaded.AccountId));
        var portable = InCache(() => FleetSession.ReadPortableAccount(Root, "alice"));
        Assert.Equal("portable-1", portable!.Token);
        Assert.Equal(FleetSession.AccountSourceHash("portable-1"), portable.PortableSourceHash);
        Assert.Null(InCache(() => FleetSession.ReadPortableAccount(Root, "bob")));
        Assert.Null(InCache(() => FleetSession.ReadPortableAccount(Root, "Alice", FleetSession.AccountSourceHash("other"))));

        Assert.True(InCache(() => FleetSession.Save(Root, Session("device-bearer", deviceScoped: true))));
        Assert.Equal("device-bearer", InCache(() => FleetSession.Load(Root))!.Token);
        Assert.Equal("bearer-1", InCache(() => FleetSession.Load(Root, includeDeviceScoped: false))!.Token);
    }

    [Fact]
    public void SignOutLeavesNothingToLoadUntilTheNextLogin()
    {
        InCache(() => FleetSession.SaveAccountLogin(Root, Session("bearer-1"), "portable-1"));
        File.Delete(InCache(FleetSession.AppDataPath));
        Assert.Equal("portable-1", InCache(() => FleetSession.Load(Root))!.Token);

        Assert.True(InCache(FleetSession.EndLocalSession));
        Assert.Null(InCache(() => FleetSession.Load(Root)));
        Assert.Null(InCache(() => FleetSession.ReadPortableAccount(Root, "Alice")));
        Assert.True(File.Exists(InCache(FleetSession.AppDataPath) + ".portable-blocked"));

        InCache(() => FleetSession.SaveAccountLogin(Root, Session("bearer-2"), "portable-2"));
        Assert.Equal("portable-2", InCache(() => FleetSession.ReadPortableAccount(Root, "Alice"))!.Token);
    }

    [Fact]
    public void ARejectedPortableCopyAndTheSessionItGaveAreDropped()
    {
        InCache(() => FleetSession.SaveAccountLogin(Root, Session("bearer-1"), "portable-1"));
        var hash = FleetSession.AccountSourceHash("portable-1");
        var resumed = Session("bearer-2");
        resumed.PortableSourceHash = hash;
        Assert.True(InCache(() => FleetSession.SaveResumedAccount(resumed)));

        InCache(() => { FleetSession.RejectAccountCache(hash); return 0; });
        Assert.Null(InCache(() => FleetSession.Load(Root)));
        Assert.Null(InCache(() => FleetSession.ReadPortableAccount(Root, "Alice")));
    }
}
