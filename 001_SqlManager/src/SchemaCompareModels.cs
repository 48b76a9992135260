/*
 * Loads one database's user-defined schema into a SchemaSnapshot with a single batch of ten
 * SELECTs read in order by one data reader, and defines the model classes that SchemaCompare
 * diffs. LoadAsync must advance with NextResultAsync in exactly the order the SELECTs appear in
 * Sql. Dictionaries built from table, index and foreign key ids link later rows back to their
 * owners, and rows with an unknown owner are skipped. The Key, Signature and CompareText members
 * of the model classes decide how objects are paired and compared across snapshots.
 */
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>A point-in-time snapshot of one database's user-defined schema.</summary>
public sealed class SchemaSnapshot
{
    /// <summary>
    /// Server and Database only label the snapshot for the report; loading uses the connection
    /// string.
    /// </summary>
    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    public string Collation { get; set; } = "";

    public HashSet<string> Schemas { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Tables keyed by schema and name.</summary>
    public Dictionary<string, SchemaTable> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Views / procedures / functions / triggers keyed by schema and name.</summary>
    public Dictionary<string, SchemaModule> Modules { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Excludes objects marked as database tools support objects.</summary>
    private const string ExcludeTools =
        "NOT EXISTS (SELECT 1 FROM sys.extended_properties ep WHERE ep.class = 1 " +
        "AND ep.minor_id = 0 AND ep.major_id = {0} AND ep.name = N'microsoft_database_tools_support')";

    /// <summary>
    /// Results come in this order: collation, schemas, tables, columns, indexes, index columns,
    /// foreign keys, FK columns, checks, modules. ExcludeTools is formatted with each query's
    /// object_id column and is applied only to tables and modules; rows for filtered-out tables are
    /// later dropped in LoadAsync. RTRIM strips the padding of the char(2) type codes, so 'V '
    /// matches "V".
    /// </summary>
    private static readonly string Sql = $@"SET NOCOUNT ON;
SELECT CAST(DATABASEPROPERTYEX(DB_NAME(), 'Collation') AS nvarchar(128));
SELECT name FROM sys.schemas;
SELECT t.object_id, s.name, t.name
FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE t.is_ms_shipped = 0 AND {string.Format(ExcludeTools, "t.object_id")};
SELECT c.object_id, c.column_id, c.name, ty.name, tys.name, ty.is_user_defined, c.max_length, c.precision, c.scale,
       c.is_nullable, c.is_identity, CONVERT(nvarchar(50), ic.seed_value), CONVERT(nvarchar(50), ic.increment_value),
       cc.definition, ISNULL(cc.is_persisted, 0), dc.name, dc.definition, ISNULL(dc.is_system_named, 0), c.collation_name
FROM sys.columns c
JOIN sys.tables t ON t.object_id = c.object_id
JOIN sys.types ty ON ty.user_type_id = c.user_type_id
JOIN sys.schemas tys ON tys.schema_id = ty.schema_id
LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id
WHERE t.is_ms_shipped = 0
ORDER BY c.object_id, c.column_id;
SELECT i.object_id, i.index_id, i.name, i.type, i.type_desc, i.is_unique, i.is_primary_key, i.is_unique_constraint,
       i.filter_definition, CAST(ISNULL(kc.is_system_named, 0) AS bit)
FROM sys.indexes i
JOIN sys.tables t ON t.object_id = i.object_id
LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
WHERE t.is_ms_shipped = 0 AND i.type IN (1, 2, 5, 6) AND i.is_hypothetical = 0 AND i.name IS NOT NULL;
SELECT ic.object_id, ic.index_id, c.name, ic.key_ordinal, ic.is_descending_key, ic.is_included_column
FROM sys.index_columns ic
JOIN sys.tables t ON t.object_id = ic.object_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE t.is_ms_shipped = 0
ORDER BY ic.object_id, ic.index_id, ic.is_included_column, ic.key_ordinal, ic.index_column_id;
SELECT fk.object_id, fk.parent_object_id, fk.name, fk.is_system_named, rs.name, rt.name,
       fk.delete_referential_action_desc, fk.update_referential_action_desc, fk.is_disabled
FROM sys.foreign_keys fk
JOIN sys.tables pt ON pt.object_id = fk.parent_object_id
JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id
JOIN sys.schemas rs ON rs.schema_id = rt.schema_id
WHERE pt.is_ms_shipped = 0;
SELECT fkc.constraint_object_id, pc.name, rc.name
FROM sys.foreign_key_columns fkc
JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
ORDER BY fkc.constraint_object_id, fkc.constraint_column_id;
SELECT cc.parent_object_id, cc.name, cc.definition, cc.is_system_named, cc.is_disabled
FROM sys.check_constraints cc JOIN sys.tables t ON t.object_id = cc.parent_object_id
WHERE t.is_ms_shipped = 0;
SELECT s.name, o.name, RTRIM(o.type), m.definition, m.uses_ansi_nulls, m.uses_quoted_identifier,
       OBJECT_SCHEMA_NAME(o.parent_object_id), OBJECT_NAME(o.parent_object_id)
FROM sys.objects o
JOIN sys.schemas s ON s.schema_id = o.schema_id
JOIN sys.sql_modules m ON m.object_id = o.object_id
WHERE o.is_ms_shipped = 0 AND o.type IN ('V', 'P', 'FN', 'IF', 'TF', 'TR')
  AND {string.Format(ExcludeTools, "o.object_id")}
  AND (o.parent_object_id = 0 OR OBJECTPROPERTY(o.parent_object_id, 'IsMSShipped') = 0);";

    /// <summary>
    /// Opens its own connection, runs the batch once and fills a new snapshot; cancellation goes
    /// through token to every async call.
    /// </summary>
    public static async Task<SchemaSnapshot> LoadAsync(string connectionString, string server,
                                                       string database, CancellationToken token)
    {
        var snap = new SchemaSnapshot { Server = server, Database = database };
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(token);

        // The command may run for up to 300 seconds.
        await using var cmd = new SqlCommand(Sql, conn) { CommandTimeout = 300 };
        await using var r = await cmd.ExecuteReaderAsync(token);

        // A NULL collation is stored as an empty string.
        if (await r.ReadAsync(token))
            snap.Collation = r.IsDBNull(0) ? "" : r.GetString(0);

        await r.NextResultAsync(token);
        while (await r.ReadAsync(token))
            snap.Schemas.Add(r.GetString(0));

        await r.NextResultAsync(token);
        // Maps table object_id to the model so later result sets can attach their rows.
        var byId = new Dictionary<int, SchemaTable>();
        while (await r.ReadAsync(token))
        {
            var t = new SchemaTable { Schema = r.GetString(1), Name = r.GetString(2) };
            byId[r.GetInt32(0)] = t;
            // A later table with the same key replaces the earlier one in Tables.
            snap.Tables[SchemaCompare.Key(t.Schema, t.Name)] = t;
        }

        await r.NextResultAsync(token);
        while (await r.ReadAsync(token))
        {
            // Column rows of tables not loaded above are skipped.
            if (!byId.TryGetValue(r.GetInt32(0), out var t)) continue;

            var typeName = r.GetString(3);
            var typeSchema = r.GetString(4);
            var isUdt = r.GetBoolean(5);
            // max_length is smallint, and precision and scale are tinyint, read with the matching
            // getters.
            var maxLength = r.GetInt16(6);
            var precision = r.GetByte(7);
            var scale = r.GetByte(8);
            var column = r.IsDBNull(18) ? null : r.GetString(18);

            // User-defined types are written schema-qualified; built-in types go through
            // FormatType.
            t.Columns.Add(new SchemaColumn
            {
                ColumnId = r.GetInt32(1),
                Name = r.GetString(2),
                BaseType = typeName.ToLowerInvariant(),
                TypeText = isUdt
                    ? $"{SchemaCompare.Q(typeSchema)}.{SchemaCompare.Q(typeName)}"
                    : SchemaCompare.FormatType(typeName, maxLength, precision, scale),
                MaxLength = maxLength,
                Precision = precision,
                Scale = scale,
                IsNullable = r.GetBoolean(9),
                IsIdentity = r.GetBoolean(10),
                Seed = r.IsDBNull(11) ? null : r.GetString(11),
                Increment = r.IsDBNull(12) ? null : r.GetString(12),
                Computed = r.IsDBNull(13) ? null : r.GetString(13),
                IsPersisted = r.GetBoolean(14),
                DefaultName = r.IsDBNull(15) ? null : r.GetString(15),
                DefaultDefinition = r.IsDBNull(16) ? null : r.GetString(16),
                DefaultSystemNamed = r.GetBoolean(17),
                // Only remember a collation that actually differs from the database
                Collation = column is null || column.Equals(snap.Collation, StringComparison.OrdinalIgnoreCase)
                    ? null : column
            });
        }

        await r.NextResultAsync(token);
        // Keyed by object and index id, because index_id is only unique within a table.
        var indexes = new Dictionary<(int ObjectId, int IndexId), SchemaIndex>();
        while (await r.ReadAsync(token))
        {
            if (!byId.TryGetValue(r.GetInt32(0), out var t)) continue;

            var idx = new SchemaIndex
            {
                Name = r.GetString(2),
                Type = r.GetByte(3),
                TypeDesc = r.GetString(4),
                IsUnique = r.GetBoolean(5),
                IsPrimaryKey = r.GetBoolean(6),
                IsUniqueConstraint = r.GetBoolean(7),
                Filter = r.IsDBNull(8) ? null : r.GetString(8),
                IsSystemNamed = r.GetBoolean(9)
            };
            t.Indexes.Add(idx);
            indexes[(r.GetInt32(0), r.GetInt32(1))] = idx;
        }

        await r.NextResultAsync(token);
        while (await r.ReadAsync(token))
        {
            // Column rows of skipped indexes are ignored.
            if (!indexes.TryGetValue((r.GetInt32(0), r.GetInt32(1)), out var idx)) continue;

            var col = r.GetString(2);
            // For columnstore indexes every column becomes an unordered key column. Otherwise
            // included columns go to Included and columns with key_ordinal above 0 to KeyColumns;
            // any other row is dropped. The query sorts key columns by key_ordinal, so list order
            // is key order.
            if (idx.IsColumnstore)
                idx.KeyColumns.Add((col, false));
            else if (r.GetBoolean(5))
                idx.Included.Add(col);
            else if (r.GetByte(3) > 0)
                idx.KeyColumns.Add((col, r.GetBoolean(4)));
        }

        await r.NextResultAsync(token);
        var fks = new Dictionary<int, SchemaForeignKey>();
        while (await r.ReadAsync(token))
        {
            if (!byId.TryGetValue(r.GetInt32(1), out var t)) continue;

            // Referential action descriptions use underscores (NO_ACTION, SET_NULL). Replacing
            // them matches the "NO ACTION" default and gives DDL text such as "SET NULL".
            var fk = new SchemaForeignKey
            {
                Name = r.GetString(2),
                IsSystemNamed = r.GetBoolean(3),
                RefSchema = r.GetString(4),
                RefTable = r.GetString(5),
                DeleteAction = r.GetString(6).Replace('_', ' '),
                UpdateAction = r.GetString(7).Replace('_', ' '),
                IsDisabled = r.GetBoolean(8)
            };
            t.ForeignKeys.Add(fk);
            fks[r.GetInt32(0)] = fk;
        }

        await r.NextResultAsync(token);
        while (await r.ReadAsync(token))
        {
            // Rows arrive in constraint_column_id order, so Columns[i] pairs with RefColumns[i].
            if (!fks.TryGetValue(r.GetInt32(0), out var fk)) continue;
            fk.Columns.Add(r.GetString(1));
            fk.RefColumns.Add(r.GetString(2));
        }

        await r.NextResultAsync(token);
        while (await r.ReadAsync(token))
        {
            if (!byId.TryGetValue(r.GetInt32(0), out var t)) continue;
            t.Checks.Add(new SchemaCheck
            {
                Name = r.GetString(1),
                Definition = r.GetString(2),
                IsSystemNamed = r.GetBoolean(3),
                IsDisabled = r.GetBoolean(4)
            });
        }

        await r.NextResultAsync(token);
        while (await r.ReadAsync(token))
        {
            // Both IF and TF map to TableFunction through the default arm.
            var type = r.GetString(2) switch
            {
                "V" => SchemaObjectType.View,
                "P" => SchemaObjectType.Procedure,
                "FN" => SchemaObjectType.ScalarFunction,
                "TR" => SchemaObjectType.Trigger,
                _ => SchemaObjectType.TableFunction
            };
            // NULL SET options are treated as ON. A parent schema of NULL with a known parent name
            // falls back to "dbo".
            var m = new SchemaModule
            {
                Schema = r.GetString(0),
                Name = r.GetString(1),
                Type = type,
                Definition = r.IsDBNull(3) ? null : r.GetString(3),
                AnsiNulls = r.IsDBNull(4) || r.GetBoolean(4),
                QuotedIdentifier = r.IsDBNull(5) || r.GetBoolean(5),
                Parent = r.IsDBNull(7) ? null
                    : $"{SchemaCompare.Q(r.IsDBNull(6) ? "dbo" : r.GetString(6))}.{SchemaCompare.Q(r.GetString(7))}"
            };
            snap.Modules[SchemaCompare.Key(m.Schema, m.Name)] = m;
        }

        return snap;
    }
}

/// <summary>
/// Holds one table with its columns, indexes, foreign keys and checks, as filled by LoadAsync.
/// </summary>
public sealed class SchemaTable
{
    public required string Schema { get; init; }
    public required string Name { get; init; }
    public string FullName => $"{SchemaCompare.Q(Schema)}.{SchemaCompare.Q(Name)}";

    public List<SchemaColumn> Columns { get; } = [];
    public List<SchemaIndex> Indexes { get; } = [];
    public List<SchemaForeignKey> ForeignKeys { get; } = [];
    public List<SchemaCheck> Checks { get; } = [];

    /// <summary>
    /// Returns the first primary key index, or null for a table without one.
    /// </summary>
    public SchemaIndex? PrimaryKey => Indexes.FirstOrDefault(i => i.IsPrimaryKey);
    /// <summary>
    /// A linear search that ignores case; it returns null when no column matches.
    /// </summary>
    public SchemaColumn? Column(string name) => Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Computed is non-null only for computed columns. Seed and Increment are kept as text, and a null
/// Collation means the database default.
/// </summary>
public sealed class SchemaColumn
{
    public int ColumnId { get; init; }
    public required string Name { get; init; }
    /// <summary>Type as written in DDL.</summary>
    public required string TypeText { get; init; }
    public required string BaseType { get; init; }
    public int MaxLength { get; init; }
    public int Precision { get; init; }
    public int Scale { get; init; }
    public bool IsNullable { get; init; }
    public bool IsIdentity { get; init; }
    public string? Seed { get; init; }
    public string? Increment { get; init; }
    public string? Computed { get; init; }
    public bool IsPersisted { get; init; }
    public string? DefaultName { get; init; }
    public string? DefaultDefinition { get; init; }
    public bool DefaultSystemNamed { get; init; }
    public string? Collation { get; init; }
}

/// <summary>
/// Key makes any primary key match any other ("PK"), a system-named unique constraint match by its
/// columns ("UQ:a,b"), and everything else match by name. Type holds the catalog's index type code.
/// </summary>
public sealed class SchemaIndex
{
    public required string Name { get; init; }
    public int Type { get; init; }
    public string TypeDesc { get; init; } = "";
    public bool IsUnique { get; init; }
    public bool IsPrimaryKey { get; init; }
    public bool IsUniqueConstraint { get; init; }
    public bool IsSystemNamed { get; init; }
    public string? Filter { get; init; }

    /// <summary>Key columns in order, flagged descending.</summary>
    public List<(string Name, bool Desc)> KeyColumns { get; } = [];
    public List<string> Included { get; } = [];

    /// <summary>Columnstore indexes have key columns but are not ordered.</summary>
    public bool IsColumnstore => Type is 5 or 6;

    /// <summary>
    /// Primary keys and unique constraints count as constraints, which changes how they are created
    /// and dropped.
    /// </summary>
    public bool IsConstraint => IsPrimaryKey || IsUniqueConstraint;

    /// <summary>
    /// True when the column is a key or included column, ignoring case.
    /// </summary>
    public bool Contains(string column) =>
        KeyColumns.Any(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase)) ||
        Included.Any(c => c.Equals(column, StringComparison.OrdinalIgnoreCase));

    /// <summary>Identifies the index independently of its presentation name.</summary>
    public string Key => IsPrimaryKey ? "PK" : IsUniqueConstraint && IsSystemNamed
        ? $"UQ:{string.Join(",", KeyColumns.Select(c => c.Name)).ToLowerInvariant()}"
        : Name;

    /// <summary>
    /// Signature covers everything but the name. Key order and direction count, included columns
    /// are sorted because their order does not matter, and the filter is compared without
    /// whitespace.
    /// </summary>
    public string Signature =>
        $"{TypeDesc}|{IsUnique}|{IsPrimaryKey}|{IsUniqueConstraint}|" +
        $"{string.Join(",", KeyColumns.Select(c => c.Name.ToLowerInvariant() + (c.Desc ? " desc" : "")))}|" +
        $"{string.Join(",", Included.Select(c => c.ToLowerInvariant()).OrderBy(c => c, StringComparer.Ordinal))}|" +
        $"{SchemaCompare.NormalizeExpr(Filter)}";
}

/// <summary>
/// Columns and RefColumns are parallel lists in constraint column order.
/// </summary>
public sealed class SchemaForeignKey
{
    public required string Name { get; init; }
    public bool IsSystemNamed { get; init; }
    public required string RefSchema { get; init; }
    public required string RefTable { get; init; }
    public List<string> Columns { get; } = [];
    public List<string> RefColumns { get; } = [];
    public string DeleteAction { get; init; } = "NO ACTION";
    public string UpdateAction { get; init; } = "NO ACTION";
    public bool IsDisabled { get; init; }

    public string RefFullName => $"{SchemaCompare.Q(RefSchema)}.{SchemaCompare.Q(RefTable)}";

    /// <summary>Describes what the foreign key enforces, independent of its name.</summary>
    public string Signature =>
        $"{string.Join(",", Columns)}->{RefSchema}.{RefTable}({string.Join(",", RefColumns)})".ToLowerInvariant();

    /// <summary>
    /// System-named keys are paired by what they enforce, for example "FK:col-&gt;dbo.parent(id)",
    /// so their generated names do not matter.
    /// </summary>
    public string Key => IsSystemNamed ? $"FK:{Signature}" : Name;
    /// <summary>
    /// Adds the actions to the signature; a disabled state does not count as a difference.
    /// </summary>
    public string CompareText => $"{Signature}|{DeleteAction}|{UpdateAction}";
}

/// <summary>
/// A system-named check is keyed by its whitespace-free, lowercased definition instead of its
/// generated name.
/// </summary>
public sealed class SchemaCheck
{
    public required string Name { get; init; }
    /// <summary>The full constraint body, including the parentheses.</summary>
    public required string Definition { get; init; }
    public bool IsSystemNamed { get; init; }
    public bool IsDisabled { get; init; }

    public string Key => IsSystemNamed ? $"CK:{SchemaCompare.NormalizeExpr(Definition)}" : Name;
}

/// <summary>
/// AnsiNulls and QuotedIdentifier default to true, the same value the loader uses for NULL
/// settings.
/// </summary>
public sealed class SchemaModule
{
    public required string Schema { get; init; }
    public required string Name { get; init; }
    public SchemaObjectType Type { get; init; }
    public string? Definition { get; init; }
    public bool AnsiNulls { get; init; } = true;
    public bool QuotedIdentifier { get; init; } = true;
    public string? Parent { get; init; }

    /// <summary>
    /// Brackets both parts through SchemaCompare.Q.
    /// </summary>
    public string FullName => $"{SchemaCompare.Q(Schema)}.{SchemaCompare.Q(Name)}";
}
