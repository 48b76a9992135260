using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Immutable snapshot of the selected connection node shown in the details
/// pane: the node, its properties, its parent folder, the notes titles,
/// the inherited notes and which parts may be edited.
/// </summary>
public sealed record NodeDetails(
    ConnectionNode? Node,
    object? Properties,
    bool CanEdit,
    string NodeNotesTitle,
    ConnectionNode? ParentFolder,
    string FolderNotesTitle,
    bool CanEditFolder,
    string InheritedNotes,
    bool NotesEditable = false);
