// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Linq;
  using zaldaNia.Layout.Tree;
  using System.Collections.Generic;
  using Node = zaldaNia.Layout.Graph.Node;
  using Edge = zaldaNia.Layout.Graph.Edge;
  using Math = System.Math;
  using Graph = zaldaNia.Layout.Graph;
  using Tree = zaldaNia.Layout.Tree;

  internal abstract partial class Lf4
  {
    protected virtual zaldaNia.Layout.Tree.ParentConnectorDirection yNo4([NotNull] zaldaNia.Layout.Graph.Node child) { return default; }
    protected virtual D0e gNoz([NotNull] zaldaNia.Layout.Graph.Node localRoot, zaldaNia.Layout.Tree.ParentConnectorDirection direction) { return default; }
    public virtual TreeLayout.SubtreeShape PlaceSubtree([NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection localRootParentConnectorDirection) { return default; }
    public virtual Comparison<Edge> CreateFromSketchComparison() { return default; }
    public virtual void DetermineChildConnectors([NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap) { }
    public virtual ISubtreePlacerProcessor CreateProcessor([NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot) { return default; }
    internal partial class e5lw
    {
    }
    internal partial class B5lp
    {
    }
    internal partial class A5um
    {
    }
  }
}
