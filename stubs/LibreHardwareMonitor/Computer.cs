// Stand-in for LibreHardwareMonitorLib (not served here): only the members UltraHUD calls.
namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    public void Open() { }
    public void Close() { }
    public void Traverse(IVisitor visitor) { }
}
