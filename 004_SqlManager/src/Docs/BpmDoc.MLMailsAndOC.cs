/*
 * Builds documentation records for eleven tables that hold incoming mail, document-recognition
 * results and sent mail, with one private static method per table. Each method returns the
 * XlTableDoc that OptimaDocBuilder.Table assembles from these inputs: a table name, a column
 * prefix, two descriptions, a column list made with OptimaDocBuilder.C, an empty collection, a
 * relations list made with OptimaDocBuilder.R, and the string "do". The methods share no fields.
 * Each is expression-bodied, so every call runs the builder again, and they can be called in any
 * order.
 */
namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    /// <summary>
    /// Documents received e-mail messages, using the prefix MLM. The first column is the only one
    /// flagged isPk, which is the pattern in all eleven tables. The two empty strings after each
    /// description are passed the same way throughout. Of the address columns, MLM_From is capped
    /// at varchar(255), while MLM_To and MLM_Cc use varchar(max) because they can hold many
    /// recipients. MLM_Subject is the only nvarchar column in this table. The relations argument is
    /// empty, even though ML_WorkAPProcess points here through MLW_MailId.
    /// </summary>
    private static XlTableDoc T_ML_Mails() => OptimaDocBuilder.Table("ML_Mails", "MLM",
        "Tabela przechowuje listę wiadomości e-mail", "Tabela przechowuje listę wiadomości e-mail",
        [
            OptimaDocBuilder.C("MLM_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("MLM_MessageId", "int", "ID wiadomości e-mail nadawany na serwerze skrzynki pocztowej.", "", ""),
            OptimaDocBuilder.C("MLM_Date", "datetime", "Data wiadomości e-mail", "", ""),
            OptimaDocBuilder.C("MLM_From", "varchar(255)", "Nadawca wiadomości", "", ""),
            OptimaDocBuilder.C("MLM_To", "varchar(max)", "Adresat wiadomości", "", ""),
            OptimaDocBuilder.C("MLM_Cc", "varchar(max)", "Adresy zawarte w polu DW(Cc)", "", ""),
            OptimaDocBuilder.C("MLM_Subject", "nvarchar(500)", "Temat wiadomości", "", ""),
            OptimaDocBuilder.C("MLM_BodyText", "text", "Treść wiadomości", "", ""),
            OptimaDocBuilder.C("MLM_MailBox", "varchar(255)", "Skrzynka pocztowa", "", ""),
        ],
        [],
        [],
        "do");

    /// <summary>
    /// Documents one processing record per message. MLW_Status codes are kept only in the
    /// description text: 0, 2 and 4 are errors at different stages, 1 is unopened, 3 is read and 5
    /// is fully processed. For example, a message that failed before the user opened it is stored
    /// as 2. The single relation names the parent table first and the child second, joined on
    /// APD_ID = MLW_APDId, so one dictionary row can own many rows here. The links to do.ML_Mails
    /// and do.DF_ConfOSDictionary appear only in the descriptions, not in the relations list.
    /// </summary>
    private static XlTableDoc T_ML_WorkAPProcess() => OptimaDocBuilder.Table("ML_WorkAPProcess", "MLW",
        "Tabela przechowuje informacje o przeprocesowanych wiadomościach e-mail", "Tabela przechowuje informacje o przeprocesowanych wiadomościach e-mail",
        [
            OptimaDocBuilder.C("MLW_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("MLW_APDId", "int", "Relacja do słownika elementów punktu konfiguracyjnego -\nDF_ConfAPDictionary", "", ""),
            OptimaDocBuilder.C("MLW_MailId", "int", "Id wiadomości e-mail, relacja do tabeli do.ML_Mails", "", ""),
            OptimaDocBuilder.C("MLW_CreateDate", "datetime", "Data wczytania pliku w Comarch BPM", "", ""),
            OptimaDocBuilder.C("MLW_OperatorId", "int", "ID operatora dodającego dokumenty, relacja do tabeli\ndo.DF_ConfOSDictionary", "", ""),
            OptimaDocBuilder.C("MLW_Status", "tinyint", "Status procesowanej wiadomości e-mail:\n0 – błąd procesowania wiadomości,\n1 – wiadomość nie otworzona przez użytkownika\n2 – błąd przed otworzeniem wiadomości przez użytkownika\n3 – wiadomość odczytana przez użytkownika\n4 – błąd przed procesowaniem (generowaniem dokumentu BPM)\n5 – dokument przeprocesowany w Comarch BPM (załącznik zapisany na\ndysku lub wygenerowany dokument BPM)", "", ""),
            OptimaDocBuilder.C("MLW_Archival", "bit", "Czy rekord archiwalny", "", ""),
            OptimaDocBuilder.C("MLW_ProcessDate", "datetime", "Data i godzina procesowania dokumentu w BPM (zapisania załącznika\nlub wygenerowania dokumentu BPM na podstawie wiadomości e-mail)", "", ""),
        ],
        [],
        relations:
        [
            OptimaDocBuilder.R("DF_ConfAPDictionary", "ML_WorkAPProcess", "1:MANY", "APD_ID = MLW_APDId"),
        ],
        "do");

    /// <summary>
    /// Documents the barcodes recognised on a document. Many rows can share one OCB_DocumentId, and
    /// OCB_LP orders them within that document. OCB_BarcodeType is a separate column because the
    /// same text can be read from different barcode types. Here the second table description is the
    /// first one with a line break inserted before the last word. That is how every pair in this
    /// file differs when the two are not identical, so editing one text means editing both.
    /// </summary>
    private static XlTableDoc T_OC_Document_Barcodes() => OptimaDocBuilder.Table("OC_Document_Barcodes", "OCB",
        "Tabela przechowuje informacje o kodach kreskowych, które zostały rozpoznane na dokumencie przez usługę Comarch OCR.", "Tabela przechowuje informacje o kodach kreskowych, które zostały rozpoznane na dokumencie przez usługę Comarch\nOCR.",
        [
            OptimaDocBuilder.C("OCB_Id", "int", "zawiera identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("OCB_DocumentId", "int", "w tej kolumnie znajduje się identyfikator rozpoznanego dokumentu", "", ""),
            OptimaDocBuilder.C("OCB_BarcodeText", "varchar(255)", "zawiera rozpoznany kod kreskowy", "", ""),
            OptimaDocBuilder.C("OCB_BarcodeType", "varchar(50)", "w tej kolumnie zapisywany jest typ rozpoznanego kodu kreskowego", "", ""),
            OptimaDocBuilder.C("OCB_LP", "int", "zawiera kolejny numer barcode w danym dokumencie", "", ""),
        ],
        [],
        [],
        "do");

    /// <summary>
    /// Documents line items recognised on a document. Unit prices use numeric(18,6) and keep six
    /// decimal places, while quantities, values, VAT rates and VAT amounts use numeric(18,2). For
    /// example, a net unit price of 0.123456 is kept whole, but a value of 1.234 would be held as
    /// 1.23. ODI_VatStatus only matters for a 0.00 VAT rate: 0 means taxed, 1 exempt and 2 outside
    /// VAT. The description limits ODI_EAN to order documents in Polish.
    /// </summary>
    private static XlTableDoc T_OC_Document_Items() => OptimaDocBuilder.Table("OC_Document_Items", "ODI",
        "Tabela przechowuje informacje o elementach rozpoznanych na dokumentach przeprocesowanych przez Comarch OCR", "Tabela przechowuje informacje o elementach rozpoznanych na dokumentach przeprocesowanych przez Comarch\nOCR",
        [
            OptimaDocBuilder.C("ODI_Id", "int", "ID rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("ODI_DocumentId", "int", "ID dokumentu", "", ""),
            OptimaDocBuilder.C("ODI_Name", "varchar(255)", "Nazwa", "", ""),
            OptimaDocBuilder.C("ODI_Unit", "varchar(255)", "Jednostka", "", ""),
            OptimaDocBuilder.C("ODI_Count", "numeric(18,2)", "Ilość", "", ""),
            OptimaDocBuilder.C("ODI_NetUnitPrice", "numeric(18,6)", "Jednostkowa cena netto", "", ""),
            OptimaDocBuilder.C("ODI_GrossUnitPrice", "numeric(18,6)", "Jednostkowa cena brutto", "", ""),
            OptimaDocBuilder.C("ODI_NetValue", "numeric(18,2)", "Wartość netto", "", ""),
            OptimaDocBuilder.C("ODI_GrossValue", "numeric(18,2)", "Wartość brutto", "", ""),
            OptimaDocBuilder.C("ODI_VatRate", "numeric(18,2)", "Stawka VAT", "", ""),
            OptimaDocBuilder.C("ODI_VatAmount", "numeric(18,2)", "Wartość VAT", "", ""),
            OptimaDocBuilder.C("ODI_VatStatus", "tinyint", "Kolumna wprowadzona w wersji 2024.3.0 określa status stawki VAT 0,00\nna elementach:\n0- opodatkowana\n1- zwolniona\n2- nie podlega", "", ""),
            OptimaDocBuilder.C("ODI_ProductCode", "varchar(50)", "Kod produktu", "", ""),
            OptimaDocBuilder.C("ODI_EAN", "varchar(20)", "Kolumna dodana w wersji 2024.2.0; kod EAN (gdy w definicji punktu ACD\nw polu „Typ dokumentu” wybrano „Zamówienie” i gdy dokument jest\nw języku polskim)", "", ""),
        ],
        [],
        [],
        "do");

    /// <summary>
    /// Documents the JPK codes found on recognised documents. This is the smallest table here, with
    /// three columns, and one document can carry several codes through ODJ_DocumentId. No relation
    /// is declared for that column.
    /// </summary>
    private static XlTableDoc T_OC_Document_JPKCodes() => OptimaDocBuilder.Table("OC_Document_JPKCodes", "ODJ",
        "Tabela przechowuje informacje o kodach JPK rozpoznanych na dokumentach przeprocesowanych przez Comarch OCR", "Tabela przechowuje informacje o kodach JPK rozpoznanych na dokumentach przeprocesowanych przez Comarch\nOCR",
        [
            OptimaDocBuilder.C("ODJ_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("ODJ_DocumentId", "int", "Identyfikator dokumentu", "", ""),
            OptimaDocBuilder.C("ODJ_Code", "varchar(50)", "Kod JPK", "", ""),
        ],
        [],
        [],
        "do");

    /// <summary>
    /// Documents VAT summary rows for recognised documents, one row per rate. OCV_Net, OCV_Vat and
    /// OCV_Gross all use numeric(18,2). OCV_VatStatus is a varchar(12) text value, unlike the
    /// tinyint codes of ODI_VatStatus, so the two cannot be compared directly. The descriptions
    /// mark OCV_PurchaseType and OCV_VatDeduction as unused. OCV_DocumentId names OC_Documents in
    /// its text, but the relations list is empty.
    /// </summary>
    private static XlTableDoc T_OC_Document_Vat_Registries() => OptimaDocBuilder.Table("OC_Document_Vat_Registries", "OCV",
        "Tabela zawiera zestawienia VAT dla dokumentów przeprocesowanych przez Comarch OCR", "Tabela zawiera zestawienia VAT dla dokumentów przeprocesowanych przez Comarch OCR",
        [
            OptimaDocBuilder.C("OCV_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("OCV_DocumentId", "int", "Identyfikator dokumentu, relacja do tabeli OC_Documents", "", ""),
            OptimaDocBuilder.C("OCV_Net", "numeric(18,2)", "Wartość netto", "", ""),
            OptimaDocBuilder.C("OCV_Vat", "numeric(18,2)", "Wartość VAT", "", ""),
            OptimaDocBuilder.C("OCV_VatRate", "numeric(18,2)", "Stawka VAT", "", ""),
            OptimaDocBuilder.C("OCV_VatStatus", "varchar(12)", "Status VAT", "", ""),
            OptimaDocBuilder.C("OCV_PurchaseType", "varchar(20)", "Rodzaj zakupu - Nieużywane", "", ""),
            OptimaDocBuilder.C("OCV_VatDeduction", "varchar(10)", "Rodzaj odliczenia - Nieużywane", "", ""),
            OptimaDocBuilder.C("OCV_Gross", "numeric(18,2)", "Wartość brutto", "", ""),
        ],
        [],
        [],
        "do");

    /// <summary>
    /// Documents the header of each recognised document, the widest table here. Column groups
    /// repeat with different prefixes: plain Contractor, SellerContractor and BuyerContractor each
    /// have address, NIP, name and VAT-payer fields. Currency quotes appear twice, at header level
    /// and at payment level. OCD_Correction stores the text Tak or Nie, not a bit. OCD_DocumentType
    /// uses 1 for the purchase register and 2 for the sales register. OCD_DocumentName uses 1 to 4
    /// for invoice, receipt, warehouse document and order. OCD_FileName combines the mail id,
    /// attachment position, attachment id, file name and save time.
    /// </summary>
    private static XlTableDoc T_OC_Documents() => OptimaDocBuilder.Table("OC_Documents", "OCD",
        "Tabela przechowuje informacje o dokumentach przeprocesowanych przez Comarch OCR", "Tabela przechowuje informacje o dokumentach przeprocesowanych przez Comarch OCR",
        [
            OptimaDocBuilder.C("OCD_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("OCD_DocumentId", "uniqueidentifier", "Identyfikator dokumentu", "", ""),
            OptimaDocBuilder.C("OCD_Number", "varchar(50)", "Numer dokumentu", "", ""),
            OptimaDocBuilder.C("OCD_IssueDate", "datetime", "Data wystawienia dokumentu", "", ""),
            OptimaDocBuilder.C("OCD_PurchaseDate", "datetime", "Data zakupu", "", ""),
            OptimaDocBuilder.C("OCD_ReceiptDate", "datetime", "Data wpływu dokumentu – kolumna aktualnie\nnie jest wykorzystywana", "", ""),
            OptimaDocBuilder.C("OCD_Date", "datetime", "Termin płatności (na poziomie nagłówka dokumentu)", "", ""),
            OptimaDocBuilder.C("OCD_Currency", "varchar(3)", "Waluta", "", ""),
            OptimaDocBuilder.C("OCD_ContractorName1", "varchar(50)", "Nazwa kontrahenta", "", ""),
            OptimaDocBuilder.C("OCD_ContractorName2", "varchar(50)", "Nazwa kontrahenta", "", ""),
            OptimaDocBuilder.C("OCD_ContractorName3", "varchar(250)", "Nazwa kontrahenta", "", ""),
            OptimaDocBuilder.C("OCD_ContractorCountry", "varchar(40)", "Państwo", "", ""),
            OptimaDocBuilder.C("OCD_ContractorStreet", "varchar(40)", "Nazwa ulicy", "", ""),
            OptimaDocBuilder.C("OCD_ContractorHouseNumber", "varchar(10)", "Numer budynku", "", ""),
            OptimaDocBuilder.C("OCD_ContractorApartmentNumber", "varchar(10)", "Numer lokalu", "", ""),
            OptimaDocBuilder.C("OCD_ContractorCity", "varchar(40)", "Miasto", "", ""),
            OptimaDocBuilder.C("OCD_ContractorPostcode", "varchar(10)", "Kod pocztowy", "", ""),
            OptimaDocBuilder.C("OCD_ContractorPost", "varchar(40)", "Poczta", "", ""),
            OptimaDocBuilder.C("OCD_ContractorNip", "varchar(20)", "NIP", "", ""),
            OptimaDocBuilder.C("OCD_PaymentDate", "datetime", "Termin płatności", "", ""),
            OptimaDocBuilder.C("OCD_PaymentType", "varchar(20)", "Forma płatności", "", ""),
            OptimaDocBuilder.C("OCD_PaymentAmount", "numeric(18,2)", "Kwota płatności", "", ""),
            OptimaDocBuilder.C("OCD_Correction", "varchar(3)", "Czy dokument jest korektą.\nPrzyjmuje wartości:\nTak – gdy dokument jest korektą\nNie – gdy dokument nie jest korektą", "", ""),
            OptimaDocBuilder.C("OCD_CorrectionNumber", "varchar(30)", "Numer dokumentu pierwotnego, do którego została\nwystawiona korekta w przypadku, gdy w polu\nOCD_Correction zostanie zwrócona informacja Tak.\nGdy OCD_Correction = Nie, w kolumnie OCD_Correction\nwyświetlana jest pusta wartość", "", ""),
            OptimaDocBuilder.C("OCD_SourceContent", "image", "Zawartość binarna rozpoznawanego dokumentu", "", ""),
            OptimaDocBuilder.C("OCD_FileName", "varchar(255)", "Nazwa rozpoznawanego dokumentu\nPrzykładowy wpis składa się z następujących części:\n[ML_Mails.MLM_ID]_[ML_Mail_Attachments.MLA_Position]_\n[ML_Mail_Attachments.MLA_Id]_[nazwa pliku]_[data i\ngodzina zapisu]", "", ""),
            OptimaDocBuilder.C("OCD_DocumentType", "tinyint", "Typ rejestru VAT pod kątem którego procesowany będzie\ndokument\n1 – rejestr VAT zakupu\n2 – rejestr VAT sprzedaży", "", ""),
            OptimaDocBuilder.C("OCD_BankAccountNumber", "varchar(36)", "Numer rachunku bankowego", "", ""),
            OptimaDocBuilder.C("OCD_CurrencyRate", "numeric(18,2)", "Notowanie waluty „ile” (na poziomie nagłówka dokumentu)", "", ""),
            OptimaDocBuilder.C("OCD_CurrencyUnit", "numeric(18,2)", "Notowanie waluty „za ile” (na poziomie nagłówka\ndokumentu)", "", ""),
            OptimaDocBuilder.C("OCD_CurrencyDate", "datetime", "Data kursu (na poziomie nagłówka dokumentu)", "", ""),
            OptimaDocBuilder.C("OCD_PaymentCurrency", "varchar(3)", "Waluta płatności", "", ""),
            OptimaDocBuilder.C("OCD_PaymentCurrencyType", "varchar(5)", "Rodzaj kursu płatności", "", ""),
            OptimaDocBuilder.C("OCD_PaymentCurrencyRate", "numeric(18,2)", "Notowanie waluty „ile” (na poziomie płatności)", "", ""),
            OptimaDocBuilder.C("OCD_PaymentCurrencyUnit", "numeric(18,2)", "Notowanie waluty „za ile” (na poziomie płatności)", "", ""),
            OptimaDocBuilder.C("OCD_SystemCurrencyPaymentAmount", "numeric(18,2)", "Wartość płatności w PLN", "", ""),
            OptimaDocBuilder.C("OCD_PaymentCurrencyDate", "datetime", "Data kursu (na poziomie płatności)", "", ""),
            OptimaDocBuilder.C("OCD_ContractorName", "varchar(max)", "Nazwa kontrahenta", "", ""),
            OptimaDocBuilder.C("OCD_OrderNumber", "varchar(50)", "Zewnętrzny numer zamówienia", "", ""),
            OptimaDocBuilder.C("OCD_PurchaseOrderNumber", "varchar(50)", "Wewnętrzny numer zamówienia", "", ""),
            OptimaDocBuilder.C("OCD_BarcodeText", "varchar(255)", "Kod kreskowy", "", ""),
            OptimaDocBuilder.C("OCD_BarcodeType", "varchar(50)", "Typ kodu kreskowego", "", ""),
            OptimaDocBuilder.C("OCD_ContractorVoivodeship", "varchar(50)", "Województwo kontrahenta", "", ""),
            OptimaDocBuilder.C("OCD_ContractorIsActiveVatPayer", "bit", "Czy kontrahent jest aktywnym płatnikiem VAT", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorStreet", "varchar(40)", "Ulica sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorHouseNumber", "varchar(10)", "Numer domu sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorApartmentNumber", "varchar(10)", "Numer mieszkania sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorCity", "varchar(40)", "Miasto sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorPostcode", "varchar(10)", "Kod pocztowy sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorPost", "varchar(40)", "Poczta sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorNip", "varchar(20)", "NIP sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorName", "varchar(max)", "Nazwa sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorVoivodeship", "varchar(50)", "Województwo sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorIsActiveVatPayer", "bit", "Czy sprzedawca jest aktywnym płatnikiem VAT", "", ""),
            OptimaDocBuilder.C("OCD_SellerContractorTaxIdentificationNumber", "varchar(20)", "Steuernummer sprzedawcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorStreet", "varchar(40)", "Ulica nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorHouseNumber", "varchar(10)", "Numer budynku nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorApartmentNumber", "varchar(10)", "Numer lokalu nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorCity", "varchar(40)", "Miasto nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorPostcode", "varchar(10)", "Kod pocztowy nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorPost", "varchar(40)", "Poczta nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorNip", "varchar(20)", "NIP nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorName", "varchar(max)", "Nazwa nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorVoivodeship", "varchar(50)", "Województwo nabywcy", "", ""),
            OptimaDocBuilder.C("OCD_BuyerContractorIsActiveVatPayer", "bit", "Czy nabywca jest aktywnym płatnikiem VAT", "", ""),
            OptimaDocBuilder.C("OCD_Language", "varchar(5)", "Język dokumentu", "", ""),
            OptimaDocBuilder.C("OCD_VehicleIdentificationNumber", "varchar(40)", "Numer VIN pojazdu", "", ""),
            OptimaDocBuilder.C("OCD_QRReference", "varchar(50)", "Referencja z kodu QR", "", ""),
            OptimaDocBuilder.C("OCD_QRAdditionalInformation", "varchar(150)", "Dodatkowe informacje z kodu QR", "", ""),
            OptimaDocBuilder.C("OCD_QRBillInformation", "varchar(150)", "Informacje o rachunku z kodu QR", "", ""),
            OptimaDocBuilder.C("OCD_EsrCode", "varchar(100)", "Kod ESR", "", ""),
            OptimaDocBuilder.C("OCD_EsrReference", "varchar(50)", "Referencja z kodu ESR", "", ""),
            OptimaDocBuilder.C("OCD_EsrSubscriberCode", "varchar(50)", "Numer subskrybenta z kodu ESR", "", ""),
            OptimaDocBuilder.C("OCD_DocumentRawText", "text", "Tekst dokumentu", "", ""),
            OptimaDocBuilder.C("OCD_DocumentName", "tinyint", "Kolumna dodana w wersji 2024.2.0; typ dokumentu wybrany\nw polu „Typ dokumentu” w definicji punktu ACD (typ\nwspółpracy: „Współpraca z Comarch OCR”, „Współpraca z\nComarch OCR (przesyłanie skanów z kontrolki załącznik na\ndokumencie BPM”)\n1 – Faktura\n2 – Paragon\n3 – Dokument magazynowy\n4 – Zamówienie", "", ""),
            OptimaDocBuilder.C("OCD_OrderDate", "datetime", "Kolumna dodana w wersji 2024.2.0; data zamówienia (gdy\nw definicji punktu ACD w polu „Typ dokumentu” wybrano\n„Zamówienie” i gdy dokument jest w języku polskim)", "", ""),
            OptimaDocBuilder.C("OCD_DeliveryDate", "datetime", "Kolumna dodana w wersji 2024.2.0; data realizacji (gdy w\ndefinicji punktu ACD w polu „Typ dokumentu” wybrano\n„Zamówienie” i gdy dokument jest w języku polskim)", "", ""),
            OptimaDocBuilder.C("OCD_NetAmount", "numeric(18,2)", "Kolumna dodana w wersji 2024.2.0; wartość netto (gdy w\ndefinicji punktu ACD w polu „Typ dokumentu” wybrano\n„Dokument magazynowy” i gdy dokument jest w języku\npolskim)", "", ""),
            OptimaDocBuilder.C("OCD_GrossAmount", "numeric(18,2)", "Kolumna dodana w wersji 2024.2.0; wartość brutto (gdy w\ndefinicji punktu ACD w polu „Typ dokumentu” wybrano\n„Dokument magazynowy” lub „Paragon” i gdy dokument jest\nw języku polskim)", "", ""),
            OptimaDocBuilder.C("OCD_VatAmount", "numeric(18,2)", "Kolumna dodana w wersji 2024.2.0; wartość VAT (gdy w\ndefinicji punktu ACD w polu „Typ dokumentu” wybrano\n„Dokument magazynowy” i gdy dokument jest w języku\npolskim)", "", ""),
            OptimaDocBuilder.C("OCD_FirstPageNumber", "int", "Kolumna dodana w wersji 2024.2.0; informacja, na której\nstronie pliku znajduje się dokument", "", ""),
            OptimaDocBuilder.C("OCD_Tag1", "varchar(255)", "Kolumna dodana w wersji 2025.0.0; wartość wprowadzona\nna liście dokumentów w punkcie ACD w kolumnie o nazwie\nnadanej w polu „Atrybut 1” (pole znajduje się na zakładce\n„Ogólne” w ramach konfiguracji punktu ACD typu\n„Współpraca z OCR”)", "", ""),
            OptimaDocBuilder.C("OCD_Tag2", "varchar(255)", "Kolumna dodana w wersji 2025.0.0; wartość wprowadzona\nna liście dokumentów w punkcie ACD w kolumnie o nazwie\nnadanej w polu „Atrybut 2” (pole znajduje się na zakładce\n„Ogólne” w ramach konfiguracji punktu ACD typu\n„Współpraca z OCR”)", "", ""),
            OptimaDocBuilder.C("OCD_Tag3", "varchar(255)", "Kolumna dodana w wersji 2025.0.0; wartość wprowadzona\nna liście dokumentów w punkcie ACD w kolumnie o nazwie\nnadanej w polu „Atrybut 3” (pole znajduje się na zakładce\n„Ogólne” w ramach konfiguracji punktu ACD typu\n„Współpraca z OCR”)", "", ""),
        ],
        [],
        [],
        "do");

    /// <summary>
    /// Documents errors and messages returned by the recognition server, one row each. OCE_Message
    /// is nvarchar(max), so text of any length and script fits, and OCE_Uri holds a related URL. As
    /// in the other work tables, the row is tied to a configuration point through the relation
    /// APD_ID = OCE_APDId, and OCE_OperatorId records who was processing the document.
    /// </summary>
    private static XlTableDoc T_OC_Errors() => OptimaDocBuilder.Table("OC_Errors", "OCE",
        "W tabeli rejestrowane są błędy i komunikaty pochodzące z serwera Comarch OCR", "W tabeli rejestrowane są błędy i komunikaty pochodzące z serwera Comarch OCR",
        [
            OptimaDocBuilder.C("OCE_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("OCE_APDId", "int", "Relacja do słownika elementów punktu konfiguracyjnego -\nDF_ConfAPDictionary", "", ""),
            OptimaDocBuilder.C("OCE_CreateDate", "datetime", "Data utworzenia", "", ""),
            OptimaDocBuilder.C("OCE_OperatorId", "int", "Identyfikator operatora procesującego dokument", "", ""),
            OptimaDocBuilder.C("OCE_Message", "nvarchar(max)", "Treść komunikatu", "", ""),
            OptimaDocBuilder.C("OCE_Uri", "varchar(255)", "Adres URL powiązany z treścią komunikatu", "", ""),
        ],
        [],
        relations:
        [
            OptimaDocBuilder.R("DF_ConfAPDictionary", "OC_Errors", "1:MANY", "APD_ID = OCE_APDId"),
        ],
        "do");

    /// <summary>
    /// Documents file locks used to keep two processing runs off the same file. A row identifies
    /// the holder by application instance id, machine name, Windows login and operating-system
    /// process id, and identifies the run by the GUID in OCF_FileProcessId. A lock's lifetime is
    /// the span from OCF_LockDate to OCF_LockExpiration. OCF_FilePath allows up to 2000 characters.
    /// The relation ties each lock to its configuration point through APD_ID = OCF_APDId.
    /// </summary>
    private static XlTableDoc T_OC_Filelocks() => OptimaDocBuilder.Table("OC_Filelocks", "OCF",
        "Tabela służy do zarządzania blokadami plików, aby uniknąć konfliktów przy ich przetwarzaniu.", "Tabela służy do zarządzania blokadami plików, aby uniknąć konfliktów przy ich przetwarzaniu.",
        [
            OptimaDocBuilder.C("OCF_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("OCF_ResourceId", "varchar(250)", "Unikalny identyfikator zasobu pliku", "", ""),
            OptimaDocBuilder.C("OCF_FilePath", "varchar(2000)", "Ścieżka do pliku", "", ""),
            OptimaDocBuilder.C("OCF_FileProcessId", "varchar(250)", "Unikalny GUID danej operacji przetwarzania pliku", "", ""),
            OptimaDocBuilder.C("OCF_InstanceId", "varchar(250)", "Unikalny identyfikator instancji aplikacji desktop Comarch BPM", "", ""),
            OptimaDocBuilder.C("OCF_MachineName", "varchar(250)", "Nazwa maszyny, na której jest uruchomiona dana instancja aplikacji\ndesktop Comarch BPM", "", ""),
            OptimaDocBuilder.C("OCF_WindowsLogin", "varchar(250)", "Użytkownik Windows, na którym pracuje dana instancja aplikacji desktop\nComarch BPM", "", ""),
            OptimaDocBuilder.C("OCF_ProcessId", "int", "Id procesu danej instancji aplikacji desktop Comarch BPM w systemie\noperacyjnym", "", ""),
            OptimaDocBuilder.C("OCF_APDId", "int", "Identyfikator punktu ACD, w którym jest przetwarzany plik", "", ""),
            OptimaDocBuilder.C("OCF_OperatorId", "int", "Id operatora Comarch BPM, który zlecił przetworzenie pliku", "", ""),
            OptimaDocBuilder.C("OCF_LockDate", "datetime", "Czas rozpoczęcia blokady pliku", "", ""),
            OptimaDocBuilder.C("OCF_LockExpiration", "datetime", "Czas zakończenia blokady pliku", "", ""),
        ],
        [],
        relations:
        [
            OptimaDocBuilder.R("DF_ConfAPDictionary", "OC_Filelocks", "1:MANY", "APD_ID = OCF_APDId"),
        ],
        "do");

    /// <summary>
    /// Documents one processing record per file sent for recognition. Its OCW_Status codes use the
    /// same numbers as MLW_Status but with different meanings. For example, 3 means read in the
    /// mail table but a recognition-service error here, and the description marks 1 as unused.
    /// OCW_Message is also described as unused. OCW_DocumentId is a bigint whose text points to
    /// OC_Documents. Only the dictionary link is declared, through APD_ID = OCW_APDId.
    /// </summary>
    private static XlTableDoc T_OC_WorkAPProcess() => OptimaDocBuilder.Table("OC_WorkAPProcess", "OCW",
        "Tabela przechowuje informacje o dokumentach przeprocesowanych przez Comarch OCR", "Tabela przechowuje informacje o dokumentach przeprocesowanych przez Comarch OCR",
        [
            OptimaDocBuilder.C("OCW_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("OCW_APDId", "int", "Relacja do słownika elementów punktu konfiguracyjnego -\nDF_ConfAPDictionary", "", ""),
            OptimaDocBuilder.C("OCW_DocumentId", "bigint", "Identyfikator dokumentu relacja do tabeli OC_Documents", "", ""),
            OptimaDocBuilder.C("OCW_LocalFileName", "varchar(1000)", "Nazwa dokumentu", "", ""),
            OptimaDocBuilder.C("OCW_CreateDate", "datetime", "Data dodania dokumentu", "", ""),
            OptimaDocBuilder.C("OCW_OperatorId", "int", "Identyfikator operatora, relacja do tabeli do.DF_ConfOSDictionary", "", ""),
            OptimaDocBuilder.C("OCW_Status", "tinyint", "Status procesowanego pliku:\n0 – błąd procesowania pliku (plik nie został wysłany do Comarch OCR)\n1 – nieużywane\n2 – dokument został rozpoznany w usłudze Comarch OCR\n3 – błąd/komunikat Comarch OCR\n4 – dokumenty z procesowanego pliku zostały utworzone w Comarch\nBPM\n5 – błąd po przeprocesowaniu dokumentu", "", ""),
            OptimaDocBuilder.C("OCW_Message", "nvarchar", "Nieużywane", "", ""),
            OptimaDocBuilder.C("OCW_Archival", "bit", "Czy rekord archiwalny", "", ""),
        ],
        [],
        relations:
        [
            OptimaDocBuilder.R("DF_ConfAPDictionary", "OC_WorkAPProcess", "1:MANY", "APD_ID = OCW_APDId"),
        ],
        "do");

    /// <summary>
    /// Documents e-mails sent from the application. PM_CcRecipients and PM_BccRecipients hold
    /// several addresses in one nvarchar value, so two recipients are written as two addresses
    /// joined by one semicolon. PM_Sent defaults to 0, meaning no send was attempted yet, and 1
    /// means the mail was sent. Like most tables here, it declares no relations.
    /// </summary>
    private static XlTableDoc T_PM_ProcessMails() => OptimaDocBuilder.Table("PM_ProcessMails", "PMP",
        "Tabela przechowuje informacje o wiadomościach email wysłanych z poziomu Comarch BPM.", "Tabela przechowuje informacje o wiadomościach email wysłanych z poziomu Comarch BPM.\n148",
        [
            OptimaDocBuilder.C("PM_Id", "int", "identyfikator maila", "", "", isPk: true),
            OptimaDocBuilder.C("PM_CcRecipients", "nvarchar", "adresaci maila (rozdzieleni średnikami)", "", ""),
            OptimaDocBuilder.C("PM_BccRecipients", "nvarchar", "ukryci adresaci maila (rozdzieleni średnikami)", "", ""),
            OptimaDocBuilder.C("PM_Subject", "nvarchar(255)", "temat wiadomości", "", ""),
            OptimaDocBuilder.C("PM_Body", "nvarchar(max))", "treść wiadomości", "", ""),
            OptimaDocBuilder.C("PM_Sent", "bit", "informacja, czy mail jest wysłany\n0 – mail nie został jeszcze wysłany (nie podjęto jeszcze próby wysłania\nmaila)\n- 1 – status dostępny od wersji 2024.1.1; próba wysłania maila się nie\npowiodła (np. z powodu błędnego adresu email) i nie będzie już\npowtarzana\n1 – mail został wysłany\nWartość domyślna to 0", "", ""),
        ],
        [],
        [],
        "do");
}
