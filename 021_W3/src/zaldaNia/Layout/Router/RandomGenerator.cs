// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Router
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A random number source with a fixed seed, so a layout repeats its result.</summary>
  public partial class RandomGenerator
  {
    private readonly System.Random random;

    public RandomGenerator(long seed)
    {
      random = new System.Random(unchecked((int) seed));
    }

    /// <summary>A number in [min, max).</summary>
    public double NextDouble(double min, double max) => min + random.NextDouble() * (max - min);
  }
}
