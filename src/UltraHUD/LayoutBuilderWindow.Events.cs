/*
 * Attaches the window's event handlers once, at initialization, by routing each control's events
 * to a shared set of handlers defined elsewhere in the class. Keyboard shortcuts, menu buttons,
 * widget-list drag and drop, zoom and the preview's mouse editing get their own handlers. Every
 * canvas field feeds one canvas handler, and every widget field feeds one widget handler. The
 * named controls must already exist when OnInitialized runs, or the first += throws a
 * NullReferenceException.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UltraHUD;

public partial class LayoutBuilderWindow : Window
{
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // This is the only place handlers are attached. Calling ConnectLayoutEvents a second time
        // would subscribe each handler again, so every event would run it twice.
        ConnectLayoutEvents();
    }

    private void ConnectLayoutEvents()
    {
        // PreviewKeyDown tunnels from the window down, so shortcuts are seen before a focused
        // TextBox or ComboBox consumes the key.
        PreviewKeyDown += LayoutBuilderWindow_PreviewKeyDown;

        // The three menu buttons each open their own menu, and none of them shares a handler with
        // the others.
        FileMenuButton.Click += OpenFileMenu_Click;
        EditMenuButton.Click += OpenEditMenu_Click;
        ViewMenuButton.Click += OpenViewMenu_Click;

        // The preview (tunnelling) mouse events let the list record a press point and start a drag
        // before ListBoxItem selection handling swallows the input.
        WidgetListBox.PreviewMouseLeftButtonDown += WidgetListBox_PreviewMouseLeftButtonDown;
        // The move handler compares the pointer against the press point recorded on mouse down, so
        // it depends on the preview mouse-down subscription above.
        WidgetListBox.PreviewMouseMove += WidgetListBox_PreviewMouseMove;
        // DragOver and Drop finish the drag that the list's own mouse handlers start, which lets
        // the list be reordered by dropping onto itself.
        WidgetListBox.DragOver += WidgetListBox_DragOver;
        WidgetListBox.Drop += WidgetListBox_Drop;
        // Selecting in the list goes through this handler, which keeps list selection and preview
        // selection in step.
        WidgetListBox.SelectionChanged += WidgetListBox_SelectionChanged;

        // Checked and Unchecked each fire for only one direction, so both are needed for the
        // handler to see every flip of the toggle.
        PreviewMouseMoveToggle.Checked += PreviewMouseMoveToggle_Changed;
        PreviewMouseMoveToggle.Unchecked += PreviewMouseMoveToggle_Changed;

        // Changing the zoom preset routes here; the zoom code sets a guard flag while it changes
        // the selection itself, so its own updates are ignored.
        PreviewZoomComboBox.SelectionChanged += PreviewZoomComboBox_SelectionChanged;

        // The tunnelling wheel event reaches this handler before the ScrollViewer scrolls, so
        // Ctrl+wheel can zoom and mark the event handled.
        PreviewScrollViewer.PreviewMouseWheel += PreviewScrollViewer_PreviewMouseWheel;
        // A resize of the viewport matters only in fit mode, where the zoom is recomputed from the
        // new viewport size.
        PreviewScrollViewer.SizeChanged += PreviewScrollViewer_SizeChanged;

        // PreviewFrame, PreviewCanvas and SelectionOverlayCanvas share one press handler so a
        // click lands in the same logic whichever layer is hit; the frame only gets the press, not
        // move or release.
        PreviewFrame.MouseLeftButtonDown += PreviewCanvas_MouseLeftButtonDown;

        // The canvas gets press, move and release, and it captures the mouse during a drag, so
        // move and release keep arriving even when the pointer leaves it.
        PreviewCanvas.MouseLeftButtonDown += PreviewCanvas_MouseLeftButtonDown;
        PreviewCanvas.MouseMove += PreviewCanvas_MouseMove;
        PreviewCanvas.MouseLeftButtonUp += PreviewCanvas_MouseLeftButtonUp;

        // The overlay lies over the widgets and holds the resize handles, so it must feed the same
        // press, move and release logic as the canvas.
        SelectionOverlayCanvas.MouseLeftButtonDown += PreviewCanvas_MouseLeftButtonDown;
        SelectionOverlayCanvas.MouseMove += PreviewCanvas_MouseMove;
        SelectionOverlayCanvas.MouseLeftButtonUp += PreviewCanvas_MouseLeftButtonUp;

        // All canvas fields funnel into one handler, which therefore runs on every keystroke,
        // including partial or empty text.
        CanvasWidthBox.TextChanged += CanvasField_Changed;
        CanvasHeightBox.TextChanged += CanvasField_Changed;
        BackgroundColorBox.TextChanged += CanvasField_Changed;
        BackgroundImageBox.TextChanged += CanvasField_Changed;

        // Text boxes, combo boxes and check boxes all route to one handler, so a single change of
        // any kind reapplies the selected widget's fields.
        WidgetTitleBox.TextChanged += WidgetField_Changed;
        BindingKeyBox.SelectionChanged += WidgetField_Changed;
        DataSourceBox.TextChanged += WidgetField_Changed;
        PrefixBox.TextChanged += WidgetField_Changed;
        SuffixBox.TextChanged += WidgetField_Changed;
        ImagePathBox.TextChanged += WidgetField_Changed;
        ImageFolderPathBox.TextChanged += WidgetField_Changed;
        // Check boxes need both Checked and Unchecked, because each of those events fires for only
        // one direction.
        UseRawValueCheckBox.Checked += WidgetField_Changed;
        UseRawValueCheckBox.Unchecked += WidgetField_Changed;
        RawValueFormatBox.SelectionChanged += WidgetField_Changed;
        TextAlignmentBox.SelectionChanged += WidgetField_Changed;
        GraphTypeBox.SelectionChanged += WidgetField_Changed;
        GraphStyleBox.SelectionChanged += WidgetField_Changed;
        GraphScaleModeBox.SelectionChanged += WidgetField_Changed;
        ImageStretchBox.SelectionChanged += WidgetField_Changed;
        OrientationBox.SelectionChanged += WidgetField_Changed;
        WidgetXBox.TextChanged += WidgetField_Changed;
        WidgetYBox.TextChanged += WidgetField_Changed;
        WidgetWidthBox.TextChanged += WidgetField_Changed;
        WidgetHeightBox.TextChanged += WidgetField_Changed;
        FontFamilyBox.SelectionChanged += WidgetField_Changed;
        FontSizeBox.TextChanged += WidgetField_Changed;
        WidgetColorBox.TextChanged += WidgetField_Changed;
        WidgetAccentColorBox.TextChanged += WidgetField_Changed;
        GaugeTrackColorBox.TextChanged += WidgetField_Changed;
        GaugeTrackThicknessBox.TextChanged += WidgetField_Changed;
        GraphLineColorBox.TextChanged += WidgetField_Changed;
        GraphShowLineCheckBox.Checked += WidgetField_Changed;
        GraphShowLineCheckBox.Unchecked += WidgetField_Changed;
        GraphLineThicknessBox.TextChanged += WidgetField_Changed;
        GraphShowGridCheckBox.Checked += WidgetField_Changed;
        GraphShowGridCheckBox.Unchecked += WidgetField_Changed;
        GraphGridColorBox.TextChanged += WidgetField_Changed;
        PeakColorBox.TextChanged += WidgetField_Changed;
        PeakThicknessBox.TextChanged += WidgetField_Changed;
        GaugeShowInnerTextCheckBox.Checked += WidgetField_Changed;
        GaugeShowInnerTextCheckBox.Unchecked += WidgetField_Changed;
    }
}
