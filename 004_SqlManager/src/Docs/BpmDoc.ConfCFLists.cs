/*
 * Describes a group of configuration tables of a workflow database as data, with one
 * expression-bodied method per table. Each method returns an XlTableDoc built by the statically
 * imported Table helper. Every method passes the table name, its three-letter column prefix, a
 * short title, a longer description, column entries made by C, an empty index array, the relations
 * and the same trailing "do" argument. The class is partial, so these methods sit beside the other
 * table methods of BpmDoc and share its helpers. Each relation gives the table on the one side
 * first, then the child, the cardinality and a join condition of parent key equal to child foreign
 * key.
 */
using System;
using static SqlManager.Docs.OptimaDocBuilder;

namespace SqlManager.Docs;

internal static partial class BpmDoc {

    /// <summary>
    /// Control-type dictionary with two columns: DCT_ID, flagged as primary key, and a name. All
    /// four relations start from DCT_ID and join the DCTId foreign key of a child table, so every
    /// row of those tables points back to one control type. The link to
    /// DF_ConfCFMultiLineCtrlColumns is written again in that table's own method. Each method
    /// builds its relations separately, so if the join changes, both copies need the same text.
    /// </summary>
    private static XlTableDoc T_DF_ConfCFCtrlType() =>

        Table("DF_ConfCFCtrlType", "DCT", "słownik typów kontrolek w aplikacji",
            "Tabela zawiera wszystkie dostępne typy kontrolek, które można umieścić na karcie obiegu.",
            new[] {
                C("DCT_ID", "int", "Identyfikator rekordu", isPk: true),
                C("DCT_Name", "varchar(100)", "Nazwa typu kontrolki"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCFCtrlType", "DF_ConfAnonymizableControls", "1:MANY", "DCT_ID = CAS_DCTId"),
                R("DF_ConfCFCtrlType", "DF_ConfAPControl",            "1:MANY", "DCT_ID = APC_DCTId"),
                R("DF_ConfCFCtrlType", "DF_ConfCFCardDokFlow",        "1:MANY", "DCT_ID = DKO_DCTId"),
                R("DF_ConfCFCtrlType", "DF_ConfCFMultiLineCtrlColumns","1:MANY","DCT_ID = DMC_DCTId"),
            },
            "do");

    /// <summary>
    /// Predefined list queries for the tabular-data control. The title string stops mid-phrase
    /// after an opening quote, and the description string carries on from it, so the two are read
    /// as one sentence and should be edited together. DCL_Type gives the source of the list values:
    /// 1 takes them from the workflow database and 2 from the ERP database. DCL_SqlQuery is
    /// varchar(max) and holds the query text. The single relation, DCL_Id = DML_DCLId, is also
    /// listed under DF_ConfCFMultiLineCtrlLists.
    /// </summary>
    private static XlTableDoc T_DF_ConfCFCustomLists() =>

        Table("DF_ConfCFCustomLists", "DCL", "definicje list w kontrolce typu ‘Dane",
            "tabelaryczne’\nPredefiniowane zapytania SQL do wykorzystania w mechanizmie mapowania pomiędzy kontrolką Dane tabelaryczne\na formatką dokumentu ERP XL. Zapytania SQL zwracają listy jednostek miary oraz stawek VAT zdefiniowanych w\nsystemie Comarch ERP XL.",
            new[] {
                C("DCL_Id",      "int",          "Identyfikator rekordu", isPk: true),
                C("DCL_Type",    "int",          "Określa typ bazy, z której zostaną pobrane wartości listy\n1 – baza Comarch BPM\n2 – baza Comarch ERP XL"),
                C("DCL_Name",    "varchar(255)", "Nazwa listy"),
                C("DCL_SqlQuery","varchar(max)", "Zapytanie SQL wskazujące wartości"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCFCustomLists", "DF_ConfCFMultiLineCtrlLists", "1:MANY", "DCL_Id = DML_DCLId"),
            },
            "do");

    /// <summary>
    /// Columns of a tabular-data control, one row per column, ordered by DMC_Position. DMC_DKOId
    /// ties each row to the control definition that owns it. DMC_DCTId gives the type chosen for
    /// the column itself, which is separate from the type of the owning control.
    /// DMC_MapToERPControl is an int code: 0 means no mapping and 1 an item, and the text goes on
    /// to name, unit, quantity, price and VAT rate targets. Bit flags read as 0 or 1; for example,
    /// DMC_DateAndTime 0 shows only the date and 1 shows date and time. Of the five relations,
    /// three make this table the child and two make it the parent of CRT and MER rows.
    /// </summary>
    private static XlTableDoc T_DF_ConfCFMultiLineCtrlColumns() =>

        Table("DF_ConfCFMultiLineCtrlColumns", "DMC", "kolumny w kontrolce typu",
            "Dane tabelaryczne\nTabela zawierająca informacje o konfiguracji kolumn w kontrolkach typu ‘Dane tabelaryczne’\n26",
            new[] {
                C("DMC_Id",                          "int",            "Identyfikator rekordu", isPk: true),
                C("DMC_DKOId",                       "int",            "Relacja do tabeli słownikowej definicji kontrolek\nDF_ConfCFCardDokFlow"),
                C("DMC_DCTId",                       "int",            "Relacja do tabeli DF_ConfCFCtrlType, wskazuje typ kontrolki\njaki został wybrany do definicji kolumny."),
                C("DMC_Name",                        "varchar(128)",   "Identyfikator kolumny"),
                C("DMC_MapToERPControl",             "int",            "Typ mapowania\n0 – brak\n1 – towar\n– nazwa\n– jednostka miary\n– ilość\n– cena\n– stawka VAT"),
                C("DMC_DateAndTime",                 "bit",            "Dla kolumn typu ‘Data i godzina’\n0 – wyświetlana jest tylko data\n1 – wyświetlana jest data i czas"),
                C("DMC_DMLId",                       "int",            "Relacja do tabeli DF_ConfCFMultiLineCtrlLists"),
                C("DMC_ERPDocumentType",             "int",            "W kolumnie typu ‘Dokument elektroniczny’ określa typ\ndokumentu, który można będzie podpiąć w kolumnie."),
                C("DMC_MapFromControls",             "bit",            "Dla kolumny typu ‘Wartość logiczna’ określa czy wartości z\nzaznaczonego wiersza będą mapowane do formatki\ndokumentu ERP XL\n0 – brak mapowania\n1 – mapowanie włączone"),
                C("DMC_Position",                    "int",            "Określa kolejność kolumn"),
                C("DMC_Archival",                    "bit",            "Czy kolumna archiwalna"),
                C("DMC_CompanyId",                   "int",            "Relacja do DF_ConfCMDictionary, ID spółki."),
                C("DMC_ShowOnlyActiveDocuments",     "bit",            "W kolumnie typu ‘Dokumenty w obiegu’ określa, czy zostaną\nwyświetlone wszystkie dokumenty, czy tylko aktywne.\n0 – wyświetlone zostaną wszystkie dokumenty\n1 – wyświetlone zostaną dokumenty aktywne"),
                C("DMC_DontCloseDocumentDialogAfterSave","bit",        "Czy w kolumnie Dokumenty w obiegu wyświetlony dokument\nbędzie zamykany po zapisie\n0 – dokument zostanie zamknięty po zapisie dokumentu\n1 – dokument nie zostanie zamknięty po zapisie dokumentu"),
                C("DMC_IsReadOnly",                  "bit",            "Określa czy kolumna jest w trybie tylko do odczytu."),
                C("DMC_DisplayName",                 "varchar(511)",   "Nazwa kolumny wyświetlana na karcie obiegu"),
                C("DMC_CEEDocumentType",             "varchar(511)",   "Rodzaj dokumentu CEE (SUPPLIER_INVOICE,\nPURCHASE_ORDER)"),
                C("DMC_CEEDocumentConfigurationId",  "varchar(511)",   "Identyfikator dokumentu w systemie CEE"),
                C("DMC_CEEDocumentConfigurationName","varchar(511)",   "Typ dokumentu CEE (100, 101 itp.)"),
                C("DMC_IdentifierType",              "tinyint",        "Rodzaj identyfikatora w mechanizmie inicjowania w kontrolce\ntypu Dane Tabelaryczne, przyjmuje wartości:\n0 – identyfikator typu int\n1 – identyfikator typu text"),
                C("DMC_DecimalPrecision",            "tinyint",        "Kolumna dodana w wersji 2024.0.0; wartość znajdująca się\nw kolumnie oznacza liczbę miejsc po przecinku w kolumnie\ntypu liczba stałoprzecinkowa w kontrolce typu Dane\ntabelaryczne, zgodnie z wartością, jaką wybrano w polu „Liczba\nmiejsc po przecinku, do której będzie zaokrąglana wartość”\npodczas konfiguracji danej kontrolki."),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCFCardDokFlow",          "DF_ConfCFMultiLineCtrlColumns", "1:MANY", "DKO_ID = DMC_DKOId"),
                R("DF_ConfCFCtrlType",             "DF_ConfCFMultiLineCtrlColumns", "1:MANY", "DCT_ID = DMC_DCTId"),
                R("DF_ConfCFMultiLineCtrlLists",   "DF_ConfCFMultiLineCtrlColumns", "1:MANY", "DML_Id = DMC_DMLId"),
                R("DF_ConfCFMultiLineCtrlColumns", "DF_ConfCFRelatedWorkflowTypes", "1:MANY", "DMC_Id = CRT_DMCID"),
                R("DF_ConfCFMultiLineCtrlColumns", "DF_ConfMultilineColumnEditRestrictions","1:MANY","DMC_Id = MER_DMCID"),
            },
            "do");

    /// <summary>
    /// Lists used inside tabular-data controls. DML_InitType keeps 1 and 2 for the workflow and ERP
    /// databases, as in DF_ConfCFCustomLists, and adds 0 for a dictionary.
    /// DML_ExpectedSqlQueryResultColumnsCount records how many columns the initialising query
    /// should return. DML_WorkMode 0 shows the full list and 1 enables searching. The script is
    /// stored in parts: DML_CsScriptGenerated is completed with DML_CsScriptUser, and
    /// DML_CsScriptReferences names a library in the scripts bin folder. DML_IdentifierType 0 means
    /// int identifiers and 1 means text. A list row is the parent of dictionary, column and
    /// diagnostic-log rows, and the child of a control definition and a custom list.
    /// </summary>
    private static XlTableDoc T_DF_ConfCFMultiLineCtrlLists() =>

        Table("DF_ConfCFMultiLineCtrlLists", "DML", "definicja list w kontrolce Dane",
            "tabelaryczne\nTabela zawiera definicje wszystkich list wykorzystywanych w kontrolce ‘Dane tabelaryczne’",
            new[] {
                C("DML_Id",                            "int",          "Identyfikator rekordu", isPk: true),
                C("DML_DKOId",                         "int",          "Relacja do tabeli słownikowej definicji kontrolek\nDF_ConfCFCardDokFlow"),
                C("DML_Name",                          "varchar(255)", "Nazwa utworzonej listy"),
                C("DML_CompanyId",                     "int",          "Relacja do DF_ConfCMDictionary, ID spółki."),
                C("DML_InitType",                      "int",          "Określa typ bazy, z której zostaną pobrane wartości\nlisty\n0 – słownik\n1 – baza Comarch BPM\n2 – baza Comarch ERP XL"),
                C("DML_SqlQuery",                      "varchar(max)", "Zapytanie inicjujące wartość kontrolki"),
                C("DML_ExpectedSqlQueryResultColumnsCount","tinyint",  "Oczekiwana ilość kolumn dla zapytania inicjującego"),
                C("DML_WorkMode",                      "int",          "Tryb pracy kontrolki typu ‘Lista’:\n0 - pełna lista pozycji\n1 - możliwość wyszukiwania pozycji"),
                C("DML_Archival",                      "bit",          "Czy rekord archiwalny"),
                C("DMl_Position",                      "int",          "Określa kolejność list"),
                C("DML_DCLId",                         "int",          "Relacja do tabeli DF_ConfCFCustomLists"),
                C("DML_IsSearchForAnyStringModeEnabled","bit",         "Czy wyszukiwać po dowolnym ciągu znaków."),
                C("DML_CsScriptName",                  "varchar(50)",  "Nazwa utworzonego skryptu C#"),
                C("DML_CsScriptGenerated",             "varchar",      "Automatycznie generowana część skryptu C#\nuzupełniana o skrypt użytkownika (DML_CsScriptUser)"),
                C("DML_CsScriptUser",                  "varchar",      "Skrypt C# dodany przez użytkownika"),
                C("DML_CsScriptReferences",            "varchar",      "Nazwa biblioteki umieszczonej w \\bin\\scripts_bin,\nwykorzystywanej przez kod C#"),
                C("DML_IdentifierType",                "tinyint",      "Rodzaj identyfikatora dla list w kontrolce dane\ntabelaryczne, przyjmuje wartości:\n0 – identyfikator typu int\n1 – identyfikator typu text"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCFMultiLineCtrlLists","DF_ConfCFCtrlDictionary",     "1:MANY", "DML_Id = DDC_DMLId"),
                R("DF_ConfCFMultiLineCtrlLists","DF_ConfCFMultiLineCtrlColumns","1:MANY", "DML_Id = DMC_DMLId"),
                R("DF_ConfCFCardDokFlow",       "DF_ConfCFMultiLineCtrlLists", "1:MANY", "DKO_ID = DML_DKOId"),
                R("DF_ConfCFCustomLists",       "DF_ConfCFMultiLineCtrlLists", "1:MANY", "DCL_Id = DML_DCLId"),
                R("DF_ConfCFMultiLineCtrlLists","DF_WorkCustomContentDiagnosticLog","1:MANY","DML_Id = CCD_DMLID"),
            },
            "do");

    /// <summary>
    /// Dependencies between an observing control and the controls it watches. Each row links the
    /// observing control's definition, DRC_DKOId, to one watched control, DRC_RelatedControlId. The
    /// description traces an example: a control computing a net value from two other controls gets
    /// two rows, one per watched control. Only DRC_DKOId is declared in a relation.
    /// DRC_RelatedControlId is documented as a plain ID with no join listed here. DRC_Archival
    /// flags archival rows.
    /// </summary>
    private static XlTableDoc T_DF_ConfCFRelatedControls() =>

        Table("DF_ConfCFRelatedControls", "DRC", "zdefiniowane relacje pomiędzy",
            "kontrolkami obserwującą i obserwowaną\nTabela przechowuje informacje o zależnościach pomiędzy kontrolkami. Przykładowo dla kontrolki wyliczającej wartość\nnetto na podstawie ceny i ilości zostaną utworzone dwa wpisy - jeden z relacją do kontrolki z ilością i drugi do kontrolki\nz wartością.",
            new[] {
                C("DRC_Id",              "int", "Identyfikator rekordu", isPk: true),
                C("DRC_DKOId",           "int", "Relacja do tabeli słownikowej definicji kontrolek DF_ConfCFCardDokFlow"),
                C("DRC_RelatedControlId","int", "ID powiązanej kontrolki"),
                C("DRC_Archival",        "bit", "Czy rekord archiwalny"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCFCardDokFlow", "DF_ConfCFRelatedControls", "1:MANY", "DKO_ID = DRC_DKOId"),
            },
            "do");

    /// <summary>
    /// Narrows which workflow types a documents-in-workflow control may show. Each row ties a
    /// control definition (CRT_DKOID) and a tabular column (CRT_DMCID) to a workflow header
    /// (CRT_DFHID). The primary-key flag is set on CRT_DKOID, the same column used to join
    /// DF_ConfCFCardDokFlow. CRT_DFHID has no relation entry in this method. The DMC_Id = CRT_DMCID
    /// link is repeated in the DF_ConfCFMultiLineCtrlColumns method and must stay identical there.
    /// </summary>
    private static XlTableDoc T_DF_ConfCFRelatedWorkflowTypes() =>

        Table("DF_ConfCFRelatedWorkflowTypes", "CRT", "tabela z danymi",
            "zawężającymi dokumenty w kontrolce typu Dokumenty w obiegu\nElementy konfiguracyjne dostępnych typów obiegu dla kontrolki typu ‘Dokumenty w obiegu’",
            new[] {
                C("CRT_DKOID","int","Relacja do tabeli słownikowej definicji kontrolek DF_ConfCFCardDokFlow",  isPk: true),
                C("CRT_DMCID","int","Relacja do tabeli DF_ConfCFMultiLineCtrlColumns"),
                C("CRT_DFHID","int","Relacja do tabeli nagłówkowej DF_HeadDokumentFlow"),
                C("CRT_Archival","bit","Czy rekord archiwalny"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCFCardDokFlow",         "DF_ConfCFRelatedWorkflowTypes","1:MANY","DKO_ID = CRT_DKOID"),
                R("DF_ConfCFMultiLineCtrlColumns","DF_ConfCFRelatedWorkflowTypes","1:MANY","DMC_Id = CRT_DMCID"),
            },
            "do");

    /// <summary>
    /// Tabs of a workflow card that hold controls, ordered by CFC_Position. CFC_Archival acts as a
    /// flag rather than a deletion: 0 keeps the tab on the document, and 1 marks it removed so it
    /// is no longer shown. The join DSH_ID = CFC_DSHId makes each tab belong to one workflow-type
    /// instance in DF_ConfDSHead. Each tab is the parent of its control sections through CFS_CFCId.
    /// CFC_Name is the only nvarchar column in this file; every other text column here is varchar
    /// or text.
    /// </summary>
    private static XlTableDoc T_DF_ConfCFTabs() =>

        Table("DF_ConfCFTabs", "CFC", "konfiguracja zakładek na karcie obiegu",
            "Tabela przechowuje informacje o zakładkach na karcie obiegu, w których znajdują się kontrolki\n29",
            new[] {
                C("CFC_Id",       "int",           "Identyfikator", isPk: true),
                C("CFC_Name",     "nvarchar(255)", "Nazwa zakładki"),
                C("CFC_DSHId",    "int",           "Relacja do „instancji typu obiegu\" - tabela ConfDSScheme"),
                C("CFC_Position", "int",           "Pozycja"),
                C("CFC_Archival", "bit",           "Czy archiwalny\n0 – zakładka wyświetla się na dokumencie\n1 – zakładka jest usunięta i nie wyświetla się na dokumencie"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCFTabs",    "DF_ConfCFControlSections","1:MANY","CFC_Id = CFS_CFCId"),
                R("DF_ConfDSHead",    "DF_ConfCFTabs",          "1:MANY","DSH_ID = CFC_DSHId"),
            },
            "do");

    /// <summary>
    /// Company definitions, by far the widest table here, with one row per company. It is the
    /// parent of API-key rows through APK_CMDId. CMD_ErpSystem codes the kind of company system as
    /// 0, 1, 2 or 255, the last for a standalone setup. CMD_ConnectionTypeERP uses 0 for MS SQL
    /// Server, 1 for PostgreSQL and 2 for SQL Express or others. Many columns are documented as
    /// holding passwords, connection strings, tokens, private keys and certificates, several in
    /// encrypted form; these entries only describe the columns and carry no values.
    /// CMD_EDorTokenExpires is a bigint holding the token expiry in Unix format.
    /// </summary>
    private static XlTableDoc T_DF_ConfCMDictionary() =>

        Table("DF_ConfCMDictionary", "CMD", "definicja spółek w aplikacji",
            "Tabela zawiera listę zdefiniowanych spółek.",
            new[] {
                C("CMD_ID",                        "int",          "Identyfikator rekordu", isPk: true),
                C("CMD_CompanyName",               "varchar(100)", "Nazwa spółki"),
                C("CMD_Shortcut",                  "varchar(5)",   "Spółka (skrót)"),
                C("CMD_ConnectionStringERP",       "varchar(255)", "Nieużywane"),
                C("CMD_LicenceKeyServerXL",        "varchar(255)", "Klucz licencyjny"),
                C("CMD_Database",                  "varchar(255)", "Nazwa bazy (nazwa firmy)"),
                C("CMD_Login",                     "varchar(255)", "Domyślny login operatora ERP"),
                C("CMD_Password",                  "varchar(255)", "Hasło operatora ERP"),
                C("CMD_ERPDepartmentId",           "int",          "ID domyślnego centrum operatora ERP XL"),
                C("CMD_MigratorGetEmployeesQuery", "varchar(max)", "Zapytanie SQL na potrzeby importu\noperatorów ERP XL"),
                C("CMD_MigratorGetPositionsQuery", "varchar(max)", "Nieużywane"),
                C("CMD_MigratorGetGetDepartmentsQuery","varchar(max)","Zapytanie SQL na potrzeby importu działów\nz ERP XL"),
                C("CMD_MigratorGetOrganizationStructureQuery","varchar(max)","Zapytanie SQL na potrzeby importu\nstruktury organizacyjnej z ERP XL"),
                C("CMD_DomainName",                "varchar(255)", "Nazwa domeny"),
                C("CMD_DomainGroup",               "varchar(255)", "Nazwa grupy w domenie"),
                C("CMD_Archival",                  "bit",          "Czy rekord archiwalny"),
                C("CMD_ErpSystem",                 "tinyint",      "Rodzaj spółki\n0 – ERP XL\n1 – ERP Optima\n2 – ERP Altum\n255 – Comarch BPM Standalone"),
                C("CMD_ConnectionStringERPConf",   "varchar(255)", "Nieużywane"),
                C("CMD_NatCompanyId",              "int",          "ID spółki ERP Optima"),
                C("CMD_UseDomain",                 "bit",          "Czy zdefiniowano logowanie domenowe"),
                C("CMD_Url",                       "varchar(255)", "Adres URL bazy Comarch ERP Enterprise"),
                C("CMD_RestService",               "varchar(255)", "Adres serwisu REST Comarch ERP\nEnterprise"),
                C("CMD_CertificateName",           "varchar(255)", "Nazwa certyfikatu Comarch ERP Enterprise"),
                C("CMD_OrganizationId",            "varchar(50)",  "Identyfikator organizacji Comarch ERP\nEnterprise"),
                C("CMD_OrganizationName",          "varchar(50)",  "Nazwa organizacji Comarch ERP Enterprise"),
                C("CMD_ConnectionStringERPEncrypted","varchar(512)","Connection string do bazy firmowej\nComarch ERP"),
                C("CMD_ConnectionStringERPConfEncrypted","varchar(512)","Connection string do bazy konfiguracyjnej\nERP Optima"),
                C("CMD_PasswordEncrypted",         "varchar(512)", "Zaszyfrowane hasło operatora ERP"),
                C("CMD_ConnectionTypeERP",         "int",          "Typ bazy danych spółki ERP XL:\n0 – MS SQL Server\n1 – PostgreSQL\n2 – SQL Express / inne"),
                C("CMD_DisplayName",               "varchar(100)", "Nazwa wyświetlana spółki Comarch ERP\nOptima na ekranie logowania"),
                C("CMD_Nip",                       "varchar(13)",  "Kolumna dodana w wersji 2024.0.0; w\nkolumnie znajduje się NIP, który wpisano w\npolu „NIP firmy” na zakładce „KSeF” (tryb\njednospólkowy) lub na zakładce „Połączenia\nz ERP” (tryb wielospólkowy)."),
                C("CMD_KSeFToken",                 "varchar(500)", "Kolumna dodana w wersji 2024.0.0; w\nkolumnie znajduje się zaszyfrowany token\nKSeF, który uzupełniono w polu „Token\nKSeF” na zakładce „KSeF” (tryb\njednospólkowy) lub na zakładce „Połączenia\nz ERP” (tryb wielospólkowy)."),
                C("CMD_KSeFAccessToken",           "text",         "Kolumna dodana w wersji 2025.2.3;\nw kolumnie znajduje się zaszyfrowany token\ndostępowy KSeF (dotyczy KSeF2.0)"),
                C("CMD_KSeFRefreshToken",          "text",         "Kolumna dodana w wersji 2025.2.3;\nw kolumnie znajduje się zaszyfrowany token\nodświeżający KSeF (dotyczy KSeF2.0)"),
                C("CMD_KSeFPrivateKey",            "text",         "Kolumna dodana w wersji 2026.0.1; zawiera\nklucz prywatny, który znajduje się w pliku\ndodanym w polu „Klucz prywatny certyfikatu\nKSeF”:\n▪ w ramach sekcji „Integracja\nz usługą KSeF” na zakładce\n„Integracje” (tryb\njednospółkowy)\n▪ na definicji danej spółki na\nzakładce „Połączenia z ERP”\n(tryb wielospółkowy)"),
                C("CMD_KSeFPrivateKeyFileName",    "varchar(255)", "Kolumna dodana w wersji 2026.0.1; zawiera\nnazwę pliku, który dodano w polu „Klucz\nprywatny certyfikatu KSeF”:\n▪ w ramach sekcji „Integracja\nz usługą KSeF” na zakładce\n„Integracje” (tryb\njednospółkowy)\n▪ na definicji danej spółki na\nzakładce „Połączenia z ERP”\n(tryb wielospółkowy)"),
                C("CMD_KSeFCert",                  "text",         "Kolumna dodana w wersji 2026.0.1; zawiera\ncertyfikat KSeF, który wybrano w ramach\npola „Odcisk certyfikatu KSeF”:\n▪ w ramach sekcji „Integracja\nz usługą KSeF” na zakładce\n„Integracje” (tryb\njednospółkowy)\n▪ na definicji danej spółki na\nzakładce „Połączenia z ERP”\n(tryb wielospółkowy)"),
                C("CMD)KSeFCertThumbprint",        "varchar(255)", "Kolumna dodana w wersji 2026.0.1; zawiera\nodcisk palca certyfikatu KSeF, wybranego\nw ramach pola „Odcisk certyfikatu KSeF”:\n▪ w ramach sekcji „Integracja\nz usługą KSeF” na zakładce\n„Integracje” (tryb\njednospółkowy)\n▪ na definicji danej spółki na\nzakładce „Połączenia z ERP”\n(tryb wielospółkowy)"),
                C("CMD_KSeFCertPassword",          "varchar(100)", "Kolumnae dodana w wersji 2026.0.1; zawiera\nhasło, które nadano podczas wnioskowania\no certyfikat KSeF i które później\nwprowadzono w ramach pola „Hasło\ncertyfikatu KSeF”:\n▪ w ramach sekcji „Integracja\nz usługą KSeF” na zakładce\n„Integracje” (tryb\njednospółkowy)\n▪ na definicji danej spółki na\nzakładce „Połączenia z ERP”\n(tryb wielospółkowy)"),
                C("CMD_EDorAddress",               "varchar(50)",  "Kolumna dodana w wersji 2024.2.0; adres\nskrzynki E-Doręczeń, wprowadzony w polu\n„Adres skrzynki” w sekcji „Integracja z\nusługą e-Doręczenia” na zakładce\n„Integracje” (tryb jednospółkowy) lub w polu\n„Adres skrzynki” na zakładce „Połączenia z\nERP” (tryb wielospółkowy)"),
                C("CMD_EDorSystemName",            "varchar(255)", "Kolumna dodana w wersji 2024.2.0; nazwa\nsystemu współpracującego z E-\nDoręczeniami, którą wpisano w polu „Nazwa\nsystemu wprowadzona w konfiguracji\nskrzynki e-Doręczenia” w sekcji „Integracja z\nusługą e-Doręczenia” na zakładce\n„Integracje” (tryb jednospółkowy) lub w polu\n„Nazwa systemu wprowadzona w\nkonfiguracji skrzynki e-Doręczenia” na\nzakładce „Połączenia z ERP” (tryb\nwielospółkowy)"),
                C("CMD_EDorPrivateKey",            "text",         "Kolumna dodana w wersji 2024.2.0; klucz\nprywatny znajdujący się w pliku dodanym\nw polu „Klucz prywatny” w sekcji „Integracja\nz usługą e-Doręczenia” na zakładce\n„Integracje” (tryb jednospółkowy) lub w polu\n„Klucz prywatny” na zakładce „Połączenia\nz ERP” (tryb wielospółkowy)"),
                C("CMD_EDorPrivateKeyFileName",    "varchar(255)", "Kolumna dodana w wersji 2024.2.0; nazwa\npliku dodanego w polu „Klucz prywatny”\nw sekcji „Integracja z usługą e-Doręczenia”\nna zakładce „Integracje” (tryb\njednospółkowy) lub w polu „Klucz prywatny”\nna zakładce „Połączenia z ERP” (tryb\nwielospółkowy)"),
                C("CMD_EDorToken",                 "text",         "Kolumna dodana w wersji 2024.2.0;\nzaszyfrowany token dostępowy do systemu\ne-Doręczenia"),
                C("CMD_EDorTokenExpires",          "bigint",       "Kolumna dodana w wersji 2024.2.0; data\nw formacie Unix, kiedy token dostępowy do\nsystemu e-Doręczenia wygaśnie"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfCMDictionary","DF_ApiKeys","1:MANY","CMD_ID = APK_CMDId"),
            },
            "do");

    /// <summary>
    /// Installations of a multi-installation setup. Each row has a name, a URL of up to 4000
    /// characters, and CMS_ERPDBMap, which names the ERP company that installation works with. No
    /// column carries the primary-key flag. The relations argument is passed by position as an
    /// empty array of four-string tuples instead of a relations: list. The description says the
    /// list belongs on the default installation, the one whose URL appears in the desktop
    /// application's configuration file.
    /// </summary>
    private static XlTableDoc T_DF_ConfCMSettings() =>

        Table("DF_ConfCMSettings", "CMS", "tabela z konfiguracją wieloinstalacyjności",
            "Tabela zawiera listę zdefiniowanych instalacji Comarch BPM. Uwaga! Lista instalacji powinna zostać zdefiniowana na\ndomyślnej instalacji Comarch BPM (domyślna instalacja to ta, której URL podany jest w pliku konfiguracyjnym aplikacji\nstacjonarnej).",
            new[] {
                C("CMS_Name",   "varchar(255)",  "Nazwa instalacji"),
                C("CMS_URL",    "varchar(4000)", "URL instalacji"),
                C("CMS_ERPDBMap","varchar(4000)","Nazwa firmy zdefiniowana w menedżerze baz ERP XL z którą współpracuje\ninstalacji"),
            },
            Array.Empty<XlIndexDoc>(),
            Array.Empty<(string, string, string, string)>(),
            "do");

    /// <summary>
    /// Single-column table of extra non-working days, each stored as a date; Saturdays and Sundays
    /// need no rows. The description says reminders set to count working days also skip these
    /// dates. For example, a reminder due one working day after a Friday, with the next Monday
    /// listed here, would land on Tuesday. No primary key is flagged, and both the index and
    /// relation arrays are empty.
    /// </summary>
    private static XlTableDoc T_DF_ConfDaysOff() =>

        Table("DF_ConfDaysOff", "DOF", "dni wolne od pracy",
            "Istnieje możliwość zdefiniowania dni wolnych od pracy, poza sobotami i niedzielami. Dni wolne od pracy wprowadzone\ndo tej tabeli zostaną uwzględnione w mechanizmach przypomnień, w których została oznaczona opcja uwzględniaj dni\nrobocze.",
            new[] {
                C("DOF_Date","date","Dzień wolny od pracy"),
            },
            Array.Empty<XlIndexDoc>(),
            Array.Empty<(string, string, string, string)>(),
            "do");

    /// <summary>
    /// Stage permissions defined while configuring a workflow type. Each row grants a stage
    /// (DSA_DDSId) to an entry of DF_ConfOSDictionary (DSA_DCDId). DSA_TypeAccess says what that
    /// entry is: 0 an employee, 2 a department and 3 a position. The primary-key flag sits on
    /// DSA_DDSId, the same column that joins DF_ConfDSDictionary on DDS_ID. DSA_Archival flags
    /// archival permissions.
    /// </summary>
    private static XlTableDoc T_DF_ConfDSAccess() =>

        Table("DF_ConfDSAccess", "DSA", "uprawnienia do etapu zdefiniowane",
            "w konfiguracji typu obiegu\nTabela przechowuje informacje o uprawnieniach (pracownik, dział, stanowisko) powiązanych z etapem. Uprawnienia\ndefiniowane są podczas konfiguracji obiegu.",
            new[] {
                C("DSA_DDSId","int","Relacja do tabeli słownika etapów DF_ConfDSDictionary",  isPk: true),
                C("DSA_DCDId","int","Relacja do tabeli słownika pracowników DF_ConfOSDictionary"),
                C("DSA_TypeAccess","int","Rodzaj uprawnienia:\n0 – pracownik\n2 – dział\n3 – stanowisko"),
                C("DSA_Archival","bit","Czy uprawnienia są archiwalne"),
            },
            Array.Empty<XlIndexDoc>(),
            relations: new[] {
                R("DF_ConfDSDictionary","DF_ConfDSAccess","1:MANY","DDS_ID = DSA_DDSId"),
                R("DF_ConfOSDictionary","DF_ConfDSAccess","1:MANY","DCD_ID = DSA_DCDId"),
            },
            "do");
}
