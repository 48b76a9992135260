// Stand-in for AvalonEdit (not served): syntax highlighting definitions read from XSHD, and the built-in "TSQL" one.
namespace ICSharpCode.AvalonEdit.Highlighting
{
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Media;

    public abstract class HighlightingBrush
    {
        public abstract Brush? GetBrush(object? context);
    }

    public sealed class SimpleHighlightingBrush : HighlightingBrush
    {
        private readonly SolidColorBrush _brush;
        public SimpleHighlightingBrush(Color color) : this(new SolidColorBrush(color)) { }
        public SimpleHighlightingBrush(SolidColorBrush brush) { _brush = brush; _brush.Freeze(); }
        public override Brush GetBrush(object? context) => _brush;
    }

    public sealed class HighlightingColor
    {
        public string Name { get; set; } = "";
        public HighlightingBrush? Foreground { get; set; }
        public HighlightingBrush? Background { get; set; }
        public FontWeight? FontWeight { get; set; }
        public FontStyle? FontStyle { get; set; }
    }

    public interface IHighlightingDefinition
    {
        string Name { get; }
        IEnumerable<HighlightingColor> NamedHighlightingColors { get; }
        HighlightingColor? GetNamedColor(string name);
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
        IHighlightingDefinition? GetDefinition(string name);
    }

    /// <summary>The registered definitions by name; "TSQL" is built in.</summary>
    public sealed class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        private readonly Dictionary<string, IHighlightingDefinition> _byName = new(StringComparer.OrdinalIgnoreCase);
        public static HighlightingManager Instance { get; } = new();

