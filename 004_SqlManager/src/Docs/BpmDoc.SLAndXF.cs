/*
 * Describes a set of database tables as documentation data. Each private method passes
 * OptimaDocBuilder.Table a table name, a column-name prefix, short and long Polish descriptions, a
 * list of column entries and, for two tables, a list of relations, then returns the XlTableDoc it
 * gets back. Column entries come from OptimaDocBuilder.C with a name, an SQL type given as a plain
 * string, a description and, for the key column, PK: true; relations come from OptimaDocBuilder.R.
 * The methods share no state and do not call one another, so their order does not matter, and each
 * call runs the builder again rather than returning a stored object. The SL_ tables cover OCR
 * processing of files and the documents read from them; the XF_ tables cover the parts of German
 * e-invoices.
 */
namespace SqlManager.Docs;
internal static partial class BpmDoc {
    /// <summary>
    /// Documents the line items read from an OCR-processed document: product code and name,
    /// quantity, unit, VAT label and rate, unit price, and net, VAT and gross values. Column names
    /// carry no table prefix and mix capitalised names (Code, Netto, Gross) with snake_case ones
    /// (vat_label, document_id), so references must match that exact spelling. unit_value is
    /// numeric(18, 6) while the totals are numeric(18, 2), so a price keeps six decimal places and
    /// a total keeps two, with up to sixteen digits before the point.
    /// </summary>
    private static XlTableDoc T_SL_Document_Items() => OptimaDocBuilder.Table(
            name: "SL_Document_Items",
            prefix: "",
            description: "Tabela zawiera elementy dokumentów przeprocesowanych przez OCR SaldeoSMART w trybie bezinterfejsowym",
            longDescription: "Tabela zawiera elementy dokumentów przeprocesowanych przez OCR SaldeoSMART w trybie bezinterfejsowym",
            columns: [
                OptimaDocBuilder.C("Id", "int", "Identyfikator elementu", PK: true),
                OptimaDocBuilder.C("Code", "varchar(255)", "Kod towaru"),
                OptimaDocBuilder.C("Name", "varchar(255)", "Nazwa towaru"),
                OptimaDocBuilder.C("Amount", "numeric(18, 2)", "Ilość"),
                OptimaDocBuilder.C("Unit", "varchar(255)", "Jednostka miary"),
                OptimaDocBuilder.C("vat_label", "varchar(10)", "Stawka VAT"),
                OptimaDocBuilder.C("vat_rate", "numeric(18, 2)", "Stawka VAT"),
                OptimaDocBuilder.C("unit_value", "numeric(18, 6)", "Cena"),
                OptimaDocBuilder.C("Netto", "numeric(18, 2)", "Wartość netto"),
                OptimaDocBuilder.C("Vat", "numeric(18, 2)", "Kwota VAT"),
                OptimaDocBuilder.C("Gross", "numeric(18, 2)", "Wartość brutto"),
                OptimaDocBuilder.C("document_id", "int", "Identyfikator dokumentu – relacja do tabeli SL_documents"),

            ]);

    /// <summary>
    /// Documents the per-rate VAT summary of a processed document: the rate as a number, its label,
    /// the net amount and the VAT amount. The long description has the same words as the short one,
    /// only broken by a \n, so edits to one need the same edit in the other. vat_rate stores a
    /// number such as 23.00, while vat_label is varchar(10), so a label longer than ten characters
    /// does not fit. document_id is an int, the same type as the id key of SL_Documents, and that
    /// link is given only in the column text.
    /// </summary>
    private static XlTableDoc T_SL_Document_Vat_Registries() => OptimaDocBuilder.Table(
            name: "SL_Document_Vat_Registries",
            prefix: "",
            description: "Tabela zawiera zestawienia VAT dla dokumentów przeprocesowanych przez OCR SaldeoSMART w trybie bezinterfejsowym",
            longDescription:
                "Tabela zawiera zestawienia VAT dla dokumentów przeprocesowanych przez OCR SaldeoSMART w trybie\nbezinterfejsowym",
            columns: [
                OptimaDocBuilder.C("id", "int", "Identyfikator rekordu", PK: true),
                OptimaDocBuilder.C("vat_rate", "numeric(18, 2)", "Stawka VAT"),
                OptimaDocBuilder.C("vat_label", "varchar(10)", "Stawka VAT"),
                OptimaDocBuilder.C("netto", "numeric(18, 2)", "Wartość netto"),
                OptimaDocBuilder.C("vat", "numeric(18, 2)", "Kwota VAT"),
                OptimaDocBuilder.C("document_id", "int", "Identyfikator dokumentu – relacja do tabeli SL_documents"),

            ]);

