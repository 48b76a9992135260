namespace RDPConnManager.Models;

/// <summary>Grup de acces: un set de noduri pe care conturile membre le văd, împreună cu descendenții lor.</summary>
public sealed class AccessGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    /// <summary>
    /// Membership is stored on the group; a user's assigned nodes come from every group whose
    /// UserIds contain them.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Nodurile vizibile membrilor acestui grup (id-uri).
    /// </summary>
    public List<string> NodeIds { get; set; } = [];

    /// <summary>Id-urile utilizatorilor (<see cref="AppUser.Id"/>) care aparțin grupului.</summary>
    public List<string> UserIds { get; set; } = [];
}
