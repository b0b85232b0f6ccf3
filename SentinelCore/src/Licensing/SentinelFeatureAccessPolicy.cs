/*
 * Maps each feature to the plan it needs. The five listed features need Pro and every other
 * feature is Free. CanUse returns true for a Free feature without consulting the license service,
 * and otherwise defers to the service's HasProAccess at the given time.
 */
namespace Sentinel.Core.Licensing;

public static class SentinelFeatureAccessPolicy
{
    public static SentinelPlan RequiredPlan(SentinelFeature feature) => feature switch
    {
        SentinelFeature.GameBoostCpu => SentinelPlan.Pro,
        SentinelFeature.GameBoostGpu => SentinelPlan.Pro,
        SentinelFeature.FanControl => SentinelPlan.Pro,
        SentinelFeature.FanProfiles => SentinelPlan.Pro,
        SentinelFeature.StreamDeckIntegration => SentinelPlan.Pro,
        _ => SentinelPlan.Free
    };

    public static bool RequiresPro(SentinelFeature feature) =>
        RequiredPlan(feature) == SentinelPlan.Pro;

    public static bool CanUse(
        SentinelFeature feature,
        SentinelLicenseService licenseService,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(licenseService);
        return !RequiresPro(feature) || licenseService.HasProAccess(nowUtc);
    }
}
