/*
 * Shows billing for one month: current per-client activity from the API, compared with the rows
 * frozen when that month was closed. LoadMonths builds the eighteen-month picker and sets Month,
 * whose setter calls Load. Load fetches the month into _data and rebuilds Rows, Totals and Status
 * from it. Closing and reopening call the API and then run LoadMonths again, which reloads the
 * selected month. Export writes the current rows to an xlsx file, and ClientReport saves the
 * selected client's HTML report and opens it. Every command except Refresh is disabled while
 * _isBusy is set.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.UI;
using Microsoft.Win32;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using static RDPConnManager.Localization.L;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Reports;

public sealed class BillingViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;

    private MonthOption? _month;
    private BillingMonth? _data;
    private bool _isBusy;
    private string _status = "";
    private string _totals = "";

    /// <summary>
    /// All month names, hours and money amounts are formatted with this culture; only the year and
    /// the yyyy-MM keys use invariant formatting.
    /// </summary>
    private static System.Globalization.CultureInfo Pl => L.Culture;
    public InfoBarState Info { get; } = new();

    public ObservableCollection<MonthOption> Months { get; } = [];
    public ObservableCollection<Row> Rows { get; } = [];

    public BillingViewModel(ApiConnectionStore api)
    {
        _api = api;
        // Close is allowed only when a month is loaded and not yet closed. Reopen is allowed only
        // when a closure exists. All commands here except Refresh wait while a call is running.
        CloseMonthCommand = new RelayCommand(CloseMonth, () => _data is not null && _data.Closure is null && !_isBusy);
        ReopenCommand = new RelayCommand(Reopen, () => _data?.Closure is not null && !_isBusy);
        ExportCommand = new RelayCommand(Export, () => _data is not null && !_isBusy);
        // Refresh has no predicate, so it stays enabled even while IsBusy is set.
        RefreshCommand = new RelayCommand(Load);
        ClientReportCommand = new RelayCommand(
            ClientReport,
            () => _selected?.ClientId is not null && _month is not null && !_isBusy);
    }

    private Row? _selected;

    /// <summary>Wiersz zaznaczony w siatce – do wystawienia raportu klienta za wybrany miesiąc.</summary>
    public Row? SelectedRow
    {
        get => _selected;
        // The client-report predicate reads _selected, so commands are refreshed on every
        // selection change.
        set { if (Set(ref _selected, value)) RelayCommand.Refresh(); }
    }

    public ICommand ClientReportCommand { get; }

    private async void ClientReport()
    {
        // The month is captured before the await so the report is for the month shown when the
        // command was run, even if the selection changes meanwhile.
        var month = _month;
        if (month is null)
            return;
        var clientId = _selected?.ClientId;
        if (clientId is null)
        {
            Info.Show(Controls.InfoBarSeverity.Warning, T("reports.billing.clientReport"),
                T("reports.billing.clientReportNoClient"));
            return;
        }

        IsBusy = true;
        try
        {
            // The API call runs off the UI thread; month.Key is the yyyy-MM key built in
            // LoadMonths.
            var report = await Task.Run(() => _api.GetClientWorkReport(clientId, month.Key));
            // Wrzucone na dysk i otwarte domyślną aplikacją.
            var dir = Path.Combine(Path.GetTempPath(), "RDPConnManager", "reports");
            Directory.CreateDirectory(dir);
            // Splitting on invalid file-name characters and joining the pieces removes those
            // characters. A file with the same name from an earlier report is overwritten.
            var safe = string.Concat(report.FileName.Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(dir, safe);
            await File.WriteAllTextAsync(path, report.Html, System.Text.Encoding.UTF8);
            // UseShellExecute is needed to open the file with the application the system
            // associates with it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Info.Show(Controls.InfoBarSeverity.Error, T("reports.billing.clientReportFailed"), ex.Message);
        }
        finally { IsBusy = false; }
    }

    public MonthOption? Month
    {
        get => _month;
        // A reload happens only when Set reports a new value, which is why LoadMonths clears
        // _month before reassigning it.
        set { if (Set(ref _month, value)) Load(); }
    }

    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    public bool IsClosed => _data?.Closure is not null;

    public string Totals
    {
        get => _totals;
        private set => Set(ref _totals, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set { if (Set(ref _isBusy, value)) RelayCommand.Refresh(); }
    }

    public ICommand CloseMonthCommand { get; }
    public ICommand ReopenCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand RefreshCommand { get; }

    /// <summary>Nazwa miesiąca z rokiem, bo miesięczne rozliczenie bez niego jest bezużyteczne.</summary>
    private static string MonthName(DateTime month)
    {
        var name = Pl.DateTimeFormat.GetMonthName(month.Month);
        // The first letter of the month name is upper-cased in the same culture, and the year is
        // appended with invariant digits.
        return (name.Length > 0 ? char.ToUpper(name[0], Pl) + name[1..] : name) + " " + month.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string HoursText(double hours) => F("reports.work.hours", ("hours", hours.ToString("0.00", Pl)));
    private static string Money(decimal? amount, string? currency) =>
        amount is null ? "—" : amount.Value.ToString("N2", Pl) + " " + (currency ?? "PLN");

    /// <summary>
    /// Opening the window starts the month list load, which in turn loads the selected month.
    /// </summary>
    public override void OnLoaded() => LoadMonths();

    /// <summary>Ostatnie osiemnaście miesięcy, zamknięte oznaczone znacznikiem. Domyślnie wybrany jest
    /// miesiąc wybrany dotąd, a przy pierwszym otwarciu – poprzedni miesiąc.</summary>
    private async void LoadMonths()
    {
        try
        {
            // Closure months are compared as strings against the yyyy-MM keys generated below.
            var closed = await Task.Run(_api.GetBillingClosures);
            var closedKeys = closed.Select(c => c.Month).ToHashSet();

            // The first of the current month is used so AddMonths always lands on month starts.
            var today = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // A selection made earlier is kept across reloads; on first open the previous month is
            // chosen.
            var selected = _month?.Key ?? today.AddMonths(-1).ToString("yyyy-MM");
            Months.Clear();
            for (var i = 0; i < 18; i++)
            {
                var m = today.AddMonths(-i);
                var key = m.ToString("yyyy-MM");
                // A closed month gets the closed mark even if it is the current month. The
                // two-space separator is what CloseMonth splits on to recover the bare month name.
                var tag = closedKeys.Contains(key) ? $"  {T("reports.billing.closedMark")}" : i == 0 ? $"  {T("reports.billing.currentMark")}" : "";
                Months.Add(new MonthOption(key, MonthName(m) + tag, closedKeys.Contains(key)));
            }

            _month = null;                                         // bez tego ten sam miesiąc nie załadowałby się drugi raz
            // If the earlier key has dropped out of the eighteen months, the first entry, the
            // current month, is selected.
            Month = Months.FirstOrDefault(m => m.Key == selected) ?? Months[0];
        }
        catch (Exception ex)
        {
            Info.Show(Controls.InfoBarSeverity.Error, T("reports.billing.loadFailed"), ex.Message);
        }
    }

    private async void Load()
    {
        var month = _month;
        if (month is null)
            return;
        IsBusy = true;
        try
        {
            // On failure the method returns before touching Rows, so the previous data and grid
            // stay visible; finally still clears IsBusy.
            _data = await Task.Run(() => _api.GetBillingMonth(month.Key));
        }
        catch (Exception ex)
        {
            Info.Show(Controls.InfoBarSeverity.Error, T("reports.billing.loadMonthFailed"), ex.Message);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        Rows.Clear();
        // Frozen rows are keyed by client id, or by client name when the id is null. Duplicate
        // keys within a closure would make ToDictionary throw.
        var frozen = _data.Closure?.Rows.ToDictionary(r => r.ClientId ?? r.Client) ?? [];
        // The union keeps clients that appear only in the closure, so a client with no current
        // activity still shows its frozen figures.
        var keys = _data.Current.Select(r => r.ClientId ?? r.Client).Union(frozen.Keys).ToList();
        foreach (var key in keys)
        {
            var now = _data.Current.FirstOrDefault(r => (r.ClientId ?? r.Client) == key);
            frozen.TryGetValue(key, out var then);

            // Example: 5.00 billable hours now and 4.50 at closing give a delta of 0.50, shown as
            // +0.50.
            var hoursDelta = (now?.BillableHours ?? 0) - (then?.BillableHours ?? 0);
            // Changes are flagged only for closed months: either billable hours moved by at least
            // 0.01, or the session count differs. The "+0;-0;0" format shows session differences
            // as +2, -1 or 0.
            var changed = _data.Closure is not null
                          && (Math.Abs(hoursDelta) >= 0.01 || (now?.Sessions ?? 0) != (then?.Sessions ?? 0));
            var change = !changed ? ""
                : F("reports.billing.diff", ("hours", F("reports.work.hours", ("hours", (hoursDelta >= 0 ? "+" : "") + hoursDelta.ToString("0.00", Pl)))), ("sessions", ((now?.Sessions ?? 0) - (then?.Sessions ?? 0)).ToString("+0;-0;0")));

            // now ?? then is never null, because each key came from at least one side. A client
            // missing at closing shows a dash in a closed month and nothing in an open one.
            Rows.Add(new Row((now ?? then)!.ClientId, now?.Client ?? then!.Client,
                now?.Sessions ?? 0, HoursText(now?.Hours ?? 0), HoursText(now?.BillableHours ?? 0),
                Money(now?.Amount, now?.Currency),
                then is null ? _data.Closure is not null ? "—" : "" : HoursText(then.BillableHours),
                then is null ? "" : Money(then.Amount, then.Currency), change, changed));
        }

        // Sumy kwot osobno dla każdej waluty; „PLN", gdy waluty brak.
        var totals = _data.Current.Where(r => r.Amount.HasValue).GroupBy(r => r.Currency ?? "PLN")
            .Select(g => Money(g.Sum(r => r.Amount), g.Key));
        // Session and hour sums cover current rows only. Amounts are summed separately per
        // currency and joined with " + ", and rows without an amount are left out of the money
        // part.
        Totals = F("reports.billing.totals", ("sessions", N("reports.work.sessionCount", _data.Current.Sum(r => r.Sessions))), ("hours", HoursText(_data.Current.Sum(r => r.Hours))), ("billable", HoursText(_data.Current.Sum(r => r.BillableHours)))) +
                 (totals.Any() ? " · " + string.Join(" + ", totals) : "");

        var closure = _data.Closure;
        // ClosedAt is parsed as a round-trip timestamp and shown in local time with the short "g"
        // pattern. The note is appended only when it is non-empty.
        Status = closure is null
            ? T("reports.billing.statusOpen")
            : $"{F("reports.billing.statusClosed", ("date", DateTime.Parse(closure.ClosedAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime().ToString("g", Pl)), ("who", closure.ClosedBy))}{(closure.Note is { Length: > 0 } note ? $" – {note}" : "")}. "
              + (Rows.Any(r => r.Changed) ? F("reports.billing.changedAfter", ("clients", N("reports.billing.clients", Rows.Count(r => r.Changed)))) : T("reports.billing.noChangesAfter"));
        // IsClosed is computed from _data, so its change has to be raised by hand here.
        OnPropertyChanged(nameof(IsClosed));
        RelayCommand.Refresh();
    }

    private async void CloseMonth()
    {
        var month = _month;
        if (month is null)
            return;
        // The tag added in LoadMonths is cut off at the two-space separator. A null result means
        // the prompt was cancelled; an empty note still closes the month.
        var note = Dialogs.Prompt(T("reports.billing.closeMonth"),
            F("reports.billing.closePrompt", ("month", month.Name.Split("  ")[0])), false, false, null,
            T("reports.billing.closeMonth"), "");
        if (note is null)
            return;
        IsBusy = true;
        try
        {
            await Task.Run(() => _api.CloseBillingMonth(month.Key, note));
            Info.Show(Controls.InfoBarSeverity.Success, T("reports.billing.closedTitle"), T("reports.billing.closedText"));
        }
        catch (Exception ex)
        {
            Info.Show(Controls.InfoBarSeverity.Error, T("reports.billing.closeFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
        // Odświeżamy niezależnie od wyniku: po udanym zamknięciu zmienia się znacznik miesiąca
        // i dostępne polecenia, a po błędzie widać aktualny stan zamknięcia.
        LoadMonths();
    }

    private async void Reopen()
    {
        var month = _month;
        // The user must confirm before the closure is removed; a refusal leaves everything
        // unchanged.
        if (month is null || !Dialogs.Ask(T("reports.billing.reopenAsk"), T("reports.billing.caption"), true, DialogKind.Warning))
            return;
        IsBusy = true;
        try
        {
            await Task.Run(() => _api.ReopenBillingMonth(month.Key));
        }
        catch (Exception ex)
        {
            Info.Show(Controls.InfoBarSeverity.Error, T("reports.billing.reopenFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
        // Reloading the list removes the closed mark and re-enables CloseMonth for this month.
        LoadMonths();
    }

    private void Export()
    {
        if (_data is null || _month is null)
            return;

        var dialog = new SaveFileDialog { Filter = T("reports.work.xlsxFilter"), FileName = $"{T("reports.work.billingFile")}-{_month.Key}.xlsx" };
        if (!FileDialogs.Show(dialog, Dialogs))
            return;

        var workbook = new XlsxWriter();
        var sheet = workbook.AddSheet(F("reports.billing.sheet", ("month", _month.Key)))
            .Column(T("reports.work.client"), 32, XlsxWriter.Format.Text)
            .Column(T("reports.work.sessions"), 8, XlsxWriter.Format.Integer)
            .Column(T("reports.billing.hours"), 12, XlsxWriter.Format.Duration)
            .Column(T("reports.work.col.billableHours"), 18, XlsxWriter.Format.Duration)
            .Column(T("reports.work.netAmount"), 14, XlsxWriter.Format.Money)
            .Column(T("reports.work.col.currency"), 8, XlsxWriter.Format.Text)
            .Column(T("reports.billing.col.atClosingHours"), 18, XlsxWriter.Format.Duration)
            .Column(T("reports.billing.amountAtClosing"), 18, XlsxWriter.Format.Money);
        // Frozen rows are matched with the same id-or-name key as in Load.
        var frozen = _data.Closure?.Rows.ToDictionary(r => r.ClientId ?? r.Client) ?? [];
        // Only current rows are exported, so clients present only in the closure do not appear in
        // the file, unlike in the grid.
        foreach (var row in _data.Current)
        {
            frozen.TryGetValue(row.ClientId ?? row.Client, out var then);
            // Raw numbers are written so the sheet's column formats apply; the closing columns
            // stay empty when the client had no frozen row.
            sheet.Rows.Add([row.Client, row.Sessions, row.Hours, row.BillableHours, row.Amount, row.Currency,
                then?.BillableHours, then?.Amount]);
        }

        try
        {
            workbook.Save(dialog.FileName);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Info.Show(Controls.InfoBarSeverity.Error, T("reports.billing.saveFailed"), ex.Message);
        }
    }

    /// <summary>Miesiąc na liście wyboru. Zamknięty ma w nazwie znacznik zamknięcia.</summary>
    public sealed record MonthOption(string Key, string Name, bool Closed);

    /// <summary>
    /// Wiersz siatki rozliczenia. <c>Changed</c>: dane klienta różnią się od zafiksowanych przy zamknięciu
    /// miesiąca; <c>Change</c> opisuje tę różnicę.
    /// </summary>
    public sealed record Row(string? ClientId, string Client, int Sessions, string Hours, string Billable, string Amount,
        string ClosedBillable, string ClosedAmount, string Change, bool Changed);
}
