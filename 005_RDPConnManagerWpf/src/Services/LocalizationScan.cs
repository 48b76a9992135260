/*
 * Scans a live WPF window for visible text that looks untranslated or does not fit its space. It
 * reads the window title, then walks the visual tree without recursion and inspects tooltips,
 * accessibility names, TextBlock, AccessText and string headers of visible elements. Each text is
 * trimmed and filtered, then deduplicated per kind. It is recorded with the window's type name and
 * a source label that notes data binding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using RDPConnManager.Localization;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Jeden wynik przeglądu: rodzaj, okno, źródło i tekst.
/// </summary>
public sealed record LocalizationFinding(
    string Kind, string Window, string Source, string Text);

/// <summary>
/// Przegląd otwartego okna w poszukiwaniu nieprzetłumaczonej albo ściętej treści.
/// </summary>
public static class LocalizationScan
{
    public const string Untranslated = "nieprzetłumaczone";
    public const string Clipped = "ucięte";

    /// <summary>
    /// Widoczny tekst <b>okna</b>: tytuł i elementy jego drzewa wizualnego.
    /// </summary>
    public static List<LocalizationFinding> Scan(Window window)
    {
        var findings = new List<LocalizationFinding>();
        // Keys join kind and trimmed text, so one string may appear once as untranslated and once
        // as clipped, but a label repeated elsewhere in the window is reported only once.
        var seen = new HashSet<string>();
        string name = window.GetType().Name;

        void Add(string kind, string source, string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            string value = text.Trim();
            // pseudotekst i napisy z mniej niż dwiema literami nie są luką tłumaczenia
            if (kind == Untranslated &&
                (PseudoText.IsPseudo(value) || value.Count(char.IsLetter) < 2)) return;
            if (!seen.Add(kind + "|" + value)) return;     // ten sam tekst raz
            // A 200-character text is stored as its first 137 characters plus an ellipsis; text of
            // exactly 140 characters is kept whole.
            findings.Add(new LocalizationFinding(
                kind, name, source, value.Length > 140 ? value[..137] + "…" : value));
        }

        Add(Untranslated, "Window.Title", window.Title);

        // Returning false skips this element's own checks and, through Walk, every descendant;
        // true lets the walk continue into its children.
        Walk(window, element =>
        {
            // ukryte poddrzewo nie jest widoczną treścią — cała gałąź zostaje pominięta
            if (element is FrameworkElement shown && !shown.IsVisible) return false;
            // podpowiedzi i nazwy dostępności
            if (element is FrameworkElement framework)
            {
                // Only tooltips set as plain strings are read; object tooltips are ignored here.
                if (framework.ToolTip is string tooltip)
                    Add(Untranslated, Source(framework, "ToolTip", FrameworkElement.ToolTipProperty), tooltip);
                if (AutomationProperties.GetName(framework) is { Length: > 0 } accessibleName)
                    Add(Untranslated, Source(framework, "AutomationProperties.Name", AutomationProperties.NameProperty), accessibleName);
            }

            if (element is TextBlock block)
            {
                // A TextBlock may produce two findings from the same text, and the clipped one
                // skips the pseudo-text and letter-count filter.
                Add(Untranslated, Source(block, "Text", TextBlock.TextProperty), block.Text);
                if (IsClipped(block))
                    Add(Clipped, Source(block, "Text", TextBlock.TextProperty), block.Text);
            }
            else if (element is AccessText access)
                Add(Untranslated, "AccessText", access.Text);
            else if (element is HeaderedContentControl { Header: string header })
                Add(Untranslated, Source(element, "Header", HeaderedContentControl.HeaderProperty), header);
            else if (element is HeaderedItemsControl { Header: string itemsHeader })
                Add(Untranslated, Source(element, "Header", HeaderedItemsControl.HeaderProperty), itemsHeader);
            return true;
        });
        return findings;
    }

    /// <summary>
    /// A bound Button tooltip gives "Button.ToolTip (wiązanie)", an unbound one just
    /// "Button.ToolTip".
    /// </summary>
    private static string Source(DependencyObject element, string property, DependencyProperty dp)
        => element.GetType().Name + "." + property +
           (BindingOperations.IsDataBound(element, dp) ? " (wiązanie)" : "");

    /// <summary>Tekst nie mieści się w przydzielonej szerokości albo wysokości.</summary>
    private static bool IsClipped(TextBlock block)
    {
        // A zero size means the block has no layout yet, so nothing meaningful can be measured and
        // it counts as not clipped.
        if (string.IsNullOrEmpty(block.Text) || block.ActualWidth <= 0 || block.ActualHeight <= 0)
            return false;
        // Measured with the block's own font and the DPI scale, so the result compares directly
        // with ActualWidth in device-independent units.
        var formatted = new FormattedText(block.Text,
            CultureInfo.CurrentUICulture, block.FlowDirection,
            new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch),
            block.FontSize, Brushes.Black,
            VisualTreeHelper.GetDpi(block).PixelsPerDip);
        double availableWidth = block.ActualWidth - block.Padding.Left - block.Padding.Right;
        // With a one-unit tolerance, 120.6 wide text in 120 available space passes, while 121.2 is
        // reported.
        if (block.TextWrapping == TextWrapping.NoWrap)
            // tekst jednowierszowy — liczy się tylko szerokość
            return formatted.WidthIncludingTrailingWhitespace > availableWidth + 1;
        // Clamped to at least 1 so padding wider than the block cannot give an invalid wrap width;
        // the wrapped height is then compared instead.
        formatted.MaxTextWidth = Math.Max(1, availableWidth);
        return formatted.Height > block.ActualHeight - block.Padding.Top - block.Padding.Bottom + 1;
    }

    /// <summary>Schodzenie po drzewie wizualnym jednym stosem zamiast rekurencji.</summary>
    private static void Walk(DependencyObject root, Func<DependencyObject, bool> visit)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var element = stack.Pop();
            if (!visit(element)) continue;
            // VisualTreeHelper accepts only Visual or Visual3D, so other objects are checked but
            // never expanded.
            if (element is Visual or Visual3D)       // dzieci wizualne mają tylko elementy wizualne
                for (int i = VisualTreeHelper.GetChildrenCount(element) - 1; i >= 0; i--)
                    stack.Push(VisualTreeHelper.GetChild(element, i));
        }
    }
}
