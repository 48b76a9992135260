/*
 * Loads the current database's schemas, user objects, columns and parameters from the SQL Server
 * catalog views in one batch, and keeps them for lookup by name. LoadAsync reads four result sets
 * in a fixed order: schemas first, then objects, which it indexes by object id, then columns and
 * parameters, which it attaches through that index. It builds a case-insensitive name index last.
 * Find and IsSchema answer queries against the loaded data, and both strip brackets or quotes
 * through Unquote. FormatType turns the catalog's length, precision and scale into
 * declaration-style type text.
 */
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Metadane bazy pod IntelliSense i podpowiedzi parametrów.</summary>
public sealed class DbMetadata
{
    public string Database { get; }
    public List<DbObject> Objects { get; } = [];
    /// <summary>Schematy zawierające obiekty użytkownika (dbo zawsze).</summary>
    public List<string> Schemas { get; } = [];
    /// <summary>
    /// Maps an unqualified name, compared case-insensitively, to every object with that name across
    /// schemas; it is filled only at the end of LoadAsync.
    /// </summary>
    private readonly Dictionary<string, List<DbObject>> _byName = new(StringComparer.OrdinalIgnoreCase);

    private DbMetadata(string database) => Database = database;

    /// <summary>Pobiera metadane bieżącej bazy jednym zapytaniem z czterema zestawami wyników.</summary>
    public static async Task<DbMetadata> LoadAsync(string connectionString, CancellationToken token = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(token);
        var meta = new DbMetadata(connection.Database);
        // Column and parameter rows carry only object_id, so this lookup attaches them to objects
        // read earlier; rows whose id is absent are skipped.
        var byId = new Dictionary<int, DbObject>();

        // The reader below consumes these result sets by position, so their order matters. dbo is
        // listed even when empty. RTRIM strips the padding of the two-character type code, so 'U '
        // becomes 'U'. Parent is NULL when there is no parent object. parameter_id > 0 drops the
        // return-value row that scalar functions have.
        const string sql = """
            SELECT s.name FROM sys.schemas s
            WHERE s.name = 'dbo' OR EXISTS (SELECT 1 FROM sys.objects o WHERE o.schema_id = s.schema_id AND o.is_ms_shipped = 0)
            ORDER BY s.name;

            SELECT o.object_id, s.name, o.name, RTRIM(o.type),
                   CASE WHEN o.parent_object_id <> 0 THEN OBJECT_SCHEMA_NAME(o.parent_object_id) + '.' + OBJECT_NAME(o.parent_object_id) END
            FROM sys.objects o JOIN sys.schemas s ON s.schema_id = o.schema_id
            WHERE o.type IN ('U', 'V', 'P', 'PC', 'FN', 'FS', 'IF', 'TF', 'FT', 'TR') AND o.is_ms_shipped = 0
            ORDER BY s.name, o.name;

            SELECT c.object_id, c.name, TYPE_NAME(c.user_type_id), c.max_length, c.precision, c.scale, c.is_nullable
            FROM sys.columns c JOIN sys.objects o ON o.object_id = c.object_id
            WHERE o.type IN ('U', 'V', 'IF', 'TF', 'FT') AND o.is_ms_shipped = 0
            ORDER BY c.object_id, c.column_id;

            SELECT p.object_id, p.name, TYPE_NAME(p.user_type_id), p.max_length, p.precision, p.scale, p.is_output
            FROM sys.parameters p JOIN sys.objects o ON o.object_id = p.object_id
            WHERE o.type IN ('P', 'PC', 'FN', 'FS', 'IF', 'TF', 'FT') AND o.is_ms_shipped = 0 AND p.parameter_id > 0
            ORDER BY p.object_id, p.parameter_id;
            """;

        // CommandTimeout is in seconds, so the batch gets two minutes instead of the default 30.
        await using var command = new SqlCommand(sql, connection) { CommandTimeout = 120 };
        await using var reader = await command.ExecuteReaderAsync(token);
        while (await reader.ReadAsync(token))
            meta.Schemas.Add(reader.GetString(0));
        await reader.NextResultAsync(token);
        while (await reader.ReadAsync(token))
        {
            var typeCode = reader.GetString(3);
            // IF, TF and FT fall to the default arm and become TableFunction.
            var obj = new DbObject
            {
                Database = meta.Database,
                ObjectId = reader.GetInt32(0),
                Schema = reader.GetString(1),
                Name = reader.GetString(2),
                TypeCode = typeCode,
                Parent = reader.IsDBNull(4) ? null : reader.GetString(4),
                Kind = typeCode switch
                {
                    "U" => DbObjectKind.Table,
                    "V" => DbObjectKind.View,
                    "P" or "PC" => DbObjectKind.Procedure,
                    "FN" or "FS" => DbObjectKind.ScalarFunction,
                    "TR" => DbObjectKind.Trigger,
                    _ => DbObjectKind.TableFunction,
                },
            };
            meta.Objects.Add(obj);
            byId[obj.ObjectId] = obj;
        }
        await reader.NextResultAsync(token);
        while (await reader.ReadAsync(token))
        {
            // TYPE_NAME(user_type_id) keeps alias type names; max_length is read as smallint and
            // precision and scale as tinyint, matching the catalog columns.
            if (byId.TryGetValue(reader.GetInt32(0), out var obj))
                obj.Columns.Add(new DbColumn
                {
                    Name = reader.GetString(1),
                    Type = FormatType(reader.GetString(2), reader.GetInt16(3), reader.GetByte(4), reader.GetByte(5)),
                    Nullable = reader.GetBoolean(6),
                });
        }
        await reader.NextResultAsync(token);
        while (await reader.ReadAsync(token))
        {
            // Parameters are attached the same way, and IsOutput comes from is_output.
            if (byId.TryGetValue(reader.GetInt32(0), out var obj))
                obj.Parameters.Add(new DbParameter
                {
                    Name = reader.GetString(1),
                    Type = FormatType(reader.GetString(2), reader.GetInt16(3), reader.GetByte(4), reader.GetByte(5)),
                    IsOutput = reader.GetBoolean(6),
                });
        }

        // Objects arrive ordered by schema and then name, so each list keeps that schema order,
        // and Find's fallback to list[0] takes the first schema in that order.
        foreach (var obj in meta.Objects)
        {
            if (!meta._byName.TryGetValue(obj.Name, out var list))
                meta._byName[obj.Name] = list = [];
            list.Add(obj);
        }
        return meta;
    }

