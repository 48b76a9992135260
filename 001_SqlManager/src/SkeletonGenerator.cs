using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlManager;

/// <summary>
/// Gotowe szkielety procedur wg obowiązującego schematu.
/// Generator świadomie NIE zgaduje logiki biznesowej – produkuje końcówkę z instrukcjami (TODO) dla programisty.
/// </summary>
public static class SkeletonGenerator
{
	/// <summary>
	/// Naming prefix for each kind. ReportPar and FilterSql share the same prefix. HydraCallback
	/// falls to the empty default, so ObjectName leaves its names unprefixed. This is a separate
	/// overload from Prefix(SkeletonObject), which returns column prefixes.
	/// </summary>
	public static string Prefix(SkeletonKind kind) => kind switch
	{
		SkeletonKind.ReportPar => "sp_gc_SW_",
		SkeletonKind.CrystalSelection => "sp_gc_cr_",
		SkeletonKind.FilterSql => "sp_gc_SW_",
		SkeletonKind.ScalarFunction => "fs_gc_",
		SkeletonKind.TableFunction => "ft_gc_",
		SkeletonKind.Trigger => "tr_gc_",
		_ => ""
	};

	/// <summary>
	/// Only CrystalSelection names carry a suffix, and ObjectName appends it after the prefix, e.g.
	/// Faktury becomes sp_gc_cr_Faktury_zaz.
	/// </summary>
	public static string Suffix(SkeletonKind kind) => kind == SkeletonKind.CrystalSelection ? "_zaz" : "";

	/// <summary>Nazwa obiektu ze wstawionymi prefiksem i sufiksem wymaganymi przez standard (tylko znaki alfanumeryczne).</summary>
	public static string ObjectName(SkeletonOptions o)
	{
		// Trims the name, then removes every non-word character. \w keeps letters with diacritics,
		// digits and underscores, so 'Operacja pomocnicza' becomes 'Operacjapomocnicza'.
		var n = Regex.Replace(o.Name.Trim(), @"[^\w]", "");
		// A name made only of removed characters falls back to a fixed word, so the SQL identifier
		// is never empty.
		if (n.Length == 0) n = "Nazwa";
		var pre = Prefix(o.Kind);
		// The prefix test ignores case, so a name typed as SP_GC_SW_X is kept as is rather than
		// getting a second prefix. For ReportPar, 'Zestawienie' gives sp_gc_SW_Zestawienie.
		if (pre.Length > 0 && !n.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) n = pre + n;
		var suf = Suffix(o.Kind);
		// Same rule for the suffix: a name already ending in _ZAZ in any case is left unchanged.
		if (suf.Length > 0 && !n.EndsWith(suf, StringComparison.OrdinalIgnoreCase)) n += suf;
		return n;
	}

	/// <summary>
	/// Dispatches to one builder per kind. HydraCallback yields C# source and every other kind
	/// yields T-SQL. An unlisted value yields an empty string. ReportPar, CrystalSelection,
	/// FilterSql, ScalarFunction and TableFunction dereference o.Object, so it must be set for
	/// them; Trigger and HydraCallback do not read it.
	/// </summary>
	public static string Generate(SkeletonOptions o) => o.Kind switch
	{
		SkeletonKind.ReportPar => ReportPar(o),
		SkeletonKind.CrystalSelection => Crystal(o),
		SkeletonKind.FilterSql => FilterSql(o),
		SkeletonKind.ScalarFunction => ScalarFunction(o),
		SkeletonKind.TableFunction => TableFunction(o),
		SkeletonKind.Trigger => Trigger(o),
		SkeletonKind.HydraCallback => Hydra(o),
		_ => ""
	};

	/// <summary>
	/// The USE line is written only when a database name is given. The schema-existence hint is
	/// shown only when creating in a schema other than galtevik or CDN.
	/// </summary>
	private static string Header(SkeletonOptions o, string objectType, string schema, string name)
	{
		var s = new StringBuilder();
		// An empty database name skips the USE/GO pair, and the script then runs in whatever
		// database the session is using.
		if (o.Database.Length > 0) s.Append($"USE [{o.Database}]\r\nGO\r\n");
		// The timestamp is local time at generation, so generating twice from the same options
		// gives different text.
		s.Append($"/****** Object:  {objectType} [{schema}].[{name}]    Script Date: {DateTime.Now:dd.MM.yyyy HH:mm:ss} ******/\r\n");
		// The GO separators put these SET statements in their own batches, so the following CREATE
		// or ALTER starts a fresh batch, as T-SQL requires for procedures, functions and triggers.
		s.Append("SET ANSI_NULLS ON\r\nGO\r\nSET QUOTED_IDENTIFIER ON\r\nGO\r\n\r\n");
		// galtevik is compared without regard to case, but CDN is compared exactly. A schema typed
		// as "cdn" still gets the hint.
		if (o.Create && !schema.Equals("galtevik", StringComparison.OrdinalIgnoreCase) && schema != "CDN")
			s.Append($"-- Schemat [{schema}] musi istnieć: IF SCHEMA_ID(N'{schema}') IS NULL EXEC (N'CREATE SCHEMA [{schema}]');\r\n\r\n");
		return s.ToString();
	}

	/// <summary>
	/// Create picks between the CREATE and ALTER forms; in Header, Create also controls whether the
	/// schema hint is written.
	/// </summary>
	private static string CreateOrAlter(SkeletonOptions o) => o.Create ? "CREATE" : "ALTER";

	/// <summary>
	/// Returns the fallback for null, empty or whitespace input, otherwise the trimmed text. Most
	/// optional strings in the options pass through this helper.
	/// </summary>
	private static string Text(string s, string fallback) => string.IsNullOrWhiteSpace(s) ? fallback : s.Trim();

