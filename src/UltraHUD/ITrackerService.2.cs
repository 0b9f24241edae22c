using System;

namespace UltraHUD
{
    /// <summary>
    /// Contract for the tracker behind the overlay; disposing it releases whatever Start acquired,
    /// so callers own one instance for the overlay's lifetime.
    /// </summary>
    public interface ITrackerService : IDisposable
    {
        SensorState Api { get; }
        event Action Updated;
        bool IsRunning { get; }
        bool IsPresentMonRunning { get; }
        bool IsRecorderActive { get; }
        int CurrentIntervalMs { get; }
        string CurrentProcessName { get; }
        string DiagnosticsText { get; }
        /// <summary>
        /// Null when no recording is active.
        /// </summary>
        DateTime? RecorderEndsAt { get; }

        void Start();
        void Stop();
        /// <summary>
        /// Changes the sampling period reported back through CurrentIntervalMs.
        /// </summary>
        void SetInterval(int intervalMs);
        void ConfigureGeneratedFrameHandling(bool includeGeneratedFrames);
        /// <summary>
        /// A frame counts as a spike only when it passes both the absolute minimumSpikeMs and the
        /// relative percentage threshold.
        /// </summary>
        void ConfigureSpikeDetection(bool isEnabled, double minimumSpikeMs, double relativeThresholdPercent);
        bool EnsurePresentMonRunning();
        /// <summary>
        /// Returns false when recording could not begin; StopRecorder ends it before
        /// RecorderEndsAt.
        /// </summary>
        bool StartRecorder(TimeSpan duration, LogOutputMode mode);
        void StopRecorder();
        void SetSensorTracked(string key, bool isTracked);
        /// <summary>
        /// graphType selects which metric's history is returned; startAtZero anchors the vertical
        /// axis at zero instead of the data minimum.
        /// </summary>
        UltraHUDTracker.MetricGraphSnapshot GetGraphSnapshot(string graphType, bool startAtZero = true);
        void RenderFtGraph(System.Windows.Controls.Canvas canvas, System.Windows.Media.Brush accentBrush = null, System.Windows.Media.Brush labelBrush = null, System.Windows.Media.FontFamily labelFontFamily = null, double labelFontSize = 16.0, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, System.Windows.Media.Brush peakBrush = null, double peakThickness = 0.0, System.Windows.Media.Brush lineBrush = null);
        void RenderFpsGraph(System.Windows.Controls.Canvas canvas, System.Windows.Media.Brush accentBrush = null, System.Windows.Media.Brush labelBrush = null, System.Windows.Media.FontFamily labelFontFamily = null, double labelFontSize = 16.0, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, System.Windows.Media.Brush peakBrush = null, double peakThickness = 0.0, System.Windows.Media.Brush lineBrush = null);
        void SyncSessionFromCurrentState();
    }
}
