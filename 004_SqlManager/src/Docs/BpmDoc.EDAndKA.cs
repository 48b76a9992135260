/*
 * Describes a group of tables in the do schema as data, for use by the surrounding documentation
 * code. The tables cover a document-manager folder tree, messages, attachments and errors from an
 * electronic delivery service, sustainability-reporting reference data, and tables that hold
 * pieces of structured invoice XML. Each private static method calls OptimaDocBuilder.Table with
 * the table name and its column prefix. It then passes a one-line description and a wrapped one,
 * the columns built by OptimaDocBuilder.C, a list that is empty in every call here, and the
 * relations built by OptimaDocBuilder.R. The methods share no state, can run in any order, and
 * call the builder again on every invocation.
 */
namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    /// <summary>
    /// This is the folder-and-document tree: DRT_DRTId points back to DRT_ID of this same table to
    /// give the parent folder, and DRT_Type separates the rows, 1 for a folder and 2 for a
    /// document. As in every table in this file, the trailing true flag of C is passed only for the
    /// identifier column. All three relations name DM_HeadTree first and join its DRT_ID to a key
    /// in the other table, so this table is the one side of each 1:MANY link. The parent link
    /// carried by DRT_DRTId is described in the column text, not as a relation.
    /// </summary>
    private static XlTableDoc T_DM_HeadTree() => OptimaDocBuilder.Table("DM_HeadTree","DRT","Tabela przechowuje informacje o strukturze katalogów i dokumentów utworzonej w managerze dokumentów","Tabela przechowuje informacje o strukturze katalogów i dokumentów utworzonej w managerze dokumentów",
        [
        OptimaDocBuilder.C("DRT_ID","int","Identyfikator dokumentu","","",true),
        OptimaDocBuilder.C("DRT_DRTId","int","Relacja do tabeli DM_HeadTree (samej siebie) przechowuje informację\no identyfikatorze katalogu nadrzędnego","","",false),
        OptimaDocBuilder.C("DRT_Name","nvarchar(255)","Nazwa katalogu","","",false),
        OptimaDocBuilder.C("DRT_CreationDate","datetime","Data otworzenia katalogu","","",false),
        OptimaDocBuilder.C("DRT_DCDCreator","int","DCD_ID operatora dodającego katalog","","",false),
        OptimaDocBuilder.C("DRT_ModificationDate","datetime","Data modyfikacji katalogu","","",false),
        OptimaDocBuilder.C("DRT_DCDModifiedById","int","DCD_ID operatora modyfikującego katalog","","",false),
        OptimaDocBuilder.C("DRT_Type","int","Typ rekordu\n1 – Katalog\n2 – dokument","","",false),
        OptimaDocBuilder.C("DRT_ArchiveAfterTime","int","Liczba dni po upływie których dokumenty w katalogu/dokumenty\nzostaną zarchiwizowane","","",false),
        OptimaDocBuilder.C("DRT_Versioning","bit","Czy dokumenty w katalogu/dokumenty mogą być wersjonowane\n0 – dokumenty w katalogu/dokumenty mają wyłączoną możliwość\nwersjonowania\n1 - dokumenty w katalogu/dokumenty mają włączoną możliwość\nwersjonowania","","",false),
        OptimaDocBuilder.C("DRT_Position","int","Przechowuje informację o pozycji katalogu w obrębie katalogu\nnadrzędnego","","",false),
        OptimaDocBuilder.C("DRT_Archived","bit","Czy dokument został zarchiwizowany:\n0 – dokument aktywny\n1 – dokument poddany archiwizacji","","",false),
        OptimaDocBuilder.C("DRT_Archival","bit","Czy rekord archiwalny\n0 – gdy dokument\\katalog znajduje się w managerze dokumentów\n1 – gdy dokument\\katalog został usunięty z managera dokumentów","","",false),
        ],[],[
            OptimaDocBuilder.R("DM_HeadTree", "DF_WorkCFBin", "1:MANY", "DRT_ID = DWB_DRTID"),
            OptimaDocBuilder.R("DM_HeadTree", "DM_Access", "1:MANY", "DRT_ID = DRA_DRTId"),
            OptimaDocBuilder.R("DM_HeadTree", "DM_DocumentsBin", "1:MANY", "DRT_ID = DRB_DRTId"),
        ],owner:"do");
    /// <summary>
    /// This table logs errors from connections to the delivery service. Its single relation names
    /// DF_ConfAPDictionary first, so one configuration point can own many error rows through APD_ID
    /// = EDR_APDId. EDR_OperatorId is documented only as an operator id, with no relation entry. By
    /// contrast, the description of EDW_OperatorId in ED_WorkAPProcess names the dictionary table
    /// it points to.
    /// </summary>
    private static XlTableDoc T_ED_Errors() => OptimaDocBuilder.Table("ED_Errors","EDR","Tabela przechowuje dane, które dotyczą błędów powstałych podczas połączenia z usługą E-Doręczenia","Tabela przechowuje dane, które dotyczą błędów powstałych podczas połączenia z usługą E-Doręczenia",
        [
        OptimaDocBuilder.C("EDR_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("EDR_APDId","int","ID punktu konfiguracyjnego – relacja do tabeli\nDF_ConfAPDictionary","","",false),
        OptimaDocBuilder.C("EDR_CreateDate","datetime","Data powstania błędu","","",false),
        OptimaDocBuilder.C("EDR_OperatorId","int","Id operatora","","",false),
        OptimaDocBuilder.C("EDR_Message","nvarchar(max)","Wiadomość wyświetlana w przypadku wystąpienia błędu","","",false),
        ],[],[
            OptimaDocBuilder.R("DF_ConfAPDictionary","ED_Errors","1:MANY","APD_ID = EDR_APDId"),
        ],owner:"do");
    /// <summary>
    /// Attachment rows hang off ED_Messages through EDA_EDMId. An R call with the same four
    /// arguments also appears in T_ED_Messages, because each table lists the relations it takes
    /// part in from either side. Column types are passed as plain text, so the builder gets image
    /// for EDA_Content exactly as written. EDA_AngleofRotation is documented as taking 0, 90, 180
    /// or 270 degrees.
    /// </summary>
    private static XlTableDoc T_ED_MessageAttachments() => OptimaDocBuilder.Table("ED_MessageAttachments","EDA","Tabela przechowuje informacje o załącznikach do wiadomości pobranych z usługi E-Doręczenia.","Tabela przechowuje informacje o załącznikach do wiadomości pobranych z usługi E-Doręczenia.",
        [
        OptimaDocBuilder.C("EDA_Id","int","Identyfikator rekordu","","",true),
        OptimaDocBuilder.C("EDA_AttachmentId","uniqueidentifier","Identyfikator załącznika","","",false),
        OptimaDocBuilder.C("EDA_EDMId","int","Relacja do tabeli ED_Message","","",false),
        OptimaDocBuilder.C("EDA_FileName","varchar(255)","Nazwa załącznika","","",false),
        OptimaDocBuilder.C("EDA_ContentType","varchar(250)","Rozszerzenie pliku załącznika","","",false),
        OptimaDocBuilder.C("EDA_Size","bigint","Rozmiar załącznika","","",false),
        OptimaDocBuilder.C("EDA_Content","image","Zawartość binarna załącznika","","",false),
        OptimaDocBuilder.C("EDA_Position","int","Pozycja załącznika na liście załączników wiadomości z e-\nDoręczeń","","",false),
        OptimaDocBuilder.C("EDA_AngleofRotation","int","Kąt obrotu wyświetlonego załącznika, wyświetlany w\nstopniach (90, 180, 270, 0)","","",false),
        OptimaDocBuilder.C("EDA_Archival","bit","Czy rekord archiwalny","","",false),
        ],[],[
            OptimaDocBuilder.R("ED_Messages","ED_MessageAttachments","1:MANY","EDM_Id = EDA_EDMId"),
        ],owner:"do");
    /// <summary>
    /// This table holds messages fetched from the delivery service and is the one side of two
    /// relations, both joined on EDM_Id. The child tables repeat those entries in their own lists.
    /// Changing a join here therefore means changing the matching R call in T_ED_MessageAttachments
    /// or T_ED_WorkAPProcess as well. EDM_MessageId is a varchar identifier kept apart from the int
    /// key EDM_Id.
    /// </summary>
    private static XlTableDoc T_ED_Messages() => OptimaDocBuilder.Table("ED_Messages","EDM","Tabela przechowuje dane wiadomości pobranych z usługi e-Doręczenia.","Tabela przechowuje dane wiadomości pobranych z usługi e-Doręczenia.",
        [
        OptimaDocBuilder.C("EDM_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("EDM_MessageId","varchar(250)","Id wiadomości","","",false),
        OptimaDocBuilder.C("EDM_SenderName","varchar(500)","Nadawca wiadomości","","",false),
        OptimaDocBuilder.C("EDM_Subject","nvarchar(500)","Temat wiadomości","","",false),
        OptimaDocBuilder.C("EDM_DeliveryDate","datetime","Data doręczenia","","",false),
        OptimaDocBuilder.C("EDM_TextBody","text","Treść wiadomości","","",false),
        OptimaDocBuilder.C("EDM_EvidencesFile","varbinary(max)","Zip z dowodami technicznymi, które dotyczą wiadomości","","",false),
        ],[],[
            OptimaDocBuilder.R("ED_Messages","ED_MessageAttachments","1:MANY","EDM_Id = EDA_EDMId"),
            OptimaDocBuilder.R("ED_Messages","ED_WorkAPProcess","1:MANY","EDM_Id = EDW_EDMId"),
        ],owner:"do");
    /// <summary>
    /// Each row is a processing record that ties a message to a configuration point. It is the many
    /// side of two relations: one from DF_ConfAPDictionary on APD_ID = EDW_APDId, and one from
    /// ED_Messages on EDM_Id = EDW_EDMId. EDW_Status is a tinyint with two documented values: 1
    /// when a user has downloaded the message, and 5 when it has been processed into a document.
    /// The description of EDW_OperatorId names its target as do.DF_ConfOSDictionary, the same
    /// schema that is passed as owner.
    /// </summary>
    private static XlTableDoc T_ED_WorkAPProcess() => OptimaDocBuilder.Table("ED_WorkAPProcess","EDW","Tabela przechowuje dane, które dotyczą przeprocesowanych wiadomości z usługi e-Doręczenia","Tabela przechowuje dane, które dotyczą przeprocesowanych wiadomości z usługi e-Doręczenia",
        [
        OptimaDocBuilder.C("EDW_Id","int","Identyfikator rekordu","","",true),
        OptimaDocBuilder.C("EDW_APDId","int","ID punktu konfiguracyjnego – relacja do tabeli\nDF_ConfAPDictionary","","",false),
        OptimaDocBuilder.C("EDW_EDMId","int","Identyfikator wiadomości, relacja do tabeli ED_Message","","",false),
        OptimaDocBuilder.C("EDW_CreateDate","datetime","Data pobrania wiadomości w Comarch BPM","","",false),
        OptimaDocBuilder.C("EDW_OperatorId","int","ID operatora dodającego dokumenty, relacja do tabeli\ndo.DF_ConfOSDictionary","","",false),
        OptimaDocBuilder.C("EDW_Status","tinyint","Status procesowanego pliku:\n1 – wiadomość została pobrana przez użytkownika\n5 – wiadomość przeprocesowana w Comarch BPM\n(wygenerowany dokument BPM)","","",false),
        OptimaDocBuilder.C("EDW_Archival","bit","Czy rekord archiwalny","","",false),
        ],[],[
            OptimaDocBuilder.R("DF_ConfAPDictionary","ED_WorkAPProcess","1:MANY","APD_ID = EDW_APDId"),
            OptimaDocBuilder.R("ED_Messages","ED_WorkAPProcess","1:MANY","EDM_Id = EDW_EDMId"),
        ],owner:"do");
    /// <summary>
    /// These are disclosure requirements for sustainability reporting, each tied to one standard
    /// through EDR_ESNID. The relation from ESG_General on ESN_ID = EDR_ESNID is listed here and
    /// again in T_ESG_General. Each name is kept twice, in Polish and English varchar(1000)
    /// columns, while the code is nvarchar(50).
    /// </summary>
    private static XlTableDoc T_ESG_DisclosureRequirements() => OptimaDocBuilder.Table("ESG_DisclosureRequirements","EDR","Tabela dodana w wersji 2025.1.0; tabela związana ze wspomaganiem raportowania ESG, w której znajdują się wymagania dotyczące ujawniania informacji.","Tabela dodana w wersji 2025.1.0; tabela związana ze wspomaganiem raportowania ESG, w której znajdują się\nwymagania dotyczące ujawniania informacji.",
        [
        OptimaDocBuilder.C("EDR_ID","int","Kolumna, która zawiera identyfikator rekordu","","",true),
        OptimaDocBuilder.C("EDR_ESNID","int","Kolumna, która zawiera identyfikator standardu z tabeli\nESG_General","","",false),
        OptimaDocBuilder.C("EDR_Code","nvarchar(50)","Kolumna, która zawiera kod wymogu dotyczącego\nujawniania informacji","","",false),
        OptimaDocBuilder.C("EDR_FullNamePL","varchar(1000)","Kolumna, która zawiera nazwę wymogu dotyczącego\nujawniania informacji w języku polskim","","",false),
        OptimaDocBuilder.C("EDR_FullNameEN","varchar(1000)","Kolumna, która zawiera nazwę wymogu dotyczącego\nujawniania informacji w języku angielskim","","",false),
        ],[],[
            OptimaDocBuilder.R("ESG_General","ESG_DisclosureRequirements","1:MANY","ESN_ID = EDR_ESNID"),
        ],owner:"do");
    /// <summary>
    /// This is the top level of the reporting reference data: the standards themselves, each with a
    /// code and Polish and English names. Its relation list holds only the link down to
    /// ESG_DisclosureRequirements. Indicators reach a standard only through a requirement.
    /// </summary>
    private static XlTableDoc T_ESG_General() => OptimaDocBuilder.Table("ESG_General","ESN","Tabela dodana w wersji 2025.1.0; tabela związana ze wspomaganiem raportowania ESG, w której znajdują się ogólne Europejskie Standardy Sprawozdawczości w Zakresie Zrównoważonego rozwoju (ESRS).","Tabela dodana w wersji 2025.1.0; tabela związana ze wspomaganiem raportowania ESG, w której znajdują się ogólne\nEuropejskie Standardy Sprawozdawczości w Zakresie Zrównoważonego rozwoju (ESRS).",
        [
        OptimaDocBuilder.C("ESN_ID","int","Kolumna, która zawiera identyfikator rekordu","","",true),
        OptimaDocBuilder.C("ESN_Code","nvarchar(50)","Kolumna, która zawiera kod standardu","","",false),
        OptimaDocBuilder.C("FullNamePl","varchar(1000)","Kolumna, która zawiera nazwę standardu w języku\npolskim","","",false),
        OptimaDocBuilder.C("ESN_FullNameEN","varchar(1000)","Kolumna, która zawiera nazwę standardu w języku\nangielskim","","",false),
        ],[],[
            OptimaDocBuilder.R("ESG_General","ESG_DisclosureRequirements","1:MANY","ESN_ID = EDR_ESNID"),
        ],owner:"do");
    /// <summary>
    /// Indicators sit under disclosure requirements through ESI_EDRID, which is described as
    /// pointing to ESG_DisclosureRequirements. The relation list passed here is empty, so that link
    /// is stated only in the column text. Besides the names in two languages, ESI_Type and ESI_Unit
    /// hold the kind of indicator and its unit as free text of up to 100 characters.
    /// </summary>
    private static XlTableDoc T_ESG_Indicators() => OptimaDocBuilder.Table("ESG_Indicators","ESI","Tabela dodana w wersji 2025.1.0; tabela związana ze wspomaganiem raportowania ESG, w której znajdują się wskaźniki ESG.","Tabela dodana w wersji 2025.1.0; tabela związana ze wspomaganiem raportowania ESG, w której znajdują się\nwskaźniki ESG.",
        [
        OptimaDocBuilder.C("ESI_ID","int","Kolumna, która zawiera identyfikator rekordu","","",true),
        OptimaDocBuilder.C("ESI_EDRID","int","Kolumna, która zawiera identyfikator wymogu\ndotyczącego ujawniania informacji z tabeli\nESG_DisclosureRequirements","","",false),
        OptimaDocBuilder.C("ESI_Code","nvarchar(50)","Kolumna, która zawiera kod wskaźnika ESG","","",false),
        OptimaDocBuilder.C("ESI_FullNamePL","varchar(1000)","Kolumna, która zawiera nazwę wskaźnika ESG w języku\npolskim","","",false),
        OptimaDocBuilder.C("ESI_FullNameEN","varchar(1000)","Kolumna, która zawiera nazwę wskaźnika ESG w języku\nangielskim","","",false),
        OptimaDocBuilder.C("ESI_Type","nvarchar(100)","Kolumna, która zawiera nazwę rodzaju wskaźnika ESG","","",false),
        OptimaDocBuilder.C("ESI_Unit","nvarchar(100)","Kolumna, która zawiera nazwę jednostki/miary wskaźnika\nESG","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// This is the root of the KA tables, which store the attachment part of a structured invoice
    /// XML under /Faktura/Zalacznik/BlokDanych. The wrapped description adds that a structured
    /// invoice may carry only one attachment. That is why a data block links straight to the
    /// invoice document through KAA_DocumentId. KA_DataBlockMetaData, KA_DataBlockTable and
    /// KA_DataBlockText refer to a row here through their DataBlockId columns.
    /// </summary>
    private static XlTableDoc T_KA_AttachmentDataBlock() => OptimaDocBuilder.Table("KA_AttachmentDataBlock","KAA","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane pochodzące z pliku XML, które są przekazywane do lokalizacji /Faktura/Zalacznik/BlokDanych.","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane pochodzące z pliku XML, które są przekazywane do\nlokalizacji /Faktura/Zalacznik/BlokDanych. Przy założeniu, że do jednej faktury ustrukturyzowanej można dodać\nwyłącznie jeden załącznik, bloki danych mogą zostać powiązane bezpośrednio z dokumentem, a potem odtworzone.",
        [
        OptimaDocBuilder.C("KAA_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KAA_DocumentId","int","Identyfikator dokumentu KSeF; relacja do tabeli\nKS_Documents","","",false),
        OptimaDocBuilder.C("KAA_ZNaglowek","varchar(512)","Nagłówek bloku danych","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Key/value pairs from the MetaDane element of a data block are stored one pair per row and
    /// joined to KA_AttachmentDataBlock through KAM_DataBlockId. Key and value are each limited to
    /// 256 characters.
    /// </summary>
    private static XlTableDoc T_KA_DataBlockMetaData() => OptimaDocBuilder.Table("KA_DataBlockMetaData","KAM","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji /Faktura/Zalacznik/BlokDanych/MetaDane.","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji\n/Faktura/Zalacznik/BlokDanych/MetaDane.",
        [
        OptimaDocBuilder.C("KAM_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KAM_DataBlockId","int","Identyfikator bloku danych załącznika dokumentu KSeF;\nrelacja do tabeli KA_AttachmentDataBlock","","",false),
        OptimaDocBuilder.C("KAM_ZKlucz","varchar(256)","Klucz metadanych","","",false),
        OptimaDocBuilder.C("KAM_ZWartosc","varchar(256)","Wartość klucza metadanych","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Each row stands for one Tabela element inside a data block. KA_TableColumn,
    /// KA_TableMetaData, KA_TableRow and KA_TableSum all point here through their TableId columns.
    /// A whole table is therefore rebuilt by reading those four tables for one KAT_Id. Only the
    /// table's description, KAT_Opis, is kept on this row.
    /// </summary>
    private static XlTableDoc T_KA_DataBlockTable() => OptimaDocBuilder.Table("KA_DataBlockTable","KAT","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji /Faktura/Zalacznik/BlokDanych/Tabela.","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji\n/Faktura/Zalacznik/BlokDanych/Tabela.",
        [
        OptimaDocBuilder.C("KAT_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KAT_DataBlockId","int","Identyfikator bloku danych załącznika dokumentu KSeF,\nrelacja do tabeli KA_AttachmentDataBlock","","",false),
        OptimaDocBuilder.C("KAT_Opis","varchar(512)","Opis tabeli","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Rows hold paragraphs from the Tekst element of a data block. The column text allows 1 to 10
    /// paragraphs per attachment. The wrapped description notes that an attachment may have no text
    /// at all, so a block with zero rows here is valid.
    /// </summary>
    private static XlTableDoc T_KA_DataBlockText() => OptimaDocBuilder.Table("KA_DataBlockText","KAD","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji .","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji .\n/Faktura/Zalacznik/BlokDanych/Tekst. Załącznik może nie mieć opisu bloku danych.",
        [
        OptimaDocBuilder.C("KAD_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KAD_DataBlockId","int","Identyfikator bloku danych załącznika dokumentu KSeF,\nrelacja do tabeli KA_AttachmentDataBlock","","",false),
        OptimaDocBuilder.C("KAD_Akapit","varchar(512)","Opis bloku danych. Ilość wystąpień dla jednego załącznika\nto 1-10.","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Rows hold the header columns (TNaglowek/Kol) of a data block table, with the column name in
    /// KTC_NKom. The wrapped description allows 1 to 20 header columns per table and one header per
    /// table. Cells in KA_TableRowCell and totals in KA_TableSum point to KTC_Id, which ties each
    /// value to a named column.
    /// </summary>
    private static XlTableDoc T_KA_TableColumn() => OptimaDocBuilder.Table("KA_TableColumn","KTC","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji /Faktura/Zalacznik/BlokDanych/Tabela/TNaglowek/Kol.","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji\n/Faktura/Zalacznik/BlokDanych/Tabela/TNaglowek/Kol. Dozwolona ilość wystąpień kolumn nagłówkowych dla\npojedynczej tabeli wynosi 1-20, jedna tabela może mieć jeden nagłówek..",
        [
        OptimaDocBuilder.C("KTC_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KTC_TableId","int","Identyfikator tabeli bloku danych załącznika dokumentu\nKSeF, relacja do tabeli KA_DataBlockTable","","",false),
        OptimaDocBuilder.C("KTC_NKom","varchar(256)","Nazwa kolumny","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// This key/value metadata belongs to a single data block table rather than to the whole block,
    /// and is keyed by KTM_TableId. The wrapped description allows 0 to 1000 entries per table, so
    /// an empty set is valid.
    /// </summary>
    private static XlTableDoc T_KA_TableMetaData() => OptimaDocBuilder.Table("KA_TableMetaData","KTM","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji /Faktura/Zalacznik/BlokDanych/Tabela/TMetaDane.","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji\n/Faktura/Zalacznik/BlokDanych/Tabela/TMetaDane. Liczba wystąpień w tabeli bloku danych załącznika wynosi 0-\n1000.",
        [
        OptimaDocBuilder.C("KTM_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KTM_TableId","int","Identyfikator tabeli bloku danych załącznika dokumentu\nKSeF, relacja do tabeli KA_DataBlockTable","","",false),
        OptimaDocBuilder.C("KTM_ZKlucz","varchar(256)","Klucz metadanych tabeli","","",false),
        OptimaDocBuilder.C("KTM_ZWartosc","varchar(256)","Wartość klucza metadanych tabeli","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// A row here holds no data of its own, only its id and the table it belongs to. It exists to
    /// group cells, so a row's content comes from the KA_TableRowCell entries whose KAC_TableRowId
    /// equals KAR_Id.
    /// </summary>
    private static XlTableDoc T_KA_TableRow() => OptimaDocBuilder.Table("KA_TableRow","KAR","Tabela dodana w wersji 2025.2.3; tabela, która reprezentuje wiersze tabeli bloku danych załącznika.","Tabela dodana w wersji 2025.2.3; tabela, która reprezentuje wiersze tabeli bloku danych załącznika. Służy do\npowiązania poszczególnych wierszy z odpowiadającą im tabelą. Lokalizacja wierszy w pliku XML to\n/Faktura/Zalacznik/BlokDanych/Tabela/Wiersz",
        [
        OptimaDocBuilder.C("KAR_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KAR_TableId","int","Identyfikator tabeli bloku danych załącznika dokumentu\nKSeF, relacja do tabeli KA_DataBlockTable","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Each cell sits where a row meets a header column: KAC_TableRowId picks the row,
    /// KAC_TableColumnId picks the column, and the value is in KAC_WKom. For example, a table with
    /// two header columns and three rows is stored as 2 KA_TableColumn rows and 3 KA_TableRow rows,
    /// plus up to 6 cells here.
    /// </summary>
    private static XlTableDoc T_KA_TableRowCell() => OptimaDocBuilder.Table("KA_TableRowCell","KAC","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji /Faktura/Zalacznik/BlokDanych/Tabela/Wiersz/WKom.","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji\n/Faktura/Zalacznik/BlokDanych/Tabela/Wiersz/WKom.",
        [
        OptimaDocBuilder.C("KAC_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KAC_TableRowId","int","Identyfikator wiersza tabeli bloku danych załącznika\ndokumentu KSeF, relacja do tabeli KA_TableRow","","",false),
        OptimaDocBuilder.C("KAC_TableColumnId","int","Identyfikator kolumny tabeli bloku danych załącznika\ndokumentu KSeF, relacja do tabeli KA_TableColumn","","",false),
        OptimaDocBuilder.C("KAC_WKom","varchar(256)","Wartość komórki wiersza tabeli","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Rows hold summary values from the Suma element. KAS_TableId names the table and
    /// KAS_TableColumnId names the header column the total belongs to. The total itself is stored
    /// as text of up to 256 characters in KAS_SKom.
    /// </summary>
    private static XlTableDoc T_KA_TableSum() => OptimaDocBuilder.Table("KA_TableSum","KAS","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji /Faktura/Zalacznik/BlokDanych/Tabela/Suma","Tabela dodana w wersji 2025.2.3; tabela, która przechowuje dane z pliku XML, przekazywane do lokalizacji\n/Faktura/Zalacznik/BlokDanych/Tabela/Suma",
        [
        OptimaDocBuilder.C("KAS_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KAS_TableId","int","Identyfikator tabeli bloku danych załącznika dokumentu\nKSeF, relacja do tabeli KA_DataBlockTable","","",false),
        OptimaDocBuilder.C("KAS_TableColumnId","int","Identyfikator kolumny tabeli bloku danych załącznika\ndokumentu KSeF, relacja do tabeli KA_TableColumn","","",false),
        OptimaDocBuilder.C("KAS_SKom","varchar(256)","Wartość podsumowania tabeli","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Rows hold free-form key/value lines from /Faktura/Fa/DodatkowyOpis, tied to an invoice
    /// through KSO_DocumentId. The key and the value share the same long description and are each
    /// limited to 256 characters. KSO_DodatkowyOpisNrWiersza is varchar(14), and its description
    /// gives the allowed number of occurrences as 0 to 10000.
    /// </summary>
    private static XlTableDoc T_KS_AdditionalDescriptions() => OptimaDocBuilder.Table("KS_AdditionalDescriptions","KSO","Tabela przechowuje dane z pliku XML przekazywane w lokalizacji /Faktura/Fa/DodatkowyOpis","Tabela przechowuje dane z pliku XML przekazywane w lokalizacji /Faktura/Fa/DodatkowyOpis",
        [
        OptimaDocBuilder.C("KSO_Id","int","Identyfikator rekordu","","",true),
        OptimaDocBuilder.C("KSO_DocumentId","int","Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents","","",false),
        OptimaDocBuilder.C("KSO_DodatkowyOpisNrWiersza","varchar(14)","Zmieniono liczbę wystąpień. (0-10000)","","",false),
        OptimaDocBuilder.C("KSO_DodatkowyOpisKlucz","varchar(256)","Pola rezerwowe przeznaczone dla wykazywania\ndodatkowych informacji na fakturze, w tym wymaganych\nprzepisami prawa, dla których nie zostały przewidziane\ninne pola/elementy.","","",false),
        OptimaDocBuilder.C("KSO_DodatkowyOpisWartosc","varchar(256)","Pola rezerwowe przeznaczone dla wykazywania\ndodatkowych informacji na fakturze, w tym wymaganych\nprzepisami prawa, dla których nie przewidziano innych\npól/elementów","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Rows hold the numbers of advance invoices that are settled with the current invoice, from
    /// /Faktura/Fa/FakturaZaliczkowa. The two number columns cover the two cases the descriptions
    /// name. KSA_FakturaZaliczkowaNumer holds the advance invoice's own number.
    /// KSA_FakturaZaliczkowaNumerKSeF holds its identifier in the national e-invoice system, which
    /// is required when the advance invoice was issued there.
    /// </summary>
    private static XlTableDoc T_KS_ASIDocuments() => OptimaDocBuilder.Table("KS_ASIDocuments","KSA","Tabela przechowuje numery dokumentów faktur zaliczkowych, które są rozliczane z daną fakturą - w tabeli znajdują się dane z pliku XML przekazywane w lokalizacji /Faktura/Fa/FakturaZaliczkowa/","Tabela przechowuje numery dokumentów faktur zaliczkowych, które są rozliczane z daną fakturą - w tabeli znajdują\nsię dane z pliku XML przekazywane w lokalizacji /Faktura/Fa/FakturaZaliczkowa/",
        [
        OptimaDocBuilder.C("KSA_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KSA_FakturaZaliczkowaNumer","varchar(256)","Numer faktury zaliczkowej. Pole obowiązkowe dla faktury\nwystawianej po wydaniu towaru lub wykonaniu usługi, o\nktórej mowa w art. 106f ust. 3 ustawy i ostatniej z faktur, o\nktórej mowa w art. 106f ust. 4 ustawy","","",false),
        OptimaDocBuilder.C("KSA_FakturaZaliczkowaNumerKSeF","varchar(250)","Numer identyfikujący fakturę zaliczkową w KSeF. Pole\nobowiązkowe w przypadku, gdy faktura zaliczkowa była\nwystawiona za pomocą KSeF","","",false),
        ],[],[],owner:"do");
    /// <summary>
    /// Rows hold the bank accounts named on an invoice, with several allowed per document through
    /// KSB_DocumentId. KSB_NrRachunku is varchar(34), a length its description ties to the longest
    /// account number in use worldwide, with room for special characters. KSB_NrRachunkuSWIFT is
    /// varchar(11), the full length of a SWIFT code that includes a branch part.
    /// KSB_RachunekWlasnyBanku is a tinyint that marks a bank's own account.
    /// </summary>
    private static XlTableDoc T_KS_BankAccounts() => OptimaDocBuilder.Table("KS_BankAccounts","KSB","Tabela przechowuje dane, które dotyczą numerów rachunków bankowych.","Tabela przechowuje dane, które dotyczą numerów rachunków bankowych.",
        [
        OptimaDocBuilder.C("KSB_Id","int","Id rekordu","","",true),
        OptimaDocBuilder.C("KSB_DocumentId","int","Identyfikator dokumentu KSeF, relacja do tabeli\nKS_Documents","","",false),
        OptimaDocBuilder.C("KSB_NrRachunku","varchar(34)","Pełny numer rachunku bankowego zgodny z maksymalną\ndługością numeru występującą na świecie oraz\nmożliwością wystąpienia znaków specjalnych.","","",false),
        OptimaDocBuilder.C("KSB_NrRachunkuSWIFT","varchar(11)","Kod SWIFT","","",false),
        OptimaDocBuilder.C("KSB_RachunekWlasnyBanku","tinyint","Rachunek własny banku","","",false),
        OptimaDocBuilder.C("KSB_NazwaBanku","varchar(256)","Nazwa banku","","",false),
        OptimaDocBuilder.C("KSB_OpisRachunku","varchar(256)","Opis rachunku","","",false),
        ],[],[],owner:"do");
}
