
namespace SqlManager.Docs;

/// <summary>
/// Documentation for selected BPM tables.
/// </summary>
internal static partial class BpmDoc
{
    // ============================================================
    // KS_DocumentItems
    // ============================================================
    private static XlTableDoc T_KS_DocumentItems() => OptimaDocBuilder.Table(
        "KS_DocumentItems", "KSI",
        "Tabela przechowująca informacje o przedmiocie faktury, tj towarach/usługach, których dotyczy- w tabeli znajdują się dane z pliku XML przekazywane w lokalizacji /Faktura/Fa/FaWiersze/FaWiersz",
        "Tabela przechowująca informacje o przedmiocie faktury, tj towarach/usługach, których dotyczy- w tabeli znajdują się\ndane z pliku XML przekazywane w lokalizacji /Faktura/Fa/FaWiersze/FaWiersz",
        [
            OptimaDocBuilder.C("KSI_Id", "int", "Id rekordu", isPk: true),
            OptimaDocBuilder.C("KSI_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents"),
            OptimaDocBuilder.C("KSI_ElementLp", "varchar(14)", "Kolejny numer wiersza faktury"),
            OptimaDocBuilder.C("KSI_ElementID", "varchar(50)", "Uniwersalny unikalny numer wiersza faktury"),
            OptimaDocBuilder.C("KSI_ElementDataDostawy", "datetime", "Data dokonania lub zakończenia dostawy towarów lub\nwykonania usługi lub data otrzymania zapłaty, o której\nmowa w art. 106b ust. 1 pkt 4, o ile taka data jest\nokreślona i różni się od daty wystawienia faktury. Pole\nwypełnia się dla przypadku, gdy dla poszczególnych\npozycji faktury występują różne daty"),
            OptimaDocBuilder.C("KSI_ElementNazwa", "varchar(512)", "Nazwa (rodzaj) towaru lub usługi. Pole opcjonalne\nwyłącznie dla przypadku określonego w art 106j ust. 3\npkt 2 ustawy (faktura korygująca)"),
            OptimaDocBuilder.C("KSI_Indeks", "varchar(50)", "Pole przeznaczone do wpisania wewnętrznego kodu\ntowaru lub usługi nadanego przez podatnika albo\ndodatkowego opisu"),
            OptimaDocBuilder.C("KSI_ElementEAN", "varchar(20)", "Globalny numer jednostki handlowej"),
            OptimaDocBuilder.C("KSI_ElementPKWiU", "varchar(50)", "Symbol Polskiej Klasyfikacji Wyrobów i Usług"),
            OptimaDocBuilder.C("KSI_ElementKodCN", "varchar(50)", "Symbol Nomenklatury Scalonej"),
            OptimaDocBuilder.C("KSI_ElementPKOB", "varchar(50)", "Symbol Polskiej Klasyfikacji Obiektów Budowlanych"),
            OptimaDocBuilder.C("KSI_ElementOpis", "varchar(50)", "Pole przeznaczone do wpisania przez sprzedawcę\ndodatkowych danych, które nie zostały uwzględnione\nw elementach struktury i nie są wymagane przepisami,\na które mogą znaleźć się na fakturze"),
            OptimaDocBuilder.C("KSI_ElementJM", "varchar(256)", "Miara dostarczonych towarów lub zakres wykonanych\nusług. Pole opcjonalne dla przypadku określonego w\nart. 106e ust. 5 pkt 3 ustawy (faktura uproszczona)"),
            OptimaDocBuilder.C("KSI_ElementIlosc", "decimal(22,6)", "Ilość (liczba) dostarczonych towarów lub zakres\nwykonanych usług. Pole opcjonalne dla przypadku\nokreślonego w art. 106e ust. 5 pkt 3 ustawy (faktura\nuproszczona)"),
            OptimaDocBuilder.C("KSI_ElementCenaNetto", "decimal(20,4)", "Cena jednostkowa towaru lub usługi bez kwoty podatku\n(cena jednostkowa netto). Pole opcjonalne dla\nprzypadków określonych w art. 106e ust. 2 i 3 oraz ust.\n5 pkt 3 ustawy (tj. świadczenie usług turystyki, dla\nktórych podstawę opodatkowania stanowi marża\nzgodnie z art. 119 ustawy; dostawa towarów\nużywanych, dzieł sztuki, przedmiotów kolekcjonerskich,\nantyków, dla których podstawę opodatkowania stanowi\nmarża zgodnie z art. 120 ust. 4 i ust. 5 ustawy; faktura\nuproszczona do 450 zł).\nW wersji 2026.0.1 umożliwiono obsługę czterech miejsc\npo przecinku (zwiększono pole z decimal(18,2) na\ndecimal(20,4))."),
            OptimaDocBuilder.C("KSI_ElementCenaBrutto", "decimal(18,2)", "Cena wraz z kwotą podatku (cena jednostkowa brutto),\nw przypadku zastosowania art. 106e ust. 7 i 8 ustawy"),
            OptimaDocBuilder.C("KSI_ElementKwotaRabatu", "decimal(18,2)", "Kwoty wszelkich opustów lub obniżek cen, w tym w\nformie rabatu z tytułu wcześniejszej zapłaty, o ile nie\nzostały one uwzględnione w cenie jednostkowej\nnetto.Pole opcjonalne dla przypadków określonych w\nart. 106e ust. 2 i 3 oraz ust. 5 pkt 1 ustawy, tj.:\nświadczenie usług turystyki, dla których podstawę\nopodatkowania stanowi marża zgodnie z art. 119\nustawy; dostawa towarów używanych, dzieł sztuki,\nprzedmiotów kolekcjonerskich, antyków, dla których\npodstawę opodatkowania stanowi marża zgodnie z art.\n120 ust. 4 i ust. 5 ustawy; dostawa towarów i\nświadczenie usług dokonywanych przez podatnika\nposiadającego na terytorium kraju siedzibę działalności\ngospodarczej lub stałe miejsce prowadzenia\ndziałalności gospodarczej, z którego dokonywane są te\nczynności, a w przypadku braku na terytorium kraju\nsiedziby działalności gospodarczej oraz stałego miejsca\nprowadzenia działalności gospodarczej - posiadającego\nna terytorium kraju stałe miejsce zamieszkania albo\nzwykłe miejsce pobytu, z którego dokonywane są te\nczynności, w przypadku gdy miejscem świadczenia jest\nterytorium państwa członkowskiego inne niż terytorium\nkraju, a osobą zobowiązaną do zapłaty podatku od\nwartości dodanej jest nabywca towaru lub usługobiorca\ni faktura dokumentująca te czynności nie jest\nwystawiana przez tego nabywcę lub usługobiorcę w\nimieniu i na rzecz podatnika."),
            OptimaDocBuilder.C("KSI_ElementWartoscNetto", "decimal(18,2)", "Wartość dostarczonych towarów lub wykonanych\nusług, objętych transakcją, bez kwoty podatku (wartość\nsprzedaży netto). Pole opcjonalne dla przypadków\nokreślonych w art. 106e ust. 2 i 3 oraz ust. 5 pkt 3\nustawy"),
            OptimaDocBuilder.C("KSI_ElementWartoscBrutto", "decimal(18,2)", "Wartość sprzedaży brutto, w przypadku zastosowania\nart. 106e ust. 7 i 8 ustawy"),
            OptimaDocBuilder.C("KSI_ElementwartoscVat", "decimal(18,2)", "Kwota podatku w przypadku, o którym mowa w art.\n106e ust. 10 ustawy"),
            OptimaDocBuilder.C("KSI_ElementStawkaVAT", "varchar(256)", "Stawka podatku. Pole opcjonalne dla przypadków\nokreślonych w art. 106e ust. 2, 3, 4 pkt 3 i ust. 5 pkt 3\nustawy, tj.: świadczenie usług turystyki, dla których\npodstawę opodatkowania stanowi marża zgodnie z art.\n119 ustawy; dostawa towarów używanych, dzieł sztuki,\nprzedmiotów kolekcjonerskich, antyków, dla których\npodstawę opodatkowania tanowi marża zgodnie z art.\n120 ust. 4 i ust. 5 ustawy; sprzedaż zwolniona, o której\nmowa w art. 106b ust. 3 pkt 2 ustawy, faktura\nuproszczona do 450 zł."),
            OptimaDocBuilder.C("KSI_ElementStawkaVATOSS", "decimal(9,6)", "Stawka podatku od wartości dodanej w przypadku, o\nktórym mowa w dziale XII w rozdziale 6a ustawy.\nPodaje się stawkę podatku od wartości dodanej w\nprzypadku wystawienia faktury dokumentującej\nczynności realizowane przez podatnika\nzidentyfikowanego na terytorium kraju do procedury\nunijnej OSS."),
            OptimaDocBuilder.C("KSI_ElementZal15OO", "smallint", "Znacznik dla towaru lub usługi wymienionych w\nzałączniku nr 15 do ustawy - wartość \"1\""),
            OptimaDocBuilder.C("KSI_ElementProcedura", "tinyint", "Wskazanie procedury:\n1 - stawka 0% stosowana w ramach sprzedaży\nkrajowej,\n2 - stawka 0% - wewnątrzwspólnotowa dostawa\ntowarów,\n3 - stawka 0% - eksport towarów,\n4 - dostawa, świadczenie poza terytorium kraju,\n5 - świadczenie usług z art. 100 ust. 1 pkt 4 ustawy,\n6 - towar/usługa wymienione w załączniku 15,\n7 - pozostała sprzedaż krajowa"),
            OptimaDocBuilder.C("KSI_ElementKwotaAkcyzy", "decimal(18,2)", "Kwota podatku akcyzowego zawarta w cenie towaru"),
            OptimaDocBuilder.C("KSI_ElementGrupaJPK", "varchar(256)", "Oznaczenie dotyczące dostawy i świadczenia usług"),
            OptimaDocBuilder.C("KSI_ElementProceduraJPK", "varchar(256)", "Oznaczenia dotyczące procedur"),
            OptimaDocBuilder.C("KSI_ElementKursWaluty", "decimal(22,6)", "Kurs waluty stosowany do wyliczenia kwoty podatku\nw przypadkach, o których mowa w art. 31a ustawy"),
        ],
        [],
        [],
        "do");

