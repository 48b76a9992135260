/*
 * Describes five tables of the document-flow configuration as XlTableDoc values: stage
 * definitions, configuration instances, stage placements in a scheme, links between those
 * placements, and per-stage control states. Each private method passes OptimaDocBuilder.Table a
 * table name, a column prefix, a title, a description, column entries built with C, an index
 * array, relation tuples built with R, and a trailing "do". The column descriptions tie the tables
 * together: an instance owns stages and scheme nodes, a scheme node points at one stage, a
 * connection joins two scheme nodes, and a control condition pairs a stage with a control
 * definition.
 */
using System;

namespace SqlManager.Docs;

/// <summary>
/// Dokumentacja tabel modułu Bpm (obieg dokumentów).
/// </summary>
internal static partial class BpmDoc
{
    /// <summary>
    /// Builds the entry for links drawn between nodes on a flow diagram. DSC_DSSFromId and
    /// DSC_DSSToId both hold DF_ConfDSScheme ids, so each row is a directed edge from one scheme
    /// node to another. A node with three outgoing links appears as three rows that share
    /// DSC_DSSFromId. Both the index array and the relation array are empty here. The empty
    /// relation array's element type, a tuple of four strings, is the type the relation argument
    /// takes, and the R calls in the other methods fill that same argument. As in every table here,
    /// only the id column passes the two empty strings and true to C.
    /// </summary>
    private static XlTableDoc T_DF_ConfDSConnection() => OptimaDocBuilder.Table(
        "DF_ConfDSConnection", "DSC", "dane powiązań na diagramie obiegu",
        "dokumentów\nTabela przechowująca definicje powiązań na diagramie obiegu.",
        new[]
        {
            OptimaDocBuilder.C("DSC_ID","int","Identyfikator rekordu","","",true),
            OptimaDocBuilder.C("DSC_DSSFromId","int","Relacja do tabeli konfiguracji schematów DF_ConfDSScheme, węzeł od"),
            OptimaDocBuilder.C("DSC_DSSToId","int","Relacja do tabeli konfiguracji schematów DF_ConfDSScheme, węzeł do"),
            OptimaDocBuilder.C("DSC_Archival","bit","Czy rekord archiwalny"),
            OptimaDocBuilder.C("DSC_Guid","varchar(50)","Unikalny identyfikator węzła"),
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// Holds control state per stage. Each row pairs a stage (DSM_DDSId, pointing to
    /// DF_ConfDSDictionary) with a control definition (DSM_DKOId, pointing to DF_ConfCFCardDokFlow)
    /// and carries the Visible, Readonly and Required flags for that pair, so a control shown on
    /// four stages needs four rows. DSM_Init and DSM_InitOrder describe SQL-driven initialisation
    /// and the order in which it runs. DSM_DKOVariant separates records for the two approval kinds
    /// named in its text. DSM_ManualObserverExecution is 0 for automatic observer recalculation, or
    /// 1 for recalculation on clicking the icon, and applies to tabular-data controls only.
    /// </summary>
    private static XlTableDoc T_DF_ConfDSCtrlCondition() => OptimaDocBuilder.Table(
        "DF_ConfDSCtrlCondition", "DSM", "tabela z właściwościami kontrolek na",
        "etapie\nTabela przechowuje informacje o stanach kontrolek na poszczególnych etapach (widoczne, wymagane, tylko do\nodczytu,)\n34",
        new[]
        {
            OptimaDocBuilder.C("DSM_ID","int","Identyfikator rekordu","","",true),
            OptimaDocBuilder.C("DSM_DDSId","int","Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("DSM_DKOId","int","Relacja do tabeli słownikowej definicji kontrolek\nDF_ConfCFCardDokFlow"),
            OptimaDocBuilder.C("DSM_Visible","bit","Czy kontrolka ma być widoczna na etapie"),
            OptimaDocBuilder.C("DSM_Readonly","bit","Czy kontrolka ma być w trybie tylko do odczytu"),
            OptimaDocBuilder.C("DSM_Required","bit","Czy kontrolka jest wymagana"),
            OptimaDocBuilder.C("DSM_Archival","bit","Czy rekord archiwalny"),
            OptimaDocBuilder.C("DSM_Init","bit","Czy kontrolka jest inicjowana przez zapytanie SQL"),
            OptimaDocBuilder.C("DSM_DKOVariant","int","Rozróżnienie rekordów dla funkcjonalności zatwierdzania dokumentów\nERP XL merytorycznie i formalno-rachunkowo"),
            OptimaDocBuilder.C("DSM_InitOrder","int","Kolejność inicjowania kontrolek"),
            OptimaDocBuilder.C("DSM_ManualObserverExecution","bit",
                "Możliwość ręcznego włączenia przeliczania obserwatora:\n"+
                "0 – obserwator liczony jest automatycznie\n"+
                "1 – przeliczanie obserwatora wykona się po kliknięciu w ikonę\nprzeliczania.\n"+
                "Tylko dla kontrolki Dane tabelaryczne."),
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfDSCtrlCondition", "1:MANY", "DDS_ID = DSM_DDSId"),
            OptimaDocBuilder.R("DF_ConfCFCardDokFlow", "DF_ConfDSCtrlCondition", "1:MANY", "DKO_ID = DSM_DKOId"),
        },
        "do");

    /// <summary>
    /// Builds the stage dictionary, the widest table here. Its e-mail columns form groups keyed by
    /// a mode. DDS_SendEMailMode 0 disables mail and 1 sends after each hand-over. Mode 2 sends
    /// every DDS_SendEmailDayInterval days at DDS_SendEmailAtTime, optionally on workdays only, and
    /// mode 3 sends on the days in DDS_SendEmailDaysOfTheWeek at that time. The observer columns
    /// mirror this scheme. Times are stored in minutes, so 08:30 is 510. Days are a bit sum, so
    /// Monday, Wednesday and Friday give 1 + 4 + 16 = 21. The relations record this table as the
    /// parent of many work tables, plus its child link from DF_ConfDSHead, which that table's list
    /// also holds.
    /// </summary>
    private static XlTableDoc T_DF_ConfDSDictionary() => OptimaDocBuilder.Table(
        "DF_ConfDSDictionary", "DDS", "słownik etapów", "Tabela zawiera informacje o zdefiniowanych etapach obiegu.",
        new[]
        {
            OptimaDocBuilder.C("DDS_ID","int","Identyfikator rekordu","","",true),
            OptimaDocBuilder.C("DDS_Name","varchar(255)","Nazwa etapu"),
            OptimaDocBuilder.C("DDS_Comment1","varchar(4000)","Informacja o źródle"),
            OptimaDocBuilder.C("DDS_Comment2","varchar(4000)","Informacja o czynności (co należy zrobić\nz dokumentem)"),
            OptimaDocBuilder.C("DDS_DSHId","int","Relacja do instancji konfiguracji typu obiegu\nDF_ConfDSHead"),
            OptimaDocBuilder.C("DDS_Archival","bit","Czy rekord archiwalny"),
            OptimaDocBuilder.C("DDS_PropagateAfterTime","int","Ilość godzin"),
            OptimaDocBuilder.C("DDS_SkipWorkOff","bit","Flaga uwzględniaj tylko dni robocze"),
            OptimaDocBuilder.C("DDS_Designation","smallint","1- etap początkowy\n2 – eta końcowy"),
            OptimaDocBuilder.C("DDS_DDSPropagateToStageId","int","Relacja do tabeli słowników etapów\nDF_ConfDSDictionary. Oznaczenie etapu,\ndo którego zostanie automatycznie\nprzeniesiony etap, podczas propagacji\nczasowej."),
            OptimaDocBuilder.C("DDS_PropagationEnabled","bit","Flaga, włączenie lub wyłączenie propagacji"),
            OptimaDocBuilder.C("DDS_SendEMailMode","tinyint",
                "Tryb wysyłania wiadomości email podczas\npropagacji dokumentu:\n"+
                "• 0 – gdy wyłączono wysyłanie\nwiadomości email do uprawnionego\noperator\n"+
                "• 1 – gdy włączono wysyłanie\nwiadomości email do uprawnionego\noperatora po każdym przekazaniu\ndokumentu\n"+
                "• 2 – gdy włączono wysyłanie\nwiadomości email do uprawnionego\noperatora co liczbę dni określoną\nw kolumnie\nDDS_SendEmailDayInterval\n"+
                "• 3 – gdy wiadomości email będą\nwysyłane w określone dni tygodnia\n(DDS_SendEmailDaysOfTheWeek)\no wskazanej godzinie\n(DDS_SendEmailAtTime)"),
            OptimaDocBuilder.C("DDS_SendMailToObserverMode","tinyint",
                "Tryb wysyłania wiadomości email do\nobserwatora dokumentu podczas\npropagacji dokumentu:\n"+
                "• 0 – gdy wyłączono wysyłanie\nwiadomości email do obserwatora\ndokumentu\n"+
                "• 1 – gdy włączono wysyłanie\nwiadomości e-mail do obserwatora\ndokumentu po każdym przekazaniu\ndokumentu\n"+
                "• 2 – gdy włączono wysyłanie\nwiadomości email do obserwatora\ndokumentu co liczbę dni określoną\nw kolumnie\nDDS_SendEmailToObserverDayInterv\nal\n"+
                "• 3 – gdy wiadomości email będą\nwysyłane w określone dni tygodnia\n(DDS_SendEmailToObserverDaysOfT\nheWeek) o wskazanej godzinie\n(DDS_SendEmailToObserverAtTime)"),
            OptimaDocBuilder.C("DDS_Conditions","text","Definicja warunku wejścia do etapu"),
            OptimaDocBuilder.C("DDS_AdditionalPermissions","bit","Flaga, ukrycie definicji uprawnień na\nszczegółach dokumentu"),
            OptimaDocBuilder.C("DDS_DefaultStageId","int","Relacja do tabeli etapów\nDF_ConfDSDictionary"),
            OptimaDocBuilder.C("DDS_DefaultStageName","varchar(255)","Nazwa etapu wskazana w polu\nDefaultSatgeId"),
            OptimaDocBuilder.C("DDS_AutoChangeDocOwner","bit","Automatyczna zmiana właściciela\ndokumentu"),
            OptimaDocBuilder.C("DDS_StageColor","varchar(50)","Kolor etapu prezentowany na liście\ndokumentów"),
            OptimaDocBuilder.C("DDS_SendEmailAboutOutstandings","bit","Wyślij e-mail przypominający\no przeterminowanym zadaniu"),
            OptimaDocBuilder.C("DDS_SendEmailAboutOutstandingsDayInterval","int","Częstotliwość wysyłania przypomnień"),
            OptimaDocBuilder.C("DDS_SendEmailAboutOutstandingsAtTime","int","Godzina wysłania przypomnienia"),
            OptimaDocBuilder.C("DDS_SendEmailAboutOutstandingsSkipWorkOff","bit","Godzina wysłania przypomnienia"),
            OptimaDocBuilder.C("DDS_SendEmailAboutOutstandingsMode","bit","Godzina wysłania przypomnienia"),
            OptimaDocBuilder.C("DDS_SendEmailAboutOutstandingsDaysOfTheWeek","int","Godzina wysłania przypomnienia"),
            OptimaDocBuilder.C("DDS_SendReminderEmail","bit","Wyślij e-mail przypominający o zbliżającym\nsię terminie realizacji zadania"),
            OptimaDocBuilder.C("DDS_SendReminderEmailDayInterval","int","Częstotliwość wysyłania przypomnień"),
            OptimaDocBuilder.C("DDS_SendReminderEmailSkipWorkOff","bit","Włączenie/wyłączenie wysyłania\nprzypomnień w święta i dni wolne od pracy"),
            OptimaDocBuilder.C("DDS_SendReminderEmailAtTime","int","Godzina wysłania przypomnienia"),
            OptimaDocBuilder.C("DDS_SendReminderEmailMode","bit","Godzina wysłania przypomnienia"),
            OptimaDocBuilder.C("DDS_SendReminderEmailDaysOfTheWeek","int","Godzina wysłania przypomnienia"),
            OptimaDocBuilder.C("DDS_TaskRealisationTimeLimit","bit","Włącz/wyłącz przypomnienia"),
            OptimaDocBuilder.C("DDS_TaskRealisationTimeLimitMinutes","int","Czas w minutach zdefiniowanego\nprzypomnienia"),
            OptimaDocBuilder.C("DDS_TaskRealisationTimeLimitSkipWorkOff","bit","W przypomnieniu uwzględnij dni wolne od\npracy"),
            OptimaDocBuilder.C("DDS_AllowChangeTaskRealisationTimeLimitOnCurrentStage","bit","Pozwól operatorowi na zmianę zadanego\nczasu na realizacje zadania na dokumencie"),
            OptimaDocBuilder.C("DDS_AllowChangeTaskRealisationTimeLimitOnPreviousStage","bit","Pozwól operatorowi na zmianę zadanego\nczasu na realizacje zadania na\nwcześniejszym etapie"),
            OptimaDocBuilder.C("DDS_AllowExcludingPermissionsOnPreviousStage","bit","Pozwól zawęzić uprawnienia do\nnastępnego etapu"),
            OptimaDocBuilder.C("DDS_SetInERPXLTimetable","bit","Czy zadanie realizacji ma zostać\noznaczone w terminarzu ERP XL"),
            OptimaDocBuilder.C("DDS_ExpiredDocumentReminderSendMailDate","datetime","Data ostatnio wysłanego maila\nprzypominającego o zakończonym zadaniu"),
            OptimaDocBuilder.C("DDS_DocumentReminderSendMailDate","date","Data ostatnio wysłanego maila\nprzypominającego o kończącym się\nzadaniu"),
            OptimaDocBuilder.C("DDS_SendMailToPermittedDate","date","data ostatniego wysłania zbiorczych\nwiadomości email do uprawnionych\noperatorów"),
            OptimaDocBuilder.C("DDS_SendMailToObserversDate","date","data ostatniego wysłania zbiorczych\nwiadomości email do operatorów będących\nobserwatorami dokumentu"),
            OptimaDocBuilder.C("DDS_DisableReturnDocumentToPreviousStage","bit","Flaga wyłączenia możliwości cofnięcia\ndokumentu do poprzedniego etapu"),
            OptimaDocBuilder.C("DDS_DDSDocumentApprovalStageId","int","Domyślny etap podczas równoległej\nakceptacji dokumentu"),
            OptimaDocBuilder.C("DDS_PropagationAfterAllOperatorsApproval","bit","Czy przekazanie po zatwierdzeniu przez\nwszystkich operatorów"),
            OptimaDocBuilder.C("DDS_PermissionsForOperatorNotWorkingWithDocument","bit","Czy dostęp do dokumentu dla operatora\nniepracującego z dokumentem"),
            OptimaDocBuilder.C("DDS_DKOAttachmentControlToOpenAfterDocumentLoadId","int","Id załącznika, który będzie automatycznie\notwierany po przekazaniu dokumentu do\netapu"),
            OptimaDocBuilder.C("DDS_PropagateAfterTimeMinutes","int","Liczba minut po której nastąpi\nautomatyczne przekazanie dokumentu do\nnastępnego etapu"),
            OptimaDocBuilder.C("DDS_SendEmailDayInterval","int","Określa, co ile dni będą wysyłane\nwiadomości email do uprawnionego\noperatora, gdy DDS_SendEMailMode=2"),
            OptimaDocBuilder.C("DDS_SendEmailAtTime","int","Godzina wyrażona w minutach, o której\nbędą wysyłane wiadomości email do\nuprawnionego operatora, gdy\nDDS_SendEMailMode=2 lub 3"),
            OptimaDocBuilder.C("DDS_SendEmailSkipWorkOff","bit",
                "Czy wiadomości email do uprawnionego\noperatora będą wysyłane w dni robocze\n"+
                "(gdy DDS_SendEMailMode=2)\n"+
                "• 0 – parametr odznaczony,\nwiadomości będą wysyłane 7 dni\nw tygodniu\n"+
                "• 1 – parametr zaznaczony,\nwiadomości będą wysyłane tylko w\ndni robocze."),
            OptimaDocBuilder.C("DDS_SendEmailDaysOfTheWeek","int",
                "Informacja o dniach tygodnia, w których\nbędzie wysyłana wiadomość email do\nuprawnionego operatora, gdy\nDDS_SendEMailMode =3\n"+
                "Poniedziałek = 1,\nWtorek = 2,\nŚroda = 4,\nCzwartek = 8,\n"+
                "Piątek = 16,\nSobota = 32,\nNiedziela = 64\n"+
                "Wartość prezentowana w kolumnie jest\nsumą wartości odpowiadających\nzaznaczonym dniom tygodnia."),
            OptimaDocBuilder.C("DDS_SendEmailToObserverDayInterval","int","Określa, co, ile dni będą wysyłane\nwiadomości email do obserwatora\ndokumentu, gdy\nDDS_SendEMailToObserverMode =2"),
            OptimaDocBuilder.C("DDS_SendEmailToObserverAtTime","int","Godzina wyrażona w minutach, o której\nbędą wysyłane wiadomości do obserwatora\ndokumentu, gdy\nDDS_SendEMailToObserverMode =2 lub 3"),
            OptimaDocBuilder.C("DDS_SendEmailToObserverSkipWorkOff","bit",
                "Czy wiadomości email do obserwatora\ndokumentu będą wysyłane w dni robocze\n"+
                "(gdy DDS_SendEMailToObserverMode =2)\n"+
                "• 0 – parametr odznaczony,\nwiadomości będą wysyłane 7 dni\nw tygodniu\n"+
                "• 1 – parametr zaznaczony,\nwiadomości będą wysyłane tylko w\ndni robocze."),
            OptimaDocBuilder.C("DDS_SendEmailToObserverDaysOfTheWeek","int",
                "Informacja o dniach tygodnia, w których\nbędzie wysyłana wiadomość email do\nobserwatora dokumentu, gdy\nDDS_SendEMailToObserverMode=3\n"+
                "• Poniedziałek = 1,\n"+
                "• Wtorek = 2,\n"+
                "• Środa = 4,\n"+
                "• Czwartek = 8,\n"+
                "• Piątek = 16,\n"+
                "• Sobota = 32,\n"+
                "• Niedziela = 64\n"+
                "Wartość prezentowana w kolumnie jest\nsumą wartości odpowiadających\nzaznaczonym dniom tygodnia."),
            OptimaDocBuilder.C("DDS_Position","int","Kolejność prezentacji etapów, kolejność ta\njest również zachowana na szczegółach\ndokumentów w polu wyboru etapu"),
            OptimaDocBuilder.C("DDS_TurnOnObserverWhileDocumentLoading","bit",
                "Funkcjonalność kontrolki (obserwatora)\nustalana na danym etapie:\n"+
                "1 - włączenie przeliczania wartości\nobserwatora podczas pobierania\ndokumentu\n"+
                "0 - wyłączenie"),
            OptimaDocBuilder.C("DDS_Guid","uniqueidenti fier","Kolumna dodana w wersji 2024.1.1;\nunikalny identyfikator etapu"),
            OptimaDocBuilder.C("DDS_Parameter1","varchar(255)","Kolumna dodana w wersji 2025.1.0; wartość\nwprowadzona na danym etapie w ramach\npola „Parametr 1” na zakładce „Parametry”\nw ramach zakładki „Schemat obiegu” na\ndefinicji typu obiegu."),
            OptimaDocBuilder.C("DDS_Parameter2","varchar(255)","Kolumna dodana w wersji 2025.1.0;\nwartość wprowadzona na danym etapie\nw ramach pola „Parametr 2” na zakładce\n„Parametry” w ramach zakładki „Schemat\nobiegu” na definicji typu obiegu."),
            OptimaDocBuilder.C("DDS_Parameter3","varchar(255)","Kolumna dodana w wersji 2025.1.0;\nwartość wprowadzona na danym etapie\nw ramach pola „Parametr 2” na zakładce\n„Parametry” w ramach zakładki „Schemat\nobiegu” na definicji typu obiegu."),
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfDSAccess", "1:MANY", "DDS_ID = DSA_DDSId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfDSCtrlCondition", "1:MANY", "DDS_ID = DSM_DDSId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSDictionary", "1:MANY", "DSH_ID = DDS_DSHId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfDSScheme", "1:MANY", "DDS_ID = DSS_DDSId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfDSSettingsOutboxBookStages", "1:MANY", "DDS_ID = DBS_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfMultilineColumnEditRestrictions", "1:MANY", "DDS_ID = MER_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADHeader", "1:MANY", "DDS_ID = ADH_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADHeaderHistory", "1:MANY", "DDS_ID = ADJ_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADItem", "1:MANY", "DDS_ID = adi_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkADValue", "1:MANY", "DDS_ID = ADV_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCF", "1:MANY", "DDS_ID = DWC_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCFBin", "1:MANY", "DDS_ID = DWB_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCFHistory", "1:MANY", "DDS_ID = DWJ_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCFMultiLine", "1:MANY", "DDS_ID = DWL_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCFMultiLineHistory", "1:MANY", "DDS_ID = DWH_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCFWorkflowDocuments", "1:MANY", "DDS_ID = DWW_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCustomContentDiagnosticLog", "1:MANY", "DDS_ID = CCD_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkDS", "1:MANY", "DDS_ID = DWS_DDSId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkDSCurrentStageAccess", "1:MANY", "DDS_ID = WSC_DDSId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkDSCurrentStageAccessLimited", "1:MANY", "DDS_ID = SAL_DDSId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLAccrualNoteItem", "1:MANY", "DDS_ID = XLN_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLArticles", "1:MANY", "DDS_ID = XLA_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLArticlesHistory", "1:MANY", "DDS_ID = XLH_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLDocument", "1:MANY", "DDS_ID = XLD_DDSID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLDocumentHistory", "1:MANY", "DDS_ID = XLH_DDSID"),
        },
        "do");

    /// <summary>
    /// Builds the configuration instance of a flow type. Per its description, saving a flow-type
    /// configuration checks whether any document in the flow still uses the previous instance. If
    /// at least one does, a new instance row is created, so edits reach only documents created
    /// afterwards. DSH_DFHId points back to the DF_HeadDokumentFlow header, DSH_XML holds the
    /// scheme, and DSH_Archves is 1 for an archived scheme and 0 for the active one. The relations
    /// make this table the parent of stages, scheme nodes, settings, control definitions, tabs,
    /// sections and DF_Work rows, each joined on its own column ending in DSHId or DSHID.
    /// </summary>
    private static XlTableDoc T_DF_ConfDSHead() => OptimaDocBuilder.Table(
        "DF_ConfDSHead", "DSH", "instancja konfiguracji typu obiegu",
        "Przy każdym zapisaniu konfiguracji typu obiegu sprawdzane jest czy z poprzednią (modyfikowaną) konfiguracją jest\n"+
        "powiązany dokument w obiegu. Jeżeli istnieje przynajmniej jeden dokument, zostanie utworzona nowa instancja\n"+
        "konfiguracji. Dlatego zmiany wprowadzone w konfiguracji typu obiegu można zobaczyć jedynie na nowo utworzonych\n"+
        "dokumentach.",
        new[]
        {
            OptimaDocBuilder.C("DSH_ID","int","ID instancji typu obiegu","","",true),
            OptimaDocBuilder.C("DSH_DFHId","int","relacja do tabeli nagłówkowej DF_HeadDokumentFlow"),
            OptimaDocBuilder.C("DSH_XML","nvarchar(max)","Zapis schematu obiegu"),
            OptimaDocBuilder.C("DSH_CreateData","datetime","Data utworzenia instancji"),
            OptimaDocBuilder.C("DSH_Archves","bit","1 – schemat archiwalny\n0 – schemat aktywny"),
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfCFCardDokFlow", "1:MANY", "DSH_ID = DKO_DSHId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfCFControlSections", "1:MANY", "DSH_ID = CFS_DSHId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfCFTabs", "1:MANY", "DSH_ID = CFC_DSHId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSDictionary", "1:MANY", "DSH_ID = DDS_DSHId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSScheme", "1:MANY", "DSH_ID = DSS_DSHId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSSettings", "1:MANY", "DSH_ID = DST_DSHID"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSSettingsAdvancedSearchControls", "1:MANY", "DSH_ID = DSF_DSHID"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSSettingsOutboxBookStages", "1:MANY", "DSH_ID = DBS_DSHID"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_Work", "1:MANY", "DSH_ID = DWD_DSHId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_WorkCustomContentDiagnosticLog", "1:MANY", "DSH_ID = CCD_DSHID"),
            OptimaDocBuilder.R("DF_ConfDSHead", "LE_OrderStages", "1:MANY", "DSH_ID = LS_DSHId"),
        },
        "do");

    /// <summary>
    /// Builds the scheme nodes. Each row places one stage (DSS_DDSId) inside one configuration
    /// instance (DSS_DSHId), and these rows are what DF_ConfDSConnection links through
    /// DSC_DSSFromId and DSC_DSSToId. DSS_Guid identifies the node and DSS_Archival marks archived
    /// rows. Five columns, DSS_WaitingTime through DSS_SendMail, are described as not in use. Both
    /// relations repeat entries already listed in the dictionary and head methods, so a change to
    /// either join condition has to be made in both places to keep the text consistent.
    /// </summary>
    private static XlTableDoc T_DF_ConfDSScheme() => OptimaDocBuilder.Table(
        "DF_ConfDSScheme", "DSS", "słownik etapów powiązanych z instancją",
        "typu obiegu\nLista przebytych etapów dokumentu",
        new[]
        {
            OptimaDocBuilder.C("DSS_ID","int","Identyfikator rekordu","","",true),
            OptimaDocBuilder.C("DSS_DDSId","int","Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("DSS_WaitingTime","int","Nieużywany"),
            OptimaDocBuilder.C("DSS_DDSNextId","int","Nieużywany"),
            OptimaDocBuilder.C("DSS_MixedMode","bit","Nieużywany"),
            OptimaDocBuilder.C("DSS_MaxNumberOfPassesMixMode","int","Nieużywany"),
            OptimaDocBuilder.C("DSS_SendMail","bit","Nieużywany"),
            OptimaDocBuilder.C("DSS_DSHId","int","Relacja do instancji konfiguracji typu obiegu DF_ConfDSHead"),
            OptimaDocBuilder.C("DSS_Archival","bit","Czy rekord jest archiwalny"),
            OptimaDocBuilder.C("DSS_Guid","varchar(50)","Unikalny identyfikator powiązania"),
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfDSScheme", "1:MANY", "DDS_ID = DSS_DDSId"),
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSScheme", "1:MANY", "DSH_ID = DSS_DSHId"),
        },
        "do");
}
