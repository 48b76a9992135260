using System;
using System.Windows;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// One tutorial page: the caption and text, the target area to highlight (or none for a
/// general step), the requested dog mood, a Steam flag and a callback run when shown.
/// </summary>
public sealed record TutorialStep(
    string Title,
    string Text,
    Func<Rect?>? Target = null,
    DogMood Mood = DogMood.Auto,
    bool Steam = false,
    Action? Shown = null);
