/*
 * Plans first-step tuning candidates for a device. For each of six fixed controls, a control
 * becomes a candidate only if it is readable, has provider bounds that match the observed value,
 * and has an explicit positive quantum. The candidate's target is exactly one quantum above the
 * current value, and it must stay within the provider maximum. PlanInitial drives the sequence,
 * and TryAddCandidate turns each capability into either a candidate or a rejection message.
 * TryReadQuantizedControl does the validation, and BuildSingleControlTuning wraps the target into
 * a tuning that sets only that one control. Both lists are shared across the six calls and
 * returned together, so a successful plan still explains why other controls were skipped.
 */
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Profiles;

namespace Sentinel.Core.PerformanceLab;

public static class PerformanceLabCandidatePlanner
{
    /// <summary>
    /// Stamped on every planned candidate as its origin tag.
    /// </summary>
    public const string PlannerSource = "performance-lab-v1g-provider-quantum-seed";

    public static PerformanceLabCandidatePlanResult PlanInitial(
        string providerName,
        GameBoostTuningProviderDescriptor descriptor,
        DateTime createdAtUtc)
    {
        // A null descriptor throws, but a blank provider name or an uninitialized or unnamed
        // device returns a Failure result instead of throwing. DeviceId is passed through as is,
        // possibly blank.
        ArgumentNullException.ThrowIfNull(descriptor);
        if (string.IsNullOrWhiteSpace(providerName)
            || !descriptor.IsInitialized
            || string.IsNullOrWhiteSpace(descriptor.DeviceId)
            || string.IsNullOrWhiteSpace(descriptor.DeviceName))
        {
            return PerformanceLabCandidatePlanResult.Failure(
                providerName,
                descriptor.DeviceId,
                "Provider/descriptor non initialise pour le Candidate Planner.");
        }

        // All candidates of this plan share one normalized UTC timestamp.
        var createdAt = NormalizeUtc(createdAtUtc);
        var candidates = new List<PerformanceLabPlannedCandidate>();
        var rejections = new List<string>();
        // Controls are tried in this fixed order, so candidates and rejections come out in the
        // same order. Each call appends to exactly one of the two lists.
        TryAddCandidate(
            PerformanceLabCandidateControl.GpuCoreClockOffset,
            descriptor.ReadCapabilities.CoreClock,
            createdAt,
            candidates,
            rejections);
        TryAddCandidate(
            PerformanceLabCandidateControl.GpuMemoryClockOffset,
            descriptor.ReadCapabilities.MemoryClock,
            createdAt,
            candidates,
            rejections);
        TryAddCandidate(
            PerformanceLabCandidateControl.PowerLimit,
            descriptor.ReadCapabilities.PowerLimit,
            createdAt,
            candidates,
            rejections);
        TryAddCandidate(
            PerformanceLabCandidateControl.CpuPackagePowerTracking,
            descriptor.ReadCapabilities.CpuPackagePowerTracking,
            createdAt,
            candidates,
            rejections);
        TryAddCandidate(
            PerformanceLabCandidateControl.CpuThermalDesignCurrent,
            descriptor.ReadCapabilities.CpuThermalDesignCurrent,
            createdAt,
            candidates,
            rejections);
        TryAddCandidate(
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent,
            descriptor.ReadCapabilities.CpuElectricalDesignCurrent,
            createdAt,
            candidates,
            rejections);

        // Success means at least one candidate, and the rejections are returned even then.
        return new PerformanceLabCandidatePlanResult(
            candidates.Count > 0,
            providerName,
            descriptor.DeviceId,
            candidates,
            rejections,
            candidates.Count > 0
                ? "Candidats initiaux derives uniquement des valeurs courantes et quantums provider."
                : "Aucun controle ne permet un candidat automatique quantifie vers une valeur superieure.");
    }

    private static void TryAddCandidate(
        PerformanceLabCandidateControl controlKind,
        GameBoostReadCapability capability,
        DateTime createdAtUtc,
        List<PerformanceLabPlannedCandidate> candidates,
        List<string> rejections)
    {
        if (!TryReadQuantizedControl(
                capability,
                out var control,
                out var current,
                out var quantum,
                out var reason))
        {
            rejections.Add($"{controlKind}: {reason}");
            return;
        }

        // Only one quantum step is taken: current 50 with quantum 5 gives target 55.
        var target = current + quantum;
        // Catches overflow to infinity and rounding loss. With current 1e17 and quantum 1, the sum
        // rounds back to 1e17, so target <= current and the control is rejected.
        if (!double.IsFinite(target) || target <= current)
        {
            rejections.Add($"{controlKind}: le quantum provider ne produit pas une valeur superieure finie.");
            return;
        }
        // Only the maximum needs checking, because target is above current and current was already
        // verified to be at least the minimum. With maximum 52, a target of 55 is rejected rather
        // than clamped.
        if (target > control.MaximumSoftwareValue)
        {
            rejections.Add($"{controlKind}: aucun pas provider complet ne reste avant la borne maximale.");
            return;
        }

        var tuning = BuildSingleControlTuning(controlKind, target);
        // Each candidate gets a fresh 32-hex-digit id (format N, no hyphens). It keeps current,
        // target, quantum and the provider bounds alongside the tuning.
        candidates.Add(new PerformanceLabPlannedCandidate(
            Guid.NewGuid().ToString("N"),
            createdAtUtc,
            controlKind,
            control.Mode,
            current,
            target,
            quantum,
            control.MinimumSoftwareValue,
            control.MaximumSoftwareValue,
            tuning,
            PlannerSource));
    }

