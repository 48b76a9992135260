using System;
using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// The three-person crew of the TelbeDex intro: suited figures orbiting the
/// mascot. Each orbit has a depth phase, so a figure passes in front of the
/// dog on the near side and behind it on the far side. A small face is drawn
/// behind each visor. The orbit plane is tilted by 14 degrees.
/// </summary>
internal static class Spacewalkers
{
    /// <summary>Matches the mascot's ink and proportions.</summary>
    private static readonly Color Suit = Color.FromRgb(0xF4, 0xF6, 0xFA);
    private static readonly Color SuitShade = Color.FromRgb(0xC8, 0xCE, 0xDA);
    private static readonly Color Line = Color.FromRgb(0x46, 0x4E, 0x6E);
    private static readonly Color Boot = Color.FromRgb(0x3C, 0x40, 0x4C);
    private static readonly Color Ink = Color.FromRgb(0x1E, 0x16, 0x12);

    private static readonly Pen Outline = Frozen(new Pen(SpaceDog.Solid(Line), 1.6));
    private static readonly Pen LimbOutline = RoundPen(Line, 9.6);
    private static readonly Pen LimbFill = RoundPen(Suit, 6.6);
    private static readonly Pen BrowPen = RoundPen(Ink, 1.1);
    private static readonly Pen GlassRim = Frozen(new Pen(SpaceDog.Solid(Color.FromRgb(0x96, 0xA0, 0xBE)), 1.4));
    /// <summary>
    /// Shared by the face clip and the glass overlay, so both stay exactly the same shape.
    /// </summary>
    private static readonly Geometry Visor = Frozen(new EllipseGeometry(new Point(0, -22), 11, 10.5));

    private enum Look { ShortHair, Beard, Woman }

    /// <summary>Each crew member: look, orbit phase and spin rate/direction.</summary>
    private static readonly (Look Look, double Phase, double Tilt)[] Crew =
    {
        (Look.ShortHair, 0, 1.0),
        (Look.Woman, 2.0943951023931953, -0.8),
        (Look.Beard, 4.1887902047863905, 1.25)
    };

