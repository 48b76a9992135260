/*
 * Prepares display values for a toast notification and closes it on a timer tick, on its close
 * command or when it is activated. The constructor strips a leading symbol from the title to pick
 * an icon glyph, derives strip and chip brushes from the accent, and stamps the current time. The
 * timer runs only between StartTimer and StopTimer, and OnClosed stops it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace RDPConnManager.Wpf.ViewModels.Common;

public sealed class ToastViewModel : WindowViewModel
{
	/// <summary>A symbol that might reach the toast from the caller (notifications
	/// come in as title + text); if the title starts with one, the symbol's glyph
	/// is used and the symbol is stripped from the title.</summary>
	private static readonly (string Symbol, string Glyph)[] Symbols =
	[
		("✉", "\uE715"),
		("✔", "\uE73E"),
		("✓", "\uE73E"),
		("✖", "\uE711"),
		("✕", "\uE711"),
		("⚠", "\uE7BA"),
		("●", "\uEA8F"),
		("🔔", "\uEA8F"),
	];

	private readonly Action? _click;
	private readonly DispatcherTimer _timer;

	public ToastViewModel(string title, string text, Brush? accent, Action? click,
		TimeSpan duration, string? glyph = null)
	{
		// The first matching symbol wins, and the symbol is stripped even when an explicit glyph
		// was passed, which ??= keeps. Ordinal comparison with symbol.Length also handles the
		// two-character 🔔. Example: "✔ Saved" becomes heading "Saved" with the glyph paired to ✔.
		foreach (var (symbol, symbolGlyph) in Symbols)
		{
			if (title.StartsWith(symbol, StringComparison.Ordinal))
			{
				title = title[symbol.Length..].TrimStart();
				glyph ??= symbolGlyph;
				break;
			}
		}

		Heading = title;
		Body = text;
		HasBody = !string.IsNullOrWhiteSpace(text);
		// The default is the same glyph paired with ● and 🔔.
		Glyph = glyph ?? "\uEA8F";

		// A solid accent also tints the chip: the foreground uses the accent, and the background
		// uses the same RGB at alpha 46 of 255 (about 18%), frozen so it cannot change afterward.
		// Any other brush colors only the strip and leaves the chip brushes null.
		if (accent is SolidColorBrush brush)
		{
			var color = brush.Color;
			StripBrush = accent;
			ChipForeground = accent;

			var chipBackground = new SolidColorBrush(
				Color.FromArgb(46, color.R, color.G, color.B));
			chipBackground.Freeze();
			ChipBackground = chipBackground;
		}
		else if (accent != null)
		{
			StripBrush = accent;
		}

		Overline = "RDPConnManager  ·  " + DateTime.Now.ToString("HH:mm");

		_click = click;
		// Not started here; each tick requests close.
		_timer = new DispatcherTimer { Interval = duration };
		_timer.Tick += (_, _) => RequestClose();

		ActivateCommand = new RelayCommand(Activate);
		CloseCommand = new RelayCommand(() => RequestClose());
	}

	public string Heading { get; }
	public string Body { get; }
	public bool HasBody { get; }
	public string Glyph { get; }
	public string Overline { get; }
	public Brush? StripBrush { get; }
	public Brush? ChipForeground { get; }
	public Brush? ChipBackground { get; }

	public System.Windows.Input.ICommand ActivateCommand { get; }

	public System.Windows.Input.ICommand CloseCommand { get; }

	public void StartTimer() => _timer.Start();

	public void StopTimer() => _timer.Stop();

	public override void OnClosed() => _timer.Stop();

	private void Activate()
	{
		// Closes before running the click callback.
		RequestClose();
		_click?.Invoke();
	}
}
