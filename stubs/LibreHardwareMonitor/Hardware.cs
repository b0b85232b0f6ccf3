// Stand-in for the LibreHardwareMonitor sensor library, which NuGet does not serve here.
// It holds only the members this project calls and reports no hardware: an opened Computer
// lists nothing, so every caller takes its own "no sensor" path.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Motherboard,
    SuperIO,
    Cpu,
    Memory,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Storage,
    Network,
    Cooler,
    EmbeddedController,
    Psu,
    Battery,
}

public enum SensorType
{
    Voltage,
    Current,
    Power,
    Clock,
    Temperature,
    Load,
    Frequency,
    Fan,
    Flow,
    Control,
    Level,
    Factor,
    Data,
    SmallData,
    Throughput,
    TimeSpan,
    Energy,
    Noise,
}

public interface ISensor
{
    SensorType SensorType { get; }
    string Name { get; }
    float? Value { get; }
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    string Name { get; }
    IEnumerable<ISensor> Sensors { get; }
    void Update();
}

/// <summary>The machine seen by the library. Opened here, it finds no hardware.</summary>
public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open() { }

    public void Close() => _hardware.Clear();
}
