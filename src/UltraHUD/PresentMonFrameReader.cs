using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace UltraHUD;

/// <summary>
/// One presented frame as the PresentMon reader hands it to the tracker. Times are in
/// milliseconds; a column that PresentMon didn't write, or wrote as "NA", leaves its time null.
/// </summary>
public sealed class FrameData
{
    public string ProcessName { get; init; } = "";
    public double FrameTimeMs { get; init; }
    public double? GpuTimeMs { get; init; }
    public double? CpuBusyMs { get; init; }
    public double? CpuWaitMs { get; init; }
    public double? RenderWaitMs { get; init; }
    public bool IsGenerated { get; init; }
}

/// <summary>
/// Runs PresentMon with its CSV on standard output and queues each row as a FrameData. Columns are
/// found by their header names, so both the older (1.x, and 2.x with --v1_metrics) and the newer
/// (2.x) layouts are read; see the name lists below.
/// </summary>
internal sealed class PresentMonFrameReader : IDisposable
{
    internal const string Arguments = "--output_stdout --stop_existing_session --session_name UltraHUD";

    // Header names in the order they are tried, matched ignoring case.
    private static readonly string[] ProcessNameColumns = { "Application", "ProcessName" };
    private static readonly string[] FrameTimeColumns = { "MsBetweenPresents", "FrameTime" };
    private static readonly string[] GpuTimeColumns = { "MsGPUActive", "MsGPUBusy", "GPUBusy" };
    private static readonly string[] CpuBusyColumns = { "MsCPUBusy", "CPUBusy" };
    private static readonly string[] CpuWaitColumns = { "MsCPUWait", "CPUWait" };
    // The time from the Present call until the GPU finished the frame: 1.x calls it
    // MsUntilRenderComplete, 2.x MsRenderPresentLatency.
    private static readonly string[] RenderWaitColumns = { "MsRenderPresentLatency", "MsUntilRenderComplete" };
    private static readonly string[] FrameTypeColumns = { "FrameType" };

    private readonly ConcurrentQueue<FrameData> _queue = new();
    private readonly object _sync = new();
    private Dictionary<string, int>? _columns;
    private Process? _process;

    public DateTime? LastEnqueueUtc { get; private set; }
    public int PendingCount => _queue.Count;

    public bool IsRunning
    {
        get
        {
            try { return _process is { HasExited: false }; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Starts PresentMon and reads its output on a background task. PresentMon is a Windows
    /// program; elsewhere, or when the file is missing or won't start, this returns false.
    /// </summary>
    public bool Start(string exePath)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(exePath))
            return false;

        try
        {
            var process = Process.Start(new ProcessStartInfo(exePath, Arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            });
            if (process == null)
                return false;

            lock (_sync)
            {
                _process?.Dispose();
                _process = process;
                _columns = null;
            }
            _ = Task.Run(() => Read(process.StandardOutput));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads CSV lines until the end: the header line names the columns, every later line is a
    /// frame.
    /// </summary>
    public void Read(TextReader output)
    {
        try
        {
            string? line;
            while ((line = output.ReadLine()) != null)
                ReadLine(line);
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Takes every queued frame in one batch.
    /// </summary>
    public List<FrameData> TakeAll()
    {
        var frames = new List<FrameData>(_queue.Count);
        while (_queue.TryDequeue(out var frame))
            frames.Add(frame);
        return frames;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            try
            {
                if (_process is { HasExited: false })
                    _process.Kill();
            }
            catch
            {
            }
            _process?.Dispose();
            _process = null;
        }
    }

    private void ReadLine(string line)
    {
        var fields = line.Split(',');
        Dictionary<string, int>? columns;
        lock (_sync)
        {
            // A frame's own FrameType can read "Application", so a header names a frame time too.
            if (HasColumn(fields, ProcessNameColumns) && HasColumn(fields, FrameTimeColumns))
            {
                _columns = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < fields.Length; i++)
                    _columns.TryAdd(fields[i].Trim(), i);
                return;
            }
            columns = _columns;
        }
        if (columns == null)
            return;

        double? frameTime = Number(fields, columns, FrameTimeColumns);
        if (frameTime is not > 0)
            return;

        string frameType = Text(fields, columns, FrameTypeColumns);
        _queue.Enqueue(new FrameData
        {
            ProcessName = Text(fields, columns, ProcessNameColumns),
            FrameTimeMs = frameTime.Value,
            GpuTimeMs = Number(fields, columns, GpuTimeColumns),
            CpuBusyMs = Number(fields, columns, CpuBusyColumns),
            CpuWaitMs = Number(fields, columns, CpuWaitColumns),
            RenderWaitMs = Number(fields, columns, RenderWaitColumns),
            // 2.x marks frames that a frame-generation technique made (AMD AFMF, Intel XeFG and
            // such), and repeats of an earlier frame; the game rendered only "Application" ones.
            IsGenerated = frameType.Length > 0
                && !frameType.Equals("Application", StringComparison.OrdinalIgnoreCase)
                && !frameType.Equals("NotSet", StringComparison.OrdinalIgnoreCase)
                && !frameType.Equals("Unspecified", StringComparison.OrdinalIgnoreCase)
        });
        LastEnqueueUtc = DateTime.UtcNow;
    }

    private static bool HasColumn(string[] fields, string[] names) =>
        fields.Any(field => names.Contains(field.Trim(), StringComparer.OrdinalIgnoreCase));

    private static string Text(string[] fields, Dictionary<string, int> columns, string[] names)
    {
        foreach (var name in names)
        {
            if (columns.TryGetValue(name, out int index) && index < fields.Length)
                return fields[index].Trim();
        }
        return "";
    }

    private static double? Number(string[] fields, Dictionary<string, int> columns, string[] names) =>
        double.TryParse(Text(fields, columns, names), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
}
