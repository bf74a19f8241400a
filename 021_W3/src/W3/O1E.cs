// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A timer that runs from its creation; F11 starts it again from zero.</summary>
  internal partial class O1E
  {
    private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>Goes on counting (it runs from creation already).</summary>
    public void Start() => watch.Start();

    /// <summary>Starts again from zero.</summary>
    public void F11() => watch.Restart();

    /// <summary>The milliseconds since creation or the last F11.</summary>
    public long f1l() => watch.ElapsedMilliseconds;

    public override string ToString() => watch.ElapsedMilliseconds + " ms";
  }
}
