/*
 * Describes a group of database tables as plain data for the other parts of the partial
 * OptimaKonfigDoc class. These are bank-account import rows, customization, global and window
 * settings, a per-database configuration table, currency names, rate types and quotations, and
 * print and print-set assignment tables. Each private static method is an expression body making
 * one OptimaDocBuilder.Table call with the table name, column prefix, description, remarks, then
 * arrays of columns (C), indexes (I) and relations (R), and the owner. No state is shared and call
 * order does not matter; every call evaluates its arrays again. Array.Empty is the only member of
 * System used here, and it stands in the relations slot of tables that declare none.
 */
using System;

namespace SqlManager.Docs {
    internal static partial class OptimaKonfigDoc
    {
        /// <summary>
        /// The last C argument is true only for URaI_URaIId, the sole column of URaI_Primary. In
        /// every table in this file, that flag is true exactly for the columns listed in the
        /// primary index, so a key change means editing both places. The relation names
        /// UrzedyImport as parent and joins on UrzI_UrzIId = URaI_UrzIId. Because the join is plain
        /// text, renaming either column also means editing this string.
        /// </summary>
        private static XlTableDoc T_UrzRachunkiImport() => OptimaDocBuilder.Table("UrzRachunkiImport", "URaI", "Lista rachunków urzędów", "",
            new[] { OptimaDocBuilder.C("URaI_URaIId", "INTEGER", "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true), OptimaDocBuilder.C("URaI_UrzIId", "INTEGER", "Identyfikator urzędu Klucz obcy do tabeli Urzedy", "NOT NULL", "", false), OptimaDocBuilder.C("URaI_TypRach", "INT", "", "", "", false), OptimaDocBuilder.C("URaI_BNa_Numer", "NVARCHAR(20)", "", "", "", false), OptimaDocBuilder.C("URaI_BNa_ImportRowId", "NVARCHAR(36)", "", "", "", false), OptimaDocBuilder.C("URaI_RachunekNr", "NVARCHAR(51)", "Numer rachunku bankowego", "NOT NULL", "", false), OptimaDocBuilder.C("URaI_IBAN", "SMALLINT", "Czy numer rachunku jest w standardzie IBAN", "NOT NULL", "", false) },
            new[] { OptimaDocBuilder.I("URaI_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "URaI_URaIId") },
            new[] { OptimaDocBuilder.R("UrzedyImport", "UrzRachunkiImport", "1:MANY", "UrzI_UrzIId = URaI_UrzIId") },
            owner: "CDN");

        private static XlTableDoc T_UstawieniaCustomizacji() => OptimaDocBuilder.Table("UstawieniaCustomizacji", "UCu", "", "",
            new[] { OptimaDocBuilder.C("UCu_UcuId", "INTEGER", "", "IDENTITY(1,1) NOT NULL", "", true), OptimaDocBuilder.C("UCu_Widok", "INTEGER", "", "NOT NULL", "", false), OptimaDocBuilder.C("UCu_Ustawienie", "INTEGER", "", "NOT NULL", "", false), OptimaDocBuilder.C("UCu_Operator", "INTEGER", "", "", "", false), OptimaDocBuilder.C("UCu_Nazwa", "NVARCHAR(255)", "", "NOT NULL", "", false), OptimaDocBuilder.C("UCu_Wartosc", "NVARCHAR(MAX)", "", "NOT NULL", "", false) },
            new[] { OptimaDocBuilder.I("UCu_Primary", true, true, "PRIMARY UNIQUE", "", "UCu_UcuId"), OptimaDocBuilder.I("UCu_WidokOperatorUstawienie", false, false, "NONCLUSTERED", "Pobieranie nazwy i wartości ustawienia po id widoku, operatora i ustawienia", "UCu_Widok", "UCu_Operator", "UCu_Ustawienie") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");

        /// <summary>
        /// This follows the customization table's shape without the view and setting columns, and
        /// its index is on the operator alone. UGl_Wartosc is NVARCHAR(MAX) NOT NULL, so a setting
        /// row cannot carry a null value.
        /// </summary>
        private static XlTableDoc T_UstawieniaGlobalne() => OptimaDocBuilder.Table("UstawieniaGlobalne", "UGl", "", "",
            new[] { OptimaDocBuilder.C("UGl_UglId", "INTEGER", "", "IDENTITY(1,1) NOT NULL", "", true), OptimaDocBuilder.C("UGl_Operator", "INTEGER", "", "", "", false), OptimaDocBuilder.C("UGl_Nazwa", "NVARCHAR(255)", "", "NOT NULL", "", false), OptimaDocBuilder.C("UGl_Wartosc", "NVARCHAR(MAX)", "", "NOT NULL", "", false) },
            new[] { OptimaDocBuilder.I("UGl_Primary", true, true, "PRIMARY UNIQUE", "", "UGl_UglId"), OptimaDocBuilder.I("UGl_OperatorIndex", false, false, "NONCLUSTERED", "Pobieranie ustawień globalnych po operatorze", "UGl_Operator") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");

        /// <summary>
        /// X, Y, Szerokosc and Wysokosc are nullable INTEGER geometry columns, and
        /// UWi_CzyZmaksymalizowany is a nullable BIT. This R call is repeated word for word in
        /// T_UstawieniaWidokuSzczegoly, so the relation is recorded on both tables and an edit to
        /// one must be mirrored in the other. The primary index name "Uwi_Primary" is kept as it
        /// stands.
        /// </summary>
        private static XlTableDoc T_UstawieniaWidoku() => OptimaDocBuilder.Table("UstawieniaWidoku", "UWi", "", "",
            new[] { OptimaDocBuilder.C("UWi_UwiId", "INTEGER", "", "IDENTITY(1,1) NOT NULL", "", true), OptimaDocBuilder.C("UWi_Widok", "INTEGER", "", "NOT NULL", "", false), OptimaDocBuilder.C("UWi_Operator", "INTEGER", "", "", "", false), OptimaDocBuilder.C("UWi_X", "INTEGER", "", "", "", false), OptimaDocBuilder.C("UWi_Y", "INTEGER", "", "", "", false), OptimaDocBuilder.C("UWi_Szerokosc", "INTEGER", "", "", "", false), OptimaDocBuilder.C("UWi_Wysokosc", "INTEGER", "", "", "", false), OptimaDocBuilder.C("UWi_CzyZmaksymalizowany", "BIT", "", "", "", false) },
            new[] { OptimaDocBuilder.I("Uwi_Primary", true, true, "PRIMARY UNIQUE", "", "UWi_UwiId"), OptimaDocBuilder.I("UWi_WidokOperator", false, false, "NONCLUSTERED", "Pobieranie podstawowych ustawień okna po id widoku i operatora", "UWi_Widok", "UWi_Operator") },
            new[] { OptimaDocBuilder.R("UstawieniaWidoku", "UstawieniaWidokuSzczegoly", "1:MANY", "UWi_UwiId = UWS_UwiId") },
            owner: "CDN");

        /// <summary>
        /// UWS_UwiId is NOT NULL, so every detail row points at one UstawieniaWidoku row. The
        /// non-unique index on that column alone serves fetching all details of one window row, and
        /// many rows may share a UwiId. UWS_Wartosc has empty constraint text here, unlike the
        /// Wartosc columns of the two settings tables above.
        /// </summary>
        private static XlTableDoc T_UstawieniaWidokuSzczegoly() => OptimaDocBuilder.Table("UstawieniaWidokuSzczegoly", "UWS", "", "",
            new[] { OptimaDocBuilder.C("UWS_UwsId", "INTEGER", "", "IDENTITY(1,1) NOT NULL", "", true), OptimaDocBuilder.C("UWS_UwiId", "INTEGER", "", "NOT NULL", "", false), OptimaDocBuilder.C("UWS_Nazwa", "NVARCHAR(255)", "", "NOT NULL", "", false), OptimaDocBuilder.C("UWS_Wartosc", "NVARCHAR(MAX)", "", "", "", false) },
            new[] { OptimaDocBuilder.I("UWS_Primary", true, true, "PRIMARY UNIQUE", "", "UWS_UwsId"), OptimaDocBuilder.I("UWS_WidokOperator", false, false, "NONCLUSTERED", "Pobieranie nazwy i wartości ustawienia po id widoku i operatora", "UWS_UwiId") },
            new[] { OptimaDocBuilder.R("UstawieniaWidoku", "UstawieniaWidokuSzczegoly", "1:MANY", "UWi_UwiId = UWS_UwiId") },
            owner: "CDN");

        /// <summary>
        /// UKnBazID has flags false, true: it is not primary but is unique. That allows at most one
        /// configuration row per UKn_BazID value. For UKn_SoaSync, the constraint text carries
        /// DEFAULT(0) and the fifth argument repeats "0". Every defaulted column in this file pairs
        /// its DEFAULT clause with the same literal in that argument, and "" where there is no
        /// DEFAULT, so change both together. UKn_Aplikacja is nullable, and its description gives
        /// the meaning of NULL, 1 and 2.
        /// </summary>
        private static XlTableDoc T_UWDKonfig() => OptimaDocBuilder.Table("UWDKonfig", "UKn",
            "Tabela z listą baz danych i ich konfiguracją UWD",
            "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
            new[] { OptimaDocBuilder.C("UKn_UKnID", "INTEGER", "Identyfikator rekordu Unikalny identyfikator rekordu.", "IDENTITY(1,1)", "", true), OptimaDocBuilder.C("UKn_BazID", "INTEGER", "Identyfikator bazy danych", "NOT NULL", "", false), OptimaDocBuilder.C("UKn_TypWymiany", "INTEGER", "Rodzaj wymiany w danej bazie Typ wymiany uwierzytelnionej - w tym 'brak wymiany'", "NOT NULL", "", false), OptimaDocBuilder.C("UKn_PartnerID", "INTEGER", "Identyfikator partnera, do którego wysyłamy", "NOT NULL", "", false), OptimaDocBuilder.C("UKn_OddzialID", "NVARCHAR(20)", "Identyfikator oddziału, do którego wysyłamy Nie wymagany przy każdym typie, ale nigdy null - najwyżej string o długości 0.", "NOT NULL", "", false), OptimaDocBuilder.C("UKn_SoaSync", "INTEGER", "Czy włączono automtyczną synchronizację danych", "NOT NULL CONSTRAINT DF_UKn_SoaSync DEFAULT(0)", "0", false), OptimaDocBuilder.C("UKn_Aplikacja", "SMALLINT", "Identyfikator aplikacji skojarzonej do wymiany danych internetowych (NULL - Nie ustalono, 1 - XT/Moje BR, 2 - Optima)", "", "", false) },
            new[] { OptimaDocBuilder.I("UKn_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu Indeks wg unikalnego operatora", "UKn_UKnID"), OptimaDocBuilder.I("UKnBazID", false, true, "UNIQUE NONCLUSTERED", "Wg identyfiaktora bazy", "UKn_BazID") },
            new[] { OptimaDocBuilder.R("Bazy", "UWDKonfig", "1:MANY", "Baz_BazID = UKn_BazID") },
            owner: "CDN");

        /// <summary>
        /// WalKursy shares its audit columns with WalNazwy and WalNotowania. These are creator and
        /// modifier operator IDs, workstation IDs, NOT NULL TS_Zal and TS_Mod, and four code and
        /// surname columns defaulting to ''. WKuSymbol makes the VARCHAR(5) symbol unique. The
        /// relation here is repeated in T_WalNotowania, joined on WNo_WKuID.
        /// </summary>
        private static XlTableDoc T_WalKursy() => OptimaDocBuilder.Table("WalKursy", "WKu",
            "Tabela nazw kursów walut",
            "Tabela zawiera nazwy walut wykorzystywanych w systemie. Waluta z Id = 0 jest walutą systemową.",
            new[] { OptimaDocBuilder.C("WKu_WKuID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true), OptimaDocBuilder.C("WKu_Symbol", "VARCHAR(5)", "Symbol kursu waluty", "NOT NULL", "", false), OptimaDocBuilder.C("WKu_Nazwa", "NVARCHAR(45)", "Nazwa kursu", "NOT NULL", "", false), OptimaDocBuilder.C("WKu_URL", "VARCHAR(254)", "Adres, skąd będzie pobierana wartość kursu", "NOT NULL", "", false), OptimaDocBuilder.C("WKu_NieAktywny", "SMALLINT", "Czy typ kursu waluty ma być nieaktywny", "NOT NULL", "", false), OptimaDocBuilder.C("WKu_TS_Export", "DATETIME", "TimeStamp dokonania eksportu", "", "", false), OptimaDocBuilder.C("WKu_OpeZalID", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false), OptimaDocBuilder.C("WKu_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false), OptimaDocBuilder.C("WKu_TS_Zal", "DATETIME", "TimeStamp wprowadzenia zapisu TimeStamp wprowadzenia - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false), OptimaDocBuilder.C("WKu_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false), OptimaDocBuilder.C("WKu_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false), OptimaDocBuilder.C("WKu_TS_Mod", "DATETIME", "TimeStamp zmodyfikowania zapisu TimeStamp modyfikacji - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false), OptimaDocBuilder.C("WKu_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WKu_OpeModKod DEFAULT('')", "''", false), OptimaDocBuilder.C("WKu_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WKu_OpeModNazwisko DEFAULT('')", "''", false), OptimaDocBuilder.C("WKu_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WKu_OpeZalKod DEFAULT('')", "''", false), OptimaDocBuilder.C("WKu_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WKu_OpeZalNazwisko DEFAULT('')", "''", false) },
            new[] { OptimaDocBuilder.I("WKu_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "WKu_WKuID"), OptimaDocBuilder.I("WKuSymbol", false, true, "UNIQUE NONCLUSTERED", "Wg symbolu kursu", "WKu_Symbol") },
            new[] { OptimaDocBuilder.R("WalKursy", "WalNotowania", "1:MANY", "WKu_WKuID = WNo_WKuID") },
            owner: "CDN");

        /// <summary>
        /// WNa_Symbol is VARCHAR(3) and unique through WaNSymbol. WNa_Parytet is DECIMAL(10,6): ten
        /// digits in all with six after the point, so at most four before it. For example, 4.312500
        /// fits, while 12345.0 exceeds the range. The WalNotowania relation is repeated in
        /// T_WalNotowania with the same join text.
        /// </summary>
        private static XlTableDoc T_WalNazwy() => OptimaDocBuilder.Table("WalNazwy", "WNa",
            "Tabela z nazwami walut",
            "Tabela zawiera nazwy walut wykorzystywanych w systemie. Waluta z Id = 0 jest walutą systemową.",
            new[] { OptimaDocBuilder.C("WNa_WNaID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true), OptimaDocBuilder.C("WNa_Symbol", "VARCHAR(3)", "Symbol waluty", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_Nazwa", "NVARCHAR(40)", "Nazwa waluty", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_Kraj", "NVARCHAR(40)", "Kraj, z jakiego pochodzi waluta", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_Slownie1", "NVARCHAR(40)", "Słownie (dla części calkowitej, np. złotych)", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_Slownie2", "NVARCHAR(40)", "Słownie (dlą części dziesiętnej, np. groszy)", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_Parytet", "DECIMAL(10,6)", "Przelicznik waluty na EURO Potrzebne do celów współpracy z CDN-XL", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_KontoWn", "VARCHAR(50)", "Konto Wn", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_KontoMa", "VARCHAR(50)", "Konto Ma", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_Nieaktualizowana", "SMALLINT", "Czy waluta jest nieaktywna", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_TS_Export", "DATETIME", "TimeStamp wykonania eksportu", "", "", false), OptimaDocBuilder.C("WNa_OpeZalID", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false), OptimaDocBuilder.C("WNa_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false), OptimaDocBuilder.C("WNa_TS_Zal", "DATETIME", "TimeStamp wprowadzenia zapisu TimeStamp wprowadzenia - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false), OptimaDocBuilder.C("WNa_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false), OptimaDocBuilder.C("WNa_TS_Mod", "DATETIME", "TimeStamp zmodyfikowania zapisu TimeStamp modyfikacji - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false), OptimaDocBuilder.C("WNa_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WNa_OpeModKod DEFAULT('')", "''", false), OptimaDocBuilder.C("WNa_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WNa_OpeModNazwisko DEFAULT('')", "''", false), OptimaDocBuilder.C("WNa_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WNa_OpeZalKod DEFAULT('')", "''", false), OptimaDocBuilder.C("WNa_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WNa_OpeZalNazwisko DEFAULT('')", "''", false) },
            new[] { OptimaDocBuilder.I("WNa_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "WNa_WNaID"), OptimaDocBuilder.I("WaNSymbol", false, true, "UNIQUE NONCLUSTERED", "Wg symbolu waluty", "WNa_Symbol") },
            new[] { OptimaDocBuilder.R("WalNazwy", "WalNotowania", "1:MANY", "WNa_WNaID = WNo_WNaID") },
            owner: "CDN");

        /// <summary>
        /// This is the child of both WalNazwy and WalNotowania's other parent, and it lists both
        /// relations. WNo_KursL is DECIMAL(15,4), allowing up to 11 integer digits and 4 decimals.
        /// WNo_KursM is DECIMAL(5,0), so it holds whole numbers up to 99999. Read as numerator and
        /// denominator per their descriptions, 427.3500 over 100 and 4.2735 over 1 give the same
        /// rate. WNoWaluta and KeyKurs are unique over the same three columns in different orders,
        /// so a second quotation with the same currency, rate type and timestamp fails both. The
        /// first index leads with currency, the second with rate type.
        /// </summary>
        private static XlTableDoc T_WalNotowania() => OptimaDocBuilder.Table("WalNotowania", "WNo",
            "Tabela z notowaniami kursów walut",
            "Tabela zawiera nazwy walut wykorzystywanych w systemie. Waluta z Id = 0 jest walutą systemową.",
            new[] { OptimaDocBuilder.C("WNo_WNoID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true), OptimaDocBuilder.C("WNo_WNaID", "INTEGER", "Wskaźnik do tabeli WalNazwy", "", "", false), OptimaDocBuilder.C("WNo_WKuID", "INTEGER", "Wskaźnik do tabeli WalKursy", "", "", false), OptimaDocBuilder.C("WNo_TStamp", "DATETIME", "Data i godzina, od której kurs obowiązuje Data i godzina, od której kurs obowiązuje - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false), OptimaDocBuilder.C("WNo_KursL", "DECIMAL(15,4)", "Kurs waluty - licznik", "NOT NULL", "", false), OptimaDocBuilder.C("WNo_KursM", "DECIMAL( 5,0)", "Kurs waluty - mianownik", "NOT NULL", "", false), OptimaDocBuilder.C("WNo_TS_Export", "DATETIME", "TimeStamp wykonania eksportu", "", "", false), OptimaDocBuilder.C("WNo_Automatycznie", "TINYINT", "Czy kurs został pobrany z serwera Comarch", "NOT NULL CONSTRAINT DF_WNo_Automatycznie DEFAULT(0)", "0", false), OptimaDocBuilder.C("WNo_NrTabeli", "NVARCHAR(50)", "Numer tabeli kursu", "NOT NULL CONSTRAINT DF_WNo_NrTabeli DEFAULT('')", "''", false), OptimaDocBuilder.C("WNo_Publikacja", "DATETIME", "Data publikacji kursu", "", "", false), OptimaDocBuilder.C("WNo_OpeZalID", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false), OptimaDocBuilder.C("WNo_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false), OptimaDocBuilder.C("WNo_TS_Zal", "DATETIME", "TimeStamp wprowadzenia zapisu TimeStamp wprowadzenia - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false), OptimaDocBuilder.C("WNo_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false), OptimaDocBuilder.C("WNo_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false), OptimaDocBuilder.C("WNo_TS_Mod", "DATETIME", "TimeStamp zmodyfikowania zapisu TimeStamp modyfikacji - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false), OptimaDocBuilder.C("WNo_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WNo_OpeModKod DEFAULT('')", "''", false), OptimaDocBuilder.C("WNo_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WNo_OpeModNazwisko DEFAULT('')", "''", false), OptimaDocBuilder.C("WNo_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WNo_OpeZalKod DEFAULT('')", "''", false), OptimaDocBuilder.C("WNo_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WNo_OpeZalNazwisko DEFAULT('')", "''", false) },
            new[] { OptimaDocBuilder.I("WNo_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "WNo_WNoID"), OptimaDocBuilder.I("WNoWaluta", false, true, "UNIQUE NONCLUSTERED", "Wg waluty kursu", "WNo_WNaID", "WNo_WKuID", "WNo_TStamp"), OptimaDocBuilder.I("KeyKurs", false, true, "UNIQUE NONCLUSTERED", "Według kursu", "WNo_WKuID", "WNo_TStamp", "WNo_WNaID") },
            new[] { OptimaDocBuilder.R("WalNazwy", "WalNotowania", "1:MANY", "WNa_WNaID = WNo_WNaID"), OptimaDocBuilder.R("WalKursy", "WalNotowania", "1:MANY", "WKu_WKuID = WNo_WKuID") },
            owner: "CDN");

        /// <summary>
        /// All four columns carry the key flag and make up WdA_Primary, and there are no other
        /// columns. A row only records that a combination exists, and inserting the same
        /// combination twice breaks the primary index.
        /// </summary>
        private static XlTableDoc T_WdrAuto() => OptimaDocBuilder.Table("WdrAuto", "WdA", "", "",
            new[] { OptimaDocBuilder.C("WdA_ProcID", "INTEGER", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdA_Akcja", "TINYINT", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdA_Standardowy", "TINYINT", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdA_WdrID", "INTEGER", "", "NOT NULL", "", true) },
            new[] { OptimaDocBuilder.I("WdA_Primary", true, true, "PRIMARY UNIQUE", "", "WdA_ProcID", "WdA_Akcja", "WdA_Standardowy", "WdA_WdrID") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");

        /// <summary>
        /// The key is ProcID, KontID, OpeID and Rodzaj. WdD_OpeID defaults to 0, so rows inserted
        /// without an operator all share OpeID 0 inside the key. For example, two such rows with
        /// equal ProcID, KontID and Rodzaj collide. WdD_Standardowy, WdD_WdZId and WdD_WdrId lie
        /// outside the key and are stored per key.
        /// </summary>
        private static XlTableDoc T_WdrDomyslne() => OptimaDocBuilder.Table("WdrDomyslne", "WdD", "", "",
            new[] { OptimaDocBuilder.C("WdD_ProcID", "INTEGER", "", "", "", true), OptimaDocBuilder.C("WdD_KontID", "INTEGER", "", "", "", true), OptimaDocBuilder.C("WdD_OpeID", "INTEGER", "", "NOT NULL CONSTRAINT DF_WdD_OpeID DEFAULT(0)", "0", true), OptimaDocBuilder.C("WdD_Standardowy", "TINYINT", "", "", "", false), OptimaDocBuilder.C("WdD_WdZId", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdD_WdrId", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdD_Rodzaj", "SMALLINT", "", "", "", true) },
            new[] { OptimaDocBuilder.I("WdD_Primary", true, true, "PRIMARY UNIQUE", "", "WdD_ProcID", "WdD_KontID", "WdD_OpeID", "WdD_Rodzaj") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");

        /// <summary>
        /// There is no identity column; the key is WdZID, Standardowy and WdrID. WdPWWgWydruku
        /// covers the same three columns, reordered to lead with Standardowy and WdrID. WdPWWgLp
        /// contains every key column plus Lp, so any row the primary index accepts also satisfies
        /// it. That index gives an order by Lp within a Standardowy and WdZID pair. WdPW_Warunek
        /// holds up to 4096 characters.
        /// </summary>
        private static XlTableDoc T_WdrPodlaczeniaWydrukow() => OptimaDocBuilder.Table("WdrPodlaczeniaWydrukow", "WdPW", "", "",
            new[] { OptimaDocBuilder.C("WdPW_Standardowy", "TINYINT", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdPW_WdZID", "INTEGER", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdPW_WdrID", "INTEGER", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdPW_Warunek", "VARCHAR(4096)", "", "", "", false), OptimaDocBuilder.C("WdPW_Lp", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdPW_Edycja", "VARCHAR(20)", "", "", "", false) },
            new[] { OptimaDocBuilder.I("WdPW_Primary", true, true, "PRIMARY UNIQUE", "", "WdPW_WdZID", "WdPW_Standardowy", "WdPW_WdrID"), OptimaDocBuilder.I("WdPWWgLp", false, true, "UNIQUE NONCLUSTERED", "", "WdPW_Standardowy", "WdPW_WdZID", "WdPW_Lp", "WdPW_WdrID"), OptimaDocBuilder.I("WdPWWgWydruku", false, true, "UNIQUE NONCLUSTERED", "", "WdPW_Standardowy", "WdPW_WdrID", "WdPW_WdZID") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");

        /// <summary>
        /// This follows the print-assignment layout, with ProcID and KontID in the key beside
        /// Standardowy and WdZID. WdPZWgZestawu holds the same four key columns led by WdPZ_WdZID.
        /// WdPZWgLp adds Lp after ProcID and KontID, so like WdPWWgLp it can reject no row the
        /// primary index allows. It orders sets by Lp within a Standardowy, ProcID and KontID
        /// group.
        /// </summary>
        private static XlTableDoc T_WdrPodlaczeniaZestawow() => OptimaDocBuilder.Table("WdrPodlaczeniaZestawow", "WdPZ", "", "",
            new[] { OptimaDocBuilder.C("WdPZ_ProcID", "INTEGER", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdPZ_KontID", "INTEGER", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdPZ_Standardowy", "TINYINT", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdPZ_WdZID", "INTEGER", "", "NOT NULL", "", true), OptimaDocBuilder.C("WdPZ_Warunek", "VARCHAR(4096)", "", "", "", false), OptimaDocBuilder.C("WdPZ_Lp", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdPZ_Edycja", "VARCHAR(20)", "", "", "", false) },
            new[] { OptimaDocBuilder.I("WdPZ_Primary", true, true, "PRIMARY UNIQUE", "", "WdPZ_ProcID", "WdPZ_KontID", "WdPZ_Standardowy", "WdPZ_WdZID"), OptimaDocBuilder.I("WdPZWgLp", false, true, "UNIQUE NONCLUSTERED", "", "WdPZ_Standardowy", "WdPZ_ProcID", "WdPZ_KontID", "WdPZ_Lp", "WdPZ_WdZID"), OptimaDocBuilder.I("WdPZWgZestawu", false, true, "UNIQUE NONCLUSTERED", "", "WdPZ_WdZID", "WdPZ_Standardowy", "WdPZ_ProcID", "WdPZ_KontID") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");

        /// <summary>
        /// The identity column is the primary key, while two unique indexes cover the same OpeID,
        /// Standardowy and WdrID set in different orders. Each operator, Standardowy and WdrID
        /// triple can occur at most once. WdZWWgOperatora serves lookups led by operator, and
        /// WdZWWgWydruku lookups led by Standardowy and WdrID.
        /// </summary>
        private static XlTableDoc T_WdrZakazyDoWydrukow() => OptimaDocBuilder.Table("WdrZakazyDoWydrukow", "WdZW", "", "",
            new[] { OptimaDocBuilder.C("WdZW_WdZWID", "INTEGER", "", "IDENTITY(1,1)", "", true), OptimaDocBuilder.C("WdZW_Standardowy", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdZW_WdrID", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdZW_OpeID", "INTEGER", "", "", "", false) },
            new[] { OptimaDocBuilder.I("WdZW_Primary", true, true, "PRIMARY UNIQUE", "", "WdZW_WdZWID"), OptimaDocBuilder.I("WdZWWgOperatora", false, true, "UNIQUE NONCLUSTERED", "", "WdZW_OpeID", "WdZW_Standardowy", "WdZW_WdrID"), OptimaDocBuilder.I("WdZWWgWydruku", false, true, "UNIQUE NONCLUSTERED", "", "WdZW_Standardowy", "WdZW_WdrID", "WdZW_OpeID") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");

        /// <summary>
        /// This mirrors T_WdrZakazyDoWydrukow with WdZID in place of WdrID. It has an identity key
        /// plus two unique indexes over the OpeID, Standardowy and WdZID set. WdZZWgOperatora leads
        /// with operator, and WdZZWgWydruku leads with Standardowy and WdZID.
        /// </summary>
        private static XlTableDoc T_WdrZakazyDoZestawow() => OptimaDocBuilder.Table("WdrZakazyDoZestawow", "WdZZ", "", "",
            new[] { OptimaDocBuilder.C("WdZZ_WdZZID", "INTEGER", "", "IDENTITY(1,1)", "", true), OptimaDocBuilder.C("WdZZ_Standardowy", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdZZ_WdZID", "INTEGER", "", "", "", false), OptimaDocBuilder.C("WdZZ_OpeID", "INTEGER", "", "", "", false) },
            new[] { OptimaDocBuilder.I("WdZZ_Primary", true, true, "PRIMARY UNIQUE", "", "WdZZ_WdZZID"), OptimaDocBuilder.I("WdZZWgOperatora", false, true, "UNIQUE NONCLUSTERED", "", "WdZZ_OpeID", "WdZZ_Standardowy", "WdZZ_WdZID"), OptimaDocBuilder.I("WdZZWgWydruku", false, true, "UNIQUE NONCLUSTERED", "", "WdZZ_Standardowy", "WdZZ_WdZID", "WdZZ_OpeID") },
            Array.Empty<(string, string, string, string)>(),
            owner: "CDN");
    }
}
