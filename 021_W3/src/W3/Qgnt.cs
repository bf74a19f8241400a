// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class Qgnt
  {
    private double firstThreshold;
    private double secondThreshold;
    private System.TimeSpan maximumDuration = System.TimeSpan.MaxValue;

    /// <summary>Sets the first of the criterion's two thresholds.</summary>
    protected void bgnh(double value)
    {
      firstThreshold = value;
    }

    /// <summary>Sets the second of the criterion's two thresholds.</summary>
    protected void fgnF(double value)
    {
      secondThreshold = value;
    }

    /// <summary>Sets the longest time the layout may run.</summary>
    internal void Kgn6(System.TimeSpan value)
    {
      maximumDuration = value;
    }

    /// <summary>The longest time the layout may run.</summary>
    internal System.TimeSpan ogns() => maximumDuration;
  }
}
