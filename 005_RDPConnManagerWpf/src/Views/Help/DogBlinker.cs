namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// When the dog blinks: the first blink comes <c>wink</c> seconds after <c>settle</c>, the
/// next ones every 2.5 to 6 seconds, drawn from the seed. The same seed and times give the
/// same blinks.
/// </summary>
internal sealed class DogBlinker
{
    /// <summary>Seconds one blink takes, shut and open again.</summary>
    private const double Blink = 0.16;

    private readonly Random _random;
    private double _next;

    public DogBlinker(int seed, double settle, double wink)
    {
        _random = new Random(seed);
        _next = settle + wink;
    }

    /// <summary>Start of the blink under way or of the next one, in seconds.</summary>
    public double Next => _next;

    /// <summary>Eye openness at <paramref name="now"/> seconds: 1 open, 0 shut.</summary>
    public double Eyes(double now)
    {
        Advance(now);
        return now < _next ? 1 : 1 - Ease.Hop((now - _next) / Blink);
    }

    /// <summary>Whether a blink is under way at <paramref name="now"/>.</summary>
    public bool Active(double now)
    {
        Advance(now);
        return now >= _next;
    }

    private void Advance(double now)
    {
        while (now >= _next + Blink)
        {
            _next += 2.5 + _random.NextDouble() * 3.5;
        }
    }
}
