namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// Where the dog looks: from <c>settle</c> on he holds his gaze for <c>min</c> to <c>max</c>
/// seconds, then turns it, in turn to a side drawn from the seed and back ahead.
/// </summary>
internal sealed class DogGlance
{
    /// <summary>Seconds a turn of the eyes takes.</summary>
    private const double Turn = 0.3;

    private readonly Random _random;
    private readonly double _min;
    private readonly double _max;
    private double _from;
    private double _to;
    private double _turnedAt;
    private double _nextTurn;

    public DogGlance(int seed, double settle, double min, double max)
    {
        _random = new Random(seed);
        _min = min;
        _max = Math.Max(min, max);
        _turnedAt = settle;
        _nextTurn = settle + Span();
    }

    /// <summary>When the next turn of the eyes starts, in seconds.</summary>
    public double Next => _nextTurn;

    /// <summary>Gaze at <paramref name="now"/> seconds: -1 left, 0 ahead, 1 right.</summary>
    public double Look(double now)
    {
        Advance(now);
        return _from + (_to - _from) * Ease.Smooth((now - _turnedAt) / Turn);
    }

    /// <summary>Whether the eyes are turning at <paramref name="now"/>.</summary>
    public bool Active(double now)
    {
        Advance(now);
        return _from != _to && now - _turnedAt < Turn;
    }

    private void Advance(double now)
    {
        while (now >= _nextTurn)
        {
            _from = _to;
            // A glance aside is followed by a look back ahead.
            _to = _to != 0 ? 0 : (_random.Next(2) * 2 - 1) * (0.4 + 0.6 * _random.NextDouble());
            _turnedAt = _nextTurn;
            _nextTurn += Span();
        }
    }

    private double Span() => _min + (_max - _min) * _random.NextDouble();
}
