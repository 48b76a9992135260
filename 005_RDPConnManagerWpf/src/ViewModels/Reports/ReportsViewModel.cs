/*
 * Drives the reports screen: it loads the report catalog and definitions from the API, lists them
 * grouped by category, runs the selected report and shows its rows as a DataView with optional
 * chart series. It also holds a draft editor. The editor keeps a graphical builder and a raw SQL
 * mode, runs the draft before saving, and turns builder settings into SQL with filter values
 * inlined as literals. Most API calls run on a background task and their results return to the UI
 * context after await. Selection is locked while editing, and a pending report id lets any later
 * list reload re-select a report. Access-review revoke, schedule editing, file export and
 * immediate mailing go through the same API store and the Info bar.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>Widok „Raporty” — lista raportów, wykonanie i edycja graficzna + SQL.</summary>
public sealed class ReportsViewModel : WindowViewModel
{
	/// <summary>Wbudowany raport „Kto ma dostęp” — przegląd uprawnień.</summary>
	public const string AccessReviewId = "builtin.security.access";

	/// <summary>Kolumny identyfikatorów w wyniku raportu uprawnień.</summary>
	public static readonly HashSet<string> AccessIdColumns = new(StringComparer.Ordinal) { "uzytkownik_id", "element_id", "zrodlo_id" };

	/// <summary>Parametr w zapytaniu SQL (@nazwa).</summary>
	private static readonly Regex ParameterPattern = new(@"@([a-z_][a-z0-9_]*)\b");

	/// <summary>
	/// Resource key prefix used by PeriodName; for example, the period key "month" is looked up as
	/// "reports.periods.month".
	/// </summary>
	private const string PeriodPrefix = "reports.periods.";

	public InfoBarState Info { get; } = new();
	public ObservableCollection<ReportItem> Items { get; } = [];
	public IReadOnlyList<Option> Periods { get; private set; } = [];
	public ObservableCollection<BuilderColumn> Columns { get; } = [];
	public ObservableCollection<BuilderFilter> Filters { get; } = [];
	public ObservableCollection<ChartSeries> ChartColumns { get; } = [];

	private readonly IMainHost _host;
	private readonly ApiConnectionStore _api;
	private List<ReportDefinition> _reports = [];
	private ReportCatalog? _catalog;
	private ReportItem? _selected;
	private ICollectionView? _itemsView;
	private string _search = "";
	private Option? _period;
	/// <summary>
	/// Default custom range is today minus six days through today, which is seven calendar days
	/// inclusive. Range sends it only when the custom period is chosen.
	/// </summary>
	private DateTime? _from = DateTime.Today.AddDays(-6);
	private DateTime? _to = DateTime.Today;
	private DataView? _table;
	private ReportResult? _result;
	private string _resultInfo = "";
	private bool _isBusy;
	private bool _isEditing;
	private ReportDefinition? _draft;
	private int _editorTab;
	private string _sql = "";
	private string _builderSql = "";
	private ReportDataset? _dataset;
	private string? _orderBy;
	private bool _descending;
	/// <summary>
	/// Kept as the text the user typed. CurrentBuilder parses it, and any text that is not an
	/// integer becomes a null limit.
	/// </summary>
	private string _limit = "1000";
	private bool _usePeriod = true;
	private string _chartType = "";
	private string? _chartX;
	private ReportChartSpec? _chart;
	/// <summary>
	/// True only while Open fills the editor. It stops the Dataset setter from replacing the loaded
	/// columns with the dataset's first six and clearing the filters.
	/// </summary>
	private bool _loadingDraft;
	/// <summary>
	/// Report id that the next Apply selects before falling back to the previous selection. Apply
	/// clears it after each use; Select, Preview, Save and EditSchedule set it.
	/// </summary>
	private string? _pendingSelect;

	/// <summary>
	/// Built lazily on first access and then kept for the process, so their labels stay in the
	/// culture that was active at that moment.
	/// </summary>
	private static IReadOnlyList<Option>? _aggregates;
	private static IReadOnlyList<Option>? _transforms;
	private static IReadOnlyList<Option>? _operators;
	private static IReadOnlyList<Option>? _chartTypes;

	public ReportsViewModel(IMainHost host)
	{
		_host = host;
		_api = host.Api!;
		// CanExecute predicates read fields directly. They are re-evaluated only when
		// RelayCommand.Refresh runs, which the Selected, IsEditing, IsBusy and SelectedRow setters
		// and Apply call.
		RunCommand = new RelayCommand(() => Run(), () => (_selected is not null || _isEditing) && !_isBusy);
		NewCommand = new RelayCommand(NewReport, () => _catalog is not null && !_isEditing);
		EditCommand = new RelayCommand(Edit, () => _selected is not null && !_isEditing);
		CopyCommand = new RelayCommand(Copy, () => _selected is not null && !_isEditing);
		// IsMine on an item is also true for admins on any non-built-in report (see Apply), so
		// admins can delete and schedule other users' reports.
		DeleteCommand = new RelayCommand(Delete, () => _selected is { IsMine: true } && !_isEditing);
		SaveCommand = new RelayCommand(Save, () => _isEditing && !_isBusy);
		CancelEditCommand = new RelayCommand(CancelEdit, () => _isEditing);
		ScheduleCommand = new RelayCommand(EditSchedule, () => _selected is { IsMine: true } && !_isEditing);
		SendNowCommand = new RelayCommand(SendNow, () => _selected is not null && !_selected.Report.IsBuiltIn && !_isEditing && !_isBusy);
		ExportExcelCommand = new RelayCommand(() => Export("xlsx"), () => (_selected is not null || _isEditing) && !_isBusy);
		ExportCsvCommand = new RelayCommand(() => Export("csv"), () => (_selected is not null || _isEditing) && !_isBusy);
		// A new builder line starts on the dataset's first column, or on an empty column when no
		// dataset is chosen.
		AddColumnCommand = new RelayCommand(() => Columns.Add(new BuilderColumn { Column = _dataset?.Columns.FirstOrDefault()?.Name ?? "" }));
		RemoveColumnCommand = new RelayCommand<BuilderColumn>(c => Columns.Remove(c));
		AddFilterCommand = new RelayCommand(() => Filters.Add(new BuilderFilter { Column = _dataset?.Columns.FirstOrDefault()?.Name ?? "" }));
		RemoveFilterCommand = new RelayCommand<BuilderFilter>(f => Filters.Remove(f));
		ShowSqlCommand = new RelayCommand(ShowBuilderSql, () => _isEditing);
		ToSqlCommand = new RelayCommand(BuilderToSql, () => _isEditing);
		InsertCommand = new RelayCommand<string>(text => InsertRequested?.Invoke(text));
		RefreshCommand = new RelayCommand(LoadReports);
		RevokeCommand = new RelayCommand(Revoke, () => IsAccessReview && SelectedRow is not null && !_isBusy);
		// HasColumns is computed from the collection, so every add, remove or clear must raise it
		// here.
		Columns.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasColumns));
	}

	/// <summary>Wstawienie tekstu w edytor SQL.</summary>
	public event Action<string>? InsertRequested;

	#region Drzewo i lista raportów

	public bool IsAvailable => _api is not null;
	public ICollectionView? ItemsView { get => _itemsView; private set => Set(ref _itemsView, value); }

	public string Search
	{
		get => _search;
		// The view's filter reads _search when it is evaluated, so changing the text only needs a
		// Refresh. A null value becomes "".
		set { if (Set(ref _search, value ?? "")) { ItemsView?.Refresh(); } }
	}

	public ReportItem? Selected
	{
		get => _selected;
		set
		{
			// Changes are ignored while editing, so the list cannot swap the report under an open
			// draft. An unchanged value also returns early, which is why callers set _selected to
			// null first to force a rerun.
			if (_isEditing || !Set(ref _selected, value)) { return; }
			OnPropertyChanged(nameof(HasSelection));
			OnPropertyChanged(nameof(Title));
			OnPropertyChanged(nameof(Description));
			OnPropertyChanged(nameof(Owner));
			OnPropertyChanged(nameof(ScheduleText));
			OnPropertyChanged(nameof(IsAccessReview));
			if (value is not null)
			{
				// Parameter fields come only from SQL-mode reports. Builder reports pass null,
				// which clears them.
				UpdateParameters(value.Report.Mode == "sql" ? value.Report.Sql : null);
				// Falls back to the first period in the list when the report's stored period key
				// is not offered by the server.
				Period = Periods.FirstOrDefault(p => p.Key == value.Report.Period) ?? Periods.FirstOrDefault();
				_chart = value.Report.Chart;
				ClearResult();
				// Selecting a report runs it at once, after the previous result is cleared.
				Run();
			}
			RelayCommand.Refresh();
		}
	}

	public bool HasSelection => _selected is not null || _isEditing;

	/// <summary>Tytuł panelu — edytowany raport (również nowy) albo zaznaczony na liście.</summary>
	public string Title => _isEditing ? _draft?.Name is { Length: > 0 } name ? name : L.T("reports.center.newReport") : _selected?.Report.Name ?? "";
	public string? Description => _isEditing ? null : _selected?.Report.Description;

	public string Owner
	{
		get
		{
			// Empty while editing or with no selection; built-in reports get a fixed label
			// whatever their Owner value.
			if (_selected is null || _isEditing) { return ""; }
			if (!_selected.Report.IsBuiltIn)
			{
				return _selected.IsMine
					? L.T(_selected.Report.Shared ? "reports.center.owner.mineShared" : "reports.center.owner.mine")
					: L.F("reports.center.owner.sharedBy", ("owner", _selected.Report.Owner));
			}
			return L.T("reports.center.owner.builtIn");
		}
	}

	public string ScheduleText
	{
		get
		{
			var s = _selected?.Report.Schedule;
			// No text at all when there is no schedule or it is disabled.
			if (s is not { Enabled: true })
			{
				return "";
			}
			var when = ScheduleWhen(s);
			// RoundtripKind keeps a UTC marker in the string, so ToLocalTime converts correctly.
			// An unparsable or missing NextRunAt just drops this part.
			var next = DateTime.TryParse(s.NextRunAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? " · " + L.F("reports.center.scheduleNext", ("time", at.ToLocalTime())) : "";
			var last = string.IsNullOrEmpty(s.LastResult) ? "" : " · " + L.F("reports.center.scheduleLast", ("result", s.LastResult));
			return L.F("reports.center.scheduleText", ("when", when), ("time", s.Time), ("recipients", string.Join(", ", s.Recipients))) + next + last;
		}
	}

	/// <summary>
	/// Any frequency other than the four named ones is shown as monthly. DayOfMonth 0 means the
	/// last day. For weekly, DayOfWeek % 7 maps 7 to 0, which is Sunday in System.DayOfWeek, so
	/// both 0 and 7 work.
	/// </summary>
	public static string ScheduleWhen(ReportSchedule s) => s.Frequency switch
	{
		"daily" => L.T("reports.center.when.daily"),
		"weekdays" => L.T("reports.center.when.weekdays"),
		"weekly" => L.F("reports.center.when.weekly", ("day", L.Culture.DateTimeFormat.GetDayName((DayOfWeek)(s.DayOfWeek % 7)))),
		"quarterly" => s.DayOfMonth == 0 ? L.T("reports.center.when.quarterlyLastDay") : L.F("reports.center.when.quarterlyDay", ("day", s.DayOfMonth)),
		_ => s.DayOfMonth == 0 ? L.T("reports.center.when.monthlyLastDay") : L.F("reports.center.when.monthlyDay", ("day", s.DayOfMonth)),
	};

	/// <summary>Nazwa okresu — tłumaczenie z zasobów, a gdy go brak, nazwa podana przez serwer.</summary>
	public static string PeriodName(string key, string serverName) => L.Has(PeriodPrefix + key) ? L.T(PeriodPrefix + key) : serverName;

	/// <summary>
	/// Each category is registered under both its current-language text and its Polish text, so a
	/// category string in either form finds its glyph. When both texts are equal, the indexer
	/// overwrites the same entry instead of throwing.
	/// </summary>
	private static Dictionary<string, string> BuildCategoryGlyphs()
	{
		var result = new Dictionary<string, string>();
		foreach (var (name, glyph) in new (string Name, string Glyph)[]
		{
			("reports.category.work", "\uE823"),
			("reports.category.tunnelsAvailability", "\uE968"),
			("reports.category.clients", "\uE716"),
			("reports.category.security", "\uE72E"),
			("reports.category.mine", "\uE8A5"),
		})
		{
			result[L.T(name)] = glyph;
			result[L.In("pl").T(name)] = glyph;
		}
		return result;
	}

	private static readonly Dictionary<string, string> CategoryGlyphs = BuildCategoryGlyphs();
	#endregion

	#region Wynik
	public Option? Period
	{
		get => _period;
		set { if (Set(ref _period, value)) { OnPropertyChanged(nameof(IsCustomPeriod)); } }
	}
	public bool IsCustomPeriod => _period?.Key == "custom";
	public DateTime? From { get => _from; set => Set(ref _from, value); }
	public DateTime? To { get => _to; set => Set(ref _to, value); }
	public DataView? Table { get => _table; private set => Set(ref _table, value); }
	public ReportResult? Result { get => _result; private set => Set(ref _result, value); }
	public string ResultInfo { get => _resultInfo; private set => Set(ref _resultInfo, value); }
	public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) { RelayCommand.Refresh(); } } }
	public ReportChartSpec? Chart { get => _chart; private set => Set(ref _chart, value); }
	#endregion

	#region Edytor graficzny + SQL
	public bool IsEditing
	{
		get => _isEditing;
		private set
		{
			if (!Set(ref _isEditing, value)) { return; }
			OnPropertyChanged(nameof(HasSelection));
			OnPropertyChanged(nameof(Title));
			OnPropertyChanged(nameof(Description));
			OnPropertyChanged(nameof(Owner));
			RelayCommand.Refresh();
		}
	}
	public ReportDefinition? Draft { get => _draft; private set => Set(ref _draft, value); }
	public int EditorTab
	{
		get => _editorTab;
		set
		{
			if (Set(ref _editorTab, value) && value == 1 && _sql.Trim().Length == 0 && _dataset is not null)
			{
				BuilderToSql();
			}
		}
	}
	public string Sql { get => _sql; set => Set(ref _sql, value ?? ""); }
	public string BuilderSql { get => _builderSql; private set => Set(ref _builderSql, value); }
	public IReadOnlyList<ReportDataset> Datasets => _catalog?.Datasets ?? [];

	public ReportDataset? Dataset
	{
		get => _dataset;
		set
		{
			if (!Set(ref _dataset, value)) { return; }
			OnPropertyChanged(nameof(DatasetColumns));
			OnPropertyChanged(nameof(OrderOptions));
			if (value is not null && !_loadingDraft)
			{
				Columns.Clear();
				Filters.Clear();
				foreach (var column in value.Columns.Take(6))
				{
					Columns.Add(new BuilderColumn { Column = column.Name });
				}
			}
		}
	}

	public IReadOnlyList<string> DatasetColumns => _dataset?.Columns.Select(c => c.Name).ToList() ?? [];
	public IReadOnlyList<string> OrderOptions => ["", .. DatasetColumns];
	public bool HasColumns => Columns.Count > 0;
	public string? OrderBy { get => _orderBy; set => Set(ref _orderBy, value); }
	public bool Descending { get => _descending; set => Set(ref _descending, value); }
	public string Limit { get => _limit; set => Set(ref _limit, value ?? ""); }
	public bool UsePeriod { get => _usePeriod; set => Set(ref _usePeriod, value); }
	public string ChartType { get => _chartType; set => Set(ref _chartType, value ?? ""); }
	public string? ChartX { get => _chartX; set => Set(ref _chartX, value); }
	public IReadOnlyList<string> ResultColumns => _result?.Columns.Select(c => c.Name).ToList() ?? [];

	/// <summary>Agregaty kolumn w edytorze graficznym.</summary>
	public static IReadOnlyList<Option> Aggregates => _aggregates ??=
	[
		new("", "—"), new("count", L.T("reports.center.agg.count")), new("countDistinct", L.T("reports.center.agg.countDistinct")),
		new("sum", L.T("reports.center.agg.sum")), new("avg", L.T("reports.center.agg.avg")),
		new("min", L.T("reports.center.agg.min")), new("max", L.T("reports.center.agg.max")),
	];
	public static IReadOnlyList<Option> Transforms => _transforms ??=
	[
		new("", "—"), new("day", L.T("reports.center.transform.day")), new("week", L.T("reports.center.transform.week")),
		new("month", L.T("reports.center.transform.month")), new("year", L.T("reports.center.transform.year")),
		new("hour", L.T("reports.center.transform.hour")), new("weekday", L.T("reports.center.transform.weekday")),
	];
	public static IReadOnlyList<Option> Operators => _operators ??=
	[
		new("eq", "="), new("ne", "≠"), new("gt", ">"), new("ge", "≥"), new("lt", "<"), new("le", "≤"),
		new("contains", L.T("reports.center.op.contains")), new("startsWith", L.T("reports.center.op.startsWith")),
		new("empty", L.T("reports.center.op.empty")), new("notEmpty", L.T("reports.center.op.notEmpty")),
		new("in", L.T("reports.center.op.in")),
	];
	public static IReadOnlyList<Option> ChartTypes => _chartTypes ??=
	[
		new("", L.T("reports.center.chartType.none")), new("column", L.T("reports.center.chartType.column")),
		new("bar", L.T("reports.center.chartType.bar")), new("line", L.T("reports.center.chartType.line")), new("area", L.T("reports.center.chartType.area")),
	];
	#endregion

	#region Komendy i logika
	public ICommand RunCommand { get; }
	public ICommand NewCommand { get; }
	public ICommand EditCommand { get; }
	public ICommand CopyCommand { get; }
	public ICommand DeleteCommand { get; }
	public ICommand SaveCommand { get; }
	public ICommand CancelEditCommand { get; }
	public ICommand ScheduleCommand { get; }
	public ICommand SendNowCommand { get; }
	public ICommand ExportExcelCommand { get; }
	public ICommand ExportCsvCommand { get; }
	public ICommand AddColumnCommand { get; }
	public ICommand RemoveColumnCommand { get; }
	public ICommand AddFilterCommand { get; }
	public ICommand RemoveFilterCommand { get; }
	public ICommand ShowSqlCommand { get; }
	public ICommand ToSqlCommand { get; }
	public ICommand InsertCommand { get; }
	public ICommand RefreshCommand { get; }
	public ICommand RevokeCommand { get; }

	/// <summary>Parametry zapytania SQL poza @od/@do (zakres okresu) i @fN - wartości wpisywane na karcie raportu.</summary>
	public ObservableCollection<ReportParameter> Parameters { get; } = [];
	public bool HasParameters => Parameters.Count > 0;

	/// <summary>Zaznaczony wiersz tabeli wyniku - raport "Kto ma dostęp" daje na nim menu cofnięcia uprawnienia.</summary>
	public object? SelectedRow
	{
		get => _selectedRow;
		set { if (Set(ref _selectedRow, value)) { RelayCommand.Refresh(); } }
	}

	private object? _selectedRow;

	/// <summary>Zaznaczony raport to przegląd uprawnień (builtin.security.access), dostępny dla administratora.</summary>
	public bool IsAccessReview => !_isEditing && _selected?.Report.Id == AccessReviewId && (_catalog?.IsAdmin ?? false);

	/// <summary>Odświeża listę parametrów według zapytania SQL; wpisane już wartości zostają.</summary>
	private void UpdateParameters(string? sql)
	{
		var names = string.IsNullOrEmpty(sql)
			? new List<string>()
			: ParameterPattern.Matches(sql).Select(m => m.Groups[1].Value).Where(n => n is not ("od" or "do") && !Regex.IsMatch(n, @"^f\d+$")).Distinct().ToList();
		// Same names in the same order: the existing objects are kept, so the bound fields are not
		// rebuilt on every run.
		if (names.SequenceEqual(Parameters.Select(p => p.Name)))
		{
			return;
		}
		// Values typed earlier are carried over by name; a name that is new starts empty.
		var previous = Parameters.ToDictionary(p => p.Name, p => p.Value);
		Parameters.Clear();
		foreach (var name in names)
		{
			// When the catalog has choices for this name the field becomes a drop-down. A null
			// result means a free text field.
			var choices = _catalog?.Choices.GetValueOrDefault(name)?.Select(c => new Option(c.Key, c.Name)).ToList();
			Parameters.Add(new ReportParameter(name, choices) { Value = previous.GetValueOrDefault(name, "") });
		}
		OnPropertyChanged(nameof(HasParameters));
	}

	/// <summary>Wartości parametrów do API (puste pole = null); null, gdy zapytanie nie ma parametrów.</summary>
	private Dictionary<string, string?>? Values() => Parameters.Count == 0
		? null
		: Parameters.ToDictionary(p => p.Name, p => p.Value.Length == 0 ? null : p.Value);

	/// <summary>Raport "Kto ma dostęp": cofnięcie zaznaczonego uprawnienia przez menu wiersza (admin).</summary>
	private async void Revoke()
	{
		// A selected DataRowView and the current result are needed because cells are found by
		// result column name.
		if (_api is null || SelectedRow is not DataRowView { } row || _result is null)
		{
			return;
		}
		// Both ids are required; without either, nothing is asked or sent.
		var userId = Cell("uzytkownik_id");
		var nodeId = Cell("element_id");
		var source = Cell("Źródło") ?? "";
		if (userId is null || nodeId is null)
		{
			return;
		}
		var who = Cell("Osoba") ?? Cell("Login");
		var node = Cell("Element");
		// A source that starts with "grupa" appends an extra warning paragraph to the confirmation
		// text.
		var warning = source.StartsWith("grupa", StringComparison.Ordinal) ? "\n\n" + L.F("reports.center.revokeGroupWarning", ("source", source), ("who", who)) : "";
		if (!Dialogs.Ask(L.F("reports.center.revokeQuestion", ("who", who), ("what", node)) + warning, L.T("reports.center.revokeTitle"), true, DialogKind.Warning))
		{
			return;
		}
		IsBusy = true;
		try
		{
			// The zrodlo_id cell may be null and is passed on as is.
			var message = await Task.Run(() => _api.RevokeAccess(userId, nodeId, source, Cell("zrodlo_id")));
			Info.Show(InfoBarSeverity.Success, L.T("reports.center.revoked"), message);
		}
		catch (Exception exc)
		{
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.revokeFailed"), exc.Message);
		}
		finally
		{
			IsBusy = false;
		}
		// Runs after the finally block whether the revoke succeeded or failed, so the table is
		// reloaded in both cases.
		Run();
	}

	private string? Cell(string column)
	{
		// Result column positions match DataTable positions because Show adds columns c0..cN in
		// result order. The method returns null for an unknown column, a non-DataRowView selection
		// or a DBNull cell.
		var index = _result!.Columns.FindIndex(c => c.Name == column);
		return index < 0 || SelectedRow is not DataRowView view || view.Row[index] is DBNull ? null : Convert.ToString(view.Row[index]);
	}

	/// <summary>Edytor harmonogramu - wstrzykiwany przez powłokę; dostaje kopię harmonogramu, katalog i okresy raportu.</summary>
	public Func<ReportSchedule, ReportCatalog, IReadOnlyList<Option>, ReportSchedule?>? ScheduleEditor { get; set; }

	/// <summary>Harmonogram raportu - edycja włączenia, odbiorców, okresu raportu, planu wysyłki.</summary>
	private async void EditSchedule()
	{
		if (_api is null || _selected is null || _catalog is null || ScheduleEditor is null)
		{
			return;
		}
		// With no schedule yet, the default is enabled, sent to the catalog's email if there is
		// one, and uses the period mapped "month"→"lastMonth" and "week"→"lastWeek". Other keys
		// pass through unchanged.
		var current = _selected.Report.Schedule ?? new ReportSchedule { Enabled = true, Recipients = string.IsNullOrEmpty(_catalog.Email) ? [] : [_catalog.Email], Period = _selected.Report.Period switch { "month" => "lastMonth", "week" => "lastWeek", var other => other } };
		// A JSON round trip gives the editor a separate copy, so a cancelled edit (null result)
		// leaves the report's schedule untouched.
		var editable = JsonSerializer.Deserialize<ReportSchedule>(JsonSerializer.Serialize(current))!;
		var edited = ScheduleEditor(editable, _catalog, _catalog.Periods.Select(p => new Option(p.Key, PeriodName(p.Key, p.Name))).ToList());
		if (edited is null)
		{
			return;
		}
		// The whole report is saved with the new schedule. The list item keeps its old definition
		// until LoadReports replaces it.
		var report = JsonSerializer.Deserialize<ReportDefinition>(JsonSerializer.Serialize(_selected.Report))!;
		report.Schedule = edited;
		try
		{
			var saved = await Task.Run(() => _api.SaveReport(report));
			Info.Show(InfoBarSeverity.Success, L.T(saved.Schedule?.Enabled == true ? "reports.center.scheduleSaved" : "reports.center.scheduleOff"),
				saved.Schedule?.NextRunAt is { } at && DateTime.TryParse(at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var next) ? L.F("reports.center.nextSend", ("time", next.ToLocalTime())) : null);
			// The saved id is selected again once the reload finishes.
			_pendingSelect = saved.Id;
			LoadReports();
		}
		catch (Exception exc)
		{
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.scheduleSaveFailed"), exc.Message);
		}
	}

	public override void OnLoaded()
	{
		if (_api is null) { return; }
		LoadReports();
	}

	private async void LoadReports()
	{
		// Captured into a local so the background lambda uses this reference.
		var api = _api;
		try
		{
			// Both requests run one after the other on a single background task. Apply then runs
			// back on the calling context. If either request throws, the list stays as it was and
			// an error is shown.
			var (catalog, reports) = await Task.Run(() => (api.GetReportCatalog(), api.GetReports()));
			Apply(catalog, reports);
		}
		catch (Exception exc)
		{
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.loadFailed"), exc.Message);
		}
	}

	/// <summary>Od razu zaznacza raport i pokazuje podany wynik (np. przekazany z innego widoku).</summary>
	public void Preview(ReportCatalog catalog, List<ReportDefinition> reports, string selectId, ReportResult result)
	{
		// Set before Apply so that Apply selects this report. Show then displays the given result.
		_pendingSelect = selectId;
		Apply(catalog, reports);
		Show(result);
	}

	/// <summary>Zaznacza raport na liście; gdy go jeszcze nie ma, zaznaczy go po wczytaniu listy.</summary>
	public void Select(string? id)
	{
		if (id is null || _isEditing) { return; }
		if (Items.FirstOrDefault(i => i.Report.Id == id) is { } item)
		{
			Selected = item;
		}
		else
		{
			// Not loaded yet: the id is kept and consumed by the next Apply.
			_pendingSelect = id;
		}
	}

	private void Apply(ReportCatalog catalog, List<ReportDefinition> reports)
	{
		_catalog = catalog;
		_reports = reports;
		var periods = new List<Option>();
		// The server's periods come first, with "custom" always appended last.
		periods.AddRange(_catalog.Periods.Select(p => new Option(p.Key, PeriodName(p.Key, p.Name))));
		periods.Add(new Option("custom", L.T("reports.periods.custom")));
		Periods = periods;
		OnPropertyChanged(nameof(Periods));
		OnPropertyChanged(nameof(Datasets));
		// Read before Items is cleared, so the previous selection survives the reload.
		var selectedId = _pendingSelect ?? _selected?.Report.Id;
		_pendingSelect = null;
		var login = _host.Db.UserLogin ?? "";
		Items.Clear();
		// najpierw wbudowane, potem według kategorii i nazwy
		foreach (var report in _reports.OrderBy(r => r.IsBuiltIn ? 0 : 1).ThenBy(r => r.Category).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
		{
			// A report is mine when its owner equals the login, ignoring case. Built-in reports
			// are never mine.
			var mine = !report.IsBuiltIn && string.Equals(report.Owner, login, StringComparison.OrdinalIgnoreCase);
			// Built-in reports use their own category or "other". Your reports use their category
			// or "mine". Everything else goes under "shared".
			var category = report.IsBuiltIn ? report.Category ?? L.T("reports.category.other") : mine ? report.Category ?? L.T("reports.category.mine") : L.T("reports.category.shared");
			var subtitle = report.IsBuiltIn ? report.Description ?? "" : mine ? ((report.Shared ? L.T("reports.center.sharedPrefix") + " · " : "") + report.Description) : report.Owner + " · " + report.Description;
			// The Trim removes separators left by a missing description, so "abc · " becomes
			// "abc". The icon is the report's own, then the category glyph, then a fixed fallback
			// glyph.
			Items.Add(new ReportItem(report, category, report.Icon ?? CategoryGlyphs.GetValueOrDefault(category, "\uE9D2"), subtitle.Trim(' ', '·'), report.Schedule?.Enabled == true, mine || (_catalog.IsAdmin && !report.IsBuiltIn)));
		}
		// A new grouped view is built on each load. The filter matches the trimmed search text in
		// the name or description, ignoring case.
		var view = new ListCollectionView(Items);
		view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ReportItem.Category)));
		view.Filter = o => o is ReportItem i && (_search.Trim().Length == 0 || i.Report.Name.Contains(_search.Trim(), StringComparison.CurrentCultureIgnoreCase) || (i.Report.Description?.Contains(_search.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false));
		ItemsView = view;
		if (!_isEditing)
		{
			// Clearing the field first makes the Selected setter treat the item as a change, so
			// the report is run again even when the same id is re-selected.
			_selected = null;
			Selected = Items.FirstOrDefault(i => i.Report.Id == selectedId) ?? Items.FirstOrDefault();
		}
		// Shown again on every load while the server cannot send mail.
		if (!_catalog.CanMail)
		{
			Info.Show(InfoBarSeverity.Informational, L.T("reports.center.mailOffTitle"), L.T("reports.center.mailOffMessage"));
		}
		RelayCommand.Refresh();
	}

	/// <summary>Okres i zakres dat do backendu - (period, from, to) - zakres tylko dla okresu „Zakres niestandardowy…”.</summary>
	private (string? Period, string? From, string? To) Range()
	{
		if (!IsCustomPeriod)
		{
			return (_period?.Key, null, null);
		}
		// For the custom period only dates are sent, with no period key. A null date falls back to
		// today; for example, From null and To 2 March gives today and that date as yyyy-MM-dd
		// strings.
		return (null, (_from ?? DateTime.Today).ToString("yyyy-MM-dd"), (_to ?? DateTime.Today).ToString("yyyy-MM-dd"));
	}

	private void ClearResult()
	{
		Result = null;
		Table = null;
		ResultInfo = "";
		Chart = null;
		OnPropertyChanged(nameof(ResultColumns));
	}

	/// <summary>Wykonanie zapytania zaznaczonego raportu (albo bieżącego szkicu edytora - testowanie przed zapisem).</summary>
	private async void Run()
	{
		var api = _api;
		if (api is null || (_selected is null && !_isEditing)) { return; }
		// While editing, the unsaved draft is sent and the id stays null. Otherwise only the saved
		// report's id is sent.
		ReportDefinition? draft = _isEditing ? BuildDraft() : null;
		string? id = _isEditing ? null : _selected!.Report.Id;
		var (period, from, to) = Range();
		// w trybie SQL parametry wynikają z bieżącego zapytania szkicu
		if (draft?.Mode == "sql")
		{
			// Rebuilds the parameter fields from the SQL as it is now typed. Names that are new
			// start empty and are sent as null.
			UpdateParameters(draft.Sql);
		}
		var values = Values();
		IsBusy = true;
		try
		{
			Show(await Task.Run(() => api.RunReport(id, draft, period, from, to, null, values)));
			// A successful run closes only an error bar; success or informational messages stay
			// open.
			if (Info.IsOpen && Info.Severity == InfoBarSeverity.Error)
			{
				Info.Close();
			}
		}
		catch (Exception exc)
		{
			ClearResult();
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.runFailed"), exc.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	/// <summary>Wartość komórki z JSON jako long/double/string; true/false jako 1/0.</summary>
	private static object? Value(object? cell) => cell is JsonElement json
		? json.ValueKind switch
		{
			JsonValueKind.Number => json.TryGetInt64(out var number) ? number : (object)json.GetDouble(),
			JsonValueKind.String => json.GetString(),
			JsonValueKind.True => 1L,
			JsonValueKind.False => 0L,
			_ => null,
		}
		: cell;

	private void Show(ReportResult result)
	{
		// JSON z API trzyma wartości w JsonElement - konwertujemy na typy DataTable (long/double/string)
		foreach (var row in result.Rows)
		{
			// Converts the result's own rows in place, so Result later holds the converted values
			// too.
			for (var i = 0; i < row.Length; i++)
			{
				row[i] = Value(row[i]);
			}
		}
		var table = new DataTable();
		for (var i = 0; i < result.Columns.Count; i++)
		{
			// Columns are named c0, c1, … and carry the header as Caption. "int" maps to long,
			// "real" to double, and every other type to string.
			table.Columns.Add("c" + i, result.Columns[i].Type switch { "int" => typeof(long), "real" => typeof(double), _ => typeof(string) }).Caption = result.Columns[i].Header;
		}
		foreach (var row in result.Rows)
		{
			// wartości wiersza jako tablica dla Rows.Add(params object[])
			table.Rows.Add(row.Select((v, i) => v is null ? (object)DBNull.Value : table.Columns[i].DataType == typeof(double) ? (object)Convert.ToDouble(v, CultureInfo.InvariantCulture) : table.Columns[i].DataType == typeof(long) ? (object)Convert.ToInt64(v, CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.CurrentCulture) ?? "").ToArray());
		}
		Result = result;
		Table = table.DefaultView;
		// For example, "<period> · 1000 rows <truncated note> · 42 ms"; the truncated note appears
		// only when the server cut the result.
		ResultInfo = result.PeriodText + " · " + L.N("reports.send.rows", result.Rows.Count) + (result.Truncated ? " " + L.F("reports.center.truncated", ("count", result.Rows.Count)) : "") + " · " + L.F("reports.center.milliseconds", ("ms", result.Milliseconds));
		// The draft's chart comes from the current editor settings; otherwise the saved report's
		// chart is used.
		Chart = _isEditing ? CurrentChart() : _selected?.Report.Chart;
		// Series ticked before this run stay ticked when the same column name appears in the new
		// result.
		var available = ChartColumns.Where(c => c.Selected).Select(c => c.Name).ToHashSet();
		ChartColumns.Clear();
		foreach (var column in result.Columns.Where(c => c.Type is "int" or "real"))
		{
			// Only int and real columns can be series. A column is ticked if it was ticked before
			// or if the draft's chart already lists it in Y.
			ChartColumns.Add(new ChartSeries(column.Name, column.Label) { Selected = available.Contains(column.Name) || _draft?.Chart?.Y.Contains(column.Name) == true });
		}
		OnPropertyChanged(nameof(ResultColumns));
	}
	#endregion

	#region Edytor raportu
	private void NewReport()
	{
		// Prefers the dataset named "sesje", then the first one. With no datasets the builder is
		// left empty.
		var dataset = Datasets.FirstOrDefault(d => d.Name == "sesje") ?? Datasets.FirstOrDefault();
		Open(new ReportDefinition
		{
			Name = "",
			Mode = "builder",
			Period = "month",
			Category = L.T("reports.category.mine"),
			Builder = new ReportBuilderSpec
			{
				Dataset = dataset?.Name ?? "",
				Columns = dataset?.Columns.Take(6).Select(c => new ReportColumnSpec(c.Name)).ToList() ?? [],
			},
		});
	}

	private void Edit()
	{
		if (_selected is null)
		{
			return;
		}
		// Someone else's report is never edited in place; it opens as a copy instead.
		if (!_selected.IsMine)
		{
			Copy();
			return;
		}
		// The draft is a JSON deep copy, so editing and cancelling leave the list item's
		// definition unchanged.
		Open(JsonSerializer.Deserialize<ReportDefinition>(JsonSerializer.Serialize(_selected.Report))!);
	}

	private void Copy()
	{
		if (_selected is null)
		{
			return;
		}
		var report = JsonSerializer.Deserialize<ReportDefinition>(JsonSerializer.Serialize(_selected.Report))!;
		// The copy gets a new id and loses built-in, shared, schedule and owner, so saving creates
		// a new private report.
		report.Id = Guid.NewGuid().ToString();
		report.Name = L.F("reports.center.copyName", ("name", _selected.Report.Name));
		report.IsBuiltIn = false;
		report.Shared = false;
		report.Schedule = null;
		report.Owner = "";
		report.Category = L.T("reports.category.mine");
		Open(report);
	}

	private void Open(ReportDefinition report)
	{
		ClearResult();
		ChartColumns.Clear();
		// From here to the reset below, the Dataset setter keeps its hands off Columns and
		// Filters.
		_loadingDraft = true;
		Draft = report;
		Sql = report.Sql ?? "";
		BuilderSql = "";
		var spec = report.Builder;
		// No match, or no builder spec, leaves Dataset null.
		Dataset = Datasets.FirstOrDefault(d => d.Name == spec?.Dataset);
		Columns.Clear();
		Filters.Clear();
		foreach (var c in spec?.Columns ?? [])
		{
			Columns.Add(new BuilderColumn { Column = c.Column, Aggregate = c.Aggregate ?? "", Transform = c.Transform ?? "", Label = c.Label ?? "" });
		}
		foreach (var f in spec?.Filters ?? [])
		{
			Filters.Add(new BuilderFilter { Column = f.Column, Op = f.Op, Value = f.Value ?? "" });
		}
		OrderBy = spec?.OrderBy;
		Descending = spec?.Descending ?? false;
		// A missing builder limit shows as 1000, the same as the field's default.
		Limit = (spec?.Limit ?? 1000).ToString();
		UsePeriod = spec?.UsePeriod ?? true;
		ChartType = report.Chart?.Type ?? "";
		ChartX = report.Chart?.X;
		_loadingDraft = false;
		// Set after _loadingDraft is cleared. Choosing tab 1 with empty SQL and a dataset makes
		// the setter generate SQL from the builder.
		EditorTab = report.Mode == "sql" ? 1 : 0;
		// Keeps the current period when the report's key is not in the list.
		Period = Periods.FirstOrDefault(p => p.Key == report.Period) ?? Period;
		IsEditing = true;
		OnPropertyChanged(nameof(Title));
		OnPropertyChanged(nameof(IsAccessReview));
		UpdateParameters(report.Mode == "sql" ? report.Sql : null);
		// The draft is run at once only when there is something to run: non-blank SQL in SQL mode,
		// or a dataset in builder mode.
		if (report.Mode == "sql" ? Sql.Trim().Length > 0 : _dataset is not null)
		{
			Run();
		}
	}

	/// <summary>
	/// No chart type gives no chart. X falls back to the first result column. Y is up to four
	/// ticked series, or else the first numeric column alone.
	/// </summary>
	private ReportChartSpec? CurrentChart() => _chartType.Length == 0
		? null
		: new() { Type = _chartType, X = _chartX ?? ResultColumns.FirstOrDefault(), Y = ChartColumns.Where(c => c.Selected).Select(c => c.Name).Take(4).ToList() is { Count: > 0 } y ? y : ChartColumns.Select(c => c.Name).Take(1).ToList() };

	private ReportBuilderSpec CurrentBuilder() => new()
	{
		Dataset = _dataset?.Name ?? "",
		Columns = Columns.Where(c => c.Column.Length > 0 || c.Aggregate == "count")
			.Select(c => new ReportColumnSpec(c.Column.Length == 0 ? "*" : c.Column, NullIfEmpty(c.Aggregate), NullIfEmpty(c.Label), NullIfEmpty(c.Transform))).ToList(),
		Filters = Filters.Where(f => f.Column.Length > 0).Select(f => new ReportFilterSpec(f.Column, f.Op, f.Value)).ToList(),
		OrderBy = NullIfEmpty(_orderBy),
		Descending = _descending,
		Limit = int.TryParse(_limit, out var limit) ? limit : null,
		UsePeriod = _usePeriod,
	};

	/// <summary>
	/// Whitespace-only text counts as empty; other text is trimmed.
	/// </summary>
	private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

	private ReportDefinition BuildDraft()
	{
		// Updates the open draft object itself. Only the representation for the active tab is
		// kept, and the other is set to null.
		var draft = _draft ?? new ReportDefinition();
		draft.Mode = _editorTab == 1 ? "sql" : "builder";
		draft.Sql = draft.Mode == "sql" ? _sql : null;
		draft.Builder = draft.Mode == "builder" ? CurrentBuilder() : null;
		draft.Chart = CurrentChart();
		// The custom period has no key to store, so the draft keeps the period it had before.
		draft.Period = _period?.Key is { } key && key != "custom" ? key : draft.Period;
		return draft;
	}

	private async void ShowBuilderSql()
	{
		var api = _api;
		if (api is null)
		{
			return;
		}
		var spec = CurrentBuilder();
		try
		{
			// Only fills the preview text; the SQL editor content is not changed.
			BuilderSql = await Task.Run(() => api.BuildReportSql(spec));
		}
		catch (Exception exc)
		{
			BuilderSql = "";
			Info.Show(InfoBarSeverity.Warning, L.T("reports.center.builder"), exc.Message);
		}
	}

	/// <summary>Generuje SQL z ustawień graficznych i przełącza edytor na zakładkę zapytania.</summary>
	private async void BuilderToSql()
	{
		var api = _api;
		if (api is null || _dataset is null)
		{
			return;
		}
		var spec = CurrentBuilder();
		try
		{
			var sql = await Task.Run(() => api.BuildReportSql(spec));
			// Backend numeruje parametry filtrów @f0..; ich wartości wstawiamy jako literały (od najwyższego numeru,
			// żeby @f1 nie podmieniło początku @f10).
			for (var i = spec.Filters.Count + 20; i >= 0; i--)
			{
				if (ParameterValue(spec, i) is { } value)
				{
					sql = sql.Replace("@f" + i, value);
				}
			}
			Sql = sql;
			EditorTab = 1;
		}
		catch (Exception exc)
		{
			Info.Show(InfoBarSeverity.Warning, L.T("reports.center.builder"), exc.Message);
		}
	}

	/// <summary>Wartość filtra po numerze parametru @fN (kolejność w klauzuli WHERE: Filters raz na wiersz, "in" rozpakowane po przecinkach) - zgodnie z BuildReportSql.</summary>
	private static string? ParameterValue(ReportBuilderSpec spec, int index)
	{
		// Single quotes are doubled, so O'Brien becomes 'O''Brien'.
		string Quote(string v) => "'" + v.Replace("'", "''") + "'";
		var next = 0;
		foreach (var f in spec.Filters)
		{
			// Each filter first takes one number; the items of an "in" filter take the numbers
			// that follow. Filters [eq x, in "a, b", gt 5] give f0='x', f2='a', f3='b', f4='5'.
			// Empty and notEmpty filters use a number but yield no value.
			var current = next++;
			if (f.Op is "empty" or "notEmpty")
			{
				continue;
			}
			if (f.Op == "in")
			{
				foreach (var item in (f.Value ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
				{
					if (next == index)
					{
						return Quote(item);
					}
					next++;
				}
			}
			else if (current == index)
			{
				return Quote(f.Value ?? "");
			}
		}
		return null;
	}

	/// <summary>Zapis szkicu (nowego albo istniejącego) - pyta o nazwę, opis i udostępnienie.</summary>
	private async void Save()
	{
		var api = _api;
		if (api is null || _draft is null)
		{
			return;
		}
		var draft = BuildDraft();
		// Cancelling the name prompt aborts the save with nothing changed.
		if (Dialogs.Prompt(L.T("reports.center.saveReport"), L.T("reports.center.saveName"), true, false, draft.Name, "", "") is not { } name)
		{
			return;
		}
		draft.Name = name;
		if (draft.Description is not { Length: > 0 })
		{
			// The description is asked for only when it is empty. Cancelling that prompt keeps the
			// old value.
			draft.Description = Dialogs.Prompt(L.T("reports.center.saveReport"), L.T("reports.center.saveDescription"), false, false, draft.Description, "", "") ?? draft.Description;
		}
		draft.Shared = Dialogs.Ask(L.T("reports.center.saveShareQuestion"), L.T("reports.center.saveReport"), !draft.Shared);
		IsBusy = true;
		try
		{
			var saved = await Task.Run(() => api.SaveReport(draft));
			// The editor closes only after a successful save. On failure the draft stays open and
			// unchanged.
			IsEditing = false;
			Draft = null;
			// Cleared so the reload's selection goes to the saved id through the setter.
			_selected = null;
			Info.Show(InfoBarSeverity.Success, L.T("reports.center.saved"), saved.Name);
			_pendingSelect = saved.Id;
			LoadReports();
		}
		catch (Exception exc)
		{
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.saveFailed"), exc.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}

	private void CancelEdit()
	{
		IsEditing = false;
		Draft = null;
		// Restores the report that was selected before editing, or the first item. Clearing the
		// field forces the setter to rerun it.
		var restore = _selected;
		_selected = null;
		Selected = restore ?? Items.FirstOrDefault();
	}

	private async void Delete()
	{
		// The confirmation text differs for shared reports. Nothing happens without a yes answer.
		if (_api is not null && _selected is { } item && Dialogs.Ask(L.F(item.Report.Shared ? "reports.center.deleteSharedQuestion" : "reports.center.deleteQuestion", ("name", item.Report.Name)), L.T("reports.center.deleteTip"), true, DialogKind.Warning))
		{
			try
			{
				await Task.Run(() => _api.DeleteReport(item.Report.Id));
				_selected = null;
				LoadReports();
			}
			catch (Exception exc)
			{
				Info.Show(InfoBarSeverity.Error, L.T("reports.center.deleteFailed"), exc.Message);
			}
		}
	}
	#endregion

	#region Eksport i dystrybucja
	/// <summary>Eksport - plik generuje serwer, zapis lokalnie przez okno zapisu; arkusz Excel otwiera się po zapisie.</summary>
	private async void Export(string format)
	{
		var api = _api;
		if (api is null)
		{
			return;
		}
		// While editing, the unsaved draft is exported; otherwise the selected report's id is
		// used.
		ReportDefinition? draft = _isEditing ? BuildDraft() : null;
		string? id = _isEditing ? null : _selected?.Report.Id;
		ReportFile file;
		var (period, from, to) = Range();
		IsBusy = true;
		try
		{
			var values = Values();
			file = await Task.Run(() => api.ExportReport(id, draft, period, from, to, format, values));
		}
		catch (Exception exc)
		{
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.exportFailed"), exc.Message);
			// Leaves before the save dialog. The finally block still resets IsBusy.
			return;
		}
		finally
		{
			IsBusy = false;
		}
		var dialog = new Microsoft.Win32.SaveFileDialog { FileName = file.FileName, Filter = format == "csv" ? L.T("reports.center.csvFilter") : L.T("reports.center.xlsxFilter") };
		if (!FileDialogs.Show(dialog, Dialogs))
		{
			return;
		}
		try
		{
			// The server returns the file content as Base64 text.
			await System.IO.File.WriteAllBytesAsync(dialog.FileName, Convert.FromBase64String(file.Data));
			Info.Show(InfoBarSeverity.Success, L.T("reports.center.fileSaved"), dialog.FileName);
			if (format == "xlsx")
			{
				// Only xlsx files are opened after saving, through the shell's default
				// application.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
			}
		}
		catch (Exception exc) when (exc is System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
		{
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.fileSaveFailed"), exc.Message);
		}
	}

	/// <summary>Wyślij teraz - wysyłka raportu e-mailem przez serwer.</summary>
	private async void SendNow()
	{
		if (_api is null || _selected is not { } item)
		{
			return;
		}
		IsBusy = true;
		try
		{
			var sent = await Task.Run(() => _api.SendReportNow(item.Report.Id));
			Info.Show(InfoBarSeverity.Success, L.T("reports.center.sent"), sent);
		}
		catch (Exception exc)
		{
			Info.Show(InfoBarSeverity.Error, L.T("reports.center.sendFailed"), exc.Message);
		}
		finally
		{
			IsBusy = false;
		}
	}
	#endregion

	/// <summary>Element listy raportów - Category grupuje listę, Report to pełna definicja, Glyph - ikona.</summary>
	public sealed record ReportItem(ReportDefinition Report, string Category, string Glyph, string Subtitle, bool IsScheduled, bool IsMine);

	/// <summary>Pojedyncza linia edytora graficznego - kolumna ze źródła, agregatu i transformaty.</summary>
	public sealed class BuilderColumn : ObservableObject
	{
		/// <summary>
		/// Null from a binding becomes "", and CurrentBuilder relies on that when it checks
		/// Column.Length.
		/// </summary>
		public string Column { get => _column; set => Set(ref _column, value ?? ""); }
		public string Aggregate { get => _aggregate; set => Set(ref _aggregate, value ?? ""); }
		public string Transform { get => _transform; set => Set(ref _transform, value ?? ""); }
		public string Label { get => _label; set => Set(ref _label, value ?? ""); }

		private string _column = "";
		private string _aggregate = "";
		private string _transform = "";
		private string _label = "";
	}

	/// <summary>Filtr w edytorze graficznym - kolumna, operator, wartość.</summary>
	public sealed class BuilderFilter : ObservableObject
	{
		public string Column { get => _column; set => Set(ref _column, value ?? ""); }
		/// <summary>
		/// A null operator falls back to "eq".
		/// </summary>
		public string Op { get => _op; set => Set(ref _op, value ?? "eq"); }
		public string Value { get => _value; set => Set(ref _value, value ?? ""); }

		private string _column = "";
		private string _op = "eq";
		private string _value = "";
	}

	/// <summary>Wybór kolumny wyniku do wykresu - tylko liczbowe (int/real) mogą być serią.</summary>
	public sealed class ChartSeries(string name, string? label = null) : ObservableObject
	{
		private bool _selected;
		public string Name { get; } = name;
		/// <summary>
		/// An empty or missing label shows the column name.
		/// </summary>
		public string Label { get; } = string.IsNullOrEmpty(label) ? name : label;
		public bool Selected { get => _selected; set => Set(ref _selected, value); }
	}

	/// <summary>Parametr zapytania - pole tekstowe albo lista wyboru na karcie raportu.</summary>
	public sealed class ReportParameter(string name, IReadOnlyList<Option>? choices) : ObservableObject
	{
		private string _value = "";
		public string Name { get; } = name;
		public string Label { get => "@" + Name; }
		/// <summary>
		/// An empty-key "all" option is put first. Choosing it leaves Value empty, which Values
		/// sends as null.
		/// </summary>
		public IReadOnlyList<Option>? Choices { get; } = choices is null ? null : [new("", L.T("reports.center.allChoice")), .. choices];
		public bool HasChoices { get => Choices is not null; }
		public string Value { get => _value; set => Set(ref _value, value ?? ""); }
	}

	/// <summary>Element selektora (Key = wartość albo kod wewnętrzny, Name = etykieta ekranowa).</summary>
	public sealed record Option(string Key, string Name);
}
