using System.Windows;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// A pure list of resources. Two variants share it: the favourites and the recently used.
/// </summary>
public sealed class EntriesTile : DashTile
{
    EntriesTileViewModel _vm = null!;

    public EntriesTile(DashboardView board, EntriesTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var entries = _vm.Entries;
        // Entries is never checked for null here, so the view model must hand over an empty list
        // rather than null.
        if (entries.Count == 0)
        {
            return Message(L.T(_vm.Favorites ? "reports.dashboard.favoritesEmpty" : "reports.dashboard.recentEmpty"),
                null, _vm.Favorites ? "\uE734" : "\uE81C");
        }
        // Rows with no glyph of their own fall back to a default icon, and the detail text doubles
        // as the tooltip.
        return Rows(entries, (StartEntry e) => (e.Name, e.Detail, (string?)null, (global::System.Windows.Media.Color?)null),
                        (StartEntry e) => Chip(string.IsNullOrEmpty(e.Glyph) ? "\uE7F4" : e.Glyph, e.IconBrush),
                        (StartEntry e) => e.Open,
                        (StartEntry e) => e.Detail, true);
    }
}

/// <summary>
/// The terminology highlights, each term in its colour, or, with none, a quiet note that there
/// is nothing to flag.
/// </summary>
public sealed class TermsTile : DashTile
{
    TermsTileViewModel _vm = null!;

    public TermsTile(DashboardView board, TermsTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var rows = _vm.Rows;
        if (rows is null)
        {
            return Loading();
        }
        if (rows.Count == 0)
        {
            return Message(L.T("reports.dashboard.noTerms"), DashColors.Ok, "\uE73E");
        }
        return Rows(rows, (TermsTileViewModel.TermRow i) => (i.Title, i.Detail, (string?)i.Right, (global::System.Windows.Media.Color?)i.Color),
                          (TermsTileViewModel.TermRow i) => Chip("\uE787", DashColors.Brush(i.Color)),
                          (TermsTileViewModel.TermRow i) => () => _vm.Open(i),
                          null, true);
    }
}
