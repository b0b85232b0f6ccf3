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

/// <summary>
/// Whether a driver belongs to a device class or is a service.
/// </summary>
public enum DriverCategory
{
    Class,
    /// <summary>
    /// Service-based drivers, as opposed to the device-class drivers above.
    /// </summary>
    Svce,
}

/// <summary>
/// Age of <see cref="DriverEntry.Date"/> relative to the snapshot.
/// </summary>
public enum DriverAgeBand
{
    /// <summary>
    /// Bands are ordered from newest to oldest. The thresholds that place a date in a band are
    /// applied outside this enum.
    /// </summary>
    Recent,
    OlderThanSixMonths,
    Stale,
}
