/*
 * Builds and runs a WPF window for viewing and operating SQL Server Agent jobs on one server,
 * creating every control in code inside the constructor. RefreshAsync loads an AgentOverview
 * through AgentJobs. Render fills the summary tiles, and ApplyFilter fills the job grid with
 * running jobs first, then failed jobs, then by name. Selecting a job triggers LoadDetailsAsync,
 * which caches its result in _details/_detailsFor; ShowDetails then projects that result into the
 * steps, run-history and schedule tabs. Start, stop and enable/disable go through Confirm and then
 * RunActionAsync, which executes SQL built by AgentJobs, writes an audit entry on production,
 * waits briefly and refreshes quietly. A _busy flag stops refreshes from overlapping, and a
 * 5-second timer re-reads only while some job is running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Okno zadań SQL Server Agent: kafle przeglądu, lista zadań z filtrem, kroki, historia uruchomień,
/// harmonogramy i operacje Uruchom / Zatrzymaj / Włącz · Wyłącz (z potwierdzeniem).
/// Odświeżanie: ręczne, F5 oraz co 5 s, dopóki któreś zadanie się wykonuje (jak w SSMS).</summary>
public sealed class AgentJobsWindow : Window
{
    /// <summary>
    /// Glyph font for header icons, tiles and button icons. The comma-separated list lets WPF fall
    /// back to the second family when the first is not installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    /// <summary>
    /// Monospaced font shared by the step command editor and the run message box.
    /// </summary>
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Passed unchanged to AgentJobs for the overview load, the details load and every job
    /// operation.
    /// </summary>
    private readonly string _connectionString;
    private readonly string _serverLabel;
    /// <summary>
    /// Decides IsProduction, which adds the header tag, the stronger confirmation text with a
    /// warning icon, and the audit log entry after each operation.
    /// </summary>
    private readonly ConnectionEnv _env;
    /// <summary>
    /// The window never executes this SQL itself. It is used by the step "open in tab" button and
    /// by the context-menu start-script item.
    /// </summary>
    private readonly Action<string, string> _openTab;               // otwórz SQL w zakładce zapytania (nazwa, treść)

    private readonly TextBlock _info;
    private readonly TextBox _filter;
    private readonly Button _refreshButton;
    /// <summary>
    /// Cleared and rebuilt from scratch on every Render.
    /// </summary>
    private readonly WrapPanel _tiles;
    /// <summary>
    /// ApplyFilter gives this grid a fresh List&lt;AgentJob&gt; each time, so selection is always
    /// restored by job Id, not by object reference.
    /// </summary>
    private readonly DataGrid _jobs;

    // szczegóły zaznaczonego zadania
    private readonly TextBlock _jobTitle;
    private readonly TextBlock _jobInfo;
    private readonly Button _startButton;
    private readonly Button _startFromButton;
    private readonly Button _stopButton;
    private readonly Button _enableButton;
    /// <summary>
    /// _detailPanel and _emptyDetail share one grid cell and only one is visible at a time.
    /// ShowDetails toggles them, and so does the error path of RefreshAsync.
    /// </summary>
    private readonly FrameworkElement _detailPanel;
    private readonly FrameworkElement _emptyDetail;
    /// <summary>
    /// ShowDetails rewrites the headers with counts and addresses the tabs by index 0, 1 and 2, so
    /// the tab order set below must not change.
    /// </summary>
    private readonly TabControl _tabs;
    private readonly DataGrid _steps;
    /// <summary>
    /// Read-only editor showing the command of the step selected in _steps. It is empty when no
    /// step is selected.
    /// </summary>
    private readonly TextEditor _command;
    private readonly DataGrid _runs;
    private readonly DataGrid _runSteps;
    /// <summary>
    /// Shows either the selected run's outcome message or the message of the selected run step,
    /// whichever was set last.
    /// </summary>
    private readonly TextBox _message;
    private readonly DataGrid _schedules;
    private readonly TextBlock _status;
    /// <summary>
    /// Started in the constructor and stopped in the Closed handler.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// <summary>
    /// Result of the last successful overview load. It is null until the first load succeeds, and
    /// it is read by Render, ApplyFilter, the timer and the audit entry.
    /// </summary>
    private AgentOverview? _overview;
    /// <summary>
    /// Any consumer checks _detailsFor against the selected job before using this, so a stale
    /// object left here is not shown for another job.
    /// </summary>
    private AgentJobDetails? _details;
    private Guid? _detailsFor;                                       // zadanie, którego _details dotyczy
    /// <summary>
    /// Replaced by every refresh and cancelled on close. Only the overview load receives its token;
    /// the details load and the job operations do not.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Re-entrancy guard for RefreshAsync. While it is set, further refresh calls return without
    /// doing anything.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Stores the connection data, builds the whole visual tree, wires the events and starts the
    /// timer. The first data load waits for the Loaded event.
    /// </summary>
    public AgentJobsWindow(DependencyObject owner, string masterConnectionString, string serverLabel, ConnectionEnv env, Action<string, string> openTab)
    {
        _connectionString = masterConnectionString;
        _serverLabel = serverLabel;
        _env = env;
        _openTab = openTab;
        SqlensHost.SetOwner(this, owner);
        Icon = SqlensHost.IconFor(owner);

        Title = "Zadania SQL Server Agent – " + serverLabel;
        Width = 1320;
        Height = 900;
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        // Resource references instead of fixed brushes let a theme switch recolour the window
        // live. The same pattern is used throughout this class.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        #region Pasek tytułowy + filtr

        var icon = new TextBlock
        {
            Text = "\uE823",
            FontFamily = IconFont,
            FontSize = 26,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        };
        icon.SetResourceReference(ForegroundProperty, "AccentTextBrush");

        var heading = new TextBlock { Text = "Zadania SQL Server Agent", FontSize = 20, FontWeight = FontWeights.SemiBold };
        _info = new TextBlock
        {
            Text = "Wczytywanie…",
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _info.SetResourceReference(ForegroundProperty, "SubtleBrush");
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { heading, _info } };

        // The left padding of 28 leaves room for the filter glyph (margin 9) and lines the typed
        // text up with the placeholder (margin 29), both of which are overlaid on the box in one
        // Grid cell.
        _filter = new TextBox { Width = 240, Padding = new Thickness(28, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        // Hit testing is off so clicks on the placeholder reach the TextBox underneath it.
        var placeholder = new TextBlock
        {
            Text = "Filtruj (nazwa, baza, kategoria)",
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(29, 0, 0, 0),
        };
        placeholder.SetResourceReference(ForegroundProperty, "SubtleBrush");
        var filterIcon = new TextBlock
        {
            Text = "\uE721",
            FontFamily = IconFont,
            FontSize = 12,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(9, 0, 0, 0),
        };
        filterIcon.SetResourceReference(ForegroundProperty, "MutedBrush");
        // Each keystroke re-filters the list already in memory, without a server query. The
        // placeholder shows only while the box is empty.
        _filter.TextChanged += (_, _) =>
        {
            placeholder.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter();
        };

        // Children of a Grid cell are drawn in order, so the glyph and the placeholder sit on top
        // of the text box.
        var filterBox = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        filterBox.Children.Add(_filter);
        filterBox.Children.Add(filterIcon);
        filterBox.Children.Add(placeholder);

        _refreshButton = new Button
        {
            Content = IconText("\uE72C", "Odśwież"),
            Style = Application.Current.TryFindResource("PrimaryButton") as Style,
            ToolTip = "Odczytaj zadania ponownie (F5)",
        };
        // RefreshAsync catches its own errors, so this async lambda does not raise into the
        // dispatcher for load failures.
        _refreshButton.Click += async (_, _) => await RefreshAsync();

        var command = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { filterBox, _refreshButton } };

        // The icon docks left and the commands dock right. The titles are added last, so they fill
        // the remaining width between the two.
        var header = new DockPanel { Children = { icon } };
        DockPanel.SetDock(icon, Dock.Left);
        DockPanel.SetDock(command, Dock.Right);
        header.Children.Add(command);
        header.Children.Add(titles);

        var headerBorder = new Border
        {
            Child = header,
            Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        headerBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");

        #endregion

        #region Kafle przeglądu

        _tiles = new WrapPanel { Margin = new Thickness(16, 12, 4, 0) };

        #endregion

        #region Lista zadań

        // Column paths use nameof, so renaming an AgentJob property breaks the build here instead
        // of silently leaving an empty column.
        _jobs = CreateGrid();
        AddColumn(_jobs, "Zadanie", nameof(AgentJob.Name), maxWidth: 420, bold: true);
        AddColumn(_jobs, "Stan", nameof(AgentJob.StateText), maxWidth: 400);
        AddColumn(_jobs, "Ostatnio", nameof(AgentJob.LastRunText), maxWidth: 400);
        AddColumn(_jobs, "Czas", nameof(AgentJob.DurationText), numeric: true, maxWidth: 400);
        AddColumn(_jobs, "Następnie", nameof(AgentJob.NextRunText), maxWidth: 400);
        AddColumn(_jobs, "Harmonogram", nameof(AgentJob.Schedules), maxWidth: 360);
        AddColumn(_jobs, "Bazy", nameof(AgentJob.StepDatabases), maxWidth: 220);
        AddColumn(_jobs, "Kroki", nameof(AgentJob.StepCount), numeric: true, maxWidth: 400);
        AddColumn(_jobs, "Włączone", nameof(AgentJob.EnabledText), maxWidth: 400);
        AddColumn(_jobs, "Kategoria", nameof(AgentJob.Category), maxWidth: 220);
        AddColumn(_jobs, "Właściciel", nameof(AgentJob.Owner), maxWidth: 200);
        // Colours whole rows by state. Later triggers win in WPF, and Highlight adds muted, then
        // crit, then active. For example, a job that is both failed and running shows the accent
        // colour.
        Highlight(_jobs, crit: nameof(AgentJob.IsFailed), muted: nameof(AgentJob.IsDisabled), active: nameof(AgentJob.IsRunning));

        // Also fires when ApplyFilter or RefreshAsync replaces the items or sets the selection, so
        // the details follow every list change.
        _jobs.SelectionChanged += async (_, _) => await LoadDetailsAsync();
        // Rebuilt on each opening so the item labels and enabled states match the job that is
        // selected at that moment.
        var jobsMenu = new ContextMenu();
        jobsMenu.Opened += (_, _) => BuildJobMenu(jobsMenu);
        _jobs.ContextMenu = jobsMenu;

        #endregion

        #region Panel szczegółów zaznaczonego zadania

        _jobTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // The height cap keeps a long description from pushing the tabs down. Text beyond the cap
        // is cut off.
        _jobInfo = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 50,
        };
        _jobInfo.SetResourceReference(ForegroundProperty, "SubtleBrush");

        var titleBar = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _jobTitle, _jobInfo } };

        _startButton = new Button
        {
            Content = IconText("\uE768", "Uruchom"),
            Style = Application.Current.TryFindResource("PrimaryButton") as Style,
            ToolTip = "Uruchom zadanie teraz (od pierwszego kroku)",
        };
        // A null step means the job starts from its first step.
        _startButton.Click += async (_, _) => await StartAsync(null);
        _startFromButton = ToolButton("\uE70D", "Od kroku…", "Uruchom zadanie od wybranego kroku");
        // Opens a menu of steps, built only when details for the selected job are loaded. Each
        // item then calls StartAsync with that step.
        _startFromButton.Click += (_, _) => ShowStartFromMenu();
        _stopButton = ToolButton("\uE71A", "Zatrzymaj", "Zatrzymaj wykonujące się zadanie (sp_stop_job)");
        _stopButton.Click += async (_, _) => await StopAsync();
        _enableButton = ToolButton("\uE8FB", "Wyłącz", "Włącz albo wyłącz zadanie (harmonogram przestaje / zaczyna je uruchamiać)");
        _enableButton.Click += async (_, _) => await ToggleEnabledAsync();

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = { _startButton, _startFromButton, _stopButton, _enableButton } };

        // The actions dock right, and the title bar, as the last child, takes the remaining width.
        var detailTop = new DockPanel { Margin = new Thickness(0, 0, 0, 6), Children = { actions, titleBar } };
        DockPanel.SetDock(actions, Dock.Right);

        #endregion

        #region Zakładki szczegółów

        _steps = CreateGrid();
        AddColumn(_steps, "Nr", nameof(AgentStep.Id), numeric: true, maxWidth: 400);
        AddColumn(_steps, "Krok", nameof(AgentStep.Name), maxWidth: 300, bold: true);
        AddColumn(_steps, "Typ", nameof(AgentStep.Subsystem), maxWidth: 400);
        AddColumn(_steps, "Baza", nameof(AgentStep.Database), maxWidth: 400);
        AddColumn(_steps, "Ostatnio", nameof(AgentStep.LastRunText), maxWidth: 400);
        AddColumn(_steps, "Wynik", nameof(AgentStep.OutcomeText), maxWidth: 400);
        AddColumn(_steps, "Czas", nameof(AgentStep.DurationText), numeric: true, maxWidth: 400);
        AddColumn(_steps, "Po sukcesie", nameof(AgentStep.OnSuccess), maxWidth: 200);
        AddColumn(_steps, "Po błędzie", nameof(AgentStep.OnFail), maxWidth: 200);
        // Step rows have only the failed highlight; they have no muted or running state.
        Highlight(_steps, crit: nameof(AgentStep.IsFailed));

        _steps.SelectionChanged += (_, _) => ShowStepCommand();
        _command = new TextEditor
        {
            IsReadOnly = true,
            ShowLineNumbers = true,
            FontFamily = CodeFont,
            FontSize = 12.5,
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(4, 6, 4, 4),
        };
        var openCommand = ToolButton("\uE8A7", "Otwórz w zakładce", "Polecenie kroku w nowej zakładce zapytania (z USE bazy kroku)");
        openCommand.Click += (_, _) => OpenStepInTab();
        var commandTitle = SectionTitle("POLECENIE KROKU");
        commandTitle.VerticalAlignment = VerticalAlignment.Center;
        // The title is the last child, so it fills the space left of the right-docked button.
        var commandHeader = new DockPanel { Margin = new Thickness(0, 0, 0, 4), Children = { openCommand, commandTitle } };
        DockPanel.SetDock(commandHeader, Dock.Top);
        DockPanel.SetDock(openCommand, Dock.Right);
        var editorBorder = new Border
        {
            Child = _command,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(2),
        };
        editorBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        var commandPanel = new DockPanel { Margin = new Thickness(10, 0, 0, 0), Children = { commandHeader, editorBorder } };

        // Three columns: step grid, splitter, command panel. The star widths split the space
        // evenly, and the minimum widths stop the splitter from collapsing either side.
        var stepsPage = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        stepsPage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        stepsPage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stepsPage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 260 });
        var stepsSplitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(stepsSplitter, 1);
        Grid.SetColumn(commandPanel, 2);
        stepsPage.Children.Add(_steps);
        stepsPage.Children.Add(stepsSplitter);
        stepsPage.Children.Add(commandPanel);

        _runs = CreateGrid();
        AddColumn(_runs, "Uruchomienie", nameof(AgentRun.RunText), maxWidth: 400);
        AddColumn(_runs, "Wynik", nameof(AgentRun.StatusText), maxWidth: 400, bold: true);
        AddColumn(_runs, "Czas", nameof(AgentRun.DurationText), numeric: true, maxWidth: 400);
        AddColumn(_runs, "Komunikat", nameof(AgentRun.MessageShort), maxWidth: 900);
        Highlight(_runs, crit: nameof(AgentRun.IsFailed), muted: nameof(AgentRun.IsWarn));

        // Selecting a run swaps in its step rows and its message.
        _runs.SelectionChanged += (_, _) => ShowRun();

        _runSteps = CreateGrid();
        AddColumn(_runSteps, "Nr", nameof(AgentRunStep.StepId), numeric: true, maxWidth: 400);
        AddColumn(_runSteps, "Krok", nameof(AgentRunStep.StepName), maxWidth: 300, bold: true);
        AddColumn(_runSteps, "Start", nameof(AgentRunStep.RunText), maxWidth: 400);
        AddColumn(_runSteps, "Wynik", nameof(AgentRunStep.StatusText), maxWidth: 400);
        AddColumn(_runSteps, "Czas", nameof(AgentRunStep.DurationText), numeric: true, maxWidth: 400);
        AddColumn(_runSteps, "Komunikat", nameof(AgentRunStep.MessageShort), maxWidth: 900);
        Highlight(_runSteps, crit: nameof(AgentRunStep.IsFailed), muted: nameof(AgentRunStep.IsWarn));

        // The handler captures the field _message, which is assigned a few lines below. It runs
        // only on a selection change after construction, by which point the field is set.
        _runSteps.SelectionChanged += (_, _) =>
        {
            if (_runSteps.SelectedItem is AgentRunStep step)
                _message.Text = step.Message;
        };
        _message = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = CodeFont,
            FontSize = 12,
            Padding = new Thickness(6, 4, 6, 4),
        };
        // Run step grid on top, splitter, message box below. Each side keeps a minimum height.
        var runDetail = new Grid { Margin = new Thickness(10, 0, 0, 0) };
        runDetail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 60 });
        runDetail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        runDetail.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 50 });
        var rowSplitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetRow(rowSplitter, 1);
        Grid.SetRow(_message, 2);
        runDetail.Children.Add(_runSteps);
        runDetail.Children.Add(rowSplitter);
        runDetail.Children.Add(_message);

        var historyPage = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        historyPage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 300 });
        historyPage.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The 1 : 1.2 star ratio gives the run detail pane about 55% of the width left after the
        // splitter.
        historyPage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star), MinWidth = 300 });
        var historySplitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetColumn(historySplitter, 1);
        Grid.SetColumn(runDetail, 2);
        historyPage.Children.Add(_runs);
        historyPage.Children.Add(historySplitter);
        historyPage.Children.Add(runDetail);

        _schedules = CreateGrid();
        AddColumn(_schedules, "Harmonogram", nameof(AgentSchedule.Name), maxWidth: 300, bold: true);
        AddColumn(_schedules, "Włączony", nameof(AgentSchedule.EnabledText), maxWidth: 400);
        AddColumn(_schedules, "Kiedy", nameof(AgentSchedule.Description), maxWidth: 600);
        AddColumn(_schedules, "Następne uruchomienie", nameof(AgentSchedule.NextRunText), maxWidth: 400);
        Highlight(_schedules, muted: nameof(AgentSchedule.IsDisabled));
        _schedules.Margin = new Thickness(0, 8, 0, 0);

        _tabs = new TabControl();
        _tabs.Items.Add(new TabItem { Header = "Kroki", Content = stepsPage });
        _tabs.Items.Add(new TabItem { Header = "Historia uruchomień", Content = historyPage });
        _tabs.Items.Add(new TabItem { Header = "Harmonogramy", Content = _schedules });

        _detailPanel = new DockPanel { Children = { detailTop, _tabs } };
        DockPanel.SetDock(detailTop, Dock.Top);

        // Message builds its children as icon, title, body. RefreshAsync's error path depends on
        // that order when it overwrites children 1 and 2.
        _emptyDetail = Message("\uE823", "Wybierz zadanie",
            "Kroki, historia uruchomień i harmonogram zaznaczonego zadania pojawią się tutaj.", "SubtleBrush");

        var detail = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        detail.Children.Add(_emptyDetail);
        detail.Children.Add(_detailPanel);
        // Starts collapsed so the placeholder shows until ShowDetails gets a selected job.
        _detailPanel.Visibility = Visibility.Collapsed;

        #endregion

        # region Ogólny układ

        // DispatcherTimer ticks on the UI thread, so the handler can read _overview and call
        // RefreshAsync directly.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // The IsActive check also skips ticks while another window has focus. Ticks that arrive
        // during a refresh are dropped by the _busy guard.
        _timer.Tick += async (_, _) =>
        {
            // Odświeżaj co 5 s tylko, gdy któreś zadanie się wykonuje — wtedy widać postęp (jak w SSMS).
            if (_overview?.Jobs.Any(j => j.IsRunning) == true && IsActive)
                await RefreshAsync(quiet: true);
        };
        _timer.Start();

        // Job grid on top, splitter, detail area below. The 1 : 1.3 star ratio gives the details
        // slightly more height.
        var layout = new Grid { Margin = new Thickness(16, 4, 16, 8) };
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.3, GridUnitType.Star), MinHeight = 200 });
        var split = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent };
        Grid.SetRow(split, 1);
        Grid.SetRow(detail, 2);
        layout.Children.Add(_jobs);
        layout.Children.Add(split);
        layout.Children.Add(detail);

        _status = new TextBlock { Margin = new Thickness(12, 4, 12, 6), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        _status.SetResourceReference(ForegroundProperty, "StatusTextBrush");
        var statusBorder = new Border
        {
            Child = _status,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        statusBorder.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        statusBorder.SetResourceReference(BackgroundProperty, "StatusBarBrush");

        // The header, tiles and status bar are docked first. The job layout is added last so it
        // fills the rest.
        var dock = new DockPanel();
        DockPanel.SetDock(headerBorder, Dock.Top);
        DockPanel.SetDock(_tiles, Dock.Top);
        DockPanel.SetDock(statusBorder, Dock.Bottom);
        dock.Children.Add(headerBorder);
        dock.Children.Add(_tiles);
        dock.Children.Add(statusBorder);
        dock.Children.Add(layout);
        Content = dock;

        #endregion

        // ThemeManager.Changed is a static event. Unsubscribing in Closed stops the event from
        // holding on to this window after it closes.
        ApplyEditorColors();
        ThemeManager.Changed += ApplyEditorColors;
        // PreviewKeyDown tunnels down from the window, so F5 is caught even when a grid or the
        // editor has focus. Setting Handled stops the child from also processing it.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F5)
            {
                e.Handled = true;
                await RefreshAsync();
            }
        };
        Loaded += async (_, _) => await RefreshAsync();
        // Stops the timer and cancels an in-flight overview load, so no further refresh starts
        // after closing.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _cts?.Cancel();
            ThemeManager.Changed -= ApplyEditorColors;
        };

        // With nothing selected yet, this disables start, start-from, stop and enable.
        UpdateButtons();
    }

    /// <summary>
    /// Production status comes only from the environment passed in, not from the server.
    /// </summary>
    private bool IsProduction => _env == ConnectionEnv.Production;

    /// <summary>
    /// Null when nothing is selected or the grid holds no AgentJob items.
    /// </summary>
    private AgentJob? SelectedJob => _jobs.SelectedItem as AgentJob;

    #region Odczyt danych

    /// <summary>
    /// Loads the overview, re-renders, restores the selection and reloads the details of the kept
    /// job. With quiet set, it skips the "reading" status message so timer and post-operation
    /// refreshes don't flicker the status bar.
    /// </summary>
    private async Task RefreshAsync(bool quiet = false)
    {
        // A call made while a refresh is running does nothing. For example, F5 pressed during a
        // load is ignored rather than queued.
        if (_busy) return;
        _busy = true;
        _refreshButton.IsEnabled = false;
        if (!quiet) SetStatus("Odczyt zadań z msdb…");

        // Closed cancels this source. A resulting OperationCanceledException is swallowed below
        // without touching the UI.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        try
        {
            // Captured before Render, because Render calls ApplyFilter, which replaces the grid's
            // items.
            var keep = SelectedJob?.Id;
            _overview = await AgentJobs.LoadAsync(_connectionString, _cts.Token);
            Render(_overview);

            // Looks the kept Id up in whatever list the grid now shows. A job hidden by the
            // filter, or gone from the server, leaves nothing selected.
            _jobs.SelectedItem = (_jobs.ItemsSource as IEnumerable<AgentJob>)?.FirstOrDefault(j => j.Id == keep);
            if (_jobs.SelectedItem is null)
            {
                // Clearing _detailsFor makes ShowDetails treat any cached details as belonging to
                // no job.
                _detailsFor = null;
                ShowDetails();
            }
            else if (keep is not null)
            {
                // force is needed because _detailsFor still equals this Id, so without it the
                // cached, outdated details would be reused.
                await LoadDetailsAsync(force: true);            // zadanie dalej na liście – odśwież szczegóły (w tym status uruchomienia)
            }

            // Notes the auto-refresh in the status line only when the fresh overview has a running
            // job, which is the same condition the timer checks.
            SetStatus($"Odczyt: {DateTime.Now:HH:mm:ss}" + (_overview.Jobs.Any(j => j.IsRunning) ? " · odświeżanie co 5 s, dopóki zadanie się wykonuje" : ""));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure, the list, tiles and details are cleared, so nothing from the previous
            // load stays visible next to the error.
            _info.Text = _serverLabel;
            _tiles.Children.Clear();
            _jobs.ItemsSource = null;
            _detailPanel.Visibility = Visibility.Collapsed;
            _emptyDetail.Visibility = Visibility.Visible;
            // Guards the casts below. It relies on Message having produced a StackPanel of icon,
            // title and body.
            if (_emptyDetail is StackPanel panel && panel.Children.Count >= 3)
            {
                ((TextBlock)panel.Children[1]).Text = "Nie udało się odczytać zadań SQL Server Agent";
                ((TextBlock)panel.Children[2]).Text = ex.Message;
            }
            SetStatus("Błąd odczytu: " + ex.Message, error: true);
        }
        finally
        {
            _busy = false;
            _refreshButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Writes the header line and the four tiles, then re-applies the filter to fill the job grid.
    /// </summary>
    private void Render(AgentOverview overview)
    {
        // A null status reads as unknown, and "Running" or "Stopped" match in any letter case. Any
        // other value is shown as received; for example "Paused" becomes "SQL Server Agent:
        // Paused".
        _info.Text = $"{_serverLabel}   ·   {(overview.AgentStatus switch
        {
            null => "stan usługi Agent nieznany",
            var s when s.Equals("Running", StringComparison.OrdinalIgnoreCase) => "SQL Server Agent działa",
            var s when s.Equals("Stopped", StringComparison.OrdinalIgnoreCase) => "SQL Server Agent ZATRZYMANY – zadania się nie uruchomią",
            var s => "SQL Server Agent: " + s,
        })}   ·   {overview.Jobs.Count} zadań" + (IsProduction ? "   ·   PRODUKCJA" : "");

        _tiles.Children.Clear();
        var run = overview.Jobs.Where(j => j.IsRunning).ToList();
        var failed = overview.Jobs.Where(j => j.IsFailed).ToList();
        // Picks the earliest NextRun among enabled jobs, allowing runs up to one minute in the
        // past. At 10:00:00, a NextRun of 09:59:30 still counts, but 09:58:00 does not.
        var next = overview.Jobs.Where(j => j.Enabled && j.NextRun is not null && j.NextRun > DateTime.Now.AddMinutes(-1)).OrderBy(j => j.NextRun).FirstOrDefault();
        // The agent counts as down only when its status is known and is not Running. An unknown
        // (null) status does not colour the first tile.
        var agentDown = overview.AgentStatus is not null && !overview.AgentStatus.Equals("Running", StringComparison.OrdinalIgnoreCase);
        // levelBrush names the resource used for the tile border. The first tile turns red only
        // when the agent is down.
        _tiles.Children.Add(Tile("\uE823", "Zadania", overview.Jobs.Count.ToString("N0"),
            $"włączone: {overview.Jobs.Count(j => j.Enabled)} · wyłączone: {overview.Jobs.Count(j => !j.Enabled)}",
            agentDown ? "DangerBrush" : null));
        _tiles.Children.Add(Tile("\uE768", "Teraz się wykonuje", run.Count.ToString(),
            run.Count > 0 ? string.Join(", ", run.Select(j => j.Name)) : "żadne zadanie",
            run.Count > 0 ? "AccentBrush" : null));
        // This is the only tile that shows the success colour, when no job has failed.
        _tiles.Children.Add(Tile("\uE783", "Ostatnio z błędem", failed.Count.ToString(),
            failed.Count > 0 ? string.Join(", ", failed.Select(j => j.Name)) : "wszystkie zakończone poprawnie",
            failed.Count > 0 ? "DangerBrush" : "SuccessBrush"));
        // The value is the time of the next run, or a dash. The subtitle shows the job name with
        // the date, or explains why there is no next run.
        _tiles.Children.Add(Tile("\uE916", "Najbliższe uruchomienie", next?.NextRun?.ToString("HH:mm") ?? "—",
            next is not null ? $"{next.Name} · {next.NextRun:yyyy-MM-dd}" : agentDown ? "Agent nie działa" : "brak zaplanowanych"));

        ApplyFilter();
    }

    /// <summary>
    /// Does nothing before the first successful load.
    /// </summary>
    private void ApplyFilter()
    {
        if (_overview is null) return;
        var keep = SelectedJob?.Id;
        var q = _filter.Text.Trim();
        // An empty query matches every job. Otherwise a case-insensitive substring in name, step
        // databases, category or description is enough. Sorting descending on the booleans puts
        // true first, so a running job comes before a failed one, and both come before idle jobs
        // in name order.
        var jobs = _overview.Jobs
            .Where(j => q.Length == 0
                        || j.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || j.StepDatabases.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || j.Category.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || j.Description.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(j => j.IsRunning)
            .ThenByDescending(j => j.IsFailed)
            .ThenBy(j => j.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        _jobs.ItemsSource = jobs;
        // If the kept job was filtered out, the selection becomes null, and SelectionChanged then
        // clears the details through LoadDetailsAsync.
        _jobs.SelectedItem = jobs.FirstOrDefault(j => j.Id == keep);
    }

    /// <summary>
    /// Loads details for the selected job unless they are already cached for it. force bypasses the
    /// cache.
    /// </summary>
    private async Task LoadDetailsAsync(bool force = false)
    {
        // Runs first so the buttons match the new selection even while the details query is
        // pending.
        UpdateButtons();
        var job = SelectedJob;
        if (job is null)
        {
            _detailsFor = null;
            _details = null;
            ShowDetails();
            return;
        }
        // Cache hit: the details already belong to this job, so they are only redisplayed.
        if (!force && _detailsFor == job.Id)
        {
            ShowDetails();
            return;
        }
        try
        {
            // No cancellation token is passed here, so this query runs to completion even if the
            // selection changes or the window closes.
            var details = await AgentJobs.LoadDetailsAsync(_connectionString, job.Id);
            // zaznaczenie mogło zmienić się w trakcie zapytania – nie pokazuj wtedy nieaktualnych danych
            if (SelectedJob?.Id != job.Id) return;
            _details = details;
            _detailsFor = job.Id;
            ShowDetails();
        }
        catch (Exception ex)
        {
            // On failure, only the status line reports it. _details and _detailsFor keep their
            // earlier values.
            SetStatus("Nie udało się odczytać szczegółów zadania „" + job.Name + "”: " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Switches between the empty placeholder and the detail panel, then fills the title, info
    /// line, the three grids and the tab counts.
    /// </summary>
    private void ShowDetails()
    {
        var job = SelectedJob;
        _detailPanel.Visibility = job is null ? Visibility.Collapsed : Visibility.Visible;
        _emptyDetail.Visibility = job is null ? Visibility.Visible : Visibility.Collapsed;
        UpdateButtons();
        if (job is null) return;

        _jobTitle.Text = job.Name;
        // Joins only the non-empty parts. A description starting with "No description", in any
        // case, is left out.
        _jobInfo.Text = string.Join("   ·   ", new[]
        {
            job.StateText,
            job.Description.Length > 0 && !job.Description.StartsWith("No description", StringComparison.OrdinalIgnoreCase) ? job.Description : null,
            job.Owner.Length > 0 ? "właściciel " + job.Owner : null,
            job.Created is { } created ? $"utworzone {created:yyyy-MM-dd}" : null,
            job.Modified is { } modified ? $"zmienione {modified:yyyy-MM-dd HH:mm}" : null,
        }.Where(x => !string.IsNullOrEmpty(x)));

        // Details cached for another job are ignored, and all three grids are emptied instead of
        // showing that job's data.
        var details = _detailsFor == job.Id ? _details : null;
        // The step Id and run instance are captured before the items change, so a refresh keeps
        // the same step and run selected when they still exist.
        var keepStep = (_steps.SelectedItem as AgentStep)?.Id;
        var keepRun = (_runs.SelectedItem as AgentRun)?.Outcome.Instance;
        _steps.ItemsSource = details?.Steps;
        // If the kept step is gone, the first step is selected. With no details, the selection is
        // null.
        _steps.SelectedItem = details?.Steps.FirstOrDefault(s => s.Id == keepStep) ?? details?.Steps.FirstOrDefault();
        _runs.ItemsSource = details?.Runs;
        _runs.SelectedItem = details?.Runs.FirstOrDefault(r => r.Outcome.Instance == keepRun) ?? details?.Runs.FirstOrDefault();
        _schedules.ItemsSource = details?.Schedules;

        ((TabItem)_tabs.Items[0]).Header = $"Kroki ({details?.Steps.Count ?? job.StepCount})";
        ((TabItem)_tabs.Items[1]).Header = $"Historia uruchomień ({details?.Runs.Count ?? 0})";
        ((TabItem)_tabs.Items[2]).Header = $"Harmonogramy ({details?.Schedules.Count ?? 0})";

        ShowStepCommand();
        ShowRun();
    }

    private void ShowStepCommand() => _command.Text = (_steps.SelectedItem as AgentStep)?.Command ?? "";

    /// <summary>
    /// Shows the selected run's step rows and outcome message. If any step failed, the first failed
    /// step is selected and its message replaces the outcome.
    /// </summary>
    private void ShowRun()
    {
        var run = _runs.SelectedItem as AgentRun;
        _runSteps.ItemsSource = run?.Steps;
        _message.Text = run?.Outcome.Message ?? "";
        var failedStep = run?.Steps.FirstOrDefault(s => s.IsFailed);
        if (failedStep is not null)
        {
            _runSteps.SelectedItem = failedStep;
            _message.Text = failedStep.Message;
        }
    }

    /// <summary>
    /// The tab is named after the job and step number, and its text comes from
    /// AgentJobs.StepScript. Nothing happens without a selected job and step.
    /// </summary>
    private void OpenStepInTab()
    {
        var job = SelectedJob;
        if (job is null || _steps.SelectedItem is not AgentStep step) return;
        _openTab(job.Name + " – krok " + step.Id, AgentJobs.StepScript(job, step));
    }

    /// <summary>
    /// Start needs a job that is not running, and start-from also needs more than one step. Stop
    /// needs a running job. The toggle label reads "Włącz" only for a disabled job, so with no
    /// selection it shows "Wyłącz" but is disabled.
    /// </summary>
    private void UpdateButtons()
    {
        var job = SelectedJob;
        _startButton.IsEnabled = job is not null && !job.IsRunning;
        _startFromButton.IsEnabled = job is not null && !job.IsRunning && job.StepCount > 1;
        _stopButton.IsEnabled = job?.IsRunning == true;
        _enableButton.IsEnabled = job is not null;
        _enableButton.Content = IconText(job?.Enabled == false ? "\uE73E" : "\uE8FB", job?.Enabled == false ? "Włącz" : "Wyłącz");
    }

    /// <summary>
    /// Leaves the menu empty when no job is selected. The operation tasks are discarded;
    /// RunActionAsync reports its own failures.
    /// </summary>
    private void BuildJobMenu(ContextMenu menu)
    {
        menu.Items.Clear();
        var job = SelectedJob;
        if (job is null) return;
        Item("Uruchom teraz", enabled: !job.IsRunning, () => _ = StartAsync(null));
        Item("Zatrzymaj", enabled: job.IsRunning, () => _ = StopAsync());
        Item(job.Enabled ? "Wyłącz zadanie" : "Włącz zadanie", enabled: true, () => _ = ToggleEnabledAsync());
        menu.Items.Add(new Separator());
        Item("Kopiuj nazwę", true, () => TrySetClipboard(job.Name));
        // Only opens the sp_start_job script in a query tab for the user to review. It is not
        // executed.
        Item("Skrypt uruchomienia (sp_start_job) w zakładce", true, () => _openTab("Start " + job.Name, AgentJobs.StartSql(job, null) + Environment.NewLine));

        // Local helper that captures menu, so every item is added to the menu being built.
        void Item(string header, bool enabled, Action action)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
    }

    private void ShowStartFromMenu()
    {
        var job = SelectedJob;
        // Requires details loaded for the current job, since the step list comes from _details.
        // Otherwise the click does nothing.
        if (job is null || _details is null || _detailsFor != job.Id) return;
        // Opened in code below the button, not as the button's own context menu, so a normal left
        // click shows it.
        var menu = new ContextMenu { PlacementTarget = _startFromButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var step in _details.Steps)
        {
            // The step's database is appended in brackets only when the step has one.
            var item = new MenuItem { Header = step.Label + (step.Database.Length > 0 ? "  (" + step.Database + ")" : "") };
            item.Click += async (_, _) => await StartAsync(step);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    #endregion

    #region Operacje

    /// <summary>
    /// Asks for confirmation and then runs the start SQL. A null fromStep starts the job from its
    /// first step.
    /// </summary>
    private async Task StartAsync(AgentStep? fromStep)
    {
        var job = SelectedJob;
        if (job is null) return;
        var question = fromStep is null ? "Uruchomić teraz zadanie „" + job.Name + "”?" : $"Uruchomić zadanie „{job.Name}” od kroku {fromStep.Label}?";
        if (!Confirm(question,
            $"Kroki: {job.StepCount}, bazy: {(job.StepDatabases.Length > 0 ? job.StepDatabases : "—")}.\nZadanie wykona się na serwerze w tle (konto usługi SQL Server Agent).",
            "Uruchom zadanie"))
            return;
        await RunActionAsync(job, AgentJobs.StartSql(job, fromStep), "Uruchomiono zadanie „" + job.Name + "”.");
    }

    private async Task StopAsync()
    {
        var job = SelectedJob;
        if (job is null) return;
        if (!Confirm("Zatrzymać wykonujące się zadanie „" + job.Name + "”?",
            "Bieżący krok zostanie przerwany – zmiany w otwartej transakcji kroku zostaną wycofane, ale kroki już zakończone nie.",
            "Zatrzymaj zadanie"))
            return;
        await RunActionAsync(job, AgentJobs.StopSql(job), "Wysłano polecenie zatrzymania zadania „" + job.Name + "”.");
    }

    /// <summary>
    /// The target state is the opposite of the job's current Enabled flag as last loaded.
    /// </summary>
    private async Task ToggleEnabledAsync()
    {
        var job = SelectedJob;
        if (job is null) return;
        var turnOn = !job.Enabled;
        if (!Confirm(turnOn ? "Włączyć zadanie „" + job.Name + "”?" : "Wyłączyć zadanie „" + job.Name + "”?",
            turnOn ? "Harmonogram znowu będzie je uruchamiał."
                   : "Harmonogram przestanie je uruchamiać, dopóki ktoś go nie włączy. Ręczne uruchomienie nadal będzie możliwe.",
            turnOn ? "Włącz zadanie" : "Wyłącz zadanie"))
            return;
        await RunActionAsync(job, AgentJobs.EnableSql(job, turnOn), turnOn ? "Włączono zadanie „" + job.Name + "”." : "Wyłączono zadanie „" + job.Name + "”.");
    }

    /// <summary>
    /// Shows a Yes/No dialog and returns true only for Yes. On production, the text gets a warning
    /// header and an audit note, and the icon becomes a warning. No is the default button, so Enter
    /// declines.
    /// </summary>
    private bool Confirm(string question, string details, string caption)
    {
        var text = question + "\n\n" + details;
        if (IsProduction)
            text = "UWAGA: serwer PRODUKCYJNY (" + _serverLabel + ").\n\n" + text + "\n\nOperacja zostanie zapisana w dzienniku zmian na produkcji.";
        return MessageBox.Show(this, text, caption, MessageBoxButton.YesNo,
            IsProduction ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Executes one job operation, reports the outcome, writes a production audit entry, then
    /// refreshes. The refresh runs whether the operation succeeded or failed.
    /// </summary>
    private async Task RunActionAsync(AgentJob job, string sql, string done)
    {
        var started = DateTime.Now;
        var error = false;
        try
        {
            // The wait cursor is reset in finally, so a failed operation does not leave it set.
            Cursor = System.Windows.Input.Cursors.Wait;
            await AgentJobs.ExecuteAsync(_connectionString, sql);
            SetStatus(done);
        }
        catch (Exception ex)
        {
            error = true;
            // Errors appear both as a blocking dialog and in the status line.
            MessageBox.Show(this, ex.Message, "SQL Server Agent", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetStatus("Operacja nie powiodła się: " + ex.Message, error: true);
        }
        finally
        {
            Cursor = null;
        }
        // Production entries are written for both success and failure, with Error recording which.
        // DurationMs is measured after finally, so it includes the time the error dialog stayed
        // open.
        if (IsProduction)
        {
            AuditLog.Append(new HistoryEntry
            {
                Time = started,
                Profile = _serverLabel,
                Server = _overview?.Server,
                Database = "msdb",
                Sql = "-- SQL Server Agent: " + job.Name + "\r\n" + sql,
                DurationMs = (long)(DateTime.Now - started).TotalMilliseconds,
                Error = error,
                Kind = "SQL Agent",
            });
        }
        await Task.Delay(800);                                       // chwila na przejście stanu w msdb
        // quiet skips the "reading" message, but a successful refresh still replaces the outcome
        // status with the read time. If a refresh is already in progress, this call returns
        // without refreshing.
        await RefreshAsync(true);
    }

    #endregion

    #region Schowek, pomocnicze

    /// <summary>
    /// Clipboard.SetText throws when another process holds the clipboard. That failure is reported
    /// in the status line instead of propagating.
    /// </summary>
    private void TrySetClipboard(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            SetStatus("Skopiowano do schowka.");
        }
        catch (Exception)
        {
            SetStatus("Schowek jest zajęty przez inny program – spróbuj ponownie.", error: true);
        }
    }

    /// <summary>
    /// The editor's colours are set directly rather than through resource references, so they are
    /// fetched and re-applied on every theme change.
    /// </summary>
    private void ApplyEditorColors()
    {
        _command.Background = ThemeManager.Brush("EditorBackgroundBrush");
        _command.Foreground = ThemeManager.Brush("TextBrush");
        _command.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
        _command.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
        // A null selection foreground keeps the syntax colours visible inside a selection.
        _command.TextArea.SelectionForeground = null;
    }

    /// <summary>
    /// Switches the status colour by resource reference, so an error stays red across theme changes
    /// until the next status replaces it.
    /// </summary>
    private void SetStatus(string text, bool error = false)
    {
        _status.Text = text;
        _status.SetResourceReference(ForegroundProperty, error ? "DangerBrush" : "StatusTextBrush");
    }

    /// <summary>
    /// Builds one summary card: a glyph with an upper-case title, a large value and a one-line
    /// subtitle. levelBrush names the border resource; the 3-pixel left edge acts as a coloured
    /// stripe, and null falls back to the soft border.
    /// </summary>
    private static FrameworkElement Tile(string glyph, string title, string value, string sub, string? levelBrush = null)
    {
        var header = new DockPanel();
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = IconFont,
            FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(ForegroundProperty, "IconMutedBrush");
        var heading = new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        heading.SetResourceReference(ForegroundProperty, "SubtleBrush");
        DockPanel.SetDock(icon, Dock.Left);
        header.Children.Add(icon);
        header.Children.Add(heading);

        var numberText = new TextBlock
        {
            Text = value,
            FontSize = 24,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The tooltip repeats the subtitle, so a list of job names cut off by trimming can still
        // be read in full.
        var subText = new TextBlock
        {
            Text = sub,
            FontSize = 11.5,
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = sub,
        };
        subText.SetResourceReference(ForegroundProperty, "SubtleBrush");

        var tile = new StackPanel { Children = { header, numberText, subText } };
        var border = new Border
        {
            Child = tile,
            Width = 290,
            Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(0, 0, 12, 12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(3, 1, 1, 1),
        };
        border.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, levelBrush ?? "BorderSoftBrush");
        return border;
    }

    /// <summary>
    /// If the "SectionTitle" style is not found, TryFindResource returns null and the TextBlock
    /// keeps its default look.
    /// </summary>
    private TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        Style = Application.Current.TryFindResource("SectionTitle") as Style,
    };

    /// <summary>
    /// Centered placeholder made of icon, title and body, in that fixed child order. RefreshAsync's
    /// error path rewrites children 1 and 2.
    /// </summary>
    private static FrameworkElement Message(string glyph, string title, string text, string brush)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 30, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 640 };
        var icon = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center };
        icon.SetResourceReference(ForegroundProperty, brush);
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 10, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });
        var body = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
        body.SetResourceReference(ForegroundProperty, "SubtleBrush");
        panel.Children.Add(body);
        return panel;
    }

    /// <summary>
    /// Read-only, single full-row selection, with headers included when copying. Columns are added
    /// explicitly by AddColumn.
    /// </summary>
    private static DataGrid CreateGrid()
    {
        var grid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true,
            CanUserAddRows = false,
            CanUserDeleteRows = false,
            SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            BorderThickness = new Thickness(1),
            FontSize = 12.5,
        };
        grid.SetResourceReference(BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(Control.BorderBrushProperty, "BorderSoftBrush");
        grid.SetResourceReference(DataGrid.RowBackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(DataGrid.AlternatingRowBackgroundProperty, "GridAltRowBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "GridLineBrush");
        return grid;
    }

    /// <summary>
    /// One-way text column bound to path. SortMemberPath uses the same path, so clicking the header
    /// sorts by that property. Numeric columns align right, and the optional format becomes the
    /// binding's StringFormat.
    /// </summary>
    private static void AddColumn(DataGrid grid, string header, string path, bool numeric = false, string? format = null, double maxWidth = 400, bool bold = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 2, 6, 2)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        if (numeric)
            style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        if (bold)
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));

        grid.Columns.Add(new DataGridTextColumn
        {
            Header = header,
            Binding = new System.Windows.Data.Binding(path) { StringFormat = format, Mode = System.Windows.Data.BindingMode.OneWay },
            SortMemberPath = path,
            MaxWidth = maxWidth,
            ElementStyle = style,
        });
    }

    /// <summary>Wyraźny kolor dla wiersza o ustawieniu crit (nieudane), muted (wyłączone) albo active (uruchomione).</summary>
    private static void Highlight(DataGrid grid, string? crit = null, string? muted = null, string? active = null)
    {
        // Based on the application's default DataGridCell style, so the themed look is kept. If
        // none is found, the base is null and WPF defaults apply.
        var cellStyle = new Style(typeof(DataGridCell), Application.Current.TryFindResource(typeof(DataGridCell)) as Style);
        // Skips a null property name, so each grid gets only the highlights it asks for.
        void Trigger(string? property, string brush)
        {
            if (property is null) return;
            var trigger = new System.Windows.DataTrigger
            {
                Binding = new System.Windows.Data.Binding(property),
                Value = true,
            };
            // A DynamicResourceExtension as the setter value makes the brush follow theme changes.
            trigger.Setters.Add(new Setter(Control.ForegroundProperty, new System.Windows.DynamicResourceExtension(brush)));
            cellStyle.Triggers.Add(trigger);
        }

        // Order matters, because later triggers override earlier ones: muted, then failed, then
        // running.
        Trigger(muted, "MutedBrush");
        Trigger(crit, "DangerBrush");
        Trigger(active, "AccentTextBrush");
        // Added last, so a selected cell is white on the selection brush whatever state colour its
        // row has.
        var selected = new System.Windows.Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        selected.Setters.Add(new Setter(Control.BackgroundProperty, new System.Windows.DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(Control.BorderBrushProperty, new System.Windows.DynamicResourceExtension("SelectedCellBrush")));
        selected.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        cellStyle.Triggers.Add(selected);
        grid.CellStyle = cellStyle;
    }

    /// <summary>
    /// Horizontal pair of a glyph in the icon font and a text label, used as button content.
    /// </summary>
    private static StackPanel IconText(string glyph, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Tool-styled button with icon content and a tooltip. The left margin spaces buttons placed in
    /// a row.
    /// </summary>
    private static Button ToolButton(string glyph, string text, string tip) => new()
    {
        Content = IconText(glyph, text),
        ToolTip = tip,
        Margin = new Thickness(6, 0, 0, 0),
        Style = Application.Current.TryFindResource("ToolButton") as Style,
    };

    #endregion
}
