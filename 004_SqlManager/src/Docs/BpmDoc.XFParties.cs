/*
 * Describes the database tables that hold German e-invoice data, one private static method per
 * table, each returning an XlTableDoc from a single OptimaDocBuilder.Table call. Each call passes
 * the table name and column prefix, then the table description twice: once on one line and once
 * with \n breaks. It then passes an array of OptimaDocBuilder.C column entries, an empty index
 * list, a list of relation tuples and the string "do". The methods share no state and need no call
 * order, and every call runs OptimaDocBuilder.Table again. When editing a description, change both
 * copies so they differ only in their line breaks.
 */
using System;

namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    /// <summary>
    /// Each OptimaDocBuilder.C entry passes a column name, an SQL type, a Polish description, two
    /// empty strings and a flag. In every table in this file that flag is true only for the first,
    /// identifier column. XFF_InvoiceID is described as a foreign key to Invoices, but the relation
    /// list is empty, so that link exists only in the description text. The two issue-date columns
    /// use SQL date, which stores no time of day.
    /// </summary>
    private static XlTableDoc T_XF_DocumentReferences() => OptimaDocBuilder.Table(
        "XF_DocumentReferences", "XFF", 
        "Tabela dodana w wersji 2025.1.0;przechowuje informacje o referencjach do dokumentów, takie jak: unikalny identyfikator referencji, powiązanie z odpowiednią fakturą, typ referencji, ID nadany przez wystawcę, data wystawienia dokumentu - dla e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0;przechowuje informacje o referencjach do dokumentów, takie jak: unikalny\nidentyfikator referencji, powiązanie z odpowiednią fakturą, typ referencji, ID nadany przez wystawcę, data wystawienia\ndokumentu - dla e-faktur niemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFF_DocumentReferenceID", "int", "Unikalny identyfikator referencji", "", "", true),
            OptimaDocBuilder.C("XFF_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)", "", "", false),
            OptimaDocBuilder.C("XFF_DespatchAdviceReferencedDocument", "varchar(50)", "Identyfikator powiązanego awiza wysyłki.", "", "", false),
            OptimaDocBuilder.C("XFF_ContractReferencedDocument", "varchar(50)", "Identyfikator zamówienia", "", "", false),
            OptimaDocBuilder.C("XFF_InvoiceReferencedDocumentID", "varchar(50)", "Identyfikator poprzedniej faktury, do której się\nodwołuje.", "", "", false),
            OptimaDocBuilder.C("XFF_InvoiceReferencedDocumentIssueDate", "date", "Data wystawienia poprzedniej faktury.", "", "", false),
            OptimaDocBuilder.C("XFF_ReceivingAdviceReferencedDocument", "varchar(50)", "Identyfikator powiązanego awiza otrzymania.", "", "", false),
            OptimaDocBuilder.C("XFF_PrecedingInvoiceReference", "varchar(50)", "Identyfikacja faktury, która została wcześniej\nwysłana przez Sprzedawcę.", "", "", false),
            OptimaDocBuilder.C("XFF_PrecedingInvoiceIssueDate", "date", "Data wystawienia faktury która została wcześniej\nwysłana przez Sprzedawcę.", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// All nine amount columns here are decimal(10,2), so each holds at most eight integer digits
    /// and two decimals, up to 99,999,999.99. The prefix passed is "XFM", while the key column is
    /// named XFM_DocumentSummationID, so the prefix does not echo the table name. As in the other
    /// invoice-level tables, the invoice link is recorded only in the column description, not as a
    /// relation tuple.
    /// </summary>
    private static XlTableDoc T_XF_DocumentSummary() => OptimaDocBuilder.Table(
        "XF_DocumentSummary", "XFM", 
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o kwotach znajdujących się na dokumencie dla e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o kwotach znajdujących się na dokumencie dla e-faktur\nniemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFM_DocumentSummationID", "int", "Unikalny identyfikator zestawienia", "", "", true),
            OptimaDocBuilder.C("XFM_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)", "", "", false),
            OptimaDocBuilder.C("XFM_ChargeTotalAmount", "decimal(10,2)", "Suma opłat na poziomie dokumentu", "", "", false),
            OptimaDocBuilder.C("XFM_AllowanceTotalAmount", "decimal(10,2)", "Suma wszystkich kwot odpisów na poziomie dokumentu\nuwzględnionych na fakturze.", "", "", false),
            OptimaDocBuilder.C("XFM_TaxBasisTotalAmount", "decimal(10,2)", "Całkowita kwota faktury bez VAT", "", "", false),
            OptimaDocBuilder.C("XFM_TaxTotalAmount", "decimal(10,2)", "Całkowita kwota VAT na fakturze", "", "", false),
            OptimaDocBuilder.C("XFM_GrandTotalAmount", "decimal(10,2)", "Całkowita kwota faktury z VAT", "", "", false),
            OptimaDocBuilder.C("XFM_TotalPrepaidAmount", "decimal(10,2)", "Wpłacona kwota", "", "", false),
            OptimaDocBuilder.C("XFM_DuePayableAmount", "decimal(10,2)", "Kwota do zapłaty", "", "", false),
            OptimaDocBuilder.C("XFM_LineTotalAmount", "decimal(10,2)", "Suma wszystkich kwot netto pozycji faktury faktury.", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// This table is one of only two here that pass a relation tuple. The tuple gives the parent
    /// table DF_ConfAPDictionary, the child XF_Errors, the cardinality "1:MANY" and the join
    /// condition APD_ID = XFE_APDId, so one configuration entry can own many error rows.
    /// XFE_Message is nvarchar(max), so messages are Unicode and have no declared length limit,
    /// unlike the fixed-length varchar columns in the other tables.
    /// </summary>
    private static XlTableDoc T_XF_Errors() => OptimaDocBuilder.Table(
        "XF_Errors", "XFE", 
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje błędach, które wystąpiły przy pobieraniu e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje błędach, które wystąpiły przy pobieraniu e-faktur\nniemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFE_Id", "int", "Id rekordu", "", "", true),
            OptimaDocBuilder.C("XFE_APDId", "int", "ID punktu konfiguracyjnego – relacja do tabeli\nDF_ConfAPDictionary", "", "", false),
            OptimaDocBuilder.C("XFE_CreateDate", "datetime", "Data powstania błędu", "", "", false),
            OptimaDocBuilder.C("XFE_OperatorId", "int", "ID operatora procesującego plik", "", "", false),
            OptimaDocBuilder.C("XFE_Message", "nvarchar(max)", "Wiadomość wyświetlana w przypadku wystąpienia błędu", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfAPDictionary", "XF_Errors", "1:MANY", "APD_ID = XFE_APDId")
        },
        "do");

    /// <summary>
    /// These rows carry no invoice column; the only outward link is XFP_AddressID, which the
    /// description ties to XF_Addresses and which is not declared as a relation. XFP_PartyType is
    /// varchar(35), wide enough for the longest listed value, "ShipToTradeParty" (16 characters).
    /// XFP_GLN is varchar(13), matching the 13-digit Global Location Number. XFP_Description, at
    /// varchar(512), is the widest column.
    /// </summary>
    private static XlTableDoc T_XF_Parties() => OptimaDocBuilder.Table(
        "XF_Parties", "XFP", 
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o stronach transakcji dla e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o stronach transakcji dla e-faktur niemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFP_ID", "int", "Identyfikator rekordu", "", "", true),
            OptimaDocBuilder.C("XFP_AddressID", "int", "ID adresu (klucz obcy z tabeli XF_Addresses)", "", "", false),
            OptimaDocBuilder.C("XFP_PartyID", "varchar(50)", "Unikalny identyfikator strony", "", "", false),
            OptimaDocBuilder.C("XFP_PartyType", "varchar(35)", "Typ strony\n(Customer/Supplier/ShipToTradeParty/Payee)", "", "", false),
            OptimaDocBuilder.C("XFP_PartyName", "varchar(100)", "Nazwa strony", "", "", false),
            OptimaDocBuilder.C("XFP_SpecifiedLegalOrganizationID", "varchar(100)", "Identyfikator wydany przez oficjalnego rejestratora, który\nidentyfikuje Kupującego/Sprzedającego jako podmiot\nprawny lub osobę", "", "", false),
            OptimaDocBuilder.C("XFP_Email", "varchar(100)", "Adres e-mail", "", "", false),
            OptimaDocBuilder.C("XFP_GLN", "varchar(13)", "Global Location Number (GLN)", "", "", false),
            OptimaDocBuilder.C("XFP_BuyerAccountingReference", "varchar(50)", "Konto księgowe należności", "", "", false),
            OptimaDocBuilder.C("XFP_Description", "varchar(512)", "Dodatkowe informacje prawne istotne dla Sprzedawcy", "", "", false),
            OptimaDocBuilder.C("XFP_PhoneNumber", "varchar(30)", "Numer telefonu osoby kontaktowej lub punktu\nkontaktowego", "", "", false),
            OptimaDocBuilder.C("XFP_ContactEmail", "varchar(100)", "Adres e-mail kontaktowy kupującego", "", "", false),
            OptimaDocBuilder.C("XFP_ContactName", "varchar(100)", "Osoba kontaktowa lub punkt kontaktowy u nabywcy (np.\nimię i nazwisko osoby, nazwa działu lub biura)", "", "", false),
            OptimaDocBuilder.C("XFP_VATIdentifier", "varchar(50)", "Identyfikator VAT sprzedawcy/kupującego", "", "", false),
            OptimaDocBuilder.C("XFP_SpecifiedLegalOrganizationName", "varchar(100)", "Nazwa handlowa sprzedawcy", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// Payment terms hang directly off the invoice through XFD_InvoiceID, described as a foreign
    /// key to Invoices but not declared as a relation. A column named DirectDebitMandateID also
    /// appears in XF_PaymentMeans under the XFE prefix; the two are separate columns in separate
    /// tables. XFD_PaymentDueDate is SQL date, with no time part.
    /// </summary>
    private static XlTableDoc T_XF_PaymentConditions() => OptimaDocBuilder.Table(
        "XF_PaymentConditions", "XFD", 
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o warunkach płatności dla e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o warunkach płatności dla e-faktur niemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFD_PaymentTermID", "int", "Unikalny identyfikator warunków płatności", "", "", true),
            OptimaDocBuilder.C("XFD_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)", "", "", false),
            OptimaDocBuilder.C("XFD_PaymentDueDate", "date", "Termin płatności", "", "", false),
            OptimaDocBuilder.C("XFD_DirectDebitMandateID", "varchar(50)", "Identyfikator polecenia zapłaty", "", "", false),
            OptimaDocBuilder.C("XFD_Description", "varchar(512)", "Uwagi do warunków płatności", "", "", false),
            OptimaDocBuilder.C("XFD_SellerAssignedID", "varchar(50)", "Identyfikator nadany elementowi przez Sprzedającego", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// Payment means link to a transaction through XFE_TransactionID, not to an invoice. By the
    /// column descriptions, the path from a payment means row to its invoice therefore runs through
    /// XF_TradeTransactions and its XFT_InvoiceID. The IBAN columns are varchar(50), which covers
    /// the 34-character IBAN maximum. XFE_PaymentMeanName is the only nvarchar column in this
    /// table, so names keep non-ASCII characters.
    /// </summary>
    private static XlTableDoc T_XF_PaymentMeans() => OptimaDocBuilder.Table(
        "XF_PaymentMeans", "XFE", 
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o metodach płatności dla e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje o metodach płatności dla e-faktur niemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFE_PaymentMeansID", "int", "Unikalny identyfikator środka płatności", "", "", true),
            OptimaDocBuilder.C("XFE_TransactionID", "int", "ID transakcji (klucz obcy z tabeli TradeTransactions)", "", "", false),
            OptimaDocBuilder.C("XFE_TypeCode", "varchar(10)", "Kod typu środka płatności", "", "", false),
            OptimaDocBuilder.C("XFE_PaymentMeanName", "nvarchar(50)", "Nazwa typu środka płatności", "", "", false),
            OptimaDocBuilder.C("XFE_DebtorAccountIBAN", "varchar(50)", "Identyfikator konta debetowego", "", "", false),
            OptimaDocBuilder.C("XFE_CreditorAccountIBAN", "varchar(50)", "Identyfikator konta kredytowego", "", "", false),
            OptimaDocBuilder.C("XFE_CreditorAccountID", "varchar(50)", "Numer konta bankowego (jeśli nie IBAN)", "", "", false),
            OptimaDocBuilder.C("XFE_PaymentServiceProviderID", "varchar(50)", "Identyfikator dostawcy usług płatniczych, u którego znajduje się\nrachunek płatniczy", "", "", false),
            OptimaDocBuilder.C("XFE_PayerFinancialAccount", "varchar(50)", "Unikalny identyfikator sprzedawcy (Sprzedawcy) lub odbiorcy\npłatności (Odbiorcy płatności), umożliwiający uczestnictwo w\nschemacie polecenia zapłaty SEPA (identyfikator wierzyciela)", "", "", false),
            OptimaDocBuilder.C("XFE_DirectDebitMandateID", "varchar(50)", "Unikalny identyfikator nadawany przez odbiorcę w celu\nodniesienia się do autoryzacji polecenia zapłaty. (Identyfikator\nmandatu polecenia zapłaty)", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// This table is the one XF_PaymentMeans points at via XFE_TransactionID, and the transaction
    /// itself points at the invoice through XFT_InvoiceID. XFT_InvoiceCurrencyCode is varchar(3),
    /// sized for a three-letter ISO 4217 code such as "EUR". XFT_PaymentReference, at varchar(100),
    /// is wider than the other text columns here.
    /// </summary>
    private static XlTableDoc T_XF_TradeTransactions() => OptimaDocBuilder.Table(
        "XF_TradeTransactions", "XFT", 
        "Tabela dodana w wersji 2025.1.0; przechowuje ogólne informacje na temat transakcji dla e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0; przechowuje ogólne informacje na temat transakcji dla e-faktur niemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFT_TransactionID", "int", "Unikalny identyfikator transakcji", "", "", true),
            OptimaDocBuilder.C("XFT_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)", "", "", false),
            OptimaDocBuilder.C("XFT_CreditorReferenceID", "varchar(50)", "Identyfikator wierzyciela nadany przez bank", "", "", false),
            OptimaDocBuilder.C("XFT_PaymentReference", "varchar(100)", "Informacje o przekazaniu płatności", "", "", false),
            OptimaDocBuilder.C("XFT_InvoiceCurrencyCode", "varchar(3)", "Kod waluty faktury", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// XFG_TypeCode and XFG_CategoryCode carry the same list of nine category codes in their
    /// descriptions (S, Z, E, AE, K, G, O, L, M). Both are varchar(10), so even the two-letter AE
    /// fits with room to spare. XFG_RateApplicablePercent is decimal(5,2), holding values up to
    /// 999.99, for example 7.50 for seven and a half percent. The two amount columns are
    /// decimal(10,2), like those in XF_DocumentSummary.
    /// </summary>
    private static XlTableDoc T_XF_VATRegistries() => OptimaDocBuilder.Table(
        "XF_VATRegistries", "XFG", 
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje podatkowe dla e-faktur niemieckich",
        "Tabela dodana w wersji 2025.1.0; przechowuje informacje podatkowe dla e-faktur niemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFG_TaxID", "int", "Unikalny identyfikator podatku", "", "", true),
            OptimaDocBuilder.C("XFG_InvoiceID", "int", "ID faktury (klucz obcy z tabeli Invoices)", "", "", false),
            OptimaDocBuilder.C("XFG_CalculatedAmount", "decimal(10,2)", "Całkowita kwota do zapłaty w ramach odpowiedniej kategorii\nVAT.", "", "", false),
            OptimaDocBuilder.C("XFG_TypeCode", "varchar(10)", "Zakodowana nazwa kategorii podatku.\n▪ S (Standard rate)\n▪ Z (Zero rated goods)\n▪ E (Exempt from tax)\n▪ AE (VAT Reverse Charge)\n▪ K (VAT exempt for EEA intra-community supply of\ngoods and services)\n▪ G (Free export item, tax not charged)\n▪ O (Services outside scope of tax)\n▪ L (Canary Islands general indirect tax)\n▪ M (Tax for production, services and importation in\nCeuta and Melilla)", "", "", false),
            OptimaDocBuilder.C("XFG_ExemptionReason", "varchar(255)", "Powód podany w formie tekstowej dla zwolnienia kwoty z\npodatku obrotowego. Jeżeli faktura ma zastosowanie do kategorii\npodatku od sprzedaży AE , w tym miejscu powinien być tekst\n„Odwrócenie zobowiązania podatkowego” lub odpowiedni tekst\nstandardowy w języku wybranym dla faktury.", "", "", false),
            OptimaDocBuilder.C("XFG_BasisAmount", "decimal(10,2)", "Suma wszystkich kwot podlegających opodatkowaniu.", "", "", false),
            OptimaDocBuilder.C("XFG_CategoryCode", "varchar(10)", "Kod kategorii podatku Zakodowana nazwa kategorii podatku.\n▪ S (Standard rate)\n▪ Z (Zero rated goods)\n▪ E (Exempt from tax)\n▪ AE (VAT Reverse Charge)\n▪ K (VAT exempt for EEA intra-community supply of\ngoods and services)\n▪ G (Free export item, tax not charged)\n▪ O (Services outside scope of tax)\n▪ L (Canary Islands general indirect tax)\n▪ M (Tax for production, services and importation in\nCeuta and Melilla)", "", "", false),
            OptimaDocBuilder.C("XFG_ExemptionReasonCode", "varchar(10)", "Kod przyczyny wyłączenia kwoty z zobowiązania z tytułu podatku\nod sprzedaży.", "", "", false),
            OptimaDocBuilder.C("XFG_DueDateTypeCode", "varchar(10)", "Kod czasu, w którym podatek od sprzedaży jest naliczany\nkupującemu i sprzedającemu w księgach rachunkowych", "", "", false),
            OptimaDocBuilder.C("XFG_RateApplicablePercent", "decimal(5,2)", "Stawka podatku od sprzedaży wyrażona jako wartość\nprocentowa mająca zastosowanie do danej kategorii podatku od\nsprzedaży.", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// Like XF_Errors, this table declares a "1:MANY" relation from DF_ConfAPDictionary through
    /// APD_ID = XFW_APDId. Its links to XF_DocumentHeaders and do.DF_ConfOSDictionary appear only
    /// in the column text. XFW_Status is a tinyint (0 to 255), and its description lists the values
    /// 0, 2, 3 and 4. XFW_Archival is a bit flag. The trailing "do" matches the prefix written in
    /// the XFW_OperatorId description.
    /// </summary>
    private static XlTableDoc T_XF_WorkAPProcess() => OptimaDocBuilder.Table(
        "XF_WorkAPProcess", "XFW", 
        "Tabela przeprocesowanych dokumentów dodana w wersji 2025.1.0 dla e-faktur niemieckich",
        "Tabela przeprocesowanych dokumentów dodana w wersji 2025.1.0 dla e-faktur niemieckich",
        new[]
        {
            OptimaDocBuilder.C("XFW_Id", "int", "Identyfikator rekordu", "", "", true),
            OptimaDocBuilder.C("XFW_APDId", "int", "ID punktu konfiguracyjnego – relacja do tabeli\nDF_ConfAPDictionary", "", "", false),
            OptimaDocBuilder.C("XFW_DocumentId", "int", "Identyfikator e-faktury ZUGFeRD lub XRechnung,\nrelacja do tabeli XF_DocumentHeaders", "", "", false),
            OptimaDocBuilder.C("XFW_CreateDate", "datetime", "Data dodania pliku w Comarch BPM", "", "", false),
            OptimaDocBuilder.C("XFW_OperatorId", "int", "ID operatora dodającego dokumenty, relacja do tabeli\ndo.DF_ConfOSDictionary", "", "", false),
            OptimaDocBuilder.C("XFW_Status", "tinyint", "Status procesowanego pliku:\n0 – błąd przed pierwszym otwarciem dokumentu\n2 – dokument odczytany przez użytkownika\n3 – błąd przed przeprocesowaniem pliku (generowaniem\ndokumentu BPM)\n4 - dokument przeprocesowany w Comarch BPM\n(wygenerowany dokument BPM)", "", "", false),
            OptimaDocBuilder.C("XFW_Archival", "bit", "Czy rekord archiwalny", "", "", false)
        },
        Array.Empty<XlIndexDoc>(),
        new[]
        {
            OptimaDocBuilder.R("DF_ConfAPDictionary", "XF_WorkAPProcess", "1:MANY", "APD_ID = XFW_APDId")
        },
        "do");
}
