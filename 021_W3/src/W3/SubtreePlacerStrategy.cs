// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Runtime.CompilerServices;
  using zaldaNia.Layout.Tree;
  using System.Collections.Generic;

  internal abstract partial class SubtreePlacerStrategy
  {
    public virtual void YNoI(zaldaNia.Layout.Graph.Node localRoot, SizeD originalNodeShape, Utc commonLayout) { }
    public abstract SubtreePlacement yNoZ();
    public virtual void oNof(zaldaNia.Layout.Graph.Node localRoot, ExtentTable nodeShape, ExtentTable combinedSubtreeShape, ExtentTable[] childrenSubtreeShapes, Utc commonLayout) { }

    /// <summary>The arrangement table indexed by height.</summary>
    protected const int o9v = 0;

    /// <summary>The arrangement table indexed by width.</summary>
    protected const int C9T = 1;

    /// <summary>Whether the strategy was taken from a stored memento.</summary>
    private bool fromMemento;

    internal void q9w(bool value) => fromMemento = value;

    /// <summary>
    /// Orders the node's out-edges by the given comparison, or by the tree layout's out-edge
    /// comparison for the node when none is given.
    /// </summary>
    protected static void G9D(Utc model, Node node, Comparison<Edge> comparison)
    {
      if (comparison == null && model.merge != null)
      {
        comparison = model.merge[node];
      }
      if (comparison != null)
      {
        node.SortOutEdges(comparison);
      }
    }

    /// <summary>
    /// Records a candidate extent of this strategy: the height for the width in the width table
    /// and the width for the height in the height table, each only where it beats the stored
    /// value, together with this strategy's placement in the matching arrangement table.
    /// </summary>
    protected void nNo0(int height, int width, ExtentTable heightDomain, ExtentTable widthDomain, ExtentTable[] arrangementDomains)
    {
      if (width >= 0 && width < widthDomain.Count() && height < widthDomain.Get(width))
      {
        widthDomain.Set(width, height);
        arrangementDomains[C9T].Set(width, (int)yNoZ());
      }
      if (height >= 0 && height < heightDomain.Count() && width < heightDomain.Get(height))
      {
        heightDomain.Set(height, width);
        arrangementDomains[o9v].Set(height, (int)yNoZ());
      }
    }
  }
}
