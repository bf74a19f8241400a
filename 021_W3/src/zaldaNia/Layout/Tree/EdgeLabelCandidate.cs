// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;

  /// <summary>A place for an edge label, as the tree reduction stage reports the labels it has placed.</summary>
  public partial class EdgeLabelCandidate
  {
    /// <summary>The label's box.</summary>
    public IOrientedRectangle Box { get; set; }
  }
}
