/*
 * Immutable records carry NVML clock offset probe results: per-P-state outcomes roll up into
 * graphics and memory domain reports, which sit in a device report with identity and version
 * strings, while internal records hold raw offsets and device identity.
 */
using System;
using System.Collections.Generic;
using System.Security;

using Microsoft.Win32;

namespace Sentinel.Core.GameMode;

/// <summary>
/// Offsets are nullable here, unlike the raw record's plain ints.
/// </summary>
public sealed record NvidiaNvmlClockOffsetPStateResult(
    int PState,
    NvidiaNvmlClockOffsetStatus Status,
    int? CurrentOffsetMhz,
    int? MinimumOffsetMhz,
    int? MaximumOffsetMhz,
    int NvmlReturnCode,
    string NvmlReturnName
);

public sealed record NvidiaNvmlClockOffsetDomainReport(
    NvidiaNvmlClockOffsetDomain Domain,
    NvidiaNvmlClockOffsetStatus Status,
    IReadOnlyList<NvidiaNvmlClockOffsetPStateResult> PStates,
    IReadOnlyList<string> ApiResults
);

/// <summary>
/// Error and the identity strings are nullable, but both domain reports are required.
/// </summary>
public sealed record NvidiaNvmlClockOffsetReport(
    bool ExportAvailable,
    string? NvmlVersion,
    string? DriverVersion,
    string? DeviceUuid,
    string? DeviceName,
    NvidiaNvmlClockOffsetDomainReport Graphics,
    NvidiaNvmlClockOffsetDomainReport Memory,
    string? Error
);

internal sealed record NvidiaNvmlClockProbeIdentity(
    string Uuid,
    string Name,
    string NvmlVersion,
    string DriverVersion
);

internal sealed record NvidiaNvmlClockOffsetRawResult(
    int ReturnCode,
    int ClockOffsetMhz,
    int MinimumOffsetMhz,
    int MaximumOffsetMhz
);
