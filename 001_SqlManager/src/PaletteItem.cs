using System;
using System.Windows;

namespace SqlManager;

/// <summary>
/// One palette row.
/// </summary>
public sealed record PaletteItem(string Glyph, string Title, string Detail, string Category,
    Action Action, string? Gesture = null, Action? Alternate = null, Action? Third = null, int Weight = 0);
