/*
 * Window code-behind that builds its XAML content and then passes itself and the supplied view
 * model to ViewBinding.Bind, keeping the returned value as Model.
 */
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Stations;

namespace RDPConnManager.Wpf.Views.Stations;

public partial class AssignStationWindow
{
    public AssignStationViewModel Model { get; }

    public AssignStationWindow(AssignStationViewModel model)
    {
        InitializeComponent();
        Model = ViewBinding.Bind(this, model);
    }
}
