/*
 * Code-behind for a HUD window that reads tracker values into a bound SensorState, four gauges, a
 * license row and, only while the session's license grants premium, frame-time and FPS graphs.
 * Refresh requests are posted to the dispatcher at Background priority. Flags keep at most one
 * full refresh and one graph refresh pending, and the graph path is also throttled by the time of
 * the last graph render. Window position is written to Settings on every move, on pin toggle and
 * on closing. It is restored once the native window source exists, if the saved rectangle is
 * visible on a screen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Linq;
using System.Runtime.InteropServices;
using UltraHUD.Properties;
namespace UltraHUD
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Taken from AppServices in the constructor and used for every reading and graph snapshot.
        /// </summary>
        private readonly ITrackerService _tracker;
        /// <summary>
        /// While true, the drag area ignores mouse presses; loaded from and saved to
        /// Settings.PositionLocked.
        /// </summary>
        private bool _positionLocked;
        private bool _lastPremiumState;
        /// <summary>
        /// Set when a full refresh is posted and cleared when it runs, so calls made before the
        /// dispatcher gets to it collapse into one refresh.
        /// </summary>
        private bool _refreshQueued;
        /// <summary>
        /// Same coalescing as _refreshQueued, for graph-only refreshes.
        /// </summary>
        private bool _graphRefreshQueued;
        /// <summary>
        /// Tags let the frame-time canvas overlay elements be found and reused on each render
        /// instead of being added again.
        /// </summary>
        private const string FtDebugMarkerLineTag = "FT_DEBUG_MARKER_LINE";
        private const string FtDebugMarkerDotTag = "FT_DEBUG_MARKER_DOT";
        private const string FtDebugMarkerLabelTag = "FT_DEBUG_MARKER_LABEL";
        private const string FtDebugFixedLineTag = "FT_DEBUG_FIXED_LINE";
        /// <summary>
        /// Window data context; refreshed from the tracker and given the license row on each full
        /// refresh.
        /// </summary>
        private readonly SensorState _displayState = new SensorState();
        private const double SnapDistance = 15;
        private DateTime _lastPanelRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Stamped by every graph render and read by the throttle in QueueGraphRefresh.
        /// </summary>
        private DateTime _lastGraphRefreshUtc = DateTime.MinValue;

        public MainWindow()
        {
            InitializeComponent();
            _tracker = AppServices.Tracker;
            // Set before any refresh so bindings resolve against _displayState from the first
            // update.
            DataContext = _displayState;
            // Position restore waits for SourceInitialized, when the native window exists.
            SourceInitialized += MainWindow_SourceInitialized;

            // Lock state is loaded before the button text is set so the label matches the saved
            // state.
            _positionLocked = Settings.Default.PositionLocked;
            UpdatePositionLockUi();

            // Every move, including drags and restores, snaps the window and then writes and saves
            // the new position.
            LocationChanged += (_, _) =>
            {
                SnapToEdges();
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
                Settings.Default.Save();
            };

            // Removing first means this window's handler is never attached twice.
            _tracker.Updated -= Tracker_Updated;
            _tracker.Updated += Tracker_Updated;
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            // An initial pass so license mode and values show before the first tracker update.
            ApplyLicenseMode();
            RefreshUiFromTracker();
        }
        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only refresh-interval changes are handled; any other setting change is ignored.
            if (!string.Equals(e.PropertyName, nameof(Settings.SensorPanelRefreshIntervalMs), StringComparison.Ordinal))
                return;

            // The settings event may be raised off the UI thread, so the change is posted to the
            // window's dispatcher rather than run inline.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplySensorPanelRefreshChange), DispatcherPriority.Background);
                return;
            }

            ApplySensorPanelRefreshChange();
        }
        private void QueueFullRefresh()
        {
            if (_refreshQueued)
                return;

            _refreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before the work runs, so a request arriving during the
                // refresh queues another one.
                _refreshQueued = false;
                ApplyLicenseMode();
                RefreshUiFromTracker();
            }), DispatcherPriority.Background);
        }

        private void QueueGraphRefresh()
        {
            // Without premium no graph work is queued; a full refresh clears both graph canvases
            // instead.
            if (!HasPremium())
                return;

            if (_graphRefreshQueued)
                return;

            var graphInterval = TimeSpan.FromMilliseconds(GetGraphRefreshIntervalMs());
            // Graphs are redrawn at most every 50–100 ms, however often the tracker fires.
            // The throttle measures from the last graph render, whether it came from here or from
            // a full refresh.
            if ((DateTime.UtcNow - _lastGraphRefreshUtc) < graphInterval)
                return;

            _graphRefreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _graphRefreshQueued = false;
                RefreshGraphsFromTracker();
            }), DispatcherPriority.Background);
        }
        private void RefreshUiFromTracker()
        {
            // Records when the last full refresh ran.
            _lastPanelRefreshUtc = DateTime.UtcNow;

            SyncDisplayStateFromTracker();

            // A missing API key yields null, and the gauge falls back to 0.
            CpuGauge.Value = _tracker.Api["cpu.load"]?.Value ?? 0;
            GpuGauge.Value = _tracker.Api["gpu.load"]?.Value ?? 0;
            RamGauge.Value = _tracker.Api["ram.pct"]?.Value ?? 0;
            VramGauge.Value = _tracker.Api["vram.pct"]?.Value ?? 0;

            // The display text is upper-cased for the PLAN field, while the effective license
            // value is what gets stored.
            var license = LicenseHelper.GetLicenseText(Session.License, Session.LicenseValidUntil).ToUpper();
            var effectiveLicense = LicenseHelper.GetEffectiveLicense(Session.License, Session.LicenseValidUntil);
            _displayState.Upsert("ultrahud", "License", effectiveLicense, "PLAN", license);

            // With premium the graphs redraw here, which also resets the graph throttle. Without
            // it both canvases are emptied so stale plots do not linger after premium is lost.
            if (HasPremium())
            {
                RefreshGraphsFromTracker();
            }
            else
            {
                if (FindName("FtGraph") is Canvas ftGraph)
                    ftGraph.Children.Clear();

                if (FindName("FpsGraph") is Canvas fpsGraph)
                    fpsGraph.Children.Clear();
            }
        }
        private void RefreshGraphsFromTracker()
        {
            _lastGraphRefreshUtc = DateTime.UtcNow;

            // Each graph is skipped if its named canvas cannot be found.
            if (FindName("FtGraph") is Canvas ftGraph)
            {
                var ftSnapshot = _tracker.GetGraphSnapshot("ft", startAtZero: true);
                // The spike target is game spikes plus system spikes, with a missing reading
                // counted as 0 and a negative sum floored at 0 before truncating.
                var ftPeakTarget = (int)Math.Max(0d, (_tracker.Api["present.gamespikes"]?.Value ?? 0d) + (_tracker.Api["present.sysspikes"]?.Value ?? 0d));
                // The marker-selecting copy goes to the vector renderer; the unmodified snapshot
                // goes to the forced peak marker.
                var localFtSnapshot = BuildLocalFtMarkerSnapshot(ftSnapshot, ftPeakTarget);
                // Only the frame-time graph passes a marker brush and label size; the FPS call
                // passes null and 0.
                UltraHUDTracker.RenderGraphSnapshotVector(
                    ftGraph,
                    localFtSnapshot,
                    Color.FromArgb(140, 0, 255, 180),
                    onScreenshot: null,
                    folder: null,
                    metadata: null,
                    setWidthFromParent: 16,
                    style: "line",
                    benchmarkMarkerThickness: 1.5,
                    benchmarkMarkerBrush: new SolidColorBrush(Color.FromArgb(255, 255, 100, 100)),
                    benchmarkLabelFontSize: 6
                );
                // The overlays are drawn after the vector render, and their z-indexes of 2000 and
                // above keep them on top.
                RenderForcedFtPeakMarker(ftGraph, ftSnapshot);
                RenderFixedFtDebugLine(ftGraph);
            }

            if (FindName("FpsGraph") is Canvas fpsGraph)
            {
                UltraHUDTracker.RenderGraphSnapshotVector(
                    fpsGraph,
                    _tracker.GetGraphSnapshot("fps", startAtZero: true),
                    Color.FromArgb(140, 255, 180, 0),
                    onScreenshot: null,
                    folder: null,
                    metadata: null,
                    setWidthFromParent: 16,
                    style: "line",
                    benchmarkMarkerThickness: 1.5,
                    benchmarkMarkerBrush: null,
                    benchmarkLabelFontSize: 0
                );
            }
        }

        private static UltraHUDTracker.MetricGraphSnapshot BuildLocalFtMarkerSnapshot(UltraHUDTracker.MetricGraphSnapshot snapshot, int desiredMarkers)
        {
            // With fewer than 3 samples, the snapshot is returned unchanged and carries no
            // computed highlights.
            if (snapshot.Data.Length < 3)
                return snapshot;

            // At least one marker is chosen, even when the spike target is 0.
            desiredMarkers = Math.Max(1, desiredMarkers);
            // Indices are sorted by sample value, highest first; the stable sort keeps the lower
            // index first on ties.
            var candidateIndices = Enumerable.Range(0, snapshot.Data.Length)
                .OrderByDescending(i => snapshot.Data[i])
                .ToList();

            var selectedIndices = new List<int>();
            // Greedy pick: a candidate within 2 samples of an already chosen index is skipped.
            // Data [1,9,8,2,7,3] with 2 markers gives index 1 (9), skips 2 (8), and takes 4 (7).
            foreach (var candidate in candidateIndices)
            {
                if (selectedIndices.Any(existing => Math.Abs(existing - candidate) <= 2))
                    continue;

                selectedIndices.Add(candidate);
                if (selectedIndices.Count >= desiredMarkers)
                    break;
            }

            if (selectedIndices.Count == 0)
                return snapshot;

            // All fields are copied through; only HighlightedIndices is replaced, sorted ascending
            // for rendering.
            return new UltraHUDTracker.MetricGraphSnapshot
            {
                Data = snapshot.Data,
                Min = snapshot.Min,
                Max = snapshot.Max,
                Unit = snapshot.Unit,
                ScrollFraction = snapshot.ScrollFraction,
                LastSampleUtc = snapshot.LastSampleUtc,
                SampleIntervalMs = snapshot.SampleIntervalMs,
                SampleCursor = snapshot.SampleCursor,
                HighlightedIndices = selectedIndices.OrderBy(index => index).ToArray(),
                AggregationHint = snapshot.AggregationHint
            };
        }

        /// <summary>
        /// Returns the tagged line if already on the canvas, otherwise creates and adds it, so
        /// repeated renders never stack copies.
        /// </summary>
        private static Line GetOrCreateForcedFtLine(Canvas canvas)
        {
            var existing = FindTaggedChild<Line>(canvas, FtDebugMarkerLineTag);
            if (existing != null)
                return existing;

            var line = new Line
            {
                Tag = FtDebugMarkerLineTag,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
                StrokeThickness = 3,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            Panel.SetZIndex(line, 2000);
            canvas.Children.Add(line);
            return line;
        }

        /// <summary>
        /// Same find-or-create pattern as the line, for a 10×10 red dot with a white outline.
        /// </summary>
        private static Ellipse GetOrCreateForcedFtDot(Canvas canvas)
        {
            var existing = FindTaggedChild<Ellipse>(canvas, FtDebugMarkerDotTag);
            if (existing != null)
                return existing;

            var dot = new Ellipse
            {
                Tag = FtDebugMarkerDotTag,
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(dot, 2001);
            canvas.Children.Add(dot);
            return dot;
        }

        /// <summary>
        /// Same find-or-create pattern, for a bold red label on a dark translucent background.
        /// </summary>
        private static TextBlock GetOrCreateForcedFtLabel(Canvas canvas)
        {
            var existing = FindTaggedChild<TextBlock>(canvas, FtDebugMarkerLabelTag);
            if (existing != null)
                return existing;

            var label = new TextBlock
            {
                Tag = FtDebugMarkerLabelTag,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
                Background = new SolidColorBrush(Color.FromArgb(180, 10, 10, 10)),
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(label, 2002);
            canvas.Children.Add(label);
            return label;
        }

        private static void RenderFixedFtDebugLine(Canvas canvas)
        {
            // ActualWidth and ActualHeight are 0 before layout, so the declared size is used
            // instead; if either is not positive, nothing is drawn.
            var canvasWidth = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            var canvasHeight = canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height;
            if (canvasWidth <= 0 || canvasHeight <= 0)
                return;

            var existing = FindTaggedChild<Line>(canvas, FtDebugFixedLineTag);
            if (existing == null)
            {
                existing = new Line
                {
                    Tag = FtDebugFixedLineTag,
                    Stroke = Brushes.Magenta,
                    StrokeThickness = 4,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                Panel.SetZIndex(existing, 3000);
                canvas.Children.Add(existing);
            }

            // A vertical line at x = 20 spanning top to one pixel above the bottom, repositioned
            // and made visible on every render.
            existing.X1 = 20;
            existing.X2 = 20;
            existing.Y1 = 0;
            existing.Y2 = canvasHeight - 1;
            existing.Visibility = Visibility.Visible;
        }

        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            RestorePinnedPosition();
        }
        private void RestorePinnedPosition()
        {
            var left = Settings.Default.WindowLeft;
            var top = Settings.Default.WindowTop;

            // NaN in either setting means no position was saved, so the default placement stands.
            if (double.IsNaN(left) || double.IsNaN(top))
                return;

            // Width is NaN when unset, so the check fails and 1280×400 is used for the visibility
            // test.
            var width = Width > 0 ? Width : 1280;
            var height = Height > 0 ? Height : 400;

            var restoredRect = new Rect(left, top, width, height);

            if (IsRectVisibleOnAnyScreen(restoredRect))
            {
                // Manual startup location stops the window's startup placement from overriding the
                // restored coordinates.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
                return;
            }

            // A saved rectangle not visible on any screen falls back to a default position.
            MoveToSafeDefaultPosition();
        }
        private bool HasPremium()
        {
            return LicenseHelper.HasPremium(Session.License, Session.LicenseValidUntil);
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // A failure while saving is swallowed so the window still closes.
            try
            {
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
                Settings.Default.PositionLocked = _positionLocked;
                Settings.Default.Save();
            }
            catch { }

            base.OnClosing(e);
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_positionLocked)
                return;

            // DragMove is only called while the left button is still pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
        private void TogglePositionLock_Click(object sender, RoutedEventArgs e)
        {
            _positionLocked = !_positionLocked;

            // Pinning captures the current position; unpinning leaves the stored position as it
            // was.
            if (_positionLocked)
            {
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
            }

            Settings.Default.PositionLocked = _positionLocked;
            Settings.Default.Save();
            UpdatePositionLockUi();
        }
        private void UpdatePositionLockUi()
        {
            // The label is only updated if a button with that name exists.
            if (FindName("PositionLockButton") is Button button)
                button.Content = _positionLocked ? "Pinned: On" : "Pinned: Off";
        }
    }
}
