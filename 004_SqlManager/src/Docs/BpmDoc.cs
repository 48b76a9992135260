/*
 * Builds a catalogue of database table descriptions as data rather than reading them from a
 * database. Every shown method is an expression-bodied private static call to
 * OptimaDocBuilder.Table that returns one XlTableDoc. Each call passes, in order: the table name,
 * the column prefix, a short and a long description, the columns built with OptimaDocBuilder.C, an
 * empty collection, the relations built with OptimaDocBuilder.R, and the qualifier "do". The
 * methods share no state and need no call order. A link between two shown tables is written out in
 * both tables' methods, so an edit to one copy must be repeated in the other.
 */
namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    /// <summary>
    /// Version label for this catalogue, written as three dotted numbers. Because it is a const,
    /// the compiler copies the literal into every expression that reads it, so code built against
    /// an older value keeps that value until it is rebuilt. Some column texts below cite release
    /// numbers in the same dotted form. When columns are added or resized, this string and those
    /// notes are worth checking together so they do not drift apart.
    /// </summary>
    public const string Version = "2026.0.1";

    // ── Tabele ───────────────────────────────────────────────────────────
    private static XlTableDoc T_DF_ApiKeys() => OptimaDocBuilder.Table(
        "DF_ApiKeys", "APK", "Tabela zawiera dane, które służą do generowania kluczy API, które są przeznaczone dla wskazanych użytkowników w zewnętrznych aplikacjach.", "Tabela zawiera dane, które służą do generowania kluczy API, które są przeznaczone dla wskazanych użytkowników\nw zewnętrznych aplikacjach.",
        [
        OptimaDocBuilder.C("APK_ID", "int", "identyfikator rekordu", "", "", pk: true),
        OptimaDocBuilder.C("APK_DCDId", "int", "relacja do słownika działów i pracowników (do.df_ConfOsDictionary) -\nidentyfikator pracownika", "", ""),
        OptimaDocBuilder.C("APK_CMDId", "int", "relacja do definicji spółek do.df_ConfCMDictionary - identyfikator spółki", "", ""),
        OptimaDocBuilder.C("APK_APPId", "int", "relacja do słownika aplikacji do.DF_Applications - identyfikator aplikacji", "", ""),
        OptimaDocBuilder.C("APK_Guid", "uniqueidentifier", "unikalny numer, który jest składową klucza wymiany", "", ""),
        OptimaDocBuilder.C("APK_Revoked", "bit", "Pole przyjmuje wartości:\n0 – oznacza, że klucz jest aktywny\n1 – oznacza, że klucz został wycofany", "", "")],
        [],
        [OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ApiKeys", "1:MANY", "DCD_ID = APK_DCDId"),
        OptimaDocBuilder.R("DF_ConfCMDictionary", "DF_ApiKeys", "1:MANY", "CMD_ID = APK_CMDId"), OptimaDocBuilder.R("DF_Applications", "DF_ApiKeys", "1:MANY", "APP_Id = APK_APPId")],
        "do");

    /// <summary>
    /// Lists, from the parent side, every link from DF_Applications to its child tables:
    /// DF_ApiKeys, DF_ConfOSDictionary, DF_OneTimeTokens and DF_RefreshTokens, each tagged
    /// "1:MANY". The first link, with condition "APP_Id = APK_APPId", is the same relation that
    /// T_DF_ApiKeys declares from the child side, so renaming APP_Id or APK_APPId means updating
    /// both strings. In every condition the left name is the parent's column and the right name is
    /// the child's. For example, APP_Id in DF_Applications is matched against OTT_APPId in
    /// DF_OneTimeTokens. The text for APP_Archival gives 0 for a current record and 1 for an
    /// archived one.
    /// </summary>
    private static XlTableDoc T_DF_Applications() => OptimaDocBuilder.Table(
        "DF_Applications", "APP", "Tabela zawiera informacje o aplikacjach korzystających z publicznego API.", "Tabela zawiera informacje o aplikacjach korzystających z publicznego API.",
        [
        OptimaDocBuilder.C("APP_Id", "int", "Identyfikator rekordu", "", "", pk: true),
        OptimaDocBuilder.C("APP_Name", "nvarchar(255)", "Nazwa aplikacji", "", ""),
        OptimaDocBuilder.C("APP_Guid", "uniqueidentifier", "Unikalny identyfikator aplikacji", "", ""),
        OptimaDocBuilder.C("APP_Archival", "bit", "Czy rekord archiwalny\n0 – nie jest archiwalny\n1 – jest archiwalny", "", "")],
        [],
        [OptimaDocBuilder.R("DF_Applications", "DF_ApiKeys", "1:MANY", "APP_Id = APK_APPId"),
        OptimaDocBuilder.R("DF_Applications", "DF_ConfOSDictionary", "1:MANY", "APP_Id = DCD_APPId"), OptimaDocBuilder.R("DF_Applications", "DF_OneTimeTokens", "1:MANY", "APP_Id = OTT_APPId"),
        OptimaDocBuilder.R("DF_Applications", "DF_RefreshTokens", "1:MANY", "APP_Id = RFT_APPId")],
        "do");

    /// <summary>
    /// Describes the temporary table of password-change requests. Here the short description is
    /// much shorter than the long one, unlike the first two tables. CPT_DCDID is the column flagged
    /// pk: true, and it is also the child column in the only relation, "DCD_ID = CPT_DCDID" from
    /// DF_ConfOSDictionary. Renaming it therefore means changing both the C entry and the condition
    /// string. CPT_IssueDate is a datetime and CPT_Action a bit. Unlike most flags in this file,
    /// the description of CPT_Action lists no 0 or 1 meanings, so callers get only its one-line
    /// text.
    /// </summary>
    private static XlTableDoc T_DF_ChangePasswordTmp() => OptimaDocBuilder.Table(
        "DF_ChangePasswordTmp", "CPT", "zmiana hasła operatora", "Tabela zawiera tymczasowe informacje żądań zmiany hasła.",
        [
        OptimaDocBuilder.C("CPT_DCDID", "int", "Identyfikator rekordu", "", "", pk: true),
        OptimaDocBuilder.C("CPT_Guid", "uniqueidentifier", "Unikalny identyfikator", "", ""),
        OptimaDocBuilder.C("CPT_IssueDate", "datetime", "Data zgłoszenia zmiany hasła", "", ""),
        OptimaDocBuilder.C("CPT_Action", "bit", "Flaga zmiany hasła", "", "")],
        [],
        [OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ChangePasswordTmp", "1:MANY", "DCD_ID = CPT_DCDID")],
        "do");

    /// <summary>
    /// Describes a key/value settings table with the one-letter prefix C, so its columns read C_ID,
    /// C_KEY, C_VALUE and C_LONGVALUE. Both collections after the columns are empty. No R entry
    /// anywhere in these methods names DF_Conf, so it can be edited without touching any other
    /// method. C_VALUE and C_LONGVALUE carry identical description text. Only their type strings
    /// tell them apart: varchar(2000) and text, passed as written in T-SQL spelling, like every
    /// type string in this file.
    /// </summary>
    private static XlTableDoc T_DF_Conf() => OptimaDocBuilder.Table(
        "DF_Conf", "C", "tabela konfiguracyjna", "Tabela zawiera podstawowe dane konfiguracyjne.",
        [
        OptimaDocBuilder.C("C_ID", "int", "Identyfikator rekordu", "", "", pk: true),
        OptimaDocBuilder.C("C_KEY", "varchar(255)", "Unikalny klucz parametru konfiguracyjnego", "", ""),
        OptimaDocBuilder.C("C_VALUE", "varchar(2000)", "Wartość parametru konfiguracyjnego", "", ""),
        OptimaDocBuilder.C("C_LONGVALUE", "text", "Wartość parametru konfiguracyjnego", "", "")],
        [],
        [],
        "do");

    /// <summary>
    /// Describes the per-control settings of the personal-data protection feature, keyed by CAS_ID.
    /// A row names a control through CAS_ControlName and, for tabular-data controls, a column
    /// within it through CAS_ColumnName. The relation list holds a single R entry, from
    /// DF_ConfCFCtrlType via "DCT_ID = CAS_DCTId". T_DF_ConfAPControl uses the same parent with
    /// "DCT_ID = APC_DCTId", so DCT_ID in DF_ConfCFCtrlType is the key both tables point at.
    /// Renaming it touches both methods.
    /// </summary>
    private static XlTableDoc T_DF_ConfAnonymizableControls() => OptimaDocBuilder.Table(
        "DF_ConfAnonymizableControls", "CAS", "Tabela zawiera ustawienia konfiguracyjne funkcjonalności ‘ochrona danych osobowych’", "Tabela zawiera ustawienia konfiguracyjne funkcjonalności ‘ochrona danych osobowych’",
        [
        OptimaDocBuilder.C("CAS_ID", "int", "Identyfikator rekordu", "", "", pk: true),
        OptimaDocBuilder.C("CAS_DFHId", "int", "Relacja do tabeli nagłówkowej DF_HeadDokumentFlow", "", ""),
        OptimaDocBuilder.C("CAS_ControlName", "varchar(255)", "Nazwa kontrolki", "", ""),
        OptimaDocBuilder.C("CAS_ColumnName", "varchar(255)", "Nazwa kolumny w kontrolce Dane tabelaryczne", "", ""),
        OptimaDocBuilder.C("CAS_DCTId", "int", "Relacja do typu kontrolki DF_ConfCFCtrlType", "", ""),
        OptimaDocBuilder.C("CAS_Archival", "bit", "Czy rekord archiwalny", "", "")],
        [],
        [OptimaDocBuilder.R("DF_ConfCFCtrlType", "DF_ConfAnonymizableControls", "1:MANY", "DCT_ID = CAS_DCTId")],
        "do");

    /// <summary>
    /// Describes which employees may use which configuration point. The column marked pk: true is
    /// APA_APDId. There are two relations, one to DF_ConfAPDictionary and one to
    /// DF_ConfOSDictionary. The first, "APD_ID = APA_APDId", is also the first entry in the
    /// relation list of T_DF_ConfAPDictionary, so both copies must change together. The text for
    /// APA_CanEditDocument gives 0 when the document-edit option is not ticked for that operator,
    /// and 1 when it is.
    /// </summary>
    private static XlTableDoc T_DF_ConfAPAccess() => OptimaDocBuilder.Table(
        "DF_ConfAPAccess", "APA", "uprawnienia użytkowników do punktów", "ACD\nTabela przechowuje informacje o uprawnieniach użytkowników do punktów konfiguracyjnych ACD",
        [
        OptimaDocBuilder.C("APA_APDId", "int", "Relacja do słownika elementów punktu konfiguracyjnego w\nfunkcjonalności OCR DF_ConfAPDictionary", "", "", pk: true),
        OptimaDocBuilder.C("APA_DCDId", "int", "Relacja do tabeli słownika pracowników DF_ConfOSDictionary", "", ""),
        OptimaDocBuilder.C("APA_Archival", "bit", "Czy rekord archiwalny", "", ""),
        OptimaDocBuilder.C("APA_CanEditDocument", "bit", "Parametr wprowadzony w wersji 2024.0.0 – pokazuje, czy w konfiguracji\npunktu ACD typu „Import dokumentów zakupu z KSeF” na zakładce\n„Uprawnienia” dla danego operatora zaznaczono parametr „Edycja\ndokumentu”, dotyczący uprawnień do edycji zmapowanych wartości w\nkontrolkach w punkcie ACD.\nJeżeli w kolumnie znajduje się wartość:\n0 – parametr „Edycja dokumentów” dla danego operatora nie jest\nzaznaczony\n1 – parametr „Edycja dokumentów” dla danego operatora jest zaznaczony", "", "")],
        [],
        [OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPAccess", "1:MANY", "APD_ID = APA_APDId"),
        OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ConfAPAccess", "1:MANY", "DCD_ID = APA_DCDId")],
        "do");

    /// <summary>
    /// Describes attributes attached to a configuration point that works with the repository
    /// module; APAT_APDId names the owning point. APAT_Type is an int code. Its text maps 0 to
    /// short or long text, 1 to a whole number, 2 to a decimal, 3 to a date and 4 to a boolean, so
    /// an attribute of type 2 holds a number with a fractional part. For APAT_Required, 0 means
    /// optional and 1 means required. For APAT_Archival, 1 marks a removed attribute. The single
    /// relation, "APD_ID = APAT_APDId", is repeated in T_DF_ConfAPDictionary.
    /// </summary>
    private static XlTableDoc T_DF_ConfAPAttribute() => OptimaDocBuilder.Table(
        "DF_ConfAPAttribute", "APA", "Tabela dotyczy atrybutów zdefiniowanych dla danych punktów ACD współpracujących z modułem Repozytorium.", "Tabela dotyczy atrybutów zdefiniowanych dla danych punktów ACD współpracujących z modułem Repozytorium.",
        [
        OptimaDocBuilder.C("APAT_ID", "int", "id wiersza tabeli", "", "", pk: true),
        OptimaDocBuilder.C("APAT_APDId", "int", "id punktu ACD, z którym atrybut jest powiązany", "", ""),
        OptimaDocBuilder.C("APAT_ExternalId", "varchar(24)", "id danego atrybutu z modułu Repozytorium", "", ""),
        OptimaDocBuilder.C("APAT_Type", "int", "typ atrybutu:\n0 – krótki tekst, długi tekst\n1 – liczba (bez części dziesiętnej)\n2 – liczba (z częścią dziesiętną)\n3 – data\n4 – wartość logiczna", "", ""),
        OptimaDocBuilder.C("APAT_Name", "varchar(255)", "nazwa atrybutu zdefiniowana w punkcie ACD", "", ""),
        OptimaDocBuilder.C("APAT_Required", "bit", "czy moduł Repozytorium wymaga określenia wartości dla danego atrybutu:\n0 – nie wymaga\n1 - wymaga", "", ""),
        OptimaDocBuilder.C("APAT_SqlQuery", "text", "zapytanie SQL wykonywane do określenia wartości atrybutu, wprowadzone\nw zakładce „Atrybuty” w ramach konfiguracji punktu ACD, który współpracuje\nz modułem Repozytorium", "", ""),
        OptimaDocBuilder.C("APAT_Archival", "bit", "Czy atrybut w punkcie ACD współpracującym z modułem Repozytorium:\n0 – został zachowany\n1 – został usunięty", "", "")],
        [],
        [OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPAttribute", "1:MANY", "APD_ID = APAT_APDId")],
        "do");

    /// <summary>
    /// Describes the controls defined inside a configuration point. Each row points to its point
    /// through APC_APDId and to its control type through APC_DCTId. Both links appear here as
    /// relations, from DF_ConfAPDictionary and from DF_ConfCFCtrlType. APC_Mode is a tinyint that
    /// tells where the attachment for a document-scan control is read from: 0 for disk, 1 for the
    /// database. APC_DKOName, APC_DKODisplayName and APC_DKOGuid identify the same control in three
    /// ways: by its identifier, by the name shown on the workflow card, and by a unique ID.
    /// </summary>
    private static XlTableDoc T_DF_ConfAPControl() => OptimaDocBuilder.Table(
        "DF_ConfAPControl", "APC", "punkty konfiguracyjne w funkcjonalności", "OCR\nTabela zawiera definicje kontrolek w punktach konfiguracyjnych OCR",
        [
        OptimaDocBuilder.C("APC_ID", "int", "Identyfikator rekordu", "", "", pk: true),
        OptimaDocBuilder.C("APC_APDId", "int", "Relacja do tabeli DF_ConfAPDictionary", "", ""),
        OptimaDocBuilder.C("APC_DFHId", "int", "Relacja do tabeli nagłówkowej DF_HeadDokumentFlow", "", ""),
        OptimaDocBuilder.C("APC_DKOName", "varchar(255)", "Identyfikator kontrolki w punkcie konfiguracyjnym", "", ""),
        OptimaDocBuilder.C("APC_DCTId", "int", "Relacja do typu kontrolki DF_ConfCFCtrlType", "", ""),
        OptimaDocBuilder.C("APC_SqlQuery", "text", "Zapytanie inicjujące wartość kontrolki", "", ""),
        OptimaDocBuilder.C("APC_Mode", "tinyint", "Określenie miejsca pobierania załącznika dla kontrolki ‘Skan\ndokumentu’:\n0 – załącznik z dysku\n1 – załącznik z bazy danych", "", ""),
        OptimaDocBuilder.C("APC_Archival", "bit", "Czy rekord archiwalny", "", ""),
        OptimaDocBuilder.C("APC_DKODisplayName", "varchar(511)", "Nazwa kontrolki wyświetlana na karcie obiegu", "", ""),
        OptimaDocBuilder.C("APC_DKOGuid", "uniqueidentifier", "Unikalny identyfikator kontrolki w punkcie ACD", "", "")],
        [],
        [OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPControl", "1:MANY", "APD_ID = APC_APDId"), OptimaDocBuilder.R("DF_ConfCFCtrlType", "DF_ConfAPControl", "1:MANY", "DCT_ID = APC_DCTId")],
        "do");

    /// <summary>
    /// Describes the central configuration-point table, which has the longest relation list in this
    /// file: 19 R entries, each "1:MANY" with APD_ID on the left. Three of them repeat entries from
    /// T_DF_ConfAPAccess, T_DF_ConfAPAttribute and T_DF_ConfAPControl, and each such pair must stay
    /// identical. The rest point to tables such as DF_ConfAPFolderPaths, OC_Filelocks, and the
    /// error and work tables prefixed ED_, KS_, ML_, OC_, SL_ and XF_. Many columns are codes
    /// explained only in their text. For example, APD_ConnectionType maps 0, 1 and 2 to MS SQL
    /// Server, PostgreSQL and ODBC.
    /// </summary>
    private static XlTableDoc T_DF_ConfAPDictionary() => OptimaDocBuilder.Table(
        "DF_ConfAPDictionary", "APD", "słownik elementów punktu", "konfiguracyjnego w funkcjonalności OCR\nTabela zawiera ustawienia punktów konfiguracyjnych OCR",
        [
        OptimaDocBuilder.C("APD_ID", "int", "Identyfikator rekordu", "", "", pk: true),
        OptimaDocBuilder.C("APD_Name", "varchar(100)", "Nazwa punktu konfiguracyjnego", "", ""),
        OptimaDocBuilder.C("APD_DFHId", "int", "Relacja do tabeli nagłówkowej\nDF_HeadDokumentFlow", "", ""),
        OptimaDocBuilder.C("APD_ConnectionString", "varchar(255)", "Connection string do lokalnej bazy OCR", "", ""),
        OptimaDocBuilder.C("APD_SQLIterator", "varchar(3000)", "Zapytanie określające listę dokumentów; w wersji\n2026.0.1 zwiększono rozmiar pola z 2000 do 3000\nznaków", "", ""),
        OptimaDocBuilder.C("APD_ScanFolderPath", "varchar(2000)", "Nieużywane", "", ""),
        OptimaDocBuilder.C("APD_TrackingDatabaseType", "tinyint", "Nieużywane", "", ""),
        OptimaDocBuilder.C("APD_Archival", "bit", "Czy rekord archiwalny", "", ""),
        OptimaDocBuilder.C("APD_SaldeoMode", "tinyint", "Tryb współpracy:\n0 – współpraca z dowolnym programem OCR\n1 – współpraca z SaldeoSMART w trybie\ninterfejsowym\n2 – współpraca z SaldeoSMART w trybie\nbezinterfejsowym", "", ""),
        OptimaDocBuilder.C("APD_SaldeoId", "varchar(255)", "Identyfikator firmy", "", ""),
        OptimaDocBuilder.C("APD_SaldeoUrl", "varchar(255)", "Adres URL do aplikacji webowej SaldeoSMART", "", ""),
        OptimaDocBuilder.C("APD_SaldeoToken", "varchar(255)", "Token do połączenia z aplikacją SaldeoSMART,\ngenerowany przez SaldeoSmart", "", ""),
        OptimaDocBuilder.C("APD_SaldeoUser", "varchar(100)", "Login użytkownika w SaldeoSMART", "", ""),
        OptimaDocBuilder.C("APD_RemoveFromListAndMailbox", "bit", "Czy pozwalać na usuwanie wiadomości z listy\nmaili i ze skrzynki pocztowej\n• 0 – usuwanie wiadomości tylko z listy\nmaili\n• 1 – usuwanie wiadomości z listy maili i ze\nskrzynki pocztowej", "", ""),
        OptimaDocBuilder.C("APD_RemoveFromMailboxAfterGenerating", "bit", "Czy po wygenerowaniu dokumentu usuwać\nwiadomość ze skrzynki pocztowej\n• 0 – wiadomości nie będą usuwane\n• 1 – wiadomości będą usuwane", "", ""),
        OptimaDocBuilder.C("APD_MailboxHost", "varchar(255)", "Serwer poczty", "", ""),
        OptimaDocBuilder.C("APD_MailboxPort", "int", "Numer portu", "", ""),
        OptimaDocBuilder.C("APD_MailboxSecureConnectionType", "tinyint", "Metoda szyfrowania:\n• 0 – brak\n• 1 – automatyczne\n• 2 – SSL 2.0\n• 3 – SSL 3.0\n• 4 – TLS 1.0\n• 5 – TLS 1.1\n• 6 – TLS 1.2", "", ""),
        OptimaDocBuilder.C("APD_MailboxUser", "varchar(255)", "Login użytkownika", "", ""),
        OptimaDocBuilder.C("APD_MailboxPassword", "varchar(100)", "Hasło użytkownika", "", ""),
        OptimaDocBuilder.C("APD_UseSaldeoApiConfigurationPoint", "bit", "Czy zastosować punkt konfiguracyjny typu\n„Bezinterfejsowy tryb pracy z SaldeoSMART”", "", ""),
        OptimaDocBuilder.C("APD_SaldeoApiConfigurationPointId", "int", "ID (APD_ID) punktu konfiguracyjnego typu\n„Bezinterfejsowy tryb pracy z SaldeoSMART”", "", ""),
        OptimaDocBuilder.C("APD_ShowMailSubject", "bit", "Czy prezentować temat wiadomości na liście maili", "", ""),
        OptimaDocBuilder.C("APD_ShowMailSender", "bit", "Czy prezentować nadawcę wiadomości na liście\nmaili", "", ""),
        OptimaDocBuilder.C("APD_ShowMailDate", "bit", "Czy prezentować datę otrzymania wiadomości na\nliście maili", "", ""),
        OptimaDocBuilder.C("APD_CopyOnlyGraphicAttachmentsToDisk", "bit", "Czy kopiować tylko załączniki graficzne", "", ""),
        OptimaDocBuilder.C("APD_InsertCommand", "varchar(2000)", "Polecenie INSERT (przy współpracy z dowolnym\nprogramem OCR)", "", ""),
        OptimaDocBuilder.C("APD_OcrDocumentType", "tinyint", "Typ rejestru VAT, pod kątem którego dokumenty\nbędą przetwarzane przez Comarch OCR\n1 – rejestr VAT zakupu\n2 – rejestr VAT sprzedaży", "", ""),
        OptimaDocBuilder.C("APD_OcrDocumentCountry", "tinyint", "Kraj dokumentu\n0 – Polska\n1 – Niemcy\n2 – Francja", "", ""),
        OptimaDocBuilder.C("APD_AttachmentControlName", "varchar(255)", "Nazwa kontrolki typu ‘Załącznik’", "", ""),
        OptimaDocBuilder.C("APD_OcrDocumentBarcode", "tinyint", "Rozpoznawanie kodów kreskowych\n0 – kody kreskowe nie będą rozpoznawane\n1 – kody kreskowe będą rozpoznawane\n2 – kody kreskowe będą rozpoznawane, łącznie\nstron realizowane jest w ten sposób, że za jeden\ndokument przyjmuje się wszystkie strony, które\nwystąpiły po stronie z kodem kreskowym do strony\npoprzedzającej stronę z kolejnym kodem\nkreskowym", "", ""),
        OptimaDocBuilder.C("APD_OcrLinkPagesByContent", "tinyint", "Sposób łączenia stron w przesłanym pliku:\n0 – strony łączone będą według treści\n1 – jeden przesłany plik to jeden dokument", "", ""),
        OptimaDocBuilder.C("APD_OcrDefaultPaymentType", "varchar(20)", "Domyślny forma płatności", "", ""),
        OptimaDocBuilder.C("APD_OcrPagesToRecognize", "varchar(100)", "Zakres stron do rozpoznania w usłudze Comarch\nOCR", "", ""),
        OptimaDocBuilder.C("APD_DisableOcrFilesArchiving", "bit", "Informacja o tym, że checkbox Nie archiwizuj\nprzeprocesowanych plików w oknie Ustawienia\nOCR:\n0 – nie jest zaznaczony- pliki przeprocesowane w\ndanym punkcie OCR są archiwizowane\n1 – jest zaznaczony - pliki przeprocesowane w\ndanym punkcie OCR nie są archiwizowane", "", ""),
        OptimaDocBuilder.C("APD_MailboxAccessToken", "text", "Token przekazywany przez API w przypadku konta\npocztowego w usłudze Office 365", "", ""),
        OptimaDocBuilder.C("APD_MailboxRefreshToken", "text", "Token odświeżający, służący do odnawiania\ntokenu w przypadku konta pocztowego w usłudze\nOffice 365", "", ""),
        OptimaDocBuilder.C("APD_MailboxAuthenticationMethod", "tinyint", "Metoda uwierzytelniania wybrana dla danej\nskrzynki pocztowej:\n0 – gdy wybrano uwierzytelnianie za pomocą\nloginu i hasła\n1 – gdy wybrano uwierzytelnianie za pomocą\nOAuth2", "", ""),
        OptimaDocBuilder.C("APD_MailboxOAuthProviderName", "varchar(255)", "Nazwa dostarczyciela OAuth2 w przypadku konta\npocztowego w usłudze Office 365, np. outlook", "", ""),
        OptimaDocBuilder.C("APD_RepositoryDocumentTypeId", "varchar(24)", "id typu dokumentu w module Repozytorium, który\nwybrano w punkcie ACD współpracującym z\nmodułem Repozytorium", "", ""),
        OptimaDocBuilder.C("APD_RepositoryLocationId", "varchar(24)", "id folderu w module Repozytorium, do którego\nmają trafić dokumenty przekazane z danego\npunktu ACD.", "", ""),
        OptimaDocBuilder.C("APD_TextSearchInRepositoryModule", "bit", "Informacja o tym, że checkbox Wyszukiwanie\nw treści plików w module Repozytorium:\n0 – nie jest zaznaczony\n1 – jest zaznaczony", "", ""),
        OptimaDocBuilder.C("APD_ConnectionType", "int", "typ połączenia SQL na punkcie ACD:\n0 – MS SQL Server\n1 – PostgreSQL\n2 - ODBC", "", ""),
        OptimaDocBuilder.C("APD_CompanyId", "int", "Kolumna wprowadzona w wersji 2024.0.0;\nwskazuje na to, jaką spółkę wybrano w polu\n„Spółka” na zakładce „Ogólne” w typie punktu\nACD „Import dokumentów zakupu z KSeF” w trybie\nwielospółkowym.", "", ""),
        OptimaDocBuilder.C("APD_EDorAddress", "varchar(50)", "Kolumna dodana w wersji 2024.1.0; adres skrzynki\nE-Doręczeń, wprowadzony w polu „Adres skrzynki”\nna zakładce „Ogólne” podczas konfiguracji punktu\nACD typu „Import dokumentów ze skrzynki e-\nDoręczenia”; od wersji 2024.2.0 pole nieużywane –\nanalogiczne informacje znajdują się w tabeli\ndo.DF_ConfCMDictionary", "", ""),
        OptimaDocBuilder.C("APD_EDorSystemName", "varchar(255)", "Kolumna dodana w wersji 2024.1.0; nazwa\nsystemu współpracującego z E-Doręczeniami,\nktórą wpisano w polu „Nazwa systemu\nwprowadzona w konfiguracji skrzynki e-\nDoręczenia” na zakładce „Ogólne” podczas\nkonfiguracji punktu ACD typu „Import dokumentów\nze skrzynki e-Doręczenia”; od wersji 2024.2.0 pole\nnieużywane – analogiczne informacje znajdują się\nw tabeli do.DF_ConfCMDictionary", "", ""),
        OptimaDocBuilder.C("APD_EDorPrivateKey", "text", "Kolumna dodana w wersji 2024.1.0; klucz\nprywatny znajdujący się w pliku dodanym w polu\n„Klucz prywatny” na zakładce „Ogólne” podczas\nkonfiguracji punktu ACD typu „Import dokumentów\nze skrzynki e-Doręczenia”; od wersji 2024.2.0 pole\nnieużywane – analogiczne informacje znajdują się\nw tabeli do.DF_ConfCMDictionary", "", ""),
        OptimaDocBuilder.C("APD_EDorPrivateKeyFileName", "varchar(255)", "Kolumna dodana w wersji 2024.1.0; nazwa pliku\ndodanego w polu „Klucz prywatny” na zakładce\n„Ogólne” podczas konfiguracji punktu ACD typu\n„Import dokumentów ze skrzynki e-Doręczenia”; od\nwersji 2024.2.0 pole nieużywane – analogiczne\ninformacje znajdują się w tabeli\ndo.DF_ConfCMDictionary", "", ""),
        OptimaDocBuilder.C("APD_EDorToken", "text", "Kolumna dodana w wersji 2024.1.0; zaszyfrowany\ntoken dostępowy do systemu e-Doręczenia; od\nwersji 2024.2.0 pole nieużywane – analogiczne\ninformacje znajdują się w tabeli\ndo.DF_ConfCMDictionary", "", ""),
        OptimaDocBuilder.C("APD_EDorTokenExpires", "bigint", "Kolumna dodana w wersji 2024.1.0; data w\nformacie Unix, kiedy token dostępowy do systemu\ne-Doręczenia wygaśnie; od wersji 2024.2.0 pole\nnieużywane – analogiczne informacje znajdują się\nw tabeli do.DF_ConfCMDictionary", "", ""),
        OptimaDocBuilder.C("APD_RemoveFromListandEDor", "bit", "Kolumna dodana w wersji 2024.1.0; określa, czy\nparametr „Pozwalaj na usunięcie wiadomości z\nlisty i ze skrzynki e-Doręczeń” na zakładce\n„Ogólne” podczas konfiguracji punktu ACD typu\n„Import dokumentów ze skrzynki e-Doręczenia”:\n0 - jest odznaczony- usuwanie wiadomości z listy\ni ze skrzynki e-Doręczeń nie jest możliwe\n1 – jest zaznaczony- usuwanie wiadomości z listy\ni ze skrzynki e-Doręczeń jest możliwe", "", ""),
        OptimaDocBuilder.C("APD_OcrDocumentName", "tinyint", "Kolumna dodana w wersji 2024.2.0, znajduje się w\nniej informacja dotycząca tego, jaki typ dokumentu\nwybrano w definicji punktu ACD (typ współpracy:\n„Współpraca z Comarch OCR”, „Współpraca\nz Comarch OCR (przesyłanie skanów z kontrolki\nzałącznik na dokumencie BPM”)\n1 – Faktura\n2 – Paragon\n3 – Dokument magazynowy\n4 – Zamówienie", "", ""),
        OptimaDocBuilder.C("APD_Tag1_Name", "varchar(100)", "Kolumna dodana w wersji 2025.0.0; nazwa\nwprowadzona w polu „Atrybut 1” w ramach pola\n„Nazwy atrybutów na liście dokumentów w punkcie\nACD” na zakładce „Ogólne” w ramach konfiguracji\npunktu ACD typu „Współpraca z OCR” lub „Import\ndokumentów zakupu z KSeF”", "", ""),
        OptimaDocBuilder.C("APD_Tag2_Name", "varchar(100)", "Kolumna dodana w wersji 2025.0.0; nazwa\nwprowadzona w polu „Atrybut 2” w ramach pola\n„Nazwy atrybutów na liście dokumentów w punkcie\nACD” na zakładce „Ogólne” w ramach konfiguracji\npunktu ACD typu „Współpraca z OCR” lub „Import\ndokumentów zakupu z KSeF”", "", ""),
        OptimaDocBuilder.C("APD_Tag3_Name", "varchar(100)", "Kolumna dodana w wersji 2025.0.0; nazwa\nwprowadzona w polu „Atrybut 3” w ramach pola\n„Nazwy atrybutów na liście dokumentów w punkcie\nACD” na zakładce „Ogólne” w ramach konfiguracji\npunktu ACD typu „Współpraca z OCR” lub „Import\ndokumentów zakupu z KSeF”", "", ""),
        OptimaDocBuilder.C("APD_ObserverDisabled", "bit", "Kolumna dodana w wersji 2026.0.0, dotycząca\nkwestii zmiany wartości mapowanych kontrolek na\npodstawie innych obserwowanych kontrolek; jeżeli\nw kolumnie znajduje się wartość:\n0 - wówczas wartość kontrolek mapowanych\nz danego punktu ACD zostanie zmieniona na\npodstawie kontrolek obserwowanych w danym\ntypie obiegu\n1 - wówczas wartość kontrolek mapowanych\nz danego punktu ACD nie zostanie zmieniona na\npodstawie kontrolek obserwowanych w danym\ntypie obiegu", "", "")],
        [],
        [OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPAccess", "1:MANY", "APD_ID = APA_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPAttribute", "1:MANY", "APD_ID = APAT_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPControl", "1:MANY", "APD_ID = APC_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPDocumentFlow", "1:MANY", "APD_ID = APO_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPFolderPaths", "1:MANY", "APD_ID = APF_APDID"), OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_WorkAPProcess", "1:MANY", "APD_ID = APW_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "ED_Errors", "1:MANY", "APD_ID = EDR_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "ED_WorkAPProcess", "1:MANY", "APD_ID = EDW_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "KS_Errors", "1:MANY", "APD_ID = KSE_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "KS_WorkAPProcess", "1:MANY", "APD_ID = KSW_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "ML_Errors", "1:MANY", "APD_ID = MLE_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "ML_WorkAPProcess", "1:MANY", "APD_ID = MLW_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "OC_Errors", "1:MANY", "APD_ID = OCE_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "OC_Filelocks", "1:MANY", "APD_ID = OCF_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "OC_WorkAPProcess", "1:MANY", "APD_ID = OCW_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "SL_Errors", "1:MANY", "APD_ID = SLE_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "SL_WorkAPProcess", "1:MANY", "APD_ID = SLW_APDId"), OptimaDocBuilder.R("DF_ConfAPDictionary", "XF_Errors", "1:MANY", "APD_ID = XFE_APDId"),
        OptimaDocBuilder.R("DF_ConfAPDictionary", "XF_WorkAPProcess", "1:MANY", "APD_ID = XFW_APDId")],
        "do");
}
