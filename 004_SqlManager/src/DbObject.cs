/*
 * Describes one database object for IntelliSense: its identity, kind, owning database, and the
 * columns and parameters that DbMetadata.LoadAsync attaches. Derived properties give the bracketed
 * and display names, a user-facing kind label and the DDL keyword. QuoteIfNeeded brackets only
 * irregular or reserved identifiers.
 */
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>Obiekt bazy danych widziany przez IntelliSense.</summary>
public sealed class DbObject
{
    public int ObjectId { get; init; }
    public required string Schema { get; init; }
    public required string Name { get; init; }
    /// <summary>Kod typu z sys.objects: U, V, P, FN, IF, TF.</summary>
    public required string TypeCode { get; init; }
    public DbObjectKind Kind { get; init; }
    /// <summary>Nadrzędny obiekt triggera ("schemat.nazwa"); puste dla pozostałych.</summary>
    public string? Parent { get; init; }
    /// <summary>Baza, do której należy obiekt.</summary>
    public string Database { get; init; } = "";

    /// <summary>
    /// Both parts are always bracketed, so dbo and Order give [dbo].[Order].
    /// </summary>
    public string FullName => Quote(Schema) + "." + Quote(Name);
    /// <summary>Postać "schemat.nazwa" do wyświetlania.</summary>
    public string DisplayName => Schema + "." + Name;

    public List<DbColumn> Columns { get; } = [];
    public List<DbParameter> Parameters { get; } = [];

    public bool HasColumns => Kind is DbObjectKind.Table or DbObjectKind.View or DbObjectKind.TableFunction;
    /// <summary>
    /// Every kind except Table counts as a module, including views and triggers.
    /// </summary>
    public bool IsModule => Kind != DbObjectKind.Table;

    public string KindLabel => Kind switch
    {
        DbObjectKind.Table => "tabela",
        DbObjectKind.View => "widok",
        DbObjectKind.Procedure => "procedura",
        DbObjectKind.ScalarFunction => "funkcja skalarna",
        DbObjectKind.TableFunction => "funkcja tabelaryczna",
        DbObjectKind.Trigger => "wyzwalacz",
        _ => "",
    };

    /// <summary>
    /// Scalar and table functions both reach FUNCTION through the default arm.
    /// </summary>
    public string SqlKeyword => Kind switch
    {
        DbObjectKind.Table => "TABLE",
        DbObjectKind.View => "VIEW",
        DbObjectKind.Procedure => "PROCEDURE",
        DbObjectKind.Trigger => "TRIGGER",
        _ => "FUNCTION",
    };

    public override string ToString() => DisplayName;

    /// <summary>
    /// Closing brackets are doubled, so a]b becomes [a]]b], which Unquote reverses.
    /// </summary>
    public static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// A name stays bare only if it starts with an ASCII letter, _, @ or #, continues with letters,
    /// digits, _, @, # or $, and is not reserved; Order_Id stays bare, while Order Id becomes
    /// [Order Id].
    /// </summary>
    public static string QuoteIfNeeded(string name) =>
        Regex.IsMatch(name, @"^[A-Za-z_@#][A-Za-z0-9_@#$]*$") && !SqlKeywords.IsReserved(name)
            ? name
            : Quote(name);
}
