namespace RDPConnManager.Wpf.Services.Registers;

/// <summary>Choice entry that carries a node id and its display name.</summary>
public sealed record RegistryNodeChoice(string Id, string Name);
