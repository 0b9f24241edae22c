using System.Windows;

namespace UltraHUD;

/// <summary>
/// A round gauge for a value from 0 to 100.
/// </summary>
public class CircularGauge : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(CircularGauge),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override void OnRender(System.Windows.Media.DrawingContext drawingContext)
        => throw new NotImplementedException("Graph drawing and the gauge");
}
