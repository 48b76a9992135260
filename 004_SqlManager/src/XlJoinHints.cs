using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>
/// Sugeruje warunki JOIN (i dodatkowe tabele powiązane relacją) na podstawie konwencji XL:
/// kolumna GID* oraz powiązana z nią kolumna …Typ wskazuje na obiekt w innej tabeli (jej kolumnie {Prefiks}_GIDNumer)
/// albo na stałe (np. _Typ = 8). Dodatkowo czyta relacje z dokumentacji XL. Używane do podpowiadania warunków JOIN w edytorze.
/// </summary>
public static class XlJoinHints
{
    // źródło dokumentacji, dla którego zbudowano LinkCache – po jego zmianie pamięć podręczna jest czyszczona
    private static string? _cacheFolder;

    // pamięć podręczna relacji z dokumentacji, per tabela
    private static readonly ConcurrentDictionary<string, List<Link>> LinkCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConditionalWeakTable<XlTableDoc, HashSet<string>> DocColumns = new();
    private static readonly Regex AliasSuffix = new(@"^(?<base>.+?)Alias\d*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Lazy<(Dictionary<string, Owner> ByKey, Dictionary<string, Owner> ByStem)> Owners = new(BuildOwners);

    /// <summary>Dostarcza zbiór kolumn (bez rozróżniania wielkości liter) dla nazwy tabeli albo null, gdy schemat nie jest dostępny.</summary>
    public delegate ISet<string>? ColumnsProvider(string table);

    /// <summary>
    /// Sugestie warunków dla dołączanej tabeli względem już użytych w zapytaniu (<paramref name="existing"/>,
    /// pierwszy element jest tabelą wyjściową, kolejne w kolejności dodawania). Jedna relacja może dać kilka
    /// warunków (np. numer GID uzupełniony zgodnością typu). Przy <paramref name="joinedFirst"/> = true kolumna
    /// dołączanej tabeli stoi po lewej stronie równości, przy false – po prawej.
    /// </summary>
    public static List<XlJoinCondition> ConditionsFor(XlJoinTable joined, IReadOnlyList<XlJoinTable> existing, ColumnsProvider columnsOf,
        bool joinedFirst = true)
    {
        var list = new List<XlJoinCondition>();
        try
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var bCols = Columns(joined.Table, columnsOf, true);
            // najbliżej zmienianej/wstawianej tabeli ma „wygrywać" przy kilku pasujących
            for (int i = existing.Count - 1; i >= 0; i--)
            {
                var a = existing[i];
                // A table instance with the same qualifier is the joined one itself and gives no
                // condition.
                if (Same(a.Qualifier, joined.Qualifier)) continue;
                var aCols = Columns(a.Table, columnsOf, true);
                foreach (var link in LinksBetween(joined.Table, bCols, a.Table, aCols))
                {
                    bool self = Same(link.Parent, link.Child);
                    // A relation of a table to itself has no fixed direction, so both orientations
                    // are tried. Otherwise swap is true exactly when the joined table is the
                    // link's parent.
                    foreach (var swap in self ? new[] { false, true } : new[] { Same(link.Parent, joined.Table) })
                    {
                        var terms = Enrich(link, swap ? bCols : aCols, swap ? aCols : bCols);
                        // Null means a column of one side is missing from the known schema, so the
                        // relation does not apply here.
                        if (terms is null) continue;
                        // joinedFirst == swap puts the joined table's column on the left. When
                        // swap is true, the joined table plays the parent role, so parentFirst
                        // must equal joinedFirst. When swap is false it is the child, so the
                        // parent goes first only if joinedFirst is false.
                        var text = Format(terms, swap ? joined.Qualifier : a.Qualifier, swap ? a.Qualifier : joined.Qualifier, joinedFirst == swap);
                        // The same condition text found through different relations is listed
                        // once.
                        if (!seen.Add(text)) continue;
                        var (shortText, details) = Describe(link, terms, Name(a.Table), true, XlDocumentation.GetTableDoc(link.Child));
                        if (self) shortText += swap ? $" [{a.Qualifier} → {joined.Qualifier}]" : $" [{joined.Qualifier} → {a.Qualifier}]";
                        list.Add(new XlJoinCondition(text, shortText, details, a, link.FromDoc));
                    }
                }
            }
        }
        catch { /* sugestie są opcjonalne – nigdy nie blokujemy edycji */ }
        return list;
    }