    /// <summary>
    /// Documents the header of each OCR-processed document, in groups: identifiers, dates,
    /// classification, correction data, currency data, contractor data, the total and the source
    /// file. The table has two ids: id is the int key, and document_id is a separate bigint, so any
    /// link must name which one it uses. currency_iso4217 is varchar(3), enough for a three-letter
    /// code such as EUR. currency_rate is numeric(18, 4), so a rate such as 4.3215 keeps four
    /// decimal places. The file itself sits in source_content, an image column, beside its filename
    /// and the login of the operator who queued it. By its column text, ocr_id, a bigint, matches
    /// SLW_OcrOriginId in SL_WorkAPProcess, which is also a bigint.
    /// </summary>
    private static XlTableDoc T_SL_Documents() => OptimaDocBuilder.Table(
            name: "SL_Documents",
            prefix: "SLD",
            description: "Tabela przechowuje informacje o dokumentach przeprocesowanych przez OCR SaldeoSMART w trybie bezinterfejsowym",
            longDescription:
                "Tabela przechowuje informacje o dokumentach przeprocesowanych przez OCR SaldeoSMART w trybie\nbezinterfejsowym",
            columns: [
                OptimaDocBuilder.C("id", "int", "Identyfikator rekordu", PK: true),
                OptimaDocBuilder.C("company_program_id", "varchar(255)", "Identyfikator firmy SaldeoSMART"),
                OptimaDocBuilder.C("document_id", "bigint", "Identyfikator dokumentu"),
                OptimaDocBuilder.C("saldeo_sync_create_date", "datetime", ""),
                OptimaDocBuilder.C("number", "varchar(50)", "Numer dokumentu"),
                OptimaDocBuilder.C("issue_date", "date", "Data wystawienia"),
                OptimaDocBuilder.C("sale_date", "date", "Data sprzedaży/wykonania usługi"),
                OptimaDocBuilder.C("payment_date", "date", "Termin płatności"),
                OptimaDocBuilder.C("receive_date", "date", "Data otrzymania"),
                OptimaDocBuilder.C("category", "varchar(255)", ""),
                OptimaDocBuilder.C("description", "varchar(255)", ""),
                OptimaDocBuilder.C("registry", "varchar(255)", ""),
                OptimaDocBuilder.C("folder_month", "int", "Miesiąc przeprocesowanego dokumentu"),
                OptimaDocBuilder.C("folder_year", "int", "Rok przeprocesowanego dokumentu"),
                OptimaDocBuilder.C("is_corrective", "bit", ""),
                OptimaDocBuilder.C("corr_inv_num", "varchar(50)", ""),
                OptimaDocBuilder.C("corr_inv_date", "date", ""),
                OptimaDocBuilder.C("is_cash_basis", "bit", ""),
                OptimaDocBuilder.C("currency_iso4217", "varchar(3)", "Waluta"),
                OptimaDocBuilder.C("currency_rate", "numeric(18, 4)", ""),
                OptimaDocBuilder.C("currency_factor", "numeric(18, 2)", ""),
                OptimaDocBuilder.C("currency_table", "varchar(255)", ""),
                OptimaDocBuilder.C("currency_date", "date", ""),
                OptimaDocBuilder.C("contractor_program_id", "varchar(255)", "Identyfikator kontrahenta"),
                OptimaDocBuilder.C("contractor_nip", "varchar(255)", "NIP kontrahenta"),
                OptimaDocBuilder.C("contractor_id", "int", "Identyfikator kontrahenta w SaldeoSMART"),
                OptimaDocBuilder.C("contractor_full_name", "varchar(255)", "Pełna nazwa kontrahenta"),
                OptimaDocBuilder.C("contractor_short_name", "varchar(100)", "Skrócona nazwa kontrahenta"),
                OptimaDocBuilder.C("contractor_street", "varchar(255)", "Adres kontrahenta – ulica i numer"),
                OptimaDocBuilder.C("contractor_postcode", "varchar(20)", "Adres kontrahenta – kod pocztowy"),
                OptimaDocBuilder.C("contractor_city", "varchar(255)", "Adres kontrahenta – miasto"),
                OptimaDocBuilder.C("contractor_country_iso3166a2", "varchar(4)", "Adres kontrahenta – kraj"),

                OptimaDocBuilder.C("sum", "numeric(18, 2)", "Wartość dokumentu"),
                OptimaDocBuilder.C("payment_type", "varchar(255)", "Forma płatności"),

                OptimaDocBuilder.C("source_content", "image", "Załącznik"),
                OptimaDocBuilder.C("filename", "varchar(255)", "Nazwa przeprocesowanego pliku"),
                OptimaDocBuilder.C("queue_user", "varchar(255)", "Login operatora"),
                OptimaDocBuilder.C("ocr_id", "bigint",
                    "Identyfikator procesowanego pliku relacja do SL_WorkAPProces\n(SLW_OcrOriginId)"),
            ]);

