namespace UltraHUD;

/// <summary>
/// A layout as the builder edits it and LayoutTemplateStore writes it: the canvas and its widgets,
/// drawn in list order.
/// </summary>
public sealed class LayoutTemplateDefinition
{
    public string Name { get; set; } = "";
    public double Width { get; set; } = 800;
    public double Height { get; set; } = 450;
    public string BackgroundColor { get; set; } = "#CC000000";
    /// <summary>
    /// A relative path is read from the layout's package folder.
    /// </summary>
    public string BackgroundImage { get; set; } = "";
    public List<LayoutWidgetDefinition> Widgets { get; set; } = new();

    public static LayoutTemplateDefinition CreateDefault() => new();
}

/// <summary>
/// One widget of a layout. Kind is text, graph, gauge, progress, sensorimage or weather; colours are
/// text such as "#FF00B4FF" or "White".
/// </summary>
public sealed class LayoutWidgetDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Kind { get; set; } = "text";
    public string Title { get; set; } = "";
    /// <summary>
    /// The sensor key (cpu.load, present.fps, ...) that text, gauge, progress and sensorimage show.
    /// </summary>
    public string BindingKey { get; set; } = "";
    /// <summary>
    /// The place a weather widget shows: a place name or "lat, lon".
    /// </summary>
    public string DataSource { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; } = 200;
    public double Height { get; set; } = 40;
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public bool UseRawValue { get; set; }
    public string RawValueFormat { get; set; } = "0";
    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 16;
    public string TextAlignment { get; set; } = "Left";
    public string Color { get; set; } = "#FFFFFFFF";
    public string AccentColor { get; set; } = "#FF00B4FF";
    /// <summary>
    /// The graph history a graph widget shows: ft, fps, cpu, gpu, ram, vram, cpuclk, gpuclk,
    /// ramclk or vramclk.
    /// </summary>
    public string GraphType { get; set; } = "ft";
    public string GraphStyle { get; set; } = "line";
    /// <summary>
    /// "zero" starts the graph's scale at zero, "auto" at the data's minimum.
    /// </summary>
    public string GraphScaleMode { get; set; } = "zero";
    public bool GraphShowLine { get; set; } = true;
    public string GraphLineColor { get; set; } = "";
    public double GraphLineThickness { get; set; } = 1.5;
    public bool GraphShowGrid { get; set; }
    public string GraphGridColor { get; set; } = "#33FFFFFF";
    public string PeakColor { get; set; } = "#FFFF4040";
    public double PeakThickness { get; set; }
    public string GaugeTrackColor { get; set; } = "#33FFFFFF";
    public double GaugeTrackThickness { get; set; } = 8;
    public bool GaugeShowInnerText { get; set; } = true;
    public string Orientation { get; set; } = "Horizontal";
    public string ImagePath { get; set; } = "";
    /// <summary>
    /// A folder of images that a sensorimage widget steps through by its sensor's value (0 to 100).
    /// </summary>
    public string ImageFolderPath { get; set; } = "";
    public string ImageStretch { get; set; } = "Uniform";
}

/// <summary>
/// One undo step of the builder: the template as JSON, its path and the selection.
/// </summary>
public sealed class BuilderStateSnapshot
{
    public string TemplateJson { get; set; } = "";
    public string TemplatePath { get; set; } = "";
    public string? SelectedWidgetId { get; set; }
    public string[] SelectedWidgetIds { get; set; } = Array.Empty<string>();
}

/// <summary>
/// A sensor key offered by the builder's binding picker.
/// </summary>
public sealed class BindingOption
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>
/// The sides a resize handle moves; a corner is two sides.
/// </summary>
[Flags]
public enum ResizeHandleKind
{
    Left = 1,
    Top = 2,
    Right = 4,
    Bottom = 8,
    TopLeft = Top | Left,
    TopRight = Top | Right,
    BottomRight = Bottom | Right,
    BottomLeft = Bottom | Left
}

/// <summary>
/// The Tag of a resize handle in the builder's selection overlay.
/// </summary>
public sealed class SelectionHandleTag
{
    public LayoutWidgetDefinition Widget { get; init; } = null!;
    public ResizeHandleKind Kind { get; init; }
}
