using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using SqlManager.Docs;

namespace SqlManager;

/// <summary>
/// Table documentation for the ERP catalogs: every Optima / BPM / WMS table comes with a short
/// and a long description, its columns, indexes and relations.
///
/// For XL the pages are read from a user folder of builder XML files (<see cref="SetFolder"/>);
/// each table page is a file of its own and a page is one flat sequence of group / relation /
/// column / index elements. WMS tables are always taken from the built-in set.
///
/// <see cref="Activate"/> switches the documentation between the built-in sets of the front ends
/// (Optima firm / Optima configuration / BPM) and the user's own folder. <see cref="Detect"/>
/// recognises which front end a catalog belongs to from its tables.
/// </summary>
public static class XlDocumentation
{
    /// <summary>The product the open catalog belongs to and the documentation follows.</summary>
    public static ErpProduct Product { get; private set; } = ErpProduct.Xl;

    /// <summary>
    /// Folder holding this product's table pages — empty when the documentation
    /// comes from the embedded set or no folder is set.
    /// </summary>
    public static string? Folder { get; private set; }

    /// <summary>The user's own folder of builder files — survives switching to the built-in set.</summary>
    public static string? XlFolder { get; private set; }

    /// <summary>Release of the front end the embedded documentation set describes.</summary>
    public static string OptimaVersion => OptimaFirmaDoc.Version;

    /// <summary>Release of the BPM front end the embedded documentation set describes.</summary>
    public static string BpmVersion => BpmDoc.Version;

    /// <summary>Release of the WMS tables embedded in the program.</summary>
    public static string WmsVersion => "2026.0.0";

    /// <summary>The embedded documentation set of the current product, null for the external folder.</summary>
    public static string? BuiltInVersion => Product switch
    {
        ErpProduct.OptimaFirma or ErpProduct.OptimaKonfig => OptimaVersion,
        ErpProduct.Bpm => BpmVersion,
        _ => null
    };

    /// <summary>Stable identity of the current source — the product or the folder.</summary>
    public static string? SourceKey => IsBuiltIn ? Product.ToString() : Folder;

    /// <summary>Where the loaded definitions come from — shown in the about dialog.</summary>
    public static string SourceText => IsBuiltIn
        ? $"wbudowana w program ({ShortName} {BuiltInVersion})"
        : (Folder ?? "brak folderu") + " + tabele WMS " + WmsVersion + " wbudowane w program";

    /// <summary>The open catalog is one of the Optima front ends, not XL.</summary>
    public static bool IsOptima => Product is ErpProduct.OptimaFirma or ErpProduct.OptimaKonfig;

    /// <summary>Documentation comes from the set embedded in the program.</summary>
    public static bool IsBuiltIn => Product != ErpProduct.Xl;

    /// <summary>Schema prefix used when browsing and on the lookup port. Optima keeps the CDN prefix.</summary>
    public static string DocSchema => Product == ErpProduct.Bpm ? "do" : "CDN";

    /// <summary>Full name of the current product for messages.</summary>
    public static string ProductName => Product switch
    {
        ErpProduct.OptimaFirma => "Optima",
        ErpProduct.OptimaKonfig => "Optima (baza konfiguracyjna)",
        ErpProduct.Bpm => "BPM",
        _ => "ERP XL"
    };

    /// <summary>Short name of the current product for tab headers.</summary>
    public static string ShortName => Product switch
    {
        ErpProduct.OptimaFirma or ErpProduct.OptimaKonfig => "Optima",
        ErpProduct.Bpm => "BPM",
        _ => "XL"
    };

    /// <summary>
    /// This is raised after every source change: folder set, or product switched to a different
    /// one.
    /// </summary>
    public static event Action? Changed;

    /// <summary>An external folder is set or the embedded set is in use — either way the Ctrl+F12 lookup has something to show.</summary>
    public static bool IsAvailable => IsBuiltIn || Folder != null;

    /// <summary>Points the lookup at a builder folder; an invalid path means none.</summary>
    public static void SetFolder(string? folder)
    {
        // A path without TraNag.xml is stored as null, and Refresh still runs, so the lookup falls
        // back to WMS only.
        XlFolder = IsDocFolder(folder) ? folder : null;
        Refresh();
    }

    /// <summary>
    /// Pairs the documentation with the ERP whose catalog is open. Switching the product only
    /// changes the lookup source; the own folder is kept for XL.
    /// </summary>
    public static void Activate(ErpProduct product)
    {
        // Re-activating the same product keeps the caches and raises no Changed event.
        if (product == Product) return;
        Product = product;
        Refresh();
    }

