using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Attached behaviours of lists (dashboard dialogs, admin and tunnel windows).</summary>
public static class Behaviors
{
    /// <summary>A command run with the activated item of a list as parameter: the row under a left
    /// double-click (found from the pointer, as a row style may be replaced in code), or the selected item on Enter.</summary>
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
        // Only a left double-click on a row counts, not one on the scroll bar, the empty area or a group header.
        var list = (ItemsControl)sender;
        if (e.ChangedButton != MouseButton.Left
            || ItemsControl.ContainerFromElement(list, (DependencyObject)e.OriginalSource) is not ListBoxItem row) return;
        e.Handled = Run(list, list.ItemContainerGenerator.ItemFromContainer(row));
    }

    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && sender is System.Windows.Controls.Primitives.Selector { SelectedItem: { } item }) e.Handled = Run((ItemsControl)sender, item);
    }

    private static bool Run(ItemsControl list, object item)
    {
        if (GetItemActivateCommand(list) is not { } command || !command.CanExecute(item)) return false;
        command.Execute(item);
        return true;
    }
}
