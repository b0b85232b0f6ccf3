using System.Collections.Generic;

namespace Sentinel.Core.Hardware.Identity;

/// <summary>
/// Result of comparing stored hardware identity against current hardware.
/// </summary>
public sealed record HardwareChangeResult(
    bool HasChanged,
    bool RequiresFullRescan,
    bool RequiresProfileInvalidation,
    IReadOnlyList<string> ChangedComponents,
    IReadOnlyList<string> AddedComponents,
    IReadOnlyList<string> RemovedComponents,
    IReadOnlyList<HardwareIdentityChangeKind> ChangeKinds,
    HardwareFingerprint PreviousFingerprint,
    HardwareFingerprint CurrentFingerprint);
