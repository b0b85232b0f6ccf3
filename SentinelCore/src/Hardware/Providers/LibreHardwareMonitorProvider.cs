/*
 * Reads CPU and GPU metrics through LibreHardwareMonitor's Computer, with only the CPU and GPU
 * groups enabled. The Computer is opened in the constructor and closed in Dispose. Each
 * ReadSnapshot passes the visitor to the Computer, walks the hardware tree depth-first and fills a
 * HardwareSnapshot from sensors matched by name substring and value range, with aggregate values
 * as fallbacks. Only the first GPU found supplies GPU fields, and GPU usage is kept only when
 * exactly one GPU exists. _hasPreviousReading makes the first read use only the "GPU Core" load.
 */
using Sentinel.Core.Hardware.Models;
using Sentinel.Core.Hardware.Sensors;
using Sentinel.Core.Services;
using LibreHardwareMonitor.Hardware;

namespace Sentinel.Core.Hardware.Providers;

internal sealed class LibreHardwareMonitorProvider : IHardwareSnapshotProvider
{
    private readonly Computer _computer;
    /// <summary>
    /// Passed to _computer.Accept at the start of every read, before any sensor is inspected.
    /// </summary>
    private readonly UpdateVisitor _visitor = new();
    private bool _disposed;
    /// <summary>
    /// False until the first ReadSnapshot finishes, so that first read excludes D3D engine loads.
    /// </summary>
    private bool _hasPreviousReading;

