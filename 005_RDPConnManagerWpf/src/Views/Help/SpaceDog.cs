using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// "Sydanor Ping" — a space-dog astronaut, drawn as vector art on a
/// WPF <see cref="DrawingContext"/>. This is the
/// star of the help tour: he wears the app's own logo emblem on his chest,
/// floats weightless on a white spacesuit, and moves only through his own
/// thrusters (rear chest jets). Gesture uses the real hands.
///
/// The art is drawn centered at the origin, roughly 230 x 330 design units
/// (suit sprite ±115 wide, ±165 tall). All animation is derived from the time
/// argument <c>t</c> in seconds, so repeated renders at the same <c>t</c> are
/// identical. Freezable geometry, pens and brushes are cached and frozen.
/// </summary>
internal static class SpaceDog
{
    /// <summary>Character name, shown on the signal screen.</summary>
    public const string Name = "Sydanor Ping";

    /// <summary>Twin thruster nozzle tips under the chest jets (suit coords).</summary>
    public static readonly Point[] Nozzles = new[]
    {
        new Point(-27, 127),
        new Point(27, 127),
    };

    /// <summary>Helmet concave center, above the chest emblem (suit coords).</summary>
    public static readonly Point HelmetCenter = new(0, -76);

    /// <summary>Right hip pocket, where the move marker lives (suit coords).</summary>
    public static readonly Point Pocket = new(27, 66);

    /// <summary>Where emote bubbles and burps are anchored (through the glass).</summary>
    public static readonly Point EmoteAnchor = new(64, -150);

    private static readonly Color Suit = Color.FromRgb(244, 246, 250);
    private static readonly Color SuitShade = Color.FromRgb(200, 206, 218);
    private static readonly Color Fur = Color.FromRgb(214, 160, 96);
    private static readonly Color FurDark = Color.FromRgb(140, 88, 44);
    private static readonly Color Muzzle = Color.FromRgb(250, 236, 214);
    private static readonly Color Ink = Color.FromRgb(30, 22, 18);
    private static readonly Color BoneColor = Color.FromRgb(252, 246, 230);
    private static readonly Color BoneShade = Color.FromRgb(200, 182, 150);

    private static readonly Geometry HelmetGlass = Frozen(new EllipseGeometry(new Rect(-62, -138, 124, 124)));

    /// Curled tail, parsed from path data once and frozen (flat, no articulation).
    private static readonly Geometry TailShape = Frozen(Geometry.Parse(
        "M 0,-8 C 16,-10 30,-14 44,-30 C 50,-36 58,-30 54,-22 C 42,-4 22,8 0,8 Z"));

    // --------------------------------------------------------------- drawing

    /// <summary>
    /// Draws the dog with a preset pose built from the simple flags.
    /// </summary>
    public static void Draw(DrawingContext dc, Rect bounds, double t, bool waving = true,
        double tilt = 0, double thrust = 0, double squash = 0, double flameSway = 0, bool calm = false)
    {
        // The tail wags ±12° at 5 rad/s, independent of the flags.
        Draw(dc, bounds, t, new DogPose
        {
            Wave = waving ? 1 : 0,
            Squash = squash,
            Breathe = waving,
            Tail = Math.Sin(t * 5) * 12,
        }, tilt, thrust, flameSway, calm);
    }

