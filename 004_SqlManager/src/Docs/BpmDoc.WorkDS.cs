namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    // ── DF_WorkDS (DWS) — etapy dokumentu ──
    private static XlTableDoc T_DF_WorkDS() => OptimaDocBuilder.Table("DF_WorkDS", "DWS",
        "etapy dokumentu",
        "W tabeli przechowywane są informacje o kolejnych etapach, do których przekazywany jest dokument",
        [
            OptimaDocBuilder.C("DWS_ID", attrs: "int", name: "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("DWS_DWDId", attrs: "int", name: "Relacja do tabeli nagłówka dokumentu DF_Work"),
            OptimaDocBuilder.C("DWS_DDSId", attrs: "int", name: "Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("DWS_CreateDate", attrs: "datetime", name: "Data dodania do etapu"),
            OptimaDocBuilder.C("DWS_DCDPersonId", attrs: "int", name: "ID użytkownika, który dodał etap\n(DF_ConfOSDictionary)"),
            OptimaDocBuilder.C("DWS_ActionType", attrs: "int", name: "Typ przekazania"),
            OptimaDocBuilder.C("DWS_NatSosId", attrs: "int", name: "ID etapu z Comarch ERP XL, w przypadku importu\netapów z Comarch ERP XL"),
            OptimaDocBuilder.C("DWS_Message", attrs: "varchar(900)", name: "Komentarz dodany podczas przekazywania etapu"),
            OptimaDocBuilder.C("DWS_DCDReplacementPersonId", attrs: "int", name: "ID pracownika zastępującego"),
            OptimaDocBuilder.C("DWS_IsCurrent", attrs: "bit", name: "1 – aktualny etap\n0 – nieaktualny etap"),
            OptimaDocBuilder.C("DWS_TaskRealisationTimeLimitMinutes", attrs: "int", name: "Czas przypomnienia w minutach na realizacje\nzadania w etapie"),
            OptimaDocBuilder.C("DWS_TaskRealisationExpirationTime", attrs: "datetime", name: "Data i godzina końca realizacji zadania w etapie"),
            OptimaDocBuilder.C("DWS_TaskRealisationSendReminderFromDate", attrs: "date", name: "Informacja dla mechanizmu wysyłania powiadomień\nmailowych o konieczności realizacji zadania"),
            OptimaDocBuilder.C("DWS_LimitedPermissions", attrs: "bit", name: "Flaga informująca o zawężeniu uprawnień w etapie"),
            OptimaDocBuilder.C("DWS_IsReturnFromStage", attrs: "bit", name: "0 – w przypadku, gdy etap jest kolejnym etapem\nw schemacie obiegu\n1 – w przypadku, gdy etap jest etapem poprzednim\n(dokument cofnięto do poprzedniego etapu)"),
            OptimaDocBuilder.C("DWS_DCDOwnerId", attrs: "int", name: "ID właściciela dokumentu"),
            OptimaDocBuilder.C("DWS_DCDUnfrozenBy", attrs: "int", name: "ID operatora, który odblokował dokument do edycji,\ngdy na etapie wymagana jest równoległa\nakceptacja wszystkich uprawnionych operatorów"),
            OptimaDocBuilder.C("DWS_UnfreezeDate", attrs: "datetime", name: "Data i godzina odblokowania dokumentu do edycji,\ngdy na etapie wymagana jest równoległa\nakceptacja wszystkich uprawnionych operatorów"),
            OptimaDocBuilder.C("DWS_IsMailSentToPermitted", attrs: "bit", name: "Informacja czy dla dokumentu w etapie został\nwysłany mail zbiorczy do uprawnionych operatorów\n0 – gdy mail nie został wysłany\n1 – gdy mail został wysłany"),
            OptimaDocBuilder.C("DWS_IsMailSentToObservers", attrs: "bit", name: "Informacja czy dla dokumentu w etapie został\nwysłany mail zbiorczy do obserwatorów dokumentu\n0 – gdy mail nie został wysłany\n1 – gdy mail został wysłany"),
            OptimaDocBuilder.C("DWS_AutomaticPropagationTime", attrs: "datetime", name: "Kolumna dodana w wersji 2025.2.0; znajduje się\nw niej data i godzina automatycznego przekazania\ndokumentu, wyliczona z dokładnością do minuty,\nw przypadku, jeśli w ramach definicji obiegu\nw ramach zakładki „Schemat obiegu” na zakładce\n„Przekazanie\" na danym etapie poprawnie\nskonfigurowano sekcję „Przekazanie czasowe\""),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_Work", "DF_WorkDS", "1:MANY", "DWD_ID = DWS_DWDId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkDS", "1:MANY", "DDS_ID = DWS_DDSId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSAccess", "1:MANY", "DWS_ID = WSA_DWSId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSAccessLimited", "1:MANY", "DWS_ID = ESA_DWSId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSCurrentStageAccess", "1:MANY", "DWS_ID = WSC_DWSId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSCurrentStageAccessLimited", "1:MANY", "DWS_ID = SAL_DWSId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSParallelApproval", "1:MANY", "DWS_ID = DWP_DWSId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkOSNotifications", "1:MANY", "DWS_ID = NTF_DWSId")
        ],
        "do"
    );

    // ── DF_WorkDSAccess (WSA) — uprawnienia do etapu ──
    private static XlTableDoc T_DF_WorkDSAccess() => OptimaDocBuilder.Table("DF_WorkDSAccess", "WSA",
        "uprawnienia do etapu dokumentu nadane", "w procesie przekazywania dokumentu\nUprawnienia mogą być również nadane podczas konfiguracji typu obiegu. Zostaną zapisane do tabeli\nDF_ConfDSAccess.",
        [
            OptimaDocBuilder.C("WSA_DWSId", attrs: "int", name: "Relacja do etapu dokumentu DF_WorkDS", pk: true),
            OptimaDocBuilder.C("WSA_DCDId", attrs: "int", name: "Relacja do słownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("WSA_DCPId", attrs: "int", name: "Nieużywane"),
            OptimaDocBuilder.C("WSA_TypeAccess", attrs: "int", name: "Rodzaj uprawienia (pracownik/dział)"),
            OptimaDocBuilder.C("WSA_Archival", attrs: "bit", name: "Czy rekord archiwalny"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSAccess", "1:MANY", "DWS_ID = WSA_DWSId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkDSAccess", "1:MANY", "DCD_ID = WSA_DCDId")
        ],
        "do"
    );

    // ── DF_WorkDSAccessLimited (ESA) — zawężona lista operatorów ──
    private static XlTableDoc T_DF_WorkDSAccessLimited() => OptimaDocBuilder.Table("DF_WorkDSAccessLimited", "ESA",
        "zawężona lista operatorów", "uprawnionych do etapu\nJeżeli uprawnienia do kolejnego etapu zostaną zawężone, korzystając z mechanizmu zawężania listy operatorów na\ndokumencie. To po przekazaniu dokumentu do tego etapu lista uprawnionych operatorów zostanie wpisana do tabeli\nDF_WorkDSAccessLimited",
        [
            OptimaDocBuilder.C("ESA_DWSId", attrs: "int", name: "Relacja do etapu dokumentu DF_WorkDS", pk: true),
            OptimaDocBuilder.C("ESA_DCDId", attrs: "int", name: "Relacja do słownika użytkowników DF_ConfOSDictionary"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSAccessLimited", "1:MANY", "DWS_ID = ESA_DWSId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkDSAccessLimited", "1:MANY", "DCD_ID = ESA_DCDId")
        ],
        "do"
    );

    // ── DF_WorkDSCurrentStageAccess (WSC) — informacje o uprawnieniach do wybranego etapu ──
    private static XlTableDoc T_DF_WorkDSCurrentStageAccess() => OptimaDocBuilder.Table("DF_WorkDSCurrentStageAccess", "WSC",
        "informacje o uprawnieniach", "do wybranego etapu\nW tabeli przechowywane są informacje o dodatkowych uprawnieniach do wybranego etapu, jeśli dokument nie jest\npropagowany. W momencie propagowania, dane z tabeli są przenoszone do DF_WorkDSAccess",
        [
            OptimaDocBuilder.C("WSC_DWSId", attrs: "int", name: "ID etapu - relacja do etapu dokumentu DF_WorkDS", pk: true),
            OptimaDocBuilder.C("WSC_DCDId", attrs: "int", name: "ID pracownika - relacja do słownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("WSC_DDSId", attrs: "int", name: "ID etapu – relacja do słownika etapów DF_ConfDSDictionary"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSCurrentStageAccess", "1:MANY", "DWS_ID = WSC_DWSId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkDSCurrentStageAccess", "1:MANY", "DCD_ID = WSC_DCDId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkDSCurrentStageAccess", "1:MANY", "DDS_ID = WSC_DDSId")
        ],
        "do"
    );

    // ── DF_WorkDSCurrentStageAccessLimited (SAL) — informacje o ograniczeniach dostępu do następnego etapu ──
    private static XlTableDoc T_DF_WorkDSCurrentStageAccessLimited() => OptimaDocBuilder.Table("DF_WorkDSCurrentStageAccessLimited", "SAL",
        "informacje", "o ograniczeniach dostępu do następnego etapu\nW tabeli przechowywane są informacje o ograniczeniach dostępu do następnego etapu, jeśli dokument nie jest\npropagowany. W momencie propagowania, dane z tabeli są przenoszone do DF_WorkDSAccessLimited",
        [
            OptimaDocBuilder.C("SAL_DWSId", attrs: "int", name: "ID etapu - relacja do etapu dokumentu DF_WorkDS", pk: true),
            OptimaDocBuilder.C("SAL_DCDId", attrs: "int", name: "ID pracownika - relacja do słownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("SAL_DDSId", attrs: "int", name: "Relacja do słownika etapów DF_ConfDSDictionary"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSCurrentStageAccessLimited", "1:MANY", "DWS_ID = SAL_DWSId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkDSCurrentStageAccessLimited", "1:MANY", "DCD_ID = SAL_DCDId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkDSCurrentStageAccessLimited", "1:MANY", "DDS_ID = SAL_DDSId")
        ],
        "do"
    );

    // ── DF_WorkDSParallelApproval (DWP) — informacje o etapach z wymaganą akceptacją wszystkich ──
    private static XlTableDoc T_DF_WorkDSParallelApproval() => OptimaDocBuilder.Table("DF_WorkDSParallelApproval", "DWP",
        "informacje o etapach z wymaganą", "akceptacja wszystkich uprawnionych\nTabela przechowuje informacje o etapach, na których wymagana jest akceptacja wszystkich uprawnionych\npracowników.\n83",
        [
            OptimaDocBuilder.C("DWP_ID", attrs: "int", name: "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("DWP_DCDId", attrs: "int", name: "ID operatora uprawnionego do danego etapu. Relacja do\nsłownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("DWP_DCDReplacementPersonId", attrs: "int", name: "ID operatora zastępującego, który przekazał dokument do\nnastępnego etapu"),
            OptimaDocBuilder.C("DWP_DWSId", attrs: "int", name: "Relacja do etapu dokumentu DF_WorkDS"),
            OptimaDocBuilder.C("DWP_Approved", attrs: "bit", name: "Czy zaakceptowano dany etap\n0 – odrzucenie\n1 – akceptacja"),
            OptimaDocBuilder.C("DWP_ApprovalDate", attrs: "datetime", name: "Data i godzina akceptacji/odrzucenia danego etapu"),
            OptimaDocBuilder.C("DWP_Message", attrs: "varchar(900)", name: "Opis"),
            OptimaDocBuilder.C("DWP_Archival", attrs: "bit", name: "Czy rekord archiwalny"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkDSParallelApproval", "1:MANY", "DCD_ID = DWP_DCDId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkDSParallelApproval", "1:MANY", "DWS_ID = DWP_DWSId")
        ],
        "do"
    );

    // ── DF_WorkErpXLAccrualNoteItem (XLN) ──
    private static XlTableDoc T_DF_WorkErpXLAccrualNoteItem() => OptimaDocBuilder.Table("DF_WorkErpXLAccrualNoteItem", "XLN",
        "elementy not memoriałowych", "Tabela zawiera informacje o elementach not memoriałowych.",
        [
            OptimaDocBuilder.C("XLN_Id", attrs: "int", name: "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("XLN_Position", attrs: "int", name: "ID pozycji elementu noty memoriałowej"),
            OptimaDocBuilder.C("XLN_XLDId", attrs: "int", name: "ID nagłówka - relacja do tabeli z elementem nagłówka zakładki Dokument\nw kontrolce Dokument ERPXL – DF_WorkErpXLDocument"),
            OptimaDocBuilder.C("XLN_Income", attrs: "decimal(18, 2)", name: "Przychód"),
            OptimaDocBuilder.C("XLN_Expenditure", attrs: "decimal(18, 2)", name: "Rozchód"),
            OptimaDocBuilder.C("XLN_Description", attrs: "varchar(255)", name: "Opis pozycji"),
            OptimaDocBuilder.C("XLN_SymbolId", attrs: "varchar(255)", name: "ID symbolu kwoty z Comarch ERP XL"),
            OptimaDocBuilder.C("XLN_Archival", attrs: "bit", name: "Czy rekord archiwalny"),
            OptimaDocBuilder.C("XLN_ModificationDate", attrs: "datetime", name: "Data modyfikacji"),
            OptimaDocBuilder.C("XLN_DCDID", attrs: "int", name: "ID pracownika - relacja do słownika użytkowników DF_ConfOSDictionary"),
            OptimaDocBuilder.C("XLN_DDSID", attrs: "int", name: "Relacja do słownika etapów DF_ConfDSDictionary"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLAccrualNoteItem", "1:MANY", "XLD_Id = XLN_XLDId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkErpXLAccrualNoteItem", "1:MANY", "DCD_ID = XLN_DCDID"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLAccrualNoteItem", "1:MANY", "DDS_ID = XLN_DDSID")
        ],
        "do"
    );

    // ── DF_WorkErpXLArticles (XLA) ──
    private static XlTableDoc T_DF_WorkErpXLArticles() => OptimaDocBuilder.Table("DF_WorkErpXLArticles", "XLA",
        "element kontrolki typu Dokument ERP", "XL (zakładka Dokumenty)\nTabela przechowuje informacje o wszystkich elementach utworzonych dokumentów ERP XL",
        [
            OptimaDocBuilder.C("XLA_ID", attrs: "int", name: "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("XLA_Position", attrs: "int", name: "ID elementu dokumentu"),
            OptimaDocBuilder.C("XLA_XLDId", attrs: "int", name: "Relacja do tabeli z elementem nagłówka zakładki Dokument\nw kontrolce Dokument ERPXL – DF_WorkErpXLDocument"),
            OptimaDocBuilder.C("XLA_ArticleId", attrs: "int", name: "Twr_GIDNumer towaru z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLA_ArticleName", attrs: "varchar(255)", name: "Twr_Nazwa towaru z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLA_Quantity", attrs: "decimal(18, 4)", name: "Ilość"),
            OptimaDocBuilder.C("XLA_UnitName", attrs: "varchar(50)", name: "Jednostka miary"),
            OptimaDocBuilder.C("XLA_IsBaseUnit", attrs: "bit", name: "Czy wskazana jednostka jest jednostką podstawową\n0 – jednostka pomocnicza\n1 – jednostka podstawowa"),
            OptimaDocBuilder.C("XLA_Price", attrs: "decimal(18, 4)", name: "Cena"),
            OptimaDocBuilder.C("XLA_TaxRateId", attrs: "int", name: "ID wskazanej stawki VAT"),
            OptimaDocBuilder.C("XLA_Archival", attrs: "bit", name: "Czy rekord archiwalny"),
            OptimaDocBuilder.C("XLA_ArticleCode", attrs: "varchar(255)", name: "Twr_Kod towaru z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLA_CorrectionDocumentAmount", attrs: "decimal(18, 2)", name: "Wartość korekty dla dokumentu (A)FZK"),
            OptimaDocBuilder.C("XLA_ModificationDate", attrs: "datetime", name: "Data modyfikacji"),
            OptimaDocBuilder.C("XLA_DDSID", attrs: "int", name: "Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("XLA_DCDID", attrs: "int", name: "ID pracownika - relacja do słownika użytkowników\nDF_ConfOSDictionary"),
            OptimaDocBuilder.C("XLA_VatValue", attrs: "decimal(18,2)", name: "Kolumna dodana w wersji 2024.1.0; zawiera wartość, którą\noperator wpisał ręcznie do kolumny „Wartość Vat” w tabeli\nVAT na zakładce „Dokument” w przypadku wyboru obsługi\ntabeli VAT dla dokumentów typu (A)Faktura zakupu lub (A)\nKorekta faktury zakupu"),
            OptimaDocBuilder.C("XLA_VatDeduction", attrs: "tinyint", name: "Kolumna dodana w wersji 2024.1.0; określa wartość wybraną\nw kolumnie „Odliczenie VAT” w tabeli VAT na zakładce\n„Dokument” w przypadku wyboru obsługi tabeli VAT dla\ndokumentów typu (A)Faktura zakupu lub (A) Korekta faktury\nzakupu. Jeśli wartość to:\n1- w kolumnie „Odliczenie VAT” wybrano wartość „Tak”\n2 - w kolumnie „Odliczenie VAT” wybrano wartość „Nie”\n3 - w kolumnie „Odliczenie VAT” wybrano wartość\n„Warunkowe”"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLArticles", "1:MANY", "XLD_Id = XLA_XLDId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLArticles", "1:MANY", "DDS_ID = XLA_DDSID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkErpXLArticles", "1:MANY", "DCD_ID = XLA_DCDID"),
            OptimaDocBuilder.R("DF_WorkErpXLArticles", "DF_WorkErpXLArticlesHistory", "1:MANY", "XLA_ID = XLH_XLAID")
        ],
        "do"
    );

    // ── DF_WorkErpXLArticlesHistory (XLH) ──
    private static XlTableDoc T_DF_WorkErpXLArticlesHistory() => OptimaDocBuilder.Table("DF_WorkErpXLArticlesHistory", "XLH",
        "historyczne wartości elementów", "kontrolki typu Dokument ERP XL (zakładka Dokumenty)\nTabela zawiera informacje o historycznych wartościach zapisanych w elementach kontrolki Dokument ERP XL",
        [
            OptimaDocBuilder.C("XLH_ID", attrs: "int", name: "Identyfikator rekordu", pk: true),
            OptimaDocBuilder.C("XLH_XLAID", attrs: "int", name: "Relacja do listy elementów kontrolki typu Dokumenty ERP XL\n(zakładka Dokumenty) DF_WorkErpXLArticles"),
            OptimaDocBuilder.C("XLH_Position", attrs: "int", name: "ID elementu dokumentu"),
            OptimaDocBuilder.C("XLH_XLDId", attrs: "int", name: "Relacja do tabeli z elementem nagłówka zakładki Dokument\nw kontrolce Dokument ERPXL – DF_WorkErpXLDocument"),
            OptimaDocBuilder.C("XLH_ArticleId", attrs: "int", name: "Twr_GIDNumer towaru z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLH_ArticleName", attrs: "varchar(255)", name: "Twr_Nazwa towaru z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLH_Quantity", attrs: "decimal(18,4)", name: "Ilość"),
            OptimaDocBuilder.C("XLH_UnitName", attrs: "varchar(50)", name: "Jednostka miary"),
            OptimaDocBuilder.C("XLH_IsBaseUnit", attrs: "bit", name: "Czy wskazana jednostka jest jednostką podstawową\n0 – jednostka pomocnicza\n1 – jednostka podstawowa"),
            OptimaDocBuilder.C("XLH_Price", attrs: "decimal(18,4)", name: "Cena"),
            OptimaDocBuilder.C("XLH_TaxRateId", attrs: "int", name: "ID wskazanej stawki VAT"),
            OptimaDocBuilder.C("XLH_Archival", attrs: "bit", name: "Czy rekord archiwalny"),
            OptimaDocBuilder.C("XLH_ArticleCode", attrs: "varchar(255)", name: "Twr_Kod towaru z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLH_CorrectionDocumentAmount", attrs: "decimal(18,2)", name: "Wartość korekty dla dokumentu (A)FZK"),
            OptimaDocBuilder.C("XLH_DDSID", attrs: "int", name: "Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("XLH_DCDID", attrs: "int", name: "ID pracownika - relacja do słownika użytkowników\nDF_ConfOSDictionary"),
            OptimaDocBuilder.C("XLH_ModificationDate", attrs: "datetime", name: "Data modyfikacji"),
        ],
        indexes:
        [
        ],
        relations:
        [
            OptimaDocBuilder.R("DF_WorkErpXLArticles", "DF_WorkErpXLArticlesHistory", "1:MANY", "XLA_ID = XLH_XLAID"),
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLArticlesHistory", "1:MANY", "XLD_Id = XLH_XLDId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLArticlesHistory", "1:MANY", "DDS_ID = XLH_DDSID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkErpXLArticlesHistory", "1:MANY", "DCD_ID = XLH_DCDID")
        ],
        "do"
    );
}
