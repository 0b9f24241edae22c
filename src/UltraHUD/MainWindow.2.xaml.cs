using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FormsScreen = System.Windows.Forms.Screen;
using UltraHUD.Properties;
using WpfRect = System.Windows.Rect;
using WpfPoint = System.Windows.Point;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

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

        private const double SnapDistance = 15.0;

        private readonly SensorState _displayState = new SensorState();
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

            // Each move snaps first and then saves, so the stored position is the snapped one.
            LocationChanged += (_, _) =>
            {
                SnapToEdges();
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
                Settings.Default.Save();
            };

            // Removing the handler before adding it keeps this window from being subscribed twice.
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

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplySensorPanelRefreshChange));
                return;
            }

            ApplySensorPanelRefreshChange();
        }

        private void ApplySensorPanelRefreshChange()
        {
            // Resetting the timestamp makes the next tracker update count as due for a full
            // refresh under the new interval.
            _lastPanelRefreshUtc = DateTime.MinValue;

            if (_refreshQueued)
                return;

            _refreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _refreshQueued = false;
                ApplyLicenseMode();
                RefreshUiFromTracker();
            }));
        }

        /// <summary>
        /// Tracker_Updated may be raised off the UI thread, so all UI work is marshalled through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private void Tracker_Updated()
        {
            TimeSpan fullRefreshInterval = TimeSpan.FromMilliseconds(GetSensorPanelRefreshIntervalMs());
            DateTime now = DateTime.UtcNow;
            bool shouldRefreshPanel = now - _lastPanelRefreshUtc >= fullRefreshInterval;

            // Panelen (sensorlistan) ska respektera valt intervall, men graferna
            // ska alltid hålla sig i lockstep med TrackerService.Updated.
            if (shouldRefreshPanel)
            {
                // A full refresh also redraws the graphs when premium, so the separate graph
                // refresh is skipped here.
                QueueFullRefresh();
                return;
            }

            QueueGraphRefresh();
        }

        private void QueueFullRefresh()
        {
            // The flag lets at most one full refresh wait in the dispatcher queue; bursts of
            // updates collapse into it.
            if (_refreshQueued)
                return;

            _refreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _refreshQueued = false;
                ApplyLicenseMode();
                RefreshUiFromTracker();
            }));
        }

        private void QueueGraphRefresh()
        {
            // Non-premium users get no graph refresh; their canvases are cleared during the full
            // refresh instead.
            if (!HasPremium())
                return;

            if (_graphRefreshQueued)
                return;

            TimeSpan fullRefreshInterval = TimeSpan.FromMilliseconds(GetGraphRefreshIntervalMs());
            // Graphs are redrawn at most every 50–100 ms, however often the tracker fires.
            if (DateTime.UtcNow - _lastGraphRefreshUtc < fullRefreshInterval)
                return;

            _graphRefreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                _graphRefreshQueued = false;
                RefreshGraphsFromTracker();
            }));
        }

        private void RefreshUiFromTracker()
        {
            _lastPanelRefreshUtc = DateTime.UtcNow;
            SyncDisplayStateFromTracker();
            CpuGauge.Value = _tracker.Api["cpu.load"]?.Value ?? 0;
            GpuGauge.Value = _tracker.Api["gpu.load"]?.Value ?? 0;
            RamGauge.Value = _tracker.Api["ram.pct"]?.Value ?? 0;
            VramGauge.Value = _tracker.Api["vram.pct"]?.Value ?? 0;

            string licenseTxt = LicenseHelper.GetLicenseText(Session.License, Session.LicenseValidUntil).ToUpper();
            int licenseVal = LicenseHelper.GetEffectiveLicense(Session.License, Session.LicenseValidUntil);

            _displayState.Upsert("ultrahud", "License", licenseVal, "PLAN", licenseTxt);

            bool premium = HasPremium();

            if (premium)
            {
                RefreshGraphsFromTracker();
            }
            else
            {
                if (FtGraph is Canvas ftCanvas) ftCanvas.Children.Clear();
                if (FpsGraph is Canvas fpsCanvas) fpsCanvas.Children.Clear();
            }
        }

        private void RefreshGraphsFromTracker()
        {
            _lastGraphRefreshUtc = DateTime.UtcNow;

            if (FtGraph is Canvas ftCanvas)
            {
                UltraHUDTracker.MetricGraphSnapshot ftSnapshot = _tracker.GetGraphSnapshot("ft", history: true);
                // Spike markers requested = game spikes + system spikes, floored at zero; a
                // missing reading counts as 0.
                int desiredVisibleMarkers = (int)Math.Max(
                    0,
                    (_tracker.Api["present.gamespikes"]?.Value ?? 0) + (_tracker.Api["present.sysspikes"]?.Value ?? 0));
                UltraHUDTracker.RenderGraphSnapshotVector(ftCanvas,
                    BuildLocalFtMarkerSnapshot(ftSnapshot, desiredVisibleMarkers),
                    Color.FromArgb(140, 0, 255, 180), null, null, null, 16, "line", 1.5,
                    new SolidColorBrush(Color.FromArgb(255, 255, 100, 100)), 6, null);
                RenderForcedFtPeakMarker(ftCanvas, ftSnapshot);
                RenderFixedFtDebugLine(ftCanvas);
            }

            if (FpsGraph is Canvas fpsCanvas)
                UltraHUDTracker.RenderGraphSnapshotVector(fpsCanvas,
                    _tracker.GetGraphSnapshot("fps", history: true),
                    Color.FromArgb(140, 255, 180, 0), null, null, null, 16, "line", 1.5,
                    null, 0, null);
        }

        private static UltraHUDTracker.MetricGraphSnapshot BuildLocalFtMarkerSnapshot(
            UltraHUDTracker.MetricGraphSnapshot snapshot,
            int desiredMarkers)
        {
            // With fewer than three samples the snapshot is returned untouched and carries no
            // local markers.
            if (snapshot.Data.Length < 3)
                return snapshot;

            // At least one marker is always asked for, so the highest frame time is highlighted
            // even when no spikes are reported.
            desiredMarkers = Math.Max(1, desiredMarkers);

            // Indices ordered by value, highest first; OrderByDescending is stable, so equal
            // values keep their left-to-right order.
            List<int> sortedIndices = Enumerable.Range(0, snapshot.Data.Length)
                .OrderByDescending(i => snapshot.Data[i])
                .ToList();

            List<int> selectedIndices = new List<int>();
            foreach (int candidate in sortedIndices)
            {
                // Skip a candidate within two samples of one already chosen, so a single wide
                // spike yields one marker. Example: picks at 10 and 11 keep only 10; 13 is still
                // allowed.
                bool tooCloseToExisting = selectedIndices.Any(existing => Math.Abs(existing - candidate) <= 2);
                if (tooCloseToExisting)
                    continue;

                selectedIndices.Add(candidate);
                if (selectedIndices.Count >= desiredMarkers)
                    break;
            }

            if (selectedIndices.Count == 0)
                return snapshot;

            // Highlighted indices are passed in ascending order; the snapshot's data, range and
            // scroll are reused unchanged.
            int[] selectedArray = selectedIndices.OrderBy(index => index).ToArray();

            return new UltraHUDTracker.MetricGraphSnapshot
            {
                Data = snapshot.Data,
                Min = snapshot.Min,
                Max = snapshot.Max,
                Unit = snapshot.Unit,
                ScrollFraction = snapshot.ScrollFraction,
                HighlightedIndices = selectedArray,
                AggregationHint = snapshot.AggregationHint
            };
        }

        /// <summary>
        /// Draws a line, dot and value label at the highest frame-time sample. The elements are
        /// created once per canvas, found again by their Tag, and moved on every refresh.
        /// </summary>
        private static void RenderForcedFtPeakMarker(Canvas canvas, UltraHUDTracker.MetricGraphSnapshot snapshot)
        {
            if (snapshot.Data.Length == 0)
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            // Before the first layout pass ActualWidth is 0, so the declared size is used; with
            // neither set the marker is hidden.
            double width = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            double height = canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height;
            if (width <= 0 || height <= 0)
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            int peakIndex = 0;
            double peakValue = snapshot.Data[0];
            for (int i = 1; i < snapshot.Data.Length; i++)
            {
                if (snapshot.Data[i] > peakValue)
                {
                    peakValue = snapshot.Data[i];
                    peakIndex = i;
                }
            }

            double min = snapshot.Min;
            double max = snapshot.Max;
            double range = max - min;
            // A flat or inverted range is treated as 1 so the fill division never divides by zero.
            if (range <= 0)
                range = 1;

            // Scroll is capped just below one sample so the marker's x never slides a full step
            // left of its sample.
            double scrollFraction = Math.Clamp(snapshot.ScrollFraction, 0, 0.98);
            // Maps the sample index to canvas x across width-1, shifted left by the scroll
            // fraction. Example: 100 samples, index 99, scroll 0.5, width 300 gives (98.5/99)*299
            // ≈ 297.5.
            double x = ((peakIndex - scrollFraction) / Math.Max(1, snapshot.Data.Length - 1f)) * (width - 1f);
            double plotH = height;
            // Fill is clamped to 0..1, so a peak outside Min..Max is pinned to the bottom or top
            // edge.
            double fill = Math.Clamp((peakValue - min) / range, 0, 1);
            double y = (1 - fill) * (plotH - 1f);

            // Any non-finite coordinate hides the marker rather than placing elements at NaN or
            // infinity.
            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            var line = GetOrCreateForcedFtLine(canvas);
            line.X1 = x;
            line.X2 = x;
            line.Y1 = 0;
            line.Y2 = height - 1;
            line.Visibility = Visibility.Visible;

            var dot = GetOrCreateForcedFtDot(canvas);
            double dotRadius = dot.Width / 2.0;
            Canvas.SetLeft(dot, x - dotRadius);
            Canvas.SetTop(dot, y - dotRadius);
            dot.Visibility = Visibility.Visible;

            var label = GetOrCreateForcedFtLabel(canvas);
            label.Text = $"{peakValue:0.0}";
            // The label sits 4 px right of the line but is kept inside the canvas, leaving about
            // 42 px for its text.
            Canvas.SetLeft(label, Math.Clamp(x + 4, 0, Math.Max(0, width - 42)));
            // The label sits 18 px above the dot, but never above the canvas top.
            Canvas.SetTop(label, Math.Max(0, y - 18));
            label.Visibility = Visibility.Visible;
        }

        private static void ClearForcedFtPeakMarker(Canvas canvas)
        {
            var line = FindTaggedChild<Line>(canvas, FtDebugMarkerLineTag);
            if (line != null)
                line.Visibility = Visibility.Collapsed;

            var dot = FindTaggedChild<Ellipse>(canvas, FtDebugMarkerDotTag);
            if (dot != null)
                dot.Visibility = Visibility.Collapsed;

            var label = FindTaggedChild<TextBlock>(canvas, FtDebugMarkerLabelTag);
            if (label != null)
                label.Visibility = Visibility.Collapsed;
        }

        private static Line GetOrCreateForcedFtLine(Canvas canvas)
        {
            var line = FindTaggedChild<Line>(canvas, FtDebugMarkerLineTag);
            if (line != null)
                return line;

            line = new Line
            {
                Tag = FtDebugMarkerLineTag,
                Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
                StrokeThickness = 3,
                IsHitTestVisible = false,
                SnapsToDevicePixels = true
            };
            // Z-indexes 2000–2002 keep the marker above the graph drawing; the fixed line at 3000
            // sits above all of them.
            Panel.SetZIndex(line, 2000);
            canvas.Children.Add(line);
            return line;
        }

        private static Ellipse GetOrCreateForcedFtDot(Canvas canvas)
        {
            var dot = FindTaggedChild<Ellipse>(canvas, FtDebugMarkerDotTag);
            if (dot != null)
                return dot;

            dot = new Ellipse
            {
                Tag = FtDebugMarkerDotTag,
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(dot, 2001);
            canvas.Children.Add(dot);
            return dot;
        }

        private static TextBlock GetOrCreateForcedFtLabel(Canvas canvas)
        {
            var label = FindTaggedChild<TextBlock>(canvas, FtDebugMarkerLabelTag);
            if (label != null)
                return label;

            label = new TextBlock
            {
                Tag = FtDebugMarkerLabelTag,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)),
                Background = new SolidColorBrush(Color.FromArgb(180, 10, 10, 10)),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.Bold,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(label, 2002);
            canvas.Children.Add(label);
            return label;
        }

        /// <summary>
        /// Children are matched by an ordinal comparison of their string Tag; the first match wins.
        /// </summary>
        private static T? FindTaggedChild<T>(Canvas canvas, string tag) where T : FrameworkElement
        {
            return canvas.Children.OfType<T>().FirstOrDefault(child => child.Tag is string s && string.Equals(s, tag, StringComparison.Ordinal));
        }

        /// <summary>
        /// Draws a magenta line fixed at x = 20 over the whole canvas height; it is skipped while
        /// the canvas has no size.
        /// </summary>
        private static void RenderFixedFtDebugLine(Canvas canvas)
        {
            double width = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            double height = canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height;
            if (width <= 0 || height <= 0)
                return;

            var line = FindTaggedChild<Line>(canvas, FtDebugFixedLineTag);
            if (line == null)
            {
                line = new Line
                {
                    Tag = FtDebugFixedLineTag,
                    Stroke = System.Windows.Media.Brushes.Magenta,
                    StrokeThickness = 4,
                    IsHitTestVisible = false,
                    SnapsToDevicePixels = true
                };
                Panel.SetZIndex(line, 3000);
                canvas.Children.Add(line);
            }

            line.X1 = 20;
            line.X2 = 20;
            line.Y1 = 0;
            line.Y2 = height - 1;
            line.Visibility = Visibility.Visible;
        }

        private static int GetSensorPanelRefreshIntervalMs()
        {
            // The stored interval is clamped to 50–1000 ms, so an odd setting can't stall or flood
            // the panel.
            return Math.Clamp(Settings.Default.SensorPanelRefreshIntervalMs, 50, 1000);
        }

        private int GetGraphRefreshIntervalMs()
        {
            int trackerIntervalMs = Math.Clamp(_tracker.CurrentIntervalMs, 50, 1000);
            // Tracker interval clamped to 50–1000 ms and then capped at 100. Example: 500 gives
            // 100; 60 gives 60.
            return Math.Min(100, trackerIntervalMs);
        }

        private void SyncDisplayStateFromTracker()
        {
            IReadOnlyList<SensorItem> snapshot = _tracker.Api.SnapshotItems();
            // Keys are registered before the values are written, so the display state reflects the
            // tracker's current item set.
            _displayState.EnsureKeys(snapshot.Select(item => item.Key));

            foreach (SensorItem item in snapshot)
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
            double restoredLeft = Settings.Default.WindowLeft;
            double restoredTop = Settings.Default.WindowTop;

            // A NaN coordinate means no position was saved, and the window's default placement is
            // kept.
            if (double.IsNaN(restoredLeft) || double.IsNaN(restoredTop))
                return;

            double width = Width > 0 ? Width : 1280;
            double height = Height > 0 ? Height : 400;

            WpfRect restoredRect = new WpfRect(restoredLeft, restoredTop, width, height);

            if (IsRectVisibleOnAnyScreen(restoredRect))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = restoredLeft;
                Top = restoredTop;
            }
            else
            {
                MoveToSafeDefaultPosition();
            }
        }

        private void MoveToSafeDefaultPosition()
        {
            FormsScreen? primary = FormsScreen.PrimaryScreen;
            if (primary is null)
                return;

            Rectangle workingArea = primary.WorkingArea;

            WindowStartupLocation = WindowStartupLocation.Manual;
            // Falls back to 20 px inside the primary working area; with no primary screen the
            // position is left alone.
            Left = workingArea.Left + 20;
            Top = workingArea.Top + 20;
        }

        private static bool IsRectVisibleOnAnyScreen(WpfRect rect)
        {
            foreach (FormsScreen screen in FormsScreen.AllScreens)
            {
                Rectangle wa = screen.WorkingArea;
                WpfRect monitorRect = new WpfRect(wa.Left, wa.Top, wa.Width, wa.Height);

                WpfRect intersection = WpfRect.Intersect(rect, monitorRect);

                // A saved position counts only if more than 50×50 of it falls in some screen's
                // working area, so a window hanging mostly off a removed monitor is moved.
                if (!intersection.IsEmpty &&
                    intersection.Width > 50 &&
                    intersection.Height > 50)
                {
                    return true;
                }
            }

            return false;
        }

        private bool HasPremium()
        {
            return LicenseHelper.HasPremium(Session.License, Session.LicenseValidUntil);
        }

        private void ApplyLicenseMode()
        {
            bool premium = HasPremium();

            // Row visibility is changed only when the premium state flips. The field starts false,
            // so a free licence changes nothing on the first call.
            if (_lastPremiumState == premium)
                return;

            _lastPremiumState = premium;

            // A plan change forces the next tracker update to do a full panel refresh.
            _lastPanelRefreshUtc = DateTime.MinValue;

            if (FindName("FtRow") is FrameworkElement ftRow)
                ftRow.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;

            if (FindName("GpuFtRow") is FrameworkElement gpuFtRow)
                gpuFtRow.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;

            if (FindName("WaitFtRow") is FrameworkElement waitFtRow)
                waitFtRow.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
                Settings.Default.PositionLocked = _positionLocked;
                Settings.Default.Save();
            }
            catch
            {
            }

            base.OnClosing(e);
        }
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Unsubscribing from the tracker and settings events stops them calling into a closed
            // window.
            _tracker.Updated -= Tracker_Updated;
            Settings.Default.PropertyChanged -= Settings_PropertyChanged;
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void DragArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_positionLocked)
                return;

            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void TogglePositionLock_Click(object sender, RoutedEventArgs e)
        {
            _positionLocked = !_positionLocked;

            if (_positionLocked)
            {
                // Pinning writes the current position, and Save persists it together with the lock
                // flag.
                Settings.Default.WindowLeft = Left;
                Settings.Default.WindowTop = Top;
            }

            Settings.Default.PositionLocked = _positionLocked;
            Settings.Default.Save();

            UpdatePositionLockUi();
        }

        private void UpdatePositionLockUi()
        {
            if (FindName("PositionLockButton") is Button lockButton)
                lockButton.Content = _positionLocked ? "Pinned: On" : "Pinned: Off";
        }

        private void SnapToEdges()
        {
            double winLeft = Left;
            double winTop = Top;

            WpfPoint center = new WpfPoint(winLeft + Width / 2.0, winTop + Height / 2.0);
            // The screen holding the window centre decides which working area to snap against.
            FormsScreen screen = FormsScreen.FromPoint(new Point((int)center.X, (int)center.Y));
            Rectangle wa = screen.WorkingArea;

            if (Math.Abs(winLeft - wa.Left) <= SnapDistance)
                Left = wa.Left;

            if (Math.Abs(winTop - wa.Top) <= SnapDistance)
                Top = wa.Top;

            // The right and bottom checks run after the left and top snaps. On a working area only
            // slightly wider or taller than the window, the far edge wins.
            if (Math.Abs(Left + Width - wa.Right) <= SnapDistance)
                Left = wa.Right - Width;

            if (Math.Abs(Top + Height - wa.Bottom) <= SnapDistance)
                Top = wa.Bottom - Height;
        }
    }
}
