using System;

namespace Sentinel.Core.Drivers;

/// <summary>
/// One raw driver record read from the OS, before any interpretation or
/// classification. A faithful carrier of verbatim strings — no value is
/// coerced, parsed, or defaulted here.
/// </summary>
/// <remarks>
/// Every field is nullable: a missing value arrives as <c>null</c> and
/// stays <c>null</c>.
/// </remarks>
public sealed record RawDriver(
    string? DeviceClass,
    string? DeviceName,
    string? Manufacturer,
    string? ProviderName,
    string? Version,
    DateTime? Date,
    string? InfName,
    bool? IsSigned,
    string? Signer,
    string? HardwareId);
