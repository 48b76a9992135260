/*
 * High-availability role strings and client network connection states with explicit values;
 * Connecting is 0, so a default state is connecting.
 */
namespace RDPConnManager.Models;

public static class HaRoles
{
    public const string Single = "single";
    public const string Primary = "primary";
    public const string Standby = "standby";
}

public enum ClientNetState
{
    Connecting = 0,
    Up = 1,
    Failed = 2,
    Closed = 3,
}
