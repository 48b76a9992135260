namespace RDPConnManager.Data;

/// <summary>
/// Per-user view persistence for the browser (server, not browser storage:
/// what is open and what is expanded should follow the user to whatever device they use).
/// </summary>
public sealed class ViewState
{
    public string? SelectedNodeId { get; set; }
    /// <summary>Expanded nodes; collapsed nodes are not listed here.</summary>
    public List<string> ExpandedNodeIds { get; set; } = new();
    /// <summary>
    /// Cards that were open when the state was saved, restored on whatever device the user signs in
    /// from next.
    /// </summary>
    public List<string> OpenClientCards { get; set; } = new();
    public string? Search { get; set; }
}
