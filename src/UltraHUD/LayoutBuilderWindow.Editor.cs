/*
 * Keeps the builder's edit fields, widget list and layout template in step, and records undo
 * steps. Field edits flow from the boxes into _template through the Apply methods. Each takes a
 * snapshot before writing and pushes it only when the serialized template changed, while list
 * edits (add, delete, drag reorder) always push one through CommitWidgetListChange. The _loadingUi
 * flag is raised whenever code fills the controls, so the change handlers ignore those edits
 * instead of writing them back. Menus are rebuilt each time their button is clicked, so they
 * reflect the current undo history, widget type and saved packages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace UltraHUD
{
    /// <summary>
    /// The builder's fields, widget list, menus, keyboard shortcuts and undo.
    /// </summary>
    public partial class LayoutBuilderWindow : Window
    {
        /// <summary>
        /// The binding choices offered for a widget; the first entry, with an empty key, stands for
        /// no binding, which is also what LoadSelectedWidget passes when there is no widget.
        /// </summary>
        private static readonly BindingOption[] AllBindingOptions =
        {
            new() { Key = "", Label = "(none)" },
            new() { Key = "cpu.load", Label = "CPU load" },
            new() { Key = "gpu.load", Label = "GPU load" },
            new() { Key = "ram.pct", Label = "RAM usage" },
            new() { Key = "vram.pct", Label = "VRAM usage" },
            new() { Key = "cpu.clk", Label = "CPU clock" },
            new() { Key = "gpu.clk", Label = "GPU clock" },
            new() { Key = "cpu.temp", Label = "CPU temperature" },
            new() { Key = "gpu.temp", Label = "GPU temperature" },
            new() { Key = "cpu.power", Label = "CPU power" },
            new() { Key = "gpu.power", Label = "GPU power" },
            new() { Key = "cpu.fan", Label = "CPU fan" },
            new() { Key = "gpu.fan", Label = "GPU fan" },
            new() { Key = "present.fps", Label = "FPS" },
            new() { Key = "present.avg", Label = "Average FPS" },
            new() { Key = "present.low1", Label = "1% low FPS" },
            new() { Key = "present.low01", Label = "0.1% low FPS" },
            new() { Key = "present.ft", Label = "Frame time" },
            new() { Key = "present.gpu", Label = "GPU time" },
            new() { Key = "present.cpu", Label = "CPU busy" },
            new() { Key = "present.cpuwait", Label = "CPU wait" },
            new() { Key = "present.wait", Label = "Render wait" },
            new() { Key = "present.game", Label = "Game process" },
            new() { Key = "present.gamespikes", Label = "Game spikes" },
            new() { Key = "present.sysspikes", Label = "System spikes" },
            new() { Key = "ultrahud", Label = "License" },
            new() { Key = "logi.headset", Label = "Logitech headset battery" },
            new() { Key = "logi.mouse", Label = "Logitech mouse battery" },
            new() { Key = "net.down", Label = "Network download" },
            new() { Key = "net.up", Label = "Network upload" },
            new() { Key = "sys.time", Label = "Time" }
        };

        /// <summary>
        /// Replaces the open layout in one step: the template is swapped only after it loaded, then
        /// the undo history and the selected ids are cleared, because they refer to the previous
        /// template.
        /// </summary>
        private void LoadTemplatePath(string path, bool autoFrame = false)
        {
            // An empty path starts a new layout; a file that can't be read leaves the current one open.
            LayoutTemplateDefinition template;
            try
            {
                template = string.IsNullOrWhiteSpace(path) ? LayoutTemplateDefinition.CreateDefault() : LayoutTemplateStore.Load(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Open layout", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _template = template;
            _currentTemplatePath = path;
            _undoHistory.Clear();
            _selectedWidgetIds.Clear();
            _selectedWidgetId = null;
            LoadTemplateIntoUi();
            PopulateSavedLayouts();
            // Ors in autoFrame: a fit mode already on stays on, and autoFrame can only turn it on,
            // never off.
            _previewZoomUsesFit |= autoFrame;
            RenderPreview();
            UpdatePreviewZoom();
            // Runs after the UI and preview are rebuilt, so the state marked clean is the loaded
            // one.
            MarkCurrentStateAsClean();
            StatusText.Text = "Current layout: " + GetCurrentLayoutLabel();
        }

        private void LoadTemplateIntoUi()
        {
            // Filling the boxes raises their change events; with this flag CanvasField_Changed and
            // the other handlers return early instead of writing the values back and recording
            // undo steps.
            _loadingUi = true;
            try
            {
                TemplateNameBox.Text = _template.Name;
                CanvasWidthBox.Text = FormatNumber(_template.Width);
                CanvasHeightBox.Text = FormatNumber(_template.Height);
                BackgroundColorBox.Text = _template.BackgroundColor;
                BackgroundImageBox.Text = _template.BackgroundImage;
                // Clearing first makes the list bind again even when Widgets is the same list
                // object as before.
                WidgetListBox.ItemsSource = null;
                WidgetListBox.ItemsSource = _template.Widgets;
            }
            finally
            {
                _loadingUi = false;
            }

            // Runs after the flag is lowered; when the earlier selection can't be restored, the
            // selection is cleared.
            if (!RestoreWidgetSelection())
            {
                ClearWidgetSelection();
            }
        }

        /// <summary>
        /// Shows a widget's values in the panel under the _loadingUi guard. With null the field
        /// boxes keep their old text and only the binding options are refilled for an empty key;
        /// the panel's visibility update comes after the guard.
        /// </summary>
        private void LoadSelectedWidget(LayoutWidgetDefinition? widget)
        {
            _loadingUi = true;
            try
            {
                if (widget is not null)
                {
                    WidgetTitleBox.Text = widget.Title;
                    DataSourceBox.Text = widget.DataSource;
                    WidgetXBox.Text = FormatNumber(widget.X);
                    WidgetYBox.Text = FormatNumber(widget.Y);
                    WidgetWidthBox.Text = FormatNumber(widget.Width);
                    WidgetHeightBox.Text = FormatNumber(widget.Height);
                    PrefixBox.Text = widget.Prefix;
                    SuffixBox.Text = widget.Suffix;
                    UseRawValueCheckBox.IsChecked = widget.UseRawValue;
                    // Combo boxes are matched by text, ignoring case; a value with no matching
                    // item leaves nothing selected, and the Apply step then keeps the widget's own
                    // value through GetComboText's fallback.
                    SelectComboText(RawValueFormatBox, widget.RawValueFormat);
                    SelectComboText(FontFamilyBox, widget.FontFamily);
                    FontSizeBox.Text = FormatNumber(widget.FontSize);
                    SelectComboText(TextAlignmentBox, widget.TextAlignment);
                    WidgetColorBox.Text = widget.Color;
                    WidgetAccentColorBox.Text = widget.AccentColor;
                    SelectComboText(GraphTypeBox, widget.GraphType);
                    SelectComboText(GraphStyleBox, widget.GraphStyle);
                    SelectComboText(GraphScaleModeBox, widget.GraphScaleMode);
                    GraphShowLineCheckBox.IsChecked = widget.GraphShowLine;
                    GraphLineColorBox.Text = widget.GraphLineColor;
                    GraphLineThicknessBox.Text = FormatNumber(widget.GraphLineThickness);
                    GraphShowGridCheckBox.IsChecked = widget.GraphShowGrid;
                    GraphGridColorBox.Text = widget.GraphGridColor;
                    PeakColorBox.Text = widget.PeakColor;
                    PeakThicknessBox.Text = FormatNumber(widget.PeakThickness);
                    GaugeTrackColorBox.Text = widget.GaugeTrackColor;
                    GaugeTrackThicknessBox.Text = FormatNumber(widget.GaugeTrackThickness);
                    GaugeShowInnerTextCheckBox.IsChecked = widget.GaugeShowInnerText;
                    SelectComboText(OrientationBox, widget.Orientation);
                    ImagePathBox.Text = widget.ImagePath;
                    ImageFolderPathBox.Text = widget.ImageFolderPath;
                    SelectComboText(ImageStretchBox, widget.ImageStretch);
                }

                PopulateBindingOptions(widget?.BindingKey ?? "");
            }
            finally
            {
                _loadingUi = false;
            }

            UpdateSelectedWidgetPanelVisibility();
        }

        private void LoadSelectionIntoPanel()
        {
            // Two items are enough to tell one selected widget from several; zero or more than one
            // loads null.
            var selected = GetSelectedWidgets().Take(2).ToList();
            LoadSelectedWidget(selected.Count == 1 ? selected[0] : null);
        }

        private void ApplyCanvasFieldsFromUi(bool recordUndo = true)
        {
            // Width and height are floored at 1, so typing 0 or a negative number gives 1; colour
            // and image text is trimmed.
            var before = CaptureSnapshot();
            _template.Width = Math.Max(1, ParseDouble(CanvasWidthBox.Text, _template.Width));
            _template.Height = Math.Max(1, ParseDouble(CanvasHeightBox.Text, _template.Height));
            _template.BackgroundColor = BackgroundColorBox.Text.Trim();
            _template.BackgroundImage = BackgroundImageBox.Text.Trim();
            RecordFieldChange(before, recordUndo);
        }

        /// <summary>
        /// The panel edits a widget only while it is the one selected.
        /// </summary>
        private void ApplySelectedWidgetFieldsFromUi(bool recordUndo = true)
        {
            var selected = GetSelectedWidgets().Take(2).ToList();
            if (selected.Count != 1)
            {
                return;
            }

            var widget = selected[0];
            var before = CaptureSnapshot();
            // Every field is written back on each change, not only the one edited; title, prefix
            // and suffix keep their spaces while the other text fields are trimmed.
            widget.Title = WidgetTitleBox.Text;
            widget.BindingKey = BindingKeyBox.SelectedValue as string ?? "";
            widget.DataSource = DataSourceBox.Text.Trim();
            widget.X = ParseDouble(WidgetXBox.Text, widget.X);
            widget.Y = ParseDouble(WidgetYBox.Text, widget.Y);
            // Sizes and font size are floored at 1; line and peak thickness may be 0, while the
            // gauge track never goes below 1.
            widget.Width = Math.Max(1, ParseDouble(WidgetWidthBox.Text, widget.Width));
            widget.Height = Math.Max(1, ParseDouble(WidgetHeightBox.Text, widget.Height));
            widget.Prefix = PrefixBox.Text;
            widget.Suffix = SuffixBox.Text;
            widget.UseRawValue = UseRawValueCheckBox.IsChecked == true;
            widget.RawValueFormat = GetComboText(RawValueFormatBox, widget.RawValueFormat);
            widget.FontFamily = GetComboText(FontFamilyBox, widget.FontFamily);
            widget.FontSize = Math.Max(1, ParseDouble(FontSizeBox.Text, widget.FontSize));
            widget.TextAlignment = GetComboText(TextAlignmentBox, widget.TextAlignment);
            widget.Color = WidgetColorBox.Text.Trim();
            widget.AccentColor = WidgetAccentColorBox.Text.Trim();
            widget.GraphType = GetComboText(GraphTypeBox, widget.GraphType);
            widget.GraphStyle = GetComboText(GraphStyleBox, widget.GraphStyle);
            widget.GraphScaleMode = GetComboText(GraphScaleModeBox, widget.GraphScaleMode);
            widget.GraphShowLine = GraphShowLineCheckBox.IsChecked == true;
            widget.GraphLineColor = GraphLineColorBox.Text.Trim();
            widget.GraphLineThickness = Math.Max(0, ParseDouble(GraphLineThicknessBox.Text, widget.GraphLineThickness));
            widget.GraphShowGrid = GraphShowGridCheckBox.IsChecked == true;
            widget.GraphGridColor = GraphGridColorBox.Text.Trim();
            widget.PeakColor = PeakColorBox.Text.Trim();
            widget.PeakThickness = Math.Max(0, ParseDouble(PeakThicknessBox.Text, widget.PeakThickness));
            widget.GaugeTrackColor = GaugeTrackColorBox.Text.Trim();
            widget.GaugeTrackThickness = Math.Max(1, ParseDouble(GaugeTrackThicknessBox.Text, widget.GaugeTrackThickness));
            widget.GaugeShowInnerText = GaugeShowInnerTextCheckBox.IsChecked == true;
            widget.Orientation = GetComboText(OrientationBox, widget.Orientation);
            widget.ImagePath = ImagePathBox.Text.Trim();
            widget.ImageFolderPath = ImageFolderPathBox.Text.Trim();
            widget.ImageStretch = GetComboText(ImageStretchBox, widget.ImageStretch);
            RecordFieldChange(before, recordUndo);
        }

        /// <summary>
        /// The state before an edit becomes an undo step only when the edit changed the template.
        /// </summary>
        private void RecordFieldChange(BuilderStateSnapshot before, bool recordUndo)
        {
            // Compares the snapshot's JSON with the template serialized the same way; for example,
            // retyping a width of 20 as 20.0 changes no JSON, so no undo step is added. The dirty
            // state is refreshed either way.
            if (recordUndo && before.TemplateJson != JsonSerializer.Serialize(_template, SnapshotJsonOptions))
            {
                PushUndoSnapshot(before);
            }

            RefreshDirtyState();
        }

        private void CanvasField_Changed(object sender, TextChangedEventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }

            ApplyCanvasFieldsFromUi();
            RenderPreview();
            // The canvas size may have changed, so the zoom is recomputed after the preview is
            // redrawn.
            UpdatePreviewZoom();
        }

        private void WidgetField_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }

            ApplySelectedWidgetFieldsFromUi();
            // Of the fields edited here only the title appears in the list, so only title edits
            // make it re-read its items.
            if (ReferenceEquals(sender, WidgetTitleBox))
            {
                RefreshWidgetList();
            }

            RenderPreview();
        }

        private void WidgetListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loadingUi)
            {
                return;
            }

            // The tracked selection is updated from the list before the panel and preview are
            // reloaded.
            SyncTrackedSelectionFromList();
            LoadSelectionIntoPanel();
            RenderPreview();
        }

        private void WidgetListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Remembers where the press began and which widget's row was under it; the original
            // source may be an inner element, so the row is found by walking up to its
            // ListBoxItem. A press outside any row leaves the widget null, and no drag starts.
            _widgetListDragStartPoint = e.GetPosition(WidgetListBox);
            _widgetListDragItem = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource)?.DataContext as LayoutWidgetDefinition;
        }

        private void WidgetListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _widgetListDragStartPoint is not Point startPoint || _widgetListDragItem is null)
            {
                return;
            }

            // A drag starts only once the pointer moves at least the system drag distance on
            // either axis; shorter moves stay clicks that select.
            var offset = e.GetPosition(WidgetListBox) - startPoint;
            if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var draggedWidget = _widgetListDragItem;
            // Cleared before DoDragDrop, which does not return until the drop ends, so later moves
            // need a new press to start another drag.
            _widgetListDragStartPoint = null;
            _widgetListDragItem = null;
            DragDrop.DoDragDrop(WidgetListBox, draggedWidget, DragDropEffects.Move);
        }

        private void WidgetListBox_DragOver(object sender, DragEventArgs e)
        {
            // Only a dragged widget is accepted; anything else shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(typeof(LayoutWidgetDefinition)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// The dropped widget takes the place of the one it is dropped on (the end of the list when
        /// dropped below the items); the list order is the order the widgets are drawn in.
        /// </summary>
        private void WidgetListBox_Drop(object sender, DragEventArgs e)
        {
            // The widget must still belong to this template.
            if (e.Data.GetData(typeof(LayoutWidgetDefinition)) is not LayoutWidgetDefinition draggedWidget
                || !_template.Widgets.Contains(draggedWidget))
            {
                return;
            }

            var target = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource)?.DataContext as LayoutWidgetDefinition;
            // Example with [A, B, C]: dropping C on A gives index 0, C is removed and inserted at
            // 0, giving [C, A, B]; dropping A below the rows gives index 2, and after removal [B,
            // C] it is inserted at 2, giving [B, C, A].
            var targetIndex = target is null ? _template.Widgets.Count - 1 : _template.Widgets.IndexOf(target);
            // Dropping a widget on itself changes nothing and records no undo step.
            if (targetIndex < 0 || ReferenceEquals(target, draggedWidget))
            {
                return;
            }

            var before = CaptureSnapshot();
            _template.Widgets.Remove(draggedWidget);
            _template.Widgets.Insert(targetIndex, draggedWidget);
            CommitWidgetListChange(before, new[] { draggedWidget }, "Moved the widget to position " + (targetIndex + 1) + ".");
        }

        private void AddWidget()
        {
            var kind = GetComboText(WidgetTypeBox, "text");
            // New widgets start at 20, 20 titled with their kind; the listed kinds get their own
            // size and any other kind keeps the definition's default size.
            var widget = new LayoutWidgetDefinition { Kind = kind, Title = kind, X = 20, Y = 20 };
            (widget.Width, widget.Height) = kind switch
            {
                "graph" => (300d, 120d),
                "gauge" => (120d, 120d),
                "progress" => (200d, 20d),
                "sensorimage" => (100d, 100d),
                _ => (widget.Width, widget.Height)
            };

            var before = CaptureSnapshot();
            _template.Widgets.Add(widget);
            CommitWidgetListChange(before, new[] { widget }, "Added a " + kind + " widget.");
        }

        private void DeleteSelectedWidgets()
        {
            var selected = GetSelectedWidgets().ToList();
            if (selected.Count == 0)
            {
                StatusText.Text = "No widget is selected.";
                return;
            }

            var before = CaptureSnapshot();
            // Removes every widget in the selection; the selection is then cleared since none of
            // them remain.
            _template.Widgets.RemoveAll(selected.Contains);
            CommitWidgetListChange(before, Array.Empty<LayoutWidgetDefinition>(), "Deleted " + selected.Count + " widget(s).");
        }

        private void CommitWidgetListChange(BuilderStateSnapshot before, IReadOnlyList<LayoutWidgetDefinition> selection, string status)
        {
            // Unlike field edits, list changes always push the snapshot without comparing JSON.
            PushUndoSnapshot(before);
            // The scroll position is read before the refresh and selection change and restored
            // after them, so the visible part of the list is kept.
            var scrollOffset = GetWidgetListScrollOffset();
            RefreshWidgetList();

            if (selection.Count > 0)
            {
                // The second argument is the last widget given; add and drag pass a single widget,
                // so it is that one.
                ApplyWidgetSelection(selection, selection[^1]);
            }
            else
            {
                ClearWidgetSelection();
            }

            GetWidgetListScrollViewer()?.ScrollToVerticalOffset(scrollOffset);
            RefreshDirtyState();
            RenderPreview();
            StatusText.Text = status;
        }

        /// <summary>
        /// The list shows the widgets' kinds and titles from a plain list, so it is told to read it again.
        /// </summary>
        private void RefreshWidgetList()
        {
            // Any selection change raised during the refresh is ignored by
            // WidgetListBox_SelectionChanged because of this flag.
            _loadingUi = true;
            try
            {
                WidgetListBox.Items.Refresh();
            }
            finally
            {
                _loadingUi = false;
            }
        }

        private void UndoLastChange()
        {
            if (_undoHistory.Count == 0)
            {
                StatusText.Text = "Nothing to undo.";
                return;
            }

            // Undo steps are taken last-in first-out; a step is removed when applied and nothing
            // records it for redo.
            var snapshot = _undoHistory[^1];
            _undoHistory.RemoveAt(_undoHistory.Count - 1);
            ApplySnapshot(snapshot);
            UpdatePreviewZoom();
            StatusText.Text = "Undid the last change.";
        }

        private void LayoutBuilderWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var modifiers = Keyboard.Modifiers;
            // Modifiers are compared exactly, so Ctrl+S and Ctrl+Shift+S never both match, and
            // Ctrl with Alt added matches neither.
            if (modifiers == ModifierKeys.Control && e.Key == Key.Z)
            {
                UndoLastChange();
            }
            else if (modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                SaveCurrentLayout();
            }
            else if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.S)
            {
                SaveLayoutAs();
            }
            else if (modifiers == ModifierKeys.None && e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox)
            {
                // In a text field Delete stays a text key.
                DeleteSelectedWidgets();
            }
            else
            {
                // Other keys are left unhandled so they reach the focused control.
                return;
            }

            // Marking the shortcut handled stops it from also reaching the focused control, since
            // this is the Preview event.
            e.Handled = true;
        }

        /// <summary>
        /// Builds the File menu, whose Open submenu lists the packages in LayoutDirectory.
        /// </summary>
        private void PopulateSavedLayouts()
        {
            // The Open item only hosts the submenu; its own click does nothing.
            var openMenuItem = CreateMenuItem("Open layout", () => { });
            var packageDirectories = Directory.Exists(LayoutTemplateStore.LayoutDirectory)
                ? Directory.GetDirectories(LayoutTemplateStore.LayoutDirectory)
                : Array.Empty<string>();
            foreach (var packageDirectory in packageDirectories.OrderBy(directory => directory, StringComparer.OrdinalIgnoreCase))
            {
                // A package is a directory holding a JSON file with the directory's name, such as
                // Race\Race.json; directories without it are skipped.
                var layoutPath = Path.Combine(packageDirectory, Path.GetFileName(packageDirectory) + ".json");
                if (!File.Exists(layoutPath))
                {
                    continue;
                }

                var layoutMenuItem = CreateMenuItem(Path.GetFileName(packageDirectory), () => OpenTemplatePath(layoutPath));
                // Paths are normalized and compared ignoring case, so the open layout is checked
                // however its path was written.
                layoutMenuItem.IsChecked = string.Equals(LayoutTemplateStore.NormalizePath(layoutPath), CurrentTemplatePath, StringComparison.OrdinalIgnoreCase);
                openMenuItem.Items.Add(layoutMenuItem);
            }

            // With no packages the submenu is disabled rather than opening empty.
            openMenuItem.IsEnabled = openMenuItem.HasItems;
            SetButtonMenu(FileMenuButton,
                CreateMenuItem("New layout", () =>
                {
                    // The new layout is loaded only if the prompt allows continuing.
                    if (PromptToSaveIfNeeded("before starting a new layout"))
                    {
                        LoadTemplatePath("", autoFrame: true);
                    }
                }),
                openMenuItem,
                CreateMenuItem("Save", () => SaveCurrentLayout(), "Ctrl+S"),
                CreateMenuItem("Save as...", () => SaveLayoutAs(), "Ctrl+Shift+S"));
        }

        private void OpenFileMenu_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt on each click so packages added or removed on disk since the last open are
            // shown.
            PopulateSavedLayouts();
            FileMenuButton.ContextMenu.IsOpen = true;
        }

        private void OpenEditMenu_Click(object sender, RoutedEventArgs e)
        {
            // The Edit menu is rebuilt on each open, so Undo is enabled only while there is
            // history and the Add item names the kind currently chosen.
            var undoMenuItem = CreateMenuItem("Undo", UndoLastChange, "Ctrl+Z");
            undoMenuItem.IsEnabled = _undoHistory.Count > 0;
            SetButtonMenu(EditMenuButton,
                undoMenuItem,
                new Separator(),
                CreateMenuItem("Add " + GetComboText(WidgetTypeBox, "text") + " widget", AddWidget),
                CreateMenuItem("Delete selection", DeleteSelectedWidgets, "Delete")).IsOpen = true;
        }

        private void OpenViewMenu_Click(object sender, RoutedEventArgs e)
        {
            // The item flips the toggle button rather than the flag; the toggle's Changed handler
            // then sets _mouseMoveEnabled and the item's check mark, so both controls stay in
            // step.
            var mouseMoveMenuItem = CreateMenuItem("Mouse move", () => PreviewMouseMoveToggle.IsChecked = !_mouseMoveEnabled);
            mouseMoveMenuItem.IsCheckable = true;
            mouseMoveMenuItem.IsChecked = _mouseMoveEnabled;
            SetButtonMenu(ViewMenuButton, mouseMoveMenuItem).IsOpen = true;
        }

        private MenuItem? GetMouseMoveMenuItem()
        {
            // The View menu's only checkable item is the mouse-move one; this is null before that
            // menu was first built.
            return ViewMenuButton.ContextMenu?.Items.OfType<MenuItem>().FirstOrDefault(item => item.IsCheckable);
        }

        private void PreviewMouseMoveToggle_Changed(object sender, RoutedEventArgs e)
        {
            _mouseMoveEnabled = PreviewMouseMoveToggle.IsChecked == true;
            if (GetMouseMoveMenuItem() is MenuItem mouseMoveMenuItem)
            {
                mouseMoveMenuItem.IsChecked = _mouseMoveEnabled;
            }

            RenderPreview();
            StatusText.Text = _mouseMoveEnabled
                ? "Mouse move on: drag widgets and their handles in the preview."
                : "Mouse move off: clicks in the preview only select.";
        }

        private static ContextMenu SetButtonMenu(Button button, params Control[] items)
        {
            // Each call replaces the button's menu and returns it so the caller can open it.
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            foreach (var item in items)
            {
                menu.Items.Add(item);
            }

            button.ContextMenu = menu;
            return menu;
        }

        private static MenuItem CreateMenuItem(string header, Action action, string inputGestureText = "")
        {
            // A TextBlock header shows underscores in layout names instead of reading them as access keys.
            var menuItem = new MenuItem { Header = new TextBlock { Text = header }, InputGestureText = inputGestureText };
            // Click bubbles from a submenu item up through its parents, so each item runs its
            // action only when it was the one clicked; clicking a saved layout doesn't also run
            // Open layout's action.
            menuItem.Click += (_, e) =>
            {
                if (ReferenceEquals(e.OriginalSource, menuItem))
                {
                    action();
                }
            };
            return menuItem;
        }

        private string? PromptForLayoutName(string title, string message, string suggestedName)
        {
            // Returns the typed name untrimmed, or null when the dialog is cancelled or closed.
            var nameBox = new TextBox { Text = suggestedName, Margin = new Thickness(0, 8, 0, 12) };
            var okButton = new Button { Content = "OK", IsDefault = true, Width = 80, Margin = new Thickness(0, 0, 8, 0) };
            var dialog = new Window
            {
                Title = title,
                Owner = this,
                MinWidth = 340,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(12),
                    Children =
                    {
                        new TextBlock { Text = message },
                        nameBox,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children = { okButton, new Button { Content = "Cancel", IsCancel = true, Width = 80 } }
                        }
                    }
                }
            };
            // Setting DialogResult closes the dialog; Cancel closes it through IsCancel, and Enter
            // clicks OK through IsDefault.
            okButton.Click += (_, _) => dialog.DialogResult = true;
            dialog.Loaded += (_, _) =>
            {
                // The suggested name is selected so typing replaces it.
                nameBox.Focus();
                nameBox.SelectAll();
            };
            return dialog.ShowDialog() == true ? nameBox.Text : null;
        }

        private static string GetComboText(ComboBox box, string fallback)
        {
            // Items may be ComboBoxItems or plain strings; nothing selected gives the fallback.
            return (box.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? box.SelectedItem as string ?? fallback;
        }

        private static void SelectComboText(ComboBox box, string text)
        {
            // An item not found leaves SelectedItem null, which GetComboText later reads as its
            // fallback.
            box.SelectedItem = box.Items.Cast<object>().FirstOrDefault(item => string.Equals(
                (item as ComboBoxItem)?.Content?.ToString() ?? item as string, text, StringComparison.OrdinalIgnoreCase));
        }

        private static string FormatNumber(double value)
        {
            // Invariant culture with at most two decimals: 20 shows as "20", 3.14159 as "3.14".
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
