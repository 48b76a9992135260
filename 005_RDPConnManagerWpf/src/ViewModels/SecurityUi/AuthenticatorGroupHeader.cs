/*
 * Immutable data for an authenticator group header: glyph, text, count and margin.
 */
using System.Windows;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

public sealed record AuthenticatorGroupHeader(string Glyph, string Text, string Count, Thickness Margin);
