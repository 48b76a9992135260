using System.Windows;
using System.Windows.Media;
using RDPConnManager.Rdp;

namespace RDPConnManager.Wpf.ViewModels;

public enum SessionTabKind
{
    Rdp,
    /// <summary>A remote desktop connection.</summary>
    Connection = Rdp,
    Sql,
    ClientCard,
    Other,
}

/// <summary>
/// One tab of the session strip: an RDP session, a SQL or terminal view, or a client card. The
/// strip binds to the texts, the glyph and the state dot.
/// </summary>
public sealed class SessionTab(SessionTabKind kind, string? nodeId, FrameworkElement content) : ObservableObject
{
    private string _title = "";
    private string _subtitle = "";
    private string _glyph = "";
    private string? _toolTip;
    private Brush? _dot;
    private Brush? _tunnelBrush;
    private string _tunnelText = "";

    public SessionTabKind Kind { get; } = kind;
    /// <summary>The tree node, or the client for a card.</summary>
    public string? NodeId { get; } = nodeId;
    public FrameworkElement Content { get; } = content;

    public RdpSessionControl? Session { get; init; }
    public IClientCard? Card { get; init; }
    /// <summary>Asked before the tab closes; false keeps it open.</summary>
    public Func<bool>? CanClose { get; init; }
    /// <summary>Runs once the tab has closed.</summary>
    public Action? Closed { get; init; }

    public string Title { get => _title; set => Set(ref _title, value); }
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }
    public string Glyph { get => _glyph; set => Set(ref _glyph, value); }
    public string? ToolTip { get => _toolTip; set => Set(ref _toolTip, value); }
    /// <summary>The state dot: connecting, connected, disconnected.</summary>
    public Brush? Dot { get => _dot; set => Set(ref _dot, value); }
    public Brush? TunnelBrush { get => _tunnelBrush; set => Set(ref _tunnelBrush, value); }
    public string TunnelText { get => _tunnelText; set => Set(ref _tunnelText, value); }
}
