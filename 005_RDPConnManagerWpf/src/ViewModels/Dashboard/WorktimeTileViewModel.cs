using System;
using System.Linq;
using System.Threading.Tasks;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>
/// Working time of the signed-in user this week (Monday to Sunday), summed per day from the
/// connection sessions.
/// </summary>
public sealed class WorktimeTileViewModel : DashTileViewModel
{
    private double[]? _days;

    public WorktimeTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(5);
    public override bool HasData => _days is not null;
    public override Action? HeaderClick => OpenReport;

    /// <summary>Minutes per weekday, Monday at 0; <c>null</c> while loading.</summary>
    public double[]? Days => _days;

    /// <summary>Today's index in <see cref="Days"/>.</summary>
    public int Today => DayIndex(DateTime.Today);

    /// <summary>The week's total.</summary>
    public double WeekMinutes => _days?.Sum() ?? 0;

    public void OpenReport() => Host.ShowWorkReport();

    /// <summary>Monday 0 … Sunday 6.</summary>
    public static int DayIndex(DateTime day) => ((int)day.DayOfWeek + 6) % 7;

    /// <summary>Sums each session's minutes onto the day it started, for sessions of
    /// <paramref name="login"/> that started in the week beginning <paramref name="monday"/>.</summary>
    public static double[] Week(IEnumerable<SessionInfo> sessions, string login, DateTime monday)
    {
        var days = new double[7];
        foreach (var s in sessions)
        {
            if (!string.Equals(s.UserLogin, login, StringComparison.OrdinalIgnoreCase)) continue;
            var start = s.StartedLocal;
            if (start < monday || start >= monday.AddDays(7)) continue;
            days[DayIndex(start)] += Math.Max(0, s.Duration.TotalMinutes);
        }
        return days;
    }

    protected override Task LoadRemoteAsync()
    {
        var store = Host.Store;
        var login = Host.UserLogin;
        var monday = DateTime.Today.AddDays(-DayIndex(DateTime.Today));
        return LoadAsync(() => Week(store.GetSessionsSince(monday.ToUniversalTime()), login, monday), days => _days = days);
    }
}
