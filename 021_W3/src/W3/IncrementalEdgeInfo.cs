// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// What the incremental check of the edge router found for one edge: whether the whole edge or
  /// only some segments must be routed again, which label lies nearest to which segment and which
  /// labels must move, and the segments kept with their direction.
  /// </summary>
  internal partial class IncrementalEdgeInfo
  {
    private readonly zaldaNia.Layout.Router.EdgeRouterScope scope;
    private readonly bool affected;
    private bool rerouteWhole;
    private System.Collections.Generic.List<int> invalidSegments;
    private System.Collections.Generic.List<zaldaNia.Geometry.IPlaneObject> labels;
    private readonly System.Collections.Generic.Dictionary<int, int> closestSegments = new System.Collections.Generic.Dictionary<int, int>();
    private readonly System.Collections.Generic.Dictionary<int, bool> invalidLabels = new System.Collections.Generic.Dictionary<int, bool>();
    private readonly System.Collections.Generic.HashSet<int> markedLabels = new System.Collections.Generic.HashSet<int>();
    private readonly System.Collections.Generic.Dictionary<int, Direction> keptSegments = new System.Collections.Generic.Dictionary<int, Direction>();
    private zaldaNia.Geometry.PointD[] originalPath;

    internal IncrementalEdgeInfo(zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor descriptor, zaldaNia.Layout.Router.EdgeRouterScope scope, bool affected)
    {
      qWyY = descriptor;
      this.scope = scope;
      this.affected = affected;
    }

    /// <summary>The edge's descriptor.</summary>
    internal readonly zaldaNia.Layout.Router.EdgeRouterEdgeDescriptor qWyY;

    /// <summary>Whether the edge is one the router may change.</summary>
    internal bool PW56() => affected;

    /// <summary>Whether only the segments that need it are routed.</summary>
    internal bool SW5s() => scope == zaldaNia.Layout.Router.EdgeRouterScope.SegmentsAsNeeded;

    /// <summary>Whether the whole edge is routed again.</summary>
    internal bool sW5C() => rerouteWhole;

    internal void pW54(bool value) => rerouteWhole = value;

    /// <summary>The indices of the segments to route again, or null.</summary>
    internal System.Collections.Generic.List<int> LWyd() => invalidSegments;

    internal void wWyW(System.Collections.Generic.List<int> indices) => invalidSegments = indices;

    /// <summary>The path the edge had when its segments were checked.</summary>
    internal void SetOriginalPath(zaldaNia.Geometry.PointD[] path) => originalPath = path;

    internal System.Collections.Generic.List<zaldaNia.Geometry.IPlaneObject> yW5c() => labels;

    internal void rW5t(System.Collections.Generic.List<zaldaNia.Geometry.IPlaneObject> value) => labels = value;

    /// <summary>Sets the segment nearest to the label with the given index.</summary>
    internal void uW50(int labelIndex, int segmentIndex) => closestSegments[labelIndex] = segmentIndex;

    internal int KW5f(int labelIndex) => closestSegments[labelIndex];

    /// <summary>Sets whether the label lies at a segment that is routed again.</summary>
    internal void PW5Z(int labelIndex, bool invalid) => invalidLabels[labelIndex] = invalid;

    /// <summary>Marks or unmarks the label as one that must move.</summary>
    internal void xW5F(int labelIndex, bool marked)
    {
      if (marked)
      {
        markedLabels.Add(labelIndex);
      }
      else
      {
        markedLabels.Remove(labelIndex);
      }
    }

    /// <summary>Keeps the direction of a segment that stays.</summary>
    internal void jW5k(int segmentIndex, Direction direction) => keptSegments[segmentIndex] = direction;

    /// <summary>Whether the label lies at a segment that is routed again (as set by PW5Z).</summary>
    internal bool YW5I(int labelIndex) => invalidLabels.TryGetValue(labelIndex, out bool invalid) && invalid;

    /// <summary>Whether the label is marked as one that must move (as set by xW5F).</summary>
    internal bool bW5p(int labelIndex) => markedLabels.Contains(labelIndex);

    /// <summary>The path the edge had before routing (as set by SetOriginalPath).</summary>
    internal zaldaNia.Geometry.PointD[] VWyg() => originalPath;

    /// <summary>The kept direction of a segment that stays, or null when the segment is routed again.</summary>
    internal Direction? CW5h(int segmentIndex) => keptSegments.TryGetValue(segmentIndex, out Direction direction) ? direction : null;
  }
}
