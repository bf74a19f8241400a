// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// A distance constraint of the orthogonal compaction: the target lies at the distance from the
  /// source in the direction, with the constraint's kind (as the compaction reads it).
  /// </summary>
  internal partial class CompactionConstraint
  {
    private readonly Node source;
    private readonly Node target;
    private readonly int kind;
    private readonly OrthogonalDirection direction;

    internal CompactionConstraint(Node source, Node target, int distance, int kind, OrthogonalDirection direction)
    {
      this.source = source;
      this.target = target;
      Distance = distance;
      this.kind = kind;
      this.direction = direction;
    }

    internal int Distance { get; }

    internal Node O2kN() => source;

    internal Node V2km() => target;

    internal int GetKind() => kind;

    internal OrthogonalDirection GetDirection() => direction;
  }
}
