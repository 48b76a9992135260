/*
 * Describes five database tables as documentation data: automation settings, binary data,
 * declaration definitions, retail staff functions and per-diem rates. Each private static method
 * builds one table's description with a single OptimaDocBuilder.Table call. That call takes the
 * table name, the column prefix, a description, a note, an ordered array of column entries from C,
 * an array of index entries from I, a list of relation tuples and the schema text "CDN". The
 * methods share no state. Each one is expression-bodied, so every call runs the builder again
 * rather than reusing an earlier result.
 */
using System;

namespace SqlManager.Docs;

internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// Describes the CrmAutomatyWind configuration table, and every call rebuilds the whole
    /// description. In each C entry the arguments are name, SQL type, description, constraint text,
    /// default text, and a flag that is true only for CrAK_CrakID, the sole column of the primary
    /// index. The default text repeats the value inside DEFAULT(...); for example, CrAK_TypAutomatu
    /// has "DEFAULT(0)" and default "0". In I, the two flags follow the PRIMARY and UNIQUE words of
    /// the kind text. OneAutomatForDatabase is unique over CrAK_BazId plus CrAK_TypAutomatu, so
    /// each base can have at most one row per automat type. The single R entry links Bazy to this
    /// table as 1:MANY through Baz_BazID = CrAK_BazID.
    /// </summary>
    private static XlTableDoc T_CrmAutomatyWind() => OptimaDocBuilder.Table("CrmAutomatyWind", "CrAK", "Tabela danych konfiguracyjnych dla automatu windykacji CRM", "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie", new XlColumnDoc[]
        {
            OptimaDocBuilder.C("CrAK_CrakID", "INTEGER", "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
            OptimaDocBuilder.C("CrAK_TypAutomatu", "TINYINT", "0 - automat windykacji; 1 - automat faktur cyklicznych; 2 - automat przypomnień CRM; 3 - automat zleceń cyklicznych; 5 - automat wysyłki faktur", "NOT NULL CONSTRAINT DF_CrAK_TypAutomatu DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("CrAK_Aktywny", "TINYINT", "Czy automat jest włączony dla danej bazy", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_BazId", "INTEGER", "Identyfikator bazy", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_OpeId", "INTEGER", "Identyfikator operatora logowanego do Optimy", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_OpeParams", "NVARCHAR(512)", "Hasło operatora logowanego do Optimy", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_KwotaMin", "DECIMAL(15,2)", "Minimalna kwota zaległości", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_TerminPlatnosciTyp", "TINYINT", "Realizuj windykację wg: terminu realizacji/terminu płatności 0-wg: terminu realizacji; 1-wg terminu płatności", "NOT NULL CONSTRAINT DF_CrAK_TerminPlatnosciTyp DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("CrAK_DniPrzedTerminem", "INTEGER", "Informacje o płatnościach z [x ] dni przed terminem realizacji", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_Mail", "TINYINT", "Generowanie e-mail", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_MailGodzinaAkcji", "DATETIME", "Godzina generowania e-mail", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_MailKontoId", "INTEGER", "Konto e-Mail, z którego będą wysyłane maile", "", "", false),
            OptimaDocBuilder.C("CrAK_MailWysylka", "TINYINT", "0 - zapisz e-mail do roboczych; 1 - wyślij e-mail", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_Crm", "TINYINT", "Generowanie zadań CRM", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_CrmGodzinaAkcji", "DATETIME", "Godzina generowania zadań CRM", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_CrmOpiekunMode", "TINYINT", "Opiekun zadania:\n0 - opiekun kontrahenta\n1 - wskazany operator/pracownik", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_CrmOpiekunTyp", "SMALLINT", "Typ opiekuna (pracownik, operator)\n3 - pracownik (CDN.PracIdx)\n8 - operator (CDN.Operatorzy w bazie konfiguracyjnej)", "", "", false),
            OptimaDocBuilder.C("CrAK_CrmOpiekunId", "INTEGER", "Identyfikator opiekuna", "", "", false),
            OptimaDocBuilder.C("CrAK_CrmZadanieTerminCo", "INTEGER", "Ustaw termin realizacji zadań CRM co: [… ] minut", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_CRMZadanieGodzinaOd", "DATETIME", "Rozpocznij od godz.", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_CRMZadanieGodzinaDo", "DATETIME", "Zakończ o godz.", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_CrmZadaniePrzypomnienie", "TINYINT", "Czy ustawiać przypomnienie na zadaniu", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_CrmZadanieCzasPrzypomnienia", "INTEGER", "Czas przypomnienia", "", "", false),
            OptimaDocBuilder.C("CrAK_BlokadaSprzedazy", "TINYINT", "Generowanie zadań CRM", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_BlokadaSprGodzinaAkcji", "DATETIME", "Godzina generowania zadań CRM", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_BlokadaSprKwotaMin", "DECIMAL(15,2)", "Minimalna kwota przeterminowanego zadłużenia, przy której można założyć blokadę sprzedaży", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_PonaglenieZaplaty", "TINYINT", "Generowanie ponaglenia zapłaty", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_PonZapGodzinaAkcji", "DATETIME", "Godzina generowania ponaglenia zapłaty", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_PonZapOdsetkiTyp", "INT", "Sposób naliczania odsetek 1-odsetki ustawowe; 2-odsetki indywidualne", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_PonZapOdsetkiStopa", "DECIMAL( 7,2)", "Wielkość odsetek indywidualnych", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_PonZapOdsetkiPodatkoweProg", "DECIMAL(15,2)", "Próg odsetek podatkowych dla ponaglenia zapłaty", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_PonZapOdsetkiGenerujPlatnosc", "TINYINT", "Czy generować płatności dla odsetek ponaglenia zapłaty", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_PonZapOdsetkiFormaPlatnosciId", "INTEGER", "Identyfikator formy płatności dla odsetek ponaglenia zapłaty", "", "", false),
            OptimaDocBuilder.C("CrAK_PonZapOdsetkiTerminPlatDni", "INT", "Termin płatności dla odsetek ponaglenia zapłaty", "NOT NULL", "", false),
            OptimaDocBuilder.C("CrAK_Sms", "TINYINT", "Wysyłka SMS", "NOT NULL CONSTRAINT DF_CrAK_Sms DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("CrAK_SmsGodzinaAkcji", "DATETIME", "Godzina wysyłania SMS", "NOT NULL CONSTRAINT DF_CrAK_SmsGodzinaAkcji DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("CrAK_SmsWysylka", "TINYINT", "0 - zapisz sms do roboczych; 1 - wyślij natychmiast", "NOT NULL CONSTRAINT DF_CrAK_SmsWysylka DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("CrAK_FaCyklGenDok", "TINYINT", "Generowanie faktur cyklicznych", "NOT NULL CONSTRAINT DF_CrAK_FaCyklGenDok DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("CrAK_FaCyklGenDokGodzinaAkcji", "DATETIME", "Godzina generowania dokumentów", "NOT NULL CONSTRAINT DF_CrAK_FaCyklGenDokGodzinaAkcji DEFAULT(0)", "0", false),
            OptimaDocBuilder.C("CrAK_ZleceniaCyklGenDokGodzinaAkcji", "DATETIME", "Godzina generowania dokumentów", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkPobierajUstawieniaDomyslne", "TINYINT", "Podczas edycji zadania pobieraj ustawienia z konfiguracji", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkPrzypomnieniaGodzinaAkcji", "DATETIME", "Godzina generowania przypomnień", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkPrzypomnieniaMailCzasPrzypomnienia", "INTEGER", "Czas przypomnienia dla e-mail", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkPrzypomnieniaSmsCzasPrzypomnienia", "INTEGER", "Czas przypomnienia dla SMS", "", "", false),
            OptimaDocBuilder.C("CrAK_MailSzablonId", "INTEGER", "Szablon domyslny dla e-maila", "", "", false),
            OptimaDocBuilder.C("CrAK_SmsSzablonId", "INTEGER", "Szablon domyslny dla sms przypominającego", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkOpePobierajUstawieniaDomyslne", "TINYINT", "Podczas edycji zadania pobieraj ustawienia z konfiguracji", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkOpePrzypomnieniaMailCzasPrzypomnienia", "INTEGER", "Czas przypomnienia dla e-mail", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkOpePrzypomnieniaSmsCzasPrzypomnienia", "INTEGER", "Czas przypomnienia dla SMS", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkOpeMailSzablonId", "INTEGER", "Szablon domyslny dla e-maila", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkOpeSmsSzablonId", "INTEGER", "Szablon domyslny dla sms przypominającego", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkOpeSms", "INTEGER", "SMS jako medium przypomnienia", "", "", false),
            OptimaDocBuilder.C("CrAK_CrkOpeMail", "INTEGER", "e-mail jako medium przypomnienia", "", "", false),
            OptimaDocBuilder.C("CrAK_IwdEksport", "TINYINT", "Eksport IWD", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdEksport_Kiedy", "INTEGER", "W jakie dni ma być wykonywany eksport", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdEksport_Od", "DATETIME", "Godzina rozpoczęcia eksportowania pakietów IWD", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdEksport_Do", "DATETIME", "Godzina zakończenia eksportowania pakietów IWD", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdEksport_Co", "INTEGER", "Co jaki czas ma być wykonywana operacja", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdEksport_ZaOkres", "INTEGER", "Zakres eksportowanych dokumentów", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdEksport_RodzajeDok", "VARCHAR(1024)", "Rodzaje eksportowanych dokumentów", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdImport", "TINYINT", "Eksport IWD", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdImport_Od", "DATETIME", "Godzina rozpoczęcia pobierania pakietów IWD", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdImport_Do", "DATETIME", "Godzina zakończenia pobierania pakietów IWD", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdImport_Co", "INTEGER", "Co jaki czas ma być wykonywana operacja", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_IwdImport_UsuwanieRaportow_Co", "INTEGER", "Co ile dni ma być wykonywane usuwanie raportów importu IWD, zapisanych w bazie", "NULL", "", false),
            OptimaDocBuilder.C("CrAK_WydrukFaTyp", "INTEGER", "Typ wydruku FA", "", "", false),
            OptimaDocBuilder.C("CrAK_WydrukFaId", "INTEGER", "Identyfikator wydruku faktury", "", "", false),
            OptimaDocBuilder.C("CrAK_WydrukFaWalTyp", "INTEGER", "Typ wydruku FA", "", "", false),
            OptimaDocBuilder.C("CrAK_WydrukFaWalId", "INTEGER", "Identyfikator wydruku faktury", "", "", false),
            OptimaDocBuilder.C("CrAK_OpeZalId", "INTEGER", "", "", "", false),
            OptimaDocBuilder.C("CrAK_TS_Zal", "DATETIME", "", "NOT NULL CONSTRAINT DF_CrAK_TS_Zal DEFAULT(GetDate())", "GetDate()", false),
            OptimaDocBuilder.C("CrAK_OpeZalKod", "VARCHAR(20)", "", "NOT NULL CONSTRAINT DF_CrAK_OpeZalKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CrAK_OpeZalNazwisko", "NVARCHAR(50)", "", "NOT NULL CONSTRAINT DF_CrAK_OpeZalNazwisko DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CrAK_OpeModId", "INTEGER", "", "", "", false),
            OptimaDocBuilder.C("CrAK_TS_Mod", "DATETIME", "", "NOT NULL CONSTRAINT DF_CrAK_TS_Mod DEFAULT(GetDate())", "GetDate()", false),
            OptimaDocBuilder.C("CrAK_OpeModKod", "VARCHAR(20)", "", "NOT NULL CONSTRAINT DF_CrAK_OpeModKod DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CrAK_OpeModNazwisko", "NVARCHAR(50)", "", "NOT NULL CONSTRAINT DF_CrAK_OpeModNazwisko DEFAULT('')", "''", false),
            OptimaDocBuilder.C("CrAK_StaZalId", "INTEGER", "", "", "", false),
            OptimaDocBuilder.C("CrAK_StaModId", "INTEGER", "", "", "", false),
        }, new XlIndexDoc[]
        {
            OptimaDocBuilder.I("CrAK_Primary", true, true, "PRIMARY UNIQUE", "Klucz podstawowy", "CrAK_CrakID"),
            OptimaDocBuilder.I("OneAutomatForDatabase", false, true, "UNIQUE NONCLUSTERED", "Klucz unikalny (baza i typ automatu)", "CrAK_BazId", "CrAK_TypAutomatu"),
        }, new[]
        {
            OptimaDocBuilder.R("Bazy", "CrmAutomatyWind", "1:MANY", "Baz_BazID = CrAK_BazID"),
        }, "CDN");

    /// <summary>
    /// Describes the DaneBinarne table. DAB_DABID is the identity key and the only column whose
    /// last C flag is true. DAB_RozmiarWartosci is marked "COMPUTED|INTEGER", and its constraint
    /// slot holds the expression DATALENGTH(DAB_WARTOSC) rather than a constraint, so it gives the
    /// stored byte length of DAB_Wartosc. DAB_Rozmiar is a separate column for the file size. Of
    /// the three indexes, only DAB_Primary has both flags set. DABKeyNazwa orders by DAB_Nazwa and
    /// then DAB_DABID. The relation list is an empty array of the four-field tuple, so no relation
    /// is declared for this table.
    /// </summary>
    private static XlTableDoc T_DaneBinarne() => OptimaDocBuilder.Table("DaneBinarne", "DAB", "Dane binarne", "", new XlColumnDoc[]
    {
        OptimaDocBuilder.C("DAB_DABID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("DAB_MagazynDanych", "TINYINT", "MagazynDanych\n0 - SQL\n1 - iBard24", "NOT NULL CONSTRAINT DF_DAB_MagazynDanych DEFAULT(1)", "1", false),
        OptimaDocBuilder.C("DAB_MagazynDanychId", "VARCHAR(20)", "Dodatkowe Id związane z przechowywaniem danych", "", "", false),
        OptimaDocBuilder.C("DAB_Typ", "INTEGER", "Typ\nNULL - jeżeli dana binarna dodana z poziomu atrybutu\n1 - jeżeli dodano na dokumencie w module serwis\n2 - jeżeli dodano na dokumencie w module obieg dokumentów (dok.firmowy)\n9 - załącznik maila\n10 - załączik maila\n12 - pliki z webserwisów\n15 - mail do wysłania w formacie msg", "", "", false),
        OptimaDocBuilder.C("DAB_Flaga", "INTEGER", "Flaga\nNULL - brak dodatkowych informacji (domyślne)\n1 - plik podpisany cyfrowo", "", "", false),
        OptimaDocBuilder.C("DAB_TwAID", "INTEGER", "Klucz obcy do TwrAtrybuty\n0 = jezeli w polu Typ = NULL\n\nID kolejne, dla binariów kojarzonych z dokukmentem np w OBD", "NOT NULL", "", false),
        OptimaDocBuilder.C("DAB_Wartosc", "IMAGE", "Dane binarne, w zależności od rozmiaru pliku dane mogą być skompresowane w formacie ZIP", "", "", false),
        OptimaDocBuilder.C("DAB_Rozmiar", "INTEGER", "Rozmiar pliku", "", "", false),
        OptimaDocBuilder.C("DAB_RozmiarWartosci", "COMPUTED|INTEGER", "Rozmiar pola DAB_Wartosc w bajtach", "DATALENGTH(DAB_WARTOSC)", "", false),
        OptimaDocBuilder.C("DAB_NazwaPliku", "NVARCHAR(254)", "Nazwa pliku", "NOT NULL", "", false),
        OptimaDocBuilder.C("DAB_Nazwa", "NVARCHAR(128)", "Nazwa danej binarnej\n0 = jeżeli w polu Typ = NULL\n\nID kolejne, dla binariów kojarzonych z dokumentem np w OBD.", "", "", false),
        OptimaDocBuilder.C("DAB_Rozszerzenie", "NVARCHAR(4)", "Rozszerzenie pliku Aktualnie", "", "", false),
        OptimaDocBuilder.C("DAB_Sciezka", "NVARCHAR(255)", "Pełna ścieżka do pliku", "NOT NULL CONSTRAINT DF_DAB_Sciezka DEFAULT('')", "''", false),
        OptimaDocBuilder.C("DAB_Wersja", "NVARCHAR(20)", "Wersja pliku", "", "", false),
        OptimaDocBuilder.C("DAB_IBard24Id", "BIGINT", "Id pliku w IBard24", "", "", false),
        OptimaDocBuilder.C("DAB_IBard24LinkPrywatny", "NVARCHAR(512)", "Link prywatny do pliku na ibard24", "", "", false),
        OptimaDocBuilder.C("DAB_OpeZalID", "INTEGER", "Identyfikator operatora wprowadzającego daną binarną", "", "", false),
        OptimaDocBuilder.C("DAB_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
        OptimaDocBuilder.C("DAB_TS_Zal", "DATETIME", "Time Stamp wprowadzenia zapisu", "NOT NULL", "", false),
        OptimaDocBuilder.C("DAB_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego daną binarną", "", "", false),
        OptimaDocBuilder.C("DAB_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
        OptimaDocBuilder.C("DAB_TS_Mod", "DATETIME", "Time Stamp ostatniej modyfikacji zapisu", "NOT NULL", "", false),
        OptimaDocBuilder.C("DAB_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DAB_OpeModKod DEFAULT('')", "''", false),
        OptimaDocBuilder.C("DAB_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DAB_OpeModNazwisko DEFAULT('')", "''", false),
        OptimaDocBuilder.C("DAB_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DAB_OpeZalKod DEFAULT('')", "''", false),
        OptimaDocBuilder.C("DAB_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DAB_OpeZalNazwisko DEFAULT('')", "''", false),
        OptimaDocBuilder.C("DAB_GUID", "UNIQUEIDENTIFIER", "Unikalny identyfikator", "", "", false)
    }, new XlIndexDoc[]
    {
        OptimaDocBuilder.I("DAB_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "DAB_DABID"),
        OptimaDocBuilder.I("DABKeyNazwa", false, false, "NONCLUSTERED", "Wg nazwy", "DAB_Nazwa", "DAB_DABID"),
        OptimaDocBuilder.I("AtBTwrAtrybut", false, false, "NONCLUSTERED", "Klucz obcy do TwrAtrybuty", "DAB_TwAID"),
    }, Array.Empty<(string Tabela, string IndeksPochodny, string StrategiaLaczenia, string OpisRelacji)>(), "CDN");

    /// <summary>
    /// Describes the DeklaracjeDefinicje table, whose description and note are both empty strings.
    /// Its key is composite: DDE_ResName and DDE_ResType are both flagged true in C, and both are
    /// listed in DDE_Primary in that order. A row is therefore identified by the pair of values,
    /// and neither column alone is unique. DDE_Wartosc is a NOT NULL VARBINARY(MAX) column.
    /// DDE_Skrot and DDE_Rozmiar have empty constraint text. No relations are declared.
    /// </summary>
    private static XlTableDoc T_DeklaracjeDefinicje() => OptimaDocBuilder.Table("DeklaracjeDefinicje", "DDE", "", "", new XlColumnDoc[]
    {
        OptimaDocBuilder.C("DDE_ResName", "NVARCHAR(20)", "", "NOT NULL", "", true),
        OptimaDocBuilder.C("DDE_ResType", "NVARCHAR(10)", "", "NOT NULL", "", true),
        OptimaDocBuilder.C("DDE_Wartosc", "VARBINARY(MAX)", "", "NOT NULL", "", false),
        OptimaDocBuilder.C("DDE_Skrot", "NVARCHAR(64)", "", "", "", false),
        OptimaDocBuilder.C("DDE_Rozmiar", "INTEGER", "Rozmiar pliku", "", "", false),
    }, new XlIndexDoc[]
    {
        OptimaDocBuilder.I("DDE_Primary", true, true, "PRIMARY UNIQUE", "", "DDE_ResName", "DDE_ResType"),
    }, Array.Empty<(string Tabela, string IndeksPochodny, string StrategiaLaczenia, string OpisRelacji)>(), "CDN");

    /// <summary>
    /// Describes the DetalFunkcjePrac table as one key column followed by permission columns.
    /// DFP_DFPID is the identity key. DFP_Kod is a NOT NULL VARCHAR(20). The remaining columns are
    /// NOT NULL TINYINT values, one for each permission. Only DFP_ZmianaJM has a default,
    /// DEFAULT(0), so a row inserted without that value gets 0 there, while every other permission
    /// column must be supplied. The DelalFPKod index on DFP_Kod has both flags false and is
    /// nonclustered. No relations are declared.
    /// </summary>
    private static XlTableDoc T_DetalFunkcjePrac() => OptimaDocBuilder.Table("DetalFunkcjePrac", "DFP", "Tabela z funkcjami pracownikow detalu", "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie", new XlColumnDoc[]
    {
        OptimaDocBuilder.C("DFP_DFPID", "INTEGER", "Identyfikator funkcji pracownika\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("DFP_Kod", "VARCHAR(20)", "Unikalny Kod funkcji", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_ZmianaCenySprzedazy", "TINYINT", "Zmiana ceny sprzedaży", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_PrawoDoRabatowPozycja", "TINYINT", "Prawo do rabatów pozycja", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_PrawoDoRabatowDokument", "TINYINT", "Prawo do rabatów dokument", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_StornoOstatniejPozycji", "TINYINT", "Storno ostatniej pozycji", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_StornoCalegoParagonu", "TINYINT", "Storno całego paragonu", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_WplataDoKasy", "TINYINT", "Wpłata do kasy", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_WyplataZKasy", "TINYINT", "Wypłata z kasy", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_ReczneOtwarcieSzuflady", "TINYINT", "Ręczne otwarcie szuflady", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_RaportFiskalny", "TINYINT", "Raport fiskalny", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_RaportOkresowy", "TINYINT", "Raport okresowy", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_PodgladStanuKasy", "TINYINT", "Podgląd stanu kasy", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_PlatnoscInnymiFormami", "TINYINT", "Płatność innymi formami", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_ZwrotTowaru", "TINYINT", "Zwrot towaru", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_FakturaDoParagonu", "TINYINT", "Faktura do paragonu", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_PodgladDokWlasnych", "TINYINT", "Podgląd wystawionych dokumentów własnych", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_PodgladDokWszystkich", "TINYINT", "Podgląd wystawionych dokumentów wszystkich", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_KonfiguracjaProgramu", "TINYINT", "Konfiguracja programu", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_KonfiguracjaInterfejsu", "TINYINT", "Konfiguracja interface", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_OtwarcieZmiany", "TINYINT", "Otwarcie Zmiany", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_ZamkniecieZmiany", "TINYINT", "Zamknięcie zmiany", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_PrzekazanieParagonow", "TINYINT", "Przekazanie Paragonow", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_EdycjaParagonow", "TINYINT", "Edycja Paragonow", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_StanWszystkieMagazyny", "TINYINT", "Podgląd stanu na wszystkich magazynach", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_NieokreslonyPlatOdroczona", "TINYINT", "Płatność odroczona dla !Nieokreślonego", "NOT NULL", "", false),
        OptimaDocBuilder.C("DFP_ZmianaJM", "TINYINT", "Zmiana jednoski miary", "NOT NULL CONSTRAINT DF_DFP_ZmianaJM DEFAULT(0)", "0", false)
    }, new XlIndexDoc[]
    {
        OptimaDocBuilder.I("DFP_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora", "DFP_DFPID"),
        OptimaDocBuilder.I("DelalFPKod", false, false, "NONCLUSTERED", "Wg kodu funkcji", "DFP_Kod"),
    }, Array.Empty<(string Tabela, string IndeksPochodny, string StrategiaLaczenia, string OpisRelacji)>(), "CDN");

    /// <summary>
    /// Describes the DietyRyczalty table; every column description is empty. Apart from the
    /// identity key DiR_DiRID and the NOT NULL date DiR_Data, each column has a named default
    /// constraint whose DEFAULT value is repeated in the fifth C argument. For example, DiR_Kraj
    /// has DEFAULT('Polska') and default text "'Polska'", and the amount columns use 0.00. A row
    /// inserted with only a date therefore gets the type 1, the country and code defaults, an empty
    /// currency and zero amounts. The primary index has an empty description, and no relations are
    /// declared.
    /// </summary>
    private static XlTableDoc T_DietyRyczalty() => OptimaDocBuilder.Table("DietyRyczalty", "DiR", "", "", new XlColumnDoc[]
    {
        OptimaDocBuilder.C("DiR_DiRID", "INTEGER", "", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("DiR_Data", "DATETIME", "", "NOT NULL", "", false),
        OptimaDocBuilder.C("DiR_Typ", "TINYINT", "", "NOT NULL CONSTRAINT DF_DiR_Typ DEFAULT(1)", "1", false),
        OptimaDocBuilder.C("DiR_Kraj", "NVARCHAR(100)", "", "NOT NULL CONSTRAINT DF_DiR_Kraj DEFAULT('Polska')", "'Polska'", false),
        OptimaDocBuilder.C("DiR_KodKraju", "NVARCHAR(3)", "", "NOT NULL CONSTRAINT DF_DiR_KodKraju DEFAULT('PL')", "'PL'", false),
        OptimaDocBuilder.C("DiR_Waluta", "NVARCHAR(3)", "", "NOT NULL CONSTRAINT DF_DiR_Waluta DEFAULT('')", "''", false),
        OptimaDocBuilder.C("DiR_DietaU", "DECIMAL(15,2)", "", "NOT NULL CONSTRAINT DF_DiR_DietaU DEFAULT(0.00)", "0.00", false),
        OptimaDocBuilder.C("DiR_DietaI", "DECIMAL(15,2)", "", "NOT NULL CONSTRAINT DF_DiR_DietaI DEFAULT(0.00)", "0.00", false),
        OptimaDocBuilder.C("DiR_RyczaltU", "DECIMAL(15,2)", "", "NOT NULL CONSTRAINT DF_DiR_RyczaltU DEFAULT(0.00)", "0.00", false),
        OptimaDocBuilder.C("DiR_RyczaltI", "DECIMAL(15,2)", "", "NOT NULL CONSTRAINT DF_DiR_RyczaltI DEFAULT(0.00)", "0.00", false)
    }, new XlIndexDoc[]
    {
        OptimaDocBuilder.I("DiR_Primary", true, true, "PRIMARY UNIQUE", "", "DiR_DiRID"),
    }, Array.Empty<(string Tabela, string IndeksPochodny, string StrategiaLaczenia, string OpisRelacji)>(), "CDN");
}
