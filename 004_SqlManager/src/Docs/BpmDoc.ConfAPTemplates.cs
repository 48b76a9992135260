/*
 * Builds schema documentation objects for two groups of configuration tables: those describing ACD
 * points and those describing how attachment controls save files into the Repozytorium database.
 * Each expression-bodied method calls OptimaDocBuilder.Table once and returns a new XlTableDoc
 * describing one table. The call carries the table name, a column prefix, the same description
 * twice (single-line and wrapped with line breaks), the column list, an empty index list, the
 * relations and a trailing "do" argument. Columns come from OptimaDocBuilder.C with two empty
 * strings and an isPk flag. In every table here, only the first column is marked as the key.
 */
using System;

namespace SqlManager.Docs;

internal static partial class BpmDoc
{
    // ===== DF_ConfAP* — ACD points =====

    private static XlTableDoc T_DF_ConfAPDocumentFlow() => OptimaDocBuilder.Table("DF_ConfAPDocumentFlow", "APO",
        """Tabela dodana w wersji 2026.0.0 w związku z wprowadzeniem możliwości wyboru wielu typów obiegu dla jednego punktu ACD; zawiera informacje dotyczące typów obiegów wybranych dla danych punktów ACD.""",
        "Tabela dodana w wersji 2026.0.0 w związku z wprowadzeniem możliwości wyboru wielu typów obiegu dla jednego\npunktu ACD; zawiera informacje dotyczące typów obiegów wybranych dla danych punktów ACD.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("APO_ID", "int", "Identyfikator rekordu;", "", "", isPk: true),
            OptimaDocBuilder.C("APO_APDId", "int", "Id punktu ACD;", "", "", isPk: false),
            OptimaDocBuilder.C("APO_DFHId", "int", "ID typu obiegu dokumentów, który wybrano dla danego punktu ACD -\nRelacja do tabeli nagłówkowej DF_HeadDokumentFlow", "", "", isPk: false),
            OptimaDocBuilder.C("APO_Archival", "bit", "Czy rekord archiwalny:\n0 - rekord nie jest archiwalny\n1 – rekord jest archiwalny", "", "", isPk: false),
        },
        Array.Empty<XlIndexDoc>(),
        relations: new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPDocumentFlow", "1:MANY", "APD_ID = APO_APDId"),
        },
        "do");

    /// <summary>
    /// Documents the ACD folder path table, which has two relations, both 1:MANY, one from each of
    /// two dictionary tables. Each relation tuple comes from OptimaDocBuilder.R with the
    /// first-named table's column on the left of the join text. For example, "APD_ID = APF_APDID"
    /// pairs the DF_ConfAPDictionary column with APF_APDID. The key column APF_APDID is also the
    /// column that joins to DF_ConfAPDictionary. APF_DCDID joins to DF_ConfOSDictionary even though
    /// its own description marks it as no longer used. If a join column is renamed, the matching
    /// relation string must be edited by hand, because it is plain text and is not checked against
    /// the column list.
    /// </summary>
    private static XlTableDoc T_DF_ConfAPFolderPaths() => OptimaDocBuilder.Table("DF_ConfAPFolderPaths", "APF",
        """Tabela zawiera ścieżki dla punktów ACD; używana jeśli w pliku web.config klucz ACDFolderPathsDestination ma wartość „Database”.""",
        "Tabela zawiera ścieżki dla punktów ACD; używana jeśli w pliku web.config klucz ACDFolderPathsDestination ma\nwartość „Database”.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("APF_APDID", "int", "Id punktu ACD;", "", "", isPk: true),
            OptimaDocBuilder.C("APF_DCDID", "int", "Id użytkownika, do którego odnosi się rekord; który oryginalnie wpisał\nścieżkę do bazy od wersji 2024.0.0 kolumna jest nieużywana", "", "", isPk: false),
            OptimaDocBuilder.C("APF_FolderPath", "varchar(2000)", "Ścieżka dla punktów ACD", "", "", isPk: false),
            OptimaDocBuilder.C("APF_WindowsLogin", "varchar(255)", "kolumna dodana w wersji 2024.0.0; przechowuje nazwę loginu\nwindowsowego użytkownika, dla którego zapisywana jest ścieżka.", "", "", isPk: false),
        },
        Array.Empty<XlIndexDoc>(),
        relations: new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_ConfAPDictionary", "DF_ConfAPFolderPaths", "1:MANY", "APD_ID = APF_APDID"),
            OptimaDocBuilder.R("DF_ConfOSDictionary", "DF_ConfAPFolderPaths", "1:MANY", "DCD_ID = APF_DCDID"),
        },
        "do");

    /// <summary>
    /// Documents the ACD point template table, which lists no relations, so an empty tuple array is
    /// passed positionally where the other methods write relations: by name. Both forms compile
    /// only because relations sits at that same parameter position. C# accepts a named argument
    /// followed by the positional "do" only when the named argument is in its own position.
    /// Reordering the parameters of OptimaDocBuilder.Table would therefore break the named calls
    /// and silently shift this positional one. The bit columns carry their 0/1 meanings inside the
    /// description text, with each value on its own line.
    /// </summary>
    private static XlTableDoc T_DF_ConfAPTemplates() => OptimaDocBuilder.Table("DF_ConfAPTemplates", "APT",
        "Tabela zawiera predefiniowane wzorce punktów ACD i wzorce punktów ACD zapisane przez użytkowników.",
        "Tabela zawiera predefiniowane wzorce punktów ACD i wzorce punktów ACD zapisane przez użytkowników.\n16",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("APT_ID", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("APT_Name", "varchar(255)", "Nazwa wzorca punktu ACD", "", "", isPk: false),
            OptimaDocBuilder.C("APT_Version", "varchar(50)", "Wersja Comarch BPM, w którym utworzono wzorzec punktu ACD", "", "", isPk: false),
            OptimaDocBuilder.C("APT_Content", "varchar(max)", "Zawartość wzorca punktu ACD", "", "", isPk: false),
            OptimaDocBuilder.C("APT_IsPredefined", "bit", "Czy wzorzec punktu ACD jest:\n0 – zapisany przez operatora\n1 - predefiniowany", "", "", isPk: false),
            OptimaDocBuilder.C("APT_IsLIte", "bit", "Czy wzorzec punktu ACD jest:\n0 – niedostępny w trybie Lite\n1 – dostępny w trybie Lite", "", "", isPk: false),
            OptimaDocBuilder.C("APT_Archival", "bit", "Czy wzorzec punktu ACD:\n0 - nie jest archiwalny\n1 – jest archiwalny", "", "", isPk: false),
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    // ===== DF_ConfCFAttachmentArchive* — Repozytorium =====

    private static XlTableDoc T_DF_ConfCFAttachmentArchiveDocumentTypeSettings() => OptimaDocBuilder.Table("DF_ConfCFAttachmentArchiveDocumentTypeSettings", "DAA",
        """W tabeli przechowywane są informacje o konfiguracji kontrolki typu załącznik pod kątem zapisu dodawanych załączników w bazie Repozytorium – ustawienia dotyczące typu dokumentu""",
        "W tabeli przechowywane są informacje o konfiguracji kontrolki typu załącznik pod kątem zapisu dodawanych\nzałączników w bazie Repozytorium – ustawienia dotyczące typu dokumentu",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DAA_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("DAA_DKOId", "int", "Id kontrolki typu załącznik", "", "", isPk: false),
            OptimaDocBuilder.C("DAA_DocumentTypeId", "varchar(255)", "Identyfikator typu dokumentu w Repozytorium", "", "", isPk: false),
            OptimaDocBuilder.C("DAA_DocumentTypeName", "varchar(255)", "Nazwa typu dokumentu w Repozytorium", "", "", isPk: false),
            OptimaDocBuilder.C("DAA_DDSMappingStageId", "int", "Identyfikator etapu, w którym wartości kontrolek będą mapowane na\natrybuty na dokumencie w Repozytorium", "", "", isPk: false),
            OptimaDocBuilder.C("DAA_DDSArchivingStageId", "int", "Kolumna dodana w wersji 2025.1.0; identyfikator etapu, w którym\nzałącznik zostanie zarchiwizowany w Repozytorium, jeśli na definicji\nkontrolki typu Załącznik w aplikacji desktop Comarch BPM\nzaznaczono parametr „Automatyczna archiwizacja dokumentu\nw Repozytorium”, wybrano etap i zapisano zmiany.", "", "", isPk: false),
            OptimaDocBuilder.C("DAA_IsDefault", "bit", "Określa, czy typ dokumentu w Repozytorium jest domyślny dla\nzałączników dodawanych do kontrolki", "", "", isPk: false),
            OptimaDocBuilder.C("DAA_Archival", "bit", "Czy rekord archiwalny", "", "", isPk: false),
        },
        Array.Empty<XlIndexDoc>(),
        relations: new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_ConfCFCardDokFlow", "DF_ConfCFAttachmentArchiveDocumentTypeSettings", "1:MANY", "DKO_ID = DAA_DKOId"),
            OptimaDocBuilder.R("DF_ConfCFAttachmentArchiveDocumentTypeSettings", "DF_ConfCFAttachmentArchiveDocumentTypeSettingsMappings", "1:MANY", "DAA_Id = DAM_DAAId"),
        },
        "do");

    /// <summary>
    /// Documents the table that maps card controls to attributes on Repozytorium documents, with
    /// one row per mapped attribute under a document-type settings row. The
    /// DF_ConfCFAttachmentArchiveDocumentTypeSettings to this table relation, joined on "DAA_Id =
    /// DAM_DAAId", is also listed in the settings table's own method. The link therefore appears
    /// from both ends, and renaming either column means editing both strings. The second relation
    /// joins DKO_ID to DAM_DKOId, the same control key that DAA_DKOId joins to in the settings
    /// table. DAM_AttributeIsRequired is declared as int, yet its description allows only 0 (not
    /// required) and 1 (required).
    /// </summary>
    private static XlTableDoc T_DF_ConfCFAttachmentArchiveDocumentTypeSettingsMappings() => OptimaDocBuilder.Table("DF_ConfCFAttachmentArchiveDocumentTypeSettingsMappings", "DAM",
        """W tabeli przechowywane są informacje o konfiguracji mapowania kontrolek karty obiegu na atrybuty na dokumencie w Repozytorium – ustawienia dotyczące kontrolek""",
        "W tabeli przechowywane są informacje o konfiguracji mapowania kontrolek karty obiegu na atrybuty na dokumencie w\nRepozytorium – ustawienia dotyczące kontrolek",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("DAM_Id", "int", "Identyfikator rekordu", "", "", isPk: true),
            OptimaDocBuilder.C("DAM_DAAId", "int", "Relacja do tabeli w której przechowywane są informacje na temat\nmapowanego typu dokumentu\nDF_ConfCFAttachmentArchiveDocumentTypeSettings", "", "", isPk: false),
            OptimaDocBuilder.C("DAM_AttributeId", "varchar(255)", "Identyfikator atrybutu w bazie Repozytorium", "", "", isPk: false),
            OptimaDocBuilder.C("DAM_AttributeName", "varchar(255)", "Nazwa atrybutu", "", "", isPk: false),
            OptimaDocBuilder.C("DAM_AttributeType", "int", "Typ atrybutu", "", "", isPk: false),
            OptimaDocBuilder.C("DAM_DKOId", "varchar(255)", "Id kontrolki której wartość będzie mapowana na atrybut", "", "", isPk: false),
            OptimaDocBuilder.C("DAM_AttributeIsRequired", "int", "Informacja, czy uzupełnienie wartości atrybutu na dokumencie\nw repozytorium jest wymagane\n0 – atrybut nie jest wymagany\n1 – atrybut wymagany", "", "", isPk: false),
            OptimaDocBuilder.C("DAM_Archival", "bit", "Czy rekord archiwalny", "", "", isPk: false),
        },
        Array.Empty<XlIndexDoc>(),
        relations: new (string, string, string, string)[]
        {
            OptimaDocBuilder.R("DF_ConfCFAttachmentArchiveDocumentTypeSettings", "DF_ConfCFAttachmentArchiveDocumentTypeSettingsMappings", "1:MANY", "DAA_Id = DAM_DAAId"),
            OptimaDocBuilder.R("DF_ConfCFCardDokFlow", "DF_ConfCFAttachmentArchiveDocumentTypeSettingsMappings", "1:MANY", "DKO_ID = DAM_DKOId"),
        },
        "do");
}
