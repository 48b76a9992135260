/*
 * Covers three jobs: writing result-grid edits back to the source table, the startup tutorial
 * overlay, and the update banner. ResolveEditTargetAsync checks that a result table maps onto one
 * source table and reads its key and read-only columns, producing an EditTarget. SaveEditsAsync
 * takes that target plus the row updates and runs one parameterized UPDATE per row inside a
 * transaction or savepoint, rolling back on the first row that does not hit exactly one record.
 * ScheduleTutorialAtStartup defers StartTutorial until the view is rendered and idle, and
 * _tutorial guards against a second overlay. CheckForUpdatesAtStartup fills _update through
 * ShowUpdate, and the banner buttons read that field.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.SqlClient;
using AvalonEditor = ICSharpCode.AvalonEdit.TextEditor;

namespace SqlManager;

public partial class SqlensView : UserControl, IResultHost
{
    #region Edycja danych wyniku (siatka)

    /// <summary>
    /// Decides whether a result can be edited and against which table. Every rejected case returns
    /// EditTarget.Fail with a user-facing message instead of throwing. On success, key and
    /// read-only names are returned in the result's caption spelling, so the grid can find them
    /// without case-insensitive lookups.
    /// </summary>
    public async Task<EditTarget> ResolveEditTargetAsync(DataTable table)
    {
        // Both connection and profile are needed because the later steps build per-database
        // connection strings.
        if (_conn == null || _profile == null) return EditTarget.Fail("Brak połączenia z serwerem.");

        // A database recorded on the result takes precedence over the connection's current one, so
        // metadata and the UPDATE target follow the result when the two differ.
        string db = table.ExtendedProperties["db"] as string ?? _conn.Database;
        // Tables without a recorded query text are rejected.
        string? sql = table.ExtendedProperties["sql"] as string;
        if (sql == null) return EditTarget.Fail("Tego wyniku nie można edytować (nie pochodzi z zapytania).");

        // Columns named with a leading "__" are left out of every later check. Captions, not
        // ColumnName, are treated as the visible column names.
        List<string> captions = [.. table.Columns.Cast<DataColumn>()
            .Where(c => !c.ColumnName.StartsWith("__")).Select(c => c.Caption)];
        // Duplicates are compared ignoring case. For example, two columns captioned "Id" and "ID"
        // from a join would make the caption-to-column mapping ambiguous, so editing is refused.
        var dup = captions.GroupBy(c => c, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) return EditTarget.Fail($"Kolumna „{dup.Key}” występuje w wyniku kilka razy – edycja niemożliwa.");
        // Metadane bazy – z cache
        DbMetadata? meta = MetaFor(db);
        // On a cache miss the metadata is loaded and stored in _metaCache under db, so the next
        // call for the same database skips the load.
        if (meta == null)
            try { meta = await DbMetadata.LoadAsync(ConnectionStringFor(db)); _metaCache[db] = meta; }
            catch (Exception ex) { return EditTarget.Fail("Nie udało się wczytać struktury bazy: " + ex.Message); }

        // A null match means the result could not be tied to a single table.
        DbObject? source = MatchSourceTable(table, meta);
        if (source == null)
            return EditTarget.Fail("Nie rozpoznano tabeli źródłowej wyniku.\n\n" +
                "Edycja jest możliwa dla wyniku z jednej tabeli, w którym wszystkie kolumny są kolumnami tej tabeli " +
                "(bez wyrażeń i aliasów), np. SELECT * FROM tabela WHERE …");

        // Kolumny klucza i kolumny tylko do odczytu
        List<string> keys = [];
        // Case-insensitive, like the caption comparisons below.
        HashSet<string> readOnly = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A separate short-lived connection keeps these catalog reads off the shared _conn and
            // any transaction open on it.
            await using var conn = new SqlConnection(ConnectionStringFor(db));
            await conn.OpenAsync();
            // Kolumny klucza – najpierw klucz główny, inaczej najkrótszy indeks unikalny
            await using (var cmd = new SqlCommand(
                "SELECT TOP (1) WITH TIES c.name\r\n" +
                "FROM sys.indexes i\r\n" +
                "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0\r\n" +
                "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id\r\n" +
                "WHERE i.object_id = @id AND i.is_unique = 1 AND i.has_filter = 0 AND i.is_disabled = 0\r\n" +
                "ORDER BY DENSE_RANK() OVER (ORDER BY i.is_primary_key DESC, i.index_id);", conn))
            {
                // DENSE_RANK gives rank 1 to the primary key when there is one, otherwise to the
                // unique, unfiltered, enabled index with the lowest index_id. TOP (1) WITH TIES
                // then returns every key column of that one index. For example, a composite key
                // (A, B) yields two rows. Included columns are excluded because they do not take
                // part in uniqueness.
                cmd.Parameters.AddWithValue("@id", source.ObjectId);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) keys.Add(r.GetString(0));
            }
            // Kolumny tylko do odczytu (tożsamość, wyliczane, rowversion)
            await using (var cmd = new SqlCommand(
                "SELECT name FROM sys.columns WHERE object_id = @id " +
                "AND (is_identity = 1 OR is_computed = 1 OR system_type_id = 189)", conn))
            {
                // These names are only collected here. Which of them actually appear in the result
                // is decided below.
                cmd.Parameters.AddWithValue("@id", source.ObjectId);
                await using var r = await cmd.ExecuteReaderAsync();
                while (await r.ReadAsync()) readOnly.Add(r.GetString(0));
            }
        }
        catch (Exception ex)
        {
            // Any failure opening the connection or running either query aborts, with the server
            // message appended.
            return EditTarget.Fail("Nie udało się odczytać klucza tabeli: " + ex.Message);
        }

        // Without a unique key, a WHERE built from row values could match several rows.
        if (keys.Count == 0)
            return EditTarget.Fail($"Tabela {source.DisplayName} nie ma klucza głównego ani indeksu unikalnego – " +
                "nie da się jednoznacznie wskazać wiersza.");
        // Every key column must be present among the captions. For example, key (Id, Line) with a
        // result that has only Id gives missing = [Line], and the edit is refused.
        var missing = keys.Where(k => !captions.Any(c => string.Equals(c, k, StringComparison.OrdinalIgnoreCase))).ToList();
        if (missing.Count > 0)
            return EditTarget.Fail($"Wynik nie zawiera kolumn klucza tabeli {source.DisplayName}: {string.Join(", ", missing)}.\n\n" +
                "Dodaj je do zapytania (np. SELECT *).");

        // Keeps only the read-only columns present in the result and rewrites each to the
        // caption's spelling. For example, server "RowVer" with caption "rowver" becomes "rowver".
        HashSet<string> readOnlySet = readOnly.Where(c => captions.Any(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase)))
            .Select(c => captions.First(x => string.Equals(x, c, StringComparison.OrdinalIgnoreCase))).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Key names get the same caption spelling. First cannot fail here because the
        // missing-column check above already passed.
        List<string> keyCaptions = keys.Select(k => captions.First(c => string.Equals(c, k, StringComparison.OrdinalIgnoreCase))).ToList();
        // Prefixes source.FullName with the quoted database name, so the UPDATE in SaveEditsAsync
        // is addressed to that database whatever database _conn is using.
        return new EditTarget($"{DbObject.Quote(db)}.{source.FullName}", keyCaptions, readOnlySet, null);
    }

    /// <summary>Zapisuje zmiany: jedna transakcja, dokładnie jeden wiersz na UPDATE (walidacja liczby zmienionych wierszy).</summary>
    public async Task<bool> SaveEditsAsync(EditTarget target, IReadOnlyList<RowUpdate> updates, string previewScript)
    {
        // Returns false without a message when there is no connection or another operation is
        // running.
        if (_conn == null || _busy) return false;

        // Production connections need an explicit Yes, and No is the default button.
        if (IsProduction)
        {
            var okProd = MessageBox.Show(this,
                $"Połączenie PRODUKCYJNE: {_profile?.Name}.{Environment.NewLine}" +
                $"Zapisać zmiany w {updates.Count} wierszach tabeli {target.FullName}?",
                "Produkcja – potwierdź zapis", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (okProd != MessageBoxResult.Yes) return false;
        }

        // With safe mode on, a transaction begun here is left open for the user to commit or roll
        // back.
        bool keepOpen = SafeModeCheck.IsChecked == true;
        bool ownTran = _tranCount == 0;            // poza transakcją userową – nie ruszamy cudzego stanu
        DateTime started = DateTime.Now;
        var sw = Stopwatch.StartNew();
        // This is set before the try, so the finally block always clears it.
        SetBusy(true);
        try
        {
            // Opens the shared connection if needed; the transaction or savepoint statement runs
            // on it next.
            if (_conn.State != ConnectionState.Open) await _conn.OpenAsync();
            // Pakiet całości: SAVE TRANSACTION, gdy SQLens nie jest właścicielem otwartej transakcji
            await ExecSqlAsync(ownTran ? "BEGIN TRANSACTION;" : "SAVE TRANSACTION sqlens_edit;");
            int total = 0;
            try
            {
                // Updates run one command per row in the same transaction. The first failing row
                // stops the loop and triggers the rollback below.
                foreach (var u in updates)
                {
                    // SET values are bound as @s0, @s1… by position. In the WHERE clause, DBNull
                    // key values become IS NULL, because "= NULL" never matches a row.
                    string set = string.Join(", ", u.Set.Select((s, i) => $"{DbObject.Quote(s.Column)} = @s{i}"));
                    string whereClause = string.Join(" AND ", u.Key.Select((k, i) =>
                        k.Value is DBNull ? $"{DbObject.Quote(k.Column)} IS NULL" : $"{DbObject.Quote(k.Column)} = @k{i}"));
                    // Walidacja: kwerenda + ROWCOUNT → zmieniony dokładnie jeden wiersz
                    await using var cmd = new SqlCommand(
                        $"UPDATE {target.FullName} SET {set} WHERE {whereClause}; SELECT @@ROWCOUNT;", _conn);
                    for (int i = 0; i < u.Set.Count; i++) cmd.Parameters.AddWithValue($"@s{i}", u.Set[i].Value);
                    // Only non-null key values get a parameter, but the index still follows the
                    // key position. For example, key [(A,5),(B,NULL)] gives "A = @k0 AND B IS
                    // NULL", and only @k0 is added.
                    for (int i = 0; i < u.Key.Count; i++)
                        if (u.Key[i].Value is not DBNull) cmd.Parameters.AddWithValue($"@k{i}", u.Key[i].Value);
                    // The UPDATE produces no result set, so ExecuteScalar returns the value of
                    // SELECT @@ROWCOUNT.
                    int rows = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    // Zero rows means the key values no longer match, for example the row was
                    // changed or deleted since it was read. More than one row means the key
                    // matched several rows. Both cases throw, which leads to the rollback.
                    if (rows != 1)
                        throw new InvalidOperationException(rows == 0
                            ? "Wiersz " + string.Join(", ", u.Key.Select(k => $"{k.Column} = {ResultView.SqlLiteral(k.Value)}")) +
                              " nie istnieje – został zmieniony lub usunięty po odczycie. Odśwież wynik."
                            : $"Klucz {string.Join(", ", u.Key.Select(k => k.Column + " = " + ResultView.SqlLiteral(k.Value)))} wskazuje {rows} wierszy – zapis przerwany.");
                    // Each counted statement changed exactly one row, so total equals the number
                    // of rows changed.
                    total++;
                }
            }
            catch
            {
                // In its own transaction, everything is rolled back if a transaction is still
                // open. Inside a user transaction, it rolls back only to the savepoint and only
                // while the transaction is still committable (XACT_STATE() = 1), so the user's
                // earlier work is kept. Rollback errors are swallowed so the original error is
                // what surfaces.
                try
                {
                    // Bezpieczne wycofanie zależnie od stanu transakcji
                    await ExecSqlAsync(ownTran
                        ? "IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION;"
                        : "IF XACT_STATE() = 1 ROLLBACK TRANSACTION sqlens_edit;");
                }
                catch { }
                // Rethrows to the outer catch, which re-reads the transaction state and shows the
                // error.
                throw;
            }
            // Commits only a transaction begun here with safe mode off. A user's transaction, or a
            // safe-mode one, stays open.
            if (ownTran && !keepOpen) await ExecSqlAsync("COMMIT TRANSACTION;");   // otwarta – czeka do Commit
            string message = ownTran && !keepOpen
                ? $"Zapisano zmiany w {total} wierszach tabeli {target.FullName}."
                : $"Zmieniono {total} wierszy w otwartej transakcji – zatwierdź (COMMIT) albo wycofaj (ROLLBACK) na pasku.";
            // The message goes to the messages pane and the status bar.
            MessagesBox.AppendText($"{Environment.NewLine}-- {DateTime.Now:HH:mm:ss} Edycja danych: {message}");
            SetStatus(message);
            // Audyt: jeden wpis historii per zapis (warunki + liczba zmienionych wierszy)
            var entryE = new HistoryEntry
            {
                Time = started, Profile = _profile?.Name,
                Server = _conn.DataSource, Database = _conn.Database,
                Sql = "-- Edycja danych w siatce" + Environment.NewLine + previewScript,
                DurationMs = (long)sw.Elapsed.TotalMilliseconds, Rows = total,
                Kind = ownTran && !keepOpen ? "Edycja w siatce" : "Edycja w siatce (w transakcji)"
            };
            // Every save is written to history; the audit log gets an entry only on production.
            AppendHistory(entryE);
            if (IsProduction) AppendAudit(entryE);
            RaiseQueryExecuted(entryE, null, true);
            // Stan transakcji po zapisie
            int tranAfter = await QueryTranCountAsync();
            // Because || binds tighter than ?:, the pending count is total whenever a transaction
            // is still awaiting the user, and 0 after an own commit.
            SetTranState(tranAfter, keepOpen || ownTran == false ? total : 0);
            return true;
        }
        catch (Exception ex)
        {
            int tranAfter = await QueryTranCountAsync();     // po wybranym ROLLBACK transakcja właściciela już nie istnieje
            // No edits from this save are pending after the rollback, so the pending count is 0.
            SetTranState(tranAfter, 0);
            MessageBox.Show(this, ex.Message + Environment.NewLine + Environment.NewLine + "Żadna zmiana nie została zapisana.",
                "Błąd zapisu zmian", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            // Clears the busy state on success, rollback and error alike.
            SetBusy(false);
        }
    }

    #endregion
    /// <summary>
    /// Ordered tutorial steps. Each step carries a delegate returning the element to highlight, or
    /// null for steps without a target such as the first and last, plus a title and text. Several
    /// steps point at ToolsButton.
    /// </summary>
    IReadOnlyList<TutorialStep> TutorialSteps()
    {
        return new[]
        {
            new TutorialStep(() => null,
                "Cześć! Jestem Bruno Przewodnik 👋",
                "Pokażę Ci w kilku krokach, jak pracować w SQLens – kliencie SQL Server z dokumentacją tabel popularnych systemów ERP. " +
                "Możesz w każdej chwili zamknąć samouczek (Esc), a wrócić do niego z menu Narzędzia › Samouczek."),

            new TutorialStep(() => CoffeeButton,
                "Wesprzyj autora ☕",
                "SQLens rozwija jedna osoba – po godzinach. Jeśli program oszczędza Ci czas, możesz postawić autorowi " +
                "kawę na buycoffee.to/przyklad-autora – wystarczy kliknąć ten przycisk. Każda kawa to paliwo na kolejne funkcje. Dziękuję!"),

            new TutorialStep(() => ProfilesCombo,
                "Połączenia",
                "Tu wybierasz zapisane połączenie – wybór z listy tylko je wskazuje, a przycisk „Połącz” łączy (i rozłącza " +
                "wybrane). Możesz połączyć się z kilkoma serwerami naraz: każdy kolejny wybór dodaje serwer do drzewa (osobna " +
                "sekcja), a zielona kropka na liście pokazuje, które są połączone. Przy nazwie widać oznaczenie środowiska (PRODUKCJA, TEST, DEV)."),

            new TutorialStep(() => ManagerButton,
                "Menedżer połączeń",
                "Tu dodajesz i zmieniasz połączenia: serwer, logowanie Windows albo SQL, baza domyślna lub „wszystkie bazy na serwerze”. " +
                "Hasło możesz zapamiętać – jest szyfrowane dla Twojego konta Windows. „Testuj połączenie” sprawdzi dane przed zapisem. " +
                "Ustaw też Środowisko: produkcję zobaczysz po czerwonym pasku, tryb bezpieczny włączy się sam, a każda zmiana danych " +
                "będzie wymagała potwierdzenia. Listę połączeń wyeksportujesz do pliku zaszyfrowanego hasłem i zaimportujesz na " +
                "innym komputerze."),

            new TutorialStep(() => DatabaseCombo, "Baza danych",
                "Baza, w której wykonują się zapytania. Ta sama baza jest pokazana przy przycisku „Wykonaj” – klik tam też ją zmienia."),

            new TutorialStep(() => ObjectsTree, "Obiekty bazy",
                "Tabele, widoki, procedury i funkcje – każdy połączony serwer ma własną sekcję (także przy jednym połączeniu), " +
                "a kliknięcie obiektu przełącza aktywny serwer i bazę (zakładka zapytania pamięta swoje). Dwuklik na tabeli wstawia SELECT, " +
                "na procedurze otwiera jej kod (ALTER). Prawy klik: skrypty, liczba wierszy, zależności, porównanie danych, diagram relacji XL. " +
                "F1 – dokumentacja tabeli XL."),

            new TutorialStep(() => EditorTabs, "Edytor zapytań",
                "Pisz SQL – podpowiedzi pojawiają się same (Ctrl+Spacja wymusza). Po „JOIN” podpowiem tabele powiązane " +
                "z gotowym ON z relacji XL. Wstawki: wpisz np. sel albo trn i naciśnij Tab. Ctrl+K formatuje kod, " +
                "F1 otwiera dokumentację obiektu. Zakładki zapisują się same – nic nie zginie."),

            new TutorialStep(() => ExecuteButton, "Wykonaj (F5)",
                "Wykonuje całe zapytanie albo tylko zaznaczony fragment. Zanim puścisz UPDATE lub DELETE bez WHERE, zapytam o zgodę, a " +
                "zmieniane wiersze zapiszę w kopii zapasowej (Narzędzia › Kopie zapasowe wierszy). Długie zapytanie przerwiesz klawiszem Esc."),

            new TutorialStep(() => SafeModeCheck, "Tryb bezpieczny",
                "Zmiany danych wykonują się w transakcji – sprawdzasz wynik i dopiero wtedy klikasz " +
                "Zatwierdź albo Wycofaj na pasku, który się pojawi. Na produkcji tryb włącza się sam."),

            new TutorialStep(() => PlanButton, "Plan i statystyki",
                "„Plan” (Ctrl+L) pokazuje, jak serwer wykona zapytanie – razem z brakującymi indeksami. „Statystyki” dodają zakładkę z odczytami " +
                "dla każdej tabeli. Przydaje się, gdy coś działa wolno."),

            new TutorialStep(() => LibraryButton, "Biblioteka i historia",
                "Biblioteka (Ctrl+B) to gotowe szablony zapytań XL i Twoje ulubione zapytania z parametrami – daty wybierasz z kalendarza. " +
                "Historia (Ctrl+H) pamięta każde wykonane zapytanie."),

            new TutorialStep(() => ResultsPanel, "Wyniki",
                "Daty XL pokazuję jako daty, a przy numerach GID mogę pokazać nazwę obiektu (np. numer faktury). " +
                "Prawy klik na GID – przejście do dokumentu. " +
                "Nad wynikiem: szukaj (Ctrl+F), Kopiuj jako (INSERT, IN, CSV…), Edytuj, Excel, Wykres. " +
                "Pinezką przypniesz wynik, żeby porównać „przed” i „po”."),

            new TutorialStep(() => ToolsButton, "Narzędzia",
                "Na górze Paleta poleceń (Ctrl+P) – wpisz kilka liter i skacz do dowolnego polecenia, tabeli, procedury albo zakładki. " +
                "Pod nią grupy w podmenu: Zapytania (historia, biblioteka, wstawki, eksport, skrypt na wielu bazach), Szukanie i porównanie, " +
                "ERP XL (rentgen, podsłuch operacji, inwentaryzacja, szkielety), Dokumentacja tabel, Serwer i diagnostyka (pulpit zdrowia, " +
                "sesje, zakleszczenia, zadania Agenta), Wydajność, Ochrona danych i wersje oraz Program."),

            new TutorialStep(() => GitHubButton,
                "GitHub",
                "Kopia kodu procedur, funkcji, widoków i wyzwalaczy w repozytorium GitHub. Najpierw „Połącz konto” (token z zakresem repo), " +
                "potem „Repozytorium dla bazy” – nowe prywatne albo istniejące (także prawy klik na bazie w drzewie). Od tej chwili każda " +
                "zmiana obiektu wykonana w SQLens to commit wysyłany w tle, a strukturę tabel (CREATE TABLE) wyślesz pozycją „Eksportuj strukturę tabel”. " +
                "Bazę połączoną z GitHubem poznasz po znaczku przy jej nazwie i po zielonej ikonie z napisem Connected na tym przycisku; przy nowym " +
                "zapytaniu w bazie bez repozytorium zapytam, czy je utworzyć. Statystyki repozytorium (commity, autorzy, najczęściej zmieniane obiekty) " +
                "znajdziesz w menu tego przycisku."),

            new TutorialStep(() => ToolsButton, "Dokumentacja tabel ERP",
                "W menu Narzędzia › Dokumentacja znajdziesz opis każdej tabeli ERP XL (razem z tabelami WMS), Optimy – bazy firmowej i " +
                "konfiguracyjnej – oraz BPM. Po połączeniu program sam rozpoznaje typ bazy i przełącza dokumentację; F1 w edytorze lub w " +
                "drzewie otwiera opis wskazanego obiektu."),

            new TutorialStep(() => ToolsButton, "Rentgen, szkielety i zdrowie serwera",
                "Narzędzia › ERP XL › Rentgen dokumentu (Ctrl+Shift+R) – wpisz numer dokumentu albo GID, a zobaczysz wszystko naraz: " +
                "pozycje, płatności, rozliczenia, atrybuty i dokumenty powiązane (klik w powiązany – prześwietlam go). Rentgen otworzysz " +
                "też prawym klikiem na GID w wynikach. Generator szkieletów przygotuje procedurę z @PAR, wydruk Crystal na zaznaczonych, " +
                "akcję z @filtrSQL, wyzwalacz albo callback Hydry. Pulpit zdrowia serwera (Serwer i wydajność, prawy klik na serwerze) " +
                "oceni procesor, pamięć, kopie zapasowe, logi i dyski."),

            new TutorialStep(() => ToolsButton, "Dokumentacja użytkownika",
                "Pełny opis programu masz zawsze pod ręką: Narzędzia › Program › Dokumentacja użytkownika albo Shift+F1. " +
                "Otwiera się w przeglądarce – z wyszukiwarką, spisem treści, wszystkimi " +
                "skrótami klawiszowymi i rozwiązywaniem problemów. Tam też znajdziesz przywracanie " +
                "ustawień fabrycznych."),

            new TutorialStep(() => null,
                "To wszystko – powodzenia! 🚀",
                "Jeśli zapomnisz, gdzie co jest, uruchom samouczek ponownie z menu Narzędzia › Program › Samouczek albo zajrzyj do dokumentacji (Shift+F1). " +
                "Zaznacz poniżej, jeśli nie chcesz mnie widzieć przy starcie programu.")
        };
    }

    /// <summary>
    /// Does nothing when a tutorial is already showing. It also does nothing when RootPanel has no
    /// adorner layer, which GetAdornerLayer signals by returning null.
    /// </summary>
    private void StartTutorial()
    {
        if (_tutorial != null) return;
        var layer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(RootPanel);
        if (layer == null) return;
        // DismissTutorial clears _tutorial, so the tutorial can be started again, and stores the
        // inverse of the "don't show" checkbox as ShowTutorial.
        _tutorial = new TutorialAdorner(RootPanel, TutorialSteps(), _settings!.ShowTutorial, DismissTutorial);
        // Attaching the adorner to the layer is what makes the overlay visible.
        layer.Add(_tutorial);
    }

    /// <summary>Planuje samouczek po wyrenderowaniu widoku, jeśli jest włączony, a widok nie jest osadzony w hoście.</summary>
    private void ScheduleTutorialAtStartup()
    {
        // Skipped when the tutorial is switched off or the view is embedded in a host.
        if (!_settings!.ShowTutorial || SqlensHost.Embedded) return;
        // Waiting for ContentRendered and then ApplicationIdle lets layout finish, so the adorner
        // layer exists when StartTutorial looks for it.
        ContentRendered += (_, _) => Dispatcher.BeginInvoke(StartTutorial, DispatcherPriority.ApplicationIdle);
    }

    #region Aktualizacje

    /// <summary>
    /// Fire-and-forget: it runs only when the host allows updates, the setting is on, the build is
    /// not a development build and an update folder is set. The three-second delay postpones the
    /// check after startup.
    /// </summary>
    private async void CheckForUpdatesAtStartup()
    {
        // Build deweloperski nie sprawdza aktualizacji
        if (!SqlensHost.AutoUpdateAllowed || !_settings!.CheckUpdates || AutoUpdate.IsDevelopmentBuild
            || string.IsNullOrWhiteSpace(_settings.UpdateFolder)) return;
        await Task.Delay(3000);
        var found = await AutoUpdate.CheckAsync(_settings.UpdateFolder);
        ShowUpdate(found);
    }

    /// <summary>
    /// Stores the result for the banner buttons. Null hides the banner. ToString(3) shows three
    /// version components, for example 2.4.1.
    /// </summary>
    private void ShowUpdate(UpdateInfo? update)
    {
        _update = update;
        if (update == null) { UpdateBanner.Visibility = Visibility.Collapsed; return; }
        UpdateText.Text = $"Dostępna nowa wersja SQLens {update.Version.ToString(3)} (masz {AutoUpdate.CurrentVersion.ToString(3)}).";
        UpdateBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only hides the banner; _update is kept.
    /// </summary>
    private void UpdateLater_Click(object sender, RoutedEventArgs e) => UpdateBanner.Visibility = Visibility.Collapsed;

    private void UpdateChanges_Click(object sender, RoutedEventArgs e)
    {
        if (_update == null) return;
        // An empty change description is replaced by a fixed notice.
        MessageBox.Show(this, string.IsNullOrWhiteSpace(_update.Changes) ? "Brak opisu zmian w folderze aktualizacji." : _update.Changes,
            "Co nowego w " + _update.Version.ToString(3), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Refuses while a query is running or while TranInfo shows text, which serves as the
    /// open-transaction signal. After a successful prepare and launch, CloseRequested asks the host
    /// to close the program.
    /// </summary>
    private async void UpdateNow_Click(object sender, RoutedEventArgs e)
    {
        if (_update == null) return;
        if (_busy) { MessageBox.Show(this, "Poczekaj na zakończenie bieżącego zapytania.", "Aktualizacja", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        if (!string.IsNullOrEmpty(TranInfo.Text))
        { MessageBox.Show(this, "Jest otwarta transakcja – zatwierdź ją albo wycofaj przed aktualizacją.", "Aktualizacja", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        if (MessageBox.Show(this, "Program zamknie się, zostanie zaktualizowany do wersji " + _update.Version.ToString(3) + " i uruchomi się ponownie." +
            Environment.NewLine + "Otwarte zakładki zostaną zachowane. Kontynuować?", "Aktualizacja", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            SetStatus("Pobieranie aktualizacji…");
            await AutoUpdate.PrepareAndLaunchAsync(_update);
        }
        catch (Exception ex)
        {
            // On failure the wait cursor is reset and the program stays open.
            Mouse.OverrideCursor = null;
            MessageBox.Show(this, ex.Message, "Aktualizacja nie powiodła się", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        Mouse.OverrideCursor = null;
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    #endregion
}
