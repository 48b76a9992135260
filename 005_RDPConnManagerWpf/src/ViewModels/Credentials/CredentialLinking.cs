using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Credentials;

/// <summary>Společná logika napojení připojení na sdílené přihlášení.</summary>
public static class CredentialLinking
{
    /// <summary>
    /// Připojení se stejným ručně vyplněným přihlášením bez odkazu — kandidáti na napojení.
    /// </summary>
    public static List<ConnectionNode> SameLoginCandidates(NodeTree tree, SharedCredential credential,
        Func<ConnectionNode, bool> canEdit, string excludeId = null)
    {
        // Without a username there is nothing to match, so no candidates are offered.
        if (string.IsNullOrWhiteSpace(credential.Username)) return [];
        // Candidates are unlinked, unlocked, editable connections in scope. User names compare
        // case-insensitively after trimming; a domain missing on either side still matches, e.g.
        // "jan" with no domain matches credential "CORP\jan".
        return [.. tree.Nodes.Values
            .Where(n => !n.IsFolder && !n.Locked && n.Id != excludeId
                        && string.IsNullOrEmpty(n.Settings.CredentialId)
                        && tree.CredentialAllowedFor(credential, n)
                        && canEdit(n)
                        && string.Equals(n.Username?.Trim(), credential.Username.Trim(), StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrWhiteSpace(n.Domain) || string.IsNullOrWhiteSpace(credential.Domain)
                            || string.Equals(n.Domain.Trim(), credential.Domain.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderBy(tree.PathOf, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Napojí připojení na sdílené přihlášení: nastaví odkaz, smaže ručně vyplněné jméno,
    /// doménu a heslo a připojení uloží.
    /// </summary>
    public static bool Attach(ConnectionNode node, SharedCredential credential,
        Func<ConnectionNode, bool> save)
    {
        // The manual user, domain and password are cleared so the shared login is the only source;
        // the node is changed in memory even if save fails.
        node.Settings.CredentialId = credential.Id;
        node.Username = null;
        node.Domain = null;
        node.PasswordEnc = null;
        return save(node);
    }

    /// <summary>
    /// Zeptá se u připojení, která mají stejné přihlášení ručně vyplněné, zda je mají sdílet,
    /// a po souhlasu je napojí.
    /// </summary>
    /// <param name="excludeId">Připojení, které se do nabídky nezahrne.</param>
    /// <returns>Počet skutečně připojených.</returns>
    public static int ProposeAttach(IDialogService dialogs, NodeTree tree,
        SharedCredential credential, Func<ConnectionNode, bool> canEdit, Func<ConnectionNode, bool> save,
        string excludeId = null)
    {
        var candidates = SameLoginCandidates(tree, credential, canEdit, excludeId);
        if (candidates.Count == 0) return 0;
        // At most 15 paths are listed; with 20 candidates the text ends with a line counting the 5
        // not shown.
        string list = string.Join("\n", candidates.Take(15).Select(n => $"• {tree.PathOf(n)}"))
            + (candidates.Count > 15 ? "\n" + L.N("security.credentials.more", candidates.Count - 15) : "");
        string question = L.N(credential.IsGlobal
            ? "security.credentials.attach.question" : "security.credentials.attach.questionClient",
            candidates.Count, ("login", credential.DisplayUser), ("list", list), ("name", credential.Name));
        // Declining links nothing and returns 0.
        if (!dialogs.Ask(question, L.T("security.credentials.attach.title"), false, DialogKind.Question))
            return 0;
        // Counts only nodes whose save succeeded; every candidate is attempted even after a
        // failure.
        return candidates.Count(n => Attach(n, credential, save));
    }

    /// <summary>Cesty připojení svázaných s přihlášením — pro potvrzení a pro varování o jmenném konfliktu.</summary>
    public static List<string> UsedBy(NodeTree tree, SharedCredential credential) =>
        [.. tree.ConnectionsUsing(credential.Id).Select(tree.PathOf).Order(StringComparer.CurrentCultureIgnoreCase)];
}
