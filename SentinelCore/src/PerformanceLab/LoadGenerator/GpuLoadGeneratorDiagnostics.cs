/*
 * Immutable record describing whether a GPU load generator is available, the stage it reached, its
 * adapter, and any failure details.
 */
namespace Sentinel.Core.PerformanceLab.LoadGenerator;

public sealed record GpuLoadGeneratorDiagnostics(
    bool IsAvailable,
    string Stage,
    string? AdapterDescription,
    uint? VendorId,
    uint? DeviceId,
    bool? IsSoftwareAdapter,
    string? FeatureLevel,
    int? HResult,
    string? ExceptionType,
    string? ExceptionMessage,
    string? Reason)
{
    /// <summary>
    /// Vendor IDs to compare with VendorId.
    /// </summary>
    public const uint NvidiaVendorId = 0x10DE;
    public const uint AmdVendorId = 0x1002;
    public const uint IntelVendorId = 0x8086;
}
