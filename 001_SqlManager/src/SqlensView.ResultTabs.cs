/*
 * Handles the file shortcuts, builds the Ctrl+P command palette and manages the shared Wyniki
 * panel for the query tabs. The palette items come from fixed commands, the enabled toolbar
 * commands, the open tabs, the databases, the metadata objects and the query library, all read at
 * the moment the palette opens. Each query tab keeps its own result TabItems, message text and
 * selected result, but only one owner's results sit in ResultsTabs at a time, tracked by
 * _resultsOwner. SaveShownResults must therefore run before the panel is rebuilt for another
 * owner, or before all results are read for comparing. Each result TabItem carries a ResultTab in
 * its Tag, holding one or more ResultView grids, and its header is rebuilt whenever it is pinned
 * or a view is replaced. The per-session properties at the end read from the active session,
 * giving null or fallback collections while no session is active.
 */
using System.IO.Compression;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Data.SqlClient;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;

namespace SqlManager;

// Silnik SQLens jako kontrolka – te same zakładki, wykres, porównanie i wiele baz co w
// samodzielnym SQLens.
public partial class SqlensView : UserControl, IResultHost
{
    // Session-independent file/palette actions work before any server is open.
    private bool HandleFileKeys(KeyEventArgs e, ModifierKeys mods)
    {
        // Ctrl+S saves to the tab's existing target and Ctrl+Shift+S forces Save As; both need a
        // current query tab. With no tab, the key reaches the final else and returns false, just
        // like any other key.
        if (e.Key == Key.S && mods == ModifierKeys.Control && CurrentTab is { } c1)
            SaveTab(c1, saveAs: false);
        else if (e.Key == Key.S && mods == (ModifierKeys.Control | ModifierKeys.Shift) && CurrentTab is { } c2)
            SaveTab(c2, saveAs: true);
        else if (e.Key == Key.O && mods == ModifierKeys.Control)
            OpenSqlFiles();
        else return false;
        // Returning true reports that the key was handled here.
        return true;
    }

