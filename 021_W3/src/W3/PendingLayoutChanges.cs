/*
 * Collects layout values for nodes and edges from the Set methods into separate Myk maps, then
 * pushes them into an organic layout state in one ApplyChanges pass. Every Set method, HasChanges
 * and ApplyChanges lock on the instance, so a value written during a pass waits until that pass
 * finishes. ApplyChanges finds each key's peer through GetNodePeer or GetEdgePeer and calls one
 * setter per map. It then clears every map whose block it entered, whether or not a peer was
 * found. SetNodeLocation writes straight to a node's layout and bypasses the queue entirely.
 */
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using OBNOTO;

namespace W3
{
    /// <summary>
    /// Represents a list of pending node and edge layout changes for a graph.
    /// The changes are applied in one batch by <see cref="ApplyChanges"/>.
    /// </summary>
    internal sealed class PendingLayoutChanges
    {
        //changes
        readonly Myk<Edge,double> pendingEdgeThickness;
        /// <summary>
        /// Each map holds one kind of pending value keyed by node. ApplyChanges routes widths to
        /// SetCharge, heights to SetSpeed, R to SetCenterZ, T to ryEr and insets to SetCenter.
        /// </summary>
        readonly Myk<Node,double> pendingWidths;
        readonly Myk<Node,double> pendingHeights;
        readonly Myk<Node,double> pendingX;
        readonly Myk<Node,double> pendingY;
        readonly Myk<Node,double> pendingR;
        readonly Myk<Node,double> pendingT;
        readonly Myk<Node,rgKi> pendingInsets;
        /// <summary>
        /// Holds X and Y together. ApplyChanges applies it after pendingX and before pendingY, and
        /// that order decides which value wins when a node sits in more than one of these maps.
        /// </summary>
        readonly Myk<Node,PointD> pendingPositions;

        ///<summary>
        /// Creates an empty list of changes.
        ///</summary>
        public PendingLayoutChanges()
        {
            // The maps are created once here and are readonly, so ApplyChanges empties them with
            // Clear rather than replacing them.
            pendingEdgeThickness = new Myk<Edge, double>();
            pendingWidths = new Myk<Node, double>();
            pendingHeights = new Myk<Node, double>();
            pendingX = new Myk<Node, double>();
            pendingY = new Myk<Node, double>();
            pendingR = new Myk<Node, double>();
            pendingT = new Myk<Node, double>();
            pendingInsets = new Myk<Node, rgKi>();
            pendingPositions = new Myk<Node, PointD>();
        }

        /// <summary>
        /// Adds a pending edge thickness change.
        /// </summary>
        public void SetEdgeThickness(Edge edge, double value)
        {
            // Every mutator, HasChanges and ApplyChanges lock on the instance itself. A value set
            // from another thread therefore can't land in a map while ApplyChanges is iterating or
            // clearing it.
            lock (this)
            {
                pendingEdgeThickness[edge] = value;
            }
        }

        /// <summary>
        /// Adds a pending node width change.
        /// </summary>
        public void SetNodeWidth(Node node, double value)
        {
            lock (this)
            {
                pendingWidths[node] = value;
            }
        }

        /// <summary>
        /// Adds a pending node height change.
        /// </summary>
        public void SetNodeHeight(Node node, double value)
        {
            lock (this)
            {
                pendingHeights[node] = value;
            }
        }

        /// <summary>
        /// Adds a pending node x change.
        /// </summary>
        public void SetNodeX(Node node, double value)
        {
            lock (this)
            {
                pendingX[node] = value;
            }
        }

        /// <summary>
        /// Adds a pending node y change.
        /// </summary>
        public void SetNodeY(Node node, double value)
        {
            lock (this)
            {
                pendingY[node] = value;
            }
        }

        /// <summary>
        /// Adds a pending node r change.
        /// </summary>
        public void SetNodeR(Node node, double value)
        {
            lock (this)
            {
                pendingR[node] = value;
            }
        }

        /// <summary>
        /// Adds a pending node t change.
        /// </summary>
        public void SetNodeT(Node node, double value)
        {
            lock (this)
            {
                pendingT[node] = value;
            }
        }

