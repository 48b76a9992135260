/*
 * Describes a set of database tables as data rather than touching any database. Each private
 * static method hands one table's name, column prefix, two description texts, column list, index
 * list and relation list to OptimaDocBuilder.Table and returns the XlTableDoc it gives back.
 * Columns are built with OptimaDocBuilder.C and relations with OptimaDocBuilder.R, and both arrays
 * are passed in the order written. The methods share no state and need no call order, and each
 * runs its builder calls again on every call. The System import is needed for Array.Empty, which
 * supplies the empty index and relation arrays.
 */
using System;

namespace SqlManager.Docs;
internal static partial class BpmDoc
{
    /// <summary>
    /// Both description strings are the same text here; in most other tables the second copy
    /// differs only by embedded \n line breaks. KSE_Id is the only column flagged with isPk: true.
    /// The single relation names DF_ConfAPDictionary first and KS_Errors second with "1:MANY" and
    /// the join APD_ID = KSE_APDId, so one configuration point can own many error rows.
    /// KSE_OperatorId is documented only as an id and has no relation entry. KSE_Message is
    /// nvarchar(max), so the message text has no fixed length limit.
    /// </summary>
    private static XlTableDoc T_KS_Errors() => OptimaDocBuilder.Table(
        "KS_Errors", "KSE",
        "Tabela przechowuje dane, które dotyczą błędów powstałych podczas połączenia z KSeF.",
        "Tabela przechowuje dane, które dotyczą błędów powstałych podczas połączenia z KSeF.",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSE_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSE_APDId", "int", "ID punktu konfiguracyjnego – relacja do tabeli\nDF_ConfAPDictionary", "", ""),
            OptimaDocBuilder.C("KSE_CreateDate", "datetime", "Data powstania błędu", "", ""),
            OptimaDocBuilder.C("KSE_OperatorId", "int", "Id operatora", "", ""),
            OptimaDocBuilder.C("KSE_Message", "nvarchar(max)", "Wiadomość wyświetlana w przypadku wystąpienia błędu", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfAPDictionary", "KS_Errors", "1:MANY", "APD_ID = KSE_APDId")
        },
        "do"
    );

