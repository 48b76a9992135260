using System.Collections.Generic;

namespace SqlManager;

/// <summary>Rodzaj obiektu do wygenerowania (wg obowiązującego schematu SQLens).</summary>
public enum SkeletonKind
{
	/// <summary>Procedura pomocnicza wydruków i wykresów: sp_gc_SW_</summary>
	ReportPar,

	/// <summary>Procedura wydruku na podstawie zaznaczenia: sp_gc_cr_..._zaz</summary>
	CrystalSelection,

	/// <summary>Dowolne operacje SQL oparte na filtrze: sp_gc_SW_ (parametr @filtrSQL)</summary>
	FilterSql,

	/// <summary>Funkcja skalarna XL: fs_gc_</summary>
	ScalarFunction,

	/// <summary>Funkcja tabelaryczna: ft_gc_</summary>
	TableFunction,

	/// <summary>Wyzwalacz na tabeli XL: CDN.tr_gc_&lt;Nazwa&gt;</summary>
	Trigger,

	/// <summary>Plik .cs wtyczki/callbacku Hydra</summary>
	HydraCallback
}

/// <summary>Źródło danych wydruku: tabela ERP i jej kolumny.</summary>
public class SkeletonObject(string label, string table, string alias, int gidTyp, string numberExpr, string dateColumn, string customerColumn, string warehouseColumn, string nameColumn, string comment)
{
	public string Label { get; } = label;
	public string Table { get; } = table;
	/// <summary>
	/// Alias must be "n" wherever NumberExpr or the columns are written with n., since the
	/// generated SQL uses both together.
	/// </summary>
	public string Alias { get; } = alias;
	/// <summary>
	/// Written into the generated SQL as the type of the selected object or document. Its meaning
	/// is described in Comment.
	/// </summary>
	public int GidTyp { get; } = gidTyp;
	public string NumberExpr { get; } = numberExpr;
	/// <summary>
	/// Null means the source has no date. That disables date filtering, date columns and date
	/// ordering.
	/// </summary>
	public string DateColumn { get; } = dateColumn;
	public string CustomerColumn { get; } = customerColumn;
	public string WarehouseColumn { get; } = warehouseColumn;
	public string NameColumn { get; } = nameColumn;
	public string Comment { get; } = comment;
}

/// <summary>Parametr procedury → znacznik XL w nagłówku Reporta (bezpośrednio po @) i typ parametru w Crystal.</summary>
public enum ParKind
{
	Date,
	Number,
	Text,
	Check,
	Options,
	Customer,
	CustomerGroup,
	Warehouse,
	ProductGroup
}

public class SkeletonParam
{
	/// <summary>
	/// Cleaned by ParamName before use, so spaces or a leading @ are acceptable.
	/// </summary>
	public string Name { get; set; } = "Line";
	public string Label { get; set; } = "";
	public ParKind Kind { get; set; } = ParKind.Number;
	/// <summary>
	/// Free text whose meaning depends on Kind. For Options it is "label:value|…". For dates it is
	/// a number or an expression naming FirstDay or LastDay.
	/// </summary>
	public string Default { get; set; } = "";
}

/// <summary>Ustawienia jednego szkieletu.</summary>
public class SkeletonOptions
{
	public SkeletonKind Kind { get; set; } = SkeletonKind.ReportPar;
	/// <summary>
	/// An empty value omits the USE line from the header.
	/// </summary>
	public string Database { get; set; } = "cdn_firma";
	public string Schema { get; set; } = "galtevik";
	public string Name { get; set; } = "Operacja pomocnicza";
	public bool Create { get; set; } = true;
	public string Description { get; set; } = "";
	public string Place { get; set; } = "";
	public string Author { get; set; } = "GALTEVIK";
	public List<SkeletonParam> Params { get; set; } = [];
	/// <summary>
	/// Required by every SQL kind except Trigger. The generators dereference it without a null
	/// check.
	/// </summary>
	public SkeletonObject Object { get; set; }

	// callback Hydry
	public string HydraProcedure { get; set; } = "ListaDokumentow";
	public string HydraButton { get; set; } = "Akcja";

	// wyzwalacz (tabela + które zdarzenia)
	public string TriggerTable { get; set; } = "TraNag";
	/// <summary>
	/// A blank value falls back to the first three letters of TriggerTable.
	/// </summary>
	public string TriggerPrefix { get; set; } = "trn";
	public bool OnInsert { get; set; } = true;
	public bool OnUpdate { get; set; }
	public bool OnDelete { get; set; }
}
