/*
 * Declares the recorder part of the tracker service: a sampling interval, spike-detection
 * thresholds, a timed recording with an output mode, and graph snapshots by type name.
 */
using System;

namespace UltraHUD
{
    public partial interface ITrackerService : IDisposable
    {
        bool IsRecorderActive { get; }
        DateTime? RecorderEndsAt { get; }

        void SetInterval(int intervalMs);
        void ConfigureSpikeDetection(bool isEnabled, double minimumSpikeMs, double relativeThresholdPercent);
        /// <summary>
        /// The bool result lets a start request report failure.
        /// </summary>
        bool StartRecorder(TimeSpan duration, LogOutputMode mode);
        void StopRecorder();
        UltraHUDTracker.MetricGraphSnapshot GetGraphSnapshot(string graphType, bool startAtZero = true);
    }
}