    /// <summary>
    /// Draws Sydanor Ping into <paramref name="bounds"/>, centered on it. Back to
    /// front: <b>flames → backplate → tail → legs → body → emblem → arms →
    /// bone → helmet and head (clipped inside the glass) → steam → visor
    /// highlights → collar → antenna → effects</b>.
    /// </summary>
    /// <param name="thrust">Jet strength; 0 hides the flames.</param>
    /// <param name="flameSway">Horizontal push of the flame tips — combined with the body tilt this makes him lean and drift while gliding.</param>
    /// <param name="calm">Cruise flame: steady, no shimmer wobble.</param>
    public static void Draw(DrawingContext dc, Rect bounds, double t, DogPose pose,
        double tilt = 0, double thrust = 0, double flameSway = 0, bool calm = false)
    {
        // Everything is drawn in suit coordinates, then fit into the bounds
        // with one transform.
        dc.PushTransform(new MatrixTransform(BodyTransform(bounds, t, tilt, pose)));

        // Behind him: the twin chest-jet flames.
        if (thrust > 0.02)
        {
            // Different seeds keep the two jets flickering out of step.
            DrawFlame(dc, -27, thrust, t, 0, flameSway, calm);
            // Mirror jet with seed 1.7.
            DrawFlame(dc, 27, thrust, t, 1.7, flameSway, calm);
        }

        // Gray backplate, slightly wider than the hull.
        RoundRect(dc, Color.FromRgb(170, 178, 194), -58, -10, 116, 100, 20);

        // Tail, raised against the rear of the hull (always behind it).
        DrawTail(dc, pose.Tail);

        // Legs with red boots.
        RoundRect(dc, Suit, -44, 70, 34, 52, 14);
        RoundRect(dc, Suit, 10, 70, 34, 52, 14);
        RoundRect(dc, BrandColors.Red, -48, 108, 42, 20, 10);
        RoundRect(dc, BrandColors.Red, 6, 108, 42, 20, 10);

        // Suit body with a quiet edge shade.
        RoundRect(dc, Suit, -52, -14, 104, 100, 34, SuitShade, 2);

        // Chest emblem: the app's own logo, or a red square if the asset
        // cannot be loaded.
        var logo = AppLogo.Value;
        if (logo is not null)
        {
            dc.DrawImage(logo, new Rect(-14, 13, 28, 28));
        }
        else
        {
            RoundRect(dc, BrandColors.Red, -14, 13, 28, 28, 7);
        }

        // Chest panel.
        RoundRect(dc, SuitShade, -46, 52, 92, 10, 5);

        // Three status LEDs.
        Ellipse(dc, Color.FromRgb(34, 197, 94), -30, 53, 8, 8);
        Ellipse(dc, Color.FromRgb(59, 130, 246), -18, 53, 8, 8);
        Ellipse(dc, BrandColors.Red, 22, 53, 8, 8);

        // Pocket door for the move marker.
        RoundRect(dc, Color.FromRgb(232, 236, 243), 14, 64, 26, 16, 5, SuitShade, 1.2);

        // Arm angles: pose overrides, else an idle sway and a wave.
        var leftAngle = pose.LeftArm ?? 160 + Math.Sin(t * 1.3) * 6;
        var rightAngle = pose.RightArm ?? -50 + Math.Sin(t * pose.WaveSpeed) * 22 * pose.Wave;
        var pointJab = 0.0;
        var pointJab2 = 0.0;
        // Pointing only applies when neither arm angle is set explicitly.
        if (pose.Point is { } point && pose.LeftArm is null && pose.RightArm is null)
        {
            // A ±3° flick keeps a held point from looking frozen.
            var flick = Math.Sin(t * 9) * 3;
            // A cosine below -0.3 means the point angle aims left, past about 107°. The left arm
            // then points while the right arm rests near 30°. Otherwise the right arm points.
            if (Math.Cos(point * Math.PI / 180) < -0.3)
            {
                var end = point + flick;
                pointJab = pose.PointJab;
                leftAngle = end;
                rightAngle = 30 + Math.Sin(t * 1.3) * 4;
            }
            else
            {
                var end = point + flick;
                pointJab2 = pose.PointJab;
                rightAngle = end;
            }
        }
        DrawArm(dc, -48, 4, leftAngle, pointJab);
        DrawArm(dc, 48, 4, rightAngle, pointJab2);
        if (pose.Bone is { } bonePos)
        {
            DrawBone(dc, bonePos, pose.BoneSpin, 1);
        }

        // Helmet shell and dark glass; the head is clipped inside the glass.
        Ellipse(dc, Color.FromRgb(225, 232, 242), -70, -146, 140, 140, SuitShade, 2.5);
        dc.DrawGeometry(Solid(Color.FromRgb(18, 26, 54)), null, HelmetGlass);
        // Everything up to the matching Pop is clipped to the glass.
        dc.PushClip(HelmetGlass);

        DrawHead(dc, t, pose);

        if (pose.Steam > 0.01)
        {
            DrawSteam(dc, t, pose.Steam, pose.SteamWipe);
        }

        // This ends the glass clip, so the tint and highlights below are drawn unclipped.
        dc.Pop();

        // Glass tint and visor highlights, drawn over the head and steam alike.
        dc.DrawGeometry(Solid(Color.FromArgb(46, 140, 200, 255)), null, HelmetGlass);
        Arc(dc, Color.FromArgb(170, 255, 255, 255), 7, -50, -126, 100, 100, 200, 50);
        Arc(dc, Color.FromArgb(120, 255, 255, 255), 4, -50, -126, 100, 100, 258, 12);
        var wipe = pose.SteamWipe;
        if (wipe > -1.2 && wipe < 1)
        {
            // The red blob's left edge sits 12 units left of the fog edge from DrawSteam, so it
            // reads as the thing wiping. It is drawn only for wipe between -1.2 and 1, and it
            // shakes at 16 rad/s.
            Ellipse(dc, BrandColors.Red,
                62 - (pose.SteamWipe + 1) / 2 * 132 - 12, -88 + Math.Sin(t * 16) * 14, 26, 28,
                Color.FromRgb(150, 4, 12), 1.5);
        }

        // Collar ring under the helmet.
        RoundRect(dc, SuitShade, -46, -22, 92, 16, 8);

        // LED antenna + blink.
        dc.DrawLine(RoundPen(SuitShade, 4), new Point(40, -132), new Point(54, -164));
        // The blink runs 0 to 1, so the LED alpha runs from 120 to 255.
        var blink = (Math.Sin(t * 4) + 1) / 2;
        Ellipse(dc, Color.FromArgb((byte)(120 + 135 * blink), BrandColors.Red.R, BrandColors.Red.G, BrandColors.Red.B), 48, -172, 14, 14);

        // Effects (dizzy stars sit above the helmet).
        if (pose.Dizzy)
        {
            for (var i = 0; i < 3; i++)
            {
                // Three stars are spaced 120° apart, circling on a flattened 52 × 10 orbit.
                var angle = t * 6 + i * Math.PI * 2 / 3;
                DrawStar(dc, new Point(Math.Cos(angle) * 52, -158 + Math.Sin(angle) * 10), 8, Color.FromRgb(250, 204, 21), angle * 40);
            }
        }

        // This pops the body transform pushed at the top. Pushes and pops must stay balanced.
        dc.Pop();
    }

