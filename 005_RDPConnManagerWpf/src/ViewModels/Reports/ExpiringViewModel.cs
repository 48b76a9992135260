/*
 * Builds a report of expiring items, limited to clients the current user may access, within a
 * horizon picked from a fixed list of day counts. Loading starts in OnLoaded, and after that each
 * change of DaysIndex reloads the data. LoadData turns each store item into a Row with a severity
 * level and counts overdue, soon and later items. The commands open a client card, open mail
 * settings and send reminders, through the API when one is connected and locally otherwise, and
 * results and errors are reported on the info bar.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// Expirace: expirující položky napříč klienty, volba <b>Dny</b> určuje horizont.
/// Dvojklik otevře kartu klienta; hromadná akce <em>Odeslat upomínky</em> rozešle připomínky emailem.
/// </summary>
public sealed class ExpiringViewModel : WindowViewModel
{
    /// <summary>
    /// Keeps the source item next to its display strings; Level is 2 for overdue, 1 for due within
    /// 14 days and 0 for later.
    /// </summary>
    public sealed record Row(ExpiringItem Item, string ValidUntil, string DaysLeft,
        string Client, string Category, string Title, int Level);

    private static readonly int[] DayChoices = { 30, 60, 90, 365 };

    private readonly IMainHost _host;
    private int _daysIndex;
    private IReadOnlyList<Row> _rows = System.Array.Empty<Row>();
    private int _overdue, _soon, _later;
    private string _statusText = "";
    /// <summary>
    /// Stops DaysIndex changes made before OnLoaded, such as binding setup, from querying the
    /// store.
    /// </summary>
    private bool _loaded;

    public ExpiringViewModel(IMainHost host)
    {
        _host = host;
        // Items are only listed when the tree holds a node for their client, so this lookup is
        // expected to find one.
        OpenCardCommand = new RelayCommand<Row>(row => _host.OpenClientCard(_host.Tree.Get(row.Item.ClientId)));
        MailSettingsCommand = new RelayCommand(() =>
        {
            // With an API connection, reminder settings open through the feature registry; without
            // one, a local mail settings dialog edits the database directly.
            if (_host.Api != null)
                Features.Open("help.settings", new FeatureContext(_host, null, "reminders", null));
            else
                Dialogs.ShowDialog(new MailSettingsWindow(_host.Db));
        });
        SendCommand = new AsyncRelayCommand(SendAsync);
    }

    public InfoBarState Info { get; } = new();

    /// <summary>Volby <em>Horizontu</em> (počet dní) pro ComboBox; index ukazuje do <see cref="DayChoices"/>.</summary>
    public IReadOnlyList<string> DayOptions { get; } = DayChoices.Select(d => L.N("reports.expiring.days", d)).ToList();

    public int DaysIndex
    {
        get => _daysIndex;
        set
        {
            // Reloads only when the index actually changed and the view has already loaded.
            if (Set(ref _daysIndex, value) && _loaded) LoadData();
        }
    }

    public bool IsAdmin => _host.Access.IsAdmin;

    public IReadOnlyList<Row> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public int OverdueCount
    {
        get => _overdue;
        private set => Set(ref _overdue, value);
    }

    public int SoonCount
    {
        get => _soon;
        private set => Set(ref _soon, value);
    }

    public int LaterCount
    {
        get => _later;
        private set => Set(ref _later, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public ICommand OpenCardCommand { get; }
    public ICommand MailSettingsCommand { get; }
    public AsyncRelayCommand SendCommand { get; }

    public override void OnLoaded()
    {
        _loaded = true;
        LoadData();
    }

    private void LoadData()
    {
        // Clamping keeps bad indexes in range: -1, an empty ComboBox selection, becomes 30 days
        // and 9 becomes 365.
        var days = DayChoices[System.Math.Clamp(_daysIndex, 0, DayChoices.Length - 1)];
        List<ExpiringItem> items;
        try
        {
            // The cutoff is today plus the horizon, and items whose client is missing from the
            // tree or denied by access checks are dropped.
            items = _host.Db.Store.GetExpiringItems(System.DateTime.Today.AddDays(days))
                .Where(i => _host.Tree.Get(i.ClientId) is { } node && _host.Access.HasAccess(node)).ToList();
        }
        catch (System.Exception ex)
        {
            Info.Show(InfoBarSeverity.Error, L.T("reports.expiring.loadFailed"), ex.Message);
            // On failure the previous rows and counts stay on screen.
            return;
        }
        // DaysLeft -3 gives level 2, 14 gives level 1 and 15 gives level 0.
        Rows = items.Select(i => new Row(i, i.ValidUntil, DaysText(i.DaysLeft),
            i.ClientName, i.CategoryName, i.Title, i.DaysLeft < 0 ? 2 : i.DaysLeft <= 14 ? 1 : 0)).ToList();
        // These three counts use the same thresholds as Level, so together they equal the item
        // count.
        OverdueCount = items.Count(i => i.DaysLeft < 0);
        SoonCount = items.Count(i => i.DaysLeft >= 0 && i.DaysLeft <= 14);
        LaterCount = items.Count(i => i.DaysLeft > 14);
        StatusText = items.Count == 0 ? "" : L.F("reports.expiring.status", ("items", L.N("reports.expiring.items", items.Count)));
    }

    /// <summary>Slovní popis zbývajících dnů (<c>days</c> 0 = dnes, záporné = prošlé).</summary>
    public static string DaysText(int days) => days switch
    {
        < 0 => L.F("reports.expiring.overdueDays", ("days", -days)),
        0 => L.T("reports.expiring.today"),
        1 => L.T("reports.expiring.tomorrow"),
        _ => L.N("reports.expiring.inDays", days),
    };

    /// <summary>Odešle upomínky emailem (se serverem přes API, jinak lokálně z tohoto stroje)
    /// a oznámí výsledek.</summary>
    private async Task SendAsync()
    {
        Info.Show(InfoBarSeverity.Informational, L.T("reports.expiring.sending"));
        var db = _host.Db;
        try
        {
            var api = _host.Api;
            // The work runs on the thread pool so the UI stays responsive, and force: true makes
            // the local mailer send now.
            var result = await Task.Run(() => api != null
                ? api.SendRemindersNow()
                : ReminderMailer.Send(db, force: true));
            // A null result means nothing was sent, which shows a warning instead of success.
            if (result != null)
                Info.Show(InfoBarSeverity.Success, L.T("reports.expiring.sent"), result);
            else
                Info.Show(InfoBarSeverity.Warning, L.T("reports.expiring.nothingSent"), L.T("reports.expiring.nothingSentText"));
        }
        catch (System.Exception ex)
        {
            // GetBaseException shows the innermost error message instead of a wrapper's.
            Info.Show(InfoBarSeverity.Error, L.T("reports.expiring.sendFailed"), ex.GetBaseException().Message);
        }
    }
}
