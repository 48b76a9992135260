/*
 * Builds documentation records for eleven database tables: user sessions, the document header,
 * analytical descriptions, anonymisation logs, OCR processing and control values. Each table has
 * its own private parameterless method that calls OptimaDocBuilder.Table with a table name, a
 * column prefix, a short and a long Polish description, an array of OptimaDocBuilder.C columns, an
 * empty index array, an array of OptimaDocBuilder.R relations and the same trailing "do" argument.
 * Relations are stored as text join conditions. Whenever both tables of a relation are documented
 * in this file, the relation is written in both methods, so the two copies must be edited
 * together. No state is shared, and each call builds new arrays.
 */
using System;

namespace SqlManager.Docs
{
    internal static partial class BpmDoc
    {
        /// <summary>
        /// Describes the closed-session table. Compared with DF_Sessions it adds login date, logout
        /// date and a minutes column for the span between them, and it types the application kind
        /// as int rather than tinyint. The IP column is spelled SH_LpAddress and sized varchar(45),
        /// which fits the longest textual IPv6 form. As in every table here, only the first,
        /// identifier column gets true as the last C argument. Both the index and relation arrays
        /// are empty, so no join is recorded for this table.
        /// </summary>
        private static XlTableDoc T_DF_SessionHistory() => OptimaDocBuilder.Table("DF_SessionHistory", "SH", "tabela z nieaktywnymi sesjami użytkownika", "Tabela przechowuje informacje o historii sesji", new[] {
            OptimaDocBuilder.C("SH_ID", "int", "Identyfikator sesji", "", "", true), OptimaDocBuilder.C("SH_Operator", "varchar(100)", "Login pracownika", "", "", false),
            OptimaDocBuilder.C("SH_OperatorID", "int", "ID pracownika", "", "", false), OptimaDocBuilder.C("SH_GUID", "uniqueidentifier", "Unikalny identyfikator sesji", "", "", false),
            OptimaDocBuilder.C("SH_LoginDate", "datetime", "Data rozpoczęcia sesji", "", "", false), OptimaDocBuilder.C("SH_LogoutDate", "datetime", "Data wygaśnięcia sesji", "", "", false),
            OptimaDocBuilder.C("SH_WorkingTimeMinutes", "int", @"Różnica pomiędzy datą rozpoczęcia i zakończenia sesji, czas
trwania sesji", "", "", false), OptimaDocBuilder.C("SH_AppType", "int", "Informacja o typie platformy, do której był zalogowany operator", "", "", false),
            OptimaDocBuilder.C("SH_LpAddress", "varchar(45)", "Adres IP użytkownika", "", "", false) }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");

        /// <summary>
        /// Describes the open-session table, the live counterpart of DF_SessionHistory. Its column
        /// names are mostly upper case, so they differ from the history columns in case as well as
        /// prefix, for example S_OPERATORID against SH_OperatorID. S_LASTACCESS is its only
        /// timestamp, so a session span like SH_WorkingTimeMinutes cannot be read from this table
        /// alone. S_APPTYPE is tinyint and holds 0 to 255. The operator column's description names
        /// DCD_ID, but the empty relation array records no join for it.
        /// </summary>
        private static XlTableDoc T_DF_Sessions() => OptimaDocBuilder.Table("DF_Sessions", "S", "tabela z aktywnymi sesjami użytkownika", "Tabela przechowuje informacje o aktualnie zalogowanych pracownikach", new[] {
            OptimaDocBuilder.C("S_ID", "int", "Identyfikator sesji", "", "", true), OptimaDocBuilder.C("S_OPERATOR", "varchar(100)", "Login pracownika","", "", false),
            OptimaDocBuilder.C("S_OPERATORID", "int", "ID pracownika (DCD_ID)", "", "", false), OptimaDocBuilder.C("S_GUID", "uniqueidentifier", "Unikalny identyfikator sesji", "", "", false),
            OptimaDocBuilder.C("S_LASTACCESS", "datetime", "Data i czas rozpoczęcia sesji", "", "", false), OptimaDocBuilder.C("S_APPTYPE", "tinyint", "Informacja o typie platformy, do której jest zalogowany operator", "", "", false),
            OptimaDocBuilder.C("S_IpAddress", "varchar(45)", "Adres IP użytkownika", "", "", false) }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");

        /// <summary>
        /// Describes the document header table, the hub of this group. Its relation array holds one
        /// incoming link from DF_ConfDSHead and ten outgoing one-to-many links, all keyed on
        /// DWD_ID. Each join text pairs DWD_ID with the child's foreign key under the child's own
        /// prefix, for example DWD_ID = DWC_DWDId for DF_WorkCF. Renaming DWD_ID therefore means
        /// editing every one of these strings and the copy in T_DF_WorkCF. The verbatim strings
        /// keep their line breaks, so the DWD_Archival text lists 0 and 1 on separate lines.
        /// </summary>
        private static XlTableDoc T_DF_Work() => OptimaDocBuilder.Table("DF_Work", "DWD", "tabela nagłówkowa dokumentu", "Tabela przechowująca podstawowe informacje dotyczące dokumentów w Comarch BPM", new[] {
            OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("DWD_CreateDate", "datetime", "Data utworzenia dokumentu", "", "", false),
            OptimaDocBuilder.C("DWD_DSHId", "int", "Relacja do instancji typu obiegu DF_ConfDSHead", "", "", false), OptimaDocBuilder.C("DWD_Number", "int", "Numer dokumentu", "", "", false),
            OptimaDocBuilder.C("DWD_FullNumber", "varchar(50)", "Pełny numer dokumentu", "", "", false), OptimaDocBuilder.C("DWD_Archival", "bit", @"0 – dokument aktywny
1 – dokument archiwalny", "", "", false),
            OptimaDocBuilder.C("DWD_NatSDDId", "int", "Na potrzeby konwersji „starego” obiegu dokumentów do „nowego”", "", "", false),
            OptimaDocBuilder.C("DWD_DCDOwnerId", "int", @"Właściciel dokumentu (na potrzeby uprawnień typu stanowisko
powiązanych ze strukturą organizacyjną)", "", "", false), OptimaDocBuilder.C("DWD_IsAutoSaved", "bit", @"Czy dokument został automatycznie zapisany bezpośrednio po
zainicjowaniu", "", "", false),
            OptimaDocBuilder.C("DWD_Month", "int", "Miesiąc, w którym wygenerowano dokument", "", "", false), OptimaDocBuilder.C("DWD_Year", "int", "Rok, w którym wygenerowano dokument", "", "", false),
            OptimaDocBuilder.C("DWD_DWSCurrentStageId", "int", "Id aktualnego etapu", "", "", false), OptimaDocBuilder.C("DWD_DCDCreatorId", "int", "Id operatora, który utworzył dokument", "", "", false),
            OptimaDocBuilder.C("DWD_CompanyId", "int", "Id firmy", "", "", false), OptimaDocBuilder.C("DWD_ERPDepartmentId", "int", "Domyślne centrum operatora w ERP XL", "", "", false),
            OptimaDocBuilder.C("DWD_ParentDocumentDWDId", "int", "Właściciel dokumentu", "", "", false), OptimaDocBuilder.C("DWD_SelectedNextStageId", "int", "Id wskazanego następnego etapu", "", "", false),
            OptimaDocBuilder.C("DWD_DCDLockUserId", "int", "Id operatora edytującego dokument", "", "", false), OptimaDocBuilder.C("DWD_LockDate", "datetime", "Data i czas w której dokument został otwarty do edycji", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_ConfDSHead", "DF_Work", "1:MANY", "DSH_ID = DWD_DSHId"),
                OptimaDocBuilder.R("DF_Work", "DF_WorkCF", "1:MANY", "DWD_ID = DWC_DWDId"), OptimaDocBuilder.R("DF_Work", "DF_WorkCFHistory", "1:MANY", "DWD_ID = DWJ_DWDId"),
                OptimaDocBuilder.R("DF_Work", "DF_WorkCFMultiLine", "1:MANY", "DWD_ID = DWL_DWDId"), OptimaDocBuilder.R("DF_Work", "DF_WorkCFMultiLineHistory", "1:MANY", "DWD_ID = DWH_DWDId"),
                OptimaDocBuilder.R("DF_Work", "DF_WorkCFWorkflowDocuments", "1:MANY", "DWD_ID = DWW_DWDId"), OptimaDocBuilder.R("DF_Work", "DF_WorkCustomContentDiagnosticLog", "1:MANY", "DWD_ID = CCD_DWDID"),
                OptimaDocBuilder.R("DF_Work", "DF_WorkDS", "1:MANY", "DWD_ID = DWS_DWDId"), OptimaDocBuilder.R("DF_Work", "DF_WorkOSClosedDoc", "1:MANY", "DWD_ID = WOC_DWDID"),
                OptimaDocBuilder.R("DF_Work", "DF_WorkOSNotifications", "1:MANY", "DWD_ID = NTF_DWDId"), OptimaDocBuilder.R("DF_Work", "DF_WorkOSWorkDoc", "1:MANY", "DWD_ID = WOO_DWDID"), }, "do");

        /// <summary>
        /// Describes the dimension table of analytical descriptions. It sits between the header and
        /// the values: one DF_WorkADHeader row owns many dimensions through ADD_ADHId, and each
        /// dimension owns many DF_WorkADValue rows through ADV_ADDId. Both links appear again in
        /// T_DF_WorkADHeader and T_DF_WorkADValue. The long description is a verbatim string, so
        /// its embedded newline reaches Table unchanged.
        /// </summary>
        private static XlTableDoc T_DF_WorkADDimension() => OptimaDocBuilder.Table("DF_WorkADDimension", "ADD", "tabela konfiguracyjna z wymiarami", @"opisu analitycznego w kontrolce Dokument ERP XL
W tabeli przechowywane są informacje o dostępnych wymiarach analitycznych", new[] {
            OptimaDocBuilder.C("ADD_Id", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("ADD_ADHId", "int", @"Relacja do tabeli z danymi nagłówkowymi opisu analitycznego
DF_WorkADHeader", "", "", false),
            OptimaDocBuilder.C("ADD_Name", "varchar(250)", "Nazwa wymiaru", "", "", false), OptimaDocBuilder.C("ADD_NatSystemID", "int", "Na potrzeby konwersji „starego” obiegu dokumentów do „nowego”", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_WorkADHeader", "DF_WorkADDimension", "1:MANY", "ADH_Id = ADD_ADHId"), OptimaDocBuilder.R("DF_WorkADDimension", "DF_WorkADValue", "1:MANY", "ADD_Id = ADV_ADDId"), }, "do");

        /// <summary>
        /// Describes the analytical-description header. It is a child of DF_WorkErpXLDocument
        /// through ADH_XLDId and of the stage and operator dictionaries through ADH_DDSID and
        /// ADH_DCDID. Through ADH_Id it is the parent of dimensions, items and history rows. For
        /// example, ADH_Id 5 is joined by items with ADI_ADHId 5 and dimensions with ADD_ADHId 5.
        /// The modification date, stage id and operator id columns recur with the same meaning in
        /// the item, value and history tables.
        /// </summary>
        private static XlTableDoc T_DF_WorkADHeader() => OptimaDocBuilder.Table("DF_WorkADHeader", "ADH", "dane nagłówkowe opisu analitycznego", @"w kontrolce typu Dokument ERP XL
Tabela przechowuje informacje o opisie analitycznym dodanym do dokumentu ERP XL w trybie nagłówkowym.", new[] {
            OptimaDocBuilder.C("ADH_Id", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("ADH_FinancialCategoryId", "int", "ID kategorii finansowej", "", "", false),
            OptimaDocBuilder.C("ADH_FinancialCategoryName", "varchar(255)", "Nazwa kategorii finansowej", "", "", false), OptimaDocBuilder.C("ADH_AnalyticalDateId", "int", "ID Daty analitycznej", "", "", false),
            OptimaDocBuilder.C("ADH_AnalyticalDateName", "varchar(255)", "Rodzaj daty analitycznej", "", "", false), OptimaDocBuilder.C("ADH_DCDAcceptedBy", "int", "Nieużywany", "", "", false),
            OptimaDocBuilder.C("ADH_AcceptedDate", "datetime", "Nieużywany", "", "", false), OptimaDocBuilder.C("ADH_Archival", "bit", "Czy rekord archiwalny", "", "", false),
            OptimaDocBuilder.C("ADH_Name", "varchar(255)", "Nazwa opisu analitycznego", "", "", false), OptimaDocBuilder.C("ADH_XLDId", "int", @"Relacja do tabeli z elementami nagłówka zakładki Dokument
w kontrolce ERP XL – DF_WorkErpXLDocument", "", "", false),
            OptimaDocBuilder.C("ADH_ModificationDate", "datetime", "Data modyfikacji", "", "", false), OptimaDocBuilder.C("ADH_DDSID", "int", @"ID etapu, w którym znajduje się dokument - relacja do słownika
etapów DF_ConfDSDictionary", "", "", false), OptimaDocBuilder.C("ADH_DCDID", "int", @"Relacja do słownika pracowników / działów / stanowisk
DF_ConfOSDictionary", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_WorkADHeader", "DF_WorkADDimension", "1:MANY", "ADH_Id = ADD_ADHId"), OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkADHeader", "1:MANY", "XLD_Id = ADH_XLDId"),
                OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADHeader", "1:MANY", "DDS_ID = ADH_DDSID"), OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkADHeader", "1:MANY", "DCD_ID = ADH_DCDID"),
                OptimaDocBuilder.R("DF_WorkADHeader", "DF_WorkADHeaderHistory", "1:MANY", "ADH_Id = ADJ_ADHId"), OptimaDocBuilder.R("DF_WorkADHeader", "DF_WorkADItem", "1:MANY", "ADH_Id = ADI_ADHId"), }, "do");

        /// <summary>
        /// Describes the history copy of the header. It repeats every DF_WorkADHeader column under
        /// the ADJ prefix and adds ADJ_ADHId, which points back to the live header row. A column
        /// added to the header has no history counterpart unless it is added here too. Its four
        /// relations mirror the header's parents plus the link back to DF_WorkADHeader. It lists no
        /// children of its own, so items and dimensions join only to the live header.
        /// </summary>
        private static XlTableDoc T_DF_WorkADHeaderHistory() => OptimaDocBuilder.Table("DF_WorkADHeaderHistory", "ADJ", "historyczne dane nagłówkowe", "opisu analitycznego w kontrolce typu Dokument ERP XL", new[] {
            OptimaDocBuilder.C("ADJ_Id", "int", "Id rekordu", "", "", true), OptimaDocBuilder.C("ADJ_ADHId", "int", "Identyfikator rekordu", "", "", false),
            OptimaDocBuilder.C("ADJ_FinancialCategoryId", "int", "ID kategorii finansowej", "", "", false), OptimaDocBuilder.C("ADJ_FinancialCategoryName", "varchar(255)", "Nazwa kategorii finansowej", "", "", false),
            OptimaDocBuilder.C("ADJ_AnalyticalDateId", "int", "ID Daty analitycznej", "", "", false), OptimaDocBuilder.C("ADJ_AnalyticalDateName", "varchar(255)", "Rodzaj daty analitycznej", "", "", false),
            OptimaDocBuilder.C("ADJ_DCDAcceptedBy", "int", "Nieużywany", "", "", false), OptimaDocBuilder.C("ADJ_AcceptedDate", "datetime", "Nieużywany", "", "", false),
            OptimaDocBuilder.C("ADJ_Archival", "bit", "Czy rekord archiwalny", "", "", false), OptimaDocBuilder.C("ADJ_Name", "varchar(255)", "Nazwa opisu analitycznego", "", "", false),
            OptimaDocBuilder.C("ADJ_XLDId", "int", @"Relacja do tabeli z elementami nagłówka zakładki Dokument
w kontrolce ERP XL – DF_WorkErpXLDocument", "", "", false), OptimaDocBuilder.C("ADJ_ModificationDate", "datetime", "Data modyfikacji", "", "", false),
            OptimaDocBuilder.C("ADJ_DDSID", "int", @"ID etapu, w którym znajduje się dokument - relacja do słownika
etapów DF_ConfDSDictionary", "", "", false), OptimaDocBuilder.C("ADJ_DCDID", "int", @"Relacja do słownika pracowników / działów / stanowisk
DF_ConfOSDictionary", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_WorkADHeader", "DF_WorkADHeaderHistory", "1:MANY", "ADH_Id = ADJ_ADHId"), OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkADHeaderHistory", "1:MANY", "XLD_Id = ADJ_XLDId"),
                OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADHeaderHistory", "1:MANY", "DDS_ID = ADJ_DDSID"), OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkADHeaderHistory", "1:MANY", "DCD_ID = ADJ_DCDID"), }, "do");

        /// <summary>
        /// Describes the items of an analytical description, each owned by one header row through
        /// ADI_ADHId and each parent of many DF_WorkADValue rows through ADI_Id. ADI_Amount is
        /// decimal(15,2), up to thirteen integer digits and two decimals, such as 1234.56.
        /// ADI_Percent is decimal(10,4), such as 25.5000. Three columns use a lower-case adi_
        /// prefix, and the join strings repeat that exact spelling, for example DDS_ID = adi_DDSID,
        /// so the name and the joins must change together.
        /// </summary>
        private static XlTableDoc T_DF_WorkADItem() => OptimaDocBuilder.Table("DF_WorkADItem", "ADI", "elementy opisu analitycznego w kontrolce typu", @"Dokument ERP XL
Tabela zawiera informacje o elementach opisu analitycznego dodanych do dokumentu ERP XL", new[] {
            OptimaDocBuilder.C("ADI_Id", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("ADI_ADHId", "int", @"Relacja do tabeli zawierającej dane nagłówkowe opisu analitycznego
w kontrolce Dokument ERPXL", "", "", false),
            OptimaDocBuilder.C("ADI_Amount", "decimal(15,2)", "Wartość kosztu", "", "", false), OptimaDocBuilder.C("ADI_Percent", "decimal(10,4)", "Procent przypisywanego kosztu", "", "", false),
            OptimaDocBuilder.C("ADI_Archival", "bit", "Czy rekord archiwalny", "", "", false), OptimaDocBuilder.C("ADI_PositionId", "int", "Identyfikator pozycji", "", "", false),
            OptimaDocBuilder.C("ADI_PositionName", "varchar(255)", "Nazwa pozycji opisu analitycznego", "", "", false), OptimaDocBuilder.C("ADI_PositionIsVat", "bit", "Nieużywane", "", "", false),
            OptimaDocBuilder.C("adi_ModificationDate", "datetime", "Data modyfikacji", "", "", false), OptimaDocBuilder.C("adi_DDSID", "int", @"ID etapu, w którym znajduje się dokument - relacja do słownika
etapów DF_ConfDSDictionary", "", "", false),
            OptimaDocBuilder.C("adi_DCDID", "int", @"Relacja do słownika pracowników / działów / stanowisk
DF_ConfOSDictionary", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_WorkADHeader", "DF_WorkADItem", "1:MANY", "ADH_Id = ADI_ADHId"), OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADItem", "1:MANY", "DDS_ID = adi_DDSID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkADItem", "1:MANY", "DCD_ID = adi_DCDID"), OptimaDocBuilder.R("DF_WorkADItem", "DF_WorkADValue", "1:MANY", "ADI_Id = ADV_ADIId"), }, "do");

        /// <summary>
        /// Describes the value table, the leaf of the analytical-description structure. A value row
        /// joins to both an item through ADV_ADIId and a dimension through ADV_ADDId. Nothing shown
        /// requires that item and dimension to belong to the same header. The row also carries
        /// stage and operator dictionary links like the item and header rows. ADV_Type is tinyint,
        /// so it is limited to 0 to 255.
        /// </summary>
        private static XlTableDoc T_DF_WorkADValue() => OptimaDocBuilder.Table("DF_WorkADValue", "ADV", "kategorie finansowe", "Tabela zawiera informacje o kategoriach finansowych.", new[] {
            OptimaDocBuilder.C("ADV_Id", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("ADV_ADIId", "int", @"Relacja do tabeli zawierającej elementy opisu analitycznego w kontrolce
Dokument ERPXL – DF_WorkADItem", "", "", false),
            OptimaDocBuilder.C("ADV_ADDId", "int", @"Relacja do tabeli konfiguracyjnej z wymiarami opisu analitycznego
w kontrolce Dokument ERPXL DF_WorkADDimension", "", "", false), OptimaDocBuilder.C("ADV_Name", "varchar(255)", "Nazwa kategorii finansowej", "", "", false),
            OptimaDocBuilder.C("ADV_NatSystemId", "int", "ID kategorii finansowej", "", "", false), OptimaDocBuilder.C("ADV_Archival", "bit", "Czy rekord archiwalny", "", "", false),
            OptimaDocBuilder.C("ADV_ElementName", "varchar(200)", "Dodatkowa nazwa kategorii finansowej", "", "", false), OptimaDocBuilder.C("ADV_ModificationDate", "datetime", "Data modyfikacji", "", "", false),
            OptimaDocBuilder.C("ADV_DDSID", "int", @"ID etapu, w którym znajduje się dokument - relacja do słownika etapów
DF_ConfDSDictionary", "", "", false), OptimaDocBuilder.C("ADV_DCDID", "int", @"Relacja do słownika pracowników / działów / stanowisk
DF_ConfOSDictionary", "", "", false),
            OptimaDocBuilder.C("ADV_Type", "tinyint", "Typ kategorii finansowej", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_WorkADItem", "DF_WorkADValue", "1:MANY", "ADI_Id = ADV_ADIId"), OptimaDocBuilder.R("DF_WorkADDimension", "DF_WorkADValue", "1:MANY", "ADD_Id = ADV_ADDId"),
                OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADValue", "1:MANY", "DDS_ID = ADV_DDSID"), OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkADValue", "1:MANY", "DCD_ID = ADV_DCDID"), }, "do");

        /// <summary>
        /// Describes the anonymisation log. Each row can refer to a control value through
        /// ALG_DWCId, an ERP XL document element through ALG_XLDId or a multi-line row through
        /// ALG_DWLId, and the three R entries match these three columns one to one. The date column
        /// records when it happened, and ALG_CDCid holds the operator, with no relation recorded
        /// for it. The short description ends mid-sentence and the long description continues it,
        /// so the two arguments read as one text.
        /// </summary>
        private static XlTableDoc T_DF_WorkAnonymizableLog() => OptimaDocBuilder.Table("DF_WorkAnonymizableLog", "ALG", "informacje o id kontrolek, dacie i", @"osobie, która dokonała anonimizacji.
Tabela przechowuje informacje dotyczące anonimizacji kontrolek tj. użytkownik, który dokonał anonimizacji, data i czas
wykonania anonimizacji oraz ID kontrolek, które zostały zanonimizowane", new[] {
            OptimaDocBuilder.C("ALG_Id", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("ALG_DWCId", "int", "Powiązane z tabelą wartości kontrolek DF_WorkCF", "", "", false),
            OptimaDocBuilder.C("ALG_XLDId", "int", "Powiązanie z tabelą DF_WorkErpXLDocument", "", "", false), OptimaDocBuilder.C("ALG_DWLId", "int", "Powiązanie z tabelą DF_WorkCFMultiLine", "", "", false),
            OptimaDocBuilder.C("ALG_CDCid", "int", "Id użytkownika, który dokonał anonimizacji kontrolek", "", "", false), OptimaDocBuilder.C("ALG_Date", "datetime", "Data i czas wykonania anonimizacji", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_WorkCF", "DF_WorkAnonymizableLog", "1:MANY", "DWC_ID = ALG_DWCId"), OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkAnonymizableLog", "1:MANY", "XLD_Id = ALG_XLDId"),
                OptimaDocBuilder.R("DF_WorkCFMultiLine", "DF_WorkAnonymizableLog", "1:MANY", "DWL_ID = ALG_DWLId"), }, "do");

        /// <summary>
        /// Describes the OCR processing table. Each row belongs to one DF_ConfAPDictionary entry
        /// through APW_APDId, its only relation. The two bigint columns are described as a pair:
        /// the first holds either a local OCR document id or an ERP XL gidtyp, and the second an
        /// ERP XL gidnumer. bigint lets either id exceed the int range used by every other id
        /// column in this file.
        /// </summary>
        private static XlTableDoc T_DF_WorkAPProcess() => OptimaDocBuilder.Table("DF_WorkAPProcess", "APW", "informacje o dokumentach", @"przetworzonych w ramach funkcjonalności OCR
Tabela przechowuje informacje o utworzonych dokumentach w ramach funkcjonalności OCR.
64", new[] {
            OptimaDocBuilder.C("APW_Id", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("APW_APDId", "int", @"Relacja do słownika elementów punktu konfiguracyjnego w funkcjonalności
OCR – DF_ConfAPDictionary", "", "", false),
            OptimaDocBuilder.C("APW_DocumentID1", "bigint", @"Identyfikator przeprocesowanego dokumentu z lokalnej bazy OCR lub gidtyp
dokumentu ERP XL", "", "", false), OptimaDocBuilder.C("APW_DocumentID2", "bigint", "Gidnumer dokumentu ERP XL", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_WorkAPProcess", "1:MANY", "APD_ID = APW_APDId"), }, "do");

        /// <summary>
        /// Describes the control-value table of a workflow document. One row per control keeps its
        /// value in a typed column chosen by the control's kind: int, real, datetime, list
        /// position, string up to 900 characters, or decimal(24, 6), which allows eighteen integer
        /// digits and six decimals. It has four incoming relations, from DF_Work, the control
        /// definitions and the two dictionaries, and four outgoing ones keyed on DWC_ID. The
        /// DF_Work and anonymisation-log relations also appear in those tables' methods and must
        /// match these strings.
        /// </summary>
        private static XlTableDoc T_DF_WorkCF() => OptimaDocBuilder.Table("DF_WorkCF", "DWC", "wartości kontrolek dokumentu", "Tabela zawiera wartości kontrolek z karty obiegu.", new[] {
            OptimaDocBuilder.C("DWC_ID", "int", "Identyfikator rekordu", "", "", true), OptimaDocBuilder.C("DWC_DWDId", "int", "Relacja do tabeli nagłówka dokumentu DF_Work", "", "", false),
            OptimaDocBuilder.C("DWC_DKOId", "int", @"Relacja do tabeli słownikowej definicji kontrolek
DF_ConfCFCardDokFlow", "", "", false), OptimaDocBuilder.C("DWC_ValueInt", "int", "Wartości kontrolek typu Int", "", "", false),
            OptimaDocBuilder.C("DWC_ValueReal", "real", "Wartości kontrolek typu Real", "", "", false), OptimaDocBuilder.C("DWC_ValueDate", "datetime", "Wartości kontrolek typu Data", "", "", false),
            OptimaDocBuilder.C("DWC_ValueListPos", "int", "ID wybranej pozycji kontrolki lista wyboru z tabeli", "", "", false), OptimaDocBuilder.C("DWC_GIDId", "int", "GidNumer związanego dokumentu XL", "", "", false),
            OptimaDocBuilder.C("DWC_GIDType", "int", "GidTyp związanego dokumentu XL", "", "", false), OptimaDocBuilder.C("DWC_Number", "varchar(100)", "Numer związanego dokumentu XL", "", "", false),
            OptimaDocBuilder.C("DWC_ValueString", "varchar(900)", "Wartość kontrolki typu string", "", "", false), OptimaDocBuilder.C("DWC_ValueDecimal", "decimal(24, 6)", "Wartość kontrolki typu decimal", "", "", false),
            OptimaDocBuilder.C("DWC_ModificationData", "datetime", "Data i godzina modyfikacji", "", "", false), OptimaDocBuilder.C("DWC_DDSID", "int", @"ID etapu, w którym znajduje się dokument - relacja do słownika
etapów DF_ConfDSDictionary", "", "", false), OptimaDocBuilder.C("DWC_DCDID", "int", @"ID operatora, który wprowadził ostatnią modyfikację – relacja do
słownika użytkowników DF_ConfOSDictionary", "", "", false),
            OptimaDocBuilder.C("DWC_LastUsedCalculationMode", "bit", @"Tryb pracy kontrolki typu Lista podczas inicjowania i zmiany
wartości (obserwator)
0 – tryb inicjowanie
1 – tryb obserwowanie", "", "", false), OptimaDocBuilder.C("DWC_ValueStringId", "varchar(255)", @"ID wybranej pozycji kontrolki lista wyboru z tabeli w formie guid
lub string", "", "", false) },
            Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_WorkCF", "DF_WorkAnonymizableLog", "1:MANY", "DWC_ID = ALG_DWCId"), OptimaDocBuilder.R("DF_Work", "DF_WorkCF", "1:MANY", "DWD_ID = DWC_DWDId"),
                OptimaDocBuilder.R("DF_ConfCFCardDokFlow", "DF_WorkCF", "1:MANY", "DKO_ID = DWC_DKOId"), OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCF", "1:MANY", "DDS_ID = DWC_DDSID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkCF", "1:MANY", "DCD_ID = DWC_DCDID"), OptimaDocBuilder.R("DF_WorkCF", "DF_WorkCFBin", "1:MANY", "DWC_ID = DWB_DWCID"),
                OptimaDocBuilder.R("DF_WorkCF", "DF_WorkCFHistory", "1:MANY", "DWC_ID = DWJ_DWCId"), OptimaDocBuilder.R("DF_WorkCF", "DF_WorkCFWorkflowDocuments", "1:MANY", "DWC_ID = DWW_DWCId"), }, "do");
    }
}
