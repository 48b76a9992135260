/*
 * User control that colours its Dot shape from a theme resource: Rcm.Success when the bound
 * StationPageModel reports Online, otherwise the disabled text brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using RDPConnManager.Wpf.ViewModels.Stations;

namespace RDPConnManager.Wpf.Views.Stations;

public partial class StationPageView : UserControl
{
    public StationPageView()
    {
        InitializeComponent();
        // The colour is recomputed only when DataContext is replaced, not when Online changes on
        // the same model.
        DataContextChanged += (_, _) => UpdateDot();
    }

    private void UpdateDot()
    {
        // SetResourceReference keeps a dynamic resource link, so the dot follows theme changes
        // without another call.
        if (DataContext is StationPageModel model && model.Online)
            Dot.SetResourceReference(Shape.FillProperty, "Rcm.Success");
        else
            Dot.SetResourceReference(Shape.FillProperty, "TextFillColorDisabledBrush");
    }
}
