/*
 * Writes a recording as CSV rows under _recorderSync. StartRecorder opens a new file, writes the
 * header for the mode and, unless the mode is Frame, writes a first sensor row and starts the
 * one-second timer. WriteFrameRow is fed per frame and WriteSensorRow per tick; both go through
 * WriteRow, which pads the columns of the other kind. WriteSensorRow also stops the recording once
 * its end time has passed, and StopRecorder closes the file and halts the timer.
 */
using System.Globalization;
using System.IO;

namespace UltraHUD;

/// <summary>
/// The timed log: a CSV file in Documents\UltraHUD. Frame rows are the game's counted frames as
/// each sample takes them; sensor rows are SensorSnapshots that _sensorSnapshotTimer takes every
/// second. Both modes write both kinds in one file, each row leaving the other kind's columns
/// empty.
/// </summary>
public sealed partial class UltraHUDTracker
{
    private static readonly TimeSpan SensorRowPeriod = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The order of these columns must match the value arrays built in WriteFrameRow and
    /// WriteSensorRow.
    /// </summary>
    private static readonly string[] FrameColumns = { "Game", "Fps", "FrameTimeMs", "GpuTimeMs", "CpuBusyMs", "RenderWaitMs", "GameSpike", "SystemSpike", "GameSpikes", "SystemSpikes" };
    private static readonly string[] SensorColumns = { "CpuName", "CpuLoad", "CpuTemp", "CpuClk", "CpuPower", "CpuFan", "GpuName", "GpuLoad", "GpuTemp", "GpuClk", "GpuPower", "GpuFan", "VramTemp", "RamUsed", "RamClk", "VramUsed", "VramClk", "DiskC", "DiskD" };

    /// <summary>
    /// Guards the writer and the mode between the timer thread and the callers.
    /// </summary>
    private readonly object _recorderSync = new();
    private StreamWriter? _recorderWriter;
    private LogOutputMode _recorderMode;
    private DateTime? _recorderEndsAt;

    public bool IsRecorderActive => _recorderWriter != null;
    public DateTime? RecorderEndsAt => _recorderEndsAt;

    /// <summary>
    /// Returns false when a recording is already running, when there is no Documents folder, or
    /// when the file can't be created.
    /// </summary>
    public bool StartRecorder(TimeSpan duration, LogOutputMode mode)
    {
        lock (_recorderSync)
        {
            // Where no Documents folder exists (on Linux, ~/Documents), the path is empty.
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (_recorderWriter != null || documents.Length == 0)
                return false;
            try
            {
                string folder = Directory.CreateDirectory(Path.Combine(documents, "UltraHUD")).FullName;
                // The name has one-second resolution. CreateNew throws if the file exists, so a
                // second start of the same mode within that second fails.
                string path = Path.Combine(folder, $"UltraHUD_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{mode}.csv");
                // FileShare.Read lets other programs read the file while it is being written.
                _recorderWriter = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
            }
            catch
            {
                return false;
            }

            _recorderMode = mode;
            // Local time, the same clock that StopRecorderWhenDue compares against.
            _recorderEndsAt = DateTime.Now + duration;
            var header = new List<string> { "Type", "Time" };
            // Header width by mode: Frame gives 2 + 10 columns, Hardware gives 2 + 19, and any
            // other mode gives all 31.
            if (mode != LogOutputMode.Hardware)
                header.AddRange(FrameColumns);
            if (mode != LogOutputMode.Frame)
                header.AddRange(SensorColumns);
            _recorderWriter.WriteLine(string.Join(",", header));
        }

        // Runs outside the lock, because WriteSensorRow takes it again through WriteRow.
        if (mode != LogOutputMode.Frame)
        {
            WriteSensorRow();
            _sensorSnapshotTimer.Change(SensorRowPeriod, SensorRowPeriod);
        }
        return true;
    }

    public void StopRecorder()
    {
        lock (_recorderSync)
        {
            // The timer is halted whether or not this mode started it.
            _sensorSnapshotTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _recorderWriter?.Dispose();
            _recorderWriter = null;
            _recorderEndsAt = null;
        }
    }

    private void StopRecorderWhenDue()
    {
        // A null end time makes the lifted comparison false, so nothing stops.
        if (DateTime.Now >= _recorderEndsAt)
            StopRecorder();
    }

