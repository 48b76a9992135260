using System;

namespace SqlManager.Docs;

internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// Describes DokDefinicje, the table whose rows the DoN_DDfId column of DokNag points to. It
    /// declares no relation entries, so the link from headers to definitions shows up only in the
    /// DoN_DDfId description.
    /// </summary>
    private static XlTableDoc T_DokDefinicje()
    {
        return OptimaDocBuilder.Table("DokDefinicje", "DDf", "Definicje schematow numeracji dokumentów", "Ogólno systemowy słownik definiowanych dokumentów.", new[]
            {
                OptimaDocBuilder.C("DDf_DDfID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DDf_Klasa", "INTEGER", "Predefiniowana klasa dokumentu\n101 - Ewid.dod. przych.\n102 - Ewid.dod. kosztów\n201 - Deklaracje, RejestrVAT Zakupu, Wypłata\n202 - RejestrVAT sprz., Wpłata\n211 - RKB\n221- Nota odsetkowa\n222 - Ponaglenie zapłaty\n223 - Potwierdzenie salda\n224 - RKUR\n301 - FZ , FZKOR, FZKG, FZ NotaKor\n302 - FA, FAKOR\n303 - PW, PWKOR, PWAI\n304 - RW, RWKOR, RW z AI\n305 - PA, PAKOR\n306 - WZ, WZKOR, WZKK\n307 - PZ, PZKOR\n308 - RO\n309 - ZD\n310 - BOM, BOMKOR, BZM\n311 - AI\n312 - MM\n313 - PKA, PKAKOR\n314 - WKA, WKAKOR\n317 - PWP, PWPKOR\n318 - RWS, RWSKOR\n320 - FPF\n321 - FWS\n322 - FWS\n345 - Tax Free\n350 - FRR\n400 - Umowa\n500 - Bilans otwarcia\n600 - Bilans otwarcia, Etat, Inna wypłata, Pożyczka, Umowa zlecenie, Właściciel,Zaliczki\n650 - Etat korygująca, 700 - Kontakt\n800 - Oferta MS Word\n900 - Zlecenie serwisowe", "NOT NULL", "", false),
                OptimaDocBuilder.C("DDf_Symbol", "VARCHAR(5)", "Symbol definicji dokumentu Symbol uzywany jest w schematach numeracji dokumentów", "NOT NULL", "", false),
                OptimaDocBuilder.C("DDf_Nazwa", "NVARCHAR(20)", "Nazwa definicji dokumentu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DDf_Nieaktywna", "TINYINT", "Czy definicja jest nieaktywna", "NOT NULL CONSTRAINT DF_DDf_Nieaktywna DEFAULT(0)", "0", false),
                OptimaDocBuilder.C("DDf_Numeracja", "NVARCHAR(50)", "Schemat numeracji dokumentu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DDf_SeriaOperatora", "TINYINT", "Pobierać serię domyślną z operatora", "NOT NULL", "", false),
                OptimaDocBuilder.C("DDf_KierunekOrg", "COMPUTED|INTEGER", "Funkcja pokazująca kierunek dla defincji dokumentu\n-1 - rozchód\n0 - brak\n1 - przychód", "CASE WHEN DDF_KLASA IN (102,114,201,224,301,307,313,600,650) THEN -1 WHEN DDF_KLASA IN (101,202,221,302,305,306,308,314) THEN 1 ELSE 0 END", "", false),
                OptimaDocBuilder.C("DDf_PowDDfID", "INTEGER", "Identyfikator skojarzonej definicji dokumentu", "", "", false),
                OptimaDocBuilder.C("DDf_PowSeria", "NVARCHAR(5)", "Seria dla skojarzonej definicji dokumentu", "", "", false),
                OptimaDocBuilder.C("DDf_KatalogObdId", "INTEGER", "Id skojarzonego katalogu OBD", "", "", false),
                OptimaDocBuilder.C("DDf_TS_Export", "DATETIME", "Czas wykonania eksportu", "", "", false),
                OptimaDocBuilder.C("DDf_ImportAppId", "VARCHAR(5)", "Identyfikator aplikacji / bazy z której dokonano importu", "", "", false),
                OptimaDocBuilder.C("DDf_ImportRowId", "VARCHAR(36)", "Identyfikator wiersza oryginalnego", "", "", false),
                OptimaDocBuilder.C("DDf_OpeZalID", "INTEGER", "Identyfikator operatora wprowadzającego zapis", "", "", false),
                OptimaDocBuilder.C("DDf_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
                OptimaDocBuilder.C("DDf_TS_Zal", "DATETIME", "TimeStamp wprowadzenia zapisu TimeStamp wprowadzenia - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false),
                OptimaDocBuilder.C("DDf_OpeModID", "INTEGER", "Identyfikator operatora modyfikującego zapis", "", "", false),
                OptimaDocBuilder.C("DDf_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
                OptimaDocBuilder.C("DDf_TS_Mod", "DATETIME", "TimeStamp zmodyfikowania zapisu TimeStamp modyfikacji - reprezentacja na potrzeby serwera MS SQL", "NOT NULL", "", false),
                OptimaDocBuilder.C("DDf_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DDf_OpeModKod DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DDf_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DDf_OpeModNazwisko DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DDf_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DDf_OpeZalKod DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DDf_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DDf_OpeZalNazwisko DEFAULT('')", "''", false)
            }, new[]
            {
                OptimaDocBuilder.I("DDf_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", new[] { "DDf_DDfID" }),
                OptimaDocBuilder.I("DDfSymbol", false, false, "NONCLUSTERED", "Według symbolu dokumentu", new[] { "DDf_Symbol" }),
                OptimaDocBuilder.I("DDfKlasa", false, false, "NONCLUSTERED", "Według klasy dokumentu", new[] { "DDf_Klasa", "DDf_Symbol" }),
                OptimaDocBuilder.I("DDfGUID", false, true, "UNIQUE NONCLUSTERED", "Wg unikalnego identyfikatora", new[] { "DDf_ImportRowId" })
            }, Array.Empty<(string, string, string, string)>(), "CDN");
    }

    /// <summary>
    /// Describes DokNag, the document header that the workflow, history and file tables hang off
    /// through DoN_DoNID. It is the parent side of three 1:MANY relations, and each child method
    /// lists the same relation again.
    /// </summary>
    private static XlTableDoc T_DokNag()
    {
        // DoN_NumerPelny is computed by the server function CDN.FN_NUMERPELNY from DoN_NumerNr and
        // DoN_NumerString, so only those two are stored and changing either changes the full
        // number. The unique DokNagKeyNumer index makes the (NumerString, NumerNr) pair identify
        // one header, and DONDataDok, which adds the date in front of that same pair, is therefore
        // unique whatever the date holds. Each relation string here must match its copy in
        // T_DokNagEtapyHistoria, T_DokNagPliki or T_DokNagProcesEtapy, because a relation is
        // written out on both sides and editing one leaves the two descriptions disagreeing.
        return OptimaDocBuilder.Table("DokNag", "DoN", "Nagłówki dokumentów z biblioteki", "", new[]
            {
                OptimaDocBuilder.C("DoN_DoNID", "INTEGER", "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DoN_DDfId", "INTEGER", "Identyfikator dokumentu w tabeli DokDefinicje", "", "", false),
                OptimaDocBuilder.C("DoN_SSID", "INTEGER", "Identyfikator schematu obiegu w tabeli SekSchematy w bazie konfiguracyjnej", "", "", false),
                OptimaDocBuilder.C("DoN_ProcesKod", "NVARCHAR(20)", "Nazwa procesu obiegu dokumentów", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_EtapBiezacyLp", "INTEGER", "Lp etapu, który jest bieżący dla danego procesu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_NumerObcy", "NVARCHAR(256)", "Numer obcy dokumentu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_NumerString", "VARCHAR(31)", "Stały (parametryzowalny) człon numeru dokumentu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_NumerPelny", "COMPUTED|VARCHAR(30)", "Pełny numer dokumentu Numer wyliczany funkcją serwerową", "CDN.FN_NUMERPELNY(DON_NUMERNR,DON_NUMERSTRING)", "", false),
                OptimaDocBuilder.C("DoN_NumerNr", "INTEGER", "Autonumerowany czlon numeru dokumentu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_Tytul", "NVARCHAR(256)", "Tytuł dokumentu", "", "", false),
                OptimaDocBuilder.C("DoN_Dotyczy", "NVARCHAR(1024)", "Pole opis", "", "", false),
                OptimaDocBuilder.C("DoN_DataDok", "DATETIME", "Data wprowadzenia dokumentu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_OpiekunID", "INTEGER", "ID opiekuna", "", "", false),
                OptimaDocBuilder.C("DoN_OpiekunTyp", "INTEGER", "Typ opiekuna\n3 - pracownik\n8 - operator", "", "", false),
                OptimaDocBuilder.C("DoN_Status", "INTEGER", "Status dokumentu Identyfikator do tabeli CDN.DefEtapy", "", "", false),
                OptimaDocBuilder.C("DoN_Typ", "INTEGER", "Typ dokumentu\n1 - dokument firmowy w bazie głównej\n2 - dokument wspólny w bazie konfiguracyjnej", "", "", false),
                OptimaDocBuilder.C("DoN_Katalog", "INTEGER", "Katalog dokumentu Identyfikator to tabeli CDN.Katalogi", "", "", false),
                OptimaDocBuilder.C("DoN_OriginId", "INTEGER", "Identyfikator pochodzenia dokumentu", "", "", false),
                OptimaDocBuilder.C("DoN_TS_Export", "DATETIME", "Czas wyeksportowania dokumentu", "", "", false),
                OptimaDocBuilder.C("DoN_OpeZalID", "INTEGER", "Identyfikator operatora zakładania dokumentu", "", "", false),
                OptimaDocBuilder.C("DoN_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
                OptimaDocBuilder.C("DoN_TS_Zal", "DATETIME", "TimeStamp zakładania dokumentu Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_OpeModID", "INTEGER", "Identyfikator operatora, który zmodyfikował dokument", "", "", false),
                OptimaDocBuilder.C("DoN_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
                OptimaDocBuilder.C("DoN_TS_Mod", "DATETIME", "TimeStamp modyfikacji dokumentu Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
                OptimaDocBuilder.C("DoN_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DoN_OpeModKod DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DoN_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DoN_OpeModNazwisko DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DoN_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DoN_OpeZalKod DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DoN_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DoN_OpeZalNazwisko DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DoN_WydrukiBr", "TINYINT", "Wydruki BR", "NOT NULL CONSTRAINT DF_DoN_WydrukiBr DEFAULT(0)", "0", false),
                OptimaDocBuilder.C("DoN_WydrukiBrDekTyp", "TINYINT", "Wydruki BR - typ deklaracji (1 - DeklNag, 2 - PlikiJpk)", "", "", false),
                OptimaDocBuilder.C("DoN_WydrukiBrDekID", "INT", "Wydruki BR - ID deklaracji", "", "", false)
            }, new[]
            {
                OptimaDocBuilder.I("DoN_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", new[] { "DoN_DoNID" }),
                OptimaDocBuilder.I("DokNagKeyNumer", false, true, "UNIQUE NONCLUSTERED", "Wg numeru dokumentu", new[] { "DoN_NumerString", "DoN_NumerNr" }),
                OptimaDocBuilder.I("DokNagKeyTytul", false, false, "NONCLUSTERED", "Wg tytulu dokumentu", new[] { "DoN_Tytul" }),
                OptimaDocBuilder.I("DONDataDok", false, true, "UNIQUE NONCLUSTERED", "Wg daty dokumentu", new[] { "DoN_DataDok", "DoN_NumerString", "DoN_NumerNr" })
            }, new[]
            {
                OptimaDocBuilder.R("DokNag", "DokNagEtapyHistoria", "1:MANY", "DoN_DoNID = DnEH_DoNID"),
                OptimaDocBuilder.R("DokNag", "DokNagPliki", "1:MANY", "DoN_DoNID = DnP_DoNID"),
                OptimaDocBuilder.R("DokNag", "DokNagProcesEtapy", "1:MANY", "DoN_DoNID = DnPr_DoNID")
            }, "CDN");
    }

    /// <summary>
    /// Describes DokNagEtapy, one row per stage instance, attached to a DokNagProcesEtapy node
    /// through DnE_DnPrID rather than directly to a header.
    /// </summary>
    private static XlTableDoc T_DokNagEtapy()
    {
        // DnE_Wykonany holds a state code from 0 to 3, with 2 marking the current stage, while the
        // header's DoN_EtapBiezacyLp records the current stage by its Lp. DnEProcesEtapy ends with
        // the identity column, so it is unique whatever the leading column holds and serves to
        // order and find stages by their process node. The single relation repeats the one in
        // T_DokNagProcesEtapy, with DokNagProcesEtapy as parent. All five date columns are NOT
        // NULL with no default, so a row must carry DnE_TerminWykonania even when
        // DnE_CzyTerminWykonania is 0.
        return OptimaDocBuilder.Table("DokNagEtapy", "DnE", "Etapy obiegu dokumentu", "Elementy dokumentów (faktur, paragonów itp).", new[]
            {
                OptimaDocBuilder.C("DnE_DnEId", "INTEGER", "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DnE_DnPrID", "INTEGER", "Id ProcesEtapu Identyfikator do tabeli CDN.DokNagProcesEtapy", "", "", false),
                OptimaDocBuilder.C("DnE_EtapID", "INTEGER", "Id etapu z bazy konfiguracyjnej Identyfikator do tabeli CDN.SekEtapy", "", "", false),
                OptimaDocBuilder.C("DnE_Typ", "INTEGER", "Typ dokumentu; 1 firmowy; 2 wspólny", "", "", false),
                OptimaDocBuilder.C("DnE_OpeId", "INTEGER", "Operator przypisany do etapu;", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_Wykonany", "SMALLINT", "0- nie; 1 -tak; 2 - bieżący; 3 - pominięty", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_Obowiazkowy", "TINYINT", "Czy etap jest obowiązkowy\n0 - nie\n1- tak", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_CzyTerminWykonania", "TINYINT", "Czy ustalono termin wykonania\n0 - nie\n1 - tak", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_TerminWykonania", "DATETIME", "Termin wykonania etapu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_TerminOd", "DATETIME", "Data rozpoczęcia etapu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_TerminDo", "DATETIME", "Data zakończenia etapu\nPole to występuje na serwerze MS SQL.\n\nData wystawienia faktury sprzedaży lub data wpływu faktury zakupu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_RezerwujCzas", "TINYINT", "Czy rezerwować czas w terminarzu\n0 - nie rezerwuj czasu w terminarzu\n1 - rezerwuj czas w terminarzu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_Przypomnienie", "TINYINT", "Czy generować przypomnienie\n0 - nie przypominaj\n1 - przypominaj", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_CzasPrzypomnienia", "DATETIME", "Czas przypomnienia przed terminem czynności Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnE_Komentarz", "NVARCHAR(1024)", "Komentarz", "", "", false)
            }, new[]
            {
                OptimaDocBuilder.I("DnE_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora", new[] { "DnE_DnEId" }),
                OptimaDocBuilder.I("DnEProcesEtapy", false, true, "UNIQUE NONCLUSTERED", "", new[] { "DnE_DnPrID", "DnE_DnEId" })
            }, new[]
            {
                OptimaDocBuilder.R("DokNagProcesEtapy", "DokNagEtapy", "1:MANY", "DnPr_DnPrID = DnE_DnPrID")
            }, "CDN");
    }

    /// <summary>
    /// Describes DokNagEtapyHistoria, where each row records one stage transition of a header: its
    /// operation type code, the stage symbols before and after, the operator and the time of the
    /// change.
    /// </summary>
    private static XlTableDoc T_DokNagEtapyHistoria()
    {
        // DnEH_DoNID is NOT NULL, so every history row belongs to a header, unlike DnP_DoNID and
        // DnPr_DoNID, which carry no NOT NULL. DnEHDokumenty groups rows by header and then by
        // operation type, e.g. all type 2 advances of one document together, and the trailing
        // DnEH_DnEHID keeps it unique. DnEKDataZmiany indexes this table's header and change time
        // and is non-unique, so several changes of one document at the same instant are allowed.
        // The relation restates the one declared in T_DokNag.
        return OptimaDocBuilder.Table("DokNagEtapyHistoria", "DnEH", "Historia etapów obiegu dokumentu", "Elementy dokumentów (faktur, paragonów itp).", new[]
            {
                OptimaDocBuilder.C("DnEH_DnEHID", "INTEGER", "Identyfikator rekordu\nUnikalny identyfikator rekordu.\n\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DnEH_DoNID", "INTEGER", "Identyfikator dokumentu Identyfikator do tabeli CDN.DokNag", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnEH_Typ", "INTEGER", "Typ operacji\n1 - dodanie nowego\n2 - przejście do kolejengo etapu\n3 - wycofanie do poprzedniego\n4 - powrót do poprzedniego etapu\n5 - oznacza zakończenie procesu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnEH_SymbolPrzed", "VARCHAR(20)", "Symbol etapu przed", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnEH_SymbolPo", "VARCHAR(20)", "Symbol etapu po zmianie", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnEH_OpeID", "INTEGER", "Operator przypisany do etapu;", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnEH_OpeKod", "VARCHAR(20)", "Kod operatora (akronim)", "", "", false),
                OptimaDocBuilder.C("DnEH_DataZmiany", "DATETIME", "Data i godzina zmiany", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnEH_Komentarz", "NVARCHAR(1024)", "Komentarz", "", "", false)
            }, new[]
            {
                OptimaDocBuilder.I("DnEH_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora", new[] { "DnEH_DnEHID" }),
                OptimaDocBuilder.I("DnEHDokumenty", false, true, "UNIQUE NONCLUSTERED", "Wg pozycji na dokumencie", new[] { "DnEH_DoNID", "DnEH_Typ", "DnEH_DnEHID" }),
                OptimaDocBuilder.I("DnEKDataZmiany", false, false, "NONCLUSTERED", "", new[] { "DnEH_DoNID", "DnEH_DataZmiany" })
            }, new[]
            {
                OptimaDocBuilder.R("DokNag", "DokNagEtapyHistoria", "1:MANY", "DoN_DoNID = DnEH_DoNID")
            }, "CDN");
    }

    /// <summary>
    /// Describes DokNagEtapyKolejne, a link table pairing a process-stage node with a following
    /// one, so one node can have several successors and several predecessors.
    /// </summary>
    private static XlTableDoc T_DokNagEtapyKolejne()
    {
        // The relation argument is an empty array of four-string tuples, the type that argument
        // expects, so this table has no relation entries and its links to DokNagProcesEtapy exist
        // only through column names and descriptions. Each non-primary index appends DnEK_DnEkID,
        // which makes it unique while still allowing many rows per DnEK_DnPrID or per
        // DnEK_DnPrIDKolejny; DnEKEtap serves lookup of a node's successors and DnEKKolejny lookup
        // of its predecessors.
        return OptimaDocBuilder.Table("DokNagEtapyKolejne", "DnEK", "Kolejne etapy schematów obiegu dokumentów", "", new[]
            {
                OptimaDocBuilder.C("DnEK_DnEkID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DnEK_DnPrID", "INTEGER", "Identyfikator etapu schematu", "", "", false),
                OptimaDocBuilder.C("DnEK_DnPrIDKolejny", "INTEGER", "Identyfikator kolejnego etapu schematu", "", "", false)
            }, new[]
            {
                OptimaDocBuilder.I("DnEK_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", new[] { "DnEK_DnEkID" }),
                OptimaDocBuilder.I("DnEKEtap", false, true, "UNIQUE NONCLUSTERED", "Klucz obcy do etapu", new[] { "DnEK_DnPrID", "DnEK_DnEkID" }),
                OptimaDocBuilder.I("DnEKKolejny", false, true, "UNIQUE NONCLUSTERED", "", new[] { "DnEK_DnPrIDKolejny", "DnEK_DnEkID" })
            }, Array.Empty<(string, string, string, string)>(), "CDN");
    }

    /// <summary>
    /// Describes DokNagPliki, the files attached to a header, with a version counter and a mode
    /// code telling whether the row holds a link, a file or a scan.
    /// </summary>
    private static XlTableDoc T_DokNagPliki()
    {
        // DnP_FileMode codes run from 1 to 3, while DnP_WBazie separately flags storage in the
        // database with 0 or 1. The only index is the primary one on DnP_DnPID. Besides the four
        // operator code and name columns, DnP_DlaOcr is the only column here with a DEFAULT, and
        // its fifth argument "0" mirrors that constraint. The relation restates the DokNag one.
        return OptimaDocBuilder.Table("DokNagPliki", "DnP", "Pliki skojarzone z dokumentem", "", new[]
            {
                OptimaDocBuilder.C("DnP_DnPID", "INTEGER", "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DnP_DoNID", "INTEGER", "Id nagłówka CDN.DokNag", "", "", false),
                OptimaDocBuilder.C("DnP_Wersja", "SMALLINT", "Kolejny numer wersji pliku po modyfikacji", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnP_FileMode", "SMALLINT", "link \\ plik w bazie danych \\ skan w bazie danych\n1- link\n2- plik\n3 - skan", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnP_DataDok", "DATETIME", "Data wprowadzenia dokumentu", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnP_Typ", "INTEGER", "Typ dokumentu\n1 - dokument w bazie głównej\n2- dokument w bazie konfiguracyjnej", "", "", false),
                OptimaDocBuilder.C("DnP_Archiwalny", "INTEGER", "Czy archiwalny?\n0 - NIE\n1 - TAK", "", "", false),
                OptimaDocBuilder.C("DnP_NazwaPliku", "NVARCHAR(255)", "Nazwa skojarzonego pliku", "", "", false),
                OptimaDocBuilder.C("DnP_Sciezka", "NVARCHAR(255)", "Scieżka do skojarzonego pliku", "", "", false),
                OptimaDocBuilder.C("DnP_WBazie", "SMALLINT", "Czy plik zapisany w bazie\n0 - NIE\n1 - TAK", "", "", false),
                OptimaDocBuilder.C("DnP_DlaOcr", "INT", "Udostępniaj dla usługi OCR", "NOT NULL CONSTRAINT DF_DnP_DlaOcr DEFAULT(0)", "0", false),
                OptimaDocBuilder.C("DnP_StaEditId", "INTEGER", "Id stanowiska, na którym otwarto plik do edycji", "", "", false),
                OptimaDocBuilder.C("DnP_OpeEditId", "INTEGER", "Id operatora edytującego plik", "", "", false),
                OptimaDocBuilder.C("DnP_OpeZalID", "INTEGER", "Identyfikator operatora", "", "", false),
                OptimaDocBuilder.C("DnP_StaZalId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
                OptimaDocBuilder.C("DnP_TS_Zal", "DATETIME", "TimeStamp Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnP_OpeModID", "INTEGER", "Identyfikator operatora, który zmodyfikował plik", "", "", false),
                OptimaDocBuilder.C("DnP_StaModId", "INTEGER", "Identyfikator stanowiska (komputera)", "", "", false),
                OptimaDocBuilder.C("DnP_TS_Mod", "DATETIME", "TimeStamp modyfikacji Pole to występuje na serwerze MS SQL", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnP_OpeModKod", "VARCHAR(20)", "Kod operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DnP_OpeModKod DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DnP_OpeModNazwisko", "NVARCHAR(50)", "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_DnP_OpeModNazwisko DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DnP_OpeZalKod", "VARCHAR(20)", "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DnP_OpeZalKod DEFAULT('')", "''", false),
                OptimaDocBuilder.C("DnP_OpeZalNazwisko", "NVARCHAR(50)", "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_DnP_OpeZalNazwisko DEFAULT('')", "''", false)
            }, new[]
            {
                OptimaDocBuilder.I("DnP_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", new[] { "DnP_DnPID" })
            }, new[]
            {
                OptimaDocBuilder.R("DokNag", "DokNagPliki", "1:MANY", "DoN_DoNID = DnP_DoNID")
            }, "CDN");
    }

    /// <summary>
    /// Describes DokNagProcesEtapy, the per-document tree of workflow stage nodes: each node has an
    /// Lp, the Lp of its previous node and a level of 1 for a main stage or 2 for a linked one.
    /// </summary>
    private static XlTableDoc T_DokNagProcesEtapy()
    {
        // The tree is held by numbers, not IDs: DnPr_PoprzedniLp names the previous node by its Lp
        // within the same DnPr_DoNID, so a node with Lp 3 and PoprzedniLp 2 follows the node with
        // Lp 2 of that document. DnPrLp orders one document's nodes by Lp and then by level, and
        // DnPrDokNag lists them by header; both end in DnPr_DnPrID and so stay unique even if an
        // Lp repeats. This table sits in two relations, child of DokNag and parent of DokNagEtapy,
        // matching the entries in T_DokNag and T_DokNagEtapy.
        return OptimaDocBuilder.Table("DokNagProcesEtapy", "DnPr", "Tabela drzewiastej struktury etapów obiegu dla dokumentu", "", new[]
            {
                OptimaDocBuilder.C("DnPr_DnPrID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DnPr_DoNID", "INTEGER", "Identyfikator dokumentu", "", "", false),
                OptimaDocBuilder.C("DnPr_Typ", "INTEGER", "Typ dokumentu\n1 - w bazie głównej\n2 - w bazie konfiguracyjnej", "", "", false),
                OptimaDocBuilder.C("DnPr_Lp", "INTEGER", "Liczba porządkowa", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnPr_PoprzedniLp", "INTEGER", "Lp etapu poprzedniego", "NOT NULL", "", false),
                OptimaDocBuilder.C("DnPr_Poziom", "SMALLINT", "Poziom etapu\n1- etap główny\n2- etap powiązany", "NOT NULL", "", false)
            }, new[]
            {
                OptimaDocBuilder.I("DnPr_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", new[] { "DnPr_DnPrID" }),
                OptimaDocBuilder.I("DnPrLp", false, true, "UNIQUE NONCLUSTERED", "Wg Lp", new[] { "DnPr_DoNID", "DnPr_Lp", "DnPr_Poziom", "DnPr_DnPrID" }),
                OptimaDocBuilder.I("DnPrDokNag", false, true, "UNIQUE NONCLUSTERED", "Klucz obcy do nagłówka", new[] { "DnPr_DoNID", "DnPr_DnPrID" })
            }, new[]
            {
                OptimaDocBuilder.R("DokNag", "DokNagProcesEtapy", "1:MANY", "DoN_DoNID = DnPr_DoNID"),
                OptimaDocBuilder.R("DokNagProcesEtapy", "DokNagEtapy", "1:MANY", "DnPr_DnPrID = DnE_DnPrID")
            }, "CDN");
    }

    /// <summary>
    /// Describes DokPodmioty, linking a header through DoP_DoNID to a party whose kind is given by
    /// DoP_PodmiotTyp.
    /// </summary>
    private static XlTableDoc T_DokPodmioty()
    {
        // DoP_PodmiotID is read together with DoP_PodmiotTyp: the same ID number means a different
        // party when the type code differs, e.g. 1 for a contractor and 5 for an office, so both
        // columns are written as a pair. DoPDokNag is non-unique, so one header may list many
        // parties. The relation argument is empty, so the link to DokNag appears only in the
        // DoP_DoNID description. As with every table in this file, the last argument places the
        // table in the CDN schema.
        return OptimaDocBuilder.Table("DokPodmioty", "DoP", "Tabela z danymi przedstawicieli kontrahenta", "", new[]
            {
                OptimaDocBuilder.C("DoP_DoPId", "INTEGER", "Identyfikator (numer) rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.", "IDENTITY(1,1)", "", true),
                OptimaDocBuilder.C("DoP_PodmiotTyp", "INTEGER", "Typ podmiotu\n1 - kontrahent\n2 - bank\n3 - pracownik, wspólnik\n5 - urząd", "", "", false),
                OptimaDocBuilder.C("DoP_PodmiotID", "INTEGER", "Identyfikator podmiotu Z tabeli CDN.DokPodmioty", "", "", false),
                OptimaDocBuilder.C("DoP_DoNID", "INTEGER", "Klucz obcy do DokNag", "", "", false)
            }, new[]
            {
                OptimaDocBuilder.I("DoP_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", new[] { "DoP_DoPId" }),
                OptimaDocBuilder.I("DoPDokNag", false, false, "NONCLUSTERED", "", new[] { "DoP_DoNID" })
            }, Array.Empty<(string, string, string, string)>(), "CDN");
    }
}
