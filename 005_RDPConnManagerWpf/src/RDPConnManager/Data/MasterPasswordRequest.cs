using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.UI;

namespace RDPConnManager.Data
{
    /// <summary>
    /// Arguments for <see cref="ISessionPrompts.MasterPassword"/>: how the field is presented, which database it
    /// unlocks, and an optional check the entered password must pass.
    /// </summary>
    public sealed record MasterPasswordRequest(MasterPasswordMode Mode, string DatabaseDescription, bool IsShared,
        bool RememberDefault, Func<string, bool>? Validate = null, string? Title = null, string? Info = null,
        string? Login = null);
}
