/*
 * Classifies ERP column names and their optional descriptions into date kinds, and turns the
 * stored Clarion-style numbers into DateTime values. It also holds a fixed table of GID document
 * types. That table is used to build a lookup SELECT for a (type, number) pair and to find the
 * matching Typ/Numer column pair among a table's columns. All state is read-only static data built
 * when the type is first used, so calls can be made in any order. GetDateKind only looks at its
 * strings, and ToDateTime only at the kind and value it is given.
 */
namespace SqlManager;

using System.Text.RegularExpressions;

/// <summary>
/// Rozpoznanie semantyki liczb „widzianych" w danych systemu ERP:
/// kolumny dat w formacie Clarion (liczba dni od 1800-12-28 lub
/// sekund od 1990-01-01) oraz tabela typów dokumentów GID
/// (GIDTyp → nazwa, tabela i kolumna klucza). Czysta logika, bez I/O.
/// </summary>
public static class XlTypes
{
    /// <summary>Baza Clarion dla pól DATA.</summary>
    public static readonly DateTime DateBase = new(1800, 12, 28);
    /// <summary>Baza dla pól ZNACZNIKCZASU.</summary>
    public static readonly DateTime TimestampBase = new(1990, 1, 1);

    // Wartości poniżej tej granicy traktowane są jako liczba dni, wyższe jako liczba sekund.
    private const long DaysVsSecondsLimit = 1_000_000;
    // Maksymalny zegar Clarion: 24h w setnych sekundy = 8 640 000 (+1).
    private const long ClockMax = 8_640_001;

