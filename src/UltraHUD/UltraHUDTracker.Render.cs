using System.Windows.Controls;
using System.Windows.Media;

namespace UltraHUD;

public sealed partial class UltraHUDTracker
{
    private const string DrawingIssue = "Graph drawing and the gauge";

    public void RenderFtGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null)
        => throw new NotImplementedException(DrawingIssue);

    public void RenderFpsGraph(Canvas canvas, Brush? accentBrush = null, Brush? labelBrush = null, FontFamily? labelFontFamily = null, double labelFontSize = 16, bool startAtZero = true, string graphStyle = "line", double lineThickness = 1.5, Brush? peakBrush = null, double peakThickness = 0, Brush? lineBrush = null)
        => throw new NotImplementedException(DrawingIssue);

    public static void RenderGraphSnapshot(Canvas canvas, MetricGraphSnapshot snapshot, Color color, Brush? accentBrush, Brush? labelBrush, FontFamily? labelFontFamily, double labelFontSize, string graphStyle, double lineThickness, Brush? peakBrush, double peakThickness, Brush? lineBrush)
        => throw new NotImplementedException(DrawingIssue);

    public static void RenderGraphSnapshotVector(Canvas canvas, MetricGraphSnapshot snapshot, Color color, Action<string>? onScreenshot = null, string? folder = null, object? metadata = null, double setWidthFromParent = 0, string style = "line", double benchmarkMarkerThickness = 0, Brush? benchmarkMarkerBrush = null, double benchmarkLabelFontSize = 0, Brush? lineBrush = null)
        => throw new NotImplementedException(DrawingIssue);
}
