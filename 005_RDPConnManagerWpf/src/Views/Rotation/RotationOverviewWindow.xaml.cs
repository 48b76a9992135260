/*
 * Binds the supplied RotationOverviewViewModel to the window and exposes the instance returned by
 * ViewBinding.Bind as Model for callers.
 */
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Rotation;

namespace RDPConnManager.Wpf.Views.Rotation;

public partial class RotationOverviewWindow
{
    public RotationOverviewWindow(RotationOverviewViewModel model)
    {
        InitializeComponent();
        Model = ViewBinding.Bind(this, model);
    }

    public RotationOverviewViewModel Model { get; }
}
