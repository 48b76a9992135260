/*
 * Enums for Entra sign-in and MFA modes and for feedback kind and status; each member has an
 * explicit integer that starts at zero, so a default value is the first member.
 */
namespace RDPConnManager.Models;

public enum EntraLoginMode
{
    RcmOnly = 0,
    Mixed = 1,
    EntraOnly = 2,
}

public enum EntraMfaMode
{
    Entra = 0,
    Rcm = 1,
    Both = 2,
}

public enum FeedbackKind
{
    Bug = 0,
    Suggestion = 1,
    Question = 2,
}

public enum FeedbackStatus
{
    New = 0,
    InProgress = 1,
    Done = 2,
    Rejected = 3,
}
