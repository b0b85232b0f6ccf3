/*
 * Reads GPU, motherboard and controller hardware through LibreHardwareMonitor and turns it into an
 * inventory for MotherboardSensorAggregator. Read walks every node and its sub-hardware and
 * records whether each node has a valid temperature. It pairs fan tachometer and control sensors
 * by sensor index into fan channels, each classified by its label. The Computer is opened in the
 * constructor and closed once by Dispose, and Read throws once the reader is disposed.
 */
using LibreHardwareMonitor.Hardware;
using Sentinel.Core.GameMode;
using Sentinel.Core.Hardware.Sensors;

namespace Sentinel.Core.Hardware.Checkup;

/// <summary>
/// Adaptateur lecture seule autour de LibreHardwareMonitor. Les objets LHM ne
/// sortent jamais de cette classe: aucun appel ne controle le materiel.
/// </summary>
internal sealed class MotherboardSensorInventoryReader : IDisposable
{
    /// <summary>
    /// Opened in the constructor and closed by Dispose, so Read only works on an open instance.
    /// </summary>
    private readonly Computer _computer;
    private bool _disposed;

    public MotherboardSensorInventoryReader()
    {
        // Only the GPU, motherboard and controller groups are enabled, so CPU, memory, network and
        // storage hardware never reach Read.
        _computer = new Computer
        {
            IsCpuEnabled = false,
            IsGpuEnabled = true,
            IsMemoryEnabled = false,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsNetworkEnabled = false,
            IsStorageEnabled = false,
        };

        _computer.Open();
    }

    public MotherboardSensorInventory Read()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var nodes = new List<DiscoveredHardwareNode>();
        var fanChannels = new List<DiscoveredFanChannel>();
        int rawFanSensorCount = 0;

        foreach (var hardware in Flatten(_computer.Hardware))
        {
            // Sensor values are refreshed before the temperature check and the channel pairing
            // read them.
            hardware.Update();

            bool hasValidTemperature = hardware.Sensors.Any(sensor =>
                sensor.SensorType == SensorType.Temperature &&
                SensorValueValidator.IsValidTemperature(sensor.Value));

            nodes.Add(new DiscoveredHardwareNode(hardware.HardwareType, hasValidTemperature));
            // Counts every Fan sensor, including the duplicates of an index that the pairing below
            // drops, so this count can exceed the number of channels.
            rawFanSensorCount += hardware.Sensors.Count(sensor =>
                sensor.SensorType == SensorType.Fan);

            // Grouping by Index and keeping the first sensor of each group stops ToDictionary from
            // throwing on a duplicate index.
            var tachByIndex = hardware.Sensors
                .Where(sensor => sensor.SensorType == SensorType.Fan)
                .GroupBy(sensor => sensor.Index)
                .ToDictionary(group => group.Key, group => group.First());
            var controlByIndex = hardware.Sensors
                .Where(sensor => sensor.SensorType == SensorType.Control)
                .GroupBy(sensor => sensor.Index)
                .ToDictionary(group => group.Key, group => group.First());

            // The union yields each index once, whether it has a tachometer, a control or both;
            // e.g. tachometers {0,1} and controls {1,2} give channels 0, 1 and 2, where channel 2
            // has no tachometer.
            foreach (int index in tachByIndex.Keys.Union(controlByIndex.Keys))
            {
                tachByIndex.TryGetValue(index, out var tachometer);
                controlByIndex.TryGetValue(index, out var control);

                // Every key of the union has at least one of the two sensors, so this only guards.
                if (tachometer is null && control is null)
                    continue;

                // The tachometer name wins over the control name; the fallback text is used only
                // when both are null.
                string rawLabel = tachometer?.Name ?? control?.Name ?? $"Channel {index}";

                // The channel carries the hardware name, and the label only drives classification;
                // controllable means a control sensor exists and exposes a non-null Control.
                fanChannels.Add(new DiscoveredFanChannel(
                    hardware.Name,
                    ClassifyKind(hardware, rawLabel),
                    IsControllable: control?.Control is not null));
            }
        }

        return MotherboardSensorAggregator.Aggregate(
            nodes,
            fanChannels,
            rawFanSensorCount);
    }

    /// <summary>
    /// Sauf GPU dédié, le type du canal est déduit de son label.
    /// </summary>
    private static FanChannelKind ClassifyKind(IHardware hardware, string label)
    {
        // GPU hardware classifies as Gpu whatever its channel label says.
        if (hardware.HardwareType is HardwareType.GpuNvidia
                                    or HardwareType.GpuAmd
                                    or HardwareType.GpuIntel)
            return FanChannelKind.Gpu;

        return ClassifyKindFromLabel(label);
    }

    internal static FanChannelKind ClassifyKindFromLabel(string label)
    {
        // PUMP / AIO / WATER avant CPU : un label comme `CPU_PUMP` doit
        // classer Pump, pas Cpu.
        if (label.Contains("PUMP", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("AIO",  StringComparison.OrdinalIgnoreCase) ||
            label.Contains("WATER", StringComparison.OrdinalIgnoreCase))
            return FanChannelKind.Pump;

        // e.g. `CPU_OPT` gives Cpu here, while `CPU_PUMP` has already returned Pump.
        if (label.Contains("CPU", StringComparison.OrdinalIgnoreCase))
            return FanChannelKind.Cpu;

        // Matching is by substring, ignoring case, so `CHA_FAN1` or `Sys_Fan2` both give Case.
        if (label.Contains("SYS",     StringComparison.OrdinalIgnoreCase) ||
            label.Contains("SYSTEM",  StringComparison.OrdinalIgnoreCase) ||
            label.Contains("CASE",    StringComparison.OrdinalIgnoreCase) ||
            label.Contains("CHASSIS", StringComparison.OrdinalIgnoreCase) ||
            label.Contains("CHA",     StringComparison.OrdinalIgnoreCase))
            return FanChannelKind.Case;

        return FanChannelKind.Unknown;
    }

    /// <summary>
    /// Depth-first pre-order: each node is yielded before its sub-hardware, recursively.
    /// </summary>
    private static IEnumerable<IHardware> Flatten(IEnumerable<IHardware> roots)
    {
        foreach (var hardware in roots)
        {
            yield return hardware;

            foreach (var child in Flatten(hardware.SubHardware))
                yield return child;
        }
    }

    /// <summary>
    /// A second call returns early, so Close runs at most once after a successful dispose.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _computer.Close();
        _disposed = true;
    }
}
