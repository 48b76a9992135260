using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class BackupTargetWindow : Window
{
    public BackupTarget Target => _vm.Target;

    private readonly BackupTargetViewModel _vm;

    public BackupTargetWindow(BackupTarget target)
    {
        InitializeComponent();

        // Capped by the work area like every other admin dialog (a tall auto-height window must not strand its Save/Cancel buttons off-screen).
        MaxHeight = System.Math.Max(480, SystemParameters.WorkArea.Height * 0.92);
        _vm = this.Bind(new BackupTargetViewModel(target));
        // Focus waits for Loaded, since the box cannot take focus before the window is shown.
        Loaded += (_, _) => NameBox.Focus();
    }
}
