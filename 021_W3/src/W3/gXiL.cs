// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using zaldaNia.Layout.Circular;
  using System;
  using zaldaNia.Algorithms;
  using zaldaNia.Layout.Organic;
  using OBNOTO;

  internal abstract partial class gXiL
  {
    /// <summary>
    /// Returns 0 unless a subclass overrides it, since the default of double is 0.
    /// </summary>
    internal virtual double INwq(Node node) { return default; }
    /// <summary>
    /// MNwk and gNjP are abstract, so every concrete subclass must supply them; gNjP is given a
    /// layer list and an aspect ratio.
    /// </summary>
    public abstract bool MNwk { get; }
    internal abstract double gNjP(YList<Node> layerList, double aspectRatio);
    /// <summary>
    /// Does nothing unless a subclass overrides it.
    /// </summary>
    internal virtual void vNjO(ILinkedItemEnumerable<Node> selection, double minimumNodeLayerDistance) { }
    internal partial class sN7V
    {
    }
  }
}
