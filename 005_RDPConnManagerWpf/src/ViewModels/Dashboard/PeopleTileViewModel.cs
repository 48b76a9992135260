using System;
using System.Collections.Generic;
using System.Linq;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>Who else is connected right now, one row per person, from the shared store's sessions.</summary>
public sealed class PeopleTileViewModel : DashTileViewModel
{
    public PeopleTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(1);
    public override Action? HeaderClick => Host.ShowMonitor;
    public override string? Badge => People.Count > 0 ? People.Count.ToString() : null;

    /// <summary>Each person's longest-running session, longest first.</summary>
    public IReadOnlyList<SessionInfo> People => ByPerson(Host.OthersSessions);

    public static List<SessionInfo> ByPerson(IEnumerable<SessionInfo> sessions) =>
        sessions.GroupBy(s => s.UserLogin, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(s => s.Duration).First())
                .OrderByDescending(s => s.Duration).ToList();

    public void Open(SessionInfo session) => Host.ShowMonitor();
}
