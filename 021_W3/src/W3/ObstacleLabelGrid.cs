/*
 * Finds which parts of a rectangular area are covered by existing nodes, labels and edge paths,
 * and adds one label to a given node for each covered row of the area. The area is split into
 * square cells, and CollectObstacles gathers node boxes with margins, non-empty labels and edge
 * path segments. A sweep over cells and obstacles reports overlapping pairs, and
 * CellIntersectionHandler records the hits in an occupied table indexed by column, then row. Each
 * row then yields a label spanning from its first to its last occupied cell, clipped to the area.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

namespace W3
{
    internal sealed partial class ObstacleLabelGrid
    {
        /// <summary>
        /// Edge length of each square grid cell.
        /// </summary>
        private const double CellSize = 30.0;

        /// <summary>
        /// Returns the labels added to node, at most one per row; rows with no occupied cell add
        /// none. Cell counts round up, e.g. an area 100 wide gives 4 columns whose last cell
        /// reaches 20 past the area, so each row box is intersected with area.
        /// </summary>
        public List<NodeLabel> CreateObstacleLabels(LayoutGraph graph, Node node, RectD area)
        {
            PointD origin = new PointD(area.X, area.Y);
            int columnCount = (int)Math.Ceiling(area.Width / CellSize);
            int rowCount = (int)Math.Ceiling(area.Height / CellSize);
            YList<IPlaneObject> planeObjects = new YList<IPlaneObject>();
            planeObjects.Splice(this.CollectObstacles(graph));
            for (int column = 0; column < columnCount; column++)
            {
                for (int row = 0; row < rowCount; row++)
                {
                    // Cell (column, row) starts at origin plus column and row times 30, e.g.
                    // column 2, row 1 starts at origin plus (60, 30).
                    LabelGridCell cell = new LabelGridCell(column, row, new RectD(origin.X + (double)column * CellSize, origin.Y + (double)row * CellSize, CellSize, CellSize));
                    planeObjects.Add(cell);
                }
            }
            // Indexed as occupied[column][row], matching the cell's Gyv4 and Myvz fields.
            bool[][] occupied = ArrayOps.NewJaggedArray<bool>(columnCount, rowCount);
            OverlapSweep.ReportOverlaps<IPlaneObject>(planeObjects, new CellIntersectionHandler(occupied));
            double rowY = origin.Y;
            List<NodeLabel> labels = new List<NodeLabel>();
            for (int row = 0; row < rowCount; row++)
            {
                double[] span = GetOccupiedSpan(occupied, row, origin);
                // Both sentinels left unchanged means no cell in the row was hit.
                if (span[0] != double.MaxValue && span[1] != double.MinValue)
                {
                    RectD rowBounds = new RectD(span[0], rowY, span[1] - span[0], CellSize);
                    rowBounds = RectangleGeometry.Intersection(rowBounds, area);
                    if (rowBounds.Width > 0.0 || rowBounds.Height > 0.0)
                    {
                        labels.Add(node.AddLabel(new OrientedRectangle(rowBounds)));
                    }
                }
                rowY += CellSize;
            }
            return labels;
        }

        /// <summary>
        /// Returns the x range from the left edge of the first occupied cell to the right edge of
        /// the last, free cells between them included, or MaxValue and MinValue if no cell is
        /// occupied. E.g. with origin.X 0 and columns 1 and 3 occupied, it returns 30 and 120.
        /// </summary>
        private static double[] GetOccupiedSpan(bool[][] occupied, int row, PointD origin)
        {
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            for (int column = 0; column < occupied.Length; column++)
            {
                if (occupied[column][row])
                {
                    if (minX == double.MaxValue)
                    {
                        minX = origin.X + (double)column * CellSize;
                    }
                    maxX = origin.X + (double)(column + 1) * CellSize;
                }
            }
            return new double[]
            {
                minX,
                maxX
            };
        }

        /// <summary>
        /// Every node box and every edge path segment is included; labels with zero width or height
        /// are left out.
        /// </summary>
        private YList<IPlaneObject> CollectObstacles(LayoutGraph graph)
        {
            YList<IPlaneObject> obstacles = new YList<IPlaneObject>();
            foreach (Node node in graph.Nodes)
            {
                obstacles.Add(new NodeBoxObstacle(node, NodeMarginSupport.GetBoundsWithMargins(graph, node)));
                foreach (NodeLabel nodeLabel in node.Labels)
                {
                    RectD bounds = nodeLabel.Layout.GetBounds();
                    if (bounds.Height > 0.0 && bounds.Width > 0.0)
                    {
                        obstacles.Add(new LabelBoxObstacle(bounds, node));
                    }
                }
            }
            foreach (Edge edge in graph.Edges)
            {
                foreach (LineSegment segment in GraphPathHelpers.GetPathSegments(edge))
                {
                    obstacles.Add(new EdgeSegmentObstacle(edge, segment));
                }
                foreach (EdgeLabel edgeLabel in edge.Labels)
                {
                    RectD labelBounds = edgeLabel.Layout.GetBounds();
                    if (labelBounds.Height > 0.0 && labelBounds.Width > 0.0)
                    {
                        obstacles.Add(new LabelBoxObstacle(labelBounds, edge));
                    }
                }
            }
            return obstacles;
        }

        private sealed class CellIntersectionHandler : OverlapSweep.IOverlapHandler
        {
            private readonly bool[][] occupied;

            public CellIntersectionHandler(bool[][] occupied)
            {
                this.occupied = occupied;
            }

            /// <summary>
            /// Only pairs of one cell and one obstacle count; cell–cell and obstacle–obstacle pairs
            /// are ignored. An edge segment marks the cell only if the segment itself intersects
            /// the cell bounds, since a sloped segment's bounding box can overlap cells it never
            /// crosses. Any other obstacle marks the cell on every reported overlap.
            /// </summary>
            public void OnOverlap(object first, object second)
            {
                GridPlaneObject firstObject = (GridPlaneObject)first;
                GridPlaneObject secondObject = (GridPlaneObject)second;
                bool firstIsCell = firstObject.GetKind() == GridObjectKind.G7om;
                bool secondIsCell = secondObject.GetKind() == GridObjectKind.G7om;
                if (firstIsCell != secondIsCell)
                {
                    LabelGridCell cell = (LabelGridCell)(firstIsCell ? firstObject : secondObject);
                    GridPlaneObject obstacle = firstIsCell ? secondObject : firstObject;
                    if (obstacle.GetKind() == GridObjectKind.l7oL)
                    {
                        if (((EdgeSegmentObstacle)obstacle).PyvF().Intersects(cell.Bounds))
                        {
                            this.occupied[cell.Gyv4][cell.Myvz] = true;
                            return;
                        }
                    }
                    else
                    {
                        this.occupied[cell.Gyv4][cell.Myvz] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Base for all objects swept together; the kind set at construction tells cells (G7om) and
        /// edge segments (l7oL) apart from other obstacles. KNJL returns the cell itself for a cell
        /// and the owning node or edge for an obstacle.
        /// </summary>
        private abstract class GridPlaneObject : IPlaneObject
        {
            private readonly GridObjectKind kind;

            internal GridPlaneObject(GridObjectKind kind)
            {
                this.kind = kind;
            }

            public GridObjectKind GetKind()
            {
                return this.kind;
            }

            public abstract object KNJL { get; }

            public abstract RectD Bounds { get; }
        }

        /// <summary>A square cell of the grid, at its column and row.</summary>
        private sealed class LabelGridCell : GridPlaneObject
        {
            private readonly RectD bounds;

            /// <summary>The cell's column.</summary>
            internal readonly int Gyv4;

            /// <summary>The cell's row.</summary>
            internal readonly int Myvz;

            internal LabelGridCell(int column, int row, RectD bounds) : base(GridObjectKind.G7om)
            {
                this.Gyv4 = column;
                this.Myvz = row;
                this.bounds = bounds;
            }

            public override object KNJL => this;

            public override RectD Bounds => this.bounds;
        }

        /// <summary>A node, with its margins, as an obstacle.</summary>
        private sealed class NodeBoxObstacle : GridPlaneObject
        {
            private readonly Node node;
            private readonly RectD bounds;

            internal NodeBoxObstacle(Node node, RectD bounds) : base(GridObjectKind.Obstacle)
            {
                this.node = node;
                this.bounds = bounds;
            }

            public override object KNJL => this.node;

            public override RectD Bounds => this.bounds;
        }

        /// <summary>A node or edge label box as an obstacle, owned by its node or edge.</summary>
        private sealed class LabelBoxObstacle : GridPlaneObject
        {
            private readonly object owner;
            private readonly RectD bounds;

            internal LabelBoxObstacle(RectD bounds, object owner) : base(GridObjectKind.Obstacle)
            {
                this.bounds = bounds;
                this.owner = owner;
            }

            public override object KNJL => this.owner;

            public override RectD Bounds => this.bounds;
        }

        /// <summary>A segment of an edge path as an obstacle.</summary>
        private sealed class EdgeSegmentObstacle : GridPlaneObject
        {
            private readonly Edge edge;
            private readonly LineSegment segment;

            internal EdgeSegmentObstacle(Edge edge, LineSegment segment) : base(GridObjectKind.l7oL)
            {
                this.edge = edge;
                this.segment = segment;
            }

            /// <summary>The segment.</summary>
            internal LineSegment PyvF()
            {
                return this.segment;
            }

            public override object KNJL => this.edge;

            public override RectD Bounds => this.segment.Bounds;
        }
    }
}
