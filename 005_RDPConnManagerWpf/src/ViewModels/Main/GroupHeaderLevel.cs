namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>The state a tree group header shows: the plain brush, a part of the group in
/// warning, or the whole group cancelled.</summary>
public enum GroupHeaderLevel
{
    None,
    Partial,
    Cancelled,
}
