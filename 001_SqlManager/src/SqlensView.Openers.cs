using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SqlManager;

// Otwieranie narzędzi z menu Narzędzia, menu drzewa obiektów i menu edytora: każde polecenie
// otwiera istniejące okno narzędzia z połączeniem bieżącej sesji.
public partial class SqlensView
{
    /// <summary>
    /// Falls back from the profile name to the server's data source, and is empty when not
    /// connected.
    /// </summary>
    private string ServerLabel => _profile?.DisplayName ?? _conn?.DataSource ?? "";
    /// <summary>
    /// The database chosen in the combo wins; otherwise the one from loaded metadata is used. It is
    /// null when neither exists.
    /// </summary>
    private string? CurrentDatabase => DatabaseCombo.SelectedItem as string ?? _meta?.Database;
    private List<string> AllDatabases => (DatabaseCombo.ItemsSource as IEnumerable<string>)?.ToList() ?? [];
    private void OpenScriptTab(string title, string sql) { OpenTab(title, sql, execute: false); Activate(); }

    private void OpenCommandPalette() => OpenPalette(null);

    private void OpenWorkspaces()
    {
        var w = new WorkspacesWindow(this, WorkspaceStore.Load(), _settings.Workspace, WorkspaceSnapshot);
        if (w.ShowDialog() != true) return;
        // Switching workspace returns without saving here. The switch runs unawaited.
        if (w.SwitchTo is { } target) { _ = SwitchWorkspaceAsync(target.Name); return; }
        _settings.Workspace = w.CurrentName;
        UpdateWorkspaceButton();
        SaveSettings();
    }

    private void OpenQueryHistory()
        => new HistoryWindow(this, this, () => _profile?.Name,
                h => OpenTab(null, h.Sql), h => InsertIntoEditor(h.Sql)).Show();

    private void OpenAuditLog()
        => new HistoryWindow(this, this, () => _profile?.Name,
                h => OpenTab(null, h.Sql), h => InsertIntoEditor(h.Sql), audit: true).Show();

    private void OpenLibrary() => OpenLibrary(null);

    private void OpenLibrary(string? sqlToSave)
    {
        // An open library is reused only when there is no SQL to save. With SQL it is recreated so
        // the new window receives that SQL.
        if (_libraryWindow is { IsLoaded: true } && sqlToSave == null) { _libraryWindow.Activate(); return; }
        _libraryWindow?.Close();
        _libraryWindow = new QueryLibraryWindow(this, (q, execute) => OpenLibraryQuery(q, execute, insert: !execute), sqlToSave);
        _libraryWindow.Closed += (_, _) => _libraryWindow = null;
        _libraryWindow.Show();
    }

    private void OpenSnippets() => new SnippetsWindow(this).ShowDialog();

    private void OpenCodeSearch() => OpenModuleSearch(CurrentTab?.Editor is { SelectionLength: > 0 } ed ? ed.SelectedText : null);
    private void OpenObjectSearch() => OpenCodeSearch();

    private void OpenModuleSearch(string? text)
    {
        if (_conn == null) return;
        new ModuleSearchWindow(this, ServerLabel, AllDatabases, CurrentDatabase, db => ConnectionStringFor(db) ?? "",
                (db, id, display, found) => { _ = OpenFoundObjectAsync(db, id, display); }, text)
            .Show();
    }

    // Znaleziony moduł otwiera się tak jak „Modyfikuj (ALTER)” z drzewa obiektów.
    private Task OpenFoundObjectAsync(string database, int objectId, string display)
    {
        var dot = display.IndexOf('.');
        var o = _meta?.Objects.FirstOrDefault(x => x.ObjectId == objectId && string.Equals(_meta.Database, database, StringComparison.OrdinalIgnoreCase)) ?? new DbObject
        {
            TypeCode = "",
            Schema = dot > 0 ? display[..dot] : "dbo",
            Name = dot > 0 ? display[(dot + 1)..] : display,
            ObjectId = objectId,
            Database = database,
        };
        Activate();
        return ModifyObjectAsync(o);
    }

    private void OpenValueSearch() => OpenDataSearch(null);

