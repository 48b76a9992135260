/*
 * Binds a fresh ShortcutsViewModel, flags the narrow layout whenever the width changes and focuses
 * the filter box once loaded.
 */
using System.Windows;
using RDPConnManager.Wpf.ViewModels.Common;
using ViewBinding = RDPConnManager.Wpf.Services.ViewBinding;

namespace RDPConnManager.Wpf.Views;

// Switches to the narrow layout below 760px.
public partial class ShortcutsWindow
{
    public static (string Key, string Action)[] ShortcutList => ShortcutsViewModel.ShortcutList;

    public ShortcutsWindow()
    {
        InitializeComponent();
        var vm = ViewBinding.Bind<ShortcutsViewModel>(this, new ShortcutsViewModel());
        SizeChanged += (_, e) =>
        {
            // A zero width counts as not narrow; e.g. 700 sets IsNarrow, while 760 clears it.
            if (e.WidthChanged) vm.IsNarrow = e.NewSize.Width > 0 && e.NewSize.Width < 760;
        };
        Loaded += (_, _) => FilterBox.Focus();
    }
}
