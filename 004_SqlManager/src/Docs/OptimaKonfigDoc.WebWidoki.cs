/*
 * Describes, as data, a group of tables in the Optima_konfig configuration database: print
 * definitions and print sets, the web action, task, subtask, log and view-settings tables, the
 * standard view name and column tables, and background jobs. Each table has its own parameterless
 * method. That method passes a table name, a column prefix, a column list, an index list and an
 * optional relation list to OptimaDocBuilder.Table, with owner "CDN" on every table. The methods
 * keep no state, and every call runs the builders again. Where a relation links two tables that
 * are both described here, it is written out in both methods, so a change to one string should be
 * mirrored in the other.
 */
namespace SqlManager.Docs;

/// <summary>
/// Dokumentacja schematu bazy Optima_konfig (konfiguracja systemu)
/// </summary>
internal static partial class OptimaKonfigDoc
{
    #region Tabele

    /// <summary>
    /// The primary key has two columns, WdZ_Standardowy and WdZ_ID, so both carry the key flag, and
    /// the same WdZ_ID may appear once for each WdZ_Standardowy value. WdZWgNazwy is declared
    /// unique, but it ends with both key columns, so it can never reject a row the primary key
    /// allows. For example, two sets with the same WdZ_Rodzaj, WdZ_Standardowy and WdZ_Nazwa but
    /// IDs 5 and 6 are both accepted. Its column order serves lookups by kind, then standard flag,
    /// then name.
    /// </summary>
    private static XlTableDoc T_WdrZestawy() => OptimaDocBuilder.Table("WdrZestawy", "WdZ", "", "",
        columns:
        [
            OptimaDocBuilder.C("WdZ_Standardowy", "TINYINT", "", "NOT NULL", "", true),
            OptimaDocBuilder.C("WdZ_ID", "INTEGER", "", "NOT NULL", "", true),
            OptimaDocBuilder.C("WdZ_Nazwa", "VARCHAR(50)", "", "NOT NULL"),
            OptimaDocBuilder.C("WdZ_Rodzaj", "TINYINT", "", "NOT NULL"),
            OptimaDocBuilder.C("WdZ_Warunek", "VARCHAR(4096)"),
            OptimaDocBuilder.C("WdZ_WarunekAuto", "VARCHAR(1024)"),
            OptimaDocBuilder.C("WdZ_Opis", "VARCHAR(1024)"),
            OptimaDocBuilder.C("WdZ_Wersja", "VARCHAR(16)"),
            OptimaDocBuilder.C("WdZ_Autor", "VARCHAR(32)"),
            OptimaDocBuilder.C("WdZ_Haslo", "NVARCHAR(64)"),
            OptimaDocBuilder.C("WdZ_Haslo_chk", "VARCHAR(2)"),
            OptimaDocBuilder.C("WdZ_Edycja", "VARCHAR(20)"),
            OptimaDocBuilder.C("WdZ_KopiaEl", "TINYINT", "", "NOT NULL CONSTRAINT DF_WdZ_KopiaEl DEFAULT(0)", "0"),
            OptimaDocBuilder.C("WdZ_KopiaElGdzie", "TINYINT", "", "NOT NULL CONSTRAINT DF_WdZ_KopiaElGdzie DEFAULT(0)", "0"),
            OptimaDocBuilder.C("WdZ_PodpisCyfrowy", "TINYINT", "", "NOT NULL CONSTRAINT DF_WdZ_PodpisCyfrowy DEFAULT(0)", "0"),
            OptimaDocBuilder.C("WdZ_OpeZalId", "INTEGER"),
            OptimaDocBuilder.C("WdZ_TS_Zal", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("WdZ_OpeModId", "INTEGER"),
            OptimaDocBuilder.C("WdZ_TS_Mod", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("WdZ_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WdZ_OpeModKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("WdZ_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_WdZ_OpeModNazwisko DEFAULT('')", "''"),
            OptimaDocBuilder.C("WdZ_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WdZ_OpeZalKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("WdZ_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_WdZ_OpeZalNazwisko DEFAULT('')", "''")
        ],
        indexes:
        [
            OptimaDocBuilder.I("WdZ_Primary", true, true, "PRIMARY UNIQUE", "", "WdZ_Standardowy", "WdZ_ID"),
            OptimaDocBuilder.I("WdZWgNazwy", false, true, "UNIQUE NONCLUSTERED", "", "WdZ_Rodzaj", "WdZ_Standardowy", "WdZ_Nazwa", "WdZ_ID")
        ], owner: "CDN");
    /// <summary>
    /// The only index is the primary key on the identity column Act_ActID, so the database numbers
    /// rows from 1 in steps of 1. No relations are recorded, even though Act_OpeID is required.
    /// Act_EndTime and Act_Result are the only nullable columns, while the type, data and operator
    /// columns are NOT NULL.
    /// </summary>
    private static XlTableDoc T_Web_Actions() => OptimaDocBuilder.Table("Web_Actions", "Act", "Web_Actions", "",
        columns:
        [
            OptimaDocBuilder.C("Act_ActID", "bigint", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("Act_Type", "nvarchar(max)", "", "NOT NULL"),
            OptimaDocBuilder.C("Act_Data", "nvarchar(max)", "", "NOT NULL"),
            OptimaDocBuilder.C("Act_OpeID", "int", "", "NOT NULL"),
            OptimaDocBuilder.C("Act_EndTime", "datetime2"),
            OptimaDocBuilder.C("Act_Result", "nvarchar(max)")
        ],
        indexes:
        [
            OptimaDocBuilder.I("PK_Web_Actions", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "Act_ActID")
        ], owner: "CDN");
    /// <summary>
    /// Web_Subtasks sits between Web_Tasks and Web_SubtasksLogs, so it lists both relations: it is
    /// the many side of Tas_TasID = STa_TasID and the one side of Sta_StaID = STL_StaID. The key
    /// column is spelled Sta_StaID in the column list, the primary index, the log relation here and
    /// the relation in T_Web_SubtasksLogs, so a rename has to touch all four strings. The indexes
    /// on STa_DatabaseGuid and STa_TasID are non-unique, so many subtasks may share one task or one
    /// database GUID. Start and end times are nullable, while creation time, status, command and
    /// JSON payload are required.
    /// </summary>
    private static XlTableDoc T_Web_Subtasks() => OptimaDocBuilder.Table("Web_Subtasks", "STa", "Web_Subtasks", "",
        columns:
        [
            OptimaDocBuilder.C("Sta_StaID", "BIGINT", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("STa_TasID", "BIGINT", "", "NOT NULL"),
            OptimaDocBuilder.C("STa_CreationDateTime", "datetime", "", "NOT NULL"),
            OptimaDocBuilder.C("STa_StartDateTime", "datetime"),
            OptimaDocBuilder.C("STa_EndDateTime", "datetime"),
            OptimaDocBuilder.C("STa_DatabaseGuid", "uniqueidentifier", "", "NOT NULL"),
            OptimaDocBuilder.C("STa_CommandName", "nvarchar(max)", "", "NOT NULL"),
            OptimaDocBuilder.C("STa_JsonData", "nvarchar(max)", "", "NOT NULL"),
            OptimaDocBuilder.C("STa_InstanceAction", "bit", "", "NOT NULL"),
            OptimaDocBuilder.C("STa_Status", "int", "", "NOT NULL"),
            OptimaDocBuilder.C("STa_GroupLabel", "nvarchar(max)")
        ],
        indexes:
        [
            OptimaDocBuilder.I("STaS_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "Sta_StaID"),
            OptimaDocBuilder.I("IX_STa_DatabaseGuid", false, false, "NONCLUSTERED", "", "STa_DatabaseGuid"),
            OptimaDocBuilder.I("IX_STa_TasID", false, false, "NONCLUSTERED", "", "STa_TasID")
        ],
        relations:
        [
            OptimaDocBuilder.R("Web_Tasks", "Web_Subtasks", "1:MANY", "Tas_TasID = STa_TasID"),
            OptimaDocBuilder.R("Web_Subtasks", "Web_SubtasksLogs", "1:MANY", "Sta_StaID = STL_StaID")
        ], owner: "CDN");
    /// <summary>
    /// Holds many log rows per subtask through STL_StaID, and the relation string repeats the one
    /// in T_Web_Subtasks word for word. IX_STL_StaID is non-unique, which fits that one-to-many
    /// link. Apart from the identity key, whose values the database assigns, all three columns are
    /// NOT NULL, so every log row records its subtask, message and level.
    /// </summary>
    private static XlTableDoc T_Web_SubtasksLogs() => OptimaDocBuilder.Table("Web_SubtasksLogs", "STL", "Web_SubtasksLogs", "",
        columns:
        [
            OptimaDocBuilder.C("STL_STLID", "BIGINT", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("STL_StaID", "BIGINT", "", "NOT NULL"),
            OptimaDocBuilder.C("STL_Message", "nvarchar(max)", "", "NOT NULL"),
            OptimaDocBuilder.C("STL_LogLevel", "int", "", "NOT NULL")
        ],
        indexes:
        [
            OptimaDocBuilder.I("STL_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "STL_STLID"),
            OptimaDocBuilder.I("IX_STL_StaID", false, false, "NONCLUSTERED", "", "STL_StaID")
        ],
        relations:
        [
            OptimaDocBuilder.R("Web_Subtasks", "Web_SubtasksLogs", "1:MANY", "Sta_StaID = STL_StaID")
        ], owner: "CDN");
    /// <summary>
    /// Web_Tasks is the parent of Web_Subtasks. Its only relation is the one-to-many link on
    /// Tas_TasID, which is also listed in T_Web_Subtasks. The schema keeps a required Tas_Deleted
    /// bit next to a nullable Tas_DeletedDate, and both IX_Tas_Deleted and IX_Tas_OperatorId are
    /// non-unique. Tas_ExpectedSubtaskNumber is NOT NULL with a default of 1, so a task inserted
    /// without that column is stored with the value 1.
    /// </summary>
    private static XlTableDoc T_Web_Tasks() => OptimaDocBuilder.Table("Web_Tasks", "Tas", "Web_Tasks", "",
        columns:
        [
            OptimaDocBuilder.C("Tas_TasID", "BIGINT", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("Tas_CreatedDate", "datetime", "", "NOT NULL"),
            OptimaDocBuilder.C("Tas_EndDate", "datetime"),
            OptimaDocBuilder.C("Tas_OperatorId", "int", "", "NOT NULL"),
            OptimaDocBuilder.C("Tas_DeletedDate", "datetime"),
            OptimaDocBuilder.C("Tas_Deleted", "bit", "", "NOT NULL"),
            OptimaDocBuilder.C("Tas_Cancelled", "bit", "", "NOT NULL"),
            OptimaDocBuilder.C("Tas_ActionIndex", "int", "", "NOT NULL"),
            OptimaDocBuilder.C("Tas_ActionParams", "nvarchar(max)"),
            OptimaDocBuilder.C("Tas_ExpectedSubtaskNumber", "int", "", "NOT NULL CONSTRAINT DF_Tas_ExpectedSubtaskNumber DEFAULT 1")
        ],
        indexes:
        [
            OptimaDocBuilder.I("Tas_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "Tas_TasID"),
            OptimaDocBuilder.I("IX_Tas_Deleted", false, false, "NONCLUSTERED", "", "Tas_Deleted"),
            OptimaDocBuilder.I("IX_Tas_OperatorId", false, false, "NONCLUSTERED", "", "Tas_OperatorId")
        ],
        relations:
        [
            OptimaDocBuilder.R("Web_Tasks", "Web_Subtasks", "1:MANY", "Tas_TasID = STa_TasID")
        ], owner: "CDN");
    /// <summary>
    /// Stores settings text keyed by VSe_Key and an optional operator ID; because VSe_OpeID is
    /// nullable, a row may have no operator at all. IX_VSe_Key_OpeID puts the key first, so it
    /// serves lookups by key alone or by key and operator. The index is not unique, so the schema
    /// does not stop two rows with the same key and operator. VSe_Key is capped at 450 Unicode
    /// characters, which is at most 900 bytes in the index key.
    /// </summary>
    private static XlTableDoc T_Web_ViewSettings() => OptimaDocBuilder.Table("Web_ViewSettings", "VSe", "Web_ViewSettings", "",
        columns:
        [
            OptimaDocBuilder.C("VSe_VSeID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("VSe_OpeID", "INTEGER"),
            OptimaDocBuilder.C("VSe_Key", "NVARCHAR(450)", "", "NOT NULL"),
            OptimaDocBuilder.C("VSe_Settings", "NVARCHAR(MAX)")
        ],
        indexes:
        [
            OptimaDocBuilder.I("VSe_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "VSe_VSeID"),
            OptimaDocBuilder.I("IX_VSe_Key_OpeID", false, false, "NONCLUSTERED", "", "VSe_Key", "VSe_OpeID")
        ], owner: "CDN");
    /// <summary>
    /// Each column row is the child in two one-to-many relations. It points to a view name through
    /// WiC_WiNId and to an attribute class through WiC_KAKId, and each of these foreign keys has
    /// its own non-unique index. The WidokiNazwy link is also listed in T_WidokiNazwy, while the
    /// KAtrybutyKlasy link appears only here. WiC_Lp is a SMALLINT position in the list, and
    /// grouping and width are required integers. No index here makes WiC_WiNId plus WiC_Lp unique,
    /// so two columns of one view may share a position number.
    /// </summary>
    private static XlTableDoc T_WidokiKolumny() => OptimaDocBuilder.Table("WidokiKolumny", "WiC", "Kolumny w widokach standardowych", "",
        columns:
        [
            OptimaDocBuilder.C("WiC_WiCId", "INTEGER", "Identyfikator", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("WiC_KAKId", "INTEGER", "KLucz obcy do klasy atrybutów", "NOT NULL"),
            OptimaDocBuilder.C("WiC_WiNId", "INTEGER", "Klucz obcy do nazw widoków", "NOT NULL"),
            OptimaDocBuilder.C("WiC_Lp", "SMALLINT", "Numer kolumny na liście", "NOT NULL"),
            OptimaDocBuilder.C("WiC_Grupowanie", "INTEGER", "Grupowanie po kolumnie", "NOT NULL"),
            OptimaDocBuilder.C("WiC_Szerokosc", "INTEGER", "Szerokość kolumny", "NOT NULL")
        ],
        indexes:
        [
            OptimaDocBuilder.I("WiC_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "WiC_WiCId"),
            OptimaDocBuilder.I("WiCAtrKlasy", false, false, "NONCLUSTERED", "Indeks wg klasy atrybutu", "WiC_KAKId"),
            OptimaDocBuilder.I("WiCWidokiNazwy", false, false, "NONCLUSTERED", "Indeks wg nazwy widoku", "WiC_WiNId")
        ],
        relations:
        [
            OptimaDocBuilder.R("WidokiNazwy", "WidokiKolumny", "1:MANY", "WiN_WiNId = WiC_WiNId"),
            OptimaDocBuilder.R("KAtrybutyKlasy", "WidokiKolumny", "1:MANY", "KAK_KAKId = WiC_KAKId")
        ], owner: "CDN");
    /// <summary>
    /// This is the parent side of the link to WidokiKolumny. WiNNazwa makes WiN_Nazwa unique, so no
    /// two views share a name, even though WiN_Nazwa is nullable and limited to 20 characters.
    /// Under SQL Server's unique-index rules, at most one row can have a NULL name. WiN_Systemowy
    /// is a required TINYINT that separates system views from user views.
    /// </summary>
    private static XlTableDoc T_WidokiNazwy() => OptimaDocBuilder.Table("WidokiNazwy", "WiN", "Nazwy widoków standardowych", "",
        columns:
        [
            OptimaDocBuilder.C("WiN_WiNId", "INTEGER", "Identyfikator", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("WiN_Systemowy", "TINYINT", "Widok systemowy lub użytkownika", "NOT NULL"),
            OptimaDocBuilder.C("WiN_Nazwa", "NVARCHAR(20)", "Nazwa widoku")
        ],
        indexes:
        [
            OptimaDocBuilder.I("WiN_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "WiN_WiNId"),
            OptimaDocBuilder.I("WiNNazwa", false, true, "UNIQUE NONCLUSTERED", "Wg nazwy widoku", "WiN_Nazwa")
        ],
        relations:
        [
            OptimaDocBuilder.R("WidokiNazwy", "WidokiKolumny", "1:MANY", "WiN_WiNId = WiC_WiNId")
        ], owner: "CDN");
    /// <summary>
    /// Uses the same two-column primary key as WdrZestawy, Wdr_Standardowy plus Wdr_ID, and the
    /// same audit, password, signature and copy columns. Both secondary unique indexes end with the
    /// two key columns, so neither can reject a row the primary key allows. WdrWgRpX orders rows by
    /// standard flag and the nullable Wdr_RpWID and Wdr_RpFID, and WdrWgNazwy orders them by kind,
    /// standard flag and name. Wdr_Definicja is a required TEXT column with a separate size column.
    /// Every column with a DEFAULT(0) constraint is a NOT NULL TINYINT, except Wdr_eTeczkaCzesc,
    /// which is an INTEGER.
    /// </summary>
    private static XlTableDoc T_Wydruki() => OptimaDocBuilder.Table("Wydruki", "Wdr", "", "",
        columns:
        [
            OptimaDocBuilder.C("Wdr_Standardowy", "TINYINT", "", "NOT NULL", "", true),
            OptimaDocBuilder.C("Wdr_ID", "INTEGER", "", "NOT NULL", "", true),
            OptimaDocBuilder.C("Wdr_RpWID", "INTEGER"),
            OptimaDocBuilder.C("Wdr_RpFID", "INTEGER"),
            OptimaDocBuilder.C("Wdr_Nazwa", "VARCHAR(50)", "", "NOT NULL"),
            OptimaDocBuilder.C("Wdr_Rodzaj", "TINYINT", "", "NOT NULL"),
            OptimaDocBuilder.C("Wdr_Typ", "TINYINT", "", "NOT NULL"),
            OptimaDocBuilder.C("Wdr_PodTyp", "TINYINT", "", "NOT NULL"),
            OptimaDocBuilder.C("Wdr_TypObslugiZaznaczen", "TINYINT"),
            OptimaDocBuilder.C("Wdr_ObslugaKolejki", "TINYINT"),
            OptimaDocBuilder.C("Wdr_Seryjny", "TINYINT"),
            OptimaDocBuilder.C("Wdr_Definicja", "TEXT", "", "NOT NULL"),
            OptimaDocBuilder.C("Wdr_RozmiarDefinicji", "INTEGER"),
            OptimaDocBuilder.C("Wdr_Kompresja", "TINYINT"),
            OptimaDocBuilder.C("Wdr_UkryjDefinicje", "TINYINT"),
            OptimaDocBuilder.C("Wdr_Parametry", "TEXT"),
            OptimaDocBuilder.C("Wdr_Warunek", "VARCHAR(4096)"),
            OptimaDocBuilder.C("Wdr_WarunekAuto", "VARCHAR(1024)"),
            OptimaDocBuilder.C("Wdr_IgnorujFiltrApp", "TINYINT"),
            OptimaDocBuilder.C("Wdr_IgnorujKluczApp", "TINYINT"),
            OptimaDocBuilder.C("Wdr_DomyslnyTypUrzadzenia", "TINYINT"),
            OptimaDocBuilder.C("Wdr_DrukarkaDomyslna", "VARCHAR(256)"),
            OptimaDocBuilder.C("Wdr_DomyslnyFormatEksportu", "TINYINT"),
            OptimaDocBuilder.C("Wdr_IloscKopii", "INTEGER"),
            OptimaDocBuilder.C("Wdr_SortujKopie", "TINYINT"),
            OptimaDocBuilder.C("Wdr_MarginesL", "INTEGER"),
            OptimaDocBuilder.C("Wdr_MarginesG", "INTEGER"),
            OptimaDocBuilder.C("Wdr_Duplex", "SMALLINT"),
            OptimaDocBuilder.C("Wdr_Eco", "TINYINT"),
            OptimaDocBuilder.C("Wdr_Opis", "VARCHAR(1024)"),
            OptimaDocBuilder.C("Wdr_Wersja", "VARCHAR(16)"),
            OptimaDocBuilder.C("Wdr_Autor", "VARCHAR(32)"),
            OptimaDocBuilder.C("Wdr_Haslo", "NVARCHAR(64)"),
            OptimaDocBuilder.C("Wdr_Haslo_chk", "VARCHAR(2)"),
            OptimaDocBuilder.C("Wdr_Edycja", "VARCHAR(20)"),
            OptimaDocBuilder.C("Wdr_KopiaEl", "TINYINT", "", "NOT NULL CONSTRAINT DF_Wdr_KopiaEl DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_KopiaElGdzie", "TINYINT", "", "NOT NULL CONSTRAINT DF_Wdr_KopiaElGdzie DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_PodpisCyfrowy", "TINYINT", "", "NOT NULL CONSTRAINT DF_Wdr_PodpisCyfrowy DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_OdswiezDanePoWykonaniu", "TINYINT", "", "NOT NULL CONSTRAINT DF_Wdr_OdswiezDanePoWykonaniu DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_ZrodloDanychFirmy", "TINYINT", "", "NOT NULL CONSTRAINT DF_Wdr_ZrodloDanychFirmy DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_WzorzecNazwyPlikuWynikowego", "NVARCHAR(1024)"),
            OptimaDocBuilder.C("Wdr_LaczPDF", "TINYINT", "", "NOT NULL CONSTRAINT DF_Wdr_LaczPDF DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_eTeczka", "TINYINT", "", "NOT NULL CONSTRAINT DF_Wdr_eTeczka DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_eTeczkaCzesc", "INTEGER", "", "NOT NULL CONSTRAINT DF_Wdr_eTeczkaCzesc DEFAULT(0)", "0"),
            OptimaDocBuilder.C("Wdr_OpeZalId", "INTEGER"),
            OptimaDocBuilder.C("Wdr_TS_Zal", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("Wdr_OpeModId", "INTEGER"),
            OptimaDocBuilder.C("Wdr_TS_Mod", "DATETIME", "", "NOT NULL"),
            OptimaDocBuilder.C("Wdr_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_Wdr_OpeModKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("Wdr_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_Wdr_OpeModNazwisko DEFAULT('')", "''"),
            OptimaDocBuilder.C("Wdr_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_Wdr_OpeZalKod DEFAULT('')", "''"),
            OptimaDocBuilder.C("Wdr_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_Wdr_OpeZalNazwisko DEFAULT('')", "''")
        ],
        indexes:
        [
            OptimaDocBuilder.I("Wdr_Primary", true, true, "PRIMARY UNIQUE", "", "Wdr_Standardowy", "Wdr_ID"),
            OptimaDocBuilder.I("WdrWgRpX", false, true, "UNIQUE NONCLUSTERED", "", "Wdr_Standardowy", "Wdr_RpWID", "Wdr_RpFID", "Wdr_ID"),
            OptimaDocBuilder.I("WdrWgNazwy", false, true, "UNIQUE NONCLUSTERED", "", "Wdr_Rodzaj", "Wdr_Standardowy", "Wdr_Nazwa", "Wdr_ID")
        ], owner: "CDN");
    /// <summary>
    /// Each background job is linked to an operator through ZWT_OpeId (which relates to Operatorzy)
    /// and to a company database through ZWT_BazGuid. The two secondary indexes hold the same
    /// operator and GUID columns in different orders. ZWTWgBazy leads with the operator, so it
    /// suits looking up one operator's jobs. ZWTWgRodzaju leads with the database GUID and then the
    /// kind, so it suits listing one database's jobs of a given kind, optionally for one operator.
    /// When an insert omits them, ZWT_Wykonywanie and ZWT_RetryCount start at 0 and ZWT_Kind at 1.
    /// </summary>
    private static XlTableDoc T_ZadaniaWTle() => OptimaDocBuilder.Table("ZadaniaWTle", "ZWT", "", "",
        columns:
        [
            OptimaDocBuilder.C("ZWT_ZwtId", "INTEGER", "", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("ZWT_OpeId", "INTEGER", "Id operatora, który utworzył zadanie", "NOT NULL"),
            OptimaDocBuilder.C("ZWT_Typ", "SMALLINT", "Typ zadania", "NOT NULL"),
            OptimaDocBuilder.C("ZWT_DataRekomendowanyStart", "DATETIME", "Oryginalna data, o której zadanie powinno rozpocząć wykonywanie", "NOT NULL"),
            OptimaDocBuilder.C("ZWT_Parametry", "NVARCHAR(max)", "Zserializowane parametry zadania"),
            OptimaDocBuilder.C("ZWT_DataOstatniaAktualizacja", "DATETIME", "Data ostatniej aktualizacji wykonywanego zadania"),
            OptimaDocBuilder.C("ZWT_Wykonywanie", "BIT", "Czy zadanie jest aktualnie wykonywane", "NOT NULL CONSTRAINT DF_ZWT_Wykonywanie DEFAULT(0)", "0"),
            OptimaDocBuilder.C("ZWT_BazGuid", "UNIQUEIDENTIFIER", "GUID bazy firmowej, na której zadanie ma zostać wykonane", "NOT NULL"),
            OptimaDocBuilder.C("ZWT_Kind", "TINYINT", "Rodzaj zadania (BackgroundJobKind). W bazie pojawiają się tylko wartości OperatorScopedStored (widoczne dla właściciela) i FirmScopedStored (widoczne dla operatorów firmy).", "NOT NULL CONSTRAINT DF_ZWT_Kind DEFAULT(1)", "1"),
            OptimaDocBuilder.C("ZWT_RetryCount", "INTEGER", "Liczba nieudanych prób wykonania zadania", "NOT NULL CONSTRAINT DF_ZWT_RetryCount DEFAULT(0)", "0")
        ],
        indexes:
        [
            OptimaDocBuilder.I("ZWT_Primary", true, true, "PRIMARY UNIQUE", "", "ZWT_ZwtId"),
            OptimaDocBuilder.I("ZWTWgBazy", false, false, "NONCLUSTERED", "Zadania do wykonania przez operatora na obecnej bazie firmowej", "ZWT_OpeId", "ZWT_BazGuid"),
            OptimaDocBuilder.I("ZWTWgRodzaju", false, false, "NONCLUSTERED", "Zadania do wykonania na obecnej bazie firmowej wg rodzaju zadania i operatora", "ZWT_BazGuid", "ZWT_Kind", "ZWT_OpeId")
        ],
        relations:
        [
            OptimaDocBuilder.R("Operatorzy", "ZadaniaWTle", "1:MANY", "Ope_OpeId = ZWT_OpeId")
        ], owner: "CDN");
    #endregion
}
