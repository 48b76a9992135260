using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>A quick action's identity, its wording, its glyph, its colour and what it runs.</summary>
public sealed record DashAction(string Id, string Text, string Glyph, Color Color, Action Run);