        /// <summary>
        /// Adds a pending node insets change.
        /// </summary>
        public void SetNodeInsets(Node node, rgKi insets)
        {
            lock (this)
            {
                pendingInsets[node] = insets;
            }
        }

        /// <summary>
        /// Adds a position change for a specified node.
        /// </summary>
        public void SetNodePosition(Node node, double x, double y)
        {
            lock (this)
            {
                // Both coordinates are stored as one PointD, so ApplyChanges applies them together
                // in its position pass.
                pendingPositions[node] = new PointD(x, y);
            }
        }

        /// <summary>
        /// Adds an insets change for a specified node.
        /// </summary>
        public void SetNodeInsets(Node node, double first, double second, double third)
        {
            lock (this)
            {
                // Shares pendingInsets with the other SetNodeInsets overload, so values from both
                // overloads reach the same SetCenter call in ApplyChanges.
                pendingInsets[node] = new rgKi(first, second, third);
            }
        }

        /// <summary>
        /// Indicates whether there are any pending graph changes.
        /// </summary>
        public bool HasChanges()
        {
            lock (this) {
                // Returns true as soon as any of the nine maps has an entry. It does not check
                // whether those nodes or edges have peers in the layout state, so ApplyChanges may
                // still change nothing.
                return pendingPositions.Count > 0
                    || pendingR.Count > 0
                    || pendingY.Count > 0
                    || pendingX.Count > 0
                    || pendingHeights.Count > 0
                    || pendingWidths.Count > 0
                    || pendingEdgeThickness.Count > 0
                    || (pendingT).Count > 0
                    || (pendingInsets).Count > 0;
            }
        }

