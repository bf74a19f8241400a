// Missing from the first commit; written from its callers and subclasses.
namespace W3
{
  using zaldaNia.Annotations;
  using zaldaNia.Geometry;
  using zaldaNia.Layout;
  using zaldaNia.Layout.Graph;
  using zaldaNia.Utils;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using zaldaNia.Analysis;
  using zaldaNia.Layout.Router;
  using System.Runtime;
  using zaldaNia.Layout.Grid;
  using zaldaNia.Layout.Hierarchical;
  using zaldaNia.Layout.Tree;
  using zaldaNia.Layout.Orthogonal;
  using GraphNode = zaldaNia.Layout.Graph.Node;
  using GraphEdge = zaldaNia.Layout.Graph.Edge;
  using NodeList = zaldaNia.Utils.YList<zaldaNia.Layout.Graph.Node>;
  using NodeCell = zaldaNia.Utils.ListCell<zaldaNia.Layout.Graph.Node>;

  internal abstract partial class MXHq
  {
    public virtual void Start(LayoutGraph graph) { }
    protected virtual void cNJg(Node start, int startNr) { }
    protected virtual void hNiC(Edge edge, Node source, bool root) { }
    protected virtual void hNJy(Node node) { }
    protected virtual void jNJ5(Edge edge, Node target) { }
    protected virtual void vNJ7(Node node, int treeNumber, int depthFirstIndex) { }
    protected virtual void cNJg(GraphNode node, int value) { }
  }
}
