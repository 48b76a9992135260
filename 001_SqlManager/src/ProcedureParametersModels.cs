using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlManager;

/// <summary>
/// One parameter of a stored procedure / function - a normalized parameter row.
/// </summary>
public sealed class ProcParam
{
    public string Name { get; init; } = "";
    public int Ordinal { get; init; }
    public string TypeName { get; init; } = "";
    /// <summary>System type name of the parameter.</summary>
    public string SystemTypeName { get; init; } = "";
    public string TypeSchema { get; init; } = "";
    public bool IsUserType { get; init; }
    public bool IsTableType { get; init; }
    /// <summary>Byte length as returned by the engine; -1 = MAX.</summary>
    public int MaxLength { get; init; }
    public int Precision { get; init; }
    public int Scale { get; init; }
    public bool IsOutput { get; init; }
    public bool IsReadOnly { get; init; }
    /// <summary>True if the proc declares a default for the parameter.</summary>
    public bool HasDefault { get; set; }
    /// <summary>The default expression as written in the proc; null when there is none or it is unavailable.</summary>
    public string? DefaultText { get; set; }
    /// <summary>False when the parameter defaults are not available.</summary>
    public bool DefaultKnown { get; set; } = true;

    /// <summary>
    /// Only leading @ characters are removed; a name without one is returned unchanged.
    /// </summary>
    public string BareName => Name.TrimStart('@');

    /// <summary>
    /// Table-valued parameters are classified as "table" regardless of their system type name,
    /// since a user table type has no scalar system type to map.
    /// </summary>
    public SqlParamKind Kind => ProcedureParameters.KindOf(IsTableType ? "table" : SystemTypeName);

    public bool IsUnicode
    {
        get
        {
            var t = SystemTypeName.ToLowerInvariant();
            // sysname counts as Unicode here, so its byte length is halved like nvarchar.
            return t is "nvarchar" or "nchar" or "ntext" or "sysname";
        }
    }

    /// <summary>Maximum character count for string types (-1 = MAX), 0 otherwise.</summary>
    public int CharLength => MaxLength >= 0
        ? (Kind == SqlParamKind.String ? (IsUnicode ? MaxLength / 2 : MaxLength) : 0)
        : -1;

    /// <summary>Type text as shown in the UI.</summary>
    public string TypeText => ProcedureParameters.TypeText(this);
}

/// <summary>A parameter entry from the header: type, default and behavior flags (output/read-only).</summary>
public sealed record HeaderParam(string Name, string? TypeText, bool HasDefault, string? DefaultText, bool IsOutput, bool IsReadOnly);

/// <summary>An option of a parameter list: the label shown and the value inserted into the execution.</summary>
public sealed record XlParOption(string Text, string Value);

/// <summary>An XL2XL parameter declared in the proc header comment.</summary>
public sealed class XlPar
{
    public string Raw { get; init; } = "";        // whole declaration
    public string Name { get; init; } = "";
    public string RawLabel { get; init; } = "";
    public string Label => ProcedureParameters.CleanLabel(RawLabel); // label cleaned for display
    public string TypeSpec { get; init; } = ""; // the part after @ - empty for a default input
    public XlParType Type { get; init; }
    public int Size { get; init; }      // @S / @N / @LS size
    public int Decimals { get; init; }  // @N decimals
    public string DefaultSpec { get; init; } = "";  // default part; REG= => remembered
    public IReadOnlyList<XlParOption> Options { get; init; } = Array.Empty<XlParOption>(); // list options
    public string? LookupSql { get; init; }    // @LS sql
    public string? LookupFunction { get; init; }
    public decimal? RangeLow { get; init; }
    public decimal? RangeHigh { get; init; }
    public string Modifiers { get; init; } = "";    // remaining tail
    /// <summary>
    /// Leading whitespace is ignored, so " REG=x" still counts as remembered.
    /// </summary>
    public bool Remembered => DefaultSpec.TrimStart().StartsWith("REG=", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Strips the REG= prefix so a remembered default yields only its value, for example "REG= 5"
    /// gives "5"; any other spec is returned trimmed as is.
    /// </summary>
    public string DefaultValue { get { var d = DefaultSpec.Trim(); return d.StartsWith("REG=", StringComparison.OrdinalIgnoreCase) ? d[4..].Trim() : d; } }
    public string TypeDescription => Type switch
    {
        XlParType.Date => "data XL (@D)",
        XlParType.Number => Decimals > 0 ? $"liczba (@N{Size}.{Decimals})" : $"liczba (@N{Size})",
        XlParType.Text => $"tekst (@S{Size})",
        XlParType.Memo => "tekst wielowierszowy (@M)",
        XlParType.Check => "pole wyboru 0/1 (@X)",
        XlParType.Options => "lista (@O)",
        XlParType.Lookup => "lista z zapytania (@LS)",
        XlParType.Hidden => "ukryte – podstawia XL (@HS)",
        _ => "@" + TypeSpec,
    };
}

/// <summary>Information parsed from an XL2XL procedure header comment.</summary>
public sealed class XlProcInfo
{
    public List<XlPar> Pars { get; } = new();
    public List<string> ExecPlaceholders { get; } = new();
    public string? ExecTemplate { get; set; }                // the dynamic SQL text, null when absent
    public List<string> Options { get; } = new();           // execution options
    public string? Description { get; set; }
    public string? RunPlace { get; set; }
    public bool UsesRptSelection { get; set; }
    public bool UsesWkrSelection { get; set; }
    public bool HasPar => Pars.Count > 0;
    /// <summary>
    /// The lookup tolerates a leading @ and any letter case, because Name is stored without the @.
    /// </summary>
    public XlPar? FindPar(string paramName) => Pars.FirstOrDefault(p => string.Equals(p.Name, paramName.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
}
