/*
 * Tutorial step data: title, text, and a Target callback that fetches its element only when
 * invoked.
 */
using System;
using System.Text.Json;
using System.Windows.Media.Effects;

namespace SqlManager;

public sealed record TutorialStep(Func<System.Windows.FrameworkElement> Target, string Title, string Text);
