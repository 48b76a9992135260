namespace RDPConnManager.Wpf.Views.Help;

/// <summary>Easing curves of the help animations; each takes a progress that is clamped to 0..1.</summary>
public static class Ease
{
    private static double Clamp(double t) => double.IsNaN(t) ? 0 : Math.Clamp(t, 0, 1);

    /// <summary>Smooth step from 0 to 1.</summary>
    public static double Smooth(double t) { t = Clamp(t); return t * t * (3 - 2 * t); }

    /// <summary>Fast start, slow end: 0 to 1.</summary>
    public static double OutCubic(double t) { t = 1 - Clamp(t); return 1 - t * t * t; }

    /// <summary>A bump: 0 up to 1 at the middle and back to 0.</summary>
    public static double Hop(double t) => Math.Sin(Math.PI * Clamp(t));

    /// <summary>A spring settling on 1 after an overshoot; <paramref name="seconds"/> since the start.</summary>
    public static double Spring(double seconds) =>
        seconds <= 0 ? 0 : 1 - Math.Exp(-6 * seconds) * Math.Cos(10 * seconds);
}
