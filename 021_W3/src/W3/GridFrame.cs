/*
 * Wraps a layout grid by inserting proxy nodes into the layout graph along every row and column
 * boundary, and after a layout has moved them, rewrites the row and column positions from the
 * nodes' new coordinates. AddFrameNodesToGraph must run first. It builds one horizontal strip per
 * row boundary and one vertical strip per column boundary, plus one small node per column and per
 * row placed between the strips. The Synchronize methods stretch one set of strips to the other's
 * span, and the Hide methods use a shared LayoutGraphHider to take groups of these nodes out
 * temporarily. AdjustGridAfterLayout writes the grid back, removes every frame node and drops the
 * grid, after which the guarded methods do nothing.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Grid;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// A facade for a LayoutGrid that hides the boundaries of the grid.
    /// <p>
    /// The grid boundary (its "frame") is composed of a few proxy nodes that are placed on the
    /// outer border of the grid. When a grid is given, methods are available to enlarge the frame.
    /// </p>
    /// <p>
    /// The design and structure of this class facilitates the use of incremental (partial)
    /// layouts that account for the frame.
    /// </p>
    /// <p>
    /// Additionally, the visibility of the frame can be controlled on demand.
    /// </p>
    /// </summary>
    internal sealed class GridFrame
    {
        // grid dimensions must be larger than zero to consider grid

        /// <summary>
        /// Creates a new instance for the given grid and layout graph.
        /// </summary>
        internal GridFrame(LayoutGraph graph, LayoutGrid grid)
        {
            originalGraph = graph;
            // When the grid is null or has no row or no column, grid, hider and frameNodes all
            // stay null. Every method that checks grid then returns at once, and IsFrameNode
            // answers false.
            if (grid != null && grid.Rows.Count > 0 && grid.Columns.Count > 0)
            {
                this.grid = grid;
                hider = new LayoutGraphHider(graph);
                frameNodes = new HashSet<Node>();
            }
        }

        /// <summary>
        /// Graph that receives every frame node and from which AdjustGridAfterLayout removes them.
        /// </summary>
        private readonly LayoutGraph originalGraph;
        private LayoutGrid grid;
        /// <summary>
        /// Created only alongside a usable grid. UnhideAllFrameNodes restores whatever it has
        /// hidden.
        /// </summary>
        private readonly LayoutGraphHider hider;

        /// <summary>
        /// Vertical strips at the column boundaries, one more than the number of columns. Index i
        /// covers the padding gap before column i, and the last one covers the final column's right
        /// padding.
        /// </summary>
        private Node[] vFrameNodes;
        /// <summary>
        /// Set by HideTopFrameNodes so a second call does not hide again, and cleared by
        /// UnhideAllFrameNodes.
        /// </summary>
        private bool topNodesHidden;

        /// <summary>
        /// Horizontal strips at the row boundaries, one more than the number of rows. Index i
        /// covers the padding gap above row i, and the last one covers the final row's bottom
        /// padding.
        /// </summary>
        private Node[] hFrameNodes;
        private bool bottomNodesHidden;

        /// <summary>
        /// One node per column, created lazily by VariableLeftFrameNode and reused on later calls.
        /// </summary>
        private Node[] leftFrameNodes;
        /// <summary>
        /// One node per row, created lazily by VariableTopFrameNode and reused on later calls.
        /// </summary>
        private Node[] rightFrameNodes;
        /// <summary>
        /// Every node made by CreateFrameNode, so IsFrameNode can tell them apart from ordinary
        /// graph nodes.
        /// </summary>
        private readonly HashSet<Node> frameNodes;

        internal LayoutGrid Grid
        {
            get { return grid; }
        }

        internal bool IsFrameNode(Node node)
        {
            return frameNodes != null && frameNodes.Contains(node);
        }


        internal bool TopFrameNodesHidden
        {
            get { return topNodesHidden; }
        }


        internal bool BottomFrameNodesHidden
        {
            get { return bottomNodesHidden; }
        }

        

        /// <summary>
        /// Hides the column boundary strips together with the per-column nodes. It expects
        /// AddFrameNodesToGraph to have filled both arrays.
        /// </summary>
        internal void HideTopFrameNodes()
        {
            if (grid == null || topNodesHidden)
            {
                return;
            }

            for (int i = 0; i < vFrameNodes.Length; i++)
            {
                hider.Hide(vFrameNodes[i]);
            }

            for (int i = 0; i < leftFrameNodes.Length; i++)
            {
                hider.Hide(leftFrameNodes[i]);
            }
            topNodesHidden = true;
        }

        
        /// <summary>
        /// Restores every node hidden through the hider and clears both flags, so either Hide
        /// method can act again.
        /// </summary>
        internal void UnhideAllFrameNodes()
        {
            if (grid == null)
            {
                return;
            }
            hider.UnhideAll();
            topNodesHidden = false;
            bottomNodesHidden = false;
        }

        /// <summary>
        /// Hides the row boundary strips together with the per-row nodes, once until the next
        /// UnhideAllFrameNodes.
        /// </summary>
        internal void HideBottomFrameNodes()
        {
            if (grid == null || bottomNodesHidden)
            {
                return;
            }

            for (int i = 0; i < hFrameNodes.Length; i++)
            {
                hider.Hide(hFrameNodes[i]);
            }
            

            for (int i = 0; i < rightFrameNodes.Length; i++)
            {
                hider.Hide(rightFrameNodes[i]);
            }
            bottomNodesHidden = true;
        }

        /// <summary>
        /// The bottom group is hidden before the top group, and each call skips a group that is
        /// already hidden.
        /// </summary>
        internal void HideBottomAndTopFrameNodes()
        {
            HideBottomFrameNodes();
            HideTopFrameNodes();
        }

        /// <summary>
        /// Returns the smallest rectangle covering every row and column, or null without a grid.
        /// Example: rows at 0 with height 50 and at 50 with height 30 give top 0 and bottom 80. The
        /// horizontal extent comes from the columns the same way.
        /// </summary>
        private RectD? GetGridFrame()
        {
            if (grid == null)
            {
                return null;
            }
            double top = double.MaxValue;
            double bottom = double.MinValue;
            foreach (LayoutGrid.Row row in grid.Rows)
            {
                top = Math.Min(top, row.Position);
                bottom = Math.Max(bottom, row.Position + row.Height);
            }
            double left = double.MaxValue;
            double right = double.MinValue;
            foreach (LayoutGrid.Column column in grid.Columns)
            {
                left = Math.Min(left, column.Position);
                right = Math.Max(right, column.Position + column.Width);
            }
            return new RectD(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Create the proxy nodes for the left, right, top and bottom of the grid and insert it into the given graph.
        /// </summary>
        internal void AddFrameNodesToGraph()
        {
            // Without a grid there is nothing to frame. The grid has at least one row and one
            // column here, so prevRow and prevColumn are non-null after their loops.
            RectD? rectD = GetGridFrame();
            if (!rectD.HasValue)
            {
                return;
            }
            RectD gridBounds = rectD.Value;
            YList<LayoutGrid.Row> rows = new YList<LayoutGrid.Row>(grid.Rows);
            hFrameNodes = new Node[rows.Count + 1];
            int i = 0;
            LayoutGrid.Row prevRow = null;

            // Each row strip spans the whole grid width and fills the gap before its row: its top
            // padding plus the previous row's bottom padding. Example: row 0 at 0 with top padding
            // 5 and bottom padding 3, and row 1 at 50 with top padding 4, give strips at y 0 with
            // height 5 and at y 47 with height 7.
            foreach (LayoutGrid.Row row in rows)
            {
                double topPadding = row.TopPadding;
                double y = row.Position;
                if (prevRow != null)
                {
                    topPadding += prevRow.BottomPadding;
                    y -= prevRow.BottomPadding;
                }
                hFrameNodes[i] = CreateFrameNode(gridBounds.X, y, gridBounds.Width, topPadding);
                prevRow = row;
                i++;
            }
            // A closing strip holds the last row's bottom padding and ends at the grid's bottom
            // edge.
            double bottomPadding = prevRow.BottomPadding;
            double bottom = gridBounds.Y + gridBounds.Height - prevRow.BottomPadding;
            hFrameNodes[i] = CreateFrameNode(gridBounds.X, bottom, gridBounds.Width, bottomPadding);

            YList<LayoutGrid.Column> columns = new YList<LayoutGrid.Column>(grid.Columns);
            vFrameNodes = new Node[columns.Count + 1];
            int j = 0;
            LayoutGrid.Column prevColumn = null;
            // Column strips follow the same rule horizontally, each spanning the full grid height.
            foreach (LayoutGrid.Column column in columns)
            {
                double leftPadding = column.LeftPadding;
                double x = column.Position;
                if (prevColumn != null)
                {
                    leftPadding += prevColumn.RightPadding;
                    x -= prevColumn.RightPadding;
                }
                vFrameNodes[j] = CreateFrameNode(x, gridBounds.Y, leftPadding, gridBounds.Height);
                prevColumn = column;
                j++;
            }

            double rightPadding = prevColumn.RightPadding;
            double right = gridBounds.X + gridBounds.Width - prevColumn.RightPadding;
            vFrameNodes[j] = CreateFrameNode(right, gridBounds.Y, rightPadding, gridBounds.Height);

            // The per-column and per-row nodes are placed relative to both strip arrays, so these
            // calls must come after both exist.
            VariableLeftFrameNode();
            VariableTopFrameNode();
        }

        /// <summary>
        /// Creates a graph node that serves as a frame border.
        /// </summary>
        private Node CreateFrameNode(double x, double y, double w, double h)
        {
            // Each frame node gets the given top-left corner and is recorded in frameNodes.
            Node node = originalGraph.CreateNode(w, h);
            node.Layout.SetLocation(x, y);
            frameNodes.Add(node);
            return node;
        }

        /// <summary>
        /// Inverse of AddFrameNodesToGraph: reads the grid back from where the strips now lie, then
        /// removes all frame nodes and detaches the grid.
        /// </summary>
        internal void AdjustGridAfterLayout()
        {
            if (grid == null)
            {
                return;
            }
            // move row and column boundaries according to what could have been changed by incremental layout

            // derive row definitions from the frame nodes
            int rowIndex = 0;
            LayoutGrid.Row prevRow = null;
            foreach (LayoutGrid.Row row in grid.Rows)
            {
                // A row starts at its strip's top plus the previous row's bottom padding, and ends
                // at the next strip's top plus its own bottom padding. With the strips above, row
                // 1 gets position 47 + 3 = 50, and row 0 gets height 47 + 3 - 0 = 50.
                double top = hFrameNodes[rowIndex].Layout.Y;
                if (prevRow != null)
                {
                    top += prevRow.BottomPadding;
                }
                row.Position = top;
                NodeLayout layout = hFrameNodes[rowIndex + 1].Layout;
                row.Height = layout.Y + row.BottomPadding - top;
                prevRow = row;
                rowIndex++;
            }

            int columnIndex = 0;
            LayoutGrid.Column prevColumn = null;
            foreach (LayoutGrid.Column column in grid.Columns)
            {
                // Columns are rebuilt from the vertical strips by the same rule.
                double left = vFrameNodes[columnIndex].Layout.X;
                if (prevColumn != null)
                {
                    left += prevColumn.RightPadding;
                }
                column.Position = left;
                NodeLayout layout = vFrameNodes[columnIndex + 1].Layout;
                column.Width = layout.X + column.RightPadding - left;
                prevColumn = column;
                columnIndex++;
            }

            // remove frame elements
            int size = vFrameNodes.Length;
            for (int i = 0; i < size; i++)
            {
                originalGraph.Remove(vFrameNodes[i]);
            }
            
            size = hFrameNodes.Length;
            for (int i = 0; i < size; i++)
            {
                originalGraph.Remove(hFrameNodes[i]);
            }

            size = leftFrameNodes.Length;
            for (int i = 0; i < size; i++)
            {
                originalGraph.Remove(leftFrameNodes[i]);
            }

            size = rightFrameNodes.Length;
            for (int i = 0; i < size; i++)
            {
                originalGraph.Remove(rightFrameNodes[i]);
            }

            // With grid null, the guarded methods return early from now on, and
            // AddFrameNodesToGraph finds no frame to build.
            vFrameNodes = null;
            hFrameNodes = null;
            leftFrameNodes = null;
            rightFrameNodes = null;
            grid = null;
        }

        

        /// <summary>
        /// Gives every column strip the vertical span covering all row strips, then re-places the
        /// per-column and per-row nodes. It needs the frame built by AddFrameNodesToGraph.
        /// </summary>
        internal void SynchronizeHorizontalFrameNodes()
        {
            double top = double.MaxValue;
            double bottom = double.MinValue;
            // compute overall top and bottom
            foreach (Node node in hFrameNodes)
            {
                NodeLayout layout = node.Layout;
                top = Math.Min(top, layout.Y);
                bottom = Math.Max(bottom, layout.Y + layout.Height);
            }
            double height = bottom - top;
            // sync top and bottom of border nodes
            foreach (Node node in vFrameNodes)
            {
                node.Layout.Height = height;
                node.Layout.Y = top;
            }
            VariableLeftFrameNode();
            VariableTopFrameNode();
        }

        

        /// <summary>
        /// Counterpart of SynchronizeHorizontalFrameNodes: every row strip takes the horizontal
        /// span covering all column strips.
        /// </summary>
        internal void SynchronizeVerticalFrameNodes()
        {
            double left = double.MaxValue;
            double right = double.MinValue;
            // compute overall left and right
            foreach (Node node in vFrameNodes)
            {
                NodeLayout layout = node.Layout;
                left = Math.Min(left, layout.X);
                right = Math.Max(right, layout.X + layout.Width);
            }
            double width = right - left;
            // sync left and right of border nodes
            foreach (Node node in hFrameNodes)
            {
                node.Layout.Width = width;
                node.Layout.X = left;
            }

            VariableLeftFrameNode();
            VariableTopFrameNode();
        }

        

        /// <summary>
        /// Places one node per column in the gap between that column's two strips. The node is
        /// centred horizontally in the gap and vertically on the top edge of the first row strip.
        /// </summary>
        internal void VariableLeftFrameNode()
        {
            if (grid == null)
            {
                return;
            }

            if (leftFrameNodes == null)
            {
                // The column count equals the strip count minus one.
                leftFrameNodes = new Node[vFrameNodes.Length - 1];
            }

            double top = hFrameNodes[0].Layout.Y;
            int index = 0;
            foreach (LayoutGrid.Column column in grid.Columns)
            {
                Node frameNode;
                if (leftFrameNodes[index] != null)
                {
                    frameNode = leftFrameNodes[index];
                }
                else
                {
                    // A new node is as wide as the column's minimum width minus its left and right
                    // paddings, and one unit high. Its real position is set just below.
                    frameNode = CreateFrameNode(0, 0, column.MinimumWidth - column.LeftPadding - column.RightPadding, 1);
                    leftFrameNodes[index] = frameNode;
                }
                NodeLayout layout = vFrameNodes[index].Layout;
                double left = layout.X + layout.Width;
                double nextLeft = vFrameNodes[index + 1].Layout.X;
                // Example: strip 0 at x 0 with width 5 and strip 1 at x 100 put the centre at x
                // 52.5.
                frameNode.Layout.SetCenter(left + (nextLeft - left) * 0.5, top);
                index++;
            }
        }

        

        /// <summary>
        /// Mirror of VariableLeftFrameNode for rows: one node per row, one unit wide and as high as
        /// the row's minimum height minus its paddings. Each node is centred between its row's two
        /// strips, on the left edge of the first column strip.
        /// </summary>
        internal void VariableTopFrameNode()
        {
            if (grid == null)
            {
                return;
            }

            if (rightFrameNodes == null)
            {
                // The row count equals the strip count minus one.
                rightFrameNodes = new Node[hFrameNodes.Length - 1];
            }
            double left = vFrameNodes[0].Layout.X;
            int index = 0;
            foreach (LayoutGrid.Row row in grid.Rows)
            {
                Node frameNode;
                if (rightFrameNodes[index] != null)
                {
                    frameNode = rightFrameNodes[index];
                }
                else
                {
                    frameNode = CreateFrameNode(0, 0, 1, row.MinimumHeight - row.TopPadding - row.BottomPadding);
                    rightFrameNodes[index] = frameNode;
                }
                NodeLayout layout = hFrameNodes[index].Layout;
                double top = layout.Y + layout.Height;
                double nextTop = hFrameNodes[index + 1].Layout.Y;
                double position = top + (nextTop - top) * 0.5;
                frameNode.Layout.SetCenter(left, position);
                index++;
            }
        }
    }
}
