using System.Text.Json;
using LanviTia;

namespace LanviTia.Core.Tests;

public class GpuAndSettingsTests
{
    const string Uuid1 = "GPU-11111111-1111-1111-1111-111111111111";
    const string Uuid2 = "GPU-22222222-2222-2222-2222-222222222222";

    [Theory]
    [InlineData("0000:01:00.0", 1)]
    [InlineData("00000000:2B:00.0", 43)]
    [InlineData("0A:00.1", 10)]
    [InlineData("", -1)]
    [InlineData("0000:01:00", -1)]
    [InlineData("0000:1G:00.0", -1)]
    [InlineData("0000:100:00.0", -1)]
    public void BusComesFromThePciIdOrIsMinusOne(string pciId, int bus) =>
        Assert.Equal(bus, OcHelperClient.BusFromPciId(pciId));

    [Fact]
    public void HelperOutcomeReadsTheLastResultLine()
    {
        var ok = OcHelperClient.ParseOutcome("probing adapters\n" +
            "{\"ok\":true,\"gpus\":[{\"pciId\":\"0000:01:00.0\",\"oc\":{\"core\":{\"found\":true,\"curMHz\":150}}}]," +
            "\"set\":{\"plan\":{\"setCore\":true,\"coreMHz\":150},\"after\":{\"core\":{\"found\":true,\"curMHz\":150}}}}\n", 0);
        Assert.True(ok.Ok);
        var gpu = Assert.Single(ok.Data!.Gpus);
        Assert.Equal(150, OcOffsetOwnership.CoreReadback(gpu));
        Assert.Null(OcOffsetOwnership.MemoryReadback(gpu));
        Assert.True(gpu.BusKnown && gpu.BusId == 1);
        Assert.Equal(150, ok.Data.Set!.After!.Core.CurMHz);

        var refused = OcHelperClient.ParseOutcome("{\"ok\":false,\"error\":\"nvapi_denied\",\"unsupported\":true}", 2);
        Assert.Equal((false, "nvapi_denied", true), (refused.Ok, refused.Error, refused.Unsupported));
        Assert.Equal("oc_helper_no_result", OcHelperClient.ParseOutcome("crashed", 0).Error);
        Assert.Equal("oc_helper_exit_3", OcHelperClient.ParseOutcome("{\"ok\":true}", 3).Error);
    }

    [Fact]
    public void APhysicalCardResolvesOnlyWhenItsIdentityIsUnique()
    {
        var cards = new List<LocalGpu> { new(Uuid1, 1, "RTX 3070", ""), new(Uuid2, 2, "RTX 3080", "") };
        var byUuid = new GpuOcSetting { Bus = 9, Uuid = Uuid2.ToLowerInvariant() };
        var legacy = new GpuOcSetting { Bus = 1 };

        Assert.Equal(2, OcOffsetOwnership.ResolvePhysicalCard(byUuid, cards, false)!.Bus);
        Assert.Null(OcOffsetOwnership.ResolvePhysicalCard(legacy, cards, false));
        Assert.Equal(Uuid1, OcOffsetOwnership.ResolvePhysicalCard(legacy, cards, true)!.Uuid);
        cards.Add(new(Uuid2, 3, "RTX 3080", ""));
        Assert.Null(OcOffsetOwnership.ResolvePhysicalCard(byUuid, cards, false));
        Assert.False(OcOffsetOwnership.MatchesPhysicalCard(legacy, cards));
    }

    [Fact]
    public void RecoveryInventoryReadsCardsFromTheDriverQuery()
    {
        var inventory = GpuRecoveryInventory.Read((args, _) => new GpuService.CommandLine(0,
            $"{Uuid1}, 00000000:01:00.0, NVIDIA GeForce RTX 3070\n{Uuid2}, 00000000:2B:00.0, \"RTX 3080, Ti\"\n", ""));

        Assert.True(inventory.Complete);
        Assert.Equal([(1, "NVIDIA GeForce RTX 3070"), (43, "RTX 3080, Ti")], inventory.Cards.Select(c => (c.Bus, c.Name)));
        Assert.False(GpuRecoveryInventory.Read((_, _) => new GpuService.CommandLine(0, $"{Uuid1}, bad-bus, X\n", "")).Complete);
    }

    [Fact]
    public async Task PowerRestoreAppliesDefaultsOnTheCardsBusAndReportsAnUnconfirmedReadback()
    {
        GpuService.GpuRow Row(double curW) => new(0, "nvidia", "RTX 3070", true, 80, curW, 220, 100, 60, 50, 1800, 7000, "ok", true, "0000:05:00.0", 150, Uuid1);
        int? appliedBus = null;
        var faults = new List<string>();

        bool restored = await NetbarDefaultRestore.RestorePowerAsync([Row(180)], Uuid1,
            (row, bus) => { appliedBus = bus; return Task.FromResult(true); }, () => true,
            () => Task.FromResult<IEnumerable<GpuService.GpuRow>>([Row(220)]), faults.Add);
        Assert.True(restored);
        Assert.Equal(5, appliedBus);

        Assert.False(await NetbarDefaultRestore.RestorePowerAsync([Row(180)], Uuid1, (_, _) => Task.FromResult(true), () => true,
            () => Task.FromResult<IEnumerable<GpuService.GpuRow>>([Row(180)]), faults.Add));
        Assert.Equal(["power_default_not_confirmed"], faults);
    }

