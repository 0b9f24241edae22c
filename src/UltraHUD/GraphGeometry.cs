namespace UltraHUD;

/// <summary>
/// How a graph is drawn. Any other style name falls back to <see cref="Line"/>.
/// </summary>
internal enum GraphStyle
{
    /// <summary>"line": a line through the samples, nothing filled.</summary>
    Line,
    /// <summary>"area" (or "fill"): the same line, with the space below it filled.</summary>
    Area,
    /// <summary>"bar" (or "bars"): one filled column per sample, centred on it, outlined along its top.</summary>
    Bar
}

/// <summary>
/// Places graph samples on a surface of a given size: the one source of coordinates for both graph
/// renderers (bitmap and vector). It uses no WPF type. The mapping is the one MainWindow's forced
/// peak marker uses, so that marker sits on the drawn line: x runs over Width - 1, shifted left by
/// ScrollFraction (capped at 0.98) of a sample step; y runs from Height - 1 at Min to 0 at Max,
/// with values outside pinned to the edges.
/// </summary>
internal readonly struct GraphGeometry
{
    private readonly double _min;
    private readonly double _range;
    private readonly double _scroll;
    private readonly double _step;

    private GraphGeometry(double width, double height, double min, double max, double scrollFraction, int count)
    {
        Width = width;
        Height = height;
        _min = min;
        // A flat, inverted or non-finite range counts as 1, so Max == Min never divides by zero.
        _range = max - min > 0 ? max - min : 1;
        _scroll = double.IsFinite(scrollFraction) ? Math.Clamp(scrollFraction, 0, 0.98) : 0;
        _step = (width - 1) / Math.Max(1, count - 1);
    }

    public double Width { get; }
    public double Height { get; }

    /// <summary>
    /// False, so nothing is drawn, when the size is unknown (or under 2 units) or there is no data.
    /// </summary>
    public static bool TryCreate(UltraHUDTracker.MetricGraphSnapshot snapshot, double width, double height, out GraphGeometry geometry)
    {
        geometry = default;
        if (!(width > 1 && height > 1) || snapshot.Data.Length == 0)
            return false;

        geometry = new GraphGeometry(width, height, snapshot.Min, snapshot.Max, snapshot.ScrollFraction, snapshot.Data.Length);
        return true;
    }

    /// <summary>
    /// A canvas' laid-out length, or its declared one before the first layout pass; 0 when neither
    /// is known (an unset length is NaN).
    /// </summary>
    public static double ResolveLength(double actual, double declared)
        => actual > 0 ? actual : declared > 0 ? declared : 0;

    public double X(int index) => (index - _scroll) * _step;

    public double Y(double value)
    {
        // A non-finite value is drawn at Min.
        var fill = (value - _min) / _range;
        fill = double.IsFinite(fill) ? Math.Clamp(fill, 0, 1) : 0;
        return (1 - fill) * (Height - 1);
    }

    /// <summary>
    /// The outline along the top of the graph, left to right (x never decreases): one point per
    /// sample, or a step for bars. A single sample is drawn as a flat line across the width.
    /// </summary>
    public (double X, double Y)[] TopEdge(double[] data, GraphStyle style)
    {
        if (data.Length == 1)
            return [(0, Y(data[0])), (Width - 1, Y(data[0]))];

        if (style != GraphStyle.Bar)
        {
            var points = new (double X, double Y)[data.Length];
            for (var i = 0; i < data.Length; i++)
                points[i] = (X(i), Y(data[i]));
            return points;
        }

        var steps = new (double X, double Y)[data.Length * 2];
        var half = _step / 2;
        for (var i = 0; i < data.Length; i++)
        {
            var y = Y(data[i]);
            steps[2 * i] = (X(i) - half, y);
            steps[2 * i + 1] = (X(i) + half, y);
        }
        return steps;
    }

    /// <summary>
    /// The highlighted samples that lie inside the data, where the graph passes through them.
    /// </summary>
    public List<(double X, double Y, double Value)> Peaks(UltraHUDTracker.MetricGraphSnapshot snapshot)
    {
        var peaks = new List<(double X, double Y, double Value)>();
        foreach (var index in snapshot.HighlightedIndices)
        {
            if (index >= 0 && index < snapshot.Data.Length)
                peaks.Add((X(index), Y(snapshot.Data[index]), snapshot.Data[index]));
        }
        return peaks;
    }

    public static GraphStyle ParseStyle(string? name) => name?.Trim().ToLowerInvariant() switch
    {
        "area" or "fill" => GraphStyle.Area,
        "bar" or "bars" => GraphStyle.Bar,
        _ => GraphStyle.Line
    };

    /// <summary>
    /// A label's text: the value with one decimal at most, and the unit after a space when there is one.
    /// </summary>
    public static string FormatValue(double value, string unit = "")
        => unit.Length > 0 ? $"{value:0.#} {unit}" : $"{value:0.#}";
}
