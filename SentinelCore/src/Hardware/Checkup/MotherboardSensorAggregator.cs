/*
 * Reduces already-classified hardware nodes and fan channels into one motherboard sensor
 * inventory. Node types decide which controllers were found and whether a board-level temperature
 * exists. The fan channels give the counts, the sorted controller names and a three-level fan
 * control rating. The raw sensor count is passed through unchanged.
 */
using LibreHardwareMonitor.Hardware;
using Sentinel.Core.GameMode;

namespace Sentinel.Core.Hardware.Checkup;

internal sealed record MotherboardSensorInventory(
    bool MotherboardDiscovered,
    bool SuperIoDiscovered,
    bool EmbeddedControllerDiscovered,
    int RawFanSensorCount,
    int FanChannelCount,
    int DetectablePumpCount,
    bool MotherboardTemperatureAvailable,
    IReadOnlyList<string> DetectedControllers,
    CapabilitySupport FanControlCapability);

internal readonly record struct DiscoveredHardwareNode(HardwareType HardwareType, bool HasValidTemperatureSensor);

internal readonly record struct DiscoveredFanChannel(string HardwareName, FanChannelKind Kind, bool IsControllable);

internal static class MotherboardSensorAggregator
{
    internal static MotherboardSensorInventory Aggregate(
        IReadOnlyList<DiscoveredHardwareNode> hardwareNodes,
        IReadOnlyList<DiscoveredFanChannel> fanChannels,
        int rawFanSensorCount)
    {
        ArgumentNullException.ThrowIfNull(hardwareNodes);
        ArgumentNullException.ThrowIfNull(fanChannels);

        var motherboardDiscovered = hardwareNodes.Any(node => node.HardwareType == HardwareType.Motherboard);
        var superIoDiscovered = hardwareNodes.Any(node => node.HardwareType == HardwareType.SuperIO);
        var embeddedControllerDiscovered = hardwareNodes.Any(node => node.HardwareType == HardwareType.EmbeddedController);
        // The pattern groups as a single "is A or B or C" test, so a temperature counts only when
        // a valid sensor sits on a Motherboard, SuperIO or EmbeddedController node.
        var motherboardTemperatureAvailable = hardwareNodes.Any(node =>
            node.HasValidTemperatureSensor && node.HardwareType is HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.EmbeddedController);
        var detectablePumpCount = fanChannels.Count(channel => channel.Kind == FanChannelKind.Pump);
        // Names are deduplicated and sorted ignoring case, so "ChipA" and "chipa" yield one entry
        // spelled as its first occurrence.
        var controllers = fanChannels
            .Select(channel => channel.HardwareName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var movementChannels = fanChannels.Any(channel => channel.Kind is FanChannelKind.Cpu or FanChannelKind.Case or FanChannelKind.Pump);
        var controllableMovementChannels = fanChannels.Any(channel =>
            channel.IsControllable && channel.Kind is FanChannelKind.Cpu or FanChannelKind.Case or FanChannelKind.Pump);
        // For example, a non-controllable Cpu channel plus a controllable Case channel gives
        // Supported, and only non-controllable Pump channels give PartiallySupported. An empty
        // list or only other kinds gives Unsupported.
        var fanControlCapability = controllableMovementChannels
            ? CapabilitySupport.Supported
            : movementChannels
                ? CapabilitySupport.PartiallySupported
                : CapabilitySupport.Unsupported;

        return new MotherboardSensorInventory(
            motherboardDiscovered,
            superIoDiscovered,
            embeddedControllerDiscovered,
            rawFanSensorCount,
            fanChannels.Count,
            detectablePumpCount,
            motherboardTemperatureAvailable,
            controllers,
            fanControlCapability);
    }
}
