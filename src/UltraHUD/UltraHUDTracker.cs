/*
 * Holds the supporting types for UltraHUDTracker: state holders for bitmap and shape-based graphs,
 * immutable graph snapshots, spike counters, per-disk counter sets, and sensor and per-process
 * snapshots. It also holds the tracker's Dispose, a WMI lookup of RAM speed, a Win32
 * physical-memory query, a flat record of one spike frame, and a LibreHardwareMonitor visitor.
 * Dispose runs Stop and StopRecorder first and only then releases timers, the frame reader, the
 * hardware computer and the performance counters.
 */
using System.Drawing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;
using System.Runtime.CompilerServices;

namespace UltraHUD;

public sealed partial class UltraHUDTracker : ITrackerService, IDisposable
{
    private static readonly TimeSpan PresentMonEnsureCooldown = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FrameHoldTimeout = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// The image and both labels exist from construction, but Bitmap and PixelBuffer stay null
    /// until assigned, so code that draws must check for or create them first.
    /// </summary>
    private sealed class GraphCanvasState
    {
        public System.Windows.Controls.Image ChartImage { get; } = new System.Windows.Controls.Image();
        public System.Windows.Controls.TextBlock MaxLabel { get; } = new System.Windows.Controls.TextBlock();
        public System.Windows.Controls.TextBlock MinLabel { get; } = new System.Windows.Controls.TextBlock();
        public System.Windows.Media.Imaging.WriteableBitmap? Bitmap { get; set; }
        public byte[]? PixelBuffer { get; set; }
    }

    /// <summary>
    /// The polygon and polyline are created once and reused, while the three highlight lists start
    /// empty and hold one element for each shape added to them.
    /// </summary>
    private sealed class VectorGraphCanvasState
    {
        public System.Windows.Shapes.Polygon FillPolygon { get; } = new System.Windows.Shapes.Polygon();
        public System.Windows.Shapes.Polyline LinePolyline { get; } = new System.Windows.Shapes.Polyline();
        public List<System.Windows.Shapes.Line> HighlightLines { get; } = new List<System.Windows.Shapes.Line>();
        public List<System.Windows.Shapes.Ellipse> HighlightDots { get; } = new List<System.Windows.Shapes.Ellipse>();
        public List<System.Windows.Controls.TextBlock> HighlightLabels { get; } = new List<System.Windows.Controls.TextBlock>();
        public System.Windows.Controls.TextBlock MaxLabel { get; } = new System.Windows.Controls.TextBlock();
        public System.Windows.Controls.TextBlock MinLabel { get; } = new System.Windows.Controls.TextBlock();
    }

    /// <summary>
    /// The array members default to empty arrays rather than null, so readers can iterate without
    /// null checks; record equality compares these arrays by reference, not by content.
    /// </summary>
    public sealed record MetricGraphSnapshot
    {
        public double Min { get; init; }
        public double Max { get; init; }
        public double[] Data { get; init; } = Array.Empty<double>();
        public string Unit { get; init; } = "";
        public double ScrollFraction { get; init; }
        public DateTime LastSampleUtc { get; init; }
        public int SampleIntervalMs { get; init; }
        public long SampleCursor { get; init; }
        public int[] HighlightedIndices { get; init; } = Array.Empty<int>();
        public string AggregationHint { get; init; } = "";
    }

    /// <summary>
    /// Sequential layout keeps the Left, Top, Right, Bottom order that the Win32 RECT structure
    /// uses when it is passed to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    private enum VisibleSpikeKind : byte
    {
        None = 0,
        Game = 1,
        System = 2
    }

    /// <summary>
    /// The list fields are null in a default instance, so both lists must be created before
    /// AddSpike runs; copying the struct copies the counters but shares the same lists.
    /// </summary>
    private struct SpikeState
    {
        public VisibleSpikeKind currentKind;
        public int gameSpikes;
        public List<double> gameSpikePeaks;
        public double currentPeak;
        public int systemSpikes;
        public List<double> systemSpikePeaks;
    }

