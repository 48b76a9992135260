using System.Windows;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// What a feature opens for: the main window, the node it concerns, a free argument (a page,
/// a section, an id) and any object the caller hands on.
/// </summary>
public sealed record FeatureContext(IMainHost Host, ConnectionNode? Node = null, string? Argument = null, object? Data = null)
{
    /// <summary>The window that owns the feature's windows.</summary>
    public Window Owner => Host.Owner;
}