    // Nazwy kolumn nigdy będące datą, mimo pozornego dopasowania wzorca.
    private static readonly Regex ExcludedSuffix = new(
        @"(Typ|Numer|Firma|Lp|Id|ID|Jedn|JM|Jm|Atr|Sek|Dni|Rok|Miesiac|Dzien|Kolor|Flaga|Flagi|Status|Stan|Licznik|Ilosc|Liczba|Charset)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches anywhere in the field name, unlike ExcludedSuffix, which only matches at the end.
    /// Typ counts here only when a capital letter follows it, so TypDokumentu is excluded here,
    /// while a trailing Typ is left to ExcludedSuffix.
    /// </summary>
    private static readonly Regex ExcludedContains = new(
        @"Ilosc|Liczba|Typ(?=[A-Z])|Jedn|TerminPl|TerminMaks$|MaxTermin",
        RegexOptions.Compiled | RegexOptions.CultureInvariant); // np. ZaN_TerminPlatnosci, MaxTermin* terminy slownikowe
    /// <summary>
    /// TS counts only at the start of the name or after a lowercase letter or digit, and only when
    /// an uppercase letter or the end follows it. So ModTS and TSData match. All the Czas
    /// alternatives must cover the whole name, so CzasModyfikacjiX does not match.
    /// </summary>
    private static readonly Regex TimestampName = new(
        // "TS" tylko jako rozdzielony czlon PascalCase, nie w srodku wyrazu ("TStart").
        @"(?:^|(?<=[a-z0-9]))TS(?=[A-Z]|$)|T[Ss]tamp|TimeStamp|Timestamp|^LastMod[A-Z]?$|^LastSync|OstatniaModyfikacja|^Czas(Modyfikacji[CS]?|Mod|Wprowadzenia|Utworzenia|Dodania|Zapisu|Zmian|ZmianDB|Zmiany|Archiwizacji|Otwarcia|Zamkniecia|Zalozenia|Przypisania|Oddania|Wyslania|Usuniecia|Odczytu|Podniesienia|Wystawiania)$|Data[iI]?Czas",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-name match only, so it accepts only these exact clock-column names and nothing that
    /// merely contains Godzina.
    /// </summary>
    private static readonly Regex TimeName = new(
        @"^(Godzina(Wystawienia|Potwierdzenia|Rozpoczecia|Od|Do)|UpustGodz(Od|Do))$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Data or Termin must be followed by an uppercase letter, a digit or the end of the name, so
    /// DataWystawienia and Termin match but Datalog does not. A lowercase data is accepted only at
    /// the very start of the name.
    /// </summary>
    private static readonly Regex DateName = new(
        @"(Data|Termin)(?=[A-Z0-9]|$)|^data|Okres(Upr)?(Od|Do)$|^(AktywnyOd|AktywnyDo|ZamknietyDo|WaznyDo|RentaOd|RentaDo|EmeryturaOd|PrzypiszPo|PrzypiszPrzed|DDataRej|DDataRozp)$|WaznyDo$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // Opisy typu „ilość dni", „w dniach", „identyfikator" to nie data.
    private static readonly Regex DescNotDate = new(
        @"(ilo[sś][cć]|liczba)\s+(dni|minut|godzin)|\bw\s+dniach\b|^\s*identyfikator",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Checked only after the Time and Timestamp name patterns have failed, so a description about
    /// seconds never overrides a name that already looks like a time or timestamp.
    /// </summary>
    private static readonly Regex DescSeconds = new(
        @"(ilo[sś][cć]|liczba)\s+sekund|\bw\s+sekundach\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Case-insensitive, so Clarion, CLARION and a description mentioning "od 28" all mark the
    /// column as a stored date.
    /// </summary>
    private static readonly Regex DescClarionDate = new(
        @"clarion|od\s+28",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// The inline (?-i:…) switches off IgnoreCase for that alternative only, so "ts" in lowercase
    /// prose does not count while a standalone TS does.
    /// </summary>
    private static readonly Regex DescTimestamp = new(
        // Samodzielne „TS" rozpoznawane tylko wielkimi literami.
        @"time\s?stamp|(?-i:\bTS\b)|data\s+i\s+(czas|godzin)|data\s*/\s*godzin|data\s+czas|co\s+do\s+sekundy|sekund\s+od|z\s+godzinami|format(cie)?\s+TS\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored at the start of the description: "Data wystawienia" matches, while "Pierwsza data"
    /// does not.
    /// </summary>
    private static readonly Regex DescDate = new(
        @"^\s*(data|termin)\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Rozstrzyga, czy kolumna jest datą, po nazwie (wzorzec nazwy działa
    /// niezależnie od typu SQL i wartości NULL) lub po opisie pola.
    /// </summary>
    public static XlDateKind GetDateKind(string columnName, string? docDescription = null)
    {
        // Null, empty or whitespace-only names return None before any pattern runs.
        if (string.IsNullOrWhiteSpace(columnName)) return XlDateKind.None;
        // Whitespace is trimmed before the brackets, so " [Knt_DataUtw] " becomes Knt_DataUtw.
        var name = columnName.Trim().Trim('[', ']');
        // Przedrostek tabeli (Knt_ / Twr_ / Kst_) nie jest częścią nazwy pola.
        var pf = name.IndexOf('_');
        // Only the part before the first underscore is removed, and only when something follows
        // it. Knt_DataUtw becomes DataUtw, A_B_Data becomes B_Data, and Knt_ stays as it is.
        if (pf >= 0 && pf < name.Length - 1) name = name[(pf + 1)..];

        // The name exclusions run before the description is read, so even a description that
        // declares a timestamp cannot turn a name such as DataTyp into a date.
        if (ExcludedSuffix.IsMatch(name) || ExcludedContains.IsMatch(name))
            return XlDateKind.None;

        // A null description is treated like an empty one, and an empty description disables every
        // description-based rule below.
        var desc = docDescription ?? "";
        var hasDesc = desc.Length > 0;
        // opisy znacznika czasu oraz "Clarion" / "od 28/12/1800" wskazują na datę
        var timestampDesc = hasDesc && DescTimestamp.IsMatch(desc);
        // The timestampDesc and clarionDesc flags are computed up front because they suspend both
        // negative description rules and decide Date versus Timestamp further down.
        var clarionDesc = hasDesc && DescClarionDate.IsMatch(desc);
        // Wolna treść opisu ("ilość dni", „Identyfikator …") wyklucza datę,
        // chyba że opis wprost deklaruje datę lub znacznik czasu.
        if (hasDesc && !timestampDesc && !clarionDesc && DescNotDate.IsMatch(desc))
            return XlDateKind.None;
        // The order matters. Time names are tested before timestamp names, and both are tested
        // before the seconds exclusion. A column named CzasModyfikacji with a description about
        // "liczba sekund" therefore still returns Timestamp.
        if (TimeName.IsMatch(name))
            return XlDateKind.Time;
        if (TimestampName.IsMatch(name))
            return XlDateKind.Timestamp;
        // This runs after the timestamp-name test, so it only blocks columns that would otherwise
        // be dated by a Data/Termin name or by the description alone.
        if (hasDesc && !timestampDesc && !clarionDesc && DescSeconds.IsMatch(desc))
            return XlDateKind.None;

        // A Data/Termin name is upgraded to Timestamp when its description reads as a date with
        // time, for example "data i godzina".
        if (DateName.IsMatch(name))
            return timestampDesc ? XlDateKind.Timestamp : XlDateKind.Date; // pole „Data"/„termin" z opisem znacznika czasu
        // Here the name matched none of the patterns, yet the description alone names a timestamp,
        // and that is enough.
        if (timestampDesc)
            return XlDateKind.Timestamp;
        // A description starting with data/termin counts only if it is not then followed by a
        // quantity. "Data wystawienia" gives Date, while "Termin liczba tygodni" and "Termin od
        // ilości zamówień" give None.
        if (hasDesc && DescDate.IsMatch(desc) && !Regex.IsMatch(desc, @"^\s*(data|termin)\w*\s+(od\s+)?(ilo|liczb)", RegexOptions.IgnoreCase))
            return XlDateKind.Date;
        return XlDateKind.None;
    }

    /// <summary>Przelicza wartość kolumny daty na DateTime wg bazy Clarion.</summary>
    public static DateTime? ToDateTime(XlDateKind kind, long value)
    {
        // Zero and negative values never map to a date, whatever the kind.
        if (kind == XlDateKind.None || value <= 0) return null;
        if (value == 999_999 || value == 2_147_483_647) return null; // NULL-placeholdery
        // AddDays and AddSeconds throw ArgumentOutOfRangeException when the result would fall
        // outside DateTime's range, and the catch below turns that into null.
        try
        {
            switch (kind)
            {
                case XlDateKind.Date:
                // Date and Timestamp share one branch, and each value picks days or seconds on its
                // own. In the same column, 80000 is read as days and 900000000 as seconds.
                case XlDateKind.Timestamp:
                    // Mała wartość = liczba dni (kolumna Date, albo dzienny okres/skan TS);
                    // duża = liczba sekund. Rozstrzyganie na poziomie kolumny mieszałoby wiersze.
                    if (value < DaysVsSecondsLimit)
                    {
                        // The day count is added to 1800-12-28, so 36163 gives 1900-01-01. That is
                        // the smallest day value that passes the year check below.
                        var byDays = DateBase.AddDays(value);
                        // Day values below 36163 land before 1900 and return null rather than an
                        // implausible early date.
                        return byDays.Year >= 1900 ? byDays : null;
                    }
                    // Seconds values above int.MaxValue are rejected. int.MaxValue itself was
                    // already turned into null as a placeholder.
                    if (value > int.MaxValue) return null;
                    // 1000000 seconds from 1990-01-01 gives 1990-01-12 13:46:40. This is the
                    // earliest result the seconds path can produce, because smaller values take
                    // the day path.
                    return TimestampBase.AddSeconds(value);
                case XlDateKind.Time:
                    if (value > ClockMax) return null;
                    // Clarion clock values are hundredths of a second plus one. So 1 gives
                    // 00:00:00, 360001 gives 01:00:00 on DateTime.MinValue's date, and ClockMax
                    // gives midnight of the following day.
                    return DateTime.MinValue.AddMilliseconds((value - 1) * 10.0);
                // Any kind other than Date, Timestamp or Time yields null.
                default:
                    return null;
            }
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Tabela definicji typu (GIDTyp): kod + nazwa + tabela i kolumna
    /// klucza (+ opcjonalnie kolumna typu, np. KnA_GIDTyp przy adresach).
    /// </summary>
    public sealed record GidInfo(int Typ, string Code, string Name, string Table, string KeyColumn, string? TypColumn);

    /// <summary>
    /// Built once when the static fields are initialized. Lookups afterwards only read it.
    /// </summary>
    private static readonly Dictionary<int, GidInfo> Gids = BuildGids();

    /// <summary>Wszystkie zdefiniowane typy dokumentów GID.</summary>
    public static IReadOnlyCollection<GidInfo> AllGids => Gids.Values;

    /// <summary>Definicja typu dokumentu GID albo null (nieznany typ).</summary>
    public static GidInfo? GetGid(int gidTyp) => Gids.GetValueOrDefault(gidTyp);

    /// <summary>
    /// Every entry is written by indexer, so a later entry with the same type number replaces an
    /// earlier one. Codes are not keys and may repeat: PK is both 4288 and 2080, and ZW is both
    /// 9473 and 2288.
    /// </summary>
    private static Dictionary<int, GidInfo> BuildGids()
    {
        var d = new Dictionary<int, GidInfo>();
        // Ei registers a single type with no type column, so NavigateSql filters that table only
        // by the key column.
        void Ei(int typ, string code, string name, string table, string key) => d[typ] = new GidInfo(typ, code, name, table, key, null);
        // Ej registers a group of types that share one table, key column and optional type column.
        // Each tuple supplies only the number, the code and the name.
        void Ej(string table, string key, string? typCol, params (int Typ, string Code, string Name)[] items)
        { foreach (var (typ, code, name) in items) d[typ] = new GidInfo(typ, code, name, table, key, typCol); }

        // Dokumenty handlowe (TraNag)
        Ej("TraNag", "TrN_GIDNumer", "TrN_GIDTyp",
            (1521, "FZ", "Faktura zakupu"),
            (1529, "FZK", "Korekta faktury zakupu"),
            (1520, "FRR", "Faktura VAT RR"),
            (1528, "FRK", "Korekta faktury VAT RR"),
            (1489, "PZ", "Przyjęcie zewnętrzne"),
            (1497, "PZK", "Korekta przyjęcia zewnętrznego"),
            (1490, "PZI", "Przyjęcie zewnętrzne importowe"),
            (1498, "PKI", "Korekta przyjęcia importowego"),
            (1232, "KDZ", "Koszt dodatkowy zakupu"),
            (1312, "FZL", "Faktura zakupu zaliczkowa"),
            (1320, "KZL", "Korekta faktury zakupu zaliczkowej"),
            (2033, "FS", "Faktura sprzedaży"),
            (2041, "FSK", "Korekta faktury sprzedaży"),
            (2036, "FW", "Dokument wewnętrzny"),
            (2044, "FWK", "Korekta dokumentu wewnętrznego"),
            (2001, "WZ", "Wydanie zewnętrzne"),
            (2009, "WZK", "Korekta wydania zewnętrznego"),
            (2034, "PA", "Paragon"),
            (2042, "PAK", "Korekta paragonu"),
            (2035, "RA", "Faktura do paragonu"),
            (2043, "RAK", "Korekta faktury do paragonu"),
            (1968, "TF", "Tax Free"),
            (2039, "RS", "Raport sprzedaży"),
            (2047, "RSK", "Korekta raportu sprzedaży"),
            (2003, "KK", "Korekta kosztu"),
            (2004, "DP", "Deprecjacja"),
            (2000, "WKA", "Wydanie towarów kaucjonowanych"),
            (2008, "WKK", "Korekta wydania towarów kaucjonowanych"),
            (2002, "PKA", "Przyjęcie towarów kaucjonowanych"),
            (2010, "PKK", "Korekta przyjęcia towarów kaucjonowanych"),
            (2037, "FSE", "Faktura eksportowa"),
            (2045, "FKE", "Korekta faktury eksportowej"),
            (2005, "WZE", "Wydanie zewnętrzne eksportowe"),
            (2013, "WKE", "Korekta wydania eksportowego"),
            (1824, "FSL", "Faktura sprzedaży zaliczkowa"),
            (1832, "KSL", "Korekta faktury sprzedaży zaliczkowej"),
            (1828, "FEL", "Faktura eksportowa zaliczkowa"),
            (1836, "KEL", "Korekta faktury eksportowej zaliczkowej"),
            (1616, "RW", "Rozchód wewnętrzny"),
            (1624, "RWK", "Korekta rozchodu wewnętrznego"),
            (1617, "PW", "Przychód wewnętrzny"),
            (1625, "PWK", "Korekta przychodu wewnętrznego"),
            (1600, "MM", "Przesunięcie międzymagazynowe"),
            (1603, "MMW", "Przesunięcie międzymagazynowe wydanie"),
            (1604, "MMP", "Przesunięcie międzymagazynowe przyjęcie"));

        // Dokumenty magazynowe (MagNag)
        Ej("MagNag", "MaN_GIDNumer", "MaN_GIDTyp",
            (1601, "WM", "Wydanie magazynowe"),
            (1089, "PM", "Przyjęcie magazynowe"),
            (1602, "MP", "Przesunięcie wewnątrzmagazynowe"),
            (1605, "ZWM", "Zlecenie wydania z magazynu"),
            (1093, "AWD", "Awizo dostawy"));

        // Sady celne (SadNag)
        Ej("SadNag", "SaN_GIDNumer", "SaN_GIDTyp",
            (3376, "SAD", "SAD"),
            (3377, "SSC", "SAD składu celnego"),
            (3378, "FWZ", "Dokument wewnętrzny (FWZ)"),
            (3386, "FKZ", "Korekta dokumentu wewnętrznego (FKZ)"),
            (3379, "FWS", "Dokument wewnętrzny (FWS)"),
            (3387, "FKS", "Korekta dokumentu wewnętrznego (FKS)"));

        // Import (ImpNag)
        Ej("ImpNag", "ImN_GIDNumer", "ImN_GIDTyp",
            (3344, "FAI", "Faktura importowa"),
            (3352, "FKI", "Korekta faktury importowej"));

        // Zamowienia / oferty (ZamNag)
        Ei(960, "ZAM", "Zamówienie / oferta / zapytanie", "ZamNag", "ZaN_GIDNumer");
        // The ZamNag entries are registered with Ei and carry no type column. Their navigation
        // query therefore differs only in the number and does not filter on the document type.
        Ei(8832, "OZ", "Oferta na zakup", "ZamNag", "ZaN_GIDNumer");
        Ei(8960, "OS", "Oferta sprzedaży", "ZamNag", "ZaN_GIDNumer");
        Ei(9344, "ZZ", "Zamówienie zakupu", "ZamNag", "ZaN_GIDNumer");
        Ei(9472, "ZS", "Zamówienie sprzedaży", "ZamNag", "ZaN_GIDNumer");
        Ei(9473, "ZW", "Zamówienie wewnętrzne", "ZamNag", "ZaN_GIDNumer");
        Ei(10880, "ZOZ", "Zapytanie ofertowe na zakup", "ZamNag", "ZaN_GIDNumer");
        Ei(11008, "ZOS", "Zapytanie ofertowe na sprzedaż", "ZamNag", "ZaN_GIDNumer");
        Ei(11392, "PZZ", "Potwierdzenie zamówienia zakupu", "ZamNag", "ZaN_GIDNumer");
        Ei(11520, "PZS", "Potwierdzenie zamówienia sprzedaży", "ZamNag", "ZaN_GIDNumer");
        Ei(11521, "PZW", "Potwierdzenie zamówienia wewnętrznego", "ZamNag", "ZaN_GIDNumer");

        // Kartoteki i słowniki
        Ei(16, "Twr", "Towar", "TwrKarty", "Twr_GIDNumer");
        Ei(-16, "GrT", "Grupa towarów", "TwrGrupy", "TwG_GIDNumer");
        // Ei cannot set a type column, so the record is replaced with a copy that adds TwG_GIDTyp.
        // NavigateSql then filters groups by both type and number.
        d[-16] = d[-16] with { TypColumn = "TwG_GIDTyp" };
        Ei(32, "Knt", "Kontrahent", "KntKarty", "Knt_GIDNumer");
        Ei(-32, "GrK", "Grupa kontrahentów", "KntGrupy", "KnG_GIDNumer");
        // The same copy-with step adds KnG_GIDTyp for the contractor-group entry.
        d[-32] = d[-32] with { TypColumn = "KnG_GIDTyp" };
        // Both address types live in KntAdresy and are told apart by KnA_GIDTyp in the generated
        // WHERE clause.
        Ej("KntAdresy", "KnA_GIDNumer", "KnA_GIDTyp",
            (864, "Adr", "Adres kontrahenta (podstawowy)"),
            (896, "AdrAl", "Adres kontrahenta (inny)"));
        Ei(48, "Bnk", "Bank", "Banki", "Bnk_GIDNumer");
        Ei(112, "Rec", "Receptura", "RecNag", "ReN_GIDNumer");
        Ei(128, "Ope", "Operator", "OpeKarty", "Ope_GIDNumer");
        Ei(160, "Dst", "Dostawa", "Dostawy", "Dst_GIDNumer");
        Ei(208, "Mag", "Magazyn", "Magazyny", "Mag_GIDNumer");
        Ei(368, "SRT", "Karta środka trwałego", "SrtKarty", "Srt_GIDNumer");
        Ei(944, "Prc", "Pracownik", "PrcKarty", "Prc_GIDNumer");
        Ei(948, "Rej", "Rejon", "Rejony", "REJ_Id");
        Ei(1648, "RkB", "Rachunek bankowy", "RachunkiBankowe", "RkB_Id");
        Ei(4272, "Struk", "Element struktury firmy", "FrmStruktura", "FRS_Id");
        Ei(4320, "DokDe", "Definicja dokumentu", "DokDefinicje", "Dok_Id");
        Ei(5104, "PRM", "Promocja", "PrmKarty", "PRM_Id");
        Ei(5113, "RTK", "Rabat retrospektywny", "RetroKarty", "RtK_Id");
        Ei(7685, "WYM", "Wymiar analityczny", "Wymiary", "WMR_ID");
        Ei(8225, "SLW", "Słownik", "Slowniki", "SLW_ID");
        Ei(14400, "DAB", "Załącznik", "DaneBinarne", "DAB_ID");
        Ei(337, "WYS", "Wysyłka", "Wysylki", "WYS_GIDNumer");
        Ei(339, "Knw", "Konwersacja / sprawa", "SrsNag", "SsN_GIDNumer");
        Ei(340, "PC", "Paczka", "WysPaczki", "WyP_IdPaczki");
        Ei(342, "SaM", "Samochód", "Samochody", "SaM_Id");
        Ei(343, "TsA", "Trasa", "TrasyNag", "TsN_Id");

        // CRM / sekretariat
        Ej("CRMKampNag", "CKN_GIDNumer", "CKN_GIDTyp",
            (4176, "KM", "Kampania marketingowa"),
            (4177, "WK", "Wzorzec kampanii CRM"));
        Ei(4178, "CDZ", "Wzorzec zadania CRM", "CRMDefZadania", "CDZ_Id");
        Ei(4179, "CED", "Wzorzec etapu CRM", "CRMEtapyDef", "CED_Id");
        Ei(4180, "WH", "Wizyta handlowa", "CRMWizytyNag", "CWN_ID");
        Ei(4181, "CWW", "Wzorzec wizyty handlowej", "CRMWzorceWizyt", "CWW_ID");
        Ei(12289, "WFP", "Proces (workflow)", "WF_Procesy", "WFP_ID");
        Ei(12305, "ZAD", "Zadanie terminarza", "Zadania", "Zad_Id");
        // Ej with a null type column: RLS and RLZ share ReklNag, and their navigation query
        // filters only on RLN_Id.
        Ej("ReklNag", "RLN_Id", null, (3584, "RLS", "Reklamacja sprzedaży"), (3585, "RLZ", "Reklamacja zakupu"));
        Ei(3586, "RLE", "Element reklamacji", "ReklElem", "RLE_Id");
        // The three secretariat types share SekDokumenty without a type filter, the same way as
        // the complaint group above.
        Ej("SekDokumenty", "SDD_Id", null,
            (14451, "DWD", "Dokument wychodzący"),
            (14452, "DWW", "Dokument wewnętrzny (sekretariat)"),
            (14453, "DPD", "Dokument przychodzący"));

        // Ksiegowosc, deklaracje, kadry
        Ei(432, "DT", "Dekret księgowy (dziennik)", "Dziennik", "DZK_GIDNumer");
        Ei(433, "ROZ", "Rozrachunek", "Rozrachunki", "ROZ_GIDNumer");
        Ei(434, "KMP", "Kompensata", "KompNag", "KMN_ID");
        Ei(435, "RK", "Różnica kursowa", "RozniceKursowe", "RKN_ID");
        Ei(448, "KONTO", "Konto księgowe", "Konta", "KKS_GIDNumer");
        Ei(752, "REJ", "Rejestr kasowy/bankowy", "Rejestry", "KAR_GIDNumer");
        Ei(768, "OPK", "Operacja kasowa", "Operacje", "KAO_GIDNumer");
        Ei(784, "KB", "Zapis kasowy/bankowy", "Zapisy", "KAZ_GIDNumer");
        Ei(800, "RAP", "Raport kasowy/bankowy", "Raporty", "KRP_GIDNumer");
        Ei(880, "PAP", "Paczka przelewów", "PrzelewyNag", "PPN_ID");
        Ei(2752, "KOK", "Księgowanie okresowe", "KsoNag", "KSN_GIDNumer");
        Ei(2784, "ZKS", "Zestawienie księgowe", "ZestKSNag", "ZKN_GIDNumer");
        Ej("UpoNag", "UPN_GIDNumer", "UPN_GIDTyp", (2832, "NO", "Nota odsetkowa"), (2833, "UP", "Upomnienie"));
        Ej("MemNag", "MEN_GIDNumer", "MEN_GIDTyp", (4144, "NM", "Nota memoriałowa"), (4145, "UNM", "Uproszczona nota memoriałowa"), (4146, "UNK", "Korekta uproszczonej noty memoriałowej"));
        // PK here is a different type from the fixed-asset PK (2080). Only the numeric key
        // separates them in lookups.
        Ei(4288, "PK", "Przeszacowanie", "PrzeszacNag", "PSN_GIDNumer");
        Ei(4608, "KBN", "Kompensata braków i nadwyżek", "KBNNag", "KBNN_Id");
        Ej("BilansOtwarciaNag", "BON_GIDNumer", "BON_GIDTyp",
            (7680, "BO", "Bilans otwarcia"), (7681, "BOK", "Korekta bilansu otwarcia"),
            (7682, "BOA", "Automatyczny bilans otwarcia"), (7683, "BOAK", "Automatyczna korekta bilansu otwarcia"));
        Ej("Preliminarz", "PRL_GIDNumer", "PRL_GIDTyp", (7684, "PRP", "Preliminarz płatności"), (7690, "PRW", "Preliminarz wpływów i wydatków"));
        Ej("ProlongNag", "PRLN_ID", null, (7942, "PRG", "Prolongata"), (7943, "PRK", "Korekta prolongaty"));
        // The declaration types all resolve to PodNag, and the generated query adds PON_GIDTyp so
        // each number is looked up under its own type.
        Ej("PodNag", "PON_GIDNumer", "PON_GIDTyp",
            (2768, "VAT7", "Deklaracja VAT-7"), (7696, "VAT7K", "Deklaracja VAT-7K"), (7712, "VAT7D", "Deklaracja VAT-7D"),
            (7686, "VATUE", "Deklaracja VAT-UE"), (7687, "VATUEA", "Deklaracja VAT-UE/A"), (7688, "VATUEB", "Deklaracja VAT-UE/B"),
            (7689, "VATUEK", "Deklaracja VAT-UEK"), (7692, "VATUEM", "Deklaracja VAT-UE miesięczna"), (7693, "VATUEKM", "Deklaracja VAT-UEK miesięczna"),
            (7691, "DKL", "Deklaracja"), (6272, "PIT", "Deklaracja PIT"), (6400, "DRA", "Deklaracja DRA"), (6401, "ZUS", "Deklaracja ZUS"), (6402, "PPK", "Deklaracja PPK"));
        Ej("SrtHistNag", "SHN_GIDNumer", "SHN_GIDTyp",
            (2048, "OT", "Dokument OT"), (2176, "OTK", "Dokument OTK"), (2064, "AM", "Dokument AM"), (2192, "AMK", "Dokument AMK"), (6208, "AMP", "Dokument AMP"),
            (2080, "PK", "Dokument PK (środki trwałe)"), (2096, "LT", "Dokument LT"), (2224, "LTK", "Dokument LTK"),
            (2112, "WN", "Dokument WN"), (2128, "RN", "Dokument RN"), (2144, "ZO", "Dokument ZO"), (2160, "ZM", "Dokument ZM"),
            (2288, "ZW", "Dokument ZW"), (2304, "AK", "Dokument AK"), (2432, "MW", "Dokument MW"), (2496, "MWK", "Dokument MWK"),
            (2532, "RT", "Dokument RT"), (2536, "NT", "Dokument NT"), (2548, "ZMT", "Dokument ZMT"), (2552, "ZKZ", "Dokument ZKZ"), (2556, "ZSA", "Dokument ZSA"));
        Ej("PIKNag", "PIN_GIDNumer", "PIN_GIDTyp", (2976, "LP", "Lista płac"), (2977, "LPK", "Korekta listy płac"));
        Ei(2983, "WNO", "Wniosek pracownika", "Wnioski", "WNO_GIDNumer");
        Ei(2984, "DLG", "Delegacja pracownika", "Delegacje", "DLG_GIDNumer");
        Ei(7168, "PD", "Podzielnik wynagrodzeń", "PodzielnikNag", "PDN_GIDNumer");

        // Zlecenia, serwis, projekty i produkcja
        Ej("ZlcNag", "ZcN_GIDNumer", "ZcN_GIDTyp", (4192, "ZK", "Zlecenie kompletacji"), (4208, "ZD", "Zlecenie dekompletacji"), (4240, "ZLS", "Zlecenie serwisowe (ZlcNag)"));
        Ej("ZlcRemNag", "ZRN_GIDNumer", "ZRN_GIDTyp", (4345, "ZSE", "Zlecenie remontowo-serwisowe"), (4346, "ZRE", "Zlecenie remontowe"));
        Ei(4700, "ZSR", "Zlecenie serwisowe", "SrwZlcNag", "SZN_Id");
        Ei(2600, "UML", "Dokument UML (leasing)", "UmlNag", "ULN_ID");
        Ei(2650, "IMT", "Inwentaryzacja (IMT)", "ImtNag", "ITN_ID");
        Ei(4592, "PRJ", "Projekt", "PrjStruktura", "PRJ_Id");
        Ei(14337, "POB", "Obiekt do produkcji", "ProdObiekty", "POB_Id");
        Ei(14340, "TP", "Technologia produkcji", "ProdTechnologia", "PTE_Id");
        // Types 14340, 14349 and 14370 all point at ProdTechnologia with no type column, so they
        // yield the same WHERE clause for a given number.
        Ei(14349, "KPR", "Kosztorys projektu", "ProdTechnologia", "PTE_Id");
        Ei(14370, "KTP", "Konfigurator produktu", "ProdTechnologia", "PTE_Id");
        Ei(14341, "TPC", "Operacja technologii produkcji", "ProdTechnologiaCzynnosci", "PTC_Id");
        Ei(14342, "TPZ", "Zasób technologii produkcji", "ProdTechnologiaZasoby", "PTZ_Id");
        Ei(14343, "ZP", "Zlecenie produkcyjne", "ProdZlecenia", "PZL_Id");
        // HPR shares ProdZlecenia and PZL_Id with ZP (14343), again without a type filter.
        Ei(14350, "HPR", "Harmonogram projektu", "ProdZlecenia", "PZL_Id");
        Ei(14344, "ZPP", "Proces produkcyjny", "ProdProcesy", "PPC_Id");
        Ei(14345, "ZPC", "Operacja procesu produkcyjnego", "ProdCzynnosci", "PCZ_Id");
        Ei(14346, "ZPZ", "Zasób procesu produkcyjnego", "ProdZasoby", "PZA_ID");
        Ei(14347, "PLZ", "Plan zapotrzebowania", "PlanNag", "PLN_Id");
        Ei(14360, "PP", "Plan produkcyjny", "ProdPlany", "PPL_Id");
        Ei(14381, "WKJ", "Wzorzec kontroli jakości", "ProdWzorceKJ", "WKJ_Id");
        Ei(14383, "PKJ", "Protokół kontroli jakości", "ProdPKJNag", "PKJN_Id");
        Ei(14390, "PCZU", "Czujnik IoT", "ProdIoTCzujniki", "PCZU_Id");
        Ei(14448, "BST", "Bilans stanu towarów", "BstNag", "BsN_ID");

        // The finished dictionary becomes the single source for GetGid, AllGids and NavigateSql.
        return d;
    }

    /// <summary>
    /// SQL nawigujący do dokumentu/kartoteki po (GIDTyp, GIDNumer). Warunek
    /// na kolumnę typu dodawany jest dla tabel, które ją mają.
    /// Null = nieznany typ lub niedodatni numer.
    /// </summary>
    public static string? NavigateSql(int gidTyp, int gidNumer)
    {
        // The number is checked before the type lookup, so a non-positive number returns null even
        // for a known type.
        if (gidNumer <= 0) return null;
        var gid = GetGid(gidTyp);
        if (gid is null) return null;
        // The type condition is emitted only when the table has a type column. It ends with "AND "
        // so it can sit directly in front of the key condition.
        var typCol = gid.TypColumn is not null ? $"{gid.TypColumn} = {gidTyp} AND " : "";
        // For (2033, 15) this yields SELECT * FROM CDN.TraNag WHERE TrN_GIDTyp = 2033 AND
        // TrN_GIDNumer = 15; and for (16, 15) it yields SELECT * FROM CDN.TwrKarty WHERE
        // Twr_GIDNumer = 15; with the schema always CDN.
        return $"SELECT * FROM CDN.{gid.Table} WHERE {typCol}{gid.KeyColumn} = {gidNumer};";
    }

    /// <summary>
    /// Para kolumn (typ, numer) dla kolumny będącej członem GID
    /// (<c>{rdzeń}Typ/Numer/Firma/Lp</c>): szukane są kolumny <c>{rdzeń}Typ</c>
    /// oraz <c>{rdzeń}Numer</c>; dla rdzenia <c>…SubGID</c> także para <c>…GID</c>.
    /// </summary>
    public static (string TypColumn, string NumerColumn)? FindGidPair(IReadOnlyList<string> columns, string column)
    {
        // A null column list or an empty column name gives null rather than an exception.
        if (columns is null || string.IsNullOrEmpty(column)) return null;
        // The suffixes are tried in array order, and the first one the column ends with (ignoring
        // case) defines the stem. TrN_KntNumer gives stem TrN_Knt. A column equal to a bare
        // suffix, such as Typ, yields no stem.
        string? stem = null;
        foreach (var suffix in GidMemberSuffixes)
            if (column.Length > suffix.Length && column.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                { stem = column[..^suffix.Length]; break; }
        if (stem is null) return null;
        // If the stem ends in SubGID and has no pair, that part is swapped for GID and tried
        // again. X_SubGIDTyp gives stem X_SubGID, and if no X_SubGIDTyp/X_SubGIDNumer pair exists,
        // the X_GIDTyp/X_GIDNumer pair is used.
        var pair = TryPair(columns, stem)
            ?? (stem.EndsWith("SubGID", StringComparison.OrdinalIgnoreCase) ? TryPair(columns, stem[..^"SubGID".Length] + "GID") : null);
        return pair;
    }

    /// <summary>
    /// The order here decides which suffix is stripped when a name could end with more than one of
    /// them.
    /// </summary>
    private static readonly string[] GidMemberSuffixes = ["Typ", "Numer", "Firma", "Lp"];

    // Rdzenie, w których Typ/Numer oznaczają rodzaj i numer dokumentu, a nie GID obiektu.
    private static readonly HashSet<string> NonGidStems = new(StringComparer.OrdinalIgnoreCase)
        { "TrN_TrN", "TrN_Vat", "MaN_TrN", "ZaN_Zam", "ZaN_Pom", "SaN_SaN", "SaN_Vat", "ImN_ImN", "ZcN_Zlc", "ULN_ULN" };

    private static (string TypColumn, string NumerColumn)? TryPair(IReadOnlyList<string> columns, string stem)
    {
        // An empty stem, a stem ending in an underscore (for example from Knt_Typ) and any listed
        // document-numbering stem all reject the pairing at once.
        if (stem.Length == 0 || stem.EndsWith('_') || NonGidStems.Contains(stem)) return null;
        string? typ = null, numer = null;
        foreach (var c in columns)
        {
            // A quick filter on length: a suffix must be 3 to 7 characters, which covers Typ, Rok,
            // Numer, Seria and Miesiac. Columns whose remainder could not be one of those are
            // skipped before any string comparison.
            if (c.Length != stem.Length + 3 && c.Length != stem.Length + 4 && c.Length != stem.Length + 5 && c.Length != stem.Length + 6 && c.Length != stem.Length + 7) continue;
            if (!c.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) continue;
            // sfx is what remains after the stem. The comparisons below ignore case, so KNT_knttyp
            // still pairs with a stem of Knt_Knt.
            var sfx = c[stem.Length..];
            // The ??= keeps the first matching column in list order if the list somehow contains
            // case variants of the same name.
            if (sfx.Equals("Typ", StringComparison.OrdinalIgnoreCase)) typ ??= c;
            else if (sfx.Equals("Numer", StringComparison.OrdinalIgnoreCase)) numer ??= c;
            // Rok, Seria lub Miesiac przy rdzeniu oznaczają numerację dokumentu, nie GID.
            else if (sfx.Equals("Rok", StringComparison.OrdinalIgnoreCase) ||
                     sfx.Equals("Seria", StringComparison.OrdinalIgnoreCase) ||
                     sfx.Equals("Miesiac", StringComparison.OrdinalIgnoreCase)) return null;
        }
        // Both halves must be present. A stem with only a Typ column, or only a Numer column,
        // gives null.
        return typ is not null && numer is not null ? (typ, numer) : null;
    }
}
