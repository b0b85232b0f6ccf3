using LibreHardwareMonitor.Hardware;
using Sentinel.Core.Hardware.Models;

namespace Sentinel.Core.Hardware.Providers;

internal interface IHardwareSnapshotProvider : IDisposable
{
    HardwareSnapshot ReadSnapshot();
}

internal interface ICpuTemperatureFallbackProvider : IDisposable
{
    SensorReading TryReadCpuTemperature(string cpuName);
}

/// <summary>
/// Refreshes every hardware node and its sub-hardware when the computer accepts it.
/// </summary>
internal sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer) => computer.Traverse(this);

    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (IHardware subHardware in hardware.SubHardware) subHardware.Accept(this);
    }

    public void VisitSensor(ISensor sensor) { }

    public void VisitParameter(IParameter parameter) { }
}