    /// <summary>The global hull transform so any external overlay can track him.</summary>
    public static Matrix BodyTransform(Rect bounds, double t, double tilt = 0, double squash = 0, bool breathe = true)
        => BodyTransform(bounds, t, tilt, new DogPose { Squash = squash, Breathe = breathe });

    /// <summary>
    /// The single pose → screen transform. Boost squash and the thrust
    /// stretch are this one scale; Spin rotates about his own center for the
    /// spacewalk.
    /// </summary>
    public static Matrix BodyTransform(Rect bounds, double t, double tilt, DogPose pose)
    {
        // This fits the 230 x 330 design box without distortion. For example, 460 x 330 bounds
        // give min(2, 1) = 1.
        var scale = Math.Min(bounds.Width / 230, bounds.Height / 330);
        var bob = Math.Sin(t * 1.6) * 6;
        var breathe = pose.Breathe ? 1 + 0.012 * Math.Sin(t * 2.3) : 1.0;
        // Roll magnitudes under 0.04 are pushed out to ±0.04 with their sign kept, and zero
        // becomes +0.04. This keeps the x scale from reaching zero, which would make the matrix
        // non-invertible and flatten the art. A negative roll mirrors him.
        var roll = Math.Abs(pose.Roll) < 0.04 ? (pose.Roll < 0 ? -0.04 : 0.04) : pose.Roll;

        var matrix = Matrix.Identity;
        // Matrix methods append, so the order here is the order applied. The spin turns about (0,
        // -20) in raw suit units, before any scaling. The squash and roll scale comes next, then
        // the idle sway and tilt, then the move into the bounds.
        if (pose.Spin != 0)
        {
            matrix.RotateAt(pose.Spin, 0, -20);
        }

        // Squash trades width for height. At Squash 1, x is scaled by 1.12 and y by 0.88.
        matrix.Scale(scale * (1 + pose.Squash * 0.12) * roll,
            scale * (1 - pose.Squash * 0.12) * breathe);
        matrix.Rotate(Math.Sin(t * 0.9) * 4 + tilt);
        // The 25-unit drop, the bob of ±6 and the hop are all in design units, so they are
        // multiplied by scale. A positive Hop lifts him.
        matrix.Translate(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2 + (25 + bob - pose.Hop) * scale);
        return matrix;
    }

