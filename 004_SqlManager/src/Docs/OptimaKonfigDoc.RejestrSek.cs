/*
 * Builds documentation records for seventeen configuration-database tables, one private factory
 * method per table, each returning a new XlTableDoc from a single OptimaDocBuilder.Table call.
 * Every call passes its arguments in the same order: table name, column prefix, short description,
 * long description, column docs built with C, index docs built with I, relation tuples built with
 * R (or an empty tuple array), and the schema name. The schema name is "CDN" in every method. The
 * methods share no state and need no call order, because each is an expression body that builds a
 * fresh object on every call. Descriptions are Polish text kept as written, and some hold embedded
 * newlines.
 */
namespace SqlManager.Docs;

internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// C takes the column name, SQL type, description, constraint text, default value and a key
    /// flag; here only the identity column has the flag set. The unique nonclustered index over
    /// operator, type and index documents that an operator has at most one row for each type and
    /// index pair. Only the link from Operatorzy is documented, as a one-to-many relation whose
    /// join is written as parent column = child column.
    /// </summary>
    private static XlTableDoc T_OpeUstawienia() => OptimaDocBuilder.Table("OpeUstawienia", "OpU", "Tabela z listą usatawień operatorów", "Tabela zawiera informacje o ustawieniach paska zadań operatora",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("OpU_OpUID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("OpU_OpeId","INTEGER","Identyfikator operatora Klucz obcy do tabeli CDN.Operatorzy","NOT NULL","",false),
            OptimaDocBuilder.C("OpU_Typ","SMALLINT","Typ rekordu\nOkreśla rodzaj zapisanej w rekordzie informacji.\n1 - oznacza ustawienia standardowych pasków zadań\n2 - określa ustawienia paska Moje skróty","NOT NULL","",false),
            OptimaDocBuilder.C("OpU_Indeks","NVARCHAR(30)","Numer paska zadań lub procedury\nDla Typ=100 określa parametry dla paska zadań\n\nDla Typ=101 określa parametry dla folderu paska zadań\n\nDla Typ=102 określa numer procedury widocznej na pasku Moje skróty","NOT NULL","",false),
            OptimaDocBuilder.C("OpU_Wartosc","NVARCHAR(256)","Wartość rekordu Dla Typ=1 przyjmuje wartości 0 lub 1 i określa, czy dany pasek jest widoczny, czy nie.","NOT NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("OpU_Primary",true,true,"PRIMARY UNIQUE","Wg identyfikatora",new[]{"OpU_OpUID"}),
            OptimaDocBuilder.I("OpUOperator",false,true,"UNIQUE NONCLUSTERED","Klucz obcy do tabeli Operatorzy",new[]{"OpU_OpeId","OpU_Typ","OpU_Indeks"}),
        },
        new[] { OptimaDocBuilder.R("Operatorzy","OpeUstawienia","1:MANY","Ope_OpeID = OpU_OpeId") },
        "CDN");

    /// <summary>
    /// No relations are documented, so an empty array of four-string tuples is passed; it has the
    /// same shape that R yields, which the Table signature needs. The long description is an empty
    /// string. The name and locality columns have empty constraint text, so no nullability is
    /// stated for them. The unique index on OrgPP_NumerKRS documents one row per KRS number.
    /// </summary>
    private static XlTableDoc T_OrganizacjePP() => OptimaDocBuilder.Table("OrganizacjePP", "OrgPP", "Słownik organizacji pożytku publicznego", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("OrgPP_OrgPPID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("OrgPP_NumerKRS","VARCHAR(10)","Numer KRS organizacji","NOT NULL","",false),
            OptimaDocBuilder.C("OrgPP_Nazwa","NVARCHAR(240)","Nazwa OPP","","",false),
            OptimaDocBuilder.C("OrgPP_Miejscowosc","NVARCHAR(240)","Miejscowość gdzie OPP się znajduje","","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("OrgPP_Primary",true,true,"PRIMARY UNIQUE","Wg identyfikatora rekordu",new[]{"OrgPP_OrgPPID"}),
            OptimaDocBuilder.I("UN_OrgPP_NumerKRS",false,true,"UNIQUE NONCLUSTERED","Unikalny indeks wg numeru KRS",new[]{"OrgPP_NumerKRS"}),
        },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");

    private static XlTableDoc T_PodpisCertyfikat() => OptimaDocBuilder.Table("PodpisCertyfikat", "PCe", "Wybrane certyfikaty do podpisywania obiektów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("PCe_PceId","INTEGER","Idetyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("PCe_OpeId","INTEGER","Identyfikator operatora","NOT NULL","",false),
            OptimaDocBuilder.C("PCe_ObjId","INTEGER","Identyfiator podpisywanego obiektu","NOT NULL","",false),
            OptimaDocBuilder.C("PCe_OdciskPalca","NVARCHAR(255)","Odcisk palca certyfikatu","NOT NULL","",false),
            OptimaDocBuilder.C("PCe_Nazwa","NVARCHAR(255)","Nazwa certyfikatu","NOT NULL","",false),
            OptimaDocBuilder.C("PCe_Pytanie","INTEGER","Pytanie o wybór certyfikatu","NOT NULL","",false),
        },
        new[] { OptimaDocBuilder.I("PCe_Primary",true,true,"PRIMARY UNIQUE","",new[]{"PCe_PceId"}) },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");

    /// <summary>
    /// The long description marks this table as shared by all companies in the configuration
    /// database. A worked example for PZa_MaskaFormy, using its own text: bit 4 set means form
    /// mode, where bits 0 to 3 pick the forbidden actions, so 18 (16 + 2) forbids only change. A
    /// list row keeps bits 0 to 3 at 1 and bit 4 at 0, giving 15. The two unique indexes cover the
    /// same pair of columns in opposite order, to document lookup from the operator side and from
    /// the procedure side.
    /// </summary>
    private static XlTableDoc T_ProZakazy() => OptimaDocBuilder.Table("ProZakazy", "PZa", "Tabela z listą zakazów do procedur", "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("PZa_PZaID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("PZa_OpeID","INTEGER","Identyfikator operatora któremu zabroniono dostępu do procedury","","",false),
            OptimaDocBuilder.C("PZa_ProcID","INTEGER","Identyfikator procedury do której zabroniono dostępu","","",false),
            OptimaDocBuilder.C("PZa_MaskaFormy","TINYINT","Maska zakazów na akcje\nDla listy bity\n0-3 ustawione zawsze na 1 dla listy\n4 0 - lista, całkowity zakaz dostępu; 1 - forma, zakazane akcje wg ustawień\nbitów 0-3\n3 zakaz na view\n2 zakaz na delete\n1 zakaz na change\n0 zakaz na insert","NOT NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("PZa_Primary",true,true,"PRIMARY UNIQUE","Wg identyfikatora rekordu",new[]{"PZa_PZaID"}),
            OptimaDocBuilder.I("PZaOperator",false,true,"UNIQUE NONCLUSTERED","Lista zakazów dla operatora",new[]{"PZa_OpeID","PZa_ProcID"}),
            OptimaDocBuilder.I("PZaZakazy",false,true,"UNIQUE NONCLUSTERED","Lista zakazanych operatorów do procedury",new[]{"PZa_ProcID","PZa_OpeID"}),
        },
        new[] { OptimaDocBuilder.R("Operatorzy","ProZakazy","1:MANY","Ope_OpeID = PZa_OpeID") },
        "CDN");

    /// <summary>
    /// RCK_Stawka as DECIMAL(15,2) keeps two decimal places for the hourly rate. The unique RCKKod
    /// index has an empty description. The RCKategorie to RCSesje relation is documented here on
    /// the parent side and again in T_RCSesje, so a change to its join text has to be made in both
    /// places to stay consistent.
    /// </summary>
    private static XlTableDoc T_RCKategorie() => OptimaDocBuilder.Table("RCKategorie", "RCK", "Kategorie przypisywane w Rejestratorze Czasu", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("RCK_RCKId","INTEGER","Identyfikator","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("RCK_Kod","VARCHAR(20)","Kod kategorii","NOT NULL","",false),
            OptimaDocBuilder.C("RCK_Nazwa","NVARCHAR(50)","Opis kategorii","NOT NULL","",false),
            OptimaDocBuilder.C("RCK_Stawka","DECIMAL(15,2)","Stawka godzinowa za pracę w tej kategorii","NOT NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("RCK_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"RCK_RCKId"}),
            OptimaDocBuilder.I("RCKKod",false,true,"UNIQUE NONCLUSTERED","",new[]{"RCK_Kod"}),
        },
        new[] { OptimaDocBuilder.R("RCKategorie","RCSesje","1:MANY","RCK_RCKId = RCS_RCKId") },
        "CDN");

    /// <summary>
    /// The index built with both flags false is neither primary nor unique, which documents many
    /// sessions per category. The four relations each join a parent key to one RCS_ foreign-key
    /// column. The RCKategorie entry repeats the one in T_RCKategorie word for word. RCS_Reczna and
    /// RCS_Aktywna are TINYINT flags whose meaning rests only on their descriptions.
    /// </summary>
    private static XlTableDoc T_RCSesje() => OptimaDocBuilder.Table("RCSesje", "RCS", "Sesje zapisywane w Rejestratorze Czasu", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("RCS_RCSId","INTEGER","Identyfikator","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("RCS_OpeId","INTEGER","Identyfikator operatora","NOT NULL","",false),
            OptimaDocBuilder.C("RCS_StaId","INTEGER","Identyfikator stanowiska","NOT NULL","",false),
            OptimaDocBuilder.C("RCS_BazId","INTEGER","Identyfikator bazy danych","NOT NULL","",false),
            OptimaDocBuilder.C("RCS_RCKId","INTEGER","Identyfikator kategorii","NOT NULL","",false),
            OptimaDocBuilder.C("RCS_TS_Start","DATETIME","Czas startu sesji","NOT NULL","",false),
            OptimaDocBuilder.C("RCS_TS_Stop","DATETIME","Czas zakończenia sesji","NOT NULL","",false),
            OptimaDocBuilder.C("RCS_Aktywna","TINYINT","Czy sesja jest aktywna","NOT NULL","",false),
            OptimaDocBuilder.C("RCS_Reczna","TINYINT","Czy sesja została wystartowana automatycznie","NOT NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("RCS_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"RCS_RCSId"}),
            OptimaDocBuilder.I("RSCKategoria",false,false,"NONCLUSTERED","Wg Id kategorii",new[]{"RCS_RCKId"}),
        },
        new[]
        {
            OptimaDocBuilder.R("StanowiskaKomp","RCSesje","1:MANY","Sta_StaID = RCS_StaId"),
            OptimaDocBuilder.R("Operatorzy","RCSesje","1:MANY","Ope_OpeID = RCS_OpeId"),
            OptimaDocBuilder.R("Bazy","RCSesje","1:MANY","Baz_BazID = RCS_BazId"),
            OptimaDocBuilder.R("RCKategorie","RCSesje","1:MANY","RCK_RCKId = RCS_RCKId"),
        },
        "CDN");

    /// <summary>
    /// ROP_ROPID is the only BIGINT identity among these tables. Several columns pass the
    /// constraint text "NULL" explicitly, whereas other tables leave it empty; both are forwarded
    /// as given. The non-unique index lists ROP_ObiektID before ROP_ObiektTyp. Operation and object
    /// type codes are plain integers, and no relation tuple ties them to the two lookup tables that
    /// follow.
    /// </summary>
    private static XlTableDoc T_RejestrOperacji() => OptimaDocBuilder.Table("RejestrOperacji", "ROP", "Rejestr operacji na dokumentach", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ROP_ROPID","BIGINT","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("ROP_ObiektTyp","INTEGER","Typ obiektu","NOT NULL","",false),
            OptimaDocBuilder.C("ROP_ObiektSubTyp","INTEGER","SubTyp obiektu","NULL","",false),
            OptimaDocBuilder.C("ROP_ObiektID","INTEGER","Id obiektu","NULL","",false),
            OptimaDocBuilder.C("ROP_ObiektNazwa","NVARCHAR(100)","Nazwa obiektu, np. numerator dokumentu","NULL","",false),
            OptimaDocBuilder.C("ROP_Data","DATETIME","Data i czas operacji","NOT NULL","",false),
            OptimaDocBuilder.C("ROP_Operator","NVARCHAR(50)","Nazwisko lub arkonim operatora","NULL","",false),
            OptimaDocBuilder.C("ROP_OperacjaTyp","INTEGER","Typ operacji","NOT NULL","",false),
            OptimaDocBuilder.C("ROP_Opis","NVARCHAR(1000)","Opis operacji","NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("ROP_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"ROP_ROPID"}),
            OptimaDocBuilder.I("ROP_IdTypObiektu",false,false,"NONCLUSTERED","",new[]{"ROP_ObiektID","ROP_ObiektTyp"}),
        },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");

    /// <summary>
    /// Three columns carry the key flag here and none is an identity, so the flag marks membership
    /// in the primary key, matching the three-column primary index. The language default appears
    /// twice, once inside the constraint text and once as the default argument "1045", and the two
    /// must be kept equal. Under this key, the Polish and English names for the same type and
    /// subtype live side by side, for example rows (Typ, SubTyp, 1045) and (Typ, SubTyp, 1033).
    /// </summary>
    private static XlTableDoc T_RejestrOperacjiTypyObiektow() => OptimaDocBuilder.Table("RejestrOperacjiTypyObiektow", "ROPTOb", "Rejestr operacji typy obiektow", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ROPTOb_Typ","INTEGER","Typ obiektu","NOT NULL","",true),
            OptimaDocBuilder.C("ROPTOb_SubTyp","INTEGER","Podtyp obiektu","NOT NULL","",true),
            OptimaDocBuilder.C("ROPTOb_Nazwa","NVARCHAR(100)","nazwa obiektu","NOT NULL","",false),
            OptimaDocBuilder.C("ROPTOb_Jezyk","INTEGER","Jezyk interfejsu 1045-PL; 1033-EN",
                "NOT NULL CONSTRAINT DF_ROPTOb_Jezyk DEFAULT(1045)","1045",true),
        },
        new[] { OptimaDocBuilder.I("ROPTOb_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"ROPTOb_Typ","ROPTOb_SubTyp","ROPTOb_Jezyk"}) },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");

    /// <summary>
    /// This follows the same language-keyed pattern as the object-type table, with a two-column
    /// primary key of operation type and language. So each operation code can hold one name per
    /// interface language. The default 1045 is again given both in the constraint text and as the
    /// separate default argument.
    /// </summary>
    private static XlTableDoc T_RejestrOperacjiTypyOperacji() => OptimaDocBuilder.Table("RejestrOperacjiTypyOperacji", "ROPTOp", "Rejestr operacji typy operacji", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ROPTOp_Typ","INTEGER","Identyfikator operacji","NOT NULL","",true),
            OptimaDocBuilder.C("ROPTOp_Nazwa","NVARCHAR(100)","Typ operacji","NOT NULL","",false),
            OptimaDocBuilder.C("ROPTOp_Jezyk","INTEGER","Jezyk interfejsu 1045-PL; 1033-EN-US",
                "NOT NULL CONSTRAINT DF_ROPTOp_Jezyk DEFAULT(1045)","1045",true),
        },
        new[] { OptimaDocBuilder.I("ROPTOp_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"ROPTOp_Typ","ROPTOp_Jezyk"}) },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");

    /// <summary>
    /// The prefix is an empty string and the column names carry no prefix, unlike every other table
    /// in this file. Most column descriptions are empty too. The index column entry "ID DESC" puts
    /// the sort direction inside the column string, so anything reading the index column list gets
    /// that suffix along with the name. The type strings are passed verbatim, which is why "INT"
    /// appears here next to "INTEGER" elsewhere.
    /// </summary>
    private static XlTableDoc T_SecurityLogs() => OptimaDocBuilder.Table("SecurityLogs", "", "Dane techniczne", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("ID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("License","VARCHAR(50)","","NOT NULL","",false),
            OptimaDocBuilder.C("Value","VARCHAR(255)","","NOT NULL","",false),
            OptimaDocBuilder.C("OperationType","INT","","NULL","",false),
            OptimaDocBuilder.C("DocumentDate","DATE","","NULL","",false),
            OptimaDocBuilder.C("KsefNumbers","VARCHAR(4000)","","NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("PK__SecurityLogs",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"ID"}),
            OptimaDocBuilder.I("IDX_SecurityLogs_License",false,false,"NONCLUSTERED","Wg License",new[]{"License"}),
            OptimaDocBuilder.I("IDX_SecurityLogs_License_ID",false,false,"NONCLUSTERED","Wg License i ID",new[]{"License","ID DESC"}),
            OptimaDocBuilder.I("IDX_SecurityLogs_Import",false,false,"NONCLUSTERED","Wg License i DocumentDate",new[]{"License","DocumentDate"}),
        },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");

    /// <summary>
    /// The unique index over (SEO_SEID, SEO_SEOID) includes the identity column, so it stays unique
    /// whatever the stage values are. The one over (SEO_OpeID, SEO_SEID) documents one row per
    /// operator and stage pair. Both relations are one-to-many into this table, and the SekEtapy
    /// entry is repeated in T_SekEtapy.
    /// </summary>
    private static XlTableDoc T_SekEtapOperatorzy() => OptimaDocBuilder.Table("SekEtapOperatorzy", "SEO", "Tabela konfiguracyjna operatorów etapów obiegu dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SEO_SEOID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("SEO_SEID","INTEGER","Identyfikator etapu Identyfikator do tabeli SekEtapy","","",false),
            OptimaDocBuilder.C("SEO_OpeID","INTEGER","Identyfikator operatora Identyfikator z tabeli Operatorzy","","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("SEO_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"SEO_SEOID"}),
            OptimaDocBuilder.I("SEOEtap",false,true,"UNIQUE NONCLUSTERED","Klucz obcy do etapów",new[]{"SEO_SEID","SEO_SEOID"}),
            OptimaDocBuilder.I("SEOOperator",false,true,"UNIQUE NONCLUSTERED","Klucz obcy do operatora",new[]{"SEO_OpeID","SEO_SEID"}),
        },
        new[]
        {
            OptimaDocBuilder.R("SekEtapy","SekEtapOperatorzy","1:MANY","SE_SEID = SEO_SEID"),
            OptimaDocBuilder.R("Operatorzy","SekEtapOperatorzy","1:MANY","Ope_OpeID = SEO_OpeID"),
        },
        "CDN");

    /// <summary>
    /// Both relations run from SekEtapy to its child tables, and each also appears in that child's
    /// own method. SE_CzyDomyslnyCzasRealizacji is a NOT NULL flag, while SE_DomyslnyCzasRealizacji
    /// has empty constraint text. The unique SESymbol index documents one stage per symbol.
    /// </summary>
    private static XlTableDoc T_SekEtapy() => OptimaDocBuilder.Table("SekEtapy", "SE", "Tabela konfiguracyjna etapów obiegu dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SE_SEID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("SE_Symbol","VARCHAR(20)","Symbol etapu","NOT NULL","",false),
            OptimaDocBuilder.C("SE_Nazwa","NVARCHAR(255)","Nazwa etapu","NOT NULL","",false),
            OptimaDocBuilder.C("SE_CzyKomentarzNieobowiazkowy","TINYINT","Czy komentarz nieobowiązkowy","NOT NULL","",false),
            OptimaDocBuilder.C("SE_CzyDomyslnyCzasRealizacji","TINYINT","Czy domyślny czas realizacji","NOT NULL","",false),
            OptimaDocBuilder.C("SE_DomyslnyCzasRealizacji","INTEGER","Domyślny czas realizacji","","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("SE_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"SE_SEID"}),
            OptimaDocBuilder.I("SESymbol",false,true,"UNIQUE NONCLUSTERED","Wg symbolu",new[]{"SE_Symbol"}),
        },
        new[]
        {
            OptimaDocBuilder.R("SekEtapy","SekEtapOperatorzy","1:MANY","SE_SEID = SEO_SEID"),
            OptimaDocBuilder.R("SekEtapy","SekSchemEtapy","1:MANY","SE_SEID = SSE_SEID"),
        },
        "CDN");

    /// <summary>
    /// SS_Nieaktywny is documented as 0 for active and 1 for inactive. SS_Kod is unique through the
    /// SSKod index. The header's single relation leads to SekSchemEtapy and is repeated in
    /// T_SekSchemEtapy.
    /// </summary>
    private static XlTableDoc T_SekSchematy() => OptimaDocBuilder.Table("SekSchematy", "SS", "Tabela konfiguracyjna nagłówków schematów obiegu dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SS_SSID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("SS_Kod","VARCHAR(20)","Kod schematu","NOT NULL","",false),
            OptimaDocBuilder.C("SS_Nazwa","NVARCHAR(50)","Nazwa schematu","NOT NULL","",false),
            OptimaDocBuilder.C("SS_Nieaktywny","SMALLINT","Czy schemat nieaktywny\n0 - aktywny\n1 - nieaktywny","NOT NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("SS_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"SS_SSID"}),
            OptimaDocBuilder.I("SSKod",false,true,"UNIQUE NONCLUSTERED","Wg kodu",new[]{"SS_Kod"}),
        },
        new[] { OptimaDocBuilder.R("SekSchematy","SekSchemEtapy","1:MANY","SS_SSID = SSE_SSID") },
        "CDN");

    /// <summary>
    /// This table sits in the middle of the workflow chain: it has relations to its two parents,
    /// SekSchematy and SekEtapy, and to its child SekSchemEtapyKolejne. The SSELp index orders rows
    /// by schema, ordinal, level and id. Because SSE_SSEID is part of that index, the combination
    /// stays unique even when the same ordinal and level repeat within a schema. SSE_Poziom uses 1
    /// for a main stage and 2 for a linked stage, per its description.
    /// </summary>
    private static XlTableDoc T_SekSchemEtapy() => OptimaDocBuilder.Table("SekSchemEtapy", "SSE", "Tabela konfiguracyjna etapów schematów obiegu dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SSE_SSEID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("SSE_SSID","INTEGER","Identyfikator nagłówka schematu Z tabeli SekSchematy","","",false),
            OptimaDocBuilder.C("SSE_SEID","INTEGER","Identyfikator etapu Z tabeli SekEtapy","","",false),
            OptimaDocBuilder.C("SSE_Lp","INTEGER","Liczba porządkowa","NOT NULL","",false),
            OptimaDocBuilder.C("SSE_Poziom","SMALLINT","Poziom (1-etap główny, 2-etap powiązany)","NOT NULL","",false),
            OptimaDocBuilder.C("SSE_Obowiazkowy","SMALLINT","Czy etap jest obowiązkowy","NOT NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("SSE_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"SSE_SSEID"}),
            OptimaDocBuilder.I("SSEEtap",false,true,"UNIQUE NONCLUSTERED","Klucz obcy do etapu",new[]{"SSE_SEID","SSE_SSEID"}),
            OptimaDocBuilder.I("SSELp",false,true,"UNIQUE NONCLUSTERED","Wg Lp",new[]{"SSE_SSID","SSE_Lp","SSE_Poziom","SSE_SSEID"}),
            OptimaDocBuilder.I("SSESchemat",false,true,"UNIQUE NONCLUSTERED","Klucz obcy do nagłówka",new[]{"SSE_SSID","SSE_SSEID"}),
        },
        new[]
        {
            OptimaDocBuilder.R("SekSchematy","SekSchemEtapy","1:MANY","SS_SSID = SSE_SSID"),
            OptimaDocBuilder.R("SekEtapy","SekSchemEtapy","1:MANY","SE_SEID = SSE_SEID"),
            OptimaDocBuilder.R("SekSchemEtapy","SekSchemEtapyKolejne","1:MANY","SSE_SSEID = SSEK_SSEID"),
        },
        "CDN");

    /// <summary>
    /// Each row records one edge from a stage in a schema, SSEK_SSEID, to its next stage,
    /// SSEK_SSEIDKolejny, and both columns point at SekSchemEtapy rows. Only the relation on
    /// SSEK_SSEID is documented. Each of the two unique indexes adds the identity column, so
    /// several successors per stage, and several predecessors per successor, still satisfy them.
    /// </summary>
    private static XlTableDoc T_SekSchemEtapyKolejne() => OptimaDocBuilder.Table("SekSchemEtapyKolejne", "SSEK", "Tabela konfiguracyjna kolejnych etapów schematów obiegu dokumentów", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SSEK_SSEKID","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("SSEK_SSEID","INTEGER","Identyfikator etapu schematu","","",false),
            OptimaDocBuilder.C("SSEK_SSEIDKolejny","INTEGER","Identyfikator kolejnego etapu schematu","","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("SSEK_Primary",true,true,"PRIMARY UNIQUE","Klucz główny",new[]{"SSEK_SSEKID"}),
            OptimaDocBuilder.I("SSEKElem",false,true,"UNIQUE NONCLUSTERED","Klucz obcy do elementu",new[]{"SSEK_SSEID","SSEK_SSEKID"}),
            OptimaDocBuilder.I("SSEKEtap",false,true,"UNIQUE NONCLUSTERED","Klucz obcy do etapu",new[]{"SSEK_SSEIDKolejny","SSEK_SSEKID"}),
        },
        new[] { OptimaDocBuilder.R("SekSchemEtapy","SekSchemEtapyKolejne","1:MANY","SSE_SSEID = SSEK_SSEID") },
        "CDN");

    /// <summary>
    /// The identity column's constraint text here is "IDENTITY(1,1) NOT NULL", while the other
    /// tables give only "IDENTITY(1,1)". The text is passed as written. The password column is
    /// typed VARBINARY(256), and SBc_NT is an INTEGER flag for Windows-integrated login. The unique
    /// SBcSerwer index documents one row per server name.
    /// </summary>
    private static XlTableDoc T_SerwerBackup() => OptimaDocBuilder.Table("SerwerBackup", "SBc", "Dane do automatycznego backupu bazy", "Dane do automatycznego backupu bazy.",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SBc_SBcID","INTEGER","Numer kolejny rekordu","IDENTITY(1,1) NOT NULL","",true),
            OptimaDocBuilder.C("SBc_Serwer","NVARCHAR(256)","Nazwa serwera bazy danych","NOT NULL","",false),
            OptimaDocBuilder.C("SBc_Uzytkownik","NVARCHAR(256)","Nazwa użytkownika SQL do wykonywania backupów","NOT NULL","",false),
            OptimaDocBuilder.C("SBc_Haslo","VARBINARY(256)","Hasło użytkownika SQL do wykonywania backupów","NOT NULL","",false),
            OptimaDocBuilder.C("SBc_NT","INTEGER","Logowanie do SQL zintegrowane z Windows","NOT NULL","",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("SBC_Primary",true,true,"PRIMARY UNIQUE","Wg identyfikatora rekordu",new[]{"SBc_SBcID"}),
            OptimaDocBuilder.I("SBcSerwer",false,true,"UNIQUE NONCLUSTERED","Serwery",new[]{"SBc_Serwer"}),
        },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");

    /// <summary>
    /// This is the widest table here. Several columns give their default twice, in the constraint
    /// text and as the default argument, and the two must match. An empty-string default is written
    /// as "''", two quote characters, rather than as an empty C# string, which here means no
    /// default. The Sms_ audit columns use a different prefix casing from the SMS_ columns, and
    /// names are passed exactly as given. The creation and modification audit columns pair an
    /// operator id, a station id and a timestamp.
    /// </summary>
    private static XlTableDoc T_Sms() => OptimaDocBuilder.Table("Sms", "SMS", "Wysłane wiadomości SMS", "",
        new XlColumnDoc[]
        {
            OptimaDocBuilder.C("SMS_SmsId","INTEGER","Identyfikator rekordu","IDENTITY(1,1)","",true),
            OptimaDocBuilder.C("SMS_Status","TINYINT","Status wiadomości: wysłana, robocza","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_SzablonId","INTEGER","Id szablonu SMS","","",false),
            OptimaDocBuilder.C("SMS_Telefon","VARCHAR(50)","Adresaci wiadomości","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_Tresc","NVARCHAR(1024)","Treść wiadomości","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_IdNadawcy","INT","Id nadawcy wiadomości","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_NazwaNadawcy","VARCHAR(20)","Nazwa nadawcy wiadomości","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_BazaGUID","UNIQUEIDENTIFIER","Identyfikator powiązanej bazy","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_IDWiadomosci","UNIQUEIDENTIFIER","Unikalny identyfikator wiadomości","NOT NULL CONSTRAINT DF_SMS_IDWiadomosci DEFAULT(NEWID())","NEWID()",false),
            OptimaDocBuilder.C("SMS_PodmiotAdresatTyp","TINYINT","Typ podmiotu adresata","","",false),
            OptimaDocBuilder.C("SMS_PodmiotAdresatID","INTEGER","Klucz obcy do tabel podmiotów","","",false),
            OptimaDocBuilder.C("SMS_PodmiotAdresatKod","NVARCHAR(20)","Kod podmiotu adresata","","",false),
            OptimaDocBuilder.C("SMS_PodmiotAdresatNazwa","NVARCHAR(50)","Nazwa podmiotu adresata","","",false),
            OptimaDocBuilder.C("SMS_PrzedstawicielId","INTEGER","Klucz obcy do tabel KntOsoby","","",false),
            OptimaDocBuilder.C("SMS_Wyslano","DATETIME","Data i czas wysłania wiadomości","","",false),
            OptimaDocBuilder.C("SMS_DataDok","DATETIME","Data utworzenia wiadmości","","",false),
            OptimaDocBuilder.C("SMS_ProcId","INTEGER","Identyfikator procedury - skojarzonego formularza obiektu","","",false),
            OptimaDocBuilder.C("SMS_ObjType","INTEGER","Typ obiektu","","",false),
            OptimaDocBuilder.C("SMS_ObjSubType","INTEGER","Podtyp obiektu","","",false),
            OptimaDocBuilder.C("SMS_ObjId","INTEGER","Identyfikator obiektu","","",false),
            OptimaDocBuilder.C("SMS_Windykacja","INTEGER","Wiadomość utworzona automatem windykacji","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_OpeZalId","INTEGER","Identyfikator operatora wprowadzającego dokument","","",false),
            OptimaDocBuilder.C("SMS_StaZalId","INTEGER","Identyfikator stanowiska (komputera)","","",false),
            OptimaDocBuilder.C("SMS_TS_Zal","DATETIME","Time Stamp wprowadzenia zapisu Pole to występuje na serwerze MS SQL","NOT NULL","",false),
            OptimaDocBuilder.C("SMS_OpeModId","INTEGER","Identyfikator operatora modyfikującego dokument","","",false),
            OptimaDocBuilder.C("SMS_StaModId","INTEGER","Identyfikator stanowiska (komputera)","","",false),
            OptimaDocBuilder.C("SMS_TS_Mod","DATETIME","Time Stamp ostatniej modyfikacji zapisu","NOT NULL","",false),
            OptimaDocBuilder.C("Sms_OpeModKod","VARCHAR(20)","Kod operatora tworzącego zapis","NOT NULL CONSTRAINT DF_Sms_OpeModKod DEFAULT('')","''",false),
            OptimaDocBuilder.C("Sms_OpeModNazwisko","NVARCHAR(50)","Nazwisko operatora tworzącego zapis","NOT NULL CONSTRAINT DF_Sms_OpeModNazwisko DEFAULT('')","''",false),
            OptimaDocBuilder.C("Sms_OpeZalKod","VARCHAR(20)","Kod operatora modyfikującego zapis","NOT NULL CONSTRAINT DF_Sms_OpeZalKod DEFAULT('')","''",false),
            OptimaDocBuilder.C("Sms_OpeZalNazwisko","NVARCHAR(50)","Nazwisko operatora modyfikującego zapis","NOT NULL CONSTRAINT DF_Sms_OpeZalNazwisko DEFAULT('')","''",false),
            OptimaDocBuilder.C("Sms_WyslanoUTF8","INTEGER","Wysłano w formacie UTF8","NOT NULL CONSTRAINT DF_Sms_WyslanoUTF8 DEFAULT(0)","0",false),
        },
        new XlIndexDoc[]
        {
            OptimaDocBuilder.I("SMS_Primary",true,true,"PRIMARY UNIQUE","",new[]{"SMS_SMSID"}),
            OptimaDocBuilder.I("SMS_Statusy",false,false,"NONCLUSTERED","",new[]{"SMS_Status"}),
        },
        System.Array.Empty<(string, string, string, string)>(),
        "CDN");
}
