/*
 * Places the nodes in rows that alternate direction, so each row starts under the previous row's
 * last node. The row count comes from the node count and the aspect ratio. A first pass records
 * each node's diameter and each row's largest diameter, and a second pass sets the centers from
 * these values, the spacing, and the running x and y. Example: 10 nodes with ratio 1 give
 * ceil(sqrt(10)) = 4 rows of at most ceil(10/4) = 3 nodes, filled 3, 3, 3, 1. All edge paths are
 * reset afterwards.
 */
using System;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal class ZigZagGridLayout : SubstructureLayoutBase
    {
        public double GetSpacing()
        {
            return this.spacing;
        }

        public void SetSpacing(double spacing)
        {
            this.spacing = spacing;
        }

        public double GetAspectRatio()
        {
            return this.aspectRatio;
        }

        public void SetAspectRatio(double aspectRatio)
        {
            this.aspectRatio = aspectRatio;
        }

        protected internal override void jNDn(LayoutGraph graph)
        {
            this.ArrangeNodes(graph);
            // Node positions change, so old bends are cleared by resetting every edge path.
            foreach (Edge edge in graph.Edges)
            {
                edge.ResetPath(true);
            }
        }

        private void ArrangeNodes(LayoutGraph graph)
        {
            // A larger aspect ratio gives fewer, longer rows; with ratio 4 and 16 nodes there are
            // ceil(sqrt(4)) = 2 rows.
            int rowCount = (int)Math.Ceiling(Math.Sqrt(graph.Nodes.Count / this.GetAspectRatio()));
            int rowLength = (int)Math.Ceiling((double)graph.Nodes.Count / rowCount);
            double[] rowSizes = new double[rowCount];
            ICursor<Node> cursor = graph.Create_Node_Cursor();
            // Diameters are stored per node so the placement pass can reuse them without calling
            // GetDiameter again.
            IMapper<Node, double> sizes = W3.ArrayMappers.CreateNodeMapper<double>(new double[graph.Nodes.Count]);
            for (int row = 0; row < rowCount; row++)
            {
                double maxSize = 0.0;
                // The cursor check stops the last row early when the nodes run out.
                for (int column = 0; column < rowLength && cursor.Ok; column++)
                {
                    Node node = cursor.Current;
                    double size = OrganicLayoutHelper.GetDiameter(node);
                    sizes[node] = size;
                    maxSize = Math.Max(maxSize, size);
                    cursor.Next();
                }
                rowSizes[row] = maxSize;
            }
            // The second pass walks the nodes in the same cursor order, so rows hold the same
            // nodes as in the first pass.
            cursor.ToFirst();
            // The first center is half a diameter from zero, which puts the first node's left edge
            // at x = 0.
            double x = sizes[cursor.Current] * 0.5;
            double y = 0.0;
            bool forward = true;
            for (int row = 0; row < rowCount; row++)
            {
                // Each row's center line sits half of that row's largest diameter below the
                // previous row's bottom.
                y += rowSizes[row] * 0.5;
                double previousSize = 0.0;
                for (int column = 0; column < rowLength && cursor.Ok; column++)
                {
                    Node node = cursor.Current;
                    double size = sizes[node];
                    // The first node of a row keeps the x of the previous row's last node, which
                    // gives the zigzag.
                    if (column > 0)
                    {
                        if (forward)
                        {
                            // Example: diameters 10 then 20 with spacing 5 move x by 5 + 5 + 10 =
                            // 20.
                            x += (previousSize * 0.5 + this.GetSpacing() + size * 0.5);
                        }
                        else
                        {
                            x -= (previousSize * 0.5 + this.GetSpacing() + size * 0.5);
                        }
                    }
                    node.Layout.SetCenter(x, y);
                    previousSize = size;
                    cursor.Next();
                }
                // Moves past the rest of this row's height plus one spacing before the next row.
                y += rowSizes[row] * 0.5 + this.GetSpacing();
                forward = !forward;
            }
        }

        /// <summary>
        /// Defaults are a spacing of 5 and an aspect ratio of 1.
        /// </summary>
        private double spacing = 5.0;
        private double aspectRatio = 1.0;
    }
}
