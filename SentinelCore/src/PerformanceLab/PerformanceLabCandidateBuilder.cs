/*
 * Builds a no-op baseline tuning candidate from a provider descriptor, keeping only readings whose
 * reported value is bit-for-bit equal to the control's current software value inside a finite
 * minimum/maximum range. Each accepted reading fills a CPU, GPU or power section, and sections
 * with no accepted reading stay null. If the identity is missing or no reading survives, the build
 * returns a failure result with a reason instead of throwing. A successful result carries a fresh
 * GUID, the vendor and device id, and a creation time coerced to UTC.
 */
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

/// <summary>
/// Construit uniquement une baseline exploitée depuis un provider standard,
/// toujours associée à son identité matérielle exacte.
/// </summary>
public static class PerformanceLabCandidateBuilder
{
    /// <summary>
    /// Source tag stamped on every baseline candidate this builder returns.
    /// </summary>
    public const string BaselineSource = "provider-exact-current-baseline";

    public static PerformanceLabCandidateBuildResult BuildBaseline(
        GameBoostTuningProviderDescriptor descriptor,
        DateTime createdAtUtc)
    {
        // Only a null descriptor throws; every other rejection is reported through a failure
        // result.
        ArgumentNullException.ThrowIfNull(descriptor);

        if (!descriptor.IsInitialized
            || string.IsNullOrWhiteSpace(descriptor.DeviceId)
            || string.IsNullOrWhiteSpace(descriptor.DeviceName))
        {
            return Failure("Descriptor provider non initialise ou sans identite materielle.");
        }

        // Each reading stays null unless ExactCurrent accepts it: a readable value of 150 with
        // control software value 150 in range 0..300 gives 150, while 150 against software value
        // 149.9 gives null.
        var coreClock = ExactCurrent(descriptor.ReadCapabilities.CoreClock);
        var memoryClock = ExactCurrent(descriptor.ReadCapabilities.MemoryClock);
        var power = ExactCurrent(descriptor.ReadCapabilities.PowerLimit);
        var packagePowerTracking = ExactCurrent(descriptor.ReadCapabilities.CpuPackagePowerTracking);
        var thermalDesignCurrent = ExactCurrent(descriptor.ReadCapabilities.CpuThermalDesignCurrent);
        var electricalDesignCurrent = ExactCurrent(descriptor.ReadCapabilities.CpuElectricalDesignCurrent);

        // The GPU section exists when at least one clock survived, and the other clock stays null
        // inside it.
        GpuTuningDefinition? gpu = coreClock.HasValue || memoryClock.HasValue
            ? new GpuTuningDefinition(coreClock, memoryClock)
            : null;

        PowerTuningDefinition? powerDefinition = power.HasValue
            ? new PowerTuningDefinition(power)
            : null;

        CpuTuningDefinition? cpu = packagePowerTracking.HasValue
            || thermalDesignCurrent.HasValue
            || electricalDesignCurrent.HasValue
            ? new CpuTuningDefinition
            {
                PackagePowerTrackingWatts = packagePowerTracking,
                ThermalDesignCurrentAmps = thermalDesignCurrent,
                ElectricalDesignCurrentAmps = electricalDesignCurrent,
            }
            : null;

        // The fan argument is null, and CPU frequency/voltage and GPU voltage offsets are never
        // set, so a baseline only carries current clocks, power and CPU current limits.
        var tuning = new SentinelValidatedTuning(cpu, gpu, powerDefinition, null);
        // Reached when all six readings were rejected, which leaves every section null.
        if (!HasExplicitValue(tuning))
        {
            return Failure("Aucun controle exact-current exploitable pour la baseline.");
        }

        var normalizedCreatedAt = NormalizeUtc(createdAtUtc);
        return new PerformanceLabCandidateBuildResult(
            true,
            new PerformanceLabCandidateDefinition(
                Guid.NewGuid().ToString("N"),
                normalizedCreatedAt,
                BaselineSource,
                descriptor.Vendor,
                descriptor.DeviceId,
                tuning,
                IsNoOpBaseline: true),
            "Candidat baseline construit uniquement depuis les valeurs exactes courantes.");
    }

