/*
 * Manages the database picker and the object tree of the SQL view. LoadDatabasesAsync fills a
 * session with the databases it can open and picks a starting one. Combo selection changes are
 * debounced or applied on dropdown close through ChangeDatabaseAsync, which switches the
 * connection, stores the choice per server in settings and loads metadata. Metadata is cached per
 * session by database name, and _metaVersion discards loads overtaken by a newer one. BuildTree
 * rebuilds the tree for every session; category and database nodes build their children only on
 * first expand, and _loadingDatabases marks code-driven combo changes so the selection handlers
 * ignore them.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Search;
using TextEditor = ICSharpCode.AvalonEdit.TextEditor;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    /// <summary>
    /// The preferred name is the profile's database, else the last one stored in settings under the
    /// session name, matched case-insensitively against the list; with no match the connection's
    /// current database is used. Example: empty profile database, LastDatabases["Prod"] = "sales",
    /// list contains "Sales" gives Database = "Sales".
    /// </summary>
    private async Task LoadDatabasesAsync(Session session)
    {
        var dbs = await QueryDatabasesAsync(session);
        var preferred = session.Profile.Database;
        // With no stored entry TryGetValue leaves preferred null, no list item equals null, so the
        // fallback to Conn.Database applies.
        if (string.IsNullOrEmpty(preferred)) _settings.LastDatabases.TryGetValue(session.Name, out preferred);
        session.Databases = dbs;
        session.Database = dbs.FirstOrDefault(d => d.Equals(preferred, StringComparison.OrdinalIgnoreCase))
                           ?? session.Conn.Database;
        // In server mode the chosen database is recorded as expanded so its tree node opens when
        // the tree is built.
        if (session.ServerMode && session.Database != null) session.ExpandedDbs.Add(session.Database);
    }

    private static async Task<List<string>> QueryDatabasesAsync(Session session)
    {
        var dbs = new List<string>();
        // Only databases the login can access (HAS_DBACCESS = 1) and that are online (state 0) are
        // listed, sorted by name.
        var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE HAS_DBACCESS(name) = 1 AND state = 0 ORDER BY name",
            session.Conn);
        await using (cmd)
        {
            var r = await cmd.ExecuteReaderAsync();
            await using (r) while (await r.ReadAsync()) dbs.Add(r.GetString(0));
        }
        // RefreshDatabasesAsync compares against this time to skip re-querying within 5 seconds.
        session.DatabasesLoaded = DateTime.Now;
        return dbs;
    }

    /// <summary>Nazwa dokładnie wg listy (zgodna wielkość liter), w przeciwnym razie sama nazwa.</summary>
    private string MatchDatabase(string? name) =>
        name == null ? null! : DatabaseCombo.ItemsSource is IEnumerable<string> list
            ? list.FirstOrDefault(d => d.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name
            : name;

    /// <summary>
    /// The flag makes DatabaseCombo_SelectionChanged and ApplySelectedDatabaseAsync ignore this
    /// assignment; finally clears it even if the assignment throws.
    /// </summary>
    private void SelectDatabaseQuietly(string? name)
    {
        _loadingDatabases = true;
        try { DatabaseCombo.SelectedItem = MatchDatabase(name); }
        finally { _loadingDatabases = false; }
    }

    private void DatabaseCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores code-driven changes, a missing connection and a cleared selection.
        if (_loadingDatabases || _conn == null || DatabaseCombo.SelectedItem == null) return;
        // While the dropdown is open, the selection is applied when it closes.
        if (DatabaseCombo.IsDropDownOpen) return;
        // Rapid selection changes coalesce.
        if (_dbChangeTimer == null)
        {
            // The timer is created once and reused; every change restarts the 250 ms window, so
            // arrowing through three names within 250 ms switches only to the third.
            _dbChangeTimer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(250) };
            _dbChangeTimer.Tick += async (_, _) =>
            {
                // Stopped before awaiting so one burst of changes yields a single tick.
                _dbChangeTimer.Stop();
                await ApplySelectedDatabaseAsync();
            };
        }
        _dbChangeTimer.Stop();
        _dbChangeTimer.Start();
    }

    private async void DatabaseCombo_DropDownOpened(object sender, EventArgs e)
    {
        // Remembered for Esc in DatabaseCombo_PreviewKeyDown; the list is then refreshed so the
        // dropdown shows current databases.
        _dbBeforeDropDown = DatabaseCombo.SelectedItem as string;
        await RefreshDatabasesAsync();
    }

    private async void DatabaseCombo_DropDownClosed(object sender, EventArgs e)
    {
        // A pending debounced apply is cancelled because the selection is applied directly here;
        // ApplySelectedDatabaseAsync returns early if that name is already in effect.
        _dbChangeTimer?.Stop();
        _dbBeforeDropDown = null;
        await ApplySelectedDatabaseAsync();
    }

    private void DatabaseCombo_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Esc cannot revert IsEditable text after the dropdown closes. Capture the
        // selected value while the dropdown is open and restore it before close.
        if (e.Key == System.Windows.Input.Key.Escape && DatabaseCombo.IsDropDownOpen &&
            _dbBeforeDropDown != null)
            SelectDatabaseQuietly(_dbBeforeDropDown);
    }

    /// <summary>
    /// Re-queries the active session's databases; skipped when there is no session, the connection
    /// is not open, the view is busy, or the list is under 5 seconds old.
    /// </summary>
    private async Task RefreshDatabasesAsync()
    {
        var s = _active;
        if (s == null || s.Conn.State != ConnectionState.Open || _busy) return;
        if ((DateTime.Now - s.DatabasesLoaded).TotalSeconds < 5) return;
        List<string> dbs;
        try { dbs = await QueryDatabasesAsync(s); }
        catch { return; }   // silent: retried on reopen
        // If another session became active during the query, or the list is unchanged (same order,
        // case-insensitive), nothing is replaced.
        if (s != _active || dbs.SequenceEqual(s.Databases, StringComparer.OrdinalIgnoreCase)) return;
        // The shown selection is re-picked from the new list under the flag, so replacing
        // ItemsSource does not start a database switch.
        var current = DatabaseCombo.SelectedItem as string ?? s.Database;
        s.Databases = dbs;
        _loadingDatabases = true;
        try
        {
            DatabaseCombo.ItemsSource = dbs;
            DatabaseCombo.SelectedItem = MatchDatabase(current);
        }
        finally { _loadingDatabases = false; }
        // In server mode databases are tree nodes, so the tree is rebuilt with the new list.
        if (s.ServerMode) BuildTree();
    }

    private async Task ApplySelectedDatabaseAsync()
    {
        if (_loadingDatabases || _active is not { } s || DatabaseCombo.SelectedItem is not string db) return;
        // Skips only when this session and name were already applied and the connection really is
        // in that database; a connection whose database differs from the recorded one is switched
        // again.
        if (_appliedDatabase is { } applied && ReferenceEquals(applied.Session, s) &&
            applied.Database == db && string.Equals(s.Conn.Database, db, StringComparison.OrdinalIgnoreCase))
            return;
        await ChangeDatabaseAsync();
        SaveSettings();   // last actively chosen database
    }

    private async Task ChangeDatabaseAsync()
    {
        if (_active is not { } s || DatabaseCombo.SelectedItem is not string db) return;
        try
        {
            // A closed connection is reopened first, using the profile's connect timeout.
            if (s.Conn.State != ConnectionState.Open)
                await SqlConnect.OpenAsync(s.Conn, s.Profile.ConnectTimeout);
            // Ordinal comparison, so a difference in case alone still issues the switch.
            if (s.Conn.Database != db) await s.Conn.ChangeDatabaseAsync(db);
            // State is recorded only after the switch succeeded; LastDatabases is what
            // LoadDatabasesAsync reads for this server next time.
            _appliedDatabase = (s, db);
            _settings.LastDatabases[s.Name] = db;   // context per serwer
            s.Database = db;
            BindCurrentTab();
            UpdateTitle();
            SetStatus($"Połączono: {s.Name} – {s.Conn.DataSource} / {db} (SQL Server {s.Conn.ServerVersion})");
            // Metadata loads last, after the combo, title and status already show the new
            // database.
            await LoadMetadataAsync();
        }
        catch (Exception ex)
        {
            // Revert the combo to whatever database we are actually in.
            if (ReferenceEquals(s, _active))
            {
                // On failure the combo is resynced to the connection's actual database when open,
                // else to the session's recorded one, and only if the session is still active;
                // MatchDatabase restores the list's casing.
                var actual = s.Conn.State == ConnectionState.Open ? s.Conn.Database : s.Database;
                SelectDatabaseQuietly(actual);
                if (actual != null) s.Database = MatchDatabase(actual);
                UpdateTitle();
            }
            MessageBox.Show(this,
                $"Nie udało się przełączyć na bazę „{db}”.{Environment.NewLine}{Environment.NewLine}"
                + SqlConnect.Describe(ex, s.Profile.Server), "Błąd zmiany bazy",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Targets the combo's selected database, falling back to the connection's current one; null
    /// when not connected.
    /// </summary>
    private string? MetaConnectionString() => _conn == null || _profile == null
        ? null
        : _profile.BuildConnectionString(_password!,
            DatabaseCombo.SelectedItem as string ?? _conn.Database);

    /// Connection string for an arbitrary database (server mode with many databases).
    private string? ConnectionStringFor(string? database) =>
        _profile != null && _conn != null && !string.IsNullOrEmpty(database)
            ? _profile.BuildConnectionString(_password!, database)
            : MetaConnectionString();

    /// <summary>
    /// On a cache hit _metaVersion is still bumped so a load in flight is discarded, then the
    /// cached metadata is installed and headers (server mode) or the tree refreshed. On a miss the
    /// captured version decides whether the finished load may be applied.
    /// </summary>
    private async Task LoadMetadataAsync(bool force = false)
    {
        var connStr = MetaConnectionString();
        if (connStr == null || _active is not { } session) return;
        var db = DatabaseCombo.SelectedItem as string ?? session.Conn.Database;
        // force bypasses reading the cache; the fresh result still overwrites the entry.
        if (!force && session.MetaCache.TryGetValue(db, out var cached))
        {
            ++_metaVersion;
            session.Meta = cached;
            ApplyErpProduct();
            if (_serverMode)
                UpdateDatabaseHeaders();
            else
                BuildTree();
            return;
        }

        var version = ++_metaVersion;
        var prevStatus = StatusText.Text;
        SetStatus("Wczytywanie obiektów bazy...");
        try
        {
            var meta = await DbMetadata.LoadAsync(connStr);
            // Stored before the version check, so an overtaken load still fills the cache for a
            // later visit to that database.
            session.MetaCache[meta.Database] = meta;
            // Example: switching to A then B starts loads numbered 5 and 6; when A's finishes, 5
            // != 6, so it does not replace B's tree.
            if (version != _metaVersion)
                return;

            session.Meta = meta;
            ApplyErpProduct();
            if (_serverMode)
                RefreshDatabaseNode(meta.Database);
            else
                BuildTree();
            SetStatus(prevStatus);
        }
        catch (Exception ex)
        {
            // Errors from overtaken loads are also hidden, so they do not overwrite the current
            // status.
            if (version != _metaVersion) return;
            SetStatus("Błąd wczytywania obiektów: " + ex.Message);
        }
    }

    /// <summary>
    /// Maps SQL Server object type codes to a subtype label: IF inline table function, TF
    /// multi-statement table function, FT/FS/PC CLR objects; others get no label.
    /// </summary>
    private static string? SubtypeLabel(DbObject o) => o.TypeCode switch
    {
        "IF" => "inline",
        "TF" => "wielowyrażeniowa",
        _ => o.TypeCode is "FT" or "FS" or "PC" ? "CLR" : null
    };

    /// <summary>
    /// Parses a colour string into a new, unfrozen brush on each call.
    /// </summary>
    private static Brush Hex(string color) => (Brush)new BrushConverter().ConvertFromString(color)!;

    /// Colour from a light/dark pair for the current theme; the brush is cached and frozen.
    private static Brush Themed(string light, string dark)
    {
        // The cache is keyed by the resolved colour string, so pairs sharing a colour share one
        // frozen brush; the theme is read at call time, so callers must call again after a theme
        // switch.
        var color = ThemeManager.IsDark ? dark : light;
        if (!ThemedCache.TryGetValue(color, out var brush))
        {
            brush = Hex(color); brush.Freeze(); ThemedCache[color] = brush;
        }
        return brush;
    }

    private static StackPanel IconHeader(string glyph, Brush color, string text,
        string? suffix = null, bool code = false, bool italic = false)
    {
        // Header layout: icon glyph, label, and an optional smaller suffix such as a count.
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
        p.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = 12,
            Foreground = color,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0)
        });
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (code) label.FontFamily = CodeFont;   // names are code; group labels are UI
        if (italic) label.FontStyle = FontStyles.Italic;
        p.Children.Add(label);
        if (!string.IsNullOrEmpty(suffix))
            p.Children.Add(new TextBlock
            {
                Text = "  " + suffix,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = SuffixFont,
                FontWeight = FontWeights.Normal
            });
        // A third child exists only when a suffix was added; a resource reference keeps its colour
        // following theme changes.
        if (p.Children.Count > 2)
            ((TextBlock)p.Children[2]).SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        return p;
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Same debounce pattern as the database combo: one timer, restarted on each keystroke.
        if (_filterDebounce == null)
        {
            _filterDebounce = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(250) };
            _filterDebounce.Tick += (_, _) =>
            {
                _filterDebounce.Stop();
                ApplyTreeFilter();
            };
        }
        _filterDebounce.Stop();
        // An emptied box applies at once, not 250 ms later
        if (FilterBox.Text.Trim().Length == 0) { ApplyTreeFilter(); return; }
        _filterDebounce.Start();
    }

    /// <summary>
    /// Enter and Down both apply the filter at once and move focus into the tree.
    /// </summary>
    private void FilterBox_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Jump into the tree: apply the filter now (not after the debounce),
            // then focus the first matching object.
            _filterDebounce?.Stop();
            ApplyTreeFilter();
            FocusFirstMatch();
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape && FilterBox.Text.Length > 0)
        {
            // Clear the filter in place; the caret stays in the box for the next
            // search.
            FilterBox.Clear();
            // Escape is consumed only when there is text; Clear raises TextChanged, whose
            // empty-text path rebuilds at once.
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Down)
        {
            _filterDebounce?.Stop();
            ApplyTreeFilter();
            FocusFirstMatch();
            e.Handled = true;
        }
    }

    private void ApplyTreeFilter()
    {
        // No rebuild when the trimmed text equals the filter the tree was built with, e.g. after
        // typing only a trailing space.
        if (FilterBox.Text.Trim() == _treeFilter) return;
        BuildTree();
    }

    private void FocusFirstMatch()
    {
        // The item found by FirstObjectItem is selected, scrolled into view and given keyboard
        // focus.
        if (FirstObjectItem(ObjectsTree.Items) is { } first)
        {
            first.IsSelected = true;
            first.BringIntoView();
            first.Focus();
        }
    }

    /// Filter rows: objects containing the filter text, the closest matches first,
    /// in their original order within equal rank.
    private static List<DbObject> FilterObjects(IEnumerable<DbObject> source, string filter) =>
        filter.Length == 0
            ? source.ToList()
            : source.Where(o => o.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select((o, i) => (o, i))
                .OrderBy(x => MatchRank(x.o, filter))
                .ThenBy(x => x.i)
                .Select(x => x.o)
                .ToList();

    /// <summary>
    /// Clears _metaCache, rebuilds the server-mode tree straight away, then starts a forced reload
    /// without awaiting it.
    /// </summary>
    private void RefreshObjects_Click(object sender, RoutedEventArgs e)
    {
        _metaCache.Clear();
        if (_serverMode) BuildTree();
        _ = LoadMetadataAsync(force: true);
    }

    private void BuildTree()
    {
        // Expansion state is saved before Items.Clear destroys the nodes; while a filter is active
        // the expansion comes from auto-expand and would overwrite the user's state.
        if (_treeFilter.Length == 0) SaveExpandedState();   // an active filter must not erase it
        ObjectsTree.Items.Clear();
        var filter = FilterBox.Text.Trim();
        _treeFilter = filter;
        // Each rebuild gets a fresh auto-expand budget shared by all categories in all sessions.
        _autoExpandBudget = FilterAutoExpandLimit;
        TreePlaceholder.Visibility = _sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_sessions.Count == 0) return;   // no connections: the placeholder shows instead

        foreach (var s in _sessions)
            ObjectsTree.Items.Add(CreateServerItem(s, filter));
    }

    /// Remember which nodes the user unfolded, globally per session (per server name).
    private void SaveExpandedState()
    {
        // Keys are session, database and category label joined by "|", with an empty database
        // segment outside server mode, e.g. "Prod|Sales|" + label or "Prod||" + label; group
        // children share their group's prefix.
        void Category(TreeViewItem it, string prefix)
        {
            if (it.Tag is not CategoryNode c) return;
            if (it.IsExpanded) _expandedCategories.Add(prefix + c.Label);
            else _expandedCategories.Remove(prefix + c.Label);
            if (c.IsGroup)
                foreach (var ch in it.Items.OfType<TreeViewItem>()) Category(ch, prefix);
        }
        foreach (var s in _sessions)
            foreach (var item in SessionRootItems(s))
            {
                if (item.Tag is DatabaseNode db)
                {
                    if (item.IsExpanded) s.ExpandedDbs.Add(db.Name);
                    else s.ExpandedDbs.Remove(db.Name);
                    foreach (var cat in item.Items.OfType<TreeViewItem>())
                        Category(cat, s.Name + "|" + db.Name + "|");
                }
                else Category(item, s.Name + "||");
            }
    }

    private List<TreeViewItem> CategoryNodes(Session s, DbMetadata meta, string filter, string keyPrefix)
    {
        var result = new List<TreeViewItem>();
        // When the database is linked to a repository but has no cached object states,
        // EnsureGitObjectStates is called before the nodes are built.
        if (GitHubSync.IsLinked(s.Server, meta.Database) && GitHubSync.CachedObjectStates(s.Server, meta.Database) == null)
            EnsureGitObjectStates(s.Server, meta.Database);
        foreach (var cat in Categories) result.Add(CategoryItem(s, meta, cat, filter, keyPrefix));
        return result;
    }

    private TreeViewItem CategoryItem(Session s, DbMetadata meta, CategoryNode cat, string filter,
        string keyPrefix)
    {
        // Children are built first so their auto-expansion is known; the group expands when
        // remembered (no filter) or when any child expanded (filter). Its count covers every
        // object of the group's kinds that matches.
        if (cat.IsGroup)
        {
            var items = cat.Children.Select(c => CategoryItem(s, meta, c, filter, keyPrefix)).ToList();
            var total = FilterObjects(meta.Objects.Where(o => cat.Kinds.Contains(o.Kind)), filter).Count;
            var groupHeader = IconHeader("\uE8B7", ThemeManager.Brush("IconMutedBrush"), cat.Label, total.ToString());
            var groupNode = new TreeViewItem { Header = groupHeader, Tag = cat, FontWeight = FontWeights.SemiBold };
            foreach (var item in items) groupNode.Items.Add(item);
            groupNode.IsExpanded = filter.Length == 0
                ? _expandedCategories.Contains(keyPrefix + cat.Label)
                : items.Any(c => c.IsExpanded);
            return groupNode;
        }

        var objects = FilterObjects(
            meta.Objects.Where(o => cat.Kinds.Contains(o.Kind)), filter);
        var header = IconHeader("\uE8B7", ThemeManager.Brush("IconMutedBrush"), cat.Label, objects.Count.ToString());
        // Tag holds a copy of the category with Owner set, so a node knows which database it
        // belongs to.
        var node = new TreeViewItem { Header = header, Tag = cat with { Owner = new DatabaseNode(meta.Database) }, FontWeight = FontWeights.SemiBold };
        if (objects.Count > 0)
        {
            // A child with a null Tag gives the node an expander arrow before the objects are
            // built.
            node.Items.Add(new TreeViewItem());   // real children are built lazily on expand
            node.Expanded += (_, e) =>
            {
                // Expanded bubbles up from child items, so only this node's own event counts, and
                // only while the placeholder is the sole child; children are built once.
                if (!ReferenceEquals(e.OriginalSource, node) ||
                    node.Items.Count != 1 || node.Items[0] is not TreeViewItem { Tag: null })
                    return;
                node.Items.Clear();
                // Git states are looked up once for the whole batch.
                var states = GitHubSync.IsLinked(s.Server, meta.Database)
                    ? GitHubSync.CachedObjectStates(s.Server, meta.Database)
                    : null;
                // With a filter the list is capped at FilterCategoryLimit plus a disabled
                // remainder row; with a limit of 200 and 450 matches, 200 rows show and the row
                // reports 250 more.
                var shown = filter.Length > 0 ? Math.Min(objects.Count, FilterCategoryLimit) : objects.Count;
                for (var i = 0; i < shown; i++) node.Items.Add(CreateObjectItem(s, objects[i], states));
                if (shown < objects.Count)
                    node.Items.Add(new TreeViewItem
                    {
                        Header = $"… i {objects.Count - shown} więcej – zawęź filtr",
                        Tag = "more",
                        IsEnabled = false,
                        FontWeight = FontWeights.Normal,
                        FontStyle = FontStyles.Italic
                    });
            };
        }
        // Without a filter the categories the user unfolded are restored; with one,
        // matching categories auto-expand while the shared budget lasts.
        var expand = filter.Length == 0
            ? _expandedCategories.Contains(keyPrefix + cat.Label)
            : objects.Count <= _autoExpandBudget;
        // Empty categories never expand. With a filter, budget 100 and categories of 60, 50 and 30
        // matches, the first expands (40 left), the second stays closed and the third expands (10
        // left).
        if (objects.Count > 0 && expand)
        {
            if (filter.Length > 0) _autoExpandBudget -= objects.Count;
            node.IsExpanded = true;   // builds the children named above
        }
        return node;
    }

    private StackPanel DatabaseHeader(Session s, string name)
    {
        // For the active session the combo's selection counts as current, since it can be newer
        // than s.Database.
        var current = s == _active
            ? DatabaseCombo.SelectedItem as string ?? s.Database
            : s.Database;
        var isCurrent = string.Equals(current, name, StringComparison.OrdinalIgnoreCase);
        var h = IconHeader("\uEE94", ThemeManager.Brush(isCurrent ? "AccentBrush" : "IconMutedBrush"), name,
            isCurrent ? "bieżąca" : null);
        // A linked repository adds a GitHub mark and label, coloured by theme resource, and a
        // tooltip naming the repository.
        var repo = GitHubSync.Link(s.Server, name);
        if (repo != null)
        {
            var mark = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource("GitHubMark"),
                Width = 13, Height = 13, Stretch = System.Windows.Media.Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
            };
            mark.SetResourceReference(Shape.FillProperty, "SuccessBrush");
            var text = new TextBlock
            {
                Text = "GitHub", FontSize = 11, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI")
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "SuccessBrush");
            h.ToolTip = "Repozytorium GitHub: " + repo.FullName;
            h.Children.Add(mark);
            h.Children.Add(text);
        }
        return h;
    }

    /// <summary>
    /// Order: database headers, combo items re-rendered, button state, then cached Git states
    /// invalidated before marks are reapplied to the tree.
    /// </summary>
    private void RefreshGitHubMarks()
    {
        UpdateDatabaseHeaders();
        DatabaseCombo.Items.Refresh();
        UpdateGitHubButton();
        GitHubSync.InvalidateObjectStates();
        ApplyGitMarksToTree();
    }

    private TreeViewItem CreateDatabaseItem(Session s, string name, string filter)
    {
        var item = new TreeViewItem
        {
            Header = DatabaseHeader(s, name),
            Tag = new DatabaseNode(name),
            FontWeight = FontWeights.SemiBold,
            ToolTip = $"Baza {name} ({s.Name}) – kliknięcie obiektu ustawia ją jako bieżącą"
        };
        // The placeholder gives the expander arrow; FillDatabaseItemAsync builds the content on
        // first expand of this node itself.
        item.Items.Add(new TreeViewItem());   // placeholder, filled on first expand
        item.Expanded += async (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, item)) return;
            await FillDatabaseItemAsync(s, item, name);
        };
        // With a filter, a database auto-expands only when its metadata is already cached and
        // contains a match, so uncached databases stay collapsed.
        var autoExpand = filter.Length > 0 && s.MetaCache.TryGetValue(name, out var cached) &&
            cached.Objects.Any(o => o.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase));
        // Without a filter the remembered expansion is restored; setting IsExpanded raises
        // Expanded and fills the node.
        if (filter.Length > 0 ? autoExpand : s.ExpandedDbs.Contains(name))
            item.IsExpanded = true;
        return item;
    }
}