    /// <summary>
    /// Documents the errors returned while OCR files are processed: each row stores when the error
    /// happened, the operator id and the message in nvarchar(max), so long Unicode messages fit. It
    /// is one of two tables here that pass a relations list: OptimaDocBuilder.R names
    /// DF_ConfAPDictionary as parent and SL_Errors as child with type 1:MANY, so one configuration
    /// point can own many error rows. The join text "APD_ID = SLE_APDId" repeats the column name as
    /// a plain string. Renaming SLE_APDId without editing the join leaves the relation naming a
    /// column this table no longer declares.
    /// </summary>
    private static XlTableDoc T_SL_Errors() => OptimaDocBuilder.Table(
            name: "SL_Errors",
            prefix: "SLE",
            description: "Tabela przechowuje błędy zwrócone podczas procesowania plików OCR",
            longDescription: "Tabela przechowuje błędy zwrócone podczas procesowania plików OCR",
            columns: [
                OptimaDocBuilder.C("SLE_Id", "int", "ID rekordu", PK: true),
                OptimaDocBuilder.C("SLE_APDId", "int", "ID punktu konfiguracyjnego – relacja do tabeli DF_ConfAPDictionary"),
                OptimaDocBuilder.C("SLE_CreateDate", "datetime", "Data wystąpienia"),
                OptimaDocBuilder.C("SLE_OperatorId", "int", "ID operatora procesującego plik"),
                OptimaDocBuilder.C("SLE_Message", "nvarchar(max)", "Komunikat błędu"),
            ],
            relations: [
                    OptimaDocBuilder.R(parent: "DF_ConfAPDictionary", child: "SL_Errors", type: "1:MANY", join: "APD_ID = SLE_APDId"),
                ]
        );

    /// <summary>
    /// Documents value rows for a processed document, each with a VAT rate and label, net and VAT
    /// amounts, a category, description and registry, and a bit column named extraction.
    /// SL_Document_Vat_Registries has the same rate and amount columns, but only here does each row
    /// also carry category, description and registry, the three text columns that SL_Documents also
    /// has for the whole document. The column text ties document_id to SL_Documents, but no
    /// relations argument is passed.
    /// </summary>
    private static XlTableDoc T_SL_Items() => OptimaDocBuilder.Table(
            name: "SL_Items",
            prefix: "",
            description: "Tabela przechowuje informacje o wartościach elementów dokumentów przeprocesowanych przez OCR SaldeoSMART w trybie bezinterfejsowym",
            longDescription:
                "Tabela przechowuje informacje o wartościach elementów dokumentów przeprocesowanych przez OCR SaldeoSMART\nw trybie bezinterfejsowym",
            columns: [
                OptimaDocBuilder.C("id", "int", "Identyfikator rekordu", PK: true),
                OptimaDocBuilder.C("extraction", "bit", ""),
                OptimaDocBuilder.C("vat_rate", "numeric(18, 2)", "Stawka VAT"),
                OptimaDocBuilder.C("vat_label", "varchar(10)", "Nazwa stawki VAT"),
                OptimaDocBuilder.C("netto", "numeric(18, 2)", "Wartość netto"),
                OptimaDocBuilder.C("vat", "numeric(18, 2)", "Kwota VAT"),
                OptimaDocBuilder.C("category", "varchar(255)", "Kategoria"),
                OptimaDocBuilder.C("description", "varchar(255)", "Opis"),
                OptimaDocBuilder.C("registry", "varchar(255)", "Rejest"),
                OptimaDocBuilder.C("document_id", "int", "Identyfikator dokumentu – relacja do tabeli SL_Documents"),
            ]
        );

