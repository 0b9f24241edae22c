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
        private readonly ITrackerService _tracker;
        private bool _positionLocked;
        private bool _lastPremiumState;
        private bool _refreshQueued;
        private bool _graphRefreshQueued;
        private const string FtDebugMarkerLineTag = "FT_DEBUG_MARKER_LINE";
        private const string FtDebugMarkerDotTag = "FT_DEBUG_MARKER_DOT";
        private const string FtDebugMarkerLabelTag = "FT_DEBUG_MARKER_LABEL";
        private const string FtDebugFixedLineTag = "FT_DEBUG_FIXED_LINE";
        private readonly SensorState _displayState = new SensorState();
        /// <summary>
        /// The distance from a working-area edge at which the window jumps onto that edge.
        /// </summary>
        private const double SnapDistance = 15;
        private DateTime _lastPanelRefreshUtc = DateTime.MinValue;
        private DateTime _lastGraphRefreshUtc = DateTime.MinValue;

        public MainWindow()
        {
            InitializeComponent();
            _tracker = AppServices.Tracker;
            DataContext = _displayState;
            SourceInitialized += MainWindow_SourceInitialized;

            _positionLocked = Settings.Default.PositionLocked;
            UpdatePositionLockUi();

            // Every move, including the programmatic ones from snapping and restoring, is snapped
            // and saved. Snapping sets Left/Top, which raises this event again; on that pass the
            // edges are already aligned and get the same values.
            LocationChanged += (_, _) =>
            {
                SnapToEdges();
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
                Settings.Default.Save();
            };

            // Removing before adding keeps this handler subscribed at most once.
            _tracker.Updated -= Tracker_Updated;
            _tracker.Updated += Tracker_Updated;
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            ApplyLicenseMode();
            RefreshUiFromTracker();
        }
        private void Settings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, nameof(Settings.SensorPanelRefreshIntervalMs), StringComparison.Ordinal))
                return;

            // When raised off the UI thread, the change is re-posted so the refresh fields are
            // only touched on the dispatcher thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ApplySensorPanelRefreshChange), DispatcherPriority.Background);
                return;
            }

            ApplySensorPanelRefreshChange();
        }
        /// <summary>
        /// Shares _refreshQueued with QueueFullRefresh, so a settings change and a tracker update
        /// never queue two full refreshes at once.
        /// </summary>
        private void ApplySensorPanelRefreshChange()
        {
            // Force the next tracker update to use the new sender cadence immediately.
            _lastPanelRefreshUtc = DateTime.MinValue;

            if (_refreshQueued)
                return;

            _refreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _refreshQueued = false;
                ApplyLicenseMode();
                RefreshUiFromTracker();
            }), DispatcherPriority.Background);
        }
        private void Tracker_Updated()
        {
            // A full refresh runs only once the panel interval has passed since the last one.
            // Tracker updates in between refresh just the graphs.
            var fullRefreshInterval = TimeSpan.FromMilliseconds(GetSensorPanelRefreshIntervalMs());
            if ((DateTime.UtcNow - _lastPanelRefreshUtc) >= fullRefreshInterval)
            {
                QueueFullRefresh();
                return;
            }

            QueueGraphRefresh();
        }
        private void QueueFullRefresh()
        {
            // While one full refresh waits on the dispatcher, further requests are dropped. The
            // flag is cleared before the work runs, so an update arriving during the refresh can
            // queue another.
            if (_refreshQueued)
                return;

            _refreshQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _refreshQueued = false;
                ApplyLicenseMode();
                RefreshUiFromTracker();
            }), DispatcherPriority.Background);
        }

        private void QueueGraphRefresh()
        {
            // Non-premium sessions get no graph-only refresh; the full refresh clears the graphs
            // instead.
            if (!HasPremium())
                return;

            if (_graphRefreshQueued)
                return;

            var graphInterval = TimeSpan.FromMilliseconds(GetGraphRefreshIntervalMs());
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
            // The timestamp is taken first, so the cadence in Tracker_Updated counts from the
            // start of this refresh.
            _lastPanelRefreshUtc = DateTime.UtcNow;

            SyncDisplayStateFromTracker();

            // A missing sensor key shows as 0 on its gauge.
            CpuGauge.Value = _tracker.Api["cpu.load"]?.Value ?? 0;
            GpuGauge.Value = _tracker.Api["gpu.load"]?.Value ?? 0;
            RamGauge.Value = _tracker.Api["ram.pct"]?.Value ?? 0;
            VramGauge.Value = _tracker.Api["vram.pct"]?.Value ?? 0;

            var license = LicenseHelper.GetLicenseText(Session.License, Session.LicenseValidUntil).ToUpper();
            var effectiveLicense = LicenseHelper.GetEffectiveLicense(Session.License, Session.LicenseValidUntil);
            _displayState.Upsert("ultrahud", "License", effectiveLicense, "PLAN", license);

            if (HasPremium())
            {
                RefreshGraphsFromTracker();
            }
            else
            {
                // Clearing also removes the tagged marker elements; they are created again on the
                // next premium render.
                if (FindName("FtGraph") is Canvas ftGraph)
                    ftGraph.Children.Clear();

                if (FindName("FpsGraph") is Canvas fpsGraph)
                    fpsGraph.Children.Clear();
            }
        }
        private void RefreshGraphsFromTracker()
        {
            _lastGraphRefreshUtc = DateTime.UtcNow;

            if (FindName("FtGraph") is Canvas ftGraph)
            {
                var ftSnapshot = _tracker.GetGraphSnapshot("ft", showBenchmarkPeaks: true);
                // The spike target is game spikes plus system spikes, with a missing reading
                // counted as 0 and a negative sum floored at 0 before truncating. Example: 2.0 +
                // 1.7 = 3.7 gives 3.
                var ftPeakTarget = (int)Math.Max(0d, (_tracker.Api["present.gamespikes"]?.Value ?? 0d) + (_tracker.Api["present.sysspikes"]?.Value ?? 0d));
                var localFtSnapshot = BuildLocalFtMarkerSnapshot(ftSnapshot, ftPeakTarget);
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
                // The forced marker reads the original ftSnapshot, so it tracks the single highest
                // sample, not the highlighted set.
                RenderForcedFtPeakMarker(ftGraph, ftSnapshot);
                RenderFixedFtDebugLine(ftGraph);
            }

            if (FindName("FpsGraph") is Canvas fpsGraph)
            {
                UltraHUDTracker.RenderGraphSnapshotVector(
                    fpsGraph,
                    _tracker.GetGraphSnapshot("fps", showBenchmarkPeaks: true),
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
            // With fewer than three samples the snapshot is returned as is, with no highlights set
            // here.
            if (snapshot.Data.Length < 3)
                return snapshot;

            // At least one marker is chosen even when the spike counters report zero or are
            // absent.
            desiredMarkers = Math.Max(1, desiredMarkers);
            // Indices are ranked by value, highest first. OrderByDescending is stable, so equal
            // values keep ascending index order.
            var candidateIndices = Enumerable.Range(0, snapshot.Data.Length)
                .OrderByDescending(i => snapshot.Data[i])
                .ToList();

            var selectedIndices = new List<int>();
            foreach (var candidate in candidateIndices)
            {
                // A candidate within two samples of one already picked is skipped, so a spike
                // spread over neighbouring samples gets one marker. Example: peaks at 10, 11 and
                // 14 with two wanted gives 10 and 14.
                if (selectedIndices.Any(existing => Math.Abs(existing - candidate) <= 2))
                    continue;

                selectedIndices.Add(candidate);
                // Stops once enough markers are chosen. If spacing rules out candidates, fewer are
                // returned.
                if (selectedIndices.Count >= desiredMarkers)
                    break;
            }

            if (selectedIndices.Count == 0)
                return snapshot;

            // Every field is copied and only HighlightedIndices is replaced, sorted ascending.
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

        private static void RenderForcedFtPeakMarker(Canvas canvas, UltraHUDTracker.MetricGraphSnapshot snapshot)
        {
            if (snapshot.Data.Length == 0)
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            // ActualWidth is 0 before the first layout pass, so the declared Width is used then.
            // An unset Width is NaN, which passes the <= 0 test below; the NaN check after the
            // projection catches that case.
            var canvasWidth = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            var canvasHeight = canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height;
            if (canvasWidth <= 0 || canvasHeight <= 0)
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            var peakIndex = 0;
            var peakValue = snapshot.Data[0];
            // The strict comparison keeps the first index when values tie.
            for (var i = 1; i < snapshot.Data.Length; i++)
            {
                if (snapshot.Data[i] <= peakValue)
                    continue;

                peakValue = snapshot.Data[i];
                peakIndex = i;
            }

            var min = snapshot.Min;
            var max = snapshot.Max;
            var range = max - min;
            // A flat or inverted range is treated as 1 to avoid dividing by zero.
            if (range <= 0)
                range = 1;

            // The x position is shifted left by up to 0.98 of one sample step to follow the
            // graph's scroll offset. Example: 101 samples on a 201 px canvas, peak at index 50,
            // shift 0.5 gives (49.5 / 100) * 200 = 99.
            var fractionalShift = Math.Clamp(snapshot.ScrollFraction, 0, 0.98);
            var x = ((peakIndex - fractionalShift) / Math.Max(1, snapshot.Data.Length - 1)) * (canvasWidth - 1);
            // Values outside Min..Max pin to the top or bottom edge, and y = 0 is the top.
            var normalized = Math.Clamp((peakValue - min) / range, 0, 1);
            var y = (1.0 - normalized) * (canvasHeight - 1);
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            var line = GetOrCreateForcedFtLine(canvas);
            line.X1 = x;
            line.X2 = x;
            line.Y1 = 0;
            line.Y2 = canvasHeight - 1;
            line.Visibility = Visibility.Visible;

            var dot = GetOrCreateForcedFtDot(canvas);
            var dotRadius = dot.Width / 2.0;
            Canvas.SetLeft(dot, x - dotRadius);
            Canvas.SetTop(dot, y - dotRadius);
            dot.Visibility = Visibility.Visible;

            var label = GetOrCreateForcedFtLabel(canvas);
            label.Text = $"{peakValue:0.0}";
            // The label is kept inside the canvas on the assumption that it is about 42 px wide,
            // and 18 px above the dot but never above the top edge.
            Canvas.SetLeft(label, Math.Clamp(x + 4, 0, Math.Max(0, canvasWidth - 42)));
            Canvas.SetTop(label, Math.Max(0, y - 18));
            label.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The elements are hidden rather than removed, so the next render reuses them.
        /// </summary>
        private static void ClearForcedFtPeakMarker(Canvas canvas)
        {
            var existingLine = FindTaggedChild<Line>(canvas, FtDebugMarkerLineTag);
            if (existingLine != null)
                existingLine.Visibility = Visibility.Collapsed;

            var existingDot = FindTaggedChild<Ellipse>(canvas, FtDebugMarkerDotTag);
            if (existingDot != null)
                existingDot.Visibility = Visibility.Collapsed;

            var existingLabel = FindTaggedChild<TextBlock>(canvas, FtDebugMarkerLabelTag);
            if (existingLabel != null)
                existingLabel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The tag lets the element be found among the canvas children, so it is created once and
        /// reused.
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

        private static T? FindTaggedChild<T>(Canvas canvas, string tag) where T : FrameworkElement
        {
            return canvas.Children.OfType<T>().FirstOrDefault(child => string.Equals(child.Tag as string, tag, StringComparison.Ordinal));
        }

        private static void RenderFixedFtDebugLine(Canvas canvas)
        {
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

            existing.X1 = 20;
            existing.X2 = 20;
            existing.Y1 = 0;
            existing.Y2 = canvasHeight - 1;
            existing.Visibility = Visibility.Visible;
        }

        private static int GetSensorPanelRefreshIntervalMs()
        {
            // Clamp so the app remains responsive if settings are manually edited.
            return Math.Clamp(Settings.Default.SensorPanelRefreshIntervalMs, 50, 1000);
        }

        /// <summary>
        /// 16 ms caps graph redraws at roughly 60 per second.
        /// </summary>
        private static int GetGraphRefreshIntervalMs()
        {
            // Keep graphs on their own cadence so the fast sender doesn't disable
            // the existing throttling or cause delayed visual corrections.
            return 16;
        }
        private void SyncDisplayStateFromTracker()
        {
            var items = _tracker.Api.SnapshotItems();
            _displayState.EnsureKeys(items.Select(item => item.Key));
            foreach (var item in items)
            {
                _displayState.SetTracked(item.Key, item.IsTracked);
                _displayState.Upsert(item.Key, item.Label, item.Value, item.Unit, item.ValueText);
            }
        }
        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            RestorePinnedPosition();
        }
        private void RestorePinnedPosition()
        {
            var left = Settings.Default.WindowLeft;
            var top = Settings.Default.WindowTop;

            // A NaN coordinate is treated as no saved position, and the startup location stays as
            // it is.
            if (double.IsNaN(left) || double.IsNaN(top))
                return;

            // Width and Height are NaN until set, and NaN > 0 is false, so the visibility test
            // falls back to 1280 by 400.
            var width = Width > 0 ? Width : 1280;
            var height = Height > 0 ? Height : 400;

            var restoredRect = new Rect(left, top, width, height);

            if (IsRectVisibleOnAnyScreen(restoredRect))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
                return;
            }

            MoveToSafeDefaultPosition();
        }
        private void MoveToSafeDefaultPosition()
        {
            // With no primary screen the position is left unchanged.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            if (screen == null)
                return;

            var workingArea = screen.WorkingArea;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = workingArea.Left + 20;
            Top = workingArea.Top + 20;
        }
        private static bool IsRectVisibleOnAnyScreen(Rect rect)
        {
            foreach (var screen in System.Windows.Forms.Screen.AllScreens)
            {
                var area = screen.WorkingArea;
                var screenRect = new Rect(area.Left, area.Top, area.Width, area.Height);
                var intersection = Rect.Intersect(rect, screenRect);
                // More than 50 px of overlap in both directions is required, so a window with only
                // a sliver on screen counts as off screen.
                if (!intersection.IsEmpty && intersection.Width > 50 && intersection.Height > 50)
                    return true;
            }

            return false;
        }
        private bool HasPremium()
        {
            return LicenseHelper.HasPremium(Session.License, Session.LicenseValidUntil);
        }
        private void ApplyLicenseMode()
        {
            var hasPremium = HasPremium();
            // Acts only on a change. The field starts false, so for a non-premium session the
            // first call changes nothing.
            if (_lastPremiumState == hasPremium)
                return;

            _lastPremiumState = hasPremium;
            // Forces the next tracker update to take the full-refresh path.
            _lastPanelRefreshUtc = DateTime.MinValue;

            if (FindName("FtRow") is FrameworkElement ftRow)
                ftRow.Visibility = hasPremium ? Visibility.Visible : Visibility.Collapsed;

            if (FindName("GpuFtRow") is FrameworkElement gpuFtRow)
                gpuFtRow.Visibility = hasPremium ? Visibility.Visible : Visibility.Collapsed;

            if (FindName("WaitFtRow") is FrameworkElement waitFtRow)
                waitFtRow.Visibility = hasPremium ? Visibility.Visible : Visibility.Collapsed;
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // Save failures during close are swallowed so the window still closes.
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
        protected override void OnClosed(EventArgs e)
        {
            // Unsubscribing stops the tracker and settings from calling into a closed window.
            base.OnClosed(e);
            _tracker.Updated -= Tracker_Updated;
            Settings.Default.PropertyChanged -= Settings_PropertyChanged;
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_positionLocked)
                return;

            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }
        private void TogglePositionLock_Click(object sender, RoutedEventArgs e)
        {
            _positionLocked = !_positionLocked;

            // Locking stores the current position, and unlocking leaves the stored values as they
            // are.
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
            if (FindName("PositionLockButton") is Button button)
                button.Content = _positionLocked ? "Pinned: On" : "Pinned: Off";
        }
        private void SnapToEdges()
        {
            // The monitor is picked by the window's centre point.
            var centerX = Left + Width / 2;
            var centerY = Top + Height / 2;

            var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)centerX, (int)centerY));
            var workingArea = screen.WorkingArea;

            if (Math.Abs(Left - workingArea.Left) <= SnapDistance)
                Left = workingArea.Left;

            if (Math.Abs(Top - workingArea.Top) <= SnapDistance)
                Top = workingArea.Top;

            // The right and bottom checks run after left and top, so when a window is within
            // SnapDistance of both opposite edges, right or bottom wins.
            if (Math.Abs((Left + Width) - workingArea.Right) <= SnapDistance)
                Left = workingArea.Right - Width;

            if (Math.Abs((Top + Height) - workingArea.Bottom) <= SnapDistance)
                Top = workingArea.Bottom - Height;
        }
    }
}