    private void WriteFrameRow(FrameData frame, double ms, VisibleSpikeKind spike)
    {
        // This early check runs without the lock; WriteRow checks again under it before writing.
        if (_recorderWriter == null || _recorderMode == LogOutputMode.Hardware)
            return;

        var summary = SummarizeVisibleSpikes();
        var row = new SpikeFrameData
        {
            Time = DateTime.Now,
            Game = _currentGame,
            Fps = 1000 / _recentFrames.AverageMs,
            Frametime = ms,
            GpuTime = frame.GpuTimeMs ?? double.NaN,
            CpuTime = frame.CpuBusyMs ?? double.NaN,
            RenderWait = frame.RenderWaitMs ?? double.NaN,
            IsGameSpike = spike == VisibleSpikeKind.Game,
            IsSystemSpike = spike == VisibleSpikeKind.System,
            GameSpikes = summary.GameSpikeCount,
            SystemSpikes = summary.SystemSpikeCount
        };
        WriteRow("frame", row.Time, new[]
        {
            Csv(row.Game), Csv(row.Fps), Csv(row.Frametime), Csv(row.GpuTime), Csv(row.CpuTime), Csv(row.RenderWait),
            row.IsGameSpike ? "1" : "0", row.IsSystemSpike ? "1" : "0", Csv(row.GameSpikes), Csv(row.SystemSpikes)
        }, null);
    }

    /// <summary>
    /// A sensor row from the newest hardware sample and the disks; _sensorSnapshotTimer's tick.
    /// </summary>
    private void WriteSensorRow()
    {
        StopRecorderWhenDue();
        if (_recorderWriter == null)
            return;

        // Every sample replaces _latestHardware whole, so this row may stamp it with its own time.
        var snapshot = _latestHardware;
        snapshot.Time = DateTime.Now;
        // ReadDisk can add to _diskCounters, so the dictionary is locked while both drives are
        // read.
        lock (_diskCounters)
        {
            snapshot.DiskC = ReadDisk("C:");
            snapshot.DiskD = ReadDisk("D:");
        }
        WriteRow("sensor", snapshot.Time, null, new[]
        {
            Csv(snapshot.CpuName), Csv(snapshot.CpuLoad), Csv(snapshot.CpuTemp), Csv(snapshot.CpuClk), Csv(snapshot.CpuPower), Csv(snapshot.CpuFan),
            Csv(snapshot.GpuName), Csv(snapshot.GpuLoad), Csv(snapshot.GpuTemp), Csv(snapshot.GpuClk), Csv(snapshot.GpuPower), Csv(snapshot.GpuFan),
            Csv(snapshot.VramTemp), Csv(snapshot.RamUsed), Csv(snapshot.RamClk), Csv(snapshot.VramUsed), Csv(snapshot.VramClk),
            Csv(snapshot.DiskC), Csv(snapshot.DiskD)
        });
    }

    /// <summary>
    /// One row in the columns of the recording's mode; the kind of values a row lacks are left
    /// empty.
    /// </summary>
    private void WriteRow(string type, DateTime time, string[]? frameValues, string[]? sensorValues)
    {
        lock (_recorderSync)
        {
            if (_recorderWriter == null)
                return;
            // Invariant culture with milliseconds, so the time cell never holds a comma.
            var cells = new List<string> { type, time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) };
            if (_recorderMode != LogOutputMode.Hardware)
                cells.AddRange(frameValues ?? Enumerable.Repeat("", FrameColumns.Length));
            if (_recorderMode != LogOutputMode.Frame)
                cells.AddRange(sensorValues ?? Enumerable.Repeat("", SensorColumns.Length));
            _recorderWriter.WriteLine(string.Join(",", cells));
        }
    }

    /// <summary>
    /// NaN or infinity becomes an empty cell; 1234.56789 becomes "1234.568".
    /// </summary>
    private static string Csv(double value) =>
        double.IsFinite(value) ? value.ToString("0.###", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Quotes a text holding a comma, a quote or a newline and doubles inner quotes, so a,"b"
    /// becomes "a,""b""".
    /// </summary>
    private static string Csv(string text) =>
        text.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
}
