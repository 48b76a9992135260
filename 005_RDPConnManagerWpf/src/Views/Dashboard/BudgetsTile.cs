/*
 * Shows budgets as clickable rows, each with a small fill gauge. It shows a loading state while
 * the rows are null and a placeholder message when the list is empty.
 */
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// Budgets, each with a small vertical fill bar.
/// </summary>
public sealed class BudgetsTile : DashTile
{
    /// <summary>
    /// Assigned in the constructor from the view model that is shared with the base tile.
    /// </summary>
    BudgetsTileViewModel _vm = null!;

    public BudgetsTile(DashboardView board, BudgetsTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var rows = _vm.Rows;
        if (rows is null)
        {
            return Loading();
        }
        if (rows.Count == 0)
        {
            return Message(L.T("reports.dashboard.noBudgets"), null, "\uE9D2");
        }

        return Rows(rows, (BudgetsTileViewModel.BudgetRow r) => (r.Title, r.Detail, (string?)r.Right, (global::System.Windows.Media.Color?)r.Color),
                          (BudgetsTileViewModel.BudgetRow r) =>
                          {
                              // The gauge is an 8-wide, 30-high track. The fill bar is laid over
                              // it and anchored to the bottom, so it grows upward.
                              var gauge = new Grid { Width = 8, Height = 30 };
                              var track = new Border { CornerRadius = new CornerRadius(4) };
                              track.SetResourceReference(Border.BackgroundProperty, "Rcm.Neutral.Subtle");
                              // The fill added after the track draws on top of it. Its height is
                              // 30 times Fill with a floor of 3: a Fill of 0.5 gives 15, and a
                              // Fill of 0 still shows a 3-high sliver.
                              gauge.Children.Add(track);
                              // A budget without a state of its own fills in the OK colour.
                              gauge.Children.Add(new Border
                              {
                                  CornerRadius = new CornerRadius(4),
                                  Height = Math.Max(3, 30 * r.Fill),
                                  VerticalAlignment = VerticalAlignment.Bottom,
                                  Background = DashColors.Brush(r.Color == DashColors.Off ? DashColors.Ok : r.Color)
                              });
                              return gauge;
                          },
                          (BudgetsTileViewModel.BudgetRow r) => () => _vm.Open(r),
                          null, true);
    }
}
