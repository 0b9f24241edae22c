using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace UltraHUD
{
    public partial class LayoutBuilderWindow : Window
    {
        private readonly ITrackerService _tracker;
        private LayoutTemplateDefinition _template;
        private TemplateLayoutWindow _liveWindow;
        private string _currentTemplatePath;
        private bool _hasUnsavedChanges;

        private bool _loadingUi;
        private bool _applyingUndo;
        private bool _isDraggingWidget;
        private bool _isResizingWidget;
        private bool _hasDraggedWidget;
        private bool _hasResizedWidget;

        private bool _updatingPreviewZoomUi;

        private readonly DispatcherTimer _previewRefreshTimer;
        private bool _previewRefreshPending;

        private Point? _widgetListDragStartPoint;
        private LayoutWidgetDefinition _widgetListDragItem;

        private LayoutWidgetDefinition _dragWidget;
        private LayoutWidgetDefinition _resizeWidget;
        private Point _dragStartPoint;
        private Point _resizeStartPoint;
        private double _dragStartX;
        private double _dragStartY;
        private double _resizeStartX;
        private double _resizeStartY;
        private double _resizeStartWidth;
        private double _resizeStartHeight;
        private ResizeHandleKind _activeResizeHandle;
        private BuilderStateSnapshot _pendingDragUndoSnapshot;
        private string _selectedWidgetId;
        private string _lastSavedTemplatePath = "";
        private string _lastSavedTemplateJson = "";
        private readonly List<BuilderStateSnapshot> _undoHistory = new List<BuilderStateSnapshot>();
        private bool _mouseMoveEnabled = true;
        private double _previewZoom = 1.0;
        private bool _previewZoomUsesFit = true;
        private readonly HashSet<string> _selectedWidgetIds = new HashSet<string>(StringComparer.Ordinal);

        private const int MaxUndoSteps = 100;
        private const double MinPreviewZoom = 0.25;
        private const double MaxPreviewZoom = 4.0;
        private const string CustomPreviewZoomTag = "__custom__";

        public LayoutBuilderWindow(string initialTemplatePath = null)
        {
            InitializeComponent();

            _tracker = AppServices.Tracker;
            _currentTemplatePath = ResolveInitialTemplatePath(initialTemplatePath);
            _template = LoadTemplateSafe(_currentTemplatePath);

            _previewRefreshTimer = new DispatcherTimer
            {
                Interval = LivePreviewRefreshInterval
            };
            _previewRefreshTimer.Tick += PreviewRefreshTimer_Tick;

            Loaded += LayoutBuilderWindow_Loaded;
            Closing += LayoutBuilderWindow_Closing;
            Closed += LayoutBuilderWindow_Closed;
        }

        public string CurrentTemplatePath => LayoutTemplateStore.NormalizePath(_currentTemplatePath);

        public bool OpenTemplatePath(string templatePath, bool promptToSave = true)
        {
            // Null becomes an empty string before normalizing. A missing file is rejected before
            // the save prompt, so the user is never asked to save for a path that cannot open.
            string normalizedPath = LayoutTemplateStore.NormalizePath(templatePath ?? "");
            if (string.IsNullOrWhiteSpace(normalizedPath) || !System.IO.File.Exists(normalizedPath))
                return false;

            if (promptToSave && !PromptToSaveIfNeeded("before opening another template"))
                return false;

            LoadTemplatePath(normalizedPath, true);
            return true;
        }

        private void LayoutBuilderWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                FontFamilyBox.ItemsSource = Fonts.SystemFontFamilies
                    .Select(f => f.Source)
                    .OrderBy(name => name)
                    .ToList();

                BindingKeyBox.DisplayMemberPath = "Label";
                BindingKeyBox.SelectedValuePath = "Key";
                PopulateBindingOptions(null);

                _tracker.Updated += Tracker_Updated;
                AppServices.Weather.Updated += Weather_Updated;
                _previewRefreshTimer.Start();

                if (GetMouseMoveMenuItem() is MenuItem mouseMoveMenuItem)
                    mouseMoveMenuItem.IsChecked = false;

                // The mouse-move option always starts off when the builder opens, regardless of
                // its earlier state.
                _mouseMoveEnabled = false;

                if (WidgetTypeBox.Items.Count > 0)
                    WidgetTypeBox.SelectedIndex = 0;

                // Order matters here. The UI is filled and the preview rendered first, then the
                // clean baseline is recorded, so any changes made while loading do not show as
                // unsaved.
                LoadTemplateIntoUi();
                PopulateSavedLayouts();
                RenderPreview();
                UpdatePreviewZoom();
                MarkCurrentStateAsClean();
                StatusText.Text = "Current layout: " + GetCurrentLayoutLabel();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    ex.ToString(),
                    "Layout Builder Load Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Close();
            }
        }

        private void LayoutBuilderWindow_Closed(object sender, EventArgs e)
        {
            // The shared services outlive this window, so handlers are detached here. Otherwise
            // they would keep this closed window alive and keep requesting refreshes.
            _tracker.Updated -= Tracker_Updated;
            AppServices.Weather.Updated -= Weather_Updated;
            _previewRefreshTimer.Stop();

            // Remembers the current path, or an empty one for an unsaved new layout, so the next
            // session reopens it.
            SaveLastBuilderLayoutPath();
        }

        private void LayoutBuilderWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!PromptToSaveIfNeeded("before closing the editor"))
                e.Cancel = true;
        }

        private void Tracker_Updated()
        {
            // Live updates are dropped while a widget is being dragged or resized so the preview
            // does not re-render under the pointer. Refreshes are also skipped when no widget
            // shows that data source.
            if (IsPointerEditingWidget() || !UsesLiveTrackerPreview())
                return;

            // This only sets a pending flag. The actual render is coalesced onto the timer tick,
            // so bursts of sensor updates cause at most one re-render per interval.
            Dispatcher.BeginInvoke(new Action(RequestPreviewRefresh), DispatcherPriority.Background);
        }

        private void Weather_Updated()
        {
            if (IsPointerEditingWidget() || !UsesWeatherPreview())
                return;

            Dispatcher.BeginInvoke(new Action(RequestPreviewRefresh), DispatcherPriority.Background);
        }

        private void PreviewRefreshTimer_Tick(object sender, EventArgs e)
        {
            // The pending flag stays set during pointer edits, so a refresh that was deferred runs
            // on the first tick after the drag or resize ends.
            if (!_previewRefreshPending || IsPointerEditingWidget())
                return;

            _previewRefreshPending = false;
            RenderPreview();
        }

        private void RequestPreviewRefresh()
        {
            _previewRefreshPending = true;
        }

        private bool IsPointerEditingWidget()
        {
            return _isDraggingWidget || _isResizingWidget;
        }

        private bool UsesLiveTrackerPreview()
        {
            return _template.Widgets.Any(widget =>
                string.Equals(widget.Kind, "graph", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(widget.Kind, "gauge", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(widget.Kind, "progress", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(widget.Kind, "sensorimage", StringComparison.OrdinalIgnoreCase) ||
                (string.Equals(widget.Kind, "text", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(widget.BindingKey)));
        }

        private bool UsesWeatherPreview()
        {
            return _template.Widgets.Any(widget =>
                string.Equals(widget.Kind, "weather", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(widget.DataSource));
        }

        /// <summary>
        /// The requested path wins if its file exists, then the last-used path. An empty result
        /// means a new default layout.
        /// </summary>
        private string ResolveInitialTemplatePath(string requestedPath = null)
        {
            string normalizedRequestedPath = LayoutTemplateStore.NormalizePath(requestedPath ?? "");
            if (!string.IsNullOrWhiteSpace(normalizedRequestedPath) && System.IO.File.Exists(normalizedRequestedPath))
                return normalizedRequestedPath;

            string lastUsedPath = LayoutTemplateStore.NormalizePath(Properties.Settings.Default.LastBuilderLayoutPath ?? "");
            if (!string.IsNullOrWhiteSpace(lastUsedPath) && System.IO.File.Exists(lastUsedPath))
                return lastUsedPath;

            return "";
        }

        /// <summary>
        /// Any load failure or missing file falls back to the default template, so construction
        /// never fails on a bad file.
        /// </summary>
        private static LayoutTemplateDefinition LoadTemplateSafe(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path))
                    return LayoutTemplateStore.Load(path);
            }
            catch
            {
            }

            return LayoutTemplateDefinition.CreateDefault();
        }

        private void SaveLastBuilderLayoutPath()
        {
            Properties.Settings.Default.LastBuilderLayoutPath = string.IsNullOrWhiteSpace(_currentTemplatePath)
                ? ""
                : LayoutTemplateStore.NormalizePath(_currentTemplatePath);
            Properties.Settings.Default.Save();
        }

        private void MarkCurrentStateAsClean()
        {
            // This records the baseline that RefreshDirtyState compares against. Call it only
            // after the template and path reflect what is on disk, or the title marker and the
            // save prompt will be wrong.
            _lastSavedTemplatePath = NormalizeTemplatePathForComparison(_currentTemplatePath);
            _lastSavedTemplateJson = System.Text.Json.JsonSerializer.Serialize(_template, SnapshotJsonOptions);
            _hasUnsavedChanges = false;
            UpdateWindowTitle();
        }

        private void RefreshDirtyState()
        {
            string currentTemplatePath = NormalizeTemplatePathForComparison(_currentTemplatePath);
            string currentTemplateJson = System.Text.Json.JsonSerializer.Serialize(_template, SnapshotJsonOptions);
            // Dirty means either the target path or the serialized template differs from the last
            // clean point. Paths compare case-insensitively and JSON compares ordinally, so
            // renaming or retargeting the layout alone also marks it unsaved.
            _hasUnsavedChanges = !string.Equals(currentTemplatePath, _lastSavedTemplatePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(currentTemplateJson, _lastSavedTemplateJson, StringComparison.Ordinal);
            UpdateWindowTitle();
        }

        private void UpdateWindowTitle()
        {
            string dirtyMarker = _hasUnsavedChanges ? " *" : "";
            Title = "UltraHUD Layout Builder - " + GetCurrentLayoutLabel() + dirtyMarker;
        }

        private static string NormalizeTemplatePathForComparison(string path)
        {
            return string.IsNullOrWhiteSpace(path)
                ? ""
                : LayoutTemplateStore.NormalizePath(path);
        }

        /// <summary>
        /// The label falls back from the template name to the file name, and finally to a fixed
        /// placeholder.
        /// </summary>
        private string GetCurrentLayoutLabel()
        {
            string templateName = _template.Name?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(templateName))
                return templateName;

            if (!string.IsNullOrWhiteSpace(_currentTemplatePath))
                return System.IO.Path.GetFileNameWithoutExtension(_currentTemplatePath);

            return "New layout";
        }

        /// <summary>
        /// A layout without a file path cannot be saved in place, so Save goes through Save As.
        /// </summary>
        private bool IsSaveAsRequired()
        {
            return string.IsNullOrWhiteSpace(_currentTemplatePath);
        }

        private bool PromptToSaveIfNeeded(string actionDescription)
        {
            if (!_hasUnsavedChanges)
                return true;

            string layoutLabel = GetCurrentLayoutLabel();
            MessageBoxResult result = System.Windows.MessageBox.Show(
                this,
                $"Save changes to '{layoutLabel}' {actionDescription}?",
                "Unsaved layout changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            // Yes saves and proceeds only if the save succeeded. Cancelling the Save As name
            // prompt therefore also cancels the pending close or open. Any result other than Yes
            // or No, including closing the dialog, counts as Cancel.
            return result switch
            {
                MessageBoxResult.Yes => SaveCurrentLayout(false),
                MessageBoxResult.No => true,
                _ => false
            };
        }

        private bool SaveCurrentLayout(bool showStatusMessage = true)
        {
            // Field values still sitting in the editor controls are pushed into the template
            // before saving, so edits not yet committed by focus loss are included.
            ApplyCanvasFieldsFromUi(false);
            ApplySelectedWidgetFieldsFromUi(false);

            if (IsSaveAsRequired())
                return SaveLayoutAs(showStatusMessage);

            // Save returns the path actually written. That path is kept because later dirty checks
            // and the remembered last layout compare against it.
            _currentTemplatePath = LayoutTemplateStore.Save(_currentTemplatePath, _template);
            SaveLastBuilderLayoutPath();
            PopulateSavedLayouts();
            MarkCurrentStateAsClean();

            if (showStatusMessage)
                StatusText.Text = "Saved layout to " + LayoutTemplateStore.GetPackageDirectory(_currentTemplatePath);

            return true;
        }

        private bool SaveLayoutAs(bool showStatusMessage = true)
        {
            ApplyCanvasFieldsFromUi(false);
            ApplySelectedWidgetFieldsFromUi(false);

            string suggestedName = !string.IsNullOrWhiteSpace(_template.Name)
                ? _template.Name.Trim()
                : GetCurrentLayoutLabel();

            while (true)
            {
                string requestedName = PromptForLayoutName(
                    "Save layout as",
                    "Enter the name for the new layout package.",
                    suggestedName);

                if (requestedName == null)
                {
                    if (showStatusMessage)
                        StatusText.Text = "Save as canceled.";
                    return false;
                }

                // Names that reduce to nothing after sanitizing are rejected. The loop then
                // re-prompts with the user's text so it can be corrected rather than retyped.
                string safeFileName = MakeSafeFileName(requestedName);
                if (string.IsNullOrWhiteSpace(safeFileName))
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "Please enter a valid layout name.",
                        "Save layout as",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    suggestedName = requestedName;
                    continue;
                }

                // Each layout is a package folder named after the sanitized name, holding a JSON
                // file of the same name.
                string destinationPath = System.IO.Path.Combine(
                    LayoutTemplateStore.LayoutDirectory,
                    safeFileName,
                    safeFileName + ".json");

                // Re-saving under the layout's own current name is allowed; any other existing
                // package name is refused so another layout is never overwritten.
                bool shouldSkipExistingCheck =
                    !string.IsNullOrWhiteSpace(_currentTemplatePath) &&
                    string.Equals(
                        LayoutTemplateStore.NormalizePath(_currentTemplatePath),
                        LayoutTemplateStore.NormalizePath(destinationPath),
                        StringComparison.OrdinalIgnoreCase);

                if (!shouldSkipExistingCheck && System.IO.File.Exists(destinationPath))
                {
                    System.Windows.MessageBox.Show(
                        this,
                        $"A layout named '{safeFileName}' already exists.",
                        "Save layout as",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    suggestedName = requestedName;
                    continue;
                }

                // The stored name is the user's trimmed text, not the sanitized file name, so the
                // label can differ from the folder name.
                _template.Name = requestedName.Trim();
                // _loadingUi is raised around the programmatic text change so change handlers that
                // check the flag do not treat it as a user edit.
                _loadingUi = true;
                TemplateNameBox.Text = _template.Name;
                _loadingUi = false;

                _currentTemplatePath = LayoutTemplateStore.Save(destinationPath, _template);
                SaveLastBuilderLayoutPath();
                PopulateSavedLayouts();
                MarkCurrentStateAsClean();

                if (showStatusMessage)
                    StatusText.Text = "Saved layout as " + LayoutTemplateStore.GetPackageDirectory(_currentTemplatePath);

                return true;
            }
        }
    }
}
