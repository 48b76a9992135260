using System.Data;

namespace SqlManager;

// Drobne polecenia widoku: słowo pod kursorem, hasła sesji, struktura bazy dla siatki wyników,
// dopasowanie filtra, wczytanie tabeli, przełączniki i skróty paska.
public partial class SqlensView
{
    /// <summary>Zaznaczenie (jednowierszowe) albo identyfikator pod kursorem bieżącego edytora.</summary>
    private string SelectedWord()
    {
        if (CurrentTab?.Editor is not { } editor) return "";
        if (editor.SelectionLength > 0 && !editor.SelectedText.Contains('\n')) return editor.SelectedText.Trim();
        var text = editor.Text;
        int start = Math.Min(editor.CaretOffset, text.Length), end = start;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] is '_' or '@' or '#')) start--;
        while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] is '_' or '#')) end++;
        return text[start..end];
    }

    /// <summary>Numer dokumentu pod kursorem (np. FS-12/24, 2033:1234) – zaznaczenie albo ciąg bez spacji i cudzysłowów.</summary>
    private string SelectedDocumentNumber()
    {
        if (CurrentTab?.Editor is not { } editor) return "";
        if (editor.SelectionLength > 0 && !editor.SelectedText.Contains('\n')) return editor.SelectedText.Trim().Trim('\'', '"');
        var text = editor.Text;
        int start = Math.Min(editor.CaretOffset, text.Length), end = start;
        static bool Part(char c) => !char.IsWhiteSpace(c) && c is not ('\'' or '"' or ',' or '(' or ')' or ';');
        while (start > 0 && Part(text[start - 1])) start--;
        while (end < text.Length && Part(text[end])) end++;
        return text[start..end];
    }

    /// <summary>Hasło profilu dla okien porównań: zapisane, podane w tej sesji albo zapytane.</summary>
    private string? PasswordFor(ConnectionProfile p)
        => p.GetPassword() ?? (_sessionPasswords.TryGetValue(p.Name, out var pwd) ? pwd : null) ?? PasswordPrompt.Ask(this, p);

    private DbMetadata? MetaFor(string database) => _metaCache.TryGetValue(database, out var meta) ? meta : null;

    /// <summary>Tabela, z której pochodzi wynik: nazwa z FROM, a wszystkie kolumny wyniku są jej kolumnami.</summary>
    private DbObject? MatchSourceTable(DataTable table, DbMetadata meta)
    {
        var name = GuessSourceTable(table);
        var parts = name.Split('.').Select(DbMetadata.Unquote).ToArray();
        if (parts.Length == 0) return null;
        var candidate = meta.Find(parts.Length >= 2 ? parts[^2] : null, parts[^1]);
        if (candidate is not { Kind: DbObjectKind.Table }) return null;
        var columns = candidate.Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return table.Columns.Cast<DataColumn>().Where(c => !c.ColumnName.StartsWith("__")).All(c => columns.Contains(c.Caption))
            ? candidate : null;
    }

    /// <summary>Bliskość trafienia filtra: nazwa równa, nazwa od filtra, nazwa zawiera, tylko schemat.nazwa zawiera.</summary>
    private static int MatchRank(DbObject o, string filter)
        => o.Name.Equals(filter, StringComparison.OrdinalIgnoreCase) ? 0
         : o.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase) ? 1
         : o.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ? 2 : 3;

    /// <summary>Pierwszy węzeł obiektu bazy w drzewie (wgłąb, tylko rozwinięte gałęzie).</summary>
    private static TreeViewItem? FirstObjectItem(ItemCollection items)
    {
        foreach (var item in items.OfType<TreeViewItem>())
        {
            if (item.Tag is DbObject) return item;
            if (item.IsExpanded && FirstObjectItem(item.Items) is { } found) return found;
        }
        return null;
    }

    /// <summary>Dane tabeli lub widoku w nowej zakładce (z limitem wierszy).</summary>
    private Task LoadTableAsync(DbObject o)
    {
        int rows = int.TryParse(MaxRowsBox.Text, out var r) && r > 0 ? r : 1000;
        OpenTab(o.Name, DbScripter.SelectScript(o, rows), null, execute: true);
        return Task.CompletedTask;
    }

    /// <summary>Gotowy skrypt (np. SELECT TOP z menu obiektu) wykonany w nowej zakładce.</summary>
    private Task ExecuteAsync(string sql)
    {
        OpenTab(null, sql, null, execute: true);
        return Task.CompletedTask;
    }

    /// <summary>Historia zapytań (Ctrl+H): jedno okno; wpis otwierany w nowej zakładce albo wstawiany do edytora.</summary>
    private void HistoryButton_Click(object sender, RoutedEventArgs e)
    {
        if (_historyWindow is { IsLoaded: true }) { _historyWindow.Activate(); return; }
        _historyWindow = new HistoryWindow(this, this, () => _profile?.Name,
            entry => OpenTab(entry.Kind, entry.Sql), entry => InsertIntoEditor(entry.Sql));
        _historyWindow.Closed += (_, _) => _historyWindow = null;
        _historyWindow.Show();
    }

    /// <summary>Formularz parametrów procedury lub funkcji; gotowe wywołanie trafia do zakładki.</summary>
    private Task ExecuteProcedureAsync(DbObject o)
    {
        if (ConnectionStringFor(o.Database is { Length: > 0 } db ? db : null) is not { } cs) return Task.CompletedTask;
        new ProcedureRunWindow(this, cs, o.Database is { Length: > 0 } d ? d : _conn!.Database, o.Schema, o.Name,
            (title, sql, execute) => OpenTab(title, sql, null, execute)).Show();
        return Task.CompletedTask;
    }

    /// <summary>Szablon nowego obiektu danego rodzaju w nowej zakładce, w bazie wskazanej w drzewie.</summary>
    private Task DesignObjectAsync(DbObjectKind kind, string database)
    {
        var db = string.IsNullOrEmpty(database) ? _conn?.Database : database;
        var text = (db is null ? "" : $"USE {DbObject.Quote(db)};{Environment.NewLine}GO{Environment.NewLine}{Environment.NewLine}")
                   + DbScripter.NewObjectTemplate(kind);
        var tab = OpenTab(null, text);
        tab.Database = db;
        return Task.CompletedTask;
    }

    /// <summary>Skrypt obiektu do schowka (paleta, Shift+Enter): SELECT tabeli lub widoku, EXEC procedury, inaczej nazwa.</summary>
    private static string ScriptFor(DbObject o) => o.Kind switch
    {
        DbObjectKind.Table or DbObjectKind.View => DbScripter.SelectScript(o),
        DbObjectKind.Procedure => DbScripter.ExecScript(o),
        _ => o.FullName,
    };

    /// <summary>Porównanie danych tej tabeli z inną bazą.</summary>
    private void StartCompare(string table) => OpenDataCompare(table);

    private void ChooseXlDocumentationFolder() => ChooseDocFolder();

    private void ToggleRowBackup()
    {
        _settings.RowBackup = !_settings.RowBackup;
        SetStatus(_settings.RowBackup ? "Kopia wierszy przed UPDATE / DELETE: włączona" : "Kopia wierszy przed UPDATE / DELETE: wyłączona");
        SaveSettings(false);
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e) => _ = ExportToFileAsync();

    private void ExportResultToFile() => _ = ExportToFileAsync();

    private void ExecutePlanButton_Click(object sender, RoutedEventArgs e) => PlanButton_Click(sender, e);

    /// <summary>Nazwa bieżącej przestrzeni roboczej na przycisku nagłówka.</summary>
    private void UpdateWorkspaceButton()
    {
        var current = SqlensHost.Embedded ? null : WorkspaceStore.Find(WorkspaceStore.Load(), _settings.Workspace);
        WorkspaceButton.ToolTip = current is null ? "Przestrzenie robocze" : "Przestrzeń robocza: " + current.Name;
    }

    /// <summary>Ulubione zapytania przestrzeni roboczej (w kolejności z przestrzeni).</summary>
    private static IEnumerable<LibraryQuery> FavoriteQueries(Workspace workspace)
    {
        var all = QueryLibrary.All().ToDictionary(q => q.Id);
        return workspace.Favorites.Select(id => all.GetValueOrDefault(id)).OfType<LibraryQuery>();
    }
}
