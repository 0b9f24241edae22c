using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using UltraHUD.Properties;

namespace UltraHUD
{
    public partial class LayoutBuilderWindow : Window
    {
        private readonly ITrackerService _tracker;
        private LayoutTemplateDefinition _template;
        private TemplateLayoutWindow? _liveWindow;
        private string _currentTemplatePath;
        private string _lastSavedTemplatePath = "";
        private string _lastSavedTemplateJson = "";
        private bool _hasUnsavedChanges;
        private bool _loadingUi;
        private bool _applyingUndo;
        private bool _mouseMoveEnabled = true;
        private readonly List<BuilderStateSnapshot> _undoHistory = new();
        private bool _isDraggingWidget;
        private bool _isResizingWidget;
        private bool _hasDraggedWidget;
        private bool _hasResizedWidget;
        private bool _updatingPreviewZoomUi;
        private double _previewZoom = 1.0;
        private bool _previewZoomUsesFit = true;
        private readonly DispatcherTimer _previewRefreshTimer;
        private bool _previewRefreshPending;
        private Point? _widgetListDragStartPoint;
        private LayoutWidgetDefinition? _widgetListDragItem;
        private LayoutWidgetDefinition? _dragWidget;
        private LayoutWidgetDefinition? _resizeWidget;
        private Point _dragStartPoint;
        private Point _resizeStartPoint;
        private double _dragStartX;
        private double _dragStartY;
        private double _resizeStartX;
        private double _resizeStartY;
        private double _resizeStartWidth;
        private double _resizeStartHeight;
        private readonly HashSet<string> _selectedWidgetIds = new(StringComparer.Ordinal);
        private ResizeHandleKind _activeResizeHandle;
        private BuilderStateSnapshot? _pendingDragUndoSnapshot;
        private string _selectedWidgetId;
        private const int MaxUndoSteps = 100;
        private const double MinPreviewZoom = 0.25;
        private const double MaxPreviewZoom = 4.0;
        private const string CustomPreviewZoomTag = "__custom__";
        private static readonly TimeSpan LivePreviewRefreshInterval = TimeSpan.FromMilliseconds(250);
        private static readonly JsonSerializerOptions SnapshotJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public LayoutBuilderWindow(string? initialTemplatePath = null)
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

        public bool OpenTemplatePath(string? templatePath, bool promptToSave = true)
        {
            // A null path becomes empty before normalizing, so it fails the existence check
            // instead of throwing.
            var normalizedPath = LayoutTemplateStore.NormalizePath(templatePath ?? "");
            if (string.IsNullOrWhiteSpace(normalizedPath) || !File.Exists(normalizedPath))
            {
                return false;
            }

            // Passing promptToSave false lets the caller discard unsaved edits without asking.
            if (promptToSave && !PromptToSaveIfNeeded("before opening another template"))
            {
                return false;
            }

            LoadTemplatePath(normalizedPath, autoFrame: true);
            return true;
        }

        private void LayoutBuilderWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                FontFamilyBox.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(name => name).ToList();
                BindingKeyBox.DisplayMemberPath = "Label";
                BindingKeyBox.SelectedValuePath = "Key";
                PopulateBindingOptions(null);

                _tracker.Updated += Tracker_Updated;
                AppServices.Weather.Updated += Weather_Updated;
                _previewRefreshTimer.Start();

                // Mouse-move mode always starts off, whatever the menu item's prior state.
                var mouseMenuItem = GetMouseMoveMenuItem();
                if (mouseMenuItem is not null)
                {
                    mouseMenuItem.IsChecked = false;
                }
                _mouseMoveEnabled = false;

                if (WidgetTypeBox.Items.Count > 0)
                {
                    WidgetTypeBox.SelectedIndex = 0;
                }

