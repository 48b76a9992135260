using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>Doplňky textového pole SQL (AvalonEdit): zvýraznění syntaxe
/// (klíčová slova, funkce, <c>@parametry</c>, komentáře <c>--</c> i <c>/* */</c>, řetězce, čísla,
/// názvy datových množin) a našeptávání datových množin, jejich sloupců, klíčových slov, funkcí
/// a parametrů.</summary>
public static class SqlEditorSupport
{
    /// <summary>Klíčová slova SQL pro zvýraznění a našeptávání.</summary>
    private static readonly string[] Keywords =
    [
        "SELECT", "FROM", "WHERE", "AND", "OR", "NOT", "IN", "IS", "NULL", "AS", "ON", "JOIN",
        "LEFT", "INNER", "CROSS", "GROUP", "BY", "ORDER", "HAVING", "LIMIT", "OFFSET", "DISTINCT",
        "CASE", "WHEN", "THEN", "ELSE", "END", "WITH", "RECURSIVE", "UNION", "ALL", "EXCEPT",
        "INTERSECT", "BETWEEN", "LIKE", "EXISTS", "ASC", "DESC", "CAST", "OVER", "PARTITION",
    ];

    /// <summary>Agregační a běžné funkce SQLite; zvýrazňují se vlastní barvou.</summary>
    private static readonly string[] Functions =
    [
        "COUNT", "SUM", "AVG", "MIN", "MAX", "ROUND", "COALESCE", "IFNULL", "NULLIF", "SUBSTR",
        "LENGTH", "LOWER", "UPPER", "TRIM", "REPLACE", "INSTR", "DATE", "DATETIME", "STRFTIME",
        "JULIANDAY", "ABS", "GROUP_CONCAT", "PRINTF", "IIF", "TOTAL",
    ];

    /// <summary>Parametry dotazu; <c>@od</c> a <c>@do</c> vymezují období, ostatní jsou výběrové.</summary>
    private static readonly string[] Parameters = ["@od", "@do", "@klient", "@osoba", "@tunel"];

