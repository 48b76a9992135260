using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Attached behaviours of the dashboard dialogs.</summary>
public static class Behaviors
{
    /// <summary>A command run when an item of a list is activated: double-clicked or Enter pressed.</summary>
    public static readonly DependencyProperty ItemActivateCommandProperty =
        DependencyProperty.RegisterAttached("ItemActivateCommand", typeof(ICommand), typeof(Behaviors),
            new PropertyMetadata(null, OnItemActivateCommandChanged));

    public static ICommand? GetItemActivateCommand(DependencyObject d) => (ICommand?)d.GetValue(ItemActivateCommandProperty);

    public static void SetItemActivateCommand(DependencyObject d, ICommand? value) => d.SetValue(ItemActivateCommandProperty, value);

    private static void OnItemActivateCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl list) return;
        list.MouseDoubleClick -= OnDoubleClick;
        list.KeyDown -= OnKeyDown;
        if (e.NewValue is null) return;
        list.MouseDoubleClick += OnDoubleClick;
        list.KeyDown += OnKeyDown;
    }

    private static void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click on an item counts, not one on the scroll bar or the empty area.
        var list = (ItemsControl)sender;
        if (ItemsControl.ContainerFromElement(list, (DependencyObject)e.OriginalSource) is null) return;
        e.Handled = Run(list);
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) e.Handled = Run((ItemsControl)sender);
    }

    private static bool Run(ItemsControl list)
    {
        if (GetItemActivateCommand(list) is not { } command || !command.CanExecute(null)) return false;
        command.Execute(null);
        return true;
    }
}
