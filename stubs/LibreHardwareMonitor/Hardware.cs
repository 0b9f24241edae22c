// Stand-in for LibreHardwareMonitorLib (not served here): only the members UltraHUD calls.
// Its Computer lists this machine's CPU from /proc and no other hardware; on Windows the real package takes its place.
namespace LibreHardwareMonitor.Hardware;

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
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
}
