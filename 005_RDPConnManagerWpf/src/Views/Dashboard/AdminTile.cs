/*
 * Renders the infrastructure tile in one of three states: a loading placeholder until a status
 * exists, or a strip of count chips over a divider followed by either one all-OK line or one row
 * per problem. Both the all-OK line and every problem row call the view model's OpenManager.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// The watched infrastructure at a glance: a coloured count line, each count with its meaning,
/// over a list of what is not OK.
/// </summary>
public sealed class AdminTile : DashTile
{
    /// <summary>
    /// Assigned in the constructor from the same view model that is passed to the base tile.
    /// </summary>
    AdminTileViewModel _vm = null!;

    public AdminTile(DashboardView board, AdminTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var status = _vm.Status;
        if (status is null)
        {
            return Loading();
        }

        var chips = _vm.Chips;
        // A narrow tile keeps two columns and shows only the first two chips. A wide tile gives
        // every chip a column, so five chips make five columns.
        var shown = Wide ? chips.Count : 2;
        var top = new DockPanel();
        var strip = new UniformGrid { Rows = 1, Columns = shown, Height = 50 };
        foreach (var chip in chips.Take(shown))
        {
            var stack = new StackPanel();
            stack.Children.Add(Big(chip.Value, 18.7, chip.Color));
            stack.Children.Add(Text(chip.Label, 10.7, "TextFillColorSecondaryBrush"));
            strip.Children.Add(stack);
        }
        DockPanel.SetDock(strip, Dock.Top);
        top.Children.Add(strip);
        // A one-pixel rule that separates the counts from the list below. It is filled by resource
        // reference, so it follows the theme.
        var divider = new System.Windows.Shapes.Rectangle { Height = 1, Margin = new Thickness(0, 2, 0, 4) };
        divider.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "CardStrokeColorDefaultBrush");
        DockPanel.SetDock(divider, Dock.Top);
        top.Children.Add(divider);

        var problems = _vm.Problems;
        if (problems.Count == 0)
        {
            // Nothing is wrong: say so, and let a click open the manager.
            var all = new StackPanel { Orientation = Orientation.Horizontal };
            all.Children.Add(Led(DashColors.Ok));
            // The count passed to the localised text is the number of all checked services, not
            // the number of problems, which is zero here.
            var allOk = Text(L.N("reports.dashboard.allServicesOk", status.Services.Count), 12.7, "TextFillColorPrimaryBrush");
            allOk.Margin = new Thickness(8, 0, 0, 0);
            allOk.VerticalAlignment = VerticalAlignment.Center;
            all.Children.Add(allOk);
            top.Children.Add(Clickable(all, _vm.OpenManager, L.T("reports.dashboard.action.manager")));
            return top;
        }

        // Each problem row is titled with its category and then its name, and shows its detail.
        // Error health gets the error LED, and any other health gets the warning LED.
        top.Children.Add(Rows(problems, (ServiceCheck p) => (p.Category + ": " + p.Name, p.Detail, (string?)null, (global::System.Windows.Media.Color?)null),
                                        (ServiceCheck p) => Led(p.Health == ServiceHealth.Error ? DashColors.Err : DashColors.Warn),
                                        (ServiceCheck _) => _vm.OpenManager, (ServiceCheck p) => p.Detail,
                                        true));
        return top;
    }
}
