using RDPConnManager.Security;

namespace RDPConnManager.UI;

/// <summary>The checks of an account form: login, then password policy and confirmation.</summary>
public static class UserValidation
{
    public const int MaxLoginLength = 64;

    /// <summary>
    /// The first problem with the input, or null when it is acceptable. The password is checked when
    /// it is required or typed; an empty one is accepted otherwise (an existing account keeps its own).
    /// </summary>
    public static string? Validate(string login, string password, string confirm, bool requirePassword)
    {
        if (login.Length == 0)
        {
            return L.T("ui.userValidation.loginRequired");
        }

        if (login.Length > MaxLoginLength || login.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c is '\\' or '/' or ':' or '|'))
        {
            return L.F("ui.userValidation.loginInvalid", ("max", MaxLoginLength));
        }

        if (!requirePassword && password.Length == 0)
        {
            return null;
        }

        return PasswordPolicy.Check(password, login)
               ?? (password == confirm ? null : L.T("ui.master.mismatch"));
    }
}
