/*
 * Dashboard tile that lists client budgets loaded from the server. LoadRemoteAsync stores the
 * fetched list, and Badge, BadgeColor and Rows are all derived from it on each read. Each budget
 * is ranked by its Percent: 100 or more means exceeded, at least its own AlertPercent means
 * warning, and anything lower is normal.
 */
using System.Windows.Media;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Dashboard;
using WpfColor = System.Windows.Media.Color;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>Dlazdice: budgety klientu nactene ze serveru.</summary>
public sealed class BudgetsTileViewModel : DashTileViewModel
{
    public sealed record BudgetRow(ClientBudget Budget, string Title, string Detail, string Right, WpfColor Color, double Fill);

    private List<ClientBudget>? _budgets;

    public BudgetsTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(10);
    public override bool HasData => _budgets is not null;

    public override string? Badge
    {
        get
        {
            // Counts budgets at or above their alert threshold. A null list or a count of zero
            // hides the badge.
            var over = _budgets?.Count(b => b.Percent >= b.AlertPercent);
            return over is > 0 ? over.Value.ToString() : null;
        }
    }

    /// <summary>
    /// Red when any budget is exceeded, otherwise Warn. With no data the colour is also Warn, but
    /// Badge is null then.
    /// </summary>
    public override WpfColor? BadgeColor =>
        _budgets?.Any(b => b.Percent >= 100) == true ? DashColors.Err : DashColors.Warn;

    public override Action? HeaderClick => () => Host.OpenReport("builtin.work.budgets");

    /// <summary>
    /// The fill is Percent/100 clamped to 0..1, so 130% draws a full bar. For example, Percent 85
    /// with AlertPercent 80 gives "⚠ 85%" in warning colour, and hours of 7.0 and 7.5 print as "7"
    /// and "7.5".
    /// </summary>
    public IReadOnlyList<BudgetRow>? Rows => _budgets?.Select(b => new BudgetRow(b,
        b.Client,
        L.F("reports.dashboard.budgetUsage", ("used", b.UsedHours.ToString("0.#")), ("budget", b.BudgetHours.ToString("0.#")))
            + (b.Percent >= 100 ? " – " + L.T("reports.dashboard.budgetExceeded")
                : b.Percent >= b.AlertPercent ? " – " + L.T("reports.dashboard.budgetThreshold") : ""),
        (b.Percent >= 100 ? "⛔ " : b.Percent >= b.AlertPercent ? "⚠ " : "") + b.Percent + "%",
        b.Percent >= 100 ? DashColors.Err : b.Percent >= b.AlertPercent ? DashColors.Warn : DashColors.Off,
        Math.Clamp(b.Percent / 100d, 0, 1))).ToList();

    protected override Task LoadRemoteAsync()
    {
        if (Host.Api is not { } api) return Task.CompletedTask;
        return LoadAsync(api.GetClientBudgets, list => _budgets = list);
    }

    /// <summary>
    /// The row carries the whole budget so that its ClientId can open the client card.
    /// </summary>
    public void Open(BudgetRow row) => Host.OpenClientCard(row.Budget.ClientId);
}
