/*
 * Builds documentation records for two workflow tables: one storing document attachments and one
 * storing earlier values of controls on documents. Each private static method is a single
 * expression that passes to OptimaDocBuilder.Table a table name, a column-name prefix, a short
 * Polish label, a longer Polish description, an array of column entries made by
 * OptimaDocBuilder.C, an empty index array, and relation tuples made by OptimaDocBuilder.R, with
 * "do" as the last argument. The methods share no fields and neither calls the other, so they can
 * run in any order. Each call creates its own arrays, so callers get separate array instances
 * every time.
 */
namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    /// <summary>
    /// Describes the attachment table in 25 column entries, and every column name carries the DWB_
    /// prefix given as the second argument. Only DWB_ID passes true as the final argument to
    /// OptimaDocBuilder.C; each of the other columns passes false, and every column passes two
    /// empty strings in the fourth and fifth positions. The table description quotes web.config
    /// entries for the WorkMode and DestinationAttachmentsWorkflow keys, with escaped quotes
    /// keeping the XML inside the C# literal and "\n" splitting the text into lines. Each of the
    /// four relations lists the parent table first, so DWC_ID = DWB_DWCID declares that one
    /// DF_WorkCF row can link to many attachment rows.
    /// </summary>
    private static XlTableDoc T_DF_WorkCFBin()
        => OptimaDocBuilder.Table("DF_WorkCFBin", "DWB", "załączniki",
            "Tabela przechowuje informacje o załącznikach. Jeżeli w pliku web.config ustawiono <add key=\"WorkMode\" value=\"XL\"\n" +
            "/> oraz <add key=\"DestinationAttachmentsWorkflow\" value=\"DO\" /> załączniki będą zapisywane w tabeli\n" +
            "DF_WorkCFBin. W przypadku zmiany w kluczu <add key=\"DestinationAttachmentsWorkflow\" value=\"XL\" /> załączniki\n" +
            "będą zapisywane w tabeli Comarch ERP XL - cdn.DaneBinarne. Jeżeli <add key=\"WorkMode\" value=\" \" /> jest inny\n" +
            "niż XL (tj. Altum, Optima, CEE, Standalone) załączniki zawsze będą zapisywane w tabeli DF_WorkCFBin .",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("DWB_ID", "uniqueidentifier", "Identyfikator rekordu w postaci GUID (na potrzeby\n" +
                    "mechanizmu pozwalającego zapisać załączniki na dysk)", "", "", true),
                OptimaDocBuilder.C("DWB_DWCID", "int", "Powiązane z tabelą wartości kontrolek DF_WorkCF", "", "", false),
                OptimaDocBuilder.C("DWB_POS", "int", "Nieużywane", "", "", false),
                OptimaDocBuilder.C("DWB_BIN", "varbinary(max)", "Zawartość binarna załącznika w przypadku konfiguracji, w\n" +
                    "której załączniki są zapisywane do tabeli DF_WorkCFBin", "", "", false),
                OptimaDocBuilder.C("DWB_Name", "varchar(255)", "Nazwa pliku załącznika", "", "", false),
                OptimaDocBuilder.C("DWB_FilePath", "varchar(2000)", "Nieużywane", "", "", false),
                OptimaDocBuilder.C("DWB_Mode", "int", "Nieużywane", "", "", false),
                OptimaDocBuilder.C("DWB_ERPId", "int", "Powiązanie z tabelą cdn.DaneBinarne", "", "", false),
                OptimaDocBuilder.C("DWB_Size", "int", "Rozmiar pliku w bajtach", "", "", false),
                OptimaDocBuilder.C("DWB_Archival", "int", "0 – aktywny\n1 - archiwalny", "", "", false),
                OptimaDocBuilder.C("DWB_CreateDate", "datetime", "Data dodania załącznika", "", "", false),
                OptimaDocBuilder.C("DWB_CompanyId", "int", "ID firmy", "", "", false),
                OptimaDocBuilder.C("DWB_ModificationData", "datetime", "Data i godzina modyfikacji", "", "", false),
                OptimaDocBuilder.C("DWB_DDSID", "int", "Relacja do słownika etapów DF_ConfDSDictionary", "", "", false),
                OptimaDocBuilder.C("DWB_DCDID", "int", "Relacja do słownika użytkowników DF_ConfOSDictionary", "", "", false),
                OptimaDocBuilder.C("DWB_AngleOfRotation", "int", "Kąt obrotu załącznika wyrażony w stopniach", "", "", false),
                OptimaDocBuilder.C("DWB_DRTID", "int", "Id dokumentu z managera dokumentów", "", "", false),
                OptimaDocBuilder.C("DWB_IbardId", "bigint(8)", "Identyfikator dokumentu w IBARD", "", "", false),
                OptimaDocBuilder.C("DWB_ArchiveDocumentTypeId", "varchar(255)", "ID typu dokumentu w Repozytorium, przypisanego do\n" +
                    "dokumentu w Repozytorium utworzonego po przesłaniu\n" +
                    "pliku załącznika na dokumencie BPM", "", "", false),
                OptimaDocBuilder.C("DWB_ArchiveDocumentId", "varchar(255)", "ID dokumentu w Repozytorium, utworzonego po\n" +
                    "przesłaniu pliku załącznika na dokumencie BPM", "", "", false),
                OptimaDocBuilder.C("DWB_ArchiveDocumentLocationId", "varchar(255)", "ID lokalizacji dokumentu w Repozytorium, utworzonego po\n" +
                    "przesłaniu pliku załącznika na dokumencie BPM", "", "", false),
                OptimaDocBuilder.C("DWB_ArchiveDocumentLinkId", "varchar(255)", "ID linku do dokumentu w Repozytorium, utworzonego po\n" +
                    "przesłaniu pliku z kontrolki załącznik do Repozytorium", "", "", false),
                OptimaDocBuilder.C("DWB_Signed", "bit", "Czy dokument został podpisany elektronicznie:\n" +
                    "0 – dokument nie został podpisany elektronicznie\n" +
                    "1 – dokument został podpisany elektronicznie", "", "", false),
                OptimaDocBuilder.C("DWB_ArchivedinRepository", "bit", "Kolumna dodana w wersji 2025.1.0; znajduje się w niej\n" +
                    "wartość:\n" +
                    "Null – jeśli dokument został dodany do obiegu przed\n" +
                    "wersją 2025.1.0\n" +
                    "0 – jeśli dany załącznik nie został zarchiwizowany\n" +
                    "w Repozytorium\n" +
                    "1 – jeśli dany załącznik został zarchiwizowany\n" +
                    "w Repozytorium w wyniku automatycznej archiwizacji\n" +
                    "dokumentu (jeśli na definicji kontrolki typu Załącznik\n" +
                    "w aplikacji desktop Comarch BPM zaznaczono parametr\n" +
                    "„Automatyczna archiwizacja dokumentu w Repozytorium”,\n" +
                    "wybrano etap i zapisano zmiany).", "", "", false),
                OptimaDocBuilder.C("DWB_IDInt", "int", "ID załącznika", "", "", false),
            },
            System.Array.Empty<XlIndexDoc>(),
            new (string, string, string, string)[]
            {
                OptimaDocBuilder.R("DF_WorkCF", "DF_WorkCFBin", "1:MANY", "DWC_ID = DWB_DWCID"),
                OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCFBin", "1:MANY", "DDS_ID = DWB_DDSID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkCFBin", "1:MANY", "DCD_ID = DWB_DCDID"),
                OptimaDocBuilder.R("DM_HeadTree", "DF_WorkCFBin", "1:MANY", "DRT_ID = DWB_DRTID"),
            },
            "do");

    /// <summary>
    /// Describes the history table in 16 column entries prefixed DWJ_, and again only the first
    /// column, DWJ_ID, passes true as the final argument. The descriptions give a separate value
    /// column to each control type: int, real, datetime, list position, string and decimal. A
    /// history row can therefore keep a control's value in the column for its type rather than in
    /// one shared field. Each of the five relation tuples puts the parent first, DF_WorkCFHistory
    /// second and the join last, as in DWD_ID = DWJ_DWDId for DF_Work. The column names in those
    /// join strings use the same mixed casing as the column entries above, such as DWJ_DWCId beside
    /// DWJ_DDSID.
    /// </summary>
    private static XlTableDoc T_DF_WorkCFHistory()
        => OptimaDocBuilder.Table("DF_WorkCFHistory", "DWJ", "historyczne wartości kontrolek dokumentu",
            "W tabeli przechowywane są informacje o historycznych wartościach kontrolek na dokumentach",
            new XlColumnDoc[]
            {
                OptimaDocBuilder.C("DWJ_ID", "int", "Identyfikator rekordu", "", "", true),
                OptimaDocBuilder.C("DWJ_DWCId", "int", "Relacja do tabeli z wartościami kontrolek dokumentu DF_WorkCF", "", "", false),
                OptimaDocBuilder.C("DWJ_DWDId", "int", "Relacja do tabeli nagłówka dokumentu DF_Work", "", "", false),
                OptimaDocBuilder.C("DWJ_DKOId", "int", "Relacja do tabeli słownikowej definicji kontrolek DF_ConfCFCardDokFlow", "", "", false),
                OptimaDocBuilder.C("DWJ_ValueInt", "int", "Wartości kontrolek typu Int", "", "", false),
                OptimaDocBuilder.C("DWJ_ValueReal", "real", "Wartość kontrolek typu Real", "", "", false),
                OptimaDocBuilder.C("DWJ_ValueDate", "datetime", "Wartości kontrolek typu Data", "", "", false),
                OptimaDocBuilder.C("DWJ_ValueListPos", "int", "ID wybranej pozycji kontrolki lista wyboru z tabeli", "", "", false),
                OptimaDocBuilder.C("DWJ_GIDId", "int", "GidNumer związanego dokumentu XL", "", "", false),
                OptimaDocBuilder.C("DWJ_GIDType", "int", "GidTyp związanego dokumentu XL", "", "", false),
                OptimaDocBuilder.C("DWJ_Number", "varchar(100)", "Numer związanego dokumentu XL", "", "", false),
                OptimaDocBuilder.C("DWJ_ValueString", "varchar(900)", "Wartość kontrolek typu String", "", "", false),
                OptimaDocBuilder.C("DWJ_ValueDecimal", "decimal(24,6)", "Wartości kontrolek typu Decimal", "", "", false),
                OptimaDocBuilder.C("DWJ_ModificationData", "datetime", "Data modyfikacji", "", "", false),
                OptimaDocBuilder.C("DWJ_DDSID", "int", "ID etapu, w którym znajduje się dokument - relacja do słownika etapów\n" +
                    "DF_ConfDSDictionary", "", "", false),
                OptimaDocBuilder.C("DWJ_DCDID", "int", "ID operatora, który wprowadził ostatnią modyfikację – relacja do słownika\n" +
                    "użytkowników DF_ConfOSDictionary", "", "", false),
            },
            System.Array.Empty<XlIndexDoc>(),
            new (string, string, string, string)[]
            {
                OptimaDocBuilder.R("DF_WorkCF", "DF_WorkCFHistory", "1:MANY", "DWC_ID = DWJ_DWCId"),
                OptimaDocBuilder.R("DF_Work", "DF_WorkCFHistory", "1:MANY", "DWD_ID = DWJ_DWDId"),
                OptimaDocBuilder.R("DF_ConfCFCardDokFlow", "DF_WorkCFHistory", "1:MANY", "DKO_ID = DWJ_DKOId"),
                OptimaDocBuilder.R("DF_ConfDSDictionary", "DF_WorkCFHistory", "1:MANY", "DDS_ID = DWJ_DDSID"),
                OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_WorkCFHistory", "1:MANY", "DCD_ID = DWJ_DCDID"),
            },
            "do");
}