    private static void Refresh()
    {
        // Folder is null whenever a built-in set is active, so PagePath and the folder branches
        // ignore the user folder. XlFolder keeps it for a switch back to XL.
        Folder = IsBuiltIn ? null : XlFolder;
        // The cache is keyed by table name only, with no product or folder. It must be emptied on
        // every source change, or another product's pages would be served.
        Cache.Clear();
        // The index task is dropped too, so the next GetIndexAsync rebuilds it for the new source.
        _index = null;
        XlColumnInfo.Reset();
        Changed?.Invoke();
    }

    public static ErpProduct Detect(DbMetadata meta)
    {
        bool Has(string table)
        {
            var o = meta.Find("CDN", table);
            return o is { Kind: DbObjectKind.Table };
        }

        bool HasBpm(string table)
        {
            var o = meta.Find("do", table);
            return o is { Kind: DbObjectKind.Table };
        }

        // The local functions only capture meta, so this null check still runs before any lookup.
        if (meta is null) return Product;
        // BPM is tested first, and under the "do" schema rather than CDN.
        if (HasBpm("DF_Work") || HasBpm("DF_HeadDokumentFlow")) return ErpProduct.Bpm;
        // XL is recognised before Optima, so a catalog holding both KntKarty and Kontrahenci
        // counts as XL.
        if (Has("KntKarty") || Has("TwrKarty")) return ErpProduct.Xl;
        if (Has("Kontrahenci") || Has("Towary") || Has("PracKod")) return ErpProduct.OptimaFirma;
        // The configuration database needs both tables; either one alone is not enough.
        if (Has("Operatorzy") && Has("Bazy")) return ErpProduct.OptimaKonfig;
        // An unrecognised catalog falls back to XL.
        return ErpProduct.Xl;
    }

