/*
 * Renders a small window-shaped thumbnail for a theme choice and redraws it whenever Mode changes.
 * OnRender clips to a rounded rectangle and calls Draw once for "Light" or "Dark", or twice for
 * "System", with the dark pass clipped to the right half. Draw lays out each shape from fixed
 * offsets and fractions of the control's size, using PreviewPalette colours.
 */
using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Appearance;

/// <summary>A window-shaped thumbnail: sidebar + hierarchy on the left, a
/// master/detail card on the right. "System" draws the light and dark halves.</summary>
public sealed class ThemeThumb : FrameworkElement
{
	/// <summary>
	/// AffectsRender makes any Mode change rerun OnRender. The default is "Light", and any value
	/// other than "Dark" or "System" draws the light version.
	/// </summary>
	public static readonly DependencyProperty ModeProperty =
		DependencyProperty.Register(nameof(Mode), typeof(string), typeof(ThemeThumb),
			new FrameworkPropertyMetadata("Light", FrameworkPropertyMetadataOptions.AffectsRender));

	public string Mode { get => (string)GetValue(ModeProperty); set => SetValue(ModeProperty, value); }

	protected override void OnRender(DrawingContext dc)
	{
		var w = ActualWidth; var h = ActualHeight;
		var rect = new Rect(0, 0, w, h);
		var geom = new RectangleGeometry(rect, 5, 5);
		dc.PushClip(geom);
		if (Mode == "System")
		{
			Draw(dc, w, h, dark: false);
			// The light pass fills the whole thumbnail first, then the dark pass is clipped to the
			// right half, giving a light-left, dark-right split.
			dc.PushClip(new RectangleGeometry(new Rect(w / 2, 0, w / 2, h)));
			Draw(dc, w, h, dark: true);
			dc.Pop();
		}
		else Draw(dc, w, h, dark: Mode == "Dark");
		dc.Pop();
		// The border is drawn after the clip is popped, so the stroke is not cut by it.
		dc.DrawGeometry(null, new Pen(PreviewPalette.Brush(Color.FromArgb(48, 128, 128, 128)), 1), geom);
	}

	private static void Draw(DrawingContext dc, double w, double h, bool dark)
	{
		var p = PreviewPalette.For(dark);
		var magenta = dark ? Color.FromRgb(0xC6, 0xF0, 0x3A) : Color.FromRgb(0x23, 0x25, 0x2B);
		dc.DrawRectangle(PreviewPalette.Brush(p.Window), null, new Rect(0, 0, w, h)); // window
		for (int i = 0; i < 3; i++) // title-bar dots
			dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromArgb(80, p.Muted.R, p.Muted.G, p.Muted.B)), null,
				new Rect(8 + i * 16, 6, 12, 3), 1.5, 1.5);
		// sidebar = 32% of window, list = 68%
		dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Pane), new Pen(PreviewPalette.Brush(p.Stroke), 1),
			new Rect(5, 15, w * 0.32, h - 20), 3, 3);
		// The list pane spans from w*0.32+9 to w-5, mirroring the sidebar's 5-unit left margin:
		// (0.32w + 9) + (0.68w - 14) = w - 5.
		dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Pane), new Pen(PreviewPalette.Brush(p.Stroke), 1),
			new Rect(w * 0.32 + 9, 15, w * 0.68 - 14, h - 20), 3, 3);
		// Draws four bars 10 units apart starting at y 22. Odd rows are 8 units shorter, which
		// suggests nesting.
		for (int i = 0; i < 4; i++) // hierarchy rows
			dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromArgb(96, p.Muted.R, p.Muted.G, p.Muted.B)), null,
				new Rect(11, 22 + i * 10, w * 0.32 - 22 - (i % 2) * 8, 3), 1.5, 1.5);
		// The highlight over the second bar uses the magenta colour at alpha 64.
		dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromArgb(64, magenta.R, magenta.G, magenta.B)), null,
			new Rect(8, 30, w * 0.32 - 6, 7), 2, 2); // selected sidebar row
		// The card ends 6 units inside the list pane on the right (at w - 11) and 7 above its
		// bottom (h - 12 against h - 5).
		var card = new Rect(w * 0.32 + 15, 22, w * 0.68 - 26, h - 34);
		dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Card), new Pen(PreviewPalette.Brush(p.Stroke), 1), card, 3, 3);
		dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Text), null, new Rect(card.Left + 6, card.Top + 6, card.Width * 0.5, 4), 2, 2);
		dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromArgb(112, p.Muted.R, p.Muted.G, p.Muted.B)), null,
			new Rect(card.Left + 6, card.Top + 14, card.Width * 0.7, 3), 1.5, 1.5);
		dc.DrawRoundedRectangle(PreviewPalette.Brush(magenta), null,
			new Rect(card.Left + 6, card.Bottom - 13, 26, 8), 2, 2); // accent button
	}
}
