using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

/// <summary>
/// Animacja wejścia elementu, odtwarzana za każdym razem, gdy załadowany element staje się widoczny.
/// </summary>
public static class Entrance
{
    /// <summary>
    /// NaN is the "off" value; any other number turns on the entrance animation and is passed to
    /// Motion.PlayEntrance.
    /// </summary>
    public static readonly DependencyProperty OnShowProperty =
        DependencyProperty.RegisterAttached("OnShow", typeof(double), typeof(Entrance),
            new PropertyMetadata(double.NaN, OnShowChanged));

    public static double GetOnShow(DependencyObject element) => (double)element.GetValue(OnShowProperty);
    public static void SetOnShow(DependencyObject element, double value) => element.SetValue(OnShowProperty, value);

    private static void OnShowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        // Always unsubscribes first, so setting the value many times leaves at most one handler.
        element.IsVisibleChanged -= Element_IsVisibleChanged;   // nie zdublować przy ponownym ustawieniu
        if (e.NewValue is double value && !double.IsNaN(value))
            element.IsVisibleChanged += Element_IsVisibleChanged;
    }

    // Animacja tylko dla elementu, który jest już załadowany.
    private static void Element_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible plays the animation; becoming hidden does nothing, and the
        // value is re-read so the latest setting applies.
        if (e.NewValue is bool v && v && sender is FrameworkElement el && el.IsLoaded)
            Motion.PlayEntrance(el, GetOnShow(el));
    }
}
