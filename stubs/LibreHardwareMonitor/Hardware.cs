// Stand-in for LibreHardwareMonitorLib (not served here): only the members UltraHUD calls.
// The program builds against it on every system; on Windows, with no /proc, it lists no
// hardware: CPU and GPU readings there need the LibreHardwareMonitorLib package in its place.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType
{
    Cpu,
    GpuNvidia,
    GpuAmd,
    GpuIntel,
    Motherboard
}

public enum SensorType
{
    Load,
    Clock,
    Temperature,
    Power,
    Fan,
    SmallData
}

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

public interface IParameter
{
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    Identifier Identifier { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public sealed class Identifier
{
    private readonly string _text;

    public Identifier(params string[] parts) => _text = "/" + string.Join("/", parts);

    public override string ToString() => _text;
}
