/*
 * Holds one PerformanceCapabilityAvailability value for each feature: creating each profile, CPU,
 * GPU, fan and power tuning, and measuring thermals, power and performance.
 */
namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// As a record, two instances compare equal only when every availability value matches.
/// </summary>
public sealed record HardwarePerformanceCapabilities(
    PerformanceCapabilityAvailability CanCreateSilentProfile,
    PerformanceCapabilityAvailability CanCreateBalancedProfile,
    PerformanceCapabilityAvailability CanCreatePerformanceProfile,
    PerformanceCapabilityAvailability CanCreateGameBoostProfile,
    PerformanceCapabilityAvailability CanUseCpuTuning,
    PerformanceCapabilityAvailability CanUseGpuTuning,
    PerformanceCapabilityAvailability CanUseFanControl,
    PerformanceCapabilityAvailability CanUsePowerTuning,
    PerformanceCapabilityAvailability CanMeasureThermals,
    PerformanceCapabilityAvailability CanMeasurePower,
    PerformanceCapabilityAvailability CanValidatePerformance);
