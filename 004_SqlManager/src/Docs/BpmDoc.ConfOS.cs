/*
 * Describes a set of database tables as documentation objects. Each private static method here is
 * an expression-bodied factory that returns one XlTableDoc from a single call to
 * OptimaDocBuilder.Table. The arguments always come in the same order: the table name, the column
 * prefix, a short and a long description, a column array built with OptimaDocBuilder.C, an index
 * array, a relation array built with OptimaDocBuilder.R, and the schema name "do", which the
 * column texts also use as in do.DF_ConfOSDictionary. The methods share no state and need no call
 * order, and each call builds its column array afresh. Every index array in this part of BpmDoc is
 * Array.Empty.
 */
using System;

namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    /// <summary>
    /// Builds the dictionary table keyed by DCD_ID, whose rows are departments, employees or
    /// positions according to the DCD_Type text. Each C call passes a name, an SQL type string, a
    /// description, two empty strings and a flag, and the flag is true only for DCD_ID. Coded
    /// values such as DCD_LoginMethod 0–9, DCD_Role 1/0 and DCD_ModulesPermission 0/1 appear only
    /// inside the description strings, so nothing here checks them. In the relation list every R
    /// call except one names this table first. The DF_Applications entry reverses that, so this
    /// table is the many side through APP_Id = DCD_APPId.
    /// </summary>
    private static XlTableDoc T_DF_ConfOSDictionary() =>
        OptimaDocBuilder.Table("DF_ConfOSDictionary", "DCD", "słownik działów i pracowników",
            "Tabela zawiera informacje o działach, pracownikach i stanowiskach\n45",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("DCD_ID", "int", "Identyfikator rekordu", "", "", true),
                OptimaDocBuilder.C("DCD_Name1", "varchar(255)", "Nazwy działów lub pracowników", "", "", false),
                OptimaDocBuilder.C("DCD_Name2", "varchar(255)", "Nazwy działów lub pracowników", "", "", false),
                OptimaDocBuilder.C("DCD_Name3", "varchar(255)", "Nazwy działów lub pracowników", "", "", false),
                OptimaDocBuilder.C("DCD_Type", "int", "Flaga:\n1 - dział\n2 – pracownik (operator)\n3 - stanowisko", "", "", false),
                OptimaDocBuilder.C("DCD_Archival", "bit", "Czy rekord archiwalny", "", "", false),
                OptimaDocBuilder.C("DCD_DCPId", "int", "Nieużywane", "", "", false),
                OptimaDocBuilder.C("DCD_NatSystemId", "int", "ID działu lub operatora sytemu (np. GidNumer\nXL’a)", "", "", false),
                OptimaDocBuilder.C("DCD_Sid", "int", "Identyfikator SID na potrzeby logowania\ndomenowego (opcja przyszłościowa)", "", "", false),
                OptimaDocBuilder.C("DCD_Login", "varchar(100)", "Login operatora", "", "", false),
                OptimaDocBuilder.C("DCD_Password", "varchar(100)", "Hasło operatora", "", "", false),
                OptimaDocBuilder.C("DCD_Mail", "varchar(255)", "Adres e-mail operatora", "", "", false),
                OptimaDocBuilder.C("DCD_LoginMethod", "smallint", "flaga typ logowania, przyjmuje wartości:\n• 0 - Operator ERP XL\n• 1 - Operator ERP XL domenowy\n• 2 - Operator BPM natywny\n• 3 - Operator BPM natywny domenowy\n• 4 - Operator ERP Optima\n• 5 - Operator ERP Optima domenowy\n• 6 - Operator ERP Altum\n• 7 - Operator ERP Altum domenowy\n• 8 - Operator ERP Altum zewnętrzny\n• 9 - Operator ERP Enterprise", "", "", false),
                OptimaDocBuilder.C("DCD_Role", "smallint", "Flaga:\n1 – administrator\n0 – użytkownik", "", "", false),
                OptimaDocBuilder.C("DCD_NatTypeId", "int", "typ obiektu systemu (Nieużywane)", "", "", false),
                OptimaDocBuilder.C("DCD_DeleteDocument", "bit", "Czy operator może usuwać dokumenty", "", "", false),
                OptimaDocBuilder.C("DCD_CanPrintPreview", "bit", "Włączenie podglądu wydruków w aplikacji\nWWW", "", "", false),
                OptimaDocBuilder.C("DCD_CanPrintOutboxBook", "bit", "Możliwość wydruku książki nadawczej", "", "", false),
                OptimaDocBuilder.C("DCD_CanExportListToSpreadsheet", "bit", "Czy pracownik posiada uprawnienie do\neksportu listy dokumentów do arkusza\nkalkulacyjnego", "", "", false),
                OptimaDocBuilder.C("DCD_BackToListAfterPropagate", "bit", "Powrót na listę po przekazaniu", "", "", false),
                OptimaDocBuilder.C("DCD_StandardPrintout", "bit", "Flaga:\n1 – standardowy wydruk karty obiegu dostępny,\n0 – standardowy wydruk karty obiegu\nniedostępny", "", "", false),
                OptimaDocBuilder.C("DCD_ModificationOfDocumentNumber", "bit", "Prawo do modyfikacji numeru dokumentu", "", "", false),
                OptimaDocBuilder.C("DCD_CreateDocumentFromScan", "bit", "Włączenie funkcjonalności generowania\ndokumentów na podstawie skanu", "", "", false),
                OptimaDocBuilder.C("DCD_AutoCreateDocuments", "bit", "OCR – prawo do automatycznego generowania\ndokumentów", "", "", false),
                OptimaDocBuilder.C("DCD_UseOwnXLLogin", "bit", "Wskazanie, który login operatora XL ma zostać\nwybrany do generowania dokumentów oraz\npodglądu formatek ERP XL", "", "", false),
                OptimaDocBuilder.C("DCD_ReplacementEmployeeId", "int", "Id osoby zastępującej", "", "", false),
                OptimaDocBuilder.C("DCD_ReplacementStartDate", "date", "Data rozpoczęcia zastępstwa", "", "", false),
                OptimaDocBuilder.C("DCD_ReplacementEndDate", "date", "Data zakończenia zastępstwa", "", "", false),
                OptimaDocBuilder.C("DCD_ReplacementDateRestrictionsDisabled", "bit", "Zastępstwo bezterminowe", "", "", false),
                OptimaDocBuilder.C("DCD_PositionRelatedWithDepartment", "bit", "Uprawnienie typu stanowisko powiązane ze\nstrukturą organizacyjną", "", "", false),
                OptimaDocBuilder.C("DCD_ERPLogin", "varchar(255)", "Login pracownika w systemie ERP", "", "", false),
                OptimaDocBuilder.C("DCD_CanCreateDashboards", "bit", "Czy pracownik ma prawo do automatycznego\ngenerowania dokumentów", "", "", false),
                OptimaDocBuilder.C("DCD_ModulesPermission", "tinyint", "0 – uprawnienie do pracy z modułem Obieg\ndokumentów\n1 – uprawnienie do pracy z modułami Obieg\ndokumentów i Manager dokumentów", "", "", false),
                OptimaDocBuilder.C("DCD_CompanyId", "int", "ID firmy", "", "", false),
                OptimaDocBuilder.C("DCD_SaldeoId", "varchar(255)", "Nazwa firmy w SaldeoSMART", "", "", false),
                OptimaDocBuilder.C("DCD_SaldeoLogin", "varchar(100)", "pole o nazwie Parametr 1 na karcie operatora", "", "", false),
                OptimaDocBuilder.C("DCD_Parameter2", "varchar(255)", "Kolumna dodana w wersji 2025.1.0; wartość\nwprowadzona w ramach pola „Parametr 2” na\nkarcie działu/pracownika/stanowiska w ramach\nzakładki „Struktura organizacyjna”", "", "", false),
                OptimaDocBuilder.C("DCD_Parameter3", "varchar(255)", "Kolumna dodana w wersji 2025.1.0; wartość\nwprowadzona w ramach pola „Parametr 3” na\nkarcie działu/pracownika/stanowiska w ramach\nzakładki „Struktura organizacyjna”", "", "", false),
                OptimaDocBuilder.C("DCD_CanConfirmContentTerms", "bit", "Uprawnienie do zatwierdzania dokumentu\nmerytorycznie", "", "", false),
                OptimaDocBuilder.C("DCD_CanConfirmIntegrityAndAccountsTerms", "bit", "Uprawnienie do zatwierdzania dokumentu\nformalno-rachunkowo", "", "", false),
                OptimaDocBuilder.C("DCD_IsAnonymized", "bit", "Czy zanonimizowano:\n0 – operator nie został zanonimizowany\n1 – dane operatora zanonimizowano i usunięto", "", "", false),
                OptimaDocBuilder.C("DCD_AnonymizedDescription", "varchar(max)", "Komentarz na karcie zanonimizowanego\npracownika", "", "", false),
                OptimaDocBuilder.C("DCD_AnonymizedStartDate", "datetime", "Data anonimizacji pracownika", "", "", false),
                OptimaDocBuilder.C("DCD_LastModificationDate", "datetime", "Data i czas ostatniej modyfikacji karty\npracownika", "", "", false),
                OptimaDocBuilder.C("DCD_UserLoginToken", "uniqueidentifier", "Token operatora BPM", "", "", false),
                OptimaDocBuilder.C("DCD_RunERPInTheBackground", "bit", "Dotyczy spółek typu Altum:\n0 – Comarch ERP Altum zostanie uruchomiony\nw tle przy pierwszym wywołaniu listy artykułów,\nkontrahentów czy dokumentów.\n1 – Comarch ERP Altum zostanie uruchomiony\nw tle podczas uruchamiania Comarch BPM", "", "", false),
                OptimaDocBuilder.C("DCD_NatSystemId2", "varchar(50)", "ID działu lub operatora sytemu (np. GUID w\nCEE)", "", "", false),
                OptimaDocBuilder.C("DCD_DefaultFullScreen", "bit", "Domyślny tryb wyświetlania karty obiegu\ndokumentów:", "", "", false),
                OptimaDocBuilder.C("DCD_ForAllDocumentWorkflowsSetSections", "tinyint", "Prezentacja sekcji dla wszystkich typów\nobiegów:\n0 – ostatnio ustawione\n1 – zawsze rozwinięte\n2 – zawsze zwinięte", "", "", false),
                OptimaDocBuilder.C("DCD_CanCreateRPAPrograms", "bit", "Możliwość tworzenia programów RPA", "", "", false),
                OptimaDocBuilder.C("DCD_MLStageSuggestions", "bit", "Czy proponować kolejny etap dokumentu\n0 – Nie\n1 – Tak", "", "", false),
                OptimaDocBuilder.C("DCD_MLStageSuggestionsLastCalculation", "datetime", "Data i godzina ostatniej modyfikacji ustawień\npodpowiadania etapu.", "", "", false),
                OptimaDocBuilder.C("DCD_MessageOnWorkflowDetailsClosing", "bit", "Czy włączyć komunikat przy zapisie definicji\ntypu obiegu\n0 – nie\n1 – tak", "", "", false),
                OptimaDocBuilder.C("DCD_AdditionalName1", "varchar(255)", "Dodatkowa nazwa1 – Zarezerwowane", "", "", false),
                OptimaDocBuilder.C("DCD_AdditionalName2", "varchar(255)", "Dodatkowa nazwa2 – Zarezerwowane", "", "", false),
                OptimaDocBuilder.C("DCD_AdditionalName3", "varchar(255)", "Dodatkowa nazwa3 – Zarezerwowane", "", "", false),
                OptimaDocBuilder.C("DCD_AdditionalName4", "varchar(255)", "Dodatkowa nazwa4 – Zarezerwowane", "", "", false),
                OptimaDocBuilder.C("DCD_AdditionalName5", "varchar(255)", "Dodatkowa nazwa5 – Zarezerwowane", "", "", false),
                OptimaDocBuilder.C("DCD_ApiKey", "varchar(32)", "Klucz API nadawany dla użytkownika BPM", "", "", false),
                OptimaDocBuilder.C("DCD_OptimaPRAImportRowId", "varchar(36)", "unikalny guid pracownika Optimy", "", "", false),
                OptimaDocBuilder.C("DCD_APPId", "int", "identyfikator wiersza zarejestrowanej\nzewnętrznej aplikacji korzystającej z BPM API\n(np. HRM)", "", "", false),
                OptimaDocBuilder.C("DCD_SelectedStartupPanelOption", "tinyint", "informacja o tym, jaka zakładka ma być\nwidoczna dla danego użytkownika po\nzalogowaniu.:\n0 - strona startowa\n1 - lista dokumentów", "", "", false),
                OptimaDocBuilder.C("DCD_2FASecretKey", "varchar(16)", "Kolumna dodana w wersji 2024.3.0; jest w niej\nprzechowywany „Klucz bezpieczeństwa”\n(SecretKey) - ciąg znaków, na podstawie\nktórego generowane są tokeny (6 cyfrowe) do\nuwierzytelnienia dwustopniowego", "", "", false),
                OptimaDocBuilder.C("DCD_GeneralLogConfigSource", "tinyint", "Kolumna dodana w wersji 2024.2.1, w której jest\nzaznaczone, czy w sekcji „Logi ogólne”\nw ramach zakładki „Logi z pracy systemu” na\nzakładce „Panel użytkownika” w aplikacji\ndesktop:\n0– wybrano opcję „Zarządzanie logami\nz poziomu aplikacji”\n1– wybrano opcję „Zarządzanie poprzez\nkonfigurację pliku NLog.config”", "", "", false),
                OptimaDocBuilder.C("DCD_IsGeneralLoggingEnabled", "bit", "Kolumna dodana w wersji 2024.2.1, w której jest\nzaznaczone, czy logi w sekcji „Logi ogólne”\nw ramach zakładki „Logi z pracy systemu” na\nzakładce „Panel użytkownika” w aplikacji\ndesktop:\n0- są wyłączone\n1- są włączone", "", "", false),
                OptimaDocBuilder.C("DCD_RobotizationLogConfigSource", "tinyint", "Kolumna dodana w wersji 2024.2.1, w której jest\nzaznaczone, czy w sekcji „Logi z obszaru\nrobotyzacji” w ramach zakładki „Logi z pracy\nsystemu” na zakładce „Panel użytkownika”\nw aplikacji desktop:\n0– wybrano opcję „Zarządzanie logami\nz poziomu aplikacji”\n1– wybrano opcję „Zarządzanie poprzez\nkonfigurację pliku NLog.config”", "", "", false),
                OptimaDocBuilder.C("DCD_IsRobotizationLoggingEnabled", "bit", "Kolumna dodana w wersji 2024.2.1, w której jest\nzaznaczone, czy logi w sekcji „Logi z obszaru\nrobotyzacji” w ramach zakładki „Logi z pracy\nsystemu” na zakładce „Panel użytkownika”\nw aplikacji desktop:\n0- są wyłączone\n1- są włączone", "", "", false),
                OptimaDocBuilder.C("DCD_CanUseChatERP", "bit", "Kolumna dodana w wersji 2026.0.0, w której jest\nzaznaczone, czy dany operator może używać\nChatERP – dotyczy parametru „ChatERP“ na\nzakładce [Struktura organizacyjna], na karcie\npracownika, na zakładce „Uprawnienia”, w sekcji\n„Funkcjonalności”. Jeśli w kolumnie znajduje się\nwartość:\n0- w polu „Chat ERP” wybrano „Nie” –\ndany operator nie jest uprawniony do\npracy z Chat ERP i nie widzi ikonki\nchata; wartość domyślna dla\noperatora, który nie jest\nadministratorem\n1- w polu „Chat ERP” wybrano „Tak” –\ndany operator jest uprawniony do\npracy z Chat ERP i widzi ikonkę chata;\nwartość domyślna dla operatora, który\njest administratorem", "", "", false)
            },
            Array.Empty<XlIndexDoc>(),
            new[] {
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ApiKeys","1:MANY","DCD_ID = APK_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ChangePasswordTmp","1:MANY","DCD_ID = CPT_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfAPAccess","1:MANY","DCD_ID = APA_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfAPFolderPaths","1:MANY","DCD_ID = APF_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfDSAccess","1:MANY","DCD_ID = DSA_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfDSSettingsAccessCreator","1:MANY","DCD_ID = DAC_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfDSSettingsObservers","1:MANY","DCD_ID = DSO_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfEmployeeAttachment","1:MANY","DCD_ID = DEA_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfNotificationsForWorkflow","1:MANY","DCD_ID = DFC_DCDId"),
                OptimaDocBuilder.R("DF_Applications","DF_ConfOSDictionary","1:MANY","APP_Id = DCD_APPId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfOSFlowAccess","1:MANY","DCD_ID = TFA_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfOSTree","1:MANY","DCD_ID = DCO_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfOSWorkflowSettings","1:MANY","DCD_ID = COW_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfRBAccess","1:MANY","DCD_ID = RBA_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfURDokListColumnSettings","1:MANY","DCD_ID = DLC_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_DashboardsAccess","1:MANY","DCD_ID = DBA_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_NotificationTokens","1:MANY","DCD_ID = DNT_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_OneTimeTokens","1:MANY","DCD_ID = OTT_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_RefreshTokens","1:MANY","DCD_ID = RFT_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ReportsAccess","1:MANY","DCD_ID = RPA_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkADHeader","1:MANY","DCD_ID = ADH_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkADHeaderHistory","1:MANY","DCD_ID = ADJ_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkADItem","1:MANY","DCD_ID = adi_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkADValue","1:MANY","DCD_ID = ADV_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCF","1:MANY","DCD_ID = DWC_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCFBin","1:MANY","DCD_ID = DWB_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCFHistory","1:MANY","DCD_ID = DWJ_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCFMultiLine","1:MANY","DCD_ID = DWL_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCFMultiLineHistory","1:MANY","DCD_ID = DWH_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCFWorkflowDocuments","1:MANY","DCD_ID = DWW_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCustomContentDiagnosticLog","1:MANY","DCD_ID = CCD_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkDSAccess","1:MANY","DCD_ID = WSA_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkDSAccessLimited","1:MANY","DCD_ID = ESA_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkDSCurrentStageAccess","1:MANY","DCD_ID = WSC_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkDSCurrentStageAccessLimited","1:MANY","DCD_ID = SAL_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkDSParallelApproval","1:MANY","DCD_ID = DWP_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkErpXLAccrualNoteItem","1:MANY","DCD_ID = XLN_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkErpXLArticles","1:MANY","DCD_ID = XLA_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkErpXLArticlesHistory","1:MANY","DCD_ID = XLH_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkErpXLDocument","1:MANY","DCD_ID = XLD_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkErpXLDocumentHistory","1:MANY","DCD_ID = XLH_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkOSClosedDoc","1:MANY","DCD_ID = WOC_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkOSNotifications","1:MANY","DCD_ID = NTF_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkOSWorkDoc","1:MANY","DCD_ID = WOO_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkUserLoginHistory","1:MANY","DCD_ID = ULH_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DM_Access","1:MANY","DCD_ID = DRA_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","LE_OrderStages","1:MANY","DCD_ID = LS_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","LG_WorkUser","1:MANY","DCD_ID = LGU_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","RS_Reservations","1:MANY","DCD_ID = RRV_DCDID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","SB_Sessions","1:MANY","DCD_ID = SBS_DCDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","SB_SQLQueries","1:MANY","DCD_ID = TOS_DCDId")
            },
            "do");

    /// <summary>
    /// Three columns pair a position row with an employee row, and the descriptions of both point
    /// into DF_ConfOSDictionary; DEP_Archival adds the archive bit. Only DEP_DCDPositionId carries
    /// the true flag. The relation argument is an empty array of four-string tuples. That is the
    /// same element type R returns, which is why the other methods can pass new[] { R(...) } in
    /// this position. The links to the dictionary are therefore stated only in the column texts.
    /// The phrase begun in the short description continues at the start of the long one, up to its
    /// first \n.
    /// </summary>
    private static XlTableDoc T_DF_ConfOSEmployeePosition() =>
        OptimaDocBuilder.Table("DF_ConfOSEmployeePosition", "DEP", "tabela z powiązaniami",
            "pracownika ze stanowiskami\nTabela przechowuje powiązania stanowisko - pracownik",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("DEP_DCDPositionId", "int", "Relacja do tabeli do.DF_ConfOSDictionary – ID stanowiska", "", "", true),
                OptimaDocBuilder.C("DEP_DCDEmployeeId", "int", "Relacja do tabeli do.DF_ConfOSDictionary – ID pracownika", "", "", false),
                OptimaDocBuilder.C("DEP_Archival", "bit", "Czy zarchiwizowano", "", "", false)
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string,string,string,string)>(), "do");

    /// <summary>
    /// Describes twelve columns of self-registration data from the web application, and only DCQ_Id
    /// is flagged true. The descriptions link DCQ_Guid to confirming a registration through an
    /// emailed link, with DCQ_ExpirationDate as the deadline for that confirmation. The type
    /// strings here use nvarchar and datetime2(7), whereas the dictionary table uses varchar and
    /// datetime. The builder receives these strings as written, so each table keeps its own
    /// spelling, and a type change must be typed out in full. No relations are declared, so the
    /// relation argument is the empty four-string tuple array.
    /// </summary>
    private static XlTableDoc T_DF_ConfOSEmployeesQueue() =>
        OptimaDocBuilder.Table("DF_ConfOSEmployeesQueue", "DCQ", "tabela z danymi rejestracji",
            "użytkowików\nTabela przechowuje dane pochodzące z okna rejestracji użytkownika w aplikacji web",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("DCQ_Id", "int", "Identyfikator rekordu", "", "", true),
                OptimaDocBuilder.C("DCQ_Guid", "uniqueidentifier", "Unikalny identyfikator wykorzystywany do potwierdzenia\nrejestracji poprzez link w emailu", "", "", false),
                OptimaDocBuilder.C("DCQ_Login", "nvarchar(100)", "Login pracownika", "", "", false),
                OptimaDocBuilder.C("DCQ_Name", "nvarchar(255)", "Imię i nazwisko pracownika", "", "", false),
                OptimaDocBuilder.C("DCQ_Password", "nvarchar(100)", "Zaszyfrowane hasło użytkownika", "", "", false),
                OptimaDocBuilder.C("DCQ_Mail", "nvarchar(255)", "Adres email pracownika", "", "", false),
                OptimaDocBuilder.C("DCQ_ExpirationDate", "datetime2(7)", "Termin, do którego należy potwierdzić rejestrację konta\nużytkownika", "", "", false),
                OptimaDocBuilder.C("DCQ_RegistrationDate", "datetime2(7)", "Data rejestracji pracownika", "", "", false),
                OptimaDocBuilder.C("DCQ_Ip", "nvarchar(40)", "Adres IP, z którego dokonano rejestracji", "", "", false),
                OptimaDocBuilder.C("DCQ_Nip", "nvarchar(100)", "NIP podany podczas rejestracji", "", "", false),
                OptimaDocBuilder.C("DCQ_TermsAccepted", "bit", "Czy zaakceptowano regulamin i zapoznano się z\ninformacją o przetwarzaniu danych", "", "", false),
                OptimaDocBuilder.C("DCQ_WorkConditionsAccepted", "bit", "Czy zaakceptowano warunki pracy", "", "", false)
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string,string,string,string)>(), "do");

    /// <summary>
    /// Records which workflow types an employee may use. By its description, TFA_Exists switches
    /// the row's meaning: 1 lists a workflow type as available and 0 excludes it. The single
    /// relation repeats, character for character, an entry already in the DF_ConfOSDictionary
    /// method. Editing the join text in one place leaves the other unchanged. As an example of the
    /// join, a row with TFA_DCDId 7 matches the dictionary row whose DCD_ID is 7. TFA_DFHId points
    /// at DF_HeadDokumentFlow only in its description, and no R entry is declared for it.
    /// </summary>
    private static XlTableDoc T_DF_ConfOSFlowAccess() =>
        OptimaDocBuilder.Table("DF_ConfOSFlowAccess", "TFA", "tabela z uprawnieniami pracownika do",
            "typów obiegów\nTabela zawiera informacje o dostępności typu obiegu dla pracownika.",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("TFA_DCDId", "int", "Relacja do słownika użytkowników DF_ConfOSDictionary", "", "", true),
                OptimaDocBuilder.C("TFA_DFHId", "int", "Relacja do tabeli nagłówkowej DF_HeadDokumentFlow", "", "", false),
                OptimaDocBuilder.C("TFA_Exists", "bit", "Zawiera / wyklucza wskazany typ obiegu\n1 – dostępne typy obiegów\n0 – wykluczone typy obiegów", "", "", false)
            },
            Array.Empty<XlIndexDoc>(),
            new[] {
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfOSFlowAccess","1:MANY","DCD_ID = TFA_DCDId")
            },
            "do");

    /// <summary>
    /// Describes the organisational tree. DCO_ID is labelled as the parent record and DCO_DCOId as
    /// the child branch, which points back into the same table. That self-link is stated only in
    /// the descriptions; the one R entry covers the dictionary link through DCO_DCDId. That entry
    /// duplicates the matching line in the DF_ConfOSDictionary list. By the texts, a row with
    /// DCO_ID 2 and DCO_DCDId 7 places dictionary entry 7 at tree node 2. DCO_Archival works like
    /// the archive bits in the other tables.
    /// </summary>
    private static XlTableDoc T_DF_ConfOSTree() =>
        OptimaDocBuilder.Table("DF_ConfOSTree", "DCO", "drzewo struktury organizacyjnej",
            "Definicja struktury organizacyjnej firmy",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("DCO_ID", "int", "Identyfikator rekordu (parent)", "", "", true),
                OptimaDocBuilder.C("DCO_DCOId", "int", "Gałąź (child)", "", "", false),
                OptimaDocBuilder.C("DCO_DCDId", "int", "Relacja do słownika działów i pracowników DF_ConfOSDictionary", "", "", false),
                OptimaDocBuilder.C("DCO_Archival", "bit", "Czy rekord jest archiwalny", "", "", false)
            },
            Array.Empty<XlIndexDoc>(),
            new[] {
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfOSTree","1:MANY","DCD_ID = DCO_DCDId")
            },
            "do");

    /// <summary>
    /// Here the short and long descriptions carry the same sentence, and only the long one contains
    /// a \n break, so a wording change has to be made in both strings. COW_MLStageSuggestions
    /// stores the inverse of the employee's DCD_MLStageSuggestions, according to its text. An
    /// employee with that flag at 1 gets a row with 0 for a workflow picked by COW_DFHId, and a
    /// flag of 0 gives a row with 1. Each row is therefore an exception to the employee-wide
    /// setting. The relation duplicates the matching entry in the dictionary method.
    /// </summary>
    private static XlTableDoc T_DF_ConfOSWorkflowSettings() =>
        OptimaDocBuilder.Table("DF_ConfOSWorkflowSettings", "COW", "W tabeli przechowywane są informacje o wyjątkach w funkcjonalności proponowania kolejnego etapu, do którego zostanie przekazany dokument.",
            "W tabeli przechowywane są informacje o wyjątkach w funkcjonalności proponowania kolejnego etapu, do którego\nzostanie przekazany dokument.",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("COW_ID", "int", "Identyfikator rekordu", "", "", true),
                OptimaDocBuilder.C("COW_DCDId", "int", "Relacja do słownika użytkowników DF_ConfOSDictionary", "", "", false),
                OptimaDocBuilder.C("COW_DFHId", "int", "Relacja do tabeli nagłówkowej DF_HeadDokumentFlow", "", "", false),
                OptimaDocBuilder.C("COW_MLStageSuggestions", "bit", "Pole przyjmuje wartości:\n0 – wartość ustawiana, gdy w tabeli do.DF_ConfOSDictionary w polu\nDCD_MLStageSuggestions=1\n1 – wartość ustawiana, gdy w tabeli do.DF_ConfOSDictionary w polu\nDCD_MLStageSuggestions=0", "", "", false)
            },
            Array.Empty<XlIndexDoc>(),
            new[] {
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfOSWorkflowSettings","1:MANY","DCD_ID = COW_DCDId")
            },
            "do");

    /// <summary>
    /// Lists four int columns that configure print templates for each document type number in
    /// DCP_DocumentType. Unlike every other table in this part, no column gets the true flag and no
    /// relations are declared. The long description is a multi-sentence usage note joined with \n
    /// breaks. It tells the reader to change the print parameters in do.DF_ConfPrint for a given
    /// document type. That note is plain text passed to the builder, and nothing here enforces it.
    /// </summary>
    private static XlTableDoc T_DF_ConfPrint() =>
        OptimaDocBuilder.Table("DF_ConfPrint", "DCP", "definicje wydruków dokumentów ERP XL",
            "Informacja o predefiniowanych wydrukach dokumentów ERP XL, na potrzeby mechanizmu podglądu informacji o\npodpiętym dokumencie ERP XL w aplikacji WWW.\nIstnieje możliwość przygotowania własnego wzorca wydruku dokumentu ERP XL. Konieczne jest posiadanie narzędzia\nCrystal Reports IX – XI. Przygotowany wydruk należy podpiąć do Systemu ERP XL, w tabeli do.DF_ConfPrint zmienić\nparametry wydruku dla określonego GidTypu dokumentu ERP XL.",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("DCP_DocumentType", "int", "GidTyp dokumentu ERP XL", "", "", false),
                OptimaDocBuilder.C("DCP_PrintSource", "int", "Źródło", "", "", false),
                OptimaDocBuilder.C("DCP_Print", "int", "Wydruk", "", "", false),
                OptimaDocBuilder.C("DCP_PrintFormat", "int", "Format", "", "", false)
            },
            Array.Empty<XlIndexDoc>(), Array.Empty<(string,string,string,string)>(), "do");

    /// <summary>
    /// Each row grants one automation program to one user. A grant of program 3 to user 7 is the
    /// row RBA_RBDId 3, RBA_DCDId 7, which matches RBD_Id 3 in DF_ConfRBDictionary and DCD_ID 7 in
    /// the dictionary. This is the only table in this part with two relations, and it is the many
    /// side of both. The DF_ConfOSDictionary entry also appears in that table's own list with
    /// identical text. Only RBA_RBDId carries the true flag.
    /// </summary>
    private static XlTableDoc T_DF_ConfRBAccess() =>
        OptimaDocBuilder.Table("DF_ConfRBAccess", "RBA", "Tabela informująca o uprawnieniach do programów zapisywanych w ramach zakładki „Konfiguracja automatycznego trybu pracy” (robotyzacja procesów).",
            "Tabela informująca o uprawnieniach do programów zapisywanych w ramach zakładki „Konfiguracja automatycznego\ntrybu pracy” (robotyzacja procesów).",
            new XlColumnDoc[] {
                OptimaDocBuilder.C("RBA_RBDId", "int", "Id programu", "", "", true),
                OptimaDocBuilder.C("RBA_DCDId", "int", "Id użytkownika, któremu nadano uprawnienie do danego programu", "", "", false)
            },
            Array.Empty<XlIndexDoc>(),
            new[] {
                OptimaDocBuilder.R("DF_ConfRBDictionary","DF_ConfRBAccess","1:MANY","RBD_Id = RBA_RBDId"),
                OptimaDocBuilder.R("DF_ConfOSDictionary","DF_ConfRBAccess","1:MANY","DCD_ID = RBA_DCDId")
            },
            "do");
}
