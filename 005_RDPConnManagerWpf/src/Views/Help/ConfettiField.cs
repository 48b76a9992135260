using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// Confetti for a completed lesson: two cannons at the bottom corners fire twice,
/// plus a burst from a given origin. Each piece tumbles out of plane, drifts under
/// gravity and drag, and the whole field fades out at the end.
/// </summary>
internal sealed class ConfettiField
{
    internal enum Shape { Strip, Dot, Star, Cube }

    internal sealed class Piece
    {
        public Point Position;
        public Vector Velocity;
        public double Angle, Spin, Flip, FlipSpeed, Size, Delay, Phase;
        public Shape Shape;
        public int Color;
    }

    private const double Gravity = 1100;
    private const double FadeFrom = 3.4, End = 4.4;

    // Brand colours plus a coral and a pale lime accent
    private static readonly Color[] Palette =
    {
        BrandColors.Red, BrandColors.Lime, Colors.White, BrandColors.Gray, BrandColors.Graphite,
        Color.FromRgb(255, 92, 102), Color.FromRgb(232, 255, 140),
    };
    // One base, lit and shadow brush per palette colour, built once
    private static readonly (Brush d, Brush l, Brush s)[] Brushes = Palette
        .Select(c => ((Brush)SpaceDog.Solid(c), (Brush)SpaceDog.Solid(Mix(c, Colors.White, 0.35)),
                      (Brush)SpaceDog.Solid(Mix(c, Colors.Black, 0.30)))).ToArray();
    private static readonly Geometry CubeTop = Frozen("M 0,-1 L 0.87,-0.5 L 0,0 L -0.87,-0.5 Z");
    private static readonly Geometry CubeLeft = Frozen("M -0.87,-0.5 L 0,0 L 0,1 L -0.87,0.5 Z");
    private static readonly Geometry CubeRight = Frozen("M 0.87,-0.5 L 0,0 L 0,1 L 0.87,0.5 Z");

    public Rect Area { get; }
    public List<Piece> Pieces { get; } = new();
    public double Age { get; private set; }
    /// <summary>
    /// Finishes at End seconds at the latest, or early once every piece has left the area; the 0.8
    /// s floor stops a field that empties at once from ending before its first frame.
    /// </summary>
    public bool Done => Age >= End || Age > 0.8 && Pieces.Count == 0;

    private ConfettiField(Rect area) => Area = area;

    /// <summary>
    /// Two cannons at the bottom corners fire, then fire again a beat later, and a
    /// burst leaves the origin. Every piece is posted with its release delay.
    /// </summary>
    public static ConfettiField Burst(Rect area, Point origin, int seed)
    {
        var field = new ConfettiField(area);
        // A fixed seed replays the same burst, since every random draw below comes in a fixed
        // order.
        var random = new Random(seed);
        // Launch speed tuned so the arcs peak near the top of the field
        double power = Math.Sqrt(2 * area.Height * 1100 * 0.95);
        void Cannon(Point from, double direction, int count, double delay)
        {
            for (int i = 0; i < count; i++)
            {
                // Elevation 52 to 76 degrees keeps the arcs steep, so they climb into the field
                // and don't sweep sideways out of it.
                double elevation = (52 + random.NextDouble() * 24) * Math.PI / 180;
                double speed = power * (0.8 + random.NextDouble() * 0.45);
                field.Add(random,
                    from + new Vector((random.NextDouble() - 0.5) * 30, (random.NextDouble() - 0.5) * 20),
                    new Vector(Math.Cos(elevation) * speed * direction, -Math.Sin(elevation) * speed),
                    delay + random.NextDouble() * 0.12);
            }
        }
        // Cannon left, cannon right, then the same two again a beat later: 300 pieces
        double bottom = area.Bottom - 6;
        Cannon(new Point(area.Left + 10, bottom), 1, 95, 0);
        Cannon(new Point(area.Right - 10, bottom), -1, 95, 0.04);
        Cannon(new Point(area.Left + 10, bottom), 1, 55, 0.38);
        Cannon(new Point(area.Right - 10, bottom), -1, 55, 0.42);
        for (int i = 0; i < 60; i++)
        {
            // Angles fan 144 degrees around straight up, since screen Y grows downward and -pi/2
            // points up.
            double angle = -Math.PI / 2 + (random.NextDouble() - 0.5) * Math.PI * 1.6;
            double speed = 380 + random.NextDouble() * 520;
            field.Add(random, origin, new Vector(Math.Cos(angle) * speed, Math.Sin(angle) * speed),
                0.1 + random.NextDouble() * 0.08);
        }
        return field;
    }

