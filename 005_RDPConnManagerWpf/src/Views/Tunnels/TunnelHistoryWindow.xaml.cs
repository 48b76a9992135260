using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.Views.Tunnels;

/// <summary>A tunnel's history over a day, a week or a month: summary tiles and one bar a time slot.</summary>
public partial class TunnelHistoryWindow : Window
{
    private readonly TunnelHistoryViewModel _vm;

    public TunnelHistoryWindow(ApiConnectionStore api, TunnelDefinition tunnel)
    {
        InitializeComponent();
        _vm = ViewBinding.Bind(this, new TunnelHistoryViewModel(days => api.GetTunnelHistory(tunnel.Id, days), tunnel));
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TunnelHistoryViewModel.Chart)) DrawChart();
        };
    }

    private void ChartCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => DrawChart();

    /// <summary>Each slot is a bar as tall as the share of the slot the tunnel was up; failed
    /// connections colour it as a warning. The tooltip carries the slot's figures.</summary>
    private void DrawChart()
    {
        ChartCanvas.Children.Clear();
        if (_vm.Chart is not { Buckets.Count: > 0 } chart || ChartCanvas.ActualWidth <= 0) return;
        var width = ChartCanvas.ActualWidth / chart.Buckets.Count;
        var height = ChartCanvas.ActualHeight;
        for (var i = 0; i < chart.Buckets.Count; i++)
        {
            var bucket = chart.Buckets[i];
            var bar = new Rectangle
            {
                Width = Math.Max(1, width - 1),
                Height = Math.Max(1, height * Math.Clamp(bucket.UpShare, 0, 1)),
                ToolTip = $"{bucket.Start:g}\n{L.T("tunnels.history.connections")}: {bucket.Connections}\n"
                    + L.F("tunnels.history.failedCount", ("count", bucket.Failed))
                    + $"\n{L.T("tunnels.history.received")}: {bucket.Received:N0} B\n{L.T("tunnels.history.sent")}: {bucket.Sent:N0} B",
            };
            bar.SetResourceReference(Shape.FillProperty, bucket.Failed > 0 ? "Rcm.Warning" : "Rcm.Success");
            Canvas.SetLeft(bar, i * width);
            Canvas.SetTop(bar, height - bar.Height);
            ChartCanvas.Children.Add(bar);
        }
    }
}
