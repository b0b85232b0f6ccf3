/*
 * Immutable record that bundles a quick identity check's status, checkup state, change result, and
 * separate warning and error lists.
 */
using System.Net.NetworkInformation;
using Sentinel.Core.Hardware.Checkup;

namespace Sentinel.Core.Hardware.Identity;

public sealed record QuickHardwareIdentityCheckResult(
    QuickHardwareIdentityStatus Status,
    HardwareCheckupState CheckupState,
    HardwareChangeResult Change,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Errors);
