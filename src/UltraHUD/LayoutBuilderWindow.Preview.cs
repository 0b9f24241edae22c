/*
 * Builds the layout builder's preview from the template and from live tracker and weather data,
 * and lets the user select, move and resize widgets with the mouse. RenderPreview rebuilds every
 * widget visual from scratch each time and then redraws the selection overlay, so any change to
 * the model is followed by a full re-render. Zoom is applied as one LayoutTransform on
 * PreviewFrame, and the overlay divides its sizes by the zoom so they keep a constant on-screen
 * size. A mouse edit follows a fixed order: the press records the start state and an undo snapshot
 * and captures the mouse, each move applies the offset from the press point, and the release
 * clears that state and refreshes the panel and the dirty marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace UltraHUD
{
    /// <summary>
    /// The builder's preview: the widgets drawn from live data, the selection overlay, zoom, and
    /// moving and resizing widgets with the mouse.
    /// </summary>
    public partial class LayoutBuilderWindow : Window
    {
        /// <summary>
        /// This is the lower bound for a widget's width and height during a resize, so a rounded
        /// size of 1 becomes 4.
        /// </summary>
        private const double MinWidgetSize = 4;
        /// <summary>
        /// The pointer must travel at least this many canvas units on one axis before a press
        /// counts as a move or resize. Smaller jitter changes nothing and pushes no undo step.
        /// </summary>
        private const double DragThreshold = 2;
        /// <summary>
        /// These are the eight handles in drawing order. Each one's position and cursor are worked
        /// out from its Left, Right, Top and Bottom flags through HasFlag.
        /// </summary>
        private static readonly ResizeHandleKind[] ResizeHandleKinds =
        {
            ResizeHandleKind.TopLeft, ResizeHandleKind.Top, ResizeHandleKind.TopRight, ResizeHandleKind.Right,
            ResizeHandleKind.BottomRight, ResizeHandleKind.Bottom, ResizeHandleKind.BottomLeft, ResizeHandleKind.Left
        };
        /// <summary>
        /// The comparer ignores case, so ".PNG" matches the same as ".png".
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".gif"
        };

        private void RenderPreview()
        {
            // Every render discards the previous visuals, which is why each move or field change
            // leads to a full re-render.
            PreviewCanvas.Children.Clear();
            PreviewCanvas.Width = _template.Width;
            PreviewCanvas.Height = _template.Height;
            PreviewCanvas.Background = CreateBrush(_template.BackgroundColor, Colors.Black);
            if (LoadImage(_template.BackgroundImage) is ImageSource background)
            {
                // The background image ignores hit testing, so a click on it reaches the canvas
                // itself and is treated as a click on empty space.
                PreviewCanvas.Children.Add(new Image { Source = background, Width = _template.Width, Height = _template.Height, Stretch = Stretch.Fill, IsHitTestVisible = false });
            }

            // The list order is the drawing order: later widgets lie on top.
            foreach (var widget in _template.Widgets)
            {
                // The Tag ties each visual back to its widget for hit testing. Math.Max keeps a
                // zero or negative size from reaching WPF, and clipping keeps content inside the
                // widget's box.
                var visual = new Border
                {
                    Width = Math.Max(1, widget.Width),
                    Height = Math.Max(1, widget.Height),
                    Background = Brushes.Transparent,
                    ClipToBounds = true,
                    Child = CreateWidgetContent(widget),
                    Tag = widget
                };
                Canvas.SetLeft(visual, widget.X);
                Canvas.SetTop(visual, widget.Y);
                PreviewCanvas.Children.Add(visual);
            }

            RenderSelectionOverlay();
        }

        private UIElement CreateWidgetContent(LayoutWidgetDefinition widget)
        {
            var item = _tracker.Api[widget.BindingKey];
            var foreground = CreateBrush(widget.Color, Colors.White);
            var accent = CreateBrush(widget.AccentColor, Colors.DeepSkyBlue);
            // Kind is matched in lower case, so "Graph" and "graph" are the same; a null or
            // unknown kind falls through to plain text.
            switch (widget.Kind?.ToLowerInvariant())
            {
                case "graph":
                    return CreateGraph(widget, foreground, accent);
                case "gauge":
                    return CreateGauge(widget, item, foreground, accent);
                case "progress":
                    return CreateProgressBar(widget, item, accent);
                case "sensorimage":
                    return new Image
                    {
                        Source = LoadSensorImage(widget, item),
                        Stretch = Enum.TryParse<Stretch>(widget.ImageStretch, true, out var stretch) ? stretch : Stretch.Uniform
                    };
                case "weather":
                    // A refresh is requested before the snapshot is read. Until data arrives, the
                    // snapshot or its text can be empty, and the widget shows "--".
                    AppServices.Weather.EnsureRefresh(widget.DataSource);
                    var weather = AppServices.Weather.GetSnapshot(widget.DataSource);
                    return CreateText(widget, widget.Prefix + (string.IsNullOrEmpty(weather?.ValueText) ? "--" : weather.ValueText) + widget.Suffix, foreground);
                default:
                    // An unbound text widget shows its title as a fixed label.
                    return CreateText(widget, string.IsNullOrWhiteSpace(widget.BindingKey) ? widget.Title : FormatSensorText(widget, item), foreground);
            }
        }

        private static string FormatSensorText(LayoutWidgetDefinition widget, SensorItem? item)
        {
            // With no item the text is "--". With UseRawValue and a numeric value of 42.5 under
            // the format "0.0", it is "42.5" in the current culture; otherwise the sensor's own
            // ValueText is used. Prefix and suffix wrap whichever text results.
            var valueText = item is null
                ? "--"
                : widget.UseRawValue && item.Value is double rawValue
                    ? rawValue.ToString(widget.RawValueFormat, CultureInfo.CurrentCulture)
                    : item.ValueText;
            return widget.Prefix + valueText + widget.Suffix;
        }

        private static TextBlock CreateText(LayoutWidgetDefinition widget, string text, Brush foreground)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontFamily = new FontFamily(string.IsNullOrWhiteSpace(widget.FontFamily) ? "Segoe UI" : widget.FontFamily),
                FontSize = Math.Max(1, widget.FontSize),
                TextAlignment = Enum.TryParse<TextAlignment>(widget.TextAlignment, true, out var alignment) ? alignment : TextAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private UIElement CreateGraph(LayoutWidgetDefinition widget, Brush foreground, Brush accent)
        {
            var graph = new Grid();
            if (widget.GraphShowGrid)
            {
                var gridBrush = CreateBrush(widget.GraphGridColor, Colors.Gray);
                // This draws three horizontal lines at quarter heights: a height of 100 gives
                // lines at y = 25, 50 and 75.
                for (var line = 1; line < 4; line++)
                {
                    var y = widget.Height * line / 4;
                    graph.Children.Add(new Line { X1 = 0, X2 = widget.Width, Y1 = y, Y2 = y, Stroke = gridBrush, StrokeThickness = 1 });
                }
            }

            var graphCanvas = new Canvas { Width = Math.Max(1, widget.Width), Height = Math.Max(1, widget.Height), ClipToBounds = true };
            graph.Children.Add(graphCanvas);
            // The scale starts at zero unless the mode is "auto", compared ignoring case.
            var snapshot = _tracker.GetGraphSnapshot(widget.GraphType, startAtZero: !string.Equals(widget.GraphScaleMode, "auto", StringComparison.OrdinalIgnoreCase));
            UltraHUDTracker.RenderGraphSnapshot(
                graphCanvas,
                snapshot,
                ParseColor(widget.AccentColor, Colors.DeepSkyBlue),
                accent,
                foreground,
                new FontFamily(string.IsNullOrWhiteSpace(widget.FontFamily) ? "Segoe UI" : widget.FontFamily),
                widget.FontSize,
                widget.GraphStyle,
                widget.GraphShowLine ? widget.GraphLineThickness : 0,
                CreateBrush(widget.PeakColor, Colors.Red),
                widget.PeakThickness,
                string.IsNullOrWhiteSpace(widget.GraphLineColor) ? null : CreateBrush(widget.GraphLineColor, Colors.White));
            return graph;
        }

        /// <summary>
        /// A ring filled clockwise from the top by the sensor's value, 0 to 100.
        /// </summary>
        private static UIElement CreateGauge(LayoutWidgetDefinition widget, SensorItem? item, Brush foreground, Brush accent)
        {
            // The gauge is a square set by the shorter side: a 120×80 widget gives a size of 80.
            var size = Math.Max(1, Math.Min(widget.Width, widget.Height));
            var thickness = Math.Clamp(widget.GaugeTrackThickness, 1, size / 2);
            // The radius is measured to the middle of the stroke so the ring stays inside the
            // square. With size 80 and thickness 10, the radius is 35, and the outer edge touches
            // 40.
            var radius = (size - thickness) / 2;
            // The value is capped just below 100 because an arc whose end equals its start draws
            // nothing. A value of 25 gives π/2, which ends the arc at the rightmost point.
            var angle = Math.Clamp(item?.Value ?? 0, 0, 99.99) / 100 * 2 * Math.PI;
            var arc = new PathFigure { StartPoint = new Point(size / 2, size / 2 - radius) };
            arc.Segments.Add(new ArcSegment(
                new Point(size / 2 + radius * Math.Sin(angle), size / 2 - radius * Math.Cos(angle)),
                new Size(radius, radius), 0, angle > Math.PI, SweepDirection.Clockwise, true));

            var gauge = new Grid { Width = size, Height = size };
            gauge.Children.Add(new Ellipse { Stroke = CreateBrush(widget.GaugeTrackColor, Colors.DimGray), StrokeThickness = thickness });
            // The value arc is added after the track ellipse with the same thickness, so it is
            // drawn over the track.
            gauge.Children.Add(new System.Windows.Shapes.Path { Data = new PathGeometry(new[] { arc }), Stroke = accent, StrokeThickness = thickness });
            if (widget.GaugeShowInnerText)
            {
                var text = CreateText(widget, FormatSensorText(widget, item), foreground);
                text.TextAlignment = TextAlignment.Center;
                gauge.Children.Add(text);
            }

            return gauge;
        }

        /// <summary>
        /// A bar on the track colour, filled by the sensor's value (0 to 100) from the left, or from
        /// the bottom when vertical.
        /// </summary>
        private static UIElement CreateProgressBar(LayoutWidgetDefinition widget, SensorItem? item, Brush accent)
        {
            // A missing value gives 0, and values are clamped: 40 fills 0.4 of the bar, and 150
            // fills all of it.
            var fraction = Math.Clamp(item?.Value ?? 0, 0, 100) / 100;
            var bar = new Rectangle { Fill = accent };
            // Orientation is compared ignoring case; any other text, including null, gives a
            // horizontal bar.
            if (string.Equals(widget.Orientation, "Vertical", StringComparison.OrdinalIgnoreCase))
            {
                bar.Height = Math.Max(1, widget.Height) * fraction;
                bar.VerticalAlignment = VerticalAlignment.Bottom;
            }
            else
            {
                bar.Width = Math.Max(1, widget.Width) * fraction;
                bar.HorizontalAlignment = HorizontalAlignment.Left;
            }

            return new Grid { Background = CreateBrush(widget.GaugeTrackColor, Colors.DimGray), Children = { bar } };
        }

        /// <summary>
        /// With an image folder and a sensor value, the folder's images in name order stand for 0 to
        /// 100 and the value picks one; otherwise the widget shows its image.
        /// </summary>
        private ImageSource? LoadSensorImage(LayoutWidgetDefinition widget, SensorItem? item)
        {
            var folder = ResolveLayoutAssetPath(widget.ImageFolderPath);
            if (item?.Value is double value && Directory.Exists(folder))
            {
                // Only files directly in the folder are listed. Sorting by full path ignoring case
                // is textual, so "10.png" comes before "2.png".
                var images = Directory.GetFiles(folder)
                    .Where(file => ImageExtensions.Contains(Path.GetExtension(file)))
                    .OrderBy(file => file, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (images.Count > 0)
                {
                    // The index is the value's share of (count − 1). With 5 images, a value of 60
                    // gives 2.4, which rounds to 2, the third image. Math.Round rounds halves to
                    // even, so 62.5 gives 2.5, which also becomes 2.
                    return LoadImage(images[(int)Math.Round(Math.Clamp(value, 0, 100) / 100 * (images.Count - 1))]);
                }
            }

            // The widget's single image is used when there is no value, no folder, or no matching
            // file in it.
            return LoadImage(widget.ImagePath);
        }

        private ImageSource? LoadImage(string path)
        {
            var fullPath = ResolveLayoutAssetPath(path);
            // A blank path resolves to "", which File.Exists rejects, so the caller gets null and
            // draws no image.
            if (!File.Exists(fullPath))
            {
                return null;
            }

            try
            {
                // The Uri needs an absolute path. A relative path with no package folder resolves
                // against the process's current directory, and any load failure gives null.
                return new BitmapImage(new Uri(Path.GetFullPath(fullPath)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A relative image path is read from the current layout's package folder.
        /// </summary>
        private string ResolveLayoutAssetPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "";
            }

            // A rooted path is used as it stands. A relative path is also returned only trimmed
            // while there is no current template path, as for an unsaved new layout.
            return Path.IsPathRooted(path) || string.IsNullOrWhiteSpace(_currentTemplatePath)
                ? path.Trim()
                : Path.Combine(LayoutTemplateStore.GetPackageDirectory(_currentTemplatePath), path.Trim());
        }

        private static Color ParseColor(string text, Color fallback)
        {
            try
            {
                // This accepts named colours and hex forms such as "#80FF0000". Any text that
                // cannot be converted gives the fallback instead of throwing.
                return (Color)ColorConverter.ConvertFromString(text);
            }
            catch
            {
                return fallback;
            }
        }

        private static SolidColorBrush CreateBrush(string text, Color fallback)
        {
            return new SolidColorBrush(ParseColor(text, fallback));
        }

        /// <summary>
        /// Outlines every selected widget; a single selection also gets the resize handles while
        /// mouse move is on. Sizes are divided by the zoom so they stay the same on screen.
        /// </summary>
        private void RenderSelectionOverlay()
        {
            SelectionOverlayCanvas.Children.Clear();
            var selected = GetSelectedWidgets().ToList();
            // At zoom 2 the stroke is 0.5 canvas units, which shows as 1 pixel on screen.
            var strokeThickness = 1 / _previewZoom;
            foreach (var widget in selected)
            {
                var outline = new Rectangle
                {
                    Width = Math.Max(1, widget.Width),
                    Height = Math.Max(1, widget.Height),
                    Stroke = Brushes.DodgerBlue,
                    StrokeThickness = strokeThickness,
                    StrokeDashArray = new DoubleCollection { 4, 2 },
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(outline, widget.X);
                Canvas.SetTop(outline, widget.Y);
                SelectionOverlayCanvas.Children.Add(outline);
            }

            // Handles appear only for exactly one selected widget, and only while mouse move is
            // on.
            if (!_mouseMoveEnabled || selected.Count != 1)
            {
                return;
            }

            var target = selected[0];
            // The handle is 8 pixels on screen at any zoom.
            var handleSize = 8 / _previewZoom;
            foreach (var kind in ResizeHandleKinds)
            {
                // A fraction of 0 means the left or top edge, 1 the right or bottom edge, and 0.5
                // the middle of that side.
                var fractionX = kind.HasFlag(ResizeHandleKind.Left) ? 0 : kind.HasFlag(ResizeHandleKind.Right) ? 1 : 0.5;
                var fractionY = kind.HasFlag(ResizeHandleKind.Top) ? 0 : kind.HasFlag(ResizeHandleKind.Bottom) ? 1 : 0.5;
                var handle = new Rectangle
                {
                    Width = handleSize,
                    Height = handleSize,
                    Fill = Brushes.White,
                    Stroke = Brushes.DodgerBlue,
                    StrokeThickness = strokeThickness,
                    Cursor = fractionX == 0.5 ? Cursors.SizeNS : fractionY == 0.5 ? Cursors.SizeWE : fractionX == fractionY ? Cursors.SizeNWSE : Cursors.SizeNESW,
                    Tag = new SelectionHandleTag { Widget = target, Kind = kind }
                };
                // The handle is centred on its point: for a widget with X = 100 and width 50, the
                // right handle at zoom 1 sits at 100 + 50 − 4 = 146.
                Canvas.SetLeft(handle, target.X + fractionX * target.Width - handleSize / 2);
                Canvas.SetTop(handle, target.Y + fractionY * target.Height - handleSize / 2);
                SelectionOverlayCanvas.Children.Add(handle);
            }
        }

        /// <summary>
        /// Fit scales the canvas into the visible area; the combo box shows the preset that matches
        /// the zoom, else its custom entry with the percentage.
        /// </summary>
        private void UpdatePreviewZoom()
        {
            if (_previewZoomUsesFit && PreviewScrollViewer.ViewportWidth > 0 && _template.Width > 0 && _template.Height > 0)
            {
                // A 44-unit margin is kept free. With a viewport of 1000×600 and a template of
                // 1920×1080, this gives min(956/1920, 556/1080), about 0.498.
                _previewZoom = Math.Min(
                    (PreviewScrollViewer.ViewportWidth - 44) / _template.Width,
                    (PreviewScrollViewer.ViewportHeight - 44) / _template.Height);
            }

            // The clamp applies to fit results and to manual zoom alike.
            _previewZoom = Math.Clamp(_previewZoom, MinPreviewZoom, MaxPreviewZoom);
            PreviewFrame.LayoutTransform = new ScaleTransform(_previewZoom, _previewZoom);

            // The flag stops the combo box's SelectionChanged handler from acting on the selection
            // set below.
            _updatingPreviewZoomUi = true;
            try
            {
                var zoomItems = PreviewZoomComboBox.Items.OfType<ComboBoxItem>().ToList();
                // First throws unless the combo box holds an item tagged with
                // CustomPreviewZoomTag.
                var customItem = zoomItems.First(item => Equals(item.Tag, CustomPreviewZoomTag));
                var matchingItem = zoomItems.FirstOrDefault(item => _previewZoomUsesFit
                    ? Equals(item.Tag, "fit")
                    : item.Tag is string tag && tag != "fit" && tag != CustomPreviewZoomTag && Math.Abs(ParseDouble(tag, 0) - _previewZoom) < 0.001);
                // The custom entry shows the rounded percentage: a zoom of 0.498 shows as "50%".
                customItem.Content = (_previewZoom * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
                customItem.Visibility = matchingItem is null ? Visibility.Visible : Visibility.Collapsed;
                PreviewZoomComboBox.SelectedItem = matchingItem ?? customItem;
            }
            finally
            {
                _updatingPreviewZoomUi = false;
            }

            RenderSelectionOverlay();
        }

        /// <summary>
        /// Null zooms to fit.
        /// </summary>
        private void SetPreviewZoom(double? zoom)
        {
            _previewZoomUsesFit = zoom is null;
            // A null zoom keeps the current value, so it stays in effect if the viewport has not
            // been laid out yet.
            _previewZoom = zoom ?? _previewZoom;
            UpdatePreviewZoom();
        }

        private void PreviewZoomComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The custom entry only displays the current zoom, so selecting it changes nothing.
            if (_updatingPreviewZoomUi || PreviewZoomComboBox.SelectedItem is not ComboBoxItem { Tag: string tag } || tag == CustomPreviewZoomTag)
            {
                return;
            }

            SetPreviewZoom(tag == "fit" ? null : ParseDouble(tag, _previewZoom));
        }

        private void PreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl+wheel zooms; the wheel alone scrolls.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                return;
            }

            // Each notch multiplies or divides the zoom by 1.1, so 1 becomes 1.1 and then 1.21.
            // Any explicit value also turns fit off.
            SetPreviewZoom(e.Delta > 0 ? _previewZoom * 1.1 : _previewZoom / 1.1);
            e.Handled = true;
        }

        private void PreviewScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Outside fit mode, the zoom does not depend on the viewport's size.
            if (_previewZoomUsesFit)
            {
                UpdatePreviewZoom();
            }
        }

        /// <summary>
        /// A handle starts a resize and a widget a move (both only with mouse move on); Ctrl+click
        /// adds or removes a widget from the selection; a click on the empty canvas clears it.
        /// </summary>
        private void PreviewCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it from bubbling up and running this same handler
            // again on PreviewFrame.
            e.Handled = true;
            // Focus leaves the fields, so Delete then deletes the selection.
            PreviewScrollViewer.Focus();
            var source = (DependencyObject)e.OriginalSource;
            var point = e.GetPosition(PreviewCanvas);
            // Handles are checked first because they lie over the widget they belong to.
            var handle = FindResizeHandleFromVisual(source);
            if (handle is not null && _mouseMoveEnabled)
            {
                _resizeWidget = handle.Widget;
                _activeResizeHandle = handle.Kind;
                _resizeStartPoint = point;
                _resizeStartX = handle.Widget.X;
                _resizeStartY = handle.Widget.Y;
                _resizeStartWidth = handle.Widget.Width;
                _resizeStartHeight = handle.Widget.Height;
                _hasResizedWidget = false;
                _isResizingWidget = true;
                // The snapshot is taken before anything changes and is pushed to undo only once
                // the drag threshold is passed.
                _pendingDragUndoSnapshot = CaptureSnapshot();
                // Capture keeps move and release events coming here even when the pointer leaves
                // the canvas.
                PreviewCanvas.CaptureMouse();
                return;
            }

            var widget = FindWidgetFromVisual(source);
            if (widget is null)
            {
                ClearWidgetSelection();
                RenderPreview();
                return;
            }

            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                // Ctrl+click only changes the selection and never starts a drag.
                ToggleWidgetSelection(widget);
                return;
            }

            // A press on a widget of a multiple selection keeps it, so the whole selection moves.
            if (!_mouseMoveEnabled || !GetSelectedWidgets().Contains(widget))
            {
                ApplyWidgetSelection(new[] { widget }, widget);
            }

            if (_mouseMoveEnabled)
            {
                _dragWidget = widget;
                _dragStartPoint = point;
                _dragStartX = widget.X;
                _dragStartY = widget.Y;
                _hasDraggedWidget = false;
                _isDraggingWidget = true;
                _pendingDragUndoSnapshot = CaptureSnapshot();
                PreviewCanvas.CaptureMouse();
            }

            RenderPreview();
        }

        private void PreviewCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!IsPointerEditingWidget() || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var point = e.GetPosition(PreviewCanvas);
            if (_isResizingWidget && _resizeWidget is not null)
            {
                // The offset is measured from the press point, not from the last move, so rounding
                // errors do not add up over many moves.
                var delta = point - _resizeStartPoint;
                if (!PassDragThreshold(delta, ref _hasResizedWidget))
                {
                    return;
                }

                var kind = _activeResizeHandle;
                // A left or top handle grows the widget as the pointer moves away. Dragging the
                // left handle 20 units left gives a start width of 100 a new width of 120.
                var width = _resizeStartWidth + (kind.HasFlag(ResizeHandleKind.Left) ? -delta.X : kind.HasFlag(ResizeHandleKind.Right) ? delta.X : 0);
                var height = _resizeStartHeight + (kind.HasFlag(ResizeHandleKind.Top) ? -delta.Y : kind.HasFlag(ResizeHandleKind.Bottom) ? delta.Y : 0);
                _resizeWidget.Width = Math.Max(MinWidgetSize, Math.Round(width));
                _resizeWidget.Height = Math.Max(MinWidgetSize, Math.Round(height));
                // A left or top handle keeps the opposite edge where it was.
                _resizeWidget.X = kind.HasFlag(ResizeHandleKind.Left) ? _resizeStartX + _resizeStartWidth - _resizeWidget.Width : _resizeStartX;
                // With a start Y of 50 and a height of 80, dragging the top handle down by 30
                // gives a height of 50 and Y = 50 + 80 − 50 = 80.
                _resizeWidget.Y = kind.HasFlag(ResizeHandleKind.Top) ? _resizeStartY + _resizeStartHeight - _resizeWidget.Height : _resizeStartY;
            }
            else if (_isDraggingWidget && _dragWidget is not null)
            {
                var delta = point - _dragStartPoint;
                if (!PassDragThreshold(delta, ref _hasDraggedWidget))
                {
                    return;
                }

                // The offset takes the dragged widget to its rounded target and is applied to
                // every selected widget, so the group keeps its spacing. With a start X of 100, a
                // delta of 10.4 and a current X of 105, the offset is 5.
                var offsetX = Math.Round(_dragStartX + delta.X) - _dragWidget.X;
                var offsetY = Math.Round(_dragStartY + delta.Y) - _dragWidget.Y;
                foreach (var widget in GetSelectedWidgets())
                {
                    widget.X += offsetX;
                    widget.Y += offsetY;
                }
            }

            RenderPreview();
        }

        /// <summary>
        /// The state from before the press becomes the undo step once the pointer has really moved.
        /// </summary>
        private bool PassDragThreshold(Vector delta, ref bool hasMoved)
        {
            // Only the first crossing of the threshold pushes the undo step; later moves return
            // true straight away.
            if (!hasMoved)
            {
                if (Math.Abs(delta.X) < DragThreshold && Math.Abs(delta.Y) < DragThreshold)
                {
                    return false;
                }

                hasMoved = true;
                if (_pendingDragUndoSnapshot is not null)
                {
                    PushUndoSnapshot(_pendingDragUndoSnapshot);
                }
            }

            return true;
        }

        private void PreviewCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsPointerEditingWidget())
            {
                return;
            }

            // A press that never passed the threshold counts as a click, not an edit.
            var changed = _hasDraggedWidget || _hasResizedWidget;
            // A click without a move on a widget of a multiple selection selects that widget alone.
            if (_isDraggingWidget && !changed && _dragWidget is not null)
            {
                ApplyWidgetSelection(new[] { _dragWidget }, _dragWidget);
            }

            // All drag and resize state is reset so the next press starts fresh.
            _isDraggingWidget = false;
            _isResizingWidget = false;
            _hasDraggedWidget = false;
            _hasResizedWidget = false;
            _dragWidget = null;
            _resizeWidget = null;
            _pendingDragUndoSnapshot = null;
            PreviewCanvas.ReleaseMouseCapture();
            if (changed)
            {
                // Reloading the panel puts the new position and size into the fields before the
                // dirty state is checked.
                LoadSelectionIntoPanel();
                RefreshDirtyState();
            }

            RenderPreview();
            e.Handled = true;
        }
    }
}
