/*
 * Reads NVIDIA GPU telemetry through LibreHardwareMonitor, with only GPU sensors enabled.
 * DiscoverDevices opens a short-lived Computer to list NVIDIA adapters. An instance binds to one
 * adapter: Initialize must run once before Read, and each Read refreshes that adapter and takes
 * the first finite clock, voltage and control sensors whose names match. Dispose closes the
 * Computer and clears the adapter, so a later Read throws.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Sentinel.Core.GameMode;
internal sealed class LibreHardwareMonitorNvidiaTelemetrySource : INvidiaGameBoostTelemetrySource
{
    private Computer? _computer;
    private IHardware? _device;
    /// <summary>
    /// Sorting ids case-insensitively gives the same order on every call, and the finally block
    /// closes the Computer even when enumeration throws.
    /// </summary>
    public static IReadOnlyList<NvidiaGameBoostDevice> DiscoverDevices(){var computer=CreateComputer();try{computer.Open();return computer.Hardware.Where(static hardware=>hardware.HardwareType==HardwareType.GpuNvidia).Select(static hardware=>new NvidiaGameBoostDevice(hardware.Identifier.ToString(),hardware.Name)).OrderBy(static device=>device.DeviceId,StringComparer.OrdinalIgnoreCase).ToArray();}finally{computer.Close();}}
    /// <summary>
    /// A second call throws because _computer is already set. If no adapter matches, _computer
    /// stays open and assigned, so the caller must call Dispose to close it.
    /// </summary>
    public NvidiaGameBoostDevice Initialize(string deviceId){if(_computer is not null)throw new InvalidOperationException("La source NVIDIA est déjà initialisée.");_computer=CreateComputer();_computer.Open();_device=_computer.Hardware.FirstOrDefault(hardware=>hardware.HardwareType==HardwareType.GpuNvidia&&string.Equals(hardware.Identifier.ToString(),deviceId,StringComparison.OrdinalIgnoreCase));if(_device is null)throw new InvalidOperationException($"GPU NVIDIA introuvable : {deviceId}");return new NvidiaGameBoostDevice(_device.Identifier.ToString(),_device.Name);}
    public NvidiaGameBoostReadout Read(){
        // Update refreshes the sensors first, so the lookups below see current values.
        var device=_device ?? throw new InvalidOperationException("La source NVIDIA n’est pas initialisée."); device.Update();
        // Any name containing "GPU Core" also contains "Core", so the first finite clock sensor
        // with Core in its name wins, in the adapter's sensor order.
        var core=Find(device,SensorType.Clock,sensor=>Contains(sensor.Name,"GPU Core")||Contains(sensor.Name,"Core"));
        var memory=Find(device,SensorType.Clock,sensor=>Contains(sensor.Name,"GPU Memory")||Contains(sensor.Name,"Memory"));
        var voltage=Find(device,SensorType.Voltage,sensor=>Contains(sensor.Name,"GPU Core")||Contains(sensor.Name,"Core"));
        // Control lookups also return the control mode and the software value range alongside the
        // reading.
        var power=FindControl(device,sensor=>Contains(sensor.Name,"Power Limit"));
        var fan=FindControl(device,sensor=>Contains(sensor.Name,"Fan"));
        return new NvidiaGameBoostReadout(core.Value,core.Identifier,memory.Value,memory.Identifier,voltage.Value,voltage.Identifier,power.Value,power.Identifier,fan.Value,fan.Identifier,power.ControlState,fan.ControlState);
    }
    public void Dispose(){_device=null;_computer?.Close();_computer=null;}
    private static Computer CreateComputer()=>new(){IsCpuEnabled=false,IsGpuEnabled=true,IsMemoryEnabled=false,IsMotherboardEnabled=false,IsControllerEnabled=false,IsNetworkEnabled=false,IsStorageEnabled=false};
    /// <summary>
    /// Sensors with no value, or a NaN or infinite value, are skipped, so a missing sensor yields
    /// (null, null) and never a non-finite number.
    /// </summary>
    private static (double? Value,string? Identifier) Find(IHardware device,SensorType type,Func<ISensor,bool> predicate){var sensor=device.Sensors.FirstOrDefault(candidate=>candidate.SensorType==type&&candidate.Value is {} value&&float.IsFinite(value)&&predicate(candidate));var value=sensor?.Value;return(value is null?null:value.Value,sensor?.Identifier.ToString());}
    /// <summary>
    /// The filter already requires a Control, so control is null only when no sensor matched, and
    /// then all three parts are null.
    /// </summary>
    private static (double? Value,string? Identifier,GameBoostControlState? ControlState) FindControl(IHardware device,Func<ISensor,bool> predicate){var sensor=device.Sensors.FirstOrDefault(candidate=>candidate.SensorType==SensorType.Control&&candidate.Control is not null&&candidate.Value is {} value&&float.IsFinite(value)&&predicate(candidate));var control=sensor?.Control;var value=sensor?.Value;return control is null?(null,null,null):(value is null?null:value.Value,sensor!.Identifier.ToString(),new GameBoostControlState(control.ControlMode.ToString(),control.SoftwareValue,control.MinSoftwareValue,control.MaxSoftwareValue));}
    private static bool Contains(string value,string fragment)=>value.Contains(fragment,StringComparison.OrdinalIgnoreCase);
}
