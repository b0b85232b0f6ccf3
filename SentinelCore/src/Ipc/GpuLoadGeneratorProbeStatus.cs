namespace Sentinel.Core.Ipc;

/// <summary>
/// État renvoyé par les commandes "gpu-load-probe.*".
/// </summary>
public sealed record GpuLoadGeneratorProbeStatus(
    bool Success,
    string? Reason,
    bool IsAvailable,
    bool IsRunning,
    bool IsActive,
    double? CurrentGpuLoadPercent,
    string? Stage,
    string? AdapterDescription,
    string? VendorId,
    string? DeviceId,
    bool? IsSoftwareAdapter,
    string? FeatureLevel,
    string? HResult,
    string? ExceptionType,
    string? ExceptionMessage,
    string? DiagnosticReason);
