/*
 * Two immutable records report a pre-write check and an apply-then-restore test of a GPU clock
 * offset, each reducing its fields to one pass flag.
 */
namespace Sentinel.Core.GameMode;

public sealed record NvidiaNvmlClockOffsetWritePreflight(
    bool GetterAvailable,
    bool SetterAvailable,
    bool HasWritePermission,
    string? DeviceUuid,
    string? DeviceName,
    NvidiaNvmlClockOffsetDomain Domain,
    int PState,
    NvidiaNvmlClockOffsetStatus ReadStatus,
    int? CurrentOffsetMhz,
    int? MinimumOffsetMhz,
    int? MaximumOffsetMhz,
    int NvmlReturnCode,
    string Reason,
    string? Error = null)
{
    /// <summary>
    /// Requires all three capabilities, a Supported read, and known offsets with current inside
    /// min..max inclusive; current 0 with range -200..200 passes, and any null offset fails.
    /// </summary>
    public bool ReadyForControlledWrite =>
        GetterAvailable
        && SetterAvailable
        && HasWritePermission
        && ReadStatus == NvidiaNvmlClockOffsetStatus.Supported
        && CurrentOffsetMhz.HasValue
        && MinimumOffsetMhz.HasValue
        && MaximumOffsetMhz.HasValue
        && MinimumOffsetMhz.Value <= CurrentOffsetMhz.Value
        && CurrentOffsetMhz.Value <= MaximumOffsetMhz.Value;
}

public sealed record NvidiaNvmlClockOffsetWriteTestResult(
    bool Attempted,
    bool ApplyConfirmed,
    bool RestoreAttempted,
    bool RestoreConfirmed,
    int? InitialOffsetMhz,
    int? TargetOffsetMhz,
    int? ApplyReturnCode,
    int? RestoreReturnCode,
    string Reason,
    string? Error = null)
{
    /// <summary>
    /// A confirmed apply without a confirmed restore still counts as failure.
    /// </summary>
    public bool Success => Attempted && ApplyConfirmed && RestoreAttempted && RestoreConfirmed;
}
