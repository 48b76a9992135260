using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Appearance;

/// <summary>The surface colours the appearance previews draw with, taken from the Light and Dark
/// theme dictionaries so a thumbnail looks like the window it stands for.</summary>
public static class PreviewPalette
{
	public sealed record Palette(Color Window, Color Pane, Color Card, Color Stroke, Color Text, Color Muted);

	private static readonly Palette Light = new(
		Color.FromRgb(0xEF, 0xEF, 0xEF), Color.FromRgb(0xF7, 0xF7, 0xF7), Color.FromRgb(0xFF, 0xFF, 0xFF),
		Color.FromRgb(0xE5, 0xE5, 0xE5), Color.FromRgb(0x1B, 0x1B, 0x1B), Color.FromRgb(0x5C, 0x5C, 0x5C));

	private static readonly Palette Dark = new(
		Color.FromRgb(0x1C, 0x1C, 0x1C), Color.FromRgb(0x23, 0x23, 0x23), Color.FromRgb(0x2B, 0x2B, 0x2B),
		Color.FromRgb(0x36, 0x36, 0x36), Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0xC8, 0xC8, 0xC8));

	public static Palette For(bool dark) => dark ? Dark : Light;

	/// <summary>A frozen brush of one colour, safe to share between renders.</summary>
	public static SolidColorBrush Brush(Color color)
	{
		var brush = new SolidColorBrush(color);
		brush.Freeze();
		return brush;
	}
}
