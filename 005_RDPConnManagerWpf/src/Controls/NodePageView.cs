using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Controls;

// The page of one tree node beside the tree: what it is and where it points, its live state,
// the buttons that act on it, its properties and the notes slot the main window fills.
public sealed class NodePageView : UserControl {
    readonly TextBlock _glyph = new() { FontSize = 28, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
    readonly TextBlock _name = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    readonly TextBlock _kind = new();
    readonly TextBlock _path = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    readonly Ellipse _reachDot = new() { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _reach = new() { Margin = new Thickness(0, 0, 12, 0) };
    readonly TextBlock _presence = new() { Margin = new Thickness(0, 0, 12, 0) };
    readonly TextBlock _tunnel = new();
    readonly WrapPanel _buttons = new() { Margin = new Thickness(0, 10, 0, 10) };
    /// <summary>
    /// Every button exists from the start. UpdateHeader only switches their visibility.
    /// </summary>
    readonly Button _connect, _connectExternal, _browser, _citrix, _card, _history, _favorite, _edit, _more, _dashboard, _connectAll, _add;
    INodePageActions? _actions;

    public PropertyGridView Properties { get; } = new() { CardsLayout = true };
    public ContentControl NotesSlot { get; } = new() { Margin = new Thickness(0, 8, 0, 0) };

    public NodePageView() {
        _glyph.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        _name.SetResourceReference(StyleProperty, "Rcm.Text.Subtitle");
        _kind.SetResourceReference(StyleProperty, "Rcm.Caption");
        _path.SetResourceReference(StyleProperty, "Rcm.Caption");
        foreach (var t in new[] { _reach, _presence, _tunnel })
            t.SetResourceReference(StyleProperty, "Rcm.Caption");

        // The creation order below is the order in the wrap panel.
        _connect = Add("main.menu.connect", "\uE768", a => a.Connect(false), primary: true);
        _connectExternal = Add("main.menu.connectExternal", "\uE8A7", a => a.Connect(true));
        _connectAll = Add("main.tree.connectFolder", "\uE768", a => a.ConnectAll(), primary: true);
        _browser = Add("main.tree.openInBrowser", "\uE774", a => a.OpenInBrowser());
        _citrix = Add("main.feature.citrixSettings", "\uE713", a => a.EditCitrix());
        _card = Add("main.menu.clientCard", "\uE779", a => a.OpenClientCard());
        _add = Add("main.menu.newConnection", "\uE710", a => a.AddConnection());
        _edit = Add("main.tree.edit", "\uE70F", a => a.ToggleEdit());
        _favorite = Add("main.page.favoriteAdd", "\uE734", a => a.ToggleFavorite());
        _history = Add("main.menu.history", "\uE81C", a => a.ShowHistory());
        // The menu button has no action of its own. It hands itself to ShowMore as the anchor for
        // the menu.
        _more = Add("main.tree.moreMenu", "\uE712", null);
        _more.Click += (_, _) => _actions?.ShowMore(_more);
        _dashboard = Add("main.home.start", "\uE80F", a => a.ShowDashboard());

        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(_path);
        title.Children.Add(_name);
        title.Children.Add(_kind);
        var head = new DockPanel();
        DockPanel.SetDock(_glyph, Dock.Left);
        head.Children.Add(_glyph);
        head.Children.Add(title);
        var state = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        state.Children.Add(_reachDot);
        state.Children.Add(_reach);
        state.Children.Add(_presence);
        state.Children.Add(_tunnel);

        var top = new StackPanel();
        top.Children.Add(head);
        top.Children.Add(state);
        top.Children.Add(_buttons);
        DockPanel.SetDock(top, Dock.Top);
        // NotesSlot is added before Properties, so the property grid, added last, fills the space
        // between the top and the notes.
        DockPanel.SetDock(NotesSlot, Dock.Bottom);
        var root = new DockPanel { Margin = new Thickness(16) };
        root.Children.Add(top);
        root.Children.Add(NotesSlot);
        root.Children.Add(Properties);
        Content = root;
    }

    Button Add(string key, string glyph, Action<INodePageActions>? act, bool primary = false) {
        var text = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new TextBlock { Text = glyph, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        text.Children.Add(icon);
        text.Children.Add(new TextBlock { Text = L.T(key), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6) };
        button.SetResourceReference(StyleProperty, primary ? "Rcm.Button.Primary" : "Rcm.Button.Secondary");
        // Until Show has supplied the actions, a click does nothing.
        if (act != null) button.Click += (_, _) => { if (_actions != null) act(_actions); };
        _buttons.Children.Add(button);
        return button;
    }

    /// <summary>Shows the node with its properties; the buttons call <paramref name="actions"/>.</summary>
    public void Show(NodePageInfo info, object properties, INodePageActions actions) {
        _actions = actions;
        UpdateHeader(info);
        // The grid is editable only while the page is in edit mode and the user may edit the node.
        Properties.Show(properties, !(info.IsEditing && info.CanEdit));
    }

    /// <summary>Refreshes the header and the buttons without reloading the properties.</summary>
    public void UpdateHeader(NodePageInfo info) {
        var node = info.Node;
        _glyph.Text = info.Glyph;
        _glyph.Foreground = info.Brush;
        _name.Text = node.Name;
        // Kind "A" with address "B" gives "A · B". Without an address, only the kind is shown.
        _kind.Text = info.Address is null ? info.Kind : $"{info.Kind} · {info.Address}";
        // A path of ["A", "B"] gives "A › B". An empty path is collapsed so no blank line remains.
        _path.Text = string.Join(" › ", info.Path);
        _path.Visibility = info.Path.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // When reachability is unknown, the dot and the text are both hidden, and their old values
        // are left untouched.
        _reachDot.Visibility = _reach.Visibility = info.Reachable is null ? Visibility.Collapsed : Visibility.Visible;
        if (info.Reachable is { } up) {
            // An active connection takes the connected colour whatever the reachability.
            _reachDot.SetResourceReference(Shape.FillProperty, info.IsActive ? "Rcm.ConnectedBrush" : up ? "Rcm.Success" : "Rcm.Danger");
            _reach.Text = info.ReachableNote ?? L.T(up ? "main.page.reachable" : "main.page.unreachable");
        }
        _presence.Text = info.PresenceText ?? "";
        // The tooltip lists one name per line, and there is no tooltip when nobody is present.
        _presence.ToolTip = info.PresencePeople is { Count: > 0 } people ? string.Join("\n", people.Select(p => p.Name)) : null;
        _presence.Visibility = string.IsNullOrEmpty(info.PresenceText) ? Visibility.Collapsed : Visibility.Visible;
        _tunnel.Text = info.TunnelText ?? "";
        if (info.TunnelBrush is { } tunnelBrush) _tunnel.Foreground = tunnelBrush;
        else _tunnel.ClearValue(TextBlock.ForegroundProperty);
        _tunnel.Visibility = string.IsNullOrEmpty(info.TunnelText) ? Visibility.Collapsed : Visibility.Visible;

        var protocol = node.Settings.Protocol;
        bool connection = !node.IsFolder;
        Show(_connect, connection && info.HasAccess);
        Show(_connectExternal, connection && info.HasAccess && info.CanEmbed);
        Show(_browser, connection && info.Address != null && protocol is ConnectionProtocol.Web);
        Show(_citrix, connection && info.CanEdit && protocol is ConnectionProtocol.Citrix);
        Show(_card, info.HasClient);
        Show(_connectAll, node.IsFolder && info.AllowedCount > 0);
        Show(_add, node.IsFolder && info.CanEdit);
        Show(_edit, info.CanEdit);
        SetText(_edit, L.T(info.IsEditing ? "main.page.editDone" : "main.tree.edit"));
        SetText(_favorite, L.T(info.IsFavorite ? "main.page.favoriteRemove" : "main.page.favoriteAdd"));
        ((TextBlock)((StackPanel)_favorite.Content).Children[0]).Text = info.IsFavorite ? "\uE735" : "\uE734";
    }

    static void Show(UIElement element, bool visible) => element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    static void SetText(Button button, string text) => ((TextBlock)((StackPanel)button.Content).Children[1]).Text = text;
}
