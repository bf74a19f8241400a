namespace AlriMex.EntityCache.LabelGenerators;

/// <summary>
/// An ordered pair of two values, read back with <see cref="First"/> and <see cref="Second"/>.
/// </summary>
public sealed class Duo<TFirst, TSecond>
{
    private readonly TFirst _first;
    private readonly TSecond _second;

    public Duo(TFirst first, TSecond second)
    {
        _first = first;
        _second = second;
    }

    public TFirst First() => _first;

    public TSecond Second() => _second;
}
