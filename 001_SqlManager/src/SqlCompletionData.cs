namespace SqlManager;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

/// <summary>An AvalonEdit completion entry carrying a kind (drives icon + theme color), a detail (schema/parent), and the exact insert text.</summary>
/// <remarks>Extends AvalonEdit's <c>ICompletionData</c> for the SQL autocomplete provider; the icon color is theme-aware (resolved from <see cref="ThemeManager.IsDark"/>).</remarks>
public sealed class SqlCompletionData(string text, CompletionKind kind, string detail = null, string insert = null, double priority = 0, Func<string> tooltip = null) : ICompletionData
{
	private readonly Func<string> _tooltip = tooltip;

	public string Text { get; } = text;

	public CompletionKind Kind { get; } = kind;

	public string Detail { get; } = detail;

	/// <summary>
	/// A null insert falls back to Text, so InsertText is never null when text is not.
	/// </summary>
	public string InsertText { get; } = insert ?? text;

	public double Priority { get; } = priority;

	/// <summary>
	/// No image; the kind symbol in Content takes its place.
	/// </summary>
	public ImageSource Image => null;

	public object Description
	{
		get
		{
			string doc = null;
			// A throwing tooltip provider falls back to the head line alone, so one bad lookup
			// never breaks the completion popup.
			try { doc = _tooltip?.Invoke(); } catch { /* tooltip resolution is best-effort */ }
			string head = string.IsNullOrEmpty(Detail) ? Text : Text + "  (" + Detail + ")";

			return string.IsNullOrEmpty(doc) ? head : head + Environment.NewLine + doc;
		}
	}

	public object Content
	{
		get
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			panel.Children.Add(new TextBlock { Text = Symbols[Kind], Width = 16, Foreground = KindBrush(Kind), FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
			panel.Children.Add(new TextBlock { Text = Text });

			if (!string.IsNullOrEmpty(Detail))
			{
				var detail = new TextBlock { Text = "  " + Detail, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
				// A resource reference rather than a fixed brush lets the detail text follow theme
				// changes while the entry is shown.
				detail.SetResourceReference(TextBlock.ForegroundProperty, "SubtleBrush");
				panel.Children.Add(detail);
			}

			return panel;
		}
	}

	public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
	{
		var doc = textArea.Document;
		string insert = InsertText;

		// Typing `[` auto-inserts a matching `]`, so replacing only the typed identifier would leave a stray `]` — e.g. `[col]]`. For bracketed completions, own the bracket too and absorb a `]` that already sits right after the caret.
		if (completionSegment.Offset > 0 && doc.GetCharAt(completionSegment.Offset - 1) == '[')
		{
			// after is the first character past the typed word; checking it against TextLength
			// keeps GetCharAt in range when the word ends the document.
			int after = completionSegment.EndOffset;
			// Inserts Text rather than InsertText, so a custom insert text is ignored inside
			// brackets; e.g. "[co" before "]" becomes "[col]", with no "]" it becomes "[col]" too.
			insert = Text + (after < doc.TextLength && doc.GetCharAt(after) == ']' ? string.Empty : "]");
		}

		doc.Replace(completionSegment, insert);
	}

	// Theme-aware icon colors per completion kind — one hue for light themes and one for dark themes.
	private static readonly Dictionary<CompletionKind, (string light, string dark)> Colors = new()
	{
		[CompletionKind.Keyword] = ("#1D4ED8", "#6CB6FF"),
		[CompletionKind.Function] = ("#A21CAF", "#F0ABFC"),
		[CompletionKind.DataType] = ("#0F766E", "#5EE0CC"),
		[CompletionKind.Schema] = ("#92400E", "#FCD34D"),
		[CompletionKind.Table] = ("#15803D", "#86EFAC"),
		[CompletionKind.View] = ("#0F766E", "#2DD4BF"),
		[CompletionKind.Procedure] = ("#B45309", "#FBBF24"),
		[CompletionKind.Function2] = ("#6D28D9", "#C4A5FF"),
		[CompletionKind.Column] = ("#1F2937", "#E5E7EB"),
		[CompletionKind.Alias] = ("#0E7490", "#67E8F9"),
		[CompletionKind.Variable] = ("#B91C1C", "#FCA5A5"),
		[CompletionKind.Join] = ("#C2410C", "#FDBA74")
	};

	private static readonly Dictionary<(CompletionKind, bool), Brush> BrushCache = new();

	private static Brush KindBrush(CompletionKind kind)
	{
		// The theme flag is part of the key, so switching themes picks or builds the other brush
		// instead of reusing a stale colour.
		var key = (kind, ThemeManager.IsDark);
		if (BrushCache.TryGetValue(key, out var brush)) return brush;

		// Throws KeyNotFoundException for any kind missing from Colors; Symbols has the same rule
		// for Content.
		var (light, dark) = Colors[kind];
		brush = (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(ThemeManager.IsDark ? dark : light)!;
		// Freezing makes the cached brush read-only and shareable across every list entry that
		// uses it.
		brush.Freeze();
		BrushCache[key] = brush;

		return brush;
	}

	private static readonly Dictionary<CompletionKind, string> Symbols = new()
	{
		[CompletionKind.Keyword] = "K",
		[CompletionKind.Function] = "ƒ",
		[CompletionKind.DataType] = "T",
		[CompletionKind.Schema] = "S",
		[CompletionKind.Table] = "▦",
		[CompletionKind.View] = "◫",
		[CompletionKind.Procedure] = "P",
		[CompletionKind.Function2] = "ƒ",
		[CompletionKind.Column] = "●",
		[CompletionKind.Alias] = "A",
		[CompletionKind.Variable] = "@",
		[CompletionKind.Join] = "⋈"
	};
}
