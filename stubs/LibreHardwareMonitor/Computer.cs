// Stand-in for LibreHardwareMonitorLib (not served here): only the members UltraHUD calls.
// This Computer lists this machine's CPU (load from /proc/stat, clock from /proc/cpuinfo, where
// those files exist) and no other hardware. The program builds against it on every system; on
// Windows, with no /proc, it lists no hardware: CPU and GPU readings there need the
// LibreHardwareMonitorLib package in its place.
namespace LibreHardwareMonitor.Hardware;

public class Computer : IComputer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    public void Open()
    {
        _hardware.Clear();
        if (IsCpuEnabled && File.Exists(ProcCpu.StatPath))
            _hardware.Add(new ProcCpu());
    }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware.ToList())
            hardware.Accept(visitor);
    }
}

internal sealed class ProcSensor : ISensor
{
    public ProcSensor(string name, SensorType type)
    {
        Name = name;
        SensorType = type;
    }

    public string Name { get; }
    public SensorType SensorType { get; }
    public float? Value { get; set; }
}

/// <summary>
/// The CPU as /proc shows it: total load between two updates, and the mean core clock.
/// </summary>
internal sealed class ProcCpu : IHardware
{
    internal const string StatPath = "/proc/stat";
    private const string CpuInfoPath = "/proc/cpuinfo";

    private readonly ProcSensor _load = new("CPU Total", SensorType.Load);
    private readonly ProcSensor _clock = new("CPU Core", SensorType.Clock);
    private ulong _lastIdle;
    private ulong _lastTotal;

    public ProcCpu()
    {
        Name = ReadCpuInfo("model name").FirstOrDefault() ?? "CPU";
        Sensors = File.Exists(CpuInfoPath) ? new ISensor[] { _load, _clock } : new ISensor[] { _load };
    }

    public string Name { get; }
    public HardwareType HardwareType => HardwareType.Cpu;
    public Identifier Identifier { get; } = new("cpu", "0");
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; } = Array.Empty<IHardware>();

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);

    public void Update()
    {
        // First line of /proc/stat: "cpu user nice system idle iowait irq softirq steal ...".
        var fields = File.ReadLines(StatPath).First().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var ticks = fields.Skip(1).Take(8).Select(ulong.Parse).ToArray();
        ulong idle = ticks[3] + (ticks.Length > 4 ? ticks[4] : 0);
        ulong total = ticks.Aggregate(0UL, (sum, tick) => sum + tick);
        if (_lastTotal > 0 && total > _lastTotal)
            _load.Value = (float)(100.0 * (1.0 - (double)(idle - _lastIdle) / (total - _lastTotal)));
        _lastIdle = idle;
        _lastTotal = total;

        var clocks = ReadCpuInfo("cpu MHz")
            .Select(text => double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mhz) ? mhz : 0)
            .Where(mhz => mhz > 0)
            .ToList();
        _clock.Value = clocks.Count > 0 ? (float)clocks.Average() : null;
    }

    private static IEnumerable<string> ReadCpuInfo(string field)
    {
        if (!File.Exists(CpuInfoPath))
            return Enumerable.Empty<string>();

        return File.ReadLines(CpuInfoPath)
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2 && parts[0].Trim() == field)
            .Select(parts => parts[1].Trim())
            .ToList();
    }
}