    /// <summary>
    /// The ground shadow under the dog: darker and wider near the floor,
    /// shrinking and fading as he lifts, warmed orange by the jets.
    /// </summary>
    /// <param name="thrust">Jet strength; the warmer under-flame light.</param>
    /// <param name="lift">Vertical lift above the floor, scaled: 0 at rest, ~1 when airborne.</param>
    public static void DrawShadow(DrawingContext dc, Rect bounds, double t, double thrust, double lift)
    {
        var scale = Math.Min(bounds.Width / 230, bounds.Height / 330);
        var bob = Math.Sin(t * 1.6) * 6;
        var center = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2 + 171 * scale);
        // The bob spans -6 to 6, so (6 + bob) / 12 runs from 0 to 1. That term contributes up to
        // 0.4, lift is added, and the sum is clamped to 0 to 1.4. The fade then runs from 1 down
        // to 0.58.
        var proximity = Math.Clamp((6 + bob) / 12 * 0.4 + lift, 0, 1.4);
        var fade = 1 - 0.3 * proximity;
        // The core alpha is 150 at proximity 0 and about 55 at 1.4.
        var baseShadow = new RadialGradientBrush(Color.FromArgb((byte)(150 * (1 - 0.45 * proximity)), 0, 0, 0x08),
            Color.FromArgb(0, 0, 0, 0x08));
        baseShadow.Freeze();
        dc.DrawEllipse(baseShadow, null, center, 66 * scale * fade, 11 * scale * fade);

        // Weak thrust adds no orange glow.
        if (thrust <= 0.05)
        {
            return;
        }

