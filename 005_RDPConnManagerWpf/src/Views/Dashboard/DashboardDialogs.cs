/*
 * Two dashboard dialogs built in code on DashDialog: one picks the zone and label for an extra
 * clock, the other picks which quick-action tiles appear. Each constructor attaches a view-model
 * with ViewBinding.Bind, creates controls whose properties are bound by view-model property name,
 * and assigns the finished panel to Body. Callers read the outcome through the window's public
 * properties, which forward to the view-model.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Configuração do relógio extra: escolhe a zona fixada e o rótulo dela.</summary>
// Behavior delegated to ClockSettingsViewModel.
public sealed class ClockSettingsWindow : DashDialog
{
    private readonly ClockSettingsViewModel _vm;
    /// <summary>
    /// Zone and ZoneCaption are read from the view-model, so they reflect whatever the bound
    /// controls last pushed into it.
    /// </summary>
    public string Zone => _vm.Zone;
    public string ZoneCaption => _vm.ZoneCaption;

    public ClockSettingsWindow(string zone, string label)
        : base(L.T("reports.dashboard.clockSettingsTitle"), 460, 240, L.T("common.ok"))
    {
        _vm = ViewBinding.Bind(this, new ClockSettingsViewModel(zone, label));
        var zones = new ComboBox { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        Bind(zones, ItemsControl.ItemsSourceProperty, nameof(ClockSettingsViewModel.ZoneOptions), BindingMode.OneWay);
        // The selection travels two-way as an index into ZoneOptions, not as the zone string
        // itself.
        Bind(zones, Selector.SelectedIndexProperty, nameof(ClockSettingsViewModel.ZoneIndex), BindingMode.TwoWay);
        // The label is capped at 40 typed characters.
        var name = new TextBox { MaxLength = 40 };
        Bind(name, TextBox.TextProperty, nameof(ClockSettingsViewModel.Label), BindingMode.TwoWay);
        Hint.SetText(name, L.T("reports.dashboard.clockLabelHint"));

        var form = new StackPanel();
        Row(L.T("reports.dashboard.secondZone"), zones, ref form);
        Row(L.T("reports.dashboard.zoneLabel"), name, ref form);
        Body = form;
    }

    /// <summary>
    /// Adds a styled caption followed by its control, giving each control a 12-unit bottom margin
    /// to separate rows.
    /// </summary>
    private static void Row(string caption, FrameworkElement control, ref StackPanel form)
    {
        var label = new TextBlock { Text = caption };
        label.SetResourceReference(StyleProperty, "Rcm.FieldLabel");
        control.Margin = new Thickness(0, 0, 0, 12);
        form.Children.Add(label);
        form.Children.Add(control);
    }
}

/// <summary>Seleciona os tiles da barra de ações rápidas.</summary>
// Behavior delegated to QuickActionsViewModel; the per-row DataContext is an Option view-model.
public sealed class QuickActionsWindow : DashDialog
{
    private readonly QuickActionsViewModel _vm;
    /// <summary>
    /// The list of chosen tiles forwards to the view-model.
    /// </summary>
    public List<string> Chosen => _vm.Chosen;

    public QuickActionsWindow(IReadOnlyList<DashAction> actions, List<string> chosen)
        : base(L.T("reports.dashboard.tile.quick.name"), 420, 480, L.T("common.ok"))
    {
        _vm = ViewBinding.Bind(this, new QuickActionsViewModel(actions, chosen));
        var list = new StackPanel();
        foreach (var option in _vm.Options)
        {
            var action = option.Action;
            var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            content.Children.Add(Chip(action.Glyph, action.Color, 26));
            content.Children.Add(new TextBlock
            {
                Text = action.Text, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
            });
            // Setting DataContext to the option makes the IsChecked binding below resolve against
            // that Option rather than the window's view-model.
            var row = new CheckBox { Content = content, DataContext = option, Margin = new Thickness(0, 3, 0, 3), VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            // nameof yields just "IsChecked", the path on each Option.
            Bind(row, ToggleButton.IsCheckedProperty, nameof(QuickActionsViewModel.Option.IsChecked), BindingMode.TwoWay);
            list.Children.Add(row);
        }
        var panel = new DockPanel();
        var prompt = Caption(L.T("reports.dashboard.quickPrompt"));
        DockPanel.SetDock(prompt, System.Windows.Controls.Dock.Top);
        panel.Children.Add(prompt);
        // Added last, the ScrollViewer fills the space left under the prompt docked at the top.
        panel.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Body = panel;
    }
}