    /// <summary>
    /// Tabele powiązane przez GID/Typ lub dokumentację z warunkami JOIN. Każdy wynik ma wolny alias
    /// do wpisania w zapytaniu (wspólny dla tej samej tabeli i prefiksu kolumn).
    /// </summary>
    public static List<XlJoinTableSuggestion> RelatedTables(IReadOnlyList<XlJoinTable> existing, ISet<string> usedNames, ColumnsProvider columnsOf, int max = 300)
    {
        var result = new List<XlJoinTableSuggestion>();
        try
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var plans = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // najbliżej zmienianej tabeli ma „wygrywać" przy kilku pasujących
            for (int i = existing.Count - 1; i >= 0 && result.Count < max; i--)
            {
                var a = existing[i];
                var aCols = Columns(a.Table, columnsOf, true);
                foreach (var link in DocLinks(a.Table).Concat<Link>(GidLinksFromChild(a.Table, aCols)))
                {
                    foreach (var sib in Same(link.Parent, link.Child) ? new[] { false, true } : new[] { !Same(link.Parent, a.Table) })
                    {
                        var bTable = sib ? link.Parent : link.Child;
                        var bCols = Columns(bTable, columnsOf, false);
                        var terms = Enrich(link, sib ? bCols : aCols, sib ? aCols : bCols);
                        if (terms is null) continue;
                        // różne prefiksy kolumn to różne role tej samej tabeli – alias per tabela+prefiks, a nie per tabela
                        var sigPrefix = sib ? terms.First(t => t.P is not null).P! : terms.First().C;
                        // The key is the table plus the column prefix before the first underscore,
                        // e.g. "TrN_KntNumer" gives "TrN". A column without an underscore gives
                        // IndexOf = -1, clamped to 0, so the prefix is empty.
                        var planKey = bTable + "|" + sigPrefix[..Math.Max(0, sigPrefix.IndexOf('_'))];
                        // The same table reached through the same prefix reuses one alias, so
                        // several conditions on one role share it.
                        if (!plans.TryGetValue(planKey, out var alias)) plans[planKey] = alias = MakeAlias(bTable, PrefixOf(sigPrefix), usedNames);
                        var text = Format(terms, sib ? alias : a.Qualifier, sib ? a.Qualifier : alias, sib);
                        string name = Name(bTable);
                        // Duplicates are detected per table name plus condition text, since
                        // aliases are shared per role.
                        if (!seen.Add(name + " " + text)) continue;
                        var (shortText, details) = Describe(link, terms, name, false,
                            Same(link.Child, a.Table) ? XlDocumentation.GetTableDoc(a.Table) : null);
                        result.Add(new XlJoinTableSuggestion(name, alias, text, shortText, details, a, link.FromDoc));
                        // Leaves the inner loop; the outer loop condition stops the rest once max
                        // is reached.
                        if (result.Count >= max) break;
                    }
                }
            }
        }
        catch { /* sugestie są opcjonalne – nigdy nie blokujemy edycji */ }
        return result;
    }

    /// <summary>Alias tabeli: litery prefiksu (lub wielkie litery nazwy tabeli), z kolejnym numerem, aż do wolnego i niezarezerwowanego.</summary>
    public static string MakeAlias(string table, string prefix, ISet<string> used)
    {
        // Fallbacks in order: prefix letters, then the table's capitals, then its first three
        // letters, then "t". A prefix starting with a digit is not usable as an alias start.
        var letters = new string((prefix ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        if (letters.Length == 0 || char.IsDigit(letters[0])) letters = new string(table.Where(char.IsUpper).ToArray()).ToLowerInvariant();
        if (letters.Length == 0) letters = new string(table.Where(char.IsLetter).Take(3).ToArray()).ToLowerInvariant();
        if (letters.Length == 0) letters = "t";
        var alias = letters; int n = 2;
        while (used.Contains(alias) || SqlKeywords.IsReserved(alias)) alias = letters + n++;
        return alias;
    }

    /// <summary>Czyści RAM-ową pamięć podręczną powiązań XL (wywoływane przy zmianie dokumentacji).</summary>
    public static void ClearCache()
    {
        LinkCache.Clear();
        _descriptions = null;
    }

    /// <summary>Powiązania odcinka A–B: z dokumentacji obu tabel oraz z konwencji GID w obu kierunkach.</summary>
    private static IEnumerable<Link> LinksBetween(string a, ISet<string>? aCols, string b, ISet<string>? bCols)
    {
        foreach (var l in DocLinks(a)) if (IsBetween(l, a, b)) yield return l;
        if (!Same(a, b))
            foreach (var l in DocLinks(b)) if (IsBetween(l, a, b)) yield return l;
        foreach (var g in GidLinksPair(a, aCols, b, bCols)) yield return g;
        if (!Same(a, b))
            foreach (var g in GidLinksPair(b, bCols, a, aCols)) yield return g;
    }

    private static bool IsBetween(Link l, string a, string b) =>
        (Same(l.Parent, a) && Same(l.Child, b)) || (Same(l.Parent, b) && Same(l.Child, a));

    private static List<Link> DocLinks(string table)
    {
        var folder = XlDocumentation.SourceKey;
        if (folder is null) return [];
        // A different documentation source invalidates the cached relations and descriptions
        // before the cache is read.
        if (!string.Equals(_cacheFolder, folder, StringComparison.OrdinalIgnoreCase)) { ClearCache(); _cacheFolder = folder; }
        // Loaded relations are cached per table, including empty lists, so a table without
        // documentation is not reloaded.
        return LinkCache.GetOrAdd(table, LoadDocLinks);
    }

    private static List<Link> LoadDocLinks(string table)
    {
        var list = new List<Link>();
        try
        {
            var doc = XlDocumentation.GetTableDoc(table);
            if (doc is null) return list;
            var own = DocColumnSet(doc);
            // Relations are expressed with the documented table name when it is present, else with
            // the requested name.
            var self = doc.Name.Length > 0 ? doc.Name : table;
            foreach (var r in doc.Relations)
            {
                if (string.IsNullOrWhiteSpace(r.Join) || string.IsNullOrWhiteSpace(r.Other)) continue;
                var other = NormalizeTable(r.Other);
                var parent = r.Outgoing ? self : other; var child = r.Outgoing ? other : self;
                var pairs = ParseJoin(r.Join);
                if (pairs.Length == 0) continue;
                bool autoRelation = Same(parent, child);
                // kolumny strony opisanej tabeli muszą istnieć w jej dokumentacji
                if (r.Outgoing || autoRelation)
                    if (!pairs.All(p => own.Contains(p.P))) continue; // po stronie parent
                // For incoming or self relations the described table is the child and its
                // child-side columns must be documented.
                if (!r.Outgoing || autoRelation) if (!pairs.All(p => own.Contains(p.C))) continue; // po stronie child
                list.Add(new Link(parent, child, pairs, r.Type, true));
            }
        }
        catch { }
        return list;
    }

    /// <summary>"P.A = C.B AND …" → pary (kolumna P strony Parent, kolumna C strony Child).</summary>
    private static (string P, string C)[] ParseJoin(string join)
    {
        var pairs = new List<(string, string)>();
        // Splits only on an exact " AND " with spaces around it. Parts without exactly one '='
        // with two non-empty sides are dropped.
        foreach (var part in join.Split(" AND ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var sides = part.Split('=', StringSplitOptions.TrimEntries);
            if (sides.Length == 2 && sides[0].Length > 0 && sides[1].Length > 0) pairs.Add((sides[0], sides[1]));
        }
        return [.. pairs];
    }

    /// <summary>"BazaAlias" → "Baza", gdy sama nazwa nie jest znaną tabelą, a nazwa bazowa jest.</summary>
    private static string NormalizeTable(string name)
    {
        if (XlDocumentation.HasTable(name)) return name;
        var m = AliasSuffix.Match(name);
        // Only strips the "Alias" suffix (with optional digits) when the base name is a documented
        // table and the full name is not.
        return m.Success && XlDocumentation.HasTable(m.Groups["base"].Value) ? m.Groups["base"].Value : name;
    }

    /// <summary>Powiązania tabeli nadrzędnej (parent) z dzieckiem (child) wynikające z konwencji nazewnictwa XL, kiedy child ma kolumnę GID* wskazującą na rekord w parent.</summary>
    private static IEnumerable<Link> GidLinksPair(string child, ISet<string>? childCols, string parent, ISet<string>? parentCols)
    {
        // Both column sets must be known and non-empty, otherwise nothing can be verified.
        if (childCols is null || parentCols is null || childCols.Count == 0) yield break;
        if (parentCols.Count == 0) yield break; // nie mamy nic do zweryfikowania
        string? key = null;
        // The owner index's key column wins when the parent really has it. Otherwise the first
        // "_GIDNumer" column found is used, which depends on the set's enumeration order.
        if (Owners.Value.ByKey.TryGetValue(parent, out var own) && parentCols.Contains(own.Key)) key = own.Key;
        key ??= parentCols.FirstOrDefault(c => c.EndsWith("_GIDNumer", StringComparison.OrdinalIgnoreCase));
        if (key is null) yield break;
        int us = key.IndexOf('_');
        if (us <= 0) yield break;
        string stem = key[..us];
        List<string>? ccList = null; // kolumny dziecka materializowane raz, dopiero przy pierwszym kandydacie
        foreach (var c in childCols)
            if (IsStemNumer(c, stem) && !(Same(child, parent) && Same(c, key)))
            {
                ccList ??= [.. childCols];
                // Only columns with a GID partner (a matching type column) count as pointers.
                if (XlTypes.FindGidPair(ccList, c) is not null) yield return new Link(parent, child, [(key, c)], "", false);
            }
    }

    /// <summary>Powiązania wynikające z konwencji GID XL po stronie dziecka: kolumna X_{RDZEŃ}Numer wskazuje na tabelę, której kolumna kluczowa ma rdzeń RDZEŃ (RDZEŃ_GIDNumer), o ile kolumna ma parę GID.</summary>
    private static IEnumerable<Link> GidLinksFromChild(string child, ISet<string>? childCols)
    {
        if (childCols is null || childCols.Count == 0) yield break;
        List<string>? ccList = null; // kolumny dziecka materializowane raz, dopiero przy pierwszym kandydacie
        foreach (var c in childCols)
        {
            if (!c.EndsWith("Numer", StringComparison.OrdinalIgnoreCase)) continue;
            int us = c.IndexOf('_');
            // Skips columns with nothing between the underscore and "Numer". For example "X_Numer"
            // has a 5-character rest, while "TrN_KntNumer" (us = 3, rest 8) passes.
            if (us <= 0 || c.Length - us - 1 <= 5) continue;
            // Cuts out the stem between the underscore and the trailing "Numer": "TrN_KntNumer"
            // gives "Knt".
            var key = c[(us + 1)..^5];
            if (!Owners.Value.ByStem.TryGetValue(key, out var owner)) continue;
            // A table's own key column is not a pointer to itself.
            if (Same(owner.Table, child) && Same(owner.Key, c)) continue;
            ccList ??= [.. childCols];
            if (XlTypes.FindGidPair(ccList, c) is not null) yield return new Link(owner.Table, child, [(owner.Key, c)], "", false);
        }
    }

    /// <summary>Czy kolumna ma postać "X_<paramref name="stem"/>Numer" (bez rozróżniania wielkości liter).</summary>
    private static bool IsStemNumer(string column, string stem)
    {
        int us = column.IndexOf('_');
        if (us <= 0) return false;
        var rest = column.AsSpan(us + 1);
        // The rest must be exactly the stem plus "Numer", e.g. stem "Knt" needs an 8-character
        // rest "KntNumer". Longer middles like "KntXNumer" do not match.
        return rest.Length == stem.Length + 5 &&
            rest.StartsWith(stem, StringComparison.OrdinalIgnoreCase) &&
            rest.EndsWith("Numer", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Indeks właścicieli GID: po nazwie tabeli oraz po rdzeniu kolumny kluczowej (RDZEŃ_GIDNumer).</summary>
    private static (Dictionary<string, Owner> ByKey, Dictionary<string, Owner> ByStem) BuildOwners()
    {
        var byKey = new Dictionary<string, Owner>(StringComparer.OrdinalIgnoreCase);
        var byStem = new Dictionary<string, Owner>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var g in XlTypes.AllGids.GroupBy(x => x.Table, StringComparer.OrdinalIgnoreCase))
            {
                // The key column is the one most GID entries of this table use.
                var key = g.GroupBy(x => x.KeyColumn, StringComparer.OrdinalIgnoreCase).OrderByDescending(k => k.Count()).First().Key;
                var typCol = g.Select(x => x.TypColumn).FirstOrDefault(t => t is not null);
                // A constant type is only kept when the table has no type column and all its GID
                // entries share exactly one Typ value.
                var single = typCol is null && g.Select(x => x.Typ).Distinct().ToList() is [var t] ? t : (int?)null;
                byKey[g.Key] = new Owner(g.Key, key, typCol, single);
                int us = key.IndexOf('_');
                if (us > 0 && key.EndsWith("_GIDNumer", StringComparison.OrdinalIgnoreCase))
                    byStem.TryAdd(key[..us], byKey[g.Key]); // przy kolizji rdzenia zostaje pierwszy wpis
            }
        }
        catch { }
        return (byKey, byStem);
    }

    /// <summary>Buduje składniki warunku dla powiązania, uzupełnione o zgodność typu GID. null, gdy brakuje kolumny którejś strony.</summary>
    private static List<Term>? Enrich(Link link, ISet<string>? parentCols, ISet<string>? childCols)
    {
        if (parentCols is not null && !link.Pairs.All(p => parentCols.Contains(p.P))) return null;
        if (childCols is not null && !link.Pairs.All(p => childCols.Contains(p.C))) return null;
        var terms = new List<Term>();
        foreach (var (p, c) in link.Pairs)
        {
            // GID po stronie child ma partnera – Typ wskazujący na parent (dodawany tylko gdy istnieje w kolumnach strony child)
            var cTyp = TypSibling(c);
            // The type pair is added once. It is skipped if the relation already pairs that type
            // column or an earlier term added it. Both column sets must be known, because unknown
            // schemas cannot confirm the column.
            if (cTyp is not null && childCols is not null && parentCols is not null && childCols.Contains(cTyp)
                && !link.Pairs.Any(x => Same(x.C, cTyp)) && !terms.Any(t => Same(t.C, cTyp)))
            {
                var pTyp = TypSibling(p);
                if (pTyp is not null && parentCols.Contains(pTyp) && !link.Pairs.Any(x => Same(x.P, pTyp)))
                    terms.Add(new Term(pTyp, cTyp, Added: true));                      // wskazanie po KEY + konkretnym Typem
                else if (pTyp is null || !parentCols.Contains(pTyp))
                    // parent bez kolumny Typ: dodawane, gdy tabela ma jeden stały Typ, a p to jej kolumna kluczowa
                    if (Owners.Value.ByKey.TryGetValue(link.Parent, out var o) && o.SingleTyp is { } t && Same(o.Key, p))
                        terms.Add(new Term(null, cTyp, t.ToString(), true));    // wskazanie po KEY + stałym Typem
            }
            // The type term, if any, is placed before its number term.
            terms.Add(new Term(p, c));
        }
        return terms;
    }

    /// <summary>"X_RodzajemGIDNumer" → "X_RodzajemGIDTyp", "X_GIDNumer" → "X_GIDTyp".</summary>
    private static string? TypSibling(string column)
    {
        var i = column.LastIndexOf("Numer", StringComparison.OrdinalIgnoreCase);
        // Uses the last "Numer", and it requires at least one character before it. A column
        // starting with "Numer" or lacking it yields null.
        return i > 0 ? column[..i] + "Typ" + column[(i + 5)..] : null;
    }

    /// <summary>Składa "Child.C = Parent.P AND …" w podanej kolejności; składniki ze stałą zawsze mają postać "Child.C = stała".</summary>
    private static string Format(List<Term> terms, string parentQ, string childQ, bool parentFirst) =>
        string.Join(" AND ", terms.Select(t => t.Const is not null
            ? $"{childQ}.{t.C} = {t.Const}"
            : parentFirst ? $"{parentQ}.{t.P} = {childQ}.{t.C}" : $"{childQ}.{t.C} = {parentQ}.{t.P}"));

    /// <summary>Krótki i szczegółowy opis podpowiedzi.</summary>
    private static (string Short, string Details) Describe(Link link, List<Term> terms, string described, bool allowLoad, XlTableDoc? childDoc)
    {
        var source = link.FromDoc ? "Relacja XL" : "Konwencja GID XL";
        var desc = TableDescription(described, allowLoad);
        var fromCol = desc;
        // The first term that is not a type addition. If every term were added, the default struct
        // gives a null C and the column description is skipped.
        var added = terms.FirstOrDefault(t => !t.Added).C;
        // Plain key columns "_GIDNumer" describe nothing beyond the table, so only other child
        // columns get their own description.
        if (added is not null && !added.EndsWith("_GIDNumer", StringComparison.OrdinalIgnoreCase))
        {
            // opis kolumny z dokumentacji tabeli podrzędnej
            string? colDesc = null;
            try { colDesc = childDoc?.ColumnText(added, false); } catch { }
            fromCol = colDesc is not null ? $"{added}: {Short(colDesc)}" : added;
        }
        var shortText = $"{source}: {Name(link.Child)} → {Name(link.Parent)}" + (fromCol is not null ? $" ({Short(fromCol)})" : "");
        var lines = new List<string>
        {
            !link.FromDoc
                ? $"Konwencja GID XL: {Name(link.Child)} wskazuje obiekt z tabeli {Name(link.Parent)}"
                : $"Relacja z dokumentacji XL{(link.RelType.Length > 0 ? " " + link.RelType : "")}: {Name(link.Parent)} (nadrzędna) → {Name(link.Child)} (podrzędna)",
        };
        if (terms.Any(t => t.Added)) lines.Add("Dodano zgodność typu GID (kolumny …Typ) – dokumentacja podaje tylko numer.");
        if (desc is not null) lines.Add(described + ": " + desc);
        return (shortText, string.Join(Environment.NewLine, lines));
    }

    /// <summary>Pierwszy wiersz opisu, skrócony do 50 znaków.</summary>
    private static string Short(string s)
    {
        int nl = s.IndexOfAny(['\r', '\n']);
        if (nl >= 0) s = s[..nl];
        // For example, a 60-character line becomes its first 50 characters plus "…".
        return s.Length <= 50 ? s : s[..50] + "…";
    }

    private static Dictionary<string, string>? _descriptions;
    /// <summary>Opis tabeli: przy <paramref name="allowLoad"/> najpierw z dokumentu tabeli, potem z indeksu tabel dokumentacji (tylko gdy indeks jest już załadowany).</summary>
    private static string? TableDescription(string table, bool allowLoad)
    {
        try
        {
            if (!XlDocumentation.IsAvailable) return null;
            if (allowLoad)
            {
                var doc = XlDocumentation.GetTableDoc(table);
                if (doc is not null) return doc.Description.Length > 0 ? doc.Description : null;
            }
            var desc = _descriptions;
            if (desc is null)
            {
                var index = XlDocumentation.GetIndexAsync();
                // An unfinished load is not cached, so a later call tries the index again.
                if (!index.IsCompletedSuccessfully) return null; // doładowywanie w tle
                desc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // TryAdd keeps the first entry when names repeat case-insensitively.
                foreach (var e in index.Result) desc.TryAdd(e.Name, e.Description);
                _descriptions = desc;
            }
            return desc.TryGetValue(table, out var d) && d.Length > 0 ? d : null;
        }
        catch { return null; }
    }

    private static HashSet<string> DocColumnSet(XlTableDoc doc) =>
        DocColumns.GetValue(doc, d => new HashSet<string>(d.Columns.Keys, StringComparer.OrdinalIgnoreCase));

    private static ISet<string>? Columns(string table, ColumnsProvider columnsOf, bool allowDoc)
    {
        ISet<string>? cols = null;
        try { cols = columnsOf(table); } catch { }
        if (cols is not null) return cols;
        // bez allowDoc dokumentacja służy tylko tabelom, których relacje już wczytano (LinkCache)
        if (!allowDoc && !LinkCache.ContainsKey(table)) return null;
        var doc = XlDocumentation.GetTableDoc(table);
        return doc is not null ? DocColumnSet(doc) : null;
    }

    private static string PrefixOf(string column) { var us = column.IndexOf('_'); return us > 0 ? column[..us] : ""; }
    private static string Name(string table) => table;
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private sealed record Link(string Parent, string Child, (string P, string C)[] Pairs, string RelType, bool FromDoc);

    /// <summary>Komponent warunku: kolumna strony P (lub stała Const) porównywana z kolumną C strony dołączanej.</summary>
    private readonly record struct Term(string? P, string C, string? Const = null, bool Added = false);

    private sealed record Owner(string Table, string Key, string? TypColumn, int? SingleTyp);
}