    // ============================================================
    // KS_DocumentLotNumbers
    // ============================================================
    private static XlTableDoc T_KS_DocumentLotNumbers() => OptimaDocBuilder.Table(
        "KS_DocumentLotNumbers", "KST",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji /Faktura/Fa/WarunkiTransakcji/NrPartiiTowaru.",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji\n/Faktura/Fa/WarunkiTransakcji/NrPartiiTowaru.",
        [
            OptimaDocBuilder.C("KST_Id", "int", "Id rekordu", isPk: true),
            OptimaDocBuilder.C("KST_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents"),
            OptimaDocBuilder.C("KST_WarunkiTransakcjiNrPartiiTowaru", "varchar(256)", "Numery partii towaru"),
        ],
        [],
        [],
        "do");

    // ============================================================
    // KS_DocumentOrderItems
    // ============================================================
    private static XlTableDoc T_KS_DocumentOrderItems() => OptimaDocBuilder.Table(
        "KS_DocumentOrderItems", "KST",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji Faktura/Fa/Zamowienie/ZamowienieWiersz.",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji\nFaktura/Fa/Zamowienie/ZamowienieWiersz.",
        [
            OptimaDocBuilder.C("KSJ_Id", "int", "Id rekordu", isPk: true),
            OptimaDocBuilder.C("KSJ_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents"),
            OptimaDocBuilder.C("KSJ_ZamElementLp", "varchar(14)", "Kolejny numer wiersza zamówienia lub umowy"),
            OptimaDocBuilder.C("KSJ_ZamElementID", "varchar(50)", "Uniwersalny unikalny numer wiersza zamówienia lub umowy"),
            OptimaDocBuilder.C("KSJ_ZamElementNazwa", "varchar(512)", "Nazwa (rodzaj) towaru lub usługi"),
            OptimaDocBuilder.C("KSJ_IndeksZam", "varchar(50)", "Pole przeznaczone do wpisania wewnętrznego kodu towaru\nlub usługi nadanego przez podatnika albo dodatkowego\nopisu"),
            OptimaDocBuilder.C("KSJ_ZamElementEAN", "varchar(20)", "Globalny numer jednostki handlowej"),
            OptimaDocBuilder.C("KSJ_ZamElementPKWiU", "varchar(50)", "Symbol Polskiej Klasyfikacji Wyrobów i Usług"),
            OptimaDocBuilder.C("KSJ_ZamElementKodCN", "varchar(50)", "Symbol Nomenklatury Scalonej"),
            OptimaDocBuilder.C("KSJ_ZamElementPKOB", "varchar(50)", "Symbol Polskiej Klasyfikacji Obiektów Budowlanych"),
            OptimaDocBuilder.C("KSJ_ZamElementJM", "varchar(256)", "Miara zamówionego towaru lub zakres usługi"),
            OptimaDocBuilder.C("KSJ_ZamElementIlosc", "decimal(22,6)", "Ilość zamówionego towaru lub zakres usługi"),
            OptimaDocBuilder.C("KSJ_ZamElementCenaNetto", "decimal(18,2)", "Cena jednostkowa netto"),
            OptimaDocBuilder.C("KSJ_ZamElementWartoscNetto", "decimal(18,2)", "Wartość zamówionego towaru lub usługi bez kwoty podatku"),
            OptimaDocBuilder.C("KSJ_ZamElementKwotaVAT", "decimal(18,2)", "Kwota podatku od zamówionego towaru lub usługi"),
            OptimaDocBuilder.C("KSJ_ZamElementStawkaVAT", "varchar(256)", "Stawka podatku"),
            OptimaDocBuilder.C("KSJ_ZamElementStawkaVATOSS", "decimal(9,6)", "Stawka podatku od wartości dodanej w przypadku, o którym\nmowa w dziale XII w rozdziale 6a ustawy"),
            OptimaDocBuilder.C("KSJ_ZamElementProcedura", "tinyint", "Znacznik dla towaru lub usługi wymienionych w załączniku\nnr 15 do ustawy - wartość \"1\""),
            OptimaDocBuilder.C("KSJ_ZamElementGrupaJPK", "varchar(256)", "Oznaczenie dotyczące dostawy i świadczenia usług"),
            OptimaDocBuilder.C("KSJ_ZamElementProceduraJPK", "varchar(256)", "Oznaczenia dotyczące procedur"),
            OptimaDocBuilder.C("KSJ_ZamElementKwotaAkcyzyZ", "decimal(18,2)", "Kwota podatku akcyzowego zawarta w cenie towaru"),
        ],
        [],
        [],
        "do");

    // ============================================================
    // KS_DocumentOrders
    // ============================================================
    private static XlTableDoc T_KS_DocumentOrders() => OptimaDocBuilder.Table(
        "KS_DocumentOrders", "KSZ",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji /Faktura/Fa/WarunkiTransakcji/Zamowienia.",
        "Tabela przechowuje dane z pliku XML, które są przekazywane w lokalizacji\n/Faktura/Fa/WarunkiTransakcji/Zamowienia.",
        [
            OptimaDocBuilder.C("KSZ_Id", "int", "Id rekordu", isPk: true),
            OptimaDocBuilder.C("KSZ_DocumentId", "int", "Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents"),
            OptimaDocBuilder.C("KSZ_WarunkiTransakcjiDataZamówienia", "datetime", "Data zamówienia; W strukturze FA(3) zmieniono\nzakres daty umowy w celu umożliwienia wpisywania\ndat począwszy od 1990r."),
            OptimaDocBuilder.C("KSZ_WarunkiTransakcjiNrZamówienia", "varchar(256)", "Numer zamówienia"),
        ],
        [],
        [],
        "do");
}