    /// <summary>A user-selected folder that holds at least the TraNag builder page.</summary>
    public static bool IsDocFolder(string? folder)
        => !string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, "TraNag.xml"));

    /// <summary>
    /// First documentation folder named Tabele* (latest name first) found in the executable's own
    /// folder or up to two levels above it.
    /// </summary>
    public static string? AutoDetect()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // This checks the executable's folder and at most two parents (up = 0, 1, 2), stopping
        // early at the drive root.
        for (int up = 0; dir != null && up < 3; up++, dir = dir.Parent)
        {
            try
            {
                foreach (var candidate in dir.EnumerateDirectories("Tabele*")
                                             .OrderByDescending(d => d.Name))
                {
                    if (IsDocFolder(candidate.FullName)) return candidate.FullName;
                }
            }
            catch { /* unreadable neighbourhood — scan on */ }
        }
        return null;
    }

    private const string ResourceName = "SqlManager.XlDoc.zip";

    public static bool HasEmbedded
        => Assembly.GetExecutingAssembly().GetManifestResourceInfo(ResourceName) is not null;

    /// <summary>
    /// Unpacks the corpus embedded in the executable into a stable per-user folder — once,
    /// marked with a file, so subsequent runs are a single existence check.
    /// Null when nothing was embedded.
    /// </summary>
    public static async Task<string?> ExtractEmbeddedAsync(string? root = null, bool xmlOnly = false)
    {
        var assembly = Assembly.GetExecutingAssembly();
        await using var zip = assembly.GetManifestResourceStream(ResourceName);
        if (zip is null) return null;
        root ??= Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "SqlManager", "XlDoc");
        var target = Path.Combine(root, assembly.GetName().Version + "_" + zip.Length);
        var marker = Path.Combine(target, ".complete");
        // The marker is written only after extraction finishes. An interrupted run leaves no
        // marker, so the next run extracts again over the partial files.
        if (File.Exists(marker) && IsDocFolder(target)) return target;
        await Task.Run(() =>
        {
            if (xmlOnly)
            {
                Directory.CreateDirectory(target);
                using var a = new ZipArchive(zip, ZipArchiveMode.Read);
                foreach (var e in a.Entries)
                {
                    // XML only: the raw corpus also ships other files which no one needs
                    if (!e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue;
                    // An entry whose FullName differs from its Name sits in a subfolder. Only
                    // top-level XML pages are extracted, so every page ends up directly in the
                    // target folder.
                    if (e.FullName != e.Name) continue; // nested entries are skipped
                    e.ExtractToFile(Path.Combine(target, e.Name), overwrite: true);
                }
            }
            else ZipFile.ExtractToDirectory(zip, target, overwriteFiles: true);
            // This must stay after extraction; the marker is what makes later runs a single
            // existence check.
            File.WriteAllText(marker, DateTime.Now.ToString("O"));
            // older builds are removed from the cache directory
            foreach (var old in Directory.EnumerateDirectories(root))
                if (!old.Equals(target, StringComparison.OrdinalIgnoreCase))
                    try { Directory.Delete(old, true); } catch { }
        });
        return target;
    }

    // table objects registered in the catalog that a builder page describes: the ERP schema of the
    // open product (CDN for XL and Optima, do for BPM) and, for XL, also WMS
    public static bool IsXlObject(DbObject o)
        => o.Schema.Equals(DocSchema, StringComparison.OrdinalIgnoreCase)
        || (Product == ErpProduct.Xl
            && o.Schema.Equals("WMS", StringComparison.OrdinalIgnoreCase));

    /// <summary>Full path to the rendered page of a table, or null when there is no page.</summary>
    public static string? PagePath(DbObject o) => IsXlObject(o) ? PagePath(o.Name) : null;

    /// <summary>Full path to the rendered page of a table by name, or null — also when no external folder is set.</summary>
    public static string? PagePath(string name)
    {
        if (Folder is null) return null;
        var path = Path.Combine(Folder, name + ".html");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// For XL a table counts when its XML page exists in the folder or it is one of the built-in
    /// WMS tables.
    /// </summary>
    public static bool HasTable(string name) => IsBuiltIn
        ? BuiltInNames.Value.Contains(name)
        : (Folder != null && File.Exists(Path.Combine(Folder, name + ".xml")))
          || WmsNames.Value.Contains(name);

    private static readonly Lazy<HashSet<string>> OptimaFirmaNames = new(() => new(
        OptimaFirmaDoc.Index.Select(e => e.Name), StringComparer.OrdinalIgnoreCase));
    private static readonly Lazy<HashSet<string>> OptimaKonfigNames = new(() => new(
        OptimaKonfigDoc.Index.Select(e => e.Name), StringComparer.OrdinalIgnoreCase));
    private static readonly Lazy<HashSet<string>> BpmNames = new(() => new(
        BpmDoc.Index.Select(e => e.Name), StringComparer.OrdinalIgnoreCase));
    private static readonly Lazy<HashSet<string>> WmsNames = new(() => new(
        WmsDoc.Index.Select(e => e.Name), StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// XL also maps to the Optima firm set here, but this is reached only when IsBuiltIn is true,
    /// so Product is never XL at that point.
    /// </summary>
    private static Lazy<HashSet<string>> BuiltInNames => Product switch
    {
        ErpProduct.OptimaKonfig => OptimaKonfigNames,
        ErpProduct.Bpm => BpmNames,
        _ => OptimaFirmaNames
    };

    /// <summary>
    /// This registers the code pages provider before any member runs, so Load can decode the
    /// 1250-encoded builder pages.
    /// </summary>
    static XlDocumentation()
        => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static XlTableDoc? BuiltInTable(string name) => Product switch
    {
        ErpProduct.OptimaKonfig => OptimaKonfigDoc.Get(name),
        ErpProduct.Bpm => BpmDoc.Get(name),
        _ => OptimaFirmaDoc.Get(name)
    };

    private static List<XlTableEntry> BuiltInIndex() => (Product switch
    {
        ErpProduct.OptimaKonfig => OptimaKonfigDoc.Index,
        ErpProduct.Bpm => BpmDoc.Index,
        _ => OptimaFirmaDoc.Index
    }).OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// WMS entries get the prefix "WMS" so the index can tell them apart from folder pages.
    /// </summary>
    private static IEnumerable<XlTableEntry> WmsIndex() => WmsDoc.Index
        .Select(e => new XlTableEntry(e.Name, "WMS", e.Description));

    private static readonly ConcurrentDictionary<string, XlTableDoc?> Cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static Task<List<XlTableEntry>>? _index;


    /// <summary>Documentation page of a single browser node; null outside the documented schemas.</summary>
    public static XlTableDoc? GetTableDoc(DbObject o)
        => o.Kind is DbObjectKind.Table or DbObjectKind.View && IsXlObject(o)
            ? GetTableDoc(o.Name) : null;

    public static XlTableDoc? GetTableDoc(string name)
    {
        // GetOrAdd also stores a null result, so a table with no documentation is not looked up
        // again until Refresh clears the cache.
        if (IsBuiltIn) return Cache.GetOrAdd(name, BuiltInTable);
        // Folder is read once so the factory uses the source seen at the time of the call.
        var folder = Folder;
        return Cache.GetOrAdd(name, n =>
            (folder is null ? null : Load(Path.Combine(folder, n + ".xml"), full: true)) ?? WmsDoc.Get(n));
    }

    public static Task<List<XlTableEntry>> GetIndexAsync()
    {
        // The index task is cached until Refresh resets it, and built-in sets are built
        // synchronously.
        if (IsBuiltIn) return _index ??= Task.FromResult(BuiltInIndex());
        var folder = Folder;
        if (folder is null)
        {
            _index ??= Task.FromResult(WmsIndex()
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList());
            return _index;
        }
        // Folder pages are parsed with full: false, which returns as soon as the table element is
        // read, so listing hundreds of files stays cheap. Index.xml is skipped, and pages without
        // a name are dropped.
        return _index ??= Task.Run(() =>
            Directory.EnumerateFiles(folder, "*.xml")
                .Where(f => !Path.GetFileName(f).Equals("Index.xml", StringComparison.OrdinalIgnoreCase))
                .Select(f => Load(f, full: false))
                .Where(d => d is { Name.Length: > 0 })
                .Select(d => new XlTableEntry(d!.Name, d.Prefix, d.Description))
                .Concat(WmsIndex())
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList());
    }

    /// <summary>Parses one builder page — streaming, the flat column list stays in document order (primary keys included).</summary>
    private static XlTableDoc? Load(string path, bool full)
    {
        if (!File.Exists(path)) return null;
        try
        {
            // Only ROOT and what follows it is processed for attribute line breaks;
            // the text before it is kept as it is.
            var xml = File.ReadAllText(path, Encoding.GetEncoding(1250));
            var root0 = xml.IndexOf("<ROOT", StringComparison.Ordinal);
            if (root0 < 0) return null;
            // Validation descriptions may span several lines. Readers normalize line breaks
            // inside attributes to spaces, so the exact text is preserved with a character reference.
            xml = xml[..root0] + EscapeNewlinesInAttributes(xml, root0);

            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreComments = true, IgnoreWhitespace = true };
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            XlTableDoc? doc = null;
            string group = "";
            XlIndexDoc? index = null;

            // <relation> nests the column pairs inside, so the relation is flushed at its end tag —
            // the pairs become "parent = child AND ..."
            XlRelationDoc? relation = null;
            var joinParts = new List<string>();
            string relType = "";
            void FlushRelation()
            {
                if (relation is null || doc is null) return;
                doc.Relations.Add(new XlRelationDoc
                {
                    Outgoing = relation.Outgoing,
                    Other = relation.Other,
                    Type = relType,
                    Join = string.Join(" AND ", joinParts)
                });
                relation = null;
                joinParts.Clear();
            }

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // A group applies to the columns that follow it until its end tag; columns
                    // after that get an empty group.
                    if (reader.Name == "group") group = "";
                    else if (reader.Name == "relation") FlushRelation();
                    continue;
                }
                if (reader.NodeType != XmlNodeType.Element) continue;
                switch (reader.Name)
                {
                    case "table":
                        // The first table element wins; any later one is ignored.
                        if (doc is not null) break; // nested <table> elements are not expected
                        doc = new XlTableDoc
                        {
                            Name = reader.GetAttribute("name") ?? Path.GetFileNameWithoutExtension(path),
                            Description = Clean(reader.GetAttribute("description")),
                            LongDescription = Clean(reader.GetAttribute("longdescription")),
                            Prefix = reader.GetAttribute("prefix") ?? "",
                            Aliases = Clean(reader.GetAttribute("aliases")),
                            Owner = reader.GetAttribute("owner") ?? "",
                        };
                        // Without full, columns, indexes and relations are never read.
                        if (!full) return doc; // the explorer tooltip only
                        break;
                    case "group":
                        if (doc is null) break;
                        // <group .../> sets the group for the columns after it, </group> ends it
                        group = Clean(reader.GetAttribute("description"));
                        break;
                    case "column":
                    {
                        if (doc is null) break;
                        var sqlName = reader.GetAttribute("sqlname");
                        if (string.IsNullOrEmpty(sqlName) || reader.GetAttribute("nosql") == "Yes") break;
                        // a handful of tables lists the same column name twice (obsolete duplicates)
                        if (doc.Columns.ContainsKey(sqlName)) break;
                        var column = new XlColumnDoc
                        {
                            SqlName = sqlName,
                            SqlType = (reader.GetAttribute("sqltype") ?? "").ToLowerInvariant(),
                            Description = Clean(reader.GetAttribute("description")),
                            LongDescription = Clean(reader.GetAttribute("longdescription")),
                            Group = group,
                            IsKey = reader.GetAttribute("isinprimary") == "Yes"
                                 || reader.GetAttribute("isinsqlprimary") == "Yes",
                            Initial = Clean(reader.GetAttribute("initial")),
                            Options = Clean(reader.GetAttribute("options"))
                        };
                        doc.Columns[sqlName] = column;
                        doc.ColumnList.Add(column);
                        break;
                    }
                    case "index":
                        if (doc is null) break;
                        // Clearing index makes the indexcolumn elements of a skipped index fall
                        // through. Otherwise they would be added to the previous index.
                        if (reader.GetAttribute("nosql") == "Yes") { index = null; break; }
                        index = new XlIndexDoc
                        {
                            SqlName = reader.GetAttribute("sqlname") ?? "",
                            Primary = reader.GetAttribute("primary") == "Yes",
                            Unique = reader.GetAttribute("unique") == "Yes",
                            Options = Clean(reader.GetAttribute("options")),
                            Description = Clean(reader.GetAttribute("description"))
                        };
                        doc.Indexes.Add(index);
                        break;
                    case "indexcolumn":
                        if (index is null) break; // no open SQL index
                        if (reader.GetAttribute("nosql") == "Yes") break;
                        var part = reader.GetAttribute("sqlname");
                        // An entry such as "LEFT(Name,3)" is skipped, and only plain column names
                        // are kept.
                        if (string.IsNullOrEmpty(part) || part.Contains('(')) break; // expression columns are noise here
                        index.Columns.Add(part);
                        break;
                    case "relation":
                        if (doc is null) break;
                        FlushRelation(); // defensive: a relation inside a relation does not exist
                        var parent = reader.GetAttribute("parent") ?? "";
                        var child = reader.GetAttribute("child") ?? "";
                        relType = reader.GetAttribute("type") ?? "";
                        // The relation is outgoing when this table is the parent, and Other names
                        // the far side. Example: page KntKarty with parent="KntKarty"
                        // child="TraNag" gives Outgoing = true and Other = "TraNag".
                        var outgoing = parent.Equals(doc.Name, StringComparison.OrdinalIgnoreCase);
                        relation = new XlRelationDoc { Outgoing = outgoing, Other = outgoing ? child : parent };
                        // self-closing <relation/> has no column pairs and no end tag
                        if (reader.IsEmptyElement) FlushRelation();
                        break;
                    case "relationcolumn":
                        // one field pair of the open relation, recorded only when both sides are named
                        if (relation is null) break;
                        var parentColumn = reader.GetAttribute("parentsqlname") ?? "";
                        var childColumn = reader.GetAttribute("childsqlname") ?? "";
                        if (parentColumn.Length > 0 && childColumn.Length > 0)
                            joinParts.Add(parentColumn + " = " + childColumn);
                        break;
                }
            }
            // A relation still open at the end of the document is kept rather than lost.
            FlushRelation();
            return doc;
        }
        catch { return null; }
    }

    // the tag scanner stays inside an opening tag until '>', and inside a quoted attribute value
    // a line feed is replaced by an XML character reference while carriage returns are dropped
    private static string EscapeNewlinesInAttributes(string xml, int start)
    {
        // The extra capacity absorbs growth from the escapes, since each line feed becomes the 5
        // characters "&#10;".
        var s = new StringBuilder(xml.Length - start + 1024);
        bool inTag = false;
        char quote = '\0';
        for (int i = start; i < xml.Length; i++)
        {
            var ch = xml[i];
            if (quote != '\0')
            {
                // Inside quotes, a "\r\n" turns into a single "&#10;". Example: a="x\r\ny" becomes
                // a="x&#10;y". Breaks outside attribute values are copied unchanged.
                if (ch == quote) quote = '\0';
                else if (ch == '\n') { s.Append("&#10;"); continue; }
                else if (ch == '\r') continue;
            }
            else if (inTag)
            {
                // Quotes count only inside a tag, so an apostrophe in element text does not open a
                // quoted value.
                if (ch is '"' or '\'') quote = ch;
                else if (ch == '>') inTag = false;
            }
            else if (ch == '<') inTag = true;
            s.Append(ch);
        }
        return s.ToString();
    }

    // runs of spaces and tabs collapse to one, the text is trimmed and line breaks
    // become the platform's own
    private static string Clean(string? s)
        => Regex.Replace((s ?? "").Replace("\r\n", "\n").Replace('\r', '\n'), @"[ \t]{2,}", " ").Trim()
            .Replace("\n", Environment.NewLine);
}
