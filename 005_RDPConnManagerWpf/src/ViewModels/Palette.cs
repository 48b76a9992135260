namespace RDPConnManager.Wpf.ViewModels;

/// <summary>What a command-palette item stands for; it picks the item's category text.</summary>
public enum PaletteKind
{
    Command,
    Connection,
    /// <summary>A connection node of the tree.</summary>
    Node = Connection,
    Client,
    Folder,
    Inventory,
    Credential,
    Knowledge,
    Content,
}

/// <summary>How the chosen palette item runs: Enter, Ctrl+Enter or Shift+Enter.</summary>
public enum PaletteRunMode
{
    Default,
    /// <summary>Ctrl+Enter: the item is shown in the tree instead of being run.</summary>
    ShowInTree,
    /// <summary>Shift+Enter: a connection opens in the external client.</summary>
    External,
    Variant = ShowInTree,
    Execute = External,
}

/// <summary>When a palette command is offered; <see cref="All"/> means always.</summary>
[Flags]
public enum PaletteScope
{
    All = 0,
    /// <summary>Only with the API server.</summary>
    Api = 1,
    /// <summary>Only for an administrator of a shared database.</summary>
    Admin = 2,
    NotAdmin = 4,
    /// <summary>Only with a shared database.</summary>
    Shared = 8,
}
