/*
 * Readings from the newest sample at or before last alive, plus maxima over the preceding ten
 * minutes; null where a reading is absent or non-finite.
 */
namespace Sentinel.Core.CrashJournal;

public sealed record CrashTelemetry(
    int SampleCount, DateTime LastSampleUtc,
    double? CpuLoadPercent, double? CpuTemperatureC, double? GpuLoadPercent, double? GpuTemperatureC,
    double? MemoryLoadPercent,
    double? MaxCpuTemperatureC, double? MaxGpuTemperatureC, double? MaxCpuLoadPercent, double? MaxGpuLoadPercent);
