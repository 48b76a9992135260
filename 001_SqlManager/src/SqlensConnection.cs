namespace SqlManager;

/// <summary>Połączenie zlecone przez hosta (profil ad-hoc, niezapisywany; hasło tylko na czas sesji).</summary>
public sealed class SqlensConnection
{
    public string? Name { get; init; }
    public string Server { get; init; } = "";
    public string? Database { get; init; }
    public bool WindowsAuth { get; init; }
    public string? User { get; init; }
    public string? Password { get; init; }
    public bool IsProduction { get; init; }
    public bool TrustServerCertificate { get; init; } = true;
    public int ConnectTimeout { get; init; }
    /// <summary>Wspólny klucz serwera dla historii wersji, gdy kilka edytorów łączy się z tym samym serwerem.</summary>
    public string? ServerKey { get; init; }
}
