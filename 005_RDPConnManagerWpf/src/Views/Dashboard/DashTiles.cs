using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>The tile view for a tile view model, by the view model's kind.</summary>
public static class DashTiles
{
    public static DashTile Create(DashboardView board, DashTileViewModel tile) => tile switch
    {
        WeatherTileViewModel w  => new WeatherTile(board, w),
        ClockTileViewModel c    => new ClockTile(board, c),
        TunnelsTileViewModel t  => new TunnelsTile(board, t),
        MessagesTileViewModel m => new MessagesTile(board, m),
        PeopleTileViewModel p   => new PeopleTile(board, p),
        WorktimeTileViewModel w => new WorktimeTile(board, w),
        EntriesTileViewModel e  => new EntriesTile(board, e),
        TermsTileViewModel t    => new TermsTile(board, t),
        QuickTileViewModel q    => new QuickTile(board, q),
        NoteTileViewModel n     => new NoteTile(board, n),
        AdminTileViewModel a    => new AdminTile(board, a),
        BudgetsTileViewModel b  => new BudgetsTile(board, b),
        ReportTileViewModel r   => new ReportTile(board, r),
        EventsTileViewModel e   => new EventsTile(board, e),
        StatsTileViewModel s    => new StatsTile(board, s),
        _ => throw new ArgumentOutOfRangeException(nameof(tile), tile.GetType().Name),
    };
}

/// <summary>The start page's numbers, two or four to a row.</summary>
public sealed class StatsTile : DashTile
{
    readonly StatsTileViewModel _vm;

    public StatsTile(DashboardView board, StatsTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var grid = new UniformGrid { Columns = Wide ? 4 : 2 };
        foreach (var s in _vm.Stats.Take(Wide ? 8 : 4))
        {
            var cell = new StackPanel { Margin = new Thickness(0, 4, 8, 4) };
            cell.Children.Add(Text(s.Title, 11.3, "TextFillColorSecondaryBrush"));
            cell.Children.Add(Big(s.Value, 22, (s.Accent as SolidColorBrush)?.Color));
            cell.Children.Add(Text(s.Detail, 11.3, "TextFillColorSecondaryBrush"));
            grid.Children.Add(Clickable(cell, s.Click, s.Title));
        }
        return grid;
    }
}

/// <summary>The current weather at the chosen place, with the next days when the tile is wide.</summary>
public sealed class WeatherTile : DashTile
{
    readonly WeatherTileViewModel _vm;

    public WeatherTile(DashboardView board, WeatherTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        if (!_vm.HasPlace)
            return Clickable(Message(L.T("reports.dashboard.choosePlaceFirst"), null, "\uE707"), _vm.ChoosePlace, L.T("reports.dashboard.tool.settings"));
        if (_vm.Report is not { } r) return Loading(2);

        var row = new DockPanel();
        var icon = new WeatherIcon { Code = r.Code, Day = r.IsDay, Width = 72, Height = 72, Margin = new Thickness(0, 0, 12, 0) };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        var now = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        now.Children.Add(Big(Math.Round(r.Temperature).ToString(CultureInfo.CurrentCulture) + "°", 29.3));
        now.Children.Add(Text(WeatherArt.Describe(r.Code), 12.7));
        now.Children.Add(Text($"{Math.Round(r.FeelsLike)}°  •  {Math.Round(r.Wind)} km/h  •  {r.Humidity}%", 11.3, "TextFillColorSecondaryBrush"));
        row.Children.Add(now);
        return row;
    }
}

/// <summary>The local time and date, and the second zone under it when one is set.</summary>
public sealed class ClockTile : DashTile
{
    readonly ClockTileViewModel _vm;

    public ClockTile(DashboardView board, ClockTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var now = DateTime.Now;
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Big(now.ToString("HH:mm", L.Culture), Wide ? 40 : 34.7));
        panel.Children.Add(Text(now.ToString("dddd, d MMMM", L.Culture), 12.7, "TextFillColorSecondaryBrush"));
        if (_vm.SecondZone(now) is { } zone)
        {
            var line = Text(zone.Text, 14.7, bold: true);
            line.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(line);
            panel.Children.Add(Text(zone.Offset, 11.3, "TextFillColorSecondaryBrush"));
        }
        return panel;
    }
}

/// <summary>The VPN tunnels, problems first.</summary>
public sealed class TunnelsTile : DashTile
{
    readonly TunnelsTileViewModel _vm;

    public TunnelsTile(DashboardView board, TunnelsTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var rows = _vm.Rows;
        if (rows.Count == 0) return Message(L.T("reports.dashboard.chip.none"), null, "\uE705");
        return Rows(rows, (TunnelsTileViewModel.TunnelRow r) => (r.Title, r.Detail, (string?)r.State, (Color?)r.Color),
                          (TunnelsTileViewModel.TunnelRow r) => Led(r.Color),
                          (TunnelsTileViewModel.TunnelRow r) => () => _vm.Open(r),
                          (TunnelsTileViewModel.TunnelRow r) => r.ToolTip, true);
    }
}

/// <summary>The latest conversations; a click opens the conversation.</summary>
public sealed class MessagesTile : DashTile
{
    readonly MessagesTileViewModel _vm;

    public MessagesTile(DashboardView board, MessagesTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        if (_vm.Conversations is not { } list) return Loading();
        if (list.Count == 0) return Message(L.T("reports.dashboard.chip.none"), null, "\uE715");
        return Rows(list, (Conversation c) => (c.Name, c.LastBody, c.Unread > 0 ? c.Unread.ToString() : DashText.Ago(c.LastAt), c.Unread > 0 ? DashColors.Err : (Color?)null),
                          (Conversation c) => Person(c.Login, c.Name, false),
                          (Conversation c) => () => _vm.Open(c), null, true);
    }
}

/// <summary>The others who are connected now, with where and for how long.</summary>
public sealed class PeopleTile : DashTile
{
    readonly PeopleTileViewModel _vm;

    public PeopleTile(DashboardView board, PeopleTileViewModel vm) : base(board, vm) => _vm = vm;

    protected override UIElement BuildBody()
    {
        var people = _vm.People;
        if (people.Count == 0) return Message(L.T("reports.dashboard.chip.none"), null, "\uE716");
        return Rows(people, (SessionInfo s) => (s.UserLabel, s.ClientName ?? s.NodeName, (string?)SessionInfo.FormatDuration(s.Duration), (Color?)null),
                            (SessionInfo s) => Person(s.UserLogin, s.UserName ?? s.UserLogin, true),
                            (SessionInfo s) => () => _vm.Open(s), null, true);
    }
}
