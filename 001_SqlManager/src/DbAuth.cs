namespace SqlManager;

/// <summary>Wartości <see cref="ConnectionProfile.Auth"/>: logowanie Windows albo SQL.</summary>
public static class DbAuth
{
    public const int Integrated = 0;
    public const int Sql = 1;
}
