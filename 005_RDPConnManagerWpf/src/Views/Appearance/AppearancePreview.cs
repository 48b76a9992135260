/*
 * Draws a scaled-down replica of the main window entirely in OnRender: a title bar with menu tabs,
 * a connection tree on the left and a detail pane on the right. Set stores the theme, accent,
 * density and badge options and invalidates the visual, so every render reads those fields afresh.
 * Layout is worked out on a 660-wide design canvas and scaled down for narrower hosts. Each clip
 * and transform pushed on the DrawingContext is popped before OnRender returns. MakeText builds
 * each text run and glyph, sharing font and DPI through a TextContext.
 */
using System.Windows;
using System.Windows.Media;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Appearance;

/// <summary>Live mock of the main window that follows the chosen theme,
/// accent colour, row density and user badge style.</summary>
public sealed class AppearancePreview : FrameworkElement
{
	/// <summary>
	/// State read by OnRender. Until Set is first called, the preview renders light, with a
	/// SteelBlue accent, normal density and name pills rather than avatars.
	/// </summary>
	private bool _dark, _avatars, _gecos;
	private Color _accent = Colors.SteelBlue;
	private string _density = "normal";

	// Sample connection tree; glyph colours are lightened at render time in dark mode.
	private readonly (int Level, string Icon, Color Color, string Name, string[]? Users, bool Sel)[] Rows =
	{
		(0, "\uE8B7", Color.FromRgb(0xD9, 0x9A, 0x06), L.T("ui.appearance.preview.clients"),      null, false),
		(1, "\uE731", Color.FromRgb(0x0D, 0x94, 0x88), L.T("ui.appearance.preview.companyA"),     null,   false),
		(2, "\uE7F4", Color.FromRgb(0x25, 0x63, 0xEB), L.T("ui.appearance.preview.appServer"),    new[] { L.T("ui.appearance.preview.person1"), L.T("ui.appearance.preview.person2") }, true),
		(2, "\uE968", Color.FromRgb(0xEA, 0x58, 0x0C), L.T("ui.appearance.preview.router"),      null,   false),
		(2, "\uE7F4", Color.FromRgb(0x25, 0x63, 0xEB), L.T("ui.appearance.preview.accounting"),   new[] { L.T("ui.appearance.preview.person3") }, false),
		(1, "\uE731", Color.FromRgb(0x0D, 0x94, 0x88), L.T("ui.appearance.preview.companyB"),     null,   false),
		(2, "\uE753", Color.FromRgb(0x08, 0x91, 0xB2), L.T("ui.appearance.preview.cloud"),        null,   false),
	};

	/// <summary>
	/// InvalidateVisual makes WPF run OnRender again with the new values. Any density other than
	/// "compact" or "comfortable" renders with the normal metrics.
	/// </summary>
	public void Set(bool dark, Color accent, string density, bool avatars, bool gecos = false)
	{
		_dark = dark; _accent = accent; _density = density; _avatars = avatars; _gecos = gecos;
		InvalidateVisual();
	}

