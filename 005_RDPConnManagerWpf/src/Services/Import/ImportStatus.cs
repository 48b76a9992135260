namespace RDPConnManager.Wpf.Services.Import;

/// <summary>Where an import list comes from.</summary>
public enum ImportSourceKind { ActiveDirectory, HyperV, NetworkScan }

/// <summary>How a source record relates to the nodes already in the tree.</summary>
public enum ImportStatus { New, Exists, AddressChanged, Missing }
