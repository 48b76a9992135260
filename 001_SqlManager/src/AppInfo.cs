/*
 * Gathers the program's identity for an "About" window: fixed name, tagline and author constants,
 * a version and an optional build date read by reflection from the running assembly, and a
 * changelog table. Version and BuildDate are recomputed on every read from the executing
 * assembly's metadata, and NameWithVersion builds on Version, so the shown version follows the
 * assembly's version attribute rather than any constant here. History is a static readonly array
 * of (version, date, changes) tuples, ordered from the highest version down; nothing in the class
 * ties its top entry to Version. OpenCoffee works on its own: it hands a constant address to the
 * operating system shell and ignores any failure. No member needs another to be called first.
 */
using System.Linq;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace SqlManager;

/// <summary>Informacje o programie: nazwa, wersja, autor i historia zmian do okna „O programie”.</summary>
public static class AppInfo
{
    /// <summary>
    /// Compile-time constant, so its value is copied into any assembly that references it at build
    /// time; NameWithVersion below prefixes it to the computed version.
    /// </summary>
    public const string Name = "SQLens";
    /// <summary>
    /// One-line Polish description kept as a compile-time constant next to Name, with no
    /// computation behind it.
    /// </summary>
    public const string Tagline = "Klient SQL Server z dokumentacją tabel popularnych systemów ERP";
    /// <summary>
    /// Author display name as a compile-time constant; it is plain text with no formatting or
    /// lookup.
    /// </summary>
    public const string Author = "Jan Przykładowy";
    /// <summary>
    /// Contact address as a compile-time constant; nothing in this class builds a mail link from
    /// it, so any mailto prefix has to be added where it is used.
    /// </summary>
    public const string AuthorEmail = "autor@przyklad.example";
    /// <summary>
    /// Only OpenCoffee reads this value, passing it unchanged as the file name of a
    /// ProcessStartInfo. The shell then resolves the https scheme to whatever handler is
    /// registered, normally the default browser.
    /// </summary>
    public const string CoffeeUrl = "https://buycoffee.to/przyklad-autor";

    /// <summary>Otwiera stronę wsparcia autora w przeglądarce.</summary>
    public static void OpenCoffee()
    {
        // The catch has no exception filter, so every failure from Process.Start is swallowed, for
        // example a Win32Exception when no handler is registered for the scheme. The method
        // returns normally either way, and the caller cannot tell whether anything opened.
        try
        {
            // UseShellExecute must be true here: on .NET Core and later it defaults to false, and
            // without the shell the URL would be treated as an executable path and fail to start.
            // The returned Process, which can also be null when the shell hands the URL to an
            // already running process, is discarded. The browser runs independently and is not
            // awaited.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(CoffeeUrl) { UseShellExecute = true });
        }
        catch
        {
            // brak przeglądarki domyślnej – nic do roboty
        }
    }

