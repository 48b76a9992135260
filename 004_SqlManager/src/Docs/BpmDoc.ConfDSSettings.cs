namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    // ---------- DF_ConfDSSettings ----------
    private static XlTableDoc T_DF_ConfDSSettings() => OptimaDocBuilder.Table("DF_ConfDSSettings", "DST", "tabela z ustawieniami typu obiegu", "Tabela zawiera dane konfiguracyjne typu obiegu prezentowane na zakładce ‘Ustawienia obiegu’.", new[] {
        OptimaDocBuilder.C("DST_DSHID","int","relacja do instancji typu obiegu DF_ConfDSHead",isKey:true),
        OptimaDocBuilder.C("DST_CanPrintOutboxBook","bit","Uprawnienie do wydruku książki nadawczej\n0 – brak możliwości wydruku\n1 – możliwość wydruku"),
        OptimaDocBuilder.C("DST_MappedControlForContractor","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Dane kontrahenta"),
        OptimaDocBuilder.C("DST_MappedControlForRecipientAddress","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Adres odbiorcy"),
        OptimaDocBuilder.C("DST_MappedControlForDeclaredValue","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Zadeklarowana wartość"),
        OptimaDocBuilder.C("DST_MappedControlForWeight","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Masa"),
        OptimaDocBuilder.C("DST_MappedControlForShipmentNumber","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Numer nadawczy"),
        OptimaDocBuilder.C("DST_MappedControlForComments","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Uwagi"),
        OptimaDocBuilder.C("DST_MappedControlForShipmentFee","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Opłata"),
        OptimaDocBuilder.C("DST_MappedControlForShipmentValue","int","ID kontrolki wyświetlanej na wydruku pocztowej książki\nnadawczej w kolumnie Kwota pobrania"),
        OptimaDocBuilder.C("DST_WorkWithMobile","bit","Współpraca z Comarch Mobile BPM\n0 – współpraca wyłączona\n1 – współpraca włączona"),
        OptimaDocBuilder.C("DST_MappedControlForParameter1","int","ID kontrolki prezentowanej w Comarch BPM Mobile BPM"),
        OptimaDocBuilder.C("DST_MappedControlForParameter2","int","ID kontrolki prezentowanej w Comarch BPM Mobile BPM"),
        OptimaDocBuilder.C("DST_CompanyId","int","Relacja do DF_ConfCMDictionary, ID spółki."),
        OptimaDocBuilder.C("DST_WorkflowCardVisibilityFromPropagationMoment","bit","Widoczność karty obiegu z momentu przekazania\ndokumentu\n0 – prezentacja aktualnych wartości na karcie obiegu\n1 – prezentacja danych z momentu przekazania dokumentu"),
        OptimaDocBuilder.C("DST_OwnData","varchar(10 0)","Dane własne prezentowane na wydruku książki nadawczej\nna pocztę"),
        OptimaDocBuilder.C("DST_IsAutoSaveOnDocumentCreationEnabled","bit","Określa czy dokument jest automatycznie zapisywany po\nzainicjowaniu dokumentu."),
        OptimaDocBuilder.C("DST_UsedCurrentCompany","bit","Czy podczas dodawania dokumenty zastosować spółkę\nzalogowanego operatora"),
        OptimaDocBuilder.C("DST_Parameter1","int","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_Parameter2","int","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_Parameter3","int","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_Parameter4","int","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_Parameter5","int","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_ShowLabelForParameter1","bit","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_ShowLabelForParameter2","bit","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_ShowLabelForParameter3","bit","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_ShowLabelForParameter4","bit","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_ShowLabelForParameter5","bit","Pole na potrzeby współpracy z Comarch Mobile BPM,\nnieużywane w DMS w wersji 2020.0.0"),
        OptimaDocBuilder.C("DST_NumerationMode","tinyint","Kolumna dodana w wersji 2025.1.0; określa czy:\n0 – parametr „Włącz wykorzystywanie numerów usuniętych\ndokumentów” jest odznaczony – wówczas numery\nusuniętych dokumentów z danego typu obiegu nie zostaną\nwykorzystane\n1 – parametr „Włącz wykorzystywanie numerów usuniętych\ndokumentów” jest zaznaczony i wybrano opcję „w obrębie\ndnia” – wówczas numery usuniętych dokumentów z danego\ntypu obiegu zostaną wykorzystane w obrębie danego dnia\n2 – parametr „Włącz wykorzystywanie numerów usuniętych\ndokumentów” jest zaznaczony i wybrano opcję „w obrębie\nmiesiąca” – wówczas numery usuniętych dokumentów\nz danego typu obiegu zostaną wykorzystane w obrębie\ndanego miesiąca\n3 – parametr „Włącz wykorzystywanie numerów usuniętych\ndokumentów” jest zaznaczony i wybrano opcję „bez\nuwzględniania dat” – wówczas numery usuniętych\ndokumentów z danego typu obiegu zostaną wykorzystane\nbez względu na datę"),
    }, System.Array.Empty<XlIndexDoc>(), new[] { OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSSettings", "1:MANY", "DSH_ID = DST_DSHID") }, "do");

    // ---------- DF_ConfDSSettingsAccessCreator ----------
    private static XlTableDoc T_DF_ConfDSSettingsAccessCreator() => OptimaDocBuilder.Table("DF_ConfDSSettingsAccessCreator", "DAC", "tabela z uprawnieniami do",
        "inicjowania dokumentu\nTabela przechowuje informacje o uprawnieniach użytkowników do tworzenia dokumentów poszczególnych typów",
        new[] {
            OptimaDocBuilder.C("DAC_DFHID","int","Relacja do tabeli nagłówkowej DF_HeadDokumentFlow", isKey:true),
            OptimaDocBuilder.C("DAC_DCDID","int","Relacja do słownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("DAC_Archival","bit","Czy rekord archiwalny")
        },
        System.Array.Empty<XlIndexDoc>(),
        new[] { OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ConfDSSettingsAccessCreator", "1:MANY", "DCD_ID = DAC_DCDID") },
        "do");

    // ---------- DF_ConfDSSettingsAdvancedSearchControls ----------
    private static XlTableDoc T_DF_ConfDSSettingsAdvancedSearchControls() => OptimaDocBuilder.Table("DF_ConfDSSettingsAdvancedSearchControls", "DSF", "tabela",
        "z ustawieniami wyszukiwania zaawansowanego\nTabela zawiera informacje o kontrolkach dostępnych w filtrach zaawansowanych\n43",
        new[] {
            OptimaDocBuilder.C("DSF_DSHID","int","Relacja do instancji typu obiegu DF_ConfDSHead", isKey:true),
            OptimaDocBuilder.C("DSF_DKOID","int","Relacja do tabeli słownikowej definicji kontrolek DF_ConfCFCardDokFlow"),
            OptimaDocBuilder.C("DSF_Archival","bit","Czy rekord archiwalny")
        },
        System.Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSSettingsAdvancedSearchControls", "1:MANY", "DSH_ID = DSF_DSHID"),
            OptimaDocBuilder.R("DF_ConfCFCardDokFlow", "DF_ConfDSSettingsAdvancedSearchControls", "1:MANY", "DKO_ID = DSF_DKOID")
        },
        "do");

    // ---------- DF_ConfDSSettingsObservers ----------
    private static XlTableDoc T_DF_ConfDSSettingsObservers() => OptimaDocBuilder.Table("DF_ConfDSSettingsObservers", "DSO", "tabela z ustawieniami",
        "obserwatorów przypisanych do typu obiegu\nTabela zawiera informacje o uprawnieniach obserwatorów przypisanych do danego typu obiegu",
        new[] {
            OptimaDocBuilder.C("DSO_DFHID","int","ID typu obiegu dokumentów - Relacja do tabeli nagłówkowej\nDF_HeadDokumentFlow", isKey:true),
            OptimaDocBuilder.C("DSO_DCDId","int","ID pracownika - Relacja do słownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("DSO_CanEditDocument","bit","Tryb pracy obserwatora:\n0 – podgląd\n1 – podgląd i edycja"),
            OptimaDocBuilder.C("DSO_Archival","bit","Czy rekord archiwalny")
        },
        System.Array.Empty<XlIndexDoc>(),
        new[] { OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ConfDSSettingsObservers", "1:MANY", "DCD_ID = DSO_DCDId") },
        "do");

    // ---------- DF_ConfDSSettingsOutboxBookStages ----------
    private static XlTableDoc T_DF_ConfDSSettingsOutboxBookStages() => OptimaDocBuilder.Table("DF_ConfDSSettingsOutboxBookStages",
        "DBS", "tabela określa, z", "którego etapu dokonywany jest wydruk książki nadawczej (na typie\nobiegu)\nTabela zawiera informacje o wydruku pocztowej książki nadawczej",
        new[] {
            OptimaDocBuilder.C("DBS_DSHID","int","Relacja do instancji typu obiegu DF_ConfDSHead", isKey:true),
            OptimaDocBuilder.C("DBS_DDSID","int","Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("DBS_Archival","bit","Czy rekord archiwalny")
        },
        System.Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfDSHead", "DF_ConfDSSettingsOutboxBookStages", "1:MANY", "DSH_ID = DBS_DSHID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfDSSettingsOutboxBookStages", "1:MANY", "DDS_ID = DBS_DDSID")
        },
        "do");

    // ---------- DF_ConfEmployeeAttachment ----------
    private static XlTableDoc T_DF_ConfEmployeeAttachment() => OptimaDocBuilder.Table("DF_ConfEmployeeAttachment", "DEA",
        "załączniki do karty", "zanonimizowanego pracownika\nTabela przechowuje informacje o załącznikach do karty zanonimizowanego pracownika",
        new[] {
            OptimaDocBuilder.C("DEA_ID","uniqueidentifier","Identyfikator rekordu", isKey:true),
            OptimaDocBuilder.C("DEA_DCDID","int","Relacja do słownika działów i pracowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("DEA_POS","int","Nieużywane"),
            OptimaDocBuilder.C("DEA_BIN","varbinary(max)","Nieużywane"),
            OptimaDocBuilder.C("DEA_Name","varchar(255)","Nazwa załącznika"),
            OptimaDocBuilder.C("DEA_FilePath","varchar(2000)","Nieużywane"),
            OptimaDocBuilder.C("DEA_Extension","varchar(2000)","Rozszerzenie pliku"),
            OptimaDocBuilder.C("DEA_Mode","int","Nieużywane"),
            OptimaDocBuilder.C("DEA_Size","int","Rozmiar pliku"),
            OptimaDocBuilder.C("DEA_CreateDate","datetime","Data i czas dodania załącznika"),
            OptimaDocBuilder.C("DEA_Archival","int","Nieużywane"),
            OptimaDocBuilder.C("DEA_ModyficationDate","datetime","Data i czas modyfikacji"),
            OptimaDocBuilder.C("DEA_ModyficationDCDID","int","Nieużywane")
        },
        System.Array.Empty<XlIndexDoc>(),
        new[] { OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ConfEmployeeAttachment", "1:MANY", "DCD_ID = DEA_DCDID") },
        "do");

    // ---------- DF_ConfMultilineColumnEditRestrictions ----------
    private static XlTableDoc T_DF_ConfMultilineColumnEditRestrictions() => OptimaDocBuilder.Table("DF_ConfMultilineColumnEditRestrictions",
        "MER", "Tabela przechowuje informacje o ograniczeniu edycji kolumn kontrolki typu Dane tabelaryczne",
        "Tabela przechowuje informacje o ograniczeniu edycji kolumn kontrolki typu Dane tabelaryczne",
        new[] {
            OptimaDocBuilder.C("MER_DKOID","int","Relacja do tabeli DF_ConfCFCardDokFlow - słownika kontrolek wykorzystywanych\nna karcie obiegu", isKey:true),
            OptimaDocBuilder.C("MER_DDSID","int","Relacja do tabeli DF_ConfDSDictionary słownika etapów zdefiniowanych w obiegu\ndokumentów"),
            OptimaDocBuilder.C("MER_DMCID","int","Relacja do tabeli df_ConfCFMultilineCtrlColumns zawierającej konfigurację kolumn\nw kontrolkach typu dane tabelaryczne"),
            OptimaDocBuilder.C("MER_BlockEdit","bit","Czy zablokowano edycję kolumny. Kolumna ‘Zablokuj usuwanie wierszy’ posiada\nDMC_ID=-2, kolumna ‘Zablokuj dodanie wierszy’ posiada DMC_ID=-1"),
            OptimaDocBuilder.C("MER_IsArchival","bit","czy rekord archiwalny")
        },
        System.Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfCFCardDokFlow", "DF_ConfMultilineColumnEditRestrictions", "1:MANY", "DKO_ID = MER_DKOID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_ConfMultilineColumnEditRestrictions", "1:MANY", "DDS_ID = MER_DDSID"),
            OptimaDocBuilder.R("DF_ConfCFMultiLineCtrlColumns", "DF_ConfMultilineColumnEditRestrictions", "1:MANY", "DMC_Id = MER_DMCID")
        },
        "do");

    // ---------- DF_ConfNotificationsForWorkflow ----------
    private static XlTableDoc T_DF_ConfNotificationsForWorkflow() => OptimaDocBuilder.Table("DF_ConfNotificationsForWorkflow",
        "DFC", "konfiguracja powiadomień", "w aplikacjach mobilnych\nTabela zawiera konfigurację powiadomień w aplikacjach mobilnych",
        new[] {
            OptimaDocBuilder.C("DFC_DFHId","int","Id typu obiegu, dla którego włączono powiadomienia", isKey:true),
            OptimaDocBuilder.C("DFC_DCDId","int","Id pracownika"),
            OptimaDocBuilder.C("DFC_NotificationsEnabled","bit","Flaga:\n1 – powiadomienia włączone\n0 – powiadomienia wyłączone"),
            OptimaDocBuilder.C("DFC_Archival","bit","Czy rekord archiwalny")
        },
        System.Array.Empty<XlIndexDoc>(),
        new[] { OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ConfNotificationsForWorkflow", "1:MANY", "DCD_ID = DFC_DCDId") },
        "do");
}
