// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;

  internal partial class ICanonicMultiStageLayout
  {
    /// <summary>The spacing between layers that subscribers take over.</summary>
    public double LayerDistance { get; set; }

    /// <summary>The spacing between clusters that subscribers take over.</summary>
    public double ClusterDistance { get; set; }

    /// <summary>The spacing between nodes within a layer that subscribers take over.</summary>
    public double NodeDistance { get; set; }
  }
}
