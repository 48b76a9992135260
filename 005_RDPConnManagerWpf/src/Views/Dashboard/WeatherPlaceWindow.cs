/*
 * Searches weather places and returns the one picked in a modal dialog. A WeatherPlaceViewModel
 * built from the API store and the current place does the work. The query box is bound two-way,
 * and both Enter in the box and the Search button run SearchCommand. The results list's items and
 * selection are bound to the view model, under a status line. Activating a result runs
 * AcceptCommand, and OK closes only when the view model's Accept returns true, after which Chosen
 * reflects its selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Wpf.Views.Dashboard;

public sealed class WeatherPlaceWindow : DashDialog
{
    private readonly WeatherPlaceViewModel _vm;
    public WeatherPlace? Chosen => _vm.Chosen;

    private readonly TextBox _query = new();

    public WeatherPlaceWindow(ApiConnectionStore api, string? current)
        : base(L.T("reports.dashboard.weatherPlaceTitle"), 500, 440, L.T("reports.picker.select"))
    {
        _vm = new WeatherPlaceViewModel(api, current);
        // Focuses the query box once the window has loaded.
        Loaded += (_, _) => _query.Focus();
        ViewBinding.Bind(this, _vm);

        var search = new Button { Content = L.T("common.search"), MinWidth = 96, Margin = new Thickness(8, 0, 0, 0), Command = _vm.SearchCommand };
        search.SetResourceReference(StyleProperty, "Rcm.Button.Secondary");
        Ui.SetIcon(search, "\uE721");

        var results = new ListBox();
        var status = new TextBlock { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
        status.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");

        Bind(_query, TextBox.TextProperty, nameof(WeatherPlaceViewModel.Query), BindingMode.TwoWay);
        Hint.SetText(_query, L.T("reports.dashboard.placeHint"));
        // While the query box has focus, Enter is bound to the search command.
        _query.InputBindings.Add(new KeyBinding(_vm.SearchCommand, Key.Enter, ModifierKeys.None));
        Bind(results, ItemsControl.ItemsSourceProperty, nameof(WeatherPlaceViewModel.Results));
        // The two-way SelectedItem binding lets both the mouse selection and the view model's own
        // choice drive Selected.
        Bind(results, System.Windows.Controls.Primitives.Selector.SelectedItemProperty, nameof(WeatherPlaceViewModel.Selected), BindingMode.TwoWay);
        Behaviors.SetItemActivateCommand(results, _vm.AcceptCommand);
        Bind(status, TextBlock.TextProperty, nameof(WeatherPlaceViewModel.Status));

        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // Search docks right, and the query box, added last, stretches across the remaining width.
        DockPanel.SetDock(search, Dock.Right);
        row.Children.Add(search);
        row.Children.Add(_query);

        var stack = new DockPanel();
        var caption = Caption(L.T("reports.dashboard.placePrompt"));
        DockPanel.SetDock(caption, Dock.Top);
        DockPanel.SetDock(row, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        stack.Children.Add(caption);
        stack.Children.Add(row);
        stack.Children.Add(status);
        // Results is added last, so it fills the space between the search row at the top and the
        // status line at the bottom.
        stack.Children.Add(results);
        Body = stack;
    }

    /// <summary>
    /// The OK button closes the dialog only when the view model's Accept returns true.
    /// </summary>
    protected override bool Accept() => _vm.Accept();
}
