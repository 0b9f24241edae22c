/*
 * Declares the contract for a disposable tracker service. It covers starting and stopping,
 * read-only sensor, process, PresentMon and GPU state, an Updated event, and methods that draw
 * frame-time and FPS graphs onto a WPF Canvas.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace UltraHUD
{
    public partial interface ITrackerService : IDisposable
    {
        SensorState Api { get; }
        /// <summary>
        /// The event passes no arguments, so handlers must read the properties to get current
        /// values.
        /// </summary>
        event Action Updated;
        bool IsRunning { get; }
        bool IsPresentMonRunning { get; }
        int CurrentIntervalMs { get; }
        string CurrentProcessName { get; }
        string DiagnosticsText { get; }
        IReadOnlyList<TrackerGpuDto> Gpus { get; }
        string PrimaryGpuId { get; }
        string PrimaryGpuName { get; }
        string ActiveGpuId { get; }

        void Start();
        void Stop();
        void ConfigureGeneratedFrameHandling(bool includeGeneratedFrames);
        bool EnsurePresentMonRunning();
        void SetSensorTracked(string key, bool isTracked);
        void RefreshState();
        /// <summary>
        /// One overload takes only the id and the other also takes a name.
        /// </summary>
        void SetPrimaryGpu(string gpuId);
        void SetPrimaryGpu(string gpuId, string gpuName);
        /// <summary>
        /// Brush and font parameters default to null, graphStyle is a free string defaulting to
        /// "line", and peakThickness defaults to zero.
        /// </summary>
        void RenderFtGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null);
        /// <summary>
        /// Takes the same parameters and defaults as RenderFtGraph.
        /// </summary>
        void RenderFpsGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null);
        void SyncSessionFromCurrentState();
    }
}
