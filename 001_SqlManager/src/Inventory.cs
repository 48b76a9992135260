/*
 * Plain data rows for an inventory snapshot of one database, covering modules, triggers, indexes,
 * columns, tables, compatibility hits, jobs and per-schema counts, all gathered in
 * InventoryResult. Each row gets init-only facts at creation, while settable members such as
 * Origin, Reason, Lines or SizeMb are filled in later. Rows expose Polish display text and
 * IsWarn/IsCrit flags. Origin text always comes from Inventory.OriginText, so every row type
 * labels an origin the same way.
 */
using System.Buffers;
using Microsoft.Data.SqlClient;

namespace SqlManager;

public sealed class InvObject
{
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public string TypeCode { get; init; } = "";
    public string Kind { get; init; } = "";
    public int ObjectId { get; init; }
    public DateTime? Created { get; init; }
    public DateTime? Modified { get; init; }
    public int Lines { get; set; }
    public int Chars { get; set; }
    public string? Parent { get; init; }
    public string? Events { get; init; }
    public bool Disabled { get; init; }
    public bool InsteadOf { get; init; }

    public string Purpose { get; set; } = "";

    public InvOrigin Origin { get; set; }

    public string Reason { get; set; } = "";

    public string Git { get; set; } = "";

    /// <summary>
    /// These are the SQL Server sys.objects type codes for procedures, scalar, inline and
    /// table-valued functions, triggers and views, which are the object kinds that carry a
    /// definition; tables ("U") are left out.
    /// </summary>
    public bool IsModule => TypeCode is "P" or "FN" or "IF" or "TF" or "TR" or "V";
    public string FullName => Schema + "." + Name;
    public string OriginText => Inventory.OriginText(Origin);
    /// <summary>
    /// Only triggers get a label ("disabled" or "enabled" in Polish). Every other type code yields
    /// an empty string, so the cell stays blank.
    /// </summary>
    public string DisabledText => TypeCode != "TR" ? "" : Disabled ? "wyłączony" : "włączony";

    /// <summary>
    /// These rows are never critical. A warning comes only from a disabled object or an origin
    /// classified as LikelyOwn.
    /// </summary>
    public bool IsWarn => Disabled || Origin == InvOrigin.LikelyOwn;
    public bool IsCrit => false;
}

