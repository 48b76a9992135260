/*
 * Produces T-SQL text for database objects: module definitions read from sys.sql_modules,
 * DROP/SELECT/INSERT/UPDATE/EXEC stubs built from a DbObject's Columns and Parameters, CREATE
 * TABLE text rebuilt from catalog views, and fixed templates for new objects. The two async
 * methods each open their own connection and look up one object by object_id. The other methods
 * only build strings. GetDefinitionAsync returns a definition and two flags that line up with
 * ModuleScript's definition, ansiNulls and quotedId arguments. Scripts split their batches with GO
 * lines.
 */
using Microsoft.Data.SqlClient;

namespace SqlManager;

public static class DbScripter
{
    public static async Task<(string? Definition, bool AnsiNulls, bool QuotedId)> GetDefinitionAsync(string connectionString, int objectId)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();
        await using var cmd = new SqlCommand(
            "SELECT definition, uses_ansi_nulls, uses_quoted_identifier FROM sys.sql_modules WHERE object_id = @id", conn);
        cmd.Parameters.AddWithValue("@id", objectId);
        await using var r = await cmd.ExecuteReaderAsync();
        // With no row or a NULL definition, callers get a null definition and both flags set to
        // true.
        if (!await r.ReadAsync() || r.IsDBNull(0))
            return (null, true, true); // tabela lub zaszyfrowany obiekt nie ma definicji w sql_modules
        // A NULL flag column reads as true, so only an explicit 0 yields OFF.
        return (r.GetString(0), r.IsDBNull(1) || r.GetBoolean(1), r.IsDBNull(2) || r.GetBoolean(2));
    }

    // CREATE / CREATE OR ALTER -> ALTER
    private static readonly System.Text.RegularExpressions.Regex CreateKeyword = new(
        @"\A((?:\s+|--[^\n]*\n|/\*.*?\*/)*)CREATE(?:\s+OR\s+ALTER)?\b",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The SET batches come before the body so that the settings saved with the module are in force
    /// when it is re-created.
    /// </summary>
    public static string ModuleScript(string database, string definition, bool ansiNulls, bool quotedId, bool alter)
    {
        // Only CR and LF are trimmed, so leading spaces or comments before CREATE remain and are
        // skipped by the regex's first group.
        var body = definition.Trim('\r', '\n');
        if (alter)
            body = CreateKeyword.Replace(body, "$1ALTER", 1);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"USE {DbObject.Quote(database)};");
        sb.AppendLine("GO");
        sb.AppendLine($"SET ANSI_NULLS {(ansiNulls ? "ON" : "OFF")};");
        sb.AppendLine("GO");
        sb.AppendLine($"SET QUOTED_IDENTIFIER {(quotedId ? "ON" : "OFF")};");
        sb.AppendLine("GO");
        sb.AppendLine(body);
        sb.AppendLine("GO");
        return sb.ToString();
    }

    /// <summary>
    /// Because of IF EXISTS, the drop does nothing when the object is absent.
    /// </summary>
    public static string DropScript(DbObject o) =>
        $"DROP {o.SqlKeyword} IF EXISTS {o.FullName};{Environment.NewLine}GO{Environment.NewLine}";

    public static string SelectScript(DbObject o, int top = 1000)
    {
        // With no known columns the list falls back to *; otherwise each quoted column goes on its
        // own line.
        var cols = o.Columns.Count == 0
            ? "*"
            : string.Join("," + Environment.NewLine + "       ", o.Columns.Select(c => DbObject.Quote(c.Name)));
        var call = o.Kind == DbObjectKind.TableFunction
            ? "(" + ArgList(o) + ")" : "";
        return $"SELECT TOP ({top}) {cols}{Environment.NewLine}FROM {o.FullName}{call};{Environment.NewLine}";
    }

    public static string InsertScript(DbObject o)
    {
        var nl = Environment.NewLine;
        var colsList = o.Columns.Select(c => "    " + DbObject.Quote(c.Name)).ToList();
        // Both lists follow the same Columns order, so the Nth NULL placeholder matches the Nth
        // column, and its comment names that column and its type.
        var valsList = o.Columns.Select(c => $"    NULL /* {c.Name} {c.Type} */").ToList();
        return $"INSERT INTO {o.FullName}{nl}({nl}{string.Join("," + nl, colsList)}{nl}){nl}VALUES{nl}({nl}{string.Join("," + nl, valsList)}{nl});{nl}";
    }

    public static string UpdateScript(DbObject o)
    {
        var nl = Environment.NewLine;
        var sets = o.Columns.Select(c => $"    {DbObject.Quote(c.Name)} = NULL /* {c.Type} */");
        // WHERE 1 = 0 matches no rows, so running the stub unedited changes nothing.
        return $"UPDATE {o.FullName}{nl}SET{nl}{string.Join("," + nl, sets)}{nl}WHERE 1 = 0; -- uzupełnij warunek{nl}";
    }

    public static string ExecScript(DbObject o)
    {
        var nl = Environment.NewLine;
        var sb = new System.Text.StringBuilder();

        if (o.Kind == DbObjectKind.Procedure)
        {
            // p.Name is used unchanged as a local variable name, so it must already carry its @
            // prefix; output parameters are declared so they can be passed with OUTPUT and read
            // back afterwards.
            var outputs = o.Parameters.Where(p => p.IsOutput).ToList();
            foreach (var p in outputs)
                sb.AppendLine($"DECLARE {p.Name} {p.Type};");
            sb.AppendLine("DECLARE @RC int;");
            sb.AppendLine();
            sb.Append($"EXEC @RC = {o.FullName}");
            for (int i = 0; i < o.Parameters.Count; i++)
            {
                var p = o.Parameters[i];
                var value = p.IsOutput ? p.Name + " OUTPUT" : "NULL";
                // The comma is left off the last parameter, and with no parameters the EXEC line
                // ends right after the object name.
                var comma = i < o.Parameters.Count - 1 ? "," : "";
                sb.Append($"{nl}    {p.Name} = {value} /* {p.Type} */{comma}");
            }
            sb.AppendLine(";");
            sb.AppendLine();
            // The return code and every output value come back as one result row, each output
            // column named after its parameter.
            sb.Append("SELECT @RC AS [Return Value]");
            foreach (var p in outputs)
                sb.Append($", {p.Name} AS {DbObject.Quote(p.Name)}");
            sb.AppendLine(";");
        }
        else if (o.Kind == DbObjectKind.ScalarFunction)
        {
            // Any kind other than procedure, scalar function or table function falls through every
            // branch and gets an empty string.
            sb.AppendLine($"SELECT {o.FullName}({ArgList(o)}) AS Wynik;");
        }
        else if (o.Kind == DbObjectKind.TableFunction)
        {
            sb.AppendLine($"SELECT * FROM {o.FullName}({ArgList(o)});");
        }
        return sb.ToString();
    }

    /// <summary>
    /// One annotated NULL per parameter in declaration order; with no parameters this is an empty
    /// string, giving "()".
    /// </summary>
    private static string ArgList(DbObject o)
        => string.Join(", ", o.Parameters.Select(p => $"NULL /* {p.Name} {p.Type} */"));

    // ---------------- Skrypt tworzenia tabeli ----------------

    public static async Task<string> CreateTableScriptAsync(string connectionString, DbObject table)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // One command returns two result sets: the columns in column_id order, then the primary
        // key columns in key_ordinal order. Column 12 is 1 when a column's collation differs from
        // the database default.
        await using var cmd = new SqlCommand(@"SELECT c.name, TYPE_NAME(c.user_type_id), c.max_length, c.precision, c.scale, c.is_nullable,
       c.is_identity, CAST(ic.seed_value AS bigint), CAST(ic.increment_value AS bigint),
       dc.definition, cc.definition, c.collation_name,
       CASE WHEN c.collation_name <> CAST(DATABASEPROPERTYEX(DB_NAME(), 'Collation') AS sysname) THEN 1 ELSE 0 END
FROM sys.columns c
LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
WHERE c.object_id = @id
ORDER BY c.column_id;

SELECT k.name, i.type_desc, c.name, ic.is_descending_key
FROM sys.key_constraints k
JOIN sys.indexes i ON i.object_id = k.parent_object_id AND i.index_id = k.unique_index_id
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE k.parent_object_id = @id AND k.type = 'PK'
ORDER BY ic.key_ordinal;", conn);
        cmd.Parameters.AddWithValue("@id", table.ObjectId);
        await using var r = await cmd.ExecuteReaderAsync();

        var lines = new List<string>();
        while (await r.ReadAsync())
        {
            var name = DbObject.Quote(r.GetString(0));
            // Computed columns are written as "name AS expression" and skip type, collation,
            // identity, nullability and default.
            if (!r.IsDBNull(10))
            {
                lines.Add($"    {name} AS {r.GetString(10)}");
                continue;
            }
            var type = DbMetadata.FormatType(r.GetString(1), r.GetInt16(2), r.GetByte(3), r.GetByte(4));
            var def = $"    {name} {type}";
            // COLLATE is emitted only for non-default collations, so columns that inherit the
            // database collation stay implicit.
            if (r.GetInt32(12) == 1 && !r.IsDBNull(11)) def += " COLLATE " + r.GetString(11);
            // Seed and increment are cast to bigint in the query so GetInt64 can read them; for
            // example seed 1 and step 1 give IDENTITY(1,1).
            if (r.GetBoolean(6)) def += $" IDENTITY({r.GetInt64(7)},{r.GetInt64(8)})";
            def += r.GetBoolean(5) ? " NULL" : " NOT NULL";
            if (!r.IsDBNull(9)) def += " DEFAULT " + r.GetString(9);
            lines.Add(def);
        }

        // Each row of the second set is one key column; name and type repeat on every row, so
        // keeping the last values is enough.
        await r.NextResultAsync();
        string? pkName = null, pkType = null;
        var pkCols = new List<string>();
        while (await r.ReadAsync())
        {
            pkName = r.GetString(0);
            pkType = r.GetString(1);
            pkCols.Add(DbObject.Quote(r.GetString(2)) + (r.GetBoolean(3) ? " DESC" : ""));
        }
        // A table without a primary key leaves pkName null and gets no CONSTRAINT line.
        if (pkName != null)
            lines.Add($"    CONSTRAINT {DbObject.Quote(pkName)} PRIMARY KEY {pkType} ({string.Join(", ", pkCols)})");

        var nl = Environment.NewLine;
        return $"CREATE TABLE {table.FullName}{nl}({nl}{string.Join("," + nl, lines)}{nl});{nl}GO{nl}";
    }

    // ---------------- Nowy obiekt w edytorze SQL ----------------

    public static string NewObjectTemplate(DbObjectKind kind, string schema = "dbo")
    {
        // Only the schema is quoted. Lines always end in \r\n. Any kind not listed, including a
        // table, gets the CREATE TABLE skeleton.
        var s = DbObject.Quote(schema);
        return kind switch
        {
            DbObjectKind.View => $"CREATE OR ALTER VIEW {s}.[NowyWidok]\r\nAS\r\nSELECT\r\n    1 AS Kolumna;\r\nGO\r\n",
            DbObjectKind.Procedure => $"CREATE OR ALTER PROCEDURE {s}.[NowaProcedura]\r\n    @Parametr1 int = NULL\r\nAS\r\nBEGIN\r\n    SET NOCOUNT ON;\r\n\r\n    SELECT @Parametr1 AS Parametr1;\r\nEND\r\nGO\r\n",
            DbObjectKind.ScalarFunction => $"CREATE OR ALTER FUNCTION {s}.[NowaFunkcja]\r\n(\r\n    @Parametr1 int\r\n)\r\nRETURNS int\r\nAS\r\nBEGIN\r\n    RETURN @Parametr1;\r\nEND\r\nGO\r\n",
            DbObjectKind.TableFunction => $"CREATE OR ALTER FUNCTION {s}.[NowaFunkcjaTabelaryczna]\r\n(\r\n    @Parametr1 int\r\n)\r\nRETURNS TABLE\r\nAS\r\nRETURN\r\n(\r\n    SELECT @Parametr1 AS Kolumna\r\n);\r\nGO\r\n",
            DbObjectKind.Trigger => $"CREATE OR ALTER TRIGGER {s}.[NowyWyzwalacz]\r\nON {s}.[Tabela]\r\nAFTER INSERT, UPDATE\r\nAS\r\nBEGIN\r\n    SET NOCOUNT ON;\r\n\r\nEND\r\nGO\r\n",
            _ => $"CREATE TABLE {s}.[NowaTabela]\r\n(\r\n    [Id] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_NowaTabela] PRIMARY KEY,\r\n    [Nazwa] nvarchar(100) NOT NULL\r\n);\r\nGO\r\n"
        };
    }
}
