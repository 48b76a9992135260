/*
 * Builds the working-time tile from a list of minutes per day and an index for today. It shows a
 * stats column with today's total and the week's total, and on wide tiles a seven-bar week chart
 * beside it. The whole grid is one click target that opens the work report.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// Working time: today's total with a bar chart of the current week (Mon-Sun); today's bar and
/// label are accent-coloured. Opens the Work report.
/// </summary>
public sealed class WorktimeTile : DashTile
{
    WorktimeTileViewModel _vm = null!;

    public WorktimeTile(DashboardView board, WorktimeTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var days = _vm.Days;
        if (days is null)
        {
            return Loading(2);
        }
        // Today is an index into days. It picks the big figure and marks today's bar and label.
        var today = _vm.Today;

        var grid = new Grid { Height = 148 };
        // Wide tiles split the width 42 to 58 between stats and chart. Narrow tiles give the stats
        // column the whole width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Wide ? 42 : 100, GridUnitType.Star) });
        if (Wide)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58, GridUnitType.Star) });
        }

        var stats = new StackPanel();
        stats.Children.Add(Text(L.T("reports.dashboard.todayLower"), 11.3, "TextFillColorSecondaryBrush"));
        stats.Children.Add(Big(DashText.Minutes(days[today]), Wide ? 29.3 : 26.7));
        var weekCaption = Text(L.T("reports.dashboard.thisWeek"), 11.3, "TextFillColorSecondaryBrush");
        weekCaption.Margin = new Thickness(0, 8, 0, 0);
        stats.Children.Add(weekCaption);
        stats.Children.Add(Text(DashText.Minutes(_vm.WeekMinutes), 14.7, "AccentTextFillColorPrimaryBrush", bold: true));
        grid.Children.Add(stats);

        if (Wide)
        {
            var bars = new UniformGrid { Rows = 1, Columns = 7, Margin = new Thickness(8, 4, 0, 4) };
            // Bars scale against the busiest day but never against less than 60. If the busiest
            // day is 480, its bar reaches the full 124; if every day is under 60, no bar reaches
            // the top.
            var max = Math.Max(60, days.Max());
            // The localised short weekday names are split on commas. The loop reads names and days
            // at indexes 0 to 6, so both need seven entries in the same order.
            var names = L.T("reports.dashboard.weekdaysShort").Split(',');
            for (var day = 0; day < 7; day++)
            {
                var column = new DockPanel();
                var label = Text(names[day], 10, day == today ? "TextFillColorPrimaryBrush" : "TextFillColorSecondaryBrush", bold: day == today);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                DockPanel.SetDock(label, Dock.Bottom);
                column.Children.Add(label);

                // Height is capped at 124 and floored at 3, so a day with no recorded time still
                // shows a stub.
                var height = Math.Max(3, 124 * Math.Min(1, days[day] / max));
                var bar = new Border
                {
                    Height = height,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(5, 0, 5, 2),
                    CornerRadius = new CornerRadius(4, 4, 0, 0),
                    ToolTip = names[day] + ": " + DashText.Minutes(days[day])
                };
                if (day == today)
                {
                    bar.SetResourceReference(Border.BackgroundProperty, "AccentFillColorDefaultBrush");
                }
                else
                {
                    // Each day's bar shares the strong neutral fill, faded toward the future, so
                    // they form a graph rather than a colour code per weekday.
                    bar.SetResourceReference(Border.BackgroundProperty, "TextFillColorSecondaryBrush");
                    bar.Opacity = day > today ? 0.25 : 0.6;
                }
                column.Children.Add(bar);
                bars.Children.Add(column);
            }
            Grid.SetColumn(bars, 1);
            grid.Children.Add(bars);
        }

        return Clickable(grid, _vm.OpenReport, L.T("reports.dashboard.action.work"));
    }
}