    /// <summary>
    /// Documents one row per file sent to OCR processing: the configuration point, the local file
    /// name of up to 1000 characters, the creation date, the operator and an archival flag.
    /// SLW_Status is a tinyint whose meanings appear only in its description, and nothing in this
    /// code checks them. The values run from 0 to 5: 0, the file was not sent to OCR; 1, processing
    /// started; 2, the document was recognised; 3, an error during processing; 4, documents were
    /// created from the file; 5, an error while creating a document. SL_Documents.ocr_id refers to
    /// SLW_OcrOriginId, and SLW_DocumentId is a bigint like SL_Documents.document_id. SLW_Message
    /// is described as unused. The relation mirrors the one on SL_Errors, joined on SLW_APDId.
    /// </summary>
    private static XlTableDoc T_SL_WorkAPProcess() => OptimaDocBuilder.Table(
            name: "SL_WorkAPProcess",
            prefix: "SLW",
            description: "Tabela przechowuje informacje o dokumentach przeprocesowanych przez OCR SaldeoSMART w trybie bezinterfejsowym",
            longDescription:
                "Tabela przechowuje informacje o dokumentach przeprocesowanych przez OCR SaldeoSMART w trybie\nbezinterfejsowym",
            columns: [
                    OptimaDocBuilder.C("SLW_Id", "int", "Identyfikator rekordu", PK: true),
                    OptimaDocBuilder.C("SLW_APDId", "int", "Relacja do słownika elementów punktu konfiguracyjnego OCR"),
                    OptimaDocBuilder.C("SLW_DocumentId", "bigint",
                        "Identyfikator dokumentu – relacja do tabeli SL_Documents"),
                    OptimaDocBuilder.C("SLW_OcrOriginId", "bigint", "Identyfikator procesowanego pliku"),
                    OptimaDocBuilder.C("SLW_LocalFileName", "varchar(1000)", "Nazwa procesowanego pliku"),
                    OptimaDocBuilder.C("SLW_CreateDate", "datetime", "Data procesowanego pliku"),
                    OptimaDocBuilder.C("SLW_OperatorId", "int", "ID operatora"),
                    OptimaDocBuilder.C("SLW_Status", "tinyint",
                        "Status procesowanego pliku:\n0 – błąd procesowania pliku (plik nie został wysłany do OCR\nSaldeoSMART)\n1 – rozpoczęcie procesowania pliku\n2 – dokument został rozpoznany przez SaldeoSMART\n3 – błąd podczas procesowania pliku\n4 – dokumenty z procesowanego pliku zostały utworzone w Comarch\nBPM\n5 – błąd podczas tworzenia dokumentu w Comarch BPM"),
                    OptimaDocBuilder.C("SLW_Message", "nvarchar(max)", "Nieużywany"),
                    OptimaDocBuilder.C("SLW_Archival", "bit", "Czy archiwalny"),
                ],
            relations: [
                    OptimaDocBuilder.R(parent: "DF_ConfAPDictionary", child: "SL_WorkAPProcess", type: "1:MANY",
                        join: "APD_ID = SLW_APDId"),
                ]
        );

    /// <summary>
    /// Documents the addresses of the parties to a German e-invoice. The text of XFR_Postcode lists
    /// four business terms (BT-38, BT-53, BT-67 and BT-78) for the seller, the buyer, the tax
    /// representative and the delivery address, so one row shape serves all of these parties.
    /// XFR_CountryID is varchar(2), enough for a two-letter country code such as DE and nothing
    /// longer. XF_Deliveries.XFV_AddressID is described as pointing into this table.
    /// </summary>
    private static XlTableDoc T_XF_Addresses() => OptimaDocBuilder.Table(
            name: "XF_Addresses",
            prefix: "XFR",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje informacje o adresach stron transakcji dla e-faktur niemieckich.",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje informacje o adresach stron transakcji dla e-faktur niemieckich.",
            columns: [
                OptimaDocBuilder.C("XFR_AddressID", "int", "Unikalny identyfikator adresu", PK: true),
                OptimaDocBuilder.C("XFR_Postcode", "varchar(10)",
                    "BT-38 - Kod pocztowy sprzedawcy\nBT-53 - Kod pocztowy kupującego\nBT-67 - Kod pocztowy przedstawiciela podatkowego\nBT-78 - Kod pocztowy adresu dostawy"),
                OptimaDocBuilder.C("XFR_AddressLine1", "varchar(255)", "Adres sprzedawcy, wiersz 1"),
                OptimaDocBuilder.C("XFR_AddressLine2", "varchar(255)", "Adres sprzedawcy, wiersz 2"),
                OptimaDocBuilder.C("XFR_AddressLine3", "varchar(255)", "Adres sprzedawcy, wiersz 3"),
                OptimaDocBuilder.C("XFR_City", "varchar(100)", "Miasto"),
                OptimaDocBuilder.C("XFR_CountryID", "varchar(2)", "Kod kraju"),
                OptimaDocBuilder.C("XFR_CountrySubdivision", "varchar(100)",
                    "Poddział kraju (np. region, stan, prowincja itp.)."),
            ]);

