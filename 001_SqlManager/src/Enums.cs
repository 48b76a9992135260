/*
 * Declares the shared enumerations for query parameters, schema objects, comparison results,
 * themes, charts and diagnostics, plus IResultHost, the callback contract a result view uses to
 * open queries, load more rows, resolve object names and save edited rows. Several enums give one
 * value two names, so conversions by number cannot tell those names apart.
 */
using System.Data;
using System.Windows;

namespace SqlManager;

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting one mid-list
    /// renumbers every later member.
    /// </summary>
    public enum QueryParamType { Text, Int, Decimal, Date, XlDate, XlTimestamp, Bool, List }
    public enum TablePart { Column, ColumnOrder, PrimaryKey, Index, ForeignKey, Check }
    public enum SchemaObjectType
    {
        Table, View, Procedure, ScalarFunction, TableFunction, Trigger
    }
    public enum DcRowStatus
    {
        OnlyInSource, OnlyInTarget, Different
    }
    public enum SchemaDiffStatus
    {
        OnlyInSource, OnlyInTarget, Different
    }
    // ── Typy ─────────────────────────────────────────────────────────────────
    public enum ConnectionEnv { None, Development, Test, Production, Standard = None }
    public enum AppTheme { Light, Dark, System }
    /// <summary>
    /// Classic and Gecos are aliases: Enum.Parse of "Gecos" gives Graphite, value 1.
    /// </summary>
    public enum SqlensLook { Standard, Graphite, Classic = Standard, Gecos = Graphite }
    public enum SqlParamKind
    {
        Bit, Integer, Decimal, Float, Date, DateTime, DateTimeOffset, Time, String, Guid, Binary, Xml, Table, Other
    }
    public enum RunObjectKind { Procedure, ScalarFunction, TableFunction }
    public enum XeKind { Batch, Rpc, Statement, Error }
    public enum HealthLevel { Ok, Info, Warn, Crit }
    /// <summary>
    /// Having no access modifier, these four enums are internal to the assembly, unlike the public
    /// ones around them.
    /// </summary>
    enum Agg { Sum, Avg, Count, Min, Max }
    /// <summary>
    /// Column is an alias of Bar, value 0.
    /// </summary>
    enum ChartKind { Bar, BarH, Line, Donut, Column = Bar }
    enum DateGroup { Day, Month, Year }
    enum SlowQuerySort { TotalTime, AvgTime, Cpu, Reads, Executions }
    public enum InvOrigin { Own, LikelyOwn, LikelyComarch, LikelyModified, Unknown }
    public enum ParamValueMode { Value, Null, Default, Sql }
    public enum ExportFormat { Csv, Xlsx }
    public enum GitObjectState { Pushed, Pending }
    public enum CompletionKind
    {
        Keyword, Function, DataType, Schema, Table, View, Procedure, Function2, Column, Alias, Variable, Join, TableName
    }
    public enum DiffKind
    {
        Same,
        Added,
        Removed,
        Changed,   // para (usunięte, dodane) tej samej kratki
        Header,    // sztuczny wiersz podziału (persystentna grupa)
        /// <summary>A note line of a schema diff, with no line numbers.</summary>
        Info
    }
    /// <summary>Status wiersza przy por­ównywaniu dwóch wyników: w obu jednakowo, tylko po lewej/prawej, w obu, lecz różnie.</summary>
    public enum DiffStatus
    {
        Unchanged, Changed, OnlyLeft, OnlyRight
    }
    public enum XlContextKind { None, SelectionGuid, Filter, GidTyp, GidNumer }
    public enum XlParType { Date, Number, Text, Memo, Check, Options, Lookup, Hidden, Unknown }

    public interface IResultHost
    {
        void OpenQuery(string title, string sql, bool execute);
        void OpenXRay(string database, int typ, int numer);
        string GuessSourceTable(DataTable table);
        Task<EditTarget> ResolveEditTargetAsync(DataTable table);
        Task LoadMoreAsync(ResultView view, int newLimit);
        /// <summary>
        /// Keys are value tuples, so lookups match by both ints rather than by reference.
        /// </summary>
        Task<IReadOnlyDictionary<(int, int), string>> ResolveObjectNamesAsync(string database, IReadOnlyCollection<(int, int)> keys);
        Task<bool> SaveEditsAsync(EditTarget target, IReadOnlyList<RowUpdate> updates, string previewScript);
    }
