/*
 * Holds the outcome of analysing SQL text: unfiltered statements with their target and line, flags
 * for data changes, DDL and transaction control, and backup plans whose queries can be inlined
 * with a numbered marker column.
 */
namespace SqlManager;

public sealed record SqlRisk(string Statement, string Target, int Line)
{
    public override string ToString() => $"{Statement} {Target} (linia {Line})";
}

public sealed class SqlAnalysis
{
    public List<SqlRisk> Unfiltered { get; } = [];
    public bool ModifiesData { get; set; }
    public bool HasDdl { get; set; }
    public bool HasModuleDdl { get; set; }
    public bool HasTransactionControl { get; set; }
    public List<BackupPlan> Backups { get; } = [];
}

public sealed record BackupPlan(
    string Statement, string Target, string Table, int Line,
    string StatementSql, string Sql, string SkipReason,
    int Offset = 0, bool Inline = false, bool UsesVariables = false)
{
    public const string Marker = "__sqlens_backup_";

    public string InlineSql(int index) =>
        SqlSafety.Flatten(Sql).Insert("SELECT TOP (100001) ".Length, $"N'' AS [{Marker}{index}], ") + "; ";
}