    /// <summary>
    /// Documents an invoice's billing period as a start and an end tied to an invoice id.
    /// XFB_StartDateTime and XFB_EndDateTime are declared as date, so they hold no time of day.
    /// Each of the six XF tables with an InvoiceID column describes it as a foreign key to an
    /// Invoices table. The invoice key declared in this class is XDH_InvoiceID in
    /// XF_DocumentHeaders, and no relations argument links them.
    /// </summary>
    private static XlTableDoc T_XF_BillingPeriods() => OptimaDocBuilder.Table(
            name: "XF_BillingPeriods",
            prefix: "XFB",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje informacje o okresach fakturowania dla e-faktur niemieckich",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje informacje o okresach fakturowania dla e-faktur niemieckich",
            columns: [
                OptimaDocBuilder.C("XFB_BillingPeriodID", "int", "Unikalny identyfikator okresu fakturowania",
                    PK: true),
                OptimaDocBuilder.C("XFB_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)"),
                OptimaDocBuilder.C("XFB_StartDateTime", "date", "Data rozpoczęcia fakturowania"),
                OptimaDocBuilder.C("XFB_EndDateTime", "date", "Data zakończenia fakturowania"),
            ]);

    /// <summary>
    /// Documents where and when goods or services were delivered: the actual delivery date, a
    /// delivery address id described as pointing into the Addresses table, and the ship-to location
    /// and recipient. XFV_ShipToGLN is varchar(13), matching the thirteen digits of a Global
    /// Location Number, so a full GLN fits exactly and nothing longer does. XFV_ShipToName holds up
    /// to 100 characters.
    /// </summary>
    private static XlTableDoc T_XF_Deliveries() => OptimaDocBuilder.Table(
            name: "XF_Deliveries",
            prefix: "XFV",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje informacje o dostawach dla e-faktur niemieckich",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje informacje o dostawach dla e-faktur niemieckich",
            columns: [
                OptimaDocBuilder.C("XFV_DeliveryID", "int", "Unikalny identyfikator dostawy", PK: true),
                OptimaDocBuilder.C("XFV_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)"),
                OptimaDocBuilder.C("XFV_DeliveryDate", "date",
                    "Data faktycznego zrealizowania dostawy lub wykonania usługi."),
                OptimaDocBuilder.C("XFV_AddressID", "int", "ID adresu dostawy (klucz obcy z tabeli Addresses)"),
                OptimaDocBuilder.C("XFV_ShipToGLN", "varchar(13)",
                    "Global Location Number (GLN) Identyfikator miejsca dostawy towarów lub\nświadczenia usług."),
                OptimaDocBuilder.C("XFV_ShipToName", "varchar(100)",
                    "Nazwa odbiorcy, któremu dostarczany jest towar lub któremu świadczone\nsą usługi."),
            ]);

    /// <summary>
    /// Documents document-level allowances (discounts). Each row holds an amount without turnover
    /// tax, a reason as text and as a code, a percentage with its basis amount, and the tax type,
    /// category and rate that apply. Amounts are decimal(10,2), so they run up to 99999999.99, and
    /// percentages are decimal(5,2), up to 999.99, which leaves room for a rate such as 19.00. The
    /// table has a bit column named XFL_ChargeIndicator, and its eleven columns line up with those
    /// of XF_DocumentCharges under a different prefix.
    /// </summary>
    private static XlTableDoc T_XF_DocumentAllowances() => OptimaDocBuilder.Table(
            name: "XF_DocumentAllowances",
            prefix: "XFL",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje informacje o rabatach na dokumencie dla e-faktur niemieckich",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje informacje o rabatach na dokumencie dla e-faktur niemieckich",
            columns: [
                OptimaDocBuilder.C("XFL_AllowanceID", "int", "Unikalny identyfikator rabatu", PK: true),
                OptimaDocBuilder.C("XFL_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)"),
                OptimaDocBuilder.C("XFL_AllowanceAmount", "decimal(10,2)",
                    "Kwota rabatu bez podatku obrotowego."),
                OptimaDocBuilder.C("XFL_AllowanceReason", "varchar(100)",
                    "Powód rabatu na pozycję na fakturze podany w formie tekstowej."),
                OptimaDocBuilder.C("XFL_ChargeIndicator", "bit",
                    "Grupa elementów informacyjnych, które zawierają informację o\nrabatach obowiązujących na fakturze"),
                OptimaDocBuilder.C("XFL_CalculationPercent", "decimal(5,2)", "Procentowy limit na poziomie dokumentu"),
                OptimaDocBuilder.C("XFL_BasisAmount", "decimal(10,2)", "Kwota bazowa dodatku na poziomie dokumentu"),
                OptimaDocBuilder.C("XFL_ReasonCode", "varchar(10)",
                    "Kod przyczyny przyznania odliczenia/ołaty na poziomie dokumentu"),
                OptimaDocBuilder.C("XFL_TypeCode", "varchar(10)", "Kod typu podatku"),
                OptimaDocBuilder.C("XFL_CategoryCode", "varchar(10)", "Kod kategorii podatku"),
                OptimaDocBuilder.C("XFL_RateApplicablePercent", "decimal(5,2)", "Stawka VAT"),
            ]);

