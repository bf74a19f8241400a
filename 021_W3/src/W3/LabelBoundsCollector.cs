// Missing from the first commit; written from its callers.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Layout.Tree;

  /// <summary>Collects the union of the label boxes that the tree layout has placed.</summary>
  internal sealed class LabelBoundsCollector : ILabelBoundsCollector
  {
    /// <summary>The union of the included label boxes (empty before the first one).</summary>
    internal RectD Bounds { get; private set; } = RectD.Empty;

    public void Include(LayoutGraph graph, LabelProxy label)
    {
      Bounds = Bounds + new RectD(label.GetX(), label.GetY(), label.Width, label.Height);
    }
  }
}
