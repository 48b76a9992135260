/*
 * Hosts the audit view model in an admin window and adds keyboard and layout behaviour around it.
 * The constructor binds the view model to Root. It then wires F5 to the refresh command, Ctrl+F to
 * focus and select the search box, and Escape in the search box to clear the query. Escape is only
 * marked handled when ClearSearch returns true. Size changes flow into ApplyWidth, and picking a
 * list item scrolls the details back to the top.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Admin;
using static RDPConnManager.Localization.L;

namespace RDPConnManager.Wpf.Views.Admin;

public partial class AuditWindow : AdminWindow
{
    public static readonly Dictionary<string, string> ActionNames = AuditViewModel.ActionNames;

    private readonly AuditViewModel _vm;

    public AuditWindow(DatabaseSession db, NodeTree tree)
    {
        InitializeComponent();

        // Window-scope accelerators work regardless of which element holds focus.
        _vm = AdminUi.Bind(this, Root, new AuditViewModel(db, tree));
        Root.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F5)
            {
                _vm.RefreshCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchBox.Focus();
                SearchBox.SelectAll();
                e.Handled = true;
            }
        };

        SearchBox.KeyDown += (_, e) =>
        {
            // Escape clears the query instead of closing the window.
            if (e.Key == Key.Escape && _vm.ClearSearch())
            {
                e.Handled = true;
            }
        };

        // Below 880px the details panel folds away so the list keeps its width.
        Root.SizeChanged += (_, e) => ApplyWidth(e.NewSize.Width);
        Root.Loaded += (_, _) => SearchBox.Focus();
        List.SelectionChanged += (_, _) =>
        {
            if (List.SelectedItem != null)
            {
                Details.ScrollToTop();
            }
        };
    }

    private void ApplyWidth(double width)
    {
        // Widths below one pixel are ignored, so a zero-size layout pass leaves the columns as
        // they were.
        if (width < 1)
        {
            return;
        }

        bool show = width >= 880;
        // Example: at 1000px the details column is 300px with a 12px gap, at 1200px it is 340px,
        // and at 800px both are 0 and the panel collapses while the stats grid still gets four
        // columns.
        DetailsColumn.Width = new GridLength(show ? (width >= 1100 ? 340 : 300) : 0);
        DetailsGap.Width = new GridLength(show ? 12 : 0);
        DetailsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        StatsGrid.Columns = width >= 760 ? 4 : 2;
    }
}
