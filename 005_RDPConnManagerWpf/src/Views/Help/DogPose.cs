using System.Windows;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// One frame's pose of <see cref="SpaceDog"/>: arms, face, tail and body moves. A new pose is
/// the dog at rest, eyes open and looking ahead; callers set only what the moment changes.
/// Angles are in degrees, the 0..1 amounts are how far a move has gone.
/// </summary>
internal sealed class DogPose
{
    /// <summary>How strongly the right arm waves (0 none, 1 full).</summary>
    public double Wave { get; set; }

    /// <summary>Wave rate in radians per second.</summary>
    public double WaveSpeed { get; set; } = 6;

    /// <summary>Body squash: positive is wider and lower, negative stretches him tall.</summary>
    public double Squash { get; set; }

    /// <summary>The slow breathing scale of the hull.</summary>
    public bool Breathe { get; set; } = true;

    /// <summary>Tail angle in degrees.</summary>
    public double Tail { get; set; }

    /// <summary>Fixed arm angles; null lets the idle sway, the wave or the point move them.</summary>
    public double? LeftArm { get; set; }
    public double? RightArm { get; set; }

    /// <summary>Direction a paw points in (0 right, 90 down, 180 left, -90 up); null for no pointing.</summary>
    public double? Point { get; set; }

    /// <summary>How far the pointing paw jabs out (0..1).</summary>
    public double PointJab { get; set; }

    /// <summary>Where a bone is held or flies, in suit coordinates; null for no bone.</summary>
    public Point? Bone { get; set; }

    public double BoneSpin { get; set; }

    /// <summary>Fog inside the helmet (0..1).</summary>
    public double Steam { get; set; }

    /// <summary>
    /// The paw wiping the fog: -1 at the left rim to +1 where the visor is clear; below -1.5
    /// (the default) the whole visor is fogged and no paw shows.
    /// </summary>
    public double SteamWipe { get; set; } = -2;

    /// <summary>X eyes and circling stars.</summary>
    public bool Dizzy { get; set; }

    /// <summary>Horizontal scale of the roll trick: 1 facing out, -1 mirrored.</summary>
    public double Roll { get; set; } = 1;

    /// <summary>Spin about his own center in degrees.</summary>
    public double Spin { get; set; }

    /// <summary>Lift in design units; positive is up.</summary>
    public double Hop { get; set; }

    public double HeadTilt { get; set; }

    /// <summary>Ear lift: 0 hanging, 1 raised (up to 1.2).</summary>
    public double Ears { get; set; }

    /// <summary>Extra ear flutter in degrees.</summary>
    public double EarFlap { get; set; }

    /// <summary>Eye openness: 1 open, 0 closed.</summary>
    public double Eyes { get; set; } = 1;

    public double EyeScale { get; set; } = 1;

    /// <summary>Gaze: -1 left .. 1 right.</summary>
    public double Look { get; set; }

    /// <summary>Gaze: -1 up .. 1 down.</summary>
    public double LookUp { get; set; }

    /// <summary>Worried brows: 0 none, 1 both, 2 only one.</summary>
    public int Brows { get; set; }

    /// <summary>Happy closed-arc eyes.</summary>
    public bool Happy { get; set; }

    /// <summary>Mouth opening (0 closed smile, 1 wide open).</summary>
    public double Mouth { get; set; }

    /// <summary>Tongue length in design units; negative lets it pant on its own.</summary>
    public double Tongue { get; set; } = -1;
}
