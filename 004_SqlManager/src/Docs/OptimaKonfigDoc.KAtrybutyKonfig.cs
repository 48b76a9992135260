using static SqlManager.Docs.OptimaDocBuilder;

namespace SqlManager.Docs;

/// <summary>
/// Tabele konfiguracyjne Comarch Optima: Konfig, KonfigCDN, KonfigText,
/// KAtrybutyKlasy, KAtrybutyKlasyElem, KAtrybutyKlasyZakaz, KAtrybutyKolumny,
/// Kraje, KRST, KZIS, MailFoldery, MailIdentyfikatory, MailKontaCertyfikaty, KFPIW.
/// </summary>
internal static partial class OptimaKonfigDoc
{
    // ? KAtrybutyKlasy ?
    private static XlTableDoc T_KAtrybutyKlasy() => Table("KAtrybutyKlasy", "KAK", "Lista klas atrybutów w konfiguracji", "",
        [
            C("KAK_KAKId", "INTEGER", "Identyfikator", "IDENTITY(1,1)", "", pk:true),
            C("KAK_KAGId", "INTEGER", "Klucz obcy do tabeli KAtrybutyGrupy", "NOT NULL", ""),
            C("KAK_Nazwa", "NVARCHAR(50)", "Nazwa atrybutu Nazwa atrybutu jest równocześnie nazwą kolumny na liście", "NOT NULL", ""),
            C("KAK_Typ", "TINYINT", "Typ atrybutu\n1 - Flaga Tak/Nie\n2 - tekst\n3 - liczba\n4 - lista pobierana z KAtrybutyElem\n5 - lista pobierana SQL\n6 - adres URL (niewykorzystane)\n7 - dynamiczny SQL\n8 - dane buforowane z bazy firmowej", "NOT NULL", ""),
            C("KAK_Opis", "NVARCHAR(255)", "Opis", "NOT NULL", ""),
            C("KAK_Format", "NVARCHAR(20)", "Format wyświetlania\nTekst\n\nData (rrrr-mm-dd)\n1234\n1234.56\n1234.5678", "NOT NULL", ""),
            C("KAK_Domyslna", "NVARCHAR(255)", "Wartość domyślna atrybutu", "NOT NULL", ""),
            C("KAK_SQL", "NVARCHAR(MAX)", "Zapytanie SQL Zapytanie SQL ściągające słownik dla typu 5, lub wartość dla typów 7 i 8", "NOT NULL", ""),
            C("KAK_Nieaktywny", "TINYINT", "Atrybut nieaktywny", "NOT NULL", ""),
            C("KAK_Suma", "TINYINT", "Czy dopuszczać sumowanie dla atrybutu", "NOT NULL", ""),
            C("KAK_Miesieczny", "TINYINT", "Atrybut miesięczny (wartość dla każdego miesiąca odrębna)", "NOT NULL", ""),
            C("KAK_Historia", "TINYINT", "Atrybut zachowuje zapisy historyczne", "NOT NULL", ""),
            C("KAK_Systemowy", "TINYINT", "Atrybut systemowy - dodany przy tworzeniu bazy", "NOT NULL", ""),
        ],
        [
            I("KAK_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "KAK_KAKId"),
            I("KAKNazwa", false, true, "UNIQUE NONCLUSTERED", "", "KAK_Nazwa"),
            I("KAGAtrybutyGrupy", false, false, "NONCLUSTERED", "", "KAK_KAGId"),
        ],
        [
            R("KAtrybutyGrupy","KAtrybutyKlasy","1:MANY","KAG_KAGId = KAK_KAGId"),
            R("KAtrybutyKlasy","KAtrybuty","1:MANY","KAK_KAKId = KAW_KAKId"),
            R("KAtrybutyKlasy","KAtrybutyKlasyElem","1:MANY","KAK_KAKId = KAE_KAKId"),
            R("KAtrybutyKlasy","KAtrybutyKlasyZakaz","1:MANY","KAK_KAKId = KAZ_KAKId"),
            R("KAtrybutyKlasy","KAtrybutyKolumny","1:MANY","KAK_KAKId = KAC_KAKId"),
            R("KAtrybutyKlasy","WidokiKolumny","1:MANY","KAK_KAKId = WiC_KAKId"),
        ], "CDN");

    // ? KAtrybutyKlasyElem ?
    private static XlTableDoc T_KAtrybutyKlasyElem() => Table("KAtrybutyKlasyElem", "KAE", "Pozycje listy klasy atrybutów typu lista dla konfiguracji", "",
        [
            C("KAE_KAEId", "INTEGER", "Identyfikator", "IDENTITY(1,1)", "", pk:true),
            C("KAE_KAKId", "INTEGER", "KLucz obcy do klasy atrybutów", "NOT NULL", ""),
            C("KAE_Wartosc", "NVARCHAR(100)", "Wartość atrybutu", "NOT NULL", ""),
        ],
        [
            I("KAE_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "KAE_KAEId"),
            I("KAEKAKId", false, false, "NONCLUSTERED", "", "KAE_KAKId"),
        ],
        [ R("KAtrybutyKlasy","KAtrybutyKlasyElem","1:MANY","KAK_KAKId = KAE_KAKId") ], "CDN");

    // ? KAtrybutyKlasyZakaz ?
    private static XlTableDoc T_KAtrybutyKlasyZakaz() => Table("KAtrybutyKlasyZakaz", "KAZ", "Zakazay do klas atrybutów dla operatora", "",
        [
            C("KAZ_KAZId", "INTEGER", "Identyfikator", "IDENTITY(1,1)", "", pk:true),
            C("KAZ_KAKId", "INTEGER", "KLucz obcy do klasy atrybutów", "NOT NULL", ""),
            C("KAZ_OpeId", "INTEGER", "Klucz obcy do operatorów", "NOT NULL", ""),
            C("KAZ_Podglad", "TINYINT", "Zakaz do podglądu wartości atrybutu", "NOT NULL", ""),
            C("KAZ_Edycja", "TINYINT", "Zakaz do edycji wartości atrybutu", "NOT NULL", ""),
        ],
        [
            I("KAZ_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "KAZ_KAZId"),
            I("KAZKAKId", false, false, "NONCLUSTERED", "Indeks wg klasy atrybutu", "KAZ_KAKId"),
            I("KAZOpeId", false, true, "UNIQUE NONCLUSTERED", "Indeks wg operatora", "KAZ_OpeId","KAZ_KAKId"),
        ],
        [
            R("KAtrybutyKlasy","KAtrybutyKlasyZakaz","1:MANY","KAK_KAKId = KAZ_KAKId"),
            R("Operatorzy","KAtrybutyKlasyZakaz","1:MANY","Ope_OpeID = KAZ_OpeId"),
        ], "CDN");

    // ? KAtrybutyKolumny ?
    private static XlTableDoc T_KAtrybutyKolumny() => Table("KAtrybutyKolumny", "KAC", "Kolumny widoku operatora", "",
        [
            C("KAC_KACId", "INTEGER", "Identyfikator", "IDENTITY(1,1)", "", pk:true),
            C("KAC_KAKId", "INTEGER", "KLucz obcy do klasy atrybutów", "NOT NULL", ""),
            C("KAC_OpeId", "INTEGER", "Klucz obcy do operatorów", "NOT NULL", ""),
            C("KAC_Lp", "SMALLINT", "Numer kolumny na liście", "NOT NULL", ""),
            C("KAC_Grupowanie", "INTEGER", "Grupowanie po kolumnie", "NOT NULL", ""),
            C("KAC_Szerokosc", "INTEGER", "Szerokość kolumny", "NOT NULL", ""),
        ],
        [
            I("KAC_Primary", true, true, "PRIMARY UNIQUE", "Klucz główny", "KAC_KACId"),
            I("KACAtrKlasy", false, false, "NONCLUSTERED", "Indeks wg klasy atrybutu", "KAC_KAKId"),
            I("KACOperator", false, true, "UNIQUE NONCLUSTERED", "Indeks wg operatora", "KAC_OpeId","KAC_KAKId"),
        ],
        [
            R("KAtrybutyKlasy","KAtrybutyKolumny","1:MANY","KAK_KAKId = KAC_KAKId"),
            R("Operatorzy","KAtrybutyKolumny","1:MANY","Ope_OpeID = KAC_OpeId"),
        ], "CDN");

    // ? KFPIW ?
    private static XlTableDoc T_KFPIW() => Table("KFPIW", "KFPIW", "", "",
        [
            C("KFPIW_KFPIWID", "INTEGER", "", "IDENTITY(1,1)", "", pk:true),
            C("KFPIW_Kod", "VARCHAR(3)", "", "NOT NULL", ""),
            C("KFPIW_Opis", "NVARCHAR(350)", "", "NOT NULL", ""),
            C("KFPIW_Typ", "TINYINT", "", "NOT NULL", ""),
        ],
        [
            I("KFPIW_Primary", true, true, "PRIMARY UNIQUE", "", "KFPIW_KFPIWID"),
            I("KFPIWWgKodu", false, true, "UNIQUE NONCLUSTERED", "", "KFPIW_Kod","KFPIW_Opis"),
        ], [], "CDN");

    // ? Konfig ?
    private static XlTableDoc T_Konfig() => Table("Konfig", "Kon", "Tabela z danymi konfiguracyjnymi programu",
        "Tabela zawiera w układzie \"pionowym\" dane zawarte w konfiguracji programu - tzn. każdemu parametrowi w konfiguracji firmy odpowiada jeden rekord w tabeli Konfig.\nTabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
        [
            C("Kon_KonId", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", pk:true),
            C("Kon_Numer", "INTEGER", "Numer parametru Wartość tego pola określa znaczenie rekordu, tzn. każdemu parametrowi w konfiguracji programu odpowiada jeden rekord w tabeli Konfig.", "NOT NULL", ""),
            C("Kon_Lp", "SMALLINT", "Liczba porządkowa dla zmiennych grupowych Wykorzystywane dla zapamiętania listy stawek Vat", "NOT NULL", ""),
            C("Kon_Wartosc", "NVARCHAR(254)", "Wartosc parametru", "NOT NULL", ""),
            C("Kon_Opis", "NVARCHAR(254)", "Opis rekordu", "NOT NULL", ""),
        ],
        [
            I("Kon_Primary", true, true, "PRIMARY UNIQUE", "Primary", "Kon_KonId"),
            I("KonNumer", false, true, "UNIQUE NONCLUSTERED", "Wg numeru parametru", "Kon_Numer","Kon_Lp"),
        ], [], "CDN");

    // ? KonfigCDN ?
    private static XlTableDoc T_KonfigCDN() => Table("KonfigCDN", "SYK", "Tabela ustawien systemowych",
        "Tabela używana do przechowywania ustawień systemowych oraz do komunikacji z driver'em (dla ODBC) - brak pliku to błąd krytyczny",
        [ C("SYK_ID", "INTEGER", "numer kolejny parametru", "", "", pk:true), C("SYK_Wartosc", "VARCHAR(254)", "Wartość parametru", "NOT NULL", "") ],
        [ I("SYK_Primary", true, true, "PRIMARY UNIQUE", "wg ID", "SYK_ID") ], [], "CDN");

    // ? KonfigText ?
    private static XlTableDoc T_KonfigText() => Table("KonfigText", "KTx", "tabela konfiguracyjna pracy rozproszonej", "",
        [
            C("KTx_Key", "NVARCHAR(49)", "Cetyfikaty do uwierzytelniania wymiany danych", "", "", pk:true),
            C("KTx_Value", "NVARCHAR(MAX)", "Cetyfikaty do uwierzytelniania wymiany danych", "", ""),
        ],
        [ I("KTx_Primary", true, true, "PRIMARY UNIQUE", "wg Key", "KTx_Key") ], [], "CDN");

    // ? Kraje ?
    private static XlTableDoc T_Kraje() => Table("Kraje", "Kra", "Kraje z umowami o unikaniu podwojonego opodatkowania", "",
        [
            C("Kra_KraID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", pk:true),
            C("Kra_Nazwa", "NVARCHAR(240)", "Nazwa Kraju", "NOT NULL", ""),
            C("Kra_Kod", "NVARCHAR(240)", "Kod Kraju", "", ""),
        ],
        [
            I("Kra_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "Kra_KraID"),
            I("UN_Kra_Nazwa", false, true, "UNIQUE NONCLUSTERED", "Unikalny indeks wg nazwy Kraju", "Kra_Nazwa"),
        ], [], "CDN");

    // ? KRST ?
    private static XlTableDoc T_KRST() => Table("KRST", "KRST", "", "",
        [
            C("KRST_KRSTID", "INTEGER", "", "IDENTITY(1,1)", "", pk:true),
            C("KRST_Standardowa", "TINYINT", "", "NOT NULL CONSTRAINT DF_KRST_Standardowa DEFAULT(0)", "0"),
            C("KRST_Symbol", "VARCHAR(10)", "", "NOT NULL", ""),
            C("KRST_Nazwa", "NVARCHAR(444)", "", "NULL", ""),
            C("KRST_Pozycja", "NVARCHAR(2)", "", "NOT NULL", ""),
            C("KRST_Stawka", "DECIMAL(5,2)", "", "NOT NULL", ""),
            C("KRST_Nieaktywna", "TINYINT", "", "NOT NULL CONSTRAINT DF_KRST_Nieaktywna DEFAULT(0)", "0"),
            C("KRST_StaraWersja", "VARCHAR(8)", "Czy pozycja jest z jednej z poprzednich wersji (np. 2010)", "NOT NULL CONSTRAINT DF_KRST_StaraWersja DEFAULT('')", "''"),
        ],
        [
            I("KRST_Primary", true, true, "PRIMARY UNIQUE", "", "KRST_KRSTID"),
            I("KRSTWgSymbolu", false, true, "UNIQUE NONCLUSTERED", "", "KRST_StaraWersja","KRST_Standardowa","KRST_Symbol","KRST_Nazwa"),
        ], [], "CDN");

    // ? KZIS ?
    private static XlTableDoc T_KZIS() => Table("KZIS", "KZIS", "", "",
        [
            C("KZIS_KZISID", "INTEGER", "", "IDENTITY(1,1)", "", pk:true),
            C("KZIS_Symbol", "VARCHAR(7)", "", "NOT NULL", ""),
            C("KZIS_Nazwa", "NVARCHAR(130)", "", "NOT NULL", ""),
            C("KZIS_Standardowy", "TINYINT", "", "NULL", ""),
        ],
        [
            I("KZIS_Primary", true, true, "PRIMARY UNIQUE", "", "KZIS_KZISID"),
            I("KZISWgSymbolu", false, true, "UNIQUE NONCLUSTERED", "", "KZIS_Symbol","KZIS_Nazwa"),
        ], [], "CDN");

    // ? MailFoldery ?
    private static XlTableDoc T_MailFoldery() => Table("MailFoldery", "MFL", "Foldery na wiadomości","",
        [
            C("MFL_MFLID", "INTEGER", "Idetyfikator rekordu", "IDENTITY(1,1)", "", pk:true),
            C("MFL_NID", "INT", "Id folderu nadrzędnego", "NOT NULL CONSTRAINT DF_MFL_NID DEFAULT(0)", "0"),
            C("MFL_MKEID", "INT", "Id konta e-mail", "", ""),
            C("MFL_Systemowy", "TINYINT", "Czy folder jest systemowy", "NOT NULL", ""),
            C("MFL_Typ", "TINYINT", "Wiadomoci przychodzące, wychodzace, usuniete, spam...", "NOT NULL", ""),
            C("MFL_Nazwa", "NVARCHAR(50)", "Nazwa folderu", "NOT NULL", ""),
            C("MFL_ImapMailBox", "NVARCHAR(500)", "Właściwość IMAP MailBox", "NULL", ""),
            C("MFL_ImapUIDValidity", "bigint", "Właściwość IMAP MailBox UIDValidity", "NULL", ""),
            C("MFL_ImapUIDNext", "bigint", "Właściwość IMAP MailBox UIDNext", "NULL", ""),
            C("MFL_ImapMessages", "bigint", "Właściwość IMAP MailBox ImapMessages", "NULL", ""),
            C("MFL_ImapSubskrypcja", "TINYINT", "Folder imap subskrybowany", "NOT NULL CONSTRAINT DF_Mfl_ImapSubskrypcja DEFAULT (0)", "0"),
            C("MFL_ImapTylkoNaglowek", "TINYINT", "Pobieraj z serwera tylko nagłówki dla nowych wiadomości", "NULL", ""),
            C("MFL_ImapNoSelect", "TINYINT", "Parametr NoSelect", "NULL", ""),
        ],
        [
            I("MFL_Primary", true, true, "PRIMARY UNIQUE", "", "MFL_MFLID"),
        ],
        [
            R("MailKontaEMail","MailFoldery","1:MANY","MKE_MKEID = MFL_MKEID"),
            R("MailFoldery","MailIdentyfikatory","1:MANY","MFL_MFLID = MID_MFLID"),
        ], "CDN");

    // ? MailIdentyfikatory ?
    private static XlTableDoc T_MailIdentyfikatory() => Table("MailIdentyfikatory", "MID", "Identyfikatory wiadomości e-mail", "",
        [
            C("MID_UIDL", "NVARCHAR(200)", "Identyfikator UIDL", "", ""),
            C("MID_ServerId", "NVARCHAR(200)", "Identyfikator ServerId", "", ""),
            C("MID_ImapIdentity", "NVARCHAR(200)", "Identyfikator Imap Identity", "", ""),
            C("MID_IMAPUID", "bigint", "Identyfikator UID", "", ""),
            C("MID_MWDID", "int", "Identyfikator wiadomości e-mail", "", ""),
            C("MID_MKEID", "int", "Identyfikator konta e-mail", "", ""),
            C("MID_Odebrano", "datetime", "Czas odebrania wiadomości przez serwer pocztowy", "", ""),
            C("MID_DoUsuniecia", "int", "Mail oznacozny do usunięcia na serwerze", "", ""),
            C("MID_MFLID", "int", "Identyfikator folderu", "", ""),
            C("MID_MFLIDDocelowy", "int", "Identyfikator folderu docelowego", "", ""),
        ],
        [
            I("MID_UIDL_IDX", false, false, "NONCLUSTERED", "", "MID_UIDL"),
            I("MID_ServerId_IDX", false, false, "NONCLUSTERED", "", "MID_ServerId"),
            I("MID_ImapIdentity_IDX", false, false, "NONCLUSTERED", "", "MID_ImapIdentity"),
            I("MID_MWDID_IDX", false, false, "NONCLUSTERED", "", "MID_MWDID"),
            I("IX_MID_MWDID_ImapIdentity_MKEID_DoUsuniecia", false, false, "NONCLUSTERED", "", "MID_MWDID","MID_ImapIdentity","MID_MKEID","MID_DoUsuniecia"),
            I("IX_MID_MWDID_IMAPUID_MFLID_DoUsuniecia", false, false, "NONCLUSTERED", "", "MID_MWDID","MID_IMAPUID","MID_MFLID","MID_DoUsuniecia"),
            I("MID_MFLID_IDX", false, false, "NONCLUSTERED", "", "MID_MFLID","MID_MKEID"),
            I("MID_KontaEmail_IDX", false, false, "NONCLUSTERED", "", "MID_MKEID","MID_MFLID"),
            I("IX_MID_IMAPUID_MKEID", false, false, "NONCLUSTERED", "", "MID_IMAPUID","MID_MKEID"),
            I("IX_MID_IMAPUID_MFLID_DoUsuniecia", false, false, "NONCLUSTERED", "", "MID_IMAPUID","MID_MFLID","MID_DoUsuniecia"),
        ],
        [
            R("MailWiadomosci","MailIdentyfikatory","1:MANY","MWD_MWDID = MID_MWDID"),
            R("MailKontaEMail","MailIdentyfikatory","1:MANY","MKE_MKEID = MID_MKEID"),
            R("MailFoldery","MailIdentyfikatory","1:MANY","MFL_MFLID = MID_MFLID"),
        ], "CDN");

    // ? MailKontaCertyfikaty ?
    private static XlTableDoc T_MailKontaCertyfikaty() => Table("MailKontaCertyfikaty", "MKC",
        "Certyfikaty SSL serwerów pocztowych dla konta email", "",
        [
            C("MKC_MKCID", "INTEGER", "Identyfikator rekordu", "IDENTITY(1,1)", "", pk:true),
            C("MKC_MKEID", "INTEGER", "Identyfiaktor powiązanego konta", "NOT NULL", ""),
            C("MKC_CertyfikatNazwa", "VARCHAR(255)", "Nazwa certyfikatu", "", ""),
            C("MKC_Certyfikat", "VARCHAR(MAX)", "Certyfikat", "", ""),
        ],
        [ I("MKC_Primary", true, true, "PRIMARY UNIQUE", "", "MKC_MKCID") ],
        [ R("MailKontaEMail","MailKontaCertyfikaty","1:MANY","MKE_MKEID = MKC_MKEID") ], "CDN");
}
