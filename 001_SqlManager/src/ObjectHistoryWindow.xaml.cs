/*
 * Builds, entirely in code, a window that lists saved versions of database objects, compares them
 * line by line and manages where and how versions are stored, including Git and GitHub settings.
 * With a non-empty object name the window is fixed to that one object; otherwise it lists every
 * object, with a text search and server and database combos. Reload reads all versions from
 * ObjectVersionStore on a background task and groups them into rows. ApplyFilter then narrows the
 * rows, ShowVersions and SetVersions fill the version grid, and ShowDiff renders the comparison.
 * The window subscribes to store, theme and push events and removes those handlers when it closes.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Clipboard = System.Windows.Clipboard;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ListBox = System.Windows.Controls.ListBox;
using TextBox = System.Windows.Controls.TextBox;

namespace SqlManager;

/// <summary>Okno historii wersji obiektów bazy danych: lista obiektów, lista ich wersji i porównanie tekstowe.</summary>
public sealed partial class ObjectHistoryWindow : Window
{
    /// <summary>
    /// Sentinel first item in both filter combos, meaning no restriction; filters compare against
    /// it by reference before comparing names.
    /// </summary>
    private const string All = "(wszystkie)";
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Callback that receives a tab title and script text; OpenAsScript hands it a restore script
    /// and never runs SQL itself.
    /// </summary>
    private readonly Action<string, string> _openScript;
    /// <summary>
    /// Filter values passed to the constructor. A null value matches anything in Eq, and the server
    /// and database values also seed the combos on the first fill.
    /// </summary>
    private readonly string? _fServer, _fDatabase, _fSchema, _fName;
    /// <summary>
    /// True when an object name was given. It switches the layout to the single-object variant and
    /// makes ApplyFilter pick versions directly instead of going through object rows.
    /// </summary>
    private readonly bool _fixed;

    /// <summary>
    /// Every version read by the last Reload, unfiltered; the fixed variant filters this list
    /// directly.
    /// </summary>
    private List<ObjectVersion> _all = new();
    /// <summary>
    /// Versions grouped per server, database, schema and name, newest object first; the general
    /// variant filters these rows.
    /// </summary>
    private List<ObjectRow> _rows = new();
    /// <summary>
    /// _loading and _reloadPending serialise Reload calls. _comboUpdate mutes the combo
    /// SelectionChanged handlers while the code itself refills the combos.
    /// </summary>
    private bool _loading, _reloadPending, _comboUpdate;

    private readonly TextBox _search = new();
    private readonly ComboBox _serverCombo = new(), _dbCombo = new();
    private readonly TextBlock _count = new();
    private readonly DataGrid _objects, _versions;
    private readonly TextBlock _versionsTitle;
    private readonly ListBox _diff;
    private readonly TextEditor _text;
    private readonly TextBlock _diffTitle;
    private readonly CheckBox _ignoreWs;
    private readonly RadioButton _viewDiff, _viewText;
    private readonly TextBlock _status = new();
    private readonly DispatcherTimer _debounce;
    private readonly Border _settingsPanel;
    private readonly TextBox _folderBox;
    private readonly CheckBox _enabledBox, _gitBox;
    private readonly TextBlock _gitStatus;
    private readonly TextBlock _ghAccount, _ghRepo;
    private readonly Button _ghRepoBtn, _ghPushBtn, _ghOpenBtn;
    private readonly TextBlock _ghStatus;
    /// <summary>
    /// Server and database passed by the caller, used by Scope only as the last fallback when
    /// neither an object nor specific combo values pick a database.
    /// </summary>
    private readonly string? _curServer, _curDatabase;

    public ObjectHistoryWindow(DependencyObject owner, string? server, string? database,
        string? schema, string? name, Action<string, string> openScript,
        string? currentServer = null, string? currentDatabase = null)
    {
        SqlensHost.SetOwner(this, owner);
        _openScript = openScript;
        _curServer = currentServer;
        _curDatabase = currentDatabase;
        _fServer = server;
        _fDatabase = database;
        _fSchema = schema;
        _fName = name;
        // An empty name counts as not fixed, so passing "" opens the general browser.
        _fixed = !string.IsNullOrEmpty(name);

        Title = _fixed
            ? "Historia wersji – " + (schema is null ? "" : schema + ".") + name
            : "Historia wersji obiektów";
        Icon = SqlensHost.IconFor(owner);
        Width = _fixed ? 1100 : 1320;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        // ---- nagłówek ----
        UIElement header;
        // The fixed header shows the object identity and the version count; the general header
        // holds the search box, both combos and the count.
        if (_fixed)
        {
            var title = new TextBlock
            {
                Text = (schema ?? "?") + "." + name + (database is null ? "" : "   •   baza " + database) +
                       (server is null ? "" : "   •   serwer " + server),
                FontSize = 15, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(title);
            _count.Margin = new Thickness(14, 0, 0, 0);
            _count.VerticalAlignment = VerticalAlignment.Center;
            _count.SetResourceReference(ForegroundProperty, "MutedBrush");
            panel.Children.Add(_count);
            header = panel;
        }
        else
        {
            _search.Width = 300;
            _search.Padding = new Thickness(28, 5, 8, 5);
            _search.VerticalAlignment = VerticalAlignment.Center;
            // Each keystroke restarts the 250 ms debounce timer. Typing three letters within 250
            // ms therefore filters once, 250 ms after the last letter.
            _search.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
            var placeholder = new TextBlock
            {
                Text = "Szukaj obiektu, bazy, serwera…",
                Margin = new Thickness(29, 0, 0, 0),
                Style = (Style)Application.Current.FindResource("Placeholder")
            };
            // The placeholder sits over the text box in the same Grid cell and is hidden rather
            // than collapsed, so the layout does not shift while typing.
            _search.TextChanged += (_, _) => placeholder.Visibility = _search.Text.Length == 0
                ? Visibility.Visible : Visibility.Hidden;
            var searchIcon = new TextBlock
            {
                Text = "\uE721", FontFamily = IconFont, FontSize = 12,
                IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(9, 0, 0, 0)
            };
            searchIcon.SetResourceReference(ForegroundProperty, "MutedBrush");
            var search = new Grid();
            search.Children.Add(_search);
            search.Children.Add(searchIcon);
            search.Children.Add(placeholder);

            _serverCombo.MinWidth = 180;
            _dbCombo.MinWidth = 160;
            foreach (var c in new[] { _serverCombo, _dbCombo })
                c.VerticalAlignment = VerticalAlignment.Center;
            // A server change must refill the database combo before filtering, so the database
            // list only offers databases of the chosen server.
            _serverCombo.SelectionChanged += (_, _) => { if (!_comboUpdate) { FillDbCombo(); ApplyFilter(); } };
            _dbCombo.SelectionChanged += (_, _) => { if (!_comboUpdate) ApplyFilter(); };

            _count.VerticalAlignment = VerticalAlignment.Center;
            _count.Margin = new Thickness(14, 0, 0, 0);
            _count.SetResourceReference(ForegroundProperty, "MutedBrush");

            var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            top.Children.Add(search);
            top.Children.Add(Label("Serwer:", 14));
            top.Children.Add(_serverCombo);
            top.Children.Add(Label("Baza:", 12));
            top.Children.Add(_dbCombo);
            top.Children.Add(_count);
            header = top;
        }

        // ---- lista obiektów (tylko w wariancie ogólnym) ----
        _objects = NewGrid(DataGridSelectionMode.Single);
        _objects.Columns.Add(TextCol("Typ", "KindText", 80));
        var objectCol = TextCol("Obiekt", "DisplayName", 0);
        objectCol.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        objectCol.MinWidth = 160;
        _objects.Columns.Add(objectCol);
        _objects.Columns.Add(TextCol("Baza", "Database", 90));
        _objects.Columns.Add(TextCol("Serwer", "Server", 90));
        _objects.Columns.Add(TextCol("Wersje", "Count", 62));
        // Displays the formatted text but sorts by the DateTime property, so sorting is
        // chronological rather than by string.
        _objects.Columns.Add(TextCol("Ostatnia", "LastText", 118, "Last"));
        _objects.SelectionChanged += (_, _) => ShowVersions();

        // ---- lista wersji ----
        _versions = NewGrid(DataGridSelectionMode.Extended);
        _versions.Columns.Add(TextCol("Czas", "TimeText", 150, "Time"));
        _versions.Columns.Add(TextCol("Powód", "Reason", 120));
        var userCol = TextCol("Użytkownik", "User", 0);
        userCol.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
        _versions.Columns.Add(userCol);
        var commitCol = TextCol("Commit", "ShortCommit", 80);
        commitCol.FontFamily = CodeFont;
        _versions.Columns.Add(commitCol);
        _versions.ToolTip = "Jedna wersja – różnice względem poprzedniej; dwie zaznaczone (Ctrl+klik) – różnice między nimi";
        _versions.SelectionChanged += (_, _) => ShowDiff();
        _versions.MouseDoubleClick += (_, e) =>
        {
            // Only double-clicks that land inside a row open a script; clicks on headers or empty
            // space are ignored.
            if (e.OriginalSource is DependencyObject d && FindParent<DataGridRow>(d) is not null)
                OpenAsScript();
        };
        _versions.PreviewKeyDown += (_, e) =>
        {
            // Handled is set so the grid does not also move the selection down a row on Enter.
            if (e.Key == Key.Enter) { OpenAsScript(); e.Handled = true; }
        };

        _versionsTitle = new TextBlock { Margin = new Thickness(2, 0, 0, 6), FontWeight = FontWeights.SemiBold };
        var versionsPanel = new DockPanel();
        DockPanel.SetDock(_versionsTitle, Dock.Top);
        versionsPanel.Children.Add(_versionsTitle);
        versionsPanel.Children.Add(Card(_versions));

        // ---- nagłówek paneli różnic i treścią ----
        _diff = CreateDiffList();
        _text = new TextEditor
        {
            IsReadOnly = true, ShowLineNumbers = true, FontFamily = CodeFont, FontSize = 13,
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4, 6, 4, 4), Visibility = Visibility.Collapsed
        };
        // Colours come from theme resources in code rather than resource references, so
        // OnThemeChanged must call this again after a theme switch.
        ApplyEditorColors();

        _diffTitle = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeights.SemiBold, Margin = new Thickness(2, 0, 0, 6)
        };
        _viewDiff = new RadioButton { Content = "Różnice", MinWidth = 0, IsChecked = true, GroupName = "ohview", VerticalAlignment = VerticalAlignment.Center };
        _viewText = new RadioButton { Content = "Treść wersji", MinWidth = 0, GroupName = "ohview", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _viewDiff.Checked += (_, _) => SwitchView();
        _viewText.Checked += (_, _) => SwitchView();
        _ignoreWs = new CheckBox { Content = "Ignoruj białe znaki", MinWidth = 0, Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Porównanie bez różnic w odstępach i wielkości liter" };
        // Click, not Checked, so only user toggles recompute the diff.
        _ignoreWs.Click += (_, _) => ShowDiff();

        var diffBar = new DockPanel { Margin = new Thickness(2, 0, 0, 6), LastChildFill = false };
        var modebar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
        modebar.Children.Add(_viewDiff);
        modebar.Children.Add(_viewText);
        DockPanel.SetDock(modebar, Dock.Left);
        var legend = new StackPanel { Orientation = Orientation.Horizontal };
        legend.Children.Add(LegendItem(false, "tylko w starszej"));
        legend.Children.Add(LegendItem(true, "tylko w nowszej"));
        legend.Children.Add(_ignoreWs);
        DockPanel.SetDock(legend, Dock.Right);
        diffBar.Children.Add(modebar);
        diffBar.Children.Add(legend);

        var rightPanel = new DockPanel();
        var diffView = new Grid();
        diffView.Children.Add(_diff);
        diffView.Children.Add(_text);
        DockPanel.SetDock(diffBar, Dock.Top);
        DockPanel.SetDock(_diffTitle, Dock.Top);
        rightPanel.Children.Add(diffBar);
        rightPanel.Children.Add(_diffTitle);
        rightPanel.Children.Add(Card(diffView));

        // wersje nad różnicami
        var single = new Grid();
        // Versions and diff share the height 2:3 around an 8-pixel splitter row, with minimum
        // heights so neither pane can be dragged shut.
        single.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 110 });
        single.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        single.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 120 });
        single.Children.Add(versionsPanel);
        var grip = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetRow(grip, 1);
        single.Children.Add(grip);
        Grid.SetRow(rightPanel, 2);
        single.Children.Add(rightPanel);

        UIElement body;
        if (_fixed)
        {
            // wariant "ostatnie wersje obiektu": bez listy obiektów
            body = single;
        }
        else
        {
            var split = new Grid();
            // In the general variant the object list and the versions-plus-diff column split the
            // width equally around an 8-pixel splitter.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 400 });
            var objectsCard = Card(_objects);
            split.Children.Add(objectsCard);
            var splitGrip = new GridSplitter { HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
            Grid.SetColumn(splitGrip, 1);
            split.Children.Add(splitGrip);
            Grid.SetColumn(single, 2);
            split.Children.Add(single);
            body = split;
        }

        // ---- panel ustawień ----
        var settings = ObjectVersionStore.Settings;
        _folderBox = new TextBox
        {
            IsReadOnly = true, Text = settings.Folder, MinWidth = 380, VerticalAlignment = VerticalAlignment.Center
        };
        var browse = new Button { Content = "Zmień…", MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
        browse.Click += (_, _) => PickFolder();
        var reset = new Button { Content = "Domyślny", MinWidth = 80, Margin = new Thickness(6, 0, 0, 0), ToolTip = VersionSettings.DefaultFolder };
        // Resets through SetFolder, so choosing the default when it is already active does
        // nothing.
        reset.Click += (_, _) => SetFolder(VersionSettings.DefaultFolder);
        _enabledBox = new CheckBox
        {
            Content = "Zapisuj wersje", MinWidth = 0, IsChecked = settings.Enabled,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Przed ALTER / CREATE OR ALTER / DROP procedury, funkcji, widoku lub wyzwalacza zapisz poprzednią definicję, po zmianie – nową"
        };
        // Saves immediately and refreshes the Git status line, which reports that saving is
        // disabled whenever this box is cleared.
        _enabledBox.Click += (_, _) =>
        {
            ObjectVersionStore.Settings.Enabled = _enabledBox.IsChecked == true;
            ObjectVersionStore.SaveSettings();
            UpdateGitText();
        };
        _gitBox = new CheckBox
        {
            Content = "Git – commit po każdym zapisie", MinWidth = 0, IsChecked = settings.UseGit,
            Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Folder wersji staje się repozytorium Git (git init); wymaga git.exe w PATH"
        };
        _gitBox.Click += (_, _) => ToggleGit();
        _gitStatus = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _gitStatus.SetResourceReference(ForegroundProperty, "MutedBrush");

        var folderRow = new StackPanel { Orientation = Orientation.Horizontal };
        folderRow.Children.Add(Label("Folder wersji:"));
        folderRow.Children.Add(_folderBox);
        folderRow.Children.Add(browse);
        folderRow.Children.Add(reset);

        var checkRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        checkRow.Children.Add(_enabledBox);
        checkRow.Children.Add(_gitBox);
        checkRow.Children.Add(_gitStatus);

        // ---- GitHub ----
        _ghAccount = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var account = new Button
        {
            Content = "Konto GitHub…", MinWidth = 0, Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(8, 0, 0, 0)
        };
        // Only a confirmed dialog refreshes the account text; cancelling leaves the row untouched.
        account.Click += (_, _) => { if (new GitHubAccountWindow(this).ShowDialog() == true) UpdateGitHubText(); };

        _ghRepo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 0, 0) };
        _ghRepoBtn = new Button
        {
            Content = "Repozytorium bazy…", MinWidth = 0, Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(8, 0, 0, 0)
        };
        _ghRepoBtn.Click += (_, _) => LinkRepo();
        _ghPushBtn = new Button
        {
            Content = "Wyślij (push)", MinWidth = 0, Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(6, 0, 0, 0), ToolTip = "Wysyła niewysłane commity repozytorium bazy do GitHuba"
        };
        // The handler awaits PushAsync so the button stays disabled until the push completes.
        _ghPushBtn.Click += async (_, _) => await PushAsync();
        _ghOpenBtn = new Button
        {
            Content = "Otwórz na GitHub", MinWidth = 0, Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(6, 0, 0, 0), ToolTip = "Zaznaczona wersja – strona commita; bez wersji – strona repozytorium"
        };
        _ghOpenBtn.Click += (_, _) => OpenOnGitHub();
        _ghStatus = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        _ghStatus.SetResourceReference(ForegroundProperty, "MutedBrush");

        var ghRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        ghRow.Children.Add(Label("GitHub:"));
        ghRow.Children.Add(_ghAccount);
        ghRow.Children.Add(account);
        ghRow.Children.Add(_ghRepo);
        ghRow.Children.Add(_ghRepoBtn);
        ghRow.Children.Add(_ghPushBtn);
        ghRow.Children.Add(_ghOpenBtn);
        ghRow.Children.Add(_ghStatus);

        var stack = new StackPanel();
        stack.Children.Add(folderRow);
        stack.Children.Add(checkRow);
        stack.Children.Add(ghRow);
        _settingsPanel = new Border
        {
            Child = stack, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _settingsPanel.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        _settingsPanel.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        // ---- pasek narzędzi i przyciski ----
        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = true };
        // Toggles the settings panel; CheckFolder also opens it when the version folder has a
        // problem.
        var settingsButton = ToolButton("\uE713", "Ustawienia", () =>
            _settingsPanel.Visibility = _settingsPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible);
        var folderButton = ToolButton("\uE838", "Otwórz folder", OpenFolder);
        var refreshButton = ToolButton("\uE72C", "Odśwież", Reload);
        foreach (var b in new[] { settingsButton, folderButton, refreshButton })
        {
            DockPanel.SetDock(b, Dock.Left);
            bottom.Children.Add(b);
        }

        var close = new Button { Content = "Zamknij", MinWidth = 90, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        close.Click += (_, _) => Close();
        var copy = new Button { Content = "Kopiuj", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Kopiuj definicję zaznaczonej wersji" };
        copy.Click += (_, _) => CopyDefinition();
        var openRestore = new Button
        {
            Content = "Otwórz jako skrypt ALTER", MinWidth = 180, Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            ToolTip = "Otwiera wersję jako CREATE OR ALTER w nowej karcie edytora (nie wykonuje skryptu). 2× klik lub Enter"
        };
        openRestore.Click += (_, _) => OpenAsScript();
        // Docked right in this order, so they appear right to left: Close at the far edge, then
        // Open, then Copy.
        foreach (var b in new[] { close, openRestore, copy })
        {
            DockPanel.SetDock(b, Dock.Right);
            bottom.Children.Add(b);
        }
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.Margin = new Thickness(12, 0, 0, 0);
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        _status.SetResourceReference(ForegroundProperty, "SubtleBrush");
        // Added last without a dock, so the status text fills the remaining width between the left
        // and right buttons.
        bottom.Children.Add(_status);

        var footer = new StackPanel();
        footer.Children.Add(_settingsPanel);
        footer.Children.Add(bottom);

        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        root.Children.Add(body);
        Content = root;

        // ---- filtr z opóźnieniem i ciągłość widoku ----
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _debounce.Tick += (_, _) => { _debounce.Stop(); ApplyFilter(); };
        // These are static events. Unsubscribing on Closed keeps them from holding the closed
        // window alive or updating it later.
        ObjectVersionStore.Changed += OnStoreChanged;
        ThemeManager.Changed += OnThemeChanged;
        GitHubSync.Pushed += OnPushed;
        Closed += (_, _) =>
        {
            ObjectVersionStore.Changed -= OnStoreChanged;
            ThemeManager.Changed -= OnThemeChanged;
            GitHubSync.Pushed -= OnPushed;
        };
        // Loading waits for Loaded so the window exists as the owner of any message box that
        // CheckFolder or a failed reload may raise.
        Loaded += (_, _) =>
        {
            Reload();
            UpdateGitText();
            UpdateGitHubText();
            CheckFolder();
            if (_fixed) _versions.Focus(); else _search.Focus();
        };
    }

    /// <summary>
    /// The store may raise Changed from any thread, so the reload is marshalled onto the window's
    /// dispatcher.
    /// </summary>
    private void OnStoreChanged() => Dispatcher.BeginInvoke(new Action(Reload));

    private void OnThemeChanged()
    {
        ApplyEditorColors();
        // Refresh rebuilds the diff items so DiffConverter re-reads the brushes of the new theme.
        _diff.Items.Refresh();
    }

    /// <summary>
    /// Loads every saved version off the UI thread and rebuilds the object rows, then refreshes
    /// combos and the filter. A call that arrives during a load only sets _reloadPending; the
    /// finally block then schedules a single extra reload. Three store changes during one load
    /// therefore produce exactly one follow-up load, which sees all three changes. Errors are shown
    /// in the status bar and leave the previous lists in place.
    /// </summary>
    private async void Reload()
    {
        if (_loading) { _reloadPending = true; return; }
        _loading = true;
        _reloadPending = false;
        try
        {
            _status.Text = "Wczytywanie…";
            var list = await Task.Run(ObjectVersionStore.ListAll);
            _all = list;
            // Grouping uses a lower-cased key plus a case-insensitive comparer, so objects that
            // differ only in letter case become one row.
            _rows = _all
                .GroupBy(v => Key4(v.Server, v.Database, v.Schema, v.Name), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // Versions inside a row are ordered newest first. ShowDiff relies on this
                    // order to find the next older version at index + 1.
                    var ordered = g.OrderByDescending(v => v.Time).ToList();
                    // Groups are never empty, so index 0 exists. The row takes server, database,
                    // schema, name and kind from the newest version.
                    var latest = ordered[0];
                    return new ObjectRow
                    {
                        Server = latest.Server, Database = latest.Database, Schema = latest.Schema, Name = latest.Name,
                        Kind = latest.Kind, Versions = ordered
                    };
                })
                .OrderByDescending(r => r.Last)
                .ToList();
            _status.Text = "";
            // The fixed variant has no combos, so they are filled only in the general one.
            if (!_fixed) FillCombos();
            ApplyFilter();
        }
        catch (Exception exc)
        {
            _status.Text = "Błąd odczytu historii: " + exc.Message;
        }
        finally
        {
            _loading = false;
            if (_reloadPending) Dispatcher.BeginInvoke(new Action(Reload));
        }
    }

    /// <summary>
    /// Rebuilds the server combo from the current rows and keeps the previous choice if it still
    /// exists, otherwise the constructor filter, otherwise the sentinel. On first load nothing is
    /// selected yet, so a constructor server such as "SRV1" is preselected when rows for it exist.
    /// _comboUpdate suppresses the SelectionChanged handlers during the refill, and the database
    /// combo is rebuilt afterwards.
    /// </summary>
    private void FillCombos()
    {
        _comboUpdate = true;
        try
        {
            var prevServer = _serverCombo.SelectedItem as string ?? _fServer;
            var servers = _rows.Select(r => r.Server).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            servers.Insert(0, All);
            _serverCombo.ItemsSource = servers;
            _serverCombo.SelectedItem = servers.FirstOrDefault(x => prevServer is not null &&
                x.Equals(prevServer, StringComparison.OrdinalIgnoreCase)) ?? All;
        }
        finally { _comboUpdate = false; }

        FillDbCombo();
    }

    /// <summary>
    /// Lists only the databases of the chosen server, or of all servers under the sentinel, and
    /// restores the previous database the same way FillCombos restores the server. If the old
    /// database does not exist on the newly chosen server, the selection falls back to the
    /// sentinel.
    /// </summary>
    private void FillDbCombo()
    {
        _comboUpdate = true;
        try
        {
            var prevDb = _dbCombo.SelectedItem as string ?? _fDatabase;
            var server = _serverCombo.SelectedItem as string;
            var dbs = _rows
                .Where(r => server is null || server == All || r.Server.Equals(server, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Database).Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            dbs.Insert(0, All);
            _dbCombo.ItemsSource = dbs;
            _dbCombo.SelectedItem = dbs.FirstOrDefault(x => prevDb is not null &&
                x.Equals(prevDb, StringComparison.OrdinalIgnoreCase)) ?? All;
        }
        finally { _comboUpdate = false; }
    }

    /// <summary>
    /// Chooses the versions to show. The fixed variant filters all versions by the constructor
    /// values and skips object rows. The general variant filters rows by combos and a
    /// case-insensitive search over name, database, server and kind text.
    /// </summary>
    private void ApplyFilter()
    {
        if (_fixed)
        {
            // Eq treats a null filter as a wildcard, so a fixed window opened without a schema
            // shows versions of that name from every schema.
            var versions = _all.Where(v => Eq(v.Server, _fServer) && Eq(v.Database, _fDatabase) &&
                    Eq(v.Schema, _fSchema) && Eq(v.Name, _fName))
                .OrderByDescending(v => v.Time).ToList();
            SetVersions(versions);
            _count.Text = versions.Count == 0 ? "brak zapisanych wersji" : $"{versions.Count} wersji";
            return;
        }

        // Trimmed so a search of only spaces counts as empty and shows everything.
        var text = _search.Text.Trim();
        var wantServer = _serverCombo.SelectedItem as string;
        var wantDb = _dbCombo.SelectedItem as string;
        // zachowaj wybór obiektu, jeśli nadal jest widoczny
        var keep = _objects.SelectedItem as ObjectRow;
        var rows = _rows.Where(r =>
                (wantServer is null || wantServer == All || r.Server.Equals(wantServer, StringComparison.OrdinalIgnoreCase)) &&
                (wantDb is null || wantDb == All || r.Database.Equals(wantDb, StringComparison.OrdinalIgnoreCase)) &&
                (text.Length == 0 ||
                 r.DisplayName.Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
                 r.Database.Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
                 r.Server.Contains(text, StringComparison.CurrentCultureIgnoreCase) ||
                 r.KindText.Contains(text, StringComparison.CurrentCultureIgnoreCase)))
            .ToList();
        _objects.ItemsSource = rows;
        // With 120 rows and 340 versions and no filter, the count shows the totals; if the filter
        // leaves 5 rows it shows 5 of 120 objects instead.
        _count.Text = rows.Count == _rows.Count
            ? $"{_rows.Count} obiektów, {_all.Count} wersji"
            : $"{rows.Count} z {_rows.Count} obiektów";

        // Re-selects the previously selected object by key when it is still visible, otherwise the
        // first row, or nothing when the list is empty.
        _objects.SelectedItem = keep is null
            ? rows.FirstOrDefault()
            : rows.FirstOrDefault(r => r.Key == keep.Key) ?? rows.FirstOrDefault();
        // Called explicitly so the version grid is refreshed even when the selected row object
        // stays the same.
        ShowVersions();
    }

    /// <summary>
    /// Feeds the selected object's versions to the version grid, or an empty list when nothing is
    /// selected. Because Scope depends on the selected object, the GitHub row is refreshed here
    /// too.
    /// </summary>
    private void ShowVersions()
    {
        // The fixed variant fills its versions in ApplyFilter and has no object list.
        if (_fixed) return;
        var row = _objects.SelectedItem as ObjectRow;
        SetVersions(row?.Versions ?? new List<ObjectVersion>());
        UpdateGitHubText();
    }

    /// <summary>
    /// Replaces the version list while keeping the selected version, matched by file path because
    /// the version objects are new after a reload. Without a match it selects the newest version.
    /// The title is built from the newest version; ShowDiff then redraws the comparison.
    /// </summary>
    private void SetVersions(List<ObjectVersion> versions)
    {
        var keep = _versions.SelectedItem as ObjectVersion;
        _versions.ItemsSource = versions;
        var first = versions.FirstOrDefault();
        _versionsTitle.Text = first is null
            ? "Wersje"
            : $"Wersje: {first.KindText.ToLowerInvariant()} {first.Schema}.{first.Name}  ({versions.Count})";
        _versions.SelectedItem = keep is null
            ? first
            : versions.FirstOrDefault(v => v.FilePath == keep.FilePath) ?? first;
        ShowDiff();
    }

    /// <summary>Zaznaczone wersje, od najnowszej.</summary>
    private List<ObjectVersion> SelectedVersions =>
        _versions.SelectedItems.OfType<ObjectVersion>().OrderByDescending(v => v.Time).ToList();

    /// <summary>Pierwsza zaznaczona wersja (najnowsza) – do odczytu definicji i do porównania.</summary>
    private ObjectVersion? Selected => SelectedVersions.FirstOrDefault();

    /// <summary>
    /// The list currently bound to the version grid, newest first, or an empty list when nothing is
    /// bound.
    /// </summary>
    private List<ObjectVersion> CurrentVersions => _versions.ItemsSource as List<ObjectVersion> ?? new();

    /// <summary>
    /// Compares two versions and shows the result. With one version selected it compares against
    /// the next older entry in the current list; with two or more it compares the newest selection
    /// against the oldest selection and ignores any in between. Selecting 10:00, 11:00 and 12:00
    /// therefore compares 10:00 with 12:00. Read errors appear in the title and clear both views.
    /// </summary>
    private void ShowDiff()
    {
        var selected = SelectedVersions;
        if (selected.Count == 0)
        {
            _diffTitle.Text = "";
            _diff.ItemsSource = null;
            _text.Text = "";
            return;
        }

        var newer = selected[0];
        ObjectVersion? older;
        if (selected.Count >= 2)
        {
            // Index from end: the oldest selected, because SelectedVersions is sorted newest
            // first.
            older = selected[^1];
        }
        else
        {
            var versions = CurrentVersions;
            var idx = versions.IndexOf(newer);
            // The current list is newest first, so index + 1 is the previous save. For the oldest
            // version no older exists, and its whole text counts as added.
            older = idx >= 0 && idx + 1 < versions.Count ? versions[idx + 1] : null;
        }

        try
        {
            var newText = ObjectVersionStore.ReadDefinition(newer);
            var oldText = older is null ? "" : ObjectVersionStore.ReadDefinition(older);
            // The text view always shows the newer side, whichever view is active.
            _text.Text = newText;
            _text.ScrollToHome();

            var ignoreWs = _ignoreWs.IsChecked == true;
            var oldLines = SchemaCompare.Lines(oldText);
            var newLines = SchemaCompare.Lines(newText);
            // The line key depends on the ignore-whitespace option, so the same two texts can
            // yield different added and removed counts.
            var diff = SchemaCompare.LineDiff(oldLines, newLines, SchemaCompare.LineKey(ignoreWs), 2500);
            var added = diff.Count(l => l.Kind == DiffKind.Added);
            var removed = diff.Count(l => l.Kind == DiffKind.Removed);

            // Example title: "older time (reason) → newer time (reason)   +3 −1". When both counts
            // are zero, a no-differences note is appended.
            _diffTitle.Text = older is null
                ? newer.TimeText + " – pierwsza zapisana wersja"
                : $"{older.TimeText} ({older.Reason}) → {newer.TimeText} ({newer.Reason})   +{added} −{removed}" +
                  (added == 0 && removed == 0 ? "   bez różnic" : "");

            _diff.ItemsSource = diff;
            if (diff.Count > 0)
            {
                // The view first jumps to the top, then to the first change. For a first version
                // everything counts as added, so the view stays at the top.
                _diff.ScrollIntoView(diff[0]);
                var firstChange = diff.FirstOrDefault(l => l.Kind is DiffKind.Added or DiffKind.Removed);
                if (firstChange is not null && older is not null)
                    _diff.ScrollIntoView(firstChange);
            }
        }
        catch (Exception exc)
        {
            _diffTitle.Text = "Błąd odczytu wersji: " + exc.Message;
            _diff.ItemsSource = null;
            _text.Text = "";
        }
    }

    /// <summary>
    /// Shows either the diff list or the version text and disables the whitespace option in text
    /// view, where it has no effect. The null check covers Checked events raised before both views
    /// exist.
    /// </summary>
    private void SwitchView()
    {
        if (_text is null || _diff is null) return;
        var text = _viewText.IsChecked == true;
        _text.Visibility = text ? Visibility.Visible : Visibility.Collapsed;
        _diff.Visibility = text ? Visibility.Collapsed : Visibility.Visible;
        _ignoreWs.IsEnabled = !text;
    }

    /// <summary>
    /// Builds a restore script for the newest selected version and passes it with a tab title made
    /// of the name and save time, for example "MyProc (2024-01-31 14.05)" (an illustrative value).
    /// Dots replace the colon in the time. The script is only opened, never executed; a failure
    /// shows an error box.
    /// </summary>
    private void OpenAsScript()
    {
        var version = Selected;
        if (version is null) return;
        try
        {
            var tab = $"{version.Name} ({version.Time:yyyy-MM-dd HH.mm})";
            _openScript(tab, ObjectVersionStore.RestoreScript(version));
            _status.Text = "Otwarto wersję w nowej karcie jako CREATE OR ALTER – skrypt nie został wykonany.";
        }
        catch (Exception exc)
        {
            MessageBox.Show(this, exc.Message, "Historia wersji", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Copies the definition of the newest selected version. Failures, such as an unreadable file
    /// or a busy clipboard, are reported in the status bar rather than a dialog.
    /// </summary>
    private void CopyDefinition()
    {
        var version = Selected;
        if (version is null) return;
        try
        {
            Clipboard.SetText(ObjectVersionStore.ReadDefinition(version));
            _status.Text = "Definicja skopiowana do schowka.";
        }
        catch (Exception exc)
        {
            _status.Text = "Nie udało się skopiować: " + exc.Message;
        }
    }

    /// <summary>
    /// Opens Explorer with the selected version's file highlighted when that file exists. Otherwise
    /// it opens the fixed object's database folder when it exists, or else the root version folder.
    /// The chosen folder is created first so Explorer never receives a missing path.
    /// </summary>
    private void OpenFolder()
    {
        try
        {
            var version = Selected;
            if (version is not null && File.Exists(version.FilePath))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + version.FilePath + "\"") { UseShellExecute = true });
                return;
            }
            var folder = ObjectVersionStore.Settings.Folder;
            if (_fixed && _fServer is not null && _fDatabase is not null)
            {
                var dir = ObjectVersionStore.DatabaseDir(_fServer, _fDatabase);
                if (Directory.Exists(dir)) folder = dir;
            }
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
        }
        catch (Exception exc)
        {
            _status.Text = "Nie udało się otworzyć folderu: " + exc.Message;
        }
    }

    /// <summary>
    /// Offers a folder picker that starts in the current version folder. A folder that is missing
    /// or has an invalid path is simply not used as the start, because the check's exceptions are
    /// swallowed.
    /// </summary>
    private void PickFolder()
    {
        var dialog = new OpenFolderDialog { Title = "Folder historii wersji obiektów" };
        try
        {
            if (Directory.Exists(ObjectVersionStore.Settings.Folder))
                dialog.InitialDirectory = ObjectVersionStore.Settings.Folder;
        }
        catch
        {
            // pomijamy niepoprawny folder
        }
        if (dialog.ShowDialog(this) == true) SetFolder(dialog.FolderName);
    }

    /// <summary>
    /// Switches the version folder. Choosing the current folder again, compared case-insensitively,
    /// does nothing. Otherwise the new folder is saved, the Git status and writability are
    /// rechecked, and the history is reloaded from the new location.
    /// </summary>
    private void SetFolder(string folder)
    {
        if (string.Equals(folder, ObjectVersionStore.Settings.Folder, StringComparison.OrdinalIgnoreCase)) return;
        ObjectVersionStore.Settings.Folder = folder;
        ObjectVersionStore.SaveSettings();
        _folderBox.Text = folder;
        UpdateGitText();
        CheckFolder();
        Reload();
    }

    /// <summary>Delikatnie (panel + komunikat), gdy folder wersji jest niedostępny – zapis nadal działa w tle.</summary>
    private async void CheckFolder()
    {
        // Runs the writability check off the UI thread; a null result means the folder is usable
        // and nothing is shown.
        var problem = await Task.Run(() => ObjectVersionStore.CheckWritable());
        if (problem is null) return;
        // Opens the settings panel so the folder controls are in view next to the warning.
        _settingsPanel.Visibility = Visibility.Visible;
        _status.Text = "Uwaga: " + problem;
        _status.ToolTip = problem;
        MessageBox.Show(this, "Historia wersji nie działa – " + problem,
            "Historia wersji obiektów", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Aktualny zakres repozytorium GitHub: zaznaczony obiekt albo wybrana w filtrze baza.</summary>
    private (string Server, string Database)? Scope()
    {
        // Decides which database the GitHub actions target, in this order: the fixed constructor
        // values; in the general variant the selected object; then the combos when both name a
        // specific server and database; then the caller's current server and database. For
        // example, no selected object with combos set to SRV1 and Sales gives (SRV1, Sales). A
        // null result disables repository linking.
        if (_fixed)
        {
            return _fServer is null || _fDatabase is null ? null : (_fServer, _fDatabase);
        }
        if (_objects.SelectedItem is ObjectRow row) return (row.Server, row.Database);
        var server = _serverCombo.SelectedItem as string;
        if (server is not null && server != All &&
            _dbCombo.SelectedItem is string db && db != All) return (server, db);
        return _curServer is null || _curDatabase is null ? null : (_curServer, _curDatabase);
    }

    /// <summary>
    /// Refreshes the GitHub row from the account state and the repository linked to the current
    /// scope. Linking needs an account and a scope; push and open also need an existing link. The
    /// null check returns early while these controls are still being built during construction.
    /// </summary>
    private void UpdateGitHubText()
    {
        if (_ghRepoBtn is null) return;
        _ghAccount.Text = GitHubSync.HasAccount ? "konto " + GitHubSync.Login : "brak konta";
        var scope = Scope();
        var link = scope is null ? null : GitHubSync.Link(scope.Value.Server, scope.Value.Database);
        _ghRepo.Text = scope is null
            ? "baza: (wybierz obiekt)"
            : link is null
                ? scope.Value.Database + ": bez repozytorium"
                : scope.Value.Database + ": " + link.FullName;
        _ghRepoBtn.IsEnabled = GitHubSync.HasAccount && scope is not null;
        _ghRepoBtn.Content = link is null ? "Repozytorium bazy…" : "Zmień repozytorium…";
        _ghPushBtn.IsEnabled = _ghOpenBtn.IsEnabled = link is not null && GitHubSync.HasAccount;
        _ghStatus.Text = link is null ? "" : GitHubSync.PushStatus ?? "";
    }

    /// <summary>
    /// Links or relinks the scope's database to a repository. Without an account, the account
    /// dialog comes first, and cancelling it stops here. After a confirmed repository dialog the
    /// link is read again: null means the database was unlinked. The history is then reloaded.
    /// </summary>
    private void LinkRepo()
    {
        var scope = Scope();
        if (scope is null) return;
        if (!GitHubSync.HasAccount && new GitHubAccountWindow(this).ShowDialog() != true) return;
        if (new GitHubRepoWindow(this, scope.Value.Server, scope.Value.Database).ShowDialog() == true)
        {
            var link = GitHubSync.Link(scope.Value.Server, scope.Value.Database);
            _status.Text = link is null
                ? "Baza " + scope.Value.Database + " odłączona od GitHuba."
                : $"Baza {scope.Value.Database} połączona z {link.FullName}.";
            Reload();
        }
        UpdateGitHubText();
    }

    /// <summary>
    /// Pushes the scope database's repository while the push button is disabled. The result message
    /// goes to the GitHub status, and a failed push also shows a warning box. Exceptions from the
    /// push propagate to the caller.
    /// </summary>
    private async Task PushAsync()
    {
        var scope = Scope();
        if (scope is null) return;
        _ghPushBtn.IsEnabled = false;
        _ghStatus.Text = "Wysyłanie…";
        try
        {
            var result = await GitHubSync.PushAsync(scope.Value.Server, scope.Value.Database);
            _ghStatus.Text = result.Message;
            if (!result.Ok)
                MessageBox.Show(this, result.Message, "GitHub", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            UpdateGitHubText();
            _ghPushBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Opens the most specific GitHub page. A selected version with a commit opens that commit's
    /// page; a selected version without one opens the file history of its schema and name; with no
    /// selection, or no URL, it opens the repository page. Nothing happens without both a scope and
    /// a link.
    /// </summary>
    private void OpenOnGitHub()
    {
        var scope = Scope();
        var link = scope is null ? null : GitHubSync.Link(scope.Value.Server, scope.Value.Database);
        if (scope is null || link is null) return;
        var url = Selected is { GitCommit: { Length: > 0 } } v
            ? GitHubSync.CommitUrl(scope.Value.Server, scope.Value.Database, v.GitCommit!)
            : Selected is { } s ? GitHubSync.FileHistoryUrl(scope.Value.Server, scope.Value.Database, s.Schema, s.Name) : null;
        GitHubUi.Open(url ?? link.HtmlUrl);
    }

    /// <summary>
    /// Push results can arrive from any thread and for any database, so handling is marshalled to
    /// the dispatcher. The GitHub status changes only when the push matches the current scope,
    /// while a failure for any database is reported in the status bar.
    /// </summary>
    private void OnPushed(string server, string database, GitResult result) => Dispatcher.BeginInvoke(() =>
    {
        var scope = Scope();
        if (scope is not null && scope.Value.Server.Equals(server, StringComparison.OrdinalIgnoreCase) &&
            scope.Value.Database.Equals(database, StringComparison.OrdinalIgnoreCase))
            _ghStatus.Text = result.Message;
        if (!result.Ok) _status.Text = $"GitHub ({database}): {result.Message}";
    });

    /// <summary>
    /// Saves the Git option first, then, when it was turned on, checks off the UI thread whether
    /// git can be found and warns if not. Versions are still written to the folder without git.
    /// </summary>
    private async void ToggleGit()
    {
        ObjectVersionStore.Settings.UseGit = _gitBox.IsChecked == true;
        ObjectVersionStore.SaveSettings();
        if (_gitBox.IsChecked == true)
        {
            _gitStatus.Text = "Sprawdzanie git…";
            if (!await Task.Run(ObjectVersionStore.IsGitAvailable))
                _status.Text = "Nie znaleziono git.exe – wersje będą zapisywane tylko w folderze.";
        }
        UpdateGitText();
    }

    private async void UpdateGitText()
    {
        // Probes git once when Git is enabled and the store reports no status yet, or the
        // not-yet-checked status text, so the line below can show a real result.
        if (ObjectVersionStore.Settings.UseGit &&
            (ObjectVersionStore.GitStatus is null || ObjectVersionStore.GitStatus == "Git: jeszcze nie sprawdzono"))
            await Task.Run(ObjectVersionStore.IsGitAvailable);
        // Disabled saving takes precedence; otherwise the store's Git status is shown, or a
        // folder-only note when Git is off.
        _gitStatus.Text = !ObjectVersionStore.Settings.Enabled
            ? "Zapisywanie wersji wyłączone"
            : ObjectVersionStore.GitStatus ?? (ObjectVersionStore.Settings.UseGit ? "" : "Git wyłączony – wersje tylko w folderze");
    }

    /// <summary>
    /// Joins the four parts with a separator character so adjacent parts cannot run together, then
    /// lower-cases them invariantly so the key ignores letter case.
    /// </summary>
    private static string Key4(string server, string db, string schema, string name) =>
        (server + "\x01" + db + "\x01" + schema + "\x01" + name).ToLowerInvariant();

    /// <summary>
    /// Copies theme brushes onto the editor. A null selection foreground keeps syntax colours
    /// visible inside the selection.
    /// </summary>
    private void ApplyEditorColors()
    {
        _text.Background = ThemeManager.Brush("EditorBackgroundBrush");
        _text.Foreground = ThemeManager.Brush("TextBrush");
        _text.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
        _text.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
        _text.TextArea.SelectionForeground = null;
    }

    /// <summary>
    /// Right-margin label for a toolbar control; left adds spacing from the previous control.
    /// </summary>
    private static TextBlock Label(string text, double left = 0) => new()
    {
        Text = text,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(left, 0, 6, 0)
    };

    /// <summary>
    /// Read-only grid with full-row selection and row virtualisation; its colours follow theme
    /// resources so they change with the theme.
    /// </summary>
    private static DataGrid NewGrid(DataGridSelectionMode selection)
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
            SelectionMode = selection, SelectionUnit = DataGridSelectionUnit.FullRow,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(0), EnableRowVirtualization = true
        };
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        return grid;
    }

    /// <summary>
    /// A width of zero keeps the column's default width, so callers can set a star width
    /// afterwards. Without a sort path, sorting uses the binding path.
    /// </summary>
    private static DataGridTextColumn TextCol(string header, string path, double width, string? sortPath = null)
    {
        var column = new DataGridTextColumn { Header = header, Binding = new Binding(path), SortMemberPath = sortPath ?? path };
        if (width > 0) column.Width = width;
        return column;
    }

    /// <summary>
    /// Rounded, themed frame placed around each grid and the diff area.
    /// </summary>
    private static Border Card(UIElement child)
    {
        var border = new Border
        {
            Child = child, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2)
        };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return border;
    }

    /// <summary>
    /// Icon-and-text toolbar button that runs the given action on click.
    /// </summary>
    private static Button ToolButton(string glyph, string text, Action click)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button { Content = content, Style = (Style)Application.Current.FindResource("ToolButton") };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Small coloured square with a caption, using the same tint as the diff rows. The tint is
    /// reapplied on each theme change while the square is loaded; unsubscribing before subscribing
    /// in Loaded keeps repeated Loaded events from adding the handler twice.
    /// </summary>
    private static UIElement LegendItem(bool added, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        var box = new Border
        {
            Width = 12, Height = 12, CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 5, 0)
        };
        void Apply() => box.Background = DiffConverter.Tint(added ? "SuccessBrush" : "DangerBrush");
        Apply();
        box.Loaded += (_, _) => { ThemeManager.Changed -= Apply; ThemeManager.Changed += Apply; Apply(); };
        box.Unloaded += (_, _) => ThemeManager.Changed -= Apply;
        panel.Children.Add(box);
        var label = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(ForegroundProperty, "MutedBrush");
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// Case-insensitive match in which a null filter value matches everything.
    /// </summary>
    private static bool Eq(string a, string? b) => b is null || a.Equals(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Lista różnic z numerami wierszy i tłem usuń/dodaj.</summary>
    private static ListBox CreateDiffList()
    {
        // Each diff row is a four-column grid: two fixed number columns, a narrow marker column
        // and an auto-width text column. The background comes from DiffConverter with the row's
        // kind.
        var template = new FrameworkElementFactory(typeof(Grid));
        template.SetBinding(Panel.BackgroundProperty, new Binding(".")
        {
            Converter = DiffConverter.Instance,
            ConverterParameter = "bg"
        });
        foreach (var width in new[] { 44d, 44d, 18d })
        {
            var column = new FrameworkElementFactory(typeof(ColumnDefinition));
            column.SetValue(ColumnDefinition.WidthProperty, new GridLength(width));
            template.AppendChild(column);
        }
        var textColumn = new FrameworkElementFactory(typeof(ColumnDefinition));
        textColumn.SetValue(ColumnDefinition.WidthProperty, GridLength.Auto);
        template.AppendChild(textColumn);

        // Column 0 shows TargetNoText and column 1 SourceNoText, both right-aligned and muted; the
        // marker is coloured by kind through the converter.
        template.AppendChild(TextCell("TargetNoText", 0, true, TextAlignment.Right));
        template.AppendChild(TextCell("SourceNoText", 1, true, TextAlignment.Right));
        template.AppendChild(TextCell("Marker", 2, false, TextAlignment.Center, "fg"));
        var text = TextCell("Text", 3, false, TextAlignment.Left);
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        template.AppendChild(text);

        // The replacement container template drops the default padding and chrome so rows sit
        // flush. The named border receives the highlight brush only while its item is selected.
        var style = new Style(typeof(ListBoxItem));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(presenter);
        var template2 = new ControlTemplate(typeof(ListBoxItem)) { VisualTree = border };
        var selected = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush"), "Bd"));
        template2.Triggers.Add(selected);
        style.Setters.Add(new Setter(Control.TemplateProperty, template2));

        var list = new ListBox
        {
            ItemTemplate = new DataTemplate { VisualTree = template },
            ItemContainerStyle = style,
            FontFamily = CodeFont,
            FontSize = 12.5,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            SelectionMode = SelectionMode.Extended,
            Padding = new Thickness(0, 2, 0, 2)
        };
        // Recycling virtualisation keeps long diffs responsive because only visible rows get
        // containers.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Auto);
        list.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // Ctrl+C copies the selected diff lines in their list order, not the order they were
        // clicked, each prefixed by its marker or a space. Clipboard errors are ignored.
        list.CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, (_, _) =>
        {
            var lines = list.SelectedItems.Cast<DiffLine>()
                .OrderBy(l => list.Items.IndexOf(l))
                .Select(l => (l.Marker.Length > 0 ? l.Marker : " ") + " " + l.Text);
            try { Clipboard.SetText(string.Join(Environment.NewLine, lines)); }
            catch { }
        }));

        return list;
    }

    /// <summary>
    /// Builds one text cell bound to a DiffLine property. The muted brush is set first; when a
    /// converter parameter is given, the converter binding replaces it with a kind-specific colour.
    /// </summary>
    internal static FrameworkElementFactory TextCell(string path, int col, bool muted, TextAlignment align, string? converter = null)
    {
        var cell = new FrameworkElementFactory(typeof(TextBlock));
        cell.SetBinding(TextBlock.TextProperty, new Binding(path));
        cell.SetValue(Grid.ColumnProperty, col);
        cell.SetValue(TextBlock.TextAlignmentProperty, align);
        cell.SetValue(TextBlock.PaddingProperty, new Thickness(4, 0, 4, 0));
        if (muted) cell.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
        if (converter is not null)
            cell.SetBinding(TextBlock.ForegroundProperty, new Binding(".") { Converter = DiffConverter.Instance, ConverterParameter = converter });
        return cell;
    }

    /// <summary>Tło/kolor tekstu wiersza różnic w zależności od rodzaju zmiany i motywu.</summary>
    private sealed class DiffConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Shared instance used by every binding in the diff template.
        /// </summary>
        public static readonly DiffConverter Instance = new();

        /// <summary>
        /// Looks up a theme brush, falling back to gray when the key is missing or is not a brush.
        /// </summary>
        private static Brush Res(string key) => Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;

        /// <summary>
        /// Takes the colour of a theme brush and returns it translucent with alpha 58, frozen so it
        /// can be shared. Non-solid or missing brushes fall back to gray.
        /// </summary>
        public static Brush Tint(string key)
        {
            var color = (Res(key) as SolidColorBrush)?.Color ?? Colors.Gray;
            var brush = new SolidColorBrush(Color.FromArgb(58, color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The parameter chooses the target: "bg" gives a tinted background for added or removed
        /// lines and transparent otherwise; "fg" gives the full colour, or a muted one for
        /// unchanged lines. Anything else, or an item that is not a DiffLine, yields UnsetValue so
        /// the property keeps its default.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not DiffLine line) return DependencyProperty.UnsetValue;
            return parameter as string switch
            {
                "bg" => line.Kind == DiffKind.Added ? Tint("SuccessBrush")
                    : line.Kind == DiffKind.Removed ? Tint("DangerBrush") : Brushes.Transparent,
                "fg" => line.Kind == DiffKind.Added ? Res("SuccessBrush")
                    : line.Kind == DiffKind.Removed ? Res("DangerBrush") : Res("MutedBrush"),
                _ => DependencyProperty.UnsetValue
            };
        }

        /// <summary>
        /// Bindings using this converter are one-way, so converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    /// <summary>Wiersz listy obiektów: jeden obiekt w konkretnej bazie i na serwerze.</summary>
    private sealed class ObjectRow
    {
        public string Server { get; init; } = "";
        public string Database { get; init; } = "";
        public string Schema { get; init; } = "";
        public string Name { get; init; } = "";
        public string Kind { get; init; } = "";
        /// <summary>Wersje tego obiektu, od najnowszej.</summary>
        public List<ObjectVersion> Versions { get; init; } = new();

        public int Count => Versions.Count;
        /// <summary>
        /// Versions are newest first, so index 0 holds the latest time; an empty list gives
        /// DateTime.MinValue, which sorts last.
        /// </summary>
        public DateTime Last => Versions.Count == 0 ? DateTime.MinValue : Versions[0].Time;
        /// <summary>
        /// Invariant culture keeps the date format fixed regardless of the user's regional
        /// settings.
        /// </summary>
        public string LastText => Last.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        public string DisplayName => Schema + "." + Name;
        public string KindText => ObjectVersionStore.KindLabel(Kind);
        /// <summary>
        /// Same key as the Reload grouping; ApplyFilter uses it to find the previously selected
        /// object among rebuilt rows.
        /// </summary>
        public string Key => Key4(Server, Database, Schema, Name);
    }
}