    private void Add(Random random, Point at, Vector velocity, double delay)
    {
        // One draw picks the shape, so the thresholds below are cumulative.
        double typed = random.NextDouble();
        Pieces.Add(new Piece
        {
            Position = at,
            Velocity = velocity,
            Delay = delay,
            // 50% strips, 18% dots, 18% stars, 14% cubes
            Shape = typed < 0.5 ? Shape.Strip : typed < 0.68 ? Shape.Dot : typed < 0.86 ? Shape.Star : Shape.Cube,
            Color = random.Next(Palette.Length),
            Size = 0.8 + random.NextDouble() * 0.7,
            Angle = random.NextDouble() * 360,
            Spin = (random.NextDouble() - 0.5) * 900,
            Flip = random.NextDouble() * Math.PI * 2,
            FlipSpeed = 6 + random.NextDouble() * 10,
            Phase = random.NextDouble() * Math.PI * 2,
        });
    }

    public void Update(double dt)
    {
        Age += dt;
        // Walks backwards so RemoveAt does not skip the next piece.
        for (int i = Pieces.Count - 1; i >= 0; i--)
        {
            var piece = Pieces[i];
            // An unreleased piece only counts its delay down; the time left over in that frame is
            // dropped, not applied to motion.
            if (piece.Delay > 0) { piece.Delay -= dt; continue; }
            bool falling = piece.Velocity.Y > 0;
            // Air drag: strong while falling (cubes less so), light on the way up
            double riding = Math.Exp(-dt * (falling ? (piece.Shape == Shape.Cube ? 2.2 : 4.2) : 0.9));
            piece.Velocity = new Vector(piece.Velocity.X * riding,
                (piece.Velocity.Y + Gravity * dt) * (falling ? riding : 1));
            // Sideways flutter, on the falling side only
            if (falling)
                piece.Velocity += new Vector(Math.Sin(Age * 4 + piece.Phase) * 160 * dt, 0);
            piece.Position += piece.Velocity * dt;
            piece.Angle += piece.Spin * dt;
            piece.Flip += piece.FlipSpeed * dt;
            // The margins let pieces tumble a little past the edges before removal; pieces above
            // the top are kept, since they fall back.
            if (piece.Position.Y > Area.Bottom + 40 || piece.Position.X < Area.Left - 80 || piece.Position.X > Area.Right + 80)
                Pieces.RemoveAt(i);
        }
    }

    public void Draw(DrawingContext dc, Vector offset)
    {
        // Opacity stays 1 until FadeFrom, then falls linearly to 0 at End: at 3.9 s it is 0.5.
        double opacity = Math.Clamp((End - Age) / (End - FadeFrom), 0, 1);
        if (opacity <= 0) return;
        dc.PushOpacity(opacity);
        foreach (var piece in Pieces)
        {
            if (piece.Delay > 0) continue; // not released yet
            var (dark, lit, shadow) = Brushes[piece.Color];
            var at = piece.Position + offset;
            // The flip's cosine squeezes the piece; its sign picks the front or back face
            double cosine = Math.Cos(piece.Flip);
            dc.PushTransform(new MatrixTransform(PieceMatrix(at, piece.Angle, piece.Size,
                piece.Shape == Shape.Cube ? 1 : cosine)));
            switch (piece.Shape)
            {
                case Shape.Strip:
                    dc.DrawRectangle(cosine < 0 ? shadow : dark, null, new Rect(-6, -3, 12, 6)); break;
                case Shape.Dot:
                    dc.DrawEllipse(cosine < 0 ? shadow : dark, null, new Point(), 4.2, 4.2); break;
                case Shape.Star:
                    dc.PushTransform(new ScaleTransform(7, 7));
                    dc.DrawGeometry(cosine < 0 ? shadow : dark, null, ArtShapes.Star);
                    dc.Pop();
                    break;
                case Shape.Cube:
                    // Three faces: the top lit, the left in the base colour, the right in shadow
                    dc.PushTransform(new ScaleTransform(5.5, 5.5));
                    dc.DrawGeometry(lit, null, CubeTop);
                    dc.DrawGeometry(dark, null, CubeLeft);
                    dc.DrawGeometry(shadow, null, CubeRight);
                    dc.Pop();
                    break;
            }
            dc.Pop();
        }
        dc.Pop();
    }

    // Size with the out-of-plane flip squeeze, rotation and position as one matrix per piece
    private static Matrix PieceMatrix(Point at, double angle, double size, double flip)
    {
        Matrix transform = Matrix.Identity;
        // Floor at 0.08 so an edge-on piece stays a thin sliver instead of vanishing or making a
        // degenerate matrix.
        transform.Scale(size, size * (Math.Abs(flip) < 0.08 ? 0.08 : Math.Abs(flip)));
        // Matrix calls append in order, so the piece scales in its own frame, then rotates, then
        // moves to its position.
        transform.Rotate(angle);
        transform.Translate(at.X, at.Y);
        return transform;
    }

    private static Color Mix(Color a, Color b, double k)
        => Color.FromRgb((byte)(a.R + (b.R - a.R) * k), (byte)(a.G + (b.G - a.G) * k), (byte)(a.B + (b.B - a.B) * k));

    private static Geometry Frozen(string data)
    {
        // Frozen geometry is read-only and can be shared by every piece and frame without change
        // tracking.
        var geometry = Geometry.Parse(data); geometry.Freeze(); return geometry;
    }
}