        // The warm glow stops growing at thrust 1, even though the flames grow further.
        var warmth = Math.Min(1, thrust);
        var warm = new RadialGradientBrush(Color.FromArgb((byte)(110 * warmth * (1 - 0.4 * proximity)), 0xFF, 0x8C, 0x28),
            Color.FromArgb(0, 0xFF, 0x6E, 0x14));
        warm.Freeze();
        dc.DrawEllipse(warm, null, center, 80 * scale * fade, 16 * scale * fade);
    }

    // ------------------------------------------------------------- pieces

    /// <summary>One chest jet: a two-tone teardrop with a cream core, mirrored by the caller.</summary>
    /// <param name="sway">Horizontal lean of the flame tips (body tilt + drift), scaled up at high thrust.</param>
    /// <param name="calm">Cruise flame: steady geometry, no shimmer wobble.</param>
    private static void DrawFlame(DrawingContext dc, double x, double thrust, double t, double seed, double sway, bool calm)
    {
        // Thrust above 1.6 is drawn the same as 1.6.
        var level = Math.Clamp(thrust, 0, 1.6);
        // Two-rate flicker in normal play; a slow steady glow during cruise.
        var shimmer = calm
            ? 0.97 + 0.03 * Math.Sin(t * 6 + seed)
            : 0.82 + 0.10 * Math.Sin(t * 37 + seed * 5) + 0.05 * Math.Sin(t * 61 + seed * 11) + 0.03 * Math.Sin(t * 13 + seed);
        // Calm shimmer stays within 0.94 to 1.0, and normal shimmer within about 0.64 to 1.0. At
        // level 1 the nominal length is 104.
        var length = (24 + 80 * level) * shimmer;
        // The width is 15 at level 0 and 24 at level 1, and it keeps swelling to 28.8 at 1.6.
        var width = 15 + 9 * Math.Min(1, level) + 8 * Math.Max(0, level - 1);
        // The sway is scaled by min(1, level), so a weak flame leans less. The extra tip jitter
        // appears only outside calm mode.
        var tipX = x + sway * Math.Min(1, level) + (calm ? 0 : Math.Sin(t * 23 + seed * 3) * 2.2 * level);
        // Faint cruise flames stay translucent instead of rendering solid.
        var alpha = Math.Clamp(0.5 + 0.5 * level, 0, 1);
        // Every flame alpha goes through this, so dim flames fade as a whole.
        byte A(double value) => (byte)Math.Clamp(value * alpha, 0, 255);

        var halo = new RadialGradientBrush(Color.FromArgb(A(105 + 60 * Math.Max(0, level - 1)), 0xFF, 0x96, 0x28), Color.FromArgb(0, 0xFF, 0x6E, 0x14));
        halo.Freeze();
        // The halo is centered about a third of the way toward the tip, so it leans with the
        // flame.
        dc.DrawEllipse(halo, null, new Point(x + (tipX - x) * 0.35, 122 + length * 0.38), width * 1.5, length * 0.58 + 8);

        var outer = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(x, 122),
            EndPoint = new Point(tipX, 122 + length),
        };
        outer.GradientStops.Add(new GradientStop(Color.FromArgb(A(240), 0xFF, 0xD6, 0x5A), 0.0));
        outer.GradientStops.Add(new GradientStop(Color.FromArgb(A(225), 0xFF, 0x8C, 0x1E), 0.32));
        outer.GradientStops.Add(new GradientStop(Color.FromArgb(A(150), 0xEB, 0x3E, 0x16), 0.72));
        outer.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0xC8, 0x1E, 0x14), 1.0));
        outer.Freeze();
        dc.DrawGeometry(outer, null, Teardrop(x, 122, width, length, tipX));

        var coreLength = length * 0.6;
        var core = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(x, 122),
            EndPoint = new Point(x + (tipX - x) * 0.6, 122 + coreLength),
        };
        core.GradientStops.Add(new GradientStop(Color.FromArgb(A(255), 0xFF, 0xFF, 0xF2), 0.0));
        core.GradientStops.Add(new GradientStop(Color.FromArgb(A(225), 0xFF, 0xEE, 0x96), 0.45));
        core.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0xFF, 0xBE, 0x46), 1.0));
        core.Freeze();
        dc.DrawGeometry(core, null, Teardrop(x, 122, width * 0.55, coreLength, x + (tipX - x) * 0.6));

        dc.DrawEllipse(Solid(Color.FromArgb(A(230), 0xFF, 0xF6, 0xD2)), null, new Point(x, 127), width * 0.4, 3);
    }

    /// <summary>A flame teardrop: tight at the nozzle, swelling then drawn together at the tip (absolute coordinates).</summary>
    private static StreamGeometry Teardrop(double x, double top, double width, double length, double tipX)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            var half = width / 2;
            context.BeginFigure(new Point(x - half, top), isFilled: true, isClosed: true);
            context.BezierTo(
                new Point(x - width * 0.66, top + length * 0.34),
                new Point(tipX - width * 0.16, top + length * 0.78),
                new Point(tipX, top + length),
                isStroked: true, isSmoothJoin: true);
            context.BezierTo(
                new Point(tipX + width * 0.16, top + length * 0.78),
                new Point(x + width * 0.66, top + length * 0.34),
                new Point(x + half, top),
                isStroked: true, isSmoothJoin: true);
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>Curled tail on a pivot at the rear of the back.</summary>
    private static void DrawTail(DrawingContext dc, double angle)
    {
        dc.PushTransform(new TranslateTransform(42, 66));
        dc.PushTransform(new RotateTransform(-24 + angle));
        dc.DrawGeometry(Solid(Fur), new Pen(Solid(FurDark), 1.6), TailShape);
        Ellipse(dc, Muzzle, 44, -33, 12, 12);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>A bone token, rotated and scaled about its center.</summary>
    public static void DrawBone(DrawingContext dc, Point center, double angle, double scale)
    {
        dc.PushTransform(new TranslateTransform(center.X, center.Y));
        dc.PushTransform(new RotateTransform(angle));
        dc.PushTransform(new ScaleTransform(scale, scale));
        var pen = new Pen(Solid(BoneShade), 1.6);
        foreach (var (sx, sy) in new[] { (-15.0, -4.5), (-15.0, 4.5), (15.0, -4.5), (15.0, 4.5) })
        {
            dc.DrawEllipse(Solid(BoneColor), pen, new Point(sx, sy), 5.5, 5.5);
        }
        dc.DrawRoundedRectangle(Solid(BoneColor), null, new Rect(-15, -4.5, 30, 9), 3, 3);
        dc.DrawLine(new Pen(Solid(BoneShade), 1.6), new Point(-12, -4.5), new Point(12, -4.5));
        dc.DrawLine(new Pen(Solid(BoneShade), 1.6), new Point(-12, 4.5), new Point(12, 4.5));
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    /// <summary>Star in content coordinates. Angle is relative to the local x-axis, like DrawArm.</summary>
    public static void DrawStar(DrawingContext dc, Point center, double radius, Color color, double angle = 0)
    {
        dc.PushTransform(new TranslateTransform(center.X, center.Y));
        dc.PushTransform(new RotateTransform(angle));
        dc.PushTransform(new ScaleTransform(radius, radius));
        dc.DrawGeometry(Solid(color), null, ArtShapes.Star);
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    public static void DrawHead(DrawingContext dc, Rect bounds, double t, DogPose? pose = null, double glow = -1, bool icon = false)
    {
        pose ??= new DogPose();
        // One uniform scale so the head keeps its geometry at every size.
        var scale = Math.Min(bounds.Width, bounds.Height);
        // The head art spans about 180 units. The unit scales it into the shorter side of the
        // bounds.
        var unit = scale / 180;
        dc.PushTransform(new TranslateTransform(bounds.X + bounds.Width / 2 - 4 * unit, bounds.Y + (bounds.Height + scale) / 2 - 6 * unit));
        dc.PushTransform(new ScaleTransform(unit, unit));
        dc.PushTransform(new TranslateTransform(0, 6));

        // Helmet shell and dark glass; the head is clipped inside the glass.
        Ellipse(dc, Color.FromRgb(225, 232, 242), -70, -146, 140, 140, SuitShade, 5);
        dc.DrawGeometry(Solid(Color.FromRgb(18, 26, 54)), null, HelmetGlass);
        dc.PushClip(HelmetGlass);
        // The icon enlargement is pushed inside the clip, so the face grows but the glass outline
        // does not.
        if (icon)
        {
            // Menu icon only: a slightly bigger face.
            dc.PushTransform(new ScaleTransform(1.12, 1.12, 0, -76));
        }
        DrawHead(dc, t, pose, icon);
        if (icon)
        {
            dc.Pop();
        }
        dc.Pop();

        // Visor highlight.
        Arc(dc, Color.FromArgb(170, 255, 255, 255), 9, -50, -126, 100, 100, 200, 50);

        // LED antenna + blink.
        dc.DrawLine(RoundPen(SuitShade, 7), new Point(40, -132), new Point(54, -164));
        // A negative glow means an animated blink. Otherwise the glow is clamped to 0 to 1 and
        // held.
        var blink = glow < 0 ? (Math.Sin(t * 4) + 1) / 2 : Math.Clamp(glow, 0, 1);
        Ellipse(dc, Color.FromArgb((byte)(110 + 145 * blink), BrandColors.Red.R, BrandColors.Red.G, BrandColors.Red.B), 45, -175, 20, 20);
        dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    private static void DrawHead(DrawingContext dc, double t, DogPose pose, bool icon = false)
    {
        dc.PushTransform(new RotateTransform(pose.HeadTilt, 0, -80));
        var pant = Math.Sin(t * 2.2) * 4;
        // Ears lift up to 1.2 × 38 = 45.6°. The pivots are mirrored, so the rotations are negated.
        var raise = Math.Clamp(pose.Ears, 0, 1.2) * 38;
        // Ears hang against the head and lift with the ear pose.
        dc.PushTransform(new RotateTransform(raise + pose.EarFlap, -30, -104));
        Ellipse(dc, FurDark, -50, -108 + pant - raise * 0.15, 30, 56);
        dc.Pop();
        dc.PushTransform(new RotateTransform(-raise - pose.EarFlap, 30, -104));
        Ellipse(dc, FurDark, 20, -108 - pant - raise * 0.15, 30, 56);
        dc.Pop();

        // Head + snout.
        Ellipse(dc, Fur, -40, -124, 80, 84);
        Ellipse(dc, FurDark, 6, -104, 26, 24);
        Ellipse(dc, Muzzle, -26, -78, 52, 38);

        var openness = Math.Clamp(pose.Eyes, 0, 1);
        var sizeScale = pose.EyeScale * (icon ? 1.3 : 1.0);
        var look = Math.Clamp(pose.Look, -1, 1) * 4.5;
        var lookUp = Math.Clamp(pose.LookUp, -1, 1) * 3.5;
        var stroke = icon ? 4.4 : 3.2;
        for (var i = 0; i < 2; i++)
        {
            var ex = i == 0 ? -16 : 18;
            var shrink = 1.0;
            var cy = -91.5;
            var bright = ex;
            // && binds tighter than ||. Brows 1 draws both brows, and Brows 2 draws only the
            // second eye's brow.
            if (pose.Brows == 1 || pose.Brows == 2 && i == 1)
            {
                // Worried brows above the eyes, still clipped to the plate.
                Arc(dc, Color.FromRgb(96, 58, 28), stroke * 0.8, bright - 8,
                    cy - 14 * sizeScale - 6, 16, 10, 200, 140);
            }
            if (pose.Dizzy)
            {
                // X-eyes when dizzy.
                var dizzyPen = RoundPen(Ink, stroke * 0.9);
                dc.DrawLine(dizzyPen, new Point(bright - 5, cy - 5), new Point(bright + 5, cy + 5));
                dc.DrawLine(dizzyPen, new Point(bright - 5, cy + 5), new Point(bright + 5, cy - 5));
            }
            else if (pose.Happy && openness > 0.3)
            {
                Arc(dc, Ink, stroke, bright - 7, cy - 3, 14, 12, 200, 140);
            }
            else
            {
                var width = 12 * sizeScale * shrink;
                var height = 13 * sizeScale * openness * shrink;
                // Below 2.2 units of height, the eye is drawn as a closed-lid line instead of an
                // ellipse.
                if (height < 2.2)
                {
                    dc.DrawLine(RoundPen(Ink, stroke * 0.85), new Point(bright - width / 2 + look * 0.5, cy + 2), new Point(bright + width / 2 + look * 0.5, cy + 2));
                }
                else
                {
                    Ellipse(dc, Ink, bright - width / 2 + look, cy - height / 2 + lookUp, width, height);
                    // The glint shows only on eyes more than half open.
                    if (openness > 0.5)
                    {
                        Ellipse(dc, Colors.White, bright + look + 0.5 * sizeScale, cy - 4.5 * sizeScale + lookUp, 4 * sizeScale, 4 * sizeScale);
                    }
                }
            }
        }

        // Nose with a highlight.
        RoundRect(dc, Ink, -9, -76, 18, 12, 6);
        Ellipse(dc, Color.FromArgb(120, 255, 255, 255), -4, -74, 6, 3);

        // Mouth: open when the pose asks for it, otherwise a closed smile.
        if (pose.Mouth > 0.05)
        {
            var open = 5 + 15 * Math.Clamp(pose.Mouth, 0, 1);
            RoundRect(dc, Color.FromRgb(84, 26, 34), -10, -65, 20, open, 8);
            RoundRect(dc, Color.FromRgb(236, 112, 130), -6, -65 + open * 0.45, 12, open * 0.55, 5);
        }
        else
        {
            Arc(dc, Color.FromRgb(90, 60, 40), icon ? 3 : 2.2, -12, -68, 12, 10, 10, 160);
            Arc(dc, Color.FromRgb(90, 60, 40), icon ? 3 : 2.2, 0, -68, 12, 10, 10, 160);
            // Tongue: the pose's length, or an idle pant.
            var tongue = pose.Tongue >= 0 ? pose.Tongue : Math.Max(0, Math.Sin(t * 1.1)) * 6;
            RoundRect(dc, Color.FromRgb(236, 112, 130), -5, -60, 10, 8 + tongue, 5);
        }
        dc.Pop();
    }

    /// <summary>
    /// Transient steam inside the concave visor. <paramref name="wipe"/> per
    /// the effort grammar: below -1 nothing, -1 left, 0 center, +1 right.
    /// </summary>
    private static void DrawSteam(DrawingContext dc, double t, double amount, double wipe)
    {
        var fog = Solid(Color.FromArgb((byte)(Math.Clamp(amount, 0, 1) * 185), 228, 236, 248));
        // The fog's right edge follows wipe. At -1 it sits at 62, at 0 at -4, and at +1 at -70, so
        // no fog is drawn. Below -1.5 the edge is 70, which fogs the whole visor.
        var wipeEdge = wipe < -1.5 ? 70 : 62 - (wipe + 1) / 2 * 132;
        // This skips the zero-width rectangle once the edge reaches the left rim.
        if (wipeEdge > -70)
        {
            dc.DrawRectangle(fog, null, new Rect(-70, -146, wipeEdge + 70, 140));
        }
        var puff = Solid(Color.FromArgb((byte)(Math.Clamp(amount, 0, 1) * 150), 255, 255, 255));
        foreach (var (x, y, rx) in new[] { (-30.0, -110, 4.0), (22.0, -60, 3.0), (-8.0, -48, 2.5), (34.0, -118, 3.5), (-44.0, -70, 3.0) })
        {
            // Puffs appear only on the side that is still fogged.
            if (x < wipeEdge)
            {
                // (t * 6) % 6 makes each puff sink 0 to 6 units and snap back once per second.
                dc.DrawEllipse(puff, null, new Point(x, y + (t * 6) % 6), rx, rx * 1.2);
            }
        }
    }

    private static void DrawArm(DrawingContext dc, double x, double y, double angle, double reach = 0)
    {
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new RotateTransform(angle));
        // The push and pop are both conditional on reach and must stay paired. A reach of 1 slides
        // the arm 9 units outward.
        if (reach > 0)
        {
            dc.PushTransform(new TranslateTransform(reach * 9, 0));
        }
        RoundRect(dc, Suit, -10, -10, 54, 22, 11, SuitShade, 1.5);
        Ellipse(dc, BrandColors.Red, 38, -12, 24, 26);
        if (reach > 0)
        {
            dc.Pop();
        }
        dc.Pop();
        dc.Pop();
    }

    // ----------------------------------------------------------- primitives

    private static readonly Dictionary<uint, SolidColorBrush> Brushes = new();
    internal static SolidColorBrush Solid(Color color)
    {
        // The color is packed as ARGB into one key, so each distinct color maps to one shared
        // frozen brush. The static dictionary is locked on every access. Frozen brushes can be
        // used from any thread.
        var key = ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
        lock (Brushes)
        {
            if (!Brushes.TryGetValue(key, out var brush))
            {
                brush = new SolidColorBrush(color);
                brush.Freeze();
                Brushes[key] = brush;
            }
            return brush;
        }
    }

    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }

    private static Pen RoundPen(Color color, double width)
    {
        var pen = new Pen(Solid(color), width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        pen.Freeze();
        return pen;
    }

    private static void Ellipse(DrawingContext dc, Color fill, double x, double y, double w, double h, Color? outline = null, double width = 0)
    {
        // Zero or negative sizes draw nothing.
        if (w <= 0 || h <= 0)
        {
            return;
        }
        dc.DrawEllipse(Solid(fill), outline is null ? null : new Pen(Solid(outline.Value), width), new Point(x + w / 2, y + h / 2), w / 2, h / 2);
    }

    private static void RoundRect(DrawingContext dc, Color fill, double x, double y, double w, double h, double r, Color? outline = null, double width = 0)
    {
        // The corner radius is capped at half the shorter side. For example, r 34 on 104 × 100
        // gives min(68, 100) / 2 = 34.
        var radius = Math.Min(r * 2, Math.Min(w, h)) / 2;
        dc.DrawRoundedRectangle(Solid(fill), outline is null ? null : new Pen(Solid(outline.Value), width), new Rect(x, y, w, h), radius, radius);
    }

    private static void Arc(DrawingContext dc, Color color, double width, double x, double y, double w, double h, double start, double sweep)
    {
        var rx = w / 2;
        var ry = h / 2;
        var cx = x + rx;
        var cy = y + ry;
        Point At(double degrees) => new(cx + rx * Math.Cos(degrees * Math.PI / 180), cy + ry * Math.Sin(degrees * Math.PI / 180));
        var figure = new PathFigure { StartPoint = At(start), IsClosed = false, IsFilled = false };
        // The large-arc flag is set when |sweep| exceeds 180. A negative sweep runs
        // counterclockwise. Angles are in degrees, with y pointing down.
        figure.Segments.Add(new ArcSegment(At(start + sweep), new Size(rx, ry), 0, Math.Abs(sweep) > 180, sweep >= 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true));
        var geometry = new PathGeometry(new[] { figure });
        dc.DrawGeometry(null, RoundPen(color, width), geometry);
    }

    /// <summary>
    /// This is evaluated once. A failed load caches null, so the red square is used from then on
    /// without retrying.
    /// </summary>
    private static readonly Lazy<ImageSource?> AppLogo = new(() =>
    {
        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/RDPConnManager;component/Assets/logo-64.png");
            // OnLoad reads the whole file during EndInit, which lets the image be frozen and
            // shared.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UriFormatException or NotSupportedException or InvalidOperationException)
        {
            // Non-critical asset: fall back to the red emblem placeholder.
            return null;
        }
    });
}