	/// <summary>Każda linia tekstu wcięta tabulatorem, linie łączone przez \r\n.</summary>
	private static string Indent(string text) =>
		string.Join("\r\n", text.Replace("\r\n", "\n").Split('\n').Select(l => "\t" + l));

	/// <summary>Komentarz opisu ze znormalizowanymi rozdziałami.</summary>
	private static string Comment(SkeletonOptions o, string fullName, string pars, string call, string defaultPlace = null)
	{
		// Sections are written in a fixed order: permissions, the optional parameter block,
		// description, parameter legends, place, then calls. pars must end with its own CRLF and
		// each call line must end in CRLF, because the block closes directly after the calls.
		var c = new StringBuilder("/*\r\nUprawnienia:\r\n");
		c.Append($"\tgrant exec on {fullName} to cdn, cdnraport\r\n");
		// pars is null for the kinds that have no parameter block, and the whole section is then
		// left out.
		if (!string.IsNullOrEmpty(pars)) c.Append("\r\n").Append(pars);
		// A multi-line description is indented line by line, so every line stays inside the Opis
		// section.
		c.Append("\r\nOpis:\r\n\tXL\r\n").Append(Indent(Text(o.Description, "<co robi, co znaczy każdy parametr i jego wartości>"))).Append("\r\n");
		// List-type parameters get a legend saying -1 means no filter. This matches the -1 row
		// ParLine adds to each lookup and the '@x = -1 or ...' conditions built by Filters.
		foreach (var p in o.Params.Where(p => p.Kind is ParKind.Customer or ParKind.CustomerGroup or ParKind.Warehouse or ParKind.ProductGroup))
			c.Append($"\t@{ParamName(p)}\t-1 – bez filtra, inaczej GIDNumer\r\n");
		// Options parameters list their choices from Default, with '|' shown as a comma; e.g.
		// 'Wszystkie:1|Wybrane:2' becomes 'Wszystkie:1, Wybrane:2'.
		foreach (var p in o.Params.Where(p => p.Kind == ParKind.Options))
			c.Append($"\t@{ParamName(p)}\t{p.Default.Replace("|", ", ")}\r\n");
		// The place falls back to the caller's defaultPlace, and to a generic hint only when the
		// caller passes none.
		c.Append("\r\nMiejsce uruchomienia:\r\n\t").Append(Text(o.Place, defaultPlace ?? "<np. Lista dokumentów / Otwarty dokument / Skrzynka wydruków>")).Append("\r\n");
		c.Append("\r\nWywołanie:\r\n").Append(call).Append("*/\r\n");
		return c.ToString();
	}

	private static string ParamName(SkeletonParam p)
	{
		// Trims spaces and any leading @ signs, then drops non-word characters, so '@Data Od'
		// gives 'DataOd'. Callers add the @ back when they write the name into SQL.
		var n = Regex.Replace(p.Name.Trim().TrimStart('@'), @"[^\w]", "");
		return n.Length == 0 ? "Parametr" : n;
	}

	/// <summary>Rodzaj parametru → znacznik XL na nagłówku Reporta i typ Crystal.</summary>
	public static string KindLabel(ParKind k) => k switch
	{
		ParKind.Date => "Data (@D17)",
		ParKind.Number => "Liczba (@N20)",
		ParKind.Text => "Tekst (@S255)",
		ParKind.Check => "Tak / Nie (@X)",
		ParKind.Options => "Lista wyboru (@O)",
		ParKind.Customer => "Kontrahent (lista)",
		ParKind.CustomerGroup => "Grupa kontrahentów (lista)",
		ParKind.Warehouse => "Magazyn (lista)",
		ParKind.ProductGroup => "Grupa towarowa (lista)",
		_ => k.ToString()
	};

	/// <summary>Domyślna wartość dla typu parametru.</summary>
	public static string DefaultFor(ParKind k) => k switch
	{
		ParKind.Date => "{DateClwFirstDay('m')}",
		ParKind.Number or ParKind.Check => "0",
		ParKind.Options => "Wszystkie:1|Wybrane:2",
		_ => ""
	};

	/// <summary>
	/// Only Text maps to varchar(255). Every other kind is int, including dates and list choices,
	/// which matches day-count dates and -1 or GIDNumer list values.
	/// </summary>
	private static string SqlType(ParKind k) => k == ParKind.Text ? "varchar(255)" : "int";

	/// <summary>Dzisiejsza data w Clarion: dni od 1800-12-28.</summary>
	private static int ClarionToday(int addDays = 0) => (DateTime.Today.AddDays(addDays) - XlTypes.DateBase).Days;