    /// <summary>
    /// Documents document-level charges with the same eleven-column shape as XF_DocumentAllowances:
    /// charge amount, reason text and code, indicator bit, percentage and basis amount, and tax
    /// type, category and rate. The types match column for column: decimal(10,2) for amounts,
    /// decimal(5,2) for percentages and varchar(10) for codes. A layout change made in one of the
    /// two methods is not carried into the other.
    /// </summary>
    private static XlTableDoc T_XF_DocumentCharges() => OptimaDocBuilder.Table(
            name: "XF_DocumentCharges",
            prefix: "XFC",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje informacje o opłatach na dokumencie dla e-faktur niemieckich",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje informacje o opłatach na dokumencie dla e-faktur niemieckich",
            columns: [
                OptimaDocBuilder.C("XFC_ChargeID", "int", "Unikalny identyfikator opłaty", PK: true),
                OptimaDocBuilder.C("XFC_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)"),
                OptimaDocBuilder.C("XFC_ChargeAmount", "decimal(10,2)", "Kwota opłaty"),
                OptimaDocBuilder.C("XFC_ChargeReason", "varchar(100)", "Powód opłaty"),
                OptimaDocBuilder.C("XFC_ChargeIndicator", "bit", "Wskaźnik opłaty"),
                OptimaDocBuilder.C("XFC_CalculationPercent", "decimal(5,2)", "Procent obliczeniowy"),
                OptimaDocBuilder.C("XFC_BasisAmount", "decimal(10,2)", "Kwota bazowa"),
                OptimaDocBuilder.C("XFC_ReasonCode", "varchar(10)", "Kod powodu opłaty"),
                OptimaDocBuilder.C("XFC_TypeCode", "varchar(10)", "Kod typu podatku"),
                OptimaDocBuilder.C("XFC_CategoryCode", "varchar(10)", "Kod kategorii podatku"),
                OptimaDocBuilder.C("XFC_RateApplicablePercent", "decimal(5,2)", "Stawka VAT dla opłaty"),
            ]);