    /// <summary>
    /// The state is taken by ref so the counter increments land in the caller's struct rather than
    /// a copy. For example, with currentKind Game, currentPeak 48.2 and gameSpikes 3, the call
    /// leaves gameSpikes at 4 and appends 48.2 to gameSpikePeaks; None changes nothing.
    /// </summary>
    private static void AddSpike(ref SpikeState state)
    {
        if (state.currentKind == VisibleSpikeKind.Game) { state.gameSpikes++; state.gameSpikePeaks.Add(state.currentPeak); }
        else if (state.currentKind == VisibleSpikeKind.System) { state.systemSpikes++; state.systemSpikePeaks.Add(state.currentPeak); }
    }

    /// <summary>
    /// Each counter may stay null for a disk, which is why every use, Dispose included, goes
    /// through a null-conditional call.
    /// </summary>
    private sealed class DiskCounterSet
    {
        public PerformanceCounter? Load;
        public PerformanceCounter? Read;
        public PerformanceCounter? Write;
    }

    /// <summary>
    /// Real frames always pass; generated frames pass only while _includeGeneratedFrames is set.
    /// </summary>
    private bool IsFrameEligible(FrameData frame) => _includeGeneratedFrames || !frame.IsGenerated;

    /// <summary>
    /// Numeric readings default to 0 and text readings to "N/A", so a snapshot whose sensors were
    /// never read still formats without nulls.
    /// </summary>
    private sealed class SensorSnapshot
    {
        public DateTime Time;
        public string CpuName = "CPU";
        public double CpuLoad;
        public double CpuTemp;
        public double CpuClk;
        public double CpuPower;
        public double CpuFan;
        public string GpuName = "GPU";
        public double GpuLoad;
        public double GpuTemp;
        public double GpuClk;
        public double GpuPower;
        public double GpuFan;
        public double VramTemp;
        public string RamUsed = "N/A";
        public string RamClk = "N/A";
        public string VramUsed = "N/A";
        public string VramClk = "N/A";
        public string DiskC = "N/A";
        public string DiskD = "N/A";
    }

    /// <summary>
    /// Each release sits in its own try/catch so that one failing resource does not stop the others
    /// from being released.
    /// </summary>
    public void Dispose()
    {
        Stop();
        StopRecorder();
        try { _sampleTimer.Dispose(); } catch { }
        try { _sensorSnapshotTimer.Dispose(); } catch { }
        try { _pendingSpikeScreenshotReady.Dispose(); } catch { }
        try { _frameReader.Dispose(); } catch { }
        try { _computer.Close(); } catch { }
        foreach (var disk in _diskCounters.Values)
        {
            try { disk.Load?.Dispose(); } catch { }
            try { disk.Read?.Dispose(); } catch { }
            try { disk.Write?.Dispose(); } catch { }
        }
        foreach (var counter in _gpuEngineCounters.Values)
        {
            try { counter.Dispose(); } catch { }
        }
        // The dictionaries are cleared only after every counter in them has been disposed.
        _diskCounters.Clear();
        _gpuEngineCounters.Clear();
    }

    private sealed class ProcessSnapshot
    {
        public DateTime Time;
        public List<ProcessSnapshotEntry> Entries = new();
    }

    private sealed class ProcessSnapshotEntry
    {
        public string Name = "";
        public double CpuPercent;
        public double? GpuPercent;
        public long WorkingSetBytes;
    }

    private sealed class ProcessCpuSample
    {
        public TimeSpan TotalProcessorTime;
        public DateTime Timestamp;
    }

    /// <summary>
    /// Divides by 1,000,000 (decimal megabytes, not 1,048,576): 2,500,000 bytes per second gives
    /// "2.500 MB/s", written with the current culture's decimal separator.
    /// </summary>
    internal static string FormatThroughput(double bytesPerSecond) => $"{bytesPerSecond / 1_000_000.0:0.000} MB/s";

