using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Analysis;
using static zaldaNia.Analysis.LayoutGraphAlgorithms;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3 {
  internal sealed class RowColumnEdgeRouter {

    /// <summary>
    /// This key holds a flag per edge: true for an edge along a row, false for an edge along a
    /// column. It is attached to the grid graph and read back while building the grid.
    /// </summary>
    private static readonly EdgeDataKey<bool> zaldaNia_Layout_ShapeNodes_ShapeNodeLayouter_isDummyBridge = bXdP.xXdk;

    internal sealed class LXCQ {
      internal readonly Edge zXCi;
      internal readonly PointD[] cXCS;

      internal LXCQ(Edge e, PointD[] points) {
        zXCi = e;
        cXCS = points;
      }
    }

    internal sealed class DenseRowsAndColumns {
      internal YList<Node>[] FXCj;
      internal YList<Node>[] wXCw;

      internal DenseRowsAndColumns(YList<Node>[] denseRows, YList<Node>[] denseColumns) {
        this.wXCw = denseRows;
        this.FXCj = denseColumns;
      }
    }

    internal class FaceCell {
      internal PointD Center;
      internal readonly IList<Dart> Darts;
      internal readonly int Row;
        internal readonly int Column;
        internal Node DualNode;

      /// <summary>
      /// Each cell has one row index, one column index and the darts that bound its face. The dual
      /// node and the center are filled in later.
      /// </summary>
      internal FaceCell(IList<Dart> darts, int row, int column) {
        this.Row = row;
        this.Column = column;
        this.Darts = darts;
      }

      public YList<Edge> GetEdges() {
        YList<Edge> edges = new YList<Edge>();
        for (int i = 0; i < Darts.Count; i++) {
          Dart dart = Darts[i];
          edges.Add(dart.AssociatedEdge);
        }
        return edges;
      }

      public override string ToString() {
        HashSet<Node> nodeSet = new HashSet<Node>();
        string result = string.Empty;
        for (int i = 0; i < Darts.Count; i++) {
          Dart dart = Darts[i];
          Node n1 = dart.AssociatedEdge.Source;
          if (nodeSet.Add(n1)) {
            result += n1.Index
            .ToString() + ", ";
          }
          Node n2 = dart.AssociatedEdge.Target;
          if (nodeSet.Add(n2)) {
            result += n2.Index
            .ToString() + ", ";
          }
        }
        // Cuts off the trailing ", ". With no darts this is called on an empty string and throws.
        return result.Substring(0, result.Length - 2);
      }
    }

    private readonly double padding = 10;
    private double spacing = 10;

    public RowColumnEdgeRouter() {
      edgePaths = zaldaNia.Utils.Mappers.CreateMapper<Edge, ArrayList<FaceCell>>();
      source2SharedBoundary = zaldaNia.Utils.Mappers.CreateMapper<Edge, BoundaryEdges>();
    }

    internal void tRU(LayoutGraph graph, DenseRowsAndColumns rowsColumns) {
      this.originalGraph = graph;
      this.rowsAndColumns = rowsColumns;

      gridGraph = CreateGridGraph(graph, rowsColumns);
      embedding = new zaldaNia.Analysis.PlanarEmbedding(gridGraph);
      
      ComputeFaces(rowsColumns);
      ComputeEdgePaths();

      ComputeCellCenters();
      LayoutGraph dualGraph = CreateDualGraph();

      ComputeSharedBoundaries();
      ComputeWayWidths(dualGraph);
    }

    internal double BRn(int index) {
      // Row widths are stored with an offset of one, so index -1 addresses the band above the
      // first row. Example: 3 connections share the widest boundary, spacing 10 and padding 10
      // give (3 - 1) * 10 + 2 * 10 = 40; with no connections it gives -10 + 20 = 10.
      return (maxWidthRows[index + 1] - 1) * Dec() + 2 * padding;
    }

    /// <summary>
    /// Same as BRn but for columns: index -1 addresses the band left of the first column, and the
    /// value is (count - 1) * spacing + 2 * padding.
    /// </summary>
    internal double cRH(int index) {
      return (maxWidthColumns[index + 1] - 1) * Dec() + 2 * padding;
    }

    public double Dec() {
      return spacing;
    }

    public void Bet(double value) {
      spacing = value;
    }

    private sealed class BoundaryEdges {
      internal readonly YList<Edge> VerticalEdges;
      internal readonly YList<Edge> HorizontalEdges;

      public BoundaryEdges() {
        VerticalEdges = new YList<Edge>();
        HorizontalEdges = new YList<Edge>();
      }
    }

    #region stage 1

    /// <summary>
    /// Creates a new graph instance from the original graph instance <code>graph</code> that satisfies the
    /// orthogonal properties.<br/>
    /// </summary>
    /// <param name="rowsColumns"><code>RowsColumns</code> data structure instance.</param>
    /// <param name="graph">Original graph instance.</param>
    /// <returns>New graph instance.</returns>
    private LayoutGraph CreateGridGraph(LayoutGraph graph, DenseRowsAndColumns rowsColumns) {

      // create new graph instance
      this.originalGraph = graph;
      gridGraph = new LayoutGraph();

      YList<Node>[] denseRows = rowsColumns.wXCw;
      YList<Node>[] denseColumns = rowsColumns.FXCj;

      // create node maps
      originalToCopy = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
      copyToOriginal = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();

      // Sized for the full grid including the one-node border on every side: (rows + 2) * (columns
      // + 2) entries.
      isDummy = new bool[(denseRows.Length + 2) * (denseColumns.Length + 2)];
      IMapper<Edge, bool> edge2Horizontal = zaldaNia.Utils.Mappers.CreateEdgeMapper<bool>();
      // create dummy nodes and edges according to the arrangements
      int[][] indices = CreateRowColumnNodes(rowsColumns, originalGraph, gridGraph, denseRows, denseColumns, edge2Horizontal);
      int[] index2Row = indices[0];
      int[] index2Column = indices[1];

      // created 2D grid of nodes
      Node[][] nodes = CreateNodeMatrix(gridGraph, index2Row, index2Column, rowsColumns);
      // The row/column flags are attached here so CreateDenseColumns and CreateBoundaryNodes can
      // read them back through the graph context.
      gridGraph.Context.AddItemData(zaldaNia_Layout_ShapeNodes_ShapeNodeLayouter_isDummyBridge, edge2Horizontal);

      // This step creates dense columns.
      CreateDenseColumns(originalGraph, gridGraph, nodes, index2Row, index2Column);

      // connect dummy nodes with original nodes according to new connectivity
      ConnectGrid(gridGraph, nodes);

      // At the end, all dummy nodes should have been connected with grid lines.
      return gridGraph;
    }

    /// <summary>
    /// Creates dummy nodes for each dependency between two consecutive nodes in rows and columns from the <code>rowsColumns</code> object.<br/>
    /// In addition, it creates a set of vertical and horizontal edges 
    /// </summary>
    /// <param name="rowsColumns"></param>
    /// <param name="original"></param>
    /// <param name="copy"></param>
    /// <param name="denseRows"></param>
    /// <param name="denseColumns"></param>
    /// <param name="edge2Horizontal"></param>
    /// <returns></returns>
    private int[][] CreateRowColumnNodes(DenseRowsAndColumns rowsColumns, LayoutGraph original, LayoutGraph copy, YList<Node>[] denseRows, YList<Node>[] denseColumns, IMapper<Edge, bool> edge2Horizontal) {
      int[] index2RowCount = new int[original.Nodes.Count];
      int[] index2ColumnCount = new int[original.Nodes.Count];

      for (int i = 0; i < rowsColumns.wXCw.Length; i++) {
        YList<Node> xRow = denseRows[i];
        Node oldNodeInRow = null;
        foreach (Node oldNodeInColumn in xRow) {
          Node newNodeInRow = copy.CreateNode();
          index2RowCount[newNodeInRow.Index] = i;
          // Grid nodes are given a size of 0.001 so they act as points at the center of the node
          // they copy.
          newNodeInRow.Layout.SetSize(0.001, 0.001);
          newNodeInRow.Layout.SetCenter(oldNodeInColumn.Layout.Center.X, oldNodeInColumn.Layout.Center.Y);
          if (oldNodeInRow != null) {
            Edge newEdge = copy.CreateEdge(oldNodeInRow, newNodeInRow);
            edge2Horizontal[newEdge] = true;
          }

          originalToCopy[oldNodeInColumn] = newNodeInRow;
          copyToOriginal[newNodeInRow] = oldNodeInColumn;
          oldNodeInRow = newNodeInRow;

        }
      }

      for (int j = 0; j < rowsColumns.FXCj.Length; j++) {
        YList<Node> xColumn = denseColumns[j];
        Node oldNodeInColumn = null;
        foreach (Node oldNodeInRow in xColumn) {
          Node newNodeInRow = originalToCopy[oldNodeInRow];
          index2ColumnCount[newNodeInRow.Index] = j;
          if (oldNodeInColumn != null) {
            Edge newEdge = copy.CreateEdge(oldNodeInColumn, newNodeInRow);
            edge2Horizontal[newEdge] = false;
          }
          // Re-stores the same pair as the row pass. Every column node must already have a copy
          // from the row pass, or the lookup in the line above returns nothing.
          originalToCopy[oldNodeInRow] = newNodeInRow;
          copyToOriginal[newNodeInRow] = oldNodeInRow;
          oldNodeInColumn = newNodeInRow;

        }
      }

      return new int[][]{index2RowCount, index2ColumnCount};
    }

    /// <summary>
    /// Creates a 2D grid of nodes where the first two dimensions represents the rows and columns
    /// and each node in the grid corresponds to some node from the <code>graph</code>. The content
    /// of the grid is initialized according to the specification in the <code>index2Row</code>
    /// and <code>index2Column</code> arrays.
    /// </summary>
    /// <param name="graph">Source graph.</param>
    /// <param name="index2Row">Index to row mapping.</param>
    /// <param name="index2Column">Index to column mapping.</param>
    /// <param name="rowsColumns"><code>RowsColumns</code> data structure instance.</param>
    /// <returns>2D grid of nodes instantiated.</returns>
    private Node[][] CreateNodeMatrix(LayoutGraph graph, int[] index2Row, int[] index2Column, DenseRowsAndColumns rowsColumns) {
      // Two extra rows and columns form the border ring that CreateBoundaryNodes and the corner
      // nodes fill. Original nodes are shifted by +1 into the interior.
      Node[][] nodes = ArrayOps.NewJaggedArray<Node>(rowsColumns.wXCw.Length + 2, rowsColumns.FXCj.Length + 2);
      foreach (Node node in graph.Nodes) {
        int rowIndex = index2Row[node.Index];
        int columnIndex = index2Column[node.Index];
        nodes[rowIndex + 1][columnIndex + 1] = node;
      }
      return nodes;
    }

    /// <summary>
    /// Creates dense columns.<br/>
    /// It computes the intersections of edges incident to the dummy vertices of the dense rows.
    /// Then, it creates a set of dummy nodes at each of these points. In addition, it connects consecutive nodes
    /// in each row and column.
    /// </summary>
    /// <param name="original"></param>
    /// <param name="copy">The copy graph.</param>
    /// <param name="matrix">The re-stacked matrix.</param>
    /// <param name="index2Row">Index to row mapping.</param>
    /// <param name="index2Column">Index to column mapping.</param>
    private void CreateDenseColumns(LayoutGraph original, LayoutGraph copy, Node[][] matrix, int[] index2Row, int[] index2Column) {
      // create additional dummy nodes in the grid if necessary
      for (int x = 1; x < matrix.Length - 1; x++) {
        Node[] row = matrix[x];
        for (int y = 1; y < row.Length - 1; y++) {
          // Interior slots not occupied by an original node get a point-sized dummy, so every
          // interior position holds a node before ConnectGrid runs.
          if (matrix[x][y] == null) {
            matrix[x][y] = copy.CreateNode();
            matrix[x][y].Layout.SetSize(0.001, 0.001);
            isDummy[matrix[x][y].Index] = true;
          }
        }
      }
      // finding edge intersections in this initial state
      CreateBoundaryNodes(copy, original, matrix, index2Row, index2Column);

      // create bridges
      IMapper<Edge, bool> edge2Horizontal = copy.Context.GetItemData<bool>(zaldaNia_Layout_ShapeNodes_ShapeNodeLayouter_isDummyBridge);
      IMapper<Edge, ArrayList<Intersection>> edge2BridgeNodes = zaldaNia.Utils.Mappers.CreateMapper<Edge, ArrayList<Intersection>>();
      foreach (Edge e in copy.Edges) {
        e.ResetPath();
      }

      IEnumerable<Intersection> intersections = IntersectionFinder.FindIntersections(copy, IntersectionItemTypes.Edge, copy.Edges.ToYList());
      foreach (Intersection i in intersections) {
        Edge e1 = (Edge)i.Item1;
        Edge e2 = (Edge)i.Item2;
        // Crossings are always stored on the horizontal edge of the pair, so each horizontal
        // segment collects every vertical segment that crosses it.
        Edge edgeView = edge2Horizontal[e1] ? e1 : e2;
        ArrayList<Intersection> intersectionList = edge2BridgeNodes[edgeView];
        if (intersectionList == null) {
          intersectionList = new ArrayList<Intersection>();
          edge2BridgeNodes[edgeView] = intersectionList;
        }
        intersectionList.Append(i);
      }

      foreach (Edge currentView in copy.Edges) {
        if (edge2Horizontal[currentView]) {
          ArrayList<Intersection> ints = edge2BridgeNodes[currentView];
          if (ints != null) {
            ints.StableSort(delegate(Intersection o1, Intersection o2) {
              Intersection i1 = o1;
              Intersection i2 = o2;
              PointD p1 = i1.IntersectionPoints[0];
              PointD p2 = i2.IntersectionPoints[0];
              // Crossings are sorted left to right so their order matches the dummy slots filled
              // in the loop below.
              return W3.IEnumerableExtensions.Compare(p1.X, p2.X);
            });

            Node t = currentView.Target;
            Node s = currentView.Source;

            int column;
            int row;
            // Nodes created after the row and column pass have indices past the end of index2Row.
            // This test is therefore the only way to recognise a bridge node here.
            if (t.Index >= index2Row.Length) { //t is a bridge node
              column = index2Column[s.Index];
              row = index2Row[s.Index];
            } else if (s.Index >= index2Row.Length) { // s is a bridge node
              column = -1;
              row = index2Row[t.Index];
            } else { // none of them is a bridge node
              column = Math.Min(index2Column[t.Index], index2Column[s.Index]);
              row = index2Row[t.Index];
            }

            for (int i = 0; i < ints.Size(); i++) {
              PointD intersection = ints.Get(i).IntersectionPoints[0];

              // The +1 skips the border row. The +2 steps past the border column and past the
              // edge's left end, so the i-th crossing, sorted by X, lands in the i-th grid slot to
              // its right. A source that is a bridge node sets column to -1, so the first slot is
              // column 1.
              Node dummyNode = matrix[row + 1][column + i + 2];
              if (!isDummy[dummyNode.Index]) {
                throw new InvalidOperationException("Node should be a dummy node.");
              }
              dummyNode.Layout.SetCenter(intersection.X, intersection.Y);
            }
          }
        }
      }

    }

    /// <summary>
    /// This step is every activity that lead to an extension of the current arrangement to arrange edges to the remaining sides of the current
    /// nodes of the arrangement which do not already have dummy nodes, as discussed previously.
    /// It creates dummy nodes at the boundary of the four targetted sides of the shape and connects them to the original node.
    /// </summary>
    /// <param name="original"></param>
    /// <param name="copy"></param>
    /// <param name="matrix"></param>
    /// <param name="index2Row"></param>
    /// <param name="index2Column"></param>
    private void CreateBoundaryNodes(LayoutGraph original, LayoutGraph copy, Node[][] matrix, int[] index2Row, int[] index2Column) {
      IMapper<Edge, bool> edge2Horizontal = original.Context.GetItemData<bool>(zaldaNia_Layout_ShapeNodes_ShapeNodeLayouter_isDummyBridge);
      RectD bbox = LayoutGraphUtil.GetBounds(copy.Nodes, copy.Edges);
      foreach (Node node in original.Collect_All_Nodes()) {
        if (!isDummy[node.Index]) {
          // A node with no incoming horizontal edge is the first in its row and needs a border
          // node on the left. The right side is the same test with outgoing edges.
          if (NeedsLeftBoundary(node, edge2Horizontal)) {
            double yCoord = node.Layout.CenterY;
            // Border nodes are placed 10 units outside the bounding box of the grid, so they lie
            // beyond every node and segment.
            double xCoord = bbox.X - 10.0;
            Node newNode = CreateDummyNode(original, xCoord, yCoord);
            matrix[index2Row[node.Index] + 1][0] = newNode;
            Edge e = original.CreateEdge(newNode, node);
            edge2Horizontal[e] = true;
            isDummy[newNode.Index] = true;
          }
          if (NeedsRightBoundary(node, edge2Horizontal)) {
            double yCoord = node.Layout.CenterY;
            double xCoord = bbox.GetMaxX() + 10.0;
            Node newNode = CreateDummyNode(original, xCoord, yCoord);
            int index = index2Row[node.Index];
            matrix[index + 1][matrix[index].Length - 1] = newNode;
            Edge e = original.CreateEdge(node, newNode);
            edge2Horizontal[e] = true;
            isDummy[newNode.Index] = true;
          }
          // A node with no incoming vertical edge is the first in its column and gets a border
          // node above. The bottom side is the same test with outgoing edges.
          if (NeedsTopBoundary(node, edge2Horizontal)) {
            double xCoord = node.Layout.CenterX;
            double yCoord = bbox.Y - 10.0;
            Node newNode = CreateDummyNode(original, xCoord, yCoord);
            matrix[0][index2Column[node.Index] + 1] = newNode;
            original.CreateEdge(newNode, node);
            isDummy[newNode.Index] = true;
          }
          if (NeedsBottomBoundary(node, edge2Horizontal)) {
            double xCoord = node.Layout.CenterX;
            double yCoord = bbox.GetMaxY() + 10.0;
            Node newNode = CreateDummyNode(original, xCoord, yCoord);
            int index = index2Column[node.Index];
            matrix[matrix.Length - 1][index + 1] = newNode;
            original.CreateEdge(node, newNode);
            isDummy[newNode.Index] = true;
          }
        }
      }

      int maxWidthIndex = matrix[0].Length - 1;
      int maxHeightIndex = matrix.Length - 1;
      // Create four corners of the grid structure.
      Node corner = CreateDummyNode(original, bbox.X - 10.0, bbox.Y - 10.0);
      matrix[0][0] = corner;
      isDummy[corner.Index] = true;

      corner = CreateDummyNode(original, bbox.GetMaxX() + 10.0, bbox.Y - 10.0);
      matrix[0][maxWidthIndex] = corner;
      isDummy[corner.Index] = true;

      corner = CreateDummyNode(original, bbox.X - 10.0, bbox.GetMaxY() + 10.0);
      matrix[maxHeightIndex][0] = corner;
      isDummy[corner.Index] = true;

      corner = CreateDummyNode(original, bbox.GetMaxX() + 10.0, bbox.GetMaxY() + 10.0);
      matrix[maxHeightIndex][maxWidthIndex] = corner;
      isDummy[corner.Index] = true;
    }

    private bool NeedsLeftBoundary(Node n, IMapper<Edge, bool> edge2Horizontal) {
      foreach (Edge e in n.InEdges) {
        if (edge2Horizontal[e]) {
          return false;
        }
      }
      return true;
    }

    private bool NeedsRightBoundary(Node n, IMapper<Edge, bool> edge2Horizontal) {
      foreach (Edge e in n.OutEdges) {
        if (edge2Horizontal[e]) {
          return false;
        }
      }
      return true;
    }

    private bool NeedsTopBoundary(Node n, IMapper<Edge, bool> edge2Horizontal) {
      foreach (Edge e in n.InEdges) {
        if (!edge2Horizontal[e]) {
          return false;
        }
      }
      return true;
    }

    private bool NeedsBottomBoundary(Node n, IMapper<Edge, bool> edge2Horizontal) {
      foreach (Edge e in n.OutEdges) {
        if (!edge2Horizontal[e]) {
          return false;
        }
      }
      return true;
    }

    private Node CreateDummyNode(LayoutGraph original, double xCoord, double yCoord) {
      Node newNode = original.CreateNode();
      newNode.Layout.SetSize(0.001, 0.001);
      newNode.Layout.SetCenter(xCoord, yCoord);
      return newNode;
    }

    private void ConnectGrid(LayoutGraph g, Node[][] matrix) {
      // All row and column edges are discarded. The grid is rebuilt purely from the matrix, so
      // every matrix slot must be non-null here or the index lookups below fail.
      while (g.Edges.Count > 0) {
        g.Remove(g.Edges.First);
      }

      //initialize the node2Row/node2Column mappings
      index2Row = new int[g.Nodes.Count];
      index2Column = new int[g.Nodes.Count];

      // for each row in the matrix
      for (int i = 0; i < matrix.Length; i++) {
        //for each column in the row
        Node[] row = matrix[i];
        for (int j = 0; j < row.Length; j++) {
          Node node = matrix[i][j];
          index2Row[node.Index] = i;
          index2Column[node.Index] = j;
          // create the connections with the node below
          if (i + 1 < matrix.Length) {
            // Edges always point down or right, so within a row the source lies left of the target
            // and within a column the source lies above it.
            g.CreateEdge(matrix[i][j], matrix[i + 1][j]);
          }
          // create the connection with the node to the right
          if (j + 1 < matrix[i].Length) {
            g.CreateEdge(matrix[i][j], matrix[i][j + 1]);
          }
        }
      }
    }
    #endregion

    #region stage 2

    /// <summary>
    /// Computes the faces of the planar embedding.
    /// </summary>
    /// <param name="rowsColumns">The original rows/columns graph.</param>
    private void ComputeFaces(DenseRowsAndColumns rowsColumns) {
      dartToFace = new DefaultingHashMap<IList<Dart>, FaceCell>();
      faces = new ArrayList<FaceCell>();

      // Cells are the faces between grid lines, so there is one fewer in each direction than grid
      // lines: (rows + 2) - 1 = rows + 1.
      cells = ArrayOps.NewJaggedArray<FaceCell>(rowsColumns.wXCw.Length + 1, rowsColumns.FXCj.Length + 1);

      // for each face of the planar embedding
      foreach (IList<Dart> face in embedding.Faces) {
        // if it is not the outer face
        if (embedding.OuterFace != face) {
          int[] cell = GetCellIndices(face);
          FaceCell cellFace = new FaceCell(face, cell[0], cell[1]);
          cells[cell[0]][cell[1]] = cellFace;
          dartToFace[face] = cellFace;
          faces.Append(cellFace);
        }
      }
    }

    /// <summary>
    /// A face of the grid is bounded by four grid lines. The smallest row and column among its
    /// corners are exactly its cell indices. For example, a face with corners in rows 2 and 3 and
    /// columns 4 and 5 is cell (2, 4).
    /// </summary>
    private int[] GetCellIndices(IList<Dart> darts) {
      int row = int.MaxValue;
      int col = int.MaxValue;
      for (int i = 0; i < darts.Count; i++) {
        Dart dart = darts[i];
        Node source = dart.AssociatedEdge.Source;
        Node target = dart.AssociatedEdge.Target;
        row = Math.Min(row, Math.Min(index2Row[source.Index], index2Row[target.Index]));
        col = Math.Min(col, Math.Min(index2Column[source.Index], index2Column[target.Index]));
      }
      return new int[]{row, col};
    }

    #endregion

    #region stage 3

    private void ComputeSharedBoundaries() {
      source2SharedBoundary = zaldaNia.Utils.Mappers.CreateMapper<Edge, BoundaryEdges>();

      // iterate over all edges
      foreach (Edge e in originalGraph.Edges) {
        // get the path
        ArrayList<FaceCell> path = edgePaths[e];

        // determine the first and last cell
        FaceCell firstCell = path.Get(0);
        FaceCell lastCell = path.Get(path.Size() - 1);

        // determine shared boundaries for the source side
        Edge matchingFirstEdge = GetDualEdge(e.Source, firstCell);
        // The map is keyed by dual edge, so all connections that leave the same node through the
        // same first cell share one BoundaryEdges entry.
        BoundaryEdges data = source2SharedBoundary[matchingFirstEdge];
        if (data == null) {
          data = new BoundaryEdges();
          source2SharedBoundary[matchingFirstEdge] = data;
        }

        // determine shared boundaries for the target side
        Edge matchingLastEdge = GetDualEdge(e.Target, lastCell);
        BoundaryEdges dataLast = source2SharedBoundary[matchingLastEdge];
        if (dataLast == null) {
          dataLast = new BoundaryEdges();
          source2SharedBoundary[matchingLastEdge] = dataLast;
        }

        // if the edge is adjacent to only one cell
        if (path.Size() == 1) {

          // determine whether this is a vertical or horizontal edge
          Node sourceNode = originalToCopy[e.Source];
          Node targetNode = originalToCopy[e.Target];
          // if they are in the same row
          if (index2Row[sourceNode.Index] == index2Row[targetNode.Index]) {
            // then this edge was a horizontal edge, thus the ""virtual path"" is horizontal
            data.HorizontalEdges.Add(e);
            dataLast.HorizontalEdges.Add(e);

          }
          // else, different row
          else {
            // then this edge was a vertical edge, thus the ""virtual path"" is also vertical
            data.VerticalEdges.Add(e);
            dataLast.VerticalEdges.Add(e);
          }

        }
        // else, the edge is adjacent to more cells
        else {
          // if the path from the source node is horizontal
          if (path.Get(1).Row == firstCell.Row) {
            data.HorizontalEdges.Add(e);
          } else {
            data.VerticalEdges.Add(e);
          }

          // if the path from the target node is horizontal
          if (path.Get(path.Size() - 2).Row == lastCell.Row) {
            dataLast.HorizontalEdges.Add(e);
          } else {
            dataLast.VerticalEdges.Add(e);
          }
        }
      }
    }

    private void ComputeWayWidths(LayoutGraph graph) {
      int[] edge2WayWidth = new int[graph.Edges.Count];

      // Go through all edges in the rows/columns layout and determine the number of edges for each cell boundary edge.
      foreach (Edge e in originalGraph.Edges) {
        ArrayList<FaceCell> path = edgePaths[e];
        FaceCell prevCell = null;
        for (int j = 0; j < path.Size(); j++) {
          FaceCell currCell = path.Get(j);
          Edge separatingEdge;
          // The first step is counted on the node-to-cell link of the source. Each later step is
          // counted on the dual edge between consecutive cells, so every boundary the connection
          // passes gains one.
          if (prevCell == null) {
            separatingEdge = GetDualEdge(e.Source, currCell);
          } else {
            separatingEdge = GetConnectingEdge(prevCell.DualNode, currCell.DualNode);
          }
          {
            ++edge2WayWidth[separatingEdge.Index];
            prevCell = currCell;
          }
        }
      }

      // One entry per cell row and per cell column, which is why BRn and cRH shift their index by
      // one.
      maxWidthRows = new int[cells.Length];
      maxWidthColumns = new int[cells[0].Length];
      ComputeMaxWidths(graph, edge2WayWidth, maxWidthRows, maxWidthColumns);
    }

    /// <summary>
    /// Given a graph node <code>n</code> in the original graph, instead of returning a node-adjacent
    /// edge from this method, we return an edge form the dual graph which preserves the original visual planar
    /// embedding structure according to the <code>path</code> map.
    /// </summary>
    /// <param name="node">Graph node for which an edge needed.</param>
    /// <param name="cell">Dual graph node for which an edge should be found.</param>
    /// <returns>Dual graph edge.</returns>
    private Edge GetDualEdge(Node node, FaceCell cell) {
      Node originalDualNode = BMd[node];

      // find an edge from the dual graph that corresponds to the need
      Node nodePlanar = cell.DualNode;
      foreach (Edge e in originalDualNode.OutEdges) {
        if (e.Target == nodePlanar) {
          return e;
        }
      }
      // If no such edge exists, it is an exception since there is no well-defined routing then.
      throw new InvalidOperationException("Dual graph does not contain required connection");
    }

    /// <summary>
    /// Determines the edge between the <code>source</code> and <code>target</code> in the dual graph of the orthogonal rows/columns
    /// representation.
    /// </summary>
    /// <param name="source">The source node in the dual graph of the orthogonal representation.</param>
    /// <param name="target">The target node in the dual graph of the orthogonal representation.</param>
    /// <returns>The common edge between the <code>source</code> and <code>target</code>.</returns>
    private Edge GetConnectingEdge(Node source, Node target) {
      foreach (Edge e in source.Edges) {
        if (e.Opposite(source) == target) {
          return e;
        }
      }
      // If no such edge exists, it is an exception since there is no well-defined routing then.
      throw new InvalidOperationException("Dual graph does not contain required connection");
    }

    private void ComputeMaxWidths(LayoutGraph graph, int[] edge2WayWidth, int[] index2MaxWidthRows, int[] index2MaxWidthColumns) {
      YList<Edge> postponedEdges = new YList<Edge>();
      foreach (Edge e in graph.Edges) {
        int ewr = edge2WayWidth[e.Index];

        // original edge in rows direction
        if (Me7(e)) {
          int row = GetRow(e);
          index2MaxWidthRows[row] = Math.Max(index2MaxWidthRows[row], ewr);
        }
        // original edge in columns direction
        else if (seX(e)) {
          int column = GetColumn(e);
          index2MaxWidthColumns[column] = Math.Max(index2MaxWidthColumns[column], ewr);
        }
          // bridges for crossings
        else if (Ae5(e)) {
          postponedEdges.Add(e);
        }
      }

      // handle remaining edges (bridges introduced for ""virtual"" crossings or dense rows/columns)
      foreach (Edge e in postponedEdges) {
        Edge[] originalEdges = GetBoundaryEdges(e);
        Edge horizontalEdge = originalEdges[0];
        Edge verticalEdge = originalEdges[1];
        BoundaryEdges data = source2SharedBoundary[e];

        if (data.HorizontalEdges.tRP != 0) { // if is not empty
          if (horizontalEdge != null) {
            edge2WayWidth[horizontalEdge.Index] += data.HorizontalEdges.Count;
          } else {
            throw new InvalidOperationException("There is no horizontal edge for the given bridges");
          }
        }
        if (data.VerticalEdges.tRP != 0) {
          if (verticalEdge != null) {
            edge2WayWidth[verticalEdge.Index] += data.VerticalEdges.Count;
          } else {
            throw new InvalidOperationException("There is no vertical edge for the given bridges");
          }
        }
      }
    }

    internal bool Me7(Edge e) {
      return edgeTypes[e.Index] == sOD.NOj;
    }

    internal bool seX(Edge e) {
      return edgeTypes[e.Index] == sOD.wOw;
    }

    internal bool Ae5(Edge e) {
      return edgeTypes[e.Index] == sOD.KOJ;
    }

    private int GetRow(Edge e) {
      return dualNodeToCell[e.Source.Index].Row;
    }

    private int GetColumn(Edge e) {
      return dualNodeToCell[e.Source.Index].Column;
    }

    private Edge[] GetBoundaryEdges(Edge s) {
      Edge[] edges = new Edge[2];
      Node targetNode = s.Target;
      Node copy = dualToOriginal[s.Source];
      Node node = originalToCopy[copy];
      int sourceRow = index2Row[node.Index];
      int sourceColumn = index2Column[node.Index];

      FaceCell dart = dualNodeToCell[targetNode.Index];
      int targetRow = dart.Row;
      int targetColumn = dart.Column;

      // Determine directions starting with above and going clockwise.
      // Above the cell.
      if (sourceRow == targetRow && sourceColumn == targetColumn) {
        edges[0] = GetIncomingRowEdge(targetNode);
        edges[1] = GetIncomingColumnEdge(targetNode);
        return edges;
      }

      // Right of the cell.
      if (sourceRow == targetRow && sourceColumn == targetColumn + 1) {
        edges[0] = GetOutgoingRowEdge(targetNode);
        edges[1] = GetIncomingColumnEdge(targetNode);
        return edges;
      }

      // Below the target cell.
      if (sourceRow == targetRow + 1 && sourceColumn == targetColumn + 1) {
        edges[0] = GetOutgoingRowEdge(targetNode);
        edges[1] = GetOutgoingColumnEdge(targetNode);
        return edges;
      }

      // Left of the target cell.
      if (sourceRow == targetRow + 1 && sourceColumn == targetColumn) {
        edges[0] = GetIncomingRowEdge(targetNode);
        edges[1] = GetOutgoingColumnEdge(targetNode);
        return edges;
      } 
      throw new InvalidOperationException("The node does not belong to the boundary of the cell.");
    }

    private Edge GetIncomingRowEdge(Node v) {
      // iterate over the edges to look for the correct edge
      foreach (Edge e in v.InEdges) {
        if (Me7(e)) {
          return e;
        }
      }
      return null;
    }

    private Edge GetOutgoingRowEdge(Node v) {
      foreach (Edge e in v.OutEdges) {
        if (Me7(e)) {
          return e;
        }
      }
      return null;
    }

    private Edge GetOutgoingColumnEdge(Node v) {
      foreach (Edge e in v.OutEdges) {
        if (seX(e)) {
          return e;
        }
      }
      return null;
    }

    private Edge GetIncomingColumnEdge(Node v) {
      foreach (Edge e in v.InEdges) {
        if (seX(e)) {
          return e;
        }
      }
      return null;
    }

    #endregion

    #region stage 4


    private void ComputeEdgePaths() {
      foreach (Edge e in originalGraph.Edges) {
        ArrayList<FaceCell> firstToSecondCell = new ArrayList<FaceCell>();
        ArrayList<FaceCell> secondToFirstCell = new ArrayList<FaceCell>();

        TraceEdgePath(e, firstToSecondCell, secondToFirstCell);

        // merge paths from both sides
        ArrayList<FaceCell> finalPath = MergePaths(firstToSecondCell, secondToFirstCell);
        // remove duplicities from the final path that may arise
        finalPath = RemoveDuplicates(finalPath);


        // remember final path
        edgePaths[e] = finalPath;
      }
    }

    /// <summary>
    /// Starting from the source node, finds all cells of the planar embedding that are crossed by this edge by walking along its bends.
    /// </summary>
    /// <param name="e">Source edge</param>
    /// <param name="firstToSecondCell">First path segment found in the planar embedding</param>
    /// <param name="secondToFirstCell">Second path segment found in the planar embedding</param>
    private void TraceEdgePath(Edge e, ArrayList<FaceCell> firstToSecondCell, ArrayList<FaceCell> secondToFirstCell) {

      // The first point is the start of the connection and the following points are its bends up
      // to the end. At least two points are required, because index 1 is read unconditionally.
      PointD[] exteriorBends = GraphPathHelpers.GetPathPoints(e);

      PointD currentPoint = exteriorBends[0];

      // determine the first cell
      int exteriorBendsIdx = 1;

      // The starting cell is chosen by the direction from the source's grid node toward the first
      // bend, so it is fixed before any crossing is found.
      FaceCell firstEnclosingCell = FindFaceInDirection(originalToCopy[e.Source], exteriorBends[1]);
      LXCQ intersection = null;
      while (exteriorBendsIdx < exteriorBends.Length) {
        PointD currentTarget = exteriorBends[exteriorBendsIdx];

        firstEnclosingCell = GetNextFace(intersection, currentTarget, firstEnclosingCell);

        // Determine the preceding face since we need to go all the way to the intersections.
        while (!currentPoint.Equals(currentTarget)) {
          // find the next intersection along the path
          intersection = FindNextIntersection(currentPoint, currentTarget, firstEnclosingCell);

          // If there is an intersection ...
          if (intersection != null) {

            // Get the intersecting edge
            Edge tmpEdge = intersection.zXCi;

            // If the intersections touches at an edge but does not pass through it.
            if (intersection.cXCS.Length == 1) {
              // Add the current cell to the path for both the source->target and target->source direction.
              firstToSecondCell.Append(firstEnclosingCell);
              secondToFirstCell.Append(firstEnclosingCell);

              // Move to the intersection.
              currentPoint = intersection.cXCS[0];

              // Determine to the next cell to be traversed, i.e. the one across the edge.
              firstEnclosingCell = dartToFace[ye3(tmpEdge, firstEnclosingCell).OppositeDart.Face];

              // If the intersection truly cuts an edge.
            } else if (intersection.cXCS.Length == 2) {
              // Determine the order of appearance of the edge "tmpEdge" and the current edge "e".
              AddCrossedFaces(currentPoint, currentTarget, firstToSecondCell, secondToFirstCell, tmpEdge);
              currentPoint = intersection.cXCS[1];
              firstEnclosingCell = GetNextFace(intersection, currentTarget, firstEnclosingCell);
            }

          } else {
            // Add the current cell to the path for both the source->target and target->source direction.
            firstToSecondCell.Append(firstEnclosingCell);
            secondToFirstCell.Append(firstEnclosingCell);

            currentPoint = currentTarget;
          }
        }
        // Finally, move to the next edge bend.
        ++exteriorBendsIdx;
      }
    }

    /// <summary>
    /// Finds the face which lies in the direction of the vector from node's center to the given point.
    /// 
    /// Given point is assumed to be on the side rectangle of the node.
    /// </summary>
    /// <param name="n">Node from which the face should be determined.</param>
    /// <param name="p">The second point defining direction of the returned face.</param>
    /// <returns>Face lying in the specified direction.</returns>
    private FaceCell FindFaceInDirection(Node n, PointD p) {
      PointD center = n.Layout.Center;
      // get darts originating from the current node
      Dart dart = embedding.GetOutgoingDarts(n)[0];
      Dart firstDart = dart;
      // We find the first dart in clock-wise order that separates the true direction
      // from the rest and therefore, determines the face that we wanted.
      Dart secondDart = embedding.GetCyclicPrevious(dart);

      do {
        Node target = GetOppositeNode(n, firstDart);
        Node target1 = GetOppositeNode(n, secondDart);

        PointD p1 = target.Layout.Center;
        PointD p2 = target1.Layout.Center;

        // The face of firstDart is taken when p lies in the wedge between the neighbor reached by
        // firstDart and the neighbor reached by the previous dart.
        if (veA(center, p1, p, p2)) {
          return dartToFace[firstDart.Face];
        }

        // switch both darts
        Dart tmp = secondDart;
        firstDart = secondDart;
        secondDart = embedding.GetCyclicPrevious(tmp);
      } while (firstDart != dart);
      // Reached only when no wedge matched, after a full turn around the node.
      return null;
    }

    private Node GetOppositeNode(Node source, Dart dart) {
      Edge e = dart.AssociatedEdge;
      return e.Opposite(source);
    }

    internal bool veA(PointD A, PointD B, PointD C, PointD D) {
      int d1 = Orientation(A, B, D);
      int d2 = Orientation(A, B, C);
      int d3 = Orientation(A, C, D);
      // Wedge test around apex A. It checks whether C lies in the angle swept from ray A->B to ray
      // A->D, taking the orientation of B and D as the reference. Ties are included on one side
      // only, so a direction along a dart belongs to exactly one of two neighboring faces.
      return (d1 < 0) ? ((d2 <= 0) && (d3 < 0)) : ((d2 > 0) && (d3 >= 0));
    }

    /// <summary>
    /// Determines whether the given point <code>p1</code> determines that the
    /// next face <code>f1</code> should be a given boundary face.
    /// 
    /// In such a case, face <code>f1</code> is returned. Otherwise, the opposite face
    /// is returned according to the edge <code>e1</code> to be removed from the
    /// intersection object <code>i1</code>.
    /// </summary>
    /// <param name="intersection">Current intersection.</param>
    /// <param name="p1">Point determining the next face.</param>
    /// <param name="f1">Face where we are currently.</param>
    /// <returns>The next face.</returns>
    private FaceCell GetNextFace(LXCQ intersection, PointD p1, FaceCell f1) {
      // if there is no current intersection, return the current face
      if (intersection == null) {
        return f1;
      }

      PointD[] points = intersection.cXCS;
      Edge e1 = intersection.zXCi;

      // if the intersection touches at an edge but does not pass through it.
      if (points.Length == 1) {
        // determine opposite face
        return dartToFace[ye3(e1, f1).OppositeDart.Face];

        // If the intersection truly cuts an edge.
      } else {
        PointD p2 = points[1];

        // if the intersection point lies in an one of the edge's end,
        // the search for the next face has to circumvent the edge end
        // to the position where we came from
        if (p2.Equals(e1.Source.Layout.Center)) {
          // find the face again, there can be two edges that match
          return FindFaceInDirection(e1.Source, p1);
        }
        if (p2.Equals(e1.Target.Layout.Center)) {
          // find the face again
          return FindFaceInDirection(e1.Target, p1);
        }

        // Determine the direction of the triangle p1, p2, and p3 where p3 is the edge
        // bend from which "next" leads to. If the result is negative, the point derives the face to the right,
        // otherwise to the left.

        int d1 = Orientation(points[0], p2, p1);
        return GetFaceAcrossEdge(e1, intersection, d1);
      }
    }


    /// <summary>
    /// Maps the edge <code>e</code> to the corresponding dart that borders the side of the face that was also touched by
    /// the path from source.
    /// </summary>
    /// <param name="e">Edge </param>
    /// <param name="f"></param>
    /// <returns></returns>
    internal Dart ye3(Edge e, FaceCell f) {
      // get the darts
      Dart[] originalDarts = embedding.GetDarts(e);
      // if it is a different face than the current one
      if (originalDarts[0].Face != f.Darts) {
        return originalDarts[1];
      } else {
        return originalDarts[0];
      }
    }

    /// <summary>
    /// Determines the next face given the touched edge and the point order from the intersection.
    /// <code>currentEdge</code> is the touched edge in a face from the planar embedding. The parameter
    /// <code>direction</code> determines the side of the edge on which the path continues.
    /// </summary>
    /// <param name="currentEdge"></param>
    /// <param name="intersection"></param>
    /// <param name="direction"></param>
    /// <returns></returns>
    private FaceCell GetFaceAcrossEdge(Edge currentEdge, LXCQ intersection, int direction) {
      // A zero orientation means the target lies on the edge's line. The face of the
      // source-to-target dart is then used.
      if (direction == 0) {
        Dart d = GetForwardDart(currentEdge);
        return GetFace(d);
      }
      PointD sourceCenter = currentEdge.Source.Layout.Center;
      PointD targetCenter = currentEdge.Target.Layout.Center;
      Dart originalDart = GetForwardDart(currentEdge);
      // we check order of the edges in the intersection points array with respect to the edge order
      // given by the comparison of the source/target point of e.
      // If order is not the same then get an original dart of another face.
      if (xeR(sourceCenter, targetCenter) != xeR(intersection.cXCS[0], intersection.cXCS[1])) {
        originalDart = originalDart.OppositeDart;
      }

      // For the second point in the intersection, get the opposite dart.
      if (direction == 1) {
        originalDart = originalDart.OppositeDart;
      }


      return GetFace(originalDart);
    }

    private FaceCell GetFace(Dart d) {
      return GetCell(d.Face);
    }

    private FaceCell GetCell(IList<Dart> face) {
      return dartToFace[face];
    }

    private Dart GetForwardDart(Edge e) {
      Dart[] darts = embedding.GetDarts(e);

      // Select a dart directed from source to target. We don't care which one is taken as
      // result since there must be two darts in that direction, one turned ""right"" and the other ""left""
      // of edge e.
      if (!darts[0].Reversed) {
        // The dart that is not reversed runs from the edge's source to its target.
        return darts[0];
      } else {
        return darts[1];
      }
    }

    internal bool xeR(PointD A, PointD B) {
      return IsLessByX(A, B);
    }

    /// <summary>
    /// This method determines whether there is an intersection between path between points <code>p1</code> and <code>p2</code>
    /// and some edge from face <code>face</code>. It returns the intersection object if there is such an intersection point.
    /// </summary>
    /// <param name="p1"></param>
    /// <param name="p2"></param>
    /// <param name="face"></param>
    /// <returns></returns>
    private LXCQ FindNextIntersection(PointD p1, PointD p2, FaceCell face) {
      // current closest distance
      Edge tmpEdge = null;
      PointD[] closestIntersection = new PointD[0];

      // determine the edges
      foreach (Edge segmentsOfFace in face.GetEdges()) {
        // get points of the current edge
        PointD e1 = segmentsOfFace.Source.Layout.Center;
        PointD e2 = segmentsOfFace.Target.Layout.Center;

        // Determine the intersections of the paths.
        PointD[] points = veM(p1, p2, e1, e2);

        // if there is exactly one intersection.
        if (points.Length == 1) {
          PointD p = points[0];

          // Determine the distance between the points
          double dst = SquaredDistance(p1, p);
          // Hits within 1e-6 of the start point are skipped. Otherwise the intersection just
          // reached would be found again and the walk would stop advancing. Of the remaining hits,
          // the nearest one wins.
          if (dst > 1e-6 && (closestIntersection.Length == 0 || dst < SquaredDistance(p1, closestIntersection[0]))) {
            tmpEdge = segmentsOfFace;
            closestIntersection = points;
          }
          // else if there are two intersections. This can't happen in such layouts, since we there is no edge that contains another edge.
        } else if (points.Length == 2) {
          // An overlap with a face edge is returned at once, ahead of any nearer single-point hit.
          return new LXCQ(segmentsOfFace, points);
        }
      }
      if (tmpEdge != null) {
        return new LXCQ(tmpEdge, closestIntersection);
      }
      return null;
    }

    /// <summary>
    /// Returns no points if the segments are disjoint, one point if they cross or touch, and two
    /// points if they overlap along a common line. In the last case the two points are ordered
    /// starting from the p1 side.
    /// </summary>
    internal PointD[] veM(PointD p1, PointD p2, PointD p3, PointD p4) {
      // Order the end points of both segments by their X-coordinate
      PointD fsA = IsLessByX(p1, p2) ? p1 : p2;
      PointD fsB = IsLessByX(p1, p2) ? p2 : p1;
      PointD sndA = IsLessByX(p3, p4) ? p3 : p4;
      PointD sndB = IsLessByX(p3, p4) ? p4 : p3;

      // Like above but considers the Y-coordinate

      PointD fsAY = IsLessByY(p1, p2) ? p1 : p2;
      PointD fsBY = IsLessByY(p1, p2) ? p2 : p1;
      PointD sndAY = IsLessByY(p3, p4) ? p3 : p4;
      PointD sndBY = IsLessByY(p3, p4) ? p4 : p3;

      // Determine the intersection of the two lines going through both pairs of points.
      PointD? intersection = zaldaNia.Geometry.GeometryUtilities.GetLineLineIntersection(fsA, fsB, sndA, sndB);

      // if the two segments lie on a common line
      if (AreCollinear(fsA, fsB, sndA, sndB)) {
        // If the four points are collinear, we may determine the intersection point as follows:
        // Determine the inner points of the path p1-p2 and p3-p4.
        double maxX = Math.Max(fsA.X, sndA.X);
        double maxY = Math.Max(fsAY.Y, sndAY.Y);
        double minX = Math.Min(fsB.X, sndB.X);
        double minY = Math.Min(fsBY.Y, sndBY.Y);

        PointD aEB = IsLessByX(sndA, fsA) ? fsA : sndA;
        PointD aEBXY = IsLessByX(fsB, sndB) ? fsB : sndB;

        // if too far apart
        if (minX < maxX || minY < maxY) {
          return new PointD[0];
        }

        // If they overlap in exactly one point.
        if (maxX == minX && maxY == minY) {
          return new PointD[]{new PointD(maxX, maxY)};
        }

        // If they overlap in more points. This should be impossible in
        // arrangements such as rows and columns since it would mean that the intersection point
        // lies on the interior of the line segment.
        if (fsA == p1) { // use p1 point
          return new PointD[]{aEB, aEBXY};
        }
        return new PointD[]{aEBXY, aEB};
      }

      // if the two lines intersect
      if (intersection != null) {
        // if the intersection point lies outside of one of the segments
        if (IsOutsideSegments(intersection.Value, fsA, fsB, sndA, sndB, fsAY, fsBY, sndAY, sndBY)) {
          return new PointD[0];
        } else {
          // return the point
          return new PointD[]{intersection.Value};
        }
        // if the two lines do not intersect
      } else {
        return new PointD[0];
      }
    }

    private bool IsLessByX(PointD A, PointD B) {
      // Lexicographic order by X, then by Y, so vertical segments also get a defined first end.
      return A.X < B.X || (A.X == B.X && A.Y < B.Y);
    }

    private bool IsLessByY(PointD A, PointD B) {
      return A.Y < B.Y || (A.Y == B.Y && A.X < B.X);
    }

    private bool AreCollinear(PointD p1, PointD p2, PointD p3, PointD p4) {
      return IsCollinear(p1, p2, p3) && IsCollinear(p1, p2, p4);
    }

    private static bool IsCollinear(PointD p1, PointD p2, PointD p3) {
      return Orientation(p1, p2, p3) == 0;
    }

    private bool IsOutsideSegments(PointD intersectionPoint, PointD X1, PointD X2, PointD X3, PointD X4, PointD X1Y, PointD X2Y, PointD X3Y, PointD X4Y) {
      // A tolerance of 0.001 on each bound lets crossings that fall exactly on a segment end,
      // within rounding, still count as inside.
      return intersectionPoint.X < X1.X - 0.001
  || X2.X < intersectionPoint.X - 0.001
  || intersectionPoint.Y < X1Y.Y - 0.001
  || X2Y.Y < intersectionPoint.Y - 0.001
  || intersectionPoint.X < X3.X - 0.001
  || X4.X < intersectionPoint.X - 0.001
  || intersectionPoint.Y < X3Y.Y - 0.001
  || X4Y.Y < intersectionPoint.Y - 0.001;
    }

    private static double SquaredDistance(PointD a, PointD b) {
      return (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);
    }

    /// <summary>
    /// Adds the two faces on both sides of the crossed edge <code>temporaryEdge</code> to the paths
    /// <code>toFirst</code> and <code>fromFirst</code>, in the order given by the side of the path on which
    /// the neighboring node lies.
    /// </summary>
    /// <param name="targetPoint"></param>
    /// <param name="sourcePoint"></param>
    /// <param name="toFirst"></param>
    /// <param name="fromFirst"></param>
    /// <param name="temporaryEdge"></param>
    private void AddCrossedFaces(PointD targetPoint, PointD sourcePoint, ArrayList<FaceCell> toFirst, ArrayList<FaceCell> fromFirst, Edge temporaryEdge) {
      Dart[] dts = embedding.GetDarts(temporaryEdge);

      // We determine the orientation of the triangle d_j, d_next, c, where "c" is the tmpEdgeSourceNode,
      // and darts of the temporaryEdge edge "tmpEdge" as follows:
      // Get next edge and then get node of the edge that differs from source/target nodes of the temporaryEdge edge.
      Edge pom = embedding.GetCyclicNext(dts[0]).AssociatedEdge;
      // Takes the endpoint of the next edge in the cyclic order that is not an end of the crossed
      // edge. Its side of the path decides which face comes first.
      Node copy = pom.Source != temporaryEdge.Source && pom.Source != temporaryEdge.Target ? pom.Source : pom.Target;

      if (Orientation(sourcePoint, targetPoint, copy.Layout.Center) < 0)
      {
        fromFirst.Append(dartToFace[dts[0].Face]);
        toFirst.Append(dartToFace[dts[1].Face]);
      } else {
        toFirst.Append(dartToFace[dts[0].Face]);
        fromFirst.Append(dartToFace[dts[1].Face]);
      }
    }

    /// <summary>
    /// Merges the two paths of the cells containing the edge path.
    /// 
    /// If paths are different it is necessary to determine the right order
    /// of elements in the final path.
    /// </summary>
    /// <param name="firstToSecondPath">The from first to second node.</param>
    /// <param name="secondToFirstPath">The from second to first node.</param>
    /// <returns>Merged path without duplicities.</returns>
    private ArrayList<FaceCell> MergePaths(ArrayList<FaceCell> firstToSecondPath, ArrayList<FaceCell> secondToFirstPath) {
      ArrayList<FaceCell> mergedPath = new ArrayList<FaceCell>();
      // if paths are different

      int differenceStart = -1;
      // The second path is indexed at the same positions, so it must be at least as long as the
      // first.
      for (int i = 0; i < firstToSecondPath.Size(); i++) {
        // if they are different
        FaceCell fromFirst = firstToSecondPath.Get(i);
        FaceCell fromSecond = secondToFirstPath.Get(i);
        if (fromFirst != fromSecond) {
          //then find closest nodes that are the same in both paths both directions
          differenceStart = i;

          // Skips ahead to the next position where both paths agree again. The positions in
          // between form one differing stretch.
          while ((fromFirst != fromSecond) && (i < firstToSecondPath.Size())) {
            fromFirst = firstToSecondPath.Get(i);
            fromSecond = secondToFirstPath.Get(i);
            ++i;
          }

          bool fsYOrder = IsFirstPathOrder(firstToSecondPath, secondToFirstPath, differenceStart, i - 1);

          // add difference to the second list
          for (int j = differenceStart; j < i; j++) {
            // A whole differing stretch is taken from a single path, so cells from the two walks
            // are never interleaved.
            mergedPath.Append(fsYOrder ? firstToSecondPath.Get(j) : secondToFirstPath.Get(j));
          }

          // add the closest same node
          if (i < firstToSecondPath.Size()) {
            mergedPath.Append(firstToSecondPath.Get(i));
          }
        } else {
          // add common node to the destination list
          mergedPath.Append(fromFirst);
        }
      }

      // create new path without duplicated nodes
      ArrayList<FaceCell> result = new ArrayList<FaceCell>();
      for (int i = 0; i < mergedPath.Size(); i++) {
        FaceCell node = mergedPath.Get(i);
        // Collapses runs of the same cell that the merge produces at the boundaries between
        // stretches.
        if (result.IsEmpty() || result.Get(result.Size() - 1) != node) {
          result.Append(node);
        }
      }
      return result;
    }

    /// <summary>
    /// Determines the order of appearance of cells on the path <code>firstToSecondPath</code>.
    /// </summary>
    /// <param name="firstToSecondPath"></param>
    /// <param name="secondToFirstPath"></param>
    /// <param name="lowerBound"></param>
    /// <param name="upperBound"></param>
    /// <returns></returns>
    private bool IsFirstPathOrder(ArrayList<FaceCell> firstToSecondPath, ArrayList<FaceCell> secondToFirstPath, int lowerBound, int upperBound) {
      sbyte EQUAL = 0;
      sbyte FST = 1;
      sbyte SND = 2;
      sbyte direction = EQUAL;

      // first check up the path, because the current and last shared node should be closer
      if (upperBound + 1 < firstToSecondPath.Size()) {
        FaceCell uv = firstToSecondPath.Get(upperBound + 1);
        FaceCell v = firstToSecondPath.Get(upperBound);
        FaceCell w = secondToFirstPath.Get(upperBound);

        // if next cell is the same
        if (uv == v) {
          return true;
          // if next node is the same as other second node
        } else if (uv == w) {
          return false;
          // else the cell on path defines the area
        } else if (AreNeighbors(uv, v)) {
          direction = FST;
        } else if (AreNeighbors(uv, w)) {
          direction = SND;
        }
      }

      // then down the path from the last common cell,
      // but only if there is no result from the upper path!
      if (lowerBound - 1 >= 0) {
        FaceCell uv = firstToSecondPath.Get(lowerBound - 1);
        FaceCell v = firstToSecondPath.Get(lowerBound);
        FaceCell w = secondToFirstPath.Get(lowerBound);

        // if next cell is the same
        if (uv == v) {
          return true;
          // if next cell is the same as other N node
        } else if (uv == w) {
          return false;
        } else {
          // else the cell on path defines the area
          if (direction == EQUAL) {
            if (AreNeighbors(uv, v)) {
              direction = FST;
            } else if (AreNeighbors(uv, w)) {

              direction = SND;
            }
          }
        }
      }

      //default
      return !(direction == SND);
    }

    /// <summary>
    /// Removes all duplicated elements from the list according to their references.
    /// </summary>
    /// <param name="container">The list of darts.</param>
    /// <returns>
    /// Non-duplicated list of darts.
    /// 
    /// The method returns the same object of no duplicated element was found.
    /// </returns>
    private ArrayList<FaceCell> RemoveDuplicates(ArrayList<FaceCell> container) {
      // the same value of index associated
      Myk<FaceCell, int> occupied = new Myk<FaceCell, int>();
      bool[] keeps = new bool[container.Size()];
      bool dpl = false;

      for (int i = 0; i < container.Size(); i++) {
        FaceCell node = container.Get(i);
        int previousIndex;
        // try to add node to the set
        if (!occupied.TryGetValue(node, out previousIndex))
        {
          occupied[node] = i;
          keeps[i] = true;
        } else {
          // existing node found, the current occurrence is not kept
          for (int j = previousIndex; j < i; j++) {
            keeps[i] = false;
          }
          dpl = true;
        }
      }
      if (!dpl) {
        return container;
      }

      ArrayList<FaceCell> result = new ArrayList<FaceCell>();
      for (int i = 0; i < container.Size(); i++) {
        if (keeps[i]) {
          result.Append(container.Get(i));
        }
      }
      return result;
    }

    /// <summary>
    /// Determines whether face <code>af</code> is the opposite face as seen from <code>bf</code>.
    /// 
    /// The method computes all edges of <code>af</code> and for each one of them it finds
    /// the face on its opposite dart and returns the result of this check with the face <code>bf</code>.
    /// </summary>
    /// <param name="af"></param>
    /// <param name="bf"></param>
    /// <returns>
    /// True if the faces are neighbors, false otherwise.
    /// </returns>
    private bool AreNeighbors(FaceCell af, FaceCell bf) {
      IList<Dart> darts = af.Darts;
      for (int q = 0; q < darts.Count; q++) {
        Dart od = darts[q].OppositeDart;
        FaceCell face = dartToFace[od.Face];
        // if the opposite face has been found
        if (face == bf) {
          return true;
        }
      }

      return false;
    }
    #endregion

    #region stage 5

    /// <summary>
    /// Places the center of each cell at the average of the end points of its boundary edges.
    /// </summary>
    private void ComputeCellCenters() {
      using (List<FaceCell>.Enumerator enumerator = faces.L3U()) {
        while (enumerator.MoveNext()) {
          FaceCell cell = enumerator.Current;
          double sumX = 0;
          double sumY = 0;
          double count = 0;
          foreach (Edge e in cell.GetEdges()) {
            PointD p = e.Source.Layout.Center;
            sumX += p.X;
            sumY += p.Y;
            p = e.Target.Layout.Center;
            sumX += p.X;
            sumY += p.Y;
            count += 2;
          }
          cell.Center = new PointD(sumX / count, sumY / count);
        }
      }
    }

    /// <summary>
    /// Creates the dual graph that has a node for each cell and for each original node.
    /// Neighboring cells are connected in row and column direction and each original node
    /// is connected to the first and last cell of the paths of its edges.
    /// </summary>
    /// <returns>The dual graph.</returns>
    private LayoutGraph CreateDualGraph() {
      LayoutGraph dualGraph = new LayoutGraph();
      // Cell nodes are created first, so a cell's dual node index equals its position in row-major
      // order. The array also covers the original-node dual nodes created afterwards, which map to
      // null.
      dualNodeToCell = new FaceCell[cells.Length * cells[0].Length + originalGraph.Nodes.Count];
      dualToOriginal = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();

      // create a node for each cell
      for (int i = 0; i < cells.Length; i++) {
        for (int j = 0; j < cells[0].Length; j++) {
          FaceCell cell = cells[i][j];
          Node dualNode = dualGraph.CreateNode(1, 1);
          cell.DualNode = dualNode;
          dualNodeToCell[dualNode.Index] = cell;
          dualNode.Layout.SetCenter(cell.Center.X, cell.Center.Y);
        }
      }

      // Upper bound for dual edge indices: two node-to-cell edges per connection plus at most two
      // neighbor edges per cell.
      int edgeCount = originalGraph.Edges.Count * 2 + cells.Length * cells[0].Length * 2;
      edgeTypes = new sOD[edgeCount];

      // connect neighboring cells
      for (int i = 0; i < cells.Length; i++) {
        for (int j = 0; j < cells[0].Length; j++) {
          if (i + 1 < cells.Length) {
            Edge rowEdge = dualGraph.CreateEdge(cells[i][j].DualNode, cells[i + 1][j].DualNode);
            // Vertical neighbors are tagged NOj and horizontal neighbors wOw. The tag is the only
            // way ComputeMaxWidths tells the directions apart.
            edgeTypes[rowEdge.Index] = sOD.NOj;
          }
          if (j + 1 < cells[0].Length) {
            Edge columnEdge = dualGraph.CreateEdge(cells[i][j].DualNode, cells[i][j + 1].DualNode);
            edgeTypes[columnEdge.Index] = sOD.wOw;
          }
        }
      }

      // create a node for each original node
      BMd = zaldaNia.Utils.Mappers.CreateMapper<Node, Node>();
      foreach (Node node in originalGraph.Nodes) {
        Node dualNode = dualGraph.CreateNode(1, 1);
        BMd[node] = dualNode;
        dualToOriginal[dualNode] = node;
        dualNode.Layout.SetCenter(node.Layout.Center.X, node.Layout.Center.Y);
      }

      // connect the original nodes with the end cells of their edge paths
      addedDualEdges = new YList<Edge>();
      foreach (Edge e in originalGraph.Edges) {
        Node sourceDual = BMd[e.Source];
        Node targetDual = BMd[e.Target];
        // Both ends of each connection get a link to the cell at that end of its path. Connections
        // that start in the same cell from the same node share one link.
        VeU(dualGraph, e, sourceDual, true);
        VeU(dualGraph, e, targetDual, false);
      }
      return dualGraph;
    }

    /// <summary>
    /// Returns the edge of the dual graph that connects the node <code>v</code> with the first or last
    /// cell of the path of edge <code>e</code>. If there is no such edge yet, it is created.
    /// </summary>
    /// <param name="graph">The dual graph.</param>
    /// <param name="e">The original edge.</param>
    /// <param name="v">Dual graph node of an end of <code>e</code>.</param>
    /// <param name="start">Whether the first or the last cell of the path is used.</param>
    /// <returns>Dual graph edge.</returns>
    internal Edge VeU(LayoutGraph graph, Edge e, Node v, bool start) {
      ArrayList<FaceCell> path = edgePaths[e];
      FaceCell cell = start ? path.Get(0) : path.Get(path.Size() - 1);

      // find an edge from the dual graph that corresponds to the need
      Node nodePlanar = cell.DualNode;
      Edge result = null;
      // An existing link from this node to the cell is reused, so shared boundaries accumulate on
      // a single dual edge.
      foreach (Edge v1 in v.OutEdges) {
        if (v1.Target == nodePlanar) {
          result = v1;
          break;
        }
      }

      if (result == null) {
        // Create the new edge.
        result = graph.CreateEdge(v, nodePlanar);
        // mark it as a connection between a node and a cell
        edgeTypes[result.Index] = sOD.KOJ;
        addedDualEdges.Add(result);

      }
      return result;
    }


    internal void Aen() {
      // rows
      double[] yCoords = new double[maxWidthRows.Length];
      // columns
      double[] xCoords = new double[maxWidthColumns.Length];

      ComputeBoundaryCoordinates(yCoords, xCoords);
      AssignCellCenters(yCoords, xCoords);

      // route the edges through the centers of the cells on their paths
      foreach (Edge e in originalGraph.Edges) {
        ArrayList<FaceCell> path = edgePaths[e];
        // The previous bends are dropped and the path is rebuilt with one bend per cell center,
        // from the source end to the target end.
        e.ClearBends();
        for (int i = 0; i < path.Size(); i++) {
          PointD cntr = path.Get(i).Center;
          e.AddBend(cntr.X, cntr.Y, null, RelativePosition.After);
        }
      }

      // for all nodes newly added connections to dual nodes
      foreach (Edge dual in addedDualEdges) {
        FaceCell dualNode = dualNodeToCell[dual.Target.Index];
        BoundaryEdges xEnd = source2SharedBoundary[dual];
        if (xEnd != null) {
          YList<Edge> paths = xEnd.VerticalEdges;
          YList<Edge> paths1 = xEnd.HorizontalEdges;

          // compute positions
          AddBoundaryBends(xCoords, dual, dualNode, paths, true);
          AddBoundaryBends(yCoords, dual, dualNode, paths1, false);
        }

      }
    }

    /// <summary>
    /// A connection gets a boundary bend only on the side whose dual node is the source of this
    /// link. The other end is left unchanged.
    /// </summary>
    private void AddBoundaryBends(double[] coordinates, Edge dual, FaceCell dualNode, YList<Edge> paths, bool isHorizontal) {
      foreach (Edge originalEdge in paths) {
        Node sourceDual = BMd[originalEdge.Source];
        Node targetDual = BMd[originalEdge.Target];
        // if it is the correct side of the boundary, then adjust
        if (sourceDual == dual.Source) {
          // adjust edge source
          PointD coord = isHorizontal
                        ? new PointD(coordinates[dualNode.Column], originalEdge.Source.Layout.CenterY)
                        : new PointD(originalEdge.Source.Layout.CenterX, coordinates[dualNode.Row]);
          // Inserted before the first bend, so the boundary bend lies between the source and the
          // first cell center.
          originalEdge.AddBend(coord.X, coord.Y, originalEdge.Bends.First, RelativePosition.Before);
        } else if (targetDual == dual.Source) {
          // adjust edge target
          PointD coord = isHorizontal
                        ? new PointD(coordinates[dualNode.Column], originalEdge.Target.Layout.CenterY)
                        : new PointD(originalEdge.Target.Layout.CenterX, coordinates[dualNode.Row]);


          // Appended after the last bend, so the boundary bend lies between the last cell center
          // and the target.
          originalEdge.AddBend(coord.X, coord.Y, null, RelativePosition.After);
        }
      }
    }

    private void ComputeBoundaryCoordinates(double[] yCoords, double[] xCoords) {
      YList<Node>[] rows = rowsAndColumns.wXCw;
      for (int i = 0; i < rows.Length - 1; i++) {
        Node n = rows[i].First;
        Node m = rows[i + 1].First;
        // An inner grid line lies halfway between the first nodes of adjacent rows. Example: rows
        // centered at 100 and 160 give a line at 130.
        yCoords[i + 1] = (n.Layout.CenterY + m.Layout.CenterY) / 2.0;
      }
      Node first = rows[0].First;
      // The outer line sits half the node height plus half the top band width from the first row's
      // center. Example: center 100, height 30 and BRn(-1) = 40 give 100 - 35 = 65.
      yCoords[0] = first.Layout.CenterY - (first.Layout.Height + BRn(-1)) / 2.0;
      first = rows[rows.Length - 1].First;
      yCoords[yCoords.Length - 1] = first.Layout.CenterY + (first.Layout.Height + BRn(rows.Length - 1)) / 2.0;

      YList<Node>[] columns = rowsAndColumns.FXCj;
      for (int i = 0; i < columns.Length - 1; i++) {
        Node n = columns[i].First;
        Node m = columns[i + 1].First;
        xCoords[i + 1] = (n.Layout.CenterX + m.Layout.CenterX) / 2.0;
      }

      first = columns[0].First;
      xCoords[0] = first.Layout.CenterX - (first.Layout.Width + cRH(-1)) / 2.0;
      first = columns[columns.Length - 1].First;
      xCoords[xCoords.Length - 1] = first.Layout.CenterX + (first.Layout.Width + cRH(columns.Length - 1)) / 2.0;
    }

    private void AssignCellCenters(double[] yCoords, double[] xCoords) {
      using (List<FaceCell>.Enumerator enumerator = faces.L3U()) {
        while (enumerator.MoveNext()) {
          FaceCell cell = enumerator.Current;
          // After layout, each cell center moves onto the grid line coordinates for its row and
          // column.
          cell.Center = new PointD(xCoords[cell.Column], yCoords[cell.Row]);
        }
      }
    }

    #endregion

    private static int Orientation(PointD p1, PointD p2, PointD p3) {
      return GetRelativePosition(p1.X, p1.Y, p2.X, p2.Y, p3.X, p3.Y);
    }

    /// <summary>
    /// Determines the position of point C relative to the directed line through A and B.
    /// Returns 0 if C lies on the line, otherwise -1 or 1 depending on the side of the line.
    /// </summary>
    private static int GetRelativePosition(double Ax, double Ay, double Bx, double By, double Cx, double Cy) {
      // Shifts B and C so A is the origin, then takes the 2D cross product C x B. A magnitude
      // below 0.00001 counts as collinear. A negative product gives 1 and a positive one gives -1.
      // Example: A(0,0), B(1,0), C(0,1) gives 0*0 - 1*1 = -1, so the result is 1.
      Cx -= Ax; Cy -= Ay;
      Bx -= Ax; By -= Ay;
      double EDS = Cx * By - Cy * Bx;
      if (Math.Abs(EDS) < 0.00001) {
        return 0;
      } else if (EDS < 0) {
        return 1;
      } else if (EDS > 0) {
        return -1;
      }
      return 0;
    }

    // === Temp variables ===
    private bool[] isDummy;
    private IMapper<Node, Node> originalToCopy;
    private IMapper<Node, Node> copyToOriginal;
    private LayoutGraph gridGraph;
    private LayoutGraph originalGraph;
    private zaldaNia.Analysis.PlanarEmbedding embedding;
    private DefaultingHashMap<IList<Dart>, FaceCell> dartToFace;
    private ArrayList<FaceCell> faces;
    private readonly IMapper<Edge, ArrayList<FaceCell>> edgePaths;
    private DenseRowsAndColumns rowsAndColumns;
    private FaceCell[][] cells;
    private int[] index2Row;
    private int[] index2Column;
    internal IMapper<Node, Node> BMd;
    private sOD[] edgeTypes;
    private FaceCell[] dualNodeToCell;
    private int[] maxWidthRows;
    private int[] maxWidthColumns;
    private IMapper<Edge, BoundaryEdges> source2SharedBoundary;
    private IMapper<Node, Node> dualToOriginal;
    private YList<Edge> addedDualEdges;
  }
}
