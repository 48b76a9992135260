/*
 * Writes the text of a T-SQL script that runs a procedure, a scalar function or a table function
 * with values chosen in a form. BuildScript writes a comment header first. For procedures it then
 * writes DECLAREs for table-valued and output parameters, an aligned EXEC, and a SELECT that reads
 * the outputs back. For functions it writes a single SELECT call. Each ScriptArg pairs a parameter
 * with its value mode and a ready literal, which is inserted as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace SqlManager;

public static partial class ProcedureParameters
{
    /// <summary>Argument do skryptu EXEC: parametr, tryb wartości i literał T‑SQL (gdy Sql).</summary>
    public sealed record ScriptArg(ProcParam Param, ParamValueMode Mode, string Literal, string Comment = null);

    /// <summary>
    /// Buduje skrypt T‑SQL wykonujący obiekt: nagłówek komentarzy (obiekt, baza, czas,
    /// dodatkowe linie, parametry pominięte) i instrukcję EXEC / SELECT.
    /// </summary>
    public static string BuildScript(string database, string schema, string name, RunObjectKind kind,
        IReadOnlyList<ScriptArg> args, IEnumerable<string> headerLines = null, bool returnValue = false,
        System.DateTime? now = null)
    {
        var sb = new StringBuilder();
        // Both parts are bracket-quoted, so names with spaces or brackets stay valid.
        string obj = QuoteName(schema) + "." + QuoteName(name);
        string kindText = kind switch { RunObjectKind.Procedure => "procedury", RunObjectKind.ScalarFunction => "funkcji skalarnej", _ => "funkcji tablicowej" };
        sb.Append("-- Wykonanie ").Append(kindText).Append(' ').Append(obj).Append('\n');
        // The now argument lets a caller fix the timestamp; without it the local clock is used.
        sb.Append("-- Baza: ").Append(database).Append(", wygenerowano ")
          .Append((now ?? System.DateTime.Now).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(" (SQLens)\n");
        if (headerLines != null)
            foreach (var l in headerLines) foreach (var line in l.Replace("\r\n", "\n").Split('\n')) sb.Append("-- ").Append(line).Append('\n');
        // Only procedures can leave out parameters, so only they list Default arguments as
        // skipped; functions pass DEFAULT in the call instead.
        var skipped = args.Where(a => a.Mode == ParamValueMode.Default && kind == RunObjectKind.Procedure).ToList();
        if (skipped.Count > 0)
            sb.Append("-- Pominięte (wartość domyślna): ")
              .Append(string.Join(", ", skipped.Select(a => a.Param.Name + (a.Param.DefaultText != null ? " = " + OneLine(a.Param.DefaultText) : ""))))
              .Append('\n');
        sb.Append('\n');

        if (kind == RunObjectKind.Procedure)
        {
            var decls = new List<string>();
            foreach (var a in args)
            {
                // Table-valued parameters are always declared and passed by variable name, with a
                // reminder to fill them in, because no literal exists for them.
                if (a.Param.Kind == SqlParamKind.Table)
                    decls.Add($"DECLARE {a.Param.Name} {a.Param.TypeText};  -- TVP: uzupełnij, np. INSERT INTO {a.Param.Name} VALUES (…);");
                else if (a.Param.IsOutput && a.Mode != ParamValueMode.Default)
                    decls.Add($"DECLARE {a.Param.Name} {a.Param.TypeText}{(a.Mode == ParamValueMode.Sql && a.Literal != null ? " = " + a.Literal : "")};");
            }
            if (returnValue) decls.Add("DECLARE @RETURN_VALUE int;");
            foreach (var d in decls) sb.Append(d).Append('\n');
            if (decls.Count > 0) sb.Append('\n');

            sb.Append("EXEC ");
            if (returnValue) sb.Append("@RETURN_VALUE = ");
            sb.Append(obj);
            // Table-valued parameters are passed even in Default mode, because their variable was
            // declared above.
            var udoArgs = args.Where(a => a.Mode != ParamValueMode.Default || a.Param.Kind == SqlParamKind.Table).ToList();
            // Names are padded to the longest one so the = signs line up; @Id and @Name both pad
            // to 5 characters.
            int nameWidth = udoArgs.Count == 0 ? 0 : udoArgs.Max(a => a.Param.Name.Length);
            for (int i = 0; i < udoArgs.Count; i++)
            {
                var a = udoArgs[i];
                // Leading-comma layout: the first argument follows five spaces, and each later one
                // starts with a comma.
                sb.Append(i == 0 ? "\n     " : "\n    ,");
                sb.Append(a.Param.Name.PadRight(nameWidth)).Append(" = ");
                // Output and table parameters pass their declared variable instead of a literal.
                if (a.Param.Kind == SqlParamKind.Table || a.Param.IsOutput)
                    sb.Append(a.Param.Name);
                else
                    sb.Append(a.Mode == ParamValueMode.Null ? "NULL" : a.Literal ?? "NULL");
                if (a.Param.IsOutput) sb.Append(" OUTPUT");
                // The semicolon goes before the trailing comment so it is not commented out.
                if (i == udoArgs.Count - 1) sb.Append(';');
                if (!string.IsNullOrEmpty(a.Comment)) sb.Append("  -- ").Append(OneLine(a.Comment));
            }
            // With no arguments, the statement ends right after the object name.
            if (udoArgs.Count == 0) sb.Append(';');
            sb.Append('\n');

            // Output values and the return value are read back in one SELECT, each column named
            // after its variable.
            var selected = args.Where(a => a.Param.IsOutput && (a.Mode != ParamValueMode.Default)).Select(a => a.Param.Name + " AS " + QuoteName(a.Param.Name)).ToList();
            if (returnValue) selected.Add("@RETURN_VALUE AS [RETURN_VALUE]");
            if (selected.Count > 0) sb.Append("\nSELECT ").Append(string.Join(", ", selected)).Append(";\n");
        }
        else // funkcja skalarna / tablicowa
        {
            // Function calls need every argument in order, so Default becomes the DEFAULT keyword
            // instead of being left out.
            var argText = args.Select(a => a.Mode switch { ParamValueMode.Null => "NULL", ParamValueMode.Default => "DEFAULT", _ => a.Literal ?? "NULL" }).ToList();
            string call = obj + "(" + string.Join(", ", argText) + ")";
            if (kind == RunObjectKind.ScalarFunction)
                sb.Append("SELECT ").Append(call).Append(" AS [Wynik];\n");
            else
                sb.Append("SELECT *\nFROM ").Append(call).Append(";\n");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Collapses each run of whitespace, line breaks included, into one space, so the text fits on
    /// a single comment line.
    /// </summary>
    private static string OneLine(string s) => Regex.Replace(s, @"\s+", " ").Trim();
}
