
/*
 * Describes four configuration-database tables, each as a private static method that returns an
 * XlTableDoc from OptimaDocBuilder.Table. Each call passes a table name, a column prefix, a
 * description, remarks, a column array built with C and an index array built with I. The two
 * offer-template tables also pass a relations array built with R. In every index here the two
 * flags follow the kind text: true and true for PRIMARY UNIQUE, and false and true for UNIQUE
 * NONCLUSTERED. The methods share no state.
 */
namespace SqlManager.Docs;

internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// The description and remarks are empty. The MstJednAdm unique key spans Mst_Wojewodztwo,
    /// Mst_Powiat, Mst_Gmina and Mst_Nazwa together. The same Mst_Nazwa can therefore appear twice
    /// when any of the three SMALLINT codes differ, but a repeat of all four values breaks the
    /// documented uniqueness.
    /// </summary>
    private static XlTableDoc T_Miasta() =>
        OptimaDocBuilder.Table("Miasta", "Mst", "", "",
            new[]
            {
                OptimaDocBuilder.C("Mst_MstID",          "INTEGER",        "",   "IDENTITY(1,1)", isIdentity: true),
                OptimaDocBuilder.C("Mst_Nazwa",          "NVARCHAR(127)",  "",   "NOT NULL"),
                OptimaDocBuilder.C("Mst_Wojewodztwo",    "SMALLINT",       "",   ""),
                OptimaDocBuilder.C("Mst_Powiat",         "SMALLINT",       "",   ""),
                OptimaDocBuilder.C("Mst_Gmina",          "SMALLINT",       "",   "")
            },
            new[]
            {
                OptimaDocBuilder.I("Mst_Primary", true, true, "PRIMARY UNIQUE", "", "Mst_MstID"),
                OptimaDocBuilder.I("MstJednAdm",  false, true, "UNIQUE NONCLUSTERED", "Wg jednostek administracyjnych i nazwy",
                    "Mst_Wojewodztwo", "Mst_Powiat", "Mst_Gmina", "Mst_Nazwa")
            });

    /// <summary>
    /// The OfeTyp unique key pairs Ofe_Typ with Ofe_Nazwa, so a name can be reused under different
    /// types. For example, one name under types A and B is allowed, but the same name twice under
    /// type A is not. Both NVARCHAR(MAX) bodies have empty constraint text.
    /// </summary>
    private static XlTableDoc T_OfertyFrag() =>
        OptimaDocBuilder.Table("OfertyFrag", "Ofe", "Ofertowanie - fragmenty dokumentów",
            "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
            new[]
            {
                OptimaDocBuilder.C("Ofe_OfeID",   "INTEGER",        "", "IDENTITY(1,1)", isIdentity: true),
                OptimaDocBuilder.C("Ofe_Typ",     "NVARCHAR(50)",   "", ""),
                OptimaDocBuilder.C("Ofe_Nazwa",   "NVARCHAR(255)",  "", "NOT NULL"),
                OptimaDocBuilder.C("Ofe_Body",    "NVARCHAR(MAX)",  "", ""),
                OptimaDocBuilder.C("Ofe_Text",    "NVARCHAR(MAX)",  "", "")
            },
            new[]
            {
                OptimaDocBuilder.I("Ofe_Primary", true,  true, "PRIMARY UNIQUE", "", "Ofe_OfeID"),
                OptimaDocBuilder.I("OfeTyp",      false, true, "UNIQUE NONCLUSTERED", "", "Ofe_Typ", "Ofe_Nazwa")
            });

    /// <summary>
    /// For OfdSza_KopiaEl and OfdSza_PodpisCyfrowy, the default 0 appears both inside the DEFAULT
    /// constraint text and as the extra C argument, so changing either default means editing both
    /// places. The child table's method repeats the relation to OfertySzablonyDomyslne with the
    /// same join, so a changed join needs both edits.
    /// </summary>
    private static XlTableDoc T_OfertySzablony() =>
        OptimaDocBuilder.Table("OfertySzablony", "OfdSza", "Ofertowanie - szablony ofert",
            "Tabela znajduje się w bazie konfiguracyjnej, jest wspólna dla wszystkich firm obsługiwanych w programie",
            new[]
            {
                OptimaDocBuilder.C("OfdSza_OfdSzaId",     "INTEGER",         "",  "IDENTITY(1,1)", isIdentity: true),
                OptimaDocBuilder.C("OfdSza_Nazwa",        "NVARCHAR(50)",    "",  "NOT NULL"),
                OptimaDocBuilder.C("OfdSza_Systemowy",    "tinyint",         "",  "NOT NULL"),
                OptimaDocBuilder.C("OfdSza_KopiaEl",      "TINYINT",         "", "NOT NULL CONSTRAINT DF_OfdSza_KopiaEl DEFAULT(0)", "0"),
                OptimaDocBuilder.C("OfdSza_PodpisCyfrowy","TINYINT",         "", "NOT NULL CONSTRAINT DF_OfdSza_PodpisCyfrowy DEFAULT(0)", "0"),
                OptimaDocBuilder.C("OfdSza_Body",         "NVARCHAR(MAX)",   "", "")
            },
            [OptimaDocBuilder.I("OfdSza_Primary", true, true, "PRIMARY UNIQUE", "", "OfdSza_OfdSzaId")],
            relations:
            [
                OptimaDocBuilder.R("OfertySzablony", "OfertySzablonyDomyslne", "1:MANY",
                    join:   "OfdSza_OfdSzaId = OfdSD_OfdSzaId")
            ]);

    /// <summary>
    /// This link table pairs one template with one operator. It records two 1:MANY relations: from
    /// OfertySzablony through OfdSD_OfdSzaId, and from Operatorzy through OfdSD_OpeId. Only the
    /// primary key is documented as an index, so no uniqueness is declared for a template and
    /// operator pair.
    /// </summary>
    private static XlTableDoc T_OfertySzablonyDomyslne() =>
        OptimaDocBuilder.Table("OfertySzablonyDomyslne", "OfdSD", "Ofertowanie - domyślne szablony ofert", "",
            new[]
            {
                OptimaDocBuilder.C("OfdSD_OfdSDId",   "INTEGER", "", "IDENTITY(1,1)", isIdentity: true),
                OptimaDocBuilder.C("OfdSD_OfdSzaId",  "INTEGER", "", "NOT NULL"),
                OptimaDocBuilder.C("OfdSD_OpeId",     "INTEGER", "", "NOT NULL")
            },
            [OptimaDocBuilder.I("OfdSD_Primary", true, true, "PRIMARY UNIQUE", "", "OfdSD_OfdSDId")],
            relations:
            [
                OptimaDocBuilder.R("OfertySzablony",  "OfertySzablonyDomyslne", "1:MANY",
                    join:   "OfdSza_OfdSzaId = OfdSD_OfdSzaId"),
                OptimaDocBuilder.R("Operatorzy",      "OfertySzablonyDomyslne", "1:MANY",
                    join:   "Ope_OpeID = OfdSD_OpeId")
            ]);
}
