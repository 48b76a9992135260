/*
 * Lets XAML name a theme resource by a string key and attaches it, through SetResourceReference,
 * to one of five real element properties: Style, Foreground, Background, Fill or BorderBrush. The
 * element then follows later changes to that resource instead of keeping a copied value. Each
 * attached property is created by the shared Register helper. Its change callback either sets a
 * resource reference on the target property for a non-empty key, or clears the target's local
 * value when the key is null or empty. The getters and setters are plain accessors, and all of the
 * work happens in that callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

/// <summary>
/// Dołączone właściwości przyjmujące klucz zasobu jako string; ustawiają na elemencie
/// odwołanie do zasobu (SetResourceReference) dla odpowiedniej właściwości docelowej.
/// </summary>
public static class ResourceKeys
{
    /// <summary>Styl wskazywany przez string.</summary>
    public static readonly DependencyProperty StyleProperty =
        Register("Style", FrameworkElement.StyleProperty);

    /// <summary>Kolor tekstu wskazywany przez string.</summary>
    public static readonly DependencyProperty ForegroundProperty =
        Register("Foreground", TextElement.ForegroundProperty);

    /// <summary>Tło wskazywane przez string.</summary>
    public static readonly DependencyProperty BackgroundProperty =
        Register("Background", Panel.BackgroundProperty);

    /// <summary>Wypełnienie kształtu wskazywane przez string.</summary>
    public static readonly DependencyProperty FillProperty =
        Register("Fill", Shape.FillProperty);

    /// <summary>Obramowanie wskazywane przez string.</summary>
    public static readonly DependencyProperty BorderBrushProperty =
        Register("BorderBrush", Border.BorderBrushProperty);

    /// <summary>
    /// The getters cast the stored value straight to string, so an element that never had the
    /// property set returns the registered default of null.
    /// </summary>
    public static string GetStyle(DependencyObject element) => (string)element.GetValue(StyleProperty);
    public static void SetStyle(DependencyObject element, string value) => element.SetValue(StyleProperty, value);

    public static string GetForeground(DependencyObject element) => (string)element.GetValue(ForegroundProperty);
    public static void SetForeground(DependencyObject element, string value) => element.SetValue(ForegroundProperty, value);

    public static string GetBackground(DependencyObject element) => (string)element.GetValue(BackgroundProperty);
    public static void SetBackground(DependencyObject element, string value) => element.SetValue(BackgroundProperty, value);

    public static string GetFill(DependencyObject element) => (string)element.GetValue(FillProperty);
    public static void SetFill(DependencyObject element, string value) => element.SetValue(FillProperty, value);

    public static string GetBorderBrush(DependencyObject element) => (string)element.GetValue(BorderBrushProperty);
    public static void SetBorderBrush(DependencyObject element, string value) => element.SetValue(BorderBrushProperty, value);

    // Wspólna rejestracja dla wszystkich właściwości.
    private static DependencyProperty Register(string name, DependencyProperty target) =>
        DependencyProperty.RegisterAttached(name, typeof(string), typeof(ResourceKeys),
            new PropertyMetadata(null, (d, e) =>
            {
                if (d is not FrameworkElement element) return;   // tylko FrameworkElement obsługuje SetResourceReference
                // An empty string is handled like null: the target is cleared instead of being
                // pointed at a key of length zero. A later non-empty key replaces the earlier
                // reference, because both are written as the target's local value.
                if (e.NewValue is string k && k.Length > 0)
                    element.SetResourceReference(target, k);
                else
                    element.ClearValue(target);
            }));
}