        /// <summary>
        /// Applies the queued maps to the state from target.aNDC() in a fixed order: widths,
        /// heights, X, positions, Y, R, T, insets, then edge thickness.
        /// </summary>
        public void ApplyChanges(OrganicLayoutContext target)
        {
            lock (this)
            {
                // The state is fetched once and reused for every peer lookup in this pass.
                OrganicLayoutState layoutStylesGraph = target.aNDC();
                // Only the width and height blocks set this flag. Changes to X, Y, positions, R,
                // T, insets or thickness alone never lead to the IgvV call at the end.
                bool sizeChanged = false;
                // Each block runs only when RyI() returns false for its map.
                if (!pendingWidths.RyI())
                {
                    foreach (KeyValuePair<Node, double> cnodeWidth in pendingWidths)
                    {
                        Node node = cnodeWidth.Key;
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, node);
                        // A node with no peer in this state is skipped, and the Clear below still
                        // discards its value, so it is not retried on a later pass.
                        if (nodePeer != null)
                        {
                            nodePeer.SetCharge(cnodeWidth.Value);
                        }
                    }
                    // The map is cleared after the loop rather than inside it, so it is not
                    // modified while foreach is enumerating it.
                    pendingWidths.Clear();
                    sizeChanged = true;
                }
                if (!pendingHeights.RyI())
                {
                    foreach (KeyValuePair<Node, double> cnodeHeight in pendingHeights)
                    {
                        Node node = cnodeHeight.Key;
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, node);
                        if (nodePeer != null)
                        {
                            nodePeer.SetSpeed(cnodeHeight.Value);
                        }
                    }
                    pendingHeights.Clear();
                    sizeChanged = true;
                }
                if (!pendingX.RyI())
                {
                    foreach (KeyValuePair<Node, double> cnodeX in pendingX)
                    {
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, cnodeX.Key);
                        if (nodePeer != null)
                        {
                            nodePeer.SetCenterX(cnodeX.Value);
                        }
                    }
                    pendingX.Clear();
                }
                // Example: pendingX holds 10 and pendingPositions holds (20, 30) for one node, and
                // pendingY holds 40. X is first set to 10, then this block sets X to 20 and Y to
                // 30, then the Y block sets Y to 40, leaving the center at (20, 40).
                if (!pendingPositions.RyI())
                {
                    foreach (KeyValuePair<Node, PointD> cnodeLoc in pendingPositions)
                    {
                        Node node = cnodeLoc.Key;
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, node);
                        if (nodePeer != null)
                        {
                            PointD point = cnodeLoc.Value;
                            nodePeer.SetCenterX(point.X);
                            nodePeer.SetCenterY(point.Y);
                        }
                    }
                    pendingPositions.Clear();
                }
                if (!pendingY.RyI())
                {
                    foreach (KeyValuePair<Node, double> cnodeY in pendingY)
                    {
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, cnodeY.Key);
                        if (nodePeer != null)
                        {
                            nodePeer.SetCenterY(cnodeY.Value);
                        }
                    }
                    pendingY.Clear();
                }
                if (!pendingR.RyI())
                {
                    foreach (KeyValuePair<Node, double> cnodeR in pendingR)
                    {
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, cnodeR.Key);
                        if (nodePeer != null)
                        {
                            // The R values feed the Z coordinate of the center, not X or Y.
                            nodePeer.SetCenterZ(cnodeR.Value);
                        }
                    }
                    pendingR.Clear();
                }
                if (!pendingT.RyI())
                {
                    foreach (KeyValuePair<Node, double> cnodeT in pendingT)
                    {
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, cnodeT.Key);
                        if (nodePeer != null)
                        {
                            // T values are passed unchanged to the peer's ryEr.
                            nodePeer.ryEr(cnodeT.Value);
                        }
                    }
                    pendingT.Clear();
                }
                if (!pendingInsets.RyI())
                {
                    foreach (KeyValuePair<Node, rgKi> cnodeInsets in pendingInsets)
                    {
                        OrganicLayoutState.OrganicNodeInfo nodePeer = GetNodePeer(layoutStylesGraph, cnodeInsets.Key);
                        if (nodePeer != null)
                        {
                            // Each inset is handed to SetCenter as one rgKi value.
                            nodePeer.SetCenter(cnodeInsets.Value);
                        }
                    }
                    pendingInsets.Clear();
                }
                if (!pendingEdgeThickness.RyI())
                {
                    foreach (KeyValuePair<Edge, double> cedgehick in pendingEdgeThickness)
                    {
                        Edge edge = cedgehick.Key;
                        // Edges are looked up through GetEdgePeer and skipped in the same way when
                        // no peer exists.
                        OrganicLayoutState.OrganicEdgeInfo edgePeer = GetEdgePeer(layoutStylesGraph, edge);
                        if (edgePeer != null)
                        {
                            edgePeer.JyAe(cedgehick.Value);
                        }
                    }
                    pendingEdgeThickness.Clear();
                }
                // IgvV runs at most once per pass, however many widths or heights were applied.
                if (sizeChanged)
                {
                    // aNDC() is called again here instead of reusing layoutStylesGraph.
                    target.aNDC().IgvV();
                }
            }
        }

        /// <summary>
        /// ApplyChanges treats a null result from these lookups as a missing peer and skips that
        /// entry.
        /// </summary>
        public OrganicLayoutState.OrganicEdgeInfo GetEdgePeer(OrganicLayoutState graph, Edge edge)
        {
            return graph.dgvZ(edge);
        }

        public OrganicLayoutState.OrganicNodeInfo GetNodePeer(OrganicLayoutState graph, Node node)
        {
            return graph.Egvf(node);
        }

        /// <summary>
        /// Returns the node's live layout object, not a queued value, so writes made through it
        /// take effect at once.
        /// </summary>
        public zaldaNia.Layout.Graph.NodeLayout GetNodeLayout(Node node)
        {
            return node.Layout;
        }

        /// <summary>
        /// Writes X and Y straight to node.Layout without taking the lock or touching the pending
        /// maps. The change therefore never appears in HasChanges and does not wait for
        /// ApplyChanges.
        /// </summary>
        public void SetNodeLocation(Node node, double x, double y)
        {
            node.Layout.X = x;
            // A later ApplyChanges pass sets centers on the layout-state peer, not on node.Layout,
            // so it does not overwrite these values here.
            node.Layout.Y = y;
        }
    }
}
