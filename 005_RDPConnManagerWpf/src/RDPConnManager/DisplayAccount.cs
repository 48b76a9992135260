namespace RDPConnManager;

/// <summary>The Windows account this program runs under, as shown and suggested in forms.</summary>
public static class DisplayAccount
{
    public static string UserName => Environment.UserName;

    public static string Domain => Environment.UserDomainName;
}
