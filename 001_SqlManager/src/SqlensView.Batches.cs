/*
 * Runs SQL batches on an open SqlConnection and copies each result set into a DataTable, with a
 * row cap, cancellation and a shared progress counter. It also turns collected statistics messages
 * into a summary tab and shows results and messages in the tab that owns the query. The rest of
 * the code tracks and ends open transactions, guards safe mode, handles the busy state and
 * closing, and loads, migrates and writes settings. The worker-side methods share _messages, which
 * is locked on every access, and _rowsRead, which is updated with Interlocked. BuildStatisticsTab
 * removes per-table statistics lines from _messages, so text that ShowResults joins after it no
 * longer contains those lines.
 */
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Data.SqlClient;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    /// <summary>
    /// Runs the before batches, then each user batch in turn, then the after batches, all on one
    /// connection. anyError is true when at least one batch raised a SqlException.
    /// </summary>
    private (bool anyError, long affected) RunBatches(SqlConnection conn, List<string> batches, List<string> before,
        List<string> after, int timeout, int maxRows, List<DataTable> tables, CancellationToken token)
    {
        // anyError is set only by a SqlException raised while cancellation was not requested;
        // rowsAffected sums only positive per-batch counts.
        bool anyError = false;
        long rowsAffected = 0;
        try
        {
            // Preparation batches have no catch of their own, so a failure here skips every user
            // batch and escapes RunBatches, though the finally block still runs the after batches
            // first.
            foreach (var prep in before)
            {
                using var cmd = new SqlCommand(prep, conn) { CommandTimeout = timeout };
                cmd.ExecuteNonQuery();
            }

            foreach (var batch in batches)
            {
                // Cancellation is checked between batches; breaking here still lets the finally
                // block run the after batches.
                if (token.IsCancellationRequested) break;
                try
                {
                    using var cmd = new SqlCommand(batch, conn) { CommandTimeout = timeout };
                    // The handler fires once per completed statement, so a script of several
                    // statements adds one row-count message for each.
                    cmd.StatementCompleted += (_, a) => AddMessage($"({a.RecordCount} wierszy)");
                    // anulowanie przerywa także otwarty reader – nie tylko read-loop
                    using var cancelReg = token.Register(() =>
                    {
                        // Exceptions from Cancel are swallowed so the token callback cannot throw
                        // back into whatever code cancelled the token.
                        try { cmd.Cancel(); } catch { }
                    });
                    // This decides what happens when the row cap is hit: a single SELECT is
                    // cancelled, while a multi-statement script is drained so its later statements
                    // still run.
                    bool isSelect = SqlSafety.IsSingleSelect(batch);
                    bool limitReached = false;
                    using var reader = cmd.ExecuteReader();
                    // Inside a do-while, continue jumps to the loop condition, so result sets
                    // without columns are skipped but NextResult still advances.
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        // A result set whose first column has this prefix is read with a cap of
                        // 100001 rows instead of maxRows and never goes through the truncation
                        // handling below.
                        bool backup = reader.GetName(0).StartsWith("__sqlens_backup_");
                        int limit = backup ? 100001 : maxRows;
                        // Passing tables.Count + 1 numbers names across all batches, so the third
                        // result set of the run is named "Wynik 3" even if it comes from a later
                        // batch.
                        var table = ReadTable(reader, limit, tables.Count + 1, token);
                        table.ExtendedProperties["sql"] = batch;
                        // conn.Database is read after the batch ran, so a USE inside the batch is
                        // reflected in the stored name.
                        table.ExtendedProperties["db"] = conn.Database;
                        tables.Add(table);
                        // ReadTable sets "truncated" only after it has actually read one row
                        // beyond the cap.
                        if (!backup
                            && table.ExtendedProperties["truncated"] is bool tr && tr)
                        {
                            if (isSelect)
                            {
                                // pojedynczy SELECT: dalszych wierszy nie pobieramy – anulujemy polecenie (nie połączenie).
                                table.ExtendedProperties["more"] = true;
                                AddMessage($"{table.TableName}: pokazano pierwsze {maxRows:N0} wierszy (limit) " +
                                           $"– dalszych nie pobierano z serwera.");
                                limitReached = true;
                                // Cancelling the command stops the server from streaming more
                                // rows, and break leaves the result-set loop, so any further
                                // result sets of this batch are not read.
                                try { cmd.Cancel(); } catch { }
                                break;
                            }
                            // skrypt (wiele instrukcji): przerwanie odczytu zatrzymałoby dalsze instrukcje,
                            // więc pozostałe wiersze są odbierane i pomijane.
                            SetBusyStageFromWorker($"Pomijanie dalszych wierszy ({table.TableName}) – dodaj TOP / WHERE, aby tego uniknąć…");
                            // Drained rows go to _rowsRead in steps of 1000 plus the remainder;
                            // with 2500 drained rows the loop adds 1000 twice and the line after
                            // it adds 500.
                            long skipped = 0;
                            while (!token.IsCancellationRequested && reader.Read())
                                if (++skipped % 1000 == 0) Interlocked.Add(ref _rowsRead, 1000);
                            Interlocked.Add(ref _rowsRead, skipped % 1000);
                            SetBusyStageFromWorker(StageExecuting);
                            AddMessage($"{table.TableName}: pokazano pierwsze {maxRows:N0} wierszy (limit). " +
                                       $"Skrypt ma kilka instrukcji, więc pozostałe {skipped:N0} wierszy " +
                                       $"zostało odebranych z serwera i pominiętych – przy dużych tabelach dodaj TOP / WHERE.");
                        }
                    } while (!token.IsCancellationRequested && reader.NextResult());
                    // After a cancel, closing the reader may throw, so that is ignored, and
                    // continue skips the RecordsAffected sum for this batch.
                    if (limitReached)
                    {
                        try
                        {
                            reader.Close();
                        }
                        catch { }
                        continue;
                    }
                    // affected dla SELECT = -1 → sumujemy tylko dodatnie wartości
                    reader.Close();
                    // RecordsAffected is read only after Close, because the reader sets it only
                    // once all results have been processed.
                    if (reader.RecordsAffected > 0)
                        rowsAffected += reader.RecordsAffected;
                }
                catch (SqlException ex) when (!token.IsCancellationRequested)
                {
                    // _lastExecError keeps the first SqlException it holds, and later errors only
                    // add messages.
                    anyError = true;
                    _lastExecError ??= ex;
                    foreach (SqlError err in ex.Errors)
                        AddMessage($"Msg {err.Number}, poziom {err.Class}, stan {err.State}, linia {err.LineNumber}:" +
                                   $"{Environment.NewLine}{err.Message}");
                    // If the error closed the connection, the remaining batches are abandoned;
                    // otherwise the next batch runs.
                    if (conn.State != ConnectionState.Open) break;
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                    // During cancellation any exception, including a SqlException excluded by the
                    // filter above, ends the loop silently.
                    break;
                }
            }
        }
        finally
        {
            // After batches run even when the preparation or the user batches failed. Each one is
            // isolated by its own catch and uses a fixed 30-second timeout instead of the user's
            // timeout.
            foreach (var post in after)
            {
                try
                {
                    if (conn.State != ConnectionState.Open) break;
                    using var cmd = new SqlCommand(post, conn) { CommandTimeout = 30 };
                    cmd.ExecuteNonQuery();
                }
                catch { }
            }
        }
        return (anyError, rowsAffected);
    }

    /// <summary>
    /// Columns are named c0, c1 and so on, with the server's name in Caption, so duplicate or empty
    /// column names cannot collide. Up to maxRows rows are loaded, and the row read past the cap is
    /// consumed but not added.
    /// </summary>
    private DataTable ReadTable(SqlDataReader reader, int maxRows, int index, CancellationToken token)
    {
        var table = new DataTable($"Wynik {index}");
        int fieldCount = reader.FieldCount;
        for (int i = 0; i < fieldCount; i++)
        {
            Type type;
            // If the provider reports no type or throws, the column falls back to object, so any
            // value can still be stored.
            try { type = reader.GetFieldType(i) ?? typeof(object); }
            catch { type = typeof(object); }
            var column = table.Columns.Add("c" + i, type);
            string name = reader.GetName(i);
            column.Caption = string.IsNullOrEmpty(name) ? "(Brak nazwy kolumny)" : name;
        }

        // One buffer is reused for every row and overwritten by GetValues or by the per-field
        // fallback.
        var values = new object[fieldCount];
        int count = 0, pending = 0;
        bool warnedTyped = false;
        // wypełnianie tabeli bez zdarzeń i sprawdzania ograniczeń per-wiersz
        table.BeginLoadData();
        while (!token.IsCancellationRequested && reader.Read())
        {
            // The check runs only after Read returns true, so a result with exactly maxRows rows
            // is not truncated; with maxRows 0, the first row alone marks the table truncated and
            // the table stays empty.
            if (count >= maxRows)
            {
                table.ExtendedProperties["truncated"] = true;
                break;
            }
            // GetValues czyta wszystkie pola naraz; przy nieobsługiwanym typie kolumny czytamy pole po polu.
            try
            {
                reader.GetValues(values);
            }
            catch
            {
                // Fields that cannot be read become DBNull, and only the first such column in the
                // table produces a warning message.
                for (int i = 0; i < fieldCount; i++)
                {
                    try
                    {
                        values[i] = reader.GetValue(i);
                    }
                    catch
                    {
                        values[i] = DBNull.Value;
                        if (!warnedTyped)
                        {
                            AddMessage($"Wynik {index}: kolumna \"{table.Columns[i].Caption}\" ma " +
                                       $"nieobsługiwany typ – pominięto wartości.");
                            warnedTyped = true;
                        }
                    }
                }
            }
            // With acceptChanges set to true, the loaded rows start in the Unchanged state.
            table.LoadDataRow(values, true);
            count++;
            // licznik paska postępu co 1000 wierszy (per-wiersz Interlocked.Increment to stały koszt na
            // każdym zapytaniu)
            if (++pending == 1000)
            {
                Interlocked.Add(ref _rowsRead, pending);
                pending = 0;
            }
        }
        // This flushes the rows left over from the 1000-row steps, including after a cancel or a
        // truncation break.
        Interlocked.Add(ref _rowsRead, pending);
        table.EndLoadData();
        return table;
    }

    /// <summary>
    /// Each message is classified as a per-table IO line (name group t, key/value pairs in rest),
    /// an execution or parse-and-compile time line, or ordinary text. Counters are summed per table
    /// name, ignoring case. Returns null if no table lines appear and execution CPU and elapsed are
    /// both zero, so compile-only times give no tab.
    /// </summary>
    private TabItem BuildStatisticsTab()
    {
        var byTable = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        long cpu = 0, elapsed = 0, compCpu = 0, compElapsed = 0;
        lock (_messages)
        {
            var rest = new List<string>();
            foreach (var m in _messages)
            {
                var match = StatsTableRegex.Match(m.Trim());
                if (match.Success)
                {
                    if (!byTable.TryGetValue(match.Groups["t"].Value, out var counters))
                        byTable[match.Groups["t"].Value] = counters = new(StringComparer.OrdinalIgnoreCase);
                    foreach (Match pair in StatsPairRegex.Matches(match.Groups["rest"].Value))
                    {
                        var key = pair.Groups["k"].Value.Trim();
                        // The same key on repeated lines for one table accumulates; for example,
                        // two lines with logical reads 40 and 60 give 100.
                        counters[key] = counters.GetValueOrDefault(key) + long.Parse(pair.Groups["v"].Value);
                    }
                    continue; // tabele → wyłącznie w zakładce „Statystyki”
                }
                var t = StatsTimeRegex.Match(m);
                if (t.Success && (m.Contains("Execution Times") || m.Contains("parse and compile")))
                {
                    if (m.Contains("parse and compile"))
                    {
                        compCpu += long.Parse(t.Groups["cpu"].Value);
                        compElapsed += long.Parse(t.Groups["el"].Value);
                    }
                    else
                    {
                        cpu += long.Parse(t.Groups["cpu"].Value);
                        elapsed += long.Parse(t.Groups["el"].Value);
                    }
                    continue;
                }
                rest.Add(m);
            }
            // This return happens before the Clear below, so _messages is left untouched when
            // there is nothing to summarise.
            if (byTable.Count == 0 && cpu == 0 && elapsed == 0) return null;

            long totalReads = byTable.Values.Sum(d => d.GetValueOrDefault("logical reads"));
            long totalPhysical = byTable.Values.Sum(d => d.GetValueOrDefault("physical reads"));
            // Logical reads are counted in 8 KB pages, so the MB figure is pages × 8 / 1024; for
            // example, 12800 pages ≈ 100.0 MB.
            rest.Add($"Statystyki: odczyty logiczne {totalReads:N0} stron (≈ {totalReads * 8 / 1024.0:N1} MB), " +
                     $"fizyczne {totalPhysical:N0}; CPU {cpu:N0} ms, czas {elapsed:N0} ms; " +
                     $"kompilacja: CPU {compCpu:N0} ms, czas {compElapsed:N0} ms");
            // The statistics lines are replaced by the other messages plus one summary line, and
            // the original order of the other messages is kept.
            _messages.Clear();
            _messages.AddRange(rest);
        }

        var table = new DataTable("Statystyki");
        // The local helper names columns c0, c1 and so on in the order they are added, matching
        // the ReadTable naming, and puts the visible label in Caption.
        void Col(string caption, Type type) => table.Columns.Add("c" + table.Columns.Count, type).Caption = caption;
        Col("Tabela", typeof(string));
        Col("Skany", typeof(long));
        Col("Odczyty logiczne", typeof(long));
        Col("Odczyty logiczne [MB]", typeof(decimal));
        Col("Odczyty fizyczne", typeof(long));
        Col("Read-ahead", typeof(long));
        Col("LOB logiczne", typeof(long));
        Col("LOB fizyczne", typeof(long));
        // Tables with the most logical reads come first; a table without that counter sorts as 0.
        foreach (var (name, c) in byTable.OrderByDescending(x => x.Value.GetValueOrDefault("logical reads")))
        {
            long reads = c.GetValueOrDefault("logical reads");
            table.Rows.Add(name, c.GetValueOrDefault("Scan count"), reads,
                Math.Round(reads * 8 / 1024m, 2), c.GetValueOrDefault("physical reads"),
                c.GetValueOrDefault("read-ahead reads"), c.GetValueOrDefault("lob logical reads"),
                c.GetValueOrDefault("lob physical reads"));
        }
        // The time row puts CPU in the logical-reads column and elapsed time in the physical-reads
        // column, and fills every other typed cell with DBNull.
        table.Rows.Add("(czas) CPU / całkowity [ms]", DBNull.Value, cpu, DBNull.Value, elapsed, DBNull.Value, DBNull.Value, DBNull.Value);
        table.AcceptChanges();
        // The header count is the number of distinct tables, not counting the time row.
        return new TabItem { Header = IconHeader("\uE9D9", ThemeManager.Brush("AccentBrush"), "Statystyki", byTable.Count.ToString(), false), Content = new ResultView(table, null, this) };
    }

    private void StatsCheck_Click(object sender, RoutedEventArgs e)
    {
        // Only the in-memory setting changes here; _stateChanged marks it for a later save.
        _settings.Statistics = StatsCheck.IsChecked == true;
        _stateChanged = true;
    }

    /// <summary>
    /// Pokazuje wyniki batcha w przekazanej zakładce (może to nie być bieżąca – wykonanie mogło się
    /// skończyć po przełączeniu na inną zakładkę): wyniki i komunikaty.
    /// Zakładki „pinned” utrzymane. Odświeżenie ekranu tylko dla widocznej zakładki.
    /// </summary>
    private void ShowResults(QueryTab owner, List<DataTable> tables, bool showMessages,
        IReadOnlyList<TabItem> extraTabs = null)
    {
        SaveShownResults();
        // Every result tab except one tagged as a pinned ResultTab is removed from the owner.
        owner.Results.RemoveAll(t => t.Tag is not ResultTab { Pinned: true });
        var fresh = new List<TabItem>();
        if (tables.Count > 0)
            fresh.Add(CreateResultTab(owner, tables.Select(t => new ResultView(t, AllResultViews, this)).ToList()));
        if (extraTabs != null)
            foreach (var tab in extraTabs)
            {
                MakeClosable(tab);
                fresh.Add(tab);
            }
        // New tabs go in front, so kept pinned tabs end up after them.
        owner.Results.InsertRange(0, fresh);

        // The message snapshot is taken under the lock because worker code may still be calling
        // AddMessage.
        lock (_messages)
            owner.Messages = string.Join(Environment.NewLine, _messages);

        // The messages tab is chosen when asked for or when there is no new tab to show.
        owner.SelectedResult = showMessages || fresh.Count == 0 ? MessagesTab : fresh[0];
        // Only an owner that is on screen is re-rendered; otherwise the results wait in its
        // QueryTab and the status line points the user there.
        if (owner == _resultsOwner || owner == CurrentTab)
            RenderResults(owner);
        ToggleResultsPanel(EditorTabs.SelectedItem == _docTab);
        if (owner != _resultsOwner)
            SetStatus($"Wyniki zapytania „{owner.Title}” są w jego zakładce");
    }

    // === Transakcja / tryb bezpieczny ======================================================

    private async Task RefreshAfterExecuteAsync(bool reloadMetadata)
    {
        if (_conn == null || _conn.State != ConnectionState.Open) return;
        // Wykaz wyświetla domyślną bazę sesji (to, co zobaczy zapytanie bez USE).
        try
        {
            // A batch may have switched databases with USE, so the combo is compared with the
            // session's current database.
            if (!string.Equals(DatabaseCombo.SelectedItem as string,
                    _conn.Database, StringComparison.OrdinalIgnoreCase))
            {
                var active = _active;
                // A database missing from the list is added and the list is re-sorted, ignoring
                // case, before it is selected.
                if (active != null && !active.Databases.Contains(_conn.Database, StringComparer.OrdinalIgnoreCase))
                {
                    active.Databases = active.Databases.Append(_conn.Database)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                    // The flag is true only while ItemsSource is being replaced.
                    _loadingDatabases = true;
                    DatabaseCombo.ItemsSource = active.Databases;
                    _loadingDatabases = false;
                }
                SelectDatabaseQuietly(_conn.Database);
                var current = DatabaseCombo.SelectedItem as string ?? _conn.Database;
                if (_active != null)
                {
                    _active.Database = current;
                    _appliedDatabase = (_active, current);
                }
                if (_profile != null) _settings.LastDatabases[_profile.Name] = current;
                BindCurrentTab();
                UpdateTitle();
                // A database change forces a metadata reload even if the caller did not ask for
                // one.
                reloadMetadata = true;
            }
        }
        catch { }

        if (reloadMetadata) await LoadMetadataAsync(true);
    }

    private async Task<int> QueryTranCountAsync()
    {
        if (_conn == null || _conn.State != ConnectionState.Open) return 0;
        try
        {
            await using var cmd = new SqlCommand("SELECT @@TRANCOUNT", _conn);
            object ret = await cmd.ExecuteScalarAsync();
            // @@TRANCOUNT is an int; any failure is reported as 0, so the indicator then shows no
            // open transaction.
            return ret != null ? (int)ret : 0;
        }
        catch
        {
            return 0;
        }
    }

    private void SetTranState(int tranCount, long addAffected = 0)
    {
        _tranCount = tranCount;
        if (tranCount > 0)
        {
            // The start time is kept from when the count first went above zero, and changed rows
            // accumulate across runs until the count drops to 0, which resets both.
            _tranSince ??= DateTime.Now;
            _pendingRows += addAffected;
            _tranTimer.Start();
        }
        else
        {
            _tranSince = null;
            _pendingRows = 0;
            _tranTimer.Stop();
        }
        UpdateTranInfo();
    }

    private void UpdateTranInfo()
    {
        if (_tranCount <= 0 || _tranSince == null)
        {
            TranInfo.Text = "";
            return;
        }
        var span = DateTime.Now - _tranSince.Value;
        // With 2 open levels, 15 rows and 75 min 5 s the text ends "(2) · zmienione wiersze: 15 ·
        // 75:05", because minutes are total minutes and are not wrapped at 60.
        TranInfo.Text = "⚠ Otwarta transakcja" + (_tranCount > 1 ? $" ({_tranCount})" : "")
                        + (_pendingRows > 0 ? $" · zmienione wiersze: {_pendingRows}" : "")
                        + $" · {(int)span.TotalMinutes}:{span.Seconds:00}";
    }

    /// <summary>
    /// The returned Task is not awaited; EndTransactionAsync catches its own command errors.
    /// </summary>
    private void CommitButton_Click(object sender, RoutedEventArgs e) => EndTransactionAsync(true);

    private void RollbackButton_Click(object sender, RoutedEventArgs e) => EndTransactionAsync(false);

    private async Task EndTransactionAsync(bool commit)
    {
        if (_conn == null || _busy) return;
        // The row count is captured before the command, for the message and the audit entry.
        var rows = _pendingRows;
        try
        {
            await using var cmd = new SqlCommand(commit
                    ? "WHILE @@TRANCOUNT > 0 COMMIT TRANSACTION;"
                    : "IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;",
                _conn);
            await cmd.ExecuteNonQueryAsync();
            string message = commit
                ? "COMMIT – zatwierdzono zmiany" + (rows > 0 ? $" ({rows} wierszy)" : "") + "."
                : "ROLLBACK – wycofano zmiany" + (rows > 0 ? $" ({rows} wierszy)" : "") + ".";
            MessagesBox.AppendText($"{Environment.NewLine}-- {DateTime.Now:HH:mm:ss} {message}");
            MessagesBox.ScrollToEnd();
            SetStatus(message);
            if (IsProduction)
                AppendAudit(new HistoryEntry { Time = DateTime.Now, Profile = _profile?.Name,
                                    Server = _conn.DataSource, Database = _conn.Database,
                                    Sql = commit ? "COMMIT TRANSACTION" : "ROLLBACK TRANSACTION",
                                    Rows = rows, Kind = commit ? "COMMIT" : "ROLLBACK" });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message + (commit ? Environment.NewLine + Environment.NewLine +
                "Po błędzie w skrypcie transakcji często nie da się zatwierdzić – użyj „Wycofaj”." : ""),
                commit ? "Błąd zatwierdzania" : "Błąd wycofywania", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The count is queried again after success or failure, so the indicator follows the server
        // rather than what was assumed.
        int tran = await QueryTranCountAsync();
        SetTranState(tran);
    }

    private void SafeModeCheck_Click(object sender, RoutedEventArgs e)
    {
        bool on = SafeModeCheck.IsChecked == true;
        // On a production connection the choice is never written to _settings; declining the
        // prompt ticks the box again.
        if (IsProduction)
        {
            if (!on && MessageBox.Show(this,
                    "Wyłączyć tryb bezpieczny dla połączenia produkcyjnego? Zmiany danych będą " +
                    "zatwierdzane od razu.", "Tryb bezpieczny", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                SafeModeCheck.IsChecked = true;
            return;
        }
        _settings.SafeMode = on;
        _stateChanged = true;
    }

    private bool ConfirmOpenTransaction(bool all = false)
    {
        // A non-empty TranInfo means the current session has an open transaction; with all set,
        // other sessions with TranCount > 0 also trigger the prompt.
        if (string.IsNullOrEmpty(TranInfo.Text) && (!all || !_sessions.Any(s => s != _active && s.TranCount > 0)))
            return true;
        return MessageBox.Show(this,
            "Jest otwarta transakcja. Rozłączenie spowoduje jej wycofanie (ROLLBACK). Kontynuować?",
            "Otwarta transakcja",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void AddMessage(string msg)
    {
        // The lock is needed because worker code adds messages while the UI thread may be reading
        // them.
        lock (_messages)
            _messages.Add(msg);
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        ExecuteButton.IsEnabled = !busy && _conn != null;
        CancelButton.IsEnabled = busy;
        // Connecting and switching profile or database are blocked while busy, because RunBatches
        // uses the connection for the whole run.
        ConnectButton.IsEnabled = ProfilesCombo.IsEnabled = DatabaseCombo.IsEnabled = !busy;
        Cursor = busy ? Cursors.AppStarting : null;
    }

    private void SetStatus(string text) => StatusText.Text = text;

    public bool TryClose()
    {
        // Once closed, further calls succeed without prompting.
        if (_closed) return true;
        // Po resecie fabrycznym zamykamy połączenia bez pytań i bez zapisu ustawień.
        if (_factoryReset)
        {
            // Each Dispose has its own catch, so one failing connection does not stop the others
            // from closing.
            foreach (var s in _sessions) { try { s.Conn.Dispose(); } catch { } }
            Detach();
            return true;
        }
        // Closing is refused while busy or when the user declines to lose open transactions in any
        // session.
        if (_busy || !ConfirmOpenTransaction(all: true)) return false;
        if (SqlensHost.Embedded && !ConfirmCloseUnsavedTabs())
            return false;
        // The save is synchronous so the file is written before the connections go away.
        SaveSettings(true);
        foreach (var s in _sessions) { try { s.Conn.Dispose(); } catch { } }
        Detach();
        return true;
    }

    private static Settings LoadSettings()
    {
        try
        {
            if (File.Exists(SettingsPath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(SettingsPath), SettingsJson) ?? new Settings();
        }
        catch { }
        // Ignorujemy niepoprawny plik (np. po uszkodzonym zapisie przerywanym w połowie).
        return new Settings();
    }

    private void MigrateLegacySettings()
    {
        // Migration runs only when no connection store exists and a legacy server name is set.
        if (ConnectionStore.Exists || string.IsNullOrWhiteSpace(_settings.Server)) return;
        var migrated = new ConnectionProfile
        {
            Name = _settings.Server, Server = _settings.Server, Auth = _settings.Auth,
            Login = _settings.Login ?? "", TrustCert = _settings.TrustCert, SavePassword = false
        };
        // If the store cannot be saved, the legacy settings are left as they are.
        try { ConnectionStore.Save(new[] { migrated }); } catch { return; }
        _settings.Profile = migrated.Name;
        if (_settings.Database != null) _settings.LastDatabases[migrated.Name] = _settings.Database;
        // Clearing Server stops the migration from running again.
        _settings.Server = null;
    }

    private void SaveSettings(bool sync = false)
    {
        // Po resecie fabrycznym plik ustawień jest usunięty i nie należy go odtwarzać.
        if (_factoryReset) return;
        try
        {
            // Embedded mode stores no profile or tabs; the selected database and query are
            // cleared.
            _settings.Profile = SqlensHost.Embedded ? null : _profile?.Name ?? (ProfilesCombo.SelectedItem as ConnectionProfile)?.Name;
            _settings.Database = null;
            _settings.Query = null;
            _settings.Tabs = SqlensHost.Embedded ? null : CaptureTabs();
            _settings.SelectedTab = SqlensHost.Embedded ? 0 : CaptureSelectedTab();
            // A non-numeric or negative entry falls back to 10000 rows, or to FilterCategoryLimit
            // for the timeout.
            _settings.MaxRows = int.TryParse(MaxRowsBox.Text, out int mr) && mr >= 0 ? mr : 10000;
            _settings.Timeout = int.TryParse(TimeoutBox.Text, out int to) && to >= 0 ? to : FilterCategoryLimit;
            _settings.Statistics = StatsCheck.IsChecked == true;
            _settings.XlDates = ResultView.XlDates;
            _settings.XlDatesRaw = ResultView.XlDatesRaw;
            _settings.ObjectNames = ResultView.ObjectNames;
            string json = JsonSerializer.Serialize(_settings, SettingsJson);
            // The JSON is built on the calling thread, and only the file write is moved to the
            // thread pool when sync is false.
            if (sync) WriteSettingsFile(json);
            else Task.Run(() => WriteSettingsFile(json));
        }
        catch { }
    }

    private static void WriteSettingsFile(string json)
    {
        try
        {
            lock (SettingsFileLock)
            {
                Directory.CreateDirectory(ConnectionStore.Folder);
                // Writing a temporary file and then moving it over the target means an interrupted
                // write damages only the .tmp file; the lock keeps overlapping background writes
                // in order.
                string tmp = SettingsPath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, SettingsPath, overwrite: true);
            }
        }
        catch { }
    }

    // === Zoom wyników =============================================================================

    private void InitZoom()
    {
        ApplyUiZoom(_settings.UiZoom);
        ApplyResultsZoom();
        UpdateZoomBar();
        // Ctrl+wheel changes the results zoom by one step in the wheel's direction, and marking
        // the event handled stops the panel from scrolling as well.
        ResultsPanel.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            ZoomResults(e.Delta > 0 ? 1 : -1);
            e.Handled = true;
        };
        ResultsSplitter.MouseDoubleClick += (_, _) => ToggleMaximizeResults();
    }
}
