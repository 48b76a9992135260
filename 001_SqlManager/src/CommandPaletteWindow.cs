/*
 * Shows a borderless popup over an owner element that filters a list of PaletteItem entries as the
 * user types and runs the chosen one. Each text change restarts a 90 ms debounce timer, and its
 * tick calls Refresh, which scores, ranks and rebuilds the list rows through Row and
 * AddHighlighted. Arrow, page and Enter keys are handled on the input box. Enter or a click goes
 * to Run, which closes the window through SafeClose and queues the chosen action on the
 * dispatcher. Losing activation also closes the window, and the _closing flag keeps Close from
 * being called a second time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SqlManager;

/// <summary>Paleta poleceń. Prefiks > ogranicza do poleceń. Strzałki + Enter, Esc zamyka,
/// kliknięcie też.</summary>
public sealed class CommandPaletteWindow : System.Windows.Window
{
    /// <summary>
    /// Caps how many rows one Refresh builds; the footer still reports the full match count and
    /// notes the cap.
    /// </summary>
    private const int MaxShown = 120;
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    private readonly IReadOnlyList<PaletteItem> _items;
    private readonly TextBox _input;
    private readonly ListBox _list;
    private readonly TextBlock _footer;
    private readonly System.Windows.Threading.DispatcherTimer _debounce;
    private bool _closing;
    /// <summary>
    /// Kept so Run can reactivate the owner after this window has closed.
    /// </summary>
    private readonly System.Windows.FrameworkElement _ownerElement;

    public CommandPaletteWindow(
	        System.Windows.FrameworkElement owner,
	        IReadOnlyList<PaletteItem> items,
	        string? initial = null)
	    {
	        _items = items;
	        _ownerElement = owner;
	        SqlensHost.SetOwner(this, owner);
	        WindowStyle = WindowStyle.None;
	        ResizeMode = ResizeMode.NoResize;
	        ShowInTaskbar = false;
	        AllowsTransparency = true;
	        Background = Brushes.Transparent;
	        // Owner width minus 80, held between 480 and 760: an owner 1000 wide gives 760, and
	        // one 400 wide gives 480.
	        Width = System.Math.Min(760.0, System.Math.Max(480.0, owner.ActualWidth - 80));
	        SizeToContent = SizeToContent.Height;
	        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
	        FontSize = 13;
	        SetResourceReference(ForegroundProperty, "TextBrush");
	        WindowStartupLocation = WindowStartupLocation.Manual;
	        // PointToScreen returns device pixels, and TransformFromDevice converts them to the
	        // device-independent units that Left and Top use. Without a presentation source, the
	        // code falls back to the owner window's own position or the work-area corner.
	        var screenPos = PresentationSource.FromVisual(owner)?.CompositionTarget is { } src
	            ? src.TransformFromDevice.Transform(owner.PointToScreen(new Point(0, 0)))
	            : owner is Window ow ? new Point(ow.Left, ow.Top) : new Point(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Top);
	        // Centres horizontally over the owner: with the owner at x 100, 1000 wide, and a
	        // window 760 wide, Left is 100 + 120 = 220.
	        Left = screenPos.X + (owner.ActualWidth - Width) / 2;
	        Top = screenPos.Y + 70;

            var icon = new TextBlock { Text = "\uE721", FontFamily = IconFont, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), IsHitTestVisible = false };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextBrush");
            _input = new TextBox
            {
                FontSize = 16, Padding = new Thickness(40, 10, 10, 10), BorderThickness = new Thickness(0, 0, 0, 1), Background = Brushes.Transparent,
                Text = initial ?? "",
            };
	        _input.SetResourceReference(BorderBrushProperty, "BorderSoftBrush");
	        _input.SetResourceReference(ForegroundProperty, "TextBrush");
	        var placeholder = new TextBlock
	        {
	            Text = "Szukaj polecenia, tabeli, procedury, zakładki, bazy, zapytania z biblioteki…   ( > tylko polecenia )",
	            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
	            Margin = new Thickness(42, 0, 0, 0), FontSize = 14,
	        };
	        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
	        // The initial text may be non-empty, so the placeholder starts hidden in that case.
	        placeholder.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
	        var inputRow = new Grid();
	        inputRow.Children.Add(_input);
	        inputRow.Children.Add(icon);
	        inputRow.Children.Add(placeholder);

	        // Not focusable, so keyboard focus stays in the TextBox and its PreviewKeyDown handler
	        // drives list navigation.
	        _list = new ListBox
	        {
	            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
	            MaxHeight = 470, Padding = new Thickness(4), Focusable = false,
	        };
	        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
	        VirtualizingPanel.SetIsVirtualizing(_list, true);
	        VirtualizingPanel.SetVirtualizationMode(_list, VirtualizationMode.Recycling);
	        _list.MouseLeftButtonUp += (_, e) =>
	        {
	            // ContainerFromElement walks up from the clicked visual to its ListBoxItem, whose
	            // Tag was set in Row; a click on empty space finds no item and does nothing.
	            if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(_list, d) is ListBoxItem { Tag: PaletteItem it })
	                Run(it, Keyboard.Modifiers);
	        };

	        _footer = new TextBlock { FontSize = 11.5, Margin = new Thickness(14, 6, 14, 8), TextTrimming = TextTrimming.CharacterEllipsis };
	        _footer.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
	        var footerBar = new Border { Child = _footer, BorderThickness = new Thickness(0, 1, 0, 0) };
	        footerBar.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
	        var panel = new DockPanel();
	        DockPanel.SetDock(inputRow, Dock.Top);
	        DockPanel.SetDock(footerBar, Dock.Bottom);
	        panel.Children.Add(inputRow);
	        panel.Children.Add(footerBar);
	        // The list is added last so the DockPanel gives it the space left between the docked
	        // input row and footer.
	        panel.Children.Add(_list);

	        var card = new Border
	        {
	            Child = panel, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(14),
	            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.35, Color = Colors.Black },
	        };
	        card.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
	        card.SetResourceReference(Border.BorderBrushProperty, "BorderSoftBrush");
	        Content = card;

	        _debounce = new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(90) };
	        _debounce.Tick += (_, _) => { _debounce.Stop(); Refresh(); };

	        _input.TextChanged += (_, _) =>
	        {
	            placeholder.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
	            // Stopping and starting resets the interval, so Refresh runs only once typing
	            // pauses for 90 ms.
	            _debounce.Stop(); _debounce.Start();
	        };
	        _input.PreviewKeyDown += Input_PreviewKeyDown;
	        // Close also deactivates the window, so this handler re-enters SafeClose, where the
	        // _closing flag stops a second Close.
	        Deactivated += (_, _) => SafeClose();
	        Loaded += (_, _) =>
	        {
	            _input.Focus();
	            _input.SelectAll();
	            // The first Refresh runs here, so any initial text is applied before the user
	            // types.
	            Refresh();
	        };
	    }
    private void SafeClose()
    {
        if (_closing) return;
        _closing = true;
        Close();
    }

    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        int count = _list.Items.Count;
        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                SafeClose();
                break;
            case Key.Up:
            case Key.Down:
                if (count == 0) break;
                e.Handled = true;
                // Wraps around: with 5 items, Down from 4 gives (4+1)%5 = 0, and Up from 0 adds
                // count-1 to give 4. A missing selection (-1) is treated as 0.
                _list.SelectedIndex = (System.Math.Max(_list.SelectedIndex, 0) + (e.Key == Key.Down ? 1 : count - 1)) % count;
                _list.ScrollIntoView(_list.SelectedItem);
                break;
            case Key.PageUp:
            case Key.PageDown:
                if (count == 0) break;
                e.Handled = true;
                // Moves 10 rows without wrapping, clamped to the ends: with 25 items, PageDown
                // from 20 gives 24.
                _list.SelectedIndex = System.Math.Clamp(_list.SelectedIndex + (e.Key == Key.PageDown ? 10 : -10), 0, count - 1);
                _list.ScrollIntoView(_list.SelectedItem);
                break;
            case Key.Enter:
                e.Handled = true;
                // If a keystroke is still waiting on the debounce timer, the list is rebuilt now,
                // so Enter acts on results for the text as typed.
                bool pending = _debounce.IsEnabled;
                _debounce.Stop();
                if (pending) Refresh();
                if ((_list.SelectedItem as ListBoxItem)?.Tag is PaletteItem selected)
                    Run(selected, Keyboard.Modifiers);
                break;
        }
    }

    private void Run(PaletteItem it, ModifierKeys mods)
    {
        // Shift takes Alternate and Ctrl takes Third, each only when that delegate exists;
        // otherwise Action runs. With both keys held and Alternate set, Shift wins.
        var act = mods.HasFlag(ModifierKeys.Shift) && it.Alternate is not null ? it.Alternate
                : mods.HasFlag(ModifierKeys.Control) && it.Third is not null ? it.Third : it.Action;
        SafeClose();
        // akcję odpalamy kolejkowaną poza bieżący event, najpierw jawnie aktywując
        // okno właściciela, bo akcje mogą otwierać kolejne okna.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
        {
            SqlensHost.Activate(_ownerElement);
            act();
        }));
    }

    private void Refresh()
    {
        string raw = _input.Text.Trim();
        // A leading '>' limits the pool to the "Polecenie" category and is removed before
        // tokenising.
        bool commandsOnly = raw.StartsWith('>');
        string query = commandsOnly ? raw[1..].Trim() : raw;
        string[] tokens = query.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<PaletteItem> pool = commandsOnly ? _items.Where(i => i.Category == "Polecenie") : _items;
        // With no tokens, only "Zakładka" and "Polecenie" items appear (every command in '>'
        // mode), ranked by Weight alone. Otherwise each item is scored and zero scores are
        // dropped.
        var matched = tokens.Length == 0
            ? pool.Where(i => commandsOnly || i.Category is "Zakładka" or "Polecenie")
                  .Select(i => (Item: i, Score: i.Weight)).ToList()
            : pool.Select(i => (Item: i, Score: Score(i, tokens))).Where(x => x.Score > 0).ToList();
        // Ties on score go to the shorter title, then to case-insensitive alphabetical order in
        // the current culture.
        var ranked = matched
            .OrderByDescending(h => h.Score).ThenBy(h => h.Item.Title.Length)
            .ThenBy(h => h.Item.Title, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        _list.Items.Clear();
        foreach (var (item, _) in ranked.Take(MaxShown))
            _list.Items.Add(Row(item, tokens));
        // Pre-selects the top hit so Enter runs it straight away.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        string cut = ranked.Count > MaxShown ? $" (pokazano {MaxShown})" : "";
        _footer.Text = (ranked.Count == 0 ? "Brak wyników" : $"{ranked.Count} wyników{cut}")
            + "   ·   Enter – otwórz   ·   Shift+Enter – wstaw nazwę do edytora   ·   Ctrl+Enter – dokumentacja   ·   Esc – zamknij";
    }

    /// <summary>Dopasowanie wieloczłonowe: każdy token musi gdzieś pasować
    /// (nazwa lub szczegół); ocena preferuje dopasowania od początku słowa.</summary>
    private static int Score(PaletteItem item, string[] tokens)
    {
        // Each token must match somewhere, or the item scores 0. Better match kinds earn more
        // points. Example: title "dbo.Orders" with token "ord" gets 100 for a prefix of "Orders";
        // the token "orders" gets 100 + 60 for an exact match, each plus Weight.
        int score = 0;
        string title = item.Title;
        // The part after the last dot, so a schema prefix does not block prefix matches on the
        // object name.
        string simple = title.Contains('.') ? title[(title.LastIndexOf('.') + 1)..] : title;
        foreach (string token in tokens)
        {
            int s;
            if (simple.StartsWith(token, System.StringComparison.OrdinalIgnoreCase)) s = 100;
            else if (title.StartsWith(token, System.StringComparison.OrdinalIgnoreCase)) s = 90;
            else if (WordStart(title, token)) s = 70;
            else if (title.Contains(token, System.StringComparison.OrdinalIgnoreCase)) s = 50;
            else if (item.Detail?.Contains(token, System.StringComparison.OrdinalIgnoreCase) == true) s = 15;
            // fuzzy: znaki tokenu po kolei w nazwie
            else if (tokens.Length == 1 && token.Length >= 3 && Subsequence(simple, token)) s = 20;
            else return 0;
            score += s;
        }
        // The exact-match bonus compares the simple name with the tokens joined by single spaces.
        if (string.Equals(simple, string.Join(' ', tokens), System.StringComparison.OrdinalIgnoreCase))
            score += 60;
        return score + item.Weight;
    }

    private static bool WordStart(string text, string token)
    {
        // Checks every occurrence, not just the first, so a word-start hit later in the title
        // still counts.
        for (int from = text.IndexOf(token, System.StringComparison.OrdinalIgnoreCase); from >= 0;
             from = text.IndexOf(token, from + 1, System.StringComparison.OrdinalIgnoreCase))
        {
            if (from == 0) return true;
            char before = text[from - 1];
            // A word start is a hit after any non-alphanumeric character (such as '.' or '_') or
            // at a camel-case boundary: in "GetOrderById", "order" hits at 'O' after lowercase
            // 't'.
            if (!char.IsLetterOrDigit(before) || (char.IsUpper(text[from]) && char.IsLower(before))) return true;
            // Stops once no characters remain after the current hit.
            if (from + 1 >= text.Length) break;
        }
        return false;
    }

    private static bool Subsequence(string text, string token)
    {
        // Greedy, case-insensitive scan: each text character advances the token pointer when it
        // equals the next token character.
        int t = 0;
        foreach (char c in text)
            if (t < token.Length && char.ToUpperInvariant(c) == char.ToUpperInvariant(token[t])) t++;
        return t == token.Length;
    }

    private static ListBoxItem Row(PaletteItem item, string[] tokens)
    {
        // Three columns: a 30-unit icon, the title and detail filling the middle, and the gesture
        // and category tag sized to content.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock { Text = item.Glyph, FontFamily = IconFont, FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        // Commands get the accent colour; every other category gets the muted icon brush.
        icon.SetResourceReference(TextBlock.ForegroundProperty, item.Category == "Polecenie" ? "AccentTextBrush" : "IconMutedBrush");

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        AddHighlighted(title, item.Title, tokens);
        text.Children.Add(title);
        if (!string.IsNullOrEmpty(item.Detail))
        {
            var det = new TextBlock { Text = item.Detail, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0) };
            det.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            text.Children.Add(det);
        }

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0) };
        if (item.Gesture is not null)
        {
            var g = new TextBlock { Text = item.Gesture, FontSize = 11.5, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            g.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
            right.Children.Add(g);
        }
        var tag = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center };
        tag.SetResourceReference(Border.BackgroundProperty, "HoverBrush");
        var tagText = new TextBlock { Text = item.Category, FontSize = 10.5, FontWeight = FontWeights.SemiBold };
        tagText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        tag.Child = tagText;
        right.Children.Add(tag);

        Grid.SetColumn(text, 1);
        Grid.SetColumn(right, 2);
        grid.Children.Add(icon);
        grid.Children.Add(text);
        grid.Children.Add(right);

        // Tag carries the PaletteItem that the click handler and Enter read back.
        return new ListBoxItem { Content = grid, Tag = item, Padding = new Thickness(8, 5, 8, 5), ToolTip = item.Detail };
    }

    /// <summary>Pogrubienie pasujących fragmentów pierwszego trafienia tokenu.</summary>
    private static void AddHighlighted(TextBlock block, string text, string[] tokens)
    {
        // unia pozycji dopasowanych tokenów, grupowana w spójne przedziały
        var hits = new bool[text.Length];
        // Only the first case-insensitive occurrence of each token is marked, and overlapping
        // tokens merge. Fuzzy and detail-only matches find no occurrence in the title, so they
        // show no bold.
        foreach (string token in tokens)
        {
            int from = text.IndexOf(token, System.StringComparison.OrdinalIgnoreCase);
            if (from < 0) continue;
            for (int i = from; i < from + token.Length; i++)
                hits[i] = true;
        }
        int start = 0;
        // Going up to text.Length flushes the final run. Example: "OrderItems" with "item" gives
        // "Order" plain, "Item" bold and "s" plain. An empty title skips the loop and adds no
        // runs.
        for (int i = 1; i <= text.Length; i++)
        {
            if (i < text.Length && hits[i] == hits[start]) continue;
            var run = new System.Windows.Documents.Run(text[start..i]);
            if (hits[start])
            {
                run.FontWeight = FontWeights.Bold;
                run.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "AccentTextBrush");
            }
            block.Inlines.Add(run);
            start = i;
        }
    }
}
