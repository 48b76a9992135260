namespace RDPConnManager.Models;

/// <summary>
/// Ce poate vedea / deschide / edita un utilizator, pe baza nodurilor alocate prin grupuri.
/// </summary>
public sealed class AccessPolicy
{
    /// <summary>
    /// _accessible holds nodes the user may open; _structural holds only the ancestors shown to
    /// keep the tree path visible.
    /// </summary>
    private readonly HashSet<string> _accessible = [];   // el + descendenții (RDP deschis)
    private readonly HashSet<string> _structural = [];   // ascendenții — doar ca să apară
    private readonly HashSet<string> _assigned;

    /// <summary>
    /// The assigned ids are copied, so later changes to the caller's sequence do not affect this
    /// policy.
    /// </summary>
    private AccessPolicy(AppUser? user, IEnumerable<string> assigned)
    {
        User = user;
        _assigned = [.. assigned];
    }

    /// <summary>
    /// O politică fără utilizator, care nu restrânge nimic.
    /// </summary>
    public static AccessPolicy Unrestricted { get; } = new(user: null, assigned: []);

    /// <summary>Construiește politica pentru un utilizator (poate fi null = fără restricții).</summary>
    public static AccessPolicy ForUser(AppUser? user, IEnumerable<string> assignedNodeIds)
        => new(user, assignedNodeIds);

    public AppUser? User { get; }
    /// <summary>
    /// A null user counts as admin, which is what makes Unrestricted unrestricted.
    /// </summary>
    public bool IsAdmin => User is null || User.Role == UserRole.Admin;

    /// <summary>Editor sau administrator — pot gestiona conexiunile (cu limitările punctuale).</summary>
    public bool IsEditor => IsAdmin || User!.Role == UserRole.Editor;
    public IReadOnlySet<string> Assigned => _assigned;

    /// <summary>
    /// Adminul cu noduri alocate vede tot, nu doar ce îi e alocat. Ține de sesiune.
    /// </summary>
    public bool ShowAll { get; set; }

    /// <summary>
    /// Admin cu grup alocat care lucrează „limited“: arbore, căutare și acces
    /// filtrate exact ca orice utilizator, doar gestionarea rămâne cu el. Fără
    /// utilizator, admin nealocat sau cu <c>ShowAll</c>: nelimitat.
    /// </summary>
    public bool LimitedView
        => User is { Role: UserRole.Admin } && !ShowAll && _assigned.Count > 0;

    /// <summary>
    /// Fără restricții: fără utilizator sau admin care nu e în <see cref="LimitedView"/>.
    /// </summary>
    private bool Full => IsAdmin && !LimitedView;

    /// <summary>
    /// Recalculează setul de acces plecând de la nodurile alocate: nodul și
    /// descendenții devin accesibili (<c>accessible</c>), ascendenții doar
    /// vizibili (<c>structural</c>).
    /// </summary>
    public void Recompute(NodeTree tree)
    {
        _accessible.Clear();
        _structural.Clear();
        // Both sets stay empty when the policy is unrestricted; checks then pass through Full.
        if (User is null || (User.Role == UserRole.Admin && _assigned.Count == 0))
        {
            return;    // fără restricții
        }
        foreach (var id in _assigned)
        {
            var start = tree.Get(id);
            // Assigned ids that no longer exist in the tree are skipped, not treated as errors.
            if (start is null)
            {
                continue;
            }
            foreach (var n in tree.DescendantsAndSelf(start))
            {
                _accessible.Add(n.Id);
            }
            foreach (var ancestor in tree.Ancestors(start))
            {
                _structural.Add(ancestor.Id);
            }
        }
    }

    /// <summary>
    /// Vede nodul: fără restricții, deschis, ascendent al unui nod deschis, sau
    /// zăvorât (vizibil, dar fără acces).
    /// </summary>
    public bool CanSee(ConnectionNode node)
        => Full || _accessible.Contains(node.Id) || _structural.Contains(node.Id) || node.Locked;

    /// <summary>
    /// Poate CONECTA: nodul nu e zăvorât și e deschis (sau politica e fără restricții).
    /// </summary>
    public bool HasAccess(ConnectionNode node)
        => !node.Locked && (Full || _accessible.Contains(node.Id));

    /// <summary>
    /// NU e utilizator = editează; admin fără grup alocat = editează; editor cu node
    /// în grup sau dedesubtul lui = editează. Cititorul, oricâte grupuri ar avea, NU editează.
    /// </summary>
    public bool CanEdit(ConnectionNode node)
        => Full || (IsEditor && _accessible.Contains(node.Id));

    /// <summary>
    /// Adaugă în nodul cu id-ul dat (null = rădăcina). Fără restricții: oriunde.
    /// Admin în vedere limitată: în rădăcină sau în ce are deschis. Editorul: doar
    /// în ce are deschis. Cititorul, niciodată.
    /// </summary>
    public bool CanCreateIn(string? parentId)
        => Full || (IsAdmin && parentId is null) || (IsEditor && parentId is not null && _accessible.Contains(parentId));

    /// <summary>
    /// Șterge / mută: fără restricții, oriunde; admin în vedere limitată, ce are
    /// deschis; editorul, ce poate edita, dar nu nodurile alocate direct.
    /// </summary>
    public bool CanDeleteOrMove(ConnectionNode node)
        => Full || (IsAdmin
           ? _accessible.Contains(node.Id)
           : (CanEdit(node) && !_assigned.Contains(node.Id)));
}
