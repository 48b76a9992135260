namespace SqlManager;

/// <summary>Te same wartości <see cref="ConnectionProfile.Auth"/> pod nazwami okna porównania schematów.</summary>
public static class SqlAuthMode
{
    public const int Windows = DbAuth.Integrated;
    public const int Sql = DbAuth.Sql;
}
