using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class DashboardPage : UserControl, IManagerPage
{
    private readonly DashboardViewModel _vm;

    public DashboardPage(ApiConnectionStore api, Action<string> navigate)
    {
        InitializeComponent();
        // The navigate callback lets dashboard tiles open other pages by key.
        _vm = this.Bind(new DashboardViewModel(api, navigate));

        // The skeleton grid mirrors the loaded tile grid's column count.
        SizeChanged += (_, _) => UpdateColumns();
    }

    public void PageActivated() => _vm.PageActivated();

    public void PageClosed() => _vm.PageClosed();

    internal void Fill(ServerStatus s)
    {
        _vm.Fill(s);
        // Filling may create the tile grid; columns are reapplied so it gets the current width.
        UpdateColumns();
    }

    /// <summary>
    /// Forwards to the view model so there is one formatting rule for a check's target.
    /// </summary>
    internal static string TargetOf(ServiceCheck check) => DashboardViewModel.TargetOf(check);

    /// <summary>
    /// Null until the XAML tile grid loads; until then only the skeleton gets columns.
    /// </summary>
    private UniformGrid? _tileGrid;

    /// <summary>The grid is XAML-bound; capture it once it exists so column updates can apply.</summary>
    private void TileGrid_Loaded(object sender, RoutedEventArgs e)
    {
        _tileGrid = (UniformGrid)sender;
        UpdateColumns();
    }

    private void UpdateColumns()
    {
        double width = ActualWidth;
        // Before first layout ActualWidth is zero, so nothing is changed until a real size
        // arrives.
        if (width < 1)
        {
            return;
        }

        // Example: 1100px gives 4, 800px gives 3, 600px gives 2.
        int columns = width >= 1000 ? 4 : width >= 720 ? 3 : 2;
        if (_tileGrid is not null)
        {
            _tileGrid.Columns = columns;
        }
        Skeleton.Columns = columns;

        // Two-column cards share a row while there is room; stacked, the second drops below the first.
        bool stacked = width < 760;
        // Wide: online card sits in column 2 of row 0; stacked: it drops to row 1 spanning three
        // columns.
        Grid.SetColumn(OnlineCard, stacked ? 0 : 2);
        Grid.SetRow(OnlineCard, stacked ? 1 : 0);
        Grid.SetColumnSpan(OnlineCard, stacked ? 3 : 1);
        // Problems card spans three columns when stacked so both cards take full width.
        Grid.SetColumnSpan(ProblemsCard, stacked ? 3 : 1);
    }
}
