/*
 * Builds five profile templates (Silent, Balanced, Performance, GameBoost and Custom) from a
 * hardware capability snapshot and a hardware fingerprint. GenerateProfiles fixes one UTC
 * timestamp and derives one shared capabilities record, then passes both with the snapshot to a
 * builder per profile type. Each builder picks a status from the snapshot and collects reason
 * codes that explain it. All builders finish in Profile, which stamps a new id, both fingerprint
 * hashes, the schema version and an uncalibrated tuning definition.
 */
using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.Profiles;

/// <summary>
/// Generates deterministic profile templates from the latest checkup and hardware fingerprint.
/// Every automatic profile starts with no confirmed constant tuning and remains provisional.
/// </summary>
public sealed class SentinelProfileGenerator
{
    /// <summary>
    /// Stamped into every generated profile, so changing it changes the version recorded by all
    /// five templates.
    /// </summary>
    public const int ProfileSchemaVersion = 1;

    /// <summary>
    /// Passing nowUtc fixes the created and updated times, but ids still come from Guid.NewGuid, so
    /// repeated calls yield different ids for otherwise identical profiles.
    /// </summary>
    public SentinelProfileGenerationResult GenerateProfiles(
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        DateTime? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(fingerprint);

        // ToUniversalTime leaves a Utc value unchanged and shifts a Local or Unspecified value by
        // the machine's offset, so callers should pass a Utc-kind value to avoid a shift.
        var now = (nowUtc ?? DateTime.UtcNow).ToUniversalTime();
        // Computed once, so all five profiles share the same capabilities instance.
        var capabilities = CreateCapabilities(hardware);

        // The profile order is fixed, and the second argument is always an empty string array.
        return new SentinelProfileGenerationResult(
        [
            CreateSilent(hardware, fingerprint, capabilities, now),
            CreateBalanced(hardware, fingerprint, capabilities, now),
            CreatePerformance(hardware, fingerprint, capabilities, now),
            CreateGameBoost(hardware, fingerprint, capabilities, now),
            CreateCustom(fingerprint, capabilities, now)
        ],
        Array.Empty<string>());
    }

