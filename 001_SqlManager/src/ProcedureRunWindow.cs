/*
 * Builds a WPF dialog for running a stored procedure or function. After the window loads, a worker
 * thread reads the object's type, definition, EXECUTE permission and parameters from SQL Server.
 * The form then gets one row per parameter, with an editor chosen by SQL kind and by any matching
 * @PAR entry parsed from the definition. Each row exposes Read, Write, Refresh, Commit, Comment
 * and GetRaw/SetRaw delegates, so script building and value storage never inspect the concrete
 * editor. Edits flow through Changed into the read-only T-SQL preview, which stays suspended until
 * BuildForm finishes. Lookup and selection lists fill asynchronously afterwards; actions commit,
 * validate and save values before copying or handing over the script.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Okno „Wykonaj" procedury albo funkcji z bazy: odczytuje z SQL Servera listę parametrów i ich typy
/// (sys.parameters / sys.types) oraz wartości domyślne z nagłówka definicji (OBJECT_DEFINITION), buduje formularz —
/// odpowiednią kontrolkę dla każdego parametru — i generuje treść skryptu EXEC [db].[schema].[name] pola, … (SELECT dla
/// funkcji). Skrypt można skopiować, otworzyć w nowej zakładce albo otworzyć i wykonać (Ctrl+Enter).
/// </summary>
public sealed class ProcedureRunWindow : Window
{
    // Gdy procedura ma w definicji blok @PAR (wydruki ERP XL), okno bierze z niego etykiety, typy, zakresy, listy wyboru
    // i wartości domyślne. Parametry, które w XL wypełnia system (GID bieżącego obiektu, paczka zaznaczeń
    // RptZaznaczenia2/WkrZaznaczenia2, filtr SQL), podaje się tu ręcznie. Bez bloku @PAR formularz powstaje z typów
    // parametrów i nagłówka procedury.

    private const string FilterExample = "(TrN_GIDTyp=2033 AND TrN_GIDNumer=173914)";

    private readonly string _connectionString;
    private readonly string _database;
    private readonly string _schema;
    private readonly string _name;
    /// <summary>
    /// Callback that receives the tab title, the script and a flag; DoAction passes true for
    /// Execute and false for Open.
    /// </summary>
    private readonly Action<string, string, bool> _run;

    /// <summary>
    /// Set by LoadAsync from the sys.objects type code; it decides EXEC versus SELECT and whether
    /// the RETURN checkbox is shown.
    /// </summary>
    private RunObjectKind _kind;
    /// <summary>
    /// True only after BuildForm succeeded; UpdatePreview, DoAction and the Ctrl+Enter handler do
    /// nothing while it is false.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Rows in the same order as meta.Params, which the query sorts by parameter_id.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Replaced in BuildForm by ProcedureParameters.ParseXl; until then a default instance.
    /// </summary>
    private XlProcInfo _xl = new();
    /// <summary>
    /// Starts true so that every Write done while BuildForm and ApplySaved prefill editors does not
    /// go through Changed and rebuild the preview; LoadAsync clears it only after the form is
    /// complete.
    /// </summary>
    private bool _suspendPreview = true;
    /// <summary>
    /// Each lookup row mapped to its combo and a fill callback; LoadListsAsync walks this after the
    /// form is built and calls the callback with items or an error.
    /// </summary>
    private readonly Dictionary<Row, (ComboBox Combo, Action<List<LookupItem>?, string?> Fill)> _lookups = new();
    /// <summary>
    /// All selection-package combos, filled together from a single QueryPackages call.
    /// </summary>
    private readonly List<(Row Row, ComboBox Combo)> _guidRows = new();

    private readonly StackPanel _headerPanel;
    private readonly Grid _form;
    private readonly ScrollViewer _formScroll;
    private readonly TextEditor _preview;
    private readonly TextBlock _status;
    private readonly Grid _split;
    private readonly CheckBox _returnValue;
    private readonly Button _execute;
    private readonly Button _openScript;
    private readonly Button _copy;

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private static readonly FontFamily CodeFont = new("Cascadia Mono, Consolas");

    /// <summary>Wiersz formularza dla jednego parametru (opis dla parametrów tabelarycznych, kontrolka wartości,
    /// NULL i tryb dla reszty).</summary>
    private sealed class Row
    {
        /// <summary>
        /// Server metadata of the parameter; its Kind drives the editor choice in CreateRow and the
        /// literal format in ProcedureParameters.Literal.
        /// </summary>
        public required ProcParam P { get; init; }

        /// <summary>Dopasowany opis ze ściągawki ERP XL (@PAR): etykieta, zakres, lista wyboru, domyślna, kontekst.</summary>
        public XlPar? Par { get; init; }

        /// <summary>
        /// Computed once by ProcedureParameters.ContextKindOf in CreateRow; a value other than None
        /// marks the parameter as one the caller must fill in by hand.
        /// </summary>
        public XlContextKind Context { get; init; }

        /// <summary>Element formularza: checkbox NULL (wszystkie parametry poza tabelarycznymi), checkbox domyślna (gdy procedura ma wartość
        /// domyślną w nagłówku lub gdy nagłówka brak – wtedy pusty daje „pomiń”).</summary>
        public CheckBox? NullBox { get; set; }
        /// <summary>
        /// Created by AddRowToGrid only when the parameter has a default or its default is unknown,
        /// so for other rows Mode can never become Default.
        /// </summary>
        public CheckBox? DefaultBox { get; set; }
        /// <summary>
        /// Default takes precedence over Null. If both boxes are checked the mode is Default, which
        /// is why UpdateRowState disables the NULL box in that case. A row with neither box (table
        /// parameters) is always Value.
        /// </summary>
        public ParamValueMode Mode => DefaultBox?.IsChecked == true ? ParamValueMode.Default
            : NullBox?.IsChecked == true ? ParamValueMode.Null : ParamValueMode.Value;

        /// <summary>
        /// Placeholder until an editor factory in CreateRow replaces it; UpdateRowState enables and
        /// dims whatever element ends up here.
        /// </summary>
        public FrameworkElement Editor { get; set; } = new Border();                 // kontrolka wartości w formularzu
        public TextBlock Hint { get; } = new()                                       // linia pod kontrolką: podpowiedź / błąd
        { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) };

        /// <summary>
        /// Returns the value string and an editor-level error such as an unparsable date;
        /// RefreshWith and CollectArgs add ValueError checks on top of it.
        /// </summary>
        public Func<(string?, string?)> Read { get; set; } = () => (null, null);   // wartość i ewentualny błąd
        public Action<string?> Write { get; set; } = _ => { };
        /// <summary>
        /// Optional readable text for the current value; CollectArgs passes it to the script next
        /// to the literal, e.g. the chosen option text.
        /// </summary>
        public Func<string?> Comment { get; set; } = () => null;
        /// <summary>
        /// Recomputes the hint line under the editor; installed by RefreshWith.
        /// </summary>
        public Action Refresh { get; set; } = () => { };
        /// <summary>
        /// Pushes text typed into a DatePicker into SelectedDate before values are read; DoAction
        /// calls it for every row first.
        /// </summary>
        public Action Commit { get; set; } = () => { };

        /// <summary>
        /// Only IntEditor replaces these two, so every other row saves Raw as false and ignores a
        /// restored flag.
        /// </summary>
        public Func<bool> GetRaw { get; set; } = () => false;          // surowa liczba zamiast daty (daty/sygnatury ERP XL)
        public Action<bool> SetRaw { get; set; } = _ => { };
    }

    /// <summary>Tekst procedury i meta z serwera: typ obiektu, definicja, uprawnienie EXECUTE, lista parametrów.</summary>
    private sealed class Meta
    {
        /// <summary>
        /// Type code from sys.objects; it stays null when the first result set returns no row,
        /// which LoadAsync reports as a missing or inaccessible object.
        /// </summary>
        public string? Type;
        public string? Definition;
        /// <summary>
        /// Starts true, so a missing first row or a NULL permission result does not produce the
        /// no-EXECUTE warning.
        /// </summary>
        public bool CanExecute = true;
        public List<ProcParam> Params = new();
        // Wartość „ma wartość domyślną" z sys.parameters.has_default_value – używana, gdy nagłówka definicji brak lub nie odpowiada.
        public Dictionary<string, bool> SysHasDefault = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the whole visual tree synchronously and leaves all database work to the Loaded
    /// handler; the action buttons stay disabled until LoadAsync succeeds.
    /// </summary>
    public ProcedureRunWindow(DependencyObject owner, string connectionString, string database, string schema, string name,
        Action<string, string, bool> run)
    {
        SqlensHost.SetOwner(this, owner);
        _connectionString = connectionString;
        _database = database;
        _schema = schema;
        _name = name;
        _run = run;

        Title = $"Wykonaj – {schema}.{name}";
        Icon = SqlensHost.IconFor(owner);
        Width = 960;
        Height = 780;
        MinWidth = 640;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 13;
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        _headerPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        _headerPanel.Children.Add(new TextBlock
        {
            Text = $"[{schema}].[{name}]",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // Temporary loading text; BuildForm and ShowFatal remove every header child after the
        // title, which drops this line.
        var loading = new TextBlock { Text = "Wczytywanie parametrów…", Margin = new Thickness(0, 4, 0, 0) };
        loading.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        _headerPanel.Children.Add(loading);

        _form = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        // Column 0 holds the name, type and badges; it sizes to content but is capped at 300 so
        // long labels wrap instead of squeezing the editors.
        _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto), MaxWidth = 300 });   // nazwa, typ, oznaczenia
        _form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });                  // kontrolka parametru
        _form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                                       // NULL
        _form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });                                       // checkbox „domyślna” / „pomiń”
        _formScroll = new ScrollViewer
        {
            Content = _form,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var optionsScroll = Card(_formScroll);

        _preview = new TextEditor
        {
            IsReadOnly = true,
            ShowLineNumbers = false,
            FontFamily = CodeFont,
            FontSize = 13,
            SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("TSQL"),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6, 6, 4, 4)
        };
        // Colors are applied now and again on every theme change; the handler is removed on Closed
        // because ThemeManager.Changed is reached through the type and would otherwise keep this
        // window referenced.
        ApplyEditorColors();
        ThemeManager.Changed += ApplyEditorColors;
        Closed += (_, _) => ThemeManager.Changed -= ApplyEditorColors;
        var previewLabel = new TextBlock
        {
            Text = "SKRYPT",
            Style = (Style)Application.Current.FindResource("SectionTitle"),
            Margin = new Thickness(2, 0, 0, 4)
        };
        var previewBox = new DockPanel();
        DockPanel.SetDock(previewLabel, Dock.Top);
        previewBox.Children.Add(previewLabel);
        previewBox.Children.Add(Card(_preview));

        // Three rows: the form takes 3 star, an 8-pixel splitter, and the preview 2 star, with
        // minimum heights of 150 and 90 so neither part can be dragged shut.
        var split = _split = new Grid();
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star), MinHeight = 150 });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8, GridUnitType.Pixel) });
        split.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star), MinHeight = 90 });
        split.Children.Add(optionsScroll);
        var gridSplitter = new GridSplitter
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent
        };
        Grid.SetRow(gridSplitter, 1);
        split.Children.Add(gridSplitter);
        Grid.SetRow(previewBox, 2);
        split.Children.Add(previewBox);

        _status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };

        _returnValue = new CheckBox
        {
            Content = new TextBlock { Text = "Pokaż wartość RETURN" },
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Dodaje EXEC @RETURN_VALUE = … i SELECT wartości zwracanej przez procedurę"
        };
        // The RETURN option changes only the script text, so clicking it just regenerates the
        // preview.
        _returnValue.Click += (_, _) => UpdatePreview();

        var buttons = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
        DockPanel.SetDock(_returnValue, Dock.Left);
        buttons.Children.Add(_returnValue);
        var cancelButton = new Button
        {
            Content = "Anuluj",
            MinWidth = 90,
            IsCancel = true,
            Margin = new Thickness(8, 0, 0, 0)
        };
        cancelButton.Click += (_, _) => Close();
        _copy = new Button
        {
            Content = "Kopiuj EXEC",
            MinWidth = 100,
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Kopiuje skrypt do schowka"
        };
        _copy.Click += (_, _) => DoAction(RunAction.Copy);
        _openScript = new Button
        {
            Content = "Otwórz skrypt",
            MinWidth = 110,
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Otwiera skrypt w nowej zakładce bez wykonywania"
        };
        _openScript.Click += (_, _) => DoAction(RunAction.Open);
        _execute = new Button
        {
            Content = "Wykonaj",
            MinWidth = 110,
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("PrimaryButton"),
            ToolTip = "Otwiera skrypt w nowej zakładce i wykonuje (Ctrl+Enter)"
        };
        _execute.Click += (_, _) => DoAction(RunAction.Execute);
        // With Dock.Right each button is placed to the left of the previous one, so they appear
        // left to right as Wykonaj, Otwórz skrypt, Kopiuj EXEC, Anuluj; LastChildFill is false so
        // the last one is not stretched.
        foreach (var button in new[] { cancelButton, _copy, _openScript, _execute })
        {
            DockPanel.SetDock(button, Dock.Right);
            buttons.Children.Add(button);
        }
        SetButtonsEnabled(false);

        var footer = new StackPanel();
        footer.Children.Add(_status);
        footer.Children.Add(buttons);

        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(_headerPanel, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(_headerPanel);
        root.Children.Add(footer);
        // Added last so the split area fills the space left between the docked header and footer.
        root.Children.Add(split);
        Content = root;

        // The tunneling PreviewKeyDown sees Ctrl+Enter even when a multiline TextBox has focus,
        // and setting Handled keeps that box from inserting a newline. Only the exact Control
        // modifier matches, so Ctrl+Shift+Enter is ignored.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && _loaded)
            {
                DoAction(RunAction.Execute);
                e.Handled = true;
            }
        };

        // LoadAsync reports its own failures through ShowFatal, so the awaited lambda needs no
        // handler of its own.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Copies theme brushes onto the AvalonEdit preview. Any exception is swallowed and the
    /// previous colors stay. A null SelectionForeground keeps the syntax colors inside a selection.
    /// </summary>
    private void ApplyEditorColors()
    {
        try
        {
            _preview.Background = ThemeManager.Brush("EditorBackgroundBrush");
            _preview.Foreground = ThemeManager.Brush("TextBrush");
            _preview.LineNumbersForeground = ThemeManager.Brush("EditorLineNumbersBrush");
            _preview.TextArea.SelectionBrush = ThemeManager.Brush("EditorSelectionBrush");
            _preview.TextArea.SelectionForeground = null;
        }
        catch
        {
        }
    }

    private void SetButtonsEnabled(bool on)
    {
        _execute.IsEnabled = on;
        _openScript.IsEnabled = on;
        _copy.IsEnabled = on;
    }

    // =====================================================================
    // Preload: meta procedury z serwera
    // =====================================================================

    private async Task LoadAsync()
    {
        // LoadMeta runs on the thread pool; the await resumes on the UI thread, so the code after
        // it can touch controls.
        Meta meta;
        try
        {
            meta = await Task.Run(LoadMeta);
        }
        catch (Exception ex)
        {
            ShowFatal($"Nie udało się wczytać parametrów: {ex.Message}");
            return;
        }

        if (meta.Type == null)
        {
            ShowFatal($"Obiekt [{_schema}].[{_name}] nie istnieje w bazie {_database} albo nie masz do niego uprawnień (VIEW DEFINITION / EXECUTE).");
            return;
        }
        // sys.objects.type is a two-character code that may carry a trailing space, hence Trim. P,
        // PC and X are procedures; FN and FS are scalar functions; IF, TF and FT are table-valued
        // functions; anything else stops the dialog.
        var type = meta.Type.Trim().ToUpperInvariant();
        if (type is "P" or "PC" or "X")
            _kind = RunObjectKind.Procedure;
        else if (type is "FN" or "FS")
            _kind = RunObjectKind.ScalarFunction;
        else if (type is "IF" or "TF" or "FT")
            _kind = RunObjectKind.TableFunction;
        else
        {
            ShowFatal($"Obiekt [{_schema}].[{_name}] (typ {type}) nie jest procedurą ani funkcją.");
            return;
        }

        try
        {
            BuildForm(meta);
        }
        catch (Exception ex)
        {
            ShowFatal($"Błąd budowy formularza: {ex.Message}");
            return;
        }

        // Order matters: _loaded and the buttons first, then preview suspension is lifted, then
        // one full preview is built from the prefilled rows.
        _loaded = true;
        SetButtonsEnabled(true);
        _suspendPreview = false;
        UpdatePreview();
        // Focuses the first row that is enabled and in Value mode; when every row is NULL, default
        // or a table parameter, nothing gets focus.
        _rows.FirstOrDefault(r => r.Editor.IsEnabled && r.Mode == ParamValueMode.Value)?.Editor.Focus();
    }

    /// <summary>
    /// Runs on a worker thread with its own connection. If the connection string opens another
    /// default database, it switches to the target database first. One batch returns the object
    /// row, then the parameter rows.
    /// </summary>
    private Meta LoadMeta()
    {
        var meta = new Meta();
        using var conn = new SqlConnection(_connectionString);
        conn.Open();
        if (!string.Equals(conn.Database, _database, StringComparison.OrdinalIgnoreCase))
            conn.ChangeDatabase(_database);
        using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 30;
        // The object name reaches the server only through the @full parameter and is resolved with
        // OBJECT_ID. parameter_id > 0 leaves out the row SQL Server keeps for a function's return
        // value, and TYPE_NAME(system_type_id) gives the base system type behind alias types.
        cmd.CommandText = """
            DECLARE @id int = OBJECT_ID(@full);
            SELECT o.type, OBJECT_DEFINITION(@id), HAS_PERMS_BY_NAME(@full, 'OBJECT', 'EXECUTE')
            FROM sys.objects o WHERE o.object_id = @id;
            SELECT p.parameter_id, p.name, t.name, TYPE_NAME(t.system_type_id), SCHEMA_NAME(t.schema_id),
                   t.is_user_defined, t.is_table_type, p.max_length, p.precision, p.scale, p.is_output,
                   p.has_default_value, p.is_readonly
            FROM sys.parameters p
            JOIN sys.types t ON t.user_type_id = p.user_type_id
            WHERE p.object_id = @id AND p.parameter_id > 0
            ORDER BY p.parameter_id;
            """;
        cmd.Parameters.Add(new SqlParameter("@full", SqlDbType.NVarChar, 600)
        { Value = ProcedureParameters.QuoteName(_schema) + "." + ProcedureParameters.QuoteName(_name) });
        using var reader = cmd.ExecuteReader();
        // If OBJECT_ID finds nothing, the first set is empty and Type stays null.
        if (reader.Read())
        {
            meta.Type = reader.GetString(0);
            meta.Definition = reader.IsDBNull(1) ? null : reader.GetString(1);
            // NULL = uprawnienia nie da się sprawdzić – wtedy zakładamy, że wykonanie jest możliwe
            meta.CanExecute = reader.IsDBNull(2) || reader.GetInt32(2) == 1;
        }
        // Called whether or not the first set had a row, so the parameter set is always reached.
        reader.NextResult();
        while (reader.Read())
        {
            // Column 3 falls back to column 2 when TYPE_NAME returns NULL, so SystemTypeName is
            // never null. max_length is the size in bytes as stored in sys.parameters, with -1 for
            // max types.
            var p = new ProcParam
            {
                Ordinal = reader.GetInt32(0),
                Name = reader.GetString(1),
                TypeName = reader.GetString(2),                                       // nazwa typu z sys.types (schemat osobno)
                SystemTypeName = reader.IsDBNull(3) ? reader.GetString(2) : reader.GetString(3),
                TypeSchema = reader.IsDBNull(4) ? null : reader.GetString(4),
                IsUserType = reader.GetBoolean(5),
                IsTableType = reader.GetBoolean(6),
                MaxLength = reader.GetInt16(7),
                Precision = reader.GetByte(8),
                Scale = reader.GetByte(9),
                IsOutput = reader.GetBoolean(10),
                IsReadOnly = reader.GetBoolean(12)
            };
            // Keyed case-insensitively by parameter name; BuildForm consults it only when the
            // definition header does not cover a parameter.
            meta.SysHasDefault[p.Name] = reader.GetBoolean(11);
            meta.Params.Add(p);
        }
        return meta;
    }

    /// <summary>
    /// Keeps header child 0 (the title) and replaces everything else with a warning box. It hides
    /// the form and preview, disables the three actions and hides the RETURN option; only Anuluj
    /// and Escape remain.
    /// </summary>
    private void ShowFatal(string message)
    {
        // Po wczytaniu wiersz kontekstu (badge + opisy) zostaje pod nagłówkiem – usuwa go, żeby komunikat był jednoznaczny
        while (_headerPanel.Children.Count > 1)
            _headerPanel.Children.RemoveAt(1);
        var info = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 8, 0, 0),
            Child = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }
        };
        info.SetResourceReference(Border.BackgroundProperty, "WarnBgBrush");
        info.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        ((TextBlock)info.Child).SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
        _headerPanel.Children.Add(info);
        _preview.Text = "";
        _split.Visibility = Visibility.Collapsed;
        SetButtonsEnabled(false);
        _returnValue.Visibility = Visibility.Collapsed;
    }

    // =====================================================================
    // Formularz
    // =====================================================================

    private void BuildForm(Meta meta)
    {
        // Groups the parsed header entries by name and keeps the first entry of each group, so a
        // name that appears twice cannot throw in ToDictionary.
        var header = ProcedureParameters.ParseHeader(meta.Definition)
            .GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The header is trusted only when the definition exists and parsing found something for a
        // procedure with parameters. Example: three parameters but zero header entries gives
        // false, and every parameter falls back to sys.parameters.has_default_value.
        var headerOk = meta.Definition != null && (meta.Params.Count == 0 || header.Count > 0);
        foreach (var p in meta.Params)
        {
            // A header match sets HasDefault, the default text and DefaultKnown. Without a match,
            // DefaultKnown equals HasDefault, so a parameter whose sys flag is false is treated as
            // unknown and later gets the "pomiń" checkbox.
            if (headerOk && header.TryGetValue(p.Name, out var h))
            {
                p.HasDefault = h.HasDefault;
                p.DefaultText = h.DefaultText;
                p.DefaultKnown = true;
            }
            else
            {
                p.HasDefault = meta.SysHasDefault.TryGetValue(p.Name, out var sysDefault) && sysDefault;
                p.DefaultKnown = p.HasDefault;
            }
        }
        // Parses the @PAR block and related data from the definition; BuildForm reads it for
        // badges, labels, defaults and editor choice.
        _xl = ProcedureParameters.ParseXl(meta.Definition, _name);

        // Removes the loading text, or an earlier fatal box, while keeping the title.
        while (_headerPanel.Children.Count > 1)
            _headerPanel.Children.RemoveAt(1);
        var badges = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var kindText = _kind switch
        {
            RunObjectKind.Procedure => "procedura",
            RunObjectKind.ScalarFunction => "funkcja skalarna",
            _ => "funkcja tablicowa"
        };
        // Example: 3 parameters on a procedure gives "procedura · baza X · 3 parametry".
        var summary = new TextBlock
        {
            Text = $"{kindText} · baza {_database} · {Plural(meta.Params.Count, "parametr", "parametry", "parametrów")}",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        summary.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        badges.Children.Add(summary);
        // One context kind per parameter that has one; a non-empty list adds the context badge.
        var contextKinds = meta.Params
            .Select(p => ProcedureParameters.ContextKindOf(p, _xl.FindPar(p.Name)))
            .Where(c => c != XlContextKind.None)
            .ToList();
        if (_xl.HasPar)
            badges.Children.Add(Badge("Wydruk XL (@PAR)", "AccentSoftBrush", "AccentTextBrush",
                "W definicji jest blok @PAR – etykiety, listy, typy i wartości domyślne jak w okienku parametrów ERP XL"));
        if (contextKinds.Count > 0)
            badges.Children.Add(Badge("Kontekst XL", "WarnBgBrush", "WarnFgBrush",
                "Część parametrów w ERP XL wypełnia system (paczka zaznaczeń, filtr SQL, GID bieżącego obiektu) – tu podaj je ręcznie"));
        // The badge names whichever selection tables the definition uses, or both.
        if (_xl.UsesRptSelection || _xl.UsesWkrSelection)
            badges.Children.Add(Badge(
                _xl.UsesRptSelection && _xl.UsesWkrSelection ? "Zaznaczenia (Rpt/Wkr)"
                : _xl.UsesRptSelection ? "Zaznaczenia (RptZaznaczenia2)" : "Zaznaczenia (WkrZaznaczenia2)",
                "HoverBrush", "SecondaryTextBrush", "Procedura czyta rekordy zaznaczone na liście XL"));
        _headerPanel.Children.Add(badges);

        if (_xl.Description is { } description)
        {
            var descriptionText = new TextBlock
            {
                Text = description,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                MaxHeight = 90,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            descriptionText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            _headerPanel.Children.Add(descriptionText);
        }
        if (_xl.RunPlace is { } runPlace)
        {
            var runPlaceText = new TextBlock
            {
                Text = "Miejsce uruchomienia: " + runPlace.Replace('\n', ' '),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            };
            runPlaceText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            _headerPanel.Children.Add(runPlaceText);
        }
        if (_xl.ExecTemplate is { } template)
        {
            var execPanel = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var execLabel = new TextBlock
            {
                Text = "Wywołanie w XL:",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            execLabel.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            var execText = new TextBlock
            {
                Text = template + (_xl.Options.Count > 0 ? "    " + string.Join(" ", _xl.Options) : ""),
                FontFamily = CodeFont,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            execText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            DockPanel.SetDock(execLabel, Dock.Left);
            execPanel.Children.Add(execLabel);
            execPanel.Children.Add(execText);
            _headerPanel.Children.Add(execPanel);
        }

        var warnings = new List<string>();
        if (meta.Definition == null)
            warnings.Add("Brak dostępu do definicji (WITH ENCRYPTION albo brak VIEW DEFINITION) – wartości domyślne i @PAR nieznane.");
        else if (!headerOk)
            warnings.Add("Nie udało się odczytać nagłówka definicji – wartości domyślne nieznane.");
        if (!meta.CanExecute)
            warnings.Add("Brak uprawnienia EXECUTE do obiektu – wykonanie zakończy się błędem.");
        // @PAR entries whose Name matches no parameter's BareName; they are listed in a warning
        // and may still be matched by position in the loop below.
        var orphanPars = _xl.Pars
            .Where(par => meta.Params.All(p => !string.Equals(p.BareName, par.Name, StringComparison.OrdinalIgnoreCase)))
            .Select(par => par.Name)
            .ToList();
        if (orphanPars.Count > 0)
            warnings.Add("Wpisy @PAR bez parametru o tej nazwie: " + string.Join(", ", orphanPars) + " (dopasowane po kolejności, jeśli się da).");
        foreach (var warning in warnings)
        {
            var warningText = new TextBlock { Text = warning, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            warningText.SetResourceReference(TextBlock.ForegroundProperty, "WarnFgBrush");
            _headerPanel.Children.Add(warningText);
        }

        _returnValue.Visibility = _kind == RunObjectKind.Procedure ? Visibility.Visible : Visibility.Collapsed;
        _form.Children.Clear();
        _form.RowDefinitions.Clear();
        _rows.Clear();
        if (meta.Params.Count == 0)
        {
            var none = new TextBlock { Text = "Obiekt nie ma parametrów.", Margin = new Thickness(0, 4, 0, 4) };
            none.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            _form.Children.Add(none);
            Grid.SetColumnSpan(none, 4);
        }

        // Each parameter is matched to @PAR by name first. Failing that, it takes the entry at its
        // own index if that entry is an orphan. Example: parameters @A, @B and entries X, B give
        // @A ← X by position and @B ← B by name.
        var pars = _xl.Pars;
        for (var i = 0; i < meta.Params.Count; i++)
        {
            var p = meta.Params[i];
            var par = _xl.FindPar(p.Name);
            if (par == null && orphanPars.Count > 0 && i < pars.Count && orphanPars.Contains(pars[i].Name))
                par = pars[i];
            var row = CreateRow(p, par);
            _rows.Add(row);
            AddRowToGrid(row, i);
        }

        // Prefill order: an @PAR default evaluated against today wins, then a procedure default
        // that DefaultConstant accepts as a constant. OUTPUT parameters start as NULL and never as
        // default. Table rows have no boxes and are skipped.
        var today = DateTime.Today;
        foreach (var row in _rows)
        {
            if (row.P.Kind == SqlParamKind.Table)
                continue;
            string? initial = null;
            if (row.Par != null)
                initial = ProcedureParameters.EvaluateParDefault(row.Par, today);
            if (initial == null && row.P.HasDefault)
            {
                var (isConstant, constant) = ProcedureParameters.DefaultConstant(row.P.DefaultText);
                if (isConstant && constant != null)
                    initial = constant;
            }
            if (initial != null)
                row.Write(initial);
            if (row.DefaultBox != null)
                row.DefaultBox.IsChecked = row.P.HasDefault && !row.P.IsOutput;
            if (row.NullBox != null)
                row.NullBox.IsChecked = row.P.IsOutput;
        }
        // Saved values run after the defaults, so remembered input overrides them; row state and
        // hints are refreshed only once everything is written.
        ApplySaved();
        foreach (var row in _rows)
        {
            UpdateRowState(row);
            row.Refresh();
        }
        // Started without awaiting so the form appears immediately; lookup and package combos fill
        // in later through their callbacks.
        _ = LoadListsAsync();
    }

    /// <summary>
    /// Places one parameter in a new auto-height grid row: name panel, editor with info and hint,
    /// then the NULL and default boxes. The first row gets smaller top margins.
    /// </summary>
    private void AddRowToGrid(Row row, int index)
    {
        _form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var gridRow = _form.RowDefinitions.Count - 1;

        var namePanel = new StackPanel
        {
            Margin = new Thickness(0, index == 0 ? 2 : 12, 16, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // An @PAR label replaces the bare name as the heading; in that case the type line is
        // prefixed with the real parameter name so it stays visible.
        var label = row.Par?.Label;
        namePanel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(label) ? row.P.BareName : label,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 280
        });
        var typeText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 280,
            FontSize = 12,
            FontFamily = CodeFont,
            Margin = new Thickness(0, 1, 0, 0)
        };
        typeText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        typeText.Text = (string.IsNullOrWhiteSpace(label) ? "" : row.P.Name + " ") + row.P.TypeText;
        namePanel.Children.Add(typeText);
        if (row.P.IsOutput || row.Context != XlContextKind.None)
        {
            var flags = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
            if (row.P.IsOutput)
                flags.Children.Add(Badge("OUTPUT", "AccentSoftBrush", "AccentTextBrush",
                    "Parametr wyjściowy – wartość pokazana po wykonaniu (SELECT)", true));
            if (row.Context != XlContextKind.None)
                flags.Children.Add(Badge("wypełnia XL", "WarnBgBrush", "WarnFgBrush",
                    ProcedureParameters.ContextHelp(row.Context, _xl), true));
            namePanel.Children.Add(flags);
        }
        Grid.SetRow(namePanel, gridRow);
        _form.Children.Add(namePanel);

        var editorPanel = new StackPanel { Margin = new Thickness(0, index == 0 ? 0 : 10, 0, 0) };
        editorPanel.Children.Add(row.Editor);
        var info = StaticInfo(row);
        if (info != null)
        {
            var infoText = new TextBlock
            {
                Text = info,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 3, 0, 0)
            };
            infoText.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            editorPanel.Children.Add(infoText);
        }
        editorPanel.Children.Add(row.Hint);
        Grid.SetRow(editorPanel, gridRow);
        Grid.SetColumn(editorPanel, 1);
        _form.Children.Add(editorPanel);

        // Table parameters get no NULL or default box, so their Mode is always Value.
        if (row.P.Kind == SqlParamKind.Table)
            return;

        row.NullBox = new CheckBox
        {
            Content = new TextBlock { Text = "NULL" },
            MinWidth = 0,
            Margin = new Thickness(14, index == 0 ? 6 : 16, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = row.P.IsOutput ? "Bez wartości wejściowej (zmienna OUTPUT = NULL)" : "Przekaż NULL"
        };
        row.NullBox.Click += (_, _) =>
        {
            UpdateRowState(row);
            row.Refresh();
            UpdatePreview();
        };
        Grid.SetRow(row.NullBox, gridRow);
        Grid.SetColumn(row.NullBox, 2);
        _form.Children.Add(row.NullBox);

        // A default box is added when a default exists or when it cannot be known; the caption is
        // "domyślna" when known, "pomiń" otherwise.
        if (row.P.HasDefault || !row.P.DefaultKnown)
        {
            var defaultText = row.P.HasDefault && row.P.DefaultText != null ? row.P.DefaultText : null;
            row.DefaultBox = new CheckBox
            {
                Content = new TextBlock { Text = row.P.DefaultKnown ? "domyślna" : "pomiń" },
                MinWidth = 0,
                Margin = new Thickness(14, index == 0 ? 6 : 16, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = row.P.DefaultKnown
                    ? "Użyj wartości domyślnej – parametr zostanie pominięty w EXEC" + (defaultText != null ? " (= " + defaultText + ")" : "")
                    : "Pomiń parametr w EXEC (nie wiadomo, czy ma wartość domyślną – bez niej procedura zgłosi błąd)"
            };
            row.DefaultBox.Click += (_, _) =>
            {
                UpdateRowState(row);
                row.Refresh();
                UpdatePreview();
            };
            Grid.SetRow(row.DefaultBox, gridRow);
            Grid.SetColumn(row.DefaultBox, 3);
            _form.Children.Add(row.DefaultBox);
        }
    }

    private string? StaticInfo(Row row)
    {
        var lines = new List<string>();
        if (row.Par is { } par)
        {
            var text = "@PAR: " + par.TypeDescription;
            // A missing bound is shown as an ellipsis; e.g. RangeLow 1 with no RangeHigh reads
            // "zakres 1–…".
            if (par.RangeLow.HasValue || par.RangeHigh.HasValue)
                text += ", zakres "
                    + (par.RangeLow?.ToString(CultureInfo.InvariantCulture) ?? "…")
                    + "–"
                    + (par.RangeHigh?.ToString(CultureInfo.InvariantCulture) ?? "…");
            if (par.DefaultSpec.Length > 0)
                text += ", domyślnie " + (par.DefaultValue.Length == 0 ? "puste" : par.DefaultValue)
                    + (par.Remembered ? " (pamiętane w XL)" : "");
            if (par.LookupFunction != null)
                text += " · " + par.LookupFunction;
            lines.Add(text);
        }
        if (row.P.HasDefault && row.P.DefaultText != null)
            lines.Add("Wartość domyślna w procedurze: " + row.P.DefaultText.Trim());
        if (row.Context != XlContextKind.None)
        {
            var help = ProcedureParameters.ContextHelp(row.Context, _xl);
            var placeholder = XlPlaceholderFor(row.P);
            if (placeholder != null)
                help += " W wywołaniu z XL: " + placeholder + ".";
            lines.Add(help);
        }
        if (row.P.Kind == SqlParamKind.Table)
            lines.Add("Parametr tablicowy (TVP, READONLY) – nieobsługiwany w formularzu. Skrypt zadeklaruje pustą zmienną typu "
                + row.P.TypeText + "; uzupełnij ją w edytorze („Otwórz skrypt”).");
        return lines.Count == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>
    /// parameter_id is 1-based, so Ordinal 3 maps to ExecPlaceholders[2]; out-of-range ordinals or
    /// no template give null.
    /// </summary>
    private string? XlPlaceholderFor(ProcParam p)
    {
        if (_xl.ExecTemplate == null)
            return null;
        var index = p.Ordinal - 1;
        if (index < 0 || index >= _xl.ExecPlaceholders.Count)
            return null;
        return _xl.ExecPlaceholders[index];
    }

    /// <summary>
    /// NULL cannot be toggled while Default is checked. The editor is usable only in Value mode and
    /// is dimmed to 0.55 opacity otherwise.
    /// </summary>
    private void UpdateRowState(Row row)
    {
        var mode = row.Mode;
        if (row.NullBox != null)
            row.NullBox.IsEnabled = mode != ParamValueMode.Default;
        row.Editor.IsEnabled = mode == ParamValueMode.Value;
        row.Editor.Opacity = mode == ParamValueMode.Value ? 1 : 0.55;
    }

    private Row CreateRow(ProcParam p, XlPar? par)
    {
        var context = ProcedureParameters.ContextKindOf(p, par);
        var row = new Row { P = p, Par = par, Context = context };
        row.Hint.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");

        if (p.Kind == SqlParamKind.Table)
        {
            var tableInfo = new TextBlock
            {
                Text = "— parametr tablicowy (TVP) —",
                FontStyle = FontStyles.Italic,
                Margin = new Thickness(0, 4, 0, 0)
            };
            tableInfo.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            row.Editor = tableInfo;
            return row;
        }
        if (context == XlContextKind.SelectionGuid)
            return GuidPackageEditor(row);
        if (context == XlContextKind.Filter)
            return FilterEditor(row);

        if (par != null)
        {
            switch (par.Type)
            {
                case XlParType.Check when p.Kind is SqlParamKind.Bit or SqlParamKind.Integer or SqlParamKind.Decimal:
                    return CheckEditor(row);
                case XlParType.Options when par.Options.Count > 0:
                    return OptionsEditor(row, par);
                case XlParType.Lookup when par.LookupSql != null:
                    return LookupEditor(row);
                case XlParType.Date when p.Kind == SqlParamKind.Integer:
                    return IntEditor(row, XlDateKind.Date, true);
                case XlParType.Memo when p.Kind == SqlParamKind.String:
                    return TextEditorRow(row, true);
            }
        }

        switch (p.Kind)
        {
            case SqlParamKind.Bit:
                return CheckEditor(row);
            case SqlParamKind.Integer:
                // Date detection by name happens only for int or bigint parameters without a
                // context; a detected Date or Timestamp starts in date mode.
                var wideInt = p.SystemTypeName.ToLowerInvariant() is "int" or "bigint";
                var dateKind = wideInt && context == XlContextKind.None
                    ? XlTypes.GetDateKind(p.BareName, null)
                    : XlDateKind.None;
                return IntEditor(row, dateKind, dateKind is XlDateKind.Date or XlDateKind.Timestamp);
            case SqlParamKind.Decimal:
            case SqlParamKind.Float:
                return NumberEditor(row);
            case SqlParamKind.Date:
                return DateEditor(row, false);
            case SqlParamKind.DateTime:
            case SqlParamKind.DateTimeOffset:
                return DateEditor(row, true);
            case SqlParamKind.Guid:
                return GuidEditor(row);
            case SqlParamKind.String:
            case SqlParamKind.Xml:
                var longText = p.Kind == SqlParamKind.Xml || p.SystemTypeName.ToLowerInvariant() is "text" or "ntext";
                // Multiline for xml, text, ntext, max-length types (CharLength -1) or lengths of
                // 1000 and more.
                return TextEditorRow(row, longText || p.CharLength == -1 || p.CharLength >= 1000);
            default:
                // Kinds the form has no dedicated editor for get a single-line code-font box.
                return TextEditorRow(row, false, true);
        }
    }

    private TextBox NewTextBox(bool code = false, bool multiline = false)
    {
        var tb = new TextBox
        {
            Padding = new Thickness(6, 4, 6, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        if (code)
            tb.FontFamily = CodeFont;
        if (multiline)
        {
            tb.AcceptsReturn = true;
            tb.TextWrapping = TextWrapping.Wrap;
            tb.MinHeight = 58;
            tb.MaxHeight = 160;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        return tb;
    }

    /// <summary>
    /// Entry point for every editor change; ignored while prefilling, otherwise it refreshes the
    /// row's hint and rebuilds the preview.
    /// </summary>
    private void Changed(Row row)
    {
        if (_suspendPreview)
            return;
        row.Refresh();
        UpdatePreview();
    }

    /// <summary>
    /// Errors use the window font and DangerBrush; ordinary hints use the code font. Empty text
    /// collapses the line.
    /// </summary>
    private void SetHint(Row row, string? text, bool error = false)
    {
        row.Hint.Text = text ?? "";
        row.Hint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        row.Hint.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "SubtleBrush");
        row.Hint.FontFamily = error ? FontFamily : CodeFont;
    }

    /// <summary>
    /// Installs row.Refresh. In Value mode it shows the first error from Read or ValueError,
    /// otherwise the editor-specific hint. In Null or Default mode the hint is hidden.
    /// </summary>
    private void RefreshWith(Row row, Func<string?> hint)
    {
        row.Refresh = () =>
        {
            if (row.Mode == ParamValueMode.Value)
            {
                var (value, error) = row.Read();
                error ??= ValueError(row, value);
                if (error != null)
                {
                    SetHint(row, error, true);
                    return;
                }
            }
            SetHint(row, row.Mode == ParamValueMode.Value ? hint() : null);
        };
    }

    private static string? ValueError(Row row, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            if (row.Context == XlContextKind.SelectionGuid)
                return "wybierz paczkę zaznaczeń z listy lub wpisz klucz (albo zaznacz NULL)";
            if (row.Context == XlContextKind.Filter)
                return "podaj warunek WHERE (np. „Przykład”) albo zaznacz NULL";
            if (row.Par?.Type == XlParType.Lookup)
                return "wybierz pozycję z listy lub wpisz Id";
            if (row.P.Kind is not (SqlParamKind.String or SqlParamKind.Xml or SqlParamKind.Other))
                return "podaj wartość (albo zaznacz NULL)";
        }
        return ProcedureParameters.Literal(row.P, value).Item2 ?? RangeError(row, value);
    }

    private static string? RangeError(Row row, string? value)
    {
        var par = row.Par;
        if (par == null || value == null || (!par.RangeLow.HasValue && !par.RangeHigh.HasValue))
            return null;
        if (!ProcedureParameters.TryParseNumber(value, out var number))
            return null;
        if (par.RangeLow is { } low && number < low)
            return "wartość mniejsza niż " + low.ToString(CultureInfo.InvariantCulture) + " (@RL)";
        if (par.RangeHigh is { } high && number > high)
            return "wartość większa niż " + high.ToString(CultureInfo.InvariantCulture) + " (@RH)";
        return null;
    }

    // =====================================================================
    // Kontrolki parametrów
    // =====================================================================

    private Row TextEditorRow(Row row, bool multiline, bool code = false)
    {
        var tb = NewTextBox(code, multiline);
        // Limits typing to the declared character length; -1 (max) and non-string kinds get no
        // limit.
        if (row.P.Kind == SqlParamKind.String && row.P.CharLength > 0)
            tb.MaxLength = row.P.CharLength;
        tb.TextChanged += (_, _) => Changed(row);
        row.Editor = tb;
        // Text is returned untrimmed, unlike the numeric editors.
        row.Read = () => (tb.Text, null);
        row.Write = v => tb.Text = v ?? "";
        RefreshWith(row, () =>
        {
            // Counter shown only for strings with a positive length and some text, e.g. "12/50
            // zn.".
            if (row.P.Kind != SqlParamKind.String || row.P.CharLength <= 0 || tb.Text.Length <= 0)
                return null;
            return $"{tb.Text.Length}/{row.P.CharLength} zn.";
        });
        return row;
    }

    private Row NumberEditor(Row row)
    {
        var tb = NewTextBox(true);
        tb.MaxWidth = 260;
        tb.HorizontalAlignment = HorizontalAlignment.Left;
        tb.MinWidth = 160;
        tb.TextChanged += (_, _) => Changed(row);
        row.Editor = tb;
        row.Read = () => (tb.Text.Trim(), null);
        row.Write = v => tb.Text = v ?? "";
        RefreshWith(row, () => null);
        return row;
    }

    private Row CheckEditor(Row row)
    {
        var cb = new CheckBox
        {
            MinWidth = 0,
            Content = new TextBlock { Text = "tak (1)" },
            Margin = new Thickness(0, 4, 0, 0)
        };
        cb.Click += (_, _) => Changed(row);
        row.Editor = cb;
        // Always yields "1" or "0", never an error. Write treats 1, true and tak (trimmed, any
        // case) as checked and anything else as unchecked.
        row.Read = () => (cb.IsChecked == true ? "1" : "0", null);
        row.Write = v => cb.IsChecked = v?.Trim().ToLowerInvariant() is "1" or "true" or "tak";
        RefreshWith(row, () => null);
        return row;
    }

    private Row OptionsEditor(Row row, XlPar par)
    {
        var combo = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var option in par.Options)
            combo.Items.Add(new ComboBoxItem
            {
                Content = new TextBlock { Text = option.Text + "   (" + option.Value + ")" },
                Tag = option
            });
        combo.SelectionChanged += (_, _) => Changed(row);
        row.Editor = combo;
        // An empty selection is reported as an error, so a row with options cannot send a blank
        // value.
        row.Read = () =>
        {
            if (combo.SelectedItem is ComboBoxItem { Tag: XlParOption selected })
                return (selected.Value, null);
            return (null, "wybierz pozycję z listy");
        };
        row.Write = v =>
        {
            var items = combo.Items.OfType<ComboBoxItem>();
            // Matches the option Value exactly first, then the option Text ignoring case; no match
            // clears the selection.
            combo.SelectedItem = items.FirstOrDefault(i => i.Tag is XlParOption o && o.Value == v?.Trim())
                ?? items.FirstOrDefault(i => i.Tag is XlParOption o && string.Equals(o.Text, v?.Trim(), StringComparison.OrdinalIgnoreCase));
        };
        row.Comment = () => combo.SelectedItem is ComboBoxItem { Tag: XlParOption selected } ? selected.Text : null;
        RefreshWith(row, () => null);
        return row;
    }

    private Row LookupEditor(Row row)
    {
        var combo = new ComboBox
        {
            MinWidth = 260,
            IsEditable = true,
            IsTextSearchEnabled = true,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        string? pending = null;
        string? loadError = null;
        var loadedItems = false;
        // Deferred so that Changed runs after the editable ComboBox has updated its Text for the
        // new selection, which Read compares against.
        combo.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() => Changed(row)));
        // Typing goes to the combo's inner TextBox; its bubbling TextChanged is caught here.
        combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Changed(row)));
        row.Editor = combo;
        // An untouched selection gives its Id. Otherwise typed text that equals a Kod (trimmed,
        // any case) gives that item's Id, and anything else is passed as typed. Example: typing
        // "abc" when an item has Kod "ABC " and Id "12" reads "12".
        row.Read = () =>
        {
            if (combo.SelectedItem is LookupItem selected && combo.Text == selected.ToString())
                return (selected.Id, null);
            var text = combo.Text.Trim();
            var byCode = combo.Items.OfType<LookupItem>()
                .FirstOrDefault(i => string.Equals(i.Kod.Trim(), text, StringComparison.OrdinalIgnoreCase));
            if (byCode != null)
                return (byCode.Id, null);
            return (text, null);
        };
        // Before loading only the text is shown and remembered. Afterwards the value is matched by
        // Id, then by Kod, and text that matches neither stays as free text.
        row.Write = v =>
        {
            if (!loadedItems)
            {
                pending = v;
                combo.Text = v ?? "";
                return;
            }
            var text = v?.Trim() ?? "";
            var items = combo.Items.OfType<LookupItem>();
            var match = items.FirstOrDefault(i => i.Id == text)
                ?? items.FirstOrDefault(i => string.Equals(i.Kod.Trim(), text, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                combo.SelectedItem = match;
            else
                combo.Text = text;
        };
        row.Comment = () =>
            combo.SelectedItem is LookupItem selected && combo.Text == selected.ToString() ? selected.Kod.Trim() : null;
        RefreshWith(row, () =>
        {
            if (loadError != null)
                return "lista: " + loadError + " – wpisz Id ręcznie";
            if (!loadedItems)
                return "wczytywanie listy…";
            return combo.SelectedItem is LookupItem selected && combo.Text == selected.ToString() ? "Id = " + selected.Id : null;
        });
        // Fill callback for LoadListsAsync. It marks the list as loaded and records any error. It
        // replaces the items, then re-writes the pending or current text so a prefilled Id becomes
        // a selected item, and refreshes.
        _lookups[row] = (combo, (List<LookupItem>? items, string? error) =>
        {
            loadedItems = true;
            loadError = error;
            if (items != null)
            {
                var text = combo.Text;
                combo.Items.Clear();
                foreach (var item in items)
                    combo.Items.Add(item);
                row.Write(pending ?? text);
            }
            Changed(row);
        });
        return row;
    }

    /// <summary>
    /// Editable combo for a selection-package key, filled with GuidPackage entries by
    /// LoadListsAsync; free text is accepted as the key.
    /// </summary>
    private Row GuidPackageEditor(Row row)
    {
        var combo = new ComboBox
        {
            MinWidth = 260,
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontFamily = CodeFont
        };
        combo.SelectionChanged += (_, _) => Dispatcher.BeginInvoke(new Action(() => Changed(row)));
        combo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => Changed(row)));
        row.Editor = combo;
        _guidRows.Add((row, combo));
        row.Read = () =>
        {
            if (combo.SelectedItem is GuidPackage package && combo.Text == package.ToString())
                return (package.Guid, null);
            var text = combo.Text.Trim();
            // Strips the "   (" suffix that GuidPackage.ToString appends, so edited display text
            // still yields the key; "K1   (3 rek., …)" reads as "K1".
            var cut = text.IndexOf("   (", StringComparison.Ordinal);
            return (cut > 0 ? text[..cut] : text, null);
        };
        row.Write = v =>
        {
            var match = combo.Items.OfType<GuidPackage>().FirstOrDefault(i => i.Guid == v?.Trim());
            if (match != null)
                combo.SelectedItem = match;
            else
                combo.Text = v ?? "";
        };
        row.Comment = () =>
            combo.SelectedItem is GuidPackage package && combo.Text == package.ToString()
                ? $"paczka {package.Source}: {package.Count} rek."
                : null;
        // The hint appears only while the combo has no packages, which covers both "not loaded
        // yet" and an empty or failed query.
        RefreshWith(row, () => combo.Items.Count != 0 ? null : "brak zapisanych paczek zaznaczeń – wpisz klucz ręcznie");
        return row;
    }

    private Row FilterEditor(Row row)
    {
        // Multiline code box for a WHERE condition, limited to the parameter length when that
        // length is positive; the button beside it inserts FilterExample.
        var tb = NewTextBox(true, true);
        tb.MinHeight = 44;
        if (row.P.CharLength > 0)
            tb.MaxLength = row.P.CharLength;
        tb.TextChanged += (_, _) => Changed(row);
        var example = new Button
        {
            Content = new TextBlock { Text = "Przykład" },
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Style = (Style)Application.Current.FindResource("ToolButton"),
            ToolTip = "Wstaw przykładowy filtr: " + FilterExample
        };
        example.Click += (_, _) =>
        {
            tb.Text = FilterExample;
            tb.Focus();
        };
        var panel = new DockPanel();
        DockPanel.SetDock(example, Dock.Right);
        panel.Children.Add(example);
        panel.Children.Add(tb);
        row.Editor = panel;
        row.Read = () => (tb.Text, null);
        row.Write = v => tb.Text = v ?? "";
        RefreshWith(row, () => null);
        return row;
    }

    private Row GuidEditor(Row row)
    {
        var tb = NewTextBox(true);
        tb.TextChanged += (_, _) => Changed(row);
        var newGuid = new Button
        {
            Content = new TextBlock { Text = "Nowy" },
            Margin = new Thickness(8, 0, 0, 0),
            Style = (Style)Application.Current.FindResource("ToolButton"),
            ToolTip = "Wstaw nowy GUID"
        };
        // Uppercase GUID in the hyphenated D format.
        newGuid.Click += (_, _) => tb.Text = Guid.NewGuid().ToString("D").ToUpperInvariant();
        var panel = new DockPanel();
        DockPanel.SetDock(newGuid, Dock.Right);
        panel.Children.Add(newGuid);
        panel.Children.Add(tb);
        row.Editor = panel;
        row.Read = () => (tb.Text.Trim(), null);
        row.Write = v => tb.Text = v ?? "";
        RefreshWith(row, () => null);
        return row;
    }

    /// <summary>
    /// Date picker with an optional time box. Read returns "yyyy-MM-dd" or "yyyy-MM-dd HH:mm:ss",
    /// and an empty time counts as midnight. The error message tells an empty picker from
    /// unparsable picker text.
    /// </summary>
    private Row DateEditor(Row row, bool withTime)
    {
        var dp = new DatePicker { SelectedDateFormat = DatePickerFormat.Short, MinWidth = 170 };
        var time = new TextBox
        {
            Width = 96,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(6, 4, 6, 4),
            FontFamily = CodeFont,
            ToolTip = "Godzina HH:mm[:ss]"
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(dp);
        if (withTime)
            panel.Children.Add(time);
        dp.SelectedDateChanged += (_, _) => Changed(row);
        time.TextChanged += (_, _) => Changed(row);
        row.Editor = panel;
        // Applies text typed into the picker that has not yet become SelectedDate, so DoAction
        // reads what is on screen.
        row.Commit = () => CommitDate(dp);
        row.Read = () =>
        {
            if (dp.SelectedDate is not { } date)
                return (null, string.IsNullOrWhiteSpace(dp.Text) ? "wybierz datę lub zaznacz NULL" : "nieprawidłowa data");
            if (!withTime)
                return (date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null);
            var timeOfDay = ParseTime(time.Text);
            if (timeOfDay == null)
                return (null, "nieprawidłowa godzina (HH:mm[:ss])");
            return ((date.Date + timeOfDay.Value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), null);
        };
        // ISO text sets the date and time. Midnight leaves the time box empty, and seconds are
        // shown only when non-zero. Anything unparsable clears both controls.
        row.Write = v =>
        {
            if (v != null && ProcedureParameters.TryParseIsoDate(v, out var parsed))
            {
                dp.SelectedDate = parsed.Date;
                time.Text = parsed.TimeOfDay == TimeSpan.Zero
                    ? ""
                    : parsed.ToString(parsed.Second == 0 ? "HH:mm" : "HH:mm:ss", CultureInfo.InvariantCulture);
                return;
            }
            dp.SelectedDate = null;
            time.Text = "";
        };
        // The hint shows the ToXlDate number of the chosen day.
        RefreshWith(row, () => dp.SelectedDate is { } date ? $"data XL = {ProcedureParameters.ToXlDate(date)}" : null);
        return row;
    }

    /// <summary>Liczba całkowita; dla dat/sygnatur ERP XL przełącznik między surową liczbą a wyborem daty (i godziny).</summary>
    private Row IntEditor(Row row, XlDateKind detected, bool startAsDate)
    {
        // Anything other than Timestamp is handled as Date, so even an undetected integer has a
        // date picker ready for the toggle.
        var dateKind = detected == XlDateKind.Timestamp ? XlDateKind.Timestamp : XlDateKind.Date;
        var num = NewTextBox(true);
        num.MinWidth = 160;
        num.MaxWidth = 260;
        num.HorizontalAlignment = HorizontalAlignment.Left;
        var dp = new DatePicker { SelectedDateFormat = DatePickerFormat.Short, MinWidth = 170 };
        var time = new TextBox
        {
            Width = 96,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(6, 4, 6, 4),
            FontFamily = CodeFont,
            ToolTip = "Godzina HH:mm[:ss]"
        };
        var datePanel = new StackPanel { Orientation = Orientation.Horizontal };
        datePanel.Children.Add(dp);
        if (dateKind == XlDateKind.Timestamp)
            datePanel.Children.Add(time);
        // The toggle is visible only for int or bigint without a context. A row that starts as a
        // date without this, e.g. @PAR Date on a smallint, stays in date mode with the toggle
        // hidden.
        var canToggle = row.Context == XlContextKind.None
            && row.P.SystemTypeName.ToLowerInvariant() is "int" or "bigint";
        var toggle = new ToggleButton
        {
            Content = new TextBlock { Text = "\uE787", FontFamily = IconFont, FontSize = 13 },
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(8, 4, 8, 4),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = dateKind == XlDateKind.Timestamp
                ? "TimeStamp XL (sekundy od 1990-01-01): wybór daty i godziny ↔ surowa liczba"
                : "Data XL (dni od 1800-12-28): wybór z kalendarza ↔ surowa liczba",
            IsChecked = startAsDate,
            Visibility = canToggle ? Visibility.Visible : Visibility.Collapsed
        };
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(num);
        panel.Children.Add(datePanel);
        panel.Children.Add(toggle);
        row.Editor = panel;

        bool AsDate() => toggle.IsChecked == true;

        // Number string for the selected day, or null when no date is picked or, for Timestamp,
        // the time text is invalid.
        string? DateValue()
        {
            if (dp.SelectedDate is not { } date)
                return null;
            if (dateKind == XlDateKind.Timestamp)
            {
                var timeOfDay = ParseTime(time.Text);
                return timeOfDay.HasValue
                    ? ProcedureParameters.ToXlTimestamp(date.Date + timeOfDay.Value).ToString(CultureInfo.InvariantCulture)
                    : null;
            }
            return ProcedureParameters.ToXlDate(date).ToString(CultureInfo.InvariantCulture);
        }

        // Parses the text as a whole number and converts it through XlTypes.ToDateTime; failure
        // clears the picker and time.
        void ShowDate(string? v)
        {
            if (v != null
                && long.TryParse(v.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number)
                && XlTypes.ToDateTime(dateKind, number) is { } date)
            {
                dp.SelectedDate = date.Date;
                time.Text = date.TimeOfDay == TimeSpan.Zero ? "" : date.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                return;
            }
            dp.SelectedDate = null;
            time.Text = "";
        }

        void UpdateVisibility()
        {
            var asDate = AsDate();
            num.Visibility = asDate ? Visibility.Collapsed : Visibility.Visible;
            datePanel.Visibility = asDate ? Visibility.Visible : Visibility.Collapsed;
        }

        // ToggleButton flips IsChecked before raising Click, so AsDate already gives the new mode.
        // Entering date mode converts the number to the picker. Leaving it writes the picker's
        // number back, or keeps the old number when the picker has no valid value.
        toggle.Click += (_, _) =>
        {
            if (AsDate())
                ShowDate(num.Text);
            else if (DateValue() is { } value)
                num.Text = value;
            UpdateVisibility();
            Changed(row);
        };
        num.TextChanged += (_, _) => Changed(row);
        dp.SelectedDateChanged += (_, _) => Changed(row);
        time.TextChanged += (_, _) => Changed(row);
        // Applies the initial mode from startAsDate.
        UpdateVisibility();

        row.Commit = () =>
        {
            if (AsDate())
                CommitDate(dp);
        };
        // Raw mode returns the trimmed text, which ValueError and Literal check later; date mode
        // returns the computed number or a date or time error.
        row.Read = () =>
        {
            if (!AsDate())
                return (num.Text.Trim(), null);
            if (!dp.SelectedDate.HasValue)
                return (null, string.IsNullOrWhiteSpace(dp.Text) ? "wybierz datę lub zaznacz NULL" : "nieprawidłowa data");
            var value = DateValue();
            if (value != null)
                return (value, null);
            return (null, "nieprawidłowa godzina (HH:mm[:ss])");
        };
        // Fills both representations, so the value shows whichever mode is active.
        row.Write = v =>
        {
            num.Text = v ?? "";
            ShowDate(v);
        };
        // True only when the toggle is usable and raw mode is active; SaveValues stores it as Raw.
        row.GetRaw = () => canToggle && !AsDate();
        // Restores the saved mode and converts between the number and the picker only when the
        // mode actually changes; rows without a usable toggle ignore it.
        row.SetRaw = raw =>
        {
            if (!canToggle)
                return;
            var wasDate = AsDate();
            toggle.IsChecked = !raw;
            if (!wasDate && !raw)
                ShowDate(num.Text);
            else if (wasDate && raw && DateValue() is { } value)
                num.Text = value;
            UpdateVisibility();
        };
        // For date rows the number is shown as a formatted date. For GidTyp context rows it is
        // looked up with XlTypes.GetGid after clamping the long to int range, e.g. 5000000000
        // becomes int.MaxValue.
        row.Comment = () =>
        {
            var text = row.Read().Item1;
            if (text == null || !long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
                return null;
            if (AsDate() || detected != XlDateKind.None)
            {
                if (XlTypes.ToDateTime(dateKind, number) is not { } date)
                    return null;
                return date.ToString(dateKind == XlDateKind.Timestamp ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            if (row.Context == XlContextKind.GidTyp
                && XlTypes.GetGid((int)Math.Clamp(number, int.MinValue, int.MaxValue)) is { } gid)
                return gid.Code + " – " + gid.Name;
            return null;
        };
        // Date mode shows the resulting number; raw mode shows "= " plus the Comment text when
        // there is one.
        RefreshWith(row, () =>
        {
            var text = row.Read().Item1;
            if (AsDate())
            {
                if (text == null)
                    return null;
                return (dateKind == XlDateKind.Timestamp ? "TimeStamp XL = " : "data XL = ") + text;
            }
            var comment = row.Comment();
            return comment == null ? null : "= " + comment;
        });
        return row;
    }

    /// <summary>
    /// Empty text means midnight. h:mm and hh:mm, optionally with seconds, are accepted; anything
    /// else or a full day or more returns null.
    /// </summary>
    private static TimeSpan? ParseTime(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return TimeSpan.Zero;
        if (!TimeSpan.TryParseExact(trimmed, new[] { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" },
                CultureInfo.InvariantCulture, out var value) || value >= TimeSpan.FromDays(1))
            return null;
        return value;
    }

    /// <summary>
    /// Empty picker text clears the date. ISO text that differs from the current selection replaces
    /// it. Other text is left to the DatePicker.
    /// </summary>
    private static void CommitDate(DatePicker dp)
    {
        var text = dp.Text?.Trim() ?? "";
        if (text.Length == 0)
        {
            dp.SelectedDate = null;
            return;
        }
        if (ProcedureParameters.TryParseIsoDate(text, out var date) && dp.SelectedDate != date.Date)
            dp.SelectedDate = date.Date;
    }

    // =====================================================================
    // Listy wyboru z serwera
    // =====================================================================

    private async Task LoadListsAsync()
    {
        // Walks a copy of _lookups and runs the queries one after another, each on the thread
        // pool, with callbacks resumed on the UI thread. A failure is reported on its own row and
        // does not stop the rest.
        foreach (var (row, (_, fill)) in _lookups.ToList())
        {
            // Non-null here because LookupEditor is only chosen when the @PAR entry has LookupSql;
            // a query that SqlSafety.IsSingleSelect rejects is never sent.
            var sql = row.Par!.LookupSql;
            if (!SqlSafety.IsSingleSelect(sql))
            {
                fill(null, "zapytanie listy nie jest pojedynczym SELECT – nie uruchomiono");
                continue;
            }
            try
            {
                var items = await Task.Run(() => QueryLookup(sql!));
                fill(items, null);
            }
            catch (Exception ex)
            {
                fill(null, ex.Message);
            }
        }

        // One package query serves every package row. A failure is treated as an empty list, so
        // the rows fall back to a typed key.
        if (_guidRows.Count > 0)
        {
            List<GuidPackage> packages;
            try
            {
                packages = await Task.Run(QueryPackages);
            }
            catch
            {
                packages = new List<GuidPackage>();
            }
            foreach (var (row, combo) in _guidRows)
            {
                // Keeps the current text, replaces the items, then re-writes the text so a
                // prefilled key becomes a selected package.
                var text = combo.Text;
                combo.Items.Clear();
                foreach (var package in packages)
                    combo.Items.Add(package);
                row.Write(text);
                Changed(row);
            }
        }
    }

    /// <summary>
    /// Opens a connection on the target database; callers dispose it.
    /// </summary>
    private SqlConnection Open()
    {
        var conn = new SqlConnection(_connectionString);
        conn.Open();
        if (!string.Equals(conn.Database, _database, StringComparison.OrdinalIgnoreCase))
            conn.ChangeDatabase(_database);
        return conn;
    }

    /// <summary>
    /// Runs the lookup query and picks the columns named Id and Kod (first match, any case).
    /// Without Id, column 0 is used; without Kod, the other of the first two columns, or the Id
    /// column when there is only one. Example: columns (Nazwa, Id) give Id = column 1 and Kod =
    /// column 0.
    /// </summary>
    private List<LookupItem> QueryLookup(string sql)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 20;
        using var reader = cmd.ExecuteReader();
        var idColumn = -1;
        var codeColumn = -1;
        for (var i = 0; i < reader.FieldCount; i++)
        {
            if (idColumn < 0 && string.Equals(reader.GetName(i), "Id", StringComparison.OrdinalIgnoreCase))
                idColumn = i;
            if (codeColumn < 0 && string.Equals(reader.GetName(i), "Kod", StringComparison.OrdinalIgnoreCase))
                codeColumn = i;
        }
        if (idColumn < 0)
            idColumn = 0;
        if (codeColumn < 0)
            codeColumn = reader.FieldCount > 1 ? (idColumn == 0 ? 1 : 0) : idColumn;
        var items = new List<LookupItem>();
        // Reading stops after 5000 items; NULL cells become empty strings and other values are
        // formatted with the invariant culture.
        while (reader.Read() && items.Count < 5000)
        {
            var id = reader.IsDBNull(idColumn)
                ? ""
                : Convert.ToString(reader.GetValue(idColumn), CultureInfo.InvariantCulture) ?? "";
            var code = reader.IsDBNull(codeColumn)
                ? ""
                : Convert.ToString(reader.GetValue(codeColumn), CultureInfo.InvariantCulture) ?? "";
            items.Add(new LookupItem(id, code));
        }
        return items;
    }

    /// <summary>
    /// When the definition uses neither selection table, both are queried. Each query is guarded by
    /// OBJECT_ID, so a missing table adds no result set. Each returns up to 40 keys with their
    /// record count and lowest GIDTyp.
    /// </summary>
    private List<GuidPackage> QueryPackages()
    {
        var rpt = _xl.UsesRptSelection || !_xl.UsesWkrSelection;
        var wkr = _xl.UsesWkrSelection || !_xl.UsesRptSelection;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandTimeout = 15;
        var parts = new List<string>();
        if (rpt)
            parts.Add("""
                IF OBJECT_ID(N'CDN.RptZaznaczenia2') IS NOT NULL
                    SELECT TOP (40) RpZ2_GUID, COUNT(*), MIN(RpZ2_GIDTyp), 'RptZaznaczenia2'
                    FROM CDN.RptZaznaczenia2 GROUP BY RpZ2_GUID ORDER BY LEN(RpZ2_GUID) DESC, RpZ2_GUID DESC;
                """);
        if (wkr)
            parts.Add("""
                IF OBJECT_ID(N'CDN.WkrZaznaczenia2') IS NOT NULL
                    SELECT TOP (40) WkZ2_GUID, COUNT(*), MIN(WkZ2_GIDTyp), 'WkrZaznaczenia2'
                    FROM CDN.WkrZaznaczenia2 GROUP BY WkZ2_GUID ORDER BY LEN(WkZ2_GUID) DESC, WkZ2_GUID DESC;
                """);
        cmd.CommandText = string.Join("\n", parts);
        var packages = new List<GuidPackage>();
        using var reader = cmd.ExecuteReader();
        // Reads every result set the batch produced, whether there are zero, one or two.
        do
        {
            while (reader.Read())
                packages.Add(new GuidPackage(
                    reader.GetString(0).Trim(),
                    reader.GetInt32(1),
                    Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture),
                    reader.GetString(3)));
        } while (reader.NextResult());
        return packages;
    }

    // =====================================================================
    // Skrypt i akcje
    // =====================================================================

    private List<ProcedureParameters.ScriptArg> CollectArgs(List<string> errors)
    {
        var args = new List<ProcedureParameters.ScriptArg>();
        foreach (var row in _rows)
        {
            var mode = row.P.Kind == SqlParamKind.Table ? ParamValueMode.Value : row.Mode;
            string? literal = null;
            string? comment = null;
            if (mode == ParamValueMode.Value && row.P.Kind != SqlParamKind.Table)
            {
                var (value, error) = row.Read();
                error ??= ValueError(row, value);
                if (error != null)
                {
                    errors.Add(row.P.Name + ": " + error);
                    comment = "błąd: " + error;
                }
                else
                {
                    literal = ProcedureParameters.Literal(row.P, value).Item1;
                    comment = row.Comment();
                }
            }
            args.Add(new ProcedureParameters.ScriptArg(row.P, mode, literal, comment));
        }
        return args;
    }

    private string BuildScript(List<string> errors)
    {
        var args = CollectArgs(errors);
        var notes = new List<string>();
        if (_xl.HasPar)
            notes.Add("Wydruk XL (@PAR) – parametry z bloku @PAR w definicji");
        if (_xl.ExecTemplate != null)
            notes.Add("Wywołanie w XL: " + _xl.ExecTemplate);
        return ProcedureParameters.BuildScript(_database, _schema, _name, _kind, args, notes,
            _kind == RunObjectKind.Procedure && _returnValue.IsChecked == true, null);
    }

    /// <summary>
    /// Rebuilds the preview while keeping its vertical scroll position. Validation errors appear
    /// only as inline comments here; the status line is cleared and shows only exceptions from
    /// script generation.
    /// </summary>
    private void UpdatePreview()
    {
        if (_suspendPreview || !_loaded)
            return;
        try
        {
            var errors = new List<string>();
            var script = BuildScript(errors);
            var offset = _preview.VerticalOffset;
            _preview.Text = script;
            _preview.ScrollToVerticalOffset(offset);
            ShowStatus(null);
        }
        catch (Exception ex)
        {
            ShowStatus("Błąd generowania skryptu: " + ex.Message, true);
        }
    }

    private void ShowStatus(string? text, bool error = false)
    {
        _status.Text = text ?? "";
        _status.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "SuccessBrush");
    }

    /// <summary>
    /// Commits pending date input, rebuilds and shows the script, and stops with the error list if
    /// any value is invalid. Otherwise it saves the values and then copies the script or passes it
    /// to _run. Open and Execute close the window; Copy keeps it open.
    /// </summary>
    private void DoAction(RunAction action)
    {
        if (!_loaded)
            return;
        try
        {
            foreach (var row in _rows)
                row.Commit();
            var errors = new List<string>();
            var script = BuildScript(errors);
            _preview.Text = script;
            if (errors.Count > 0)
            {
                ShowStatus("Popraw wartości: " + string.Join("; ", errors), true);
                foreach (var row in _rows)
                    row.Refresh();
                return;
            }
            SaveValues();
            // Tab title, e.g. "EXEC MyProc" for procedures and "SELECT MyFunc" for functions.
            var title = (_kind == RunObjectKind.Procedure ? "EXEC " : "SELECT ") + _name;
            switch (action)
            {
                case RunAction.Copy:
                    Clipboard.SetText(script);
                    ShowStatus("Skopiowano skrypt do schowka.");
                    break;
                case RunAction.Open:
                    _run(title, script, false);
                    Close();
                    break;
                case RunAction.Execute:
                    _run(title, script, true);
                    Close();
                    break;
            }
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, true);
        }
    }

    // =====================================================================
    // Zapamiętane wartości
    // =====================================================================

    private string StoreKey()
    {
        string server;
        try
        {
            server = new SqlConnectionStringBuilder(_connectionString).DataSource;
        }
        catch
        {
            server = "";
        }
        return $"{server}|{_database}|{_schema}.{_name}".ToLowerInvariant();
    }

    /// <summary>
    /// Restores remembered values by parameter name. SetRaw runs before Write so the value lands in
    /// the right representation. A saved "default" becomes Value when the row has no default box. A
    /// failure on one row is ignored and the others continue.
    /// </summary>
    private void ApplySaved()
    {
        var saved = ProcParamStore.Get(StoreKey());
        if (saved == null)
            return;
        foreach (var row in _rows)
        {
            if (row.P.Kind == SqlParamKind.Table || !saved.TryGetValue(row.P.Name, out var entry))
                continue;
            try
            {
                row.SetRaw(entry.Raw);
                if (entry.Value != null)
                    row.Write(entry.Value);
                var mode = entry.Mode switch
                {
                    "null" => ParamValueMode.Null,
                    "default" => ParamValueMode.Default,
                    _ => ParamValueMode.Value
                };
                if (mode == ParamValueMode.Default && row.DefaultBox == null)
                    mode = ParamValueMode.Value;
                if (row.DefaultBox != null)
                    row.DefaultBox.IsChecked = mode == ParamValueMode.Default;
                if (row.NullBox != null)
                    row.NullBox.IsChecked = mode == ParamValueMode.Null;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Stores the current editor value even for rows in NULL or default mode, so typed input comes
    /// back next time; an invalid value is stored as null. Any failure in saving is ignored.
    /// </summary>
    private void SaveValues()
    {
        try
        {
            var values = new Dictionary<string, ProcParamStore.Saved>();
            foreach (var row in _rows)
            {
                if (row.P.Kind == SqlParamKind.Table)
                    continue;
                var value = row.Read().Item1;
                values[row.P.Name] = new ProcParamStore.Saved
                {
                    Mode = row.Mode switch
                    {
                        ParamValueMode.Null => "null",
                        ParamValueMode.Default => "default",
                        _ => "value"
                    },
                    Value = value,
                    Raw = row.GetRaw()
                };
            }
            ProcParamStore.Set(StoreKey(), values);
        }
        catch
        {
        }
    }

    // =====================================================================
    // Pomocnicze
    // =====================================================================

    private static Border Card(UIElement child)
    {
        var card = new Border
        {
            Child = child,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(2)
        };
        card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
        return card;
    }

    /// <summary>
    /// Small rounded label whose colors come from the given resource keys; small is used for the
    /// per-row flags.
    /// </summary>
    private static Border Badge(string text, string bg, string fg, string tooltip, bool small = false)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = small ? 10.5 : 11.5,
            FontWeight = FontWeights.SemiBold
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, fg);
        var badge = new Border
        {
            Child = label,
            CornerRadius = new CornerRadius(4),
            Padding = small ? new Thickness(5, 0, 5, 1) : new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tooltip
        };
        badge.SetResourceReference(Border.BackgroundProperty, bg);
        return badge;
    }

    /// <summary>
    /// Polish plural forms: 1 takes the singular; numbers ending in 2–4, except 12–14, take the
    /// "few" form; the rest take "many". Examples: 1 parametr, 22 parametry, 13 parametrów, 0
    /// parametrów.
    /// </summary>
    private static string Plural(int n, string one, string few, string many)
    {
        var word = n == 1
            ? one
            : n % 10 is >= 2 and <= 4 && (n % 100 < 12 || n % 100 > 14) ? few : many;
        return $"{n} {word}";
    }

    private sealed record LookupItem(string Id, string Kod)
    {
        /// <summary>
        /// Display text "Kod   [Id]"; LookupEditor treats a selection as untouched only while the
        /// combo text still equals this.
        /// </summary>
        public override string ToString() => Kod + "   [" + Id + "]";
    }

    private sealed record GuidPackage(string Guid, int Count, int Typ, string Source)
    {
        /// <summary>
        /// Shows the key, record count, the GID code when GetGid knows the type (else "typ" and the
        /// number), and the source table. The "   (" separator is what GuidPackageEditor.Read cuts
        /// at.
        /// </summary>
        public override string ToString()
        {
            var gid = XlTypes.GetGid(Typ);
            return $"{Guid}   ({Count} rek., {(gid != null ? gid.Code + " " + Typ : "typ " + Typ)}, {Source})";
        }
    }

    private enum RunAction
    {
        Execute,
        Open,
        Copy
    }
}
