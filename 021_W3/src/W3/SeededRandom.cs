// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A seeded random source, so runs that start from the same seed repeat.</summary>
  internal partial class SeededRandom
  {
    private readonly System.Random random;

    public SeededRandom(long seed)
    {
      random = new System.Random(unchecked((int)(seed ^ (seed >> 32))));
    }

    /// <summary>The next double in [0, 1).</summary>
    public double NextDouble() => random.NextDouble();

    /// <summary>The next int in [0, bound).</summary>
    public int PNoX(int bound) => random.Next(bound);

    /// <summary>A random boolean, each value with probability one half.</summary>
    public bool NEs() => random.Next(2) == 1;

    /// <summary>The next float in [0, 1).</summary>
    public float yEZ() => (float)random.NextDouble();
  }
}
