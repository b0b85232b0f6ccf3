using System;
using System.Collections.Generic;

namespace Sentinel.Core.PerformanceLab
{
    /// <summary>
    /// Performance Lab auto calibration state. It tracks the control plan, which control
    /// is currently active, the live session id used for the active capture, values
    /// retained from earlier accepted decisions, and the collected results.
    /// </summary>
    public sealed record PerformanceLabAutoCalibrationState
    {
        /// <summary>
        /// Only these fourteen values are positional. Every other property keeps its default unless
        /// an object initializer sets it: null session ids, targets and retained values, false
        /// flags, and the default search phase.
        /// </summary>
        public PerformanceLabAutoCalibrationState(
            string Id,
            string ProfileId,
            string CreatedForHardwareFingerprint,
            string CreatedForCapabilityFingerprint,
            string BaselineSessionId,
            IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> Plan,
            TimeSpan MinimumObservationDuration,
            TimeSpan FinalValidationMinimumObservationDuration,
            DateTime CreatedAtUtc,
            DateTime UpdatedAtUtc,
            PerformanceLabAutoCalibrationStatus Status,
            int CurrentControlIndex,
            string Reason,
            string Error)
        {
            this.Id = Id;
            this.ProfileId = ProfileId;
            this.CreatedForHardwareFingerprint = CreatedForHardwareFingerprint;
            this.CreatedForCapabilityFingerprint = CreatedForCapabilityFingerprint;
            this.BaselineSessionId = BaselineSessionId;
            this.Plan = Plan;
            this.MinimumObservationDuration = MinimumObservationDuration;
            this.FinalValidationMinimumObservationDuration = FinalValidationMinimumObservationDuration;
            this.CreatedAtUtc = CreatedAtUtc;
            this.UpdatedAtUtc = UpdatedAtUtc;
            this.Status = Status;
            this.CurrentControlIndex = CurrentControlIndex;
            this.Reason = Reason;
            this.Error = Error;
            // Step size starts at one quantum so a fresh state steps by the smallest unit. An
            // object initializer or a with-expression can still replace it, because the property
            // is init-only and initializers run after this constructor.
            StepQuantums = 1;
            // The three collections start as shared empty arrays rather than null, so a freshly
            // built state can be counted or enumerated without null checks. A with-expression
            // copies the list reference, not its items.
            Results = Array.Empty<PerformanceLabAutoCalibrationControlResult>();
            FinalValidationExcluded = Array.Empty<PerformanceLabCandidateControl>();
            FinalValidationAttempts = Array.Empty<PerformanceLabAutoCalibrationFinalValidationAttempt>();
        }

        public string Id { get; init; }

        public string ProfileId { get; init; }

        public string CreatedForHardwareFingerprint { get; init; }

        public string CreatedForCapabilityFingerprint { get; init; }

        public string BaselineSessionId { get; init; }

        /// <summary>
        /// Record equality compares list properties by reference. Two states holding equal but
        /// separate plan lists are therefore not equal, and the same holds for the other list
        /// properties.
        /// </summary>
        public IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> Plan { get; init; }

        public TimeSpan MinimumObservationDuration { get; init; }

        public TimeSpan FinalValidationMinimumObservationDuration { get; init; }

        public DateTime CreatedAtUtc { get; init; }

        public DateTime UpdatedAtUtc { get; init; }

        public PerformanceLabAutoCalibrationStatus Status { get; init; }

        /// <summary>
        /// Held as a plain int with no range check here, so nothing in this type ties it to the
        /// bounds of Plan.
        /// </summary>
        public int CurrentControlIndex { get; init; }

        public string Reason { get; init; }

        public string Error { get; init; }

        /// <summary>
        /// Live calibration session currently driving the active capture.
        /// </summary>
        public string? CurrentSessionId { get; init; }

        /// <summary>Current target value for the active control.</summary>
        public double? CurrentTargetValue { get; init; }

        /// <summary>
        /// Phase of the current control's search.
        /// </summary>
        public PerformanceLabAutoCalibrationSearchPhase SearchPhase { get; init; }

        /// <summary>Step size in quantum units; defaults to 1.</summary>
        public int StepQuantums { get; init; }

