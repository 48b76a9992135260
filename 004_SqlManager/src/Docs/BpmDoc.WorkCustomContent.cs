/*
 * Builds documentation descriptors for six tables in the "do" schema, one parameterless private
 * static method per table, each returning the XlTableDoc from a single OptimaDocBuilder.Table
 * call. Every call passes the same sequence of arguments: table name, column prefix, two
 * description texts, a column array built with OptimaDocBuilder.C, an index list, a relation array
 * built with OptimaDocBuilder.R, and the schema name. The methods share no state and can be called
 * in any order. Each call allocates new column and relation arrays, while the index list is always
 * Array.Empty<XlIndexDoc>(). A "\n" inside a text embeds a line break in that description, and
 * System is imported here only for Array.Empty.
 */
using System;

namespace SqlManager.Docs;

/// <summary>Teksty dokumentacji bazy Comarch BPM i helpery budowy wg szablonu do_*_tbl_V.1.</summary>
static partial class BpmDoc
{
    /// <summary>
    /// Describes the history table of tabular-control values, which has 130 columns. The first four
    /// are the record id and three link columns. Next come twenty numbered slots of six typed
    /// values each (String, Date, Real, Decimal, Int, Type), giving 120 columns. Six trailing
    /// columns end the list. Slots 11 to 20 differ from slots 1 to 10 only by an extra prefix in
    /// each description, so renaming or retyping a slot means editing all twenty copies by hand.
    /// DWH_ID is the only call that passes true positionally, as the sixth argument after two empty
    /// strings, so it breaks first if C's parameter order changes. All five relations place this
    /// table on the child side.
    /// </summary>
    static XlTableDoc T_DF_WorkCFMultiLineHistory() => OptimaDocBuilder.Table(
        "DF_WorkCFMultiLineHistory", "DWH", "tabela z historycznymi", "wartościami elementów kontrolki typu Dane tabelaryczne",
        new[] {
            OptimaDocBuilder.C("DWH_ID","int","Identyfikator rekordu","","",true),
            OptimaDocBuilder.C("DWH_DWLId","int","Relacja do tabeli z elementami kontrolki typu Dane tabelaryczne\nDF_WorkCFMultiline"),
            OptimaDocBuilder.C("DWH_DWDId","int","Relacja do tabeli nagłówka dokumentu DF_Work"),
            OptimaDocBuilder.C("DWH_DKOId","int","Relacja do tabeli słownikowej definicji kontrolek DF_ConfCFCardDokFlow"),
            OptimaDocBuilder.C("DWH_ValueString1","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate1","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal1","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal1","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt1","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType1","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString2","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate2","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal2","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal2","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt2","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType2","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString3","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate3","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal3","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal3","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt3","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType3","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString4","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate4","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal4","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal4","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt4","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType4","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString5","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate5","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal5","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal5","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt5","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType5","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString6","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate6","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal6","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal6","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt6","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType6","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString7","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate7","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal7","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal7","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt7","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType7","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString8","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate8","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal8","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal8","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt8","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType8","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString9","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate9","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal9","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal9","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt9","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType9","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString10","varchar(900)","Wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate10","datetime","Wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal10","real","Wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal10","decimal(24, 6)","Wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt10","int","Wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType10","int","Wartość kontrolki typu int (np. GidTyp obiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString11","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate11","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal11","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal11","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt11","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType11","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString12","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate12","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal12","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal12","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt12","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType12","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString13","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate13","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal13","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal13","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt13","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType13","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString14","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate14","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal14","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal14","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt14","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType14","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString15","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate15","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal15","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal15","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt15","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType15","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString16","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate16","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal16","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal16","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt16","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType16","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString17","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate17","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal17","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal17","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt17","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType17","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString18","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate18","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal18","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal18","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt18","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType18","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString19","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate19","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal19","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal19","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt19","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType19","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_ValueString20","varchar(900)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu string"),OptimaDocBuilder.C("DWH_ValueDate20","datetime","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu datetime"),OptimaDocBuilder.C("DWH_ValueReal20","real","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu real"),OptimaDocBuilder.C("DWH_ValueDecimal20","decimal(24, 6)","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu decimal"),OptimaDocBuilder.C("DWH_ValueInt20","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int"),OptimaDocBuilder.C("DWH_ValueType20","int","Kolumna dodana w wersji 2024.1.0; wartość kontrolki typu int (np. GidTyp\nobiektu z ERP XL)"),
            OptimaDocBuilder.C("DWH_Archival","bit","Czy rekord archiwalny"),OptimaDocBuilder.C("DWH_MappedPosition","int","ID elementu dokumentu w kontrolce ERP XL"),OptimaDocBuilder.C("DWH_ModificationData","datetime","Data modyfikacji"),OptimaDocBuilder.C("DWH_DDSID","int","Relacja do słownika użytkowników DF_ConfOSDictionary"),OptimaDocBuilder.C("DWH_DCDID","int","Relacja do słownika etapów DF_ConfDSDictionary"),OptimaDocBuilder.C("DWH_Row","int","Numer wiersza")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_WorkCFMultiLine","DF_WorkCFMultiLineHistory","1:MANY","DWL_ID = DWH_DWLId"),OptimaDocBuilder.R("DF_Work","DF_WorkCFMultiLineHistory","1:MANY","DWD_ID = DWH_DWDId"),OptimaDocBuilder.R("DF_ConfCFCardDokFlow","DF_WorkCFMultiLineHistory","1:MANY","DKO_ID = DWH_DKOId"),OptimaDocBuilder.R("DF_ConfDSDictionary","DF_WorkCFMultiLineHistory","1:MANY","DDS_ID = DWH_DDSID"),OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCFMultiLineHistory","1:MANY","DCD_ID = DWH_DCDID")
        },
        "do");

    /// <summary>
    /// Describes the table of links made through the documents-in-workflow control. It has six
    /// columns, and only DWW_DWCId is flagged with key:true. That same column is the join column of
    /// the first relation (DWC_ID = DWW_DWCId), so the key column also points to DF_WorkCF. The
    /// long description holds two sentences separated by a "\n", and a second "\n" wraps the second
    /// sentence. All four relations list DF_WorkCFWorkflowDocuments second with "1:MANY", the same
    /// shape as the history table above. Because the join texts are plain strings, renaming a
    /// column needs matching edits in both the C call and the R call.
    /// </summary>
    static XlTableDoc T_DF_WorkCFWorkflowDocuments() => OptimaDocBuilder.Table(
        "DF_WorkCFWorkflowDocuments", "DWW", "tabela z relacjami", "w kontrolce typu Dokumenty w obiegu\nW tabeli zapisywane są relacje pomiędzy dokumentami Comarch BPM powiązanymi poprzez kontrolkę typu\n‘Dokumenty w obiegu’",
        new[] {
            OptimaDocBuilder.C("DWW_DWCId","int","ID wiersza z tabeli DF_WorkCF przechowującej wartości kontrolek",key:true),
            OptimaDocBuilder.C("DWW_DWDId","int","ID dokumentu powiązanego z kontrolką - relacja do tabeli nagłówka\ndokumentu DF_Work"),
            OptimaDocBuilder.C("DWW_Archival","int","Czy rekord archiwalny"),
            OptimaDocBuilder.C("DWW_ModificationData","datetime","Data i czas modyfikacji"),
            OptimaDocBuilder.C("DWW_DDSID","int","ID etapu, w którym aktualnie znajduje się dokument - relacja do słownika\netapów DF_ConfDSDictionary"),
            OptimaDocBuilder.C("DWW_DCDID","int","ID operatora - relacja do słownika użytkowników DF_ConfOSDictionary")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_WorkCF","DF_WorkCFWorkflowDocuments","1:MANY","DWC_ID = DWW_DWCId"),OptimaDocBuilder.R("DF_Work","DF_WorkCFWorkflowDocuments","1:MANY","DWD_ID = DWW_DWDId"),OptimaDocBuilder.R("DF_ConfDSDictionary","DF_WorkCFWorkflowDocuments","1:MANY","DDS_ID = DWW_DDSID"),OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCFWorkflowDocuments","1:MANY","DCD_ID = DWW_DCDID")
        },
        "do");

    /// <summary>
    /// Describes the per-type, per-year, per-month document counter, a four-column table with
    /// DWT_DFHID as the only key-flagged column. DWT_Year uses smallint and DWT_Month uses tinyint.
    /// Short and long descriptions are the same string, passed twice. There are no relations, so
    /// this method passes Array.Empty&lt;(string, string, string, string)&gt;() with the type
    /// written out, because there is no R call for the compiler to infer from. That explicit type
    /// shows the relation element shape Table accepts: a four-string tuple of parent, child,
    /// cardinality and join text. Adding a relation later means replacing it with a new[] of R
    /// calls.
    /// </summary>
    static XlTableDoc T_DF_WorkCounter() => OptimaDocBuilder.Table(
        "DF_WorkCounter", "DWT", "Tabela przechowuje ostatnio nadany numer dla dokumentu danego typu w danym miesiącu i roku.", "Tabela przechowuje ostatnio nadany numer dla dokumentu danego typu w danym miesiącu i roku.",
        new[] {
            OptimaDocBuilder.C("DWT_DFHID","int","ID typu dokumentu",key:true),
            OptimaDocBuilder.C("DWT_Year","smallint","Rok"),
            OptimaDocBuilder.C("DWT_Month","tinyint","Miesiąc"),
            OptimaDocBuilder.C("DWT_Number","int","Numer ostatniego dokumentu (w danym roku, miesiącu i danego typu)")
        },
        Array.Empty<XlIndexDoc>(),
        Array.Empty<(string, string, string, string)>(),
        "do");

    /// <summary>
    /// Describes the diagnostic log. It has 12 columns: eight link columns plus CCD_ID,
    /// CCD_EventGuid, CCD_StartTime and CCD_Duration. There are eight relations, one per link
    /// column, each placing the log on the child side. For example, CCD_DSHID joins DF_ConfDSHead
    /// by DSH_ID. Two of these entries, CCT_ID = CCD_CCTID and CCS_ID = CCD_CCSID, appear again
    /// with identical strings in the Sessions and Type methods below. Renaming CCD_CCTID or
    /// CCD_CCSID therefore needs the join text changed in two places each. The CCD_DWDID
    /// description spells out its NULL and 0 cases on separate lines.
    /// </summary>
    static XlTableDoc T_DF_WorkCustomContentDiagnosticLog() => OptimaDocBuilder.Table(
        "DF_WorkCustomContentDiagnosticLog", "CCD", "Tabela, do której wpisywane są szczegóły związane z operacjami, które zostały utworzone przez zewnętrznych użytkowników BPM-a.", "Tabela, do której wpisywane są szczegóły związane z operacjami, które zostały utworzone przez zewnętrznych\nużytkowników BPM-a. Typ operacji określa tabela do.DF_WorkCustomContentType.",
        new[] {
            OptimaDocBuilder.C("CCD_ID","int","ID rekordu",key:true),
            OptimaDocBuilder.C("CCD_CCTID","int","ID typu logu (jest to odniesienie do tabeli\ndo.DF_WorkCustomContentType)"),
            OptimaDocBuilder.C("CCD_CCSID","int","ID sesji, klucz obcy do tabeli\ndo.DF_WorkCustomContentDiagnosticSessions"),
            OptimaDocBuilder.C("CCD_EventGuid","uniqueidentifier","identyfikator eventu typu Guid, wspólny guid mają rekordy, które są ze\nsobą w jakiś sposób logicznie powiązane, czyli te rekordy, które\ndotyczą danego zdarzenia zainicjowania dokumentu"),
            OptimaDocBuilder.C("CCD_DCDID","int","ID użytkownika wywołującego zapytanie lub ID dodawanego\nużytkownika dla procedury OnAfterUserAdded"),
            OptimaDocBuilder.C("CCD_DSHID","int","ID instancji obiegu (nie dotyczy dodawania użytkownika)"),
            OptimaDocBuilder.C("CCD_DWDID","int","W wersji 2024.0.0 zmieniono nazwę CCD_DocumentId na\nCCD_DWDID.\nW kolumnie znajduje się ID dokumentu\nNULL - dla procedury OnAfterUserAdded\n0 - jeżeli dokument jeszcze nie został utworzony"),
            OptimaDocBuilder.C("CCD_DDSID","int","ID etapu, klucz obcy do tabeli DF_ConfDSDictionary"),
            OptimaDocBuilder.C("CCD_DKOID","int","ID kontrolki (jeżeli log dotyczy kontrolki, w innym wypadku NULL)"),
            OptimaDocBuilder.C("CCD_DMLID","int","ID listy w kontrolce typu Dane Tabelaryczne (jeśli log dotyczy listy\nbędącej kolumną w ramach kontrolki typu Dane Tabelaryczne, w\ninnym wypadku NULL)"),
            OptimaDocBuilder.C("CCD_StartTime","datetime2(7)","Data i czas, kiedy rozpoczęto operację"),
            OptimaDocBuilder.C("CCD_Duration","int","Czas trwania operacji")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_WorkCustomContentType","DF_WorkCustomContentDiagnosticLog","1:MANY","CCT_ID = CCD_CCTID"),OptimaDocBuilder.R("DF_WorkCustomContentDiagnosticSessions","DF_WorkCustomContentDiagnosticLog","1:MANY","CCS_ID = CCD_CCSID"),OptimaDocBuilder.R("DF_ConfOSDictionary","DF_WorkCustomContentDiagnosticLog","1:MANY","DCD_ID = CCD_DCDID"),OptimaDocBuilder.R("DF_ConfDSHead","DF_WorkCustomContentDiagnosticLog","1:MANY","DSH_ID = CCD_DSHID"),OptimaDocBuilder.R("DF_Work","DF_WorkCustomContentDiagnosticLog","1:MANY","DWD_ID = CCD_DWDID"),OptimaDocBuilder.R("DF_ConfDSDictionary","DF_WorkCustomContentDiagnosticLog","1:MANY","DDS_ID = CCD_DDSID"),OptimaDocBuilder.R("DF_ConfCFCardDokFlow","DF_WorkCustomContentDiagnosticLog","1:MANY","DKO_ID = CCD_DKOID"),OptimaDocBuilder.R("DF_ConfCFMultiLineCtrlLists","DF_WorkCustomContentDiagnosticLog","1:MANY","DML_Id = CCD_DMLID")
        },
        "do");

    /// <summary>
    /// Describes the performance-analysis session table, which has five columns with CCS_ID
    /// key-flagged. The CCS_IsActive and CCS_EndTime descriptions list their value cases on
    /// separate lines: 0 or 1 for the flag, and NULL while the session is still running. Its single
    /// relation lists this table as the parent of DF_WorkCustomContentDiagnosticLog. The same tuple
    /// text also appears in the log's own relation array, so the link is described from both
    /// tables.
    /// </summary>
    static XlTableDoc T_DF_WorkCustomContentDiagnosticSessions() => OptimaDocBuilder.Table(
        "DF_WorkCustomContentDiagnosticSessions", "CCS", "Tabela, która dotyczy sesji określonych na zakładce „Analiza wydajności”, w ramach zakładki „Ogólne”.", "Tabela, która dotyczy sesji określonych na zakładce „Analiza wydajności”, w ramach zakładki „Ogólne”.",
        new[] {
            OptimaDocBuilder.C("CCS_ID","int","Klucz główny",key:true),
            OptimaDocBuilder.C("CCS_IsActive","bit","Parametr określa, czy dana sesja jest aktywna:\n0 – sesja została zakończona\n1 – sesja jest aktywna"),
            OptimaDocBuilder.C("CCS_StartTime","datetime2(7)","Czas rozpoczęcia danej sesji"),
            OptimaDocBuilder.C("CCS_EndTime","datetime2(7)","Czas zakończenia danej sesji (jeśli sesja trwa, wówczas w kolumnie znajduje się\nwartość NULL)"),
            OptimaDocBuilder.C("CCS_Name","varchar(255)","Nazwa danej sesji")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_WorkCustomContentDiagnosticSessions","DF_WorkCustomContentDiagnosticLog","1:MANY","CCS_ID = CCD_CCSID")
        },
        "do");

    /// <summary>
    /// Describes the operation-type lookup table, which has two columns: CCT_ID, flagged as key,
    /// and CCT_Name as varchar(100). Its single relation makes it the parent of the diagnostic log
    /// through CCT_ID = CCD_CCTID. That is the same string the log method lists first among its
    /// eight relations, so editing either copy needs the other kept in step.
    /// </summary>
    static XlTableDoc T_DF_WorkCustomContentType() => OptimaDocBuilder.Table(
        "DF_WorkCustomContentType", "CCT", "Tabela, która ma zdefiniowane rodzaje operacji (wykonywanie kodu SQL, skryptów c# definiowanych przez administratora).", "Tabela, która ma zdefiniowane rodzaje operacji (wykonywanie kodu SQL, skryptów c# definiowanych przez\nadministratora).",
        new[] {
            OptimaDocBuilder.C("CCT_ID","int","ID rekordu",key:true),
            OptimaDocBuilder.C("CCT_Name","varchar(100)","Nazwa typu operacji")
        },
        Array.Empty<XlIndexDoc>(),
        new[] {
            OptimaDocBuilder.R("DF_WorkCustomContentType","DF_WorkCustomContentDiagnosticLog","1:MANY","CCT_ID = CCD_CCTID")
        },
        "do");
}
