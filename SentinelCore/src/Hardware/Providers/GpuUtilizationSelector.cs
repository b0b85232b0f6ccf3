/*
 * Picks one GPU utilization percentage from named load sensors. It takes the highest valid "D3D …"
 * engine load, or the highest "GPU Core" load when there is no usable engine value or engines are
 * excluded.
 */
namespace Sentinel.Core.Hardware.Providers;

/// <summary>
/// Chooses a stable GPU engine utilization from LibreHardwareMonitor's
/// hierarchical "load" sensors.
/// </summary>
internal static class GpuUtilizationSelector
{
    public static double? Select(IEnumerable<(string Name, double? Value)> loadSensors, bool includeEngines = true)
    {
        ArgumentNullException.ThrowIfNull(loadSensors);

        double? preferred = null;
        double? fallback = null;

        foreach ((string name, double? rawValue) in loadSensors)
        {
            // Skips sensors that are not engine sensors, values that are null or non-finite, and
            // values outside 0–100.
            if (!IsEngineSensor(name) || rawValue is not { } value || !double.IsFinite(value) || value is < 0 or > 100)
            {
                continue;
            }

            if (name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase))
            {
                fallback = !fallback.HasValue
                    ? value
                    : Math.Max(fallback.Value, value);
                continue;
            }

            if (!includeEngines)
            {
                continue;
            }

            // For example, with D3D 3D at 40, D3D Copy at 5 and GPU Core at 90, the result is 40.
            // With includeEngines false, it is 90.
            preferred = !preferred.HasValue
                ? value
                : Math.Max(preferred.Value, value);
        }

        return preferred ?? fallback;
    }

    /// <summary>
    /// A name qualifies if it equals "GPU Core" or starts with "D3D ", ignoring case. Null or blank
    /// names never qualify.
    /// </summary>
    internal static bool IsEngineSensor(string? name)
        => !string.IsNullOrWhiteSpace(name) &&
           (name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("D3D ", StringComparison.OrdinalIgnoreCase));
}
