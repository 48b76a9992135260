using System.Windows;
using System.Windows.Media;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Appearance;

/// <summary>
/// The accent keys the appearance dialog offers: "galtevik" (the house lime), "system" (the
/// Windows accent) and "style:&lt;key&gt;" for one of <see cref="AppStyles"/>. A palette accent
/// is laid over the theme's own accent brushes and follows each theme switch.
/// </summary>
public static class AccentPalette
{
	private const string Prefix = "style:";
	private static bool _attached;

	/// <summary>Whether the key names one of the <see cref="AppStyles"/> colours.</summary>
	public static bool IsPaletteAccent(string? key) =>
		key is not null && key.StartsWith(Prefix, StringComparison.Ordinal)
		&& AppStyles.All.Any(s => s.Key == key[Prefix.Length..]);

	/// <summary>The colour an accent key stands for in the given mode.</summary>
	public static Color PreviewColor(string? key, bool dark)
	{
		if (key == "galtevik") return dark ? Color.FromRgb(0xC6, 0xF0, 0x3A) : Color.FromRgb(0x23, 0x25, 0x2B);
		if (IsPaletteAccent(key))
		{
			var c = AppStyles.AccentFor(key![Prefix.Length..], dark);
			return Color.FromRgb(c.R, c.G, c.B);
		}
		return SystemParameters.WindowGlassColor;
	}

	/// <summary>Applies the saved palette accent now and after every theme change.</summary>
	public static void Attach()
	{
		if (!_attached)
		{
			_attached = true;
			ThemeService.Changed += Apply;
		}
		Apply();
	}

	private static void Apply()
	{
		if (Application.Current is not { } app || !IsPaletteAccent(ThemeService.Accent)) return;
		var color = PreviewColor(ThemeService.Accent, ThemeService.IsDark);
		var brush = PreviewPalette.Brush(color);
		app.Resources["Rcm.Accent.ActiveBrush"] = brush;
		app.Resources["Rcm.Indicator"] = brush;
	}
}