    /// <summary>
    /// maxLength is in bytes and -1 means max; n-types use two bytes per character, so nvarchar
    /// with 100 prints nvarchar(50). decimal prints precision and scale, such as decimal(18,2).
    /// datetime2 with scale 3 prints datetime2(3), but scale 7 prints bare. Matching ignores case
    /// while the output keeps the original casing.
    /// </summary>
    public static string FormatType(string type, int maxLength, int precision, int scale)
    {
        switch (type.ToLowerInvariant())
        {
            case "varchar":
            case "char":
            case "varbinary":
            case "binary":
                return $"{type}({(maxLength == -1 ? "max" : maxLength.ToString())})";
            case "nvarchar":
            case "nchar":
                return $"{type}({(maxLength == -1 ? "max" : (maxLength / 2).ToString())})";
            case "decimal":
            case "numeric":
                return $"{type}({precision},{scale})";
            case "datetime2":
            case "time":
            case "datetimeoffset":
                return scale == 7 ? type : $"{type}({scale})"; // fsp domyślny = 7
            default:
                return type;
        }
    }

    /// <summary>Szuka obiektu po nazwie (zdejmuje nawiasy) i opcjonalnie schemacie; bez schematu — preferuje dbo.</summary>
    public DbObject? Find(string? schema, string name)
    {
        // With a schema, only a case-insensitive schema match counts, otherwise null. Without one,
        // dbo wins, else the first entry; lists are never empty because one is created only when
        // adding.
        name = Unquote(name);
        if (!_byName.TryGetValue(name, out var list)) return null;
        if (schema is not null)
        {
            schema = Unquote(schema);
            return list.FirstOrDefault(o => o.Schema.Equals(schema, StringComparison.OrdinalIgnoreCase));
        }
        return list.FirstOrDefault(o => o.Schema.Equals("dbo", StringComparison.OrdinalIgnoreCase)) ?? list[0];
    }

    public bool IsSchema(string name) => Schemas.Contains(Unquote(name), StringComparer.OrdinalIgnoreCase);

    /// <summary>Zdejmuje kwalifikator [x] lub "x" z identyfikatora.</summary>
    public static string Unquote(string name)
    {
        name = name.Trim();
        // Doubled closing brackets are undone, so [a]]b] becomes a]b. The length check keeps a
        // lone " character from being sliced.
        if (name.StartsWith('[') && name.EndsWith(']')) return name[1..^1].Replace("]]", "]");
        if (name.StartsWith('"') && name.EndsWith('"') && name.Length > 1) return name[1..^1];
        return name;
    }
}