    /// <summary>Wersja z numeru zestawu (AssemblyVersion), np. 1.0.3.</summary>
    public static string Version
    {
        // Nothing is cached, so every access repeats the reflection call and parsing. Reading it
        // in a tight loop costs a reflection lookup each time.
        get
        {
            // GetExecutingAssembly returns the assembly that contains this code. When it is loaded
            // from another host, this is still this program's assembly, not the entry assembly.
            // The fallback to 1.0 applies only when the assembly name carries no version at all.
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new System.Version(1, 0);
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Returns the Value of the first AssemblyMetadataAttribute whose Key equals "BuildDate". The
    /// comparison is ordinal and case-sensitive, so "builddate" does not match. The value comes
    /// back as the raw string stored in the attribute, with no date parsing, which leaves any
    /// formatting to the caller. The result is null when no such attribute exists (FirstOrDefault
    /// yields null and ?. propagates it) or when the attribute's value itself is null. Like
    /// Version, it is re-read through reflection on every access. GetCustomAttributes&lt;T&gt;
    /// comes from System.Reflection and FirstOrDefault from System.Linq, which is why both
    /// namespaces are imported.
    /// </summary>
    public static string? BuildDate =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;

    public static string NameWithVersion => $"{Name} {Version}";

    /// <summary>Historia zmian wypisywana w oknie „O programie” (najnowsze na górze).</summary>
    public static readonly (string Version, string Date, string[] Changes)[] History =
    {
        ("1.21.1", "2026-10-21", new[]
        {
            "Przycisk „Postaw kawę” w nagłówku okna, w menu Narzędzia › Program i w oknie „O programie” – wsparcie autora na buycoffee.to/przyklad-autor; nowy krok w samouczku",
        }),
        ("1.21.0", "2026-10-20", new[]
        {
            "Przestrzenie robocze (przycisk w nagłówku okna): osobny zestaw zakładek, połączeń i ulubionych zapytań dla każdego klienta lub projektu, przełączany jednym kliknięciem; zakładki zapisują się same przy przełączaniu, połączenia przestrzeni otwierają się, a pozostałe zamykają (poza tymi z otwartą transakcją); ulubione zapytania w menu przestrzeni i na górze palety poleceń",
            "Raport z rentgenu dokumentu (przycisk „Raport” w karcie dokumentu): PDF albo HTML z podsumowaniem, powiązanymi dokumentami, wybranymi sekcjami i zmianami od migawki – z komentarzem na początku; daty XL jako daty, wartości słownikowe z opisem, puste kolumny pominięte, szerokie tabele jako karty pól; opcjonalnie zapytania SQL sekcji",
        }),
        ("1.20.2", "2026-10-20", new[]
        {
            "Ekran startowy: logo, wersja i animowany wskaźnik z bieżącym etapem uruchamiania (ustawienia, dokumentacja tabel, połączenia i zakładki) – w motywie programu; znika, gdy okno główne jest gotowe",
        }),
        ("1.20.1", "2026-10-20", new[]
        {
            "Uporządkowane menu Narzędzia: Paleta poleceń na górze, a pod nią grupy w podmenu – Zapytania, Szukanie i porównanie, ERP XL, Dokumentacja tabel, Serwer i diagnostyka, Wydajność, Ochrona danych i wersje, Program",
            "Przywróć ustawienia fabryczne (Narzędzia › Program): ustawienia programu (z opcją zachowania otwartych zakładek), a do wyboru także połączenia, historia zapytań, własne zapytania biblioteki i wstawki, parametry procedur, kopie wierszy, ustawienia historii wersji i GitHub; przed usunięciem archiwum .zip w %LOCALAPPDATA%\\SqlManager\\Kopie ustawień, potem ponowne uruchomienie",
            "Neutralne nazewnictwo w programie: dokumentacja tabel popularnych systemów ERP (ERP XL, Optima, BPM, WMS) bez nazwy producenta",
            "Dokumentacja użytkownika wbudowana w program: Narzędzia › Program › Dokumentacja użytkownika albo Shift+F1 – otwiera się w przeglądarce, z wyszukiwarką i spisem treści",
            "Samouczek: krok o dokumentacji użytkownika i opis nowego układu menu Narzędzia",
        }),
        ("1.20.0", "2026-10-20", new[]
        {
            "Podsłuch operacji (Narzędzia › ERP XL): wybierz stanowisko (stacja · program · login), włącz nasłuch, wykonaj operację w XL i zatrzymaj – przebieg zapytań na żywo, instrukcje wewnątrz procedur i wyzwalaczy, czasy, odczyty, wiersze, błędy (także obsłużone w TRY/CATCH)",
            "Podsłuch: tabele zmieniane i czytane przez operację (z opisami z dokumentacji XL), wywoływane procedury, funkcje i wyzwalacze; cały przebieg jako skrypt, eksport do Excela",
            "Podsłuch działa na sesji Extended Events usuwanej po zatrzymaniu i zamknięciu okna (sam kończy się po 30 min); wymaga ALTER ANY EVENT SESSION i VIEW SERVER STATE",
            "Rentgen „przed i po”: migawka dokumentu, operacja w XL, „Odśwież i porównaj” (F5) – zmienione pola podsumowania, nowe i usunięte dokumenty powiązane, sekcje ze zmienionymi wierszami (oznaczone w spisie) i porównanie wierszy sekcji",
            "Inwentaryzacja modyfikacji wdrożenia (Narzędzia › ERP XL): co w bazie nie pochodzi od producenta systemu – własne obiekty w schematach spoza CDN (z rozpoznaniem wydruków @PAR, wydruków Crystal na zaznaczonych, akcji @filtrSQL, warunków małej Hydry), wyzwalacze na tabelach CDN, indeksy i kolumny spoza dokumentacji XL, tabele CDN spoza dokumentacji, zadania SQL Agenta korzystające z bazy",
            "Inwentaryzacja: zgodność kodu własnego z dokumentacją XL – odwołania do kolumn nieznanych dokumentacji (przed aktualizacją XL) i nieistniejących w bazie; ocena „prawdopodobnie standardowy / własny” dla obiektów nowszych niż dokumentacja; stan w repozytorium GitHub; eksport do Excela i raport Markdown",
            "Historia zakleszczeń (Narzędzia › Serwer i wydajność): raporty z sesji system_health z opisem po polsku – który proces co trzymał i na co czekał, kto był ofiarą (z operatorem XL i stacją), zapytania i stos procedur, wskazówki; zestawienie najczęstszych tabel / indeksów i procedur; zapis .xdl do SSMS",
            "Zadania SQL Server Agent: lista z ostatnim i następnym uruchomieniem, harmonogram opisany słownie, historia uruchomień z komunikatami kroków, polecenia kroków w edytorze; uruchamianie (także od kroku), zatrzymywanie, włączanie / wyłączanie – na produkcji z ostrzeżeniem i wpisem w dzienniku zmian",
            "Skrypt na wielu bazach (Narzędzia › Zapytania): ten sam skrypt w zaznaczonych bazach serwera („Bazy XL” zaznacza bazy ERP XL), po kolei lub 4 naraz – wyniki połączone z kolumną „Baza”, stan i komunikaty każdej bazy; skrypt zmieniający dane wymaga potwierdzenia",
            "Podsumowanie zaznaczonych komórek w wynikach: liczba, suma, średnia, minimum, maksimum (daty – zakres); klik kopiuje wartość",
            "Paleta poleceń (Ctrl+P): skok do polecenia, zakładki, bazy, tabeli, procedury lub zapytania z biblioteki; Shift+Enter wstawia nazwę, Ctrl+Enter otwiera dokumentację; Ctrl+Shift+P – tylko polecenia",
            "Drzewo obiektów jak w SSMS: Programowalność › Procedury składowane, Funkcje (tabelaryczne, skalarne), Wyzwalacze; podtyp przy nazwie – funkcja inline / wielowyrażeniowa, obiekty CLR",
        }),
        ("1.19.4", "2026-10-19", new[]
        {
            "Czytelniejszy eksplorator obiektów: stale widoczny pasek przewijania (tor i wyraźny suwak, podświetlany pod kursorem i przy przeciąganiu) zamiast cienkiej kreski pojawiającej się dopiero po najechaniu",
            "Drzewo obiektów: zwarte wiersze, mniejsze wcięcia, zaznaczenie tłem akcentu z paskiem po lewej, podświetlenie wiersza pod kursorem, mniejsze strzałki rozwijania",
        }),
        ("1.19.3", "2026-10-19", new[]
        {
            "Łączenie z serwerem ma twardy limit czasu (domyślnie 15 s, wg „Limitu czasu” połączenia) – niedostępny serwer nie zawiesza już programu na długo",
            "Wskaźnik łączenia z serwerem na całe okno – nazwa połączenia, upływający czas względem limitu i przycisk „Anuluj” (Esc)",
            "Czytelne komunikaty o niemożności połączenia: brak odpowiedzi, nieznany serwer, odmowa połączenia, błędne logowanie, niedostępna baza, certyfikat – z podpowiedzią, co sprawdzić",
        }),
        ("1.19.2", "2026-10-15", new[]
        {
            "Przycisk „Rentgen” na górnym pasku okna (obok Narzędzi) – otwiera rentgen dokumentu; numer zaznaczony w edytorze od razu prześwietla; widoczny w bazach ERP XL",
        }),
        ("1.19.1", "2026-10-15", new[]
        {
            "Szybsze wyszukiwanie obiektów w drzewie: filtr działa po krótkiej przerwie w pisaniu (nie po każdym klawiszu), wyniki najpierw zgodne co do nazwy i zaczynające się od wpisanego tekstu",
            "Drzewo nie zamiera po wyczyszczeniu filtra – kategorie rozwinięte automatycznie przy wyszukiwaniu nie są zapamiętywane (wcześniej rozwijały się pełne listy tysięcy procedur i tabel)",
            "Przy wyszukiwaniu automatycznie rozwija się najwyżej ok. 400 obiektów w całym drzewie, lista w kategorii jest przycinana do 300 z informacją „… i N więcej”; Enter lub ↓ w polu filtra przechodzi do pierwszego wyniku, Esc czyści",
        }),
        ("1.19.0", "2026-10-15", new[]
        {
            "Rentgen dokumentu ERP XL (Narzędzia › ERP XL, Ctrl+Shift+R, prawy klik na GID w wynikach): numer dokumentu, jego fragment albo GID → karta z podsumowaniem (stan, kontrahent, daty, wartości, płatności) i sekcje: pozycje, subelementy, VAT, płatności, rozliczenia, opisy, rezerwacje, realizacja zamówienia, atrybuty, załączniki",
            "Rentgen: dokumenty powiązane jako karty – spinacz, korekty, zamówienia, dokumenty magazynowe, źródła dostaw (partii), rozliczenia, dokumenty związane; klik prześwietla powiązany dokument, Alt+← wraca; każda sekcja do otwarcia w zakładce zapytania",
            "Generator szkieletów (Narzędzia › ERP XL): raport z parametrami @PAR (daty, kontrahent, grupa, magazyn, listy wyboru – z gotowymi warunkami WHERE), wydruk Crystal na zaznaczonych (_zaz), akcja z @filtrSQL, funkcje, wyzwalacz na tabeli XL, callback Hydry w C# – zgodnie z konwencją (schemat gecos, blok Uprawnienia / Opis / Wywołanie), podgląd na żywo",
            "Pulpit zdrowia serwera (Narzędzia › Serwer i wydajność, prawy klik na serwerze w drzewie): ocena z listą problemów, kafelki (procesor, pamięć, sesje, zapytania/s, bazy, kopie zapasowe, dyski, SQL Agent), wykres obciążenia procesora z ostatniej godziny, bazy z datami kopii i zajętością logu, oczekiwania z opisem, zadania z błędem, długie transakcje",
            "Drzewo obiektów: węzeł serwera widoczny zawsze – także przy jednym połączeniu (jak przy kilku), z oznaczeniem środowiska i menu serwera",
        }),
        ("1.18.1", "2026-10-13", new[]
        {
            "Powiększanie do wygodnej pracy: wskaźniki w procentach na pasku statusu (Wyniki, Edytor) z przyciskami − / + (klik w procent = 100%), Ctrl+kółko nad wynikami lub w edytorze, Ctrl+plus / Ctrl+minus / Ctrl+0; zapamiętywane",
            "„Powiększ wyniki” – przycisk w rogu panelu wyników, Ctrl+Shift+M albo dwuklik na pasku między edytorem a wynikami: wyniki na całe okno, edytor ukryty do czasu przywrócenia",
            "Ustawienia › Powiększenie interfejsu (80–200%) – skalowanie całego okna, np. na ekranach o dużej rozdzielczości",
            "GitHub: eksport struktury tabel (skrypty CREATE TABLE) do folderu „tables” repozytorium bazy – wszystkie tabele bazy (przycisk GitHub, prawy klik na bazie) albo jedna tabela (prawy klik na tabeli); jeden commit, wysyłka w tle",
        }),
        ("1.18.0", "2026-10-13", new[]
        {
            "Eksplorator obiektów: przy procedurach, funkcjach, widokach i wyzwalaczach bazy spiętej z GitHubem znacznik GitHub – zielony, gdy wersja obiektu jest już wysłana do repozytorium, pomarańczowy, gdy jest zapisana lokalnie i czeka na push; podpowiedź pokazuje repozytorium i datę ostatniej zapisanej wersji",
            "Znaczniki odświeżają się same po zapisie wersji (commit) i po wysyłce w tle; stan repozytorium liczony jest w tle, bez spowalniania drzewa",
        }),
        ("1.17.3", "2026-10-09", new[]
        {
            "Listy baz i połączeń: pozycję wybiera kliknięcie w dowolnym miejscu wiersza, nie tylko w napis",
        }),
        ("1.17.2", "2026-10-09", new[]
        {
            "Lista baz: wybór zatwierdza dopiero zamknięcie listy – przewijanie strzałkami nie przełącza bazy i nie wczytuje metadanych przy każdym kroku; Esc wraca do poprzedniej bazy",
            "Lista baz: gdy przełączenie się nie uda (baza offline, brak dostępu), lista wraca na bazę, na której połączenie faktycznie jest",
            "Lista baz: odświeżana przy otwarciu (bazy utworzone lub usunięte po połączeniu), USE do bazy spoza listy dopisuje ją; nazwa bazy z zakładki dopasowywana bez względu na wielkość liter (wybór już nie znika)",
        }),
        ("1.17.1", "2026-10-09", new[]
        {
            "Poprawka: skrypt z kilkoma zapytaniami (kilka wyników w jednej zakładce) zawieszał program przy większych wynikach – siatki budowały komórki dla wszystkich wierszy zamiast tylko widocznych",
            "Gdy w skrypcie z kilkoma instrukcjami wynik przekroczy limit wierszy, pomijanie reszty pokazuje postęp i liczbę pominiętych wierszy (wcześniej wyglądało na zawieszenie)",
        }),
        ("1.17.0", "2026-10-09", new[]
        {
            "Dokumentacja BPM (tabele i widoki schematu „do”) wbudowana w program – rozpoznawana automatycznie po bazie, karta tabeli, opisy kolumn, relacje wyprowadzone z nazw kolumn, podpowiedzi JOIN, diagram; Narzędzia › Dokumentacja › BPM",
            "Dokumentacja tabel WMS (schemat WMS w bazie XL) wbudowana w program – uzupełnia dokumentację XL: karta tabeli, opisy kolumn w wynikach i podpowiedziach, spis tabel",
            "Wydajność pisania: podpowiedzi otwierają się po odrysowaniu znaku, lista obiektów bazy i słów kluczowych budowana raz (nie przy każdym słowie), autozapis zakładek zapisuje plik poza wątkiem interfejsu",
        }),
        ("1.16.3", "2026-10-09", new[]
        {
            "Lista połączeń tylko wskazuje profil – łączy dopiero przycisk „Połącz” (Enter na liście też); przycisk pokazuje „Rozłącz” dla profilu połączonego",
            "Dokumentacja przeniesiona z paska do menu Narzędzia › Dokumentacja, osobno: ERP XL, Optima, Optima – baza konfiguracyjna; tam też diagram relacji i wskazanie folderu XL",
        }),
        ("1.16.2", "2026-10-09", new[]
        {
            "Górny pasek: przy węższym oknie listy połączeń i baz zwężają się, a znacznik środowiska (PRODUKCJA / TEST / DEV) jest zawsze w całości widoczny",
        }),
        ("1.16.1", "2026-10-09", new[]
        {
            "Znacznik przy „Wykonaj”: krótkie oznaczenie środowiska (PROD / TEST / DEV) i przycinanie długich nazw – napis nie wychodzi poza pasek przy węższym oknie",
        }),
        ("1.16.0", "2026-10-09", new[]
        {
            "Połączenia z kilkoma serwerami naraz: każdy kolejny wybór z listy połączeń dodaje sesję; drzewo pokazuje serwery osobno (kolorowy pasek środowiska, oznaczenie aktywnego), kliknięcie obiektu przełącza aktywny serwer",
            "Zakładka zapytania pamięta swój serwer i bazę – powrót do zakładki przełącza połączenie; prawy klik na serwerze w drzewie: nowe zapytanie, odświeżenie, rozłączenie",
            "Menedżer połączeń: „Połącz automatycznie przy starcie programu” – oznaczone profile łączą się przy uruchomieniu jako osobne sesje",
            "Menu Narzędzia uporządkowane w grupy: Zapytania, Szukanie i porównanie, Kod i dokumentacja, Serwer i wydajność, Ochrona danych, Program – z ikonami",
        }),
        ("1.15.7", "2026-10-09", new[]
        {
            "GitHub: pytanie o założenie repozytorium dla bazy pojawia się tylko, gdy jest spięte konto GitHub",
        }),
        ("1.15.6", "2026-10-09", new[]
        {
            "GitHub: pytanie o założenie repozytorium dla bazy także przy otwarciu procedury / funkcji / widoku / wyzwalacza do modyfikacji (ALTER) i przed wykonaniem skryptu zmieniającego taki obiekt",
        }),
        ("1.15.5", "2026-10-09", new[]
        {
            "GitHub: statystyki repozytorium bazy (przycisk GitHub › Statystyki, prawy klik na bazie) – commity ogółem / 7 dni / 30 dni, obiekty, niewysłane zmiany, autorzy, najczęściej zmieniane obiekty",
            "GitHub: czytelniejszy znacznik bazy spiętej z repozytorium – zielona ikona z napisem „GitHub” w drzewie i na liście baz",
        }),
        ("1.15.4", "2026-10-09", new[]
        {
            "GitHub: ustawienia repozytorium bazy pod prawym klawiszem na bazie w drzewie; baza połączona z GitHubem ma znaczek przy nazwie (drzewo i lista baz)",
            "GitHub: nowe zapytanie w bazie bez repozytorium pyta, czy je utworzyć („Nie” – bez kolejnych pytań o tę bazę)",
            "GitHub: ikona na górnym pasku świeci na zielono i ma napis „Connected”, gdy bieżąca baza jest spięta z repozytorium (niebiesko – jest konto, ale baza bez repozytorium)",
            "GitHub: usunięty ręczny „Eksportuj do GitHub” z menu obiektu – wersje trafiają do repozytorium wyłącznie automatycznie, przy zmianie obiektu w SQLens",
        }),
        ("1.15.1", "2026-10-09", new[]
        {
            "Przycisk „GitHub” na górnym pasku: konto, repozytorium bieżącej bazy, wysyłka (push), otwarcie repozytorium w przeglądarce, eksport zaznaczonego obiektu",
            "Samouczek: nowy krok o GitHub",
        }),
        ("1.15.0", "2026-10-09", new[]
        {
            "GitHub: połączenie konta (token), utworzenie lub wskazanie repozytorium dla bazy, „Eksportuj do GitHub” w menu procedury / funkcji / widoku / wyzwalacza; każda zapisana wersja obiektu to commit wysyłany do repozytorium (Historia wersji › Ustawienia)",
            "Historia wersji: domyślny folder przeniesiony z Dokumentów do %LOCALAPPDATA%\\SqlManager – Windows „Kontrolowany dostęp do folderów” (Defender) blokował tam zapis i wersje nie powstawały; nieudany zapis jest teraz zgłaszany oknem, a okno historii sprawdza folder przy otwarciu",
            "Poprawka: po każdym zwykłym zapytaniu pojawiał się mylący komunikat „Skrypt NIE został wykonany”",
        }),
        ("1.14.0", "2026-10-08", new[]
        {
            "Dokumentacja struktury bazy Optima 2026.5 (baza firmowa i konfiguracyjna) skompilowana w program – bez plików na dysku; karta tabeli, opisy kolumn w wynikach i podpowiedziach, relacje, podpowiedzi JOIN i diagram relacji jak dla XL",
            "Automatyczne rozpoznanie bazy po wybraniu: ERP XL, Optima (firmowa) albo Optima (konfiguracyjna) – dokumentacja przełącza się sama",
            "Zakładki jak pliki: przycisk „+” na pasku zakładek, zapis do .sql (Ctrl+S, Ctrl+Shift+S), otwieranie (Ctrl+O), menu zakładki (prawy klik)",
            "Zamknięcie zakładki z niezapisanymi zmianami pyta „Zapisać?” (Tak / Nie / Anuluj)",
        }),
        ("1.13.0", "2026-10-08", new[]
        {
            "Każda zakładka zapytania ma własne wyniki i komunikaty – po przełączeniu zakładki panel pokazuje wynik tego zapytania, a nie ostatnio wykonanego",
            "Kilka SELECT-ów w jednym wykonaniu: jedna zakładka „Wyniki (n)” z siatkami jedna pod drugą (podział przeciągany), jak w SSMS",
            "Porównanie wyników także między zakładkami zapytań (prawy klik na zakładce wyniku › Porównaj z)",
        }),
        ("1.12.1", "2026-10-07", new[]
        {
            "Historia wersji z Git: commit obejmuje wyłącznie pliki zapisywanej wersji – inne niezapisane zmiany w repozytorium nie trafiają do commita",
        }),
        ("1.12.0", "2026-10-07", new[]
        {
            "Historia wersji obiektów: definicje procedur, funkcji, widoków i wyzwalaczy zapisywane przed i po każdej zmianie (folder na dysku, opcjonalnie Git); podgląd różnic i przywracanie",
            "Wykonanie procedury z formularzem parametrów (daty XL z kalendarza, wartości domyślne, OUTPUT) – także wydruki XL z blokami @PAR",
            "Sprawdzanie składni na bieżąco – błędy podkreślane na czerwono przed wykonaniem (serwer tylko parsuje)",
            "Eksport wyniku prosto do pliku CSV / Excel bez wczytywania do siatki (Ctrl+Shift+E) – miliony wierszy przy małym zużyciu pamięci",
            "Najwolniejsze zapytania na serwerze (pamięć planów lub Query Store) z planem wykonania",
            "Analiza indeksów: brakujące, nieużywane, zdublowane, fragmentacja – ze skryptami do przejrzenia",
            "Automatyczna aktualizacja z folderu (np. sieciowego): pasek „Dostępna nowa wersja” i podmiana jednym kliknięciem (Narzędzia › Aktualizacje)",
        }),
        ("1.11.0", "2026-10-07", new[]
        {
            "Zgłoś błąd lub sugestię (Narzędzia): gotowa wiadomość e-mail do autora w Outlooku ze zrzutem okna i informacjami technicznymi",
            "Okno nieoczekiwanego błędu proponuje od razu zgłoszenie (z opisem błędu)",
            "Samouczek: nowy krok o Menedżerze połączeń",
        }),
        ("1.10.3", "2026-10-07", new[]
        {
            "Samouczek przy starcie z przewodnikiem – Piterem Wszechmocnym (blond, w okularach): krok po kroku z podświetleniem omawianych elementów (Esc – zamknij, ← → – kroki)",
            "„Nie pokazuj przy starcie” w dymku; ponowne uruchomienie: Narzędzia › Samouczek",
        }),
        ("1.9.0", "2026-10-07", new[]
        {
            "Wskaźnik wykonywania: przy dłuższym zapytaniu etap (wykonywanie, wczytywanie, wyświetlanie), czas, liczba wczytanych wierszy i przycisk Przerwij",
            "Duże wyniki: po dojściu do limitu wierszy odczyt jest przerywany – serwer nie przesyła reszty (np. 10 000 z 3 mln: 0,05 s zamiast 3,7 s)",
            "„Wczytaj kolejne” / „Wczytaj wszystkie” nad wynikiem przyciętym do limitu",
            "Szybsza siatka wyników: recykling wierszy, podświetlanie trafień i zmian tylko gdy potrzebne, szybszy odczyt wierszy",
        }),
        ("1.8.2", "2026-10-07", new[]
        {
            "Poprawka: program zamykał się po wykonaniu zapytania z zakładką Statystyki / Plan (błąd z 1.8.1)",
            "Nieoczekiwany błąd pokazuje komunikat i zapisuje szczegóły w %APPDATA%\\SqlManager\\bledy.log zamiast zamykać program",
        }),
        ("1.8.1", "2026-10-07", new[]
        {
            "Zakładki: znak zamknięcia (×) widoczny na każdej zakładce (wcześniej tylko na jednej) i podświetlany przy najechaniu",
            "Zakładki wyników, planu i statystyk można zamykać (×, środkowy przycisk myszy)",
            "Aktywna zakładka wyraźnie wyróżniona: pasek w kolorze akcentu i pogrubiony tytuł",
        }),
        ("1.8.0", "2026-10-07", new[]
        {
            "Szukaj wartości w danych: w których tabelach i kolumnach występuje liczba, tekst, data (także daty XL) – Narzędzia lub menu edytora",
            "Porównanie danych tabel między bazami (np. test i produkcja) ze skryptem synchronizacji INSERT / UPDATE / DELETE",
            "Formatowanie SQL (Ctrl+K lub menu edytora) – zaznaczenia albo całego zapytania",
            "Wstawki: skrót + Tab (np. sel, upd, tran, trn, knt…) – 45 gotowych, w tym XL; własne w Narzędzia › Wstawki",
            "Przypinanie wyników (zostają po kolejnym wykonaniu) i porównanie dwóch wyników „przed” i „po”",
            "Wykres z wyników (słupkowy, liniowy, pierścieniowy) – przycisk „Wykres” nad wynikiem",
            "Diagram relacji tabeli XL (tabele nadrzędne i podrzędne, SELECT z JOIN) – Narzędzia lub menu tabeli w drzewie",
            "Menu kontekstowe edytora: wykonaj, plan, formatuj, wstawki, biblioteka, szukanie",
        }),
        ("1.7.2", "2026-10-07", new[]
        {
            "Wyniki: przełącznik „z liczbą” – data XL i liczba obok siebie, np. 2026-09-16 (82442)",
            "Biblioteka zapytań zamyka się po otwarciu, wykonaniu lub wstawieniu zapytania",
            "Wyniki: przełącznik „Nazwy obiektów” – przy numerach GID nazwa z CDN.NazwaObiektu(typ, numer, 0, 2), np. FS-1/09/2026/KR (534998)",
        }),
        ("1.7.0", "2026-10-07", new[]
        {
            "Podpowiadanie JOIN-ów z relacji ERP XL: po JOIN tabele powiązane z gotowym warunkiem ON, po ON – warunki złączenia",
            "Opisy kolumn XL w nagłówkach wyników i słowniki wartości w podpowiedziach komórek (np. TrN_Stan 3 – zatwierdzona)",
            "Biblioteka zapytań (Ctrl+B): gotowe szablony XL i własne ulubione zapytania z parametrami (daty XL z kalendarza)",
            "Kopia wierszy przed UPDATE / DELETE / TRUNCATE (lokalnie, do 100 000 wierszy na instrukcję) i skrypt przywracania",
            "Dziennik zmian na produkcji: skrypty zmieniające dane lub strukturę, edycje w siatce, COMMIT / ROLLBACK z użytkownikiem Windows",
            "Okno szukania w kodzie: nazwy baz z podkreśleniami wyświetlane poprawnie, węższe pola wyboru",
        }),
        ("1.6.0", "2026-10-07", new[]
        {
            "Ochrona przed UPDATE / DELETE bez WHERE i TRUNCATE – potwierdzenie z listą instrukcji i numerami linii",
            "Tryb bezpieczny: zmiany danych w transakcji, przyciski Zatwierdź / Wycofaj z licznikiem wierszy i czasem otwarcia",
            "Oznaczanie połączeń (produkcja / test / dev): kolorowy pasek, znacznik, ramka edytora; na produkcji potwierdzanie zmian",
            "Historia zapytań (Ctrl+H) z wyszukiwaniem, podglądem i otwieraniem w zakładce",
            "Autozapis zakładek co 15 s (także niewykonane zmiany w ALTER) – nic nie ginie po awarii",
            "Daty ERP XL w wynikach jako daty (przełącznik „Daty XL”), wartość liczbowa w podpowiedzi",
            "Przejście do obiektu po GID (prawy klik na GIDTyp/GIDNumer), nazwa typu GID w podpowiedzi – 203 typy",
            "Statystyki IO/czasu w osobnej zakładce; plan wykonania szacowany (Ctrl+L) i rzeczywisty (Ctrl+M) z brakującymi indeksami",
            "Narzędzia: monitor sesji i blokad (KILL), szukanie w kodzie obiektów (Ctrl+Shift+F), porównanie struktury baz ze skryptem synchronizacji",
            "Kopiowanie wyników jako INSERT, IN (…), CSV, Markdown, JSON",
            "Edycja danych w siatce wyniku (UPDATE po kluczu, podgląd skryptu, kontrola 1 wiersza na zmianę)",
            "Dokumentacja XL: czytelne zaznaczenie wiersza w ciemnym motywie",
        }),
        ("1.5.1", "2026-10-07", new[]
        {
            "Znacznik przy „Wykonaj”: połączenie › baza, w której wykona się skrypt (kliknięcie – zmiana bazy)",
            "W komunikatach każdego wykonania: serwer, baza i czas",
        }),
        ("1.5.0", "2026-10-07", new[]
        {
            "Połączenie bez wskazywania bazy („Wszystkie bazy na serwerze”): eksplorator pokazuje drzewo baz serwera",
            "Obiekty bazy wczytywane przy rozwinięciu; kliknięcie obiektu ustawia jego bazę jako bieżącą",
            "Menu bazy: ustaw jako bieżącą, nowe zapytanie w tej bazie, odśwież obiekty",
        }),
        ("1.4.3", "2026-10-07", new[]
        {
            "Siatka wyników: numery wierszy w kolorach motywu (wcześniej jasne w ciemnym motywie), liczby wyrównane do prawej",
        }),
        ("1.4.2", "2026-10-07", new[]
        {
            "Eksport do Excela przez bibliotekę ClosedXML; czytelny komunikat, gdy plik jest otwarty w Excelu lub brak uprawnień",
        }),
        ("1.4.1", "2026-10-07", new[]
        {
            "Domyślnie ciemny motyw (zmiana w Ustawieniach)",
        }),
        ("1.4.0", "2026-10-07", new[]
        {
            "Ustawienia → motyw interfejsu: jasny, ciemny lub zgodny z systemem (przełączanie bez restartu, także edytor i składnia SQL)",
            "Lepszy kontrast napisów w jasnym motywie (opisy, podpowiedzi, obramowania, numery wierszy)",
            "Eksport wyników do Excela (.xlsx): bieżący wynik lub wszystkie jako osobne arkusze; typy danych, autofiltr, zamrożony nagłówek",
            "Start aplikacji w oknie zmaksymalizowanym",
        }),
        ("1.3.1", "2026-10-07", new[]
        {
            "Przycisk „Menedżer połączeń” na pasku aplikacji",
            "Nowe połączenie bez podpowiadanych wartości – wszystkie pola puste (pusty timeout = 15 s)",
        }),
        ("1.3.0", "2026-10-07", new[]
        {
            "Eksport i import listy połączeń (Menedżer połączeń) do pliku .sqlens zaszyfrowanego hasłem (AES-256-GCM, PBKDF2-SHA256)",
            "Opcjonalne przenoszenie zapamiętanych haseł połączeń; przy imporcie wybór: zastąp istniejące albo dodaj jako kopie",
        }),
        ("1.2.0", "2026-10-07", new[]
        {
            "Wyszukiwanie w wynikach zapytania (Ctrl+F): podświetlanie trafień, Enter / F3 – następne, Shift – poprzednie",
            "Filtr „Tylko pasujące wiersze”, licznik trafień; szukanie po tekście w postaci wyświetlanej (np. daty yyyy-MM-dd)",
        }),
        ("1.1.0", "2026-10-07", new[]
        {
            "Menedżer połączeń: zapisane połączenia, test, hasła szyfrowane DPAPI, szybkie łączenie z listy",
            "Eksplorator obiektów: tabele, widoki, procedury, funkcje, wyzwalacze, kolumny i parametry",
            "Edycja obiektów (ALTER), skrypty CREATE / DROP / INSERT / UPDATE / EXEC, zależności",
            "Zakładki zapytań, podświetlanie składni T-SQL, wyszukiwanie (Ctrl+F)",
            "Dopełnianie wyrażeń (Ctrl+Spacja): kolumny wg aliasów, obiekty, schematy, zmienne, funkcje",
            "Wbudowana dokumentacja ERP XL (w pliku exe): spis 942 tabel z wyszukiwarką, czytelna karta tabeli – kolumny, indeksy, relacje",
            "Dokumentacja pod F1 i w menu kontekstowym tabeli/kolumny, opisy kolumn w podpowiedziach i w drzewie",
            "Nowy wygląd (motyw Windows 11, ikony), nowa nazwa SQLens, logo, ikona, okno „O programie”",
            "Publikacja jako jeden plik SQLens.exe",
        }),
        ("1.0.0", "2026-10-06", new[]
        {
            "Pierwsza wersja: połączenie z SQL Server, wykonywanie skryptów z GO, wyniki w siatkach",
        }),
    };
}
