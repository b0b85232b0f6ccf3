/*
 * Accepts a temperature only when it is non-null, finite and within the inclusive 5–125 °C range.
 */
namespace Sentinel.Core.Hardware.Sensors;

public static class SensorValueValidator
{
    public const double MinimumTemperatureC = 5.0;
    public const double MaximumTemperatureC = 125.0;

    public static bool IsValidTemperature(double? value)
        => value is { } temperature && double.IsFinite(temperature) && temperature is >= MinimumTemperatureC and <= MaximumTemperatureC;
}
