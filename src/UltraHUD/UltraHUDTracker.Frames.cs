using System.Diagnostics;
using System.Globalization;

namespace UltraHUD;

/// <summary>
/// The frames PresentMon reports, taken in one batch a sample: the game, its frame statistics
/// (present.*) and its spikes.
/// </summary>
public sealed partial class UltraHUDTracker
{
    // The FPS and a spike's "recent average" cover about the last second of frames; the average
    // FPS and the lows about the last ten.
    private const double RecentWindowMs = 1000;
    private const double StatisticsWindowMs = 10_000;

    private readonly FrameWindow _recentFrames = new(RecentWindowMs);
    private readonly FrameWindow _statisticsFrames = new(StatisticsWindowMs);
    private HashSet<string> _gameProcesses = new();
    private HashSet<string> _notGameProcesses = new();
    private string _currentGame = "";
    private double _carriedFrameTimeMs;
    private double _heldFrameTimeMs;
    private double _heldFps;
    private bool _spikeDetectionEnabled;
    private double _minimumSpikeMs;
    private double _relativeSpikeThresholdPercent;
    private DateTime _lastFrameSeenUtc = DateTime.MinValue;
    private DateTime? _lastPresentTickUtc;
    private DateTime? _lastPresentBatchUtc;
    private int _lastPresentBatchCount;

    /// <summary>
    /// The process lists are names separated by commas or semicolons, with or without ".exe", in
    /// any case. A listed game is taken as the game whenever it presents. System processes (the
    /// desktop compositor dwm.exe and this program are always among them) and ignored processes
    /// are never taken as the game. Any other process may be: the one presenting the most frames,
    /// kept while it presents.
    /// </summary>
    private void ConfigureProcessLists(string gameProcesses, string systemProcesses, string ignoredProcesses)
    {
        _gameProcesses = ParseProcessList(gameProcesses);
        _notGameProcesses = ParseProcessList($"dwm;{Process.GetCurrentProcess().ProcessName};{systemProcesses};{ignoredProcesses}");
    }

    private static HashSet<string> ParseProcessList(string list) =>
        (list ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeProcessName)
            .Where(name => name.Length > 0)
            .ToHashSet();

    private static string NormalizeProcessName(string name)
    {
        name = name.Trim().ToLowerInvariant();
        return name.EndsWith(".exe", StringComparison.Ordinal) ? name[..^4] : name;
    }

    /// <summary>
    /// Takes the queued frames and writes the present.* sensors (held for FrameHoldTimeout after
    /// the game's last frame, then cleared). Gives the ft sample (the longest frame time), the FPS
    /// sample and the worst spike among the frames.
    /// </summary>
    private (double FrameTime, double Fps, VisibleSpikeKind Spike, double Peak) ProcessFrames(DateTime nowUtc)
    {
        var batch = _frameReader.TakeAll();
        _lastPresentTickUtc = nowUtc;
        _lastPresentBatchCount = batch.Count;
        if (batch.Count > 0)
            _lastPresentBatchUtc = nowUtc;
        StopRecorderWhenDue();

        string game = ChooseGame(batch, nowUtc);
        if (!string.Equals(game, _currentGame, StringComparison.OrdinalIgnoreCase))
        {
            ResetFrameStatistics();
            _currentGame = game;
        }

        var frames = new List<(FrameData Frame, double Ms)>();
        var spike = VisibleSpikeKind.None;
        double peak = 0;
        foreach (var frame in batch.Where(frame => game.Length > 0 && string.Equals(frame.ProcessName, game, StringComparison.OrdinalIgnoreCase)))
        {
            // A frame left out (a generated one) hands its time on to the next frame counted, so
            // frame times stay the time between the game's own frames.
            if (!IsFrameEligible(frame))
            {
                _carriedFrameTimeMs += frame.FrameTimeMs;
                continue;
            }
            double ms = frame.FrameTimeMs + _carriedFrameTimeMs;
            _carriedFrameTimeMs = 0;

            var kind = ClassifySpike(frame, ms);
            if (kind != VisibleSpikeKind.None && ms > peak)
            {
                spike = kind;
                peak = ms;
            }
            _recentFrames.Add(ms);
            _statisticsFrames.Add(ms);
            frames.Add((frame, ms));
            WriteFrameRow(frame, ms, kind);
        }

        if (frames.Count > 0)
        {
            _lastFrameSeenUtc = nowUtc;
            _heldFrameTimeMs = frames.Max(entry => entry.Ms);
            _heldFps = 1000 / _recentFrames.AverageMs;
            WritePresentSensors(frames);
        }
        else if (nowUtc - _lastFrameSeenUtc > FrameHoldTimeout)
        {
            _heldFrameTimeMs = 0;
            _heldFps = 0;
            WritePresentSensors(frames);
        }
        return (_heldFrameTimeMs, _heldFps, spike, peak);
    }

