using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SqlManager;

// Zakładki edytora: zakładka „+”, wstawianie i usuwanie, stan do ustawień, pliki .sql, zamykanie z pytaniem.
public partial class SqlensView
{
    private TabControl _tabs => EditorTabs;

    /// <summary>Zakładki edytora bez zakładki „+”.</summary>
    private IEnumerable<TabItem> RealTabItems() => EditorTabs.Items.OfType<TabItem>().Where(t => t != _addTabItem);

    /// <summary>Zakładka „+” na końcu paska – jej wybranie otwiera nowe zapytanie.</summary>
    private void CreateAddTabItem()
    {
        var plus = new TextBlock { Text = "\uE710", FontSize = 11, ToolTip = "Nowe zapytanie (Ctrl+N)" };
        plus.SetResourceReference(StyleProperty, "Icon");
        _addTabItem = new TabItem { Header = plus, Content = null };
        EditorTabs.Items.Add(_addTabItem);
    }

    /// <summary>Wybrano „+”: nowa zakładka zamiast pustej zawartości.</summary>
    private bool HandleAddTabSelected()
    {
        // While a tab is being removed, selection may pass over "+" for a moment; the flag keeps
        // that from opening a new query. BeginInvoke defers creation until the current selection
        // change has finished.
        if (_removingTab || _addTabItem is null || EditorTabs.SelectedItem != _addTabItem) return false;
        Dispatcher.BeginInvoke(() => NewQueryTab());
        return true;
    }

    private void InsertEditorTab(TabItem item)
    {
        // New tabs go before "+" so it stays last. Without a "+" item, they are appended.
        int at = _addTabItem is not null ? EditorTabs.Items.IndexOf(_addTabItem) : -1;
        if (at < 0) EditorTabs.Items.Add(item);
        else EditorTabs.Items.Insert(at, item);
    }

    /// <summary>Usuwa zakładkę; gdy była wybrana, wybór przechodzi na sąsiednią zakładkę (nigdy na „+”).</summary>
    private void RemoveEditorTab(TabItem item)
    {
        var real = RealTabItems().ToList();
        int index = real.IndexOf(item);
        bool selected = EditorTabs.SelectedItem == item;
        _removingTab = true;
        try
        {
            EditorTabs.Items.Remove(item);
            real.Remove(item);
            // Selection moves to the tab now at the removed index, clamped to the end. Removing
            // the third of three selects the new second. Removing the last tab selects nothing.
            if (selected && real.Count > 0) EditorTabs.SelectedItem = real[Math.Clamp(index, 0, real.Count - 1)];
        }
        finally { _removingTab = false; }
    }

    /// <summary>Nowe puste zapytanie, opcjonalnie w podanej bazie bieżącego połączenia.</summary>
    private QueryTab NewTab(string? title, string? database = null)
    {
        var tab = NewQueryTab(title);
        if (database != null) tab.Database = database;
        return tab;
    }

    /// <summary>Licznik nazw „Zapytanie N” za najwyższym numerem przywróconych zakładek.</summary>
    private void RenumberTabCounter()
    {
        // The counter continues after the highest "Zapytanie N" title. "Zapytanie 3" and
        // "Zapytanie 7" give 7; with none, it is 0.
        _tabCounter = AllTabs.Select(t => Regex.Match(t.Title, @"^Zapytanie (\d+)$"))
            .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max();
    }

    private void RestoreTab(TabState s)
    {
        var tab = AddTab(s.Title, s.Text, s.Key);
        tab.Dirty = s.Dirty;
        tab.Modified = s.Modified;
        tab.FilePath = s.FilePath;
        tab.ProfileName = s.Profile;
        tab.Database = s.Database;
        // A saved caret can lie past the restored text, so it is clamped to the text length.
        tab.Editor.CaretOffset = Math.Clamp(s.Caret, 0, tab.Editor.Document.TextLength);
        tab.UpdateHeader();
    }

    private List<TabState> CaptureTabs() => AllTabs.Select(t => new TabState
    {
        Key = t.Key, Dirty = t.Dirty, FilePath = t.FilePath, Modified = t.Modified, Caret = t.Editor.CaretOffset,
        Profile = t.ProfileName, Database = t.Database, Title = t.Title, Text = t.Editor.Text,
    }).ToList();

    /// <summary>Indeks wybranej zakładki zapytania (bez dokumentacji i „+”).</summary>
    private int CaptureSelectedTab() => Math.Max(0, AllTabs.ToList().FindIndex(t => t.Tab == EditorTabs.SelectedItem));

