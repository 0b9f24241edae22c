/*
 * Keeps undo history and widget selection for the layout builder window, along with small
 * visual-tree, parsing and binding-picker helpers. A snapshot serializes the whole template to
 * JSON together with the template path and the selected widget ids. ApplySnapshot rebuilds the
 * template and UI from one snapshot under the _applyingUndo flag, so PushUndoSnapshot does not
 * record that rebuild as a new step. Selection lives both in WidgetListBox and in
 * _selectedWidgetId/_selectedWidgetIds. ApplyWidgetSelection writes the list under _loadingUi, and
 * SyncTrackedSelectionFromList then copies the list back into those fields. PopulateBindingOptions
 * narrows the binding choices to keys that currently have data, plus the key already chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace UltraHUD
{
    public partial class LayoutBuilderWindow : Window
    {
        /// <summary>
        /// Pushes are ignored while the UI is loading or an undo is being applied, so rebuilding
        /// controls adds no steps. A snapshot equal to the newest entry is dropped: same JSON, same
        /// path ignoring case, same primary id, and the same selected ids in the same order.
        /// Repeated pushes without a change therefore add a single entry.
        /// </summary>
        private void PushUndoSnapshot(BuilderStateSnapshot snapshot)
        {
            if (_loadingUi || _applyingUndo) return;
            if (_undoHistory.Count > 0)
            {
                var last = _undoHistory[^1];
                if (last.TemplateJson == snapshot.TemplateJson &&
                    string.Equals(last.TemplatePath, snapshot.TemplatePath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(last.SelectedWidgetId, snapshot.SelectedWidgetId, StringComparison.Ordinal) &&
                    last.SelectedWidgetIds.SequenceEqual(snapshot.SelectedWidgetIds, StringComparer.Ordinal)) return;
            }
            _undoHistory.Add(snapshot);
            // The oldest entry is dropped once the cap is passed.
            if (_undoHistory.Count > MaxUndoSteps) _undoHistory.RemoveAt(0);
            // The dirty flag and title change only when an entry was actually added, not when a
            // duplicate was skipped.
            _hasUnsavedChanges = true;
            UpdateWindowTitle();
        }

        /// <summary>
        /// The primary id prefers the list's current SelectedItem and falls back to the tracked
        /// field when the list has nothing selected.
        /// </summary>
        private BuilderStateSnapshot CaptureSnapshot()
        {
            return new BuilderStateSnapshot
            {
                TemplateJson = JsonSerializer.Serialize(_template, SnapshotJsonOptions),
                TemplatePath = _currentTemplatePath,
                SelectedWidgetId = ((WidgetListBox.SelectedItem as LayoutWidgetDefinition)?.Id) ?? _selectedWidgetId,
                SelectedWidgetIds = GetSelectedWidgets().Select(w => w.Id).ToArray()
            };
        }

        private void ApplySnapshot(BuilderStateSnapshot snapshot)
        {
            _applyingUndo = true;
            try
            {
                _currentTemplatePath = snapshot.TemplatePath;
                // If deserialization yields null, for example from the JSON text "null", the
                // default template is used so _template is never left null.
                _template = JsonSerializer.Deserialize<LayoutTemplateDefinition>(snapshot.TemplateJson, SnapshotJsonOptions)
                            ?? LayoutTemplateDefinition.CreateDefault();
                _selectedWidgetId = snapshot.SelectedWidgetId;
                _selectedWidgetIds.Clear();
                foreach (var id in snapshot.SelectedWidgetIds) _selectedWidgetIds.Add(id);
                // The fields above are set before these calls, and all of them run while
                // _applyingUndo is true; the finally block clears the flag even if one of them
                // throws.
                LoadTemplateIntoUi();
                PopulateSavedLayouts();
                RenderPreview();
                RefreshDirtyState();
            }
            finally
            {
                _applyingUndo = false;
            }
        }

        /// <summary>
        /// A blank id, or an id that matches no widget by case-sensitive ordinal comparison,
        /// returns null and leaves the current selection untouched.
        /// </summary>
        private LayoutWidgetDefinition SelectWidgetById(string widgetId)
        {
            if (string.IsNullOrWhiteSpace(widgetId))
            {
                return null;
            }

            var widget = _template.Widgets.FirstOrDefault(w => string.Equals(w.Id, widgetId, StringComparison.Ordinal));
            if (widget != null)
            {
                ApplyWidgetSelection(new[] { widget }, widget);
            }
            return widget;
        }

        /// <summary>
        /// Rebuilds the selection from the tracked ids after the list or template has been
        /// reloaded, skipping ids that no longer exist. The primary is added if it was missing from
        /// the set. For example, ids {a,b} with primary c yields [a,b,c] with primary c. The method
        /// returns false and changes nothing when no id matches.
        /// </summary>
        private bool RestoreWidgetSelection()
        {
            var restored = _template.Widgets
                .Where(w => _selectedWidgetIds.Contains(w.Id))
                .ToList();
            LayoutWidgetDefinition restoredPrimary = null;
            if (!string.IsNullOrWhiteSpace(_selectedWidgetId))
            {
                restoredPrimary = _template.Widgets.FirstOrDefault(w => string.Equals(w.Id, _selectedWidgetId, StringComparison.Ordinal));
            }

            if (restoredPrimary != null && !restored.Contains(restoredPrimary))
            {
                restored.Add(restoredPrimary);
            }

            if (restored.Count == 0)
            {
                return false;
            }

            ApplyWidgetSelection(restored, restoredPrimary ?? restored[0]);
            return true;
        }

        /// <summary>
        /// Distinct drops repeated references, and _loadingUi is held while the list is written so
        /// handlers that check it ignore these changes.
        /// </summary>
        private void ApplyWidgetSelection(IEnumerable<LayoutWidgetDefinition> widgets, LayoutWidgetDefinition primaryWidget)
        {
            var widgetList = widgets.Distinct().ToList();
            _selectedWidgetId = primaryWidget?.Id;

            _loadingUi = true;
            try
            {
                WidgetListBox.SelectedItems.Clear();
                foreach (var widget in widgetList)
                {
                    WidgetListBox.SelectedItems.Add(widget);
                }

                if (primaryWidget != null)
                {
                    if (!WidgetListBox.SelectedItems.Contains(primaryWidget))
                    {
                        WidgetListBox.SelectedItems.Add(primaryWidget);
                    }

                    // Setting SelectedItem on a ListBox replaces the whole selection with one
                    // item, so it is only done when a single widget is chosen.
                    if (widgetList.Count == 1)
                    {
                        WidgetListBox.SelectedItem = primaryWidget;
                    }
                }
                else
                {
                    WidgetListBox.SelectedItem = null;
                }
            }
            catch
            {
                // If writing SelectedItems throws, the selection falls back to a single item: the
                // primary, or else the first requested widget.
                WidgetListBox.SelectedItem = primaryWidget ?? widgetList.FirstOrDefault();
            }
            finally
            {
                _loadingUi = false;
            }

            SyncTrackedSelectionFromList();
            // The list's SelectedItem is its first selected widget; the asked-for primary stays.
            _selectedWidgetId = primaryWidget?.Id ?? _selectedWidgetId;
            // The details panel gets a widget only when exactly one is selected; with several
            // selected, or none, it is given null.
            LoadSelectedWidget(widgetList.Count == 1 ? primaryWidget : null);
        }

        /// <summary>
        /// There are three cases. Clicking one of several selected widgets removes it; if it was
        /// the primary, the last remaining widget becomes primary. For example, [a,b,c] with
        /// primary b becomes [a,c] with primary c. Clicking an unselected widget adds it and makes
        /// it the primary. Clicking the only selected widget keeps it as the sole selection.
        /// </summary>
        private void ToggleWidgetSelection(LayoutWidgetDefinition widget)
        {
            var selected = GetSelectedWidgets().ToList();
            var alreadySelected = selected.Any(w => string.Equals(w.Id, widget.Id, StringComparison.Ordinal));

            if (alreadySelected && selected.Count > 1)
            {
                selected.RemoveAll(w => string.Equals(w.Id, widget.Id, StringComparison.Ordinal));
                var nextPrimary = string.Equals(_selectedWidgetId, widget.Id, StringComparison.Ordinal)
                    ? selected.LastOrDefault()
                    : GetPrimarySelectedWidget();
                ApplyWidgetSelection(selected, nextPrimary);
            }
            else if (!alreadySelected)
            {
                selected.Add(widget);
                ApplyWidgetSelection(selected, widget);
            }
            else
            {
                ApplyWidgetSelection(new[] { widget }, widget);
            }

            RenderPreview();
        }

        private void SyncTrackedSelectionFromList()
        {
            _selectedWidgetIds.Clear();

            // If reading SelectedItems throws, the SelectedItem fallback below still records one
            // id.
            try
            {
                foreach (var widget in WidgetListBox.SelectedItems.OfType<LayoutWidgetDefinition>())
                {
                    _selectedWidgetIds.Add(widget.Id);
                }
            }
            catch
            {
            }

            if (_selectedWidgetIds.Count == 0 && WidgetListBox.SelectedItem is LayoutWidgetDefinition selected)
            {
                _selectedWidgetIds.Add(selected.Id);
            }

            // The primary comes from the list's SelectedItem, or else the first tracked id.
            // ApplyWidgetSelection overwrites this afterwards with the primary it was asked for.
            _selectedWidgetId = (WidgetListBox.SelectedItem as LayoutWidgetDefinition)?.Id
                                ?? _selectedWidgetIds.FirstOrDefault();
        }

        /// <summary>
        /// Clearing SelectedItems is guarded so that SelectedItem is still nulled, and the tracked
        /// fields still reset, if that call throws.
        /// </summary>
        private void ClearWidgetSelection()
        {
            _loadingUi = true;
            try
            {
                try
                {
                    WidgetListBox.SelectedItems.Clear();
                }
                catch
                {
                }
                WidgetListBox.SelectedItem = null;
            }
            finally
            {
                _loadingUi = false;
            }

            _selectedWidgetId = null;
            _selectedWidgetIds.Clear();
            LoadSelectedWidget(null);
        }

        /// <summary>
        /// The items are copied into a list inside the try so any exception during enumeration is
        /// caught here. When that copy is empty or fails, the single SelectedItem is used instead.
        /// The result is never null, only possibly empty.
        /// </summary>
        private IEnumerable<LayoutWidgetDefinition> GetSelectedWidgets()
        {
            try
            {
                var selected = WidgetListBox.SelectedItems
                    .OfType<LayoutWidgetDefinition>()
                    .ToList();
                if (selected.Count > 0)
                {
                    return selected;
                }
            }
            catch
            {
            }

            return WidgetListBox.SelectedItem is LayoutWidgetDefinition single
                ? new[] { single }
                : Enumerable.Empty<LayoutWidgetDefinition>();
        }

        /// <summary>
        /// Unlike GetSelectedWidgets, reading SelectedItems here has no try guard.
        /// </summary>
        private LayoutWidgetDefinition GetPrimarySelectedWidget()
        {
            return WidgetListBox.SelectedItem as LayoutWidgetDefinition
                   ?? WidgetListBox.SelectedItems.OfType<LayoutWidgetDefinition>().FirstOrDefault();
        }

        /// <summary>
        /// Walks up from the hit element through its visual parents and returns the Tag of the
        /// first FrameworkElement whose Tag is a widget. It returns null on reaching the root
        /// without a match.
        /// </summary>
        private static LayoutWidgetDefinition FindWidgetFromVisual(DependencyObject source)
        {
            for (DependencyObject current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement element && element.Tag is LayoutWidgetDefinition widget)
                {
                    return widget;
                }
            }

            return null;
        }

        /// <summary>
        /// Same upward walk as FindWidgetFromVisual, but it matches resize-handle tags instead of
        /// widgets.
        /// </summary>
        private static SelectionHandleTag FindResizeHandleFromVisual(DependencyObject source)
        {
            for (DependencyObject current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement element && element.Tag is SelectionHandleTag tag)
                {
                    return tag;
                }
            }

            return null;
        }

        private void UpdateSelectedWidgetPanelVisibility()
        {
            // Take(2) is enough to tell one selected widget from several without counting the
            // rest. The null check on the panel covers calls made before that element exists.
            var selectedCount = GetSelectedWidgets().Take(2).Count();
            if (SelectedWidgetContent != null)
            {
                SelectedWidgetContent.Visibility = selectedCount == 1 ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads as 1.5 under any locale. "1,5" fails,
        /// because NumberStyles.Float allows no group separators, and the fallback is returned.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }

        private void PopulateBindingOptions(string selectedKey = null)
        {
            // The key to keep selected comes from the argument, then the combo box, then the
            // primary widget's binding, and finally an empty string.
            var selectedBindingKey = selectedKey ?? BindingKeyBox.SelectedValue?.ToString() ?? GetPrimarySelectedWidget()?.BindingKey ?? string.Empty;
            var liveSensorKeys = new HashSet<string>(_tracker.Api.SnapshotItems()
                .Where(HasLiveValueForBindingPicker)
                .Select(item => item.Key), StringComparer.OrdinalIgnoreCase);

            // The kept options are the empty-key entry, keys with the present., rtss. or disk.
            // prefixes, sensor keys that currently have a value, and the key already chosen.
            var options = AllBindingOptions
                .Where(option => string.IsNullOrWhiteSpace(option.Key) ||
                                 option.Key.StartsWith("present.", StringComparison.OrdinalIgnoreCase) ||
                                 option.Key.StartsWith("rtss.", StringComparison.OrdinalIgnoreCase) ||
                                 option.Key.StartsWith("disk.", StringComparison.OrdinalIgnoreCase) ||
                                 liveSensorKeys.Contains(option.Key) ||
                                 string.Equals(option.Key, selectedBindingKey, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A chosen key from AllBindingOptions already passes the filter above, so this branch
            // only runs for a key missing from that list. In that case it adds an option labelled
            // with the raw key so SelectedValue can still match it.
            if (!string.IsNullOrWhiteSpace(selectedBindingKey) &&
                options.All(option => !string.Equals(option.Key, selectedBindingKey, StringComparison.OrdinalIgnoreCase)))
            {
                options.Add(AllBindingOptions.FirstOrDefault(option => string.Equals(option.Key, selectedBindingKey, StringComparison.OrdinalIgnoreCase))
                            ?? new BindingOption { Key = selectedBindingKey, Label = selectedBindingKey });
            }

            BindingKeyBox.ItemsSource = options;
            BindingKeyBox.SelectedValue = selectedBindingKey;
        }

        /// <summary>
        /// A numeric value always counts as live. Otherwise the trimmed text must be non-blank and
        /// must not be the placeholder "N/A" or "--", compared without regard to case.
        /// </summary>
        private static bool HasLiveValueForBindingPicker(SensorItem item)
        {
            if (item.Value.HasValue)
            {
                return true;
            }

            var text = item.ValueText?.Trim() ?? string.Empty;
            return !string.IsNullOrWhiteSpace(text) &&
                   !string.Equals(text, "N/A", StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(text, "--", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each character invalid in a file name becomes '-', and the result is trimmed; for
        /// example, "a/b " becomes "a-b".
        /// </summary>
        private static string MakeSafeFileName(string input)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                input = input.Replace(c, '-');
            }
            return input.Trim();
        }

        private ScrollViewer GetWidgetListScrollViewer()
        {
            return FindDescendant<ScrollViewer>(WidgetListBox);
        }

        private double GetWidgetListScrollOffset()
        {
            // Returns 0 when no ScrollViewer is found inside the list, for example before its
            // template has produced one.
            return GetWidgetListScrollViewer()?.VerticalOffset ?? 0;
        }

        /// <summary>
        /// Searches depth-first in pre-order, so a match deep under an early child wins over a
        /// later sibling. The root itself is never tested.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T match)
                {
                    return match;
                }

                var nested = FindDescendant<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike FindDescendant, this tests the starting element itself before climbing through
        /// its parents.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                {
                    return match;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }
}
