/*
 * Builds the text of a T-SQL script that brings the target database's structure in line with the
 * source snapshot, and returns it without executing anything. Build writes a header, `USE` and
 * `SET XACT_ABORT ON`, then sorts the diff items into missing schemas, new tables, changed tables,
 * modules and target-only objects. It emits them as sections in that order, using `GO` to split
 * batches. Foreign-key statements from new tables and from AlterTable go into one shared list and
 * are written only after all tables and columns exist. Every destructive statement for target-only
 * objects is written commented out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlManager;

/// <summary>
/// Generuje skrypt SQL, który zsynchronizuje bazę docelową ze strukturą bazy źródłowej.
/// Skrypt jest zapisywany do pliku i NIE jest wykonywany automatycznie.
/// </summary>
public static class SchemaSyncScript
{
    /// <param name="items">Pozycje, dla których wygenerować zmiany (zwykle różne + tylko w źródle).
    /// Pozycje tylko w celu są generowane wyłącznie jako zakomentowane polecenia usunięcia.</param>
    public static string Build(
        SchemaSnapshot src, SchemaSnapshot tgt,
        IReadOnlyCollection<SchemaDiffItem> items, string appName)
    {
        // One builder collects the whole script; the local helpers below all append to it.
        var sb = new StringBuilder();

        // Called with no argument it writes an empty line, which is used as a visual separator.
        void L(string s = "") => sb.AppendLine(s);
        // Batch separator for SQL Server tools; `CREATE OR ALTER` for views, procedures and
        // triggers must be the first statement in its batch, so each module is closed with `GO`.
        void GO() => sb.AppendLine("GO");
        // Banner: a blank line, a rule of 86 '=' signs, the title, and the same rule again.
        void Section(string title)
        {
            L();
            L("-- " + new string('=', 86));
            L("-- " + title);
            L("-- " + new string('=', 86));
        }

        L("/*");
        L("   Skrypt synchronizacji struktury – " + appName);
        L($"   Źródło (wzorzec): {src.Server} / {src.Database}");
        L($"   Cel (do zmiany):  {tgt.Server} / {tgt.Database}");
        L($"   Wygenerowano:     {DateTime.Now:yyyy-MM-dd HH:mm}");
        L();
        L("   UWAGA:");
        L("   - Skrypt NIE został wykonany. Przejrzyj go dokładnie przed uruchomieniem.");
        L("   - Uruchamiaj na bazie docelowej, najlepiej po wykonaniu kopii zapasowej.");
        L("   - Polecenia usuwające (DROP TABLE / DROP COLUMN / DROP obiektów) są zakomentowane –");
        L("     odkomentuj je świadomie.");
        L("   - Komentarze „-- UWAGA:” wskazują miejsca, w których możliwa jest utrata danych lub błąd.");
        L("*/");
        // The identifier is quoted via SchemaCompare.Q, so the script always switches to the
        // target database named in the snapshot.
        L("USE " + Q(tgt.Database) + ";");
        GO();
        // With XACT_ABORT on, a runtime error rolls back the whole open transaction, so a failing
        // statement inside AlterTable's BEGIN/COMMIT block leaves that table unchanged.
        L("SET XACT_ABORT ON;");
        GO();

        // New tables need a source definition; changed tables need both sides, because AlterTable
        // dereferences both without checks.
        var newTables = items.Where(i => i.IsTable && i.Status == SchemaDiffStatus.OnlyInSource && i.SourceTable != null).ToList();
        var changedTables = items.Where(i => i.IsTable && i.Status == SchemaDiffStatus.Different && i.SourceTable != null && i.TargetTable != null).ToList();
        // Covers both source-only and differing non-table objects, sorted by ModuleOrder and then
        // by name ignoring case, so dependencies are created first.
        var modules = items.Where(i => !i.IsTable && i.Status != SchemaDiffStatus.OnlyInTarget && i.SourceModule != null)
                           .OrderBy(i => ModuleOrder(i.Type)).ThenBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
        // Includes tables and modules alike; section 6 tells them apart by IsTable.
        var onlyInTarget = items.Where(i => i.Status == SchemaDiffStatus.OnlyInTarget).ToList();

        // Filled both by the new-table loop and by AlterTable, and written only in section 5, so a
        // foreign key never points to a table or column created later in the script.
        var fkStatements = new List<string>();

        // =====================================================================
        // 1. Brakujące schematy
        // =====================================================================
        var missingSchemas = items.Where(i => i.Status != SchemaDiffStatus.OnlyInTarget)
                                  .Select(i => i.Schema).Where(s => !tgt.Schemas.Contains(s))
                                  .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Schemas come from every item that is not target-only, are compared with tgt.Schemas, and
        // are deduplicated ignoring case.
        if (missingSchemas.Count > 0)
        {
            Section("Schematy");
            foreach (var s in missingSchemas)
            {
                // Quotes are doubled twice: once for the N'' literal in SCHEMA_ID and once for the
                // quoted name inside the EXEC string. For example, the schema a'b gives
                // SCHEMA_ID(N'a''b'). CREATE SCHEMA is run via EXEC so it can sit inside an IF.
                L($"IF SCHEMA_ID(N'{s.Replace("'", "''")}') IS NULL EXEC(N'CREATE SCHEMA {Q(s).Replace("'", "''")}');");
                GO();
            }
        }

        // =====================================================================
        // 2. Nowe tabele (FK dopiero na końcu)
        // =====================================================================
        if (newTables.Count > 0)
        {
            Section($"Nowe tabele ({newTables.Count}) – klucze obce na końcu skryptu");
            foreach (var i in newTables)
            {
                var t = i.SourceTable!;
                L();
                L("-- Tabela " + t.FullName);
                // Appended without an extra newline; the table's foreign keys are not part of this
                // text but are collected on the next line.
                sb.Append(SchemaCompare.CreateTableScript(t, null));
                GO();
                fkStatements.AddRange(t.ForeignKeys.Select(f => SchemaCompare.CreateForeignKeyStatement(t, f)));
            }
        }

        // =====================================================================
        // 3. Zmiany w istniejących tabelach
        // =====================================================================
        if (changedTables.Count > 0)
        {
            Section($"Zmiany w tabelach ({changedTables.Count})");
            foreach (var i in changedTables)
                AlterTable(sb, i, fkStatements);
        }

        // =====================================================================
        // 4. Widoki / funkcje / procedury / wyzwalacze – CREATE OR ALTER
        // =====================================================================
        if (modules.Count > 0)
        {
            Section($"Widoki, funkcje, procedury, wyzwalacze ({modules.Count}) – CREATE OR ALTER");
            foreach (var i in modules)
            {
                var m = i.SourceModule!;
                L();
                // The header names the object type and its status in lower case.
                L($"-- {SchemaCompare.TypeLabel(m.Type)} {m.FullName} ({SchemaCompare.StatusLabel(i.Status).ToLowerInvariant()})");
                // With no readable definition, only the warning is written and no batch is emitted
                // for this object.
                if (m.Definition == null)
                {
                    L("-- UWAGA: definicja w bazie źródłowej jest niedostępna (zaszyfrowana lub brak uprawnień) – pominięto.");
                    continue;
                }
                // Emitted only when the target already has an object of another type under this
                // name, because CREATE OR ALTER cannot change the kind of object.
                if (i.TargetModule != null && i.TargetModule.Type != m.Type)
                {
                    L($"-- UWAGA: w bazie docelowej obiekt ma inny typ ({SchemaCompare.TypeLabel(i.TargetModule.Type).ToLowerInvariant()}).");
                    L($"--        CREATE OR ALTER się nie powiedzie – najpierw usuń obiekt (odkomentuj):");
                    L($"-- DROP {SchemaCompare.SqlKeyword(i.TargetModule.Type)} IF EXISTS {i.TargetModule.FullName};");
                    L("-- GO");
                }
                // SQL Server stores both settings together with the module at creation time, so
                // they are set in separate batches just before it, using the source's values.
                L("SET ANSI_NULLS " + (m.AnsiNulls ? "ON" : "OFF") + ";"); GO();
                L("SET QUOTED_IDENTIFIER " + (m.QuotedIdentifier ? "ON" : "OFF") + ";"); GO();
                L(SchemaCompare.ToCreateOrAlter(m.Definition));
                GO();
            }
        }

        // =====================================================================
        // 5. FK tabel zmienionych i nowych (po pełni kolumn/constraintów)
        // =====================================================================
        if (fkStatements.Count > 0)
        {
            Section($"Klucze obce ({fkStatements.Count})");
            foreach (var s in fkStatements)
                L(s);
            // All foreign-key statements run as one batch closed by a single GO.
            GO();
        }

        // =====================================================================
        // 6. Obiekty tylko w bazie docelowej – zawsze zakomentowane
        // =====================================================================
        if (onlyInTarget.Count > 0)
        {
            Section($"Obiekty tylko w bazie docelowej ({onlyInTarget.Count}) – usunięcie ZAKOMENTOWANE, odkomentuj świadomie");
            foreach (var i in onlyInTarget)
            {
                if (i.IsTable)
                {
                    // Finds foreign keys in other target tables that point to this table, so the
                    // commented block can drop them before the table. Self-references are skipped
                    // because they disappear together with the table.
                    var referrers = tgt.Tables.Values.SelectMany(t => t.ForeignKeys.Select(f => (t, f)))
                        .Where(x => x.f.RefSchema.Equals(i.Schema, StringComparison.OrdinalIgnoreCase)
                                 && x.f.RefTable.Equals(i.Name, StringComparison.OrdinalIgnoreCase)
                                 && (!x.t.Schema.Equals(i.Schema, StringComparison.OrdinalIgnoreCase)
                                  || !x.t.Name.Equals(i.Name, StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    foreach (var (t, f) in referrers)
                        L($"-- ALTER TABLE {t.FullName} DROP CONSTRAINT {Q(f.Name)};   -- FK wskazujący na usuwaną tabelę");
                    L($"-- DROP TABLE {i.FullName};   -- UWAGA: usunięcie tabeli usuwa dane!");
                }
                else
                {
                    // Non-table objects get a single commented `DROP ... IF EXISTS`, using the SQL
                    // keyword for their type.
                    L($"-- DROP {SchemaCompare.SqlKeyword(i.Type)} IF EXISTS {i.FullName};");
                }
                // GO is commented too, so uncommenting a block also restores its batch separator.
                L("-- GO");
            }
        }

        L();
        L("-- Koniec skryptu.");
        return sb.ToString();
    }

    // Widoki i funkcje zależą od siebie – najpierw funkcje skalarne i tabelowe,
    // potem widoki, potem procedury i wyzwalacze.
    private static int ModuleOrder(SchemaObjectType t) => t switch
    {
        SchemaObjectType.ScalarFunction => 0,
        SchemaObjectType.TableFunction => 1,
        SchemaObjectType.View => 2,
        SchemaObjectType.Procedure => 3,
        _ => 4 // wyzwalacze
    };

    /// <summary>
    /// Writes one BEGIN/COMMIT block per changed table. The order is: drop changed foreign keys,
    /// indexes and checks; add columns; alter columns; commented column drops; recreate indexes and
    /// checks from the source. New and changed foreign keys are only added to fkStatements. Both
    /// SourceTable and TargetTable must be non-null.
    /// </summary>
    private static void AlterTable(StringBuilder sb, SchemaDiffItem item, List<string> fkStatements)
    {
        void L(string s = "") => sb.AppendLine(s);

        var src = item.SourceTable!;
        var tgt = item.TargetTable!;
        // Statements use the target table's name, since that is the object being altered.
        var full = tgt.FullName;
        var changes = item.Changes;

        L();
        L($"-- ---------- Tabela {full}: {item.Summary}");
        L("BEGIN TRANSACTION;");

        var colChanges = changes.Where(c => c.Part == TablePart.Column).ToList();
        var columnPlans = new List<(SchemaColumn Src, SchemaColumn Tgt, bool Type, bool Computed)>();
        // Only changed columns ('~') are planned. Type is true when neither side is computed and
        // the type text, nullability or collation differs. Computed is true when both sides are
        // computed. If exactly one side is computed, both flags stay false and the loop below
        // handles it separately.
        foreach (var c in colChanges.Where(c => c.Kind == '~'))
        {
            var s = (SchemaColumn)c.Source!; var t = (SchemaColumn)c.Target!;
            bool srcComp = s.Computed != null, tgtComp = t.Computed != null;
            bool type = !srcComp && !tgtComp
                && (!s.TypeText.Equals(t.TypeText, StringComparison.OrdinalIgnoreCase)
                    || s.IsNullable != t.IsNullable || !string.Equals(s.Collation, t.Collation, StringComparison.OrdinalIgnoreCase));
            columnPlans.Add((s, t, type, srcComp && tgtComp));
        }
        // Target names of columns that will really be altered or dropped and re-added; these names
        // drive every dependency warning and forced index drop below.
        var touchedCols = columnPlans.Where(p => p.Type || p.Computed).Select(p => p.Tgt.Name).ToList();

        // --- Indeksy -------------------------------------------------------
        var idxChanges = changes.Where(c => c.Part is TablePart.PrimaryKey or TablePart.Index).ToList();
        var recreateIdx = new List<SchemaIndex>();       // indeksy tworzone na końcu (ze źródła)
        var dropIdx = new List<SchemaIndex>();           // do usunięcia przed zmianą kolumn
        // A changed index is dropped from the target and recreated from the source; a new one is
        // only created; target-only ones ('-') are handled separately as commented drops.
        foreach (var c in idxChanges)
        {
            if (c.Kind == '~') { dropIdx.Add((SchemaIndex)c.Target!); recreateIdx.Add((SchemaIndex)c.Source!); }
            else if (c.Kind == '+') recreateIdx.Add((SchemaIndex)c.Source!);
        }
        var onlyTgtIdx = idxChanges.Where(c => c.Kind == '-').Select(c => (SchemaIndex)c.Target!).ToList();

        // Indeksy, które nie różnią się jako definicje, ale zawierają zmieniane kolumny –
        // SQL Server blokuje zmianę kolumny używanej przez indeks, więc trzeba je usunąć.
        foreach (var i in tgt.Indexes)
        {
            // Indexes already scheduled or only in the target are not handled here again.
            if (dropIdx.Contains(i) || onlyTgtIdx.Contains(i)) continue;
            if (!touchedCols.Any(i.Contains)) continue;
            // The index is rebuilt from the source definition with the same Key (ignoring case);
            // if the source has no such index, it is not dropped.
            var match = src.Indexes.FirstOrDefault(x => x.Key.Equals(i.Key, StringComparison.OrdinalIgnoreCase));
            if (match == null) continue;
            dropIdx.Add(i); recreateIdx.Add(match);
        }

        // --- Klucze obce ---------------------------------------------------
        var fkChanges = changes.Where(c => c.Part == TablePart.ForeignKey).ToList();
        // A changed foreign key is dropped at once, while its new version comes in section 5 of
        // the script, after every table is complete.
        foreach (var c in fkChanges.Where(c => c.Kind == '~'))
            L($"ALTER TABLE {full} DROP CONSTRAINT {Q(((SchemaForeignKey)c.Target!).Name)};   -- FK zostanie odtworzony na końcu skryptu");
        foreach (var c in fkChanges.Where(c => c.Kind == '-'))
            L($"-- ALTER TABLE {full} DROP CONSTRAINT {Q(((SchemaForeignKey)c.Target!).Name)};   -- FK tylko w celu");
        // New and changed foreign keys are built from the source table's definitions.
        foreach (var c in fkChanges.Where(c => c.Kind is '+' or '~'))
            fkStatements.Add(SchemaCompare.CreateForeignKeyStatement(src, (SchemaForeignKey)c.Source!));

        // Klucze obce w celu, które wskazują na zmieniane kolumny
        foreach (var f in tgt.ForeignKeys.Where(f => f.Columns.Any(fc => touchedCols.Contains(fc, StringComparer.OrdinalIgnoreCase))))
        {
            // Foreign keys already handled as changes are skipped; the rest only get a warning and
            // are not dropped automatically.
            if (fkChanges.Any(c => c.Target == f)) continue;
            L($"-- UWAGA: klucz obcy {Q(f.Name)} używa zmienianej kolumny – jeśli ALTER COLUMN się nie powiedzie, usuń go i odtwórz.");
        }

        // --- DROP indeksów na starcie tabeli -------------------------------
        foreach (var i in dropIdx.OrderBy(i => i.IsPrimaryKey ? 1 : 0))
        {
            if (i.IsPrimaryKey)
                L("-- UWAGA: usunięcie klucza głównego nie powiedzie się, jeśli wskazują na niego klucze obce innych tabel.");
            L(SchemaCompare.DropIndexStatement(tgt, i));
        }
        foreach (var i in onlyTgtIdx)
        {
            // A target-only index is left in place, so a warning is written if it covers an
            // altered column.
            if (touchedCols.Any(i.Contains))
                L("-- UWAGA: indeks " + Q(i.Name) + " (tylko w celu) zawiera zmienianą kolumnę – ALTER COLUMN może się nie powieść.");
            L($"-- {SchemaCompare.DropIndexStatement(tgt, i)}   -- tylko w celu");
        }

        // --- CHECK ---------------------------------------------------------
        var chkChanges = changes.Where(c => c.Part == TablePart.Check).ToList();
        foreach (var c in chkChanges.Where(c => c.Kind == '~'))
            L($"ALTER TABLE {full} DROP CONSTRAINT {Q(((SchemaCheck)c.Target!).Name)};");
        foreach (var c in chkChanges.Where(c => c.Kind == '-'))
            L($"-- ALTER TABLE {full} DROP CONSTRAINT {Q(((SchemaCheck)c.Target!).Name)};   -- CHECK tylko w celu");
        foreach (var ck in tgt.Checks)
        {
            if (chkChanges.Any(c => c.Target == ck)) continue;
            // Dependency is found by text search for "[column]" in the CHECK definition, ignoring
            // case.
            if (touchedCols.Any(col => ck.Definition.Contains("[" + col + "]", StringComparison.OrdinalIgnoreCase)))
                L("-- UWAGA: ograniczenie CHECK " + Q(ck.Name) + " używa zmienianej kolumny – może zablokować ALTER COLUMN.");
        }

        // --- Dodanie kolumn ------------------------------------------------
        foreach (var c in colChanges.Where(c => c.Kind == '+'))
        {
            var col = (SchemaColumn)c.Source!;
            // Warns only when the column is NOT NULL with no default, not IDENTITY and not
            // computed; in those cases the ADD fails on a non-empty table.
            if (!col.IsNullable && col.DefaultDefinition == null && !col.IsIdentity && col.Computed == null)
                L("-- UWAGA: kolumna " + Q(col.Name) + " jest NOT NULL bez wartości domyślnej – dodanie nie powiedzie się, jeśli tabela zawiera wiersze.");
            L($"ALTER TABLE {full} ADD {SchemaCompare.ColumnDefinition(col, true)};");
        }

        // --- Zmiany kolumn -------------------------------------------------
        foreach (var (s, t, typeChange, computed) in columnPlans)
        {
            // The source column name is used; a '~' change pairs columns of the same name.
            string c = Q(s.Name);
            var diffs = SchemaCompare.ColumnDifferences(s, t);
            L("-- kolumna " + c + ": " + string.Join("; ", diffs));

            // Computed on both sides: the column is really dropped and re-added (not commented
            // out), because a computed expression cannot be changed with ALTER COLUMN.
            if (computed)
            {
                L("-- UWAGA: zmiana kolumny obliczanej – usunięcie i ponowne dodanie (kolumna trafi na koniec tabeli).");
                L($"ALTER TABLE {full} DROP COLUMN {c};");
                L($"ALTER TABLE {full} ADD {SchemaCompare.ColumnDefinition(s, true)};");
                continue;
            }
            // A switch between a plain and a computed column only gets a commented proposal,
            // because doing it loses data.
            if ((s.Computed != null) != (t.Computed != null))
            {
                L("-- UWAGA: zmiana między kolumną zwykłą a obliczaną wymaga ręcznej obsługi (dane zostaną utracone). Propozycja:");
                L($"-- ALTER TABLE {full} DROP COLUMN {c};");
                L($"-- ALTER TABLE {full} ADD {SchemaCompare.ColumnDefinition(s, true)};");
                continue;
            }

            // && binds tighter than ||: a seed or increment change is checked only when the source
            // column is IDENTITY. Only a warning is written.
            if (s.IsIdentity != t.IsIdentity || s.IsIdentity && (s.Seed != t.Seed || s.Increment != t.Increment))
                L("-- UWAGA: zmiana IDENTITY wymaga przebudowy tabeli – nie wygenerowano polecenia (np. DBCC CHECKIDENT dla wartości początkowej).");

            // DEFAULT – najpierw usuń constraint zależny od typu, potem przebuduj kolumnę, na końcu dodaj nowy
            bool defChange = SchemaCompare.NormalizeExpr(s.DefaultDefinition) != SchemaCompare.NormalizeExpr(t.DefaultDefinition);
            bool dependsOnType = !s.TypeText.Equals(t.TypeText, StringComparison.OrdinalIgnoreCase);
            // For example, int DEFAULT 0 changing to bigint DEFAULT 0 gives defChange false, but a
            // type change that depends on the type, with a target default present, still recreates
            // it. A nullability-only change keeps the existing default.
            bool recreateDefault = defChange || (typeChange && dependsOnType && t.DefaultDefinition != null);
            // Dropping needs a constraint name; without a target DefaultName nothing is dropped
            // here.
            if (recreateDefault && t.DefaultName != null)
                L($"ALTER TABLE {full} DROP CONSTRAINT {Q(t.DefaultName)};");

            if (typeChange)
            {
                if (dependsOnType)
                {
                    // A different base type warns about conversion; the same base type warns only
                    // when IsNarrowing reports a smaller size.
                    if (!s.BaseType.Equals(t.BaseType, StringComparison.OrdinalIgnoreCase))
                        L($"-- UWAGA: zmiana typu {t.TypeText} → {s.TypeText} – możliwa utrata danych lub błąd konwersji.");
                    else if (IsNarrowing(s, t))
                        L($"-- UWAGA: zmniejszenie rozmiaru {t.TypeText} → {s.TypeText} – możliwe obcięcie danych / błąd.");
                }

                if (!s.IsNullable && t.IsNullable)
                {
                    L("-- UWAGA: kolumna staje się NOT NULL – polecenie nie powiedzie się, jeśli istnieją wartości NULL. Ewentualnie:");
                    L($"-- UPDATE {full} SET {c} = <wartość> WHERE {c} IS NULL;");
                }
                // COLLATE is added only when the source column has a collation.
                string col = s.Collation != null ? " COLLATE " + s.Collation : "";
                L($"ALTER TABLE {full} ALTER COLUMN {c} {s.TypeText}{col} {(s.IsNullable ? "NULL" : "NOT NULL")};");
            }

            // The default is re-added from the source after ALTER COLUMN. A system-named or
            // unnamed default gets no CONSTRAINT clause, so SQL Server names it again.
            if (recreateDefault && s.DefaultDefinition != null)
            {
                string named = (s.DefaultSystemNamed || s.DefaultName == null) ? "" : "CONSTRAINT " + Q(s.DefaultName) + " ";
                L($"ALTER TABLE {full} ADD {named}DEFAULT {s.DefaultDefinition} FOR {c};");
            }
        }

        // --- Usunięcie kolumn (zakomentowane) ------------------------------
        foreach (var c in colChanges.Where(c => c.Kind == '-'))
        {
            // The default constraint is dropped before the column in the comment, because it would
            // block DROP COLUMN.
            var col = (SchemaColumn)c.Target!;
            L("-- UWAGA: kolumna " + Q(col.Name) + " istnieje tylko w celu – usunięcie usuwa dane (odkomentuj świadomie):");
            if (col.DefaultName != null)
                L($"-- ALTER TABLE {full} DROP CONSTRAINT {Q(col.DefaultName)};");
            L($"-- ALTER TABLE {full} DROP COLUMN {Q(col.Name)};");
        }

        // --- Indeksy (ponowne utworzenie ze źródła) ------------------------
        foreach (var i in recreateIdx.Distinct().OrderBy(i => i.IsPrimaryKey ? 0 : (i.Type is 1 or 5) ? 1 : 2))
            L(SchemaCompare.CreateIndexStatement(src, i));

        // --- Nowe / zmienione CHECK ----------------------------------------
        foreach (var c in chkChanges.Where(c => c.Kind is '+' or '~'))
            L(SchemaCompare.CreateCheckStatement(src, (SchemaCheck)c.Source!));

        // --- Kolejność kolumn ----------------------------------------------
        if (changes.Any(c => c.Part == TablePart.ColumnOrder))
            L("-- UWAGA: kolejność kolumn różni się – zmiana wymaga przebudowy tabeli (nie wygenerowano polecenia).");

        // Closes the transaction opened at the start of this table's block; GO ends the batch.
        L("COMMIT TRANSACTION;");
        sb.AppendLine("GO");
    }

    /// <summary>
    /// True when the source is smaller than the target. For example, MaxLength 50 against 100, a
    /// target of -1 against any other source value, or a lower precision or scale.
    /// </summary>
    private static bool IsNarrowing(SchemaColumn s, SchemaColumn t)
    {
        if (t.MaxLength == -1 && s.MaxLength != -1) return true;
        if (s.MaxLength != -1 && t.MaxLength != -1 && s.MaxLength < t.MaxLength) return true;
        if (s.Precision < t.Precision || s.Scale < t.Scale) return true;
        return false;
    }

    /// <summary>
    /// Local shortcut so all identifier quoting in this class goes through SchemaCompare.Q.
    /// </summary>
    private static string Q(string s) => SchemaCompare.Q(s);
}