    /// <summary>
    /// Every column name starts with the KSK prefix passed as the second argument. The link from
    /// KSK_DocumentId to KS_Documents appears only in that column's description, because the
    /// relation argument is Array.Empty of the four-string tuple type, which returns a shared
    /// zero-length array instead of allocating one. The column widths bound the stored values: an
    /// account number is capped at 34 characters and a SWIFT code at 11.
    /// KSK_FaktorRachunekWlasnyBanku is a tinyint, so it holds a small whole number from 0 to 255
    /// rather than a bit.
    /// </summary>
    private static XlTableDoc T_KS_FactorBankAccounts() => OptimaDocBuilder.Table(
        "KS_FactorBankAccounts", "KSK",
        "Tabela przechowuje dane z pliku XML, które dotyczą numerów rachunków bankowych faktora i które są przekazywane w lokalizacji /Faktura/Fa/Platnosc/RachunekBankowyFaktora.",
        "Tabela przechowuje dane z pliku XML, które dotyczą numerów rachunków bankowych faktora i które są przekazywane\nw lokalizacji /Faktura/Fa/Platnosc/RachunekBankowyFaktora.",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSK_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSK_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents", "", ""),
            OptimaDocBuilder.C("KSK_FaktorNrRachunku", "varchar(34)", "Pełny numer rachunku bankowego zgodny z maksymalną\ndługością numeru występującą na świecie oraz możliwością\nwystąpienia znaków specjalnych.", "", ""),
            OptimaDocBuilder.C("KSK_FaktorNrRachunkuSWIFT", "varchar(11)", "Kod SWIFT", "", ""),
            OptimaDocBuilder.C("KSK_FaktorRachunekWlasnyBanku", "tinyint", "Rachunek własny banku", "", ""),
            OptimaDocBuilder.C("KSK_FaktorNazwaBanku", "varchar(256)", "Nazwa banku", "", ""),
            OptimaDocBuilder.C("KSK_FaktorOpisBanku", "varchar(256)", "Opis banku faktora", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Each row documents one charge added to a document, keyed by KSL_DocumentId.
    /// KSL_RozliczenieObciazeniaKwota is decimal(18,2): 18 digits in total with 2 after the point,
    /// which leaves 16 before it. A charge of 1234.5 is therefore held as 1234.50. Its description
    /// ties the amount to the P_15 field of the invoice. KSL_RozliczenieObciazeniaPowod holds the
    /// reason for the charge as free text of up to 256 characters. No index or relation is declared
    /// for this table.
    /// </summary>
    private static XlTableDoc T_KS_LoadSettlements() => OptimaDocBuilder.Table(
        "KS_LoadSettlements", "KSL",
        "Tabela przechowuje dane z pliku XML, które dotyczą obciążeń powiązanych z fakturą i które są przekazywane w lokalizacji /Faktura/Fa/Rozliczenie/Obciazenia",
        "Tabela przechowuje dane z pliku XML, które dotyczą obciążeń powiązanych z fakturą i które są przekazywane\nw lokalizacji /Faktura/Fa/Rozliczenie/Obciazenia",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSL_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSL_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents", "", ""),
            OptimaDocBuilder.C("KSL_RozliczenieObciazeniaKwota", "decimal(18,2)", "Kwota doliczona do kwoty wykazanej w polu P_15", "", ""),
            OptimaDocBuilder.C("KSL_RozliczenieObciazeniaPowod", "varchar(256)", "Powód obciążenia", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// Each row documents one partial payment: an amount in decimal(18,2) and the date it was made.
    /// The payment form is coded in KSR_FormaPlatnosci as a tinyint from 1 to 7, with the meaning
    /// of each code written into its description. A form outside that list is marked by
    /// KSR_PlatnoscInna set to 1 and spelled out in KSR_OpisPlatnosci. For example, a card payment
    /// stores 2 in KSR_FormaPlatnosci. An unlisted form instead sets KSR_PlatnoscInna to 1 and puts
    /// its name in KSR_OpisPlatnosci.
    /// </summary>
    private static XlTableDoc T_KS_PartialPayments() => OptimaDocBuilder.Table(
        "KS_PartialPayments", "KSR",
        "Tabela przechowuje dane z pliku XML, które dotyczą zapłat częściowych i które są przekazywane w lokalizacji /Faktura/Fa/Platnosc/ZaplataCzesciowa.",
        "Tabela przechowuje dane z pliku XML, które dotyczą zapłat częściowych i które są przekazywane w lokalizacji\n/Faktura/Fa/Platnosc/ZaplataCzesciowa.",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSR_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSR_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli KS_Documents", "", ""),
            OptimaDocBuilder.C("KSR_KwotaZaplatyCzesciowej", "decimal(18,2)", "Kwota zapłaty częściowej", "", ""),
            OptimaDocBuilder.C("KSR_DataZaplatyCzesciowej", "datetime", "Data zapłaty częściowej, jeśli do wystawienia faktury płatność\nczęściowa została dokonana", "", ""),
            OptimaDocBuilder.C("KSR_FormaPlatnosci", "tinyint", "Kolumna dodana w wersji 2025.2.3. Forma płatności:\n1 - gotówka\n2 - karta\n3 - bon\n4 - czek\n5 - kredyt\n6 - przelew\n7 - mobilna", "", ""),
            OptimaDocBuilder.C("KSR_PlatnoscInna", "smallint", "Kolumna dodana w wersji 2025.2.3. Znacznik innej formy\npłatności:\n1 - inna forma płatności", "", ""),
            OptimaDocBuilder.C("KSR_OpisPlatnosci", "varchar(256)", "Kolumna dodana w wersji 2025.2.3. Doprecyzowanie innej formy\npłatności", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// A payment term can be documented in more than one way. KSP_TerminPlatnosci holds a fixed
    /// datetime and KSP_TerminPlatnosciOpis holds a text description. A relative term is split into
    /// three columns: KSP_Ilosc counts the time units as a smallint, KSP_Jednostka names the unit,
    /// and KSP_ZdarzeniePoczatkowe names the event the count starts from. For example, a term of 14
    /// days after delivery stores 14 in KSP_Ilosc, the day unit in KSP_Jednostka and the delivery
    /// event in KSP_ZdarzeniePoczatkowe. The description of KSP_TerminPlatnosci states when giving
    /// a date is not mandatory.
    /// </summary>
    private static XlTableDoc T_KS_PaymentDates() => OptimaDocBuilder.Table(
        "KS_PaymentDates", "KSP",
        "Tabela przechowuje dane z pliku XML , które dotyczą terminów płatności i które są przekazywane w lokalizacji /Faktura/Fa/Platnosc/TerminyPlatnosci .",
        "Tabela przechowuje dane z pliku XML , które dotyczą terminów płatności i które są przekazywane w lokalizacji\n/Faktura/Fa/Platnosc/TerminyPlatnosci .",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSP_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSP_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents", "", ""),
            OptimaDocBuilder.C("KSP_TerminPlatnosci", "datetime", "Data zdarzenia w okresie od 2016-07-01 do 2050-01-01;\nPodanie terminu płatności w formie daty nie jest\nobowiązkowe w przypadku podania terminu płatności na\nfakturze.", "", ""),
            OptimaDocBuilder.C("KSP_TerminPlatnosciOpis", "varchar(256)", "Opis terminu płatności", "", ""),
            OptimaDocBuilder.C("KSP_Ilosc", "smallint", "Kolumna dodana w wersji 2025.2.3. Wskazuje ilość\njednostek czasu od zdarzenia początkowego", "", ""),
            OptimaDocBuilder.C("KSP_Jednostka", "varchar(50)", "Kolumna dodana w wersji 2025.2.3. Wskazuje rodzaj\njednostek czasu od zdarzenia początkowego", "", ""),
            OptimaDocBuilder.C("KSP_ZdarzeniePoczatkowe", "varchar(256)", "Kolumna dodana w wersji 2025.2.3. Wskazuje zdarzenie\npoczątkowe, od którego liczony jest czas", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// One table holds addresses from three XML paths, and KSY_Type says which path a row came
    /// from: 0 for the source address, 1 for an intermediate address and 2 for the destination. A
    /// shipment that leaves one place, passes through two others and arrives at one destination is
    /// therefore stored as four rows with types 0, 1, 1 and 2. Rows are keyed by KSY_TransportId
    /// rather than a document id, and no relation is declared. KSY_GLN is varchar(13), matching the
    /// 13-digit length of a Global Location Number.
    /// </summary>
    private static XlTableDoc T_KS_ShipmentAddresses() => OptimaDocBuilder.Table(
        "KS_ShipmentAddresses", "KSY",
        "Tabela przechowuje dane z pliku XML, które dotyczą adresów wysyłki i które są przekazywane w lokalizacji /Faktura/Fa/WarunkiTransakcji/Transport/WysylkaZ, /Faktura/Fa/WarunkiTransakcji/Transport/WysylkaPrzez, /Faktura/Fa/WarunkiTransakcji/Transport/WysylkaDo.",
        "Tabela przechowuje dane z pliku XML, które dotyczą adresów wysyłki i które są przekazywane w lokalizacji\n/Faktura/Fa/WarunkiTransakcji/Transport/WysylkaZ, /Faktura/Fa/WarunkiTransakcji/Transport/WysylkaPrzez,\n/Faktura/Fa/WarunkiTransakcji/Transport/WysylkaDo.",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSY_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSY_TransportId", "int", "Id transportu", "", ""),
            OptimaDocBuilder.C("KSY_Type", "tinyint", "Rodzaj adresu:\n0 - adres źródłowy - \"wysyłka z\"\n1 - adresy pośrednie - \"wysyłka przez\"\n2 - adres docelowy - \"wysyłka do\"", "", ""),
            OptimaDocBuilder.C("KSY_KodKraju", "varchar(5)", "Kod Kraju [Country Code] wysyłki", "", ""),
            OptimaDocBuilder.C("KSY_Adres", "varchar(512)", "Adres wysyłki", "", ""),
            OptimaDocBuilder.C("KSY_GLN", "varchar(13)", "Globalny Numer Lokalizacyjny [Global Location Number]", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// This is the smallest KSeF table in the file, with three columns. KSS_NumerWZ holds the
    /// numbers of the warehouse release documents tied to the invoice, as text of up to 256
    /// characters. The tie to KS_Documents through KSS_DocumentId appears only in that column's
    /// description, because the relation list passed here is empty. No index is declared either.
    /// </summary>
    private static XlTableDoc T_KS_SORDocuments() => OptimaDocBuilder.Table(
        "KS_SORDocuments", "KSS",
        "Tabela przechowuje dane z pliku XML, na podstawie których wystawiono fakturę i które są przekazywane w lokalizacji /Faktura/Fa/WZ",
        "Tabela przechowuje dane z pliku XML, na podstawie których wystawiono fakturę i które są przekazywane w lokalizacji\n/Faktura/Fa/WZ",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSS_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSS_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli KS_Documents", "", ""),
            OptimaDocBuilder.C("KSS_NumerWZ", "varchar(256)", "Numery dokumentów magazynowych WZ (wydanie na zewnątrz)\nzwiązane z fakturą", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// The table declares 19 columns. Apart from KSM_Id, KSM_DocumentId, the admission date
    /// KSM_NSTDataDopuszczenia and the invoice row number KSM_NSTNrWierszaFa, all 15 remaining
    /// columns are varchar(256). As a result, values such as the production year and the mileage
    /// are stored as text rather than numbers. Each of those descriptions depends on field P_22
    /// being "1". Some of them also narrow the case to land vehicles, watercraft or aircraft under
    /// the cited statute. They say whether a value must or may be given.
    /// </summary>
    private static XlTableDoc T_KS_TransportMeans() => OptimaDocBuilder.Table(
        "KS_TransportMeans", "KSM",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji /Faktura/Fa/Adnotacje/NoweSrodkiTransportu",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji\n/Faktura/Fa/Adnotacje/NoweSrodkiTransportu",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSM_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSM_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents", "", ""),
            OptimaDocBuilder.C("KSM_NSTDataDopuszczenia", "datetime", "Jeśli pole P_22 równa się \"1\" - należy podać datę\ndopuszczenia nowego środka transportu do użytku", "", ""),
            OptimaDocBuilder.C("KSM_NSTNrWierszaFa", "int", "Numer wiersza faktury, w którym wykazano dostawę nowego\nśrodka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTMarka", "varchar(256)", "Jeśli pole P_22 równa się \"1\" można podać markę nowego\nśrodka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTModel", "varchar(256)", "Jeśli pole P_22 równa się \"1\" można podać model nowego\nśrodka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTKolor", "varchar(256)", "Jeśli pole P_22 równa się \"1\" można podać kolor nowego\nśrodka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTNrRej", "varchar(256)", "Jeśli pole P_22 równa się \"1\" można podać numer\nrejestracyjny nowego środka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTRokProd", "varchar(256)", "Jeśli pole P_22 równa się \"1\" można podać rok produkcji\nnowego środka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTPrzebieg", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy pojazdów\nlądowych, o których mowa w art. 2 pkt 10 lit. a ustawy -\nnależy podać przebieg pojazdu", "", ""),
            OptimaDocBuilder.C("KSM_NSTVIN", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy pojazdów\nlądowych, o których mowa w art. 2 pkt 10 lit. a ustawy -\nmożna podać numer VIN", "", ""),
            OptimaDocBuilder.C("KSM_NSTNrNadwozia", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy pojazdów\nlądowych, o których mowa w art. 2 pkt 10 lit. a ustawy -\nmożna podać numer nadwozia", "", ""),
            OptimaDocBuilder.C("KSM_NSTNrPodwozia", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy pojazdów\nlądowych, o których mowa w art. 2 pkt 10 lit. a ustawy -\nmożna podać numer podwozia", "", ""),
            OptimaDocBuilder.C("KSM_NSTNrRamy", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy pojazdów\nlądowych, o których mowa w art. 2 pkt 10 lit. a ustawy -\nmożna podać numer ramy", "", ""),
            OptimaDocBuilder.C("KSM_NSTTyp", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy pojazdów\nlądowych, o których mowa w art. 2 pkt 10 lit. a ustawy -\nmożna podać typ nowego środka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTPlywGodzRobocze", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy jednostek\npływających, o których mowa w art. 2 pkt 10 lit. b ustawy,\noraz statków powietrznych, o których mowa w art. 2 pkt 10\nlit. c ustawy, należy podać liczbę godzin roboczych używania\nnowego środka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTNrKadluba", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy jednostek\npływających, o których mowa w art. 2 pkt 10 lit. b ustawy,\nmożna podać numer kadłuba nowego środka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTPowGodzRobocze", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy statków\npowietrznych, o których mowa w art. 2 pkt 10 lit. c ustawy,\nnależy podać liczbę godzin roboczych używania nowego\nśrodka transportu", "", ""),
            OptimaDocBuilder.C("KSM_NSTNrFabryczny", "varchar(256)", "Jeśli pole P_22 równa się \"1\" a dostawa dotyczy statków\npowietrznych, o których mowa w art. 2 pkt 10 lit. c ustawy,\nmożna podać numer fabryczny nowego środka transportu", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// The table repeats one pattern for both the transport kind and the cargo: a coded column, a
    /// smallint flag where 1 means "other", and a varchar(50) text for that other case. For
    /// example, a transport kind that is not in the code list sets
    /// KSN_WarunkiTransakcjiTransportInny to 1 and describes the kind in
    /// KSN_WarunkiTransakcjiOpisInnegoTransportu. The carrier can be identified by a NIP number, by
    /// an EU prefix and number, or by a country code with another tax id. When it has no tax id at
    /// all, the KSN_WarunkiTransakcjiPrzewoznikBrakID bit is set to 1.
    /// </summary>
    private static XlTableDoc T_KS_Transports() => OptimaDocBuilder.Table(
        "KS_Transports", "KSN",
        "Tabela dotyczy transportu i przechowuje dane z pliku XML, które są przekazywane w lokalizacji /Faktura/Fa/WarunkiTransakcji/Transport.",
        "Tabela dotyczy transportu i przechowuje dane z pliku XML, które są przekazywane w lokalizacji\n/Faktura/Fa/WarunkiTransakcji/Transport.",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSN_Id", "int", "Id rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSN_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do\ntabeli KS_Documents", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiRodzajTransportu", "tinyint", "Rodzaj zastosowanego transportu\nw przypadku dokonanej dostawy towarów", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiTransportInny", "smallint", "Znacznik innego rodzaju transportu: 1 - inny\nrodzaj transportu", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiOpisInnegoTransportu", "varchar(50)", "Opis innego rodzaju transportu", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikNIP", "varchar(13)", "Identyfikator podatkowy NIP", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikKodUE", "varchar(5)", "Kod (prefiks) nabywcy VAT UE", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikNrUE", "varchar(13)", "Numer Identyfikacyjny VAT kontrahenta UE", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikKodKraju", "varchar(5)", "Kod Kraju [Country Code] przewoźnika", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikNrID", "varchar(50)", "Identyfikator podatkowy inny", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikBrakID", "bit", "Podmiot nie posiada identyfikatora\npodatkowego: 1- tak", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikNazwa", "varchar(512)", "Pełna nazwa przewoźnika", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikAdres", "varchar(512)", "Adres przewoźnika", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiPrzewoznikGLN", "varchar(13)", "Globalny Numer Lokalizacyjny [Global\nLocation Number] przewoźnika", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiNrZleceniaTransportu", "varchar(256)", "Numer zlecenia transportu", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiOpisLadunku", "tinyint", "Opis ładunku np. ilość paczek/palet, waga", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiLadunekInny", "smallint", "Znacznik innego ładunku: 1 - inny ładunek", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiOpisInnegoLadunku", "varchar(50)", "Opis innego ładunku", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiJednostkaOpakowania", "varchar(256", "Jednostka opakowania", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiDataGodzRozpTransportu", "datetime", "Data i godzina rozpoczęcia transportu", "", ""),
            OptimaDocBuilder.C("KSN_WarunkiTransakcjiDataGodzZakTransportu", "datetime", "Data i godzina zakończenia transportu", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// KSW_Status alternates between failures and progress. The even codes 0, 2 and 4 record an
    /// error before download or first open, before the user's first open, and before processing.
    /// The odd codes 1, 3 and 5 record a document that is not yet opened, one the user has read,
    /// and one that has been processed into a generated document. For example, a file that failed
    /// while being processed carries 4. KSW_Archival is a bit that marks archived rows. The only
    /// declared relation goes to DF_ConfAPDictionary through KSW_APDId.
    /// </summary>
    private static XlTableDoc T_KS_WorkAPProcess() => OptimaDocBuilder.Table(
        "KS_WorkAPProcess", "KSW",
        "Tabela przechowuje dane, które dotyczą przeprocesowanych dokumentów KSeF.",
        "Tabela przechowuje dane, które dotyczą przeprocesowanych dokumentów KSeF.",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("KSW_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("KSW_APDId", "int", "ID punktu konfiguracyjnego – relacja do tabeli\nDF_ConfAPDictionary", "", ""),
            OptimaDocBuilder.C("KSW_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents", "", ""),
            OptimaDocBuilder.C("KSW_CreateDate", "datetime", "Data wczytania pliku w Comarch BPM", "", ""),
            OptimaDocBuilder.C("KSW_OperatorId", "int", "ID operatora dodającego dokumenty, relacja do tabeli\ndo.DF_ConfOSDictionary", "", ""),
            OptimaDocBuilder.C("KSW_Status", "tinyint", "Status procesowanego pliku:\n0 – błąd przed pobraniem lub pierwszym otwarciem\ndokumentu KSeF\n1 – dokument KSeF nie został otworzony przez użytkownika\n2 – błąd przed pierwszym otwarciem dokumentu KSeF przez\nużytkownika\n3 – dokument KSeF odczytany przez użytkownika\n4 – błąd przed przeprocesowaniem pliku (generowaniem\ndokumentu BPM)\n5 - dokument przeprocesowany w Comarch BPM\n(wygenerowany dokument BPM)", "", ""),
            OptimaDocBuilder.C("KSW_Archival", "bit", "Czy rekord archiwalny", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfAPDictionary", "KS_WorkAPProcess", "1:MANY", "APD_ID = KSW_APDId")
        },
        "do"
    );

    /// <summary>
    /// Each row records the share of documents that moved from the stage named in LS_NameSource to
    /// the stage named in LS_NameSink, for one workflow instance in LS_DSHId. Its description says
    /// that rows sharing the same LS_DSHId and LS_NameSource should add up to 100. For example, if
    /// 70 percent of documents go to one target stage and the rest to another, the two rows hold 70
    /// and 30. LS_CreateDate records when the statistics were calculated. Two 1:MANY relations link
    /// LS_DSHId to DF_ConfDSHead and LS_DCDId to DF_ConfOSDictionary.
    /// </summary>
    private static XlTableDoc T_LE_OrderStages() => OptimaDocBuilder.Table(
        "LE_OrderStages", "LS",
        "",
        "",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("LS_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("LS_DSHId", "int", "Relacja do instancji typu obiegu DF_ConfDSHead", "", ""),
            OptimaDocBuilder.C("LS_NameSource", "varchar(255)", "Nazwa etapu, z którego dokument jest przekazywany", "", ""),
            OptimaDocBuilder.C("LS_NameSink", "varchar(255)", "Nazwa etapu docelowego, do którego dokument został przekazany", "", ""),
            OptimaDocBuilder.C("LS_PredictionValue", "int", "Wartość procentowa o ilości dokumentów przekazanych do etapu\ndocelowego. W przypadku, gdy dla jednego LS_DSHId i LS_NameSource\njest kilka pozycji, wartości prezentowane w LS_PredictionValue powinny\nwynosić 100.", "", ""),
            OptimaDocBuilder.C("LS_DCDId", "int", "Relacja do słownika działów i pracowników – DF_ConfOSDictionary", "", ""),
            OptimaDocBuilder.C("LS_CreateDate", "datetime", "Data i godzina obliczenia statystyk", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfDSHead", "LE_OrderStages", "1:MANY", "DSH_ID = LS_DSHId"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "LE_OrderStages", "1:MANY", "DCD_ID = LS_DCDId")
        },
        "do"
    );

    /// <summary>
    /// Here the two description strings differ: the first is a short label and the second is a full
    /// sentence. The relations are listed from LG_Head's side to LG_Languages and to LG_WorkUser.
    /// The same pairs appear again in those tables' own lists, so each pair is declared twice
    /// across the file. LHD_Culture is varchar(5), which fits a culture name of the language-region
    /// form such as "pl-PL". LHD_Name is capped at 30 characters.
    /// </summary>
    private static XlTableDoc T_LG_Head() => OptimaDocBuilder.Table(
        "LG_Head", "LHD",
        "słownik języków obcych", "Tabela przechowuje listę języków dostępnych w aplikacji",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("LHD_ID", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("LHD_Name", "varchar(30)", "Nazwa języka", "", ""),
            OptimaDocBuilder.C("LHD_Culture", "varchar(5)", "Kultura języka", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("LG_Head", "LG_Languages", "1:MANY", "LHD_ID = LGS_LHDId"),
            OptimaDocBuilder.R("LG_Head", "LG_WorkUser", "1:MANY", "LHD_ID = LGU_LHDId")
        },
        "do"
    );

    /// <summary>
    /// Only LGS_LHDId carries isPk: true here; LGS_Key is described as unique but is not flagged as
    /// a key. LGS_Phrase is nvarchar(2000), so translated text is stored as Unicode of up to 2000
    /// characters. LGS_Type separates the kinds of text: 1 marks a phrase outside the dictionaries,
    /// and 2 marks a dictionary translation such as a stage or control name. The table's only
    /// relation points back to LG_Head.
    /// </summary>
    private static XlTableDoc T_LG_Languages() => OptimaDocBuilder.Table(
        "LG_Languages", "LGS",
        "tabela z definicją języków obcych", "Tabela przechowująca tłumaczenia",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("LGS_LHDId", "int", "Relacja do słownika języków obcych – LG_Head", "", "", isPk: true),
            OptimaDocBuilder.C("LGS_Key", "varchar(100)", "Unikalny klucz tłumaczonej frazy", "", ""),
            OptimaDocBuilder.C("LGS_Phrase", "nvarchar(2000)", "Tłumaczenie", "", ""),
            OptimaDocBuilder.C("LGS_Type", "int", "1 – tłumaczenie frazy nie słownikowej\n2 – Tłumaczenie słownikowe (nazwy etapów, kontrolek, …)", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("LG_Head", "LG_Languages", "1:MANY", "LHD_ID = LGS_LHDId")
        },
        "do"
    );

    /// <summary>
    /// The table has just two columns. LGU_DCDId is the flagged key, so the table documents one
    /// default language per operator, and LGU_LHDId names that language in LG_Head. Its two
    /// relations point to DF_ConfOSDictionary and LG_Head, both as 1:MANY. The pairing of its two
    /// description strings differs from the other tables, with the second beginning with a line
    /// break.
    /// </summary>
    private static XlTableDoc T_LG_WorkUser() => OptimaDocBuilder.Table(
        "LG_WorkUser", "LGU",
        "tabela, w której określony jest domyślny język", "użytkownika\nTabela przechowuje informację o domyślnym języku operatora",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("LGU_DCDId", "int", "ID operatora - relacja do słownika użytkowników DF_ConfOSDictionary", "", "", isPk: true),
            OptimaDocBuilder.C("LGU_LHDId", "int", "ID nagłówka języka – relacja do tabeli LG_Head", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfOSDictionary", "LG_WorkUser", "1:MANY", "DCD_ID = LGU_DCDId"),
            OptimaDocBuilder.R("LG_Head", "LG_WorkUser", "1:MANY", "LHD_ID = LGU_LHDId")
        },
        "do"
    );

    /// <summary>
    /// MDS_LoggedInDCDId is the flagged key, so the table documents one session row per logged-in
    /// operator. The authentication token and the authorisation token are each a uniqueidentifier
    /// with its own expiration datetime, so the two can expire at different times.
    /// MDS_LastActivityTime records the operator's last activity. MDS_SGUID links the row to the
    /// session created at login, but only through its description, because no relation is declared.
    /// </summary>
    private static XlTableDoc T_MD_Sessions() => OptimaDocBuilder.Table(
        "MD_Sessions", "MDS",
        "Tabela przechowuje informacje potrzebne do logowania do Repozytorium w ramach utworzonej sesji użytkownika zalogowanego do BPM",
        "Tabela przechowuje informacje potrzebne do logowania do Repozytorium w ramach utworzonej sesji użytkownika\nzalogowanego do BPM",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("MDS_LoggedInDCDId", "int", "ID zalogowanego operatora", "", "", isPk: true),
            OptimaDocBuilder.C("MDS_AuthenticationToken", "uniqueidentifier", "Unikalny token uwierzytelniający", "", ""),
            OptimaDocBuilder.C("MDS_AuthenticationToken_ExpirationDate", "datetime", "Data wygaśnięcia tokenu uwierzytelniającego", "", ""),
            OptimaDocBuilder.C("MDS_AuthorisationToken", "uniqueidentifier", "Unikalny token autoryzacyjny", "", ""),
            OptimaDocBuilder.C("MDS_AuthorisationToken_ExpirationDate", "datetime", "Data wygaśnięcia tokenu autoryzacyjnego", "", ""),
            OptimaDocBuilder.C("MDS_LastActivityTime", "datetime", "Data ostatniej aktywności", "", ""),
            OptimaDocBuilder.C("MDS_SGUID", "uniqueidentifier", "Relacja do sesji utworzonej podczas logowania", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );

    /// <summary>
    /// The table has the same shape as KS_Errors: an id, a configuration point, a creation date, an
    /// operator id and an nvarchar(max) message. It records mailbox errors instead of KSeF errors.
    /// The one 1:MANY relation joins DF_ConfAPDictionary.APD_ID to MLE_APDId, so one configuration
    /// point can own many error rows. MLE_OperatorId has no relation entry.
    /// </summary>
    private static XlTableDoc T_ML_Errors() => OptimaDocBuilder.Table(
        "ML_Errors", "MLE",
        "Tabela przechowuje informację o błędach które wystąpiły podczas współpracy ze skrzynką pocztową",
        "Tabela przechowuje informację o błędach które wystąpiły podczas współpracy ze skrzynką pocztową",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("MLE_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("MLE_APDId", "int", "Relacja do słownika elementów punktu konfiguracyjnego -\nDF_ConfAPDictionary", "", ""),
            OptimaDocBuilder.C("MLE_CreateDate", "datetime", "Data powstania błędu", "", ""),
            OptimaDocBuilder.C("MLE_OperatorId", "int", "Identyfikator operatora", "", ""),
            OptimaDocBuilder.C("MLE_Message", "nvarchar(max)", "Treść komunikatu", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_ConfAPDictionary", "ML_Errors", "1:MANY", "APD_ID = MLE_APDId")
        },
        "do"
    );

    /// <summary>
    /// MLA_Content uses the image column type to store the attachment's raw bytes. MLA_Position
    /// gives the attachment's place in the message's attachment list. MLA_AngleOfRotation holds a
    /// display rotation of 0, 90, 180 or 270 degrees, so a sideways scan shown upright might store
    /// 90. The link from MLA_MailId to ML_Mails appears only in that column's description, because
    /// the relation list is empty. MLA_Archival is a bit that marks archived rows.
    /// </summary>
    private static XlTableDoc T_ML_Mail_Attachments() => OptimaDocBuilder.Table(
        "ML_Mail_Attachments", "MLA",
        "Tabela przechowuje informacje o załącznikach przesłanych w wiadomościach e-mail",
        "Tabela przechowuje informacje o załącznikach przesłanych w wiadomościach e-mail",
        new XlColumnDoc[] {
            OptimaDocBuilder.C("MLA_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("MLA_MailId", "int", "Id wiadomości e-mail w której dostarczono załącznik, relacja do tabeli\ndo.ML_Mails", "", ""),
            OptimaDocBuilder.C("MLA_FIleName", "nvarchar(255)", "Nazwa załącznika", "", ""),
            OptimaDocBuilder.C("MLA_Content", "image", "Zawartość binarna załącznika", "", ""),
            OptimaDocBuilder.C("MLA_Position", "int", "Pozycja załącznika na liście załączników wiadomości e-mail", "", ""),
            OptimaDocBuilder.C("MLA_AngleOfRotation", "int", "Kąt obrotu wyświetlonego załącznika, wyświetlany w stopniach (90, 180,\n270, 0)", "", ""),
            OptimaDocBuilder.C("MLA_Archival", "bit", "Czy rekord archiwalny", "", "")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do"
    );
}