    public LibreHardwareMonitorProvider()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = false,
            IsMotherboardEnabled = false,
            IsControllerEnabled = false,
            IsNetworkEnabled = false,
            IsStorageEnabled = false
        };
        // Opened in the constructor, so any exception here propagates out of the HardwareManager
        // constructor.
        _computer.Open();
    }

    public HardwareSnapshot ReadSnapshot()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _computer.Accept(_visitor);

        // These defaults survive when no matching hardware is found. They use the same text as
        // HardwareManager's placeholder.
        string cpuName = "CPU non détecté";
        double? cpuUsage = null;
        double? cpuFrequency = null;
        double? cpuPower = null;
        SensorReading cpuTemperatureReading = SensorReading.Unavailable;

        string gpuName = "GPU non détecté";
        double? gpuUsage = null;
        int gpuCount = 0;
        double? gpuFrequency = null;
        double? gpuMemoryUsed = null;
        double? gpuMemoryTotal = null;
        double? gpuPower = null;
        var gpuTemperatureReading = SensorReading.Unavailable;

        // Sub-hardware is included. If several CPUs appear, the last one visited overwrites the
        // CPU fields.
        foreach (IHardware item in FlattenHardware(_computer.Hardware))
        {
            switch (item.HardwareType)
            {
                case HardwareType.Cpu:
                    cpuName = item.Name;
                    // Uses the first load sensor whose name contains "CPU Total". Otherwise it
                    // takes the highest non-negative load of any sensor.
                    cpuUsage = FindSensorValue(item, SensorType.Load, "CPU Total")
                        ?? MaxSensorValue(item, SensorType.Load, 0);
                    // Each step accepts only 1–10000 MHz. The last step averages every "Core #"
                    // clock, for example 3000 and 4000 giving 3500.
                    cpuFrequency = FindSensorValue(item, SensorType.Clock, "Cores (Average Effective)", 1, 10_000)
                        ?? FindSensorValue(item, SensorType.Clock, "Cores (Average)", 1, 10_000)
                        ?? AverageSensorValue(item, SensorType.Clock, "Core #", 1, 10_000);
                    // Tries the name fragments in this order. If none matches, it uses the hottest
                    // valid temperature on the CPU.
                    cpuTemperatureReading = FindTemperature(item, "Tctl/Tdie", "CPU Package", "Tdie");
                    cpuPower = FindPowerWatts(item, "CPU Package", "Package");
                    break;

                case HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel:
                    // Counts every GPU, but only the first one visited fills the GPU fields below.
                    gpuCount++;
                    if (gpuName == "GPU non détecté")
                    {
                        gpuName = item.Name;
                        gpuUsage = GpuUtilizationSelector.Select(
                            item.Sensors
                                .Where(sensor => sensor.SensorType == SensorType.Load)
                                .Select(sensor => (sensor.Name, (double?)sensor.Value)),
                            includeEngines: _hasPreviousReading);
                        gpuFrequency = FindSensorValue(item, SensorType.Clock, "GPU Core", 1, 20_000)
                            ?? FindSensorValue(item, SensorType.Clock, "Core", 1, 20_000);
                        // Memory used may be 0, while total must be at least 1.
                        gpuMemoryUsed = FindSensorValue(item, SensorType.SmallData, "GPU Memory Used", 0);
                        gpuMemoryTotal = FindSensorValue(item, SensorType.SmallData, "GPU Memory Total", 1);
                        gpuTemperatureReading = FindTemperature(item, "GPU Core");
                        gpuPower = FindPowerWatts(item, "GPU Package", "GPU Power", "Package");
                    }
                    break;
            }
        }

        // Set only after a full pass, so a read that throws earlier leaves it unchanged.
        _hasPreviousReading = true;
        // GPU usage becomes null when gpuCount is not 1. For example, an integrated plus a
        // discrete GPU gives a count of 2 and null usage.
        return new HardwareSnapshot(
            cpuName,
            cpuUsage,
            cpuFrequency,
            cpuTemperatureReading,
            gpuName,
            gpuCount == 1 ? gpuUsage : null,
            gpuFrequency,
            gpuMemoryUsed,
            gpuMemoryTotal,
            gpuTemperatureReading)
        {
            CpuPowerWatts = cpuPower,
            GpuPowerWatts = gpuPower
        };
    }


    /// <summary>
    /// Returns the first power sensor in the 0.1–2000 W range, trying the preferred names in the
    /// order given.
    /// </summary>
    private static double? FindPowerWatts(IHardware hardware, params string[] preferredNames)
    {
        foreach (string preferredName in preferredNames)
        {
            double? power = FindSensorValue(hardware, SensorType.Power, preferredName, 0.1, 2000);
            if (power != null)
            {
                return power;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries each name fragment in order, considering only valid temperatures. If none matches, it
    /// falls back to the highest valid temperature on that hardware.
    /// </summary>
    private static SensorReading FindTemperature(IHardware hardware, params string[] preferredNames)
    {
        foreach (string preferredName in preferredNames)
        {
            ISensor? candidate = hardware.Sensors.FirstOrDefault(sensor =>
                sensor.SensorType == SensorType.Temperature &&
                SensorValueValidator.IsValidTemperature(sensor.Value) &&
                sensor.Name.Contains(preferredName, StringComparison.OrdinalIgnoreCase));
            if (candidate != null)
            {
                return new SensorReading(candidate.Value, HardwareMetricSource.LibreHardwareMonitor, candidate.Name);
            }
        }

        ISensor? fallback = hardware.Sensors
            .Where(sensor =>
                sensor.SensorType == SensorType.Temperature &&
                SensorValueValidator.IsValidTemperature(sensor.Value))
            .OrderByDescending(sensor => sensor.Value)
            .FirstOrDefault();
        return fallback == null
            ? SensorReading.Unavailable
            : new SensorReading(fallback.Value, HardwareMetricSource.LibreHardwareMonitor, fallback.Name);
    }

    /// <summary>
    /// Yields lazily in pre-order, with each parent before its sub-hardware, recursing to any
    /// depth.
    /// </summary>
    private static IEnumerable<IHardware> FlattenHardware(IEnumerable<IHardware> roots)
    {
        foreach (IHardware hardware in roots)
        {
            yield return hardware;
            foreach (IHardware child in FlattenHardware(hardware.SubHardware))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Returns the first sensor, in Sensors order, whose type matches, whose finite value lies in
    /// [minimum, maximum] and whose name contains the fragment, ignoring case. Otherwise it returns
    /// null. Because matching is by substring, "Core" also matches "GPU Core".
    /// </summary>
    private static double? FindSensorValue(
        IHardware hardware,
        SensorType type,
        string preferredName,
        double minimum = double.MinValue,
        double maximum = double.MaxValue)
    {
        return hardware.Sensors
            .Where(sensor =>
                sensor.SensorType == type &&
                sensor.Value is { } value &&
                double.IsFinite(value) &&
                value >= minimum &&
                value <= maximum &&
                sensor.Name.Contains(preferredName, StringComparison.OrdinalIgnoreCase))
            .Select(sensor => (double?)sensor.Value!.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the mean of all matching values, or null when none match.
    /// </summary>
    private static double? AverageSensorValue(
        IHardware hardware,
        SensorType type,
        string nameFragment,
        double minimum,
        double maximum)
    {
        double[] values = hardware.Sensors
            .Where(sensor =>
                sensor.SensorType == type &&
                sensor.Value is { } value &&
                double.IsFinite(value) &&
                value >= minimum &&
                value <= maximum &&
                sensor.Name.Contains(nameFragment, StringComparison.OrdinalIgnoreCase))
            .Select(sensor => (double)sensor.Value!.Value)
            .ToArray();

        return values.Length == 0 ? null : values.Average();
    }

    /// <summary>
    /// Returns the highest value of the given type within range, regardless of name, or null when
    /// none match.
    /// </summary>
    private static double? MaxSensorValue(
        IHardware hardware,
        SensorType type,
        double minimum,
        double maximum = double.MaxValue)
    {
        double[] values = hardware.Sensors
            .Where(sensor =>
                sensor.SensorType == type &&
                sensor.Value is { } value &&
                double.IsFinite(value) &&
                value >= minimum &&
                value <= maximum)
            .Select(sensor => (double)sensor.Value!.Value)
            .ToArray();

        return values.Length == 0 ? null : values.Max();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Closes the Computer opened in the constructor. A second Dispose returns at once.
        _computer.Close();
        _disposed = true;
    }
}
