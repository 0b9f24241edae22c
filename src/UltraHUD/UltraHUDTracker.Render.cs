using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UltraHUD;

public sealed partial class UltraHUDTracker
{
    public void RenderFtGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null)
        => RenderGraphSnapshot(canvas, GetGraphSnapshot("ft", startAtZero), Color.FromArgb(140, 0, 255, 180), accentBrush, labelBrush, labelFontFamily, labelFontSize, graphStyle, lineThickness, peakBrush, peakThickness, lineBrush);

    public void RenderFpsGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null)
        => RenderGraphSnapshot(canvas, GetGraphSnapshot("fps", startAtZero), Color.FromArgb(140, 255, 180, 0), accentBrush, labelBrush, labelFontFamily, labelFontSize, graphStyle, lineThickness, peakBrush, peakThickness, lineBrush);

    /// <summary>
    /// Draws the snapshot into a bitmap shown on the canvas, with its Max and Min as labels.
    /// Colours: the fill is <paramref name="accentBrush"/>, else <paramref name="color"/>; the line is
    /// <paramref name="lineBrush"/>, else the fill's colour; the peaks (drawn only when
    /// <paramref name="peakThickness"/> is above 0) are <paramref name="peakBrush"/>, else the line's
    /// colour made opaque; the labels are <paramref name="labelBrush"/>, else white, and hidden when
    /// <paramref name="labelFontSize"/> is not above 0. A brush other than a SolidColorBrush can't
    /// colour a bitmap and counts as not given.
    /// </summary>
    public static void RenderGraphSnapshot(Canvas canvas, MetricGraphSnapshot snapshot, Color color, Brush? accentBrush, Brush? labelBrush, FontFamily? labelFontFamily, double labelFontSize, string graphStyle, double lineThickness, Brush? peakBrush, double peakThickness, Brush? lineBrush)
        => GraphRenderer.RenderBitmap(canvas, snapshot, color, accentBrush, labelBrush, labelFontFamily, labelFontSize, graphStyle, lineThickness, peakBrush, peakThickness, lineBrush);

    /// <summary>
    /// Draws the snapshot with shapes: the line (and the fill for "area"/"bar") in
    /// <paramref name="color"/>, Max/Min labels, and for each highlighted index a marker line and dot
    /// (when <paramref name="benchmarkMarkerThickness"/> is above 0) in
    /// <paramref name="benchmarkMarkerBrush"/>, else <paramref name="color"/> made opaque, and a value
    /// label (when <paramref name="benchmarkLabelFontSize"/> is above 0).
    /// <paramref name="setWidthFromParent"/> above 0 sizes the canvas to its parent's width less that
    /// many units. The children the caller adds itself are kept, and the graph's own elements are put
    /// back after the caller has cleared the canvas. onScreenshot, folder and metadata are not used:
    /// every caller passes null.
    /// </summary>
    public static void RenderGraphSnapshotVector(Canvas canvas, MetricGraphSnapshot snapshot, Color color, Action<string>? onScreenshot = null, string? folder = null, object? metadata = null, double setWidthFromParent = 0, string style = "line", double benchmarkMarkerThickness = 0, Brush? benchmarkMarkerBrush = null, double benchmarkLabelFontSize = 0)
        => GraphRenderer.RenderVector(canvas, snapshot, color, setWidthFromParent, style, benchmarkMarkerThickness, benchmarkMarkerBrush, benchmarkLabelFontSize);

    /// <summary>
    /// The WPF drawing behind the render methods.
    /// </summary>
    private static class GraphRenderer
    {
        // The drawing state of each canvas, one table per kind of state. The tables hold their
        // canvases weakly, so a closed window's canvases are collected with their state.
        private static readonly ConditionalWeakTable<Canvas, GraphCanvasState> BitmapStates = new();
        private static readonly ConditionalWeakTable<Canvas, VectorGraphCanvasState> VectorStates = new();

        private const double VectorLineThickness = 1.5;
        private const double RangeLabelFontSize = 10;
        private const double LabelInset = 2;

        // Coverage of one layer (fill, line or peaks) before it is blended into the pixels; reused
        // between renders so a frame allocates nothing large.
        [ThreadStatic] private static float[]? _coverage;

        public static void RenderBitmap(Canvas canvas, MetricGraphSnapshot snapshot, Color color, Brush? accentBrush, Brush? labelBrush, FontFamily? labelFontFamily, double labelFontSize, string graphStyle, double lineThickness, Brush? peakBrush, double peakThickness, Brush? lineBrush)
        {
            var state = BitmapStates.GetOrCreateValue(canvas);
            AddMissing(canvas, state.ChartImage, state.MaxLabel, state.MinLabel);

            // The bitmap has one pixel per device pixel, so it stays sharp when Windows scales the display.
            var dpi = VisualTreeHelper.GetDpi(canvas);
            var width = CanvasWidth(canvas);
            var height = CanvasHeight(canvas);
            var pixelWidth = (int)Math.Ceiling(width * dpi.DpiScaleX);
            var pixelHeight = (int)Math.Ceiling(height * dpi.DpiScaleY);
            if (!GraphGeometry.TryCreate(snapshot, pixelWidth, pixelHeight, out var geometry))
            {
                SetVisible(false, state.ChartImage, state.MaxLabel, state.MinLabel);
                return;
            }

            var bitmap = state.Bitmap;
            if (bitmap == null || bitmap.PixelWidth != pixelWidth || bitmap.PixelHeight != pixelHeight || bitmap.DpiX != 96 * dpi.DpiScaleX || bitmap.DpiY != 96 * dpi.DpiScaleY)
            {
                bitmap = new WriteableBitmap(pixelWidth, pixelHeight, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32, null);
                state.Bitmap = bitmap;
                state.PixelBuffer = new byte[pixelWidth * pixelHeight * 4];
                state.ChartImage.Source = bitmap;
                state.ChartImage.Stretch = Stretch.None;
                state.ChartImage.IsHitTestVisible = false;
                Canvas.SetLeft(state.ChartImage, 0);
                Canvas.SetTop(state.ChartImage, 0);
            }

            var pixels = state.PixelBuffer!;
            Array.Clear(pixels);
            var coverage = _coverage is { } reused && reused.Length >= pixelWidth * pixelHeight
                ? reused
                : _coverage = new float[pixelWidth * pixelHeight];

            var style = GraphGeometry.ParseStyle(graphStyle);
            var top = geometry.TopEdge(snapshot.Data, style);
            var fillColor = ColorOf(accentBrush, color);
            var lineColor = ColorOf(lineBrush, fillColor);
            if (style != GraphStyle.Line)
            {
                FillBelow(coverage, pixelWidth, pixelHeight, top);
                Blend(pixels, coverage, pixelWidth * pixelHeight, fillColor);
            }
            if (lineThickness > 0)
            {
                for (var i = 1; i < top.Length; i++)
                    StrokeSegment(coverage, pixelWidth, pixelHeight, top[i - 1], top[i], lineThickness * dpi.DpiScaleX);
                Blend(pixels, coverage, pixelWidth * pixelHeight, lineColor);
            }
            if (peakThickness > 0)
            {
                foreach (var peak in geometry.Peaks(snapshot))
                    StrokeSegment(coverage, pixelWidth, pixelHeight, (peak.X, 0), (peak.X, pixelHeight - 1), peakThickness * dpi.DpiScaleX);
                Blend(pixels, coverage, pixelWidth * pixelHeight, ColorOf(peakBrush, Opaque(lineColor)));
            }

            bitmap.WritePixels(new Int32Rect(0, 0, pixelWidth, pixelHeight), pixels, pixelWidth * 4, 0);
            state.ChartImage.Visibility = Visibility.Visible;

            if (labelFontSize > 0)
            {
                foreach (var label in new[] { state.MaxLabel, state.MinLabel })
                {
                    label.FontFamily = labelFontFamily ?? SystemFonts.MessageFontFamily;
                    label.FontSize = labelFontSize;
                    label.Foreground = labelBrush ?? Brushes.White;
                }
                PlaceRangeLabels(state.MaxLabel, state.MinLabel, snapshot, height);
            }
            else
            {
                SetVisible(false, state.MaxLabel, state.MinLabel);
            }
        }

        public static void RenderVector(Canvas canvas, MetricGraphSnapshot snapshot, Color color, double setWidthFromParent, string style, double markerThickness, Brush? markerBrush, double markerLabelFontSize)
        {
            var state = VectorStates.GetOrCreateValue(canvas);
            // A positive value is a horizontal inset: the canvas takes its parent's width less that
            // much (the callers' 16 leaves 8 on each side, as the canvas is centred). It settles when
            // the parent's width comes from other content or the window, as in MainWindow; a parent
            // sized by this canvas alone would shrink with it.
            if (setWidthFromParent > 0 && canvas.Parent is FrameworkElement parent && parent.ActualWidth > setWidthFromParent)
                canvas.Width = parent.ActualWidth - setWidthFromParent;

            AddMissing(canvas, state.FillPolygon, state.LinePolyline, state.MaxLabel, state.MinLabel);
            if (!GraphGeometry.TryCreate(snapshot, CanvasWidth(canvas), CanvasHeight(canvas), out var geometry))
            {
                SetVisible(false, state.FillPolygon, state.LinePolyline, state.MaxLabel, state.MinLabel);
                KeepFirst(state.HighlightLines, 0, canvas);
                KeepFirst(state.HighlightDots, 0, canvas);
                KeepFirst(state.HighlightLabels, 0, canvas);
                return;
            }

            var graphStyle = GraphGeometry.ParseStyle(style);
            var top = geometry.TopEdge(snapshot.Data, graphStyle);
            var brush = new SolidColorBrush(color);
            brush.Freeze();

            var line = state.LinePolyline;
            line.Points = ToPoints(top);
            line.Stroke = brush;
            line.StrokeThickness = VectorLineThickness;
            line.StrokeLineJoin = PenLineJoin.Round;
            line.IsHitTestVisible = false;
            line.Visibility = Visibility.Visible;

            var fill = state.FillPolygon;
            if (graphStyle == GraphStyle.Line)
            {
                fill.Visibility = Visibility.Collapsed;
            }
            else
            {
                // The top edge closed along the bottom of the canvas.
                var outline = ToPoints(top);
                outline.Add(new Point(top[^1].X, geometry.Height));
                outline.Add(new Point(top[0].X, geometry.Height));
                fill.Points = outline;
                fill.Fill = brush;
                fill.IsHitTestVisible = false;
                fill.Visibility = Visibility.Visible;
            }

            var peaks = geometry.Peaks(snapshot);
            var markerCount = markerThickness > 0 ? peaks.Count : 0;
            var labelCount = markerLabelFontSize > 0 ? peaks.Count : 0;
            var markerStroke = markerBrush ?? new SolidColorBrush(Opaque(color));
            for (var i = 0; i < markerCount; i++)
            {
                var marker = Slot(state.HighlightLines, i, canvas);
                marker.X1 = peaks[i].X;
                marker.X2 = peaks[i].X;
                marker.Y1 = 0;
                marker.Y2 = geometry.Height - 1;
                marker.Stroke = markerStroke;
                marker.StrokeThickness = markerThickness;

                var dot = Slot(state.HighlightDots, i, canvas);
                dot.Width = dot.Height = markerThickness * 3;
                dot.Fill = markerStroke;
                Canvas.SetLeft(dot, peaks[i].X - dot.Width / 2);
                Canvas.SetTop(dot, peaks[i].Y - dot.Height / 2);
            }
            for (var i = 0; i < labelCount; i++)
            {
                var label = Slot(state.HighlightLabels, i, canvas);
                label.Text = GraphGeometry.FormatValue(peaks[i].Value);
                label.FontSize = markerLabelFontSize;
                label.Foreground = markerStroke;
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Right of the marker and above its dot, kept inside the canvas.
                Canvas.SetLeft(label, Math.Clamp(peaks[i].X + LabelInset, 0, Math.Max(0, geometry.Width - label.DesiredSize.Width)));
                Canvas.SetTop(label, Math.Max(0, peaks[i].Y - label.DesiredSize.Height));
            }
            KeepFirst(state.HighlightLines, markerCount, canvas);
            KeepFirst(state.HighlightDots, markerCount, canvas);
            KeepFirst(state.HighlightLabels, labelCount, canvas);

            foreach (var label in new[] { state.MaxLabel, state.MinLabel })
            {
                label.FontSize = RangeLabelFontSize;
                label.Foreground = Brushes.White;
            }
            PlaceRangeLabels(state.MaxLabel, state.MinLabel, snapshot, geometry.Height);
        }

        private static double CanvasWidth(Canvas canvas) => GraphGeometry.ResolveLength(canvas.ActualWidth, canvas.Width);

        private static double CanvasHeight(Canvas canvas) => GraphGeometry.ResolveLength(canvas.ActualHeight, canvas.Height);

        /// <summary>
        /// Adds the elements the canvas doesn't hold (all of them after the caller cleared it),
        /// leaving every other child alone.
        /// </summary>
        private static void AddMissing(Canvas canvas, params UIElement[] elements)
        {
            foreach (var element in elements)
            {
                if (!canvas.Children.Contains(element))
                    canvas.Children.Add(element);
            }
        }

        private static void SetVisible(bool visible, params UIElement[] elements)
        {
            foreach (var element in elements)
                element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Max at the top left, Min at the bottom left, in the unit of the snapshot. The caller sets
        /// their font first, as the Min label is measured to sit on the bottom edge.
        /// </summary>
        private static void PlaceRangeLabels(TextBlock maxLabel, TextBlock minLabel, MetricGraphSnapshot snapshot, double height)
        {
            maxLabel.Text = GraphGeometry.FormatValue(snapshot.Max, snapshot.Unit);
            minLabel.Text = GraphGeometry.FormatValue(snapshot.Min, snapshot.Unit);
            minLabel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(maxLabel, LabelInset);
            Canvas.SetTop(maxLabel, 0);
            Canvas.SetLeft(minLabel, LabelInset);
            Canvas.SetTop(minLabel, Math.Max(0, height - minLabel.DesiredSize.Height));
            maxLabel.IsHitTestVisible = minLabel.IsHitTestVisible = false;
            SetVisible(true, maxLabel, minLabel);
        }

        /// <summary>
        /// The element at <paramref name="index"/> of a highlight list, created when the list is
        /// shorter, and on the canvas.
        /// </summary>
        private static T Slot<T>(List<T> elements, int index, Canvas canvas) where T : UIElement, new()
        {
            if (index == elements.Count)
                elements.Add(new T());

            var element = elements[index];
            element.IsHitTestVisible = false;
            AddMissing(canvas, element);
            return element;
        }

        /// <summary>
        /// Drops the highlight elements past <paramref name="count"/>, from the list and the canvas.
        /// </summary>
        private static void KeepFirst<T>(List<T> elements, int count, Canvas canvas) where T : UIElement
        {
            for (var i = count; i < elements.Count; i++)
                canvas.Children.Remove(elements[i]);
            if (elements.Count > count)
                elements.RemoveRange(count, elements.Count - count);
        }

        private static PointCollection ToPoints((double X, double Y)[] points)
        {
            var collection = new PointCollection(points.Length + 2);
            foreach (var (x, y) in points)
                collection.Add(new Point(x, y));
            return collection;
        }

        private static Color ColorOf(Brush? brush, Color fallback)
            => brush is SolidColorBrush solid
                ? Color.FromArgb((byte)Math.Round(solid.Color.A * Math.Clamp(solid.Opacity, 0, 1)), solid.Color.R, solid.Color.G, solid.Color.B)
                : fallback;

        private static Color Opaque(Color color) => Color.FromArgb(255, color.R, color.G, color.B);

        // The bitmap's pixel centres sit at whole coordinates, matching the geometry, whose points
        // run from 0 to width - 1 and height - 1.

        /// <summary>
        /// Covers each column below the top edge, down to the bottom of the bitmap; the pixel the
        /// edge crosses is covered in part.
        /// </summary>
        private static void FillBelow(float[] coverage, int width, int height, (double X, double Y)[] top)
        {
            var segment = 0;
            for (var px = 0; px < width; px++)
            {
                if (px < top[0].X || px > top[^1].X)
                    continue;

                // x never decreases along the edge, so the segment under px only moves right.
                while (segment < top.Length - 2 && top[segment + 1].X < px)
                    segment++;

                var (x0, y0) = top[segment];
                var (x1, y1) = top[segment + 1];
                var y = x1 > x0 ? y0 + (y1 - y0) * (px - x0) / (x1 - x0) : Math.Min(y0, y1);
                for (var py = Math.Max(0, (int)Math.Floor(y)); py < height; py++)
                    coverage[py * width + px] = (float)Math.Clamp(py + 0.5 - y, 0, 1);
            }
        }

        /// <summary>
        /// Covers the pixels within half the thickness of the segment, anti-aliased over one pixel.
        /// Coverage only grows, so segments meeting at a joint don't darken it.
        /// </summary>
        private static void StrokeSegment(float[] coverage, int width, int height, (double X, double Y) from, (double X, double Y) to, double thickness)
        {
            var half = thickness / 2;
            var left = Math.Max(0, (int)Math.Floor(Math.Min(from.X, to.X) - half - 1));
            var right = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(from.X, to.X) + half + 1));
            var upper = Math.Max(0, (int)Math.Floor(Math.Min(from.Y, to.Y) - half - 1));
            var lower = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(from.Y, to.Y) + half + 1));
            var dx = to.X - from.X;
            var dy = to.Y - from.Y;
            var lengthSquared = dx * dx + dy * dy;
            for (var py = upper; py <= lower; py++)
            {
                for (var px = left; px <= right; px++)
                {
                    // Distance from the pixel centre to the nearest point of the segment.
                    var t = lengthSquared > 0 ? Math.Clamp(((px - from.X) * dx + (py - from.Y) * dy) / lengthSquared, 0, 1) : 0;
                    var ex = px - (from.X + t * dx);
                    var ey = py - (from.Y + t * dy);
                    var cover = (float)Math.Min(1, half + 0.5 - Math.Sqrt(ex * ex + ey * ey));
                    ref var cell = ref coverage[py * width + px];
                    if (cover > cell)
                        cell = cover;
                }
            }
        }

        /// <summary>
        /// Blends the colour over the premultiplied BGRA pixels by the coverage, and clears the
        /// coverage for the next layer.
        /// </summary>
        private static void Blend(byte[] pixels, float[] coverage, int count, Color color)
        {
            for (var i = 0; i < count; i++)
            {
                var cover = coverage[i];
                if (cover <= 0)
                    continue;

                coverage[i] = 0;
                var alpha = color.A / 255.0 * cover;
                var keep = 1 - alpha;
                var p = i * 4;
                pixels[p] = (byte)(color.B * alpha + pixels[p] * keep + 0.5);
                pixels[p + 1] = (byte)(color.G * alpha + pixels[p + 1] * keep + 0.5);
                pixels[p + 2] = (byte)(color.R * alpha + pixels[p + 2] * keep + 0.5);
                pixels[p + 3] = (byte)(255 * alpha + pixels[p + 3] * keep + 0.5);
            }
        }
    }
}

