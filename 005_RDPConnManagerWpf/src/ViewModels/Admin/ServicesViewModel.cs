/*
 * Backs the admin status page: it fetches the server's service checks on a thread-pool thread,
 * turns them into rows grouped by category with per-group attention counts, and sets the summary
 * totals. A DispatcherTimer reloads every 15 seconds while the page is active. PageActivated
 * reloads and arms the timer according to AutoRefresh, and PageClosed and OnClosed stop it.
 * Clicking a row toggles a security checklist item, opens the client-errors dialog or navigates to
 * the row's target.
 */
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Страница «Состояние» в админке. PageActivated/PageClosed
/// управляют авто-обновлением (15 с).
/// </summary>
public sealed class ServicesViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    private readonly Action<string> _navigate;
    /// <summary>
    /// A new DispatcherTimer starts disabled; only PageActivated or the AutoRefresh setter enables
    /// it. It ticks on the UI thread, so Reload always starts on the dispatcher.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// _loading makes a Reload that arrives while one is pending return at once instead of queuing.
    /// _autoRefresh starts true, so the first activation arms the timer.
    /// </summary>
    private bool _loading, _autoRefresh = true;

    public InfoBarState Info { get; } = new();

    public ServicesViewModel(ApiConnectionStore api, Action<string> navigate)
    {
        _api = api;
        _navigate = navigate;
        _timer.Tick += (_, _) => Reload();
        RefreshCommand = new RelayCommand(Reload);
        OpenCommand = new RelayCommand<ServiceRow>(r =>
        {
            if (r is null)
                return;
            // Section is checked before Target, so security-task and client-errors rows never
            // navigate. A row whose target is "services" (this page) does nothing.
            if (r.Section == "security-task")
                ToggleSecurityTask(r);
            else if (r.Section == "client-errors")
                Dialogs.ShowDialog(new ClientErrorsWindow(_api));
            else if (r.Target != "services")
                _navigate(r.Target);
        });
    }

    public bool AutoRefresh
    {
        get => _autoRefresh;
        // Set returns true only on an actual change, so the timer is toggled only then.
        set { if (Set(ref _autoRefresh, value)) _timer.IsEnabled = value; }
    }

    public bool IsBusy { get; private set => Set(ref field, value); }
    public string StatusText { get; private set => Set(ref field, value); } = "";
    public bool ShowSkeleton { get; private set => Set(ref field, value); } = true;

    public System.ComponentModel.ICollectionView? Rows { get; private set => Set(ref field, value); }

    public string OkText { get; private set => Set(ref field, value); } = "—";
    public string WarnText { get; private set => Set(ref field, value); } = "—";
    public string ErrorText { get; private set => Set(ref field, value); } = "—";
    /// <summary>
    /// These start as "—" and true until the first Fill replaces them with real counts.
    /// </summary>
    public bool HasWarnings { get; private set => Set(ref field, value); } = true;
    public bool HasErrors { get; private set => Set(ref field, value); } = true;

    public ICommand RefreshCommand { get; }
    public ICommand OpenCommand { get; }

    public void PageActivated()
    {
        // Reloading before enabling the timer gives an immediate refresh instead of waiting 15
        // seconds for the first tick.
        Reload();
        _timer.IsEnabled = AutoRefresh;
    }

    public void PageClosed() => _timer.Stop();

    public override void OnClosed() => _timer.Stop();

    private async void Reload()
    {
        if (_loading) return;
        _loading = true;
        IsBusy = true;
        StatusText = L.T("admin.services.checking");
        try
        {
            // The await resumes on the UI context, so the property changes below happen on the
            // dispatcher thread.
            var status = await Task.Run(_api.GetServerStatus);
            Info.IsOpen = false;
            Fill(status.Services);
        }
        catch (Exception e)
        {
            // On failure the skeleton is hidden and the error bar is shown, and Rows keeps
            // whatever the last successful load produced.
            ShowSkeleton = false;
            StatusText = "";
            Info.Show(InfoBarSeverity.Error, L.T("admin.services.checkFailed"), e.Message);
        }
        finally
        {
            // This is reset in finally so that a failed load does not block later ticks.
            _loading = false;
            IsBusy = false;
        }
    }

    /// <summary>Пометить/снять пункт чек-листа безопасности.</summary>
    private async void ToggleSecurityTask(ServiceRow row)
    {
        string prompt = row.Done
            ? L.F("admin.services.task.undo", ("name", row.Name))
            : L.F("admin.services.task.done", ("name", row.Name), ("detail", row.Detail));
        if (!Dialogs.Ask(prompt, L.T("admin.services.task.title")))
            return;
        try
        {
            // The new state is the inverse of Done, and Done mirrors Health == Ok.
            await Task.Run(() => _api.SetSecurityTask(row.Name, !row.Done));
        }
        catch (Exception e)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.services.task.saveFailed"), e.Message);
            // Returning here skips Reload, which would close the error bar on success.
            return;
        }
        // Re-reads the checks so the row shows the state saved on the server. If a reload is
        // already running, this call is skipped.
        Reload();
    }

    /// <summary>
    /// Заполняет блоки и итог. Строки группируются по категории
    /// («Группа · N требует внимания»).
    /// </summary>
    public void Fill(List<RDPConnManager.Models.ServiceCheck> services)
    {
        ShowSkeleton = false;
        Info.IsOpen = false;
        var rows = new List<ServiceRow>();
        foreach (var category in services.Select(s => s.Category).Distinct())
        {
            var items = services.Where(s => s.Category == category).ToList();
            // Example: a category with one Error, one Warning and one Ok check gets attention 2
            // and a groupAttention header. A category with only Ok checks uses its bare name.
            int attention = items.Count(s =>
                s.Health is RDPConnManager.Models.ServiceHealth.Error or RDPConnManager.Models.ServiceHealth.Warning);
            string header = attention > 0
                ? L.F("admin.services.groupAttention", ("category", category), ("count", attention))
                : category;
            rows.AddRange(items.Select(check => new ServiceRow
            {
                Group = header,
                Category = check.Category,
                Done = check.Health == RDPConnManager.Models.ServiceHealth.Ok,
                State = AdminUi.HealthText(check.Health),
                Name = check.Name,
                Detail = check.Detail,
                ToolTip = check.Detail,
                StateTone = AdminUi.HealthTone(check.Health),
                Tone = AdminUi.HealthTone(check.Health),
                Target = DashboardViewModel.TargetOf(check),
                Section = RDPConnManager.Models.ServiceSections.Of(check),
            }));
        }

        // A new grouped view is built on every load and replaces the old one. It groups on the
        // header text, so there is one group per category.
        var view = new System.Windows.Data.ListCollectionView(rows);
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription(nameof(ServiceRow.Group)));
        Rows = view;

        // The three totals count only Error, Warning and Ok, so checks with any other health
        // appear in none of them.
        int errors = services.Count(s => s.Health == RDPConnManager.Models.ServiceHealth.Error);
        int warns = services.Count(s => s.Health == RDPConnManager.Models.ServiceHealth.Warning);
        int ok = services.Count(s => s.Health == RDPConnManager.Models.ServiceHealth.Ok);
        OkText = L.F("admin.services.summary.ok", ("count", ok));
        WarnText = L.F("admin.services.summary.warnings", ("count", warns));
        ErrorText = L.F("admin.services.summary.errors", ("count", errors));
        HasWarnings = warns > 0;
        HasErrors = errors > 0;
        StatusText = L.N("admin.services.status", services.Count, ("time", DateTime.Now));
    }

    /// <summary>
    /// An immutable display row built once per Fill. Group holds the computed header, not the raw
    /// category, and Tone and StateTone both come from the same health.
    /// </summary>
    public sealed class ServiceRow : ToneRow
    {
        public string Group { get; init; } = "";
        public string Category { get; init; } = "";
        public string State { get; init; } = "";
        public string Name { get; init; } = "";
        public string Detail { get; init; } = "";
        /// <summary>
        /// The key passed to the navigate callback. The value "services" means this page and is
        /// ignored on click.
        /// </summary>
        public string Target { get; init; } = "";

        /// <summary>Пункт выполнен (состояние «в порядке»).</summary>
        public bool Done { get; init; }

        /// <summary>Тон состояния пункта.</summary>
        public RDPConnManager.Wpf.Views.Admin.Tone StateTone { get; init; }

        /// <summary>Вид пункта — для перехода по строке.</summary>
        public string Section { get; init; }
    }
}