    /// <summary>
    /// Draws the crew for one half of the orbit: <paramref name="front"/> true
    /// draws those that are in front of the dog (drawn after it, so a passing
    /// figure covers the dog), false the ones behind it (drawn before).
    ///
    /// <paramref name="t"/> is the animation time; each figure also spins
    /// around its own center. <paramref name="calm"/> slows the orbit and
    /// replaces the spin with a gentle sway.
    /// </summary>
    public static void Draw(DrawingContext dc, Rect dogArea, double t, bool front, bool calm)
    {
        var center = new Point(dogArea.X + dogArea.Width / 2, dogArea.Y + dogArea.Height * 0.5);
        // Horizontal radius half the dog's width; the depth axis is only 0.15 of the width, which
        // flattens the circle into an ellipse.
        double radius = dogArea.Width * 0.5;
        double depth = dogArea.Width * 0.15;

        double spin = t * (calm ? 0.12 : 0.38);
        // The orbit plane leans by 14 degrees.
        double ca = Math.Cos(-14 * Math.PI / 180);
        double sa = Math.Sin(-14 * Math.PI / 180);

        foreach (var (look, phase, tilt) in Crew)
        {
            double a = spin + phase;
            double sin = Math.Sin(a);
            // front = sin >= 0: what stands ahead of the dog's own middle.
            if ((sin >= 0) != front) continue;

            double x0 = Math.Cos(a) * radius;
            double y0 = sin * depth;
            // Figures scale a little with their distance so the depth reads
            // without a real camera.
            double scale = dogArea.Width / 150.0 * (0.36 + 0.08 * sin);

            var at = Matrix.Identity;
            // Matrix operations append, so this rotates the figure about its own origin first,
            // then scales, then moves it. Reordering would swing figures around the dog instead.
            // Calm mode sways within ±10 degrees.
            at.Rotate(calm ? Math.Sin(t * 0.5 + phase) * 10 : t * 40 * tilt + phase * 57);
            at.Scale(scale, scale);
            // Applies the 14-degree tilt to the orbit point (x0, y0) and then offsets it to the
            // dog's center.
            at.Translate(center.X + x0 * ca - y0 * sa, center.Y + x0 * sa + y0 * ca);

            // Far figures fade to 0.72 opacity and the nearest are fully opaque.
            dc.PushOpacity(0.72 + 0.28 * ((sin + 1) / 2));
            dc.PushTransform(new MatrixTransform(at));
            // Offsetting time by phase keeps the figures' arm and leg motion out of step with one
            // another.
            DrawOne(dc, look, t + phase * 3, calm);
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>One figure in design units around the origin, with waving
    /// arms, swinging legs and a face behind the visor.</summary>
    private static void DrawOne(DrawingContext dc, Look look, double t, bool calm)
    {
        double wave = calm ? 0 : Math.Sin(t * 3.1);
        double swing = calm ? 0 : Math.Sin(t * 2.4 + 1);

        // Backpack first, so the legs and then the body sit in front of it.
        dc.DrawRoundedRectangle(SpaceDog.Solid(SuitShade), Outline,
            new Rect(-15, -13, 30, 30), 5, 5);

        // Two booted legs hanging off the hip, swinging a little; both gloves
        // go up so the floating figure reads as waving.
        Limb(dc, new Point(-6, 15), new Point(-9 - swing * 4, 33), Boot, 4.4);
        Limb(dc, new Point(6, 15), new Point(9 + swing * 4, 33), Boot, 4.4);
        Limb(dc, new Point(-11, -5), new Point(-24, -13 - wave * 9), SuitShade, 3.6);
        Limb(dc, new Point(11, -5), new Point(24, -11 + wave * 9), SuitShade, 3.6);

        // Torso, then the chest panel, then the helmet with the visor.
        dc.DrawRoundedRectangle(SpaceDog.Solid(Suit), Outline,
            new Rect(-13, -10, 26, 29), 7, 7);

        // The life support panel stays a lighter blue so it does not read as
        // a black patch next to the visor.
        dc.DrawRoundedRectangle(SpaceDog.Solid(Color.FromRgb(0x34, 0x3C, 0x5C)), null,
            new Rect(-7, -1, 14, 9), 2, 2);
        dc.DrawEllipse(SpaceDog.Solid(BrandColors.Red), null, new Point(-3, 3.5), 1.8, 1.8);
        dc.DrawEllipse(SpaceDog.Solid(BrandColors.Lime), null, new Point(2.5, 3.5), 1.8, 1.8);

        dc.DrawEllipse(SpaceDog.Solid(Suit), Outline, new Point(0, -23), 15, 15);

        // Inside the glass: the face, clipped to the visor so it reads as a
        // glimpse through a window.
        dc.PushClip(Visor);
        // Dark backdrop filling the visor's bounds (center -22, radius about 11) behind the face.
        dc.DrawRectangle(SpaceDog.Solid(Color.FromRgb(28, 36, 66)), null, new Rect(-12, -34, 24, 24));
        DrawFace(dc, look);
        dc.Pop();

        // Tinted glass with its rim and a glint up top left.
        dc.DrawGeometry(SpaceDog.Solid(Color.FromArgb(46, 120, 170, 255)), GlassRim, Visor);
        dc.DrawEllipse(SpaceDog.Solid(Color.FromArgb(190, 255, 255, 255)), null, new Point(-5, -28), 3.2, 1.6);
    }

    /// <summary>What is behind the glass: a hair style and skin tone per look.</summary>
    private static void DrawFace(DrawingContext dc, Look look)
    {
        var (skin, hair) = look switch
        {
            Look.ShortHair => (Color.FromRgb(0xF0, 0xC8, 0xA5), Color.FromRgb(0x6E, 0x46, 0x28)),
            Look.Beard => (Color.FromRgb(0xC6, 0x8C, 0x64), Color.FromRgb(0x28, 0x20, 0x1C)),
            _ => (Color.FromRgb(0xF6, 0xD4, 0xB8), Color.FromRgb(0xDE, 0x82, 0x34))
        };

        if (look == Look.Woman)
        {
            // Long hair is drawn before the skin, so it frames the face from behind.
            dc.DrawEllipse(SpaceDog.Solid(hair), null, new Point(0, -19), 10.5, 12);
        }
        else
        {
            dc.DrawEllipse(SpaceDog.Solid(hair), null, new Point(0, -25.5), 8.6, 5.6);
        }

        dc.DrawEllipse(SpaceDog.Solid(skin), null, new Point(0, -19.5), look == Look.Woman ? 6.8 : 7.6, 8);

        if (look == Look.Woman)
        {
            // The fringe is drawn after the skin so it lies over the forehead.
            dc.DrawEllipse(SpaceDog.Solid(hair), null, new Point(1.8, -26), 7.2, 3.4);
        }

        if (look == Look.Beard)
        {
            // The beard lies over the lower face and is drawn before the mouth so the mouth stays
            // visible.
            dc.DrawEllipse(SpaceDog.Solid(hair), null, new Point(0, -14.5), 7.0, 5.2);
        }

        // Eyes, brows and a small mouth, at a scale where any more detail would
        // muddy the glass.
        var dark = SpaceDog.Solid(Ink);
        dc.DrawEllipse(dark, null, new Point(-3, -20), 1.3, 1.4);
        dc.DrawEllipse(dark, null, new Point(3, -20), 1.3, 1.4);
        dc.DrawLine(BrowPen, new Point(-4.6, -23.2), new Point(-1.6, -24));
        dc.DrawLine(BrowPen, new Point(4.6, -23.2), new Point(1.6, -24));

        if (look == Look.Woman)
        {
            dc.DrawLine(BrowPen, new Point(-4.2, -20.6), new Point(-5.6, -21.8));
            dc.DrawLine(BrowPen, new Point(4.2, -20.6), new Point(5.6, -21.8));
            var cheek = SpaceDog.Solid(Color.FromArgb(110, 240, 110, 130));
            dc.DrawEllipse(cheek, null, new Point(-4.4, -17), 1.6, 1.1);
            dc.DrawEllipse(cheek, null, new Point(4.4, -17), 1.6, 1.1);
        }

        var mouth = look == Look.Woman ? Color.FromRgb(0xD6, 0x28, 0x46) : Color.FromRgb(0x96, 0x3C, 0x32);
        dc.DrawEllipse(SpaceDog.Solid(mouth), null, new Point(0, -15), 1.9, 2.1);
        dc.DrawEllipse(SpaceDog.Solid(Color.FromRgb(0x46, 0x14, 0x18)), null, new Point(0, -14.8), 1.0, 1.2);
    }

    /// <summary>One outlined limb with a round outlined fist/foot.</summary>
    private static void Limb(DrawingContext dc, Point from, Point to, Color end, double endRadius)
    {
        // The wide outline is drawn first and the narrower fill over it, leaving a 1.5-unit border
        // on each side.
        dc.DrawLine(LimbOutline, from, to);
        dc.DrawLine(LimbFill, from, to);
        dc.DrawEllipse(SpaceDog.Solid(end), Outline, to, endRadius, endRadius);
    }

    private static Pen RoundPen(Color color, double width)
        => Frozen(new Pen(SpaceDog.Solid(color), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });

    /// <summary>
    /// Freezing the shared static pens and geometry lets them be reused across every frame without
    /// change tracking.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
