/*
 * Reads SQL Server index metadata, sizes, usage counters, missing-index suggestions and INDEX
 * hints from module code into a Snapshot, turns the snapshot into recommendation rows, and renders
 * the selected rows as a T-SQL script that is only produced as text. LoadAsync must run first. It
 * fills one (object_id, index_id) map, and every later load step attaches its data to the IndexDef
 * objects in that map. BuildUnused, BuildDuplicates and BuildMissing read only the Snapshot, while
 * LoadFragmentationAsync queries again on its own connection for large indexes.
 * BuildCombinedScript deduplicates and orders the resulting Recommendation objects and calls each
 * row's BuildScript with shared ScriptOptions.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Analiza indeksów: duplikaty, nadmiarowe, nieużywane, brakujące, fragmentacja.
/// Model danych i generowanie skryptów – bez UI. Skrypty nie są wykonywane, tylko generowane do przeglądu.
/// </summary>
public static class IndexAnalysis
{
    /// <summary>
    /// Page threshold for the fragmentation scan: only indexes and partitions with more than 1000
    /// used pages are queried or reported. BuildDuplicates also reuses this value as the score
    /// penalty for matches that need INCLUDE columns merged.
    /// </summary>
    public const int FragmentationMinPages = 1000;
    /// <summary>
    /// Matches one bracket-quoted identifier in which a doubled ]] stands for a literal ]. Group 1
    /// is the text between the outer brackets, still with its ]] escapes. Example: "[a]]b], [c]"
    /// gives "a]]b" and "c".
    /// </summary>
    static readonly Regex BracketedName = new(@"\[((?:[^\]]|\]\])*)\]", RegexOptions.Compiled);

    #region Raw, connection catalog

    /// <summary>
    /// Returns one row: engine edition, edition text, version, server and database names, the
    /// server clock, and the tempdb creation date. The server clock is stored as Now, so uptime is
    /// measured against the server's time rather than the client's. The tempdb date is the fallback
    /// start time when the next query is refused.
    /// </summary>
    const string ServerSql = """
        SET NOCOUNT ON;
        SELECT CAST(SERVERPROPERTY('EngineEdition') AS int),
               CAST(SERVERPROPERTY('Edition') AS nvarchar(256)),
               CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(64)),
               @@SERVERNAME, DB_NAME(), GETDATE(),
               (SELECT create_date FROM sys.databases WHERE name = N'tempdb');
        """;

    /// <summary>
    /// A permission error on this query is not fatal; LoadAsync falls back to the tempdb date.
    /// </summary>
    const string StartTimeSql = "SELECT sqlserver_start_time FROM sys.dm_os_sys_info;";

    /// <summary>
    /// Three result sets, read in this order by LoadAsync: one row per index on user tables and
    /// views, with hypothetical indexes excluded; the index columns, with key columns before
    /// included ones and sorted by key_ordinal; and the distinct (table, index) pairs that foreign
    /// keys reference. Compression is a single value only when every partition shares it, otherwise
    /// NULL. The partition column is the column with partition_ordinal 1.
    /// </summary>
    const string CatalogSql = """
        SET NOCOUNT ON;
        SELECT i.object_id, s.name, o.name, o.type, i.index_id, i.name, i.type, i.type_desc,
               i.is_unique, i.is_primary_key, i.is_unique_constraint, i.is_disabled, i.has_filter, i.filter_definition,
               i.fill_factor, i.is_padded, i.ignore_dup_key, i.allow_row_locks, i.allow_page_locks,
               ds.name, ds.type,
               (SELECT TOP (1) c.name FROM sys.index_columns pc
                  JOIN sys.columns c ON c.object_id = pc.object_id AND c.column_id = pc.column_id
                 WHERE pc.object_id = i.object_id AND pc.index_id = i.index_id AND pc.partition_ordinal = 1),
               p.compression, p.partitions
        FROM sys.indexes i
        JOIN sys.objects o ON o.object_id = i.object_id
        JOIN sys.schemas s ON s.schema_id = o.schema_id
        LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id
        OUTER APPLY (SELECT CASE WHEN MIN(pp.data_compression_desc) = MAX(pp.data_compression_desc)
                                 THEN MIN(pp.data_compression_desc) END AS compression,
                            COUNT(*) AS partitions
                     FROM sys.partitions pp WHERE pp.object_id = i.object_id AND pp.index_id = i.index_id) p
        WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0 AND i.is_hypothetical = 0;

        SELECT ic.object_id, ic.index_id, c.name, ic.key_ordinal, ic.is_descending_key, ic.is_included_column
        FROM sys.index_columns ic
        JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
        JOIN sys.objects o ON o.object_id = ic.object_id
        WHERE o.type IN ('U', 'V') AND o.is_ms_shipped = 0
        ORDER BY ic.object_id, ic.index_id, ic.is_included_column, ic.key_ordinal, ic.index_column_id;

        SELECT DISTINCT fk.referenced_object_id, fk.key_index_id FROM sys.foreign_keys fk;
        """;

    /// <summary>
    /// Sums used pages and rows over all partitions of each index from the partition stats DMV.
    /// ReadSizes expects the columns in this order.
    /// </summary>
    const string SizeSql = """
        SET NOCOUNT ON;
        SELECT ps.object_id, ps.index_id, SUM(ps.used_page_count), SUM(ps.row_count)
        FROM sys.dm_db_partition_stats ps
        GROUP BY ps.object_id, ps.index_id;
        """;

    /// <summary>
    /// Catalog-only fallback with the same column layout as SizeSql, used when the DMV query is
    /// refused. Used pages are summed from allocation units joined through each partition of the
    /// index.
    /// </summary>
    const string SizeCatalogSql = """
        SET NOCOUNT ON;
        SELECT p.object_id, p.index_id,
               (SELECT SUM(a.used_pages) FROM sys.allocation_units a
                 JOIN sys.partitions p2 ON a.container_id = p2.partition_id
                WHERE p2.object_id = p.object_id AND p2.index_id = p.index_id),
               SUM(p.rows)
        FROM sys.partitions p
        GROUP BY p.object_id, p.index_id;
        """;

    /// <summary>
    /// Usage counters for the current database only. An index with no row here keeps HasUsage false
    /// and all its counters at zero.
    /// </summary>
    const string UsageSql = """
        SET NOCOUNT ON;
        SELECT us.object_id, us.index_id, us.user_seeks, us.user_scans, us.user_lookups, us.user_updates,
               us.last_user_seek, us.last_user_scan, us.last_user_lookup, us.last_user_update
        FROM sys.dm_db_index_usage_stats us
        WHERE us.database_id = DB_ID();
        """;

    /// <summary>
    /// The first set holds each missing-index suggestion with its group statistics; its equality,
    /// inequality and included columns arrive as comma-separated text that ParseColumnList splits.
    /// The second set holds every column of the tables that have suggestions; it is used later for
    /// the key-width and (max) checks.
    /// </summary>
    const string MissingSql = """
        SET NOCOUNT ON;
        SELECT d.object_id, OBJECT_SCHEMA_NAME(d.object_id), OBJECT_NAME(d.object_id),
               d.equality_columns, d.inequality_columns, d.included_columns,
               gs.user_seeks, gs.user_scans, gs.last_user_seek, gs.last_user_scan,
               gs.avg_total_user_cost, gs.avg_user_impact
        FROM sys.dm_db_missing_index_details d
        JOIN sys.dm_db_missing_index_groups g ON g.index_handle = d.index_handle
        JOIN sys.dm_db_missing_index_group_stats gs ON gs.group_handle = g.index_group_handle
        WHERE d.database_id = DB_ID();

        SELECT c.object_id, c.name, c.max_length, TYPE_NAME(c.system_type_id), c.is_computed
        FROM sys.columns c
        WHERE c.object_id IN (SELECT md.object_id FROM sys.dm_db_missing_index_details md WHERE md.database_id = DB_ID());
        """;

    /// <summary>
    /// Selects every module whose definition contains INDEX anywhere. FindIndexHints then scans
    /// that text for actual hint syntax.
    /// </summary>
    const string HintModulesSql = """
        SET NOCOUNT ON;
        SELECT OBJECT_SCHEMA_NAME(m.object_id), OBJECT_NAME(m.object_id), m.definition
        FROM sys.sql_modules m
        WHERE m.definition LIKE N'%INDEX%';
        """;

    /// <summary>
    /// Runs the reads in a fixed order on one open connection: server info, start time, catalog,
    /// sizes, usage, missing indexes, hint search. The server and catalog steps are unguarded. Each
    /// later step catches only errors that IsPermission accepts (the hint search also accepts error
    /// -2), records a message in Errors and leaves that step's flag false, so the analysis can tell
    /// missing data from zero counts. Any other exception, including cancellation, propagates, and
    /// no snapshot is returned.
    /// </summary>
    public static async Task<Snapshot> LoadAsync(string connectionString, IProgress<string> progress, CancellationToken ct)
    {
        var snap = new Snapshot();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        progress?.Report("Odczyt informacji o serwerze…");
        // Declared outside the reader so the start-time fallback below can still use the value
        // after the first reader is disposed.
        DateTime? tempdbCreated = null;
        await using (var cmd = new SqlCommand(ServerSql, conn) { CommandTimeout = 30 })
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
            if (await rd.ReadAsync(ct))
            {
                // A null edition becomes 0, which SupportsOnline treats as no ONLINE support. Null
                // text columns become empty strings through Str.
                snap.Server = new ServerInfo
                {
                    EngineEdition = rd.IsDBNull(0) ? 0 : rd.GetInt32(0),
                    Edition = Str(rd, 1),
                    ProductVersion = Str(rd, 2),
                    ServerName = Str(rd, 3),
                    Database = Str(rd, 4),
                    Now = rd.GetDateTime(5)
                };
                tempdbCreated = rd.IsDBNull(6) ? null : rd.GetDateTime(6);
            }
        // On a permission error the tempdb creation date is used instead and StartTimeApprox is
        // set, so UptimeText appends a note. If that date was null too, StartTime stays null and
        // the uptime reads as unknown.
        try
        {
            await using var cmd = new SqlCommand(StartTimeSql, conn) { CommandTimeout = 30 };
            // A NULL or non-DateTime result leaves StartTime unset.
            if (await cmd.ExecuteScalarAsync(ct) is DateTime start)
                snap.Server.StartTime = start;
        }
        catch (SqlException ex) when (IsPermission(ex))
        {
            snap.Server.StartTime = tempdbCreated;
            snap.Server.StartTimeApprox = tempdbCreated.HasValue;
        }

        progress?.Report("Odczyt definicji indeksów…");
        // Maps (object_id, index_id) to its IndexDef. All later result sets attach their data
        // through this map, and rows whose key is not in the catalog are ignored.
        var byKey = new Dictionary<(int obj, int idx), IndexDef>();
        await using (var cmd = new SqlCommand(CatalogSql, conn) { CommandTimeout = 120 })
        await using (var rd = await cmd.ExecuteReaderAsync(ct))
        {
            while (await rd.ReadAsync(ct))
            {
                // The object type code may come back padded, hence the Trim before comparing it
                // with V. Missing filter, data space, partition column and compression stay null,
                // and a null partition count becomes 1.
                var ix = new IndexDef
                {
                    ObjectId = rd.GetInt32(0),
                    Schema = Str(rd, 1),
                    Table = Str(rd, 2),
                    IsView = Str(rd, 3).Trim() == "V",
                    IndexId = rd.GetInt32(4),
                    Name = Str(rd, 5),
                    Type = Convert.ToInt32(rd.GetValue(6)),
                    TypeDesc = Str(rd, 7),
                    IsUnique = Bool(rd, 8),
                    IsPrimaryKey = Bool(rd, 9),
                    IsUniqueConstraint = Bool(rd, 10),
                    IsDisabled = Bool(rd, 11),
                    HasFilter = Bool(rd, 12),
                    Filter = rd.IsDBNull(13) ? null : rd.GetString(13),
                    FillFactor = Convert.ToInt32(rd.GetValue(14)),
                    IsPadded = Bool(rd, 15),
                    IgnoreDupKey = Bool(rd, 16),
                    AllowRowLocks = Bool(rd, 17),
                    AllowPageLocks = Bool(rd, 18),
                    DataSpace = rd.IsDBNull(19) ? null : rd.GetString(19),
                    DataSpaceType = rd.IsDBNull(20) ? null : Str(rd, 20).Trim(),
                    PartitionColumn = rd.IsDBNull(21) ? null : rd.GetString(21),
                    Compression = rd.IsDBNull(22) ? null : rd.GetString(22),
                    Partitions = rd.IsDBNull(23) ? 1 : Convert.ToInt32(rd.GetValue(23))
                };
                snap.Indexes.Add(ix);
                // Assigns through the indexer, so a repeated key would replace the map entry while
                // both objects stayed in Indexes.
                byKey[(ix.ObjectId, ix.IndexId)] = ix;
            }
            // The second result set holds column membership for each index.
            await rd.NextResultAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                if (byKey.TryGetValue((rd.GetInt32(0), rd.GetInt32(1)), out var ix))
                {
                    var name = Str(rd, 2);
                    var ordinal = Convert.ToInt32(rd.GetValue(3));
                    // Included columns go to Includes. Key columns with a positive key_ordinal go
                    // to Keys, in key order because of the query's ORDER BY. Non-included rows
                    // with key_ordinal 0 are dropped, so Keys holds key columns only.
                    if (Bool(rd, 5))
                        ix.Includes.Add(name);
                    else if (ordinal > 0)
                        ix.Keys.Add(new IndexColumn { Name = name, Descending = Bool(rd, 4) });
                }
            }
            // The third result set flags each index that a foreign key references. The flag makes
            // CanDrop false, which keeps the index out of drop proposals.
            await rd.NextResultAsync(ct);
            while (await rd.ReadAsync(ct))
                if (byKey.TryGetValue((rd.GetInt32(0), rd.GetInt32(1)), out var ix))
                    ix.ReferencedByFk = true;
        }

        progress?.Report("Odczyt rozmiarów indeksów…");
        // Sizes are first read from the DMV. Only a permission error switches to the catalog
        // query, and errors from that fallback propagate.
        try
        {
            await ReadSizes(conn, SizeSql, byKey, ct);
        }
        catch (SqlException ex) when (IsPermission(ex))
        {
            await ReadSizes(conn, SizeCatalogSql, byKey, ct);
        }

        progress?.Report("Odczyt statystyk użycia indeksów…");
        try
        {
            await using var cmd = new SqlCommand(UsageSql, conn) { CommandTimeout = 120 };
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                if (byKey.TryGetValue((rd.GetInt32(0), rd.GetInt32(1)), out var ix))
                {
                    ix.HasUsage = true;
                    ix.Seeks = Convert.ToInt64(rd.GetValue(2));
                    ix.Scans = Convert.ToInt64(rd.GetValue(3));
                    ix.Lookups = Convert.ToInt64(rd.GetValue(4));
                    ix.Updates = Convert.ToInt64(rd.GetValue(5));
                    // LastRead is the newest of the last seek, scan and lookup times; Max ignores
                    // nulls.
                    ix.LastRead = Max(Dt(rd, 6), Dt(rd, 7), Dt(rd, 8));
                    ix.LastUpdate = Dt(rd, 9);
                }
            }
            // Set only after the whole result set has been read. BuildUnused returns nothing while
            // this flag is false, because zero reads would otherwise make every index look unused.
            snap.UsageAvailable = true;
        }
        catch (SqlException ex) when (IsPermission(ex))
        {
            // Passing server: true selects the server-level permission text.
            snap.Errors.Add("Statystyki użycia indeksów (sys.dm_db_index_usage_stats): " + PermissionMessage(ex, server: true));
        }

        progress?.Report("Odczyt sugestii brakujących indeksów…");
        // Suggestions and their column metadata come from one batch. MissingAvailable is set only
        // when both result sets were read.
        try
        {
            await using var cmd = new SqlCommand(MissingSql, conn) { CommandTimeout = 120 };
            await using (var rd = await cmd.ExecuteReaderAsync(ct))
            {
                while (await rd.ReadAsync(ct))
                    snap.Missing.Add(new MissingRaw
                    {
                        ObjectId = rd.GetInt32(0),
                        Schema = Str(rd, 1),
                        Table = Str(rd, 2),
                        Equality = ParseColumnList(Str(rd, 3)),
                        Inequality = ParseColumnList(Str(rd, 4)),
                        Included = ParseColumnList(Str(rd, 5)),
                        Seeks = Convert.ToInt64(rd.GetValue(6)),
                        Scans = Convert.ToInt64(rd.GetValue(7)),
                        LastSeek = Dt(rd, 8),
                        LastScan = Dt(rd, 9),
                        AvgTotalUserCost = rd.IsDBNull(10) ? 0 : Convert.ToDouble(rd.GetValue(10)),
                        AvgUserImpact = rd.IsDBNull(11) ? 0 : Convert.ToDouble(rd.GetValue(11))
                    });
                // Column metadata is grouped by object_id into lists that are created on first
                // sight of each object.
                await rd.NextResultAsync(ct);
                while (await rd.ReadAsync(ct))
                {
                    var obj = rd.GetInt32(0);
                    if (!snap.Columns.TryGetValue(obj, out var list))
                        snap.Columns[obj] = list = [];
                    list.Add(new ColumnMeta { Name = Str(rd, 1), MaxLength = Convert.ToInt32(rd.GetValue(2)), TypeName = Str(rd, 3), IsComputed = Bool(rd, 4) });
                }
            }
            snap.MissingAvailable = true;
        }
        catch (SqlException ex) when (IsPermission(ex))
        {
            snap.Errors.Add("Brakujące indeksy (sys.dm_db_missing_index_*): " + PermissionMessage(ex, server: true));
        }

        progress?.Report("Wyszukiwanie wskazówek INDEX w kodzie bazy…");
        try
        {
            // Only named nonclustered indexes can match a hint. Names are grouped
            // case-insensitively across all tables, so a hint naming IX_A flags every nonclustered
            // IX_A in the database, whatever table it belongs to.
            var byName = snap.Indexes.Where(i => i.Type == 2 && i.Name.Length > 0)
                .GroupBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            await using var cmd = new SqlCommand(HintModulesSql, conn) { CommandTimeout = 120 };
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                // The module label is schema.name. A module is added at most once per index, even
                // if its code names the index several times.
                var module = Str(rd, 0) + "." + Str(rd, 1);
                foreach (var name in FindIndexHints(Str(rd, 2)))
                    if (byName.TryGetValue(name, out var ixs))
                        foreach (var ix in ixs)
                            if (!ix.HintModules.Contains(module))
                                ix.HintModules.Add(module);
            }
            snap.HintsChecked = true;
        }
        catch (SqlException ex) when (IsPermission(ex) || ex.Number == -2)
        {
            // Unlike the usage and missing-index steps, this message carries only the flattened
            // server text. HintsChecked stays false.
            snap.Errors.Add("Nie sprawdzono wskazówek INDEX(...) w kodzie bazy: " + OneLine(ex.Message));
        }

        return snap;
    }

    /// <summary>
    /// Shared by both size queries, which must return object_id, index_id, used pages and rows in
    /// that order. Null sums become 0. Indexes without a row keep 0 pages and 0 rows, so they never
    /// pass the fragmentation threshold.
    /// </summary>
    static async Task ReadSizes(SqlConnection conn, string sql, Dictionary<(int obj, int idx), IndexDef> byKey, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
            if (byKey.TryGetValue((rd.GetInt32(0), rd.GetInt32(1)), out var ix))
            {
                ix.UsedPages = rd.IsDBNull(2) ? 0 : Convert.ToInt64(rd.GetValue(2));
                ix.Rows = rd.IsDBNull(3) ? 0 : Convert.ToInt64(rd.GetValue(3));
            }
    }

    /// <summary>
    /// Opens its own connection and queries the physical-stats function once per candidate in
    /// LIMITED mode, largest candidates first. Candidates are enabled clustered or nonclustered
    /// indexes with IndexId above 0 and more used pages than the threshold, as recorded by
    /// LoadAsync. Each returned partition becomes one row. Partitions of 1000 pages or fewer are
    /// dropped even when the whole index passed: a 3000-page index split 2500/500 yields a row for
    /// the 2500-page partition only.
    /// </summary>
    public static async Task<List<FragmentationRow>> LoadFragmentationAsync(string connectionString, Snapshot snap,
        IProgress<(int done, int total, string object_)> progress, CancellationToken ct)
    {
        // LIMITED wyłącznie dla indeksów z przekroczonym progiem rozmiaru, od największego.
        var candidates = snap.Indexes
            .Where(i => i.IndexId > 0 && !i.IsDisabled && i.Type is 1 or 2 && i.UsedPages > FragmentationMinPages)
            .OrderByDescending(i => i.UsedPages).ToList();
        var result = new List<FragmentationRow>();
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);
        int done = 0;
        foreach (var ix in candidates)
        {
            // Cancellation is checked between indexes. A cancelled run throws, and the rows
            // gathered so far are not returned.
            ct.ThrowIfCancellationRequested();
            // Progress is reported before each query with the number already finished, e.g. (0,
            // 12, name) for the first of 12 candidates.
            progress?.Report((done, candidates.Count, ix.FullTable + "." + Q(ix.Name)));
            // Only leaf-level in-row data is kept, so LOB and row-overflow allocation units and
            // upper B-tree levels add no rows.
            await using var cmd = new SqlCommand("""
                SET NOCOUNT ON;
                SELECT ps.partition_number, ps.avg_fragmentation_in_percent, ps.page_count
                FROM sys.dm_db_index_physical_stats(DB_ID(), @obj, @idx, NULL, 'LIMITED') ps
                WHERE ps.alloc_unit_type_desc = N'IN_ROW_DATA' AND ps.index_level = 0;
                """, conn)
            { CommandTimeout = 600 };
            // Both parameters are typed Int to match object_id and index_id.
            cmd.Parameters.Add(new SqlParameter("@obj", SqlDbType.Int) { Value = ix.ObjectId });
            cmd.Parameters.Add(new SqlParameter("@idx", SqlDbType.Int) { Value = ix.IndexId });
            await using (var rd = await cmd.ExecuteReaderAsync(ct))
                while (await rd.ReadAsync(ct))
                {
                    var pages = Convert.ToInt64(rd.GetValue(2));
                    if (pages <= FragmentationMinPages) continue;
                    result.Add(new FragmentationRow
                    {
                        Schema = ix.Schema,
                        Table = ix.Table,
                        Index = ix,
                        PartitionNumber = Convert.ToInt32(rd.GetValue(0)),
                        Fragmentation = Convert.ToDouble(rd.GetValue(1)),
                        Pages = pages
                    });
                }
            done++;
        }
        // The final report has done equal to total and an empty object name.
        progress?.Report((done, candidates.Count, ""));
        return result;
    }

    #endregion

    #region Analysis

    /// <summary>
    /// Turns raw DMV suggestions into one row per distinct index proposal. Suggestions are grouped
    /// by table, by equality column set (order and case ignored) and by exact inequality sequence.
    /// Narrower groups are then merged into wider ones on the same table. Each surviving group
    /// yields a key order, a merged INCLUDE list, weighted statistics, overlap checks against
    /// existing indexes, width warnings and a unique name.
    /// </summary>
    public static List<MissingRow> BuildMissing(Snapshot snap)
    {
        // Row count per table, taken from the first heap or clustered index (index_id 0 or 1)
        // found for each object. Tables without either get 0 rows in the output.
        var rows = new Dictionary<int, long>(snap.Indexes.Where(i => i.IndexId <= 1).GroupBy(i => i.ObjectId).ToDictionary(g => g.Key, g => g.First().Rows));
        // Inequality columns are case-folded but kept in order, because their order shapes the key
        // while equality order does not. Items in each group are sorted by Benefit, so
        // MissingGroup takes its table, equality set and inequality list from the strongest
        // suggestion.
        var grouped = snap.Missing.GroupBy(m => (m.ObjectId, EqKey: SetKey(m.Equality), Inc: string.Join("|", m.Inequality.Select(x => x.ToUpperInvariant()))))
            .Select(g => new MissingGroup(g.OrderByDescending(x => x.Benefit).ToList())).ToList();

        // Ta sama tabela + taki sam klucz równościowy + prefiks nierównościowych → zawierający indeks rozszerzony
        // odpowiada obu sugestiom, więc węższą sugestię scalamy z szerszą.
        foreach (var objGroup in grouped.GroupBy(g => g.ObjectId).ToList())
        {
            // Groups with the widest inequality list come first, so wider groups are visited and
            // settled before the narrower ones that may merge into them.
            var small = objGroup.OrderByDescending(g => g.Inequality.Count).ToList();
            for (int i = 0; i < small.Count; i++)
            {
                var inner = small[i];
                if (inner.MergedInto != null) continue;
                // A wider group qualifies when it has the same equality set, is not merged itself,
                // and starts with inner's inequality columns in the same order. Example: inner
                // [Date] merges into [Date, Amount] but not into [Amount, Date].
                var big = small.FirstOrDefault(big => big != inner && big.MergedInto == null
                    && big.Inequality.Count > inner.Inequality.Count && big.EqKey == inner.EqKey
                    && inner.Inequality.Select((c, k) => string.Equals(c, big.Inequality[k], StringComparison.OrdinalIgnoreCase)).All(x => x));
                if (big != null)
                {
                    // Merged items move to the wider group and the narrower group is marked, so
                    // only unmerged groups produce rows. The wider list loses its Benefit order,
                    // and the code below re-sorts it.
                    big.Items.AddRange(inner.Items);
                    inner.MergedInto = big;
                }
            }
        }

        // Holds the existing (object_id, upper-cased name) pairs. UniqueName adds each generated
        // name to this set, so two proposals on one table cannot get the same name.
        var existing = snap.Indexes.Where(i => i.Name.Length > 0).Select(i => (i.ObjectId, First: i.Name.ToUpperInvariant())).ToHashSet();
        var result = new List<MissingRow>();

        foreach (var g in grouped.Where(g => g.MergedInto == null))
        {
            var items = g.Items;
            // Equality columns come from the highest-benefit item and inequality columns from the
            // group. The key is the equality columns followed by the inequality columns.
            var best = items.OrderByDescending(x => x.Benefit).First();
            var keyOrder = best.Equality.Concat(g.Inequality).ToList();
            var keyCols = new HashSet<string>(keyOrder, StringComparer.OrdinalIgnoreCase);
            var includes = new List<string>();
            // INCLUDE columns are gathered from all items in Benefit order, skipping key columns
            // and case-insensitive repeats, so the strongest suggestion's includes come first.
            foreach (var m in items.OrderByDescending(x => x.Benefit))
                foreach (var c in m.Included)
                    if (!keyCols.Contains(c) && !includes.Contains(c, StringComparer.OrdinalIgnoreCase))
                        includes.Add(c);

            // Impact and cost are averages weighted by each item's seeks plus scans. Example:
            // impact 80 with 10 uses and impact 20 with 30 uses gives (800 + 600) / 40 = 35.
            // Math.Max keeps the divisor at least 1.
            long seeks = items.Sum(x => x.Seeks), scans = items.Sum(x => x.Scans);
            double w = Math.Max(1, seeks + scans);
            double impact = items.Sum(x => x.AvgUserImpact * (x.Seeks + x.Scans)) / w, cost = items.Sum(x => x.AvgTotalUserCost * (x.Seeks + x.Scans)) / w;
            // With no seeks or scans at all, every weight is zero, so the highest per-item values
            // are used instead of 0.
            if (seeks + scans == 0) { impact = items.Max(x => x.AvgUserImpact); cost = items.Max(x => x.AvgTotalUserCost); }

            // Only enabled, unfiltered rowstore indexes on the same table are compared. A filtered
            // index is never taken as covering or similar.
            var sameTable = snap.Indexes.Where(i => i.ObjectId == g.ObjectId && i.IsRowstore && !i.IsDisabled && !i.HasFilter).ToList();
            string similar = "", warning = "";
            // A covering index produces a warning and no similar-index hint. Otherwise the first
            // index whose leading keys equal the equality set is offered as one to extend.
            var covering = sameTable.FirstOrDefault(i => Covers(i, best.Equality, g.Inequality, includes));
            if (covering != null)
                warning = $"istniejący indeks {covering.Name} już pokrywa tę sugestię (sugestia sprzed jego utworzenia?)";
            else
            {
                // Needs at least one equality column. Example: equality {A, B} matches an index
                // keyed (B, A, C), because only the first two keys are compared, and as a set.
                var near = sameTable.FirstOrDefault(i => i.Keys.Count >= best.Equality.Count && best.Equality.Count > 0
                       && SetKey(i.Keys.Take(best.Equality.Count).Select(k => k.Name)) == SetKey(best.Equality));
                if (near != null)
                    similar = $"{near.Name} ({near.KeyText}{(near.Includes.Count > 0 ? "; INCLUDE " + near.IncludeText : "")})";
            }
            // Runs only when column metadata was read for this table. Unknown columns count as 0
            // bytes. (max) columns, with MaxLength -1, also add 0 bytes and trigger their own
            // warning instead.
            if (snap.Columns.TryGetValue(g.ObjectId, out var cols))
            {
                var meta = cols.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
                var wideMax = keyOrder.Where(k => meta.TryGetValue(k, out var c) && c.MaxLength == -1).ToList();
                var keyBytes = keyOrder.Sum(k => meta.TryGetValue(k, out var c) ? Math.Max(0, c.MaxLength) : 0);
                // The (max) warning takes precedence; the width warning appears only when no (max)
                // column is in the key. Example: nvarchar(500) and nvarchar(400) keys give 1000 +
                // 800 = 1800 bytes, which is above 1700.
                if (wideMax.Count > 0) warning = Join(warning, "kolumny (max) nie mogą być w kluczu: " + string.Join(", ", wideMax));
                else if (keyBytes > 1700) warning = Join(warning, $"szerokość klucza {keyBytes} B > 1700 B – CREATE INDEX się nie powiedzie / ostrzeże");
            }

            // A table whose name came back empty gets a placeholder built from its object id, so
            // an index name can still be derived.
            var table = best.Table.Length > 0 ? best.Table : "obj" + g.ObjectId;
            // The name is built from the table and the full key order, then made unique per table
            // against existing indexes and earlier proposals.
            var name = UniqueName(MakeIndexName(table, keyOrder), g.ObjectId, existing);
            result.Add(new MissingRow
            {
                Schema = best.Schema,
                Table = table,
                Equality = best.Equality.ToList(),
                Inequality = g.Inequality.ToList(),
                Included = includes,
                AvgUserImpact = impact,
                AvgTotalUserCost = cost,
                Seeks = seeks,
                Scans = scans,
                LastSeek = Max(items.Select(x => Max(x.LastSeek, x.LastScan)).ToArray()),
                Benefit = items.Sum(x => x.Benefit),
                MergedCount = items.Count,
                IndexName = name,
                TableRows = rows.TryGetValue(g.ObjectId, out var r) ? r : 0,
                Similar = similar,
                Warning = warning
            });
        }
        // Proposals are returned with the highest summed Benefit first.
        return result.OrderByDescending(r => r.Benefit).ToList();
    }

    /// <summary>Czy indeks zaczyna się tak samo (kolejność i kierunki) – definicja prefiksu bez zmian.</summary>
    static bool IsLeftPrefix(List<IndexColumn> a, List<IndexColumn> b)
    {
        // Equal lists count as a prefix. Example: (A ASC) is a prefix of (A ASC, B DESC) but not
        // of (A DESC, B ASC), because direction must match as well.
        if (a.Count > b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (!string.Equals(a[i].Name, b[i].Name, StringComparison.OrdinalIgnoreCase) || a[i].Descending != b[i].Descending)
                return false;
        return true;
    }

    /// <summary>
    /// Filters are compared with all whitespace removed and case ignored. Null, empty and blank
    /// filters all compare equal, so two unfiltered indexes match.
    /// </summary>
    static bool SameFilter(IndexDef a, IndexDef b) => string.Equals(NormalizeFilter(a.Filter), NormalizeFilter(b.Filter), StringComparison.OrdinalIgnoreCase);
    static string NormalizeFilter(string f) => string.IsNullOrWhiteSpace(f) ? "" : Regex.Replace(f, @"\s+", "");

    /// <summary>Czy istniejący (rozszerzony) indeks zastępuje sugestię brakującego indeksu.</summary>
    static bool Covers(IndexDef i, List<string> eq, List<string> ineq, List<string> inc)
    {
        // Equality columns may appear in any order among the leading keys, but inequality columns
        // must follow them exactly, in order. Example: eq {A, B} with ineq [C] matches keys (B, A,
        // C, D) but not (A, C, B).
        var keys = i.Keys.Select(k => k.Name).ToList();
        if (keys.Count < eq.Count + ineq.Count) return false;
        if (SetKey(keys.Take(eq.Count)) != SetKey(eq)) return false;
        for (int k = 0; k < ineq.Count; k++)
            if (!string.Equals(keys[eq.Count + k], ineq[k], StringComparison.OrdinalIgnoreCase)) return false;
        if (i.Type == 1) return true; // klastrowy zawiera wszystko
        // For a nonclustered index, every requested include must be one of its key or INCLUDE
        // columns.
        var cols = new HashSet<string>(keys.Concat(i.Includes), StringComparer.OrdinalIgnoreCase);
        return inc.All(cols.Contains);
    }

    /// <summary>Nieużywane indeksy: bez ani jednego odczytu od restartu, z aktualizacjami, spoza tych,
    /// które SQL Server i tak nakłada samodzielnie (PK/UNIQUE).</summary>
    public static List<UnusedRow> BuildUnused(Snapshot snap)
    {
        // Without usage data every counter is zero, so returning an empty list avoids listing
        // every index as unused.
        if (!snap.UsageAvailable) return [];
        // CanDrop already limits this to enabled nonclustered indexes that are not a PK, unique
        // constraint or FK target. IsUnique then excludes unique indexes too. Updates above zero
        // excludes indexes with no usage row. Results are ordered largest first, then most
        // updated.
        return snap.Indexes.Where(i => i.CanDrop && !i.IsUnique && !i.IsView && i.Reads == 0 && i.Updates > 0)
            .Select(i => new UnusedRow
            {
                Schema = i.Schema,
                Table = i.Table,
                Index = i,
                Note = Join(i.HintModules.Count > 0 ? "używany we wskazówce INDEX(...) – usunięcie spowoduje błąd tych obiektów" : "",
                    i.HasFilter ? "indeks filtrowany" : "")
            })
            .OrderByDescending(r => r.Index.UsedPages).ThenByDescending(r => r.Index.Updates).ToList();
    }

    /// <summary>
    /// Nadmiarowe indeksy: klucz = prefiks klucza (lewostronny z tymi samymi kierunkami) innego indeksu
    /// i kolumny tego drugiego pokryte (klucz + INCLUDE).
    /// </summary>
    public static List<DuplicateRow> BuildDuplicates(Snapshot snap)
    {
        // Picks the lowest-scoring covering partner on the same table for each droppable index,
        // giving at most one row per redundant index. Partners are enabled rowstore indexes that
        // have key columns and an equal normalised filter, and whose key starts with the redundant
        // key.
        var result = new List<DuplicateRow>();
        foreach (var objGroup in snap.Indexes.Where(i => i.IsRowstore && !i.IsDisabled && i.Keys.Count > 0).GroupBy(i => i.ObjectId))
        {
            var ixs = objGroup.ToList();
            // Indexes whose key is a strict left prefix of another index with the same filter.
            // Such a partner may itself be removable, so choosing it as the covering index adds 5
            // score points.
            var supersetted = ixs.Where(x => ixs.Any(y => x != y && y.Keys.Count > x.Keys.Count && SameFilter(x, y) && IsLeftPrefix(x.Keys, y.Keys))).ToHashSet();
            // Only CanDrop indexes are proposed for removal. Any index, including clustered, PK
            // and constraint indexes, may serve as the covering one.
            foreach (var redundant in ixs.Where(x => x.CanDrop))
            {
                var redundantCols = new HashSet<string>(redundant.Keys.Select(k => k.Name).Concat(redundant.Includes), StringComparer.OrdinalIgnoreCase);
                DuplicateRow best = null;
                int bestScore = int.MaxValue;
                foreach (var cov in ixs)
                {
                    if (redundant == cov || !SameFilter(redundant, cov) || !IsLeftPrefix(redundant.Keys, cov.Keys)) continue;
                    bool sameKeys = redundant.Keys.Count == cov.Keys.Count;
                    // Unikat zostaje: nigdy nie proponujemy usunięcia UNIQUE na rzecz nieunikatowego indeksu
                    if (redundant.IsUnique && (!sameKeys || !cov.IsUnique)) continue;
                    // These are the columns the partner provides. A clustered partner never leaves
                    // includes missing.
                    var coveringCols = new HashSet<string>(cov.Keys.Select(k => k.Name).Concat(cov.Includes), StringComparer.OrdinalIgnoreCase);
                    var missing = cov.Type == 1 ? [] : redundant.Includes.Where(c => !coveringCols.Contains(c)).ToList();
                    // Identical means the same key length, nothing missing and the same include
                    // set. Against a clustered partner, only an include-free redundant index
                    // counts as identical.
                    bool identical = sameKeys && missing.Count == 0 && (cov.Type == 1 ? redundant.Includes.Count == 0 : SetKey(redundant.Includes) == SetKey(cov.Includes));
                    // Scalanie INCLUDE tylko do zwykłego indeksu: indeks klastrowy nie może mieć INCLUDE,
                    // a PK/UNIQUE constraint odtworzony zwykłym create-indeksem straciłby nazwę lub unikatowość.
                    if (missing.Count > 0 && (cov.IsPrimaryKey || cov.IsUniqueConstraint || cov.Type != 2)) continue;
                    // Ten sam klucz i wzajemnie pokryte kolumny: z pary usuwamy tylko indeks mniej preferowany.
                    if (sameKeys && cov.CanDrop && Mutual(redundant, cov) && !Prefer(cov, redundant)) continue;
                    // Ten sam klucz ze scalaniem INCLUDE: pomijamy, gdy zamiennik zawiera się w usuwanym albo jest mniej preferowany.
                    if (sameKeys && missing.Count > 0 && cov.CanDrop && (cov.Includes.All(redundantCols.Contains) || !Prefer(cov, redundant))) continue;
                    // The lowest score wins. The base is 0 for identical, 100 for covered without
                    // merging and 1000 when includes must be merged. Add 10 per missing column, 50
                    // for a clustered partner and 5 for a partner in supersetted. Example: a
                    // nonclustered partner lacking two includes scores 1000 + 20 = 1020, while a
                    // covering clustered partner scores 150 and wins.
                    int score = (identical ? 0 : missing.Count == 0 ? 100 : FragmentationMinPages) + missing.Count * 10
                        + (cov.Type == 1 ? 50 : 0) + (supersetted.Contains(cov) ? 5 : 0);
                    // On a tie, the partner found first in catalog order is kept.
                    if (score >= bestScore) continue;
                    bestScore = score;
                    // The Kind label depends on whether the index is identical, whether the key
                    // length is the same, and whether includes are missing.
                    var kind = identical ? "Duplikat dokładny" : sameKeys ? missing.Count == 0 ? "Ten sam klucz, INCLUDE zawarte w innym" : "Ten sam klucz – scalenie INCLUDE"
                        : missing.Count == 0 ? "Prefiks klucza (pokryty)" : "Prefiks klucza – scalenie INCLUDE";
                    var rec = missing.Count == 0
                        ? (cov.Type == 1 ? "Klucz jest prefiksem indeksu klastrowego " + cov.Name + " – zwykle zbędny (węższy indeks bywa tańszy przy skanach – sprawdź odczyty)."
                                         : $"Usuń {redundant.Name} – zapytania obsłuży {cov.Name}.")
                        : $"Dodaj do INCLUDE indeksu {cov.Name}: {string.Join(", ", missing)}, następnie usuń {redundant.Name}.";
                    // Hint usage only adds a warning to the recommendation; the row is still
                    // produced.
                    if (redundant.HintModules.Count > 0) rec += " UWAGA: wskazówka INDEX w kodzie – najpierw popraw kod.";
                    best = new DuplicateRow
                    {
                        Schema = redundant.Schema,
                        Table = redundant.Table,
                        Redundant = redundant,
                        Covering = cov,
                        Kind = kind,
                        MissingIncludes = missing,
                        Recommendation = rec
                    };
                }
                if (best != null) result.Add(best);
            }
        }
        // Rows that only drop come before rows that need an INCLUDE merge; within each part, the
        // largest redundant index comes first.
        return result.OrderBy(r => r.MissingIncludes.Count > 0).ThenByDescending(r => r.Redundant.UsedPages).ToList();
    }

    /// <summary>Czy INCLUDE każdego z indeksów mieści się w kolumnach drugiego.</summary>
    static bool Mutual(IndexDef a, IndexDef b)
    {
        // Each side's INCLUDE list must be found among the other side's key and INCLUDE columns.
        // Keys are not compared because BuildDuplicates calls this only for equal-length prefix
        // keys, which are the same key.
        var aCols = new HashSet<string>(a.Keys.Select(k => k.Name).Concat(a.Includes), StringComparer.OrdinalIgnoreCase);
        var bCols = new HashSet<string>(b.Keys.Select(k => k.Name).Concat(b.Includes), StringComparer.OrdinalIgnoreCase);
        return a.Includes.All(bCols.Contains) && b.Includes.All(aCols.Contains);
    }

    /// <summary>Czy indeks x warto zachować zamiast y: unikatowy, częściej wskazywany, częściej czytany, starszy.</summary>
    static bool Prefer(IndexDef x, IndexDef y)
    {
        // Tie-breakers in order: unique beats non-unique, then more hint modules, then more reads,
        // then the lower IndexId. Two indexes on one table never share an IndexId, so a same-key
        // pair is never proposed in both directions.
        if (x.IsUnique != y.IsUnique) return x.IsUnique;
        if (x.HintModules.Count != y.HintModules.Count) return x.HintModules.Count > y.HintModules.Count;
        if (x.Reads != y.Reads) return x.Reads > y.Reads;
        return x.IndexId < y.IndexId;
    }
    #endregion

    #region Script generation

    public static string BuildCombinedScript(IEnumerable<Recommendation> selected, ServerInfo server, string database, string serverLabel, ScriptOptions o)
    {
        // Rows with the same ScriptKey collapse to the first one in the caller's order. An
        // UnusedRow and a DuplicateRow for the same index share a DROP key, so only one of them is
        // scripted. The rest are ordered by ScriptOrder (drops 1, creates and INCLUDE merges 2,
        // maintenance 3), then by schema and table.
        var items = selected.GroupBy(r => r.ScriptKey).Select(g => g.First())
            .OrderBy(r => r.ScriptOrder).ThenBy(r => r.Schema).ThenBy(r => r.Table).ToList();
        var sb = new StringBuilder();
        sb.AppendLine("/* =====================================================================================");
        sb.AppendLine("   SQLens – analiza indeksów: skrypt zmian (NIE został wykonany – przejrzyj przed uruchomieniem)");
        sb.AppendLine($"   Serwer:          {server.ServerName}{(string.IsNullOrEmpty(serverLabel) ? "" : " (" + serverLabel + ")")}");
        sb.AppendLine($"   Baza:            {database}");
        // This timestamp is the client's local time, not the server clock.
        sb.AppendLine($"   Wygenerowano:    {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"   Edycja:          {server.Edition} {server.ProductVersion}{(server.SupportsOnline ? " – operacje ONLINE dostępne" : " – bez operacji ONLINE")}");
        sb.AppendLine($"   Statystyki od:   restartu serwera – {server.UptimeText}");
        sb.AppendLine($"   Pozycji:         {items.Count}");
        sb.AppendLine();
        sb.AppendLine("   OSTRZEŻENIA");
        sb.AppendLine("   - Statystyki użycia i sugestie brakujących indeksów (DMV) są zerowane przy restarcie serwera, odłączeniu");
        sb.AppendLine("     bazy i przebudowie indeksu – krótki czas pracy oznacza, że rzadkie operacje (raporty miesięczne, zamknięcia");
        sb.AppendLine("     okresów, inwentaryzacje) mogły nie zostać uwzględnione.");
        sb.AppendLine("   - Sugestie DMV nie uwzględniają kosztu utrzymania indeksu przy zapisach ani istniejących indeksów – każdy");
        sb.AppendLine("     nowy indeks spowalnia INSERT/UPDATE/DELETE.");
        sb.AppendLine("   - Wykonaj najpierw na kopii bazy, w oknie serwisowym, po wykonaniu kopii zapasowej.");
        // This line is added only when drops are written commented out.
        if (!o.ActiveDrops) sb.AppendLine("   - Instrukcje DROP INDEX są ZAKOMENTOWANE – odkomentuj świadomie. Definicje do wycofania są w komentarzach.");
        // This section appears only when at least one selected row is on the CDN schema.
        if (items.Any(i => i.IsCdn))
        {
            sb.AppendLine();
            sb.AppendLine("   COMARCH ERP XL (schemat CDN)");
            sb.AppendLine("   - Tabele CDN należą do producenta systemu. Zmiany indeksów CDN nie są wspierane przez producenta i mogą zostać");
            sb.AppendLine("     nadpisane / usunięte przy aktualizacji (konwersji) bazy XL; własny indeks o kolidującej nazwie może");
            sb.AppendLine("     przerwać konwersję. Nie usuwaj indeksów standardowych bez konsultacji – mogą ich używać wskazówki");
            sb.AppendLine("     INDEX(...) w procedurach XL i w zapytaniach samego programu (niewidoczne w bazie).");
            sb.AppendLine("   - Własne obiekty trzymamy w schemacie galtevik; skrypt własnych indeksów na tabelach CDN zachowaj");
            sb.AppendLine("     w repozytorium i odtwarzaj po każdej aktualizacji XL.");
        }
        sb.AppendLine("   ===================================================================================== */");
        // Switches to the bracket-quoted database, so the statements below run against the
        // analysed database.
        sb.AppendLine($"USE {Q(database)};");
        sb.AppendLine("GO");
        int n = 0;
        foreach (var rec in items)
        {
            sb.AppendLine();
            // Numbered separator, e.g. [3/10] for the third of ten items.
            sb.AppendLine($"-- [{++n}/{items.Count}] -------------------------------------------------------------");
            sb.Append(rec.BuildScript(o));
        }
        return sb.ToString();
    }

    static void AppendDrop(StringBuilder sb, IndexDef d, ScriptOptions o)
    {
        // The DROP line is active or prefixed with -- depending on ActiveDrops. The rollback
        // CREATE that follows is always inside a block comment.
        var drop = $"DROP INDEX {Q(d.Name)} ON {d.FullTable};";
        sb.AppendLine(o.ActiveDrops ? drop : "-- " + drop);
        sb.AppendLine("GO");
        sb.AppendLine("-- Wycofanie (odtworzenie indeksu):");
        // The rollback keeps the stored definition, with no extra includes and no DROP_EXISTING,
        // and adds ONLINE only when the options allow it.
        sb.AppendLine(CommentBlock(BuildCreate(d, null, false, o.SupportsOnline)));
    }

    static void AppendDropWarnings(StringBuilder sb, IndexDef d)
    {
        // These checks are independent, so one index can get all three warning lines.
        if (d.Schema.Equals("CDN", StringComparison.OrdinalIgnoreCase))
            sb.AppendLine("--   UWAGA: indeks na tabeli ERP XL (CDN) – usunięcie nieobsługiwane przez producenta, aktualizacja XL może go odtworzyć; program XL może używać go we wskazówkach.");
        if (d.HintModules.Count > 0)
            sb.AppendLine($"--   UWAGA: indeks wskazany w INDEX(...) w: {string.Join(", ", d.HintModules)} – po usunięciu te obiekty zgłoszą błąd 308!");
        if (d.IsUnique)
            sb.AppendLine("--   UWAGA: indeks UNIQUE – po usunięciu baza przestanie pilnować unikalności tych kolumn.");
    }
    /// <summary>CREATE INDEX rekonstruujący indeks.</summary>
    public static string BuildCreate(IndexDef d, List<string> extraIncludes, bool dropExisting, bool online)
    {
        // Rebuilds a CREATE statement from IndexDef fields: key columns with explicit directions,
        // INCLUDE only for non-clustered types, the filter as stored, WITH options only where they
        // differ from defaults, and the storage target. Example: a unique index on (A DESC)
        // including B gives CREATE UNIQUE NONCLUSTERED INDEX [n] ON [s].[t] ([A] DESC) INCLUDE
        // ([B]).
        var sb = new StringBuilder("CREATE ");
        if (d.IsUnique) sb.Append("UNIQUE ");
        sb.Append(d.Type == 1 ? "CLUSTERED" : "NONCLUSTERED");
        sb.Append($" INDEX {Q(d.Name)} ON {d.FullTable} (");
        sb.Append(string.Join(", ", d.Keys.Select(k => Q(k.Name) + (k.Descending ? " DESC" : " ASC"))));
        sb.Append(')');
        var inc = d.Includes.ToList();
        // Extra includes are appended in their given order, skipping any already present (case
        // ignored).
        if (extraIncludes != null) inc.AddRange(extraIncludes.Where(c => !inc.Contains(c, StringComparer.OrdinalIgnoreCase)));
        if (inc.Count > 0 && d.Type != 1) sb.Append($"\n    INCLUDE ({string.Join(", ", inc.Select(Q))})");
        if (d.HasFilter && !string.IsNullOrWhiteSpace(d.Filter)) sb.Append($"\n    WHERE {d.Filter}");
        var opts = new List<string>();
        if (d.IsPadded) opts.Add("PAD_INDEX = ON");
        // A FillFactor of 0 is left out.
        if (d.FillFactor > 0) opts.Add($"FILLFACTOR = {d.FillFactor}");
        if (d.IgnoreDupKey) opts.Add("IGNORE_DUP_KEY = ON");
        if (!d.AllowRowLocks) opts.Add("ALLOW_ROW_LOCKS = OFF");
        if (!d.AllowPageLocks) opts.Add("ALLOW_PAGE_LOCKS = OFF");
        // NONE and null (mixed compression across partitions) add no option.
        if (d.Compression is "ROW" or "PAGE") opts.Add("DATA_COMPRESSION = " + d.Compression);
        if (dropExisting) opts.Add("DROP_EXISTING = ON");
        if (online) opts.Add("ONLINE = ON");
        if (opts.Count > 0) sb.Append($"\n    WITH ({string.Join(", ", opts)})");
        // A partition scheme is emitted with its partition column and a filegroup by name alone.
        // Other data-space types, or a scheme with no known column, produce no ON clause.
        if (!string.IsNullOrEmpty(d.DataSpace))
        {
            if (d.DataSpaceType == "PS" && !string.IsNullOrEmpty(d.PartitionColumn))
                sb.Append($"\n    ON {Q(d.DataSpace)}({Q(d.PartitionColumn)})");
            else if (d.DataSpaceType == "FG")
                sb.Append($"\n    ON {Q(d.DataSpace)}");
        }
        sb.Append(';');
        return sb.ToString();
    }
    static string CommentBlock(string sql) => "/*\n" + sql.Replace("*/", "* /") + "\n*/";

    #endregion

    #region Helpers (static, bez UI)

    /// <summary>
    /// Kwalifikuje pojedynczą nazwę SQL identyfikatorem w nawiasach kwadratowych.
    /// </summary>
    public static string Q(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Rozbija listę kolumn z sugestii DMV: identyfikatory w [] zachowują przecinki; poza nimi tokeny rozdzielane przecinkami.
    /// </summary>
    public static List<string> ParseColumnList(string text)
    {
        // Example: "[A], [B,C]" gives A and B,C, while "X, Y" gives X and Y. The comma split runs
        // only when no bracketed name was found.
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        foreach (Match m in BracketedName.Matches(text))
            list.Add(m.Groups[1].Value.Replace("]]", "]"));
        if (list.Count == 0)
            list.AddRange(text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
        return list;
    }

    /// <summary>
    /// Callers use this as the filter for tolerated failures. Only the listed error numbers match,
    /// so every other SqlException propagates.
    /// </summary>
    public static bool IsPermission(SqlException ex) => ex.Number is 229 or 262 or 297 or 300 or 916;

    /// <summary>
    /// Passing server: true picks the server-level grant text and false the database-level one. The
    /// original message follows, flattened to one line.
    /// </summary>
    public static string PermissionMessage(SqlException ex, bool server) =>
        (server
            ? "brak uprawnienia VIEW SERVER STATE (SQL Server 2022: VIEW SERVER PERFORMANCE STATE). Poproś administratora: GRANT VIEW SERVER STATE TO [login]."
            : "brak uprawnienia VIEW DATABASE STATE (SQL Server 2022: VIEW DATABASE PERFORMANCE STATE). Poproś administratora: GRANT VIEW DATABASE STATE TO [użytkownik].")
        + " (" + OneLine(ex.Message) + ")";

    /// <summary>
    /// Wyciąga nazwy indeksów ze wskazówek INDEX(...) / INDEX = nazwa w definicjach modułów; same liczby (identyfikatory indeksów) są pomijane.
    /// </summary>
    public static IEnumerable<string> FindIndexHints(string definition)
    {
        // Group 1 holds the name after INDEX = and group 2 the list inside INDEX( ), and exactly
        // one of them is read per match. Entries are split on commas and trimmed of spaces,
        // brackets and quotes; purely numeric entries are skipped. Example: INDEX(IX_A, [IX B], 2)
        // yields IX_A and IX B.
        foreach (Match m in HintRegex.Matches(definition))
        {
            var list = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            foreach (var raw in list.Split(','))
            {
                var name = raw.Trim().Trim('[', ']', '\'', '"').Trim();
                if (name.Length > 0 && !name.All(char.IsDigit))
                    yield return name;
            }
        }
    }

    /// <summary>IX_tabela_kol1_kol2 z przycięciem do 128 znaków plus sufiks z haszu – identyfikatory SQL Server nie przekraczają 128 znaków.</summary>
    public static string MakeIndexName(string table, IEnumerable<string> keyColumns)
    {
        // Removes every non-word character from the table and column names. Example: table Order
        // Lines with keys Id and Date gives IX_OrderLines_Id_Date.
        string Clean(string s) => Regex.Replace(s, @"[^\w]", "");
        var name = "IX_" + Clean(table) + "_" + string.Join("_", keyColumns.Select(Clean));
        // Names of up to 128 characters are returned unchanged.
        if (name.Length <= 128) return name;
        // FNV-1a zamiast GetHashCode: ten drugi nie jest stabilny między procesami (domyślna randomizacja)
        uint h = 2166136261;
        // The hash runs over the full untruncated name, so two long names sharing their first 119
        // characters still get different suffixes unless the hashes collide.
        foreach (var ch in name) { h ^= ch; h *= 16777619; }
        // 119 characters, an underscore and 8 hex digits make exactly 128.
        return name[..119] + "_" + h.ToString("X8", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Przyrostek _2, _3… ucina tak, żeby całość nie przekroczyła 128 znaków.
    /// </summary>
    static string UniqueName(string name, int objectId, HashSet<(int obj, string name)> used)
    {
        // Tries the base name, then base_2, base_3 and so on, until the (objectId, upper-cased
        // name) pair is unused. The base is cut so base plus suffix fits in 128 characters: a
        // 128-character base with _2 keeps its first 126 characters. The chosen name is recorded
        // so later calls skip it.
        var n = name;
        for (int i = 2; used.Contains((objectId, n.ToUpperInvariant())); i++)
        {
            var suffix = "_" + i.ToString(CultureInfo.InvariantCulture);
            n = (name.Length + suffix.Length > 128 ? name[..(128 - suffix.Length)] : name) + suffix;
        }
        used.Add((objectId, n.ToUpperInvariant()));
        return n;
    }

    /// <summary>
    /// Klucz zbioru kolumn niezależny od kolejności i wielkości liter.
    /// </summary>
    static string SetKey(IEnumerable<string> cols) => string.Join("|", cols.Select(c => c.ToUpperInvariant()).OrderBy(c => c, StringComparer.Ordinal));
    /// <summary>
    /// Joins two messages with "; " and skips empty ones: ("", b) gives b, and (a, b) gives "a; b".
    /// </summary>
    static string Join(string a, string b) => a.Length == 0 ? b : b.Length == 0 ? a : a + "; " + b;

    /// <summary>
    /// Collapses runs of whitespace, including newlines, to single spaces.
    /// </summary>
    static string OneLine(string s) => Regex.Replace(s, @"\s+", " ").Trim();
    /// <summary>
    /// DBNull and a null conversion both become an empty string. Values are converted with the
    /// invariant culture.
    /// </summary>
    static string Str(SqlDataReader rd, int i) => rd.IsDBNull(i) ? "" : Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// DBNull reads as false.
    /// </summary>
    static bool Bool(SqlDataReader rd, int i) => !rd.IsDBNull(i) && Convert.ToBoolean(rd.GetValue(i));
    static DateTime? Dt(SqlDataReader rd, int i) => rd.IsDBNull(i) ? null : rd.GetDateTime(i);
    /// <summary>
    /// Nulls are ignored and the latest non-null value wins. When every value is null, the result
    /// is null.
    /// </summary>
    static DateTime? Max(params DateTime?[] values)
    {
        DateTime? m = null;
        foreach (var d in values)
            if (d.HasValue && (!m.HasValue || d > m)) m = d;
        return m;
    }

    #endregion

    #region Model

    /// <summary>
    /// Wyszukiwanie wskazówek INDEX(...) / INDEX = nazwa w kodzie obiektów bazy.
    /// </summary>
    static readonly Regex HintRegex = new(
        @"\bINDEX\s*(?:=\s*(\[[^\]]+\]|[\w#@$]+)|\(\s*([^)]*)\))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Server facts from the first LoadAsync query. StartTime and StartTimeApprox are settable
    /// because the start-time step fills them after construction.
    /// </summary>
    public sealed class ServerInfo
    {
        public int EngineEdition { get; init; }
        public DateTime Now { get; init; }
        public DateTime? StartTime { get; set; }
        /// <summary>Brak VIEW SERVER STATE – czas uruchomienia przybliżony datą uruchomienia tempdb.</summary>
        public bool StartTimeApprox { get; set; }
        public string ServerName { get; init; } = "";
        public string Database { get; init; } = "";
        public string Edition { get; init; } = "";
        public string ProductVersion { get; init; } = "";
        /// <summary>
        /// The script header uses this value. The generated statements read
        /// ScriptOptions.SupportsOnline instead.
        /// </summary>
        public bool SupportsOnline => EngineEdition is 3 or 5 or 8; // Enterprise / Azure SQL DB / Managed Instance
        /// <summary>
        /// Null when the start time is unknown. Measured against the server clock captured at load
        /// time.
        /// </summary>
        public TimeSpan? Uptime => StartTime.HasValue ? Now - StartTime.Value : null;
        public string UptimeText
        {
            get
            {
                // Shows whole days when the uptime is at least a day, else whole hours, else
                // minutes, all truncated. Example: 1.9 days gives 1 with the singular word, 2.5
                // days gives 2 with the plural, and 90 minutes gives 1 godz.
                if (Uptime is not { } u) return "nieznany czas pracy serwera";
                string age = u.TotalDays >= 1 ? $"{(int)u.TotalDays} {Dni((int)u.TotalDays)}" : u.TotalHours >= 1 ? $"{(int)u.TotalHours} godz." : $"{(int)u.TotalMinutes} min";
                return $"{age} (od {StartTime:yyyy-MM-dd HH:mm}{(StartTimeApprox ? ", wg daty tempdb" : "")})";
            }
        }
        /// <summary>
        /// The singular form is used only for exactly 1.
        /// </summary>
        static string Dni(int n) => n == 1 ? "dzień" : "dni";
    }

    /// <summary>
    /// One key column with its sort direction. Included columns are kept as plain names in
    /// IndexDef.Includes.
    /// </summary>
    public sealed class IndexColumn
    {
        public string Name { get; init; } = "";
        public bool Descending { get; init; }
    }

    /// <summary>
    /// One index, filled by LoadAsync in stages on the same object: definition fields at
    /// construction, then columns, the FK flag, sizes, usage and hint modules.
    /// </summary>
    public sealed class IndexDef
    {
        public int ObjectId { get; init; }
        public string Schema { get; init; } = "";
        public string Table { get; init; } = "";
        public bool IsView { get; init; }
        public int IndexId { get; init; }
        public string Name { get; init; } = "";
        public int Type { get; init; } // 1 klastrowy, 2 nieklastrowy, 5 klastrowy columnstore, 6 nieklastrowy columnstore
        public string TypeDesc { get; init; } = "";
        public bool IsUnique { get; init; }
        public bool IsPrimaryKey { get; init; }
        public bool IsUniqueConstraint { get; init; }
        public bool IsDisabled { get; init; }
        public bool HasFilter { get; init; }
        public string Filter { get; init; }
        public int FillFactor { get; init; }
        public bool IsPadded { get; init; }
        public bool IgnoreDupKey { get; init; }
        /// <summary>
        /// Defaults to true, so an index that never had these values set scripts no lock options.
        /// </summary>
        public bool AllowRowLocks { get; init; } = true;
        public bool AllowPageLocks { get; init; } = true;
        /// <summary>
        /// Set to 1 when the partition count was null.
        /// </summary>
        public int Partitions { get; init; } = 1;
        public string DataSpace { get; init; }
        public string DataSpaceType { get; init; }
        public string PartitionColumn { get; init; }
        public string Compression { get; init; } // NONE / ROW / PAGE (NULL gdy partycje mają różne)

        /// <summary>
        /// Key columns in key order. The list may be empty, and BuildDuplicates skips such indexes.
        /// </summary>
        public List<IndexColumn> Keys { get; } = [];
        public List<string> Includes { get; } = [];

        // statystyki od restartu
        public long Seeks { get; set; }
        public long Scans { get; set; }
        public long Lookups { get; set; }
        public long Updates { get; set; }
        public DateTime? LastRead { get; set; }
        public DateTime? LastUpdate { get; set; }
        /// <summary>
        /// True once the usage DMV had a row for this index. Otherwise the counters stay at zero.
        /// </summary>
        public bool HasUsage { get; set; }
        /// <summary>
        /// Counted in 8 KB pages; SizeMb converts them, e.g. 1280 pages is 10 MB.
        /// </summary>
        public long UsedPages { get; set; }
        public long Rows { get; set; }
        public bool ReferencedByFk { get; set; }
        /// <summary>Moduły (z nazwami) omijające optymalizator wskazówkami INDEX(...) – po usunięciu zgłoszą błąd 308.</summary>
        public List<string> HintModules { get; } = [];

        /// <summary>
        /// Lookups count as reads, so an index with lookups only is never listed as unused.
        /// </summary>
        public long Reads => Seeks + Scans + Lookups;
        public double SizeMb => UsedPages * 8.0 / 1024;
        /// <summary>
        /// True only for clustered and nonclustered B-trees. Columnstore types 5 and 6 are left out
        /// of the duplicate and missing-index comparisons.
        /// </summary>
        public bool IsRowstore => Type is 1 or 2;
        public string FullTable => Q(Schema) + "." + Q(Table);
        public string KeyText => string.Join(", ", Keys.Select(k => k.Name + (k.Descending ? " DESC" : "")));
        public string IncludeText => string.Join(", ", Includes);
        /// <summary>
        /// Only enabled nonclustered indexes that back no PK, unique constraint or foreign key may
        /// be proposed for dropping.
        /// </summary>
        public bool CanDrop => Type == 2 && !IsPrimaryKey && !IsUniqueConstraint && !IsDisabled && !ReferencedByFk;
    }

    /// <summary>
    /// One DMV suggestion, with its column lists already split by ParseColumnList.
    /// </summary>
    public sealed class MissingRaw
    {
        public int ObjectId { get; init; }
        public string Schema { get; init; } = "";
        public string Table { get; init; } = "";
        public List<string> Equality { get; init; } = [];
        public List<string> Inequality { get; init; } = [];
        public List<string> Included { get; init; } = [];
        public long Seeks { get; init; }
        public long Scans { get; init; }
        public DateTime? LastSeek { get; init; }
        public DateTime? LastScan { get; init; }
        public double AvgTotalUserCost { get; init; }
        public double AvgUserImpact { get; init; }
        /// <summary>
        /// Cost times impact times uses. Example: cost 2.5, impact 40 and 100 seeks plus scans give
        /// 10000.
        /// </summary>
        public double Benefit => AvgTotalUserCost * AvgUserImpact * (Seeks + Scans);
    }

    /// <summary>
    /// Column facts for tables that have suggestions. MaxLength is in bytes, so nvarchar(100)
    /// reports 200.
    /// </summary>
    public sealed class ColumnMeta
    {
        public string Name { get; init; } = "";
        public int MaxLength { get; init; } // -1 = (max)
        public string TypeName { get; init; } = "";
        public bool IsComputed { get; init; }
    }

    /// <summary>
    /// Everything LoadAsync gathered. The Available and Checked flags tell which optional steps
    /// succeeded, and Errors holds messages from the optional steps that failed.
    /// </summary>
    public sealed class Snapshot
    {
        public ServerInfo Server { get; set; } = new();
        public List<IndexDef> Indexes { get; } = [];
        public List<MissingRaw> Missing { get; } = [];
        public Dictionary<int, List<ColumnMeta>> Columns { get; } = []; // kolumny tabel z sugestii brakujących indeksów
        public bool UsageAvailable { get; set; }
        public bool MissingAvailable { get; set; }
        public bool HintsChecked { get; set; }
        public List<string> Errors { get; } = [];
    }


    /// <summary>
    /// One instance is passed to every BuildScript call in a single script run.
    /// </summary>
    public sealed class ScriptOptions
    {
        public bool SupportsOnline { get; init; }
        /// <summary>false = DROP zakomentowane do ręcznego odkomentowania.</summary>
        public bool ActiveDrops { get; init; }
    }

    /// <summary>
    /// Common base for script rows. ScriptKey identifies the target for deduplication, ScriptOrder
    /// places the row in the combined script, and IsChecked notifies listeners through
    /// PropertyChanged.
    /// </summary>
    public abstract class Recommendation : INotifyPropertyChanged
    {
        bool _isChecked;
        /// <summary>
        /// Raises the event only when the value actually changes. CallerMemberName supplies
        /// IsChecked as the property name.
        /// </summary>
        public bool IsChecked { get => _isChecked; set { if (_isChecked != value) { _isChecked = value; OnChanged(); } } }
        public string Schema { get; init; } = "";
        public string Table { get; init; } = "";
        public string FullTable => Q(Schema) + "." + Q(Table);
        public bool IsCdn => string.Equals(Schema, "CDN", StringComparison.OrdinalIgnoreCase);
        public virtual bool IsRisky => false;
        public abstract int ScriptOrder { get; }
        public abstract string ScriptKey { get; }
        public abstract string BuildScript(ScriptOptions o);
        public abstract string SearchText { get; }
        public event PropertyChangedEventHandler PropertyChanged;
        void OnChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One proposed new nonclustered index, produced by BuildMissing.
    /// </summary>
    public sealed class MissingRow : Recommendation
    {
        public List<string> Equality { get; init; } = [];
        public List<string> Inequality { get; init; } = [];
        public List<string> Included { get; init; } = [];
        /// <summary>
        /// Unlike the other fields, this one is settable, so the name can change after
        /// BuildMissing; ScriptKey uses the current value.
        /// </summary>
        public string IndexName { get; set; } = "";
        public double AvgUserImpact { get; init; }
        public double AvgTotalUserCost { get; init; }
        public long Seeks { get; init; }
        public long Scans { get; init; }
        public long SeeksScans => Seeks + Scans;
        public DateTime? LastSeek { get; init; }
        public double Benefit { get; init; }
        public int MergedCount { get; init; }
        public string Similar { get; init; } = "";
        public string Warning { get; init; } = "";
        public long TableRows { get; init; }
        public string EqualityText => string.Join(", ", Equality);
        public string InequalityText => string.Join(", ", Inequality);
        public string IncludedText => string.Join(", ", Included);
        /// <summary>
        /// Empty unless at least two suggestions were merged.
        /// </summary>
        public string MergedText => MergedCount > 1 ? $"{MergedCount} sugestie" : "";
        /// <summary>
        /// Any warning from BuildMissing (covering index, (max) key or key width) marks the row
        /// risky.
        /// </summary>
        public override bool IsRisky => Warning.Length > 0;
        public override int ScriptOrder => 2;
        public override string ScriptKey => "CREATE|" + FullTable + "|" + IndexName;
        public override string SearchText => $"{Schema} {Table} {IndexName} {EqualityText} {InequalityText} {IncludedText}";
        /// <summary>
        /// Writes comment lines, then a CREATE NONCLUSTERED INDEX with equality columns before
        /// inequality columns, INCLUDE when present, and ONLINE only when the options allow it.
        /// Without ONLINE, a note follows.
        /// </summary>
        public override string BuildScript(ScriptOptions o)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"-- Brakujący indeks: {FullTable}");
            sb.AppendLine($"--   szacowany wpływ {AvgUserImpact:0.#}%, wyszukiwań+skanów {SeeksScans:N0}, korzyść {Benefit:N0}"
                + (MergedCount > 1 ? $", scalono {MergedCount} sugestie DMV" : ""));
            if (Similar.Length > 0) sb.AppendLine($"--   Podobny istniejący indeks: {Similar} – rozważ jego rozszerzenie zamiast nowego.");
            if (Warning.Length > 0) sb.AppendLine($"--   UWAGA: {Warning}");
            sb.AppendLine("--   Kolejność kolumn klucza wg DMV (równościowe, potem nierównościowe) – zweryfikuj selektywność przed utworzeniem.");
            if (IsCdn) sb.AppendLine("--   Tabela ERP XL (CDN): własny indeks może zostać usunięty przy aktualizacji XL – zapisz skrypt w repozytorium (galtevik) i odtwarzaj po aktualizacji.");
            var key = Equality.Concat(Inequality).Select(Q);
            sb.Append($"CREATE NONCLUSTERED INDEX {Q(IndexName)} ON {FullTable} ({string.Join(", ", key)})");
            if (Included.Count > 0) sb.Append($"\n    INCLUDE ({string.Join(", ", Included.Select(Q))})");
            if (o.SupportsOnline) sb.Append("\n    WITH (ONLINE = ON)");
            sb.AppendLine(";");
            if (!o.SupportsOnline) sb.AppendLine("-- ONLINE = ON pominięto: edycja serwera nie obsługuje operacji online (tylko Enterprise) – tworzenie zablokuje tabelę, uruchom poza godzinami pracy.");
            sb.AppendLine("GO");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Drop proposal for an index that BuildUnused found with zero reads. Most properties pass
    /// through to the IndexDef.
    /// </summary>
    public sealed class UnusedRow : Recommendation
    {
        public IndexDef Index { get; init; }
        public string Note { get; init; } = "";
        public string IndexName => Index.Name;
        public string KeyText => Index.KeyText;
        public string IncludeText => Index.IncludeText;
        public string Filter => Index.Filter ?? "";
        public long Writes => Index.Updates;
        public double SizeMb => Index.SizeMb;
        public long Rows => Index.Rows;
        public DateTime? LastUpdate => Index.LastUpdate;
        public string UniqueText => Index.IsUnique ? "tak" : "";
        public string Hints => string.Join(", ", Index.HintModules);
        /// <summary>
        /// The row is risky when modules hint at the index or the index is unique.
        /// </summary>
        public override bool IsRisky => Index.HintModules.Count > 0 || Index.IsUnique;
        public override int ScriptOrder => 1;
        public override string ScriptKey => "DROP|" + Index.FullTable + "|" + Index.Name;
        public override string SearchText => $"{Schema} {Table} {IndexName} {KeyText} {IncludeText}";
        /// <summary>
        /// Writes header lines, then any CDN, hint and uniqueness warnings, then the DROP with its
        /// commented rollback.
        /// </summary>
        public override string BuildScript(ScriptOptions o)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"-- Nieużywany indeks: {Q(Index.Name)} ON {Index.FullTable}");
            sb.AppendLine($"--   od restartu: 0 odczytów (seek/scan/lookup), {Index.Updates:N0} aktualizacji, rozmiar {Index.SizeMb:N1} MB");
            AppendDropWarnings(sb, Index);
            AppendDrop(sb, Index, o);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Pairs an index to drop with the index that takes over its queries. When MissingIncludes is
    /// non-empty, the script first widens the covering index.
    /// </summary>
    public sealed class DuplicateRow : Recommendation
    {
        public IndexDef Redundant { get; init; }   // do usunięcia
        public IndexDef Covering { get; init; }    // zatrzymywany
        public string Kind { get; init; } = "";
        public List<string> MissingIncludes { get; init; } = [];
        public string Recommendation { get; init; } = "";
        public string IndexName => Redundant.Name;
        public string KeyText => Redundant.KeyText;
        public string IncludeText => Redundant.IncludeText;
        public string CoveringName => Covering.Name;
        public string CoveringKeyText => Covering.KeyText;
        public string CoveringIncludeText => Covering.Type == 1 ? "(klastrowy – wszystkie kolumny)" : Covering.IncludeText;
        public long Reads => Redundant.Reads;
        public long Writes => Redundant.Updates;
        public double SizeMb => Redundant.SizeMb;
        public string Hints => string.Join(", ", Redundant.HintModules);
        public override bool IsRisky => Redundant.HintModules.Count > 0 || MissingIncludes.Count > 0 || Redundant.IsUnique;
        /// <summary>
        /// Rows that change the covering index run with the creates (order 2); plain drops run with
        /// the other drops (order 1).
        /// </summary>
        public override int ScriptOrder => MissingIncludes.Count > 0 ? 2 : 1;
        /// <summary>
        /// Uses the same key format as UnusedRow, so the two kinds of row for one index collapse to
        /// one in BuildCombinedScript.
        /// </summary>
        public override string ScriptKey => "DROP|" + Redundant.FullTable + "|" + Redundant.Name;
        public override string SearchText => $"{Schema} {Table} {IndexName} {CoveringName} {KeyText} {CoveringKeyText} {IncludeText}";
        public override string BuildScript(ScriptOptions o)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"-- {Kind}: {Q(Redundant.Name)} (klucz: {Redundant.KeyText}{(Redundant.Includes.Count > 0 ? "; INCLUDE: " + Redundant.IncludeText : "")})");
            sb.AppendLine($"--   pokrywany przez {Q(Covering.Name)} (klucz: {Covering.KeyText}{(Covering.Includes.Count > 0 ? "; INCLUDE: " + Covering.IncludeText : "")})");
            sb.AppendLine($"--   odczyty nadmiarowego od restartu: {Redundant.Reads:N0}, aktualizacje: {Redundant.Updates:N0}, rozmiar {Redundant.SizeMb:N1} MB");
            // Step 1 rebuilds the covering index in place with DROP_EXISTING and the extra
            // includes, preceded by its previous definition as a commented rollback. Step 2 drops
            // the redundant index after the GO, so the widened index exists before the old one is
            // removed.
            if (MissingIncludes.Count > 0)
            {
                sb.AppendLine($"--   Krok 1: rozszerzenie INCLUDE indeksu {Q(Covering.Name)} o: {string.Join(", ", MissingIncludes)}");
                if (Covering.Schema.Equals("CDN", StringComparison.OrdinalIgnoreCase))
                    sb.AppendLine("--   UWAGA: zmiana definicji indeksu standardowego (CDN) – nieobsługiwana przez producenta, aktualizacja XL może ją cofnąć.");
                sb.AppendLine("--   Poprzednia definicja (do wycofania):");
                // The previous definition is built with online: false whatever the edition.
                sb.AppendLine(CommentBlock(BuildCreate(Covering, null, dropExisting: true, online: false)));
                sb.AppendLine(BuildCreate(Covering, MissingIncludes, dropExisting: true, online: o.SupportsOnline));
                if (!o.SupportsOnline) sb.AppendLine("-- ONLINE = ON pominięto (edycja bez operacji online) – przebudowa zablokuje tabelę.");
                sb.AppendLine("GO");
                sb.AppendLine("--   Krok 2: usunięcie indeksu nadmiarowego");
            }
            AppendDropWarnings(sb, Redundant);
            AppendDrop(sb, Redundant, o);
            return sb.ToString();
        }
    }

    /// <summary>
    /// One partition of one index with its measured fragmentation, produced by
    /// LoadFragmentationAsync.
    /// </summary>
    public sealed class FragmentationRow : Recommendation
    {
        public IndexDef Index { get; init; }
        public string IndexName => Index.Name;
        public string TypeDesc => Index.TypeDesc;
        public int PartitionNumber { get; init; }
        public int PartitionCount => Index.Partitions;
        public double Fragmentation { get; init; }
        public long Pages { get; init; }
        public double SizeMb => Pages * 8.0 / 1024;
        /// <summary>
        /// Above 30 gives REBUILD and from 5 up gives REORGANIZE. Example: 30.0 gives REORGANIZE,
        /// 30.1 gives REBUILD, and 4.9 gives —.
        /// </summary>
        public string Action => Fragmentation > 30 ? "REBUILD" : Fragmentation >= 5 ? "REORGANIZE" : "—";
        /// <summary>
        /// The partition number is shown only for partitioned indexes.
        /// </summary>
        public string PartitionText => PartitionCount > 1 ? PartitionNumber.ToString(CultureInfo.InvariantCulture) : "";
        public override bool IsRisky => Fragmentation > 30; // ciężki, blokujący REBUILD
        public override int ScriptOrder => 3;  // maintenance zawsze na końcu
        /// <summary>
        /// The key includes the partition number, so rows for different partitions of one index are
        /// all kept.
        /// </summary>
        public override string ScriptKey => $"MAINT|{Index.FullTable}|{Index.Name}|{PartitionNumber}";
        public override string SearchText => $"{Schema} {Table} {IndexName} {TypeDesc}";
        public override string BuildScript(ScriptOptions o)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"-- Fragmentacja {Fragmentation:0.0}% ({Pages:N0} stron, {SizeMb:N1} MB): {Q(Index.Name)} ON {Index.FullTable}" + (PartitionCount > 1 ? $", partycja {PartitionNumber}" : ""));
            // PARTITION = n is added only when the index has more than one partition.
            var partClause = PartitionCount > 1 ? $" PARTITION = {PartitionNumber}" : "";
            // Only REBUILD rows take this branch; every other row gets the REORGANIZE statement
            // below.
            if (Action == "REBUILD")
            {
                var opts = new List<string>();
                if (o.SupportsOnline) opts.Add("ONLINE = ON");
                // FILLFACTOR is repeated only for single-partition indexes, so partition-level
                // rebuilds carry at most ONLINE.
                if (Index.FillFactor > 0 && PartitionCount <= 1) opts.Add($"FILLFACTOR = {Index.FillFactor}");
                sb.Append($"ALTER INDEX {Q(Index.Name)} ON {Index.FullTable} REBUILD{partClause}");
                if (opts.Count > 0) sb.Append($" WITH ({string.Join(", ", opts)})");
                sb.AppendLine(";");
                if (!o.SupportsOnline) sb.AppendLine("-- ONLINE = ON pominięto: edycja bez operacji online – REBUILD blokuje tabelę (użytkownicy XL czekają). Uruchom w oknie serwisowym albo użyj REORGANIZE.");
            }
            else sb.AppendLine($"ALTER INDEX {Q(Index.Name)} ON {Index.FullTable} REORGANIZE{partClause};");
            sb.AppendLine("GO");
            return sb.ToString();
        }
    }

    /// <summary>
    /// A set of suggestions that share a table, an equality set and an inequality order. The
    /// identity fields come from items[0], which BuildMissing sorts to be the highest-benefit
    /// suggestion. MergedInto points to the wider group that absorbed this one, and only groups
    /// where it is null produce rows.
    /// </summary>
    sealed class MissingGroup
    {
        public MissingGroup(List<MissingRaw> items) { Items = items; ObjectId = items[0].ObjectId; EqKey = SetKey(items[0].Equality); Inequality = items[0].Inequality; }
        public List<MissingRaw> Items { get; }
        public int ObjectId { get; }
        public string EqKey { get; }
        public List<string> Inequality { get; }
        public MissingGroup MergedInto { get; set; }
    }

    #endregion
}
