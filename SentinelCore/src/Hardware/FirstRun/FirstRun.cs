using Sentinel.Core.Hardware.Identity;

namespace Sentinel.Core.Hardware.FirstRun;

/// <summary>
/// Aggregated first-run result summary.
/// </summary>
public sealed record FirstRunResultSummary(
    FirstRunState Status,
    bool RequiresFirstRunUi,
    bool RequiresFullScan,
    HardwareCheckupState HardwareIdentityState,
    HardwareChangeResult? HardwareChangeResult,
    IReadOnlyList<FirstRunProfileSummary> Profiles,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors,
    DateTime CompletedAtUtc);

/// <summary>
/// Service-owned daemon runtime status.
/// </summary>
public sealed record FirstRunRuntimeSnapshot(
    FirstRunRuntimeState RuntimeState,
    bool IsWorkflowActive,
    FirstRunState FirstRunState,
    FirstRunProgress Progress,
    bool? RequiresFirstRunUi,
    FirstRunResultSummary? LastResult,
    HardwareCheckupState HardwareIdentityState,
    string? Error,
    DateTime UpdatedAtUtc);

/// <summary>
/// Result for host attempts to start or wait for the service first-run workflow.
/// </summary>
public sealed record FirstRunStartResponse(
    FirstRunStartDisposition Disposition,
    FirstRunRuntimeSnapshot Status);
