// Missing from the first commit; written from its callers and subclasses.
namespace zaldaNia.Layout.Tree
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using W3;
  using System;
  using System.Collections.Generic;
  using System.Linq;

  public abstract partial class AbstractPlacer
  {
    protected abstract ParentConnectorDirection GetParentConnectorForPrimary( Node n );
    protected abstract StackingHalf CreateRectangleHalf( Node node, ParentConnectorDirection nodeLocation );
    public abstract Comparison<Edge> CreateFromSketchComparison();
    public abstract ISubtreePlacerProcessor CreateProcessor( [NotNull] TreeLayout treeLayout, [NotNull] LayoutGraph graph, [NotNull] Node currentRoot );
    public abstract void DetermineChildConnectors( [NotNull] Node localRoot, [NotNull] IMapper<Node, ParentConnectorDirection> connectorMap );
    public abstract TreeLayout.SubtreeShape PlaceSubtree( [NotNull] IMapper<Node, TreeLayout.SubtreeShape> nodeShapeProvider, [NotNull] IMapper<Node, TreeLayout.SubtreeShape> subtreeShapeProvider, [NotNull] LayoutGraph graph, [NotNull] Node localRoot, ParentConnectorDirection dc );
  }
}
