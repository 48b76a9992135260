/*
 * Runs a query tab's script against the open connection and handles the editor's autocompletion
 * popup and keyboard shortcuts. Shortcuts and buttons lead to ExecuteButton_Click or
 * PlanButton_Click, which pick the text with ScriptToRun. ExecuteButton_Click also analyses the
 * text and may ask the user to confirm through ConfirmExecution. ExecuteAsync then runs that text
 * on a worker thread. ExecuteAsync prepares the text, runs it, sorts the result tables into plans,
 * backups and ordinary results, and records history. The _busy flag and the _cts token source are
 * shared: _busy blocks a second run, and _cts is what Escape or the Cancel button cancels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;

namespace SqlManager
{
    public partial class SqlensView : UserControl, IResultHost
    {
        /// <summary>
        /// Called after typing to open completion without the user asking; editors over 400,000
        /// characters are skipped so each keystroke does not scan a huge text.
        /// </summary>
        private void DeferCompletion(QueryTab tab)
        {
            // Na bardzo dużych skryptach podpowiedzi nie otwierają się same
            if (tab.Editor.Document.TextLength > 400_000) return;

            // Background priority queues the check behind pending input and layout, so it runs
            // once the typed character is in the document.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The state is checked again when the callback runs, because by then a window may
                // already be open, focus may have moved or the tab may have been closed.
                if (tab.Completion == null && tab.Editor.IsKeyboardFocusWithin && AllTabs.Contains(tab))
                    ShowCompletion(tab, false);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Builds a completion window from the items _completion returns for the caret position;
        /// manual is true for an explicit request, and then the list opens even when nothing
        /// matches the typed prefix.
        /// </summary>
        private void ShowCompletion(QueryTab tab, bool manual)
        {
            // Any previous window is closed first, so a tab has at most one open completion
            // window.
            tab.Completion?.Close();

            var editor = tab.Editor;
            // start is the offset where the word being completed begins, and typed is the part of
            // it already entered; both are used below to anchor the window and preselect an item.
            var items = _completion.GetItems(editor.Text, editor.CaretOffset, out int start, out string typed);
            if (items.Count == 0) return;

            // Automatycznie lista otwiera się tylko wtedy, gdy coś pasuje do wpisanego początku
            if (!manual && typed.Length > 0
                && !items.Any(i => i.Text.StartsWith(typed, StringComparison.OrdinalIgnoreCase)))
                return;

            // With CloseWhenCaretAtBeginning set only in automatic mode, backspacing past the
            // start closes an automatic list, while a manual list stays open.
            var window = new CompletionWindow(editor.TextArea)
            {
                StartOffset = start,
                MinWidth = 320,
                Width = 480,
                CloseWhenCaretAtBeginning = !manual
            };
            window.CompletionList.IsFiltering = true;
            var data = window.CompletionList.CompletionData;

            // Ta sama nazwa i rodzaj – zostaje pozycja o najwyższym priorytecie
            var unique = new Dictionary<(string, CompletionKind), SqlCompletionData>(CompletionKeyComparer.Instance);
            // Duplicates are keyed by text and kind through CompletionKeyComparer; an item
            // replaces the stored one only if its priority is strictly higher, so on a tie the
            // first one seen stays.
            foreach (var item in items)
            {
                var key = (item.Text, item.Kind);
                if (!unique.TryGetValue(key, out var existing) || item.Priority > existing.Priority)
                    unique[key] = item;
            }
            // Items are sorted by text ignoring case, and within equal text the higher priority
            // comes first, so the preferred kind is listed first.
            foreach (var item in unique.Values
                         .OrderBy(i => i.Text, StringComparer.OrdinalIgnoreCase)
                         .ThenByDescending(i => i.Priority))
                data.Add(item);

            // The handler clears the tab's reference only if it still points to this window, so
            // closing an older window never drops a newer one.
            window.Closed += (_, _) =>
            {
                if (tab.Completion == window)
                    tab.Completion = null;
            };
            tab.Completion = window;
            window.Show();

            // SelectItem runs after Show and moves the selection to the best match for the typed
            // prefix.
            if (typed.Length > 0)
                window.CompletionList.SelectItem(typed);
            // In automatic mode a list with no matching selection is closed straight away instead
            // of being left open with nothing selected.
            if (!manual && window.CompletionList.SelectedItem == null)
                window.Close();
        }

        /// <summary>
        /// Window-wide shortcuts are checked in a fixed order, and the first handler that applies
        /// marks the key handled and returns; zoom and file keys go first through their helpers.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var mods = Keyboard.Modifiers;

            if (HandleZoomKeys(e, mods))
            {
                e.Handled = true;
                return;
            }

            // F5 / Ctrl+E – wykonanie skryptu
            if (e.Key == Key.F5 || e.Key == Key.E && mods == ModifierKeys.Control)
            {
                // Since && binds tighter than ||, F5 triggers with any modifiers while E needs
                // Control alone; Ctrl+Shift+E falls through to export below, and a disabled
                // Execute button still consumes the key.
                if (ExecuteButton.IsEnabled)
                    ExecuteButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // Esc – przerwanie łączenia albo wykonywanego zapytania
            if (e.Key == Key.Escape && IsConnecting)
            {
                // Cancelling a pending connect comes before cancelling a query, so Escape during
                // connecting never reaches CancelButton_Click.
                _connectCts?.Cancel();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape && _busy)
            {
                CancelButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (HandleFileKeys(e, mods))
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.N && mods == ModifierKeys.Control)
            {
                NewQueryTab(null, "");
                e.Handled = true;
                return;
            }
            if (e.Key == Key.H && mods == ModifierKeys.Control)
            {
                HistoryButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (e.Key == Key.E && mods == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                ExportToFileAsync();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.B && mods == ModifierKeys.Control)
            {
                OpenLibrary();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.L && mods == ModifierKeys.Control)
            {
                PlanButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (e.Key == Key.M && mods == ModifierKeys.Control)
            {
                // Ctrl+M flips the actual-plan checkbox, treating an indeterminate state as
                // unchecked, and reports the new state in the status bar.
                ActualPlanCheck.IsChecked = !ActualPlanCheck.IsChecked.GetValueOrDefault();
                SetStatus(ActualPlanCheck.IsChecked.GetValueOrDefault()
                    ? "Plan rzeczywisty: włączony"
                    : "Plan rzeczywisty: wyłączony");
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F && mods == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                OpenModuleSearch(SelectedWord());
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F1 && mods == ModifierKeys.Shift)
            {
                OpenUserDocs();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.P && mods == ModifierKeys.Control)
            {
                OpenPalette(null);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.P && mods == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                OpenPalette(">");
                e.Handled = true;
                return;
            }
            if (e.Key == Key.R && mods == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                // The shortcut opens the XRay view with only a document number taken from the
                // current selection, passing null for the other arguments.
                string number = SelectedDocumentNumber();
                OpenXRay(null, null, null, number);
                e.Handled = true;
                return;
            }

            // Ctrl+W / Ctrl+F4 – zamknięcie bieżącej zakładki
            if ((e.Key == Key.W || e.Key == Key.F4) && mods == ModifierKeys.Control)
            {
                // A query tab is closed if one is current; otherwise the documentation tab is
                // closed only if it is selected, and the key counts as handled either way.
                var current = CurrentTab;
                if (current != null)
                    CloseTab(current);
                else if (EditorTabs.SelectedItem == _docTab)
                    CloseDocTab();
                e.Handled = true;
                return;
            }

            // Ctrl+Tab / Ctrl+Shift+Tab – przełączanie zakładek
            if (e.Key == Key.Tab && mods.HasFlag(ModifierKeys.Control) && RealTabItems().Count() > 1)
            {
                // Cycling uses modulo arithmetic: with 3 tabs at index 2, Ctrl+Tab goes to
                // (2+1)%3=0, and Ctrl+Shift+Tab adds count-1 and goes to (2+2)%3=1, which steps
                // back one.
                var tabs = RealTabItems().ToList();
                int count = tabs.Count;
                // If the selected item is not among the real tabs, IndexOf gives -1 and Math.Max
                // turns it into 0.
                int index = Math.Max(0, tabs.IndexOf(EditorTabs.SelectedItem as TabItem ?? tabs[0]));
                EditorTabs.SelectedItem = tabs[(index + (mods.HasFlag(ModifierKeys.Shift) ? count - 1 : 1)) % count];
                CurrentTab?.Editor.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only signals the token of the current run; ExecuteAsync and RunBatches decide when to
        /// stop, and it does nothing before the first run.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

        /// <summary>
        /// Executes the selection or the whole script. Safe mode wraps changes in an open
        /// transaction, and it is used only when enabled, the script changes data, the script has
        /// no transaction control or module DDL, and _tranCount shows no open transaction.
        /// </summary>
        private async void ExecuteButton_Click(object sender, RoutedEventArgs e)
        {
            if (_conn == null || _busy) return;
            var tab = CurrentTab;
            if (tab == null) return;

            // startLine lets the analysis report line numbers of the full document even when only
            // a selection is run.
            var (sql, whole, startLine) = ScriptToRun(tab);
            if (string.IsNullOrWhiteSpace(sql)) return;

            var analysis = SqlSafety.Analyze(sql, startLine);

            // Tryb bezpieczny: zmiany danych wykonywane w transakcji, o ile skrypt
            // sam nie steruje transakcją i żadna nie jest już otwarta
            bool safe = SafeModeCheck.IsChecked == true && analysis.ModifiesData
                        && !analysis.HasTransactionControl && !analysis.HasModuleDdl && _tranCount == 0;

            // Nothing runs if the user declines; the analysis is passed on so ExecuteAsync can
            // take backups and snapshot modules.
            if (!ConfirmExecution(analysis, safe))
                return;

            await ExecuteAsync(tab, sql, whole,
                ActualPlanCheck.IsChecked == true ? PlanMode.Actual : PlanMode.None, safe, analysis);
        }

        /// <summary>
        /// Requests the estimated plan; with safe false and no analysis, ExecuteAsync takes no
        /// backups and writes no history, and no confirmation is shown because nothing is executed.
        /// </summary>
        private async void PlanButton_Click(object sender, RoutedEventArgs e)
        {
            if (_conn == null || _busy) return;
            var tab = CurrentTab;
            if (tab == null) return;

            var (sql, whole, _) = ScriptToRun(tab);
            if (string.IsNullOrWhiteSpace(sql)) return;

            await ExecuteAsync(tab, sql, whole, PlanMode.Estimated, false, null);
        }

        /// <summary>
        /// Wykonuje się zaznaczenie, a przy jego braku cały skrypt.
        /// Zwraca też 1-based numer linii pierwszego zaznaczonego znaku.
        /// </summary>
        private static (string Sql, bool Whole, int StartLine) ScriptToRun(QueryTab tab)
        {
            var editor = tab.Editor;
            // Any selection, even whitespace, wins over the whole text; the caller then drops
            // blank text. Whole is true only for the full text, and it later allows the dirty
            // marker to be cleared.
            if (editor.SelectionLength != 0)
                return (editor.SelectedText, false,
                    editor.Document.GetLineByOffset(editor.SelectionStart).LineNumber);
            return (editor.Text, true, 1);
        }

        /// <summary>
        /// Okno potwierdzenia zapytania modyfikującego na połączeniu produkcyjnym
        /// oraz przy wykryciu UPDATE/DELETE bez WHERE.
        /// </summary>
        private bool ConfirmExecution(SqlAnalysis a, bool safe)
        {
            // A prompt is needed on production for data or schema changes, and on any connection
            // when updates or deletes without WHERE were found; otherwise the method returns true
            // without a dialog.
            bool ask = IsProduction && (a.ModifiesData || a.HasDdl);
            if (a.Unfiltered.Count == 0 && !ask) return true;

            string nl = Environment.NewLine;
            var body = new StringBuilder();
            if (ask)
                body.Append($"Połączenie PRODUKCYJNE: {_profile?.Name} " +
                            $"({_conn?.DataSource}), baza {DatabaseCombo.SelectedItem}.{nl}{nl}")
                    .Append(a.ModifiesData ? "Skrypt zmienia dane" : "Skrypt zmienia strukturę bazy")
                    .Append(a.HasDdl && a.ModifiesData ? " i strukturę bazy" : "")
                    .Append('.').Append(nl).Append(nl);
            if (a.Unfiltered.Count > 0)
            {
                body.Append("⚠ Te instrukcje zmienią WSZYSTKIE wiersze tabeli (brak WHERE):").Append(nl);
                // Only the first 10 unfiltered statements are listed, and the rest are counted:
                // with 13 found, 10 lines appear and then a note about 3 more.
                foreach (var r in a.Unfiltered.Take(10))
                    body.Append("   • ").Append(r).Append(nl);
                if (a.Unfiltered.Count > 10)
                    body.Append($"   … i {a.Unfiltered.Count - 10} innych").Append(nl);
                body.Append(nl);
            }
            body.Append(safe
                ? "Tryb bezpieczny: zmiany zostaną wykonane w transakcji – po sprawdzeniu wyniku zatwierdzisz je albo wycofasz."
                : a.ModifiesData && !a.HasTransactionControl
                    ? "Zmiany zostaną zatwierdzone od razu (tryb bezpieczny jest wyłączony)."
                    : "");
            body.Append(nl).Append(nl).Append("Wykonać?");

            // Triple line breaks are shortened to double ones, which narrows the gap an empty
            // section leaves; No is the default button, so pressing Enter cancels.
            return MessageBox.Show(this, body.ToString().Replace(nl + nl + nl, nl + nl),
                       ask ? "Produkcja – potwierdź wykonanie" : "Zmiana wszystkich wierszy",
                       MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The single execution pipeline for running scripts and for estimated plans. analysis can
        /// be null, which turns off backups, module snapshots, confirmation-related messages and
        /// audit.
        /// </summary>
        private async Task ExecuteAsync(QueryTab tab, string sql, bool whole, PlanMode plan, bool safe, SqlAnalysis analysis = null)
        {
            bool aborted = false;
            List<string> backupIds = null;
            if (_conn == null) return;

            // A missing, non-numeric or non-positive row limit means no limit; a bad or negative
            // timeout becomes 300, while 0 passes through unchanged.
            int.TryParse(MaxRowsBox.Text, out int maxRows);
            if (maxRows <= 0) maxRows = int.MaxValue;
            if (!int.TryParse(TimeoutBox.Text, out int timeout) || timeout < 0) timeout = 300;

            var text = sql;

            // Kopia zapasowa zmienianych wierszy: zapytanie wstawiane tuż przed
            // zmieniającą instrukcją, w tym samym skrypcie.
            bool backups = analysis != null && analysis.Backups != null && analysis.Backups.Count > 0
                && plan != PlanMode.Estimated && _settings.RowBackup;
            // Maps backup id to its plan for backups whose query is embedded in the script; their
            // result tables are collected after the run.
            var inlinePlans = new Dictionary<int, BackupPlan>();
            if (backups)
            {
                var patched = new StringBuilder(sql);
                // The id is the position in the full Backups list, taken before filtering to
                // the inlinable ones, so ids can have gaps. The same id links the inserted query to its
                // result table through the "__sqlens_backup_<id>" column caption.
                foreach (var (b, i) in analysis.Backups.Select((b, i) => (Value: b, Id: i))
                             .Where(p => p.Value.Inline && p.Value.Sql is not null)
                             .OrderByDescending(p => p.Value.Offset))
                {
                    // Inserting from the highest offset down keeps the lower offsets valid: with
                    // offsets 10 and 50, inserting at 50 first does not shift position 10.
                    patched.Insert(b.Offset, b.InlineSql(i));
                    inlinePlans[i] = b;
                }
                text = patched.ToString();
            }

            // GO separators split the patched text into batches, and blank batches are dropped.
            var batches = GoSplitter.Split(text).Where(b => !string.IsNullOrWhiteSpace(b)).ToList();

            // Statistics are not gathered for an estimated plan, so the SHOWPLAN and STATISTICS
            // settings are never both added.
            bool stats = StatsCheck.IsChecked == true && plan != PlanMode.Estimated;

            var before = new List<string>();
            var after = new List<string>();
            if (safe) before.Add("BEGIN TRANSACTION;");
            if (stats)
            {
                before.Add("SET STATISTICS IO, TIME ON;");
                after.Add("SET STATISTICS IO, TIME OFF;");
            }
            if (plan == PlanMode.Estimated)
            {
                before.Add("SET SHOWPLAN_XML ON;");
                // Inserting at the front of after turns settings off in the reverse order of
                // before; with an actual plan and statistics, XML is turned off first and then
                // IO/TIME.
                after.Insert(0, "SET SHOWPLAN_XML OFF;");
            }
            if (plan == PlanMode.Actual)
            {
                before.Add("SET STATISTICS XML ON;");
                after.Insert(0, "SET STATISTICS XML OFF;");
            }

            // lock – AddMessage dopisuje do tej samej listy z wątku roboczego
            lock (_messages) _messages.Clear();
            // Filled by RunBatches on the worker thread and read here only after that task is
            // awaited.
            var tables = new List<DataTable>();

            // A fresh source for each run; CancelButton_Click and Escape cancel through _cts, and
            // the local token keeps this run's token.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The connection is copied to a local, so this run keeps using the same object even if
            // the field changes during the awaits.
            var conn = _conn;
            string database = DatabaseCombo.SelectedItem as string ?? conn.Database;
            var started = DateTime.Now;
            SetBusy(true);
            SetStatus(plan == PlanMode.Estimated ? "Plan wykonania: " + tab.Title + "..." : "Wykonywanie: " + tab.Title + "...");
            AddMessage($"-- Serwer: {conn.DataSource} ({_profile?.Name}), baza: {database}, {started:yyyy-MM-dd HH:mm:ss}");
            if (safe)
                AddMessage("-- Tryb bezpieczny: BEGIN TRANSACTION");
            if (plan == PlanMode.Estimated)
                AddMessage("-- Szacowany plan wykonania – zapytanie nie jest wykonywane");

            var sw = Stopwatch.StartNew();
            BeginBusyUi(plan == PlanMode.Estimated ? "Szacowanie planu wykonania…" : StageExecuting);
            bool hadError = false;
            long affected = 0;
            string kind = "Skrypt";
            _lastExecError = null;
            try
            {
                // Zerwane połączenie jest otwierane ponownie, z ostatnio wybraną bazą.
                if (conn.State != ConnectionState.Open)
                {
                    AddMessage("Połączenie zostało zerwane – ponowne łączenie...");
                    // Uses the profile's connect timeout or 15 when there is no profile, then
                    // returns to the database chosen in the combo, because a new session starts in
                    // its default database.
                    await SqlConnect.OpenAsync(conn, _profile?.ConnectTimeout ?? 15);
                    if (DatabaseCombo.SelectedItem is string selected)
                        await conn.ChangeDatabaseAsync(selected);
                }

                // Nieudana kopia zapasowa przerywa wykonanie skryptu.
                if (backups)
                {
                    SetBusyStage("Kopia zapasowa zmienianych wierszy…", true);
                    // Backups that are not inline are taken here as separate queries; inline ones
                    // are skipped because their queries run inside the script. If this fails,
                    // aborted is set and nothing below runs.
                    var (ok, ids) = await BackupRowsAsync(conn, analysis, inlinePlans.Values.ToHashSet(),
                        timeout, database, token);
                    SetBusyStage(StageExecuting, true);
                    backupIds = ids;
                    if (!ok)
                        aborted = true;
                }

                if (!aborted && plan != PlanMode.Estimated && analysis != null && analysis.HasModuleDdl)
                    OfferGitHubRepo(database);

                // Definicje modułów przed zmianą trafiają do historii – punkt odniesienia
                // do cofnięcia CREATE OR ALTER, a przy DROP jedyny zapis definicji.
                // Nie przy SHOWPLAN_XML (nie ma wykonania).
                IReadOnlyList<ModuleTarget> modules = Array.Empty<ModuleTarget>();
                if (!aborted && plan != PlanMode.Estimated && analysis != null
                    && (analysis.HasModuleDdl || analysis.HasDdl))
                {
                    // The before-change snapshot is labelled as before deletion when the text
                    // contains DROP of a procedure, function, view or trigger. The modules it
                    // returns are snapshotted again only after a successful, uncancelled run.
                    modules = await SnapshotModulesAsync(sql, database,
                        Regex.IsMatch(sql, @"\bDROP\s+(PROC|PROCEDURE|FUNCTION|VIEW|TRIGGER)\b",
                            RegexOptions.IgnoreCase) ? "przed usunięciem" : "przed zmianą");
                }

                if (!aborted)
                {
                    // Batches run on a pool thread so the UI stays responsive; before and after
                    // wrap the batches, and tables collects every result set, including plans and
                    // backup rows.
                    var r = await Task.Run(() => RunBatches(conn, batches, before, after, timeout, maxRows, tables, token));
                    hadError = r.anyError;
                    affected = r.affected;
                }
                else
                    AddMessage("Skrypt NIE został wykonany (przerwano po nieudanej kopii zapasowej).");

                // Definicje po poprawnej zmianie – aktualna treść w historii.
                if (!aborted && !hadError && !token.IsCancellationRequested && modules.Count > 0)
                    await SnapshotModulesAsync(sql, database, "po zmianie", modules);
            }
            catch (Exception ex)
            {
                hadError = true;
                // Keeps an error already recorded during the run and fills in the exception only
                // when none was; the message also goes to the messages pane.
                _lastExecError ??= ex;
                AddMessage(ex.Message);
            }
            finally
            {
                sw.Stop();
                // The stopwatch also counts backup and snapshot time, and busy mode ends even
                // after an exception.
                SetBusy(false);
            }

            bool cancelled = token.IsCancellationRequested;
            if (cancelled) AddMessage("Zapytanie anulowane przez użytkownika.");

            // Showplan tables are taken out of the ordinary results and shown in a plan tab, with
            // the XML read from the first column of each row; values that are not strings are
            // dropped.
            var plans = tables.Where(IsShowplan).ToList();
            foreach (var t in plans) tables.Remove(t);

            var extraTabs = new List<TabItem>();
            if (plans.Count > 0)
            {
                // Szacowany i rzeczywisty plan wykonania (SSMS: Display Estimated / Actual Execution Plan)
                var xml = plans.SelectMany(t => t.Rows.Cast<DataRow>())
                    .Select(r => r[0] as string).OfType<string>().ToList();
                extraTabs.Add(new TabItem
                {
                    Header = IconHeader("\uE9D2", ThemeManager.Brush("AccentBrush"),
                        plan == PlanMode.Estimated ? "Plan szacowany" : "Plan wykonania", xml.Count.ToString()),
                    Content = new PlanView(xml, plan == PlanMode.Actual, OpenScriptTab)
                });
            }

            if (stats)
            {
                var statsTab = BuildStatisticsTab();
                if (statsTab != null) extraTabs.Add(statsTab);
            }

            if (inlinePlans.Count > 0)
            {
                // Wiersze kopii zapasowej zapisywane są osobno i nie trafiają do zakładek wyników.
                var done = new HashSet<int>();
                // Backup result tables are found by the marker caption of their first column, and
                // the id after the prefix picks the plan. The marker column is removed before
                // saving, and each saved id is added to backupIds.
                foreach (var bt in tables.Where(t => t.Columns.Count > 0
                                                     && t.Columns[0].Caption.StartsWith("__sqlens_backup_")).ToList())
                {
                    tables.Remove(bt);
                    if (int.TryParse(bt.Columns[0].Caption.Substring("__sqlens_backup_".Length), out int id)
                        && inlinePlans.TryGetValue(id, out var bp))
                    {
                        bt.Columns.RemoveAt(0);
                        done.Add(id);
                        string saved = await SaveBackupAsync(bp, bt, conn, database);
                        if (saved != null)
                            (backupIds ??= new List<string>()).Add(saved);
                    }
                }
                foreach (var (id, bp) in inlinePlans)
                {
                    // An inline plan with no matching result means its statement never ran, for
                    // example after an earlier error; no message is written when the run was
                    // aborted, because that was already reported.
                    if (!done.Contains(id) && !aborted)
                        AddMessage(
                            $"-- Kopia zapasowa: {bp.Statement} {bp.Target} (linia {bp.Line}) – instrukcja nie została wykonana, brak kopii.");
                }

                // Names are renumbered after the backup tables are removed, so the remaining
                // results read Wynik 1, Wynik 2 without gaps.
                for (int i = 0; i < tables.Count; i++)
                    tables[i].TableName = $"Wynik {i + 1}";
            }

            // Bieżący poziom transakcji
            int tc = await QueryTranCountAsync();

            // In safe mode, zero open transactions after the run means the server rolled back, so
            // nothing changed; otherwise the user must commit or roll back.
            if (safe)
            {
                if (tc > 0)
                    AddMessage(hadError
                        ? "Tryb bezpieczny: wystąpił błąd – zmiany są w otwartej transakcji. Zalecane: Wycofaj."
                        : $"Tryb bezpieczny: zmienione wiersze: {affected}. " +
                          "Sprawdź wynik i kliknij „Zatwierdź” (COMMIT) albo „Wycofaj” (ROLLBACK).");
                else
                    AddMessage("Tryb bezpieczny: transakcja została wycofana przez serwer (błąd w skrypcie) – nic nie zmieniono.");
            }

            AddMessage($"Czas wykonania: {sw.Elapsed:hh\\:mm\\:ss\\.fff}");

            // Przy dużych wynikach budowanie zakładek chwilę trwa
            if (tables.Sum(t => t.Rows.Count) > 20_000)
            {
                SetBusyStage("Wyświetlanie wyników…", canCancel: false);
                await YieldToRender();
            }
            // The error flag is also set when safe mode left a transaction open on a normal run
            // that returned no result sets.
            ShowResults(tab, tables, hadError || (safe && tc > 0 && plan == PlanMode.None && tables.Count == 0), extraTabs);
            EndBusyUi();
            SetTranState(tc, affected);

            TimeText.Text = $"{sw.Elapsed:hh\\:mm\\:ss\\.fff}";
            SetStatus(!hadError ?
                          (cancelled ? "Anulowano" :
                              plan == PlanMode.Estimated ? "Plan wykonania gotowy" :
                                  "Zakończono pomyślnie. Wyników: " + tables.Count +
                                  ", wierszy: " + tables.Sum(t => t.Rows.Count) +
                                  (affected > 0 ? ", zmienionych: " + affected : "")) :
                          "Zakończono z błędami");

            // Edytor traci znacznik zmian po pomyślnym, pełnym wykonaniu skryptu
            if (!hadError && !cancelled && whole && tab.Dirty && plan != PlanMode.Estimated)
            {
                // Only a complete, successful, uncancelled run of the whole text, not a selection
                // or an estimated plan, clears the unsaved marker.
                tab.Dirty = false;
                tab.UpdateHeader();
            }

            // Szacowanie planu nie wykonuje zapytania i nie trafia do historii
            if (plan != PlanMode.Estimated && !aborted)
            {
                // Rows counts returned rows plus affected rows; a run aborted by a failed backup
                // is not recorded.
                var entry = new HistoryEntry
                {
                    Time = started,
                    Profile = _profile?.Name,
                    Server = conn.DataSource,
                    Database = database,
                    Sql = sql.Trim(),
                    DurationMs = (long)sw.Elapsed.TotalMilliseconds,
                    Rows = tables.Sum(t => (long)t.Rows.Count) + affected,
                    Results = tables.Count,
                    Error = hadError,
                    Cancelled = cancelled,
                    Kind = kind,
                    Backups = backupIds
                };
                AppendHistory(entry);

                // Audyt: operacje zmieniające dane i strukturę na połączeniach produkcyjnych.
                if (IsProduction && analysis != null && (analysis.ModifiesData || analysis.HasDdl))
                {
                    // These changes to entry come after AppendHistory has been called; the audit
                    // record counts only affected rows and notes whether the changes are waiting
                    // in an open transaction.
                    entry.Rows = affected;
                    entry.Kind = safe && tc > 0 ? "Skrypt (w transakcji)" : "Skrypt";
                    AppendAudit(entry);
                }

                // Podłączone narzędzia dostają wpis historii i przyczynę ewentualnego błędu.
                RaiseQueryExecuted(entry,
                    _lastExecError,
                    analysis != null && (analysis.ModifiesData || analysis.HasDdl));
            }

            // Po instrukcjach DDL odświeżane jest także drzewo obiektów
            _stateChanged = true;
            // The refresh is told whether the executed text matched DdlRegex, and it always runs,
            // even after an error or cancellation.
            bool ddl = DdlRegex.IsMatch(sql);
            await RefreshAfterExecuteAsync(ddl);
        }

        /// <summary>
        /// A showplan result set is recognised by having exactly one column captioned
        /// ShowplanColumn.
        /// </summary>
        private static bool IsShowplan(DataTable t) =>
            t.Columns.Count == 1 && t.Columns[0].Caption == ShowplanColumn;
    }
}
