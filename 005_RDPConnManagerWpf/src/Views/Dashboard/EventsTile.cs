using System.Windows;
using RDPConnManager.Wpf.ViewModels.Calendar;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>What's coming up — the calendar's events, one row each, clicking through to that
/// entry. When switched off, it says so rather than looking broken.</summary>
public sealed class EventsTile : DashTile
{
    EventsTileViewModel _vm = null!;

    public EventsTile(DashboardView board, EventsTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        // The off state is checked before the rows, so a disabled calendar shows its note even
        // when rows are missing.
        if (!_vm.IsOn)
        {
            return Message(L.T("calendar.tile.off"), null, "\uE787");
        }
        var rows = _vm.Rows;
        if (rows is null)
        {
            return Loading();
        }
        if (rows.Count == 0)
        {
            return Message(L.T("calendar.tile.empty"), DashColors.Ok, "\uE73E");
        }
        // The row's own colour leads, so the list is colour-coded rather than uniformly grey.
        return Rows(rows, (EventsTileViewModel.EventRow r) => (r.Title, r.Detail, (string?)r.Right, r.RightColor),
                          (EventsTileViewModel.EventRow r) => Chip(r.Glyph, CalendarText.Brush(r.Color)),
                          (EventsTileViewModel.EventRow r) => () => _vm.Open(r),
                          null, true);
    }
}
