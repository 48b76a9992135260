using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ICSharpCode.AvalonEdit.Highlighting;
using Microsoft.Win32;

namespace SqlManager;

public static class ThemeManager
{
    public static AppTheme Current { get; private set; } = AppTheme.Dark;
    public static bool IsDark { get; private set; }

    private static Dictionary<string, System.Windows.Media.Color>? _csharpOriginal;

    public static event Action? Changed;

    // Swaps the token dictionary, re-stacks the shared stylesheets on top, and
    // lets Fluent's own converters adapt the control chrome via ThemeMode.
    public static void Apply(AppTheme theme)
    {
        Current = theme;
        IsDark = theme == AppTheme.Dark
                 || (theme == AppTheme.System && SystemUsesDarkTheme());

        var app = SqlensHost.EnsureApplication();

        var dicts = app.Resources.MergedDictionaries;
        // Graphite only takes effect in a dark look; with a light look the Light colours win even
        // when GraphiteLook is set.
        var graphite = IsDark && SqlensHost.GraphiteLook;
        var colors = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/SQLens.UI;component/Assets/Colors."
                             + (graphite ? "Graphite" : IsDark ? "Dark" : "Light") + ".xaml")
        };

        // The colour dictionary is found by its source path and replaced in place, so it keeps its
        // slot and the stylesheets stacked after it still override its tokens.
        var existing = dicts.FirstOrDefault(d => d.Source?.OriginalString.Contains("Colors.") == true);
        if (existing != null) dicts[dicts.IndexOf(existing)] = colors;
        else dicts.Insert(0, colors);

        // brand logo + shared stylesheets sit directly after the color tokens
        var insertAt = dicts.IndexOf(colors) + 1;
        // Logo and Theme are added only if missing, so repeated calls never stack duplicates; on
        // the first call they land straight after the colour tokens.
        foreach (var name in new[] { "Logo", "Theme" })
            if (!dicts.Any(d => d.Source?.OriginalString.EndsWith($"/Assets/{name}.xaml",
                                                                 StringComparison.OrdinalIgnoreCase) == true))
                dicts.Insert(insertAt++, new ResourceDictionary
                {
                    Source = new Uri($"pack://application:,,,/SQLens.UI;component/Assets/{name}.xaml")
                });

        // light is the default app look; darklike/graphite opt into Fluent dark
        // converters. Graphite stacks a control-override dictionary on top of
        // that — tearing it off again is all the "reset" Fluent ever needed.
        app.ThemeMode = IsDark ? ThemeMode.Dark : ThemeMode.Light;
        // Any earlier graphite override is removed first, so switching away from graphite takes
        // its control styling with it and reapplying never adds a second copy.
        var stale = dicts.FirstOrDefault(d => d.Source?.OriginalString.EndsWith(
            "/Assets/Fluent.Graphite.xaml", StringComparison.OrdinalIgnoreCase) == true);
        if (stale != null) dicts.Remove(stale);
        // It is added last so it sits above every other merged dictionary.
        if (graphite)
            dicts.Add(new ResourceDictionary
            {
                Source = new Uri("pack://application:,,,/SQLens.UI;component/Assets/Fluent.Graphite.xaml")
            });

        // AvalonEdit paints its own highlighting colours, independent of the tokens
        ApplySyntaxColors();
        Changed?.Invoke();
    }

    public static System.Windows.Media.Brush Brush(string key) =>
        (System.Windows.Media.Brush)SqlensHost.EnsureApplication().FindResource(key);

    /// <summary>
    /// Anything other than "light" or "system", null included, parses as Dark, matching the default
    /// of Current.
    /// </summary>
    public static AppTheme Parse(string? value) => (value?.ToLowerInvariant()) switch
    {
        "light" => AppTheme.Light,
        "system" => AppTheme.System,
        _ => AppTheme.Dark
    };

    public static string ToSetting(AppTheme theme) => theme.ToString().ToLowerInvariant();

    internal static bool SystemUsesDarkTheme()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // Dark only when AppsUseLightTheme is an integer 0; a missing key, a missing value or
            // another type counts as light.
            return k?.GetValue("AppsUseLightTheme") is int v && v == 0;
        }
        catch { return false; }
    }

    private static void ApplySyntaxColors()
    {
        // foreground-lighten highlighting so comments/strings/keywords read against
        // dark editor surfaces instead of GitHub-light's saturated body colours
        var tsql = HighlightingManager.Instance.GetDefinition("TSQL");
        // Without a TSQL definition the C# recolouring is skipped as well.
        if (tsql == null) return;
        foreach (var c in tsql.NamedHighlightingColors)
        {
            var hex = c.Name switch
            {
                "Comment" => IsDark ? "#7FB069" : "#2E7D32",
                "Char" => IsDark ? "#E5A07E" : "#B91C1C",
                "Keywords" => IsDark ? "#6CB6FF" : "#1D4ED8",
                _ => null
            };
            if (hex is not null)
                c.Foreground = new SimpleHighlightingBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }
        ApplyCSharpColors();
    }

    // the C# definition is a shared static, so lifting luminance must build on
    // the one-time capture of its original (pre-ApplySyntaxColors) colours
    private static void ApplyCSharpColors()
    {
        var cs = HighlightingManager.Instance.GetDefinition("C#");
        if (cs == null) return;
        // The original colours are captured only once, so every later call derives from them
        // rather than from colours lifted by an earlier dark pass.
        if (_csharpOriginal == null)
        {
            _csharpOriginal = [];
            foreach (var c in cs.NamedHighlightingColors)
                if (c.Foreground?.GetBrush(null) is System.Windows.Media.SolidColorBrush b)
                    _csharpOriginal[c.Name] = b.Color;
        }
        foreach (var c in cs.NamedHighlightingColors)
        {
            // Colours without a solid brush at capture time are never touched.
            if (!_csharpOriginal.TryGetValue(c.Name, out var orig)) continue;
            var brush = orig;
            if (IsDark)
            {
                // Rec. 709 relative luminance on a 0 to 1 scale.
                var lum = (0.2126 * orig.R + 0.7152 * orig.G + 0.0722 * orig.B) / 255;
                if (lum < 0.55)
                {
                    const double amt = 0.55;
                    // Moves each channel 55% of the way toward 255, so pure blue (0,0,255) becomes
                    // (140,140,255).
                    brush = System.Windows.Media.Color.FromRgb(
                        (byte)(orig.R + (255 - orig.R) * amt),
                        (byte)(orig.G + (255 - orig.G) * amt),
                        (byte)(orig.B + (255 - orig.B) * amt));
                }
            }
            c.Foreground = new SimpleHighlightingBrush(brush);
        }
    }
}
