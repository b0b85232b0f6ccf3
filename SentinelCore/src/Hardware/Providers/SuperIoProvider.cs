using Sentinel.Core.Hardware.Models;
using Sentinel.Core.Hardware.Sensors;
using Sentinel.Core.Services;

namespace Sentinel.Core.Hardware.Providers;

/// <summary>
/// CPU temperature fallback. On AMD Ryzen systems it reads the board's
/// ITE IT8689E SuperIO temperature through the GIGABYTE IT8689 provider.
/// </summary>
internal sealed class SuperIoProvider : ICpuTemperatureFallbackProvider
{
    private readonly GigabyteIt8689TemperatureProvider _gigabyteIt8689 = new();

    /// <summary>
    /// Only names containing "AMD Ryzen" are tried. Any other CPU, including the empty default
    /// names, returns Unavailable without touching the chip.
    /// </summary>
    public SensorReading TryReadCpuTemperature(string cpuName)
    {
        if (!cpuName.Contains("AMD Ryzen", StringComparison.OrdinalIgnoreCase))
        {
            return SensorReading.Unavailable;
        }

        double? temperature = _gigabyteIt8689.TryReadCpuTemperature();
        // Values outside 5–125 °C are rejected here as well as in the caller.
        return SensorValueValidator.IsValidTemperature(temperature)
            ? new SensorReading(
                temperature,
                HardwareMetricSource.SuperIoFallback,
                "ITE IT8689E Temperature #3")
            : SensorReading.Unavailable;
    }

    public void Dispose() => _gigabyteIt8689.Dispose();
}
