/*
 * Builds documentation records for BPM tables in the "do" schema of a Comarch Optima database, one
 * table per private static method. Each method returns an XlTableDoc from a single
 * OptimaDocBuilder.Table call. The call takes, in order: the table name, a short code, two
 * description strings, the columns built with OptimaDocBuilder.C, an empty index array, the
 * relations built with OptimaDocBuilder.R, and the schema "do". The short code matches the
 * column-name prefix in most tables. The methods share no fields and none calls another, so they
 * can run in any order, and each call simply repeats its builder call.
 */
using System;

namespace SqlManager.Docs;

/// <summary>
/// Dokumentacja bazy Comarch Optima (schemat <c>do</c>) — tabele BPM.
/// </summary>
internal static partial class BpmDoc
{
    /// <summary>
    /// Documents the robot-program table. It has seven columns, and RBD_Id is the only one flagged
    /// as key through the named argument pk: true; the others take the parameter's default. Three
    /// varchar(max) columns hold the generated script part, the user's script text and the user's
    /// references. The single relation follows the order used by every R call here: parent table
    /// first, then the child table, then the cardinality, then a join condition with the parent key
    /// on the left. Here one RBD_Id row maps to many DF_ConfRBAccess rows through RBA_RBDId.
    /// </summary>
    private static XlTableDoc T_DF_ConfRBDictionary() => OptimaDocBuilder.Table(
        "DF_ConfRBDictionary", "RBD",
        "Tabela informująca o programach zapisywanych w ramach zakładki „Konfiguracja automatycznego trybu pracy” (robotyzacja procesów).",
        "Tabela informująca o programach zapisywanych w ramach zakładki „Konfiguracja automatycznego trybu pracy”\n(robotyzacja procesów).",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("RBD_Id", "int", "Id programu", pk: true),
            OptimaDocBuilder.C("RBD_ProgramName", "varchar(50)", "Nazwa programu"),
            OptimaDocBuilder.C("RBD_ProgramGenerated", "varchar(max)", "Automatycznie wygenerowana cześć skryptu robotyzacyjnego"),
            OptimaDocBuilder.C("RBD_ProgramUser", "varchar(max)", "Treść zapytania wprowadzonego na zakładce „Edytor skryptów”"),
            OptimaDocBuilder.C("RBD_ProgramReferences", "varchar(max)", "Referencje wprowadzone przez użytkownika w oknie „Referencje” na\nzakładce „Edytor skryptów”"),
            OptimaDocBuilder.C("RBD_AssemblyName", "varchar(50)", "Nazwa dll, do której został skompilowany skrypt robotyzacyjny"),
            OptimaDocBuilder.C("RBD_ProgramDate", "datetime", "Data ostatniej kompilacji programu")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfRBDictionary", "DF_ConfRBAccess", "1:MANY", "RBD_Id = RBA_RBDId")
        },
        "do"
    );

    /// <summary>
    /// Documents the password-reset request table with five columns. CR_Guid is char(36), and
    /// CR_GenerationTime records when the request was made. CR_Used is a bit that is set to 1 once
    /// the password has been changed. CR_UserId is declared as nchar(10), not int like the other id
    /// columns in this class. No relations are listed. The empty four-string tuple array fills the
    /// same argument slot that the R(...) arrays fill elsewhere, so the call keeps the same shape
    /// as the others.
    /// </summary>
    private static XlTableDoc T_DF_ConfReminder() => OptimaDocBuilder.Table(
        "DF_ConfReminder", "CR",
        "Tabela związana z funkcjonalnością resetowania hasła użytkownika",
        "Tabela związana z funkcjonalnością resetowania hasła użytkownika",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("CR_Id", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("CR_Guid", "char(36)", "Identyfikator żądania zmiany hasła"),
            OptimaDocBuilder.C("CR_GenerationTime", "datetime", "Czas wygenerowania żądania"),
            OptimaDocBuilder.C("CR_UserId", "nchar(10)", "Id użytkownika, którego dotyczy zmiana hasła"),
            OptimaDocBuilder.C("CR_Used", "bit", "Flaga: 1 – jeżeli hasło zostało zmienione")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Documents the stamp printed on the postal dispatch book. The key is DCS_CompanyID, so each
    /// company has one row. Three varchar(4000) lines hold the company name and address. Ten int
    /// columns limit how many characters each printed column accepts, and their descriptions give
    /// the defaults. For example, Lp. defaults to 32, the document number, customer name and
    /// address columns to 150 each, and the declared value column to 80. No relations are listed.
    /// </summary>
    private static XlTableDoc T_DF_ConfStampDictionary() => OptimaDocBuilder.Table(
        "DF_ConfStampDictionary", "DCS",
        "tabela z konfiguracją pieczątki", "wydruku pocztowej książki nadawczej\nTabela zawiera konfigurację pieczątki firmy, która jest prezentowana na wydruku pocztowej książki nadawczej.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DCS_CompanyID", "int", "Relacja do DF_ConfCMDictionary, Id spółki.", pk: true),
            OptimaDocBuilder.C("DCS_Line1", "varchar(4000)", "Nazwa i adres firmy część 1"),
            OptimaDocBuilder.C("DCS_Line2", "varchar(4000)", "Nazwa i adres firmy część 2"),
            OptimaDocBuilder.C("DCS_Line3", "varchar(4000)", "Nazwa i adres firmy część 3"),
            OptimaDocBuilder.C("DCS_LenLP", "int", "Liczba znaków możliwa do wpisania w kolumnie Lp. – domyślnie\n32"),
            OptimaDocBuilder.C("DCS_LenDocumentNummber", "int", "Liczba znaków możliwa do wpisania w kolumnie Numer\ndokumentu – domyślnie 150"),
            OptimaDocBuilder.C("DCS_LenCustomerName", "int", "Liczba znaków możliwa do wpisania w kolumnie Dane\nkontrahenta – domyślnie 150"),
            OptimaDocBuilder.C("DCS_LenCustomerAdress", "int", "Liczba znaków możliwa do wpisania w kolumnie Adres odbiorcy\n– domyślnie 150"),
            OptimaDocBuilder.C("DCS_LenDeclaredValue", "int", "Liczba znaków możliwa do wpisania w kolumnie Zadeklarowania\nwartość – domyślnie 80"),
            OptimaDocBuilder.C("DCS_LenWeight", "int", "Liczba znaków możliwa do wpisania w kolumnie Masa –\ndomyślnie 70"),
            OptimaDocBuilder.C("DCS_LenBroadcastNumber", "int", "Liczba znaków możliwa do wpisania w kolumnie Nr nadawczy –\ndomyślnie 140"),
            OptimaDocBuilder.C("DCS_LenComments", "int", "Liczba znaków możliwa do wpisania w kolumnie Uwagi –\ndomyślnie 140"),
            OptimaDocBuilder.C("DCS_LenCharge", "int", "Liczba znaków możliwa do wpisania w kolumnie Opłata –\ndomyślnie 70"),
            OptimaDocBuilder.C("DCS_LenAmount", "int", "Liczba znaków możliwa do wpisania w kolumnie Kwota pobrania\n– domyślnie 70")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Documents the system-log settings. Four log sections each get a pair of columns: general
    /// logs, ERP XL document generation, exe logs and C# script logs. In each pair, the tinyint
    /// ConfigSource column records whether logging is managed from the application (0) or through
    /// the NLog.config file (1). The bit Is...Enabled column records whether that section's logs
    /// are off (0) or on (1). SLS_ID is the only key column. No relations are listed.
    /// </summary>
    private static XlTableDoc T_DF_ConfSystemLoggerSettings() => OptimaDocBuilder.Table(
        "DF_ConfSystemLoggerSettings", "SLS",
        "Tabela dodana w wersji 2024.2.1, zawiera konfigurację sekcji dotyczących zarządzania logami systemowymi zapisywanymi na serwerze IIS (zakładka „Logi systemowe” na zakładce „Ustawienia”).",
        "Tabela dodana w wersji 2024.2.1, zawiera konfigurację sekcji dotyczących zarządzania logami systemowymi\nzapisywanymi na serwerze IIS (zakładka „Logi systemowe” na zakładce „Ustawienia”).",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SLS_ID", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("SLS_GeneralLogsConfigSource", "tinyint", "Kolumna, w której jest zaznaczone, czy w sekcji „Logi ogólne” w ramach\nzakładki „Logi systemowe” na zakładce „Ustawienia” w aplikacji\ndesktop:\n0- wybrano opcję „Zarządzanie logami z poziomu aplikacji”\n1- wybrano opcję „Zarządzanie poprzez konfigurację pliku\nNLog.config”"),
            OptimaDocBuilder.C("SLS_IsGeneralLogsEnabled", "bit", "Kolumna, w której jest zaznaczone, czy logi w sekcji „Logi ogólne”\nw ramach zakładki „Logi systemowe” na zakładce „Ustawienia”\nw aplikacji desktop:\n0- są wyłączone\n1- są włączone"),
            OptimaDocBuilder.C("SLS_ErpXLLogsConfigSource", "tinyint", "Kolumna dostępna od wersji 2024.2.1; jest w niej zaznaczone, czy\nw sekcji „Logi z generowania dokumentu do ERP XL” w ramach\nzakładki „Logi systemowe” na zakładce „Ustawienia” w aplikacji\ndesktop:\n0- wybrano opcję „Zarządzanie logami z poziomu aplikacji”\n1- wybrano opcję „Zarządzanie poprzez konfigurację pliku\nNLog.config”"),
            OptimaDocBuilder.C("SLS_IsErpXLLogsEnabled", "bit", "Kolumna dostępna od wersji 2024.2.1; jest w niej zaznaczone, czy logi\nw sekcji „Logi z generowania dokumentu do ERP XL” w ramach\nzakładki „Logi systemowe” na zakładce „Ustawienia” w aplikacji\ndesktop:\n0- są wyłączone\n1- są włączone"),
            OptimaDocBuilder.C("SLS_ExeLogsConfigSource", "tinyint", "Kolumna dostępna od wersji 2024.2.1; jest w niej zaznaczone, czy\nw sekcji „Logi z obszaru exe” w ramach zakładki „Logi systemowe” na\nzakładce „Ustawienia” w aplikacji desktop:\n0- wybrano opcję „Zarządzanie logami z poziomu aplikacji”\n1- wybrano opcję „Zarządzanie poprzez konfigurację pliku\nNLog.config”"),
            OptimaDocBuilder.C("SLS_IsExeLogsEnabled", "bit", "Kolumna dostępna od wersji 2024.2.1; jest w niej zaznaczone, czy logi\nw sekcji „Logi z obszaru exe” w ramach zakładki „Logi systemowe” na\nzakładce „Ustawienia” w aplikacji desktop:\n0- są wyłączone\n1- są włączone"),
            OptimaDocBuilder.C("SLS_CsScriptLogsConfigSource", "tinyint", "Kolumna dostępna od wersji 2024.2.1; jest w niej zaznaczone, czy\nw sekcji „Logi z wykonywania skryptów C#” w ramach zakładki „Logi\nsystemowe” na zakładce „Ustawienia” w aplikacji desktop:\n0- wybrano opcję „Zarządzanie logami z poziomu aplikacji”\n1- wybrano opcję „Zarządzanie przez konfigurację pliku\nNLog.config”"),
            OptimaDocBuilder.C("SLS_IsCsScriptLogsEnabled", "bit", "Kolumna dostępna od wersji 2024.2.1; jest w niej zaznaczone, czy logi\nw sekcji „Logi z obszaru exe” w ramach zakładki „Logi systemowe” na\nzakładce „Ustawienia” w aplikacji desktop:\n0- są wyłączone\n1- są włączone")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Documents per-user layout settings for the document list. Each row stores one column's name,
    /// width and position among the visible columns, plus an archival flag. DLC_DFHId ties the row
    /// to a workflow type, and DLC_DCDId ties it to a user. The single relation links
    /// DF_ConfOSDictionary to these rows through DCD_ID = DLC_DCDId, one user to many settings
    /// rows.
    /// </summary>
    private static XlTableDoc T_DF_ConfURDokListColumnSettings() => OptimaDocBuilder.Table(
        "DF_ConfURDokListColumnSettings", "DLC",
        "ustawienia listy", "dokumentów definiowane w panelu użytkownika\nTabela przechowuje ustawienia listy dokumentów definiowane w panelu użytkownika – widoczność, szerokość,\nkolejność kolumn na liście dokumentów",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DLC_ID", "int", "Id rekordu", pk: true),
            OptimaDocBuilder.C("DLC_DFHId", "int", "Relacja do tabeli nagłówkowej DF_HeadDokumentFlow"),
            OptimaDocBuilder.C("DLC_DCDId", "int", "Relacja do słownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("DLC_Width", "int", "Szerokość kolumny"),
            OptimaDocBuilder.C("DLC_ColumnName", "varchar(255)", "Nazwa kolumny"),
            OptimaDocBuilder.C("DLC_Pos", "int", "Numer pozycji na liście widocznych kolumn"),
            OptimaDocBuilder.C("DLC_Archival", "bit", "Czy rekord archiwalny")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ConfURDokListColumnSettings", "1:MANY", "DCD_ID = DLC_DCDId")
        },
        "do"
    );

    /// <summary>
    /// Documents the directory tree of workflow types. DDW_DDWId holds the parent directory id, so
    /// rows form a tree, and DDW_Position orders a directory among its siblings. The relation to
    /// DF_HeadDokumentFlow, DDW_Id = DFH_DDWId, is written identically in T_DF_HeadDokumentFlow.
    /// Keep both copies in step when either one changes.
    /// </summary>
    private static XlTableDoc T_DF_ConfWorkflowDirectory() => OptimaDocBuilder.Table(
        "DF_ConfWorkflowDirectory", "DDW",
        "konfiguracja drzewa katalogów", "typów obiegów dokumentów\nTabela przechowuje informacje o katalogach typów obiegów dokumentów",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DDW_Id", "int", "Id katalogu", pk: true),
            OptimaDocBuilder.C("DDW_Name", "varchar(100)", "Nazwa katalogu"),
            OptimaDocBuilder.C("DDW_CreateDate", "datetime", "Data utworzenia"),
            OptimaDocBuilder.C("DDW_DDWId", "int", "Id katalogu nadrzędnego"),
            OptimaDocBuilder.C("DDW_Position", "int", "Numer pozycji katalogu w ramach katalogu nadrzędnego"),
            OptimaDocBuilder.C("DDW_Archival", "bit", "Czy rekord jest archiwalny")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfWorkflowDirectory", "DF_HeadDokumentFlow", "1:MANY", "DDW_Id = DFH_DDWId")
        },
        "do"
    );

    /// <summary>
    /// Documents exported workflow-type patterns. CWP_File, a varchar(max), holds the workflow
    /// configuration, and CWP_Version stores the BPM version string. Several bit columns flag
    /// archival, predefined, Lite availability and C# script content. CWP_ErpSystem is an int with
    /// three documented states: 0 for ERP XL, 1 for ERP Optima, and null for a standalone install.
    /// No relations are listed.
    /// </summary>
    private static XlTableDoc T_DF_ConfWorkflowPatterns() => OptimaDocBuilder.Table(
        "DF_ConfWorkflowPatterns", "CWP",
        "tabela z konfiguracją", "funkcjonalności importu/exportu typu obiegu do wzorca\nTabela przechowuje informacje o wyeksportowanym typie obiegu",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("CWP_Id", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("CWP_Name", "varchar(255)", "Nazwa wzorca"),
            OptimaDocBuilder.C("CWP_Version", "varchar(50)", "Numer wersji Comarch BPM"),
            OptimaDocBuilder.C("CWP_File", "varchar(max)", "Zawiera konfigurację typu obiegu"),
            OptimaDocBuilder.C("CWP_Archival", "bit", "Czy rekord archiwalny"),
            OptimaDocBuilder.C("CWP_IsPredefined", "bit", "Czy typ obiegu predefiniowany"),
            OptimaDocBuilder.C("CWP_IsLite", "bit", "Czy wzorzec dostępny w Comarch DMS Lite:\n0 – nie jest dostępny\n1 – jest dostępny"),
            OptimaDocBuilder.C("CWP_Desription", "varchar(1024)", "Opis danego wzorca typu obiegu, dostępny w oknie importu typu obiegu\nw Comarch BPM desktop"),
            OptimaDocBuilder.C("CWP_ErpSystem", "int", "system, dla którego przeznaczony jest wzorzec:\n0 - Comarch BPM we współpracy z Comarch ERP Xl\n1 – Comarch BPM we współpracy z Comarch ERP Optima\nnull – Comarch BPM Standalone"),
            OptimaDocBuilder.C("CWP_CsScript", "bit", "Czy dany wzorzec:\n0 – nie zawiera zapytań z kodem C#\n1 – zawiera zapytania z kodem C#")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Documents which licences are taken when a document is generated into ERP XL. It has only two
    /// int columns: the XL document type (TrN_GiDTyp) and the licence number from the licence key.
    /// Neither column passes pk: true, and no relations are listed, so this record describes no
    /// key.
    /// </summary>
    private static XlTableDoc T_DF_ConfXlLicences() => OptimaDocBuilder.Table(
        "DF_ConfXlLicences", "XLL",
        "Tabela przechowuje informacje o tym, które licencje będą pobierane podczas generowania dokumentu do systemu Comarch ERP XL",
        "Tabela przechowuje informacje o tym, które licencje będą pobierane podczas generowania dokumentu do systemu\nComarch ERP XL",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("XLL_DocumentType", "int", "TrN_GiDTyp (typ dokumentu w Comarch ERP XL)"),
            OptimaDocBuilder.C("XLL_Licence", "int", "numer licencji określony na kluczu licencji")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Documents defined dashboards. DSB_XML is an nvarchar(max) holding the dashboard
    /// configuration. DSB_Type is a bit that marks a predefined dashboard, and DSB_Archival marks
    /// archived rows. The relations argument is the empty tuple array.
    /// </summary>
    private static XlTableDoc T_DF_Dashboards() => OptimaDocBuilder.Table(
        "DF_Dashboards", "DSB",
        "tabela z konfiguracją dashboardów", "W tabeli przechowywane są informacje o zdefiniowanych dashboardach",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DSB_ID", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("DSB_Name", "varchar(255)", "Nazwa dashboardu"),
            OptimaDocBuilder.C("DSB_XML", "nvarchar(max)", "Zawiera konfigurację dashboardu"),
            OptimaDocBuilder.C("DSB_Archival", "bit", "Czy rekord archiwalny"),
            OptimaDocBuilder.C("DSB_Type", "bit", "Informacja o predefiniowanym dashboardzie")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Documents dashboard access rights. DBA_BSBID points to a dashboard in DF_Dashboards and is
    /// the only column flagged as key. DBA_DCDID points to an employee, department or position in
    /// DF_ConfOSDictionary. Only the link to DF_ConfOSDictionary is listed as a relation, one
    /// dictionary entry to many access rows.
    /// </summary>
    private static XlTableDoc T_DF_DashboardsAccess() => OptimaDocBuilder.Table(
        "DF_DashboardsAccess", "DBA",
        "uprawnienia do dashboardów", "Tabela zawiera informacje o uprawnieniach pracowników do raportów",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DBA_BSBID", "int", "Relacja do tabeli DF_Dashboards – ID dashboardu", pk: true),
            OptimaDocBuilder.C("DBA_DCDID", "int", "Relacja do słownika pracowników / działów / stanowisk DF_ConfOSDictionary"),
            OptimaDocBuilder.C("DBA_Archival", "bit", "Czy rekord archiwalny")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_DashboardsAccess", "1:MANY", "DCD_ID = DBA_DCDID")
        },
        "do"
    );

    /// <summary>
    /// Documents the header of workflow types across 17 columns. DFH_Type separates a document
    /// workflow (0) from a document repository (1). DFH_Archives marks an active (0) or archived
    /// (1) type. DFH_Symbol and DFH_SDDTyp serve conversion of the old workflow to the new one. The
    /// last four columns describe an edit lock: a bit flag, the operator id, the operator's company
    /// id and the lock time. The single relation repeats the one in T_DF_ConfWorkflowDirectory.
    /// </summary>
    private static XlTableDoc T_DF_HeadDokumentFlow() => OptimaDocBuilder.Table(
        "DF_HeadDokumentFlow", "",
        "nagłówek typu obiegu dokumentów", "W tabeli przechowywane są informacje o zdefiniowanych typach obiegów dokumentów",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DFH_Id", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("DFH_Type", "int", "0 – obieg dokumentów\n1 – repozytorium dokumentów"),
            OptimaDocBuilder.C("DFH_Name", "varchar(100)", "Nazwa obiegu"),
            OptimaDocBuilder.C("DFH_CreateDate", "datetime", "Data utworzenia"),
            OptimaDocBuilder.C("DFH_Archives", "bit", "Czy typ obiegu archiwalny:\n0 – typ obiegu aktywny\n1 – typ obiegu archiwalny"),
            OptimaDocBuilder.C("DFH_Symbol", "varchar(50)", "Na potrzeby konwersji „starego” obiegu dokumentów do\n„nowego”"),
            OptimaDocBuilder.C("DFH_SDDTyp", "int", "Na potrzeby konwersji „starego” obiegu dokumentów do\n„nowego”"),
            OptimaDocBuilder.C("DFH_Prefix", "varchar(50)", "Prefiks dokumentu"),
            OptimaDocBuilder.C("DFH_ChangesHistory", "bit", "Parametr włączenia historii zmian na typie obiegu"),
            OptimaDocBuilder.C("DFH_Position", "int", "Pozycja typu obiegu w katalogu"),
            OptimaDocBuilder.C("DFH_DDWId", "int", "Relacja do konfiguracji drzewa katalogów typów obiegów\nDF_ConfWorkflowDirectory"),
            OptimaDocBuilder.C("DFH_IconId", "int", "Identyfikator ikony, która będzie wyświetlana na kaflu w aplikacji\nComarch Mobile BPM"),
            OptimaDocBuilder.C("DFH_CreatedInDMSVersion", "varchar(10)", "Wersja Comarch BPM w której utworzono typ obiegu"),
            OptimaDocBuilder.C("DFH_IsLocked", "bit", "Kolumna dodana w wersji 2024.3.0; określa, czy dany typ\nobiegu:\n0- nie jest zablokowany do edycji\n1- jest zablokowany do edycji"),
            OptimaDocBuilder.C("DFH_LockedByUserId", "int", "Kolumna dodana w wersji 2024.3.0; ID operatora edytującego\ndany typ obiegu (tabela do.DF_ConfOSDictionary)"),
            OptimaDocBuilder.C("DFH_LockedByCompanyId", "int", "Kolumna dodana w wersji 2024.3.0; ID spółki operatora\nedytującego dany typ obiegu"),
            OptimaDocBuilder.C("DFH_LockedTimestamp", "datetime", "Kolumna dodana w wersji 2024.3.0; data i godzina, kiedy miała\nmiejsce blokada edycji danego typu obiegu")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfWorkflowDirectory", "DF_HeadDokumentFlow", "1:MANY", "DDW_Id = DFH_DDWId")
        },
        "do"
    );

    /// <summary>
    /// Documents the devices on which an employee has turned on notifications. DNT_Token is the
    /// device token, and DNT_Platform is an int where 1 means iOS and 2 means Android. DNT_DCDId
    /// links each token to an employee, so one DF_ConfOSDictionary entry can own many tokens.
    /// </summary>
    private static XlTableDoc T_DF_NotificationTokens() => OptimaDocBuilder.Table(
        "DF_NotificationTokens", "DNT",
        "informacja o urządzeniu pracownika", "Tabela zawiera informacje o urządzeniu pracownika",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DNT_ID", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("DNT_Token", "varchar(255)", "Token urządzenia, na którym włączono powiadomienia"),
            OptimaDocBuilder.C("DNT_DCDId", "int", "Relacja do słownika pracowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("DNT_Platform", "int", "Typ platformy urządzenia:\n1 – iOS\n2 – Android")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_NotificationTokens", "1:MANY", "DCD_ID = DNT_DCDId")
        },
        "do"
    );

    /// <summary>
    /// Documents one-time tokens used in links generated by the API. Each row keeps the token, the
    /// relative path it opens, and the creation, expiry and use times. It also keeps the IP address
    /// that created the token and the one that used it, each in varchar(45), which is wide enough
    /// for textual IPv6 addresses. OTT_Used is a datetime, not a flag. Two relations are listed:
    /// each user and each application can own many tokens.
    /// </summary>
    private static XlTableDoc T_DF_OneTimeTokens() => OptimaDocBuilder.Table(
        "DF_OneTimeTokens", "OTT",
        "Tabela zawiera informacje o jednorazowych tokenach stosowanych w linkach generowanych przez API (lista dokumentów, szczegóły dokumentu, nowy dokument).",
        "Tabela zawiera informacje o jednorazowych tokenach stosowanych w linkach generowanych przez API (lista\ndokumentów, szczegóły dokumentu, nowy dokument).",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("OTT_Id", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("OTT_DCDId", "int", "Identyfikator użytkownika"),
            OptimaDocBuilder.C("OTT_APPId", "int", "Identyfikator aplikacji"),
            OptimaDocBuilder.C("OTT_Token", "varchar(255)", "Token"),
            OptimaDocBuilder.C("OTT_Path", "varchar(255)", "Relatywny adres URL (np. documents/new/1)"),
            OptimaDocBuilder.C("OTT_Expires", "datetime", "Data wygaśnięcia"),
            OptimaDocBuilder.C("OTT_Created", "datetime", "Data utworzenia"),
            OptimaDocBuilder.C("OTT_CreatedByIp", "varchar(45)", "Adres IP, z którego utworzono token"),
            OptimaDocBuilder.C("OTT_Used", "datetime", "Data użycia"),
            OptimaDocBuilder.C("OTT_UsedByIp", "varchar(45)", "Adres IP, z którego wykorzystano token")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_OneTimeTokens", "1:MANY", "DCD_ID = OTT_DCDId"),
            OptimaDocBuilder.R("DF_Applications", "DF_OneTimeTokens", "1:MANY", "APP_Id = OTT_APPId")
        },
        "do"
    );

    /// <summary>
    /// Documents refresh tokens used to renew JWT tokens. Alongside creation and expiry, a revoked
    /// token records when and from which IP it was revoked. RFT_ReplacedByToken has the same
    /// varchar(255) width as RFT_Token, so it can hold the full replacing token value. Like the
    /// one-time tokens, each row links to one user and one application, and both of those can own
    /// many rows.
    /// </summary>
    private static XlTableDoc T_DF_RefreshTokens() => OptimaDocBuilder.Table(
        "DF_RefreshTokens", "RFT",
        "Tabela zawiera informacje o tokenach odświeżających, służących do odnawiania tokenów JWT.", "Tabela zawiera informacje o tokenach odświeżających, służących do odnawiania tokenów JWT.\n58",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("RFT_ID", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("RFT_DCDId", "int", "Identyfikator użytkownika"),
            OptimaDocBuilder.C("RFT_APPId", "int", "Identyfikator aplikacji"),
            OptimaDocBuilder.C("RFT_Token", "varchar(255)", "Token"),
            OptimaDocBuilder.C("RFT_Expires", "datetime", "Data wygaśnięcia"),
            OptimaDocBuilder.C("RFT_Created", "datetime", "Data utworzenia"),
            OptimaDocBuilder.C("RFT_CreatedByIp", "varchar(45)", "Adres IP, z którego utworzono token"),
            OptimaDocBuilder.C("RFT_Revoked", "datetime", "Data unieważnienia"),
            OptimaDocBuilder.C("RFT_RevokedByIp", "varchar(45)", "IP, z którego unieważniono token"),
            OptimaDocBuilder.C("RFT_ReplacedByToken", "varchar(255)", "Token, którym zastąpiono unieważniony token")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_RefreshTokens", "1:MANY", "DCD_ID = RFT_DCDId"),
            OptimaDocBuilder.R("DF_Applications", "DF_RefreshTokens", "1:MANY", "APP_Id = RFT_APPId")
        },
        "do"
    );

    /// <summary>
    /// Documents reports and sPrint printouts. RPT_GUID is a uniqueidentifier, and RPT_Data holds
    /// the configuration as varbinary(max). RPT_Source separates DevExpress reports (0) from sPrint
    /// printouts (1). RPT_Type marks predefined (1) against user reports (0). RPT_ShowInReportList
    /// controls whether the entry appears on the list of reports, printouts and dashboards. Both
    /// relations list this table as the parent. Each one is repeated in the child table's own
    /// method, so a change here must also be made there.
    /// </summary>
    private static XlTableDoc T_DF_Reports() => OptimaDocBuilder.Table(
        "DF_Reports", "RPT",
        "konfiguracja raportów i wydruków sPrint", "W tabeli przechowywane są informacje o zdefiniowanych raportach",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("RPT_ID", "int", "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("RPT_GUID", "uniqueidentifier", "Unikalny identyfikator raportu/wydruku sPrint"),
            OptimaDocBuilder.C("RPT_Name", "varchar(255)", "Nazwa raportu/wydruku sPrint"),
            OptimaDocBuilder.C("RPT_Data", "varbinary(max)", "Zawiera konfiguracje raportu/wydruku sPrint"),
            OptimaDocBuilder.C("RPT_Archival", "bit", "Czy rekord archiwalny"),
            OptimaDocBuilder.C("RPT_ShowInReportList", "bit", "Flaga:\n1 – raport/wydruk sPrint wyświetlany na liście raportów, wydruków\nsPrint i dashboardów\n0 – raport/wydruk sPrint nie wyświetlany na liście raportów, wydruków\nsPrint i dashboardów"),
            OptimaDocBuilder.C("RPT_Type", "bit", "Informacja o predefiniowanym raporcie/wydruku sPrint\n1 – raport predefiniowany\n0 – raport użytkownika"),
            OptimaDocBuilder.C("RPT_Source", "tinyint", "Informacja o źródle:\n0 – raport utworzony w DevExpress\n1 – wydruk sPrint utworzony w Comarch sPrint"),
            OptimaDocBuilder.C("RPT_Description", "nvarchar(255)", "Opis wydruku sPrint znajdujący się w polu „Opis” w ramach zakładki\n„Kreator wydruków sPrint”")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_Reports", "DF_ReportsAccess", "1:MANY", "RPT_ID = RPA_RPTID"),
            OptimaDocBuilder.R("DF_Reports", "DF_ReportsWorkflowTypesAccess", "1:MANY", "RPT_ID = RWA_RPTID")
        },
        "do"
    );

    /// <summary>
    /// Documents report access rights. RPA_RPTID points to DF_Reports and is the only column
    /// flagged as key. RPA_DCDID points to an employee, department or position. Two relations are
    /// listed, making this table the child of both DF_Reports and DF_ConfOSDictionary. The
    /// DF_Reports link matches the one written in T_DF_Reports.
    /// </summary>
    private static XlTableDoc T_DF_ReportsAccess() => OptimaDocBuilder.Table(
        "DF_ReportsAccess", "RPA",
        "uprawnienia do raportów", "Tabela zawiera informacje o uprawnieniach pracowników do raportów\n59",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("RPA_RPTID", "int", "Relacja do tabeli DF_Reports – ID raportu", pk: true),
            OptimaDocBuilder.C("RPA_DCDID", "int", "Relacja do słownika pracowników / działów / stanowisk DF_ConfOSDictionary"),
            OptimaDocBuilder.C("RPA_Archival", "bit", "Czy rekord archiwalny")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_Reports", "DF_ReportsAccess", "1:MANY", "RPT_ID = RPA_RPTID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ReportsAccess", "1:MANY", "DCD_ID = RPA_DCDID")
        },
        "do"
    );

    /// <summary>
    /// Documents where a report can be opened for each workflow type. RWA_RPTID points to the
    /// report, and RWA_DFHID points to the workflow type. RWA_Type is a tinyint where 0 means the
    /// document list, 1 the document details, and 2 both. Only the link from DF_Reports is listed
    /// as a relation, matching the second relation in T_DF_Reports.
    /// </summary>
    private static XlTableDoc T_DF_ReportsWorkflowTypesAccess() => OptimaDocBuilder.Table(
        "DF_ReportsWorkflowTypesAccess", "RWA",
        "miejsce wywołania raportu", "Tabela zawiera informacje o zdefiniowanych miejscach wywołania raportów",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("RWA_RPTID", "int", "Relacja do tabeli z konfiguracją raportów DF_Reports – id raportu", pk: true),
            OptimaDocBuilder.C("RWA_DFHID", "int", "Relacja do tabeli nagłówkowej DF_HeadDokumentFlow – id Typu obiegu\ndokumentów"),
            OptimaDocBuilder.C("RWA_Type", "tinyint", "Określa miejsce wywołania raportu:\n0 – lista dokumentów\n1 – szczegóły dokumentu\n2 – lista i szczegóły dokumentu"),
            OptimaDocBuilder.C("RWA_Archival", "bit", "Czy rekord archiwalny")
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_Reports", "DF_ReportsWorkflowTypesAccess", "1:MANY", "RPT_ID = RWA_RPTID")
        },
        "do"
    );
}