    /// <summary>
    /// A listed game that presents comes first; then the current game while it presents or
    /// within FrameHoldTimeout of its last frame; then the process with the most frames in the
    /// batch. None is "".
    /// </summary>
    private string ChooseGame(List<FrameData> batch, DateTime nowUtc)
    {
        var presenters = batch
            .GroupBy(frame => frame.ProcessName, StringComparer.OrdinalIgnoreCase)
            .Select(group => (Name: group.Key, Count: group.Count(), Listed: _gameProcesses.Contains(NormalizeProcessName(group.Key))))
            .Where(presenter => presenter.Listed || !_notGameProcesses.Contains(NormalizeProcessName(presenter.Name)))
            .OrderByDescending(presenter => presenter.Listed)
            .ThenByDescending(presenter => presenter.Count)
            .ToList();

        bool keepCurrent = _currentGame.Length > 0
            && (presenters.Any(presenter => string.Equals(presenter.Name, _currentGame, StringComparison.OrdinalIgnoreCase))
                || nowUtc - _lastFrameSeenUtc <= FrameHoldTimeout)
            && (_gameProcesses.Contains(NormalizeProcessName(_currentGame)) || !presenters.Any(presenter => presenter.Listed));
        return keepCurrent ? _currentGame : presenters.FirstOrDefault().Name ?? "";
    }

    /// <summary>
    /// A spike passes both the absolute minimum and the percentage of the average of the game's
    /// recent frames. It is a game spike when the game's own work explains it (CPU busy or GPU
    /// time over half the frame), a system spike when the frame went mostly on waiting (on the
    /// OS, the driver or other programs). Without those columns a spike counts as the game's.
    /// </summary>
    private VisibleSpikeKind ClassifySpike(FrameData frame, double ms)
    {
        if (!_spikeDetectionEnabled || _recentFrames.Count == 0)
            return VisibleSpikeKind.None;
        if (ms < _minimumSpikeMs || ms < _recentFrames.AverageMs * _relativeSpikeThresholdPercent / 100)
            return VisibleSpikeKind.None;

        double? busy = frame.CpuBusyMs is null && frame.GpuTimeMs is null
            ? null
            : Math.Max(frame.CpuBusyMs ?? 0, frame.GpuTimeMs ?? 0);
        return busy is null || busy >= ms / 2 ? VisibleSpikeKind.Game : VisibleSpikeKind.System;
    }

    private void ResetFrameStatistics()
    {
        _recentFrames.Clear();
        _statisticsFrames.Clear();
        _carriedFrameTimeMs = 0;
        _heldFrameTimeMs = 0;
        _heldFps = 0;
    }

