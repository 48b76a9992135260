namespace SqlManager.Docs;

/// <summary>
/// Dokumentacja tabel Optima Konfig.
/// </summary>
internal static partial class OptimaKonfigDoc
{
    // ═══════════════════════════════════════════════════════════
    // MailKontaEMail
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailKontaEMail() => OptimaDocBuilder.Table("MailKontaEMail", "MKE",
        "Zdefiniowane konta e-mail", "",
    [
        OptimaDocBuilder.C("MKE_MKEID",                     "INTEGER",       "Identyfikator rekordu",                                                   "IDENTITY(1,1)",                                           "",    true),
        OptimaDocBuilder.C("MKE_Nazwa",                     "NVARCHAR(50)",  "Nazwa konta w programie",                                                 "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_Typ",                       "TINYINT",       "Typ konta - firmowe czy pracownika",                                      "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_OpeID",                     "INTEGER",       "Klucz obcy do tabeli operatorów (opiekun konta)",                         "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_OpisOd",                    "NVARCHAR(50)",  "Tekst wyśiwetlany w polu \"Od\" u adresata",                                "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_EMail",                     "NVARCHAR(50)",  "Adres e-mail",                                                            "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_Nieaktywne",                "TINYINT",       "Czy konto jest aktywne",                                                  "NOT NULL CONSTRAINT DF_Mke_Nieaktwyane DEFAULT(0)",       "0",   false),
        OptimaDocBuilder.C("MKE_NieWyswietlaj",             "INT",           "Czy nieaktywne konto ma być wyświetlane",                                 "NOT NULL CONSTRAINT DF_MKE_NieWyswietlaj DEFAULT(0)",     "0",   false),
        OptimaDocBuilder.C("MKE_ProtokolTyp",               "TINYINT",       "Protokół serwera poczty przychodzącej POP3=0/IMAP=1",                     "NOT NULL CONSTRAINT DF_Mke_ProtokolTyp DEFAULT(0)",       "0",   false),
        OptimaDocBuilder.C("MKE_POP3",                      "NVARCHAR(100)", "nazwa serwera poczty przychodzącej",                                      "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_SMTP",                      "NVARCHAR(100)", "nazwa serwera SMTP",                                                     "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_PozostawNaSerwerze",        "TINYINT",       "Czy pozostawiać wiadomości na serwerze",                                  "NOT NULL CONSTRAINT DF_MKE_PozostawNaSerwerze DEFAULT(1)","1",   false),
        OptimaDocBuilder.C("MKE_POP3Port",                  "INTEGER",       "port serwera poczty przychodzącej",                                       "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_POP3SSL",                   "TINYINT",       "Czy używać ssl przy połączeniu",                                          "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_SMTPPort",                  "INTEGER",       "Port na serwera SMTP",                                                    "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_SMTPSSL",                   "TINYINT",       "Czy użyać ssl przy połączeniu SMTP",                                      "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_SMTPUwierzytelnianie",      "TINYINT",       "Metoda uwierzytelniania użytkownika SMTP",                                "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_Uzytkownik",                "NVARCHAR(100)", "Nazwa użytkownika konta e-mail",                                          "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_Haslo",                     "NVARCHAR(MAX)", "Haslo do konta e-mail",                                                    "NOT NULL",                                                "",    false),
        OptimaDocBuilder.C("MKE_BezpieczneUwierzytelnianie","TINYINT",       "czy haslo i user ma być wysyłane przez ssl",                              "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_UwierzytelnianieSerwera",   "TINYINT",       "",                                                                        "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_OstatnieWysylanie",         "DATETIME",      "",                                                                        "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_OstatnieOdbieranie",        "DATETIME",      "",                                                                        "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_WspieraUIDL",               "INT",           "",                                                                        "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_UsuwajZSerweraPrzyUsuwaniuZBazy","INT",      "Czy usuwać wiadomości z bazy po opróżnieniu folderu Elementy usunięte",    "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_OdbieranieTS",              "DATETIME",      "Ostatni zapis odebranych wiadomości w bazie danych",                      "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_PodpisujEmail",             "INT",           "Czy podpisywanie wiadomości jest domyślnie włączone",                     "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_ImapUsuwanieOkres",         "INT",           "Ilość dni po których jest usuwana treść wiadomosci IMAP",                 "NOT NULL CONSTRAINT DF_Mke_ImapUsuwanieOkres DEFAULT (0)","0",   false),
        OptimaDocBuilder.C("MKE_ImapUsuwanie",              "INT",           "Usuwanie treści wiadomości z bazy po upływie danego czasu dla konta IMAP","NOT NULL CONSTRAINT DF_Mke_ImapUsuwanie DEFAULT (0)","0",   false),
        OptimaDocBuilder.C("MKE_ImapUsuwanieTS",            "datetime",      "Ostatnie usuwanie treści wiadomości IMAP",                                "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_SynchronizacjaTS",          "datetime",      "Uruchomiona synchronizacja IMAP",                                         "",                                                        "",    false),
        OptimaDocBuilder.C("MKE_RefreshToken",              "NVARCHAR(MAX)", "Haslo do konta e-mail",                                                    "NOT NULL CONSTRAINT DF_MKE_RefreshToken DEFAULT('')",     "''",  false),
    ],
    [
        OptimaDocBuilder.I("MKE_Primary",   true,  true, "PRIMARY UNIQUE",         "", ["MKE_MKEID"]),
        OptimaDocBuilder.I("KontaEMail_Nazwa", false, true, "UNIQUE NONCLUSTERED", "", ["MKE_Nazwa"]),
    ],
    [
        OptimaDocBuilder.R("MailKontaEMail", "MailFoldery",      "1:MANY", "MKE_MKEID = MFL_MKEID"),
        OptimaDocBuilder.R("MailKontaEMail", "MailUzytkownicyKont","1:MANY","MKE_MKEID = MUK_MKEID"),
        OptimaDocBuilder.R("MailKontaEMail", "MailWiadomosci",   "1:MANY", "MKE_MKEID = MWD_MKEID"),
        OptimaDocBuilder.R("MailKontaEMail", "MailIdentyfikatory","1:MANY","MKE_MKEID = MID_MKEID"),
        OptimaDocBuilder.R("MailKontaEMail", "MailKontaCertyfikaty","1:MANY","MKE_MKEID = MKC_MKEID"),
    ],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailPodpisy
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailPodpisy() => OptimaDocBuilder.Table("MailPodpisy", "MPD",
        "Podpisy e-maili", "",
    [
        OptimaDocBuilder.C("MPD_MPDID",   "INTEGER",        "Identyfikator rekordu",       "IDENTITY(1,1)", "",  true),
        OptimaDocBuilder.C("MPD_OpeID",   "INTEGER",        "Klucz obcy do tabeli operatorów", "", "", false),
        OptimaDocBuilder.C("MPD_Nazwa",    "NVARCHAR(50)",   "Nazwa podpisu",                 "NOT NULL", "", false),
        OptimaDocBuilder.C("MPD_Podpis",   "NVARCHAR(MAX)",  "Treść podpisu",                 "NOT NULL", "", false),
        OptimaDocBuilder.C("MPD_Domyslny", "TINYINT",        "Podpis jest domyślny",          "",         "", false),
    ],
    [
        OptimaDocBuilder.I("MPD_Primary", true, true, "PRIMARY UNIQUE", "", ["MPD_MPDID"]),
    ],
    [],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailSzablony
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailSzablony() => OptimaDocBuilder.Table("MailSzablony", "MSz", "", "",
    [
        OptimaDocBuilder.C("MSz_MSzID",              "INTEGER",        "", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("MSz_Typ",                "INTEGER",        "", "NOT NULL CONSTRAINT DF_MSz_Typ DEFAULT(0)",      "0", false),
        OptimaDocBuilder.C("MSz_Predefiniowany",     "INTEGER",        "", "NOT NULL CONSTRAINT DF_MSz_Predefiniowany DEFAULT(0)", "0", false),
        OptimaDocBuilder.C("MSz_Nazwa",              "NVARCHAR(100)",  "", "NOT NULL", "", false),
        OptimaDocBuilder.C("MSz_Opis",               "NVARCHAR(500)",  "", "",         "", false),
        OptimaDocBuilder.C("MSz_Temat",              "NVARCHAR(500)",  "", "",         "", false),
        OptimaDocBuilder.C("MSz_Tresc",              "NVARCHAR(MAX)",  "", "",         "", false),
        OptimaDocBuilder.C("MSz_TrescHTML",          "NVARCHAR(MAX)",  "", "",         "", false),
        OptimaDocBuilder.C("MSz_MKEID",              "INTEGER",        "", "NOT NULL CONSTRAINT DF_MSz_MKEID DEFAULT(0)",      "0", false),
        OptimaDocBuilder.C("MSz_DO",                 "NVARCHAR(MAX)",  "", "NOT NULL CONSTRAINT DF_MSz_DO DEFAULT('')",      "''", false),
        OptimaDocBuilder.C("MSz_DW",                 "NVARCHAR(MAX)",  "", "NOT NULL CONSTRAINT DF_MSz_DW DEFAULT('')",      "''", false),
        OptimaDocBuilder.C("MSz_UDW",                "NVARCHAR(MAX)",  "", "NOT NULL CONSTRAINT DF_MSz_UDW DEFAULT('')",     "''", false),
        OptimaDocBuilder.C("MSz_Edycja",             "NVARCHAR(20)",   "", "",         "", false),
        OptimaDocBuilder.C("MSz_OpeZalId",           "INTEGER",        "", "",         "", false),
        OptimaDocBuilder.C("MSz_TS_Zal",             "DATETIME",       "", "NOT NULL", "", false),
        OptimaDocBuilder.C("MSz_OpeModId",           "INTEGER",        "", "",         "", false),
        OptimaDocBuilder.C("MSz_TS_Mod",             "DATETIME",       "", "NOT NULL", "", false),
        OptimaDocBuilder.C("MSz_OpeModKod",          "VARCHAR(20)",    "Kod operatora tworzącego zapis",  "NOT NULL CONSTRAINT DF_MSz_OpeModKod DEFAULT('')",    "''", false),
        OptimaDocBuilder.C("MSz_OpeModNazwisko",     "NVARCHAR(50)",   "Nazwisko operatora tworzącego zapis", "NOT NULL CONSTRAINT DF_MSz_OpeModNazwisko DEFAULT('')", "''", false),
        OptimaDocBuilder.C("MSz_OpeZalKod",          "VARCHAR(20)",    "Kod operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_MSz_OpeZalKod DEFAULT('')", "''", false),
        OptimaDocBuilder.C("MSz_OpeZalNazwisko",     "NVARCHAR(50)",   "Nazwisko operatora modyfikującego zapis", "NOT NULL CONSTRAINT DF_MSz_OpeZalNazwisko DEFAULT('')", "''", false),
        OptimaDocBuilder.C("MSz_GUID",               "UNIQUEIDENTIFIER","Unikalny identyfikator","NOT NULL CONSTRAINT DF_MSz_GUID DEFAULT(NEWID())","NEWID()",false),
    ],
    [
        OptimaDocBuilder.I("MSz_Primary",  true,  true, "PRIMARY UNIQUE",         "", ["MSz_MSzID"]),
        OptimaDocBuilder.I("MSzWgNazwy",   false, true, "UNIQUE NONCLUSTERED",   "", ["MSz_Nazwa", "MSz_MSzID"]),
    ],
    [
        OptimaDocBuilder.R("MailSzablony", "MailSzablonyPodlaczenia", "1:MANY", "MSz_MSzID = MSzP_MSzID"),
        OptimaDocBuilder.R("MailSzablony", "MailSzablonyDomyslne",   "1:MANY", "MSz_MSzID = MSzD_MSzID"),
    ],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailSzablonyDomyslne
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailSzablonyDomyslne() => OptimaDocBuilder.Table("MailSzablonyDomyslne", "MSzD", "", "",
    [
        OptimaDocBuilder.C("MSzD_ProcID", "INTEGER", "", "",         "", true),
        OptimaDocBuilder.C("MSzD_OpeID",  "INTEGER", "", "NOT NULL CONSTRAINT DF_MSzD_OpeID DEFAULT(0)", "0", true),
        OptimaDocBuilder.C("MSzD_Typ",    "INTEGER", "", "NOT NULL CONSTRAINT DF_MSzD_Typ DEFAULT(0)",  "0", true),
        OptimaDocBuilder.C("MSzD_MSzID",  "INTEGER", "", "",         "", false),
    ],
    [
        OptimaDocBuilder.I("MSzD_Primary", true, true, "PRIMARY UNIQUE", "", ["MSzD_ProcID", "MSzD_OpeID", "MSzD_Typ"]),
    ],
    [OptimaDocBuilder.R("MailSzablony", "MailSzablonyDomyslne", "1:MANY", "MSz_MSzID = MSzD_MSzID")],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailSzablonyPodlaczenia
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailSzablonyPodlaczenia() => OptimaDocBuilder.Table("MailSzablonyPodlaczenia", "MSzP", "", "",
    [
        OptimaDocBuilder.C("MSzP_ProcID", "INTEGER", "", "NOT NULL", "", true),
        OptimaDocBuilder.C("MSzP_MSzID",  "INTEGER", "", "NOT NULL", "", true),
        OptimaDocBuilder.C("MSzP_Typ",    "INTEGER", "", "NOT NULL CONSTRAINT DF_MSzP_Typ DEFAULT(0)", "0", false),
    ],
    [
        OptimaDocBuilder.I("MSzP_Primary", true, true, "PRIMARY UNIQUE", "", ["MSzP_ProcID", "MSzP_MSzID"]),
    ],
    [OptimaDocBuilder.R("MailSzablony", "MailSzablonyPodlaczenia", "1:MANY", "MSz_MSzID = MSzP_MSzID")],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailUzytkownicyKont
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailUzytkownicyKont() => OptimaDocBuilder.Table("MailUzytkownicyKont", "MUK",
        "Uzytkownicy kont pocztowych", "",
    [
        OptimaDocBuilder.C("MUK_MUKID",    "INTEGER", "", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("MUK_MKEID",    "INTEGER", "Klucz obcy do tabeli KontaEMail",       "NOT NULL", "", false),
        OptimaDocBuilder.C("MUK_OpeID",    "INTEGER", "Klucz obcy do tabeli operatorów",         "NOT NULL", "", false),
        OptimaDocBuilder.C("MUK_Domyslne", "TINYINT", "Konto jest domyslne dla uzytkownika",     "",         "", false),
    ],
    [
        OptimaDocBuilder.I("MUK_Primary",       true,  true,  "PRIMARY UNIQUE",       "", ["MUK_MUKID"]),
        OptimaDocBuilder.I("Muk_KontaEMail",     false, false, "NONCLUSTERED",          "", ["MUK_MKEID"]),
    ],
    [OptimaDocBuilder.R("MailKontaEMail", "MailUzytkownicyKont", "1:MANY", "MKE_MKEID = MUK_MKEID")],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailWatek
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailWatek() => OptimaDocBuilder.Table("MailWatek", "MWA",
        "Symbol wątku dla wiadomości e-mail", "",
    [
        OptimaDocBuilder.C("MWA_MWAID",   "INTEGER",       "", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("MWA_Watek",   "NVARCHAR(20)",  "", "NOT NULL",      "", false),
        OptimaDocBuilder.C("MWA_Domyslny","INTEGER",       "", "NOT NULL",      "", false),
    ],
    [OptimaDocBuilder.I("MWA_Primary", true, true, "PRIMARY UNIQUE", "", ["MWA_MWAID"])],
    [],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailWiadomosci
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailWiadomosci() => OptimaDocBuilder.Table("MailWiadomosci", "MWD",
        "Wiadomości", "",
    [
        OptimaDocBuilder.C("MWD_MWDID",                 "INTEGER",          "Identyfikator rekordu",                               "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("MWD_MKEID",                 "INTEGER",          "Klucz obcy do tabeli MailKontaEMail",                 "", "", false),
        OptimaDocBuilder.C("MWD_Status",                "TINYINT",          "Status wiadomości: wysłana, odebrana, robocza",       "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_Format",                "TINYINT",          "Format wiadomości: txt, html...",                     "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_TypDokumentu",          "INTEGER",          "Typ definicji wiadomości",                            "", "", false),
        OptimaDocBuilder.C("MWD_TypWiadomosci",         "INTEGER",          "Mail, komunikat do PM, zadanie, termin itd",          "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_Od",                    "NVARCHAR(200)",    "Nadawca wiadomości",                                  "", "", false),
        OptimaDocBuilder.C("MWD_Adresaci",              "NVARCHAR(MAX)",    "Adresaci wiadomości",                                 "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_DoWiadomosci",          "NVARCHAR(MAX)",    "Lista adresów do wiadomości",                         "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_UkrytyDW",              "NVARCHAR(MAX)",    "Ukryty DW",                                           "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_OdpowiedzDo",           "NVARCHAR(MAX)",    "Odpowiedz do",                                        "", "", false),
        OptimaDocBuilder.C("MWD_Temat",                 "NVARCHAR(500)",    "Temat wiadomości",                                    "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_TematTresc",            "COMPUTED|NVARCHAR(500)", "Treść tematu wiadomości",                        "CDN.MailWiadomosciTematTresc(MWD_Temat) Persisted", "", false),
        OptimaDocBuilder.C("MWD_Tresc",                 "NVARCHAR(MAX)",    "Treść wiadomości",                                    "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_TrescHTML",             "NVARCHAR(MAX)",    "Treść wiadomości w HTMLu",                            "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_DDfID",                 "INTEGER",          "Klucz obcy definicji dokumentu",                      "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_OpeID",                 "INTEGER",          "Klucz obcy przypisanego operatora",                   "", "", false),
        OptimaDocBuilder.C("MWD_BazaGUID",              "UNIQUEIDENTIFIER", "Identyfikator powiązanej bazy",                       "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_IDWiadomosci",          "UNIQUEIDENTIFIER", "Unikalny identyfikator wiadomości",                   "NOT NULL CONSTRAINT DF_MWD_IDWiadomosci DEFAULT(NEWID())", "NEWID()", false),
        OptimaDocBuilder.C("MWD_PodmiotAdresatTyp",    "TINYINT",          "Typ podmiotu adresata",                               "", "", false),
        OptimaDocBuilder.C("MWD_PodmiotAdresatID",      "INTEGER",          "Klucz obcy do tabel podmiotów",                       "", "", false),
        OptimaDocBuilder.C("MWD_PodmiotAdresatKod",     "NVARCHAR(20)",     "Kod podmiotu adresata",                               "", "", false),
        OptimaDocBuilder.C("MWD_PodmiotAdresatNazwa",   "NVARCHAR(50)",     "Nazwa podmiotu adresata",                             "", "", false),
        OptimaDocBuilder.C("MWD_PodmiotDotyczyTyp",    "TINYINT",          "Typ podmiotu, którego dotyczy korespondencja",        "", "", false),
        OptimaDocBuilder.C("MWD_PodmiotDotyczyID",      "INTEGER",          "Klucz obcy do tabel podmiotów",                       "", "", false),
        OptimaDocBuilder.C("MWD_PodmiotDotyczyKod",     "NVARCHAR(20)",     "Kod podmiotu",                                        "", "", false),
        OptimaDocBuilder.C("MWD_PodmiotDotyczyNazwa",   "NVARCHAR(50)",     "Nazwa podmiotu",                                      "", "", false),
        OptimaDocBuilder.C("MWD_Priorytet",             "TINYINT",          "Priorytet wiadomości",                                "", "", false),
        OptimaDocBuilder.C("MWD_Potwierdzenie",         "TINYINT",          "Czy oczekujemy potwierdzenia przeczytania",           "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_Odebrano",              "DATETIME",         "Data i czas odebrania wiadomości",                    "", "", false),
        OptimaDocBuilder.C("MWD_OdebranoData",          "COMPUTED|DATETIME","Data odebrania wiadomości",                           "CONVERT([datetime],floor(CONVERT([decimal](12,5),[MWD_Odebrano],0)),0)", "", false),
        OptimaDocBuilder.C("MWD_DataDok",               "DATETIME",         "Data utworzenia wiadomości",                          "", "", false),
        OptimaDocBuilder.C("MWD_Wyslano",               "DATETIME",         "Data i czas wysłania wiadomości",                     "", "", false),
        OptimaDocBuilder.C("MWD_WyslanoData",           "COMPUTED|DATETIME","Data wysłania wiadomości",                            "CONVERT([datetime],floor(CONVERT([decimal](12,5),[MWD_Wyslano],0)),0)", "", false),
        OptimaDocBuilder.C("MWD_Watek",                 "NVARCHAR(100)",    "Identyfikator wątku",                                 "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_WatekString",           "NVARCHAR(100)",    "Identyfikator wątku - reprezentacja bez numeru",     "", "", false),
        OptimaDocBuilder.C("MWD_WatekNr",               "INTEGER",          "Identyfikator wątku - sam numer z numeracji",         "", "", false),
        OptimaDocBuilder.C("MWD_ParID",                 "INTEGER",          "Identyfikator wiadomości, na którą odpowiadamy",      "", "", false),
        OptimaDocBuilder.C("MWD_SerwerID",              "NVARCHAR(200)",    "Nagłówek messageID lub identyfikator wiadomości na serwerze", "", "", false),
        OptimaDocBuilder.C("MWD_SourceMessageID",       "NVARCHAR(200)",    "Nagłówek messageID źródłowej wiadomości",            "", "", false),
        OptimaDocBuilder.C("MWD_ImapIdentity",          "NVARCHAR(200)",    "ImapIdentity",                                        "", "", false),
        OptimaDocBuilder.C("MWD_Flaga",                 "TINYINT",          "Oflagowanie wiadomości",                              "", "", false),
        OptimaDocBuilder.C("MWD_NumerString",           "NVARCHAR(31)",     "Dla definicji dokumentu",                             "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_NumerNr",               "INTEGER",          "Numer dokumentu - człon liczbowy",                    "NOT NULL", "", false),
        OptimaDocBuilder.C("MWD_NumerPelny",            "COMPUTED|NVARCHAR(30)", "Numer pełny dokumentu",                          "CDN.FN_NUMERPELNY(MWD_NUMERNR,MWD_NUMERSTRING)", "", false),
        OptimaDocBuilder.C("MWD_Zalaczniki",            "TINYINT",          "Czy wiadomość ma załączniki",                         "", "", false),
        OptimaDocBuilder.C("MWD_Rozmiar",               "INTEGER",          "Rozmiar wiadomości",                                  "", "", false),
        OptimaDocBuilder.C("MWD_ProcId",                "INTEGER",          "Identyfikator procedury - skojarzonego formularza drukowanego obiektu", "", "", false),
        OptimaDocBuilder.C("MWD_ObjType",               "INTEGER",          "Typ obiektu",                                         "", "", false),
        OptimaDocBuilder.C("MWD_ObjSubType",            "INTEGER",          "Podtyp obiektu",                                      "", "", false),
        OptimaDocBuilder.C("MWD_ObjId",                 "INTEGER",          "Identyfikator obiektu",                               "", "", false),
        OptimaDocBuilder.C("MWD_PodpisTyp",             "INTEGER",          "0-brak podpisu, 1-sygnatura podpisu prawidłowa, 2-sygnatura podpisu nieprawidłowa, 4-podpisana kompletna wiadomość do wysłania", "", "", false),
        OptimaDocBuilder.C("MWD_Podpis",                "NVARCHAR(MAX)",    "Podpis wiadomości",                                   "", "", false),
        OptimaDocBuilder.C("MWD_Windykacja",            "INTEGER",          "Wiadomość utworzona automatem windykacji",             "NOT NULL CONSTRAINT DF_MWD_Windykacja DEFAULT(0)", "0", false),
        OptimaDocBuilder.C("MWD_Archiwum",              "INTEGER",          "Wiadomość w archiwum",                                "NOT NULL CONSTRAINT DF_MWD_Archiwum DEFAULT(0)", "0", false),
        OptimaDocBuilder.C("MWD_ImapTylkoNaglowek",     "TINYINT",          "Wiadomość w archiwum",                                "NOT NULL CONSTRAINT DF_Mwd_ImapTylkoNaglowek DEFAULT (0)", "0", false),
    ],
    [
        OptimaDocBuilder.I("MWD_Primary",               true,  true,  "PRIMARY UNIQUE",         "", ["MWD_MWDID"]),
        OptimaDocBuilder.I("MailWaidomosci_NumerDok",    false, true,  "UNIQUE NONCLUSTERED",  "", ["MWD_NumerString", "MWD_NumerNr"]),
        OptimaDocBuilder.I("MWD_KontaEMail",             false, false, "NONCLUSTERED",         "", ["MWD_MKEID"]),
        OptimaDocBuilder.I("IX_MWD_MKEID",               false, false, "NONCLUSTERED",         "", ["MWD_MKEID"]),
        OptimaDocBuilder.I("MWD_Operatorzy",             false, false, "NONCLUSTERED",         "", ["MWD_OpeID"]),
        OptimaDocBuilder.I("MWD_Statusy",                false, false, "NONCLUSTERED",         "", ["MWD_Status", "MWD_OpeID"]),
        OptimaDocBuilder.I("MWD_ImapIdentity_IDX",      false, false, "NONCLUSTERED",         "", ["MWD_ImapIdentity"]),
        OptimaDocBuilder.I("MWD_IDWiadomosci_IDX",      false, false, "NONCLUSTERED",         "", ["MWD_IDWiadomosci"]),
        OptimaDocBuilder.I("MWD_Watek_IDX",             false, false, "NONCLUSTERED",         "", ["MWD_Watek"]),
        OptimaDocBuilder.I("IX_MWD_WatekString",        false, false, "NONCLUSTERED",         "", ["MWD_WatekString"]),
        OptimaDocBuilder.I("MWD_Odebrano_IDX",          false, false, "NONCLUSTERED",         "", ["MWD_Odebrano DESC", "MWD_MWDID DESC", "MWD_MKEID"]),
        OptimaDocBuilder.I("MWD_Wyslano_IDX",           false, false, "NONCLUSTERED",         "", ["MWD_Wyslano DESC", "MWD_MWDID DESC", "MWD_MKEID"]),
        OptimaDocBuilder.I("IX_MWD_BazaGUID",           false, false, "NONCLUSTERED",         "", ["MWD_BazaGUID"]),
    ],
    [
        OptimaDocBuilder.R("MailKontaEMail",    "MailWiadomosci",         "1:MANY", "MKE_MKEID = MWD_MKEID"),
        OptimaDocBuilder.R("MailWiadomosci",    "MailIdentyfikatory",     "1:MANY", "MWD_MWDID = MID_MWDID"),
        OptimaDocBuilder.R("MailWiadomosci",    "MailWiadomosciHistoria", "1:MANY", "MWD_MWDID = MWH_MWDID"),
        OptimaDocBuilder.R("MailWiadomosci",    "MailWiadomosciPrzeczytane","1:MANY","MWD_MWDID = MWP_MWDID"),
    ],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailWiadomosciHistoria
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailWiadomosciHistoria() => OptimaDocBuilder.Table("MailWiadomosciHistoria", "MWH",
        "Historia obiegu wiadomości", "",
    [
        OptimaDocBuilder.C("MWH_MWHID",              "INTEGER",           "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("MWH_MWDID",             "INTEGER",           "Identyfiakotr powiązanej wiadmosci", "NOT NULL", "", false),
        OptimaDocBuilder.C("MWH_Akcja",             "NVARCHAR(100)",     "Rodzaj wykonanej akcji", "NOT NULL", "", false),
        OptimaDocBuilder.C("MWH_Komentarz",         "NVARCHAR(1000)",   "Komentarz do wykonanej akcji", "", "", false),
        OptimaDocBuilder.C("MWH_OperatorWykonujacy","NVARCHAR(20)",      "Operator zmieniajacy wiadomosc", "", "", false),
        OptimaDocBuilder.C("MWH_Data",              "DATETIME",           "Data i czas wykonania akcji", "", "", false),
    ],
    [
        OptimaDocBuilder.I("MWH_Primary",           true,  true, "PRIMARY UNIQUE", "", ["MWH_MWHID"]),
        OptimaDocBuilder.I("MWH_Wiadomosci",        false, false,"NONCLUSTERED",   "", ["MWH_MWDID"]),
    ],
    [OptimaDocBuilder.R("MailWiadomosci", "MailWiadomosciHistoria", "1:MANY", "MWD_MWDID = MWH_MWDID")],
    "CDN");

    // ═══════════════════════════════════════════════════════════
    // MailWiadomosciPrzeczytane
    // ═══════════════════════════════════════════════════════════
    private static XlTableDoc T_MailWiadomosciPrzeczytane() => OptimaDocBuilder.Table("MailWiadomosciPrzeczytane", "MWP",
        "Czy dany operator przeczytal dana wiadomosc", "",
    [
        OptimaDocBuilder.C("MWP_MWPID",            "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", true),
        OptimaDocBuilder.C("MWP_MWDID",           "INTEGER", "Identyfiaktor powiazanej wiadomości", "NOT NULL", "", false),
        OptimaDocBuilder.C("MWP_OpeID",           "INTEGER", "Klucz obcy do tabeli operatorow", "NOT NULL", "", false),
        OptimaDocBuilder.C("MWP_Przeczytane",     "TINYINT", "Czy wiadomosc zostala przeczytana przez danego operatora", "NOT NULL", "", false),
    ],
    [
        OptimaDocBuilder.I("MWP_Primary",          true,  true,  "PRIMARY UNIQUE",        "", ["MWP_MWPID"]),
        OptimaDocBuilder.I("MWP_Wiadomosc",        false, false, "NONCLUSTERED",           "", ["MWP_MWDID"]),
        OptimaDocBuilder.I("MWP_UniqueValues",     false, true,  "UNIQUE NONCLUSTERED",   "", ["MWP_MWDID","MWP_OpeID"]),
        OptimaDocBuilder.I("MWP_Operator",         false, false, "NONCLUSTERED",           "", ["MWP_OpeID"]),
    ],
    [OptimaDocBuilder.R("MailWiadomosci", "MailWiadomosciPrzeczytane", "1:MANY", "MWD_MWDID = MWP_MWDID")],
    "CDN");
}