    private void OpenFileButton_Click(object sender, RoutedEventArgs e) => OpenSqlFiles();
    private void SaveFileButton_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the last query tab when CurrentTab is null, so the button still saves
        // something.
        if ((CurrentTab ?? _lastQueryTab) is { } c) SaveTab(c, saveAs: false);
    }

    // Ctrl+P – palette with connection commands and everything already loaded: real object names,
    // open tabs, the library.
    private void OpenPalette(string initial = null)
    {
        // Reuses a palette that is still loaded instead of opening a second one; the initial text
        // is ignored in that case.
        if (_palette is { IsLoaded: true })
        {
            _palette.Activate();
            return;
        }
        _palette = new CommandPaletteWindow(this, PaletteItems(), initial);
        // Clearing the field on close lets the next call build a new window with a fresh item
        // list.
        _palette.Closed += (_, _) => _palette = null;
        _palette.Show();
    }

    /// <summary>
    /// The list is built once per palette opening, so it reflects the connection, tabs, databases,
    /// metadata and library only as they were at that moment.
    /// </summary>
    private List<PaletteItem> PaletteItems()
    {
        var items = new List<PaletteItem>();
        bool connected = _conn is not null;
        items.Add(new PaletteItem("\uE710", "Nowe zapytanie", "Ctrl+N", "Polecenie", () => NewTabButton_Click(null, null), "Ctrl+N"));
        items.Add(new PaletteItem("\uE8E5", "Otwórz skrypt .sql…", "Ctrl+O", "Polecenie", OpenSqlFiles, "Ctrl+O"));
        items.Add(new PaletteItem("\uE74E", "Zapisz zakładkę", "Ctrl+S", "Polecenie", () =>
        {
            if ((CurrentTab ?? _lastQueryTab) is { } c) SaveTab(c, saveAs: false);
        }, "Ctrl+S"));
        // Execution is offered only with a connection and only while the Execute button itself is
        // enabled.
        if (connected && ExecuteButton.IsEnabled) items.Add(new PaletteItem("\uE768", "Wykonaj zapytanie", "F5", "Polecenie", () =>
            ExecuteButton_Click(null, null), "F5"));
        if (CurrentTab is { } t1) items.Add(new PaletteItem("\uE8D2", "Formatuj SQL", "Ctrl+K", "Polecenie", () =>
        {
            // If SqlFormatter throws, the catch leaves the editor text unchanged.
            try { t1.Editor.Text = SqlFormatter.Format(t1.Editor.Text); }
            catch { /* zostaje bez zmian */ }
        }, "Ctrl+K"));
        items.Add(new PaletteItem("\uE8A7", "Powiększ wyniki / przywróć edytor", "Ctrl+Shift+M", "Polecenie", ToggleMaximizeResults, "Ctrl+Shift+M"));
        if (SqlensHost.Options.PersistProfiles)
            items.Add(new PaletteItem("\uE77B", "Menedżer połączeń…", null, "Polecenie", () =>
            { ManagerButton_Click(this, new RoutedEventArgs()); }));
        if (!SqlensHost.Embedded)
            items.Add(new PaletteItem("\uE713", "Ustawienia…", null, "Polecenie", () =>
            { SettingsButton_Click(this, new RoutedEventArgs()); }));
        if (!SqlensHost.Embedded)
            items.Add(new PaletteItem("\uE946", "O programie", null, "Polecenie", () =>
            { new AboutWindow { Owner = Window.GetWindow(this) }.ShowDialog(); }));
        // The toolbar's commands: usable from the palette, not only from the toolbar.
        foreach (var tc in ToolCommands().Where(c => c.Enabled))
        {
            // Checked is three-valued: true gives the "wyłącz" variant and false the "włącz"
            // variant, while null (a plain command) uses the header with any trailing ellipsis
            // trimmed.
            string hdr = tc.Checked switch { true => $"{tc.Header}: wyłącz", false => $"{tc.Header}: włącz", _ => tc.Header.TrimEnd('…') };
            // The subtitle is prefixed with the group and " · " only when the group is non-empty;
            // otherwise it is just the tip.
            items.Add(new PaletteItem(tc.Glyph, hdr, tc.Group.Length > 0 ? tc.Group + " · " + tc.Tip : tc.Tip, "Polecenie", tc.Action, tc.Gesture, null, null, 5));
        }
        AddWorkspacePaletteItems(items);
        // open tabs (all sessions): selecting one switches the server and brings the tab up
        foreach (var item in RealTabItems())
            if (item.Tag is QueryTab q)
            {
                // A local copy, so each lambda captures its own TabItem and not the loop variable.
                TabItem target = item;
                // The subtitle joins "profile › database" (just the profile when Database is null)
                // and the file path, skipping empty parts, so no stray separators appear.
                items.Add(new PaletteItem("\uE8A5", q.Title,
                    string.Join(" · ", new[] { q.Database is not null ? q.ProfileName + " › " + q.Database : q.ProfileName, q.FilePath }.Where(x => !string.IsNullOrEmpty(x))),
                    "Zakładka", () => { _tabs.SelectedItem = target; q.Editor.Focus(); }, null, null, null, 10));
            }
        if (connected)
        {
            // Databases are listed only when the combo's source is a string sequence.
            if (DatabaseCombo.ItemsSource is IEnumerable<string> dbs)
                foreach (var name in dbs)
                {
                    string n = name;
                    // The alternate action copies the name; clipboard failures (ExternalException)
                    // are ignored so the palette keeps working.
                    items.Add(new PaletteItem("\uEE94", name, "Ustaw jako bieżącą bazę", "Baza", () => DatabaseCombo.SelectedItem = n,
                        Alternate: () => { try { Clipboard.SetText(n); } catch (System.Runtime.InteropServices.ExternalException) { } }));
                }
        }
        if (_meta is not null)
            foreach (var o in _meta.Objects)
            {
                // The KindIcons indexer needs an entry for every kind present in the metadata, or
                // it throws.
                var (glyph, _, _) = KindIcons[o.Kind];
                var doc = XlDocumentation.GetTableDoc(o);
                // The label is the kind, then an optional subtype in parentheses, then " na " and
                // the parent, then the documentation description, each part added only when
                // present.
                string label = o.KindLabel + (SubtypeLabel(o) is { } s ? " (" + s + ")" : "")
                    + (o.Parent is not null ? " na " + o.Parent : "")
                    + (doc?.Description is { Length: > 0 } d ? " · " + d : "");
                Action copy = () => { try { Clipboard.SetText(ScriptFor(o)); } catch (System.Runtime.InteropServices.ExternalException) { } };
                // Tables and views load their data; every other kind just inserts its full name
                // into the editor.
                Action a = o.Kind is DbObjectKind.Table or DbObjectKind.View
                    ? () => _ = LoadTableAsync(o)
                    : () => InsertIntoEditor(o.FullName, newLine: false);
                // The third action exists only when XlDocumentation returns a page path for the
                // object.
                Action b = XlDocumentation.PagePath(o) is null ? null : () => InsertIntoEditor(o.FullName, newLine: false);
                // The category capitalises KindLabel's first letter, so "tabela" becomes "Tabela";
                // a null or empty label gives "Obiekt".
                items.Add(new PaletteItem(glyph, o.DisplayName, label, o.KindLabel is { Length: > 0 } kl ? char.ToUpper(kl[0]) + kl[1..] : "Obiekt", a, null, copy, b));
            }
        foreach (var q in QueryLibrary.All())
        {
            LibraryQuery query = q;
            items.Add(new PaletteItem("\uE8F1", q.Name, string.Join(" · ", new[] { q.Folder, q.Description }.Where(x => !string.IsNullOrEmpty(x))),
                "Biblioteka", () => OpenLibraryQuery(query), null,
                () => { try { Clipboard.SetText(query.Sql); } catch (System.Runtime.InteropServices.ExternalException) { } }));
        }
        return items;
    }

    private void OpenLibraryQuery(LibraryQuery q, bool execute = false, bool insert = false)
    {
        string sql;
        // The dialog caption verb follows the insert flag; exceptions are shown as a warning and
        // end the call.
        try { sql = QueryLibrary.PrepareWithParameters(this, q, insert ? "Wstaw" : "Otwórz"); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Biblioteka zapytań", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // A null result stops here, before the query is marked as used or opened.
        if (sql is null) return;
        QueryLibrary.MarkUsed(q);
        if (insert) InsertIntoEditor(sql, newLine: false);
        else OpenTab(q.Name, sql, null, execute);
    }

    private void OpenMultiDb()
    {
        // Needs both a connection and a profile, because the window is given the server name and
        // the profile name.
        if (_conn is null || _profile is null) return;
        var all = (DatabaseCombo.ItemsSource as IEnumerable<string>)?.ToList() ?? [];
        var editor = CurrentTab?.Editor;
        // Uses the selected text if there is any, otherwise the whole editor; with no tab the SQL
        // is empty.
        string sql = editor is { SelectionLength: > 0 } ? editor.SelectedText : editor?.Text ?? "";
        // The window gets a function that builds a connection string for each database, so it can
        // connect to each one it runs against.
        new MultiDbWindow(this, db => ConnectionStringFor(db), _conn.DataSource, _profile.Name, CurrentEnv, all, DatabaseCombo.SelectedItem as string, sql, this).Show();
    }

    // One tab in Wyniki – a single result fills it; with several (the script contained more
    // SELECTs), they are stacked one below another in the same tab.
    private TabItem CreateResultTab(QueryTab owner, List<ResultView> views)
    {
        // One result takes its table's name; several give "Wyniki (n)", for example "Wyniki (3)".
        var data = new ResultTab
        {
            Views = views,
            Query = owner.Title,
            Name = views.Count == 1 ? views[0].Table.TableName : $"Wyniki ({views.Count})",
        };
        var tab = new TabItem
        {
            Content = views.Count == 1 ? views[0] : new StackedResults(views),
            Tag = data,
        };
        // The header reads data, so Tag must be set first, as the initializer above does.
        UpdateResultTabHeader(tab);
        tab.ContextMenu = new ContextMenu();
        // The menu is rebuilt each time it opens, so its compare list matches the results that
        // exist at that moment.
        tab.ContextMenuOpening += (_, _) => BuildResultTabMenu(tab);
        return tab;
    }

    // Swap one result inside its tab — keeps the grids stacked in order for >1 results and the
    // single-result tab shaped as before.
    private void ReplaceResultView(TabItem tab, ResultView old, ResultView view)
    {
        // Returns silently when the tab has no ResultTab or the old view is not in it.
        if (tab.Tag is not ResultTab r) return;
        int i = r.Views.IndexOf(old);
        if (i < 0) return;
        r.Views[i] = view;
        // A stacked tab swaps the grid in place to keep the order; a single-result tab shows the
        // view directly, so it becomes the new content.
        if (tab.Content is StackedResults st) st.Replace(old, view);
        else tab.Content = view;
        UpdateResultTabHeader(tab);
    }

    // Save the shared panel back into the owner and render another tab's results (and its
    // Komunikaty) into it.
    private void SaveShownResults()
    {
        // With no owner there is nothing to write back.
        if (_resultsOwner is not { } prev) return;
        prev.Results.Clear();
        // Copies every tab except MessagesTab in display order, including closes and pins made in
        // the panel since it was rendered.
        prev.Results.AddRange(ResultsTabs.Items.OfType<TabItem>().Where(t => t != MessagesTab));
        prev.Messages = MessagesBox.Text;
        prev.SelectedResult = ResultsTabs.SelectedItem as TabItem;
    }

    private void RenderResults(QueryTab q)
    {
        // Removes from the end so the indices stay valid; MessagesTab is kept.
        for (int i = ResultsTabs.Items.Count - 1; i >= 0; i--)
            if (ResultsTabs.Items[i] != MessagesTab) ResultsTabs.Items.RemoveAt(i);
        _resultsOwner = q;
        if (q is null)
        {
            MessagesBox.Text = "";
            ResultsTabs.SelectedItem = MessagesTab;
            return;
        }
        int pos = 0;
        // Inserting at an increasing position keeps the results in their saved order, ahead of
        // MessagesTab.
        foreach (var tab in q.Results) ResultsTabs.Items.Insert(pos++, tab);
        MessagesBox.Text = q.Messages;
        MessagesBox.ScrollToEnd();
        // Restores the saved selection if it is still among the items, otherwise the first result,
        // otherwise Messages.
        ResultsTabs.SelectedItem = q.SelectedResult is { } sel && ResultsTabs.Items.Contains(sel)
            ? sel : (q.Results.Count > 0 ? q.Results[0] : MessagesTab);
    }

    private void ShowResultsOf(QueryTab q)
    {
        // Skips the save and render step when q is already shown.
        if (q == _resultsOwner) return;               // already shown
        // Saving must come first: RenderResults clears the panel, so changes made since the last
        // render would be lost.
        SaveShownResults();
        RenderResults(q);
    }

    private void DropResultsOf(QueryTab q)
    {
        // If q is being shown, the panel is emptied and the owner set to null, so the next save
        // does not write the old tabs back.
        q.Results.Clear();
        if (_resultsOwner == q) RenderResults(null);
    }

    // Every result tab of every query tab, pinned or not — the source for comparing.
    private List<(TabItem Tab, ResultTab Data, ResultView View)> AllResultItems()
    {
        SaveShownResults();   // ResultsTabs is the unsaved copy of the owner's Results
        // Produces one entry per view, so a stacked tab gives several entries that share the same
        // TabItem and ResultTab.
        return AllTabs.SelectMany(q => q.Results).Where(t => t.Tag is ResultTab)
            .SelectMany(t => ((ResultTab)t.Tag).Views.Select(v => (t, (ResultTab)t.Tag, v))).ToList();
    }

    // Header = icon, name (with the time when pinned) and row count, plus pin and close buttons;
    // right-click opens the compare menu.
    private void UpdateResultTabHeader(TabItem tab)
    {
        if (tab.Tag is not ResultTab data) return;
        var accent = data.Pinned
            ? ThemeManager.Brush("AccentBrush")
            : SqlensHost.GraphiteLook && ThemeManager.IsDark ? ThemeManager.Brush("AccentTextBrush") : Hex("#2563EB");
        // A pinned tab shows its name followed by its time in HH:mm; the badge is data.Rows.
        var panel = IconHeader(data.Pinned ? "\uE718" : "\uE8A5", accent, data.Pinned ? $"{data.Name} · {data.Time:HH:mm}" : data.Name, data.Rows.ToString(), false);
        var pin = new Button
        {
            Style = (Style)FindResource("TabCloseButton"),
            Content = new TextBlock { Text = data.Pinned ? "\uE77A" : "\uE718", FontFamily = IconFont, FontSize = 10 },
            ToolTip = data.Pinned
                ? "Odepnij – wynik zniknie przy następnym wykonaniu zapytania"
                : "Przypnij – wynik zostanie po kolejnym wykonaniu (np. do porównania „przed” i „po”)",
        };
        pin.Click += (_, _) => TogglePin(tab);
        panel.Children.Add(pin);
        var close = new Button
        {
            Style = (Style)FindResource("TabCloseButton"),
            ToolTip = "Zamknij wynik",
            Margin = new Thickness(2, 0, -4, 0),
        };
        // Removes the tab from the panel only; the owner's Results list catches up at the next
        // SaveShownResults.
        close.Click += (_, _) => ResultsTabs.Items.Remove(tab);
        panel.Children.Add(close);
        // tooltip lists every result stacked in the tab
        panel.ToolTip = string.Join(Environment.NewLine, data.Views.Select(v => $"{data.LabelOf(v)} – {v.Table.Rows.Count:N0} wierszy"))
                        + Environment.NewLine + "Prawy klik – porównaj (także z wynikami innych zakładek), wykres";
        // middle click = close, on the whole header
        panel.MouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) ResultsTabs.Items.Remove(tab); };
        // Wrapped so the header shows the selected-tab underline and semibold text.
        tab.Header = SelectableHeader(panel);
    }

    private void MakeClosable(TabItem tab)
    {
        // Only works for headers that are a StackPanel; other headers are left as they are.
        if (tab.Header is not StackPanel panel) return;
        var close = new Button
        {
            Style = (Style)FindResource("TabCloseButton"),
            ToolTip = "Zamknij",
        };
        close.Click += (_, _) => ResultsTabs.Items.Remove(tab);
        panel.Children.Add(close);
        panel.MouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) ResultsTabs.Items.Remove(tab); };
        // The panel must be detached from Header before SelectableHeader makes it a Border's
        // child, because a WPF element can have only one logical parent.
        tab.Header = null;
        tab.Header = SelectableHeader(panel);
    }

    // The thin bottom border marks the selected tab (a DataTrigger on the parent TabItem's
    // IsSelected) and the selected header's text turns semibold.
    internal static Border SelectableHeader(UIElement content)
    {
        // Only the bottom edge has thickness, giving the 2-pixel underline.
        var border = new Border { Child = content, BorderThickness = new Thickness(0, 0, 0, 2), Padding = new Thickness(2, 2, 2, 3) };
        var style = new Style(typeof(Border));
        style.Setters.Add(new Setter(Border.BorderBrushProperty, Brushes.Transparent));
        // The binding walks up to the nearest TabItem and watches its IsSelected.
        var on = new System.Windows.DataTrigger
        {
            Binding = new System.Windows.Data.Binding("IsSelected")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(TabItem), 1),
            },
            Value = true,
        };
        // Using a dynamic resource lets the underline follow theme changes without rebuilding the
        // header.
        on.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrush")));
        on.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeights.SemiBold));
        style.Triggers.Add(on);
        border.Style = style;
        return border;
    }

    // Pinned results survive the next execution run — useful for comparing 'before' and 'after'.
    private void TogglePin(TabItem tab)
    {
        if (tab.Tag is not ResultTab r) return;
        r.Pinned = !r.Pinned;
        // The header is rebuilt so its icon, accent colour, time label and pin tooltip match the
        // new state.
        UpdateResultTabHeader(tab);
        SetStatus(r.Pinned ? "Przypięto " + r.Name + " – zostanie po następnym wykonaniu" : "Odpięto " + r.Name);
    }

    // Right-click a result: compare with tables of other results, chart any table.
    private void BuildResultTabMenu(TabItem tab)
    {
        // Depends on the ContextMenu that CreateResultTab assigns; without one the method does
        // nothing.
        if (tab.Tag is not ResultTab r || tab.ContextMenu is not { } menu) return;
        menu.Items.Clear();
        var pin = new MenuItem { Header = r.Pinned ? "Odepnij" : "Przypnij (zostaje po następnym wykonaniu)" };
        pin.Click += (_, _) => TogglePin(tab);
        menu.Items.Add(pin);

        // AllResultItems saves the shown panel first, so results of the current owner are up to
        // date.
        var allViews = AllResultItems();
        foreach (var view in r.Views)
        {
            var compare = new MenuItem { Header = r.Views.Count == 1 ? "Porównaj z" : "Porównaj " + view.Table.TableName + " z" };
            // Excludes only the same view, so other grids stacked in the same tab are offered too.
            foreach (var other in allViews.Where(o => o.View != view))
            {
                var item = new MenuItem { Header = new TextBlock { Text = other.Data.LabelOf(other.View) } };
                var target = other;
                // A local copy, so each menu item compares against its own target.
                item.Click += (_, _) => CompareResults((r, view), (target.Data, target.View));
                compare.Items.Add(item);
            }
            // A disabled hint appears when there is nothing to compare with.
            if (compare.Items.Count == 0)
                compare.Items.Add(new MenuItem
                {
                    Header = "Brak innych wyników – wykonaj zapytanie w innej zakładce albo przypnij ten wynik i wykonaj ponownie",
                    IsEnabled = false,
                });
            menu.Items.Add(compare);
        }

        foreach (var view in r.Views)
        {
            var chart = new MenuItem { Header = r.Views.Count == 1 ? "Wykres…" : "Wykres – " + view.Table.TableName + "…" };
            chart.Click += (_, _) => view.ShowChart();
            menu.Items.Add(chart);
        }

        // The Zamknij entry is added only for pinned results.
        if (r.Pinned)
        {
            menu.Items.Add(new Separator());
            var close = new MenuItem { Header = "Zamknij" };
            close.Click += (_, _) => ResultsTabs.Items.Remove(tab);
            menu.Items.Add(close);
        }
    }

    private void CompareResults((ResultTab Data, ResultView View) a, (ResultTab Data, ResultView View) b)
    {
        // the older result goes first
        var (first, second) = a.Data.Time <= b.Data.Time ? (a, b) : (b, a);
        new ResultCompareWindow(this, first.View.Table, first.Data.LabelOf(first.View),
            second.View.Table, second.Data.LabelOf(second.View)).Show();
    }

    // Per-session state lives on the active session; before a connection opens there is none.
    private SqlConnection _conn => _active?.Conn;
    private ConnectionProfile _profile => _active?.Profile;
    private string _password => _active?.Password;
    /// <summary>
    /// The setter is ignored while no session is active, so a value set then is not stored
    /// anywhere.
    /// </summary>
    private DbMetadata _meta { get => _active?.Meta; set { if (_active is not null) _active.Meta = value; } }
    private bool _serverMode => _active?.ServerMode == true;
    /// <summary>
    /// Falls back to NoMeta or NoDbs, so callers can read these collections without checking for
    /// null.
    /// </summary>
    private Dictionary<string, DbMetadata> _metaCache => _active?.MetaCache ?? NoMeta;
    private HashSet<string> _expandedDbs => _active?.ExpandedDbs ?? NoDbs;
    /// <summary>
    /// Matches profile names case-insensitively and returns the first match; a null name gives
    /// null.
    /// </summary>
    private Session FindSession(string profileName) =>
        profileName is null ? null : _sessions.FirstOrDefault(s => s.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase));
}
