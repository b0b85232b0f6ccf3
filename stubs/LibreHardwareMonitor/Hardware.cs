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
    int Index { get; }
    /// <summary>The fan control behind a Control sensor; null when the sensor controls nothing.</summary>
    IControl? Control { get; }
    Identifier Identifier { get; }
}

public enum ControlMode
{
    Undefined,
    Software,
    Default,
}

/// <summary>A software-driven control: SetSoftware enters Software mode, SetDefault leaves it.</summary>
public interface IControl
{
    ControlMode ControlMode { get; }
    float SoftwareValue { get; }
    float MinSoftwareValue { get; }
    float MaxSoftwareValue { get; }
    void SetSoftware(float value);
    void SetDefault();
}

/// <summary>A path-like id such as "/gpu-nvidia/0"; its text is the path.</summary>
public class Identifier(params string[] parts)
{
    public override string ToString() => "/" + string.Join("/", parts);
}

public interface IParameter { }

/// <summary>Walks the computer, its hardware, their sensors and parameters.</summary>
public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    string Name { get; }
    IEnumerable<ISensor> Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

/// <summary>The machine seen by the library. Opened here, it finds no hardware.</summary>
public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open() { }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (IHardware hardware in _hardware) hardware.Accept(visitor);
    }
}
