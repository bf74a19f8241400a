// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>A timer that runs from its creation; Restart starts it again from zero.</summary>
  internal partial class LayoutStopwatch
  {
    private readonly System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>Goes on counting (it runs from creation already).</summary>
    public void Start() => watch.Start();

    /// <summary>Starts again from zero.</summary>
    public void Restart() => watch.Restart();

    /// <summary>The milliseconds since creation or the last Restart.</summary>
    public long ElapsedMilliseconds() => watch.ElapsedMilliseconds;

    public override string ToString() => watch.ElapsedMilliseconds + " ms";
  }
}
