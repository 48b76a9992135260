/*
 * Handles zoom for the query editor and the results area, plus maximizing the results pane.
 * Ctrl+wheel over an editor, Ctrl+plus/minus/0 and the zoom-bar buttons all funnel into
 * ZoomResults or ZoomEditor. These clamp the new value, store it in _settings, set _stateChanged,
 * apply it, then refresh the zoom-bar text and status line. ToggleMaximizeResults collapses or
 * restores the editor's grid rows and keeps the editor height between calls. The file also holds
 * tutorial dismissal and the ResultTab and StackedResults types used for result display.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SqlManager;

public partial class SqlensView : UserControl
{
    // ----------------------- zoom: wyniki, edytor, całość ----------------------------------

    /// <summary>Ctrl+wheel nad edytorem zmienia czcionkę edytora (wszystkich zakładek).</summary>
    private void AttachEditorZoom(QueryTab tab) => tab.Editor.PreviewMouseWheel += (_, e) =>
    {
        // Only plain Ctrl counts, so Ctrl+Shift+wheel falls through. Each wheel event is one step
        // whatever its Delta magnitude.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        ZoomEditor(e.Delta > 0 ? 1 : -1);
        // Marking it handled stops the editor from also scrolling.
        e.Handled = true;
    };

    /// <summary>Ctrl+Plus/Minus/0 – zoom wyników albo edytora zależnie od tego, gdzie jest fokus.</summary>
    private bool HandleZoomKeys(KeyEventArgs e, ModifierKeys mods)
    {
        // Checked before the Ctrl-only filter below, since this shortcut needs both modifiers.
        if (mods == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.M)   // Ctrl+Shift+M
        {
            ToggleMaximizeResults();
            return true;
        }
        if (mods != ModifierKeys.Control) return false;
        // int.MinValue marks a key that isn't a zoom key, 0 means reset to default, and ±1 steps.
        int dir = e.Key is Key.OemPlus or Key.Add ? 1 : e.Key is Key.OemMinus or Key.Subtract ? -1
            : e.Key is Key.D0 or Key.NumPad0 ? 0 : int.MinValue;
        if (dir == int.MinValue) return false;
        // Keyboard focus picks the target; with focus elsewhere the key is reported as unhandled
        // so other handlers can take it.
        if (ResultsPanel.IsKeyboardFocusWithin) ZoomResults(dir);
        else if (CurrentTab is { } t && t.Editor.IsKeyboardFocusWithin) ZoomEditor(dir);
        else return false;
        return true;
    }

    private void ZoomResults(int dir)
    {
        // Rounding to two decimals keeps repeated steps from drifting. Reset goes straight to 1.0
        // (100%), and the upper cap is 3.0.
        double v = dir == 0 ? 1.0 : Math.Round(_settings.ResultsZoom + dir * ZoomStep, 2);
        v = Math.Clamp(v, ZoomMin, 3.0);
        // If clamping left the value unchanged, for example plus at 3.0, nothing is marked dirty
        // and no status is shown.
        if (Math.Abs(v - _settings.ResultsZoom) < 0.001) return;
        _settings.ResultsZoom = v;
        _stateChanged = true;
        ApplyResultsZoom();
        UpdateZoomBar();
        SetStatus($"Powiększenie wyników: {v:P0}");
    }

    /// <summary>Scale wyników przez LayoutTransform – skaluje tylko TabControl z wynikami.</summary>
    private void ApplyResultsZoom()
    {
        // Clamped again here because the stored value may not have passed through ZoomResults. A
        // value of about 1 uses the identity transform instead of a unit scale.
        double z = Math.Clamp(_settings.ResultsZoom, ZoomMin, 3.0);
        ResultsTabs.LayoutTransform = Math.Abs(z - 1) < 0.001
            ? Transform.Identity : new ScaleTransform(z, z);
    }

    private void ZoomEditor(int dir)
    {
        double v = dir == 0 ? EditorFontDefault
            : Math.Round(_settings.EditorFontSize + dir * (_settings.EditorFontSize >= 20 ? 2 : 1), 1);
        v = Math.Clamp(v, 8.0, EditorFontMax);
        if (Math.Abs(v - _settings.EditorFontSize) < 0.01) return;
        _settings.EditorFontSize = v;
        _stateChanged = true;
        ApplyEditorFont();
        UpdateZoomBar();
        SetStatus($"Czcionka edytora: {v:0.#} pt ({v / EditorFontDefault:P0})");
    }

    private void ApplyEditorFont()
    {
        // One shared size is pushed to every tab, not only the current one.
        foreach (var t in AllTabs) t.Editor.FontSize = _settings.EditorFontSize;
    }

    /// <summary>Zoom wszystkich elementów okna przez LayoutTransform na RootPanel (0.8–2.0).</summary>
    private void ApplyUiZoom(double zoom)
    {
        // Accepted range is 0.8 to 2.0; values outside are clamped rather than rejected.
        zoom = Math.Clamp(zoom, 0.8, 2.0);
        RootPanel.LayoutTransform = Math.Abs(zoom - 1) < 0.001
            ? Transform.Identity
            : new ScaleTransform(zoom, zoom);
    }

    private void UpdateZoomBar()
    {
        ResultsZoomText.Text = $"{_settings.ResultsZoom:P0}";
        // The editor figure is shown relative to EditorFontDefault, so the default size reads
        // 100%.
        EditorZoomText.Text = $"{_settings.EditorFontSize / EditorFontDefault:P0}";
        ResultsZoomText.ToolTip = "Powiększenie wyników – klik: 100%. Ctrl+kółko nad wynikami, Ctrl+plus / Ctrl+minus";
        EditorZoomText.ToolTip = $"Czcionka edytora {_settings.EditorFontSize:0.#} pt – klik: 100%. Ctrl+kółko w edytorze, Ctrl+plus / Ctrl+minus";
    }

    private void ResultsZoomMinus_Click(object sender, RoutedEventArgs e) => ZoomResults(-1);
    private void ResultsZoomPlus_Click(object sender, RoutedEventArgs e) => ZoomResults(1);
    private void ResultsZoomReset_Click(object sender, MouseButtonEventArgs e) => ZoomResults(0);
    private void EditorZoomMinus_Click(object sender, RoutedEventArgs e) => ZoomEditor(-1);
    private void EditorZoomPlus_Click(object sender, RoutedEventArgs e) => ZoomEditor(1);
    private void EditorZoomReset_Click(object sender, MouseButtonEventArgs e) => ZoomEditor(0);

    private void MaximizeResults_Click(object sender, RoutedEventArgs e) => ToggleMaximizeResults();

    private void ToggleMaximizeResults()
    {
        if (ResultsPanel.Visibility != Visibility.Visible) return;   // ekran Dziękujemy - nie ma czego powiększać
        var rows = WorkGrid.RowDefinitions;
        _resultsMaximized = !_resultsMaximized;
        if (_resultsMaximized)
        {
            // The height is saved only on maximize, so restoring returns to the user's splitter
            // position. MinHeight is cleared first, otherwise row 0 could not reach zero height.
            _editorHeight = rows[0].Height;
            rows[0].MinHeight = 0;
            rows[0].Height = new GridLength(0);
            rows[1].Height = new GridLength(0);
            ResultsSplitter.Visibility = EditorCard.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Restores the 120 minimum and the 8-pixel splitter row that maximizing removed.
            rows[0].MinHeight = 120;
            rows[0].Height = _editorHeight;
            rows[1].Height = new GridLength(8);
            ResultsSplitter.Visibility = EditorCard.Visibility = Visibility.Visible;
            CurrentTab?.Editor.Focus();
        }
        // The icon and tooltip follow the new state, so the button always offers the opposite
        // action.
        MaximizeIcon.Text = _resultsMaximized ? "\uE73F" : "\uE740";
        MaximizeResultsButton.ToolTip = _resultsMaximized
            ? "Przywróć edytor (Ctrl+Shift+M)"
            : "Powiększ wyniki na całe okno – ukrywa edytor (Ctrl+Shift+M, dwuklik na pasku między edytorem a wynikami)";
    }

    /// <summary>Zamyka tutorial i zapisuje, czy pokazywać go przy kolejnym uruchomieniu.</summary>
    private void DismissTutorial(bool dontShow)
    {
        _tutorial = null;
        // The checkbox meaning is inverted: dontShow true stores ShowTutorial false.
        _settings.ShowTutorial = !dontShow;
        _stateChanged = true;
        CurrentTab?.Editor.Focus();
    }

    /// <summary>Zakładka wyników: strony jednego wykonania, nazwa, przypięcie i czas.</summary>
    private sealed class ResultTab
    {
        public required List<ResultView> Views { get; init; }
        public required string Name { get; set; }
        /// <summary>
        /// Recomputed on each read by summing row counts over all pages.
        /// </summary>
        public int Rows => Views.Sum(v => v.Table.Rows.Count);
        public bool Pinned { get; set; }
        public string? Query { get; init; }

        /// <summary>
        /// The query prefix and " › " appear only when Query is set, and the pinned marker only
        /// when Pinned is true.
        /// </summary>
        public string LabelOf(ResultView v) =>
            $"{(Query != null ? Query + " › " : "")}{v.Table.TableName} · {Time:HH:mm:ss}{(Pinned ? " (przypięty)" : "")}";

        /// <summary>
        /// Captured once when the tab object is created, so the label time doesn't change
        /// afterwards.
        /// </summary>
        public DateTime Time { get; } = DateTime.Now;
    }

    /// <summary>Wszystkie strony wyników jedna pod drugą w jednym przewijanym widoku.</summary>
    private sealed partial class StackedResults : ScrollViewer
    {
        private const double MinSection = 170;
        private readonly int _count;
    }
}