	/// <summary>Wartość parametru do wywołania w SSMS / wartość wstawiana w bloku MySQL:REG.</summary>
	private static string TestValue(SkeletonParam p) => p.Kind switch
	{
		ParKind.Date => p.Default.Contains("LastDay", StringComparison.OrdinalIgnoreCase)
			? ((new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).AddMonths(1).AddDays(-1) - XlTypes.DateBase).Days.ToString()
			: p.Default.Contains("FirstDay", StringComparison.OrdinalIgnoreCase)
				? (new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) - XlTypes.DateBase).Days.ToString()
				: int.TryParse(p.Default, out var d) ? d.ToString() : ClarionToday().ToString(),
		ParKind.Text => "''",
		ParKind.Options => Regex.Match(p.Default, @":(-?\d+)") is { Success: true } m ? m.Groups[1].Value : "1",
		ParKind.Customer or ParKind.CustomerGroup or ParKind.Warehouse or ParKind.ProductGroup => "-1",
		_ => int.TryParse(p.Default, out var n) ? n.ToString() : "0"
	};

	/// <summary>Jedna linia bloku parametrów.</summary>
	private static string ParLine(SkeletonParam p)
	{
		// Each line has the form '@PAR ?<format>|<name>|&<label>:REG=<value> @? PAR@'. The label
		// falls back to the parameter name, and the & is always prepended.
		var name = ParamName(p);
		var label = "&" + Text(p.Label, name);
		// List kinds share this shape. A fixed row with Id -1 and an 'all' caption is unioned
		// before the table query, so -1 stands for everything. REG is left empty.
		string Lookup(string sql, string all) =>
			$"\t@PAR ?@LS20(select -1 as Id, '{all}' as Kod\r\nunion all\r\n{sql}|GENERICLOOKUP(, 0, 0))|{name}|{label}:REG= @? PAR@";
		// Date, Number and Check fall back to fixed defaults when Default is blank. Text writes
		// its Default trimmed, even when it is empty. Options writes the first numeric value
		// TestValue finds, so 'Wszystkie:1|Wybrane:2' gives REG=1.
		return p.Kind switch
		{
			ParKind.Date => $"\t@PAR ?@D17|{name}|{label}:REG={Text(p.Default, "{DateClwFirstDay('m')}")} @? PAR@",
			ParKind.Number => $"\t@PAR ?@N20|{name}|{label}:REG={Text(p.Default, "0")} @? PAR@",
			ParKind.Text => $"\t@PAR ?@S255|{name}|{label}:REG={p.Default.Trim()} @? PAR@",
			ParKind.Check => $"\t@PAR ?@X|{name}|{label}:REG={Text(p.Default, "0")} @? PAR@",
			ParKind.Options => $"\t@PAR ?@O({Text(p.Default, "Wszystkie:1|Wybrane:2")})|{name}|{label}:REG={TestValue(p)} @? PAR@",
			ParKind.Customer => Lookup("select Knt_GIDNumer as Id, Knt_Akronim as Kod from cdn.KntKarty", "Wszyscy"),
			ParKind.CustomerGroup => Lookup("select KnG_GIDNumer as Id, KnG_Akronim as Kod from cdn.KntGrupy where KnG_GIDTyp = -32", "Wszystkie"),
			ParKind.Warehouse => Lookup("select MAG_GIDNumer as Id, MAG_Kod as Kod from cdn.Magazyny", "Wszystkie"),
			ParKind.ProductGroup => Lookup("select TwG_GIDNumer as Id, TwG_Kod as Kod from cdn.TwrGrupy where TwG_GIDTyp = -16", "Wszystkie"),
			_ => ""
		};
	}

	// ===================== wydruk Crystal / Report =====================
	private static string ReportPar(SkeletonOptions o)
	{
		// Builds a report helper procedure in this order: a signature from Params, the header
		// comment with the parameter block and two sample calls, a commented declare for manual
		// runs, then a select over o.Object with the where clause from Filters.
		var name = ObjectName(o);
		// The schema-qualified name is written unbracketed in the grant and exec lines, while the
		// CREATE line brackets schema and name separately.
		var full = o.Schema + "." + name;
		var ob = o.Object;
		var ps = o.Params;
		var s = new StringBuilder(Header(o, "StoredProcedure", o.Schema, name));
		s.Append($"{CreateOrAlter(o)} procedure [{o.Schema}].[{name}]");
		if (ps.Count > 0)
		{
			s.Append("\r\n(\r\n");
			// Leading-comma layout: the first parameter gets a space where the others get a comma,
			// giving ' @DataOd int' then ',@DataDo int'. With no parameters the parentheses are
			// omitted.
			for (var i = 0; i < ps.Count; i++) s.Append($"\t{(i == 0 ? " " : ",")}@{ParamName(ps[i])}\t{SqlType(ps[i].Kind)}\r\n");
			s.Append(")");
		}
		s.Append("\r\nas\r\n");

		// The ParLine lines carry no trailing break, so one CRLF is appended after the joined
		// block. A null value tells Comment to drop the section.
		var pars = ps.Count == 0 ? null : string.Join("\r\n", ps.Select(ParLine)) + "\r\n";
		// Template call with placeholders, where text parameters are quoted; e.g. a Date DataOd
		// and a Text Szukaj give 'exec galtevik.sp_gc_SW_X {?DataOd}, '{?Szukaj}''.
		var callTpl = "\texec " + full + " " + string.Join(", ", ps.Select(p => p.Kind == ParKind.Text ? "'{?" + ParamName(p) + "}'" : "{?" + ParamName(p) + "}")) + "\r\n";
		// The second call substitutes TestValue results so it can be run directly. For example, a
		// FirstDay date default becomes the day count of the current month's first day, text
		// becomes '' and list kinds become -1.
		var callTest = "\texec " + full + " " + string.Join(", ", ps.Select(TestValue)) + "\r\n";
		s.Append(Comment(o, full, pars, callTpl + callTest, "<np. Lista dokumentów / Skrzynka wydruków>"));

		s.Append("set nocount on\r\n\r\n");
		if (ps.Count > 0)
		{
			// The same TestValue values appear in a commented-out declare, so the body can be run
			// by uncommenting it rather than calling the procedure.
			s.Append("--declare\r\n");
			for (var i = 0; i < ps.Count; i++)
				s.Append($"--\t{(i == 0 ? " " : ",")}@{ParamName(ps[i])} {SqlType(ps[i].Kind)} = {TestValue(ps[i])}\r\n");
			s.Append("\r\n");
		}
		// The date conversion hint is added only when at least one Date parameter exists.
		if (ps.Any(p => p.Kind == ParKind.Date))
			s.Append("-- daty z ERP przychodzą jako int (dni od 1800-12-28); na datę: cast(dateadd(d, <kolumna>, '18001228') as date)\r\n\r\n");

		s.Append("select\r\n");
		// The caption of the first column depends on the table: Akronim for customers, Kod for
		// products, and a document-number caption otherwise. NumberExpr supplies the expression.
		s.Append($"\t {ob.NumberExpr}\tas [{(ob.Table == "KntKarty" ? "Akronim" : ob.Table == "TwrKarty" ? "Kod" : "Numer dokumentu")}]\r\n");
		// Objects without a DateColumn (the customer and product entries in Objects) get neither
		// the converted date nor DataSort, and are ordered by NumberExpr instead.
		if (ob.DateColumn != null) s.Append($"\t,cast(dateadd(d, {ob.DateColumn}, '18001228') as date)\tas [Data wystawienia]\r\n");
		// The caption is Nazwa only for products. KntKarty also gets the Kontrahent caption.
		s.Append($"\t,{ob.NameColumn}\tas [{(ob.Table == "TwrKarty" ? "Nazwa" : "Kontrahent")}]\r\n");
		if (ob.DateColumn != null) s.Append($"\t,{ob.DateColumn}\tas DataSort\r\n");
		s.Append($"from cdn.{ob.Table} {ob.Alias}\r\n");
		// The three document tables read the customer code through alias k, which is why their
		// NameColumn in Objects is k.Knt_Akronim.
		if (ob.Table is "TraNag" or "ZamNag" or "MagNag") s.Append($"left join cdn.KntKarty k on k.Knt_GIDNumer = {ob.CustomerColumn}\r\n");
		// Filters returns either an empty string or a complete where clause that ends with CRLF.
		s.Append(Filters(o));
		s.Append(ob.DateColumn != null ? "order by " + ob.DateColumn + "\r\n" : "order by " + ob.NumberExpr + "\r\n");
		return s.ToString();
	}

	private static string Filters(SkeletonOptions o)
	{
		var ob = o.Object;
		// Conditions collect in f. The first becomes 'where' and the rest become '  and', so the
		// order in f is the output order.
		var f = new List<string>();
		var dates = o.Params.Where(p => p.Kind == ParKind.Date).Select(ParamName).ToList();

		// Para dat: Od/Do rozpoznawane po nazwie parametru, inaczej po kolejności.
		if (ob.DateColumn != null)
		{
			// From/To pairing: od is the first date name ending in Od, else the first date; doo is
			// the first ending in Do, else the second date. A single date named Data gives od =
			// Data and doo = null, so the '>=' branch is used.
			var od = dates.FirstOrDefault(d => d.EndsWith("Od", StringComparison.OrdinalIgnoreCase)) ?? dates.ElementAtOrDefault(0);
			var doo = dates.FirstOrDefault(d => d.EndsWith("Do", StringComparison.OrdinalIgnoreCase)) ?? dates.ElementAtOrDefault(1);
			// od equals doo when one name is picked for both ends, e.g. a lone date named DataDo,
			// which then also falls to '>='. Without a DateColumn, date parameters add no
			// condition at all.
			if (od != null && doo != null && od != doo) f.Add($"{ob.DateColumn} between @{od} and @{doo}");
			else if (od != null) f.Add(ob.DateColumn + " >= @" + od);
		}

		foreach (var p in o.Params)
		{
			var n = ParamName(p);
			switch (p.Kind)
			{
				case ParKind.Customer:
					// -1 disables the filter, matching the -1 'all' row in the lookup.
					if (ob.CustomerColumn != null) { f.Add($"(@{n} = -1 or {ob.CustomerColumn} = @{n})\t-- -1 = wszyscy"); continue; }
					break;
				case ParKind.CustomerGroup:
					// lista jest płaska (Knt_GrupaKnt to varchar) – potomkowie przez cdn.KntLinki (wszystkie grupy nadrzędne)
					if (ob.CustomerColumn != null) { f.Add($"(@{n} = -1 or exists (select 1 from cdn.KntLinki where KnL_GIDTyp = 32 and KnL_GIDNumer = {ob.CustomerColumn}\r\n\t\tand KnL_GrOTyp = -32 and KnL_GrONumer = @{n}))\t-- KntLinki: wszystkie grupy nadrzędne"); continue; }
					break;
				case ParKind.Warehouse:
					// Among the Objects entries, only the three document tables define
					// WarehouseColumn.
					if (ob.WarehouseColumn != null) { f.Add($"(@{n} = -1 or {ob.WarehouseColumn} = @{n})"); continue; }
					break;
				// ProductGroup filters only on TwrKarty. The subquery hard-codes alias n, which
				// matches the alias of every Objects entry.
				case ParKind.ProductGroup:
					// Twr_GrupaTw to varchar (jak Knt_GrupaKnt) – potomkowie przez TwrLinki
					if (ob.Table == "TwrKarty") { f.Add($"(@{n} = -1 or exists (select 1 from cdn.TwrLinki where TwL_GIDTyp = 16 and TwL_GIDNumer = n.Twr_GIDNumer\r\n\t\tand TwL_GrOTyp = -16 and TwL_GrONumer = @{n}))\t-- TwrLinki: wszystkie grupy nadrzędne"); continue; }
					break;
				case ParKind.Text:
					// Text filters by substring match on NameColumn. An empty value disables it,
					// which matches the '' test value.
					f.Add($"(@{n} = '' or {ob.NameColumn} like '%' + @{n} + '%')");
					continue;
				case ParKind.Date: continue;	// obsłużona wyżej przez parę Od/Do
			}
			// Number, Check, Options, and list kinds the object has no column for reach this
			// always-true placeholder. The where clause stays valid SQL and the remaining work
			// stays visible.
			f.Add($"1 = 1\t-- TODO: warunek dla @{n} ({KindLabel(p.Kind)})");
		}
		// Document-type conditions are inserted at the front after the loop, so they lead the
		// where clause. For TraNag the object's GidTyp is used, with its Comment as an inline SQL
		// comment.
		if (ob.Table == "TraNag") f.Insert(0, $"n.TrN_GIDTyp = {ob.GidTyp}\t-- {ob.Comment}");
		if (ob.Table == "ZamNag") f.Insert(0, "n.ZaN_ZamTyp = 1280\t-- ZS: 1280, ZZ: 1152 (ZaN_GIDTyp = 960 dla wszystkich)");
		// Each condition ends its own line, so an inline '--' comment never swallows the following
		// 'and'. For example, TraNag with DataOd, DataDo and a Customer gives the type test, then
		// '  and n.TrN_Data2 between @DataOd and @DataDo', then the customer test.
		return f.Count == 0 ? "" : "where " + f[0] + "\r\n" + string.Concat(f.Skip(1).Select(l => "  and " + l + "\r\n"));
	}

	// ===================== wydruk Crystal (zaznaczenie): sp_gc_cr_..._zaz =====================
	private static string Crystal(SkeletonOptions o)
	{
		// Builds a selection-driven print procedure. It loads the selected type and number pairs
		// into a table variable, joins them to the object's table, and sorts by name or by number.
		var name = ObjectName(o);
		var full = o.Schema + "." + name;
		var ob = o.Object;
		var s = new StringBuilder(Header(o, "StoredProcedure", o.Schema, name));
		// Parameter names and types are fixed, because the sample calls and the commented declare
		// below assume them.
		s.Append($"{CreateOrAlter(o)} procedure [{o.Schema}].[{name}] (@CDN_GUID varchar(500), @sort smallint)\r\nas\r\n");
		// Doubled braces are literal braces in this interpolated string, giving '{?CDN_GUID}' and
		// {?sort_} in the template call. The second call passes '1', 1 for a direct run.
		var call = $"\texec {full} '{{?CDN_GUID}}', {{?sort_}}\r\n\texec {full} '1', 1\r\n";
		s.Append(Comment(o, full, null, call, "<np. Lista – " + ob.Label + " – wydruk Crystal>"));
		s.Append("set nocount on\r\n\r\n--declare\r\n--\t @CDN_GUID varchar(500) = '1'\r\n--\t,@sort smallint = 1\r\n\r\n");
		// The template is concatenated before Replace runs, so the CRLF normalization also covers
		// the inserted object values. The fallback insert treats a numeric @CDN_GUID as one
		// GIDNumer with the object's GidTyp, so '1' selects record 1.
		s.Append((@"/* Zaznaczenia z ERP: cdn.RptZaznaczenia2 (wydruki) / cdn.WkrZaznaczenia2 (wykresy).
   Przy teście z SSMS @CDN_GUID bywa podany jako pojedynczy GIDNumer – obsłużone oba warianty. */
declare @zazn table (GIDTyp smallint, GIDNumer int)

insert @zazn (GIDTyp, GIDNumer)
select RpZ2_GIDTyp, RpZ2_GIDNumer
from cdn.RptZaznaczenia2
where RpZ2_GUID = @CDN_GUID

if not exists (select 1 from @zazn) and isnumeric(@CDN_GUID) = 1
	insert @zazn (GIDTyp, GIDNumer) values (" + ob.GidTyp + ", cast(@CDN_GUID as int))\t-- " + ob.Comment + @"

/* UWAGA: aliasy kolumn poniżej są kontraktem z plikiem .rpt – nie zmieniaj ich bez poprawienia wydruku. */
select
	 " + ob.NumberExpr + @"	as Numer
	," + ob.NameColumn + @"	as Nazwa
").Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
		// DataSort is written only for dated objects. Numer and Nazwa come from the template
		// above.
		if (ob.DateColumn != null) s.Append($"\t,{ob.DateColumn}\tas DataSort\r\n");
		s.Append($"from cdn.{ob.Table} {ob.Alias}\r\n");
		// Rows join on the key column, and for document tables also on the type column; e.g.
		// TraNag gives 'join @zazn z on z.GIDNumer = n.TrN_GIDNumer and z.GIDTyp = n.TrN_GIDTyp'.
		s.Append($"join @zazn z on z.GIDNumer = {ob.Alias}.{KeyColumn(ob)}" + (ob.Table is "TraNag" or "ZamNag" or "MagNag" ? $" and z.GIDTyp = {ob.Alias}.{Prefix(ob)}_GIDTyp" : "") + "\r\n");
		if (ob.Table is "TraNag" or "ZamNag" or "MagNag") s.Append($"left join cdn.KntKarty k on k.Knt_GIDNumer = {ob.CustomerColumn}\r\n");
		// With @sort = 2, rows order by name, then number. Any other value puts the constant ''
		// first, so only the number decides the order.
		s.Append("order by\r\n\t case when @sort = 2 then " + ob.NameColumn + " else '' end\r\n\t," + ob.NumberExpr + "\r\n");
		return s.ToString();
	}

	/// <summary>
	/// Column prefix for each table. Any table outside the five listed gets X, producing names such
	/// as X_GIDNumer.
	/// </summary>
	private static string Prefix(SkeletonObject ob) => ob.Table switch
	{
		"TraNag" => "TrN", "ZamNag" => "ZaN", "MagNag" => "MaN", "KntKarty" => "Knt", "TwrKarty" => "Twr", _ => "X"
	};

	/// <summary>Kolumna klucza GID: przedrostek tabeli + „_GIDNumer”.</summary>
	private static string KeyColumn(SkeletonObject ob) => Prefix(ob) + "_GIDNumer";

	// ===================== wykonywalne SQL z filtra: sp_gc_SW_ =====================
	private static string FilterSql(SkeletonOptions o)
	{
		// Builds a procedure that appends @filtrSQL after 'where' in dynamic SQL. It refuses an
		// empty filter, first reports how many rows the filter matches, then runs a placeholder
		// select of keys.
		var name = ObjectName(o);
		var full = o.Schema + "." + name;
		var ob = o.Object;
		// The table's column prefix is used both for the sample filter and for the key column
		// selected in the body.
		var pre = Prefix(ob);
		var s = new StringBuilder(Header(o, "StoredProcedure", o.Schema, name));
		s.Append($"{CreateOrAlter(o)} procedure [{o.Schema}].[{name}](@filtrSQL varchar(max))\r\nas\r\n");
		var call = "\texec " + full + "  { ''?@Hs200_Q|Filtrapp:\"@?'' }\r\n";
		s.Append(Comment(o, full, null, call, "<np. Otwarty dokument / Lista – " + ob.Label + ">"));
		// Sample filter for the commented declare. Document tables use type and number, e.g.
		// '(TrN_GIDTyp=2033 AND TrN_GIDNumer=1)', while the others use only '(Knt_GIDNumer=1)'.
		var example = ob.Table is "TraNag" or "ZamNag" or "MagNag" ? $"({pre}_GIDTyp={ob.GidTyp} AND {pre}_GIDNumer=1)" : "(" + pre + "_GIDNumer=1)";
		// Interpolated verbatim text: the {ob...} parts are filled in now, while @sql and
		// @filtrSQL stay as T-SQL. An empty or null filter raises severity 16 and returns before
		// any dynamic statement runs. The filter must be a complete boolean condition.
		s.Append($@"set nocount on

--declare @filtrSQL varchar(max) = '{example}'

if isnull(@filtrSQL, '') = ''
	begin
		raiserror('Brak filtra – procedura nie zostanie wykonana na całej tabeli.', 16, 1)
		return
	end

declare @sql varchar(max)

/* Najpierw zakres: czego dotknie operacja (przydatne przy testach i weryfikacji) */
set @sql = '
select count(*) as [Liczba rekordów]
from cdn.{ob.Table}
where ' + @filtrSQL

exec (@sql)

/* Właściwa operacja. Do @sql nie sklejaj niczego poza @filtrSQL i wartościami typowanymi w kodzie.
   Jeśli procedura ZMIENIA dane – opisz to w „Opis:” i przetestuj w transakcji z ROLLBACK. */
set @sql = '
select {pre}_GIDNumer
from cdn.{ob.Table}
where ' + @filtrSQL

exec (@sql)
".Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
		return s.ToString();
	}

	// ===================== funkcja skalarna: fs_gc_ =====================
	private static string ScalarFunction(SkeletonOptions o)
	{
		// Builds a function that returns the object's number expression as varchar(255) for the
		// matching row. When no row matches, @wynik remains null and is returned as null.
		var name = ObjectName(o);
		var full = o.Schema + "." + name;
		var ob = o.Object;
		var s = new StringBuilder(Header(o, "UserDefinedFunction", o.Schema, name));
		s.Append($"{CreateOrAlter(o)} function [{o.Schema}].[{name}] (@GIDTyp smallint, @GIDNumer int)\r\nreturns varchar(255)\r\nas\r\n");
		// The sample call passes the object's GidTyp with GIDNumer 1.
		s.Append(Comment(o, full, null, $"\tselect {full}({ob.GidTyp}, 1)\r\n", "<np. wydruk Crystal / kolumna na liście>"));
		// The type test is added only for document tables, so for customers and products @GIDTyp
		// is accepted but not compared.
		s.Append(($@"begin
	declare @wynik varchar(255)

	select @wynik = {ob.NumberExpr}
	from cdn.{ob.Table} {ob.Alias}
	where {ob.Alias}.{KeyColumn(ob)} = @GIDNumer" + (ob.Table is "TraNag" or "ZamNag" or "MagNag" ? $" and {ob.Alias}.{Prefix(ob)}_GIDTyp = @GIDTyp" : "") + @"

	return @wynik
end
").Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
		return s.ToString();
	}

	// ===================== funkcja tabelaryczna: ft_gc_ =====================
	private static string TableFunction(SkeletonOptions o)
	{
		var name = ObjectName(o);
		var full = o.Schema + "." + name;
		var ob = o.Object;
		var s = new StringBuilder(Header(o, "UserDefinedFunction", o.Schema, name));
		// The signature depends on whether the object has a date column. Dated objects take a
		// range of day counts; the others take a name filter.
		var dated = ob.DateColumn != null;
		s.Append($"{CreateOrAlter(o)} function [{o.Schema}].[{name}] ({(dated ? "@DataOd int, @DataDo int" : "@Filtr varchar(255)")})\r\nreturns table\r\nas\r\n");
		// The sample range covers the last 30 days as day counts from XlTypes.DateBase, from today
		// minus 30 through today. Undated objects get ''.
		var call = dated ? $"{ClarionToday(-30)}, {ClarionToday(0)}" : "''";
		// Rewrites the exact 'grant exec on <full>' text that Comment produces into 'grant
		// select', as a table function is queried rather than executed.
		s.Append(Comment(o, full, null, $"\tselect * from {full}({call})\r\n", "<np. wydruk / inna procedura>").Replace("grant exec on " + full, "grant select on " + full));
		// Inline table-valued form: a single return with a parenthesised select and no begin/end.
		s.Append("return\r\n(\r\n\tselect\r\n");
		s.Append($"\t\t {ob.Alias}.{KeyColumn(ob)}\r\n\t\t,{ob.NumberExpr}\tas Numer\r\n");
		if (dated) s.Append($"\t\t,cast(dateadd(d, {ob.DateColumn}, '18001228') as date)\tas Data\r\n");
		s.Append($"\tfrom cdn.{ob.Table} {ob.Alias}\r\n");
		// An empty @Filtr returns all rows, the same convention Filters uses for text.
		s.Append(dated
			? $"\twhere {ob.DateColumn} between @DataOd and @DataDo\r\n"
			: $"\twhere @Filtr = '' or {ob.NameColumn} like '%' + @Filtr + '%'\r\n");
		s.Append(")\r\n");
		return s.ToString();
	}

	/// <summary>
	/// Przedrostek kolumn tabeli XL: część nazwy kolumny klucza (<c>*_GIDNumer</c>) przed pierwszym podkreśleniem,
	/// a gdy klucza brak – pierwszej kolumny z podkreśleniem. Bez takiej kolumny zwraca null.
	/// </summary>
	public static string TablePrefix(string table, IEnumerable<string> columns)
	{
		// A null columns sequence gives null through the ?. operators, and the key column is
		// preferred over any other underscored column.
		var key = columns?.FirstOrDefault(c => c.EndsWith("_GIDNumer", StringComparison.OrdinalIgnoreCase))
			?? columns?.FirstOrDefault(c => c.Contains('_'));
		// Slices up to the first underscore: 'TrN_GIDNumer' gives 'TrN', and a fallback column
		// 'Twr_Kod' gives 'Twr'.
		return key == null ? null : key[..key.IndexOf('_')];
	}

	// ===================== wyzwalacz CDN.tr_... na tabeli XL =====================
	/// <summary>
	/// Szkielet wyzwalacza. Zasada nadrzędna: <b>zawsze zbiorowo</b> – wyzwalacz dostaje jedno zdarzenie na
	/// wiele wierszy, więc żadnej zmiennej skalarnej, żadnego <c>select @...</c>
	/// wewnątrz. I zawsze po pełnym kluczu: <c>GIDNumer</c> + <c>GIDTyp</c>.
	/// </summary>
	private static string Trigger(SkeletonOptions o)
	{
		// The trigger is always created in schema CDN, whatever o.Schema holds, and o.Object is
		// not read. Table and column prefix come from TriggerTable and TriggerPrefix.
		var name = ObjectName(o);
		var table = Text(o.TriggerTable, "TraNag");
		// A blank prefix falls back to the first three characters of the table, e.g. TraNag gives
		// Tra. A table shorter than three characters is used whole.
		var pre = Text(o.TriggerPrefix, table.Length >= 3 ? table[..3] : table);
		var events = new List<string>();
		if (o.OnInsert) events.Add("insert");
		if (o.OnUpdate) events.Add("update");
		if (o.OnDelete) events.Add("delete");
		// With no event selected the trigger still fires after insert, so the event list is never
		// empty.
		if (events.Count == 0) events.Add("insert");
		// Rows are read from deleted only for a delete-only trigger. Any combination that includes
		// insert or update reads inserted.
		var src = o.OnDelete && !o.OnInsert && !o.OnUpdate ? "deleted" : "inserted";

		var s = new StringBuilder(Header(o, "Trigger", "CDN", name));
		// Events are joined into one clause, e.g. 'after insert, update'.
		s.Append($"{CreateOrAlter(o)} trigger [CDN].[{name}] on [CDN].[{table}]\r\nafter {string.Join(", ", events)}\r\nas\r\n");
		s.Append("/*\r\nOpis:\r\n\tXL\r\n").Append(Indent(Text(o.Description, "<co robi wyzwalacz i kiedy>"))).Append("\r\n");
		s.Append("\tWłasny wyzwalacz w schemacie CDN (wyjątek od zasady „własne obiekty w schemacie klienta”) – na tabeli XL.\r\n");
		// The place defaults to a line naming the table and events, e.g. 'Każda zmiana w
		// CDN.TraNag (insert / update)'.
		s.Append("\r\nMiejsce uruchomienia:\r\n\t").Append(Text(o.Place, $"Każda zmiana w CDN.{table} ({string.Join(" / ", events)})")).Append("\r\n*/\r\n");
		// The generated trigger returns early when its source pseudo-table is empty, so a
		// statement that affects zero rows does nothing.
		s.Append((@"set nocount on

if not exists (select 1 from " + src + @") return
").Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
		s.Append(Environment.NewLine);
		// The column-change check is written, commented out, only when OnUpdate is set.
		if (o.OnUpdate) s.Append($"-- tylko gdy zmieniła się wybrana kolumna:\r\n-- if not update({pre}_<Kolumna>) return\r\n\r\n");
		// The example joins the source table on both GIDNumer and GIDTyp using the prefix; with
		// prefix trn it gives 'i.trn_GIDNumer = t.trn_GIDNumer'.
		s.Append((@"/* TODO: właściwa logika. Zawsze zbiorowo (wyzwalacz dostaje wiele wierszy naraz) i po pełnym kluczu GID, np.:

update t
	set t." + pre + @"_<Kolumna> = <wartość>
from cdn." + table + @" t
join " + src + @" i on i." + pre + "_GIDNumer = t." + pre + "_GIDNumer and i." + pre + @"_GIDTyp = t." + pre + @"_GIDTyp
where <warunek>
*/
").Replace("\n", "\r\n").Replace("\r\r\n", "\r\n"));
		return s.ToString();
	}

	// ===================== callback Hydry (plik .cs) =====================
	private static string Hydra(SkeletonOptions o)
	{
		// Used as both class and namespace name. Non-word characters are removed, and a name that
		// is empty or starts with a digit gets a Callback prefix; e.g. '1 Raport' becomes
		// 'Callback1Raport'.
		var name = Regex.Replace(Text(o.Name, "MojCallback"), @"[^\w]", "");
		if (name.Length == 0 || char.IsDigit(name[0])) name = "Callback" + name;
		// The procedure name becomes an enum member in the output, so it is reduced to word
		// characters.
		var proc = Regex.Replace(Text(o.HydraProcedure, "ListaDokumentow"), @"[^\w]", "");
		// Button, description and author are placed inside C# string literals, so double quotes
		// are escaped. The description is also flattened to one line because it appears in a ///
		// comment and in a literal.
		var button = Text(o.HydraButton, "Akcja").Replace("\"", "\\\"");
		var desc = Text(o.Description, "Opis, co robi dodatek").Replace("\"", "\\\"").Replace("\r", " ").Replace("\n", " ");
		var author = Text(o.Author, "GALTEVIK").Replace("\"", "\\\"");
		// Produces C# source rather than SQL. In this interpolated verbatim string, doubled braces
		// become single braces and doubled quotes become one quote mark.
		return $@"using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using Hydra;

[assembly: CallbackAssemblyDescription(
    ""{name}"",                 // nazwa
    ""{desc}"",                // opis
    ""{author}"",              // autor
    ""1.0"",                     // wersja dodatku
    ""2025.0"",                  // wersja ERP XL, dla której powstał
    ""{DateTime.Today:dd-MM-yyyy}"")]

namespace {name}
{{
    /// <summary>
    /// {desc}
    /// Okno: Procedures.{proc} (nazwa z enum Hydra.Procedures – sprawdź w dokumentacji Hydry).
    /// </summary>
    [SubscribeProcedure(Procedures.{proc}, ""{name}"")]
    public class {name} : Callback
    {{
        private ClaWindow parent, button;

        public override void Init()
        {{
            // AddSubscription(przed zdarzeniem?, id kontrolki, zdarzenie, obsługa)
            AddSubscription(false, 0, Events.OpenWindow, new TakeEventDelegate(OnOpenWindow));
            AddSubscription(false, 0, Events.ResizeWindow, new TakeEventDelegate(OnResize));
        }}

        public override void Cleanup() {{ }}

        private bool OnOpenWindow(Procedures procId, int controlId, Events ev)
        {{
            parent = GetWindow();
            button = parent.AllChildren.Add(ControlTypes.button);
            button.Visible = true;
            button.TextRaw = ""{button}"";
            button.Bounds = new Rectangle(10, 200, 60, 15);
            AddSubscription(false, button.Id, Events.Accepted, new TakeEventDelegate(OnClick));
            return true;   // true – ERP kontynuuje obsługę zdarzenia
        }}

        private bool OnResize(Procedures procId, int controlId, Events ev)
        {{
            // XL odbudowuje okno – przelicz położenie przycisku względem rozmiaru okna
            return true;
        }}

        private bool OnClick(Procedures procId, int controlId, Events ev)
        {{
            try
            {{
                // Zapytanie po połączeniu ERP – zawsze z parametrami (SqlParameter), nie sklejanie tekstu.
                using (var cmd = new SqlCommand(""select count(*) from cdn.KntKarty where Knt_GIDNumer = @numer""))
                {{
                    cmd.Connection = Runtime.ActiveRuntime.Repository.Connection;
                    cmd.Parameters.AddWithValue(""@numer"", 1);
                    var wynik = cmd.ExecuteScalar();
                    Pokaz(""Wynik: "" + wynik);
                }}
            }}
            catch (Exception ex)
            {{
                Pokaz(""Błąd: "" + ex.Message);
            }}
            return true;
        }}

        /// <summary>Okno komunikatu – zawsze z UnlockThread / LockThread, inaczej ERP potrafi się zawiesić.</summary>
        private static void Pokaz(string tekst)
        {{
            Runtime.WindowController.UnlockThread();
            MessageBox.Show(tekst, ""{name}"");
            Runtime.WindowController.LockThread();
        }}
    }}
}}
";
	}

	/// <summary>Dostępne źródła danych szkieletów.</summary>
	public static readonly SkeletonObject[] Objects =
	[
		new SkeletonObject("Dokumenty handlowe (TraNag)", "TraNag", "n", 2033,
			"CDN.NumerDokumentu(n.TrN_GIDTyp, n.TrN_SpiTyp, n.TrN_TrNTyp, n.TrN_TrNNumer, n.TrN_TrNRok, n.TrN_TrNSeria, n.TrN_TrNMiesiac)",
			"n.TrN_Data2", "n.TrN_KntNumer", "n.TrN_MagZNumer", "k.Knt_Akronim", "2033 = FS (TrN_GIDTyp)"),
		new SkeletonObject("Zamówienia i oferty (ZamNag)", "ZamNag", "n", 960,
			"CDN.NumerDokumentu(CDN.DokMapTypDokumentu(n.ZaN_GIDTyp, n.ZaN_ZamTyp, n.ZaN_Rodzaj), 0, 0, n.ZaN_ZamNumer, n.ZaN_ZamRok, n.ZaN_ZamSeria, n.ZaN_ZamMiesiac)",
			"n.ZaN_DataWystawienia", "n.ZaN_KntNumer", "n.ZaN_MagNumer", "k.Knt_Akronim", "960 = ZamNag (wszystkie zamówienia i oferty; rodzaj w ZaN_ZamTyp)"),
		new SkeletonObject("Dokumenty magazynowe (MagNag)", "MagNag", "n", 1605,
			"CDN.NazwaObiektu(n.MaN_GIDTyp, n.MaN_GIDNumer, 0, 2)",
			"n.MaN_Data3", "n.MaN_KntNumer", "n.MaN_MagDNumer", "k.Knt_Akronim", "MaN_GIDTyp – typ dokumentu magazynowego"),
		new SkeletonObject("Kontrahenci (KntKarty)", "KntKarty", "n", 32,
			"n.Knt_Akronim", null, "n.Knt_GIDNumer", null, "n.Knt_Nazwa1", "32 = karta kontrahenta"),
		new SkeletonObject("Towary (TwrKarty)", "TwrKarty", "n", 16,
			"n.Twr_Kod", null, null, null, "n.Twr_Nazwa", "16 = karta towaru")
	];
}