    /// <summary>
    /// Documents the invoice header, whose int key XDH_InvoiceID is the invoice id. It stores ints
    /// for customer and supplier, both described as relations to XF_Parties, and for the payee, the
    /// ship-to party and the seller's tax representative. It also holds the buyer, seller-order,
    /// buyer-order and sales-order references, a business process id and a guideline document id of
    /// up to 120 characters. The whole invoice is stored twice, as XML in a text column and as a
    /// PDF in an image column, next to the processed file name. XDH_Tag1 to XDH_Tag3 are described
    /// by the names entered as attributes 1 to 3 on the General tab of an ACD point's
    /// configuration.
    /// </summary>
    private static XlTableDoc T_XF_DocumentHeaders() => OptimaDocBuilder.Table(
            name: "XF_DocumentHeaders",
            prefix: "XDH",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje dane nagłówkowe dokumentu dla e-faktur niemieckich 158",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje dane nagłówkowe dokumentu dla e-faktur niemieckich\n158",
            columns: [
                OptimaDocBuilder.C("XDH_InvoiceID", "int", "Unikalny identyfikator faktury", PK: true),
                OptimaDocBuilder.C("XDH_InvoiceNumber", "varchar(50)", "Numer faktury"),
                OptimaDocBuilder.C("XDH_TypeCode", "varchar(10)", "Kod typu faktury"),
                OptimaDocBuilder.C("XDH_IssueDate", "date", "Data wystawienia faktury"),
                OptimaDocBuilder.C("XDH_CustomerID", "int", "ID klienta - relacja do XF_Parties"),
                OptimaDocBuilder.C("XDH_SupplierID", "int", "ID dostawcy - relacja do XF_Parties"),
                OptimaDocBuilder.C("XDH_PayeeID", "int", "Unikalny identyfikator strony (płatnika)"),
                OptimaDocBuilder.C("XDH_ShipToTradePartyID", "int", "Unikalny identyfikator strony (odbiorcy)"),
                OptimaDocBuilder.C("XDH_SellerTaxRepresentativeTradePartyID", "int",
                    "Identyfikator VAT przedstawiciela podatkowego\nsprzedawcy, identyfikator"),
                OptimaDocBuilder.C("XDH_BuyerReference", "varchar(50)", "Referencja kupującego"),
                OptimaDocBuilder.C("XDH_BusinessProcessID", "varchar(50)", "Identyfikator procesu biznesowego"),
                OptimaDocBuilder.C("XDH_GuidelineSpecifiedDocID", "varchar(120)", "Identyfikator dokumentu wytycznych"),
                OptimaDocBuilder.C("XDH_SellerOrderReference", "varchar(50)",
                    "Identyfikator zamówienia sprzedaży, do którego się\nodniesiono, wystawiony przez Sprzedawcę"),
                OptimaDocBuilder.C("XDH_BuyerOrderReference", "varchar(50)", "Numer zamówienia kupującego"),
                OptimaDocBuilder.C("XDH_SalesOrderReference", "varchar(50)",
                    "Identyfikator obiektu, na podstawie którego\nwystawiana jest faktura, nadawany przez\nSprzedawcę"),
                OptimaDocBuilder.C("XDH_Xml", "text", "Faktura w formacie xml"),
                OptimaDocBuilder.C("XDH_PdfContent", "image", "Faktura w formacie pdf"),
                OptimaDocBuilder.C("XDH_FileName", "varchar(255)", "Nazwa przeprocesowanego pliku"),
                OptimaDocBuilder.C("XDH_Tag1", "varchar(255)",
                    "nazwa wprowadzona w polu „Atrybut 1” w ramach\npola „Nazwy atrybutów na liście dokumentów w\npunkcie ACD” na zakładce „Ogólne” w ramach\nkonfiguracji punktu ACD typu „Import e-faktur\nZUGFeRD i XRechnung”"),
                OptimaDocBuilder.C("XDH_Tag2", "varchar(255)",
                    "nazwa wprowadzona w polu „Atrybut 2” w ramach\npola „Nazwy atrybutów na liście dokumentów w\npunkcie ACD” na zakładce „Ogólne” w ramach\nkonfiguracji punktu ACD typu „Import e-faktur\nZUGFeRD i XRechnung”"),
                OptimaDocBuilder.C("XDH_Tag3", "varchar(255)",
                    "nazwa wprowadzona w polu „Atrybut 3” w ramach\npola „Nazwy atrybutów na liście dokumentów w\npunkcie ACD” na zakładce „Ogólne” w ramach\nkonfiguracji punktu ACD typu „Import e-faktur\nZUGFeRD i XRechnung”"),
            ]);

