/*
 * Immutable record of a finished first run: its state, checkup and identity outcomes, generated
 * profiles, warnings, errors, issues and completion timestamp.
 */
namespace Sentinel.Core.Hardware.FirstRun;

using Sentinel.Core.Hardware.Checkup;
using Sentinel.Core.Hardware.Identity;
using Sentinel.Core.Hardware.Profiles;

/// <summary>
/// Unlike the evaluation record, HardwareChangeResult here is non-nullable, while
/// HardwareCheckupResult may be null.
/// </summary>
public sealed record FirstRunResult(
    FirstRunState Status,
    bool RequiresFirstRunUi,
    bool RequiresFullScan,
    HardwareCapabilityScanResult? HardwareCheckupResult,
    HardwareCheckupState HardwareIdentityState,
    HardwareChangeResult HardwareChangeResult,
    IReadOnlyList<SentinelPerformanceProfile> GeneratedProfiles,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors,
    IReadOnlyList<FirstRunIssue> Issues,
    DateTime CompletedAtUtc);
