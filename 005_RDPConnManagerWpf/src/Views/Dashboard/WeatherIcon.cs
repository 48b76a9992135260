using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Renders the condition icon for <see cref="Code"/> over the element's whole area.</summary>
public sealed class WeatherIcon : FrameworkElement
{
    public int Code { get; init; }

    public bool Day { get; init; } = true;

    /// <summary>
    /// There is no cached drawing, so a change in Code, Day or size shows only when WPF renders the
    /// element again.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
        => WeatherArt.Draw(dc, Code, Day, new Rect(0, 0, ActualWidth, ActualHeight));
}