    /// <summary>
    /// True when any tuning field has a value or the fan strategy id is non-blank; it checks fields
    /// this builder never fills, so it also applies to tunings built elsewhere.
    /// </summary>
    internal static bool HasExplicitValue(SentinelValidatedTuning tuning) =>
        tuning.Cpu?.FrequencyOffsetMhz.HasValue == true
        || tuning.Cpu?.VoltageOffsetMillivolts.HasValue == true
        || tuning.Cpu?.PackagePowerTrackingWatts.HasValue == true
        || tuning.Cpu?.ThermalDesignCurrentAmps.HasValue == true
        || tuning.Cpu?.ElectricalDesignCurrentAmps.HasValue == true
        || tuning.Gpu?.CoreClockOffsetMhz.HasValue == true
        || tuning.Gpu?.MemoryClockOffsetMhz.HasValue == true
        || tuning.Gpu?.VoltageOffsetMillivolts.HasValue == true
        || tuning.Power?.PowerLimitPercent.HasValue == true
        || !string.IsNullOrWhiteSpace(tuning.Fans?.ValidatedStrategyId);

    /// <summary>
    /// A null section compares equal to a section whose fields are all null, and fan strategy ids
    /// compare case-sensitively with two nulls counting as equal.
    /// </summary>
    internal static bool SameTuning(SentinelValidatedTuning left, SentinelValidatedTuning right) =>
        Same(left.Cpu?.FrequencyOffsetMhz, right.Cpu?.FrequencyOffsetMhz)
        && Same(left.Cpu?.VoltageOffsetMillivolts, right.Cpu?.VoltageOffsetMillivolts)
        && Same(left.Cpu?.PackagePowerTrackingWatts, right.Cpu?.PackagePowerTrackingWatts)
        && Same(left.Cpu?.ThermalDesignCurrentAmps, right.Cpu?.ThermalDesignCurrentAmps)
        && Same(left.Cpu?.ElectricalDesignCurrentAmps, right.Cpu?.ElectricalDesignCurrentAmps)
        && Same(left.Gpu?.CoreClockOffsetMhz, right.Gpu?.CoreClockOffsetMhz)
        && Same(left.Gpu?.MemoryClockOffsetMhz, right.Gpu?.MemoryClockOffsetMhz)
        && Same(left.Gpu?.VoltageOffsetMillivolts, right.Gpu?.VoltageOffsetMillivolts)
        && Same(left.Power?.PowerLimitPercent, right.Power?.PowerLimitPercent)
        && string.Equals(left.Fans?.ValidatedStrategyId, right.Fans?.ValidatedStrategyId, StringComparison.Ordinal);

    private static double? ExactCurrent(GameBoostReadCapability capability)
    {
        // Rejects unreadable or incomplete capabilities, non-finite numbers, an inverted range, a
        // software value outside its range, and a reported value that differs from the software
        // value.
        if (capability.Status != GameBoostReadCapabilityStatus.Readable
            || capability.Value is not { } value
            || capability.ControlState is not { } control
            || !double.IsFinite(value)
            || !double.IsFinite(control.SoftwareValue)
            || !double.IsFinite(control.MinimumSoftwareValue)
            || !double.IsFinite(control.MaximumSoftwareValue)
            || control.MinimumSoftwareValue > control.MaximumSoftwareValue
            || control.SoftwareValue < control.MinimumSoftwareValue
            || control.SoftwareValue > control.MaximumSoftwareValue
            || !Same(value, control.SoftwareValue))
        {
            return null;
        }

        return control.SoftwareValue;
    }

    /// <summary>
    /// Two nulls are equal and null against a value is not; values compare by bit pattern, so
    /// identical NaNs match while 0.0 and -0.0 do not.
    /// </summary>
    private static bool Same(double? left, double? right)
    {
        if (!left.HasValue || !right.HasValue)
        {
            return left.HasValue == right.HasValue;
        }

        return BitConverter.DoubleToInt64Bits(left.Value)
            == BitConverter.DoubleToInt64Bits(right.Value);
    }

    /// <summary>
    /// Local times are converted, while Unspecified times are relabelled as UTC with the clock
    /// value left unchanged.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    private static PerformanceLabCandidateBuildResult Failure(string reason) =>
        new(false, null, reason);
}