    /// <summary>Připojí doplňky k poli textového dotazu. <paramref name="datasets"/> dodává datové
    /// množiny pro našeptávač a zvýraznění; volá se při každém zvýraznění i nabídce.</summary>
    public static void Attach(TextEditor editor, Func<IReadOnlyList<ReportDataset>> datasets)
    {
        editor.Options.ConvertTabsToSpaces = true;
        editor.Options.IndentationSize = 4;
        editor.Options.EnableHyperlinks = false;

        // Datasets may still be empty here, so their names can be missing until the focus rebuild
        // or a theme change.
        ApplyHighlighting(editor, datasets());

        // Při změně tématu se barvy zvýraznění přepočítají.
        void RestyleTheme() => ApplyHighlighting(editor, datasets());
        ThemeService.Changed += RestyleTheme;
        // The static event would otherwise keep the editor alive and restyle it after it is gone.
        editor.Unloaded += (_, _) => ThemeService.Changed -= RestyleTheme;

        // Při prvním zaměření s dostupnými datovými množinami se zvýraznění sestaví znovu,
        // aby zahrnulo jejich názvy.
        editor.GotKeyboardFocus += (_, _) =>
        {
            // Tag works as a one-time flag. The rebuild happens only on the first focus after
            // datasets exist. Later focus events keep the current highlighting.
            if (editor.Tag is not true && datasets().Count > 0)
            {
                editor.Tag = true;
                ApplyHighlighting(editor, datasets());
            }
        };

        CompletionWindow? window = null;

        void Suggest(bool explicitly)
        {
            // Only one completion window is open at a time. Typing while it is open filters the
            // open list instead.
            if (window is not null) return;
            var (anchor, prefix, after) = WordBeforeCaret(editor.Document, editor.CaretOffset);
            // Implicit triggers need at least two typed characters, unless the word follows a dot.
            // A dot, Ctrl+Space or an empty prefix after a dot always opens the list.
            if (!explicitly && prefix.Length < 2 && after is null) return;

            var items = Items(datasets(), after)
                .Where(i => prefix.Length == 0 || i.Text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // A single item that equals the typed word exactly adds nothing, so no window opens.
            // For example, typing "FROM" fully shows no list.
            if (items.Count == 0 || (items.Count == 1 && string.Equals(items[0].Text, prefix, StringComparison.OrdinalIgnoreCase)))
                return;

            // Okno začíná na začátku rozepsaného slova, takže vybraná položka je celé nahradí.
            window = new CompletionWindow(editor.TextArea)
            {
                StartOffset = anchor,
                MinWidth = 260,
                CloseWhenCaretAtBeginning = true,
            };
            // The list is capped at 200 entries to keep the window responsive with many columns.
            foreach (var item in items.Take(200))
                window.CompletionList.CompletionData.Add(item);
            window.CompletionList.SelectItem(prefix);
            // Clearing the reference lets the next Suggest open a new window.
            window.Closed += (_, _) => window = null;
            window.Show();
        }

        editor.TextArea.TextEntered += (_, e) =>
        {
            // Tečka nabídku vyvolá vždy, písmena a znaky _ a @ až u slova o dvou a více znacích.
            if (e.Text.Length == 1 && (char.IsLetter(e.Text[0]) || e.Text is "_" or "." or "@"))
                Suggest(explicitly: e.Text == ".");
        };
        editor.TextArea.TextEntering += (_, e) =>
        {
            // Znak, který do slova nepatří, potvrdí vybranou položku.
            if (window is not null && e.Text.Length > 0 && !char.IsLetterOrDigit(e.Text[0])
                && e.Text[0] is not ('@' or '_'))
                window.CompletionList.RequestInsertion(e);
        };
        // Ctrl+Mezera vyvolá nabídku i bez rozepsaného slova.
        editor.TextArea.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Suggest(explicitly: true);
                // Handled stops Ctrl+Space from also inserting a space.
                e.Handled = true;
            }
        };
    }

    /// <summary>Najde začátek rozepsaného slova před kurzorem; stojí-li před ním tečka, vrátí i
    /// jméno před tečkou (u <c>mnozina.sloupec</c> jméno <c>mnozina</c>).</summary>
    private static (int Anchor, string Prefix, string? After) WordBeforeCaret(TextDocument document, int caret)
    {
        var start = caret;
        while (start > 0)
        {
            var ch = document.GetCharAt(start - 1);
            // '@' counts as part of the word so that parameters like @od are completed as a whole.
            if (!char.IsLetterOrDigit(ch) && ch is not ('@' or '_')) break;
            start--;
        }
        var prefix = document.GetText(start, caret - start);

        string? after = null;
        // After stays null without a dot. A dot preceded by no word character gives an empty name,
        // which then offers the columns of all datasets.
        if (start > 0 && document.GetCharAt(start - 1) == '.')
        {
            var dot = start - 1;
            var begin = dot;
            while (begin > 0)
            {
                var ch = document.GetCharAt(begin - 1);
                // The name before the dot accepts no '@', so "@x.y" yields the name "x".
                if (!char.IsLetterOrDigit(ch) && ch != '_') break;
                begin--;
            }
            after = document.GetText(begin, dot - begin);
        }

        return (start, prefix, after);
    }

    private static List<Completion> Items(IReadOnlyList<ReportDataset> datasets, string? afterDot)
    {
        if (afterDot is not null)
        {
            // Známé jméno nabídne jen sloupce své množiny, neznámé sloupce všech množin.
            var owner = datasets.FirstOrDefault(d => string.Equals(d.Name, afterDot, StringComparison.OrdinalIgnoreCase));
            // A name that matches no dataset, such as a table alias, falls back to the columns of
            // every dataset.
            IReadOnlyList<ReportDataset> columns = owner is null ? datasets : [owner];
            return columns
                .SelectMany(d => d.Columns.Select(c => new Completion(c.Name, $"{c.Type} · {d.Name}", c.Description, 3)))
                .GroupBy(c => c.Text).Select(g => g.First())
                .ToList();
        }

        var items = new List<Completion>();
        items.AddRange(datasets.Select(d => new Completion(d.Name, L.T("reports.sqlEditor.dataset"), $"{d.Title} – {d.Description}", 0)));
        // Columns are deduplicated by name just as in the dot case.
        items.AddRange(datasets.SelectMany(d => d.Columns.Select(c => new Completion(c.Name, $"{c.Type} · {d.Name}", c.Description, 3)))
            .GroupBy(c => c.Text).Select(g => g.First()));
        items.AddRange(Keywords.Select(k => new Completion(k, L.T("reports.sqlEditor.keyword"), null, 1)));
        items.AddRange(Functions.Select(f => new Completion(f, L.T("reports.sqlEditor.function"), null, 2)));
        items.AddRange(Parameters.Select(p => new Completion(p, L.T("reports.sqlEditor.parameter"),
            p is "@od" or "@do" ? L.T("reports.sqlEditor.periodParam") : L.T("reports.sqlEditor.choiceParam"), 0)));
        return items;
    }

    private sealed class Completion(string text, string kind, string? description, double priority) : ICompletionData
    {
        public ImageSource? Image => null;
        public string Text { get; } = text;
        public object Content { get; } = ContentOf(text, kind);
        public object? Description { get; } = description;
        /// <summary>
        /// The priority is negated, so a smaller argument ranks higher. Datasets and parameters (0)
        /// win over keywords (1), functions (2) and columns (3) when several items match the
        /// prefix.
        /// </summary>
        public double Priority { get; } = -priority;

        /// <returns>Text položky tučně a vpravo od něj její druh.</returns>
        private static object ContentOf(string text, string kind)
        {
            var dock = new DockPanel();
            var kindBlock = new TextBlock { Text = kind, Opacity = 0.6, Margin = new System.Windows.Thickness(16, 0, 0, 0) };
            DockPanel.SetDock(kindBlock, Dock.Right);
            dock.Children.Add(kindBlock);
            dock.Children.Add(new TextBlock { Text = text, FontWeight = System.Windows.FontWeights.SemiBold });
            return dock;
        }

        public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
            => textArea.Document.Replace(completionSegment, Text);
    }

    /// <summary>Sestaví definici zvýraznění v barvách aktuálního tématu, včetně názvů datových
    /// množin, a nasadí ji do editoru.</summary>
    private static void ApplyHighlighting(TextEditor editor, IReadOnlyList<ReportDataset> datasets)
    {
        var dark = ThemeService.IsDark;
        // The theme is read once per build, so each theme change needs a full rebuild.
        string Color(string light, string darkColor) => dark ? darkColor : light;

        // Slova se escapují, aby nenarušila XML definice.
        string Words(IEnumerable<string> words) => string.Concat(words.Select(w => $"<Word>{System.Security.SecurityElement.Escape(w)}</Word>"));

        using var reader = XmlReader.Create(new StringReader($"""
            <SyntaxDefinition name="RcmSql" xmlns="http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008">
              <Color name="Comment" foreground="{Color("#6A737D", "#8B949E")}" fontStyle="italic" />
              <Color name="String" foreground="{Color("#B4500F", "#E3A26F")}" />
              <Color name="Number" foreground="{Color("#0A7E6E", "#56D4C0")}" />
              <Color name="Keyword" foreground="{Color("#1F5FBF", "#79B8FF")}" fontWeight="bold" />
              <Color name="Function" foreground="{Color("#7A3EB1", "#D2A8FF")}" />
              <Color name="Parameter" foreground="{Color("#C2185B", "#FF7AB6")}" fontWeight="bold" />
              <Color name="Dataset" foreground="{Color("#2E7D32", "#7EE787")}" fontWeight="bold" />
              <RuleSet ignoreCase="true">
                <Span color="Comment" begin="--" />
                <Span color="Comment" multiline="true" begin="/\*" end="\*/" />
                <Span color="String"><Begin>'</Begin><End>'</End><RuleSet><Span begin="''" end="" /></RuleSet></Span>
                <Rule color="Parameter">@[a-z_][a-z0-9_]*</Rule>
                <Keywords color="Keyword">{Words(Keywords)}</Keywords>
                <Keywords color="Function">{Words(Functions)}</Keywords>
                {(datasets.Count > 0 ? $"<Keywords color=\"Dataset\">{Words(datasets.Select(d => d.Name))}</Keywords>" : "")}
                <Rule color="Number">\b\d+(\.\d+)?\b</Rule>
              </RuleSet>
            </SyntaxDefinition>
            """));
        // The manager only resolves references. The definition is assigned directly and not
        // registered by name.
        editor.SyntaxHighlighting = HighlightingLoader.Load(HighlightingLoader.LoadXshd(reader), HighlightingManager.Instance);
    }
}