    /// <summary>
    /// Documents invoice lines, each tied to an invoice id and holding its line data, from the line
    /// id and item name to the line total and the purchase order reference. The column text keeps
    /// three values apart: XFI_ItemNetPrice is the price after the line discount,
    /// XFI_ItemBasisQuantity is the number of units that price refers to, and XFI_Quantity is the
    /// quantity invoiced on the line. Line-level allowance and charge data sit in this row, each
    /// group with its own bit (XFI_AllowanceIndicator, XFI_ChargeIndicator), while document-level
    /// ones have their own tables. Amounts are decimal(10,2), so they keep only two decimal places
    /// and stay below 100000000.
    /// </summary>
    private static XlTableDoc T_XF_DocumentItems() => OptimaDocBuilder.Table(
            name: "XF_DocumentItems",
            prefix: "XFI",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje informacje o elementach dokumentu dla e-faktur niemieckich 159",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje informacje o elementach dokumentu dla e-faktur niemieckich\n159",
            columns: [
                OptimaDocBuilder.C("XFI_DocumentItemID", "int", "Identyfikator rekordu", PK: true),
                OptimaDocBuilder.C("XFI_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)"),
                OptimaDocBuilder.C("XFI_LineID", "varchar(50)", "Unikalny identyfikator linii faktury"),
                OptimaDocBuilder.C("XFI_Note", "varchar(512)", "Notatka tekstowa zawierająca nieuporządkowane informacje\nistotne dla pozycji faktury."),
                OptimaDocBuilder.C("XFI_ItemName", "varchar(100)", "Nazwa towaru/usługi"),
                OptimaDocBuilder.C("XFI_ItemGlobalID", "varchar(50)",
                    "Identyfikator elementu oparty na zarejestrowanym schemacie."),
                OptimaDocBuilder.C("XFI_Description", "varchar(512)", "Opis przedmiotu."),
                OptimaDocBuilder.C("XFI_ItemStandardID", "varchar(50)",
                    "Standardowy identyfikator towaru/usługi"),
                OptimaDocBuilder.C("XFI_ItemNetPrice", "decimal(10,2)",
                    "Cena towaru bez podatku obrotowego, po odjęciu rabatu\nobowiązującego dla tej pozycji na fakturze."),
                OptimaDocBuilder.C("XFI_ItemBasisQuantity", "decimal(10,2)",
                    "Liczba jednostek, których dotyczy cena towaru."),
                OptimaDocBuilder.C("XFI_Quantity", "decimal(10,2)",
                    "Ilość pozycji pojedynczej (towarów lub usług) zafakturowana w\nodpowiednim wierszu."),
                OptimaDocBuilder.C("XFI_VATTypeCode", "varchar(10)", "Kod typu VAT"),
                OptimaDocBuilder.C("XFI_VATCategoryCode", "varchar(10)", "Kod kategorii VAT"),
                OptimaDocBuilder.C("XFI_VATRate", "decimal(5,2)", "Stawka podatku od sprzedaży mająca zastosowanie do\nzafakturowanego towaru, wyrażona procentowo."),
                OptimaDocBuilder.C("XFI_AllowanceIndicator", "bit",
                    "Grupa elementów informacyjnych, które zawierają informację\no rabatach obowiązujących dla danej linii faktury."),
                OptimaDocBuilder.C("XFI_AllowanceAmount", "decimal(10,2)",
                    "Kwota rabatu bez podatku obrotowego."),
                OptimaDocBuilder.C("XFI_AllowanceReasonCode", "varchar(10)",
                    "Powód rabatu wiersza faktury określony jako kod."),
                OptimaDocBuilder.C("XFI_AllowanceReason", "varchar(100)",
                    "Powód rabatu na pozycję na fakturze podany w formie\ntekstowej."),
                OptimaDocBuilder.C("XFI_ChargeIndicator", "bit",
                    "Grupa elementów informacyjnych zawierających informacje\no kosztach, dopłatach i podatkach – z wyłączeniem podatku\nobrotowego – mających zastosowanie do odpowiedniej pozycji\nna fakturze."),
                OptimaDocBuilder.C("XFI_ChargeActualAmount", "decimal(10,2)",
                    "Kwota opłaty za linię faktury"),
                OptimaDocBuilder.C("XFI_ChargeReasonCode", "varchar(10)",
                    "Kod przyczyny opłaty w wierszu faktury"),
                OptimaDocBuilder.C("XFI_ChargeReason", "varchar(100)", "Powód opłat za pozycje na fakturze podany jest w formie\ntekstowej."),
                OptimaDocBuilder.C("XFI_LineTotalAmount", "decimal(10,2)",
                    "Całkowita kwota wiersza faktury. Jest to kwota bez podatku\nobrotowego, ale zawierająca całość rabaty i cła mające\nzastosowanie do pozycji na fakturze, a także inne\nobowiązujące podatki."),
                OptimaDocBuilder.C("XFI_PurchaseOrderReference", "varchar(50)", "Numer dokumentu zamówienia"),
            ]);

    /// <summary>
    /// Documents free-text notes on an invoice. Each note has its own id, the invoice id, up to 900
    /// characters of content and a subject code of up to 10 characters. Like the other XF tables,
    /// it passes no relations list, so the tie to the invoice appears only in the column text.
    /// </summary>
    private static XlTableDoc T_XF_DocumentNotes() => OptimaDocBuilder.Table(
            name: "XF_DocumentNotes",
            prefix: "XFN",
            description: "Tabela dodana w wersji 2025.1.0; przechowuje informacje o notatkach/uwagach na dokumencie dla e-faktur niemieckich",
            longDescription:
                "Tabela dodana w wersji 2025.1.0; przechowuje informacje o notatkach/uwagach na dokumencie dla e-faktur\nniemieckich",
            columns: [
                OptimaDocBuilder.C("XFN_NoteID", "int", "Unikalny identyfikator notatki", PK: true),
                OptimaDocBuilder.C("XFN_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)"),
                OptimaDocBuilder.C("XFN_NoteContent", "varchar(900)", "Treść notatki"),
                OptimaDocBuilder.C("XFN_NoteSubjectCode", "varchar(10)", "Kod tematu notatki"),
            ]);
}
