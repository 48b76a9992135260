/*
 * Builds documentation records for a set of Comarch BPM database objects: PMA_, RS_, SB_ and SL_
 * tables, plus RO_ objects that their own descriptions call views. Each private static method
 * returns one XlTableDoc from a single OptimaDocBuilder.Table call. The call's arguments are the
 * object name, a column prefix, two description texts, a column array built with
 * OptimaDocBuilder.C, an index array, a relation array built with OptimaDocBuilder.R or left
 * empty, and "do". The index array is empty in every method here, and every call ends with "do".
 * The methods share no state and do not call one another, so they can be called in any order.
 */
using System;

namespace SqlManager.Docs
{
    internal static partial class BpmDoc
    {
        /// <summary>
        /// Describes the store of email attachments with four columns. PMA_PMID is described in
        /// text as the link to a mail id, but the relation array is empty, so no R entry records
        /// that link.
        /// </summary>
        private static XlTableDoc T_PMA_ProcessMailsAttachment()
        {
            // Only the first C call passes true (PMA_Id) and the rest pass false. That holds for
            // every column list in this file, so a column added anywhere but the front should pass
            // false.
            return OptimaDocBuilder.Table("PMA_ProcessMailsAttachment", "PMAP",
                "Tabela przechowuje informacje o załącznikach wysłanych z wiadomościami email z poziomu Comarch BPM.",
                "Tabela przechowuje informacje o załącznikach wysłanych z wiadomościami email z poziomu Comarch BPM.",
                new[]
                {
                    OptimaDocBuilder.C("PMA_Id", "int", "identyfikator załącznika", "", "", true),
                    OptimaDocBuilder.C("PMA_Name", "nvarchar(255)", "nazwa pliku razem z rozszerzeniem", "", "", false),
                    OptimaDocBuilder.C("PMA_Data", "varbinary(max)", "dane binarne załącznika", "", "", false),
                    OptimaDocBuilder.C("PMA_PMID", "int", "relacja do ID maila", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Exposes control values as one untyped Value column (varchar(900)), whereas
        /// RO_ControlsValueExpand below spreads the same data over typed DWC_Value* columns. Their
        /// first six column names are the same, so edits to those columns usually belong in both
        /// methods.
        /// </summary>
        private static XlTableDoc T_RO_ControlsValue()
        {
            // The prefix argument is empty here, as in every RO_ entry and in
            // SL_Document_Bank_Accounts. These columns carry the prefixes of several source tables
            // (DFH_, DSH_, DWD_, DKO_, DWC_, DCT_), and their descriptions name those tables.
            return OptimaDocBuilder.Table("RO_ControlsValue", "",
                "Widok zwraca wartości kontrolek",
                "Widok zwraca wartości kontrolek",
                new[]
                {
                    OptimaDocBuilder.C("DFH_Id", "int", "Identyfikator typu obiegu (tabela DF_HeadDokumentFlow)", "", "", true),
                    OptimaDocBuilder.C("DSH_ID", "int", "Identyfikator instancji typu obiegu (tabela DF_ConfDSHead)", "", "", false),
                    OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DKO_ID", "int", "Identyfikator konfiguracji kontrolki (tabela DF_ConfCFCardDokFlow)", "", "", false),
                    OptimaDocBuilder.C("DWC_ID", "int", "Identyfikator wartości kontrolek (tabelaDF_WorkCF)", "", "", false),
                    OptimaDocBuilder.C("DKO_Name", "varchar(255)", "Nazwa kontrolki (tabela DF_ConfCFCardDokFlow)", "", "", false),
                    OptimaDocBuilder.C("Value", "varchar(900)", "Wartość kontrolki niezależna od typu kontrolki", "", "", false),
                    OptimaDocBuilder.C("DCT_Name", "varchar(100)", "Nazwa typu kontrolki (tabela DF_ConfCFCtrlType)", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Splits a control's value by type. DFH_Id through DKO_Name repeat RO_ControlsValue, then
        /// DWC_ValueDate, DWC_ValueDecimal, DWC_ValueInt, DWC_ValueReal and DWC_ValueString follow.
        /// DCT_Name sits before DWC_ValueListPos, which comes last, so the array order is not
        /// grouped strictly by value type.
        /// </summary>
        private static XlTableDoc T_RO_ControlsValueExpand()
        {
            // DWC_ValueString keeps the varchar(900) type of the single Value column in
            // RO_ControlsValue. The array order here is the order the columns are documented in,
            // so new typed value columns should be placed deliberately.
            return OptimaDocBuilder.Table("RO_ControlsValueExpand", "",
                "Widok zwraca wartości kontrolek w podziale na typy wartości",
                "Widok zwraca wartości kontrolek w podziale na typy wartości",
                new[]
                {
                    OptimaDocBuilder.C("DFH_Id", "int", "Identyfikator typu obiegu (tabela DF_HeadDokumentFlow)", "", "", true),
                    OptimaDocBuilder.C("DSH_ID", "int", "Identyfikator instancji typu obiegu (tabela DF_ConfDSHead)", "", "", false),
                    OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DKO_ID", "int", "Identyfikator konfiguracji kontrolki (tabela DF_ConfCFCardDokFlow)", "", "", false),
                    OptimaDocBuilder.C("DWC_ID", "int", "Identyfikator wartości kontrolek (tabela DF_WorkCF)", "", "", false),
                    OptimaDocBuilder.C("DKO_Name", "varchar(255)", "Nazwa kontrolki (tabela DF_ConfCFCardDokFlow)", "", "", false),
                    OptimaDocBuilder.C("DWC_ValueDate", "datetime", "Wartości kontrolek typu Data (tabela DF_WorkCF)", "", "", false),
                    OptimaDocBuilder.C("DWC_ValueDecimal", "decimal(22,4)", "Wartość kontrolki typu decimal (tabela DF_WorkCF)", "", "", false),
                    OptimaDocBuilder.C("DWC_ValueInt", "int", "Wartość kontrolki typu int (tabela DF_WorkCF)", "", "", false),
                    OptimaDocBuilder.C("DWC_ValueReal", "real", "Wartość kontrolki typu real (tabela DF_WorkCF)", "", "", false),
                    OptimaDocBuilder.C("DWC_ValueString", "varchar(900)", "Wartość kontrolki typu string (tabela DF_WorkCF)", "", "", false),
                    OptimaDocBuilder.C("DCT_Name", "varchar(100)", "Nazwa typu kontrolki (tabela DF_ConfCFCtrlType)", "", "", false),
                    OptimaDocBuilder.C("DWC_ValueListPos", "int", "Wartość pozycji kontrolki typu Lista", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Documents diagnostic log details. Its column names carry no prefix at all, unlike most
        /// entries in this file. Several descriptions hold embedded "\n" breaks so that multi-line
        /// text, such as the NULL and 0 cases listed for DocumentId, is passed as one string per
        /// column.
        /// </summary>
        private static XlTableDoc T_RO_CustomContentDiagnosticLogDetails()
        {
            // LogTypeId's description points at do.DF_WorkCustomContentType, but the relation
            // array is empty. As with every RO_ entry, links to source tables exist here only as
            // prose inside descriptions.
            return OptimaDocBuilder.Table("RO_CustomContentDiagnosticLogDetails", "",
                "Widok zwraca dodatkowe informacje o logach (nazwy kontrolek, nazwy typów logów, aliasy kolumn).",
                "Widok zwraca dodatkowe informacje o logach (nazwy kontrolek, nazwy typów logów, aliasy kolumn).",
                new[]
                {
                    OptimaDocBuilder.C("Id", "int", "Id rekordu", "", "", true),
                    OptimaDocBuilder.C("LogTypeId", "int", "ID typu logu (jest to odniesienie do tabeli\ndo.DF_WorkCustomContentType)", "", "", false),
                    OptimaDocBuilder.C("LogType", "varchar(100)", "Nazwa typu logu", "", "", false),
                    OptimaDocBuilder.C("UserId", "int", "ID użytkownika wywołującego zapytanie LUB ID dodawanego\nużytkownika dla OnAfterUserAdded", "", "", false),
                    OptimaDocBuilder.C("WorkflowInstanceId", "int", "ID instancji obiegu (nie dotyczy dodawania użytkownika)", "", "", false),
                    OptimaDocBuilder.C("WorkflowId", "int", "ID obiegu", "", "", false),
                    OptimaDocBuilder.C("DocumentId", "int", "ID dokumentu\nNULL - dla procedury OnAfterUserAdded\n0 - jeżeli dokument jeszcze nie został utworzony", "", "", false),
                    OptimaDocBuilder.C("ControlId", "int", "ID kontrolki (jeżeli log dotyczy kontrolki, w innym wypadku NULL)", "", "", false),
                    OptimaDocBuilder.C("ControlType", "varchar(100)", "Nazwa typu kontrolki", "", "", false),
                    OptimaDocBuilder.C("MultilineControlListId", "int", "ID listy w kontrolce typu Dane Tabelaryczne (jeśli log dotyczy listy\nbędącej kolumną w ramach kontrolki typu Dane Tabelaryczne, w innym\nwypadku NULL)", "", "", false),
                    OptimaDocBuilder.C("StartTime", "datetime2(7)", "Data i czas, kiedy rozpoczęto operację", "", "", false),
                    OptimaDocBuilder.C("Duration", "int", "Czas trwania operacji", "", "", false),
                    OptimaDocBuilder.C("EventGuid", "uniqueidentifier", "identyfikator eventu typu Guid", "", "", false),
                    OptimaDocBuilder.C("SessionId", "int", "Id sesji", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Lists the operators entitled to a document, joined with the document's stage through
        /// DWS_ID and DDS_Name. DCD_ID, the operator id, is the last of eleven columns, and
        /// DWD_DCDOwnerId separately holds the document owner.
        /// </summary>
        private static XlTableDoc T_RO_DocAccess()
        {
            // DWD_CreateDate is followed by separate int columns DWD_Month and DWD_Year, the same
            // trio that RO_Documents below documents with matching types and descriptions.
            return OptimaDocBuilder.Table("RO_DocAccess", "",
                "Widok listę operatorów uprawnionych do dokumentu, niezależnie od rodzaju zdefiniowanego uprawnienia.",
                "Widok listę operatorów uprawnionych do dokumentu, niezależnie od rodzaju zdefiniowanego uprawnienia.",
                new[]
                {
                    OptimaDocBuilder.C("DFH_ID", "int", "Identyfikator typu obiegu (tabela DF_HeadDokumentFlow)", "", "", true),
                    OptimaDocBuilder.C("DSH_ID", "int", "Identyfikator instancji typu obiegu (tabela DF_ConfDSHead)", "", "", false),
                    OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWS_ID", "int", "Identyfikator etapu (tabela DF_WorkDS)", "", "", false),
                    OptimaDocBuilder.C("DWD_FullNumber", "varchar(50)", "Pełny numer dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DDS_Name", "varchar(255)", "Nazwa etapu (tabela DF_ComfDSDictionary)", "", "", false),
                    OptimaDocBuilder.C("DWD_CreateDate", "datetime", "Data utworzenia dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_Month", "int", "Miesiąc utworzenia dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_Year", "int", "Rok utworzenia dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_DCDOwnerId", "int", "Identyfikator właściciela dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DCD_ID", "int", "Identyfikator operatora (tabela DF_ConfOSDictionary)", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Documents every created document: flow type and instance ids, then DF_Work header
        /// fields. It repeats the DWD_ column descriptions of RO_DocAccess and adds DWD_Number.
        /// </summary>
        private static XlTableDoc T_RO_Documents()
        {
            // DWD_Number is described as the running number within a month, so it is read together
            // with DWD_Month and DWD_Year rather than alone.
            return OptimaDocBuilder.Table("RO_Documents", "",
                "Widok zwraca informacje o wszystkich utworzonych dokumentach DF_ConfOSDictionary",
                "Widok zwraca informacje o wszystkich utworzonych dokumentach DF_ConfOSDictionary",
                new[]
                {
                    OptimaDocBuilder.C("DFH_Id", "int", "Identyfikator typu obiegu (tabela DF_HeadDokumentFlow)", "", "", true),
                    OptimaDocBuilder.C("DSH_ID", "int", "Identyfikator instancji typu obiegu (tabela DF_ConfDSHead)", "", "", false),
                    OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_FullNumber", "varchar(50)", "Pełny numer dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_Number", "int", "Kolejny numer dokumentu w ramach danego miesiąca (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_CreateDate", "datetime", "Data utworzenia dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_Month", "int", "Miesiąc utworzenia dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_Year", "int", "Rok utworzenia dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWD_DCDOwnerId", "int", "Identyfikator właściciela dokumentu (tabela DF_Work)", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Gives one combined id and name list in which, per its descriptions, employees,
        /// departments and positions all share DCD_Id and DCD_Name1.
        /// </summary>
        private static XlTableDoc T_RO_Employee()
        {
            // Only two columns, with the first (DCD_Id) flagged true as in every list here.
            return OptimaDocBuilder.Table("RO_Employee", "",
                "Widok zwraca listę pracowników, działów i stanowisk",
                "Widok zwraca listę pracowników, działów i stanowisk",
                new[]
                {
                    OptimaDocBuilder.C("DCD_Id", "int", "Identyfikator pracownika/działu/stanowiska (tabela DF_ConfOSDictionary)", "", "", true),
                    OptimaDocBuilder.C("DCD_Name1", "varchar(255)", "Nazwa pracownika/działu/stanowiska (tabela DF_ConfOSDictionary)", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Documents operator permissions. The column names are Polish labels written without
        /// spaces and include dots and parentheses. They are passed to C as given, so they must be
        /// kept character for character. Most are varchar(3) columns whose descriptions ask a
        /// yes/no question.
        /// </summary>
        private static XlTableDoc T_RO_EmployeePermissions()
        {
            // Some descriptions carry their own code lists separated by "\n". Metodalogowania
            // lists codes 0 to 5 for login methods, and Wydrukstandardowy lists 1 and 0.
            // Pracazmodułem is the one varchar(37) column and Operator the one varchar(358)
            // column.
            return OptimaDocBuilder.Table("RO_EmployeePermissions", "",
                "Widok zwraca listę uprawnień pracowników",
                "Widok zwraca listę uprawnień pracowników",
                new[]
                {
                    OptimaDocBuilder.C("DCD_ID", "int", "Identyfikator pracownika/działu/stanowiska (tabela\nDF_ConfOSDictionary)", "", "", true),
                    OptimaDocBuilder.C("Operator", "varchar(358)", "Login i nazwa operatora (tabela\nDF_ConfOSDictionary)", "", "", false),
                    OptimaDocBuilder.C("Metodalogowania", "varchar(14)", "Metoda logowania do Comarch BPM:\n0 – operator Comarch ERP XL\n1 – operator Comarch ERP XL - domena\n2 - operator natywny Comarch BPM\n3 - operator natywny Comarch BPM - domena\n4 – operator Comarch ERP Optima\n5 - operator Comarch ERP Optima - domena", "", "", false),
                    OptimaDocBuilder.C("Administrator", "varchar(3)", "Czy operator ma uprawnienia administratora systemu", "", "", false),
                    OptimaDocBuilder.C("Usuwaniedokumentów", "varchar(3)", "Czy operator jest uprawniony do usuwania\ndokumentów", "", "", false),
                    OptimaDocBuilder.C("Podglądwydrukudokumentu(WWW)", "varchar(3)", "Czy operator jest uprawniony do podglądu wydruku\ndokumentu w aplikacji web", "", "", false),
                    OptimaDocBuilder.C("Inicjowanieobiegunapodstawieskanudok.", "varchar(3)", "Czy operator jest uprawniony do inicjowania obiegu\ndokumentów na podstawie skanu dokumentu", "", "", false),
                    OptimaDocBuilder.C("Automatycznetworzeniedokumentów(OCR)", "varchar(3)", "Czy operator jest uprawniony do automatycznego\ntworzenia dokumentów (OCR)", "", "", false),
                    OptimaDocBuilder.C("Generowaniedok.XLwoparciuologinwłasny", "varchar(3)", "Czy operator jest uprawniony do generowania\ndokumentów ERP XL w oparciu o login własny", "", "", false),
                    OptimaDocBuilder.C("Eksportlistydok.doExcela", "varchar(3)", "Czy operator jest uprawniony do eksportowania listy\ndokumentów do Excela", "", "", false),
                    OptimaDocBuilder.C("Zmianadatyutworzeniadokumentu", "varchar(3)", "Czy operator jest uprawniony do zmiany daty\nutworzenia dokumentu", "", "", false),
                    OptimaDocBuilder.C("Kreatorraportów", "varchar(3)", "Czy operator posiada uprawnienie do kreatora\nraportów", "", "", false),
                    OptimaDocBuilder.C("Wydrukksiążkinadawczej", "varchar(3)", "Czy operator jest uprawniony do wydruku pocztowej\nksiążki nadawczej", "", "", false),
                    OptimaDocBuilder.C("Powrótnalistępoprzekazaniu", "varchar(3)", "Czy po przekazaniu dokumentu następuje powrót na\nlistę dokumentów", "", "", false),
                    OptimaDocBuilder.C("UruchomComarchERPAltumwtle", "varchar(3)", "Czy uruchomić Comarch ERP Altum w tle", "", "", false),
                    OptimaDocBuilder.C("Wydrukstandardowy", "varchar(3)", "Flaga:\n1 – standardowy wydruk karty obiegu dostępny,\n0 – standardowy wydruk karty obiegu niedostępny", "", "", false),
                    OptimaDocBuilder.C("Pracazmodułem", "varchar(37)", "Do pracy z jakim modułem operator jest uprawniony", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Describes overdue documents in five columns. The expiry appears twice: as
        /// ExpirationMinutes (int) and as Expiration text (varchar(255)).
        /// </summary>
        private static XlTableDoc T_RO_ExpiredDocs()
        {
            // DCD_Name1 is described here as the employee name, reusing the column name that
            // RO_Employee uses for its combined name list.
            return OptimaDocBuilder.Table("RO_ExpiredDocs", "",
                "Widok zwraca informacje o przeterminowanych dokumentach",
                "Widok zwraca informacje o przeterminowanych dokumentach",
                new[]
                {
                    OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator dokumentu (tabela DF_Work)", "", "", true),
                    OptimaDocBuilder.C("DWD_FullNumber", "varchar(50)", "Pełny numer dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DCD_Name1", "varchar(255)", "Nazwa pracownika (tabela DF_ConfOSDictionary)", "", "", false),
                    OptimaDocBuilder.C("ExpirationMinutes", "int", "Czas przeterminowania w minutach", "", "", false),
                    OptimaDocBuilder.C("Expiration", "varchar(255)", "Czas przeterminowania", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Lists defined flow types using only DFH_ columns. DFH_Archives is a bit column described
        /// as whether the type is archival.
        /// </summary>
        private static XlTableDoc T_RO_ObjectsTypes()
        {
            // DFH_Prefix is documented as the prefix of document numbers of that flow type. It is
            // a data column, unrelated to the prefix argument of Table, which is empty here.
            return OptimaDocBuilder.Table("RO_ObjectsTypes", "",
                "Widok zwraca listę zdefiniowanych typów obiegów",
                "Widok zwraca listę zdefiniowanych typów obiegów",
                new[]
                {
                    OptimaDocBuilder.C("DFH_Id", "int", "Identyfikator typu obiegu (tabela DF_HeadDokumentFlow)", "", "", true),
                    OptimaDocBuilder.C("DFH_Name", "varchar(100)", "Nazwa typu obiegu", "", "", false),
                    OptimaDocBuilder.C("DFH_CreateDate", "datetime", "Data utworzenia typu obiegu", "", "", false),
                    OptimaDocBuilder.C("DFH_Prefix", "varchar(50)", "Prefix numeru dokumentów typu obiegu", "", "", false),
                    OptimaDocBuilder.C("DFH_Archives", "bit", "Czy archiwalny", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Covers documents in their current stage. Its nine column names, types and order are the
        /// same as in RO_StageAll, so a column change in one usually needs the same change in the
        /// other.
        /// </summary>
        private static XlTableDoc T_RO_StageActive()
        {
            // Includes DWS_IsCurrent even though the description limits rows to the current stage.
            // The column list matches RO_StageAll, where that flag tells current stages from past
            // ones.
            return OptimaDocBuilder.Table("RO_StageActive", "",
                "Widok zwraca listę dokumentów w aktualnym etapie",
                "Widok zwraca listę dokumentów w aktualnym etapie",
                new[]
                {
                    OptimaDocBuilder.C("DFH_ID", "int", "Identyfikator typu obiegu (tabela DF_HeadDokumentFlow)", "", "", true),
                    OptimaDocBuilder.C("DSH_ID", "int", "Identyfikator instancji typu obiegu (tabela DF_ConfDSHead)", "", "", false),
                    OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWS_ID", "int", "Identyfikator etapu (tabela DF_WorkDS)", "", "", false),
                    OptimaDocBuilder.C("DDS_ID", "int", "Identyfikator konfiguracji etapu (tabela DF_ComfDSDictionary)", "", "", false),
                    OptimaDocBuilder.C("DWS_CreateDate", "datetime", "Data przekazania dokumentu do etapu (tabela DF_WorkDS)", "", "", false),
                    OptimaDocBuilder.C("DWS_IsCurrent", "bit", "Czy aktualny (tabela DF_WorkDS)", "", "", false),
                    OptimaDocBuilder.C("DDS_Name", "varchar(255)", "Nazwa etapu (tabela DF_ComfDSDictionary)", "", "", false),
                    OptimaDocBuilder.C("DWS_DCDPersonId", "int", "Operator, który przekazał dokument do etapu (tabela DF_WorkDS)", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Covers every stage a document has passed through. Only the description texts separate it
        /// from RO_StageActive, since the columns are identical.
        /// </summary>
        private static XlTableDoc T_RO_StageAll()
        {
            // DWS_DCDPersonId is described as the operator who handed the document to the stage,
            // one row per DWS_ID stage entry.
            return OptimaDocBuilder.Table("RO_StageAll", "",
                "Widok wyświetla wszystkie etapy, w których znalazły się dokumenty",
                "Widok wyświetla wszystkie etapy, w których znalazły się dokumenty",
                new[]
                {
                    OptimaDocBuilder.C("DFH_ID", "int", "Identyfikator typu obiegu (tabela DF_HeadDokumentFlow)", "", "", true),
                    OptimaDocBuilder.C("DSH_ID", "int", "Identyfikator instancji typu obiegu (tabela DF_ConfDSHead)", "", "", false),
                    OptimaDocBuilder.C("DWD_ID", "int", "Identyfikator dokumentu (tabela DF_Work)", "", "", false),
                    OptimaDocBuilder.C("DWS_ID", "int", "Identyfikator etapu (tabela DF_WorkDS)", "", "", false),
                    OptimaDocBuilder.C("DDS_ID", "int", "Identyfikator konfiguracji etapu Identyfikator konfiguracji etapu (tabela\nDF_ComfDSDictionary)", "", "", false),
                    OptimaDocBuilder.C("DWS_CreateDate", "datetime", "Data przekazania dokumentu do etapu (tabela DF_WorkDS)", "", "", false),
                    OptimaDocBuilder.C("DWS_IsCurrent", "bit", "Czy aktualny (tabela DF_WorkDS)", "", "", false),
                    OptimaDocBuilder.C("DDS_Name", "varchar(255)", "Nazwa etapu (tabela DF_ComfDSDictionary)", "", "", false),
                    OptimaDocBuilder.C("DWS_DCDPersonId", "int", "Operator, który przekazał dokument do etapu (tabela DF_WorkDS)", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Documents resource groups. RGR is both the prefix argument and the column prefix.
        /// RGR_Archival's description gives 0 as active and 1 as deleted, the same scheme as the
        /// other RS_ archival flags.
        /// </summary>
        private static XlTableDoc T_RS_Groups()
        {
            // The one relation names RS_Groups first, RS_Resources second and "RGR_ID = RRS_RGRID"
            // as the join. T_RS_Resources repeats this exact R call, so relations are listed on
            // both tables they join and must be edited in both places.
            return OptimaDocBuilder.Table("RS_Groups", "RGR",
                "Tabela dotycząca grup zasobów dodawanych w zakładce „Rezerwacje” przez administratora.",
                "Tabela dotycząca grup zasobów dodawanych w zakładce „Rezerwacje” przez administratora.",
                new[]
                {
                    OptimaDocBuilder.C("RGR_ID", "int", "Identyfikator grupy zasobów", "", "", true),
                    OptimaDocBuilder.C("RGR_Name", "varchar(50)", "Nazwa grupy zasobów", "", "", false),
                    OptimaDocBuilder.C("RGR_Archival", "bit", "Czy dana grupa zasobów:\n0- jest aktywna (dostępna w Comarch BPM)\n1- została usunięta", "", "", false)
                }, Array.Empty<XlIndexDoc>(),
                new[] { OptimaDocBuilder.R("RS_Groups", "RS_Resources", "1:MANY", "RGR_ID = RRS_RGRID") }, "do");
        }
        /// <summary>
        /// Documents reservations as a child of two parents: the operator, through RRV_DCDID, and
        /// the reserved resource, through RRV_RRSID. RRV_ReservationStart and RRV_ReservationEnd
        /// bound the booking, and RRV_CreatedAt records when it was made.
        /// </summary>
        private static XlTableDoc T_RS_Reservations()
        {
            // In each R call in this file, the first table is the one-side, the second the
            // many-side, and the join text puts the first table's id on the left. For example,
            // DCD_ID = RRV_DCDID ties DF_ConfOSDictionary to RS_Reservations.
            return OptimaDocBuilder.Table("RS_Reservations", "RRV",
                "Tabela dotyczy rezerwacji dodanych/usuniętych przez użytkowników na zakładce „Rezerwacje”.",
                "Tabela dotyczy rezerwacji dodanych/usuniętych przez użytkowników na zakładce „Rezerwacje”.",
                new[]
                {
                    OptimaDocBuilder.C("RRV_ID", "int", "Identyfikator rekordu", "", "", true),
                    OptimaDocBuilder.C("RRV_Name", "varchar(100)", "Nazwa rezerwacji", "", "", false),
                    OptimaDocBuilder.C("RRV_DCDID", "int", "ID operatora dodającego rezerwację (tabela do.DF_ConfOSDictionary)", "", "", false),
                    OptimaDocBuilder.C("RRV_RRSID", "int", "Id rezerwowanego zasobu", "", "", false),
                    OptimaDocBuilder.C("RRV_ReservationStart", "datetime", "Początek rezerwacji", "", "", false),
                    OptimaDocBuilder.C("RRV_ReservationEnd", "datetime", "Koniec rezerwacji", "", "", false),
                    OptimaDocBuilder.C("RRV_CreatedAt", "datetime", "Czas, kiedy dokonano rezerwacji", "", "", false),
                    OptimaDocBuilder.C("RRV_Archival", "bit", "Czy dana rezerwacja:\n0- jest aktywna\n1- została usunięta", "", "", false)
                }, Array.Empty<XlIndexDoc>(),
                new[] { OptimaDocBuilder.R("DF_ConfOSDictionary", "RS_Reservations", "1:MANY", "DCD_ID = RRV_DCDID"), OptimaDocBuilder.R("RS_Resources", "RS_Reservations", "1:MANY", "RRS_ID = RRV_RRSID") }, "do");
        }
        /// <summary>
        /// Documents which companies a resource is limited to, one row per resource and company
        /// pair through RRC_RRSID and RRC_CompanyId. Its two description strings are not identical.
        /// </summary>
        private static XlTableDoc T_RS_ResourceCompanies()
        {
            // Its single relation, RRS_ID = RRC_RRSID, is repeated verbatim in T_RS_Resources.
            return OptimaDocBuilder.Table("RS_ResourceCompanies", "RRC",
                "Tabela dotycząca zasobów dodanych tylko dla wybranych spółek.",
                "Tabela dotycząca zasobów dodanych tylko dla wybranych spółek.\n150",
                new[]
                {
                    OptimaDocBuilder.C("RRC_ID", "int", "Id rekordu", "", "", true),
                    OptimaDocBuilder.C("RRC_RRSID", "varchar(30)", "Id dodanego zasobu", "", "", false),
                    OptimaDocBuilder.C("RRC_CompanyId", "int", "Id spółki, dla której dodano dany zasób", "", "", false)
                }, Array.Empty<XlIndexDoc>(),
                new[] { OptimaDocBuilder.R("RS_Resources", "RS_ResourceCompanies", "1:MANY", "RRS_ID = RRC_RRSID") }, "do");
        }
        /// <summary>
        /// RS_Resources sits at the centre of the RS_ group. It is the one-side for reservations
        /// and resource companies and the many-side under a group. RRS_IsGlobal distinguishes
        /// resources open to all companies (1) from those limited to chosen companies (0).
        /// </summary>
        private static XlTableDoc T_RS_Resources()
        {
            // All three R calls here match, argument for argument, the calls in T_RS_Reservations,
            // T_RS_ResourceCompanies and T_RS_Groups. Keep the copies in step when a join column
            // or cardinality changes.
            return OptimaDocBuilder.Table("RS_Resources", "RRS",
                "Tabela dotyczy zasobów dodanych na zakładce „Rezerwacje” przez administratora.",
                "Tabela dotyczy zasobów dodanych na zakładce „Rezerwacje” przez administratora.",
                new[]
                {
                    OptimaDocBuilder.C("RRS_ID", "int", "Id zasobu", "", "", true),
                    OptimaDocBuilder.C("RRS_Name", "varchar(50)", "Nazwa zasobu", "", "", false),
                    OptimaDocBuilder.C("RRS_RGRID", "int", "Identyfikator grupy zasobów, do której należy dany zasób", "", "", false),
                    OptimaDocBuilder.C("RRS_Archival", "bit", "Czy dany zasób:\n0- jest aktywny (dostępny)\n1- został usunięty", "", "", false),
                    OptimaDocBuilder.C("RRS_IsGlobal", "bit", "Czy dany zasób:\n0- jest dostępny tylko dla wybranej spółki/spółek\n1- jest dostępny dla wszystkich spółek", "", "", false)
                }, Array.Empty<XlIndexDoc>(),
                new[]
                {
                    OptimaDocBuilder.R("RS_Resources", "RS_Reservations", "1:MANY", "RRS_ID = RRV_RRSID"),
                    OptimaDocBuilder.R("RS_Resources", "RS_ResourceCompanies", "1:MANY", "RRS_ID = RRC_RRSID"),
                    OptimaDocBuilder.R("RS_Groups", "RS_Resources", "1:MANY", "RGR_ID = RRS_RGRID")
                }, "do");
        }
        /// <summary>
        /// Like every SB_ method here, it passes "nieużywane" as the first description and the real
        /// purpose as the second. In most other entries both description arguments carry the same
        /// text.
        /// </summary>
        private static XlTableDoc T_SB_CustomQueries()
        {
            // TOQ_IsRunQuery (0 fetch the query, 1 run it and fetch the result) and
            // TOQ_DatabaseType (1 Transact-SQL, 2 PostgreSQL) carry their codes in the description
            // text. No relation is declared for this table.
            return OptimaDocBuilder.Table("SB_CustomQueries", "TOQ",
                "nieużywane",
                "Tabela zawiera zapytania obsługujące wszystkie wbudowane funkcjonalności",
                new[]
                {
                    OptimaDocBuilder.C("TOQ_Id", "int", "ID zapytania", "", "", true),
                    OptimaDocBuilder.C("TOQ_Name", "varchar(50)", "Nazwa zapytania", "", "", false),
                    OptimaDocBuilder.C("TOQ_SQLQuery", "varchar(max)", "Treść zapytania SQL", "", "", false),
                    OptimaDocBuilder.C("TOQ_ObjectType", "int", "Typ obiektu", "", "", false),
                    OptimaDocBuilder.C("TOQ_IsRunQuery", "bit", "Czy zapytanie ma zostać uruchomione:\n0 – pobrać zapytanie\n1 – uruchomić zapytanie i pobrać wynik", "", "", false),
                    OptimaDocBuilder.C("TOQ_DatabaseType", "tinyint", "Typ bazy danych:\n1 – Transact-SQL\n2 – PostgreSQL", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
        /// <summary>
        /// Documents user sessions: each row ties SBS_DCDId to a user in DF_ConfOSDictionary
        /// through DCD_ID = SBS_DCDId. SBS_LastActivityTime records the last activity.
        /// </summary>
        private static XlTableDoc T_SB_Sessions()
        {
            // SBS_Status is a tinyint whose description lists three states: 0 temporary, 1 active
            // for session validation and 2 inactive. The "\n" breaks keep each state on its own
            // line inside the single string.
            return OptimaDocBuilder.Table("SB_Sessions", "SBS",
                "nieużywane",
                "Tabela zawiera informacje o sesjach\n151",
                new[]
                {
                    OptimaDocBuilder.C("SBS_Id", "int", "ID sesji", "", "", true),
                    OptimaDocBuilder.C("SBS_DCDId", "int", "ID użytkownika", "", "", false),
                    OptimaDocBuilder.C("SBS_Guid", "uniqueidentifier", "Unikalny identyfikator", "", "", false),
                    OptimaDocBuilder.C("SBS_Status", "tinyint", "Informacja czy użytkownikiem jest zalogowany\n0 – tymczasowy guid aktywny tylko na czas otwierania aplikacji\nwebowej z poziomu aplikacji desktopowej\n1 – aktywny guid potrzebny do walidacji sesji użytkownika\n2 - nieaktywny", "", "", false),
                    OptimaDocBuilder.C("SBS_LastActivityTime", "datetime", "Czas ostatniej aktywności", "", "", false)
                }, Array.Empty<XlIndexDoc>(),
                new[] { OptimaDocBuilder.R("DF_ConfOSDictionary", "SB_Sessions", "1:MANY", "DCD_ID = SBS_DCDId") }, "do");
        }
        /// <summary>
        /// Documents queries saved by users. It links to DF_ConfOSDictionary through DCD_ID =
        /// TOS_DCDId, the same parent that SB_Sessions and RS_Reservations point to.
        /// </summary>
        private static XlTableDoc T_SB_SQLQueries()
        {
            // TOS_Archival follows the 0 active, 1 archival pattern, and TOS_CreateDate records
            // when the query was saved.
            return OptimaDocBuilder.Table("SB_SQLQueries", "TOS",
                "nieużywane",
                "Tabela przechowuje zapisane przez użytkownika zapytania",
                new[]
                {
                    OptimaDocBuilder.C("TOS_Id", "int", "ID zapytania", "", "", true),
                    OptimaDocBuilder.C("TOS_Name", "varchar(100)", "Nazwa zapytania", "", "", false),
                    OptimaDocBuilder.C("TOS_DCDId", "int", "ID użytkownika", "", "", false),
                    OptimaDocBuilder.C("TOS_SQLQuery", "varchar(max)", "Treść zapytania", "", "", false),
                    OptimaDocBuilder.C("TOS_Archival", "bit", "Czy archiwalny:\n0 - niearchiwalny\n1 - archiwalny", "", "", false),
                    OptimaDocBuilder.C("TOS_CreateDate", "datetime", "Data zapisania zapytania", "", "", false)
                }, Array.Empty<XlIndexDoc>(),
                new[] { OptimaDocBuilder.R("DF_ConfOSDictionary", "SB_SQLQueries", "1:MANY", "DCD_ID = TOS_DCDId") }, "do");
        }
        /// <summary>
        /// Documents bank account numbers on documents. It has no prefix argument, a lowercase
        /// document_id column and no relation entry, even though document_id is described as a
        /// document identifier.
        /// </summary>
        private static XlTableDoc T_SL_Document_Bank_Accounts()
        {
            // The first description is a short label and the second a full sentence; these two
            // arguments differ here, as in the SB_ entries.
            return OptimaDocBuilder.Table("SL_Document_Bank_Accounts", "",
                "numer konta bankowego",
                "Tabele zawiera informacje o numerze konta bankowego na dokumencie",
                new[]
                {
                    OptimaDocBuilder.C("Id", "int", "Identyfikator rekordu", "", "", true),
                    OptimaDocBuilder.C("Numer", "varchar(255)", "Numer konta bankowego", "", "", false),
                    OptimaDocBuilder.C("document_id", "int", "Identyfikator dokumentu", "", "", false)
                }, Array.Empty<XlIndexDoc>(), Array.Empty<(string, string, string, string)>(), "do");
        }
    }
}