    private static bool TryReadQuantizedControl(
        GameBoostReadCapability capability,
        out GameBoostControlState control,
        out double current,
        out double quantum,
        out string reason)
    {
        // Out parameters are defaulted first because every return path must assign them. Control
        // is null on failure, so callers may use the outputs only after a true return.
        control = null!;
        current = 0;
        quantum = 0;
        if (capability.Status != GameBoostReadCapabilityStatus.Readable
            || capability.Value is not { } actualValue)
        {
            reason = "controle non lisible par le provider sur ce materiel.";
            return false;
        }

        // A readable value without a provider ControlState is refused, so bounds are never
        // assumed.
        if (capability.ControlState is not { } providerControl)
        {
            reason = $"controle lisible (valeur reelle={actualValue:0.###}) mais "
                + "sans borne de calibration verifiee par le provider : calibration automatique non tentee pour ne jamais inventer une borne de securite.";
            return false;
        }

        // Requires finite values, ordered bounds, the software value inside them, and the observed
        // value bit-identical to it. This means 0.0 against -0.0 also counts as a mismatch.
        if (!double.IsFinite(actualValue)
            || !double.IsFinite(providerControl.SoftwareValue)
            || !double.IsFinite(providerControl.MinimumSoftwareValue)
            || !double.IsFinite(providerControl.MaximumSoftwareValue)
            || providerControl.MinimumSoftwareValue > providerControl.MaximumSoftwareValue
            || providerControl.SoftwareValue < providerControl.MinimumSoftwareValue
            || providerControl.SoftwareValue > providerControl.MaximumSoftwareValue
            || !Same(actualValue, providerControl.SoftwareValue))
        {
            reason = "etat provider incoherent ou valeur observee differente du SoftwareValue.";
            return false;
        }
        // The quantum must be present, finite and strictly positive, since a zero or negative step
        // could never produce a higher target.
        if (providerControl.SoftwareQuantum is not { } explicitQuantum
            || !double.IsFinite(explicitQuantum)
            || explicitQuantum <= 0)
        {
            reason = "aucun quantum logiciel explicite n'est fourni par le provider.";
            return false;
        }

        control = providerControl;
        // At this point SoftwareValue equals the observed value bit for bit, so either could serve
        // as current.
        current = providerControl.SoftwareValue;
        quantum = explicitQuantum;
        reason = "controle quantifie exploitable.";
        return true;
    }

    internal static SentinelValidatedTuning BuildSingleControlTuning(
        PerformanceLabCandidateControl control,
        double target)
    {
        // Each case fills only one field of one tuning section and leaves everything else at its
        // defaults. An enum value without a case throws.
        return control switch
        {
            PerformanceLabCandidateControl.GpuCoreClockOffset =>
                new SentinelValidatedTuning(Gpu: new GpuTuningDefinition(
                    CoreClockOffsetMhz: target)),
            PerformanceLabCandidateControl.GpuMemoryClockOffset =>
                new SentinelValidatedTuning(Gpu: new GpuTuningDefinition(
                    MemoryClockOffsetMhz: target)),
            PerformanceLabCandidateControl.PowerLimit =>
                new SentinelValidatedTuning(Power: new PowerTuningDefinition(
                    PowerLimitPercent: target)),
            PerformanceLabCandidateControl.CpuPackagePowerTracking =>
                new SentinelValidatedTuning(Cpu: new CpuTuningDefinition
                {
                    PackagePowerTrackingWatts = target
                }),
            PerformanceLabCandidateControl.CpuThermalDesignCurrent =>
                new SentinelValidatedTuning(Cpu: new CpuTuningDefinition
                {
                    ThermalDesignCurrentAmps = target
                }),
            PerformanceLabCandidateControl.CpuElectricalDesignCurrent =>
                new SentinelValidatedTuning(Cpu: new CpuTuningDefinition
                {
                    ElectricalDesignCurrentAmps = target
                }),
            _ => throw new ArgumentOutOfRangeException(nameof(control), control, "Controle Candidate Planner inconnu."),
        };
    }

    /// <summary>
    /// Compares exact bit patterns instead of using ==, so no tolerance is allowed. NaN never
    /// reaches here because the finiteness checks short-circuit first.
    /// </summary>
    private static bool Same(double left, double right)
        => BitConverter.DoubleToInt64Bits(left) == BitConverter.DoubleToInt64Bits(right);

    /// <summary>
    /// Unspecified kinds are relabeled as UTC without shifting the clock value; only Local values
    /// are converted.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
        => value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
}
