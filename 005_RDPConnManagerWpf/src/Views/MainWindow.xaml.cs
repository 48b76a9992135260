// Code-behind of the main window.
//
// No business logic goes here. What this does is: map UI events → calls on the ViewModel.

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using Keyboard = System.Windows.Input.Keyboard;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Mouse = System.Windows.Input.Mouse;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Main;

namespace RDPConnManager.Wpf.Views;

public partial class MainWindow : Window, INodePageActions, IMainHost, IMainView, RDPConnManager.Wpf.Views.Reports.IConnectSecretsHost
{
    /// <summary>
    /// Builds a new context menu on every click and anchors it below the favorites button.
    /// Ungrouped quick entries come first, then one submenu per group, then a separator and the
    /// toggle and new-group commands, so the menu reflects the view model's favorites as they are
    /// at click time.
    /// </summary>
    private void FavoritesButton_Click(object sender, RoutedEventArgs e)
    {
        var (quick, groups) = _vm.FavoriteMenu();
        var cm = new ContextMenu { PlacementTarget = FavoritesButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        // Groups count here only if they hold entries. For example, with no quick entries and two
        // empty groups, the disabled placeholder shows, followed by both group submenus.
        bool anyEntries = quick.Count > 0 || groups.Any(g => g.Entries.Count > 0);
        if (!anyEntries)
            cm.Items.Add(new MenuItem { Header = L.T("main.favorites.noneMenu"), IsEnabled = false });

        foreach (var entry in quick)
            cm.Items.Add(QuickMenuItem(entry));

        foreach (var group in groups)
        {
            var groupItem = new MenuItem { Header = MenuText(group.Name), Icon = GlyphIcon("\uE8B7") };
            // An empty group still gets a submenu holding a disabled placeholder, so the group
            // stays visible and reachable.
            if (group.Entries.Count == 0)
                groupItem.Items.Add(new MenuItem { Header = L.T("main.favorites.emptyGroup"), IsEnabled = false });
            foreach (var entry in group.Entries)
                groupItem.Items.Add(QuickMenuItem(entry));
            cm.Items.Add(groupItem);
        }

        cm.Items.Add(new Separator());
        // IsChecked is read once when the menu is built and is not bound. The command flips the
        // state, and the next click rebuilds the menu with the new value.
        cm.Items.Add(new MenuItem { Header = L.T("main.toolbar.favoritesOnly"), IsChecked = _vm.FavoritesOnly, Command = _vm.ToggleFavoritesOnlyCommand });
        cm.Items.Add(new MenuItem { Header = L.T("main.favorites.panelExpanded"), IsChecked = _vm.FavoritesPanelExpanded, Command = _vm.ToggleFavoritesPanelCommand });
        cm.Items.Add(new MenuItem { Header = L.T("main.favorites.newGroupMenu"), Icon = GlyphIcon("\uE8F4"), Command = _vm.NewFavoriteGroupCommand });
        // Setting IsOpen directly opens the menu at once on a left click, placed by
        // PlacementTarget and Placement.
        cm.IsOpen = true;
    }

    // Fluent icon glyph renderer (shared menu icon)
    private static TextBlock GlyphIcon(string glyph) => new()
    {
        Text = glyph,
        FontFamily = (System.Windows.Media.FontFamily)System.Windows.Application.Current.FindResource("Rcm.IconFont"),
        FontSize = 14,
    };

    /// <summary>
    /// Unlike the favorites menu, this binds IsChecked two-way to the given property path on the
    /// view model. Clicking the item writes the property, and changes to the property update the
    /// check mark.
    /// </summary>
    private MenuItem Check(string header, string path)
    {
        var mi = new MenuItem { Header = header, IsCheckable = true };
        mi.SetBinding(MenuItem.IsCheckedProperty,
            new System.Windows.Data.Binding(path) { Source = _vm, Mode = System.Windows.Data.BindingMode.TwoWay });
        return mi;
    }
}
