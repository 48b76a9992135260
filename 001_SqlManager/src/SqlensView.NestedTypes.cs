/*
 * Builds the query window's helper types: a scrolling stack of result grids, the state of one
 * connection and of one editor tab, object-explorer node records, and a completion-key comparer.
 * StackedResults lays each ResultView into its own star-sized grid row, puts draggable splitter
 * rows between them, and keeps the grid at least as tall as the viewport. It can also swap a view
 * in place. QueryTab holds the live editor of one tab, and TabState and Settings are plain
 * property bags that mirror that state without any WPF objects.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using Microsoft.Data.SqlClient;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    // Podział wyników samodzielnie przeciąga GridSplitter; autosizing byłby jego drugim właścicielem
    // i wyrównywał wszystko do najwyższego presenter.
    private sealed partial class StackedResults : ScrollViewer
    {
        /// <summary>
        /// Holds every section and splitter row. Its Height is set explicitly so the star rows
        /// split a known height rather than growing to fit their content.
        /// </summary>
        private readonly Grid _grid = new();
        /// <summary>
        /// Maps each shown view to its section border and caption, so Replace and SetCaption can
        /// find them without walking the grid.
        /// </summary>
        private readonly Dictionary<ResultView, (Border Section, TextBlock Caption)> _sections = new();

        public StackedResults(IReadOnlyList<ResultView> views)
        {
            _count = views.Count;
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            Content = _grid;
            // Rows alternate section and splitter. With 3 views, sections land in rows 0, 2 and 4
            // and splitters in rows 1 and 3, five rows in total.
            for (int i = 0; i < views.Count; i++)
            {
                if (i > 0)
                {
                    // The splitter row is Auto-sized, so only the section rows on either side get
                    // resized when it is dragged, as PreviousAndNext asks.
                    _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var splitter = new GridSplitter
                    {
                        Height = 7,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Center,
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                        ResizeDirection = GridResizeDirection.Rows,
                        Background = System.Windows.Media.Brushes.Transparent,
                        Cursor = Cursors.SizeNS,
                        ToolTip = "Przeciągnij, aby zmienić podział",
                    };
                    // The visible 1-pixel line plus its 3-pixel top and bottom margins adds up to
                    // 7, the same height as the transparent splitter above it. It ignores hit
                    // tests so drags reach the splitter.
                    var line = new Border { Height = 1, Margin = new Thickness(0, 3, 0, 3), IsHitTestVisible = false };
                    line.SetResourceReference(Border.BackgroundProperty, "BorderSoftBrush");
                    var splitterHost = new Grid();
                    splitterHost.Children.Add(line);
                    // The line host and the splitter share the new Auto row. The splitter is added
                    // later, so it is drawn on top and receives the mouse.
                    Grid.SetRow(splitterHost, _grid.RowDefinitions.Count - 1);
                    _grid.Children.Add(splitterHost);
                    Grid.SetRow(splitter, _grid.RowDefinitions.Count - 1);
                    _grid.Children.Add(splitter);
                }
                // Equal star rows share the grid height evenly, and MinHeight 90 keeps any single
                // section from being dragged to nothing.
                _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 90 });
                var caption = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(4, 2, 0, 2) };
                caption.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                var panel = new DockPanel();
                DockPanel.SetDock(caption, Dock.Top);
                panel.Children.Add(caption);
                panel.Children.Add(views[i]);
                var section = new Border { Child = panel };
                Grid.SetRow(section, _grid.RowDefinitions.Count - 1);
                _grid.Children.Add(section);
                _sections[views[i]] = (section, caption);
                SetCaption(views[i]);
            }
            // Starting height before the first measure: MinSection per section.
            _grid.Height = _count * MinSection;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Only a finite, positive viewport height is used. The grid fills the viewport, but it
            // never shrinks below MinSection per section, so the scrollbar appears once the
            // sections cannot fit. Under infinite or zero height the previous value stays.
            if (!double.IsInfinity(constraint.Height) && constraint.Height > 0)
                _grid.Height = Math.Max(constraint.Height, _count * MinSection);
            return base.MeasureOverride(constraint);
        }

        /// <summary>
        /// N0 prints the row count with group separators and no decimals, so 12345 rows shows as
        /// 12,345 in an English culture.
        /// </summary>
        private void SetCaption(ResultView v)
            => _sections[v].Caption.Text = $"{v.Table.TableName}  ·  {v.Table.Rows.Count:N0} wierszy";

        public void Replace(ResultView old, ResultView view)
        {
            // An unknown old view is ignored. Otherwise the new view takes the old one's place in
            // the same DockPanel, reuses its section and caption, and the caption is refreshed for
            // the new table.
            if (!_sections.Remove(old, out var entry)) return;
            var panel = (DockPanel)entry.Section.Child;
            panel.Children.Remove(old);
            panel.Children.Add(view);
            _sections[view] = entry;
            SetCaption(view);
        }
    }

    private sealed class Session
    {
        public required ConnectionProfile Profile { get; init; }
        public required SqlConnection Conn { get; init; }
        public string? Password { get; init; }
        public bool ServerMode { get; init; }
        public DbMetadata? Meta { get; set; }
        public DateTime DatabasesLoaded { get; set; }
        public string? Database { get; set; }
        public int TranCount { get; set; }
        public DateTime? TranSince { get; set; }
        public long PendingRows { get; set; }
        public bool SafeMode { get; set; }
        public string Name => Profile.Name;
        /// <summary>
        /// Computed on each read from the profile and the live connection's DataSource.
        /// </summary>
        public string Server => VersionServerOf(Profile, Conn.DataSource);
        /// <summary>
        /// Database names are keys here, so lookups ignore case.
        /// </summary>
        public Dictionary<string, DbMetadata> MetaCache { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ExpandedDbs { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Databases { get; set; } = new();
    }

    /// <summary>Węzeł serwera w eksploratorze obiektów.</summary>
    private sealed record ServerNode(Session Session);

    // Polecenie środowiska w jednym miejscu: grupa, ikona, nazwa, skrót, akcja i podpowiedź.
    private sealed record ToolCommand(string Group, string Glyph, string Header, string Gesture,
        bool Enabled, Action Action, string Tip, bool? Checked = null);

    /// <summary>Pozycje eksploratora obiektów – zarówno kategoria z jej kinderami (Programowalność → Widoki /
    /// Procedury / Funkcje), jak i typ bez dzieci = liść.</summary>
    private sealed record CategoryNode(string Label, DbObjectKind[]? Kinds, DbObjectKind? NewKind,
        CategoryNode[]? Children = null)
    {
        /// <summary>
        /// Any non-null Children array, even an empty one, makes a group. Only null makes a leaf.
        /// </summary>
        public bool IsGroup => Children != null;
        /// <summary>The database whose tree shows this category (set on the tree item's copy).</summary>
        public DatabaseNode? Owner { get; init; }
    }

    /// <summary>Kolumna tabeli/widoku w drzewku.</summary>
    private sealed record ColumnNode(DbObject Owner, string Name, string Text);

    private sealed record DatabaseNode(string Name);

    private sealed class QueryTab
    {
        public required TabItem Tab { get; init; }
        public required TextEditor Editor { get; init; }
        public required TextBlock HeaderText { get; init; }
        public string? Key { get; set; }
        public DbObject? Object { get; set; }
        public bool Dirty { get; set; }
        public string? ProfileName { get; set; }
        public string? Database { get; set; }
        public string? FilePath { get; set; }
        public bool Modified { get; set; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a tab without a Key counts as unsaved when Modified
        /// is set, or when it has no file and holds text that is not all whitespace.
        /// </summary>
        public bool Unsaved => Key == null && (Modified || FilePath == null && Editor.Text.Trim().Length > 0);
        public CompletionWindow? Completion { get; set; }
        public IDisposable? Syntax { get; set; }
        public TabItem? SelectedResult { get; set; }

        public void UpdateHeader()
        {
            // The asterisk shows either for a keyed tab marked Dirty or for an unsaved one. The
            // tooltip is the file path, the save hint for tabs without a Key, or nothing.
            HeaderText.Text = Title + (Dirty && Key != null || Unsaved ? " *" : "");
            HeaderText.ToolTip = FilePath ?? (Key == null ? "Niezapisane – Ctrl+S zapisuje do pliku .sql" : null);
        }

        public string Title { get; set; } = "";
        public List<TabItem> Results { get; } = new();
        public string Messages { get; set; } = "";
    }

    private sealed class CompletionKeyComparer : IEqualityComparer<(string, CompletionKind)>
    {
        /// <summary>
        /// Names compare ignoring case, kinds must match exactly, so ("Users", k) equals ("USERS",
        /// k) but not ("Users", another kind).
        /// </summary>
        public bool Equals((string, CompletionKind) a, (string, CompletionKind) b)
            => a.Item2 == b.Item2 && string.Equals(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The name is hashed with the same case-insensitive comparer used in Equals, so keys that
        /// are equal also hash equally.
        /// </summary>
        public int GetHashCode((string, CompletionKind) k)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Item1), k.Item2);

        public static readonly CompletionKeyComparer Instance = new();
    }

    /// <summary>
    /// Snapshot of one QueryTab without its WPF objects, plus the caret offset and editor text
    /// needed to rebuild it.
    /// </summary>
    public sealed class TabState
    {
        public string? Key { get; set; }
        public bool Dirty { get; set; }
        public string? FilePath { get; set; }
        public bool Modified { get; set; }
        public int Caret { get; set; }
        public string? Profile { get; set; }
        public string? Database { get; set; }
        public string Title { get; set; } = "";
        public string Text { get; set; } = "";
    }

    public sealed partial class Settings
    {
        public string? Server { get; set; }
        public int Auth { get; set; }
        public string? Login { get; set; }
        public string? Query { get; set; }
        public string? Profile { get; set; }
        public string? Database { get; set; }
        /// <summary>
        /// Saved tabs reuse TabState, so each one carries its text, caret, profile and database.
        /// </summary>
        public List<TabState>? Tabs { get; set; }
        public int SelectedTab { get; set; }
        public string? DocFolder { get; set; }
        public string? LastSqlFolder { get; set; }
        public string? Theme { get; set; }
        public bool SafeMode { get; set; }
        public bool Statistics { get; set; }
        public string? UpdateFolder { get; set; }
        public bool XlDatesRaw { get; set; }
        public bool ObjectNames { get; set; }
        public string? Workspace { get; set; }
    }
}
