/*
 * Runs the layout builder window's load, close and save-as flow. On load it fills the pickers,
 * subscribes to tracker and weather updates, starts the preview timer, loads the template into the
 * controls and records that state as the clean baseline. Any load exception is shown and the
 * window closes. Closing removes the subscriptions, stops the timer and stores the last layout
 * path. The path and JSON snapshot taken in MarkCurrentStateAsClean, together with
 * _hasUnsavedChanges, decide whether PromptToSaveIfNeeded asks before an action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace UltraHUD
{
    public partial class LayoutBuilderWindow : Window
    {
        private void LayoutBuilderWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                FontFamilyBox.ItemsSource = Fonts.SystemFontFamilies
                    .Select(f => f.Source)
                    .OrderBy(name => name)
                    .ToList();

                // The display and value paths are set before the options are populated, so items
                // show their Label and the selected value is their Key.
                BindingKeyBox.DisplayMemberPath = "Label";
                BindingKeyBox.SelectedValuePath = "Key";
                PopulateBindingOptions(null);

                // These subscriptions and the timer start are each undone in
                // LayoutBuilderWindow_Closed.
                _tracker.Updated += Tracker_Updated;
                AppServices.Weather.Updated += Weather_Updated;
                _previewRefreshTimer.Start();

                if (GetMouseMoveMenuItem() is MenuItem mouseMoveMenuItem)
                    mouseMoveMenuItem.IsChecked = false;

                // Mouse-move editing always starts off, with the menu check and the flag set to
                // match.
                _mouseMoveEnabled = false;

                if (WidgetTypeBox.Items.Count > 0)
                    WidgetTypeBox.SelectedIndex = 0;

                LoadTemplateIntoUi();
                PopulateSavedLayouts();
                RenderPreview();
                UpdatePreviewZoom();
                // The window is marked clean only after loading and rendering, so the state
                // produced by loading does not count as unsaved edits.
                MarkCurrentStateAsClean();
                StatusText.Text = "Current layout: " + GetCurrentLayoutLabel();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.ToString(),
                    "Layout Builder Load Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Close();
            }
        }

        private void LayoutBuilderWindow_Closed(object sender, EventArgs e)
        {
            _tracker.Updated -= Tracker_Updated;
            AppServices.Weather.Updated -= Weather_Updated;
            _previewRefreshTimer.Stop();

            SaveLastBuilderLayoutPath();
        }

        /// <summary>
        /// Refreshes are skipped while a widget is being edited with the pointer, or when the
        /// preview does not use live tracker data. Otherwise the refresh is queued on the
        /// dispatcher at Background priority.
        /// </summary>
        private void Tracker_Updated()
        {
            if (IsPointerEditingWidget() || !UsesLiveTrackerPreview())
                return;

            Dispatcher.BeginInvoke(new Action(RequestPreviewRefresh), DispatcherPriority.Background);
        }

        private void MarkCurrentStateAsClean()
        {
            // The saved path and a serialized copy of _template form the baseline for later
            // unsaved-change checks.
            _lastSavedTemplatePath = NormalizeTemplatePathForComparison(_currentTemplatePath);
            _lastSavedTemplateJson = JsonSerializer.Serialize(_template, SnapshotJsonOptions);
            _hasUnsavedChanges = false;
            UpdateWindowTitle();
        }

        /// <summary>
        /// Returns true when the caller may go ahead: there are no changes, the user chose No, or
        /// the user chose Yes and SaveCurrentLayout returned true. Cancel, or any other result,
        /// returns false.
        /// </summary>
        private bool PromptToSaveIfNeeded(string actionDescription)
        {
            if (!_hasUnsavedChanges)
                return true;

            string layoutLabel = GetCurrentLayoutLabel();
            MessageBoxResult result = MessageBox.Show(
                this,
                $"Save changes to '{layoutLabel}' {actionDescription}?",
                "Unsaved layout changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            return result switch
            {
                MessageBoxResult.Yes => SaveCurrentLayout(false),
                MessageBoxResult.No => true,
                _ => false
            };
        }

        private bool SaveLayoutAs(bool showStatusMessage = true)
        {
            // UI fields are written into _template first, so the suggested name and the saved file
            // reflect the latest edits.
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

                // A null name means the prompt was canceled.
                if (requestedName == null)
                {
                    if (showStatusMessage)
                        StatusText.Text = "Save as canceled.";
                    return false;
                }

                string safeFileName = MakeSafeFileName(requestedName);
                if (string.IsNullOrWhiteSpace(safeFileName))
                {
                    MessageBox.Show(
                        this,
                        "Please enter a valid layout name.",
                        "Save layout as",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    // The user's text is offered again on the next pass of the loop.
                    suggestedName = requestedName;
                    continue;
                }

                // Each layout gets its own folder. A safe name "Race" gives
                // LayoutDirectory\Race\Race.json.
                string destinationPath = System.IO.Path.Combine(
                    LayoutTemplateStore.LayoutDirectory,
                    safeFileName,
                    safeFileName + ".json");

                // The existing-file check is skipped when the destination is the file already
                // open, compared case-insensitively after normalizing both paths.
                bool shouldSkipExistingCheck =
                    !string.IsNullOrWhiteSpace(_currentTemplatePath) &&
                    string.Equals(
                        LayoutTemplateStore.NormalizePath(_currentTemplatePath),
                        LayoutTemplateStore.NormalizePath(destinationPath),
                        StringComparison.OrdinalIgnoreCase);

                if (!shouldSkipExistingCheck && System.IO.File.Exists(destinationPath))
                {
                    MessageBox.Show(
                        this,
                        $"A layout named '{safeFileName}' already exists.",
                        "Save layout as",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    suggestedName = requestedName;
                    continue;
                }

                _template.Name = requestedName.Trim();
                // _loadingUi is set around the programmatic text change, so handlers that check it
                // can tell it apart from typing.
                _loadingUi = true;
                TemplateNameBox.Text = _template.Name;
                _loadingUi = false;

                // The path returned by Save becomes the current path before the list is refreshed
                // and the window is marked clean.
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
