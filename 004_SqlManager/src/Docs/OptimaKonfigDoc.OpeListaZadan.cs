
/*
 * Describes the operator task list, its generator log and its templates, one private static method
 * per table, each returning an XlTableDoc from OptimaDocBuilder.Table. OpeListaZadanSzablony is
 * the parent of OpeListaZadanSzablonyElem and OpeListaZadanSzablonyBazy. Each child points back
 * through its own SzablonId column. The parent records both 1:MANY links and each child records
 * its own again, so parent and child carry identical join text. These methods pass relations
 * positionally as a third array and omit it where there are none. The task and template tables
 * share the same ten Zal and Mod audit columns, differing only in prefix.
 */
namespace SqlManager.Docs;

internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// The identity is seeded at 1000, so the first inserted task gets OpZ_OpZId 1000 and the next
    /// gets 1001, unlike the seed of 1 used by every other table in this document. OpZ_Grupowanie
    /// passes the type COMPUTED|INTEGER and puts its SQL expression in the constraint slot. A row
    /// with OpZ_Wykonane = 1 yields 99 whatever OpZ_Termin holds, and any other OpZ_Wykonane value
    /// yields cdn.TodayOrWeekOrMonth(OpZ_Termin). OlzWykonane leads with OpZ_OpeId, while
    /// OlzDoWykonania leads with OpZ_Termin. No relations are recorded, so OpZ_OpeId, OpZ_BazId,
    /// OpZ_ParentId and OpZ_SzablonId appear only as plain columns.
    /// </summary>
    private static XlTableDoc T_OpeListaZadan() =>
        OptimaDocBuilder.Table("OpeListaZadan", "OpZ", "Lista zadań operatora",
            "",
            new[]
            {
                OptimaDocBuilder.C("OpZ_OpZId",          "INTEGER",  "Numer kolejny rekordu", "IDENTITY(1000,1) NOT NULL", isIdentity: true),
                OptimaDocBuilder.C("OpZ_Lp",             "INT",      "Lp zadania", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_OpeId",          "INT",      "Id właściciela zadania", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_BazId",          "INT",      "Id bazy danych; zadanie do wykonania tylko na określonej bazie danych", "NULL"),
                OptimaDocBuilder.C("OpZ_BazaGUID",       "UNIQUEIDENTIFIER", "Identyfikator powiązanej bazy", ""),
                OptimaDocBuilder.C("OpZ_Opis",           "NVARCHAR(1024)", "Opis zadania", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_Termin",         "DATETIME", "Kiedy zadanie ma być wykonane", "NULL"),
                OptimaDocBuilder.C("OpZ_PokazTermin",    "INT",      "1:pokaż termin na liście; 0: nie pokazuj", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_Wykonane",       "INT",      "1:zadanie wykonane; 0: nie wykonane", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_DataWykonania",  "DATETIME", "Data zamknięcia zadania", "NULL"),
                OptimaDocBuilder.C("OpZ_ParentId",       "INT",      "Id węzła rodzica", "NULL"),
                OptimaDocBuilder.C("OpZ_Podzadanie",     "INT",      "1 - oznacza podzadanie", "NULL"),
                OptimaDocBuilder.C("OpZ_ZlecajacyId",    "INT",      "ID zlecającego zadanie", "NULL"),
                OptimaDocBuilder.C("OpZ_SzablonId",      "INT",      "Id szablonu; jeżeli zadanie pobrano z szablonu", "NULL"),
                OptimaDocBuilder.C("OpZ_Automat",        "INT",      "Zadanie dodane automatycznie z szablonu", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_PanelInfo",      "INT",      "Zadanie do podsumowań w nagłówku panelu", "NULL"),
                OptimaDocBuilder.C("OpZ_Grupowanie",
                    "COMPUTED|INTEGER",
                    "Grupowanie wg terminu zadania",
                    "CASE WHEN OpZ_Wykonane = 1 THEN 99 ELSE cdn.TodayOrWeekOrMonth(OpZ_Termin) END"),
                OptimaDocBuilder.C("OpZ_OpeZalId",       "INTEGER",  "", ""),
                OptimaDocBuilder.C("OpZ_TS_Zal",         "DATETIME", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_OpeZalKod",      "VARCHAR(20)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_OpeZalNazwisko", "NVARCHAR(50)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_OpeModId",       "INTEGER",  "", ""),
                OptimaDocBuilder.C("OpZ_TS_Mod",         "DATETIME", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_OpeModKod",      "VARCHAR(20)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_OpeModNazwisko", "NVARCHAR(50)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZ_StaZalId",       "INTEGER",  "", ""),
                OptimaDocBuilder.C("OpZ_StaModId",       "INTEGER",  "", "")
            },
            new[]
            {
                OptimaDocBuilder.I("OpZ_Primary",  true,  true,  "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "OpZ_OpZId"),
                OptimaDocBuilder.I("OlzWykonane",  false, false, "NONCLUSTERED",   "Zadania wykonane", "OpZ_OpeId", "OpZ_Wykonane", "OpZ_DataWykonania"),
                OptimaDocBuilder.I("OlzDoWykonania", false, false, "NONCLUSTERED", "Zadania do wykonania", "OpZ_Termin", "OpZ_OpeId", "OpZ_Wykonane")
            });

    /// <summary>
    /// Each log row names a template, an operator and a database. OpZG_SzablonId and OpZG_BazId are
    /// NOT NULL here, whereas OpZ_BazId in the task table carries NULL text. The only secondary
    /// index, OpZGDate, is non-unique on OpZG_TerminZadania, so two log rows may share a due date.
    /// No relations are recorded, so OpZG_SzablonId is not linked to OpeListaZadanSzablony in this
    /// description.
    /// </summary>
    private static XlTableDoc T_OpeListaZadanGenerator() =>
        OptimaDocBuilder.Table("OpeListaZadanGenerator", "OpZG", "Log generatora listy zadań",
            "",
            new[]
            {
                OptimaDocBuilder.C("OpZG_OpZGId",        "INTEGER",  "Numer kolejny rekordu", "IDENTITY(1,1) NOT NULL", isIdentity: true),
                OptimaDocBuilder.C("OpZG_SzablonId",     "INTEGER",  "Szablon", "NOT NULL"),
                OptimaDocBuilder.C("OpZG_OpeId",         "INT",      "Id właściciela zadania", "NOT NULL"),
                OptimaDocBuilder.C("OpZG_BazId",         "INT",      "Id bazy danych; zadanie do wykonania tylko na określonej bazie danych", "NOT NULL"),
                OptimaDocBuilder.C("OpZG_BazaGUID",      "UNIQUEIDENTIFIER", "Identyfikator powiązanej bazy", ""),
                OptimaDocBuilder.C("OpZG_TerminZadania", "DATETIME", "Termin zadania", "NOT NULL"),
                OptimaDocBuilder.C("OpZG_DataGen",       "DATETIME", "Data generowania", "NOT NULL")
            },
            new[]
            {
                OptimaDocBuilder.I("OpZG_Primary", true, true,  "PRIMARY UNIQUE",     "Wg identyfikatora rekordu", "OpZG_OpZGId"),
                OptimaDocBuilder.I("OpZGDate",     false, false, "NONCLUSTERED",      "", "OpZG_TerminZadania")
            });

    /// <summary>
    /// This template table is the parent of both child tables. Its relations array lists the Elem
    /// link on OpZSE_SzablonId before the Bazy link on OpZSB_SzablonId. Each child's method repeats
    /// its own link with identical join text, so renaming OpZS_OpZSId or a SzablonId column means
    /// editing two methods. OpZS_Cykl, OpZS_CyklCo, OpZS_CyklDzien, OpZS_Nieaktywny and the three
    /// OpZS_Dla columns are NOT NULL INT, while OpZS_CyklStart carries NULL text. OpZS_CyklDzien
    /// and OpZS_CyklStart share the same description string.
    /// </summary>
    private static XlTableDoc T_OpeListaZadanSzablony() =>
        OptimaDocBuilder.Table("OpeListaZadanSzablony", "OpZS", "Szablony dla listy zadań operatora",
            "",
            new[]
            {
                OptimaDocBuilder.C("OpZS_OpZSId",    "INTEGER",  "Numer kolejny rekordu", "IDENTITY(1,1) NOT NULL", isIdentity: true),
                OptimaDocBuilder.C("OpZS_Opis",           "NVARCHAR(1024)", "Opis zadania", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_DlaEwid",        "INT",      "Zadanie cykliczne - dla ewidencji ryczałtowej", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_DlaKP",          "INT",      "Zadanie cykliczne - dla KP", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_DlaKH",          "INT",      "Zadanie cykliczne - dla KH", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_Cykl",           "INT",      "Zadanie cykliczne", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_CyklCo",         "INT",      "Zadanie cykliczne co", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_CyklDzien",      "INT",      "Zadanie cykliczne od", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_CyklStart",      "DATETIME", "Zadanie cykliczne od", "NULL"),
                OptimaDocBuilder.C("OpZS_Nieaktywny",     "INT",      "Szablon nieaktywny - wyłączony", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_OpeZalId",       "INTEGER",  "", ""),
                OptimaDocBuilder.C("OpZS_TS_Zal",         "DATETIME", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_OpeZalKod",      "VARCHAR(20)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_OpeZalNazwisko", "NVARCHAR(50)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_OpeModId",       "INTEGER",  "", ""),
                OptimaDocBuilder.C("OpZS_TS_Mod",         "DATETIME", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_OpeModKod",      "VARCHAR(20)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_OpeModNazwisko", "NVARCHAR(50)", "", "NOT NULL"),
                OptimaDocBuilder.C("OpZS_StaZalId",       "INTEGER",  "", ""),
                OptimaDocBuilder.C("OpZS_StaModId",       "INTEGER",  "", "")
            },
            new[]
            {
                OptimaDocBuilder.I("OpZS_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "OpZS_OpZSId")
            },
            new[]
            {
                OptimaDocBuilder.R("OpeListaZadanSzablony", "OpeListaZadanSzablonyElem", "1:MANY",
                    join:   "OpZS_OpZSId = OpZSE_SzablonId"),
                OptimaDocBuilder.R("OpeListaZadanSzablony", "OpeListaZadanSzablonyBazy", "1:MANY",
                    join:   "OpZS_OpZSId = OpZSB_SzablonId")
            });

    /// <summary>
    /// Each row binds a template to an operator and a database through OpZSB_SzablonId, OpZSB_OpeId
    /// and OpZSB_BazId, all NOT NULL, with OpZSB_Lp numbering rows within a template. Only the
    /// primary key is documented as an index, so no uniqueness is declared on template and Lp, nor
    /// on template, operator and database. Its description string matches the Elem table's, so only
    /// the table name tells the two apart.
    /// </summary>
    private static XlTableDoc T_OpeListaZadanSzablonyBazy() =>
        OptimaDocBuilder.Table("OpeListaZadanSzablonyBazy", "OpZSB", "Zadania podrzędne dla szablonu listy zadań operatora",
            "",
            new[]
            {
                OptimaDocBuilder.C("OpZSB_OpZSBId",      "INTEGER",  "Numer kolejny rekordu", "IDENTITY(1,1) NOT NULL", isIdentity: true),
                OptimaDocBuilder.C("OpZSB_SzablonId",    "INTEGER",  "Szablon", "NOT NULL"),
                OptimaDocBuilder.C("OpZSB_Lp",           "INT",      "Kolejne Lp dla szablonu", "NOT NULL"),
                OptimaDocBuilder.C("OpZSB_OpeId",        "INT",      "Id właściciela zadania", "NOT NULL"),
                OptimaDocBuilder.C("OpZSB_BazId",        "INT",      "Id bazy danych; zadanie do wykonania tylko na określonej bazie danych", "NOT NULL"),
                OptimaDocBuilder.C("OpZSB_BazaGUID",     "UNIQUEIDENTIFIER", "Identyfikator powiązanej bazy", "")
            },
            new[]
            {
                OptimaDocBuilder.I("OpZSB_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "OpZSB_OpZSBId")
            },
            new[]
            {
                OptimaDocBuilder.R("OpeListaZadanSzablony", "OpeListaZadanSzablonyBazy", "1:MANY",
                    join:   "OpZS_OpZSId = OpZSB_SzablonId")
            });

    /// <summary>
    /// Each row holds one task text for a template, with an OpZSE_Lp position and a NOT NULL
    /// NVARCHAR(1024) OpZSE_Opis, the same size as OpZS_Opis and OpZ_Opis. As with the Bazy child,
    /// only the primary key is indexed. The single relation mirrors the parent's entry, so its join
    /// text must stay equal to the one in OpeListaZadanSzablony.
    /// </summary>
    private static XlTableDoc T_OpeListaZadanSzablonyElem() =>
        OptimaDocBuilder.Table("OpeListaZadanSzablonyElem", "OpZSE", "Zadania podrzędne dla szablonu listy zadań operatora",
            "",
            new[]
            {
                OptimaDocBuilder.C("OpZSE_OpZSEId",      "INTEGER",  "Numer kolejny rekordu", "IDENTITY(1,1) NOT NULL", isIdentity: true),
                OptimaDocBuilder.C("OpZSE_SzablonId",    "INTEGER",  "Szablon", "NOT NULL"),
                OptimaDocBuilder.C("OpZSE_Lp",           "INT",      "Kolejne Lp dla szablonu", "NOT NULL"),
                OptimaDocBuilder.C("OpZSE_Opis",         "NVARCHAR(1024)", "Opis zadania", "NOT NULL")
            },
            new[]
            {
                OptimaDocBuilder.I("OpZSE_Primary", true, true, "PRIMARY UNIQUE", "Wg identyfikatora rekordu", "OpZSE_OpZSEId")
            },
            new[]
            {
                OptimaDocBuilder.R("OpeListaZadanSzablony", "OpeListaZadanSzablonyElem", "1:MANY",
                    join:   "OpZS_OpZSId = OpZSE_SzablonId")
            });
}