    /// <summary>
    /// present.fps is the last second's, present.avg and the lows the last ten seconds'; the 1 %
    /// and 0.1 % lows are the FPS of the average of the slowest 1 % and 0.1 % of frames (at least
    /// one). The times are the means of this batch's frames. No frames clear them all.
    /// </summary>
    private void WritePresentSensors(List<(FrameData Frame, double Ms)> frames)
    {
        bool any = frames.Count > 0;
        WriteSensor("present.fps", "FPS", any ? 1000 / _recentFrames.AverageMs : null, "FPS");
        WriteSensor("present.avg", "Avg FPS", any ? 1000 / _statisticsFrames.AverageMs : null, "FPS");
        WriteSensor("present.low1", "1% Low", any ? 1000 / _statisticsFrames.SlowestAverageMs(0.01) : null, "FPS");
        WriteSensor("present.low01", "0.1% Low", any ? 1000 / _statisticsFrames.SlowestAverageMs(0.001) : null, "FPS");
        WriteSensor("present.ft", "Frame Time", any ? frames.Average(entry => entry.Ms) : null, "ms", "0.0");
        WriteSensor("present.gpu", "GPU Time", Mean(frames, frame => frame.GpuTimeMs), "ms", "0.0");
        WriteSensor("present.cpu", "CPU Busy", Mean(frames, frame => frame.CpuBusyMs), "ms", "0.0");
        WriteSensor("present.cpuwait", "CPU Wait", Mean(frames, frame => frame.CpuWaitMs), "ms", "0.0");
        WriteSensor("present.wait", "Render Wait", Mean(frames, frame => frame.RenderWaitMs), "ms", "0.0");
        Api.Upsert("present.game", "Game", null, "", _currentGame);
    }

    private static double? Mean(List<(FrameData Frame, double Ms)> frames, Func<FrameData, double?> time)
    {
        var values = frames.Select(entry => time(entry.Frame)).Where(value => value != null).ToList();
        return values.Count > 0 ? values.Average() : null;
    }

    /// <summary>
    /// The spikes still on the frame-time graph: each of its samples keeps the worst spike among
    /// its frames, and replaying them through AddSpike counts them by kind with their peaks.
    /// </summary>
    private VisibleSpikeSummary SummarizeVisibleSpikes()
    {
        var state = new SpikeState { gameSpikePeaks = new List<double>(), systemSpikePeaks = new List<double>() };
        foreach (var sample in _graphs["ft"].Samples.Where(sample => sample.Spike != VisibleSpikeKind.None))
        {
            state.currentKind = sample.Spike;
            state.currentPeak = sample.Peak;
            AddSpike(ref state);
        }
        return new VisibleSpikeSummary
        {
            GameSpikeCount = state.gameSpikes,
            GameHistoryText = PeaksText(state.gameSpikePeaks),
            SystemSpikeCount = state.systemSpikes,
            SystemHistoryText = PeaksText(state.systemSpikePeaks)
        };
    }

    private void WriteSpikeSensors()
    {
        var summary = SummarizeVisibleSpikes();
        Api.Upsert("present.gamespikes", "Game Spikes", summary.GameSpikeCount, "", summary.GameHistoryText);
        Api.Upsert("present.sysspikes", "System Spikes", summary.SystemSpikeCount, "", summary.SystemHistoryText);
    }

    /// <summary>
    /// The five newest peaks, newest first: "41.0, 33.2 ms".
    /// </summary>
    private static string PeaksText(List<double> peaks) =>
        peaks.Count == 0
            ? "—"
            : string.Join(", ", Enumerable.Reverse(peaks).Take(5).Select(peak => peak.ToString("0.0", CultureInfo.InvariantCulture))) + " ms";

    /// <summary>
    /// The newest frame times that together just cover the window's span.
    /// </summary>
    private sealed class FrameWindow
    {
        private readonly Queue<double> _frames = new();
        private readonly double _spanMs;
        private double _sumMs;

        public FrameWindow(double spanMs) => _spanMs = spanMs;

        public int Count => _frames.Count;
        public double AverageMs => _frames.Count == 0 ? double.NaN : _sumMs / _frames.Count;

        public void Add(double ms)
        {
            _frames.Enqueue(ms);
            _sumMs += ms;
            while (_frames.Count > 1 && _sumMs - _frames.Peek() >= _spanMs)
                _sumMs -= _frames.Dequeue();
        }

        public void Clear()
        {
            _frames.Clear();
            _sumMs = 0;
        }

        public double SlowestAverageMs(double share)
        {
            int count = Math.Max(1, (int)(_frames.Count * share));
            return _frames.OrderByDescending(ms => ms).Take(count).Average();
        }
    }
}
