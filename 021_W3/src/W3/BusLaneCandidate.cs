// Missing from the first commit; written from its callers (BusBackboneCalculator, the bus backbone calculator).
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// A lane candidate for a bus backbone: a horizontal or vertical segment (the tunnel wall) inside
  /// a free rectangle of the layout. While candidates are ranked, a node in the layout graph
  /// stands for the candidate, so per-candidate values can be kept in node maps.
  /// </summary>
  internal partial class BusLaneCandidate
  {
    private readonly LineSegment segment;
    private readonly bool outsideNodeBounds;
    private readonly RectD? freeRectangle;
    private Node node;

    /// <param name="segment">the wall segment</param>
    /// <param name="outsideNodeBounds">the flag that ranks candidates (read by RWLI)</param>
    /// <param name="freeRectangle">the free rectangle the wall lies in, or null</param>
    internal BusLaneCandidate(LineSegment segment, bool outsideNodeBounds, RectD? freeRectangle)
    {
      this.segment = segment;
      this.outsideNodeBounds = outsideNodeBounds;
      this.freeRectangle = freeRectangle;
    }

    /// <summary>The wall segment.</summary>
    internal LineSegment xWLp() => segment;

    /// <summary>The length of the wall.</summary>
    internal double bWLf() => segment.Length();

    /// <summary>Whether the wall is horizontal (both ends share their y coordinate).</summary>
    internal bool zWLV() => segment.IsHorizontal();

    /// <summary>The wall's position across its direction: y for horizontal walls, x otherwise.</summary>
    internal double BWL0() => zWLV() ? segment.FirstEndPoint.Y : segment.FirstEndPoint.X;

    /// <summary>The flag given at creation.</summary>
    internal bool RWLI() => outsideNodeBounds;

    /// <summary>The free rectangle of the wall, or the wall's own bounds when it has none.</summary>
    internal RectD PWLF() => freeRectangle ?? segment.Bounds;

    /// <summary>The node that stands for this candidate, or null before uWLZ.</summary>
    internal Node tWLs() => node;

    /// <summary>Creates the node that stands for this candidate in the graph, once per graph.</summary>
    internal void uWLZ(LayoutGraph graph)
    {
      if (node == null || !graph.Contains(node))
      {
        node = graph.CreateNode(segment.Bounds);
      }
    }
  }
}
