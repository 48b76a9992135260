/*
 * Lists the fields that differ between two versions of a connection node, client item or shared
 * credential, for use in history and restore. Each method fills a list through a local Diff helper
 * that compares values after Normalize. The order of the Diff calls sets the order of the labels
 * in the result. Nodes first calls SyncJson on both nodes, then handles the shared credential
 * apart from the other RDP settings, and lists client data field by field under Polish labels.
 */
using RDPConnManager.Models;

namespace RDPConnManager.Data;

/// <summary>
/// Rozjazd dwóch wersji encji — lista nazw zmienionych pól dla historii i przywracania.
/// </summary>
public static class HistoryDiff
{
    /// <param name="before">Wersja wcześniejsza.</param>
    /// <param name="after">Wersja późniejsza.</param>
    /// <returns>Nazwy zmienionych pól, pusta — gdy wersje się zgadzają.</returns>
    public static List<string> Nodes(ConnectionNode before, ConnectionNode after)
    {
        // Porównanie idzie w postaciach szeregowanych.
        before.SyncJson();
        after.SyncJson();

        var changes = new List<string>();
        // Adds the label only when the normalized values differ. Boxed numbers and booleans are
        // compared by value through object.Equals.
        void Diff(string label, object a, object b)
        {
            if (!Equals(Normalize(a), Normalize(b)))
                changes.Add(label);
        }

        Diff("Nazwa", before.Name, after.Name);
        Diff("Typ", before.Kind, after.Kind);
        Diff("Położenie", before.ParentId, after.ParentId);
        Diff("Host", before.Host, after.Host);
        Diff("Port", before.Port, after.Port);
        Diff("Użytkownik", before.Username, after.Username);
        Diff("Domena", before.Domain, after.Domain);
        Diff("Hasło", before.PasswordEnc, after.PasswordEnc);
        Diff("Dziedziczenie poświadczeń", before.InheritCredentials, after.InheritCredentials);

        // Wspólne poświadczenie liczone osobno i zdejmowane z parametrów RDP, żeby nie
        // pojawiało się dodatkowo jako zmiana parametrów.
        var reL = RdpSettings.FromJson(before.SettingsJson);
        var reR = RdpSettings.FromJson(after.SettingsJson);
        // This must run before CredentialId is cleared on the next lines, or a credential change
        // would never be seen.
        Diff("Wspólne poświadczenie", reL.CredentialId, reR.CredentialId);

        var rdpL = reL;
        var rdpR = reR;
        rdpL.CredentialId = null;
        rdpR.CredentialId = null;
        // The settings are compared as serialized JSON, so a change to any RDP setting gives this
        // single label.
        Diff("Parametry RDP", rdpL.ToJson(), rdpR.ToJson());

        Diff("Notatki", before.Notes, after.Notes);

        // Dane klienta wypisywane po polu, z polskimi etykietami jak pozostałe wpisy
        // historii — niezależnie od języka okna.
        if (before.ClientJson != after.ClientJson)
            using (L.Use("pl"))
            {
                // The loop below indexes cur by the positions in old, so both lists must come out
                // of Fields() with the same length and order.
                var old = ClientInfo.FromJson(before.ClientJson).Fields().ToList();
                var cur = ClientInfo.FromJson(after.ClientJson).Fields().ToList();
                // Remembers the count, so that a JSON difference not matched to any listed field
                // still produces a label.
                var before0 = changes.Count;
                for (var i = 0; i < old.Count; i++)
                    Diff(old[i].Label, old[i].Value, cur[i].Value);
                if (changes.Count == before0
                    && ClientInfo.FromJson(before.ClientJson).ToJson() != ClientInfo.FromJson(after.ClientJson).ToJson())
                    changes.Add("Dane klienta");   // pole nieznane tej wersji desktopu
            }

        // The list is empty when nothing differs.
        return changes;
    }

    /// <summary>
    /// The item fields are compared directly, with no SyncJson step. The labels are fixed Polish
    /// strings.
    /// </summary>
    public static List<string> Items(ClientItem before, ClientItem after)
    {
        var changes = new List<string>();
        void Diff(string label, object a, object b)
        {
            if (!Equals(Normalize(a), Normalize(b))) changes.Add(label);
        }
        Diff("Kategoria", before.Category, after.Category);
        Diff("Nazwa", before.Title, after.Title);
        Diff("Login", before.Login, after.Login);
        Diff("Hasło", before.SecretEnc, after.SecretEnc);
        Diff("Adres", before.Address, after.Address);
        Diff("Telefon", before.Phone, after.Phone);
        Diff("E-mail", before.Email, after.Email);
        Diff("Ważne do", before.ValidUntil, after.ValidUntil);
        Diff("Opis", before.Description, after.Description);
        Diff("Klient", before.ClientId, after.ClientId);
        return changes;
    }

    /// <summary>
    /// Same pattern as Items, applied to the fields of a shared credential.
    /// </summary>
    public static List<string> Credentials(SharedCredential before, SharedCredential after)
    {
        var changes = new List<string>();
        void Diff(string label, object a, object b)
        {
            if (!Equals(Normalize(a), Normalize(b))) changes.Add(label);
        }
        Diff("Nazwa", before.Name, after.Name);
        Diff("Login", before.Username, after.Username);
        Diff("Domena", before.Domain, after.Domain);
        Diff("Hasło", before.PasswordEnc, after.PasswordEnc);
        Diff("Opis", before.Description, after.Description);
        Diff("Klient", before.ClientId, after.ClientId);
        return changes;
    }

    /// <summary>
    /// Null, empty and whitespace-only strings all count as null, so " " and null are equal. Line
    /// endings are unified, so "a\r\nb" equals "a\nb". Values that are not strings pass through
    /// unchanged.
    /// </summary>
    private static object Normalize(object value)
        => value is string s
            ? (string.IsNullOrWhiteSpace(s) ? null : s.ReplaceLineEndings("\n"))
            : value;
}