public sealed class InvIndex
{
    public string Table { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool Unique { get; init; }
    public string Columns { get; init; } = "";
    public string Included { get; init; } = "";
    public string? Filter { get; init; }
    public bool Disabled { get; init; }
    public double SizeMb { get; set; }

    public long? Reads { get; set; }
    public long? Writes { get; set; }
    public InvOrigin Origin { get; set; }
    public string Reason { get; set; } = "";
    public string OriginText => Inventory.OriginText(Origin);
    public string UniqueText => Unique ? "tak" : "";
    /// <summary>
    /// Checks run in order. Null Reads means no usage data ("—"). With Reads 0 and Writes 5 the
    /// text is "unused (writes only)". With Reads 0 and Writes null, the lifted comparison `Writes
    /// &gt; 0` is false, so it falls through to "no use". Any positive Reads gives an empty string.
    /// </summary>
    public string UsageText =>
        Reads is null ? "—" :
        Reads == 0 && Writes > 0 ? "nieużywany (tylko zapisy)" :
        Reads == 0 ? "brak użycia" : "";

    /// <summary>
    /// The lifted comparisons are false when Reads or Writes is null, so an index with no usage
    /// data only warns when it is disabled.
    /// </summary>
    public bool IsWarn => Disabled || (Reads == 0 && Writes > 0);
    public bool IsCrit => false;
}

public sealed class InvColumn
{
    public string Table { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public bool Nullable { get; init; }
    public string? Default { get; init; }
    public InvOrigin Origin { get; set; }
    public string OriginText => Inventory.OriginText(Origin);
    public string NullableText => Nullable ? "NULL" : "NOT NULL";

    public bool IsWarn => Origin == InvOrigin.LikelyOwn;
    public bool IsCrit => false;
}

public sealed class InvTable
{
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTime? Created { get; init; }
    public long Rows { get; set; }
    public double SizeMb { get; set; }
    public InvOrigin Origin { get; set; }
    public string Reason { get; set; } = "";
    public string OriginText => Inventory.OriginText(Origin);
    public bool IsWarn => Origin == InvOrigin.LikelyOwn;
    public bool IsCrit => false;
}

public sealed class InvCompat
{
    public string Object { get; init; } = "";
    public string Schema { get; init; } = "";
    public string Name { get; init; } = "";
    public string Token { get; init; } = "";
    public string Tables { get; init; } = "";
    public int Line { get; init; }
    public string LineText { get; init; } = "";
    public int Count { get; set; }
    public bool InDatabase { get; init; }
    /// <summary>
    /// A token found in the database but absent from the documentation is only a warning. A token
    /// missing from both is critical, as IsCrit and IsWarn below show.
    /// </summary>
    public string StatusText => InDatabase ? "jest w bazie, brak w dokumentacji" : "brak w bazie i w dokumentacji";
    public bool IsCrit => !InDatabase;
    public bool IsWarn => InDatabase;
}

public sealed class InvJob
{
    public string Job { get; init; } = "";
    public bool Enabled { get; init; }
    public string EnabledText => Enabled ? "tak" : "nie";
    public string Step { get; init; } = "";
    public int StepId { get; init; }
    public string Subsystem { get; init; } = "";
    public string? Database { get; init; }
    public string Command { get; init; } = "";
    public string CommandPreview =>
        Command.Length <= 200 ? Command.ReplaceLineEndings(" ") : Command[..200].ReplaceLineEndings(" ") + "…";
    public string LastOutcome { get; init; } = "";
    public DateTime? LastRun { get; init; }
    /// <summary>
    /// The outcome must be stored as exactly the Polish "error" label for the step to count as
    /// critical.
    /// </summary>
    public bool IsCrit => LastOutcome == "błąd";
    public bool IsWarn => !Enabled;
}

public sealed class InvSchema
{
    public string Schema { get; init; } = "";
    public int Procedures { get; set; }
    public int Functions { get; set; }
    public int Views { get; set; }
    public int Triggers { get; set; }
    public int Tables { get; set; }
    /// <summary>
    /// Tables count toward Total together with the four module kinds.
    /// </summary>
    public int Total => Procedures + Functions + Views + Triggers + Tables;

    public string Hint { get; set; } = "";

    public bool IsWarn => false;
    public bool IsCrit => false;
}

public sealed class InventoryResult
{
    public string Server { get; init; } = "";
    public string Database { get; init; } = "";
    /// <summary>
    /// Stamped from the local clock when the result object is constructed, not when collection
    /// finishes.
    /// </summary>
    public DateTime Taken { get; } = DateTime.Now;
    public List<InvSchema> Schemas { get; } = [];
    public List<InvObject> Objects { get; } = [];
    public List<InvObject> Triggers { get; } = [];
    public List<InvIndex> Indexes { get; } = [];
    public List<InvColumn> Columns { get; } = [];
    public List<InvTable> Tables { get; } = [];
    public List<InvCompat> Compat { get; } = [];
    public List<InvJob> Jobs { get; } = [];
    public List<string> Errors { get; } = [];
    /// <summary>
    /// Keyed by ObjectId and kept internal, so callers read definitions through Definition, which
    /// returns null for an id that has no stored text.
    /// </summary>
    internal Dictionary<int, string> Definitions { get; } = [];
    public string? Definition(int objectId) =>
        Definitions.TryGetValue(objectId, out var d) ? d : null;

    public TimeSpan Elapsed { get; set; }

    public string? DocVersion { get; set; }

    public bool DocsAvailable { get; set; }

    public DateTime? LastComarchUpdate { get; set; }

    public bool GitLinked { get; set; }
}