                LoadTemplateIntoUi();
                PopulateSavedLayouts();
                RenderPreview();
                UpdatePreviewZoom();
                // The clean baseline is taken after the UI has loaded, so any normalization done
                // while filling the controls is not reported as unsaved.
                MarkCurrentStateAsClean();
                StatusText.Text = "Current layout: " + GetCurrentLayoutLabel();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Layout Builder Load Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Closing here still runs the unsaved-changes prompt, but nothing is dirty yet, so
                // the window closes without asking.
                Close();
            }
        }

        /// <summary>
        /// Unsubscribing also runs when Loaded failed before subscribing; removing a handler that
        /// was never added is a no-op.
        /// </summary>
        private void LayoutBuilderWindow_Closed(object? sender, EventArgs e)
        {
            _tracker.Updated -= Tracker_Updated;
            AppServices.Weather.Updated -= Weather_Updated;
            _previewRefreshTimer.Stop();
            // An empty current path is written too, clearing the remembered layout.
            SaveLastBuilderLayoutPath();
        }

        private void LayoutBuilderWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (!PromptToSaveIfNeeded("before closing the editor"))
            {
                e.Cancel = true;
            }
        }

        private void Tracker_Updated()
        {
            // Updates that arrive during a drag or resize are dropped, not queued; only a request
            // flagged before the drag began survives until it ends.
            if (IsPointerEditingWidget())
            {
                return;
            }

            if (!UsesLiveTrackerPreview())
            {
                return;
            }

            // RequestPreviewRefresh only sets a flag, so any number of updates between timer ticks
            // collapse into one render at most every 250 ms.
            Dispatcher.BeginInvoke(new Action(RequestPreviewRefresh), DispatcherPriority.Background);
        }

        private void Weather_Updated()
        {
            if (IsPointerEditingWidget())
            {
                return;
            }

            if (!UsesWeatherPreview())
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(RequestPreviewRefresh), DispatcherPriority.Background);
        }

        private void PreviewRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // The pending flag stays set while a widget is being dragged or resized, so the
            // deferred render runs on the first tick after the pointer edit ends.
            if (!_previewRefreshPending || IsPointerEditingWidget())
            {
                return;
            }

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
            // Text widgets need tracker data only when they are bound to a key; the other listed
            // kinds always do.
            return _template.Widgets.Any(widget =>
                string.Equals(widget.Kind, "graph", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widget.Kind, "gauge", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widget.Kind, "progress", StringComparison.OrdinalIgnoreCase)
                || string.Equals(widget.Kind, "sensorimage", StringComparison.OrdinalIgnoreCase)
                || (string.Equals(widget.Kind, "text", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(widget.BindingKey)));
        }

        private bool UsesWeatherPreview()
        {
            return _template.Widgets.Any(widget =>
                string.Equals(widget.Kind, "weather", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(widget.DataSource));
        }

        /// <summary>
        /// Precedence is the requested file if it exists, then the last builder layout if it still
        /// exists, else empty, which means a new unsaved layout.
        /// </summary>
        private string ResolveInitialTemplatePath(string? requestedPath = null)
        {
            var normalizedRequestedPath = LayoutTemplateStore.NormalizePath(requestedPath ?? "");
            if (!string.IsNullOrWhiteSpace(normalizedRequestedPath) && File.Exists(normalizedRequestedPath))
            {
                return normalizedRequestedPath;
            }

            var lastPath = LayoutTemplateStore.NormalizePath(Settings.Default.LastBuilderLayoutPath ?? "");
            if (!string.IsNullOrWhiteSpace(lastPath) && File.Exists(lastPath))
            {
                return lastPath;
            }

            return "";
        }

        /// <summary>
        /// Any load failure silently falls back to the default template, while the caller keeps the
        /// original path.
        /// </summary>
        private static LayoutTemplateDefinition LoadTemplateSafe(string? path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    return LayoutTemplateStore.Load(path);
                }
            }
            catch
            {
            }

            return LayoutTemplateDefinition.CreateDefault();
        }

        private void SaveLastBuilderLayoutPath()
        {
            Settings.Default.LastBuilderLayoutPath = string.IsNullOrWhiteSpace(_currentTemplatePath)
                ? ""
                : LayoutTemplateStore.NormalizePath(_currentTemplatePath);
            Settings.Default.Save();
        }

        private void MarkCurrentStateAsClean()
        {
            _lastSavedTemplatePath = NormalizeTemplatePathForComparison(_currentTemplatePath);
            // Both the baseline and later checks serialize with the same options, so their JSON
            // strings are comparable.
            _lastSavedTemplateJson = JsonSerializer.Serialize(_template, SnapshotJsonOptions);
            _hasUnsavedChanges = false;
            UpdateWindowTitle();
        }

        private void RefreshDirtyState()
        {
            var currentPath = NormalizeTemplatePathForComparison(_currentTemplatePath);
            var currentJson = JsonSerializer.Serialize(_template, SnapshotJsonOptions);

            // Dirty means a different target path (compared ignoring case) or different serialized
            // content (compared exactly), so a Save As to a new package counts as a change even
            // with identical widgets.
            _hasUnsavedChanges =
                !string.Equals(currentPath, _lastSavedTemplatePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(currentJson, _lastSavedTemplateJson, StringComparison.Ordinal);

            UpdateWindowTitle();
        }

        private void UpdateWindowTitle()
        {
            var dirtyMarker = _hasUnsavedChanges ? " *" : "";
            Title = $"UltraHUD Layout Builder - {GetCurrentLayoutLabel()}{dirtyMarker}";
        }

        private static string NormalizeTemplatePathForComparison(string? path)
        {
            return string.IsNullOrWhiteSpace(path)
                ? ""
                : LayoutTemplateStore.NormalizePath(path);
        }

        private string GetCurrentLayoutLabel()
        {
            // The label prefers the template's own name, then the file name without extension,
            // then "New layout".
            var templateName = _template.Name?.Trim() ?? "";
            if (!string.IsNullOrWhiteSpace(templateName))
            {
                return templateName;
            }

            if (!string.IsNullOrWhiteSpace(_currentTemplatePath))
            {
                return Path.GetFileNameWithoutExtension(_currentTemplatePath);
            }

            return "New layout";
        }

        private bool IsSaveAsRequired()
        {
            // An empty path means the layout has never been saved, so a name has to be asked for.
            return string.IsNullOrWhiteSpace(_currentTemplatePath);
        }

        private bool PromptToSaveIfNeeded(string actionDescription)
        {
            if (!_hasUnsavedChanges)
            {
                return true;
            }

            var layoutLabel = GetCurrentLayoutLabel();
            var result = MessageBox.Show(
                this,
                $"Save changes to '{layoutLabel}' {actionDescription}?",
                "Unsaved layout changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            // Yes proceeds only if the save succeeds, so cancelling the Save As prompt also
            // cancels the action; Cancel or dismissing the box returns false.
            return result switch
            {
                MessageBoxResult.Yes => SaveCurrentLayout(showStatusMessage: false),
                MessageBoxResult.No => true,
                _ => false
            };
        }

        private bool SaveCurrentLayout(bool showStatusMessage = true)
        {
            // Pending field edits are pushed into the template first so the save includes them;
            // recordUndo is off so saving adds no undo steps.
            ApplyCanvasFieldsFromUi(recordUndo: false);
            ApplySelectedWidgetFieldsFromUi(recordUndo: false);

            if (IsSaveAsRequired())
            {
                return SaveLayoutAs(showStatusMessage);
            }

            // The path returned by the store is kept, so later saves and the remembered path
            // follow where the file was actually written.
            _currentTemplatePath = LayoutTemplateStore.Save(_currentTemplatePath, _template);
            SaveLastBuilderLayoutPath();
            PopulateSavedLayouts();
            MarkCurrentStateAsClean();

            if (showStatusMessage)
            {
                StatusText.Text = "Saved layout to " + LayoutTemplateStore.GetPackageDirectory(_currentTemplatePath);
            }

            return true;
        }

        private bool SaveLayoutAs(bool showStatusMessage = true)
        {
            ApplyCanvasFieldsFromUi(recordUndo: false);
            ApplySelectedWidgetFieldsFromUi(recordUndo: false);

            var suggestedName = !string.IsNullOrWhiteSpace(_template.Name)
                ? _template.Name.Trim()
                : GetCurrentLayoutLabel();

            // The loop repeats until a usable, unused name is given or the prompt is cancelled;
            // suggestedName carries the user's last input into the next prompt.
            while (true)
            {
                var requestedName = PromptForLayoutName("Save layout as", "Enter the name for the new layout package.", suggestedName);
                if (requestedName is null)
                {
                    if (showStatusMessage)
                    {
                        StatusText.Text = "Save as canceled.";
                    }
                    return false;
                }

                var safeName = MakeSafeFileName(requestedName);
                if (string.IsNullOrWhiteSpace(safeName))
                {
                    MessageBox.Show(this, "Please enter a valid layout name.", "Save layout as", MessageBoxButton.OK, MessageBoxImage.Information);
                    suggestedName = requestedName;
                    continue;
                }

                // Each layout is a package folder holding a JSON file of the same name, e.g. safe
                // name "Rack" gives LayoutDirectory/Rack/Rack.json.
                var targetPath = Path.Combine(LayoutTemplateStore.LayoutDirectory, safeName, safeName + ".json");
                var isCurrentPath = !string.IsNullOrWhiteSpace(_currentTemplatePath)
                    && string.Equals(
                        LayoutTemplateStore.NormalizePath(_currentTemplatePath),
                        LayoutTemplateStore.NormalizePath(targetPath),
                        StringComparison.OrdinalIgnoreCase);

                // Saving onto the layout's own current package is allowed; any other existing
                // package name is refused rather than overwritten.
                if (!isCurrentPath && File.Exists(targetPath))
                {
                    MessageBox.Show(this, $"A layout named '{safeName}' already exists.", "Save layout as", MessageBoxButton.OK, MessageBoxImage.Warning);
                    suggestedName = requestedName;
                    continue;
                }

                // The stored name is the user's trimmed text, not the file-safe name, so the two
                // can differ.
                _template.Name = requestedName.Trim();
                // The flag is raised only around this write, so code that checks it treats the
                // name-box change as a UI load and not as a user edit.
                _loadingUi = true;
                TemplateNameBox.Text = _template.Name;
                _loadingUi = false;

                _currentTemplatePath = LayoutTemplateStore.Save(targetPath, _template);
                SaveLastBuilderLayoutPath();
                PopulateSavedLayouts();
                MarkCurrentStateAsClean();

                if (showStatusMessage)
                {
                    StatusText.Text = "Saved layout as " + LayoutTemplateStore.GetPackageDirectory(_currentTemplatePath);
                }

                return true;
            }
        }
    }
}