    /// <summary>Zapis zakładki do pliku .sql (pod dotychczasową ścieżką albo z wyborem pliku).</summary>
    private bool SaveTab(QueryTab tab, bool saveAs)
    {
        var path = tab.FilePath;
        if (saveAs || path is null)
        {
            var dlg = new SaveFileDialog
            {
                Filter = SqlFileFilter, DefaultExt = ".sql",
                FileName = path is null ? tab.Title + ".sql" : Path.GetFileName(path),
                InitialDirectory = path is null ? _settings.LastSqlFolder ?? "" : Path.GetDirectoryName(path) ?? "",
            };
            if (dlg.ShowDialog(OwnerWindow) != true) return false;
            path = dlg.FileName;
        }
        // Written as UTF-8 with a byte order mark.
        try { File.WriteAllText(path, tab.Editor.Text, new UTF8Encoding(true)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Zapis pliku", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        tab.FilePath = path;
        // Tabs with a key keep their title; others take the file name.
        if (tab.Key == null) tab.Title = Path.GetFileNameWithoutExtension(path);
        tab.Modified = false;
        tab.UpdateHeader();
        _settings.LastSqlFolder = Path.GetDirectoryName(path);
        _stateChanged = true;
        SetStatus("Zapisano: " + path);
        return true;
    }

    /// <summary>Otwiera wybrane pliki .sql, każdy w osobnej zakładce (już otwarty plik – przełączenie).</summary>
    private void OpenSqlFiles()
    {
        var dlg = new OpenFileDialog { Filter = SqlFileFilter, Multiselect = true, InitialDirectory = _settings.LastSqlFolder ?? "" };
        if (dlg.ShowDialog(OwnerWindow) != true) return;
        foreach (var file in dlg.FileNames)
        {
            // A file already open in a tab (matched case-insensitively by path) is selected
            // instead of opened again.
            if (AllTabs.FirstOrDefault(t => string.Equals(t.FilePath, file, StringComparison.OrdinalIgnoreCase)) is { } open)
            {
                EditorTabs.SelectedItem = open.Tab;
                continue;
            }
            try
            {
                var tab = OpenTab(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file));
                tab.FilePath = file;
                tab.Modified = tab.Dirty = false;
                tab.UpdateHeader();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show(this, ex.Message, "Otwieranie pliku", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // The folder of the last selected file is remembered, even when that file failed to open.
        _settings.LastSqlFolder = Path.GetDirectoryName(dlg.FileNames[^1]);
    }

    /// <summary>Niezapisana zakładka: zapisać, odrzucić albo nie zamykać.</summary>
    private bool ConfirmCloseTab(QueryTab? tab)
    {
        if (tab is null) return false;
        if (!tab.Unsaved) return true;
        var answer = MessageBox.Show(this, $"Zapisać zmiany w „{tab.Title}”?", "Zamykanie zakładki",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes closes only if the save succeeds. Cancel, or dismissing the box, keeps the tab open.
        return answer == MessageBoxResult.No || answer == MessageBoxResult.Yes && SaveTab(tab, saveAs: false);
    }

    /// <summary>Przed zamknięciem kontrolki osadzonej – każda niezapisana zakładka po kolei.</summary>
    private bool ConfirmCloseUnsavedTabs()
    {
        // Works on a snapshot list. It stops at the first tab the user refuses to close.
        foreach (var tab in AllTabs.Where(t => t.Unsaved).ToList())
        {
            EditorTabs.SelectedItem = tab.Tab;
            if (!ConfirmCloseTab(tab)) return false;
        }
        return true;
    }

    /// <summary>Menu nagłówka zakładki: zapis, zamykanie tej i pozostałych, kopiowanie ścieżki.</summary>
    private void AttachTabMenu(QueryTab tab, FrameworkElement header)
    {
        var menu = new ContextMenu();
        MenuItem Item(string text, Action action)
        {
            var item = new MenuItem { Header = text };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        Item("Zapisz", () => SaveTab(tab, saveAs: false));
        Item("Zapisz jako…", () => SaveTab(tab, saveAs: true));
        // A busy clipboard throws ExternalException; the copy is silently skipped.
        var copyPath = Item("Kopiuj ścieżkę pliku", () => { try { Clipboard.SetText(tab.FilePath!); } catch (System.Runtime.InteropServices.ExternalException) { } });
        menu.Items.Add(new Separator());
        Item("Zamknij", () => CloseTab(tab));
        Item("Zamknij pozostałe", () =>
        {
            // Stops at the first tab that was not closed, leaving the rest open.
            foreach (var other in AllTabs.Where(t => t != tab).ToList())
                if (!CloseTab(other)) break;
        });
        // Enabled only while the tab has a file path, which the Clipboard call relies on.
        menu.Opened += (_, _) => copyPath.IsEnabled = tab.FilePath != null;
        header.ContextMenu = menu;
    }
}