    [Fact]
    public void SettingsSaveAndLoadRoundTripTheOverclockState()
    {
        var dir = Directory.CreateTempSubdirectory("lanvitia-settings-");
        string primary = Path.Combine(dir.FullName, "primary.json"), portable = Path.Combine(dir.FullName, "portable.json");
        try
        {
            var s = Settings.Default();
            s.Wallet = "wallet-1";
            s.GpuOcKnownGood = [new() { Bus = 1, Uuid = Uuid1, CoreSet = true, CoreMHz = 120, MemLockSet = true, MemLockMHz = 5001 }];
            s.GpuOcTrial = OcTrialPolicy.Start([new() { Bus = 2, MemSet = true, MemMHz = 900 }], [], 2, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), "fleet");
            s.SmartOc = new() { Enabled = true, Cards = [new() { Bus = 2, Stage = SmartOcStage.Stable }] };
            s.GpuCoreLockPending = [new() { Bus = 1, Uuid = Uuid1, DeltaMHz = -50 }];

            Assert.True(SettingsPersistence.Persist(s, primary, portable));
            var loaded = SettingsAuthority.Load(primary, portable, "device-1");

            Assert.Equal("wallet-1", loaded.Wallet);
            Assert.True(loaded.GpuOcKnownGood.Single() is { Bus: 1, CoreMHz: 120, MemLockSet: true, MemLockMHz: 5001 });
            Assert.True(loaded.GpuOcTrial is { Origin: "fleet", GpuCountAtStart: 2 } t && t.Pending.Single().MemMHz == 900);
            Assert.Equal(SmartOcStage.Stable, loaded.SmartOc.Cards.Single().Stage);
            Assert.Equal(-50, loaded.GpuCoreLockPending.Single().DeltaMHz);
            Assert.Equal(loaded.TemplateAuthority!.Fingerprint, SettingsAuthority.Snapshot(portable).fingerprint);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void AStaleOverrideWithRecoveryStateWaitsForAVerifiedDevice()
    {
        var dir = Directory.CreateTempSubdirectory("lanvitia-settings-");
        string primary = Path.Combine(dir.FullName, "primary.json"), portable = Path.Combine(dir.FullName, "portable.json");
        try
        {
            File.WriteAllText(portable, JsonSerializer.Serialize(new Settings { Wallet = "shared" }));
            var local = new Settings { Wallet = "local", GpuOcAppliedBuses = [1],
                TemplateAuthority = new() { Override = true, Fingerprint = "stale", DeviceId = "device-1" } };
            File.WriteAllText(primary, JsonSerializer.Serialize(local));

            var noDevice = SettingsAuthority.Load(primary, portable);
            Assert.Equal("shared", noDevice.Wallet);
            Assert.True(noDevice.TemplateAuthority!.RecoveryIdentityPending);
            Assert.Null(SettingsRecoveryIdentity.ResolveAsync(() => Task.FromResult("device-1"), _ => noDevice, () => true).Result);

            var sameDevice = SettingsAuthority.Load(primary, portable, "device-1");
            Assert.Equal([1], sameDevice.GpuOcAppliedBuses);
            Assert.True(sameDevice.TemplateAuthority!.RecoveryMerged);
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void TuningRowMatchesByUuidThenByAnIdlessRowOnTheSameBus()
    {
        var rows = new List<GpuTuningSetting> { new() { Key = Uuid1, Bus = 4, Fan = "60" }, new() { Key = "", Bus = 2, Model = "RTX 3080", Fan = "70" } };
        Assert.Equal("60", LocalGpuBinding.MatchTuning(rows, new(Uuid1, 1, "RTX 3070", ""))!.Fan);
        Assert.Equal("70", LocalGpuBinding.MatchTuning(rows, new(Uuid2, 2, "rtx 3080", ""))!.Fan);
        Assert.Null(LocalGpuBinding.MatchTuning(rows, new(Uuid2, 2, "RTX 3090", "")));
    }

    sealed class FakeDriver(string powerUuid, LocalGpu fanCard) : IOcHardwareRecoveryDriver
    {
        public double CurW = 180;
        public Task<IReadOnlyList<GpuService.GpuRow>> ReadPowerAsync() => Task.FromResult<IReadOnlyList<GpuService.GpuRow>>(
            [new(0, "nvidia", "RTX 3070", true, 80, CurW, 220, 100, 60, 50, 1800, 7000, "ok", true, "0000:05:00.0", 150, powerUuid)]);
        public Task<IReadOnlyList<LocalGpu>> ReadFanCardsAsync() => Task.FromResult<IReadOnlyList<LocalGpu>>([fanCard]);
        public Task<(bool Ok, string? Detail)> RestorePowerAsync(GpuService.GpuRow card, Func<bool> current)
        {
            CurW = card.defW;
            return Task.FromResult<(bool, string?)>((true, null));
        }
        public bool RestoreFanAuto(int bus, Func<bool> current) => false;
    }

    [Fact]
    public async Task RecoveryRestoresOwedPowerAndReportsAFanThatWouldNotGoBackToAuto()
    {
        var power = new HardwareOwnershipTargets();
        var fans = new OwnedFanControls();
        var fanCard = new LocalGpu(Uuid2, 7, "RTX 3080", "");
        Assert.True(power.TryBeginWrite(Uuid1, 5, () => true));
        Assert.True(fans.ApplyManual([fanCard], null, 60, (_, _, claim) => claim(), () => true));
        var service = new OcHardwareRecoveryService(power, fans, new SemaphoreSlim(1, 1), new FakeDriver(Uuid1, fanCard));

        var result = await service.RestoreAsync(new OcRecoveryRequest(() => true, Settings.Default,
            () => Task.CompletedTask, () => Task.CompletedTask, () => false));

        Assert.True(result is { ClocksConfirmed: true, PowerConfirmed: true, FansConfirmed: false, Complete: false });
        Assert.Empty(power.SnapshotUuids()!);
        Assert.Contains(new OcRecoveryFault("fans", "fan_auto_recovery_failed", 7, "fan_auto_not_confirmed"), result.Faults);
        Assert.True(fans.HasTargets);
    }
}
