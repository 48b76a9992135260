using System.Windows;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Reports;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>
/// Recordings — the captured sessions, with playback.
/// </summary>
public partial class RecordingsWindow : Window
{
    public RecordingsWindow(IMainHost host)
    {
        InitializeComponent();

        // The listing and playback logic lives in RecordingsViewModel;
        // this partial wires DataContext and points Dialogs at the
        // window that owns the dialog presentation.
        var vm = ViewBinding.Bind(this, new RecordingsViewModel(host));
        // Root is given the view model explicitly as well as the window.
        Root.DataContext = vm;
        // The owner is resolved when a dialog opens, so dialogs attach to the hosting window when
        // embedded.
        vm.Dialogs = new DialogService(() => WindowEmbedding.OwnerFor(this));

        // When embedded inside another window, the header is hidden and the list loads with the
        // content, since the window's own Loaded never comes.
        Root.Loaded += (_, _) =>
        {
            if (WindowEmbedding.IsEmbedded(this) && HeaderPanel.Visibility == Visibility.Visible)
            {
                HeaderPanel.Visibility = Visibility.Collapsed;
                vm.OnLoaded();
            }
        };
    }
}