    private void OpenSchemaCompare()
    {
        var profiles = LoadProfiles();
        new SchemaCompareWindow(this, profiles, PasswordFor, OpenScriptTab,
                profiles.FirstOrDefault(p => p.Name == _profile?.Name), _conn != null ? CurrentDatabase : null)
            .Show();
    }

    private void OpenDocumentXray() => OpenXRay(null, null, null, null);

    /// <summary>Przycisk X: aktywny dla połączonej bazy XL (rentgen dokumentu działa na bazie XL).</summary>
    private void UpdateXRayButton(ErpProduct? product = null)
    {
        // Visible whenever connected but enabled only for an XL product, so other products show a
        // disabled button.
        var xl = _conn != null && (product ?? XlDocumentation.Product) == ErpProduct.Xl;
        XRayButton.IsEnabled = xl;
        XRayButton.Visibility = _conn != null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void XRayButton_Click(object sender, RoutedEventArgs e) => OpenDocumentXray();

    private void OpenXeCapture()
    {
        if (_conn == null || ConnectionStringFor(CurrentDatabase) is not { } cs) return;
        new XeCaptureWindow(this, cs, CurrentDatabase ?? "", ServerLabel,
                _meta?.Objects ?? [], this, OpenScriptTab).Show();
    }

    private void OpenInventory()
    {
        if (_conn == null || _meta == null || ConnectionStringFor(CurrentDatabase) is not { } cs) return;
        new InventoryWindow(this, cs, ServerLabel, CurrentDatabase ?? "", _meta, OpenScriptTab).Show();
    }

    private void OpenXlDocumentation() => OpenDocumentation(ErpProduct.Xl);
    private void OpenOptimaDocumentation() => OpenDocumentation(ErpProduct.OptimaFirma);
    private void OpenOptimaConfigDocumentation() => OpenDocumentation(ErpProduct.OptimaKonfig);
    private void OpenBpmDocumentation() => OpenDocumentation(ErpProduct.Bpm);
    private void ShowXlRelationsDiagram(string table) => OpenRelationDiagram(table);

    private void OpenServerHealth() => ShowServerHealth();

    private void ShowServerHealth()
    {
        // Server-wide views connect through master. Agent jobs use msdb.
        if (ConnectionStringFor("master") is not { } cs) return;
        new ServerHealthWindow(this, cs, ServerLabel, OpenScriptTab, OpenSessionMonitor).Show();
    }

    private void OpenSessionMonitor()
    {
        if (ConnectionStringFor("master") is not { } cs) return;
        new SessionMonitorWindow(this, cs, ServerLabel).Show();
    }

    private void OpenAgentJobs() => _ = ShowAgentJobsAsync();

    /// <summary>
    /// Runs synchronously and returns a completed task. When no msdb connection string exists,
    /// nothing opens.
    /// </summary>
    private Task ShowAgentJobsAsync()
    {
        if (ConnectionStringFor("msdb") is { } cs)
            new AgentJobsWindow(this, cs, ServerLabel, CurrentEnv, OpenScriptTab).Show();
        return Task.CompletedTask;
    }

    private void OpenSlowQueries()
    {
        if (ConnectionStringFor(CurrentDatabase) is not { } cs) return;
        new SlowQueriesWindow(this, cs, ServerLabel, CurrentDatabase, OpenScriptTab).Show();
    }

    private void OpenDeadlockHistory() => ShowDeadlockHistory();

    /// <summary>Historia zakleszczeń: opis każdego raportu z sesji system_health w karcie zapytania.</summary>
    private async void ShowDeadlockHistory()
    {
        if (ConnectionStringFor("master") is not { } cs) return;
        SetStatus("Wczytywanie historii zakleszczeń…");
        try
        {
            var load = await DeadlockHistory.LoadAsync(cs, null, CancellationToken.None);
            var sb = new StringBuilder($"/* Zakleszczenia – {ServerLabel} ({load.Source}): {load.Reports.Count}");
            if (load.Warning != null) sb.Append(Environment.NewLine + load.Warning);
            sb.AppendLine(" */");
            foreach (var rep in load.Reports.OrderByDescending(r => r.Time))
                sb.AppendLine().AppendLine("/*").AppendLine(DeadlockHistory.Describe(rep).Replace("*/", "* /")).AppendLine("*/");
            OpenScriptTab("Zakleszczenia", sb.ToString());
            SetStatus("Zakleszczenia: " + load.Reports.Count);
        }
        catch (SqlException ex) when (DeadlockHistory.IsPermission(ex)) { SetStatus("Brak uprawnienia VIEW SERVER STATE: " + ex.Message); }
        catch (Exception ex) { SetStatus("Historia zakleszczeń: " + ex.Message); }
    }

    /// <summary>Analiza indeksów: wszystkie zalecenia (brakujące, nieużywane, zdublowane) jako skrypt
    /// do przejrzenia – DROP zakomentowane.</summary>
    private async void OpenIndexAnalysis()
    {
        if (ConnectionStringFor(CurrentDatabase) is not { } cs || CurrentDatabase is not { } db) return;
        try
        {
            var snap = await IndexAnalysis.LoadAsync(cs, new Progress<string>(SetStatus), CancellationToken.None);
            // Cast to the base type so the three recommendation lists can be concatenated into
            // one.
            var all = IndexAnalysis.BuildMissing(snap).Cast<IndexAnalysis.Recommendation>()
                .Concat(IndexAnalysis.BuildUnused(snap)).Concat(IndexAnalysis.BuildDuplicates(snap)).ToList();
            var script = IndexAnalysis.BuildCombinedScript(all, snap.Server, db, ServerLabel,
                new IndexAnalysis.ScriptOptions { SupportsOnline = snap.Server.SupportsOnline, ActiveDrops = false });
            OpenScriptTab("Analiza indeksów – " + db, script);
            SetStatus("Analiza indeksów: " + all.Count + " zaleceń");
        }
        catch (SqlException ex) when (IndexAnalysis.IsPermission(ex)) { SetStatus(IndexAnalysis.PermissionMessage(ex, false)); }
        catch (Exception ex) { SetStatus("Analiza indeksów: " + ex.Message); }
    }

    /// <summary>Generator szkieletów: rodzaj, obiekt ERP i nazwa obiektu; szkielet otwiera się w karcie zapytania.</summary>
    private void OpenSkeletons()
    {
        var kind = new ComboBox { ItemsSource = Enum.GetValues<SkeletonKind>(), SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 8) };
        var target = new ComboBox { ItemsSource = SkeletonGenerator.Objects, DisplayMemberPath = nameof(SkeletonObject.Label), SelectedIndex = 0, Margin = new Thickness(0, 0, 0, 8) };
        var name = new TextBox { Text = new SkeletonOptions().Name, Margin = new Thickness(0, 0, 0, 8) };
        var ok = new Button { Content = "Generuj", IsDefault = true, Style = (Style)FindResource("PrimaryButton") };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(kind);
        panel.Children.Add(target);
        panel.Children.Add(name);
        panel.Children.Add(ok);
        var w = new Window { Title = "Generator szkieletów", Content = panel, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        SqlensHost.SetOwner(w, this);
        w.SetResourceReference(BackgroundProperty, "PanelBrush");
        ok.Click += (_, _) =>
        {
            var o = new SkeletonOptions { Kind = (SkeletonKind)kind.SelectedItem, Name = name.Text, Object = (SkeletonObject)target.SelectedItem };
            if (CurrentDatabase is { } db) o.Database = db;
            if (o.Kind == SkeletonKind.Trigger)
                (o.TriggerTable, o.TriggerPrefix) = (o.Object.Table, SkeletonGenerator.TablePrefix(o.Object.Table, o.Object.NumberExpr.Split(o.Object.Alias + ".").Skip(1)));
            OpenScriptTab(SkeletonGenerator.ObjectName(o), SkeletonGenerator.Generate(o));
            w.Close();
        };
        w.ShowDialog();
    }

    private void OpenBackups()
        => new BackupWindow(this, (server, db) => ConnectionStringFor(db) ?? "", OpenScriptTab).Show();

    private void OpenObjectVersions() => OpenVersionHistoryFromGitHubMenu();

    private void OpenVersionHistoryFromGitHubMenu()
        => new ObjectHistoryWindow(this, VersionServer, CurrentDatabase, null, null, OpenScriptTab, VersionServer, CurrentDatabase).Show();

    private Task ShowObjectVersionsAsync(DbObject o)
    {
        var db = o.Database.Length > 0 ? o.Database : CurrentDatabase;
        new ObjectHistoryWindow(this, VersionServer, db, o.Schema, o.Name, OpenScriptTab, VersionServer, CurrentDatabase).Show();
        return Task.CompletedTask;
    }

    /// <summary>Skrypt CREATE TABLE odczytany z serwera, wstawiony do edytora.</summary>
    private async Task InsertCreateTableScriptAsync(DbObject o)
    {
        if (ConnectionStringFor(o.Database.Length > 0 ? o.Database : CurrentDatabase) is not { } cs) return;
        try { InsertIntoEditor(await DbScripter.CreateTableScriptAsync(cs, o)); }
        catch (Exception ex) { SetStatus("Skrypt CREATE TABLE: " + ex.Message); }
    }

    /// <summary>Aktualizacje: folder, z którego program pobiera nowe wersje; sprawdzenie od razu.</summary>
    private async void OpenUpdateSettings()
    {
        // An empty initial directory is used when no update folder has been set yet.
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Folder aktualizacji", InitialDirectory = _settings.UpdateFolder ?? "" };
        // Cancelling leaves the setting unchanged and skips the check.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        _settings.UpdateFolder = dlg.FolderName;
        SaveSettings();
        ShowUpdate(await AutoUpdate.CheckAsync(dlg.FolderName));
    }

    private void ReportIssue() => new FeedbackWindow(this, _title).ShowDialog();

    /// <summary>Dokumentacja użytkownika: wszystkie polecenia menu Narzędzia ze skrótami i opisem,
    /// zapisane jako strona HTML i otwarte w przeglądarce.</summary>
    private void OpenUserDocs()
    {
        var sb = new StringBuilder($"<html><head><meta charset=\"utf-8\"><title>{AppInfo.NameWithVersion}</title></head><body><h1>{AppInfo.NameWithVersion}</h1>");
        foreach (var g in ToolCommands().GroupBy(c => c.Group))
        {
            // A group with an empty name is headed "Ogólne". All command text is HTML-encoded
            // before it is written.
            sb.Append("<h2>").Append(System.Net.WebUtility.HtmlEncode(g.Key.Length > 0 ? g.Key : "Ogólne")).Append("</h2><dl>");
            foreach (var c in g)
                sb.Append("<dt><b>").Append(System.Net.WebUtility.HtmlEncode(c.Header)).Append("</b> ")
                  .Append(System.Net.WebUtility.HtmlEncode(c.Gesture ?? "")).Append("</dt><dd>")
                  .Append(System.Net.WebUtility.HtmlEncode(c.Tip)).Append("</dd>");
            sb.Append("</dl>");
        }
        // A fixed file name in the temp folder, overwritten on every call.
        var path = Path.Combine(Path.GetTempPath(), "SQLens-dokumentacja.html");
        File.WriteAllText(path, sb.Append("</body></html>").ToString());
        // UseShellExecute is required to open a file through its associated program. Without it,
        // Process.Start tries to run the HTML file as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>Ustawienia fabryczne: kopia folderu programu, potem usunięcie pliku ustawień.</summary>
    private void OpenFactoryReset()
    {
        if (MessageBox.Show(Window.GetWindow(this), "Przywrócić ustawienia programu do stanu po instalacji?\nFolder " +
                ConnectionStore.Folder + " zostanie najpierw skopiowany.", "Ustawienia fabryczne",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // The backup folder sits next to the settings folder, with a timestamp to the second.
        var backup = ConnectionStore.Folder + ".kopia-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        Directory.CreateDirectory(backup);
        // Only top-level files are copied; subfolders are not backed up.
        foreach (var f in Directory.GetFiles(ConnectionStore.Folder))
            File.Copy(f, Path.Combine(backup, Path.GetFileName(f)));
        // Deleted only after every copy succeeded. A failed copy throws before this line.
        File.Delete(SettingsPath);
        _factoryReset = true;
        _settings = new Settings();
        SetStatus("Ustawienia fabryczne przywrócone; kopia: " + backup);
    }
}
