/*
 * Draws the main window's display state: it throttles sensor-panel refreshes, draws a peak marker
 * on a graph canvas, and keeps the window on screen and snapped to work-area edges.
 * Tracker_Updated compares the time since _lastPanelRefreshUtc with the configured interval and
 * queues a full refresh or only a graph refresh. ApplySensorPanelRefreshChange and
 * ApplyLicenseMode reset that timestamp to MinValue, so the next tracker update takes the full
 * path. Windows Forms screen geometry is in physical pixels, so it is converted to
 * device-independent units before any comparison with Left and Top.
 */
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
        private void ApplySensorPanelRefreshChange()
        {
            // MinValue makes the next elapsed-time check in Tracker_Updated exceed any interval,
            // so that update queues a full refresh.
            _lastPanelRefreshUtc = DateTime.MinValue;

            // While one Background dispatch is still pending, further calls only reset the
            // timestamp and do not queue a second dispatch.
            if (_refreshQueued)
                return;

            _refreshQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before the work, so a change made during this refresh can
                // queue another one.
                _refreshQueued = false;
                // License mode is applied before the refresh, so row visibility already matches
                // the premium state when the UI is filled.
                ApplyLicenseMode();
                RefreshUiFromTracker();
            }));
        }

        private void Tracker_Updated()
        {
            TimeSpan fullRefreshInterval = TimeSpan.FromMilliseconds(GetSensorPanelRefreshIntervalMs());
            DateTime now = DateTime.UtcNow;
            // Example: with a 250 ms interval, an update 180 ms after the last panel refresh only
            // queues graphs, and one 260 ms after queues a full refresh.
            bool shouldRefreshPanel = now - _lastPanelRefreshUtc >= fullRefreshInterval;

            // Panelen (sensorlistan) ska respektera valt intervall, men graferna
            // ska alltid hålla sig i lockstep med ITrackerService.Updated.
            if (shouldRefreshPanel)
            {
                QueueFullRefresh();
                return;
            }

            QueueGraphRefresh();
        }

        private static void RenderForcedFtPeakMarker(Canvas canvas, UltraHUDTracker.MetricGraphSnapshot snapshot)
        {
            // An empty series hides the marker; this also guards the Data[0] read below.
            if (snapshot.Data.Length == 0)
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            // ActualWidth is 0 before layout, so the explicit size is used instead; an unset Width
            // is NaN, which passes the size check but is caught by the NaN test below.
            double width = canvas.ActualWidth > 0 ? canvas.ActualWidth : canvas.Width;
            double height = canvas.ActualHeight > 0 ? canvas.ActualHeight : canvas.Height;
            if (width <= 0 || height <= 0)
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            // Strict greater-than keeps the first index when several samples share the peak value.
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
            // A flat series would divide by zero; with range 1 the fill becomes 0 and the dot sits
            // at the bottom.
            if (range <= 0)
                range = 1;

            double scrollFraction = Math.Clamp(snapshot.ScrollFraction, 0, 0.98);
            // Maps the sample index to canvas x across width-1, shifted left by the scroll
            // fraction.
            double x = ((peakIndex - scrollFraction) / Math.Max(1, snapshot.Data.Length - 1f)) * (width - 1f);
            // Example: 11 samples, peak 150 at index 5, min 0, max 200, scroll 0.5, canvas 201x101
            // gives x = (4.5/10)*200 = 90 and y = 0.25*100 = 25.
            double fill = Math.Clamp((peakValue - min) / range, 0, 1);
            double y = (1 - fill) * (height - 1f);

            if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
            {
                ClearForcedFtPeakMarker(canvas);
                return;
            }

            var line = GetOrCreateForcedFtLine(canvas);
            line.X1 = x;
            line.X2 = x;
            line.Y1 = 0;
            // The vertical line spans the full canvas height at the peak's x.
            line.Y2 = height - 1;
            line.Visibility = Visibility.Visible;

            var dot = GetOrCreateForcedFtDot(canvas);
            // The dot is offset by half its width, so its center lands on (x, y).
            double dotRadius = dot.Width / 2.0;
            Canvas.SetLeft(dot, x - dotRadius);
            Canvas.SetTop(dot, y - dotRadius);
            dot.Visibility = Visibility.Visible;

            var label = GetOrCreateForcedFtLabel(canvas);
            label.Text = $"{peakValue:0.0}";
            // The label sits 4 units right of the line, clamped so it starts no further right than
            // 42 units from the edge; vertically it sits 18 units above the dot and never above
            // the top.
            Canvas.SetLeft(label, Math.Clamp(x + 4, 0, Math.Max(0, width - 42)));
            Canvas.SetTop(label, Math.Max(0, y - 18));
            label.Visibility = Visibility.Visible;
        }

        private static void ClearForcedFtPeakMarker(Canvas canvas)
        {
            // Each element is only hidden and stays on the canvas; a null result means that
            // element has not been added yet.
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

        private static T? FindTaggedChild<T>(Canvas canvas, string tag) where T : FrameworkElement
        {
            // Only string tags that match exactly by ordinal comparison count, and the first match
            // wins.
            return canvas.Children.OfType<T>().FirstOrDefault(child => child.Tag is string s && string.Equals(s, tag, StringComparison.Ordinal));
        }

        private static int GetSensorPanelRefreshIntervalMs()
        {
            // The stored setting is clamped to 50–1000 ms whatever value it holds.
            return Math.Clamp(Settings.Default.SensorPanelRefreshIntervalMs, 50, 1000);
        }

        private int GetGraphRefreshIntervalMs()
        {
            int trackerIntervalMs = Math.Clamp(_tracker.CurrentIntervalMs, 50, 1000);
            // Tracker interval clamped to 50–1000 ms and then capped at 100.
            return Math.Min(100, trackerIntervalMs);
        }

        private void SyncDisplayStateFromTracker()
        {
            IReadOnlyList<SensorItem> snapshot = _tracker.Api.SnapshotItems();
            // The full key set is passed first, before any per-item update.
            _displayState.EnsureKeys(snapshot.Select(item => item.Key));

            foreach (SensorItem item in snapshot)
            {
                _displayState.SetTracked(item.Key, item.IsTracked);
                _displayState.Upsert(item.Key, item.Label, item.Value, item.Unit, item.ValueText);
            }
        }

        private void MoveToSafeDefaultPosition()
        {
            FormsScreen? primary = FormsScreen.PrimaryScreen;
            // Without a primary screen the window position is left unchanged.
            if (primary is null)
                return;

            WpfRect workingArea = ToDeviceIndependent(primary.WorkingArea);

            // Manual is needed for WPF to use the Left and Top set here instead of a computed
            // startup location.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = workingArea.Left + 20;
            Top = workingArea.Top + 20;
        }

        /// <summary>
        /// Screen gives its working area in physical pixels, the window's Left and Top are
        /// device-independent units: the area is scaled by the window's DPI.
        /// </summary>
        private WpfRect ToDeviceIndependent(Rectangle wa)
        {
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // Example: a 3840-pixel-wide area at 150% scaling becomes 2560 device-independent
            // units.
            return new WpfRect(wa.Left / dpi.DpiScaleX, wa.Top / dpi.DpiScaleY, wa.Width / dpi.DpiScaleX, wa.Height / dpi.DpiScaleY);
        }

        private bool IsRectVisibleOnAnyScreen(WpfRect rect)
        {
            foreach (FormsScreen screen in FormsScreen.AllScreens)
            {
                WpfRect monitorRect = ToDeviceIndependent(screen.WorkingArea);

                WpfRect intersection = WpfRect.Intersect(rect, monitorRect);

                // The overlap must exceed 50 units in both directions on a single screen; overlaps
                // split across screens are not added together.
                if (!intersection.IsEmpty &&
                    intersection.Width > 50 &&
                    intersection.Height > 50)
                {
                    return true;
                }
            }

            return false;
        }

        private void ApplyLicenseMode()
        {
            bool premium = HasPremium();

            // Nothing changes unless the premium state differs from the last applied one.
            if (_lastPremiumState == premium)
                return;

            _lastPremiumState = premium;

            // Forces the next tracker update to rebuild the panel with the new rows.
            _lastPanelRefreshUtc = DateTime.MinValue;

            // Rows are looked up by name, and a name that is not found is skipped.
            if (FindName("FtRow") is FrameworkElement ftRow)
                ftRow.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;

            if (FindName("GpuFtRow") is FrameworkElement gpuFtRow)
                gpuFtRow.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;

            if (FindName("WaitFtRow") is FrameworkElement waitFtRow)
                waitFtRow.Visibility = premium ? Visibility.Visible : Visibility.Collapsed;
        }
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Unsubscribing stops the tracker and settings from calling into the closed window.
            _tracker.Updated -= Tracker_Updated;
            Settings.Default.PropertyChanged -= Settings_PropertyChanged;
        }
        private void SnapToEdges()
        {
            double winLeft = Left;
            double winTop = Top;

            WpfPoint center = new WpfPoint(winLeft + ActualWidth / 2.0, winTop + ActualHeight / 2.0);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            // FromPoint expects physical pixels, so the center is multiplied by the DPI scale, the
            // reverse of ToDeviceIndependent.
            FormsScreen screen = FormsScreen.FromPoint(new Point((int)(center.X * dpi.DpiScaleX), (int)(center.Y * dpi.DpiScaleY)));
            WpfRect wa = ToDeviceIndependent(screen.WorkingArea);

            if (Math.Abs(winLeft - wa.Left) <= SnapDistance)
                Left = wa.Left;

            if (Math.Abs(winTop - wa.Top) <= SnapDistance)
                Top = wa.Top;

            // The right and bottom checks use Left and Top after any snap above, so a window near
            // both opposite edges ends up snapped to the right or bottom edge.
            if (Math.Abs(Left + ActualWidth - wa.Right) <= SnapDistance)
                Left = wa.Right - ActualWidth;

            if (Math.Abs(Top + ActualHeight - wa.Bottom) <= SnapDistance)
                Top = wa.Bottom - ActualHeight;
        }
    }
}