        private HighlightingManager()
        {
            using var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(BuiltIn.Tsql));
            // Only TSQL is built in here; AvalonEdit's manager also registers its other built-in
            // definitions, such as C# and XML.
            _byName["TSQL"] = Xshd.HighlightingLoader.Load(Xshd.HighlightingLoader.LoadXshd(reader), this);
        }

        public IHighlightingDefinition? GetDefinition(string name) => _byName.GetValueOrDefault(name);

        /// <summary>
        /// The extensions are ignored in this stub; AvalonEdit also files the definition under each
        /// of them for lookup by file extension.
        /// </summary>
        public void RegisterHighlighting(string name, string[]? extensions, IHighlightingDefinition definition)
            => _byName[name] = definition;
    }

    /// <summary>A rule set: spans (begin … end), and regex rules that keyword lists become.</summary>
    internal sealed class HighlightingRuleSet
    {
        public List<HighlightingSpan> Spans { get; } = [];
        public List<(Regex Regex, HighlightingColor? Color)> Rules { get; } = [];
    }

    internal sealed class HighlightingSpan
    {
        public required Regex Begin { get; init; }
        public Regex? End { get; init; }
        public HighlightingColor? Color { get; init; }
        public bool Multiline { get; init; }
        public HighlightingRuleSet? RuleSet { get; init; }
    }

    internal sealed class HighlightingDefinition(string name) : IHighlightingDefinition
    {
        public string Name { get; } = name;
        public Dictionary<string, HighlightingColor> Colors { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HighlightingRuleSet MainRuleSet { get; set; } = new();
        public IEnumerable<HighlightingColor> NamedHighlightingColors => Colors.Values;
        public HighlightingColor? GetNamedColor(string name) => Colors.GetValueOrDefault(name);

        /// <summary>Colored ranges of the whole text, in order.</summary>
        public List<(int Start, int Length, HighlightingColor Color)> Highlight(string text)
        {
            var result = new List<(int, int, HighlightingColor)>();
            Scan(text, 0, text.Length, MainRuleSet, result);
            return result;
        }

        private static void Scan(string text, int pos, int limit, HighlightingRuleSet set, List<(int, int, HighlightingColor)> output)
        {
            var next = new Match?[set.Spans.Count + set.Rules.Count];
            while (pos < limit)
            {
                int best = -1, bestIndex = int.MaxValue;
                for (int i = 0; i < next.Length; i++)
                {
                    if (next[i] is { Success: true } m0 && m0.Index < pos) next[i] = null;
                    var regex = i < set.Spans.Count ? set.Spans[i].Begin : set.Rules[i - set.Spans.Count].Regex;
                    var m = next[i] ??= regex.Match(text, pos);
                    if (m.Success && m.Index < limit && m.Index < bestIndex) { best = i; bestIndex = m.Index; }
                }
                if (best < 0) return;
                var match = next[best]!;
                if (best >= set.Spans.Count)
                {
                    var color = set.Rules[best - set.Spans.Count].Color;
                    if (color != null && match.Length > 0) output.Add((match.Index, match.Length, color));
                    pos = match.Index + Math.Max(1, match.Length);
                    continue;
                }
                var span = set.Spans[best];
                int end = SpanEnd(text, match.Index + match.Length, limit, span);
                if (span.Color != null) output.Add((match.Index, end - match.Index, span.Color));
                pos = Math.Max(end, match.Index + 1);
            }
        }

        private static int SpanEnd(string text, int p, int limit, HighlightingSpan span)
        {
            if (!span.Multiline)
            {
                int eol = text.IndexOfAny(['\r', '\n'], p, limit - p);
                if (eol >= 0) limit = eol;
            }
            while (p <= limit)
            {
                var end = span.End?.Match(text, p);
                if (end is { Success: true } && end.Index + end.Length > limit) end = null;
                Match? nested = null;
                HighlightingSpan? inner = null;
                foreach (var s in span.RuleSet?.Spans ?? [])
                {
                    var m = s.Begin.Match(text, p);
                    if (m.Success && m.Length > 0 && m.Index < limit && (nested == null || m.Index < nested.Index)) { nested = m; inner = s; }
                }
                if (nested != null && (end is not { Success: true } || nested.Index <= end.Index))
                {
                    p = Math.Max(SpanEnd(text, nested.Index + nested.Length, limit, inner!), nested.Index + 1);
                    continue;
                }
                return end is { Success: true } ? end.Index + end.Length : limit;
            }
            return limit;
        }
    }

    internal static class BuiltIn
    {
        public const string Tsql = """
            <SyntaxDefinition name="TSQL" xmlns="http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008">
              <Color name="Comment" foreground="#008000" />
              <Color name="Char" foreground="#B22222" />
              <Color name="Keywords" foreground="#0000FF" />
              <Color name="Functions" foreground="#C71585" />
              <Color name="Variable" foreground="#8B008B" />
              <Color name="Digits" foreground="#098658" />
              <RuleSet ignoreCase="true">
                <Span color="Comment" begin="--" />
                <Span color="Comment" multiline="true" begin="/\*" end="\*/" />
                <Span color="Char" multiline="true"><Begin>N?'</Begin><End>'</End><RuleSet><Span begin="''" end="" /></RuleSet></Span>
                <Span multiline="true" begin="\[" end="\]" />
                <Rule color="Variable">@@?[\w#$]+</Rule>
                <Keywords color="Keywords">
                  <Word>ADD</Word><Word>ALL</Word><Word>ALTER</Word><Word>AND</Word><Word>ANY</Word><Word>AS</Word><Word>ASC</Word>
                  <Word>BEGIN</Word><Word>BETWEEN</Word><Word>BREAK</Word><Word>BY</Word><Word>CASCADE</Word><Word>CASE</Word>
                  <Word>CATCH</Word><Word>CHECK</Word><Word>CLOSE</Word><Word>COLUMN</Word><Word>COMMIT</Word><Word>CONSTRAINT</Word>
                  <Word>CONTINUE</Word><Word>CREATE</Word><Word>CROSS</Word><Word>CURSOR</Word><Word>DATABASE</Word><Word>DEALLOCATE</Word>
                  <Word>DECLARE</Word><Word>DEFAULT</Word><Word>DELETE</Word><Word>DESC</Word><Word>DISTINCT</Word><Word>DROP</Word>
                  <Word>ELSE</Word><Word>END</Word><Word>EXCEPT</Word><Word>EXEC</Word><Word>EXECUTE</Word><Word>EXISTS</Word>
                  <Word>FETCH</Word><Word>FOR</Word><Word>FOREIGN</Word><Word>FROM</Word><Word>FULL</Word><Word>FUNCTION</Word>
                  <Word>GO</Word><Word>GOTO</Word><Word>GROUP</Word><Word>HAVING</Word><Word>IF</Word><Word>IN</Word><Word>INDEX</Word>
                  <Word>INNER</Word><Word>INSERT</Word><Word>INTERSECT</Word><Word>INTO</Word><Word>IS</Word><Word>JOIN</Word>
                  <Word>KEY</Word><Word>KILL</Word><Word>LEFT</Word><Word>LIKE</Word><Word>MERGE</Word><Word>NOCOUNT</Word><Word>NOLOCK</Word>
                  <Word>NOT</Word><Word>NULL</Word><Word>OF</Word><Word>OFF</Word><Word>ON</Word><Word>OPEN</Word><Word>OR</Word>
                  <Word>ORDER</Word><Word>OUTER</Word><Word>OUTPUT</Word><Word>OVER</Word><Word>PARTITION</Word><Word>PRIMARY</Word>
                  <Word>PRINT</Word><Word>PROC</Word><Word>PROCEDURE</Word><Word>RAISERROR</Word><Word>REFERENCES</Word><Word>RETURN</Word>
                  <Word>RETURNS</Word><Word>RIGHT</Word><Word>ROLLBACK</Word><Word>SCHEMA</Word><Word>SELECT</Word><Word>SET</Word>
                  <Word>TABLE</Word><Word>THEN</Word><Word>THROW</Word><Word>TOP</Word><Word>TRAN</Word><Word>TRANSACTION</Word>
                  <Word>TRIGGER</Word><Word>TRUNCATE</Word><Word>TRY</Word><Word>UNION</Word><Word>UNIQUE</Word><Word>UPDATE</Word>
                  <Word>USE</Word><Word>VALUES</Word><Word>VIEW</Word><Word>WHEN</Word><Word>WHERE</Word><Word>WHILE</Word><Word>WITH</Word>
                  <Word>bigint</Word><Word>bit</Word><Word>char</Word><Word>date</Word><Word>datetime</Word><Word>datetime2</Word>
                  <Word>decimal</Word><Word>float</Word><Word>int</Word><Word>money</Word><Word>nchar</Word><Word>numeric</Word>
                  <Word>nvarchar</Word><Word>smallint</Word><Word>tinyint</Word><Word>uniqueidentifier</Word><Word>varbinary</Word><Word>varchar</Word>
                </Keywords>
                <Keywords color="Functions">
                  <Word>AVG</Word><Word>CAST</Word><Word>COALESCE</Word><Word>CONVERT</Word><Word>COUNT</Word><Word>DATEADD</Word>
                  <Word>DATEDIFF</Word><Word>GETDATE</Word><Word>ISNULL</Word><Word>LEN</Word><Word>MAX</Word><Word>MIN</Word>
                  <Word>ROW_NUMBER</Word><Word>SUBSTRING</Word><Word>SUM</Word>
                </Keywords>
                <Rule color="Digits">\b\d+(\.\d+)?\b</Rule>
              </RuleSet>
            </SyntaxDefinition>
            """;
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Media;
    using System.Xml;
    using System.Xml.Linq;

    /// <summary>An XSHD document as read from XML.</summary>
    public sealed class XshdSyntaxDefinition(XElement root)
    {
        internal XElement Root { get; } = root;
        public string? Name => (string?)Root.Attribute("name");
    }

    /// <summary>Reads XSHD (colors, rule sets with spans, keywords and rules) into a definition.</summary>
    public static class HighlightingLoader
    {
        public static XshdSyntaxDefinition LoadXshd(XmlReader reader) => new(XElement.Load(reader));

        /// <summary>
        /// The resolver is never used, and Import elements and rule sets referenced by name are
        /// skipped; AvalonEdit resolves both.
        /// </summary>
        public static IHighlightingDefinition Load(XshdSyntaxDefinition syntax, IHighlightingDefinitionReferenceResolver? resolver)
        {
            var root = syntax.Root;
            XName N(string local) => root.Name.Namespace + local;
            var def = new HighlightingDefinition(syntax.Name ?? "");
            foreach (var c in root.Elements(N("Color")))
            {
                var color = new HighlightingColor { Name = (string?)c.Attribute("name") ?? "" };
                if (Brush((string?)c.Attribute("foreground")) is { } fg) color.Foreground = fg;
                if (Brush((string?)c.Attribute("background")) is { } bg) color.Background = bg;
                // Only "bold" and "italic" are read here; AvalonEdit accepts any WPF font weight
                // or font style name.
                if ((string?)c.Attribute("fontWeight") == "bold") color.FontWeight = FontWeights.Bold;
                if ((string?)c.Attribute("fontStyle") == "italic") color.FontStyle = FontStyles.Italic;
                def.Colors[color.Name] = color;
            }
            if (root.Element(N("RuleSet")) is { } main) def.MainRuleSet = RuleSet(main, false);
            return def;

            HighlightingRuleSet RuleSet(XElement e, bool ignoreCase)
            {
                ignoreCase = (string?)e.Attribute("ignoreCase") is { } ic ? ic == "true" : ignoreCase;
                var options = RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : 0);
                var set = new HighlightingRuleSet();
                foreach (var x in e.Elements())
                {
                    // An undefined color name gives null here, unlike AvalonEdit, which rejects
                    // the definition.
                    var color = (string?)x.Attribute("color") is { } name ? def.GetNamedColor(name) : null;
                    switch (x.Name.LocalName)
                    {
                        case "Span":
                            var begin = (string?)x.Attribute("begin") ?? x.Element(N("Begin"))?.Value ?? "";
                            var end = (string?)x.Attribute("end") ?? x.Element(N("End"))?.Value;
                            set.Spans.Add(new HighlightingSpan
                            {
                                Begin = new Regex(begin, options),
                                End = end == null ? null : new Regex(end, options),
                                Color = color,
                                Multiline = (string?)x.Attribute("multiline") == "true",
                                RuleSet = x.Element(N("RuleSet")) is { } inner ? RuleSet(inner, ignoreCase) : null,
                            });
                            break;
                        case "Keywords":
                            var words = string.Join("|", x.Elements(N("Word")).Select(w => Regex.Escape(w.Value.Trim())));
                            // The boundaries treat @ and # as word characters, so @SET or #END
                            // never take the keyword color; AvalonEdit uses a plain \b on both
                            // sides.
                            if (words.Length > 0) set.Rules.Add((new Regex(@"(?<![\w@#])(?:" + words + @")(?![\w#])", options), color));
                            break;
                        case "Rule":
                            set.Rules.Add((new Regex(x.Value.Trim(), options), color));
                            break;
                    }
                }
                return set;
            }
        }

        private static HighlightingBrush? Brush(string? text)
            => string.IsNullOrEmpty(text) ? null : new SimpleHighlightingBrush((Color)ColorConverter.ConvertFromString(text));
    }
}
