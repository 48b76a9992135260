/*
 * Shows the properties that TypeDescriptor reports for any object as editors, in one of two
 * layouts chosen by CardsLayout: flat expanders with a shared help pane, or cards. Show groups
 * browsable properties by category and orders groups by a section inferred from known property
 * names, then by category. It builds expander rows, or cards holding a field grid and toggle rows.
 * Each editor adds a refresher to _refreshers, and _fieldGrids keeps each card's fields so a width
 * change can re-flow them without a rebuild. Show clears this shared state first, so refreshers
 * and grids always belong to the current object.
 */
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Localization;
using RDPConnManager.UI;

namespace RDPConnManager.Wpf.Controls;

public sealed partial class PropertyGridView : UserControl
{
    /// <summary>
    /// The root of every group: set directly as Content in the card layout, or placed inside a
    /// ScrollViewer in the flat layout.
    /// </summary>
    private readonly StackPanel _rows = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _helpTitle = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _helpText = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
    private readonly List<Action> _refreshers = [];
    /// <summary>
    /// One entry per card, holding its grid and its non-toggle fields, so the size handler can lay
    /// the same controls out again.
    /// </summary>
    private readonly List<(Grid grid, List<FrameworkElement> fields)> _fieldGrids = [];
    /// <summary>
    /// Starts at 2, so the first SizeChanged below the breakpoint switches to one column and
    /// re-flows the cards.
    /// </summary>
    private int _columns = 2;
    private object? _selected;
    private bool _readOnly;
    /// <summary>
    /// Build runs only once, so the layout structure comes from CardsLayout as it is at the first
    /// Show.
    /// </summary>
    private bool _built;

    public PropertyGridView()
    {
    }

    /// <summary>
    /// Used only in the card layout: listed names sort by their position here; names not listed
    /// come after them, sorted by display name.
    /// </summary>
    private static readonly string[] PreferredOrder =
    [
        "Name", "Protocol", "Host", "Port", "OpenMode", "InheritCredentials", "Username", "Password", "Domain", "EffectiveCredentials",
        "ScreenSize", "Width", "Height", "ColorDepth", "GatewayInherit", "EffectiveGateway", "GatewayUsage", "GatewayHost",
        "GatewayUseSameCredentials", "GatewayUsername", "GatewayPassword", "GatewayDomain", "PathText", "LastModified", "CitrixResource", "CitrixMfa", "CitrixFields", "CitrixInstructions"
    ];

    /// <summary>
    /// Maps a few marker property names to a section; a group takes the section of the first of its
    /// properties found here.
    /// </summary>
    private static readonly Dictionary<string, Section> SectionByProperty = new(StringComparer.Ordinal)
    {
        ["Name"] = Section.General, ["Protocol"] = Section.General, ["Host"] = Section.General, ["Port"] = Section.General,
        ["Username"] = Section.Credentials, ["Password"] = Section.Credentials, ["Domain"] = Section.Credentials, ["CredentialsHint"] = Section.Credentials,
        ["ScreenSize"] = Section.Display, ["ColorDepth"] = Section.Display, ["Width"] = Section.Display,
        ["RedirectClipboard"] = Section.Resources, ["RedirectDrives"] = Section.Resources, ["Audio"] = Section.Resources,
        ["AdminSession"] = Section.Advanced, ["StartProgram"] = Section.Advanced, ["ServerAuthentication"] = Section.Advanced,
        ["GatewayUsage"] = Section.Gateway, ["GatewayHost"] = Section.Gateway, ["GatewayUsername"] = Section.Gateway,
        ["PathText"] = Section.Info, ["LastModified"] = Section.Info, ["ConnectionCount"] = Section.Info,
        ["CitrixResource"] = Section.Citrix, ["CitrixMfa"] = Section.Citrix, ["CitrixStorePath"] = Section.Advanced
    };

    /// <summary>
    /// The declaration order is the order in which groups appear, so for example Citrix comes
    /// before Display and Other is last.
    /// </summary>
    private enum Section
    {
        General,
        Credentials,
        Citrix,
        Display,
        Resources,
        Advanced,
        Gateway,
        Info,
        Other
    }

