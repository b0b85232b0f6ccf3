namespace Sentinel.Core.Drivers;

/// <summary>
/// One driver update Windows Update reports as available for this machine.
/// </summary>
public sealed record DriverUpdateOffer(
    string Title,
    string DriverClass,
    string Manufacturer,
    string Provider,
    string Model,
    string HardwareId,
    DateTime? VersionDate,
    long SizeBytes,
    bool RebootRequired,
    string? UpdateId = null);

/// <summary>
/// The outcome of one check against Windows Update.
///
/// Carried as a value rather than thrown: a failed check is reported through
/// its status and error text.
/// </summary>
public sealed record DriverUpdateSearchResult(
    DriverUpdateSearchStatus Status,
    IReadOnlyList<DriverUpdateOffer> Offers,
    string? Error,
    DateTime SearchedAtUtc);
