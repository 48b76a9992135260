namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>How a user reaches a node in the "who has access" list.</summary>
public enum AccessVia { Group, Direct, Admin }
