/*
 * Turns LibreHardwareMonitor sensors, Windows performance counters, the NIC byte totals and G Hub
 * battery events into HUD sensors. ReadHardware gathers one SensorSnapshot; WriteHardwareSensors
 * publishes it through Api.Upsert, adds the RAM and VRAM figures, and keeps it in _latestHardware,
 * where the recorder's sensor rows read it. The disk and GPU engine counters are created on first
 * use and cached between calls. The Logitech handlers fill _logitechDevices from the service's
 * events, and WriteLogitechSensors publishes whatever that table holds at the time it is called.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using LibreHardwareMonitor.Hardware;

namespace UltraHUD;

/// <summary>
/// The hardware readings (LibreHardwareMonitor, RAM through kernel32 and WMI, the Windows disk and
/// GPU engine counters), the network and the Logitech batteries. A reading this machine can't
/// give leaves its sensor without a value.
/// </summary>
public sealed partial class UltraHUDTracker
{
    /// <summary>
    /// The WMI query runs once, on the first read of Value, and its result is kept for the
    /// tracker's life, including a null one.
    /// </summary>
    private readonly Lazy<int?> _ramMtPerSecond = new(GetRamConfiguredMtPerWmi);
    private readonly LogitechBatteryService _logitech = new();
    /// <summary>
    /// Keyed by the device id G Hub reports. The value holds the sensor key the device maps to, its
    /// display text and its percent. The event handlers and WriteLogitechSensors both use it, so
    /// every access takes its lock.
    /// </summary>
    private readonly Dictionary<string, (string Key, string Text, double Percent)> _logitechDevices = new();
    private double? _vramClockMhz;
    private SensorSnapshot _latestHardware = new();
    /// <summary>
    /// Cumulative byte totals of the previous network sample. It is null until the first call, so
    /// that call publishes no rate.
    /// </summary>
    private (long Received, long Sent, DateTime Utc)? _lastNetworkTotals;

    private SensorSnapshot ReadHardware()
    {
        // Only the first CPU found is read.
        var cpu = _computer.Hardware.FirstOrDefault(hardware => hardware.HardwareType == HardwareType.Cpu);
        var gpu = ActiveGpu();
        // Core clock sensors are matched by "Core" case-sensitively and kept only with a positive
        // value; a null value fails the lifted comparison. The average becomes CpuClk: cores at
        // 4000, 4200, 4400 and 4600 give 4300.
        var coreClocks = cpu == null
            ? new List<double>()
            : SensorsOf(cpu).Where(sensor => sensor.SensorType == SensorType.Clock && sensor.Name.Contains("Core") && sensor.Value > 0).Select(sensor => (double)sensor.Value!.Value).ToList();
        // Every mainboard is kept, because the CPU fan is searched on each one in turn.
        var boards = _computer.Hardware.Where(hardware => hardware.HardwareType == HardwareType.Motherboard).ToList();

        // ReadSensor tries its names in order, and "" last takes any sensor of that type. GPU load
        // falls back to the Windows engine counters. A value still missing becomes NaN, which Csv
        // writes as an empty cell.
        var snapshot = new SensorSnapshot
        {
            Time = DateTime.Now,
            CpuName = cpu?.Name ?? "CPU",
            CpuLoad = ReadSensor(cpu, SensorType.Load, "Total") ?? double.NaN,
            CpuTemp = ReadSensor(cpu, SensorType.Temperature, "Package", "Tctl", "") ?? double.NaN,
            CpuClk = coreClocks.Count > 0 ? coreClocks.Average() : double.NaN,
            CpuPower = ReadSensor(cpu, SensorType.Power, "Package", "") ?? double.NaN,
            // Fans hang on the mainboard's sensor chip, not on the CPU.
            CpuFan = boards.Select(board => ReadSensor(board, SensorType.Fan, "CPU", "")).FirstOrDefault(rpm => rpm != null) ?? double.NaN,
            GpuName = gpu?.Name ?? "GPU",
            GpuLoad = ReadSensor(gpu, SensorType.Load, "GPU Core") ?? ReadGpuEngineLoad(gpu) ?? double.NaN,
            GpuTemp = ReadSensor(gpu, SensorType.Temperature, "GPU Core", "") ?? double.NaN,
            GpuClk = ReadSensor(gpu, SensorType.Clock, "GPU Core") ?? double.NaN,
            GpuPower = ReadSensor(gpu, SensorType.Power, "Package", "") ?? double.NaN,
            GpuFan = ReadSensor(gpu, SensorType.Fan, "") ?? double.NaN,
            VramTemp = ReadSensor(gpu, SensorType.Temperature, "Memory") ?? double.NaN
        };
        // The VRAM clock is also kept in the field, and the text is set only when a value exists.
        _vramClockMhz = ReadSensor(gpu, SensorType.Clock, "GPU Memory");
        if (_vramClockMhz != null)
            snapshot.VramClk = $"{_vramClockMhz:0} MHz";
        // The first access here triggers the WMI query.
        if (_ramMtPerSecond.Value != null)
            snapshot.RamClk = $"{_ramMtPerSecond.Value} MT/s";
        return snapshot;
    }

    /// <summary>
    /// Writes the cpu.*, gpu.*, ram.pct and vram.pct sensors; gives the RAM and VRAM load for the
    /// graphs.
    /// </summary>
    private (double? RamPct, double? VramPct) WriteHardwareSensors(SensorSnapshot hardware)
    {
        WriteSensor("cpu.load", "CPU Load", hardware.CpuLoad, "%");
        WriteSensor("cpu.clk", "CPU Clock", hardware.CpuClk, "MHz");
        WriteSensor("cpu.temp", "CPU Temp", hardware.CpuTemp, "°C");
        WriteSensor("cpu.power", "CPU Power", hardware.CpuPower, "W", "0.0");
        WriteSensor("cpu.fan", "CPU Fan", hardware.CpuFan, "RPM");
        WriteSensor("gpu.load", "GPU Load", hardware.GpuLoad, "%");
        WriteSensor("gpu.clk", "GPU Clock", hardware.GpuClk, "MHz");
        WriteSensor("gpu.temp", "GPU Temp", hardware.GpuTemp, "°C");
        WriteSensor("gpu.power", "GPU Power", hardware.GpuPower, "W", "0.0");
        WriteSensor("gpu.fan", "GPU Fan", hardware.GpuFan, "RPM");

        // RAM is read only on Windows. A total of 0 means no usable reading, so ramPct stays null
        // and the sensor's text is empty.
        double? ramPct = null;
        if (OperatingSystem.IsWindows())
        {
            var (usedGb, totalGb, loadPct) = WinMem.GetPhysicalRam();
            if (totalGb > 0)
            {
                ramPct = loadPct;
                hardware.RamUsed = $"{usedGb:0.0} / {totalGb:0.0} GB";
            }
        }
        Api.Upsert("ram.pct", "RAM", ramPct, "%", ramPct == null ? "" : hardware.RamUsed);

        var gpu = ActiveGpu();
        // The SmallData values are in MB. Used 6144 and total 8192 give 75 % and "6.0 / 8.0 GB". A
        // null total fails the lifted "> 0" test.
        double? vramUsedMb = ReadSensor(gpu, SensorType.SmallData, "GPU Memory Used");
        double? vramTotalMb = ReadSensor(gpu, SensorType.SmallData, "GPU Memory Total");
        double? vramPct = null;
        if (vramUsedMb != null && vramTotalMb > 0)
        {
            vramPct = 100 * vramUsedMb / vramTotalMb;
            hardware.VramUsed = $"{vramUsedMb / 1024:0.0} / {vramTotalMb / 1024:0.0} GB";
        }
        Api.Upsert("vram.pct", "VRAM", vramPct, "%", vramPct == null ? "" : hardware.VramUsed);

        // The snapshot is stored after RamUsed and VramUsed are filled, so recorder rows include
        // them.
        _latestHardware = hardware;
        return (ramPct, vramPct);
    }

    /// <summary>
    /// net.down and net.up: the bytes of every interface that is up, loopback aside, since the
    /// last sample.
    /// </summary>
    private void WriteNetworkSensors(DateTime nowUtc)
    {
        double? down = null, up = null;
        try
        {
            long received = 0, sent = 0;
            // Sums the cumulative counters over the interfaces that are up, leaving loopback out.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                var statistics = nic.GetIPStatistics();
                received += statistics.BytesReceived;
                sent += statistics.BytesSent;
            }

            // A rate needs a previous sample and a clock that moved forward; otherwise the seconds
            // could be zero or negative.
            if (_lastNetworkTotals is { } last && nowUtc > last.Utc)
            {
                double seconds = (nowUtc - last.Utc).TotalSeconds;
                // A drop in the total, such as an interface leaving the sum, is clamped to 0.
                // Example: 5,000,000 more bytes over 2 s gives 2,500,000 B/s, published as 2.5
                // MB/s.
                down = Math.Max(0, received - last.Received) / seconds;
                up = Math.Max(0, sent - last.Sent) / seconds;
            }
            // The totals are stored even on the first call, which is what makes the next call's
            // rate possible.
            _lastNetworkTotals = (received, sent, nowUtc);
        }
        catch
        {
        }

        // A null rate stays null through the division, so the sensor gets no value and an empty
        // text.
        Api.Upsert("net.down", "Download", down / 1_000_000.0, "MB/s", down == null ? "" : FormatThroughput(down.Value));
        Api.Upsert("net.up", "Upload", up / 1_000_000.0, "MB/s", up == null ? "" : FormatThroughput(up.Value));
    }

    /// <summary>
    /// "12 % R 1.000 MB/s W 0.000 MB/s" for a drive such as "C:", from the Windows disk counters;
    /// "N/A" where they can't be had.
    /// </summary>
    private string ReadDisk(string drive)
    {
        if (!OperatingSystem.IsWindows())
            return "N/A";
        try
        {
            // Each drive's counter set is built once and cached. A drive without a LogicalDisk
            // instance caches an empty set, so it isn't probed again and keeps returning "N/A".
            if (!_diskCounters.TryGetValue(drive, out var counters))
            {
                counters = new DiskCounterSet();
                if (PerformanceCounterCategory.InstanceExists(drive, "LogicalDisk"))
                {
                    counters.Load = new PerformanceCounter("LogicalDisk", "% Disk Time", drive, true);
                    counters.Read = new PerformanceCounter("LogicalDisk", "Disk Read Bytes/sec", drive, true);
                    counters.Write = new PerformanceCounter("LogicalDisk", "Disk Write Bytes/sec", drive, true);
                }
                _diskCounters[drive] = counters;
            }
            if (counters.Load == null || counters.Read == null || counters.Write == null)
                return "N/A";
            // "% Disk Time" can run above 100, so it is capped. The rates are formatted by
            // FormatThroughput.
            return $"{Math.Min(100, counters.Load.NextValue()):0} % R {FormatThroughput(counters.Read.NextValue())} W {FormatThroughput(counters.Write.NextValue())}";
        }
        catch
        {
            return "N/A";
        }
    }

    /// <summary>
    /// For a GPU that reports no load sensor: the 3D engines' utilization from the Windows "GPU
    /// Engine" counters, summed over every process (and every GPU) as Task Manager does.
    /// </summary>
    private double? ReadGpuEngineLoad(IHardware? gpu)
    {
        if (gpu == null || !OperatingSystem.IsWindows())
            return null;
        try
        {
            // The 3D engine instances are listed afresh on every call, because processes start and
            // end.
            var instances = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Where(name => name.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase))
                .ToHashSet();
            // Counters whose instance has disappeared are disposed and forgotten.
            foreach (var gone in _gpuEngineCounters.Keys.Where(name => !instances.Contains(name)).ToList())
            {
                _gpuEngineCounters[gone].Dispose();
                _gpuEngineCounters.Remove(gone);
            }
            // New instances get a read-only counter that is kept for later calls.
            foreach (var name in instances.Where(name => !_gpuEngineCounters.ContainsKey(name)))
                _gpuEngineCounters[name] = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
            // The per-process sum is capped, so processes at 60 and 50 give 100.
            return Math.Min(100, _gpuEngineCounters.Values.Sum(counter => counter.NextValue()));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the hardware's own sensors and, recursively, those of every sub-hardware.
    /// </summary>
    private static IEnumerable<ISensor> SensorsOf(IHardware hardware) =>
        hardware.Sensors.Concat(hardware.SubHardware.SelectMany(SensorsOf));

    /// <summary>
    /// The first sensor of the type whose name holds one of the names, tried in their order ("" takes
    /// any), among those with a value.
    /// </summary>
    private static double? ReadSensor(IHardware? hardware, SensorType type, params string[] names)
    {
        if (hardware == null)
            return null;
        // Only sensors of the type that hold a value are kept. The list is built once and searched
        // once per name.
        var sensors = SensorsOf(hardware).Where(sensor => sensor.SensorType == type && sensor.Value.HasValue).ToList();
        // With names "Package" then "", a sensor containing "Package" wins; failing that, the
        // first sensor of the type is used.
        return names
            .Select(name => sensors.FirstOrDefault(sensor => sensor.Name.Contains(name, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(sensor => sensor != null)?.Value;
    }

    /// <summary>
    /// G Hub's battery reports become logi.headset and logi.mouse, told apart by the device's
    /// name ("Headset" or "Mouse" in it); both show "--" while G Hub is away.
    /// </summary>
    private void StartLogitech()
    {
        _logitech.OnBatteryUpdate += (id, name, percent, charging) =>
        {
            // "headset" is tested first, so a name holding both words counts as a headset. A
            // device with neither word is ignored.
            string? key = name.Contains("headset", StringComparison.OrdinalIgnoreCase) ? "logi.headset"
                : name.Contains("mouse", StringComparison.OrdinalIgnoreCase) ? "logi.mouse"
                : null;
            if (key == null)
                return;
            lock (_logitechDevices)
                _logitechDevices[id] = (key, $"{name} {percent} %{(charging ? " (charging)" : "")}", percent);
        };
        _logitech.OnDevicePresenceChanged += present =>
        {
            lock (_logitechDevices)
            {
                // Ids absent from the presence list are dropped, which turns their sensor back to
                // "--".
                foreach (var gone in _logitechDevices.Keys.Where(id => !present.Contains(id)).ToList())
                    _logitechDevices.Remove(gone);
            }
        };
        _logitech.OnDisconnected += () =>
        {
            lock (_logitechDevices)
                _logitechDevices.Clear();
        };
        // Both sensors are published before the service starts, so they exist showing "--".
        WriteLogitechSensors();
        // The service runs on a thread-pool task whose result is not awaited.
        _ = Task.Run(_logitech.StartAsync);
    }

    private void WriteLogitechSensors()
    {
        lock (_logitechDevices)
        {
            // For each sensor key, the first device mapped to it is used; a second device with the
            // same key is not shown.
            foreach (var (key, label) in new[] { ("logi.headset", "Headset"), ("logi.mouse", "Mouse") })
            {
                var device = _logitechDevices.Values.FirstOrDefault(entry => entry.Key == key);
                // With no device, the default tuple has a null Key and Text, which gives no value
                // and the text "--".
                Api.Upsert(key, label, device.Key == null ? null : device.Percent, "%", device.Text ?? "--");
            }
        }
    }
}
