// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  /// <summary>
  /// What the multi-page layout keeps for an edge label: the id of the original label (the edge
  /// label counterpart of MultiPageNodeLabelInfo).
  /// </summary>
  internal partial class MultiPageEdgeLabelInfo
  {
    private readonly object labelId;

    internal MultiPageEdgeLabelInfo(object labelId)
    {
      this.labelId = labelId;
    }

    internal MultiPageEdgeLabelInfo(MultiPageEdgeLabelInfo other) : this(other.IgtQ())
    {
    }

    /// <summary>The id of the original label.</summary>
    internal object IgtQ() => labelId;
  }
}