	protected override void OnRender(DrawingContext dc)
	{
		// Exits before anything is pushed, so the push and pop stack stays balanced.
		if (ActualWidth < 10 || ActualHeight < 10) return;
		// Design canvas is 660 wide; narrower hosts scale it down.
		const double canvasWidth = 660;
		// Example: an ActualWidth of 495 gives a scale of 0.75, so w becomes 660 and h becomes
		// ActualHeight / 0.75. At 660 or wider the scale is 1 and w equals ActualWidth, so w is
		// never below 660.
		var scale = Math.Min(1, ActualWidth / canvasWidth);
		var w = ActualWidth / scale;
		var h = ActualHeight / scale;
		// Everything after this is in design units. This transform is the last thing popped.
		dc.PushTransform(new ScaleTransform(scale, scale));
		var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		var p = PreviewPalette.For(_dark);
		// In light mode the Gecos accent is swapped for a darker shade.
		var accent = _gecos && !_dark ? Color.FromRgb(77, 107, 0) : _accent;
		// Comma-separated names are WPF font fallbacks: the next family is used when the first is
		// not installed.
		var ui = new FontFamily("Segoe UI Variable Text, Segoe UI");
		var z = new TextContext { ui = ui, dpi = dpi };
		var display = new FontFamily("Segoe UI Variable Display, Segoe UI");
		var fluent = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
		var line = new Pen(PreviewPalette.Brush(p.Stroke), 1);

		// The rounded window clip stays pushed until the second-to-last Pop, so nothing drawn
		// spills past the 8-unit corners.
		dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), 8, 8));
		dc.DrawRectangle(PreviewPalette.Brush(p.Window), null, new Rect(0, 0, w, h));
		// App icon.
		dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromRgb(0xdc, 0x07, 0x14)), null,
			new Rect(12, 11, 16, 16), 4, 4);

		// Menu tabs + window buttons on the right.
		var tabs = new[] { L.T("ui.appearance.preview.menuFile"), L.T("ui.appearance.preview.connection"), L.T("ui.appearance.preview.menuSession"), L.T("ui.appearance.preview.menuReports"), L.T("ui.appearance.preview.menuView"), L.T("ui.appearance.preview.menuHelp") };
		// Tabs start at x 40, right of the app icon, and advance by text width plus 16. Each y
		// position centres the text in a 38-unit title bar.
		var tx = 40d;
		foreach (var t in tabs)
		{
			var ft = MakeText(t, 12.5, p.Text, ref z);
			if (tx + ft.Width > w - 110) break; // drop tabs that overlap the window buttons
			dc.DrawText(ft, new Point(tx, (38 - ft.Height) / 2));
			tx += ft.Width + 16;
		}
		foreach (var ix in new[] { ("\uE921", 0), ("\uE922", 1), ("\uE8BB", 2) })
		{
			var glyph = MakeText(ix.Item1, 9, p.Text, ref z, family: fluent);
			// The three caption glyphs sit at w-96, w-64 and w-32, which is why tab drawing stops
			// before w-110.
			dc.DrawText(glyph, new Point(w - 96 + ix.Item2 * 32, (38 - glyph.Height) / 2));
		}
		// Connection tree (left rail), metrics per density.
		var panelW = Math.Min(270, w * 0.44);
		// Because w is at least 660, w*0.44 is at least 290.4, so the rail is 270 wide. Panels
		// start at y 40, just below the title bar, and leave 8 units at the bottom.
		var panelT = 40; var panelH = h - 48;
		var panel = new Rect(8, panelT, panelW, panelH);
		dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Pane), line, panel, 8, 8);
		// The search box is inset 10 and is 28 tall. Its icon sits at +10 and the placeholder at
		// +30, both centred vertically.
		var search = new Rect(panel.Left + 10, panel.Top + 10, panel.Width - 20, 28);
		dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Card), line, search, 4, 4);
		var mag = MakeText("\uE721", 12, p.Muted, ref z, family: fluent);
		dc.DrawText(mag, new Point(search.Left + 10, search.Top + (search.Height - mag.Height) / 2));
		var sph = MakeText(L.T("ui.appearance.preview.search"), 12, p.Muted, ref z);
		dc.DrawText(sph, new Point(search.Left + 30, search.Top + (search.Height - sph.Height) / 2));

		// Row height is icon + padding + 6: compact gives 14+6+6 = 26, comfortable gives 20+16+6 =
		// 42, and any other value gives 16+11+6 = 33.
		var (iconSize, padding) = _density switch { "compact" => (14d, 6d), "comfortable" => (20d, 16d), _ => (16d, 11d) };
		var rowH = iconSize + padding + 6;
		var rowTop = search.Bottom + 10d;
		// Clips rows to the rail so rows running past its bottom at large densities are cut off.
		// This clip is popped right after the loop.
		dc.PushClip(new RectangleGeometry(panel));
		foreach (var row in Rows)
		{
			// Each tree level indents 16 units beyond a 12-unit inset.
			var x = panel.Left + 12 + row.Level * 16;
			if (row.Sel)
			{
				// A selected row gets a translucent accent fill (alpha 40 in dark mode, 32 in
				// light) plus a 3-unit accent bar spanning the middle half of the row.
				dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromArgb((byte)(_dark ? 40 : 32), accent.R, accent.G, accent.B)), null,
					new Rect(panel.Left + 6, rowTop, panel.Width - 12, rowH), 4, 4);
				dc.DrawRoundedRectangle(PreviewPalette.Brush(accent), null,
					new Rect(panel.Left + 6, rowTop + rowH / 4, 3, rowH / 2), 1.5, 1.5);
			}
			// Glyph colours pass through Lighten in dark mode. The name starts 8 units after the
			// icon box, so larger density icons push the text right.
			var glyph = MakeText(row.Icon, iconSize, _dark ? Lighten(row.Color) : row.Color, ref z, family: fluent);
			dc.DrawText(glyph, new Point(x, rowTop + (rowH - glyph.Height) / 2));
			var nameX = x + iconSize + 8;
			// Level-1 rows use SemiBold names.
			var name = MakeText(row.Name, 12.5, p.Text, ref z, bold: row.Level == 1);
			dc.DrawText(name, new Point(nameX, rowTop + (rowH - name.Height) / 2));
			if (row.Users != null)
			{
				var badgeX = nameX + name.Width + 8;
				if (_avatars)
				{
					// With the current density metrics rowH is at least 26, so diam is 18 in every
					// case.
					var diam = Math.Min(rowH - 4, 18d);
					foreach (var u in row.Users)
					{
						var c = new Point(badgeX + diam / 2, rowTop + rowH / 2);
						// The Pane-coloured 1.5-unit outline separates overlapping circles. The
						// fill colour and initials come from AvatarImages for each user string.
						dc.DrawEllipse(PreviewPalette.Brush(RDPConnManager.Wpf.Views.Help.AvatarImages.PersonColor(u)), new Pen(PreviewPalette.Brush(p.Pane), 1.5), c, diam / 2, diam / 2);
						var ini = MakeText(RDPConnManager.Wpf.Views.Help.AvatarImages.Initials(u), diam * 0.42, Colors.White, ref z, bold: true);
						dc.DrawText(ini, new Point(c.X - ini.Width / 2, c.Y - ini.Height / 2));
						// Advancing by diam - 4 makes neighbouring avatars overlap by 4 units.
						badgeX += diam - 4;
					}
				}
				else
				{
					// The pill text is the first space-separated word of each user, joined with ",
					// ". Two users therefore show two first words separated by a comma.
					var names = MakeText(string.Join(", ", row.Users.Select(n => n.Split(' ')[0])), 11, p.Text, ref z);
					// The pill is 18 tall with radius 9, so its ends are fully round. The extra 22
					// of width covers the 16-unit left inset for the dot and 6 units on the right.
					var pill = new Rect(badgeX, rowTop + (rowH - 18) / 2, names.Width + 22, 18);
					var orange = Color.FromRgb(0xEA, 0x58, 0x0C);
					dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromArgb(46, orange.R, orange.G, orange.B)), null, pill, 9, 9);
					dc.DrawEllipse(PreviewPalette.Brush(orange), null, new Point(pill.Left + 9, pill.Top + 9), 3, 3);
					dc.DrawText(names, new Point(pill.Left + 16, pill.Top + (18 - names.Height) / 2));
				}
			}
			rowTop += rowH;
		}
		// Pops the rail clip.
		dc.Pop();

		// Detail panel (right): breadcrumb + title, address, actions, connection fields.
		var px = panel.Right + 8;
		// At w = 660 the rail ends at 278, so rest is 366 wide and passes the test of being wider
		// than 120.
		var rest = new Rect(px, panelT, Math.Max(0, w - panel.Right - 16), panelH);
		if (rest.Width > 120)
		{
			dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Pane), line, rest, 8, 8);
			dc.PushClip(new RectangleGeometry(rest));
			var left = rest.Left + 18;
			var title = new Rect(left, rest.Top + 18, 40, 40);
			var blue = Color.FromRgb(0x25, 0x63, 0xEB);
			// The title tile is a 40-unit square with a translucent blue fill, and the glyph is
			// centred in it.
			dc.DrawRoundedRectangle(PreviewPalette.Brush(Color.FromArgb(41, 37, 99, 235)), null, title, 8, 8);
			var sv = MakeText("\uE7F4", 20, _dark ? Lighten(blue) : blue, ref z, family: fluent);
			dc.DrawText(sv, new Point(title.Left + (40 - sv.Width) / 2, title.Top + (40 - sv.Height) / 2));
			var crumbs = MakeText(L.T("ui.appearance.preview.crumbs"), 11, p.Muted, ref z);
			dc.DrawText(crumbs, new Point(title.Right + 12, title.Top - 1));
			var detailTitle = MakeText(L.T("ui.appearance.preview.appServer"), 19, p.Text, ref z, bold: true, family: display);
			// Limits the title to one line ending in an ellipsis, starting 12 units after the tile
			// and ending 12 before the pane edge. Math.Max keeps the width positive.
			detailTitle.MaxTextWidth = Math.Max(10d, rest.Right - title.Right - 24);
			detailTitle.MaxLineCount = 1;
			detailTitle.Trimming = TextTrimming.CharacterEllipsis;
			dc.DrawText(detailTitle, new Point(title.Right + 12, title.Top + 13));
			var addr = MakeText("192.0.2.21:3389", 11.5, p.Muted, ref z, family: new FontFamily("Cascadia Mono, Consolas"));
			dc.DrawText(addr, new Point(left, title.Bottom + 12));
			// Connect button.
			var primary = new Rect(left, title.Bottom + 36, 112, 32);
			// The Connect button is filled with _accent as chosen. onAccent colours its glyph and
			// label, and also the toggle knob further down.
			dc.DrawRoundedRectangle(PreviewPalette.Brush(_accent), null, primary, 4, 4);
			var onAccent = AppearanceWindow.OnColor(_accent);
			var play = MakeText("\uE768", 12, onAccent, ref z, family: fluent);
			var plabel = MakeText(L.T("ui.appearance.preview.connect"), 13, onAccent, ref z, bold: true);
			// Centres the glyph, an 8-unit gap and the label as one group: start = left + (width -
			// glyph - 8 - label) / 2.
			var pStart = primary.Left + (primary.Width - play.Width - 8 - plabel.Width) / 2;
			dc.DrawText(play, new Point(pStart, primary.Top + (primary.Height - play.Height) / 2));
			dc.DrawText(plabel, new Point(pStart + play.Width + 8, primary.Top + (primary.Height - plabel.Height) / 2));
			var secondary = new Rect(primary.Right + 8, primary.Top, 118, 32);
			// The second button is drawn only if it ends at least 8 units inside the pane.
			if (secondary.Right < rest.Right - 8)
			{
				dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Card), line, secondary, 4, 4);
				var cl = MakeText(L.T("ui.appearance.preview.clientCard"), 13, p.Text, ref z);
				dc.DrawText(cl, new Point(secondary.Left + (secondary.Width - cl.Width) / 2, secondary.Top + (secondary.Height - cl.Height) / 2));
			}
			// Connection section below the buttons.
			var section = new Rect(left, primary.Bottom + 18, rest.Width - 36, Math.Max(40, rest.Bottom - primary.Bottom - 36));
			// The section fills the space below the buttons, leaving 18 units above and 18 below,
			// and is never shorter than 40.
			dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Card), line, section, 8, 8);
			var ct = MakeText(L.T("ui.appearance.preview.connection"), 14, p.Text, ref z, bold: true, family: display);
			dc.DrawText(ct, new Point(section.Left + 14, section.Top + 12));
			// Labels on their own line above an input box.
			var fields = new[] { (L.T("ui.appearance.preview.host"), "192.0.2.21"), (L.T("ui.appearance.preview.port"), "3389"), (L.T("ui.appearance.preview.user"), "administrator") };
			var fy = section.Top + 40;
			foreach (var (label, val) in fields)
			{
				// Each field takes 50 units: the label, a 24-tall box 16 below it, and a 10-unit
				// gap. Once a field's 40 units would cross the section bottom, it and all later
				// fields are skipped.
				if (fy + 40 > section.Bottom) break;
				dc.DrawText(MakeText(label, 11, p.Muted, ref z), new Point(section.Left + 14, fy));
				var box = new Rect(section.Left + 14, fy + 16, Math.Min(section.Width - 28, 260), 24);
				dc.DrawRoundedRectangle(PreviewPalette.Brush(p.Pane), line, box, 4, 4);
				dc.DrawText(MakeText(val, 11.5, p.Text, ref z), new Point(box.Left + 8, box.Top + 4));
				fy += 50;
			}
			// The toggle row needs 24 units left below the last field.
			if (fy + 24 < section.Bottom)
			{
				var toggle = new Rect(section.Left + 14, fy + 4, 36, 18);
				dc.DrawRoundedRectangle(PreviewPalette.Brush(_accent), null, toggle, 9, 9);
				dc.DrawEllipse(PreviewPalette.Brush(onAccent), null, new Point(toggle.Right - 9, toggle.Top + 9), 5, 5);
				dc.DrawText(MakeText(L.T("ui.appearance.preview.record"), 12, p.Text, ref z), new Point(toggle.Right + 10, toggle.Top));
				var add = MakeText(L.T("ui.appearance.preview.history"), 12, _gecos && !_dark ? accent : _accent, ref z); // link
				// The link sits 130 units right of the toggle and is drawn only if it ends at
				// least 10 units short of the section edge.
				if (toggle.Right + 140 + add.Width < section.Right)
					dc.DrawText(add, new Point(toggle.Right + 130, toggle.Top));
			}
			// Pops the detail-pane clip. The next two pops remove the window clip and then the
			// scale transform.
			dc.Pop();
		}
		dc.Pop();
		dc.Pop();
	}

	/// <summary>
	/// Moves each channel 30% of the way toward 255 and truncates. For example, 0x25 (37) becomes
	/// 37 + 218 * 0.3 = 102.4, stored as 102.
	/// </summary>
	private static Color Lighten(Color c) => Color.FromRgb(
		(byte)Math.Min(255, c.R + (255 - c.R) * 0.3),
		(byte)Math.Min(255, c.G + (255 - c.G) * 0.3),
		(byte)Math.Min(255, c.B + (255 - c.B) * 0.3));

	/// <summary>
	/// Bundles the text font and DPI that are passed by ref to MakeText. Auto layout lets the
	/// runtime order its fields.
	/// </summary>
	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
	private struct TextContext
	{ public FontFamily ui; public double dpi; }

	/// <summary>
	/// Builds a left-to-right run in L.Culture. The family falls back to z.ui when none is given,
	/// bold maps to SemiBold rather than Bold, and z.dpi is supplied as pixels-per-dip.
	/// </summary>
	private static FormattedText MakeText(string s, double size, Color c, ref TextContext z, bool bold = false, FontFamily? family = null) =>
		new(s, L.Culture, FlowDirection.LeftToRight,
			new Typeface(family ?? z.ui, FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
			size, PreviewPalette.Brush(c), z.dpi);
}
