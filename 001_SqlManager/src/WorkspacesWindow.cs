/*
 * Modal WPF dialog, built entirely in code, for editing a list of workspaces that the caller hands
 * in. A name-sorted list on the left drives an editor on the right. Selecting an item rebuilds the
 * editor. The editor's handlers write name, colour, note, connection profiles, active profile and
 * favourite queries straight into that Workspace object, and patch the visible list item in place.
 * Save first checks that every name is non-empty and unique, then writes the whole list through
 * WorkspaceStore.Save. Switch does the same save and also records the chosen workspace. Result,
 * SwitchTo and CurrentName expose the outcome.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static SqlManager.SqlensView;

namespace SqlManager;

/// <summary>
/// Zarządzanie przestrzeniami roboczymi: spis z lewej, po prawej edytor zaznaczonej — nazwa, kolor,
/// notatka, jakie połączenia ma otworzyć i które ulubione zapytania z biblioteki mają się pokazać — plus
/// przełączenie jednym kliknięciem.
/// </summary>
public sealed class WorkspacesWindow : Window
{
    /// <summary>
    /// This is the caller's list itself, not a copy. Editor handlers, AddNew and DeleteSelected
    /// change it in place, and Result hands the same instance back.
    /// </summary>
    private readonly List<Workspace> _list;
    /// <summary>
    /// Invoked only when a workspace is created from the current state. AddNew takes the tabs,
    /// selected tab, profiles and active profile from what it returns.
    /// </summary>
    private readonly Func<Workspace> _snapshot;
    /// <summary>
    /// Connection profiles and library queries are read once, when the window is constructed. Every
    /// editor built afterwards uses these same lists.
    /// </summary>
    private readonly List<ConnectionProfile> _profiles = ConnectionStore.Load();
    private readonly List<LibraryQuery> _queries = QueryLibrary.All();
    private readonly ListBox _items;
    private readonly ContentControl _editor;
    private readonly Button _switch, _delete;
    /// <summary>
    /// The workspace whose editor is shown, or null when the list is empty. RefreshActiveCombo and
    /// RenderFavorites dereference it with '!', so they rely on Select having set it before Editor
    /// runs.
    /// </summary>
    private Workspace? _selected;
    /// <summary>
    /// Replaced on every Editor call, so it points at the name box of the workspace currently
    /// shown. Warn and AddNew focus it.
    /// </summary>
    private TextBox? _nameBox;
    /// <summary>
    /// Looked up by name once at construction and then compared by reference. This lets a rename of
    /// the current workspace still be recognised after its name has changed.
    /// </summary>
    private readonly Workspace? _current;

    /// <summary>Nazwa bieżącej przestrzeni.</summary>
    public string? CurrentName { get; private set; }

    /// <summary>Przestrzeń, na którą poprosiłeś się przełączyć (ustawiona, gdy okno zamknięto przełączeniem).</summary>
    public Workspace? SwitchTo { get; private set; }

    /// <summary>
    /// The same instance as the list passed to the constructor, including all in-memory edits.
    /// </summary>
    public List<Workspace> Result => _list;

    public WorkspacesWindow(DependencyObject? owner, List<Workspace> list, string? current, Func<Workspace> snapshot, bool startNew = false)
    {
        _list = list;
        _snapshot = snapshot;
        CurrentName = current;
        _current = WorkspaceStore.Find(_list, current);
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);
        Title = "Przestrzenie robocze";
        Width = 980;
        Height = 680;
        MinWidth = 760;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var header = new DockPanel { Margin = new Thickness(18, 14, 18, 10) };
        var icon = new TextBlock { Text = "\uE821", FontFamily = IconFont, FontSize = 24, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        DockPanel.SetDock(icon, Dock.Left);
        header.Children.Add(icon);
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = "Przestrzenie robocze", FontSize = 18, FontWeight = FontWeights.SemiBold });
        var sub = new TextBlock
        {
            Text = "Osobny zestaw zakładek, połączeń i ulubionych zapytań dla każdego klienta albo projektu – przełączany "
                 + "jednym kliknięciem. Zakładki zapisują się same przy przełączaniu.",
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        sub.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        titles.Children.Add(sub);
        header.Children.Add(titles);

        // lewy panel: spis + Nowa / Usuń
        _items = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        ScrollViewer.SetHorizontalScrollBarVisibility(_items, ScrollBarVisibility.Disabled);
        // SelectionChanged is the only path from the list to the editor. A null SelectedItem, as
        // after Items.Clear, passes null to Select.
        _items.SelectionChanged += (_, _) => Select((_items.SelectedItem as ListBoxItem)?.Tag as Workspace);
        _items.MouseDoubleClick += (_, e) =>
        {
            // ContainerFromElement checks that the double-click came from inside a list item.
            // Double-clicking blank space or the scrollbar therefore doesn't switch.
            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(_items, d) is ListBoxItem)
            {
                DoSwitch();
            }
        };

        var add = ToolButton("\uE710", "Nowa", "Nowa przestrzeń – pusta albo z bieżących zakładek i połączeń");
        add.Click += (_, _) => ShowNewMenu(add);
        _delete = ToolButton("\uE74D", "Usuń", "Usuń wybraną przestrzeń (zakładki bieżącej przestrzeni zostają otwarte)");
        _delete.Click += (_, _) => DeleteSelected();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 8, 6, 8) };
        toolbar.Children.Add(add);
        toolbar.Children.Add(_delete);

        DockPanel.SetDock(toolbar, Dock.Bottom);
        // The toolbar is docked to the bottom and _items is added after it, so the list, as the
        // DockPanel's last child, fills the remaining height.
        var left = new Border
        {
            Child = new DockPanel { Children = { toolbar, _items } },
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(8, 0, 8, 0)
        };
        left.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        // prawy panel: edytor zaznaczonej
        _editor = new ContentControl { Margin = new Thickness(18, 0, 18, 0) };
        var body = new Grid();
        // The list column is a fixed 290 pixels and the editor takes the remaining width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_editor, 1);
        body.Children.Add(left);
        body.Children.Add(_editor);

        var bodyFrame = new Border { Child = body, BorderThickness = new Thickness(0, 1, 0, 1), Padding = new Thickness(0, 10, 0, 10) };
        bodyFrame.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        _switch = new Button { Content = IconText("\uE8AB", "Przełącz na tę przestrzeń"), Style = Application.Current.TryFindResource("PrimaryButton") as Style, Margin = new Thickness(0, 0, 8, 0) };
        _switch.Click += (_, _) => DoSwitch();
        var save = new Button { Content = "Zapisz", Style = Application.Current.TryFindResource("ToolButton") as Style, Margin = new Thickness(0, 0, 8, 0), MinWidth = 90 };
        // Save closes the dialog only when validation and WorkspaceStore.Save both succeed;
        // otherwise the dialog stays open behind the message shown.
        save.Click += (_, _) => { if (TrySave()) { DialogResult = true; } };
        // IsCancel lets Esc and this button close the dialog without writing to the store. Edits
        // already written into the Workspace objects are not reverted here.
        var cancel = new Button { Content = "Anuluj", Style = Application.Current.TryFindResource("ToolButton") as Style, IsCancel = true, MinWidth = 90 };
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(18, 12, 18, 14) };
        footer.Children.Add(_switch);
        footer.Children.Add(save);
        footer.Children.Add(cancel);

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        // bodyFrame is added last, so the DockPanel stretches it between header and footer.
        root.Children.Add(bodyFrame);
        Content = root;

        // Initially selects the workspace named by current. If current is null or matches nothing,
        // the first list entry is selected instead.
        RefreshList(WorkspaceStore.Find(_list, current) ?? _list.FirstOrDefault());
        // The menu is opened in Loaded, once the window and its Add button are laid out, because
        // the ContextMenu is placed relative to that button.
        Loaded += (_, _) => { if (startNew) { ShowNewMenu(add); } };
        // PreviewKeyDown runs before the focused control sees the key. So Ctrl+Enter switches even
        // inside the multi-line note box, and Handled keeps the newline out of it.
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Enter: przełącz
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DoSwitch();
            }
        };
    }

    /// <summary>
    /// Rebuilds every item, sorted by name case-insensitively in the current culture, and reselects
    /// the given workspace by reference, or the first item if it is gone. Clearing and reselecting
    /// raise SelectionChanged, so the editor on the right is rebuilt too.
    /// </summary>
    private void RefreshList(Workspace? select)
    {
        _items.Items.Clear();
        foreach (var w in _list.OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            _items.Items.Add(ListItem(w));
        }
        _items.SelectedItem = _items.Items.OfType<ListBoxItem>().FirstOrDefault(i => ReferenceEquals(i.Tag, select)) ?? _items.Items.OfType<ListBoxItem>().FirstOrDefault();
        // When nothing was selected before, as at construction, setting SelectedItem to null
        // raises no SelectionChanged. Select(null) is therefore called directly, to show the empty
        // state and disable Switch and Delete.
        if (_items.Items.Count == 0)
        {
            Select(null);
        }
    }

    /// <summary>
    /// Layout: a colour dot in column 0, and a StackPanel in column 1 holding the name row (name
    /// TextBlock first) and the summary. The name editor and the colour swatches reach into this
    /// exact structure to update the selected item. Any change here must keep the dot as the first
    /// Border and the name as the first child of the first StackPanel's first child.
    /// </summary>
    private ListBoxItem ListItem(Workspace w)
    {
        // The 'bieżąca' badge is decided here, by case-insensitive name match, and changes only
        // when the list is rebuilt.
        var current = w.Name.Equals(CurrentName, StringComparison.CurrentCultureIgnoreCase);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var dot = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6), Background = ColorBrush(w.Color), Margin = new Thickness(0, 4, 10, 0), VerticalAlignment = VerticalAlignment.Top };
        var text = new StackPanel();
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(new TextBlock { Text = w.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        if (current)
        {
            var badge = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
            var b = new TextBlock { Text = "bieżąca", FontSize = 10.5, FontWeight = FontWeights.SemiBold };
            b.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            badge.Child = b;
            nameRow.Children.Add(badge);
        }
        text.Children.Add(nameRow);
        var summary = new TextBlock { Text = w.Summary, FontSize = 11.5, Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        summary.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        text.Children.Add(summary);
        Grid.SetColumn(text, 1);
        grid.Children.Add(dot);
        grid.Children.Add(text);
        // Tag carries the Workspace, and both selection and double-click read it back from here.
        return new ListBoxItem { Content = grid, Tag = w, Padding = new Thickness(8, 6, 8, 6), MinHeight = 0, ToolTip = w.Note };
    }

    /// <summary>
    /// Both menu entries go through AddNew. They differ only in whether the current tabs and
    /// connections are taken over.
    /// </summary>
    private void ShowNewMenu(FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        var blank = new MenuItem { Header = "Pusta przestrzeń", ToolTip = "Jedna nowa zakładka, bez połączeń do otwarcia" };
        blank.Click += (_, _) => AddNew(false);
        var fromCurrent = new MenuItem { Header = "Z bieżących zakładek i połączeń", ToolTip = "Kopia obecnie otwartych zakładek oraz połączonych serwerów" };
        fromCurrent.Click += (_, _) => AddNew(true);
        menu.Items.Add(blank);
        menu.Items.Add(fromCurrent);
        menu.IsOpen = true;
    }

    private void AddNew(bool fromCurrent)
    {
        var name = "Nowa przestrzeń";
        var n = 2;
        // Finds the first free default name. For example, with 'Nowa przestrzeń' and 'Nowa
        // przestrzeń 2' taken, the loop stops at 'Nowa przestrzeń 3'.
        while (WorkspaceStore.Find(_list, name) is not null)
        {
            name = $"Nowa przestrzeń {n}";
            n++;
        }
        // The colour cycles through the palette using the count before adding. With 3 existing
        // workspaces the new one gets Palette[3 % Palette.Length], wrapping back to the start once
        // the count reaches the palette length.
        var w = new Workspace { Name = name, Color = WorkspaceStore.Palette[_list.Count % WorkspaceStore.Palette.Length] };
        // Only tabs, selected tab, profiles and active profile come from the snapshot; note and
        // favourites keep the Workspace defaults.
        if (fromCurrent)
        {
            var snap = _snapshot();
            w.Tabs = snap.Tabs;
            w.SelectedTab = snap.SelectedTab;
            w.Profiles = snap.Profiles;
            w.ActiveProfile = snap.ActiveProfile;
        }
        _list.Add(w);
        // RefreshList selects the new workspace, which builds its editor and a new _nameBox.
        RefreshList(w);
        // Focus is deferred to Input priority so the freshly built name box is in the visual tree
        // first. Selecting all its text lets the user overwrite the default name just by typing.
        Dispatcher.BeginInvoke(() => { if (_nameBox is not null) { _nameBox.Focus(); _nameBox.SelectAll(); } }, DispatcherPriority.Input);
    }

    private void DeleteSelected()
    {
        var w = _selected;
        if (w is null)
        {
            return;
        }
        var current = w.Name.Equals(CurrentName, StringComparison.CurrentCultureIgnoreCase);
        var msg = $"Usunąć przestrzeń „{w.Name}” ({w.Summary})?"
            + (current ? "\n\nTo bieżąca przestrzeń – jej zakładki zostaną otwarte jako zwykłe zakładki." : "\n\nZapisane w niej zakładki zostaną utracone.");
        // The dialog defaults to No, so pressing Enter by accident keeps the workspace.
        if (MessageBox.Show(this, msg, Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // Only the in-memory list changes here; the store is written later, on Save or Switch.
        _list.Remove(w);
        if (current)
        {
            CurrentName = null; // zakładki zostają otwarte jako zwykłe
        }
        RefreshList(_list.FirstOrDefault());
    }

    /// <summary>
    /// This is the only place that sets _selected. Rebuilding the editor from scratch rebinds all
    /// shared editor fields to the new workspace.
    /// </summary>
    private void Select(Workspace? w)
    {
        _selected = w;
        _switch.IsEnabled = _delete.IsEnabled = w is not null;
        _editor.Content = w is null ? EmptyState() : Editor(w);
    }

    private FrameworkElement EmptyState()
    {
        var back = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, MaxWidth = 420 };
        var icon = new TextBlock { Text = "\uE821", FontFamily = IconFont, FontSize = 44, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
        back.Children.Add(icon);
        back.Children.Add(new TextBlock { Text = "Brak przestrzeni roboczych", FontSize = 17, FontWeight = FontWeights.SemiBold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 4) });
        var hint = new TextBlock
        {
            Text = "Utwórz przestrzeń dla klienta: jego połączenia, zakładki z zapytaniami i ulubione zapytania z biblioteki. "
                 + "Najprościej – „Nowa › Z bieżących zakładek i połączeń”.",
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        back.Children.Add(hint);
        return back;
    }

    /// <summary>
    /// Every handler created here captures w and writes straight into it, so edits are live on the
    /// Workspace in _list with no separate buffer. It also reassigns _nameBox, note, active,
    /// filter, hint, onlyFav and favList. RefreshActiveCombo, RenderFavorites and UpdateCount read
    /// those fields, so they work only after this has run for the current selection.
    /// </summary>
    private FrameworkElement Editor(Workspace w)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label("NAZWA"));
        _nameBox = new TextBox { Text = w.Name, FontSize = 15, Padding = new Thickness(6, 4, 6, 4) };
        _nameBox.TextChanged += (_, _) =>
        {
            var was = w.Name;
            // Names are stored trimmed. A name of only spaces becomes empty, which TrySave
            // rejects.
            w.Name = _nameBox.Text.Trim();
            // CurrentName follows a rename only for the workspace that was current when the window
            // opened, and only while CurrentName still held its previous name. For example,
            // renaming 'Klient A' to 'Klient B' makes CurrentName 'Klient B'.
            if (ReferenceEquals(w, _current) && was.Equals(CurrentName, StringComparison.CurrentCultureIgnoreCase))
            {
                CurrentName = w.Name;
            }
            // zmienić nazwę na miejscu w spisie, bez pełnego odświeżenia (które weszłoby w pole tekstowe)
            if (_items.SelectedItem is ListBoxItem li && li.Content is Grid g && g.Children.OfType<StackPanel>().FirstOrDefault()?.Children[0] is StackPanel nr && nr.Children[0] is TextBlock tb)
            {
                tb.Text = w.Name;
            }
        };
        panel.Children.Add(_nameBox);

        panel.Children.Add(Label("KOLOR"));
        var swatches = new WrapPanel();
        // One round swatch per palette colour. The swatch equal to w.Color (ordinal, ignoring
        // case) gets a TextBrush border; the rest get PanelBrush, which blends into the
        // background.
        foreach (var c in WorkspaceStore.Palette)
        {
            var sw = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13),
                Background = ColorBrush(c),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(3)
            };
            void mark()
            {
                sw.SetResourceReference(Border.BorderBrushProperty, w.Color.Equals(c, StringComparison.OrdinalIgnoreCase) ? "TextBrush" : "PanelBrush");
            }
            mark();
            // A click stores the palette string and re-marks every swatch by reference, so only
            // this one is outlined. It also recolours the dot of the selected list item, which is
            // the first Border in that item's Grid.
            sw.MouseLeftButtonUp += (_, _) =>
            {
                w.Color = c;
                foreach (var other in swatches.Children.OfType<Border>())
                {
                    other.SetResourceReference(Border.BorderBrushProperty, ReferenceEquals(other, sw) ? "TextBrush" : "PanelBrush");
                }
                if (_items.SelectedItem is ListBoxItem li && li.Content is Grid g && g.Children.OfType<Border>().FirstOrDefault() is Border dot)
                {
                    dot.Background = ColorBrush(c);
                }
            };
            swatches.Children.Add(sw);
        }
        panel.Children.Add(swatches);

        panel.Children.Add(Label("NOTATKA"));
        note = new TextBox { Text = w.Note ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 46, MaxHeight = 90, Padding = new Thickness(6, 4, 6, 4), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // A blank or whitespace-only note is stored as null rather than an empty string. The list
        // item's tooltip is built from Note.
        note.TextChanged += (_, _) => w.Note = note.Text.Trim().Length > 0 ? note.Text.Trim() : null;
        panel.Children.Add(note);

        // Example: with 8 tabs the line reads 'Zakładki: 8 – ', then the first six titles, then
        // '…'. With no tabs it reads just 'Zakładki: 0'.
        var stateLine = new TextBlock
        {
            Text = $"Zakładki: {w.Tabs.Count}" + (w.Tabs.Count > 0 ? " – " + string.Join(", ", w.Tabs.Take(6).Select(t => t.Title)) + (w.Tabs.Count > 6 ? "…" : "") : "")
                   + ". Zakładki zapisują się same, gdy przełączasz się na inną przestrzeń.",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };
        stateLine.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        panel.Children.Add(stateLine);

        panel.Children.Add(Label("POŁĄCZENIA OTWIERANE PO PRZEŁĄCZENIU"));
        active = new ComboBox { MinWidth = 220, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
        var picker = new WrapPanel();
        if (_profiles.Count == 0)
        {
            picker.Children.Add(Muted("Brak zapisanych połączeń – dodaj je w Menedżerze połączeń."));
        }
        foreach (var p in _profiles)
        {
            // Each saved profile becomes a checkbox, ticked when its name appears in w.Profiles
            // ignoring case.
            var cb = new CheckBox { MinWidth = 0, Margin = new Thickness(0, 4, 18, 2), IsChecked = w.Profiles.Contains(p.Name, StringComparer.OrdinalIgnoreCase) };
            // nazwa połączenia wyróżniona kolorem jego środowiska (prod/test/dev…) – żeby widzieć, co przestrzeń otworzy
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new TextBlock { Text = p.Name });
            var envBrush = EnvInfo.Brush(p.Env);
            // EnvInfo.Brush can return null, and then no environment badge is drawn.
            if (envBrush is not null)
            {
                stack.Children.Add(new Border
                {
                    Background = envBrush,
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(6, 1, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = EnvInfo.Short(p.Env), Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeights.Bold }
                });
            }
            cb.Content = stack;
            cb.ToolTip = p.Name + " – " + p.Server;
            // Checked adds the name only if it is absent, so ticking never creates
            // case-insensitive duplicates. Unchecked removes every case-insensitive match. Both
            // refresh the active-connection combo, whose choices are exactly w.Profiles.
            cb.Checked += (_, _) =>
            {
                if (!w.Profiles.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                {
                    w.Profiles.Add(p.Name);
                }
                RefreshActiveCombo();
            };
            cb.Unchecked += (_, _) =>
            {
                w.Profiles.RemoveAll(n => n.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                RefreshActiveCombo();
            };
            picker.Children.Add(cb);
        }
        // połączenia, których nie ma (już) w menedżerze – wyróżnione kolorem i do odhaczenia
        foreach (var orphan in w.Profiles.Where(n => !_profiles.Any(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            var name = orphan;
            var cb = new CheckBox { MinWidth = 0, Margin = new Thickness(0, 4, 18, 2), IsChecked = true, Content = name + " (brak w menedżerze)" };
            cb.SetResourceReference(Control.ForegroundProperty, "WarnFgBrush");
            cb.Unchecked += (_, _) =>
            {
                w.Profiles.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                RefreshActiveCombo();
            };
            picker.Children.Add(cb);
        }

        panel.Children.Add(picker);
        var activeRow = new StackPanel { Orientation = Orientation.Horizontal };
        var activeLabel = new TextBlock { Text = "Aktywne po przełączeniu:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 8, 0) };
        activeLabel.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        activeRow.Children.Add(activeLabel);
        activeRow.Children.Add(active);
        panel.Children.Add(activeRow);
        // The combo is filled before its SelectionChanged handler is attached, so merely opening
        // the editor doesn't write ActiveProfile. Later refreshes from the checkboxes do write it,
        // e.g. when the active profile is unticked and the selection falls back to the first
        // remaining one.
        RefreshActiveCombo();
        // Clearing the items produces a null selection, which the 'is string' test ignores, so
        // ActiveProfile isn't wiped during a refresh.
        active.SelectionChanged += (_, _) => { if (active.SelectedItem is string n) { w.ActiveProfile = n; } };

        panel.Children.Add(Label("ULUBIONE ZAPYTANIA (Z BIBLIOTEKI)"));
        filter = new TextBox { Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(0, 0, 0, 6), ToolTip = "Filtr: nazwa, folder albo opis" };
        // The hint lies over the filter box and ignores hit testing, so clicks reach the TextBox.
        // It is hidden whenever the filter has text.
        hint = new TextBlock { Text = "Szukaj w bibliotece…", IsHitTestVisible = false, Margin = new Thickness(9, 4, 0, 0) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        var filterGrid = new Grid();
        filterGrid.Children.Add(filter);
        filterGrid.Children.Add(hint);
        onlyFav = new CheckBox { Content = "Tylko zaznaczone", MinWidth = 0, Margin = new Thickness(12, 0, 0, 6), VerticalAlignment = VerticalAlignment.Center };
        var header = new DockPanel
        {
            Children =
            {
                onlyFav,
                filterGrid
            }
        };
        // onlyFav docks right and filterGrid, as the last child, takes the rest of the row.
        DockPanel.SetDock(onlyFav, Dock.Right);
        panel.Children.Add(header);
        favList = new StackPanel();
        var scroll = new ScrollViewer { Content = favList, MaxHeight = 210, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var box = new Border { Child = scroll, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 4, 8, 4) };
        box.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        box.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        panel.Children.Add(box);
        favCount = new TextBlock { FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        favCount.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        panel.Children.Add(favCount);
        filter.TextChanged += (_, _) => { hint.Visibility = filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; RenderFavorites(); };
        onlyFav.Checked += (_, _) => RenderFavorites();
        onlyFav.Unchecked += (_, _) => RenderFavorites();
        // 'Tylko zaznaczone' starts ticked when the workspace already has favourites, and setting
        // it raises Checked, which renders the list. When it stays unticked no event fires, so the
        // explicit RenderFavorites below fills the list.
        onlyFav.IsChecked = w.Favorites.Count > 0;
        RenderFavorites();
        UpdateCount();

        return new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) };
    }

    private TextBox? note, filter;
    private TextBlock? favCount, hint;
    private StackPanel? favList;
    private ComboBox? active;
    private CheckBox? onlyFav;

    private bool TrySave()
    {
        // Validation covers the whole list, not just the selected workspace. The first empty name
        // or duplicate stops the save and Warn jumps to that workspace; duplicates are compared
        // case-insensitively, so 'Klient' and 'klient' clash.
        foreach (var w in _list)
        {
            if (w.Name.Length == 0)
            {
                Warn("Każda przestrzeń musi mieć nazwę.", w);
                return false;
            }
            if (_list.Count(x => x.Name.Equals(w.Name, StringComparison.CurrentCultureIgnoreCase)) > 1)
            {
                Warn("Nazwa „" + w.Name + "” powtarza się – nazwy przestrzeni muszą być różne.", w);
                return false;
            }
        }
        // On a failed write the message is shown and false keeps the dialog open, with all edits
        // still in memory.
        try
        {
            WorkspaceStore.Save(_list);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Nie udało się zapisać przestrzeni: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// RefreshList rebuilds the list and selects w, which builds a new editor. _nameBox therefore
    /// belongs to the offending workspace and gets focus once the message box is closed.
    /// </summary>
    private void Warn(string text, Workspace w)
    {
        RefreshList(w);
        MessageBox.Show(this, text, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        _nameBox?.Focus();
    }

    /// <summary>
    /// Shared by the Switch button, double-click and Ctrl+Enter. Switching always saves first, and
    /// SwitchTo is set only when that save succeeds; DialogResult true with SwitchTo null means the
    /// dialog ended through Save.
    /// </summary>
    private void DoSwitch()
    {
        var w = _selected;
        if (w is null || !TrySave())
        {
            return;
        }
        SwitchTo = w;
        DialogResult = true;
    }

    /// <summary>
    /// Rebuilds the choices from the selected workspace's profiles. It reselects ActiveProfile if
    /// that is still among them, otherwise the first; with no profiles nothing is selected. The
    /// combo is enabled only with two or more profiles, since one or none leaves nothing to choose.
    /// </summary>
    private void RefreshActiveCombo()
    {
        if (active is null)
        {
            return;
        }
        active.Items.Clear();
        foreach (string n in _selected!.Profiles)
        {
            active.Items.Add(n);
        }
        active.SelectedItem = _selected.Profiles.FirstOrDefault(p => p.Equals(_selected.ActiveProfile, StringComparison.OrdinalIgnoreCase)) ?? _selected.Profiles.FirstOrDefault();
        active.IsEnabled = _selected.Profiles.Count > 1;
    }

    /// <summary>
    /// Rebuilds the whole favourites list on every filter keystroke or toggle. Rows are filtered by
    /// 'only ticked' and by a case-insensitive substring of name, folder or description, ordered
    /// ticked first, then by folder, then by name, and capped at 300. Example: filter 'faktur' with
    /// the toggle off lists every query containing it in any of the three fields, with favourites
    /// on top.
    /// </summary>
    private void RenderFavorites()
    {
        var w = _selected!;
        favList!.Children.Clear();
        var f = filter!.Text.Trim();
        var rows = _queries
            .Where(q => onlyFav!.IsChecked != true || w.Favorites.Contains(q.Id))
            .Where(q => f.Length == 0 || q.Name.Contains(f, StringComparison.CurrentCultureIgnoreCase) || q.Folder.Contains(f, StringComparison.CurrentCultureIgnoreCase) || (q.Description?.Contains(f, StringComparison.CurrentCultureIgnoreCase) ?? false))
            .OrderByDescending(q => w.Favorites.Contains(q.Id))
            .ThenBy(q => q.Folder)
            .ThenBy(q => q.Name)
            .Take(300)
            .ToList();
        foreach (var query in rows)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(new TextBlock { Text = query.Name });
            var meta = new TextBlock { Text = (query.Folder.Length > 0 ? "  ·  " + query.Folder : "") + (query.BuiltIn ? "  ·  wbudowane" : ""), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            meta.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            stack.Children.Add(meta);
            var cb = new CheckBox
            {
                Content = stack,
                MinWidth = 0,
                Margin = new Thickness(0, 3, 0, 3),
                IsChecked = w.Favorites.Contains(query.Id),
                ToolTip = query.Description
            };
            // Ticking adds the query Id only once; unticking removes it. The list isn't
            // re-rendered, so a row unticked while 'Tylko zaznaczone' is on stays visible until
            // the next render.
            cb.Checked += (_, _) =>
            {
                if (!w.Favorites.Contains(query.Id))
                {
                    w.Favorites.Add(query.Id);
                }
                UpdateCount();
            };
            cb.Unchecked += (_, _) =>
            {
                w.Favorites.Remove(query.Id);
                UpdateCount();
            };
            favList.Children.Add(cb);
        }
        // The message distinguishes an empty library from a filter that matches nothing.
        if (rows.Count == 0)
        {
            favList.Children.Add(Muted(_queries.Count == 0 ? "Biblioteka jest pusta." : "Nic nie pasuje do filtra."));
        }
    }

    private void UpdateCount()
    {
        // Shows either the plain hint or the number of ticked favourites; a count of 0 also covers
        // the case where nothing is selected.
        var n = _selected?.Favorites.Count ?? 0;
        favCount!.Text = n == 0 ? "Ulubione pokażą się w menu przestrzeni i na górze palety poleceń (Ctrl+P)." : $"Zaznaczone: {n} – w menu przestrzeni i na górze palety poleceń (Ctrl+P).";
    }

    /// <summary>
    /// Null or empty input falls back to the first palette colour. Anything BrushConverter can't
    /// parse yields SteelBlue instead of an exception. The brush is frozen, which makes it
    /// immutable and usable across threads.
    /// </summary>
    internal static Brush ColorBrush(string? hex)
    {
        try
        {
            var brush = (Brush)new BrushConverter().ConvertFromString(string.IsNullOrEmpty(hex) ? WorkspaceStore.Palette[0] : hex)!;
            brush.Freeze();
            return brush;
        }
        catch
        {
            return Brushes.SteelBlue;
        }
    }

    /// <summary>
    /// Font fallback list: glyphs are drawn from the first of the two families that is installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Section caption above each editor field; the top margin spaces the sections apart.
    /// </summary>
    private static TextBlock Label(string text)
    {
        var l = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 5) };
        l.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        return l;
    }

    /// <summary>
    /// Wrapped, subdued text used for notices in empty lists.
    /// </summary>
    private static TextBlock Muted(string text)
    {
        var l = new TextBlock { Text = text, FontSize = 12, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
        l.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        return l;
    }

    private static StackPanel IconText(string glyph, string text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Glyph-plus-caption button. The ToolButton style is looked up at run time; if that resource
    /// is missing, TryFindResource returns null and the default button look applies.
    /// </summary>
    private static Button ToolButton(string glyph, string text, string tip)
    {
        return new Button { Content = IconText(glyph, text), ToolTip = tip, Margin = new Thickness(0, 0, 6, 0), Style = Application.Current.TryFindResource("ToolButton") as Style };
    }
}
