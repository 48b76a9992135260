/*
 * Describes tables of an SQL Server configuration database as plain data, one private method per
 * table, each returning an XlTableDoc built by OptimaDocBuilder.Table. Each table gets a name, a
 * column prefix, short and long description texts, an array of columns from OptimaDocBuilder.C, an
 * array of indexes from OptimaDocBuilder.I and a relation collection from OptimaDocBuilder.R,
 * which is the empty `[]` for most tables. A column entry gives its name, SQL type, description,
 * and optionally a nullability or constraint text, a fifth text repeating any DEFAULT value from
 * that constraint, and a pk flag. An index entry gives its name, primary and unique flags, a kind
 * text and a description, then its columns in key order. The methods read no shared state and only
 * assemble literals, so none depends on another having run first.
 */
namespace SqlManager.Docs;

/// <summary>
/// Schemat CDN (części "konfiguracyjnej") baz danych Optima (wersja 2026.5).
/// </summary>
internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// Public constant holding the schema version these table descriptions are written for; it is
    /// the same value the class summary names.
    /// </summary>
    public const string Version = "2026.5";

    /// <summary>
    /// The key is the pair (AktB_Hash, AktB_Wersja): both columns carry pk: true and the primary
    /// index lists them in that order, so one hash may appear once per version string. AktB_Wersja
    /// defaults to an empty string, so a row inserted without a version is keyed as (hash, ''), and
    /// a second such row with the same hash would violate the primary index.
    /// </summary>
    private static XlTableDoc T_AktualizacjeBaza() =>
        OptimaDocBuilder.Table("AktualizacjeBaza", "AktB", "Aktualizacje bazy", "", new[]
        {
            OptimaDocBuilder.C("AktB_Hash", "char(64)", "Identyfikator rekordu", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AktB_Sciezka", "varchar(100)", "Ścieżka", "NOT NULL"),
            OptimaDocBuilder.C("AktB_Plik", "image", "Plik", "NOT NULL"),
            OptimaDocBuilder.C("AktB_Zainstalowano", "Int", "Zainstalowano", "NOT NULL"),
            OptimaDocBuilder.C("AktB_Konfig", "bit", "Konfig", "NOT NULL"),
            OptimaDocBuilder.C("AktB_Krytyczna", "Int", "Krytyczna", "NULL"),
            OptimaDocBuilder.C("AktB_Tytul", "nvarchar(200)", "tytul", "NOT NULL"),
            OptimaDocBuilder.C("AktB_Opis", "nvarchar(1000)", "opis", "NOT NULL"),
            OptimaDocBuilder.C("AktB_Kolejnosc", "int", "kolejnosc", "NOT NULL"),
            OptimaDocBuilder.C("AktB_Wersja", "nvarchar(50)", "wersja programu",
                "NOT NULL CONSTRAINT DF_AktB_Wersja DEFAULT('')", "''", pk: true),
        },
        new[] { OptimaDocBuilder.I("AktB_Primary", primary: true, unique: true, "PRIMARY UNIQUE",
                    "Klucz główny", "AktB_Hash", "AktB_Wersja") },
        []);

    /// <summary>
    /// Log rows are keyed only by the identity column AktL_ID, so ids are generated by the server,
    /// not supplied. AktL_Hash is NOT NULL but sits in no index here, so any number of log entries
    /// may share one hash. AktL_Log is varchar(max), while every other text column in this table
    /// has a bounded width.
    /// </summary>
    private static XlTableDoc T_AktualizacjeLog() =>
        OptimaDocBuilder.Table("AktualizacjeLog", "AktL", "Aktualizacje log", "", new[]
        {
            OptimaDocBuilder.C("AktL_ID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", pk: true),
            OptimaDocBuilder.C("AktL_Data", "datetime", "Czas", "NOT NULL"),
            OptimaDocBuilder.C("AktL_Log", "varchar(max)", "Czas", "NOT NULL"),
            OptimaDocBuilder.C("AktL_Status", "int", "Status", "NOT NULL"),
            OptimaDocBuilder.C("AktL_Hash", "char(64)", "Hash", "NOT NULL"),
            OptimaDocBuilder.C("AktL_Uzytkownik", "varchar(100)", "Użytkownik", "NOT NULL"),
            OptimaDocBuilder.C("AktL_Tytul", "nvarchar(200)", "Użytkownik", "NOT NULL"),
            OptimaDocBuilder.C("AktL_Opis", "nvarchar(1000)", "Użytkownik", "NOT NULL"),
        },
        new[] { OptimaDocBuilder.I("AktL_Primary", primary: true, unique: true, "PRIMARY UNIQUE",
                    "Klucz główny", "AktL_ID") },
        []);

    /// <summary>
    /// Same key shape as T_AktualizacjeBaza: AktP_Hash plus AktP_Wersja form the primary index, and
    /// an omitted version falls back to the DEFAULT('') so it is keyed as (hash, ''). Unlike that
    /// table, AktP_Sciezka allows 1000 characters instead of 100, and the single AktB_Konfig flag
    /// is replaced by AktP_Grupa (NOT NULL bit) and AktP_GKonfig (nullable bit).
    /// </summary>
    private static XlTableDoc T_AktualizacjeProgram() =>
        OptimaDocBuilder.Table("AktualizacjeProgram", "AktP", "Aktualizacje programu", "", new[]
        {
            OptimaDocBuilder.C("AktP_Hash", "char(64)", "Identyfikator rekordu", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AktP_Sciezka", "varchar(1000)", "Ścieżka", "NOT NULL"),
            OptimaDocBuilder.C("AktP_Plik", "image", "Plik", "NOT NULL"),
            OptimaDocBuilder.C("AktP_Grupa", "bit", "Grupa", "NOT NULL"),
            OptimaDocBuilder.C("AktP_Zainstalowano", "Int", "Zainstalowano", "NOT NULL"),
            OptimaDocBuilder.C("AktP_Krytyczna", "Int", "Krytyczna", "NULL"),
            OptimaDocBuilder.C("AktP_GKonfig", "bit", "gkonfig", "NULL"),
            OptimaDocBuilder.C("AktP_Tytul", "nvarchar(200)", "tytul", "NOT NULL"),
            OptimaDocBuilder.C("AktP_Opis", "nvarchar(1000)", "opis", "NOT NULL"),
            OptimaDocBuilder.C("AktP_Kolejnosc", "int", "kolejnosc", "NOT NULL"),
            OptimaDocBuilder.C("AktP_Wersja", "nvarchar(50)", "wersja programu",
                "NOT NULL CONSTRAINT DF_AktP_Wersja DEFAULT('')", "''", pk: true),
        },
        new[] { OptimaDocBuilder.I("AktP_Primary", primary: true, unique: true, "PRIMARY UNIQUE",
                    "Klucz główny", "AktP_Hash", "AktP_Wersja") },
        []);

    /// <summary>
    /// One row per recorded update event, keyed by the identity column AktS_ID. No unique index
    /// covers AktS_Hash with AktS_Stanowisko, so the same hash may be logged repeatedly for one
    /// workstation, each row with its own AktS_Data.
    /// </summary>
    private static XlTableDoc T_AktualizacjeStanowiska() =>
        OptimaDocBuilder.Table("AktualizacjeStanowiska", "AktS", "Aktualizacje stanowiska", "", new[]
        {
            OptimaDocBuilder.C("AktS_ID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", pk: true),
            OptimaDocBuilder.C("AktS_Hash", "char(64)", "Hash", "NOT NULL"),
            OptimaDocBuilder.C("AktS_Data", "datetime", "Czas aktualizacji", "NOT NULL"),
            OptimaDocBuilder.C("AktS_Stanowisko", "nvarchar(200)", "Stanowisko", "NOT NULL"),
            OptimaDocBuilder.C("AktS_Operator", "nvarchar(200)", "Operator", "NOT NULL"),
        },
        new[] { OptimaDocBuilder.I("AktS_Primary", primary: true, unique: true, "PRIMARY UNIQUE",
                    "Klucz główny", "AktS_ID") },
        []);

    private static XlTableDoc T_Analizy() =>
        OptimaDocBuilder.Table("Analizy", "Anl", "", "", new[] {
            OptimaDocBuilder.C("Anl_Standardowa", "TINYINT", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("Anl_ID", "INTEGER", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("Anl_Nazwa", "VARCHAR(50)", "", "NOT NULL"),
            OptimaDocBuilder.C("Anl_Typ", "TINYINT", "", "NOT NULL"),
            OptimaDocBuilder.C("Anl_Zapytanie", "TEXT", "", "NOT NULL"),
            OptimaDocBuilder.C("Anl_TypObslugiZaznaczen", "TINYINT", "", ""),
            OptimaDocBuilder.C("Anl_TypPrezentacji", "TINYINT", "", "NOT NULL"),
            OptimaDocBuilder.C("Anl_DefinicjaPrezentacji", "TEXT", "", "NOT NULL"),
            OptimaDocBuilder.C("Anl_DefinicjaPrezentacjiWizard", "TEXT", "", ""),
            OptimaDocBuilder.C("Anl_Warunek", "VARCHAR(4096)", "", ""),
            OptimaDocBuilder.C("Anl_WarunekAuto", "VARCHAR(1024)", "", ""),
            OptimaDocBuilder.C("Anl_Timeout", "SMALLINT", "", ""),
            OptimaDocBuilder.C("Anl_Opis", "VARCHAR(1024)", "", ""),
            OptimaDocBuilder.C("Anl_Wersja", "VARCHAR(16)", "", ""),
            OptimaDocBuilder.C("Anl_Autor", "VARCHAR(32)", "", ""),
            OptimaDocBuilder.C("Anl_Haslo", "NVARCHAR(64)", "", ""),
            OptimaDocBuilder.C("Anl_Haslo_chk", "VARCHAR(2)", "", ""),
            OptimaDocBuilder.C("Anl_Layout", "TEXT", "", ""),
            OptimaDocBuilder.C("Anl_Edycja", "VARCHAR(20)", "", ""),
            OptimaDocBuilder.C("Anl_OpeZalId", "INTEGER", "", ""),
            OptimaDocBuilder.C("Anl_TS_Zal", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("Anl_OpeModId", "INTEGER", "", ""),
            OptimaDocBuilder.C("Anl_TS_Mod", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("Anl_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis",
                "NOT NULL CONSTRAINT DF_Anl_OpeModKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("Anl_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis",
                "NOT NULL CONSTRAINT DF_Anl_OpeModNazwisko DEFAULT('')", "''"),
            OptimaDocBuilder.C("Anl_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis",
                "NOT NULL CONSTRAINT DF_Anl_OpeZalKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("Anl_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis",
                "NOT NULL CONSTRAINT DF_Anl_OpeZalNazwisko DEFAULT('')", "''")
        },
        new[] {
            OptimaDocBuilder.I("Anl_Primary", true, true, "PRIMARY UNIQUE", "", "Anl_Standardowa", "Anl_ID"),
            OptimaDocBuilder.I("AnlWgNazwy", false, false, "NONCLUSTERED", "", "Anl_Standardowa", "Anl_Nazwa")
        },
        []);
    /// <summary>
    /// All five key columns are plain NOT NULL integers supplied by the caller, with no identity.
    /// AnPLp holds every key column plus AnP_Lp, so its uniqueness holds whenever the key's does.
    /// Its column order also differs: it starts with AnP_Standardowa and places AnP_Lp before
    /// AnP_AnlID. Rows therefore sort by AnP_Lp within each Standardowa/ProcID/KontID/NadAnlID
    /// group. For example, entries with Lp 1 and 2 under the same parent are ordered 1, 2 whatever
    /// their AnP_AnlID values.
    /// </summary>
    private static XlTableDoc T_AnlPodlaczenia() =>
        OptimaDocBuilder.Table("AnlPodlaczenia", "AnP", "", "", new[] {
            OptimaDocBuilder.C("AnP_ProcID", "INTEGER", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AnP_KontID", "INTEGER", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AnP_Standardowa", "TINYINT", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AnP_NadAnlID", "INTEGER", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AnP_AnlID", "INTEGER", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AnP_Warunek", "VARCHAR(4096)", "", ""),
            OptimaDocBuilder.C("AnP_Lp", "INTEGER", "", ""),
            OptimaDocBuilder.C("AnP_Domyslna", "TINYINT", "", ""),
            OptimaDocBuilder.C("AnP_Edycja", "VARCHAR(20)", "", "")
        },
        new[] {
            OptimaDocBuilder.I("AnP_Primary", true, true, "PRIMARY UNIQUE", "", "AnP_ProcID", "AnP_KontID", "AnP_Standardowa", "AnP_NadAnlID", "AnP_AnlID"),
            OptimaDocBuilder.I("AnPLp", false, true, "UNIQUE NONCLUSTERED", "", "AnP_Standardowa", "AnP_ProcID", "AnP_KontID", "AnP_NadAnlID", "AnP_Lp", "AnP_AnlID")
        },
        []);


    /// <summary>
    /// Both AnU_ID and AnU_Standardowa carry pk: true, and the primary index leads with
    /// AnU_Standardowa, although the identity column AnU_ID already yields distinct values on its
    /// own. AnU_Standardowa is INTEGER here, while the matching column in Analizy is TINYINT.
    /// AnUWgOperatora is unique over operator, Standardowa and analysis, so inserting the triple
    /// (5, 0, 12) a second time is rejected.
    /// </summary>
    private static XlTableDoc T_AnlUlubione() =>
        OptimaDocBuilder.Table("AnlUlubione", "AnU", "", "", new[] {
            OptimaDocBuilder.C("AnU_ID", "INTEGER", "", "IDENTITY(1,1)", "", pk: true),
            OptimaDocBuilder.C("AnU_OpeID", "INTEGER", "", ""),
            OptimaDocBuilder.C("AnU_Standardowa", "INTEGER", "", "", "", pk: true),
            OptimaDocBuilder.C("AnU_AnlID", "INTEGER", "", "")
        },
        new[] {
            OptimaDocBuilder.I("AnU_Primary", true, true, "PRIMARY UNIQUE", "", "AnU_Standardowa", "AnU_ID"),
            OptimaDocBuilder.I("AnUWgOperatora", false, true, "UNIQUE NONCLUSTERED", "", "AnU_OpeID", "AnU_Standardowa", "AnU_AnlID")
        },
        []);

    /// <summary>
    /// Mirrors T_Analizy: a caller-supplied (AnW_Standardowa, AnW_ID) key, the same audit columns
    /// and the same '' defaults for operator code and surname. The difference is that AnWWgNazwy is
    /// unique, so a name may occur only once per AnW_Standardowa value.
    /// </summary>
    private static XlTableDoc T_AnlWstawki() =>
        OptimaDocBuilder.Table("AnlWstawki", "AnW", "", "", new[] {
            OptimaDocBuilder.C("AnW_Standardowa", "TINYINT", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AnW_ID", "INTEGER", "", "NOT NULL", "", pk: true),
            OptimaDocBuilder.C("AnW_Nazwa", "VARCHAR(50)", "", "NOT NULL"),
            OptimaDocBuilder.C("AnW_Tekst", "TEXT", "", "NOT NULL"),
            OptimaDocBuilder.C("AnW_Wersja", "VARCHAR(16)", "", ""),
            OptimaDocBuilder.C("AnW_Autor", "VARCHAR(32)", "", ""),
            OptimaDocBuilder.C("AnW_Haslo", "NVARCHAR(64)", "", ""),
            OptimaDocBuilder.C("AnW_Haslo_chk", "VARCHAR(2)", "", ""),
            OptimaDocBuilder.C("AnW_Edycja", "VARCHAR(20)", "", ""),
            OptimaDocBuilder.C("AnW_OpeZalId", "INTEGER", "", ""),
            OptimaDocBuilder.C("AnW_TS_Zal", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("AnW_OpeModId", "INTEGER", "", ""),
            OptimaDocBuilder.C("AnW_TS_Mod", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("AnW_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_AnW_OpeModKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("AnW_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_AnW_OpeModNazwisko DEFAULT('')", "''"),
            OptimaDocBuilder.C("AnW_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_AnW_OpeZalKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("AnW_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_AnW_OpeZalNazwisko DEFAULT('')", "''")
        },
        new[] {
            OptimaDocBuilder.I("AnW_Primary", true, true, "PRIMARY UNIQUE", "", "AnW_Standardowa", "AnW_ID"),
            OptimaDocBuilder.I("AnWWgNazwy", false, true, "UNIQUE NONCLUSTERED", "", "AnW_Standardowa", "AnW_Nazwa")
        },
        []);

    /// <summary>
    /// The identity column AnZ_AnZID is the only key column. Both secondary indexes are unique over
    /// the same three columns, so either one alone already prevents a repeated (operator,
    /// Standardowa, analysis) triple. They differ only in their leading column, AnZ_OpeID in one
    /// and AnZ_Standardowa then AnZ_AnlID in the other, so rows can be sought either by operator or
    /// by analysis.
    /// </summary>
    private static XlTableDoc T_AnlZakazy() =>
        OptimaDocBuilder.Table("AnlZakazy", "AnZ", "", "", new[] {
            OptimaDocBuilder.C("AnZ_AnZID", "INTEGER", "", "IDENTITY(1,1)", "", pk: true),
            OptimaDocBuilder.C("AnZ_Standardowa", "INTEGER", "", ""),
            OptimaDocBuilder.C("AnZ_AnlID", "INTEGER", "", ""),
            OptimaDocBuilder.C("AnZ_OpeID", "INTEGER", "", "")
        },
        new[] {
            OptimaDocBuilder.I("AnZ_Primary", true, true, "PRIMARY UNIQUE", "", "AnZ_AnZID"),
            OptimaDocBuilder.I("AnZWgOperatora", false, true, "UNIQUE NONCLUSTERED", "", "AnZ_OpeID", "AnZ_Standardowa", "AnZ_AnlID"),
            OptimaDocBuilder.I("AnZWgAnalizy", false, true, "UNIQUE NONCLUSTERED", "", "AnZ_Standardowa", "AnZ_AnlID", "AnZ_OpeID")
        },
        []);

    /// <summary>
    /// Uniqueness of BIB_Serwer and BIB_ConnectionString comes from the inline UNIQUE constraints
    /// in their constraint text, not from index entries, which is why the index array holds only
    /// the primary key. BIB_Token is passed with just three arguments, so it has no constraint or
    /// default text, and it is stored as VARBINARY(256).
    /// </summary>
    private static XlTableDoc T_BackupIBard() =>
        OptimaDocBuilder.Table("BackupIBard", "BIB", "Tabela z listą adresów API IBARD do automatycznego backupu baz danych", "",
            new[] {
                OptimaDocBuilder.C("BIB_BIBId", "INTEGER", "Numer kolejny rekordu", "IDENTITY(1,1) NOT NULL", "", pk: true),
                OptimaDocBuilder.C("BIB_Serwer", "NVARCHAR(256)",
                    "Nazwa serwera z instalacją IBARD", "NOT NULL CONSTRAINT UN_BIB_Serwer UNIQUE"),
                OptimaDocBuilder.C("BIB_ConnectionString", "NVARCHAR(256)",
                    "Adres API IBARD", "NOT NULL CONSTRAINT UN_BIB_ConnectionString UNIQUE"),
                OptimaDocBuilder.C("BIB_Token", "VARBINARY(256)", "Token logowania do IBARD")
            },
            new[] { OptimaDocBuilder.I("BIB_Primary", primary: true, unique: true, "PRIMARY UNIQUE", "", "BIB_BIBId") },
            []);

    /// <summary>
    /// One row per operator and database pair, linked through the two relations R(parent, child,
    /// "1:MANY", join) to Bazy and Operatorzy. BMO_UstawieniaOgolne has the type
    /// "COMPUTED|INTEGER", and its fourth argument holds the expression. The expression adds the 17
    /// INTEGER module columns and yields 0 when the sum is above 0, otherwise 1. None of the
    /// TINYINT flags, which default to 0, take part. For example, all seventeen at 0 gives 1, and
    /// BMO_ModulKP = 1 alone gives 0. A row with only BMO_ModulPodstawowy = 1 still gives 1.
    /// </summary>
    private static XlTableDoc T_BazModulyOperatora() =>
        OptimaDocBuilder.Table("BazModulyOperatora", "BMO", "Tabela z listą modułów operatora dla baz danych", "",
            new[] {
                OptimaDocBuilder.C("BMO_BmoId", "INTEGER", "Numer kolejny rekordu", "IDENTITY(1,1)", "", pk: true),
                OptimaDocBuilder.C("BMO_OpeID", "INTEGER", "Identyfikator operatora którego dotyczy wpis"),
                OptimaDocBuilder.C("BMO_BazID", "INTEGER", "Identyfikator bazy do której dotyczy wpis"),
                OptimaDocBuilder.C("BMO_SerwerKlucza", "NVARCHAR(255)", "Serwer klucza dla operatora i bazy", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulKP", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulKH", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulST", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulFA", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulHA", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulPK", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulPKP", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulANL", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulANLP", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulCRM", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulCRMP", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulKHP", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulSRW", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulOBD", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulKB", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulKBP", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulHAP", "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("BMO_ModulPodstawowy", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulPodstawowy DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulPodstawowyFA", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulPodstawowyFA DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulPodstawowyKP", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulPodstawowyKP DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulPodstawowyPK", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulPodstawowyPK DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulFinanseBasic", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulFinanseBasic DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulFinanseBasicFA", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulFinanseBasicFA DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulFinanseBasicKP", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulFinanseBasicKP DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulFinansePro", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulFinansePro DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulFinanseProKHP", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulFinanseProKHP DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulFinanseProST", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulFinanseProST DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulLogistykaBasic", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulLogistykaBasic DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulLogistykaPro", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulLogistykaPro DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulLogistykaProHAP", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulLogistykaProHAP DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulLogistykaProSRW", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulLogistykaProSRW DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulRetailBasic", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulRetailBasic DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulRetailPro", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulRetailPro DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulRetailProHAP", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulRetailProHAP DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulRetailProSRW", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulRetailProSRW DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulHRBasic", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulHRBasic DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulHRPro", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulHRPro DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulHRProPKP", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulHRProPKP DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulDodatkowyFA", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulDodatkowyFA DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulDodatkowyOW", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulDodatkowyOW DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulDodatkowyCRM", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulDodatkowyCRM DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulDodatkowyOBD", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulDodatkowyOBD DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulDodatkowyKH", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulDodatkowyKH DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_ModulDodatkowyST", "TINYINT", "",
                    "NOT NULL CONSTRAINT DF_BMO_ModulDodatkowyST DEFAULT(0)", "0"),
                OptimaDocBuilder.C("BMO_UstawieniaOgolne", "COMPUTED|INTEGER",
                    "Czy do logowania do bazy mają być brane moduły ogólne operatora, czy dedykowane z tej tabeli",
                    "(case when (((((((((((((((([BMO_ModulKP]+[BMO_ModulKH])+[BMO_ModulST])+[BMO_ModulFA])+[BMO_ModulHA])+[BMO_ModulPK])+[BMO_ModulPKP])+[BMO_ModulANL])+[BMO_ModulANLP])+[BMO_ModulCRM])+[BMO_ModulCRMP])+[BMO_ModulKHP])+[BMO_ModulSRW])+[BMO_ModulOBD])+[BMO_ModulKB])+[BMO_ModulKBP])+[BMO_ModulHAP])>(0) then (0) else (1) end)")
            },
            new[] { OptimaDocBuilder.I("BMO_Primary", primary: true, unique: true, "PRIMARY UNIQUE",
                    "Wg identyfikatora rekordu", "BMO_BmoId") },
            new[] {
                OptimaDocBuilder.R("Bazy", "BazModulyOperatora", "1:MANY", "Baz_BazID = BMO_BazID"),
                OptimaDocBuilder.R("Operatorzy", "BazModulyOperatora", "1:MANY", "Ope_OpeID = BMO_OpeID")
            });

    /// <summary>
    /// Pairs operators with databases under the identity key BPr_BPrID. BPrOperator and BPrBaza are
    /// both unique over the same two columns in opposite order, so each (operator, database) pair
    /// can be stored only once, and lookups can start from either the operator or the database. The
    /// long description escapes its embedded quote with \" inside the C# string. As in
    /// T_BazModulyOperatora, BPr_OpeID and BPr_BazID pass no constraint text, and the two relations
    /// join them to Operatorzy and Bazy.
    /// </summary>
    private static XlTableDoc T_BazPrzypomnienia() =>
        OptimaDocBuilder.Table("BazPrzypomnienia", "BPr", "Tabela z listą zakazów do baz danych",
            "Tabela zawiera informacje przypomnieniach, z jakich baz danych dla danego operatora mają być \" ściągane\" zadania do przypominacza.",
            new[] {
                OptimaDocBuilder.C("BPr_BPrID", "INTEGER", "Numer kolejny rekordu", "IDENTITY(1,1)", "", pk: true),
                OptimaDocBuilder.C("BPr_OpeID", "INTEGER", "Identyfikator operatora któremu zabroniono dostępu do bazy"),
                OptimaDocBuilder.C("BPr_BazID", "INTEGER", "Identyfikator bazy do której zabroniono dostępu operatorowi")
            },
            new[] {
                OptimaDocBuilder.I("BPr_Primary", primary: true, unique: true, "PRIMARY UNIQUE",
                    "Wg identyfikatora rekordu", "BPr_BPrID"),
                OptimaDocBuilder.I("BPrOperator", primary: false, unique: true, "UNIQUE NONCLUSTERED",
                    "Lista przypomnien z baz dla operatora", "BPr_OpeID", "BPr_BazID"),
                OptimaDocBuilder.I("BPrBaza", primary: false, unique: true, "UNIQUE NONCLUSTERED",
                    "Lista zabronionych operatorów w bazie", "BPr_BazID", "BPr_OpeID")
            },
            new[] {
                OptimaDocBuilder.R("Bazy", "BazPrzypomnienia", "1:MANY", "Baz_BazID = BPr_BazID"),
                OptimaDocBuilder.R("Operatorzy", "BazPrzypomnienia", "1:MANY", "Ope_OpeID = BPr_OpeID")
            });
}