    /// <summary>
    /// Raised with the property name after every commit attempt, including one whose set failed.
    /// </summary>
    public event Action<string>? PropertyValueChanged;

    /// <summary>Shows properties as grouped cards instead of flat category expanders.</summary>
    public bool CardsLayout { get; set; }

    /// <summary>When set, adds a reveal button on secret text properties; returns the plain secret, or null if the user declines.</summary>
    public Func<string, string?>? RevealSecret { get; set; }

    /// <summary>When set, adds a copy button on secret text properties; the callback fetches and copies.</summary>
    public Action<string>? CopySecret { get; set; }

    public object? SelectedObject => _selected;

    /// <summary>
    /// Creates the content tree for the layout; called from each Show but works only the first
    /// time.
    /// </summary>
    private void Build()
    {
        if (_built)
        {
            return;
        }

        _built = true;
        if (CardsLayout)
        {
            Content = _rows;
            _rows.Margin = new Thickness(0);
            // width breakpoint: two columns side by side when there is room, back to a single column below it; layout is rebuilt only when the count actually changes.
            SizeChanged += (_, e) =>
            {
                // For example, a width of 700 gives 2 columns and 600 gives 1; nothing is re-laid
                // out unless the count changes.
                var columns = e.NewSize.Width >= 620 ? 2 : 1;
                if (columns == _columns)
                {
                    return;
                }

                _columns = columns;
                // Each card's fields are placed again in its existing grid, so no editor is
                // rebuilt and no state is lost.
                foreach (var (grid, fields) in _fieldGrids)
                {
                    LayoutFields(grid, fields);
                }
            };
            return;
        }

        _helpText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        _helpTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        // The flat layout's help pane shows the title and description of the last field focused or
        // hovered.
        var helpPane = new Border { Padding = new Thickness(12, 8, 12, 10), BorderThickness = new Thickness(0, 1, 0, 0), MinHeight = 64 };
        helpPane.SetResourceReference(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        helpPane.Child = new StackPanel { Children = { _helpTitle, _helpText } };
        var dock = new DockPanel();
        // The pane is added first and docked to the bottom, so the ScrollViewer added last fills
        // the remaining space.
        DockPanel.SetDock(helpPane, Dock.Bottom);
        dock.Children.Add(helpPane);
        dock.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(8, 4, 8, 0) });
        Content = dock;
    }

    /// <summary>Replaces the displayed object and text mode, rebuilding the whole grid (used when switching between instances with different capabilities).</summary>
    public void Show(object? selected, bool readOnly)
    {
        // Build must run before the rows are filled, since it decides where _rows is shown.
        Build();
        _selected = selected;
        _readOnly = readOnly;
        _rows.Children.Clear();
        // Old editors still hold their old object, but Commit ignores them once _selected has
        // changed.
        _refreshers.Clear();
        _fieldGrids.Clear();
        _helpTitle.Text = "";
        _helpText.Text = "";
        // A null object leaves an empty grid with a blank help pane.
        if (selected is null)
        {
            return;
        }

        // Drops non-browsable properties and those the object hides through IHidesProperties,
        // groups by category (null becomes ""), then sorts by section and by the raw category
        // using ordinal comparison.
        var groups = TypeDescriptor.GetProperties(selected).Cast<PropertyDescriptor>()
            .Where(p => p.IsBrowsable && (selected is not IHidesProperties h || !h.Hides(p.Name))).GroupBy(p => p.Category ?? "")
            .OrderBy(g => SectionOf(selected, g)).ThenBy(g => g.Key, StringComparer.Ordinal);
        foreach (var group in groups)
        {
            var properties = group.OrderBy(p =>
            {
                // In the flat layout every index is -1, so properties sort only by display name,
                // culture-aware and case-insensitive. In cards, Host (2) comes before Port (3),
                // which comes before any unlisted property.
                var index = CardsLayout ? Array.IndexOf(PreferredOrder, p.Name) : -1;
                return index >= 0 ? index : int.MaxValue;
            }).ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            if (CardsLayout)
            {
                // Tabs are trimmed only for display; the sort above uses the untrimmed key, where
                // a leading tab sorts before any letter.
                _rows.Children.Add(CreateCard(selected, SectionOf(selected, group), group.Key.Trim('\t'), properties));
                continue;
            }

            var body = new StackPanel();
            foreach (var property in properties)
            {
                body.Children.Add(CreateRow(selected, property));
            }

            _rows.Children.Add(new Expander
            {
                Header = new TextBlock { Text = group.Key.Trim('\t'), FontWeight = FontWeights.SemiBold }, IsExpanded = true,
                Content = body, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            });
        }
    }

    /// <summary>Re-reads all values from the selected object without rebuilding the grid.</summary>
    public void RefreshValues()
    {
        // Runs every refresher in creation order; focused text boxes skip their update.
        foreach (var refresh in _refreshers)
        {
            refresh();
        }
    }

    /// <summary>
    /// Builds one flat-layout row with the label at 42% (at least 90 pixels) and the editor at 58%;
    /// passing a null setError sends parse errors to a dialog.
    /// </summary>
    private FrameworkElement CreateRow(object selected, PropertyDescriptor property)
    {
        var label = new TextBlock { Text = property.DisplayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = property.DisplayName };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        var editor = CreateEditor(selected, property, null);
        // Focusing or hovering the editor fills the shared help pane.
        editor.GotKeyboardFocus += (_, _) => ShowHelp(property);
        editor.MouseEnter += (_, _) => ShowHelp(property);
        var row = new Grid { Margin = new Thickness(4, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.42, GridUnitType.Star), MinWidth = 90 });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.58, GridUnitType.Star) });
        Grid.SetColumn(editor, 1);
        row.Children.Add(label);
        row.Children.Add(editor);
        return row;
    }

    // hovering/focusing a field shows its description in the bottom pane.
    private void ShowHelp(PropertyDescriptor property)
    {
        _helpTitle.Text = property.DisplayName;
        _helpText.Text = property.Description ?? "";
    }

    /// <summary>
    /// Only NodePropertiesBase objects get sections; any other object's groups are all Other and so
    /// sort by category alone. For example, a group holding Username and an unmapped property is
    /// Credentials.
    /// </summary>
    private static Section SectionOf(object selected, IEnumerable<PropertyDescriptor> properties)
    {
        if (selected is not NodePropertiesBase)
        {
            return Section.Other;
        }

        // Unmapped names count as Other and are skipped, so the first mapped name decides; a group
        // with none is Other.
        return properties.Select(p => SectionByProperty.TryGetValue(p.Name, out var s) ? s : Section.Other).FirstOrDefault(s => s != Section.Other, Section.Other);
    }

    /// <summary>
    /// Gives each section its icon and localized title; only Advanced starts collapsed, and Other
    /// uses the category as its title.
    /// </summary>
    private static (string Icon, string Title, bool Collapsed) CardInfo(Section section, string category, object selected)
    {
        return section switch
        {
            Section.General => selected is ConnectionProperties or CitrixProperties ? ("\uE7F4", L.T("ui.propertyGrid.card.connection"), false) : ("\uE8B7", L.T("ui.propertyGrid.card.general"), false),
            Section.Credentials => ("\uE8D7", L.T("ui.propertyGrid.card.credentials"), false),
            Section.Citrix => ("\uE753", L.T("ui.propertyGrid.card.citrix"), false),
            Section.Display => ("\uE7F8", L.T("ui.propertyGrid.card.display"), false),
            Section.Resources => ("\uE88E", L.T("ui.propertyGrid.card.resources"), false),
            Section.Advanced => ("\uE713", L.T("ui.propertyGrid.card.advanced"), true),
            Section.Gateway => ("\uE968", L.T("ui.propertyGrid.card.gateway"), false),
            Section.Info => ("\uE946", L.T("ui.propertyGrid.card.info"), false),
            _ => ("\uE8FD", category, false)
        };
    }

    /// <summary>
    /// Builds one collapsible card: a clickable header with icon, title, field count and chevron,
    /// over a body with a field grid and a list of toggle rows.
    /// </summary>
    private FrameworkElement CreateCard(object selected, Section section, string category, List<PropertyDescriptor> properties)
    {
        var (iconGlyph, title, collapsed) = CardInfo(section, category, selected);
        var card = new Border { Padding = new Thickness(20, 16, 20, 8), Margin = new Thickness(0, 0, 0, 12) };
        card.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Card.Solid");
        card.Padding = new Thickness(20, 16, 20, 8);
        var iconChip = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 12, 0) };
        iconChip.SetResourceReference(Border.BackgroundProperty, "Rcm.Accent.Subtle");
        var icon = new TextBlock { Text = iconGlyph, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Rcm.Indicator");
        iconChip.Child = icon;
        var titleBlock = new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        titleBlock.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.Font.Display");
        titleBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        // The count covers every property in the group, both fields and toggles.
        var count = new TextBlock { Text = L.N("ui.propertyGrid.fieldCount", properties.Count), FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 1, 0, 0) };
        count.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorTertiaryBrush");
        var chevron = new TextBlock { Text = collapsed ? "\uE70D" : "\uE70E", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        chevron.SetResourceReference(TextBlock.FontFamilyProperty, "Rcm.IconFont");
        chevron.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        // the whole card header acts as the expand/collapse button, not just the small chevron icon in its corner.
        var header = new DockPanel { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 14), Cursor = Cursors.Hand };
        DockPanel.SetDock(iconChip, Dock.Left);
        DockPanel.SetDock(chevron, Dock.Right);
        header.Children.Add(iconChip);
        header.Children.Add(chevron);
        header.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { titleBlock, count } });

        var fieldsGrid = new Grid();
        var fields = new List<FrameworkElement>();
        var toggles = new StackPanel();
        foreach (var property in properties)
        {
            // Writable bools become switch rows under the grid; read-only bools, and all bools in
            // read-only mode, are shown as text fields.
            if (property.PropertyType == typeof(bool) && !_readOnly && !property.IsReadOnly)
            {
                toggles.Children.Add(CreateToggleRow(selected, property));
            }
            else
            {
                fields.Add(CreateField(selected, property));
            }
        }

        LayoutFields(fieldsGrid, fields);
        // Registered so the size handler can re-flow this card when the column count changes.
        _fieldGrids.Add((fieldsGrid, fields));
        var body = new StackPanel { Children = { fieldsGrid, toggles } };
        // Space between the grid and the toggles is added only when both are present.
        if (toggles.Children.Count > 0 && fields.Count > 0)
        {
            toggles.Margin = new Thickness(0, 2, 0, 6);
        }

        body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        if (collapsed)
        {
            header.Margin = new Thickness(0, 0, 0, 8);
        }

        // Clicking anywhere on the header toggles the body, swaps the chevron, sets the gap under
        // the header (14 when open, 8 when closed) and plays an entrance animation on opening.
        header.MouseLeftButtonUp += (_, _) =>
        {
            var show = body.Visibility != Visibility.Visible;
            body.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = show ? "\uE70E" : "\uE70D";
            header.Margin = new Thickness(0, 0, 0, show ? 14 : 8);
            if (show)
            {
                Motion.PlayEntrance(body, 6);
            }
        };
        card.Child = new StackPanel { Children = { header, body } };
        return card;
    }

    // explicit grid: star columns + Auto rows, rebuilt for the current column count.
    private void LayoutFields(Grid grid, List<FrameworkElement> fields)
    {
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var i = 0; i < _columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var i = 0; i < fields.Count; i++)
        {
            // A new Auto row starts every _columns items; 5 fields in 2 columns give 3 rows, with
            // the last row using only column 0.
            if (i % _columns == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var f = fields[i];
            Grid.SetRow(f, i / _columns);
            Grid.SetColumn(f, i % _columns);
            // Inner gutters are 10 on each side of a column boundary, outer edges are 0, and the
            // bottom spacing is 14; with one column both sides are 0.
            f.Margin = new Thickness(i % _columns == 0 ? 0 : 10, 0, i % _columns == _columns - 1 ? 0 : 10, 14);
            grid.Children.Add(f);
        }
    }

    /// <summary>
    /// Builds a card field from a label, an editor, a hidden inline error line and, if there is
    /// one, a description caption.
    /// </summary>
    private FrameworkElement CreateField(object selected, PropertyDescriptor property)
    {
        var panel = new StackPanel();
        var label = new TextBlock { Text = property.DisplayName, Margin = new Thickness(0, 0, 0, 6), FontSize = 13 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        panel.Children.Add(label);
        var error = new TextBlock { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0), FontSize = 12 };
        error.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.ErrorText");
        FrameworkElement editor;
        // Handles read-only fields here, not in CreateEditor, so in cards they show as borderless
        // wrapping text.
        if (_readOnly || property.IsReadOnly)
        {
            var value = new TextBox { IsReadOnly = true, Text = Text(selected, property), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0), TextWrapping = TextWrapping.Wrap, FontSize = 14 };
            value.SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");
            _refreshers.Add(() => value.Text = Text(selected, property));
            editor = value;
        }
        else
        {
            // The callback shows the message inline and hides the line again when it is called
            // with null.
            editor = CreateEditor(selected, property, message =>
            {
                error.Text = message ?? "";
                error.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
            });
        }

        panel.Children.Add(editor);
        panel.Children.Add(error);
        if (!string.IsNullOrWhiteSpace(property.Description))
        {
            var help = new TextBlock { Text = property.Description, Margin = new Thickness(0, 5, 0, 0) };
            help.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Text.Caption");
            panel.Children.Add(help);
        }

        return panel;
    }

    /// <summary>
    /// Builds a switch row whose content is the title plus optional description; clicks commit the
    /// bool at once.
    /// </summary>
    private FrameworkElement CreateToggleRow(object selected, PropertyDescriptor property)
    {
        var text = new StackPanel();
        var title = new TextBlock { Text = property.DisplayName, TextWrapping = TextWrapping.Wrap };
        title.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");
        text.Children.Add(title);
        if (!string.IsNullOrWhiteSpace(property.Description))
        {
            var help = new TextBlock { Text = property.Description, Margin = new Thickness(0, 2, 0, 0) };
            help.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.Text.Caption");
            text.Children.Add(help);
        }

        var check = new CheckBox { Content = text, IsChecked = (bool?)property.GetValue(selected) ?? false, HorizontalAlignment = HorizontalAlignment.Stretch };
        check.SetResourceReference(FrameworkElement.StyleProperty, "Rcm.ToggleSwitch");
        var loading = false;
        // loading is true only while the refresher writes IsChecked, and no commit happens in that
        // window.
        check.Click += (_, _) =>
        {
            if (!loading)
            {
                Commit(selected, property, check.IsChecked ?? false);
            }
        };
        _refreshers.Add(() =>
        {
            loading = true;
            // A null stored value shows as off.
            check.IsChecked = (bool?)property.GetValue(selected) ?? false;
            loading = false;
        });
        var card = new Border { Padding = new Thickness(0, 10, 0, 10), BorderThickness = new Thickness(0, 1, 0, 0), Child = check };
        card.SetResourceReference(Border.BorderBrushProperty, "Rcm.Stroke.Subtle");
        return card;
    }

    /// <summary>
    /// Gets the display text used both to fill editors and to decide whether an edit changed
    /// anything.
    /// </summary>
    private string Text(object selected, PropertyDescriptor property)
    {
        var value = property.GetValue(selected);
        try
        {
            // Uses the converter's text, then ToString when there is no converter or it returns
            // null, and "" for a null value.
            return property.Converter?.ConvertToString(value) ?? value?.ToString() ?? "";
        }
        catch (NotSupportedException)
        {
            // A converter that cannot produce text falls back to ToString here instead of failing
            // the editor.
            return value?.ToString() ?? "";
        }
    }
}
