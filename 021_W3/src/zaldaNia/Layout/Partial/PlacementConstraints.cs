// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Partial
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>Where a subgraph may be placed: the area it must stay in and the rectangles it must avoid.</summary>
  public partial class PlacementConstraints
  {
    /// <summary>The area to place in; null when the placement is not bounded.</summary>
    internal RectD? Area { get; set; }

    /// <summary>Whether the area may grow (a fixed parent group that may be resized).</summary>
    internal bool AreaResizable { get; set; }

    /// <summary>Whether the area was given by the caller rather than derived from the graph.</summary>
    internal bool IsPredefined { get; set; }

    /// <summary>The rectangles the subgraph must not overlap.</summary>
    internal System.Collections.Generic.IList<RectD> Obstacles { get; } = new System.Collections.Generic.List<RectD>();

    /// <summary>How far the subgraph may move from its initial position; unbounded by default.</summary>
    internal double MaximumMoveDistance { get; set; } = double.MaxValue;
  }
}
