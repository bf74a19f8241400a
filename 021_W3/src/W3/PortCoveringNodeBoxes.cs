/*
 * Works out, for each non-group node, how far its margins and port rectangles reach past its
 * layout bounds, and registers those per-side extents with a MinDistAroundNodes object. P2ah does
 * this once per graph, and only when port data or node margins exist. W2ap later uses the stored
 * extent to rebuild the rectangles that cover a node. x2aV hands the MinDistAroundNodes object
 * back through N2bD. Port rectangles are stored relative to the node center and are shifted by it
 * before use.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Utils;

#nullable enable

namespace W3
{
    internal sealed class PortCoveringNodeBoxes
    {
        /// <summary>
        /// Created by P2ah and set back to null by x2aV.
        /// </summary>
        private MinDistAroundNodes? insets;
        /// <summary>
        /// Holds entries only for nodes whose enlarged bounds differ from their layout bounds; W2ap
        /// reads it.
        /// </summary>
        private IMapper<Node, MinDistAroundNodes.SideDistances>? nodeInsets;

        /// <summary>
        /// A node counts as a group node when it is the parent of at least one node; without a
        /// layout grid no node is treated as one.
        /// </summary>
        private static IMapper<Node, bool> CreateGroupNodeMapper(LayoutGraph a)
        {
            if (!GraphPathHelpers.HasLayoutGrid(a))
            {
                return Mappers.FromConstant<Node, bool>(false);
            }
            HashSet<object> parents = new HashSet<object>();
            foreach (Node n in a.Nodes)
            {
                parents.Add(a.GetParent(n));
            }
            return Mappers.FromDelegate<Node, bool>(node =>
            {
                return parents.Contains(node);
            });
        }

        /// <summary>
        /// For a 10x10 node at (0,0) with a port at relative (3,-1,4,2), the center (5,5) moves the
        /// port to (8,4,4,2). The union becomes (0,0,12,10), so only the right side gets an extent,
        /// of 2.
        /// </summary>
        public void P2ah(LayoutGraph a, int b)
        {
            if (IsActive(a))
            {
                IMapper<Node, bool> isGroupNode = CreateGroupNodeMapper(a);
                insets = new MinDistAroundNodes(a, b);
                nodeInsets = zaldaNia.Utils.Mappers.CreateMapper<Node, MinDistAroundNodes.SideDistances>();
                foreach (Node node in a.Nodes)
                {
                    // ignore group nodes
                    if (isGroupNode[node])
                        continue;
                    RectD enlargedBounds = NodeMarginSupport.GetBoundsWithMargins(a, node);
                    IMapper<Node, EQJ[]> ports = a.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
                    if (ports != null && ports[node] != null)
                    {
                        foreach (EQJ port in ports[node])
                        {
                            RectD portBounds = Translate(port.DQa.Bounds, node.Layout.Center);
                            enlargedBounds = Union(enlargedBounds, portBounds);
                        }
                    }
                    var nodeBounds = node.Layout.Bounds;
                    // Nodes whose margins and ports stay inside their bounds get no entry, so W2ap
                    // returns just their bounds.
                    if (!nodeBounds.Equals(enlargedBounds))
                    {
                        // calculate required inset
                        double top = nodeBounds.Y - enlargedBounds.Y;
                        double bottom = enlargedBounds.Y + enlargedBounds.Height - nodeBounds.Y - nodeBounds.Height;
                        double left = nodeBounds.X - enlargedBounds.X;
                        double right = enlargedBounds.X + enlargedBounds.Width - nodeBounds.X - nodeBounds.Width;

                        MinDistAroundNodes.SideDistances inset = insets.L2bQ(node, top, bottom, left, right);
                        nodeInsets[node] = inset;
                    }
                }
            }
        }

        /// <summary>
        /// Only insets is cleared; nodeInsets keeps its entries.
        /// </summary>
        public void x2aV()
        {
            insets?.N2bD();
            insets = null;
        }

        public YList<RectD> W2ap(LayoutGraph a, Node b)
        {
            YList<RectD> yList = new YList<RectD>();
            MinDistAroundNodes.SideDistances? inset = nodeInsets?[b];
            // A node without a stored extent, or a graph with neither port data nor margins, is
            // covered by its plain layout bounds.
            if (inset == null || !IsActive(a))
            {
                yList.Add(b.Layout.Bounds);
            }
            else
            {
                // Removing the side extents recovers the inner rectangle: with right 2, bounds
                // (0,0,12,10) give (0,0,10,10). Its center (5,5) then places the ports, as in
                // P2ah.
                RectD innerBounds = ApplyInset(b.Layout.Bounds, inset);
                PointD center = GetCenter(innerBounds);
                yList.Add(innerBounds.GetEnlarged(NodeMarginSupport.GetMargins(a, b)));
                IMapper<Node, EQJ[]> itemData = a.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey);
                if (itemData != null && itemData[b] != null)
                {
                    EQJ[] array = itemData[b];
                    if (array != null && array.Length != 0)
                    {
                        for (int i = 0; i < array.Length; i++)
                        {
                            RectD portBounds = Translate(array[i].DQa.Bounds, center);
                            yList.Add(portBounds);
                        }
                    }
                }
            }
            return yList;
        }

        /// <summary>
        /// Shrinks a by the side distances of b, so that it undoes the enlargement computed in
        /// P2ah.
        /// </summary>
        private static RectD ApplyInset(RectD a, MinDistAroundNodes.SideDistances b)
        {
            double num = b.Top();
            double num2 = b.Bottom();
            double num3 = b.Left();
            double num4 = b.Right();
            return new RectD(a.X + num3, a.Y + num, a.Width - num3 - num4, a.Height - num - num2);
        }

        /// <summary>
        /// Both P2ah and W2ap do nothing extra unless port data or node margins are present.
        /// </summary>
        private static bool IsActive(LayoutGraph a)
        {
            return a.Context.GetItemData<EQJ[]>(LayoutDataKeys.TranslatorNodeLabelLayoutDataKey) != null || NodeMarginSupport.HasMargins(a);
        }

        private static PointD GetCenter(RectD a)
        {
            return new PointD(a.X + a.Width * 0.5, a.Y + a.Height * 0.5);
        }

        /// <summary>
        /// Offsets a by b, turning a center-relative port rectangle into absolute coordinates.
        /// </summary>
        private static RectD Translate(RectD a, PointD b)
        {
            return new RectD(b.X + a.X, b.Y + a.Y, a.Width, a.Height);
        }

        /// <summary>
        /// Returns the smallest rectangle that contains both a and b.
        /// </summary>
        private static RectD Union(RectD a, RectD b)
        {
            double num = Math.Min(a.X, b.X);
            double num2 = Math.Max(a.X + a.Width, b.X + b.Width);
            double num3 = Math.Min(a.Y, b.Y);
            double num4 = Math.Max(a.Y + a.Height, b.Y + b.Height);
            return new RectD(num, num3, num2 - num, num4 - num3);
        }
    }
}
