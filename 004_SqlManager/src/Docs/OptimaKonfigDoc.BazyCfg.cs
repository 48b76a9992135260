namespace SqlManager.Docs;

internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// Describes the table of registered company databases. Each C call takes column name, SQL
    /// type, description, constraint text, the default literal (which repeats the value inside
    /// DEFAULT(...)) and a flag that is true only on the IDENTITY key. COMPUTED| columns carry a
    /// T-SQL expression that splits Baz_Dostep. For "NET:Firma,SRV,NT=1" the colon is at 4 and the
    /// commas at 10 and 14, so Baz_NazwaBazy takes 5 characters from position 5 ("Firma") and
    /// Baz_NazwaSerwera takes 3 from position 11 ("SRV"). If a searched comma is missing, charindex
    /// returns 0 and the length goes negative, which SQL Server rejects. BazNazwa is unique on
    /// (Baz_Nieaktywna, Baz_Nazwa), so a name can repeat only under a different Baz_Nieaktywna
    /// value.
    /// </summary>
    private static XlTableDoc T_Bazy() => OptimaDocBuilder.Table("Bazy", "Baz", "Tabela z listą baz danych obsługiwanych przez program", "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
        [
            OptimaDocBuilder.C("Baz_BazID", "INTEGER", "Identyfikator Bazy\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("Baz_Nazwa", "VARCHAR(120)", "Nazwa bazy danych", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_NIP", "varchar(24)", "NIP firmy której dane znajduje sią w bazie", "NULL", "", false),
            OptimaDocBuilder.C("Baz_Dostep", "VARCHAR(254)", "Parametry dostępu do bazy danych\nParametr dostępu do bazy danych zapisywany jest w postaci:\nNET:DataBase,ServerName,NT=LoginTyp\ngdzie:\nDataBase - nazwa bazy na serwerze MS SQL\nServerName - nazwa serwera MS SQL\nLoginTyp - sposób autentykacji na serwerze MS SQL: zintegrowany z domeną NT (1) lub poprzez serwer SQL (0)", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_Nieaktywna", "SMALLINT", "Czy baza danych jest w użyciu", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_Opis", "NVARCHAR(254)", "Opis bazy", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_TS_Arch", "DATETIME", "Time Stamp ostatniej archiwacji bazy", "", "", false),
            OptimaDocBuilder.C("Baz_NazwaArchiwum", "VARCHAR(511)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_CzasArchiwacji", "INTEGER", "Czas trwania ostatniej archiwacji bazy (w sekundach)", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_OkresArchiwacji", "SMALLINT", "Okres archiwacji bazy danych (w dniach)", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_DostepnaWPM", "TINYINT", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("Baz_DostepnaWBIP", "TINYINT", "", "NOT NULL CONSTRAINT DF_Baz_DostepnaWBIP DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("Baz_DostepnaWPPK", "TINYINT", "", "NOT NULL CONSTRAINT DF_Baz_DostepnaWPPK DEFAULT(1)", "1", false),
            OptimaDocBuilder.C("Baz_GUID", "UNIQUEIDENTIFIER", "", "NOT NULL CONSTRAINT DF_Baz_GUID DEFAULT(NEWID())", "NEWID()", false),
            OptimaDocBuilder.C("Baz_NazwaBazy", "COMPUTED|VARCHAR(254)", "Nazwa bazy danych na serwerze MS SQL", "substring([Baz_Dostep], charindex(':', [Baz_Dostep]) + 1, (charindex(',', [Baz_Dostep], charindex(':', [Baz_Dostep])) - charindex(':', [Baz_Dostep]))- 1)", "", false),
            OptimaDocBuilder.C("Baz_NazwaSerwera", "COMPUTED|VARCHAR(254)", "Nazwa serwera bazy danych", "substring([Baz_Dostep], charindex(',', [Baz_Dostep]) + 1, (charindex(',', [Baz_Dostep], charindex(',', [Baz_Dostep]) + 1) - charindex(',', [Baz_Dostep])) - 1)", "", false),
            OptimaDocBuilder.C("Baz_RozmiarBazy", "DECIMAL(8,2)", "Całkowity rozmiar bazy danych w MB", "NULL", "", false),
            OptimaDocBuilder.C("Baz_RozmiarDanychBin", "DECIMAL(8,2)", "Całkowity rozmiar danych binarnych w bazie danych w MB", "NULL", "", false),
            OptimaDocBuilder.C("Baz_AutomatycznyBackup", "TINYINT", "Automatyczny backup bazy danych w IBARD", "NOT NULL CONSTRAINT DF_Baz_AutomatycznyBackup DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("Baz_LimitRozmiaruDanychBinarnych", "SMALLINT", "Limit rozmiaru danych binarnych w bazie w GB. Wartość wyłącznie informacyjna.", "NOT NULL CONSTRAINT DF_Baz_LimitRozmiaruDanychBinarnych DEFAULT(2)", "2", false),
        ],
        [
            OptimaDocBuilder.I("Baz_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora bazy Indeks wg unikalnego operatora", "Baz_BazID"),
            OptimaDocBuilder.I("BazNazwa", false, true, "UNIQUE NONCLUSTERED", "Wg nazwy bazy danych Indeks wg nazwy bazy danych", "Baz_Nieaktywna", "Baz_Nazwa"),
        ],
        [
            OptimaDocBuilder.R("Bazy", "BazPrzypomnienia", "1:MANY", "Baz_BazID = BPr_BazID"),
            OptimaDocBuilder.R("Bazy", "BazModulyOperatora", "1:MANY", "Baz_BazID = BMO_BazID"),
            OptimaDocBuilder.R("Bazy", "KAtrybuty", "1:MANY", "Baz_BazID = KAW_BazId"),
            OptimaDocBuilder.R("Bazy", "OpeInfoBaza", "1:MANY", "Baz_BazID = OIB_BazId"),
            OptimaDocBuilder.R("Bazy", "RCSesje", "1:MANY", "Baz_BazID = RCS_BazId"),
            OptimaDocBuilder.R("Bazy", "Sync", "1:MANY", "Baz_BazID = Snc_BazID"),
            OptimaDocBuilder.R("Bazy", "CrmAutomatyWind", "1:MANY", "Baz_BazID = CrAK_BazID"),
            OptimaDocBuilder.R("Bazy", "UWDKonfig", "1:MANY", "Baz_BazID = UKn_BazID"),
        ], owner: "CDN");

    private static XlTableDoc T_BazZakazy() => OptimaDocBuilder.Table("BazZakazy", "BZa", "Tabela z listą zakazów do baz danych", "Tabela zawiera informacje o zakazach dostępu operatora do bazy danych. Występowanie rekordu w BazZakazy oznacza, że operator OpeId nie może otwierać bazy BazId\nTabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
        [
            OptimaDocBuilder.C("BZa_BZaID", "INTEGER", "Numer kolejny rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("BZa_OpeID", "INTEGER", "Identyfikator operatora któremu zabroniono dostępu do bazy", "", "", false),
            OptimaDocBuilder.C("BZa_BazID", "INTEGER", "Identyfikator bazy do której zabroniono dostępu operatorowi", "", "", false),
        ],
        [
            OptimaDocBuilder.I("BZa_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "BZa_BZaID"),
            OptimaDocBuilder.I("BZaOperator", false, true, "UNIQUE NONCLUSTERED", "Lista zakazów do baz dla operatora", "BZa_OpeID", "BZa_BazID"),
            OptimaDocBuilder.I("BZaBaza", false, true, "UNIQUE NONCLUSTERED", "Lista zabronionych operatorów w bazie", "BZa_BazID", "BZa_OpeID"),
        ],
        [OptimaDocBuilder.R("Operatorzy", "BazZakazy", "1:MANY", "Ope_OpeID = BZa_OpeID")],
        owner: "CDN");

    /// <summary>
    /// The table description, the long description and every column and index description are empty
    /// strings, so the generated documentation carries only names, types and constraints for this
    /// table. Every column is NOT NULL. BNaI_IX_Numer has both index flags false and a kind without
    /// UNIQUE, so several rows may share one BNaI_Numer. The relation list is empty, so no links to
    /// other tables are recorded.
    /// </summary>
    private static XlTableDoc T_BnkNazwyImport() => OptimaDocBuilder.Table("BnkNazwyImport", "BNaI", "", "",
        [
            OptimaDocBuilder.C("BNaI_BNaId", "INTEGER", "", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("BNaI_Akronim", "NVARCHAR(20)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_Numer", "NVARCHAR(10)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_Centrala", "NVARCHAR(3)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_Swift", "NVARCHAR(20)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_Nazwa1", "NVARCHAR(50)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_Nazwa2", "NVARCHAR(50)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_Ulica", "NVARCHAR(40)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_NrDomu", "NVARCHAR(10)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_NrLokalu", "NVARCHAR(10)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_Miasto", "NVARCHAR(40)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("BNaI_KodPocztowy", "NVARCHAR(10)", "", "NOT NULL", "", false),
        ],
        [
            OptimaDocBuilder.I("BNaI_Primary", true, true, "PRIMARY UNIQUE", "", "BNaI_BNaId"),
            OptimaDocBuilder.I("BNaI_IX_Numer", false, false, "NONCLUSTERED", "", "BNaI_Numer"),
        ],
        [], owner: "CDN");

    /// <summary>
    /// Although the long description names four kinds of helper lists, no column tells the kinds
    /// apart, and the only unique key besides the identity is CDz_Numer alone, so a number can
    /// occur only once across the whole table. CDz_Stawka and CDz_Zrodlowa are DECIMAL(7,2), which
    /// holds at most five integer digits and two decimals. A rate such as 23 is stored as 23.00.
    /// The relation list is empty.
    /// </summary>
    private static XlTableDoc T_CfgDzialy() => OptimaDocBuilder.Table("CfgDzialy", "CDz", "Tabela z listami pomocniczymi", "Tabela zawiera listy pomocnicze:\n- grupy kontrahentów\n- grupy środków trwałych\n- nazwy rejestrów Vat\n- jednostki miary",
        [
            OptimaDocBuilder.C("CDz_CDzID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("CDz_Numer", "INTEGER", "Numer grupy", "NOT NULL", "", false),
            OptimaDocBuilder.C("CDz_Nazwa", "NVARCHAR(50)", "Nazwa działu", "NOT NULL", "", false),
            OptimaDocBuilder.C("CDz_Stawka", "DECIMAL( 7,2)", "Stawka podatku vat", "NOT NULL", "", false),
            OptimaDocBuilder.C("CDz_Flaga", "SMALLINT", "Flaga podatku (zwolniony, opodatkowany, zaniżony, nie podlega)", "NOT NULL", "", false),
            OptimaDocBuilder.C("CDz_Zrodlowa", "DECIMAL( 7,2)", "Stawka źródłowa dla podatku zaniżonego", "NOT NULL", "", false),
        ],
        [
            OptimaDocBuilder.I("CDz_Primary", true, true, "PRIMARY UNIQUE", "Wg numeru rekordu", "CDz_CDzID"),
            OptimaDocBuilder.I("GDzNumer", false, true, "UNIQUE NONCLUSTERED", "Według numeru w ramach listy", "CDz_Numer"),
        ],
        [], owner: "CDN");

    /// <summary>
    /// CFKParent is unique on (CFK_ParentId, CFK_Nazwa, CFK_OkresOd). A key name can therefore
    /// repeat under one parent only with a different CFK_OkresOd, for example once per starting
    /// period. The four operator code and surname columns default to an empty string, so their
    /// default literal is passed with its SQL quotes as "''", matching DEFAULT(''). The one
    /// relation makes this table the parent of CfgWartosci through CFK_CfkId.
    /// </summary>
    private static XlTableDoc T_CfgKlucze() => OptimaDocBuilder.Table("CfgKlucze", "CFK", "Tabela konfiguracyjna", "",
        [
            OptimaDocBuilder.C("CFK_CfkId", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("CFK_ParentId", "INTEGER", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFK_Nazwa", "VARCHAR(32)", "Nazwa", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFK_OkresOd", "DATETIME", "Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFK_OkresDo", "DATETIME", "Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFK_OpeZalId", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false),
            OptimaDocBuilder.C("CFK_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("CFK_TS_Zal", "DATETIME", "Time Stamp wprowadzenia zapisu Pole to występuje na serwerze MS SQL", "", "", false),
            OptimaDocBuilder.C("CFK_OpeModId", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false),
            OptimaDocBuilder.C("CFK_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("CFK_TS_Mod", "DATETIME", "Time Stamp ostatniej modyfikacji zapisu Pole to występuje na serwerze MS SQL", "", "", false),
            OptimaDocBuilder.C("CFK_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_CFK_OpeModKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CFK_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_CFK_OpeModNazwisko DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CFK_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_CFK_OpeZalKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CFK_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_CFK_OpeZalNazwisko DEFAULT('')", "''", false),
        ],
        [
            OptimaDocBuilder.I("CFK_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "CFK_CfkId"),
            OptimaDocBuilder.I("CFKParent", false, true, "UNIQUE NONCLUSTERED", "", "CFK_ParentId", "CFK_Nazwa", "CFK_OkresOd"),
        ],
        [OptimaDocBuilder.R("CfgKlucze", "CfgWartosci", "1:MANY", "CFK_CfkId = CFW_CfkId")], owner: "CDN");

    /// <summary>
    /// CFWCfkLink is unique on (CFW_CfkId, CFW_Nazwa), so each key holds at most one value per
    /// name. A second value with the same name under the same key would violate the index. Values
    /// of every kind are stored as text in CFW_Wartosc, up to 4000 characters, next to the TINYINT
    /// CFW_Typ. The relation is built with exactly the same arguments as in T_CfgKlucze, so the
    /// link appears in both tables' documentation and a change to its join text must be made in
    /// both places.
    /// </summary>
    private static XlTableDoc T_CfgWartosci() => OptimaDocBuilder.Table("CfgWartosci", "CFW", "Tabela konfiguracyjna", "",
        [
            OptimaDocBuilder.C("CFW_CfwId", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("CFW_CfkId", "INTEGER", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFW_Nazwa", "VARCHAR(32)", "Nazwa", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFW_Typ", "TINYINT", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFW_Wartosc", "NVARCHAR(4000)", "", "NOT NULL", "", false),
            OptimaDocBuilder.C("CFW_OpeZalId", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false),
            OptimaDocBuilder.C("CFW_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("CFW_TS_Zal", "DATETIME", "Time Stamp wprowadzenia zapisu Pole to występuje na serwerze MS SQL", "", "", false),
            OptimaDocBuilder.C("CFW_OpeModId", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false),
            OptimaDocBuilder.C("CFW_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("CFW_TS_Mod", "DATETIME", "Time Stamp ostatniej modyfikacji zapisu Pole to występuje na serwerze MS SQL", "", "", false),
            OptimaDocBuilder.C("CFW_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_CFW_OpeModKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CFW_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_CFW_OpeModNazwisko DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CFW_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_CFW_OpeZalKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CFW_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_CFW_OpeZalNazwisko DEFAULT('')", "''", false),
        ],
        [
            OptimaDocBuilder.I("CFW_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "CFW_CfwId"),
            OptimaDocBuilder.I("CFWCfkLink", false, true, "UNIQUE NONCLUSTERED", "", "CFW_CfkId", "CFW_Nazwa"),
        ],
        [OptimaDocBuilder.R("CfgKlucze", "CfgWartosci", "1:MANY", "CFK_CfkId = CFW_CfkId")], owner: "CDN");
}