    private static SentinelPerformanceProfile CreateSilent(
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        SentinelProfileCapabilities capabilities,
        DateTime now)
    {
        // Power may be null; then the comparison is false and only confirmed fan control can
        // qualify. Cooling is dereferenced without a null check.
        var canReducePowerOrNoise = hardware.Power?.PowerManagementCapability == CapabilitySupport.Supported ||
                                    hardware.Cooling.CanControlFans == CapabilitySupport.Supported;
        // Any availability other than Unavailable passes this test, including values that still
        // need validation. For example, an Available silent capability with null power and Unknown
        // fan control still gives Unavailable, because no reduction mechanism is confirmed.
        var valid = hardware.PerformanceCapabilities.CanCreateSilentProfile != PerformanceCapabilityAvailability.Unavailable && canReducePowerOrNoise;
        var status = valid ? SentinelProfileStatus.Ready : SentinelProfileStatus.Unavailable;
        var reasons = new List<SentinelProfileReason>();
        if (hardware.Power?.PowerManagementCapability == CapabilitySupport.Supported)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.SafePowerManagementAvailable, "Safe operating-system power management is available."));
        }

        // Added even when the profile is Ready through power management, so a Ready profile can
        // still carry this reason.
        if (hardware.Cooling.CanControlFans != CapabilitySupport.Supported)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.FanControlNotConfirmed, "Fan control capability is not confirmed."));
        }

        if (!valid)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.InsufficientCapabilities, "No confirmed safe noise or power reduction mechanism is available."));
        }

        // Silent demands no monitoring or validation, whatever its status.
        return Profile(
            "Silent",
            SentinelProfileType.Silent,
            status,
            fingerprint,
            capabilities,
            new SentinelProfileRequirements(false, false, false, false),
            reasons,
            now);
    }

    private static SentinelPerformanceProfile CreateBalanced(
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        SentinelProfileCapabilities capabilities,
        DateTime now)
    {
        // Unlike Silent, fan control cannot stand in for power management here, so a machine with
        // fans but null or unconfirmed power gets an Unavailable Balanced profile.
        var valid = hardware.PerformanceCapabilities.CanCreateBalancedProfile != PerformanceCapabilityAvailability.Unavailable &&
                    hardware.Power?.PowerManagementCapability == CapabilitySupport.Supported;
        var status = valid ? SentinelProfileStatus.Ready : SentinelProfileStatus.Unavailable;
        // Balanced always carries exactly one reason, chosen by validity alone.
        var reason = valid
            ? Reason(SentinelProfileReasonCode.SafeBaselineAvailable, "Safe balanced baseline is available.")
            : Reason(SentinelProfileReasonCode.InsufficientCapabilities, "Safe power management or baseline capabilities are unavailable.");

        return Profile("Balanced", SentinelProfileType.Balanced, status, fingerprint, capabilities, new SentinelProfileRequirements(false, false, false, false), [reason], now);
    }

    private static SentinelPerformanceProfile CreatePerformance(
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        SentinelProfileCapabilities capabilities,
        DateTime now)
    {
        var availability = hardware.PerformanceCapabilities.CanCreatePerformanceProfile;
        // Available and Validated both map to Ready, and every other value, including any unlisted
        // enum member, falls to Unavailable.
        var status = availability switch
        {
            PerformanceCapabilityAvailability.Available => SentinelProfileStatus.Ready,
            PerformanceCapabilityAvailability.Validated => SentinelProfileStatus.Ready,
            PerformanceCapabilityAvailability.RequiresValidation => SentinelProfileStatus.RequiresValidation,
            _ => SentinelProfileStatus.Unavailable
        };
        // This one flag drives thermal monitoring, stability validation and hardware validation
        // together, while power monitoring stays false.
        var requiresValidation = status == SentinelProfileStatus.RequiresValidation;
        // The checks run in order: validation first, then Unavailable, and otherwise the Ready
        // message.
        var reason = requiresValidation
            ? Reason(SentinelProfileReasonCode.StabilityValidationRequired, "Performance capability requires stability validation.")
            : status == SentinelProfileStatus.Unavailable
                ? Reason(SentinelProfileReasonCode.InsufficientCapabilities, "Performance capabilities are insufficient.")
                : Reason(SentinelProfileReasonCode.SafeBaselineAvailable, "Confirmed safe performance mechanisms are available.");

        return Profile(
            "Performance",
            SentinelProfileType.Performance,
            status,
            fingerprint,
            capabilities,
            new SentinelProfileRequirements(requiresValidation, false, requiresValidation, requiresValidation),
            [reason],
            now);
    }

    private static SentinelPerformanceProfile CreateGameBoost(
        HardwareCapabilitySnapshot hardware,
        HardwareFingerprint fingerprint,
        SentinelProfileCapabilities capabilities,
        DateTime now)
    {
        // Supported here only means the snapshot's thermal measurement was not Unavailable, as
        // collapsed by CreateCapabilities.
        var hasThermalPrerequisite = capabilities.ThermalTelemetry == CapabilitySupport.Supported;
        // Unknown tuning counts as a prerequisite because only Unsupported is rejected, yet fans
        // must be Supported. For example, Unknown CPU tuning with supported thermals meets the
        // prerequisites even if GPU, power and fans are unsupported.
        var hasTuningOrFanPrerequisite =
            capabilities.CanTuneCpu != CapabilitySupport.Unsupported ||
            capabilities.CanTuneGpu != CapabilitySupport.Unsupported ||
            capabilities.CanTunePower != CapabilitySupport.Unsupported ||
            capabilities.CanControlFans == CapabilitySupport.Supported;
        var prerequisitesMet = hasThermalPrerequisite && hasTuningOrFanPrerequisite;
        var availableCapability = hardware.PerformanceCapabilities.CanCreateGameBoostProfile;
        // GameBoost never reaches Ready; its best status is RequiresValidation.
        var status = availableCapability != PerformanceCapabilityAvailability.Unavailable &&
                     prerequisitesMet
            ? SentinelProfileStatus.RequiresValidation
            : SentinelProfileStatus.Unavailable;
        var reasons = new List<SentinelProfileReason>();

        if (!hasThermalPrerequisite)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.ThermalTelemetryUnavailable, "Thermal telemetry is required for GameBoost validation."));
        }

        // Each of these checks fires for Unknown as well as Unsupported, so a RequiresValidation
        // GameBoost profile can still list several not-confirmed reasons.
        if (capabilities.CanTuneGpu != CapabilitySupport.Supported)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.GpuTuningNotConfirmed, "GPU tuning capability is not confirmed."));
        }

        if (capabilities.CanTuneCpu != CapabilitySupport.Supported)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.CpuTuningNotConfirmed, "CPU tuning capability is not confirmed."));
        }

        if (capabilities.CanTunePower != CapabilitySupport.Supported)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.PowerTuningNotConfirmed, "Power tuning capability is not confirmed."));
        }

        if (capabilities.CanControlFans != CapabilitySupport.Supported)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.FanControlNotConfirmed, "Fan control capability is not confirmed."));
        }

        // Exactly one status reason is always appended last, after the capability reasons.
        if (status == SentinelProfileStatus.RequiresValidation)
        {
            reasons.Add(Reason(SentinelProfileReasonCode.StabilityValidationRequired, "Stability validation is required before GameBoost can be activated."));
        }
        else
        {
            reasons.Add(Reason(SentinelProfileReasonCode.InsufficientCapabilities, "GameBoost prerequisites are unavailable."));
        }

        // The requirements are the same for every status, so even an Unavailable GameBoost reports
        // thermal, stability and hardware validation needs.
        return Profile(
            "GameBoost",
            SentinelProfileType.GameBoost,
            status,
            fingerprint,
            capabilities,
            new SentinelProfileRequirements(true, false, true, true),
            reasons,
            now);
    }

    /// <summary>
    /// Ignores the hardware snapshot entirely, so Custom is Ready on every machine and defines no
    /// tuning.
    /// </summary>
    private static SentinelPerformanceProfile CreateCustom(
        HardwareFingerprint fingerprint,
        SentinelProfileCapabilities capabilities,
        DateTime now)
    {
        return Profile(
            "Custom",
            SentinelProfileType.Custom,
            SentinelProfileStatus.Ready,
            fingerprint,
            capabilities,
            new SentinelProfileRequirements(false, false, false, false),
            [Reason(SentinelProfileReasonCode.UserTemplate, "Empty user template; no automatic tuning is defined.")],
            now);
    }

    /// <summary>
    /// The arguments are positional and must follow the record's order: GPU, CPU, power, fans,
    /// thermal telemetry, power telemetry, then GPU count.
    /// </summary>
    private static SentinelProfileCapabilities CreateCapabilities(HardwareCapabilitySnapshot hardware)
    {
        return new SentinelProfileCapabilities(
            Map(hardware.PerformanceCapabilities.CanUseGpuTuning),
            Map(hardware.PerformanceCapabilities.CanUseCpuTuning),
            Map(hardware.PerformanceCapabilities.CanUsePowerTuning),
            hardware.Cooling.CanControlFans,
            hardware.PerformanceCapabilities.CanMeasureThermals == PerformanceCapabilityAvailability.Unavailable
                ? CapabilitySupport.Unsupported
                : CapabilitySupport.Supported,
            hardware.PerformanceCapabilities.CanMeasurePower == PerformanceCapabilityAvailability.Unavailable
                ? CapabilitySupport.Unsupported
                : CapabilitySupport.Supported,
            hardware.Gpus.Count);
    }

    /// <summary>
    /// Only Unavailable becomes Unsupported and only Available or Validated become Supported, so
    /// RequiresValidation and any other value become Unknown.
    /// </summary>
    private static CapabilitySupport Map(PerformanceCapabilityAvailability availability) =>
        availability switch
        {
            PerformanceCapabilityAvailability.Unavailable => CapabilitySupport.Unsupported,
            PerformanceCapabilityAvailability.Available or PerformanceCapabilityAvailability.Validated => CapabilitySupport.Supported,
            _ => CapabilitySupport.Unknown
        };

    private static SentinelPerformanceProfile Profile(
        string name,
        SentinelProfileType type,
        SentinelProfileStatus status,
        HardwareFingerprint fingerprint,
        SentinelProfileCapabilities capabilities,
        SentinelProfileRequirements requirements,
        IReadOnlyList<SentinelProfileReason> reasons,
        DateTime now)
    {
        // The "N" format gives 32 hex digits without hyphens. The created and updated times are
        // both the shared timestamp, and the tuning is always NotCalibrated with no definition,
        // which keeps every generated profile provisional.
        return new SentinelPerformanceProfile(
            Guid.NewGuid().ToString("N"),
            name,
            type,
            status,
            now,
            now,
            fingerprint.CriticalSha256,
            fingerprint.CapabilitySha256,
            ProfileSchemaVersion,
            capabilities,
            requirements,
            reasons,
            null,
            new SentinelProfileTuningDefinition(SentinelTuningStatus.NotCalibrated, null));
    }

    private static SentinelProfileReason Reason(SentinelProfileReasonCode code, string message)
        => new(code, message);
}

public sealed record SentinelProfileReason(
    SentinelProfileReasonCode Code,
    string Message);

/// <summary>
/// Positional record, so call sites such as CreateCapabilities depend on this member order.
/// GameBoost reads the four capability members and thermal telemetry.
/// </summary>
public sealed record SentinelProfileCapabilities(
    CapabilitySupport CanTuneGpu,
    CapabilitySupport CanTuneCpu,
    CapabilitySupport CanTunePower,
    CapabilitySupport CanControlFans,
    CapabilitySupport ThermalTelemetry,
    CapabilitySupport PowerTelemetry,
    int GpuCount);

/// <summary>
/// GameBoost sets the first, third and fourth flags; Performance sets the same three only when
/// validation is required.
/// </summary>
public sealed record SentinelProfileRequirements(
    bool RequiresThermalMonitoring,
    bool RequiresPowerMonitoring,
    bool RequiresStabilityValidation,
    bool RequiresHardwareValidation);
