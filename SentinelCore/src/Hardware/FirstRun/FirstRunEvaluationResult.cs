/*
 * Immutable outcome of a first-run evaluation: whether UI or a full scan is needed, plus identity
 * state and messages.
 */
namespace Sentinel.Core.Hardware.FirstRun;

using Sentinel.Core.Hardware.Identity;

/// <summary>
/// QuickCheckStatus and HardwareChangeResult are nullable, so either can be absent.
/// </summary>
public sealed record FirstRunEvaluationResult(
    bool RequiresFirstRunUi,
    bool RequiresFullScan,
    HardwareCheckupState HardwareIdentityState,
    QuickHardwareIdentityStatus? QuickCheckStatus,
    HardwareChangeResult? HardwareChangeResult,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors,
    DateTime EvaluatedAtUtc);
