using System;
using System.Collections.Generic;

namespace Sentinel.Core.Drivers;

/// <summary>
/// One driver, interpreted: name, category, vendor, version, date, age,
/// device count, INF and signature state.
/// </summary>
/// <remarks>
/// Records are immutable. A property that the driver does not have stays
/// <c>null</c> rather than being given a default.
/// </remarks>
public sealed record DriverEntry(
    string Name,
    DriverCategory Category,
    string? Vendor,
    string? Version,
    DateTime? Date,
    int? AgeMonths,
    DriverAgeBand AgeBand,
    int DeviceCount,
    string? InfName,
    bool? IsSigned,
    IReadOnlyList<string> HardwareIds);
