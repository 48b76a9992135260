/*
 * Describes nine database tables as data, with one private static builder per table. Each builder
 * returns a new XlTableDoc from OptimaDocBuilder.Table, always passing the same argument shape:
 * table name, column prefix, two description strings, an array of column entries made with
 * OptimaDocBuilder.C, an index list, an array of four-string relation tuples made with
 * OptimaDocBuilder.R, and a trailing "do". No builder reads shared state or calls another, so they
 * can be called in any order and any number of times. Every table here passes
 * System.Array.Empty<XlIndexDoc>() for its indexes, which returns one shared empty array instead
 * of allocating a new one.
 */
namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    /// <summary>
    /// Describes DF_WorkErpXLDocument with prefix XLD; it has the most columns and relations of the
    /// nine tables. Every column name starts with the prefix and an underscore, as in every table
    /// here. Only the first column, XLD_Id, passes the extra "", "" and true, and each table gives
    /// those extra arguments to its first column alone. Value codes, such as 0 and 1 for
    /// XLD_PriceType or 0 to 3 for XLD_AccrualNoteDocTypeType, exist only in description text. In
    /// each relation tuple the first-named table's column sits left of "=", as in
    /// DF_ConfDSDictionary paired with "DDS_ID = XLD_DDSID".
    /// </summary>
    private static XlTableDoc T_DF_WorkErpXLDocument() => OptimaDocBuilder.Table("DF_WorkErpXLDocument", "XLD", "element nagłówka zakładki", "Dokument w kontrolce typu Dokument ERP XL\nTabela przechowuje informacje zapisywane na nagłówku dokumentu ERP XL\n86",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("XLD_Id", "int", "Identyfikator dokumentu – relacja do tabeli\nDF_WorkCF (kolumna DWC_ValueInt)", "", "", true),
            OptimaDocBuilder.C("XLD_CustomerId", "int", "Knt_GIDNumer kontrahenta z bazy Comarch ERP\nXL"),
            OptimaDocBuilder.C("XLD_CustomerName", "varchar(255)", "Kontrahent [Akronim] Nazwa_kontrahenta z bazy\nComarch ERP XL"),
            OptimaDocBuilder.C("XLD_CustomerAcronym", "varchar(255)", "KNT_Akronim z bazy Comarch EPR XL"),
            OptimaDocBuilder.C("XLD_Currency", "varchar(50)", "Waluta"),
            OptimaDocBuilder.C("XLD_DocumentTypeId", "int", "GidTyp dokumentu ERP XL"),
            OptimaDocBuilder.C("XLD_DocumentId", "int", "TrN_GidNumer dokumentu wygenerowanego\nw Comarch ERP XL"),
            OptimaDocBuilder.C("XLD_CompanyId", "int", "Relacja do tabeli DF_ConfCMDictionary"),
            OptimaDocBuilder.C("XLD_PayerId", "int", "Knt_GIDNumer płatnika z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLD_PayerName", "varchar(255)", "Płatnik [Akronim] Nazwa_kontrahenta z bazy\nComarch ERP XL"),
            OptimaDocBuilder.C("XLD_AccountingNoteSeriesId", "int", "ID serii noty memoriałowej"),
            OptimaDocBuilder.C("XLD_AccountingNoteSeriesName", "varchar(255)", "Nazwa serii noty memoriałowej"),
            OptimaDocBuilder.C("XLD_AccrualNoteDocTypeName", "varchar(255)", "Typ noty memoriałowej"),
            OptimaDocBuilder.C("XLD_AccrualNoteDocTypeId", "int", "ID typu noty memoriałowej"),
            OptimaDocBuilder.C("XLD_TotalExpenditure", "decimal(18, 2)", "Suma rozchodu"),
            OptimaDocBuilder.C("XLD_TotalIncome", "decimal(18, 2)", "Suma przychodu"),
            OptimaDocBuilder.C("XLD_GrossAmount", "decimal(18, 2)", "Wartość brutto"),
            OptimaDocBuilder.C("XLD_NetAmount", "decimal(18, 2)", "Wartość netto"),
            OptimaDocBuilder.C("XLD_PucharseTypeId", "int", "ID rodzaju zakupu"),
            OptimaDocBuilder.C("XLD_PucharseTypeName", "varchar(255)", "Nazwa rodzaju zakupu"),
            OptimaDocBuilder.C("XLD_TaxRateId", "int", "ID wskazanej stawki VAT"),
            OptimaDocBuilder.C("XLD_PayerType", "int", "Typ płatnika"),
            OptimaDocBuilder.C("XLD_PayerIsCentral", "bit", "Czy kontrahent będący płatnikiem jest centralą"),
            OptimaDocBuilder.C("XLD_SeriesId", "int", "ID serii dokumentu"),
            OptimaDocBuilder.C("XLD_SeriesName", "varchar(255)", "Nazwa serii dokumentu"),
            OptimaDocBuilder.C("XLD_VatRegisterId", "int", "ID rejestru VAT"),
            OptimaDocBuilder.C("XLD_VatRegisterName", "varchar(255)", "Nazwa rejestru VAT"),
            OptimaDocBuilder.C("XLD_VatRegisterTypeOfPatternIsRequired", "bit", "Parametr zależny od ustawień na rejestrze VAT w\nERP XL"),
            OptimaDocBuilder.C("XLD_VatDeduction", "int", "Odliczenie VAT"),
            OptimaDocBuilder.C("XLD_PriceType", "int", "Kierunek naliczania VAT:\n0 – VAT od netto\n1 – VAT od brutto"),
            OptimaDocBuilder.C("XLD_MappingDisabled", "bit", "Wyłączenie mapowania w przypadku ponownego\ndowiązania dokumentu"),
            OptimaDocBuilder.C("XLD_PricePrecision2Digits", "bit", "Dokładność ceny:\n0 – dokładność do 4 miejsc po przecinku\n1 – dokładność do 2 miejsc po przecinku"),
            OptimaDocBuilder.C("XLD_ModificationDate", "datetime", "Data modyfikacji"),
            OptimaDocBuilder.C("XLD_DDSID", "int", "Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("XLD_DCDID", "int", "ID pracownika - relacja do słownika użytkowników\nDF_ConfOSDictionary"),
            OptimaDocBuilder.C("XLD_WarehouseId", "int", "Id magazynu"),
            OptimaDocBuilder.C("XLD_WarehouseName", "varchar(50)", "Nazwa magazynu"),
            OptimaDocBuilder.C("XLD_SourceWarehouseId", "int", "Id magazynu"),
            OptimaDocBuilder.C("XLD_SourceWarehouseName", "varchar(255)", "Nazwa magazynu"),
            OptimaDocBuilder.C("XLD_PayerAddressId", "int", "ID adresu płatnika"),
            OptimaDocBuilder.C("XLD_PayerAddressName", "varchar(1024)", "Numer konta i adres płatnika"),
            OptimaDocBuilder.C("XLD_XLDID", "int", "Relacja do tabeli DF_WorkErpXLDocument (do\nsamej siebie) przechowuje informację o XLD_ID\ndokumentu spiętego do spinacza nagłówkowego\nfaktury zakupu"),
            OptimaDocBuilder.C("XLD_ErpDocumentNumber", "varchar(255)", "Wyświetla numer dokumentu spiętego do spinacza\nnagłówkowego faktury zakupu"),
            OptimaDocBuilder.C("XLD_AccrualNoteDocTypeType", "int", "Typ noty memoriałowej:\n0 – nieokreślony\n1 – rozchód\n2 – przychód\n3 – rozchód + przychód"),
            OptimaDocBuilder.C("XLD_SplitPayment", "bit", "Czy zastosować MPP:\n0 – parametr odznaczony\n1 – parametr zaznaczony"),
            OptimaDocBuilder.C("XLD_BankAccountId", "int", "Identyfikator rachunku bankowego"),
            OptimaDocBuilder.C("XLD_BankAccountNumber", "varchar(255)", "Numer rachunku bankowego"),
            OptimaDocBuilder.C("XLD_BlockVatTableChanges", "bit", "Kolumna dodana w wersji 2024.1.0; określa, czy na\ndanym dokumencie parametr „Zablokuj mapowanie\ntabeli VAT” jest:\n0 - odznaczony – wówczas mapowanie tabeli VAT\njest aktywne\n1- zaznaczony – wówczas mapowanie tabeli VAT\njest zablokowane"),
            OptimaDocBuilder.C("XLD_KSeFNumber", "varchar(250)", "Kolumna dodana w wersji 2025.2.0; znajdują się w\nniej numery faktur KSeF, wprowadzone w ramach\npola „Numer KSeF”"),
            OptimaDocBuilder.C("XLD_KSeFReceiptDate", "datetime", "Kolumna dodana w wersji 2025.2.0; znajdują się\nw niej daty przyjęcia faktur KSeF, wprowadzone\nw ramach pola „Data przyjęcia KSeF”"),
            OptimaDocBuilder.C("XLD_Archival", "bit", "Kolumna dodana w wersji 2026.0.0; dotyczy\ndokumentów PZ podpiętych do spinacza\nnagłówkowego faktury zakupu na zakładce\n„Spinacz faktury” - jeśli w kolumnie znajduje się\nwartość:\n0 - dokument PZ jest podpięty do spinacza\nnagłówkowego faktury zakupu, a dokument\nComarch BPM zapisano\n1 - dokument PZ był podpięty do spinacza\nnagłówkowego faktury zakupu, ale został odpięty,\na zmianę zapisano"),
            OptimaDocBuilder.C("XLD_RefDocumentId", "int", "Pole dodane w wersji 2026.0.1; Id dokumentu (PZ),\ndla którego wystawiono korektę"),
            OptimaDocBuilder.C("XLD_RefDocumentType", "int", "Pole dodane w wersji 2026.0.1; typ dokumentu\n(PZ), dla którego wystawiono korektę")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkADHeader", "1:MANY", "XLD_Id = ADH_XLDId"),
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkADHeaderHistory", "1:MANY", "XLD_Id = ADJ_XLDId"),
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkAnonymizableLog", "1:MANY", "XLD_Id = ALG_XLDId"),
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLAccrualNoteItem", "1:MANY", "XLD_Id = XLN_XLDId"),
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLArticles", "1:MANY", "XLD_Id = XLA_XLDId"),
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLArticlesHistory", "1:MANY", "XLD_Id = XLH_XLDId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLDocument", "1:MANY", "DDS_ID = XLD_DDSID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkErpXLDocument", "1:MANY", "DCD_ID = XLD_DCDID"),
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLDocumentHistory", "1:MANY", "XLD_Id = XLH_XLDId")
        },
        "do");

    /// <summary>
    /// Describes DF_WorkErpXLDocumentHistory with prefix XLH. Its columns repeat part of the
    /// header's under the XLH_ prefix, plus XLH_XLDId, which points back at the header row. The two
    /// column lists are written out separately. A column that exists only on the header, such as
    /// the warehouse, bank account or KSeF ones, does not appear in the history unless it is added
    /// here as well. The order also differs: XLH_DDSID and XLH_DCDID come before
    /// XLH_ModificationDate, the reverse of the header's order. The header-to-history relation
    /// tuple is repeated word for word in both builders, so changing it means editing both.
    /// </summary>
    private static XlTableDoc T_DF_WorkErpXLDocumentHistory() => OptimaDocBuilder.Table("DF_WorkErpXLDocumentHistory", "XLH", "Tabela przechowuje historyczne wartości nagłówka zakładki Dokument w kontrolce typu Dokument ERP XL", "Tabela przechowuje historyczne wartości nagłówka zakładki Dokument w kontrolce typu Dokument ERP XL",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("XLH_Id", "int", "Identyfikator rekordu", "", "", true),
            OptimaDocBuilder.C("XLH_XLDId", "int", "Relacja do tabeli z elementem nagłówka zakładki\nDokument w kontrolce Dokument ERPXL –\nDF_WorkErpXLDocument"),
            OptimaDocBuilder.C("XLH_CustomerId", "int", "Knt_GIDNumer kontrahenta z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLH_CustomerName", "varchar(255)", "Kontrahent [Akronim] Nazwa_kontrahenta z bazy\nComarch ERP XL"),
            OptimaDocBuilder.C("XLH_CustomerAcronym", "varchar(255)", "KNT_Akronim z bazy Comarch EPR XL"),
            OptimaDocBuilder.C("XLH_Currency", "varchar(50)", "Waluta"),
            OptimaDocBuilder.C("XLH_DocumentTypeId", "int", "GidTyp dokumentu ERP XL"),
            OptimaDocBuilder.C("XLH_DocumentId", "int", "TrN_GidNumer dokumentu wygenerowanego w\nComarch ERP XL"),
            OptimaDocBuilder.C("XLH_CompanyId", "int", "Relacja do tabeli DF_ConfCMDictionary"),
            OptimaDocBuilder.C("XLH_PayerId", "int", "Knt_GIDNumer płatnika z bazy Comarch ERP XL"),
            OptimaDocBuilder.C("XLH_PayerName", "varchar(255)", "Płatnik [Akronim] Nazwa_kontrahenta z bazy Comarch\nERP XL"),
            OptimaDocBuilder.C("XLH_AccountingNoteSeriesId", "int", "ID serii noty memoriałowej"),
            OptimaDocBuilder.C("XLH_AccountingNoteSeriesName", "varchar(255)", "Nazwa serii noty memoriałowej"),
            OptimaDocBuilder.C("XLH_AccrualNoteDocTypeName", "varchar(255)", "ID typu noty memoriałowej"),
            OptimaDocBuilder.C("XLH_AccrualNoteDocTypeId", "int", "Typ noty memoriałowej"),
            OptimaDocBuilder.C("XLH_TotalExpenditure", "decimal(18,2)", "Suma rozchodu"),
            OptimaDocBuilder.C("XLH_TotalIncome", "decimal(18,2)", "Suma przychodu"),
            OptimaDocBuilder.C("XLH_GrossAmount", "decimal(18,2)", "Wartość brutto"),
            OptimaDocBuilder.C("XLH_NetAmount", "decimal(18,2)", "Wartość netto"),
            OptimaDocBuilder.C("XLH_PucharseTypeId", "int", "ID rodzaju zakupu"),
            OptimaDocBuilder.C("XLH_PucharseTypeName", "varchar(255)", "Nazwa rodzaju zakupu"),
            OptimaDocBuilder.C("XLH_TaxRateId", "int", "ID wskazanej stawki VAT"),
            OptimaDocBuilder.C("XLH_PayerType", "int", "Typ płatnika"),
            OptimaDocBuilder.C("XLH_PayerIsCentral", "bit", "Czy kontrahent będący płatnikiem jest centralą"),
            OptimaDocBuilder.C("XLH_SeriesId", "int", "ID serii dokumentu"),
            OptimaDocBuilder.C("XLH_SeriesName", "varchar(255)", "Nazwa serii dokumentu"),
            OptimaDocBuilder.C("XLH_VatRegisterId", "int", "ID rejestru VAT"),
            OptimaDocBuilder.C("XLH_VatRegisterName", "varchar(255)", "Nazwa rejestru VAT"),
            OptimaDocBuilder.C("XLH_VatRegisterTypeOfPatternIsRequired", "bit", "Parametr zależny od ustawień na rejestrze VAT w ERP\nXL"),
            OptimaDocBuilder.C("XLH_VatDeduction", "int", "Odliczenie VAT"),
            OptimaDocBuilder.C("XLH_PriceType", "int", "Kierunek naliczania VAT:\n0 – VAT od netto\n1 – VAT od brutto"),
            OptimaDocBuilder.C("XLH_MappingDisabled", "bit", "Wyłączenie mapowania w przypadku ponownego\ndowiązania dokumentu"),
            OptimaDocBuilder.C("XLH_PricePrecision2Digits", "bit", "Dokładność ceny:\n0 – dokładność do 4 miejsc po przecinku\n1 – dokładność do 2 miejsc po przecinku"),
            OptimaDocBuilder.C("XLH_DDSID", "int", "Relacja do słownika etapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("XLH_DCDID", "int", "ID pracownika - relacja do słownika użytkowników\nDF_ConfOSDictionary"),
            OptimaDocBuilder.C("XLH_ModificationDate", "datetime", "Data modyfikacji"),
            OptimaDocBuilder.C("XLH_AccrualNoteDocTypeType", "int", "Typ noty memoriałowej:\n0 – nieokreślony\n1 – rozchód\n2 – przychód\n3 – rozchód + przychód")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_WorkErpXLDocument", "DF_WorkErpXLDocumentHistory", "1:MANY", "XLD_Id = XLH_XLDId"),
            OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkErpXLDocumentHistory", "1:MANY", "DDS_ID = XLH_DDSID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkErpXLDocumentHistory", "1:MANY", "DCD_ID = XLH_DCDID")
        },
        "do");

    /// <summary>
    /// Describes DF_WorkLogEntries with prefix LE. It is the only table here whose relation list is
    /// empty, passed as System.Array.Empty of the four-string tuple. LE_UserID and LE_DocumentId
    /// both hold identifiers, yet no relation in this description ties either of them to another
    /// table. Its text columns use nvarchar types, while the XLD and XLH text columns use varchar.
    /// Its timestamp is datetime2(7), where the other tables give datetime. LE_Type is a tinyint
    /// whose two listed codes, 1 and 2, exist only in the description string.
    /// </summary>
    private static XlTableDoc T_DF_WorkLogEntries() => OptimaDocBuilder.Table("DF_WorkLogEntries", "LE", "tabela z logami aplikacji", "Tabela przechowuje logi błędów aplikacji",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("LE_Id", "int", "Identyfikator rekordu", "", "", true),
            OptimaDocBuilder.C("LE_TimeStamp", "datetime2(7)", "Data i czas wystąpienia błędu"),
            OptimaDocBuilder.C("LE_Message", "nvarchar(max)", "Komunikat o błędzie (stos)"),
            OptimaDocBuilder.C("LE_Level", "nvarchar(10)", "Typ błędu"),
            OptimaDocBuilder.C("LE_Logger", "nvarchar(128)", "Drugi komunikat o błędzie"),
            OptimaDocBuilder.C("LE_UserID", "int", "Kolumna dodana w wersji 2025.2.0; przechowuje informację o Id operatora,\nktóry był zalogowany podczas pracy systemu z obszaru, którego dotyczy\ndany log"),
            OptimaDocBuilder.C("LE_Type", "tinyint", "Miejsce występowania błędu\n1 – Workflow\n2 – Integracja Workflow z Repozytorium"),
            OptimaDocBuilder.C("LE_DocumentId", "int", "ID dokumentu BPM")
        },
        System.Array.Empty<XlIndexDoc>(),
        System.Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// Describes DF_WorkOSClosedDoc with prefix WOC, which has four columns. Its first column,
    /// WOC_DWDID, takes the extra "", "" and true and is also the foreign side of the DF_Work
    /// relation; the table has no separate record identifier column. The second relation joins
    /// DF_ConfOSDictionary through WOC_DCDID. The column list matches DF_WorkOSWorkDoc in names,
    /// types and codes, apart from the prefix and some description wording. A column change made to
    /// one table is therefore not reflected in the other unless it is repeated there. The
    /// WOC_PermissionSource codes 0 and 1 are described only in text.
    /// </summary>
    private static XlTableDoc T_DF_WorkOSClosedDoc() => OptimaDocBuilder.Table("DF_WorkOSClosedDoc", "WOC", "Tabela służy do zapisywania uprawnień dla dokumentów, których proces został już zakończony.", "Tabela służy do zapisywania uprawnień dla dokumentów, których proces został już zakończony.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("WOC_DWDID", "int", "identyfikator dokumentu", "", "", true),
            OptimaDocBuilder.C("WOC_DCDID", "int", "identyfikatory operatorów/działów/stanowisk"),
            OptimaDocBuilder.C("WOC_IsActive", "bit", "czy dany dokument jest aktywny dla danego\nużytkownika/stanowiska/działu w danym etapie:\n0 – nie jest aktywny\n1 – jest aktywny"),
            OptimaDocBuilder.C("WOC_PermissionSource", "tinyint", "Źródło uprawnienia:\n0 – uprawnienie operatora wynikające z definicji obiegu lub przyznane na\npoprzednim etapie\n1 – uprawnienie operatora wynikające z przypisania do stanowiska\npowiązanego ze strukturą")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_Work", "DF_WorkOSClosedDoc", "1:MANY", "DWD_ID = WOC_DWDID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkOSClosedDoc", "1:MANY", "DCD_ID = WOC_DCDID")
        },
        "do");

    /// <summary>
    /// Describes DF_WorkOSNotifications with prefix NTF. NTF_ID, an int, takes the extra "", "" and
    /// true, like each table's first column. The three Id columns after it each get one relation
    /// tuple: NTF_DWDId from DF_Work, NTF_DCDId from DF_ConfOSDictionary and NTF_DWSId from
    /// DF_WorkDS. That makes this the only table here tied to DF_WorkDS. Each condition spells the
    /// column with the same casing as its column entry, for example "DWS_ID = NTF_DWSId".
    /// NTF_DateOpening, a datetime, is the only column that is neither the identifier nor part of a
    /// relation.
    /// </summary>
    private static XlTableDoc T_DF_WorkOSNotifications() => OptimaDocBuilder.Table("DF_WorkOSNotifications", "NTF", "informacje o dokumentach", "odczytanych przez operatora\nTabela przechowująca informacje o dokumentach odczytanych przez operatora",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("NTF_ID", "int", "Identyfikator", "", "", true),
            OptimaDocBuilder.C("NTF_DWDId", "int", "ID dokumentu – relacja do tabeli DF_Work"),
            OptimaDocBuilder.C("NTF_DCDId", "int", "ID operatora – relacja do tabeli DF_ConfOSDictionary"),
            OptimaDocBuilder.C("NTF_DWSId", "int", "ID etapu – relacja do tabeli DF_WorkDS"),
            OptimaDocBuilder.C("NTF_DateOpening", "datetime", "Data operacji")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_Work", "DF_WorkOSNotifications", "1:MANY", "DWD_ID = NTF_DWDId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkOSNotifications", "1:MANY", "DCD_ID = NTF_DCDId"),
            OptimaDocBuilder.R("DF_WorkDS", "DF_WorkOSNotifications", "1:MANY", "DWS_ID = NTF_DWSId")
        },
        "do");

    /// <summary>
    /// Describes DF_WorkOSWorkDoc with prefix WOO, laid out column for column like
    /// DF_WorkOSClosedDoc. WOO_DWDID comes first with the extra "", "" and true, followed by
    /// WOO_DCDID, the WOO_IsActive bit and the WOO_PermissionSource tinyint. Its description text
    /// says it holds permissions for documents whose workflow is still active, while WOC's text
    /// speaks of finished processes; WOO_DCDID's text also mentions substitutions. Its two relation
    /// tuples mirror WOC's: DF_Work through WOO_DWDID and DF_ConfOSDictionary through WOO_DCDID.
    /// Both builders should therefore be changed together.
    /// </summary>
    private static XlTableDoc T_DF_WorkOSWorkDoc() => OptimaDocBuilder.Table("DF_WorkOSWorkDoc", "WOO", "Tabela służy do zapisywania uprawnień do dokumentów, których obieg jest aktywny.", "Tabela służy do zapisywania uprawnień do dokumentów, których obieg jest aktywny.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("WOO_DWDID", "int", "identyfikator dokumentu", "", "", true),
            OptimaDocBuilder.C("WOO_DCDID", "int", "identyfikatory operatorów lub działów lub stanowisk + zastępstwa"),
            OptimaDocBuilder.C("WOO_IsActive", "bit", "czy dany dokument jest aktywny dla danego\nużytkownika/stanowiska/działu w danym etapie:\n0 – nie jest aktywny\n1 – jest aktywny"),
            OptimaDocBuilder.C("WOO_PermissionSource", "tinyint", "Źródło uprawnienia:\n0 – uprawnienie operatora wynikające z definicji obiegu lub przyznane na\npoprzednim etapie\n1 – uprawnienie operatora wynikające z przypisania do stanowiska\npowiązanego ze strukturą")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_Work", "DF_WorkOSWorkDoc", "1:MANY", "DWD_ID = WOO_DWDID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkOSWorkDoc", "1:MANY", "DCD_ID = WOO_DCDID")
        },
        "do");

    /// <summary>
    /// Describes DF_WorkUserLoginHistory with prefix ULH, which has four columns and one relation.
    /// ULH_DCDID is both the first column, taking the extra "", "" and true, and the foreign side
    /// of the DF_ConfOSDictionary relation, so the table has no separate record identifier column.
    /// ULH_CMDUserCompanyId holds a company id but has no relation tuple. ULH_UserLogin keeps the
    /// login as varchar(100) text alongside the operator id, and ULH_LoginDate is a plain datetime.
    /// </summary>
    private static XlTableDoc T_DF_WorkUserLoginHistory() => OptimaDocBuilder.Table("DF_WorkUserLoginHistory", "ULH", "informacje o poprawnych", "logowaniach operatora\nTabela zawiera informacje o poprawnych logowaniach operatora\n92",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ULH_DCDID", "int", "Relacja do słownika działów i pracowników – DF_ConfOSDictionary", "", "", true),
            OptimaDocBuilder.C("ULH_LoginDate", "datetime", "Data logowania"),
            OptimaDocBuilder.C("ULH_UserLogin", "varchar(100)", "Login użytkownika"),
            OptimaDocBuilder.C("ULH_CMDUserCompanyId", "int", "ID spółki")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkUserLoginHistory", "1:MANY", "DCD_ID = ULH_DCDID")
        },
        "do");

    /// <summary>
    /// Describes DM_Access with prefix DRA, one of the two DM_ tables here; both are tied to
    /// DM_HeadTree through a column ending in DRTId. Each row pairs a DM_HeadTree entry with a
    /// DF_ConfOSDictionary entry via DRA_DRTId and DRA_DCDId, and carries seven bit columns. The
    /// description text of DRA_DokView, DRA_DokEdit, DRA_DokArchive, DRA_CatEdit, DRA_CatArchive
    /// and DRA_CatAdministrator gives 0 as the denied or unchecked state and 1 as granted or
    /// checked. DRA_IsArchival's text lists no codes.
    /// </summary>
    private static XlTableDoc T_DM_Access() => OptimaDocBuilder.Table("DM_Access", "DRA", "Tabela przechowuje informacje o uprawnieniach do katalogów i dokumentów znajdujących się w managerze dokumentów", "Tabela przechowuje informacje o uprawnieniach do katalogów i dokumentów znajdujących się w managerze\ndokumentów",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DRA_Id", "int", "Identyfikator rekordu", "", "", true),
            OptimaDocBuilder.C("DRA_DRTId", "int", "Relacja do tabeli DM_HeadTree przechowującej informacje o strukturze\nkatalogów i dokumentów"),
            OptimaDocBuilder.C("DRA_DCDId", "int", "Id pracownika - relacja do słownika działów i pracowników DF_\nConfOSDictionary"),
            OptimaDocBuilder.C("DRA_DokView", "bit", "Czy pracownik posiada uprawnienie do przeglądania dokumentów w katalogu\n0 – pracownik nie jest uprawniony do przeglądania dokumentów w katalogu\n1 – pracownik jest uprawniony do przeglądania dokumentów w katalogu"),
            OptimaDocBuilder.C("DRA_DokEdit", "bit", "Czy pracownik posiada uprawnienie do edycji dokumentów w katalogu\n0 – pracownik nie jest uprawniony do edycji dokumentów w katalogu\n1 – pracownik jest uprawniony do edycji dokumentów w katalogu"),
            OptimaDocBuilder.C("DRA_DokArchive", "bit", "Czy pracownik posiada uprawnienie do archiwizacji dokumentów w katalogu\n0 – pracownik nie jest uprawniony do archiwizacji dokumentów w katalogu\n1 – pracownik jest uprawniony do archiwizacji dokumentów w katalogu"),
            OptimaDocBuilder.C("DRA_CatEdit", "bit", "Czy pracownik posiada uprawnienie do edycji katalogu\n0 – pracownik nie jest uprawniony do edycji katalogu\n1 – pracownik jest uprawniony do edycji katalogu"),
            OptimaDocBuilder.C("DRA_CatArchive", "bit", "Czy Dokumenty dodawane do katalogu będą miały automatycznie zaznaczaną\nopcję archiwizacji\n0 – dokumenty dodawane do katalogu będą miały odznaczoną opcję\narchiwizacji\n1 – dokumenty dodawane do katalogu będą miały zaznaczoną opcję\narchiwizacji"),
            OptimaDocBuilder.C("DRA_CatAdministrator", "bit", "Czy operator posiada uprawnienia administratora katalogu\n0 – operator nie jest administratorem katalogu\n1 – operator jest administratorem katalogu"),
            OptimaDocBuilder.C("DRA_IsArchival", "bit", "Czy rekord archiwalny")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DM_HeadTree", "DM_Access", "1:MANY", "DRT_ID = DRA_DRTId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DM_Access", "1:MANY", "DCD_ID = DRA_DCDId")
        },
        "do");

    /// <summary>
    /// Describes DM_DocumentsBin with prefix DRB, the only table here whose first column type is
    /// uniqueidentifier rather than int. It stores file content as varbinary(max) in DRB_BIN, with
    /// DRB_Size described as the size in bytes and DRB_Version as a version number. The 1:MANY
    /// relation text from DM_HeadTree lets several rows share one DRB_DRTId. DRB_DCDCreation holds
    /// an operator's DCD_ID but, unlike the DCD columns in the other tables, has no relation tuple
    /// to DF_ConfOSDictionary.
    /// </summary>
    private static XlTableDoc T_DM_DocumentsBin() => OptimaDocBuilder.Table("DM_DocumentsBin", "DRB", "W tabeli przechowywane są dokumenty dodawane do managera dokumentów", "W tabeli przechowywane są dokumenty dodawane do managera dokumentów",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DRB_Id", "uniqueidentifier", "Identyfikator rekordu", "", "", true),
            OptimaDocBuilder.C("DRB_DRTId", "int", "Relacja do tabeli DM_HeadTree przechowującej informacje o strukturze\nkatalogów i dokumentów"),
            OptimaDocBuilder.C("DRB_BIN", "varbinary(max)", "Zawartość binarna dokumentu"),
            OptimaDocBuilder.C("DRB_Size", "int", "Rozmiar dokumentu wyrażony w Bajtach [B]"),
            OptimaDocBuilder.C("DRB_Name", "nvarchar(255)", "Nazwa dokumnetu"),
            OptimaDocBuilder.C("DRB_Extension", "nvarchar(50)", "Rozszerzenie dokumentu"),
            OptimaDocBuilder.C("DRB_Version", "int", "Numer wersji dokumentu"),
            OptimaDocBuilder.C("DRB_CreationDate", "datetime", "Data utworzenia dokumentu w managerze dokumentów"),
            OptimaDocBuilder.C("DRB_DCDCreation", "int", "DCD_ID operatora dodającego dokument"),
            OptimaDocBuilder.C("DRB_IbardFileId", "bigint(8)", "Identyfikator dokumentu w IBARD")
        },
        System.Array.Empty<XlIndexDoc>(),
        new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DM_HeadTree", "DM_DocumentsBin", "1:MANY", "DRT_ID = DRB_DRTId")
        },
        "do");
}
