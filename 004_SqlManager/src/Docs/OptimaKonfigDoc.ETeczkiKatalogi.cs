/*
 * Describes part of the configuration database schema as data. Each private static method returns
 * one table description built by OptimaDocBuilder.Table from a table name, a column prefix, a
 * short description, an optional longer note, a column array, an index array, a relations array
 * and the schema name "CDN". Columns come from OptimaDocBuilder.C (name, SQL type, description,
 * constraint text, default value, primary-key flag), and indexes come from OptimaDocBuilder.I
 * (name, primary, unique, kind text, description, then the key columns in order). Relations are
 * tuples from OptimaDocBuilder.R ordered as parent table, child table, cardinality, join
 * condition, so the table being described may be either side.
 */
namespace SqlManager.Docs;

/// <summary>Dokumentacja schematu bazy konfiguracyjnej Comarch ERP Optima.</summary>
internal static partial class OptimaKonfigDoc
{
    // ---- Dokumenty i relacje -----------------------------------------------------------------

    private static XlTableDoc T_DokRelacje() => OptimaDocBuilder.Table(
        "DokRelacje", "DoR", "Tabela wskaźników do skojarzonych dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DoR_DoRId", "INTEGER", "Numer kolejny rekordu", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("DoR_ParentTyp", "SMALLINT", "Typ dokumentu nadrzędnego 750 - dokument obieg dokumentów", "NOT NULL", "", false),
            OptimaDocBuilder.C("DoR_ParentId", "INTEGER", "Id dokumentu nadrzędnego ID z CDN.DokNAG z bazy głównej", "NOT NULL", "", false),
            OptimaDocBuilder.C("DoR_DokumentTyp", "SMALLINT", "Typ dokumentu skojarzonego\n302 Fak. sprzedaży\n301 Fak. zakupu\n305 Paragon\n320 Faktura pro forma\n308 Rezerwacja obiorcy\n309 Zamówienie dostawcy\n322 Faktura wewnętrzna sprzedaży\n321 Faktura wewnętrzna zakupu\n350 Faktura rolnik ryczałtowy\n345 Tax Free\n306 Wydanie zewnętrzne\n307 Przyjęcie zewnętrzne\n304 Rozchód wewnętrzny\n303 Przyjęcie wewnętrzne\n312 Przesunięcie między-magazynowe\n310 Bilnas otwarcia magazynu\n311 Arkusz inwentaryzacyjny\n317 Przyjęcie wewnętrzne produktu\n318 Rozchód wewnętrzny produktu\n314 Wydanie kaucji\n313 Przyjęcie kaucji\n700 Kontakt CRM\n999 Rejestr VAT\n900 Zlecenie serwisowe", "NOT NULL", "", false),
            OptimaDocBuilder.C("DoR_DokumentId", "INTEGER", "Id dokumentu skojarzonego\nTo, do jakiej tabeli odwołuje się ten klucz obcy zależne jest od TypDokumentu\n\nDokumenty magazynowe CDN.Tranag\n\nDokumenty serwisowe CDN.SrsZlecenia\n\nDokumnety Rej VAT CDN.VatNag\n\nDokumenty CRM CDN.CRMKontakty", "NOT NULL", "", false),
            OptimaDocBuilder.C("DoR_Flaga", "SMALLINT", "0-dodany przez operatora; 1-dodany przez program", "NOT NULL", "", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("DoR_Primary", primary: true, unique: true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "DoR_DoRId"),
            OptimaDocBuilder.I("DoSDokument", primary: false, unique: false, "NONCLUSTERED", "Klucz obcy do skojarzonego dokumentu", "DoR_DokumentTyp", "DoR_DokumentId"),
            OptimaDocBuilder.I("DosParent", primary: false, unique: false, "NONCLUSTERED", "Klucz obcy do dokumentu", "DoR_ParentTyp", "DoR_ParentId", "DoR_DoRId"),
            OptimaDocBuilder.I("DoRUniqueDok", primary: false, unique: true, "UNIQUE NONCLUSTERED", "", "DoR_Flaga", "DoR_ParentTyp", "DoR_ParentId", "DoR_DokumentTyp", "DoR_DokumentId")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    // ---- E-teczki pracownicze -----------------------------------------------------------------

    private static XlTableDoc T_ETeczki() => OptimaDocBuilder.Table(
        "ETeczki", "ETE", "Ewidencja dokumentów pracowników", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ETE_EteId", "INTEGER", "Id prawa trzeciego", "NOT NULL IDENTITY(1,1)", "", isPk: true), 
            OptimaDocBuilder.C("ETE_Nazwa", "NVARCHAR(256)", "Nazwa", "NOT NULL", "", false), 
            OptimaDocBuilder.C("ETE_Domyslna", "INTEGER", "Domyślna", "NOT NULL", "", false)
        },
        new XlIndexDoc[] 
        {
            OptimaDocBuilder.I("PK_ETE_EteId", primary: true, unique: true, "PRIMARY UNIQUE", "Klucz główny", "ETE_EteId")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    /// <summary>
    /// Builds the description of the table that stores certificates of operators for the employee
    /// document register. Five columns are listed, and only the identity key ETC_EtcId carries a
    /// primary-key flag and an index. ETC_OpeId and ETC_Thumbprint are plain NOT NULL columns with
    /// no index, so a thumbprint may repeat for different rows. The relations array is empty, so
    /// the operator link exists only in the column description text. Unlike ETE_EteId in T_ETeczki,
    /// the identity column's constraint text here is just "IDENTITY(1,1)", and the documented text
    /// is reproduced exactly as passed.
    /// </summary>
    private static XlTableDoc T_ETeczkiCertyfikaty() => OptimaDocBuilder.Table(
        "ETeczkiCertyfikaty", "ETC", "Certyfikaty operatorów do ewidencji dokumentów pracowników", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ETC_EtcId", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", isPk: true), 
            OptimaDocBuilder.C("ETC_OpeId", "INTEGER", "Identyfikator operatora", "NOT NULL", "", false), 
            OptimaDocBuilder.C("ETC_Nazwa", "NVARCHAR(256)", "Przyjazna nazwa certyfikatu", "NOT NULL", "", false), 
            OptimaDocBuilder.C("ETC_Thumbprint", "NVARCHAR(256)", "Odcisk palca certyfikatu", "NOT NULL", "", false), 
            OptimaDocBuilder.C("ETC_Podpis", "INTEGER", "Podpis", "NOT NULL", "", false)
        },
        new XlIndexDoc[] 
        {
            OptimaDocBuilder.I("PK_ETC_EtcId", primary: true, unique: true, "PRIMARY UNIQUE", "Klucz główny", "ETC_EtcId")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    // ---- Filtry, grupy, informacje, katalogi -----------------------------------------------------------------

    private static XlTableDoc T_Filtry() => OptimaDocBuilder.Table(
        "Filtry", "FIL", "Tabela filtrów globalnych do list",
        "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("FIL_ProcID", "INTEGER", "Identyfikator procedury", "", "", isPk: true),
            OptimaDocBuilder.C("FIL_ListaID", "INTEGER", "Identyfikator listy w ramach procedury", "", "", true),
            OptimaDocBuilder.C("FIL_Lp", "SMALLINT", "Liczba porządkowa filtra - numeracja wewnątrz pary (procedura,lista)", "", "", true),
            OptimaDocBuilder.C("FIL_StaTyp", "SMALLINT", "GID stanowiska - typ", "", "", true),
            OptimaDocBuilder.C("FIL_StaFirma", "INTEGER", "GID stanowiska - firma", "", "", true),
            OptimaDocBuilder.C("FIL_StaNumer", "INTEGER", "GID stanowiska - numer", "", "", true),
            OptimaDocBuilder.C("FIL_StaLp", "SMALLINT", "GID stanowiska - lp", "", "", false),
            OptimaDocBuilder.C("FIL_Nazwa", "NVARCHAR(254)", "Nazwa filtra", "", "", false),
            OptimaDocBuilder.C("FIL_FiltrSym", "NVARCHAR(MAX)", "Zapis symboliczny filtra", "", "", false),
            OptimaDocBuilder.C("FIL_FiltrSQL", "NVARCHAR(MAX)", "Filtr w wersji baz SQL", "", "", false),
            OptimaDocBuilder.C("FIL_FiltrISAM", "NVARCHAR(MAX)", "Filtr w wersji baz plikowych", "", "", false),
            OptimaDocBuilder.C("FIL_Domyslny", "TINYINT", "Czy filtr jest domyślny", "NOT NULL", "", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("FIL_Primary", true, true, "PRIMARY UNIQUE", "Klucz podstawowy", "FIL_ProcID", "FIL_ListaID", "FIL_Lp", "FIL_StaTyp", "FIL_StaFirma", "FIL_StaNumer")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    /// <summary>
    /// Builds the description of the shared table of auxiliary lists, where Gru_Typ selects which
    /// list a row belongs to (the codes are listed in that column's text). The unique index
    /// GruNazwa covers (Gru_Typ, Gru_Nazwa), so uniqueness holds only within one list: a name used
    /// once with type 31 and once with type 32 is accepted, but the same name twice with type 31
    /// violates the index. For columns with a named DEFAULT constraint, the constraint text and the
    /// separate default argument ("''") state the same value twice, so a changed default must be
    /// edited in both places.
    /// </summary>
    private static XlTableDoc T_Grupy() => OptimaDocBuilder.Table(
        "Grupy", "Gru", "Tabela z listami pomocniczymi",
        "Tabela zawiera listy pomocnicze:\n- grupy kontrahentów\n- grupy środków trwałych\n- nazwy rejestrów Vat\n- jednostki miary",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Gru_GruID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("Gru_Typ", "SMALLINT", "Typ listy pomocniczej\n1 - Rejestry zakupów\n2 - Rejestry sprzedaży\n11- Grupy środów trwałych\n12 - Grupy wartości niematerialnych\n21- Bufory księgowań\n31 - Grupy kontrahentów\n32 - Jednostki miar", "NOT NULL", "", false),
            OptimaDocBuilder.C("Gru_Nazwa", "NVARCHAR(32)", "Nazwa rejestru, grupy", "NOT NULL", "", false),
            OptimaDocBuilder.C("Gru_Opis", "NVARCHAR(128)", "Opis rejestru, grupy", "NOT NULL", "", false),
            OptimaDocBuilder.C("Gru_Flaga", "SMALLINT", "flaga", "", "", false),
            OptimaDocBuilder.C("Gru_NazwaPEF", "NVARCHAR(20)", "Nazwa w PEF", "NOT NULL CONSTRAINT DF_Gru_NazwaPEF DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Gru_KontoWn", "NVARCHAR(50)", "Konto księgowe Wn", "NULL", "", false),
            OptimaDocBuilder.C("Gru_KontoMa", "NVARCHAR(50)", "Konto księgowe Ma", "NULL", "", false),
            OptimaDocBuilder.C("Gru_OpeZalID", "INTEGER", "Identyfikator operatora dodającego grupę", "", "", false),
            OptimaDocBuilder.C("Gru_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("Gru_TS_Zal", "DATETIME", "Time Stamp utworzenia grupy Pole to występuje na serwerze MS SQL", "", "", false),
            OptimaDocBuilder.C("Gru_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego grupę", "NOT NULL CONSTRAINT DF_Gru_OpeZalKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Gru_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego grupę", "NOT NULL CONSTRAINT DF_Gru_OpeZalNazwisko DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Gru_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego grupę", "", "", false),
            OptimaDocBuilder.C("Gru_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("Gru_TS_Mod", "DATETIME", "Time Stamp ostatniej modyfikacji grupy Pole to występuje na serwerze MS SQL", "", "", false),
            OptimaDocBuilder.C("Gru_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego grupę", "NOT NULL CONSTRAINT DF_Gru_OpeModKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Gru_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego grupę", "NOT NULL CONSTRAINT DF_Gru_OpeModNazwisko DEFAULT('')", "''", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("Gru_Primary", true, true, "PRIMARY UNIQUE", "Wg numeru rekordu", "Gru_GruID"),
            OptimaDocBuilder.I("GruNazwa", false, true, "UNIQUE NONCLUSTERED", "Według nazwy w ramach listy", "Gru_Typ", "Gru_Nazwa")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    /// <summary>
    /// Builds the description of the history of downloaded indicator values. Every column besides
    /// the identity key is NOT NULL, and the only index is the primary key on HPW_HPWID, so nothing
    /// here stops two rows with the same HPW_Nazwa and HPW_ObowiazujeOd. Each row pairs one value
    /// with the date it was imported and the start of its validity period. HPW_Wartosc is
    /// documented as NVARCHAR(256) text, not as a number, so the schema keeps values in textual
    /// form. The relations array is empty.
    /// </summary>
    private static XlTableDoc T_HistoriaPobieraniaWskaznikow() => OptimaDocBuilder.Table(
        "HistoriaPobieraniaWskaznikow", "HPW", "Tabela historii pobierania wskaznikow", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("HPW_HPWID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("HPW_DataImportu", "DATETIME", "Data importu danej wartości wskaźnika", "NOT NULL", "", false),
            OptimaDocBuilder.C("HPW_Nazwa", "NVARCHAR(1024)", "Nazwa wskaźnika", "NOT NULL", "", false),
            OptimaDocBuilder.C("HPW_Wartosc", "NVARCHAR(256)", "Wartość wskaźnika", "NOT NULL", "", false),
            OptimaDocBuilder.C("HPW_ObowiazujeOd", "DATETIME", "Początek okresu obowiązywania danej wartości wskaźnika", "NOT NULL", "", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("HPW_Primary", true, true, "PRIMARY UNIQUE", "Klucz podstawowy", "HPW_HPWID")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    /// <summary>
    /// Builds the description of information branches, one of the three tables in this partial
    /// class with a non-empty relations array: one Informacje row relates to many OpeInformacje
    /// rows through Inf_InfId = OpI_InfId. The unique index InfKod covers (Inf_TypInformacji,
    /// Inf_Kod), so one code may exist once for type 1 and once for type 2. InfLp on (Inf_ModulId,
    /// Inf_Lp) is not unique, so the order number within a module is indexed but not enforced.
    /// Which table Inf_WkDId points to depends on Inf_TypWykresu: 0 or 1, as the column text
    /// states.
    /// </summary>
    private static XlTableDoc T_Informacje() => OptimaDocBuilder.Table(
        "Informacje", "Inf", "Gałęzie informacji",
        "Tabela przechowuje informacje o gałęziach informacji (przyporządkowanie wykresu i terminu do gałęzi informacyjnej).",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Inf_InfId", "INTEGER", "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("Inf_TypInformacji", "TINYINT", "Typ informacji: dla okna Today lub dla powiadomień\n1 - Today\n2 - Powiadomienia", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_TypDefinicji", "TINYINT", "Typ gałęzi\n0 - CDN\n1 - użytkownika", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_Kod", "VARCHAR(20)", "Kod informacji", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_Nazwa", "NVARCHAR(50)", "Nazwa informacji Nazwa wyświetlana w drzewie informacyjnym", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_ModulId", "TINYINT", "Identyfikator modułu\n1 - KB\n2 - FA\n3 - KP\n4 - KH\n5 - ST\n6 - MAG\n7 - PL\n8 - ANL", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_Lp", "INTEGER", "Numer kolejny w ramach modułu", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_TmiId", "INTEGER", "Id terminu użytkownika", "", "", false),
            OptimaDocBuilder.C("Inf_TmiIdDomyslny", "INTEGER", "Identyfikator terminu domyślnego dla danej informacji", "", "", false),
            OptimaDocBuilder.C("Inf_TerminDomyslny", "TINYINT", "Flaga Tak/Nie", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_TypWykresu", "TINYINT", "Typ wykresu (standardowy lub użytkownika)\n0-standardowy (CDN)\n1-użytkownika", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_WkDId", "INTEGER", "Identyfikator wykresu\nJeśli TypWykresu=0 - wskaźnik do WkrDefinicje (cdn_wykr.tps);\nJeśli TypWykresu=1 - wskaźnik do WkrDefinicje2;", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_ProcId", "INTEGER", "Identyfikator procedury", "", "", false),
            OptimaDocBuilder.C("Inf_OpeZalID", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false),
            OptimaDocBuilder.C("Inf_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("Inf_TS_Zal", "DATETIME", "TimeStamp wprowadzenia zapisu Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false),
            OptimaDocBuilder.C("Inf_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("Inf_TS_Mod", "DATETIME", "TimeStamp modyfikacji zapisu Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
            OptimaDocBuilder.C("Inf_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_Inf_OpeModKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Inf_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_Inf_OpeModNazwisko DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Inf_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_Inf_OpeZalKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Inf_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_Inf_OpeZalNazwisko DEFAULT('')", "''", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("Inf_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu Unikalny indeks wg identyfikatora rekordu. Wykorzystywany we wszelkich relacjach typu 1:MANY", "Inf_InfId"),
            OptimaDocBuilder.I("InfLp", false, false, "NONCLUSTERED", "Lp w ramach modułu", "Inf_ModulId", "Inf_Lp"),
            OptimaDocBuilder.I("InfKod", false, true, "UNIQUE NONCLUSTERED", "Wg kodu informacji", "Inf_TypInformacji", "Inf_Kod")
        },
        relations: new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("Informacje", "OpeInformacje", "1:MANY", "Inf_InfId = OpI_InfId")
        }, "CDN");

    /// <summary>
    /// Builds the description of document catalogue definitions. The unique index KtlSymbol covers
    /// Ktl_Symbol alone, so a symbol is unique across all catalogues, not per process scheme held
    /// in Ktl_SSID. Ktl_Domyslny defaults to 0 through the named constraint DF_Ktl_Domyslny, and
    /// the matching default argument "0" repeats that value, so both must change together.
    /// Ktl_IBard24 is NOT NULL while Ktl_IBard24Id may be empty. The timestamp columns Ktl_TS_Zal
    /// and Ktl_TS_Mod are NOT NULL, whereas the operator and workstation identifiers are left
    /// unconstrained. The relations array is empty.
    /// </summary>
    private static XlTableDoc T_Katalogi() => OptimaDocBuilder.Table(
        "Katalogi", "Ktl", "Definicje katalogów dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("Ktl_KtlId", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("Ktl_SSID", "INTEGER", "ID schematu procesu obiegu dokumentów", "", "", false),
            OptimaDocBuilder.C("Ktl_Symbol", "VARCHAR(20)", "Symbol dziennika Symbol dziennika księgowego", "NOT NULL", "", false),
            OptimaDocBuilder.C("Ktl_Nazwa", "NVARCHAR(50)", "Nazwa cząstkowego dziennika księgowego", "NOT NULL", "", false),
            OptimaDocBuilder.C("Ktl_IBard24", "NVARCHAR(255)", "Nazwa katalogu na iBard24", "NOT NULL", "", false),
            OptimaDocBuilder.C("Ktl_IBard24Id", "BIGINT", "Id pliku w IBard24", "", "", false),
            OptimaDocBuilder.C("Ktl_Domyslny", "TINYINT", "Czy dany katalog jest katalogiem domyślnym", "NOT NULL CONSTRAINT DF_Ktl_Domyslny DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("Ktl_Numeracja", "NVARCHAR(5)", "Symbol w numeracji", "", "", false),
            OptimaDocBuilder.C("Ktl_OpeZalID", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false),
            OptimaDocBuilder.C("Ktl_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("Ktl_TS_Zal", "DATETIME", "TimeStamp wprowadzenia zapisu TimeStamp wprowadzenia - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false),
            OptimaDocBuilder.C("Ktl_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false),
            OptimaDocBuilder.C("Ktl_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
            OptimaDocBuilder.C("Ktl_TS_Mod", "DATETIME", "TimeStamp zmodyfikowania zapisu TimeStamp modyfikacji - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false),
            OptimaDocBuilder.C("Ktl_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_Ktl_OpeModKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Ktl_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_Ktl_OpeModNazwisko DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Ktl_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_Ktl_OpeZalKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("Ktl_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_Ktl_OpeZalNazwisko DEFAULT('')", "''", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("Ktl_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "Ktl_KtlId"),
            OptimaDocBuilder.I("KtlSymbol", false, true, "UNIQUE NONCLUSTERED", "Według symbolu katalogu", "Ktl_Symbol")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    /// <summary>
    /// Builds the description of per-operator access restrictions on document catalogues. The
    /// unique index KtZKatalog on (KtZ_KtlId, KtZ_OpeId) allows at most one restriction row for
    /// each catalogue and operator pair, so all six restrictions for that pair sit in one row. Each
    /// TINYINT column holds a separate NOT NULL ban: adding, viewing, changing own entries,
    /// changing others' entries, deleting own entries and deleting others' entries. No relation
    /// tuple connects KtZ_KtlId to Katalogi or KtZ_OpeId to an operator table, so those links
    /// appear only in the column descriptions and index names.
    /// </summary>
    private static XlTableDoc T_KatalogZakazy() => OptimaDocBuilder.Table(
        "KatalogZakazy", "KtZ", "Zakazy dostępu do katalogów dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("KtZ_KtZId", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("KtZ_KtlId", "INTEGER", "Identyfikator dziennika", "NOT NULL", "", false),
            OptimaDocBuilder.C("KtZ_OpeId", "INTEGER", "Identyfikator operatora", "NOT NULL", "", false),
            OptimaDocBuilder.C("KtZ_Dodawanie", "TINYINT", "Zakaz dodawania zapisów w dzienniku cząstkowym", "NOT NULL", "", false),
            OptimaDocBuilder.C("KtZ_Podglad", "TINYINT", "Zakaz podglądu zapisów w dzienniku cząstkowym", "NOT NULL", "", false),
            OptimaDocBuilder.C("KtZ_ZmianaWlas", "TINYINT", "Zakaz zmiany własnych zapisów w dzienniku cząstkowym", "NOT NULL", "", false),
            OptimaDocBuilder.C("KtZ_ZmianaInne", "TINYINT", "Zakaz zmiany cudzych zapisów w dzienniku cząstkowym", "NOT NULL", "", false),
            OptimaDocBuilder.C("KtZ_KasowanieWlas", "TINYINT", "Zakaz kasowania własnych zapisów w dzienniku cząstkowym", "NOT NULL", "", false),
            OptimaDocBuilder.C("KtZ_KasowanieInne", "TINYINT", "Zakaz kasowania cudzych zapisów w dzienniku cząstkowym", "NOT NULL", "", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("KtZ_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "KtZ_KtZId"),
            OptimaDocBuilder.I("KtZKatalog", false, true, "UNIQUE NONCLUSTERED", "Według katalogu", "KtZ_KtlId", "KtZ_OpeId")
        },
        relations: System.Array.Empty<(string, string, string, string)>(), "CDN");

    // ---- Atrybuty -----------------------------------------------------------------

    private static XlTableDoc T_KAtrybuty() => OptimaDocBuilder.Table(
        "KAtrybuty", "KAW", "Lista atrybutów w konfiguracji", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("KAW_KAWId", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("KAW_BazId", "INTEGER", "Klucz obcy do tabeli Bazy", "NOT NULL", "", false),
            OptimaDocBuilder.C("KAW_KAKId", "INTEGER", "Klucz obcy do klasy atrybutu", "NOT NULL", "", false),
            OptimaDocBuilder.C("KAW_Rok", "SMALLINT", "Rok Rok do którego odnosi się wartośc atrybutu", "NOT NULL", "", false),
            OptimaDocBuilder.C("KAW_Miesiac", "TINYINT", "Miesiąc Miesiąc do którego odnosi się wartośc atrybutu", "NOT NULL", "", false),
            OptimaDocBuilder.C("KAW_Wartosc", "NVARCHAR(255)", "Wartość atrybutu", "NOT NULL", "", false),
            OptimaDocBuilder.C("KAW_OpeId", "INTEGER", "Operator modyfikujący", "", "", false),
            OptimaDocBuilder.C("KAW_TStamp", "DATETIME", "Data i czas modyfikacji wartości", "NOT NULL", "", false),
            OptimaDocBuilder.C("KAW_Aktualny", "TINYINT", "Dodatkowe pole wskazujące na najstarszy historyczny zapis", "NOT NULL", "", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("KAW_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "KAW_KAWId"),
            OptimaDocBuilder.I("KAWBazId", false, false, "NONCLUSTERED", "", "KAW_BazId", "KAW_KAKId", "KAW_Rok", "KAW_Miesiac", "KAW_Aktualny"),
            OptimaDocBuilder.I("KAWKAKId", false, false, "NONCLUSTERED", "", "KAW_KAKId"),
            OptimaDocBuilder.I("KAWOpeId", false, false, "NONCLUSTERED", "Klucz obcy do tabeli operatorzy", "KAW_OpeId")
        },
        relations: new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("Bazy", "KAtrybuty", "1:MANY", "Baz_BazID = KAW_BazId"),
            OptimaDocBuilder.R("KAtrybutyKlasy", "KAtrybuty", "1:MANY", "KAK_KAKId = KAW_KAKId")
        }, "CDN");

    /// <summary>
    /// Builds the description of attribute groups, the top of a chain described here and in
    /// T_KAtrybuty. The relation ties one group to many rows of KAtrybutyKlasy through KAG_KAGId =
    /// KAK_KAGId. T_KAtrybuty declares KAtrybutyKlasy as the parent of KAtrybuty, so each attribute
    /// value points to a class and each class to a group. The unique index KaGNazwa makes
    /// KAG_Nazwa, at most twenty characters, distinct across all groups. Its description argument
    /// is an empty string, as it is for two indexes in T_KAtrybuty. The table has only these two
    /// columns.
    /// </summary>
    private static XlTableDoc T_KAtrybutyGrupy() => OptimaDocBuilder.Table(
        "KAtrybutyGrupy", "KAG", "Grupy atrybutów w konfiguracji", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("KAG_KAGId", "INTEGER", "Identyfikator", "IDENTITY(1,1)", "", isPk: true),
            OptimaDocBuilder.C("KAG_Nazwa", "NVARCHAR(20)", "Nazwa grupy atrybutów", "NOT NULL", "", false)
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("KAG_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "KAG_KAGId"),
            OptimaDocBuilder.I("KaGNazwa", false, true, "UNIQUE NONCLUSTERED", "", "KAG_Nazwa")
        },
        relations: new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("KAtrybutyGrupy", "KAtrybutyKlasy", "1:MANY", "KAG_KAGId = KAK_KAGId")
        }, "CDN");

}
