/*
 * Immutable records hold a hardware checkup's persisted state and the outcomes of loading and
 * saving it: loads return state plus an optional warning, saves return a flag plus an optional
 * error.
 */
using Sentinel.Core.Hardware.Checkup;

namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Holds two strings; as a record it compares by value on both.
/// </summary>
public sealed record HardwareProfileCompatibilityStamp(
    string CreatedForHardwareFingerprint,
    string CreatedForCapabilityVersion);

public sealed record HardwareCheckupPersistedState(
    int SchemaVersion,
    string ScannerVersion,
    HardwareCheckupState State,
    HardwareFingerprint Fingerprint,
    HardwareIdentitySnapshot Identity,
    HardwareCapabilitySnapshot CapabilitySnapshot,
    DateTime? ScanCompletedAtUtc,
    string CapabilityVersion,
    HardwareProfileCompatibilityStamp ProfileCompatibility);

public sealed record HardwareIdentityLoadResult(
    HardwareCheckupPersistedState State,
    string? Warning);

public sealed record HardwareIdentitySaveResult(
    bool Success,
    string? Error);
