
namespace SqlManager.Docs;

internal static partial class OptimaKonfigDoc
{
    /// <summary>
    /// The OIBOperator unique key on OIB_OpeId and OIB_BazId allows one row per operator and
    /// database pair. A second row for operator 5 and base 2 would break it, while operator 5 with
    /// base 3 is a separate row. OIB_BazId, the second column of that key, also gets its own
    /// non-unique index for the Bazy foreign key. Relations are recorded from both Operatorzy and
    /// Bazy. OIB_Data is the only column without NOT NULL text.
    /// </summary>
    private static XlTableDoc T_OpeInfoBaza() =>
        OptimaDocBuilder.Table("OpeInfoBaza", "OIB", "Lista otwarć okna informacji bieżących",
            "Tabela przechowuje informacje o tym, kiedy operator otwieral ostatnio okno informacji bieżących w danej firmie.",
            new[]
            {
                OptimaDocBuilder.C("OIB_OIBId", "INTEGER",
                    "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.",
                    "IDENTITY(1,1)", isIdentity: true),
                OptimaDocBuilder.C("OIB_OpeId",    "INTEGER",  "Identyfikator operatora", "NOT NULL"),
                OptimaDocBuilder.C("OIB_BazId",    "INTEGER",  "Identyfikator bazy",      "NOT NULL"),
                OptimaDocBuilder.C("OIB_Data",     "DATETIME", "Data otwarcia okna informacji bieżących", "")
            },
            new[]
            {
                OptimaDocBuilder.I("OIB_Primary",  true,  true,  "PRIMARY UNIQUE",       "Wg identyfikatora rekordu Unikalny indeks wg identyfikatora rekordu. Wykorzystywany we wszelkich relacjach typu 1:MANY", "OIB_OIBId"),
                OptimaDocBuilder.I("OIBOperator",  false, true,  "UNIQUE NONCLUSTERED",  "Klucz obcy do tabeli Operatorzy", "OIB_OpeId", "OIB_BazId"),
                OptimaDocBuilder.I("OIBBazy",      false, false, "NONCLUSTERED",          "Klucz obcy do tabeli Bazy", "OIB_BazId")
            },
            relations:
            [
                OptimaDocBuilder.R("Operatorzy", "OpeInfoBaza", "1:MANY", join: "Ope_OpeID = OIB_OpeId"),
                OptimaDocBuilder.R("Bazy",       "OpeInfoBaza", "1:MANY", join: "Baz_BazID = OIB_BazId")
            ]);

    /// <summary>
    /// The OpIOperator unique key spans OpI_OpeId, OpI_InfId and OpI_BazId, so an operator can
    /// select the same Informacje row once per database. OpI_BazId is the only key column here
    /// without NOT NULL text. Separate non-unique indexes cover OpI_InfId and OpI_BazId, but
    /// relations are recorded only from Operatorzy and Informacje, with none from Bazy. OpI_Kanal
    /// is a NOT NULL TINYINT.
    /// </summary>
    private static XlTableDoc T_OpeInformacje() =>
        OptimaDocBuilder.Table("OpeInformacje", "OpI", "Lista zaznaczonych informacji dla operatora",
            "Tabela przechowuje informacje o gałęziach informacyjnych zaznaczonych do wyświetlenia dla danego operatora.",
            new[]
            {
                OptimaDocBuilder.C("OpI_OpIId", "INTEGER",
                    "Identyfikator rekordu\nUnikalny identyfikator rekordu.\nPoprzez to pole realizowane są wszystkie relacje typu 1:MANY do innych tabel.",
                    "IDENTITY(1,1)", isIdentity: true),
                OptimaDocBuilder.C("OpI_OpeId",  "INTEGER", "Identyfikator operatora",          "NOT NULL"),
                OptimaDocBuilder.C("OpI_BazId",  "INTEGER", "Identyfikator bazy",               ""),
                OptimaDocBuilder.C("OpI_InfId",  "INTEGER", "Klucz obcy do tabeli Informacje", "NOT NULL"),
                OptimaDocBuilder.C("OpI_Kanal",  "TINYINT", "Maska dla wybranych kanałów\n1-SMS\n2-E-mail\n3-Net Send", "NOT NULL")
            },
            new[]
            {
                OptimaDocBuilder.I("OpI_Primary",   true,  true,  "PRIMARY UNIQUE",      "Wg identyfikatora rekordu Unikalny indeks wg identyfikatora rekordu. Wykorzystywany we wszelkich relacjach typu 1:MANY", "OpI_OpIId"),
                OptimaDocBuilder.I("OpIOperator",   false, true,  "UNIQUE NONCLUSTERED", "Klucz obcy do tabeli Operatorzy", "OpI_OpeId", "OpI_InfId", "OpI_BazId"),
                OptimaDocBuilder.I("OpIInformacje", false, false, "NONCLUSTERED",        "Klucz obcy do tabeli Informacje", "OpI_InfId"),
                OptimaDocBuilder.I("OpIBazy",       false, false, "NONCLUSTERED",        "Klucz obcy do tabeli Bazy", "OpI_BazId")
            },
            relations:
            [
                OptimaDocBuilder.R("Operatorzy",    "OpeInformacje", "1:MANY", join: "Ope_OpeID = OpI_OpeId"),
                OptimaDocBuilder.R("Informacje",    "OpeInformacje", "1:MANY", join: "Inf_InfId = OpI_InfId")
            ]);
}