        /// <summary>Current ceiling probed by the active control.</summary>
        public double? RefinementCeiling { get; init; }

        /// <summary>
        /// True once the Memory control has retried its committed boundary at a doubled
        /// memory offset.
        /// </summary>
        public bool MemoryOffsetDoublingAttempted { get; init; }

        /// <summary>Active search algorithm version.</summary>
        public string? AlgorithmVersion { get; init; }

        /// <summary>
        /// GPU core clock offset retained from the last accepted decision.
        /// </summary>
        public double? RetainedCore { get; init; }

        /// <summary>
        /// GPU memory offset retained from the last accepted decision.
        /// </summary>
        public double? RetainedMemory { get; init; }

        /// <summary>
        /// GPU power limit retained from the last accepted decision.
        /// </summary>
        public double? RetainedPower { get; init; }

        /// <summary>
        /// CPU PPT retained from the last accepted decision.
        /// </summary>
        public double? RetainedCpuPpt { get; init; }

        /// <summary>
        /// CPU TDC retained from the last accepted decision.
        /// </summary>
        public double? RetainedCpuTdc { get; init; }

        /// <summary>
        /// CPU EDC retained from the last accepted decision.
        /// </summary>
        public double? RetainedCpuEdc { get; init; }

        /// <summary>
        /// Session id of the most recent GPU-control revalidation.
        /// </summary>
        public string? LastVerifiedGpuSessionId { get; init; }

        /// <summary>
        /// Session id of the most recent CPU-control revalidation.
        /// </summary>
        public string? LastVerifiedCpuSessionId { get; init; }

        /// <summary>
        /// Empty until results are added, because the constructor sets an empty array. Replacing it
        /// through a with-expression leaves the earlier state's list untouched.
        /// </summary>
        public IReadOnlyList<PerformanceLabAutoCalibrationControlResult> Results { get; init; }

        /// <summary>
        /// False unless set explicitly, since the constructor does not assign it. A state built
        /// from positional values alone therefore never starts in the final combined check.
        /// </summary>
        public bool InFinalValidation { get; init; }

        /// <summary>
        /// Starts empty from the constructor, so nothing is excluded from the final combined check
        /// until a list is supplied.
        /// </summary>
        public IReadOnlyList<PerformanceLabCandidateControl> FinalValidationExcluded { get; init; }

        /// <summary>
        /// Starts empty from the constructor, so a new state records no final-validation attempts.
        /// </summary>
        public IReadOnlyList<PerformanceLabAutoCalibrationFinalValidationAttempt> FinalValidationAttempts { get; init; }

        public string? FinalValidationSessionId { get; init; }

        /// <summary>
        /// Hand-written to mirror the positional constructor. It yields only those fourteen values,
        /// so the session ids, retained values, results and final-validation data cannot be read
        /// through deconstruction. Keep this parameter list in step with the constructor.
        /// </summary>
        public void Deconstruct(
            out string Id,
            out string ProfileId,
            out string CreatedForHardwareFingerprint,
            out string CreatedForCapabilityFingerprint,
            out string BaselineSessionId,
            out IReadOnlyList<PerformanceLabAutoCalibrationControlPlan> Plan,
            out TimeSpan MinimumObservationDuration,
            out TimeSpan FinalValidationMinimumObservationDuration,
            out DateTime CreatedAtUtc,
            out DateTime UpdatedAtUtc,
            out PerformanceLabAutoCalibrationStatus Status,
            out int CurrentControlIndex,
            out string Reason,
            out string Error)
        {
            Id = this.Id;
            ProfileId = this.ProfileId;
            CreatedForHardwareFingerprint = this.CreatedForHardwareFingerprint;
            CreatedForCapabilityFingerprint = this.CreatedForCapabilityFingerprint;
            BaselineSessionId = this.BaselineSessionId;
            Plan = this.Plan;
            MinimumObservationDuration = this.MinimumObservationDuration;
            FinalValidationMinimumObservationDuration = this.FinalValidationMinimumObservationDuration;
            CreatedAtUtc = this.CreatedAtUtc;
            UpdatedAtUtc = this.UpdatedAtUtc;
            Status = this.Status;
            CurrentControlIndex = this.CurrentControlIndex;
            Reason = this.Reason;
            Error = this.Error;
        }
    }
}
