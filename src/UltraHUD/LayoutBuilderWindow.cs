/*
 * Edits a layout template in a window: it chooses a starting path from the caller or the saved
 * setting and loads it, falling back to the default template. It tracks unsaved changes by
 * comparing a normalized path and a JSON serialization of the template against a saved baseline.
 * Preview redraws are coalesced: requests only set a pending flag, and a 250 ms dispatcher timer
 * renders on a tick, skipping ticks while a widget is being dragged or resized. Saving first
 * copies canvas and widget fields from the UI, then writes to the current path or goes through
 * save-as, and remembers the path in user settings.
 */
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
        /// <summary>
        /// Baseline that RefreshDirtyState compares the normalized current path against; it is kept
        /// next to the JSON baseline below.
        /// </summary>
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
        /// <summary>
        /// Ordinal comparison, so widget ids that differ only in letter case count as different
        /// selections.
        /// </summary>
        private readonly HashSet<string> _selectedWidgetIds = new(StringComparer.Ordinal);
        private ResizeHandleKind _activeResizeHandle;
        private BuilderStateSnapshot? _pendingDragUndoSnapshot;
        private string _selectedWidgetId;
        private const int MaxUndoSteps = 100;
        private const double MinPreviewZoom = 0.25;
        private const double MaxPreviewZoom = 4.0;
        private const string CustomPreviewZoomTag = "__custom__";
        private static readonly TimeSpan LivePreviewRefreshInterval = TimeSpan.FromMilliseconds(250);
        /// <summary>
        /// The case-insensitive setting only affects reading JSON; RefreshDirtyState serializes
        /// with these same options on every check, so comparing two outputs stays consistent.
        /// </summary>
        private static readonly JsonSerializerOptions SnapshotJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public LayoutBuilderWindow(string? initialTemplatePath = null)
        {
            InitializeComponent();
            _tracker = AppServices.Tracker;
            // The path is assigned before loading because LoadTemplateSafe clears
            // _currentTemplatePath when the file fails to load; reversing these two lines would
            // undo that reset.
            _currentTemplatePath = ResolveInitialTemplatePath(initialTemplatePath);
            _template = LoadTemplateSafe(_currentTemplatePath);
            _previewRefreshTimer = new DispatcherTimer
            {
                Interval = LivePreviewRefreshInterval
            };
            // The tick handler is the only place shown that turns a pending refresh request into a
            // RenderPreview call.
            _previewRefreshTimer.Tick += PreviewRefreshTimer_Tick;
            Loaded += LayoutBuilderWindow_Loaded;
            Closing += LayoutBuilderWindow_Closing;
            Closed += LayoutBuilderWindow_Closed;
        }

        /// <summary>
        /// Normalized on every read, so callers never see the raw stored form.
        /// </summary>
        public string CurrentTemplatePath => LayoutTemplateStore.NormalizePath(_currentTemplatePath);

        public bool OpenTemplatePath(string? templatePath, bool promptToSave = true)
        {
            // A null path becomes an empty string, which then fails the whitespace check and
            // returns false without prompting.
            var normalizedPath = LayoutTemplateStore.NormalizePath(templatePath ?? "");
            if (string.IsNullOrWhiteSpace(normalizedPath) || !File.Exists(normalizedPath))
            {
                return false;
            }

            // Passing promptToSave false skips the save prompt entirely before the new template is
            // loaded.
            if (promptToSave && !PromptToSaveIfNeeded("before opening another template"))
            {
                return false;
            }

            LoadTemplatePath(normalizedPath, autoFrame: true);
            return true;
        }

        private void LayoutBuilderWindow_Closing(object? sender, CancelEventArgs e)
        {
            // A false result from the prompt cancels the close, so the window stays open with its
            // edits.
            if (!PromptToSaveIfNeeded("before closing the editor"))
            {
                e.Cancel = true;
            }
        }

        private void Weather_Updated()
        {
            // Updates that arrive during a drag or resize are dropped rather than queued, so no
            // redraw is requested for them.
            if (IsPointerEditingWidget())
            {
                return;
            }

            if (!UsesWeatherPreview())
            {
                return;
            }

            // Posting the request through the dispatcher sets the pending flag on the UI thread,
            // where the timer reads it.
            Dispatcher.BeginInvoke(new Action(RequestPreviewRefresh), DispatcherPriority.Background);
        }

        private void PreviewRefreshTimer_Tick(object? sender, EventArgs e)
        {
            // While a pointer edit is active the flag stays set, so the deferred render happens on
            // the first tick after the drag or resize ends.
            if (!_previewRefreshPending || IsPointerEditingWidget())
            {
                return;
            }

            // The flag is cleared before rendering, so a request raised during RenderPreview is
            // picked up on the next tick.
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
            // True if any widget is a graph, gauge, progress or sensorimage, or is a text widget
            // with a non-blank BindingKey; a text widget with a blank BindingKey does not count.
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

        private string ResolveInitialTemplatePath(string? requestedPath = null)
        {
            // Precedence: an existing requested file, then an existing last-used file from
            // settings, else an empty path that means a new unsaved layout.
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
        /// A file that can't be read is reported and left alone: the default template opens as a
        /// new unsaved layout, so a save can't overwrite that file.
        /// </summary>
        private LayoutTemplateDefinition LoadTemplateSafe(string? path)
        {
            try
            {
                // An empty or missing path returns the default template silently; only a load that
                // throws shows a message.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    return LayoutTemplateStore.Load(path);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Open layout", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Clearing the path makes IsSaveAsRequired true, so a later save asks for a new
                // location.
                _currentTemplatePath = "";
            }

            return LayoutTemplateDefinition.CreateDefault();
        }

        private void SaveLastBuilderLayoutPath()
        {
            // A blank path is stored as empty rather than normalized, so the next startup falls
            // through to a new layout.
            Settings.Default.LastBuilderLayoutPath = string.IsNullOrWhiteSpace(_currentTemplatePath)
                ? ""
                : LayoutTemplateStore.NormalizePath(_currentTemplatePath);
            Settings.Default.Save();
        }

        private void RefreshDirtyState()
        {
            var currentPath = NormalizeTemplatePathForComparison(_currentTemplatePath);
            // Any change to any serialized property changes this string, so edits are detected
            // without per-field tracking.
            var currentJson = JsonSerializer.Serialize(_template, SnapshotJsonOptions);

            // Paths compare without regard to case while the JSON compares exactly; for example,
            // renaming the template from "hud" to "HUD" marks the layout dirty, but the same file
            // path in different letter case does not.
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
            // Label precedence: the trimmed template name, then the file name without extension,
            // then "New layout"; a name of "  " with path C:\layouts\Race.json gives "Race".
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
            return string.IsNullOrWhiteSpace(_currentTemplatePath);
        }

        private bool SaveCurrentLayout(bool showStatusMessage = true)
        {
            // UI fields are applied without undo entries so that saving adds no step to the undo
            // history.
            ApplyCanvasFieldsFromUi(recordUndo: false);
            ApplySelectedWidgetFieldsFromUi(recordUndo: false);

            if (IsSaveAsRequired())
            {
                // With no current path the save-as result is returned as is, so a cancelled
                // save-as yields whatever that method reports.
                return SaveLayoutAs(showStatusMessage);
            }

            // The store returns the path it actually wrote, which replaces the current path before
            // the setting and the clean baseline are updated.
            _currentTemplatePath = LayoutTemplateStore.Save(_currentTemplatePath, _template);
            SaveLastBuilderLayoutPath();
            PopulateSavedLayouts();
            // Resetting the baseline after the write clears the dirty marker in the title.
            MarkCurrentStateAsClean();

            if (showStatusMessage)
            {
                StatusText.Text = "Saved layout to " + LayoutTemplateStore.GetPackageDirectory(_currentTemplatePath);
            }

            return true;
        }
    }
}