    private sealed class VisibleSpikeSummary
    {
        public int GameSpikeCount { get; init; }
        public string GameHistoryText { get; init; } = "—";
        public int SystemSpikeCount { get; init; }
        public string SystemHistoryText { get; init; } = "—";
    }
    /// <summary>
    /// Each memory module reports ConfiguredClockSpeed, or Speed when that value is missing, zero
    /// or unparseable. Across all modules the highest value is returned. For example, modules
    /// reporting 3200, and 0 with a Speed of 3600, give 3600. The result is null when no module has
    /// a usable value or the query throws.
    /// </summary>
    private static int? GetRamConfiguredMtPerWmi()
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
            var values = searcher.Get().Cast<System.Management.ManagementObject>()
                .Select(mo =>
                {
                    var configured = mo["ConfiguredClockSpeed"];
                    if (configured != null && int.TryParse(configured.ToString(), out int v) && v > 0) return (int?)v;

                    var speed = mo["Speed"];
                    if (speed != null && int.TryParse(speed.ToString(), out int s) && s > 0) return (int?)s;

                    return null;
                })
                .Where(v => v.HasValue)
                .Select(v => v!.Value)
                .ToList();

            return values.Count > 0 ? values.Max() : null;
        }
        catch
        {
            return null;
        }
    }
}

internal static class WinMem
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    /// <summary>
    /// dwLength has to be set to the struct size before the call. A failed call returns all zeros.
    /// The byte counts are divided by 1024 three times: 17,179,869,184 total and 8,589,934,592
    /// available give 16.0 total and 8.0 used, and the load percent is passed on as Windows reports
    /// it.
    /// </summary>
    public static (double usedGb, double totalGb, int loadPct) GetPhysicalRam()
    {
        var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref mem)) return (0, 0, 0);

        double totalGb = mem.ullTotalPhys / 1024.0 / 1024 / 1024;
        double availGb = mem.ullAvailPhys / 1024.0 / 1024 / 1024;
        double usedGb = totalGb - availGb;
        return (usedGb, totalGb, (int)mem.dwMemoryLoad);
    }

}

/// <summary>
/// Holds the frame timing and hardware readings for one frame in a single flat record; Time and
/// HardwareTime are separate fields, so the frame and the sensor readings can carry different
/// timestamps.
/// </summary>
internal sealed class SpikeFrameData
{
    public DateTime Time;
    public string Game = "";
    public double Fps;
    public double Frametime;
    public double GpuTime;
    public double CpuTime;
    public double RenderWait;
    public double CpuLoad;
    public double CpuTemp;
    public double CpuClk;
    public double CpuPower;
    public double CpuFan;
    public double GpuLoad;
    public double GpuTemp;
    public double GpuClk;
    public double GpuPower;
    public double GpuFan;
    public double VramTemp;
    public double GameSpikes;
    public double SystemSpikes;
    public string CpuName = "";
    public string GpuName = "";
    public string RamUsed = "";
    public string RamClk = "";
    public string VramUsed = "";
    public string VramClk = "";
    public string DiskC = "";
    public string DiskD = "";
    public bool IsGameSpike;
    public bool IsSystemSpike;
    public DateTime HardwareTime;
}

/// <summary>
/// Calls Update on every hardware node and recurses into its sub-hardware, so one Accept call on
/// the computer refreshes all sensor values; sensors and parameters need no action of their own.
/// </summary>
internal sealed class UpdateVisitor : IVisitor
{
    public void VisitComputer(IComputer computer) => computer.Traverse(this);
    public void VisitHardware(IHardware hardware)
    {
        hardware.Update();
        foreach (var sub in hardware.SubHardware) sub.Accept(this);
    }
    public void VisitSensor(ISensor sensor) { }
    public void VisitParameter(IParameter parameter) { }
}
