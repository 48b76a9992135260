using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// The quick tile is a launcher, not a tile with content of its own: a grid of the chosen action
/// buttons, as many columns as the tile width allows (at most four) and at most three rows.
/// </summary>
public sealed class QuickTile : DashTile
{
    QuickTileViewModel _vm = null!;

    public QuickTile(DashboardView board, QuickTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var caps = _vm.Chosen();
        if (caps.Count == 0)
        {
            return Message(L.T("reports.dashboard.chooseActions"), null, "\uE713");
        }
        const double cell = 170, pad = 32;
        // Clipped so a button can never fall off the tile; the row cap keeps anything from scrolling.
        var columns = Math.Max(1, Math.Min(4, (int)((TileWidth - pad) / cell)));
        var panel = new UniformGrid { Columns = columns, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(-4, 0, -4, 0) };
        const int rows = 3;
        // Actions beyond columns times three rows are dropped rather than wrapped.
        foreach (var action in caps.Take(columns * rows))
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal };
            // In dark mode the action colour is lightened so it reads on the dark button.
            var chip = Chip(action.Glyph,
                DashColors.Brush(ThemeService.IsDark ? DashColors.Lighten(action.Color, 0.25) : action.Color), 26);
            chip.Margin = new Thickness(0, 0, 10, 0);
            item.Children.Add(chip);
            item.Children.Add(new TextBlock { Text = action.Text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            var button = new Button { Content = item, Height = 38, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 0, 8, 0), ToolTip = action.Text };
            button.SetResourceReference(StyleProperty, "Rcm.Button.Secondary");
            // The delegate is copied into a local so the handler calls this action's Run as it was
            // when the tile was built.
            var run = action.Run;
            button.Click += (_, _) => run();
            panel.Children.Add(button);
        }
        return panel;
    }
}
