using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace UltraHUD;

/// <summary>
/// A round gauge for a value from 0 to 100: an arc over a faint full-circle track, clockwise from
/// the top, with the value as text in the middle.
/// </summary>
public class CircularGauge : FrameworkElement
{
    // The XAML gives the gauges no size, so this is the size they ask for.
    private const double DefaultSize = 64;

    private static readonly Brush TrackBrush = Frozen(Color.FromArgb(60, 255, 255, 255));
    private static readonly Brush ArcBrush = Frozen(Color.FromArgb(255, 0, 255, 180));
    private static readonly Typeface TextTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(CircularGauge),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// A square of the default size, smaller when less room is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var size = Math.Min(DefaultSize, Math.Min(availableSize.Width, availableSize.Height));
        return new Size(size, size);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0)
            return;

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var thickness = size * 0.1;
        var radius = (size - thickness) / 2;
        // NaN counts as 0; a value outside 0..100 is drawn at the nearer end.
        var value = double.IsNaN(Value) ? 0 : Math.Clamp(Value, 0, 100);

        drawingContext.DrawEllipse(null, new Pen(TrackBrush, thickness), center, radius, radius);
        var arcPen = new Pen(ArcBrush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A full circle can't be one arc (its start and end meet), so 100 is drawn as an ellipse.
        if (value >= 100)
            drawingContext.DrawEllipse(null, arcPen, center, radius, radius);
        else if (value > 0)
            drawingContext.DrawGeometry(null, arcPen, Arc(center, radius, value / 100));

        var text = new FormattedText($"{value:0}%", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            TextTypeface, size * 0.22, Brushes.White, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }

    /// <summary>
    /// The arc from 12 o'clock, clockwise over the given fraction of the circle (y grows downwards).
    /// </summary>
    private static StreamGeometry Arc(Point center, double radius, double fraction)
    {
        var angle = fraction * 2 * Math.PI;
        var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new Point(center.X, center.Y - radius), isFilled: false, isClosed: false);
            context.ArcTo(end, new Size(radius, radius), 0, isLargeArc: fraction > 0.5, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
