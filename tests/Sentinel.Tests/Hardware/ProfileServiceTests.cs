using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Tests.Hardware;

public sealed class ProfileServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sentinel-profiles-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static readonly SentinelValidatedTuning Tuning = new(
        new CpuTuningDefinition(null, -20), new GpuTuningDefinition(100, null, null), new PowerTuningDefinition(null), new FanTuningDefinition(""));

    [Fact]
    public async Task Profiles_are_saved_the_GameBoost_one_promoted_then_demoted_by_a_BIOS_change_and_regenerated()
    {
        var machine = new TestMachine();
        using var scanner = new HardwareCapabilityScanner(machine, machine, machine);
        HardwareCapabilitySnapshot hardware = (await scanner.ScanAsync(null, default)).Snapshot;
        HardwareIdentitySnapshot identity = HardwareFingerprintBuilder.CreateIdentity(hardware);
        HardwareFingerprint fingerprint = HardwareFingerprintBuilder.Compute(identity);
        var service = new SentinelProfileService(store: new SentinelProfileStore(Path.Combine(_dir, "profiles.json")));

        SentinelProfileOperationResult generated = service.GenerateInitialProfiles(hardware, fingerprint);
        Assert.True(generated.SaveResult.Success, generated.SaveResult.Error);
        SentinelPerformanceProfile boost = generated.Profiles.Single(profile => profile.Type == SentinelProfileType.GameBoost);
        Assert.Equal(SentinelProfileStatus.RequiresValidation, boost.Status);

        Assert.False(service.PromoteValidatedGameBoostTuning(boost.Id, fingerprint.CriticalSha256, "other", Tuning).SaveResult.Success);
        Assert.True(service.PromoteValidatedGameBoostTuning(boost.Id, fingerprint.CriticalSha256, fingerprint.CapabilitySha256, Tuning).SaveResult.Success);
        Assert.Equal(boost.Id, service.GetValidatedGameBoostProfile()?.Id);

        HardwareChangeResult bios = HardwareIdentityComparer.Compare(identity,
            identity with { Motherboard = identity.Motherboard with { BiosVersion = "F12" } });
        Assert.Equal(["BIOS"], bios.ChangedComponents);
        SentinelPerformanceProfile demoted = service.ValidateExistingProfilesAgainstHardware(bios).Profiles.Single(profile => profile.Id == boost.Id);
        Assert.Equal(SentinelProfileStatus.RequiresValidation, demoted.Status);
        Assert.Null(demoted.TuningDefinition!.ValidatedTuning);
        Assert.Null(service.GetValidatedGameBoostProfile());

        SentinelProfileOperationResult regenerated = service.RegenerateProfiles(hardware, fingerprint);
        Assert.True(regenerated.SaveResult.Success);
        Assert.Equal(10, service.LoadProfiles().Profiles.Count);
        Assert.Equal(5, regenerated.Profiles.Count(profile => profile.InvalidationReason == "regenerated"));
    }

    [Fact]
    public void The_store_refuses_a_validated_profile_without_validated_tuning_and_keeps_the_file()
    {
        var store = new SentinelProfileStore(Path.Combine(_dir, "profiles.json"));
        var profile = new SentinelPerformanceProfile("p1", "GameBoost", SentinelProfileType.GameBoost, SentinelProfileStatus.Validated,
            DateTime.UtcNow, DateTime.UtcNow, "hw", "cap", SentinelProfileStore.CurrentSchemaVersion,
            new SentinelProfileCapabilities(CapabilitySupport.Unknown, CapabilitySupport.Unknown, CapabilitySupport.Unknown,
                CapabilitySupport.Unknown, CapabilitySupport.Supported, CapabilitySupport.Unsupported, 1),
            new SentinelProfileRequirements(true, false, true, true), [], null,
            new SentinelProfileTuningDefinition(SentinelTuningStatus.NotCalibrated));

        Assert.False(store.Save([profile]).Success);
        Assert.True(store.Save([profile with { Status = SentinelProfileStatus.RequiresValidation }]).Success);
        Assert.Equal(SentinelProfileStoreStatus.Valid, store.Load().Status);
    }
}
