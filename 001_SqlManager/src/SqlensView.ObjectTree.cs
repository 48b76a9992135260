/*
 * Builds and drives the database object tree: database nodes fill lazily with category and object
 * nodes from per-session metadata, and object nodes expand lazily into parameters and columns.
 * Lazy filling relies on a placeholder child, a single TreeViewItem whose Tag is null; a node is
 * filled only while that placeholder is its sole child, and RefreshDatabaseNode puts the
 * placeholder back to force a reload. Selection, double-click, Enter, F1 and the context menu all
 * dispatch on the selected item's Tag type (DbObject, ColumnNode, DatabaseNode, CategoryNode,
 * ServerNode) to editor insertion, script execution or dialogs. Module objects carry a GitHub mark
 * drawn from cached object states. States missing from the cache are fetched in the background,
 * and the marks are then reapplied on the dispatcher.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Data.SqlClient;
using Win32 = Microsoft.Win32;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    /// <summary>
    /// Fills a database node with its category nodes. If MetaCache already holds the database's
    /// metadata, the nodes are built at once. Otherwise a disabled loading item is shown while
    /// metadata loads over a connection string built for that database, and the result is cached
    /// under the database name. The category nodes are built from the current filter text and a key
    /// prefix of the form "session|database|".
    /// </summary>
    private async Task FillDatabaseItemAsync(Session s, TreeViewItem item, string name)
    {
        // Runs only while the untagged placeholder is the sole child. A second expansion during
        // loading sees the "loading" item and returns, so metadata is not fetched twice.
        if (item.Items.Count != 1 || item.Items[0] is not TreeViewItem { Tag: null }) return;
        item.Items.Clear();
        if (!s.MetaCache.TryGetValue(name, out var meta))
        {
            item.Items.Add(new TreeViewItem { Header = "Wczytywanie obiektów…", Tag = "loading", IsEnabled = false, FontWeight = FontWeights.Normal });
            try
            {
                meta = await DbMetadata.LoadAsync(s.Profile.BuildConnectionString(s.Password, name));
                s.MetaCache[name] = meta;
                // The await may outlast a session switch or a change of the database combo. The
                // loaded metadata becomes the session's current Meta only if this session is still
                // active and the combo still names the same database.
                if (s == _active && string.Equals(DatabaseCombo.SelectedItem as string, name, StringComparison.OrdinalIgnoreCase))
                {
                    s.Meta = meta;
                    ApplyErpProduct();
                }
            }
            catch (Exception ex)
            {
                // The error item has a non-null Tag, so expanding the node again does not retry
                // the load. The placeholder must first be restored, as RefreshDatabaseNode does.
                item.Items.Clear();
                item.Items.Add(new TreeViewItem { Header = "Błąd: " + ex.Message, Tag = "error", IsEnabled = false, FontWeight = FontWeights.Normal });
                return;
            }
            item.Items.Clear();
        }
        foreach (TreeViewItem cat in CategoryNodes(s, meta!, FilterBox.Text.Trim(), s.Name + "|" + name + "|"))
            item.Items.Add(cat);
    }

    /// <summary>
    /// Searches only the root items of the active session and matches the database name
    /// case-insensitively. Returns null when no session is active or no node matches.
    /// </summary>
    private TreeViewItem? FindDatabaseItem(string name) =>
        _active == null ? null : SessionRootItems(_active).FirstOrDefault(i =>
            i.Tag is DatabaseNode n && n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Headers of every session are updated even when no session is active. The node's children are
    /// then replaced by the placeholder. If the node is expanded it refills at once, reusing the
    /// MetaCache entry if one is still present; otherwise the placeholder waits for a later fill.
    /// </summary>
    private void RefreshDatabaseNode(string name)
    {
        UpdateDatabaseHeaders();
        if (_active == null) return;
        var item = FindDatabaseItem(name);
        if (item == null) return;
        // Called before the children are discarded, while the current subtree still exists.
        SaveExpandedState();
        item.Items.Clear();
        item.Items.Add(new TreeViewItem());
        if (item.IsExpanded) _ = FillDatabaseItemAsync(_active, item, name);
    }

    private void UpdateDatabaseHeaders()
    {
        foreach (var s in _sessions)
            foreach (TreeViewItem i in SessionRootItems(s))
                if (i.Tag is DatabaseNode n) i.Header = DatabaseHeader(s, n.Name);
    }

    /// <summary>
    /// Walks up through the item containers and returns the name on the nearest DatabaseNode
    /// ancestor, or the item itself if it is one. Returns null for server nodes or when there is no
    /// such ancestor.
    /// </summary>
    private static string? DatabaseOf(TreeViewItem? item)
    {
        for (var i = item; i != null; i = ItemsControl.ItemsControlFromItemContainer(i) as TreeViewItem)
            if (i.Tag is DatabaseNode n) return n.Name;
        return null;
    }

    /// <summary>
    /// Ignored while _busy. A node in another session first sets that session's Database to the
    /// node's database, when there is one, and then activates the session without awaiting it. In
    /// the active session, server mode switches the database combo to the clicked node's database,
    /// and only when it differs case-insensitively.
    /// </summary>
    private void ObjectsTree_SelectedItemChanged(object? sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_busy || e.NewValue is not TreeViewItem item) return;
        var session = SessionOf(item);
        if (session == null) return;
        var db = DatabaseOf(item);
        if (session != _active)
        {
            if (db != null) session.Database = db;
            ActivateAsync(session);
        }
        else if (session.ServerMode && db != null && !string.Equals(db, DatabaseCombo.SelectedItem as string, StringComparison.OrdinalIgnoreCase))
        {
            DatabaseCombo.SelectedItem = db;
        }
    }

    /// <summary>
    /// KindIcons must contain every DbObjectKind the tree shows, because the indexer throws for a
    /// missing kind. Triggers show their parent object as the subtitle, while other kinds show the
    /// subtype label. The tooltip is rebuilt each time it opens, so the GitHub line reflects the
    /// current cache.
    /// </summary>
    private TreeViewItem CreateObjectItem(Session s, DbObject o, GitObjectStates? gitStates)
    {
        var (icon, c1, c2) = KindIcons[o.Kind];
        var color = Themed(c1, c2);
        var sub = o.Kind == DbObjectKind.Trigger ? o.Parent : SubtypeLabel(o);
        var header = IconHeader(icon, color, o.DisplayName, sub);
        var item = new TreeViewItem { Header = header, Tag = o, FontWeight = FontWeights.Normal, ToolTip = o.KindLabel };
        if (o.IsModule && gitStates != null) ApplyGitMark(header, o, gitStates);
        item.ToolTipOpening += (_, _) => item.ToolTip = ObjectTooltip(o, GitObjectInfo(s, o));
        // Only objects with columns or parameters get the placeholder child and an expand handler;
        // other objects stay leaves.
        if (o.Columns.Count > 0 || o.Parameters.Count > 0)
        {
            item.Items.Add(new TreeViewItem());
            item.Expanded += (_, ev) =>
            {
                // Expanded bubbles up from nested items, so the OriginalSource check keeps a
                // child's expansion from triggering this handler. The placeholder check makes the
                // fill happen only once.
                if (ev.OriginalSource != item || item.Items.Count != 1 || item.Items[0] is not TreeViewItem { Tag: null }) return;
                item.Items.Clear();
                var doc = XlDocumentation.GetTableDoc(o);
                // Parameters are listed before columns. Output parameters get " OUTPUT" after
                // their type.
                foreach (var p in o.Parameters)
                    item.Items.Add(new TreeViewItem
                    {
                        Header = IconHeader("\uE8EC", Themed("#B91C1C", "#FCA5A5"), p.Name, p.Type + (p.IsOutput ? " OUTPUT" : ""), italic: true),
                        Tag = new ColumnNode(o, p.Name, p.ToString()),
                    });
                foreach (var c in o.Columns)
                {
                    // Passing false gives the short documentation text used inline; passing true
                    // gives the full text shown in the column's tooltip.
                    var hint = doc?.ColumnText(c.Name, false);
                    var subText = c.Type + (c.Nullable ? ", null" : "");
                    // Keeps the row narrow. A 60-character hint shows its first 45 characters
                    // followed by an ellipsis, while the untruncated text stays available in the
                    // tooltip.
                    if (hint != null) subText += "  · " + (hint.Length > 45 ? hint[..45] + "…" : hint);
                    var child = new TreeViewItem
                    {
                        Header = IconHeader("\uE14C", ThemeManager.Brush("IconMutedBrush"), c.Name, subText, italic: true),
                        Tag = new ColumnNode(o, c.Name, c.ToString()),
                    };
                    var full = doc?.ColumnText(c.Name, true);
                    if (full != null) child.ToolTip = new TextBlock { Text = full, MaxWidth = 600, TextWrapping = TextWrapping.Wrap };
                    item.Items.Add(child);
                }
            };
        }
        return item;
    }

    // Znacznik GitHuba przy obiektach modułu
    private static void ApplyGitMark(StackPanel header, DbObject o, GitObjectStates? states)
    {
        // Removes earlier marks so that reapplying does not stack them. The loop runs backwards so
        // that RemoveAt does not shift the indices still to be visited.
        for (var i = header.Children.Count - 1; i >= 0; i--)
            if (header.Children[i] is FrameworkElement { Tag: GitMarkTag }) header.Children.RemoveAt(i);
        var st = states?.Get(o.Schema, o.Name);
        // An object with no state ends up with no mark, because any earlier mark has already been
        // removed.
        if (st == null) return;
        var mark = new System.Windows.Shapes.Path
        {
            Data = (Geometry)Application.Current.FindResource("GitHubMark"),
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0),
            Tag = GitMarkTag,
            Opacity = st == GitObjectState.Pushed ? 1 : 0.75,
            ToolTip = "GitHub: " + GitObjectStates.Describe(st.Value),
        };
        // A resource reference instead of a fixed brush, so the fill follows theme switches.
        mark.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, st == GitObjectState.Pushed ? "SuccessBrush" : "WarnFgBrush");
        header.Children.Add(mark);
    }

    /// <summary>
    /// Builds the GitHub line for a tooltip, only for modules that have a cached state. A missing
    /// cache or state returns null rather than triggering a fetch. The last write time of the
    /// stored version file is appended when the file exists, and any failure there is swallowed so
    /// the tooltip still shows the state.
    /// </summary>
    private static string? GitObjectInfo(Session s, DbObject o)
    {
        var states = o.IsModule ? GitHubSync.CachedObjectStates(s.Server, o.Database) : null;
        if (states == null) return null;
        var state = states.Get(o.Schema, o.Name);
        if (state == null) return null;
        var info = $"GitHub ({states.Link.FullName}): {GitObjectStates.Describe(state.Value)}";
        try
        {
            var file = ObjectVersionStore.CurrentFile(s.Server, o.Database, o.Schema, o.Name);
            if (File.Exists(file)) info += Environment.NewLine + "Ostatnia zapisana wersja: " + File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm");
        }
        catch
        {
        }
        return info;
    }

    private void EnsureGitObjectStates(string server, string database)
    {
        // The continuation runs whether the fetch succeeds or fails. It runs on the thread pool
        // and posts ApplyGitMarksToTree back to the UI dispatcher.
        _ = GitHubSync.ObjectStatesAsync(server, database).ContinueWith(_ =>
            Dispatcher.BeginInvoke(ApplyGitMarksToTree), TaskScheduler.Default);
    }

    /// <summary>
    /// Debounces reapplying the marks. The timer is created once, and every call restarts the 700
    /// ms interval. For example, calls at 0, 300 and 600 ms produce a single apply at about 1300
    /// ms, and the tick stops the timer so the apply does not repeat.
    /// </summary>
    private void RefreshGitObjectMarks()
    {
        if (_gitMarksTimer == null)
        {
            _gitMarksTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _gitMarksTimer.Tick += (_, _) => { _gitMarksTimer!.Stop(); ApplyGitMarksToTree(); };
        }
        _gitMarksTimer.Stop();
        _gitMarksTimer.Start();
    }

    /// <summary>
    /// Walks the whole tree and reapplies marks to module nodes whose states are cached. Each
    /// uncached server and database pair is collected once into a case-insensitive set, so each
    /// pair is fetched once per walk. Each completed fetch calls this method again.
    /// </summary>
    private void ApplyGitMarksToTree()
    {
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Walk(ItemCollection items, TreeViewItem? owner)
        {
            foreach (var o in items.OfType<TreeViewItem>())
            {
                // Only modules sitting inside a database node are marked, as the owner is the
                // nearest database ancestor.
                if (o.Tag is DbObject db && db.IsModule && owner?.Tag is DatabaseNode dn)
                {
                    // States are looked up under VersionServer, not under the server of the
                    // session that owns the node.
                    var states = GitHubSync.CachedObjectStates(VersionServer, db.Database);
                    if (states == null) missing.Add(VersionServer + "|" + db.Database);
                    else if (o.Header is StackPanel header) ApplyGitMark(header, db, states);
                }

                // The owner changes only when the walk descends into a database node; deeper
                // levels inherit it.
                Walk(o.Items, o.Tag is DatabaseNode ? o : owner);
            }
        }

        Walk(ObjectsTree.Items, null);
        foreach (var key in missing)
        {
            // The key is split at the first '|', so a server name containing '|' would split in
            // the wrong place; a '|' inside the database name stays in the database part.
            var i = key.IndexOf('|');
            EnsureGitObjectStates(key[..i], key[(i + 1)..]);
        }
    }

    /// <summary>
    /// Builds the text in a fixed order: name and kind, optional subtype and parent, then
    /// parameters, GitHub line and documentation. LongDescription is added only when it differs
    /// from Description, so the same text never appears twice. The F1 hint appears only when a
    /// documentation page exists.
    /// </summary>
    private static object ObjectTooltip(DbObject o, string? gitInfo = null)
    {
        var text = $"{o.DisplayName} – {o.KindLabel}" + (SubtypeLabel(o) is { } ss ? $" ({ss})" : "");
        if (o.Parent != null) text += $" na {o.Parent}";
        if (o.Parameters.Count > 0) text += Environment.NewLine + "Parametry: " + string.Join(", ", o.Parameters);
        if (gitInfo != null) text += Environment.NewLine + gitInfo;
        var doc = XlDocumentation.GetTableDoc(o);
        if (doc != null)
        {
            if (doc.Description.Length > 0) text += Environment.NewLine + Environment.NewLine + doc.Description;
            if (doc.LongDescription.Length > 0 && doc.LongDescription != doc.Description) text += Environment.NewLine + doc.LongDescription;
        }
        if (XlDocumentation.PagePath(o) != null)
            text += Environment.NewLine + Environment.NewLine + $"F1 – dokumentacja {XlDocumentation.ShortName}";
        return new TextBlock { Text = text, MaxWidth = 600, TextWrapping = TextWrapping.Wrap };
    }

    // Prawy klik zaznacza element pod kursorem, żeby menu kontekstowe działało na właściwym obiekcie
    private void ObjectsTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The hit element is usually a text or border inside the header, so the code climbs the
        // visual tree until it reaches the containing TreeViewItem.
        DependencyObject? hit = e.OriginalSource as DependencyObject;
        while (hit != null && hit is not TreeViewItem) hit = VisualTreeHelper.GetParent(hit);
        if (hit is TreeViewItem item)
        {
            item.IsSelected = true;
            item.Focus();
        }
    }

    /// <summary>
    /// Null when nothing is selected or the selected item carries no Tag.
    /// </summary>
    private object? SelectedTreeTag => (ObjectsTree.SelectedItem as TreeViewItem)?.Tag;

    /// <summary>
    /// Acts only when the item under the cursor is the selected one. The event is marked handled
    /// only when an action actually ran, so double-clicks that run nothing keep their default
    /// behaviour, such as expanding the node.
    /// </summary>
    private void ObjectsTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? hit = e.OriginalSource as DependencyObject;
        while (hit != null && hit is not TreeViewItem) hit = VisualTreeHelper.GetParent(hit);
        if (hit is not TreeViewItem item || !item.IsSelected) return;
        if (DefaultTreeAction()) e.Handled = true;
    }

    /// <summary>
    /// Enter runs the default action. F1 opens documentation for an object or for a column, and the
    /// key is marked handled only when something ran.
    /// </summary>
    private void ObjectsTree_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DefaultTreeAction()) { e.Handled = true; return; }
        if (e.Key == Key.F1 && SelectedTreeTag is DbObject f) { ShowXlDoc(f); e.Handled = true; return; }
        if (e.Key == Key.F1 && SelectedTreeTag is ColumnNode cf) { ShowXlColumnDoc(cf.Owner, cf.Name); e.Handled = true; }
    }

    /// <summary>
    /// A null or unmatched tag falls through to default and returns false, because type patterns
    /// never match null. Tables and views insert a 100-row SELECT with the second argument set to
    /// true. Other objects open for ALTER, and columns insert their quoted name.
    /// </summary>
    private bool DefaultTreeAction()
    {
        switch (SelectedTreeTag!)
        {
            case DbObject o when o.Kind is DbObjectKind.Table or DbObjectKind.View:
                InsertIntoEditor(DbScripter.SelectScript(o, 100), true);
                return true;
            case DbObject o:
                _ = ModifyObjectAsync(o, true);
                return true;
            case ColumnNode col:
                InsertIntoEditor(DbObject.QuoteIfNeeded(col.Name), false);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// The menu is rebuilt from the selected tag every time it opens. Entries shared by all nodes,
    /// such as refresh and the current database's GitHub actions, are appended after the
    /// tag-specific ones.
    /// </summary>
    private void ObjectsMenu_Opened(object sender, RoutedEventArgs e)
    {
        var m = ObjectsMenu;
        m.Items.Clear();

        switch (SelectedTreeTag)
        {
            case DbObject o:
                if (XlDocumentation.PagePath(o) != null)
                {
                    Add($"Dokumentacja {XlDocumentation.ShortName} – {o.Name}", () => ShowXlDoc(o), "F1", o.Kind == DbObjectKind.Table);
                    m.Items.Add(new Separator());
                }
                switch (o.Kind)
                {
                    case DbObjectKind.Table:
                    case DbObjectKind.View:
                        // SELECT is shown in bold only when the table has no documentation entry,
                        // because otherwise the documentation item is the bold one.
                        Add("SELECT TOP 1000 – wykonaj", () => { _ = ExecuteAsync(DbScripter.SelectScript(o, 1000)); }, strong: XlDocumentation.PagePath(o) == null);
                        Add("Wstaw SELECT do edytora", () => InsertIntoEditor(DbScripter.SelectScript(o, 100), true), "2× klik");
                        if (o.Kind == DbObjectKind.View)
                        {
                            m.Items.Add(new Separator());
                            Add("Modyfikuj widok (ALTER)", () => _ = ModifyObjectAsync(o));
                        }
                        m.Items.Add(new Separator());
                        Add("Skrypt INSERT", () => InsertIntoEditor(DbScripter.InsertScript(o).TrimEnd()));
                        Add("Skrypt UPDATE", () => InsertIntoEditor(DbScripter.UpdateScript(o)));
                        if (o.Kind == DbObjectKind.Table)
                        {
                            Add("Skrypt CREATE TABLE", () => _ = InsertCreateTableScriptAsync(o));
                            // Uses the object's own database when it has one, and otherwise the
                            // database of the currently loaded metadata.
                            var tableDb = o.Database.Length > 0 ? o.Database : _meta?.Database;
                            if (tableDb != null && _conn != null && GitHubSync.IsLinked(VersionServer, tableDb))
                                Add("Eksportuj strukturę tabeli do GitHub", () => _ = ExportTableStructureAsync(tableDb, o.ObjectId));
                        }
                        else
                        {
                            Add("Skrypt CREATE", () => _ = ModifyObjectAsync(o, alter: false));
                        }
                        Add("Skrypt DROP", () => InsertIntoEditor(DbScripter.DropScript(o)));
                        m.Items.Add(new Separator());
                        if (o.Kind == DbObjectKind.Table)
                        {
                            if (XlDocumentation.IsXlObject(o) && XlDocumentation.HasTable(o.Name))
                                Add($"Diagram relacji {XlDocumentation.ShortName}…", () => ShowXlRelationsDiagram(o.Name));
                            Add("Porównaj dane z inną bazą…", () => StartCompare(o.Name));
                        }
                        Add("Liczba wierszy", () => _ = ShowRowCountsAsync(o));
                        // Single quotes are doubled for the N'...' literal, so a name like a'b
                        // becomes a''b.
                        Add("Właściwości (sp_help)", () => { _ = ExecuteAsync("EXEC sp_help N'" + o.FullName.Replace("'", "''") + "';"); });
                        break;
                    case DbObjectKind.Procedure:
                        Add("Modyfikuj (ALTER)", () => _ = ModifyObjectAsync(o), "2× klik", true);
                        Add("Wykonaj z formularzem parametrów…", () => _ = ExecuteProcedureAsync(o));
                        Add("Wykonaj… (skrypt EXEC)", () => InsertIntoEditor(DbScripter.ExecScript(o)));
                        m.Items.Add(new Separator());
                        Add("Skrypt CREATE", () => _ = ModifyObjectAsync(o, alter: false));
                        Add("Skrypt DROP", () => InsertIntoEditor(DbScripter.DropScript(o)));
                        break;
                    case DbObjectKind.ScalarFunction:
                    case DbObjectKind.TableFunction:
                        Add("Modyfikuj (ALTER)", () => _ = ModifyObjectAsync(o), "2× klik", true);
                        Add("Wywołaj… (skrypt SELECT)", () => InsertIntoEditor(DbScripter.ExecScript(o)));
                        m.Items.Add(new Separator());
                        Add("Skrypt CREATE", () => _ = ModifyObjectAsync(o, alter: false));
                        Add("Skrypt DROP", () => InsertIntoEditor(DbScripter.DropScript(o)));
                        break;
                    case DbObjectKind.Trigger:
                        Add("Modyfikuj (ALTER)", () => _ = ModifyObjectAsync(o), "2× klik", true);
                        Add("Skrypt CREATE", () => _ = ModifyObjectAsync(o, alter: false));
                        Add("Skrypt DROP", () => InsertIntoEditor(DbScripter.DropScript(o)));
                        if (o.Parent != null)
                        {
                            m.Items.Add(new Separator());
                            Add("Wyłącz wyzwalacz", () => _ = SetTriggerEnabledAsync(o, false));
                            Add("Włącz wyzwalacz", () => _ = SetTriggerEnabledAsync(o, true));
                        }
                        break;
                }
                if (o.IsModule && SqlensHost.ObjectVersionsAllowed)
                {
                    m.Items.Add(new Separator());
                    Add("Historia wersji…", () => _ = ShowObjectVersionsAsync(o));
                }
                m.Items.Add(new Separator());
                Add("Zależności", () => InsertIntoEditor(DependenciesScript(o)));
                m.Items.Add(new Separator());
                Add("Kopiuj nazwę", () => { try { Clipboard.SetText(o.FullName); } catch (System.Runtime.InteropServices.ExternalException) { } });
                Add("Wstaw nazwę do edytora", () => InsertIntoEditor(DbObject.QuoteIfNeeded(o.Name), false));
                m.Items.Add(new Separator());
                Add($"Nowy obiekt: {o.KindLabel}…", () => _ = DesignObjectAsync(o.Kind, o.Database));
                break;

            case ColumnNode col:
                Add("Wstaw nazwę do edytora", () => InsertIntoEditor(DbObject.QuoteIfNeeded(col.Name), false), "2× klik");
                Add("Kopiuj nazwę", () => { try { Clipboard.SetText(col.Name); } catch (System.Runtime.InteropServices.ExternalException) { } });
                if (XlDocumentation.PagePath(col.Owner) != null)
                {
                    m.Items.Add(new Separator());
                    Add($"Dokumentacja {XlDocumentation.ShortName} – {col.Owner.Name}.{col.Name}", () => ShowXlColumnDoc(col.Owner, col.Name), "F1");
                }
                break;

            case DatabaseNode db:
                Add("Ustaw jako bieżącą", () => DatabaseCombo.SelectedItem = db.Name, strong: true);
                Add("Nowe zapytanie w tej bazie", () => NewTab(null, db.Name));
                m.Items.Add(new Separator());
                // Clears the cached current metadata and switches the open connection to this
                // database before reloading. This assumes _conn is open.
                Add("Odśwież obiekty bazy", () => { _meta = null; _conn!.ChangeDatabase(db.Name); _ = OnDatabaseChangedAsync(); });
                Add("Kopiuj nazwę", () => { try { Clipboard.SetText(db.Name); } catch (System.Runtime.InteropServices.ExternalException) { } });
                m.Items.Add(new Separator());
                if (SqlensHost.GitHubAllowed)
                    Add(GitHubMenuHeader(db.Name), () => _ = SyncDatabaseAsync(db.Name));
                if (_conn != null && GitHubSync.IsLinked(VersionServer, db.Name))
                {
                    Add("GitHub: statystyki repozytorium…", () => _ = ShowDatabaseGitStatsAsync(db.Name));
                    Add("GitHub: eksportuj strukturę tabel…", () => _ = ExportTableStructureAsync(db.Name, null));
                }
                break;

            case CategoryNode cat when cat.NewKind != null:
                Add($"Nowy: {cat.Label.ToLowerInvariant()}…", () => _ = DesignObjectAsync(cat.NewKind.Value, cat.Owner.Name));
                break;

            case ServerNode node:
                if (node.Session != _active) Add("Ustaw jako aktywne", () => _ = ActivateAsync(node.Session), strong: true);
                Add("Pulpit zdrowia serwera", () => ShowServerHealth());
                Add("Historia zakleszczeń…", () => ShowDeadlockHistory());
                Add("Zadania SQL Server Agent…", () => _ = ShowAgentJobsAsync());
                Add("Nowe zapytanie na tym serwerze", () => { ActivateAsync(node.Session); NewTab(null); });
                Add("Odśwież bazy i obiekty", () => _ = LoadServerTreeAsync());
                m.Items.Add(new Separator());
                Add("Rozłącz " + node.Session.Name, () => DisconnectSession(node.Session));
                break;
        }
        m.Items.Add(new Separator());
        // Reloads the server tree when a session is active, and connects otherwise.
        Add("Odśwież", () => _ = _active != null ? LoadServerTreeAsync() : ConnectAsync());
        // Outside server mode, the GitHub actions refer to the database chosen in the combo rather
        // than to a tree node.
        if (!_serverMode && _conn != null)
        {
            var curDb = DatabaseCombo.SelectedItem as string;
            if (curDb != null)
            {
                if (SqlensHost.GitHubAllowed)
                    Add(GitHubMenuHeader(curDb), () => _ = SyncDatabaseAsync(curDb));
                if (GitHubSync.IsLinked(VersionServer, curDb))
                {
                    Add("GitHub: statystyki repozytorium…", () => _ = ShowDatabaseGitStatsAsync(curDb));
                    Add("GitHub: eksportuj strukturę tabel…", () => _ = ExportTableStructureAsync(curDb, null));
                }
            }
        }

        // Bez bazy nie ma czego szukać – poza odświeżaniem wszystko jest niedostępne
        if (_meta == null && SelectedTreeTag is not DatabaseNode)
            foreach (var it in m.Items.OfType<MenuItem>()) it.IsEnabled = it.Header as string == "Odśwież" && _conn != null;

        // Appends a menu item. A shortcut only sets the gesture text shown beside the item, and
        // both branches attach the same click handler; strong makes the item bold.
        void Add(string header, Action action, string? shortcut = null, bool strong = false)
        {
            var item = new MenuItem { Header = header };
            if (strong) item.FontWeight = FontWeights.Bold;
            if (shortcut != null)
            {
                item.InputGestureText = shortcut;
                item.Click += (_, _) => action();
            }
            else item.Click += (_, _) => action();
            m.Items.Add(item);
        }
    }

    /// <summary>
    /// Splits at the first dot and quotes each side separately, so "dbo.Orders" becomes
    /// Quote("dbo") + "." + Quote("Orders"). A name without a dot is quoted as a whole.
    /// </summary>
    private static string QuoteParent(string parent)
    {
        var dot = parent.IndexOf('.');
        return dot < 0 ? DbObject.Quote(parent) : DbObject.Quote(parent[..dot]) + "." + DbObject.Quote(parent[(dot + 1)..]);
    }

    /// <summary>
    /// Builds a two-direction dependency query from sys.sql_expression_dependencies: objects this
    /// one references and objects that reference it. The object name is embedded with quotes
    /// doubled. The LEFT JOIN keeps references whose referenced_id is null, and ISNULL covers
    /// references written without a schema. UNION removes duplicate rows before they are sorted by
    /// direction and name.
    /// </summary>
    private static string DependenciesScript(DbObject o)
    {
        var obj = o.FullName.Replace("'", "''");
        return $@"-- Obiekty, których używa {o.DisplayName}, oraz obiekty, które używają {o.DisplayName}
SELECT N'używa' AS Kierunek,
       ISNULL(d.referenced_schema_name, N'') + N'.' + d.referenced_entity_name AS Obiekt,
       ro.type_desc AS Typ
FROM sys.sql_expression_dependencies d
LEFT JOIN sys.objects ro ON ro.object_id = d.referenced_id
WHERE d.referencing_id = OBJECT_ID(N'{obj}')
UNION
SELECT N'jest używany przez',
       OBJECT_SCHEMA_NAME(d.referencing_id) + N'.' + OBJECT_NAME(d.referencing_id),
       o.type_desc
FROM sys.sql_expression_dependencies d
JOIN sys.objects o ON o.object_id = d.referencing_id
WHERE d.referenced_id = OBJECT_ID(N'{obj}')
ORDER BY Kierunek, Obiekt;";
    }
}
