/*
 * Gives each partition cell a list of the nodes whose node-to-edge distance zone reaches into it,
 * without those nodes themselves occupying it. PreparePartition enlarges each node's bounds by
 * MinimumNodeToEdgeDistance plus its margins and hands the result, tagged with a NodeWrapper, to
 * CWSD().kWSM. OnCellFinalized sorts a cell's obstacles into those whose data is a Node and those
 * whose data is a NodeWrapper. It stores the wrapped nodes for which directNodes.X3S returns false
 * as context data under NodesInNodeToEdgeDistanceKey, and OnCellUnlocked removes that entry.
 */
using System;
using System.Collections.Generic;
using zaldaNia.Geometry;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Router;

using zaldaNia.Layout;
using zaldaNia.Utils;

namespace W3
{
    /// <summary>
    /// The NodeWrapper tag is what lets OnCellFinalized tell the enlarged rectangles apart from
    /// obstacles whose data is the node itself.
    /// </summary>
    sealed class NodeDistancePartitionExtension : PartitionExtensionBase
    {
        /// <summary>
        /// Helper class to wrap original node.
        /// </summary>
        private sealed class NodeWrapper
        {
            internal readonly zaldaNia.Layout.Graph.Node node;
            internal NodeWrapper(zaldaNia.Layout.Graph.Node node)
            {
                this.node = node;
            }
        }

        public override void PreparePartition(PathSearchConfiguration configuration, ObstacleRouterPartition gridPartition)
        {
            base.PreparePartition(configuration, gridPartition);
            zaldaNia.Layout.Graph.LayoutGraph layoutGraph = configuration.Graph;
            double distance = configuration.EdgeRouter.MinimumNodeToEdgeDistance;
            // Nothing is added when the distance is zero or less and HasMargins reports no node insets.
            if (distance > 0.0 || NodeMarginSupport.HasMargins(layoutGraph))
            {
                foreach (zaldaNia.Layout.Graph.Node current in layoutGraph.Nodes)
                {
                    // Fake group nodes get no enlarged rectangle.
                    if (!configuration.GetLayoutDataProvider().IsFakeGroupNode(current))
                    {
                        RectD rectD = current.Layout.Bounds;
                        InsetsD e = NodeMarginSupport.GetMargins(layoutGraph, current);
                        // With a distance of zero or less, only nodes with non-empty margins get a
                        // rectangle.
                        if (distance > 0.0 || !InsetsD.Empty.Equals(e))
                        {
                            // Example: a node at (0,0) sized 50x30, distance 5, and left margin 2
                            // give (-7,-5) sized 62x40.
                            RectD obstacle = new RectD(rectD.X - distance - e.Left, rectD.Y - distance - e.Top, rectD.Width + 2.0*distance + e.Left + e.Right, rectD.Height + 2.0*distance + e.Top + e.Bottom);
                            CWSD().kWSM(obstacle, new NodeWrapper(current));
                        }
                    }
                }
            }
        }

        public override void OnCellFinalized(PartitionCell newCell)
        {
            IList<RoutingObstacle> obstacles = CWSD().GetObstacles(newCell);
            IList<zaldaNia.Layout.Graph.Node> freeCellNodes = null;
            ArrayList<zaldaNia.Layout.Graph.Node> directNodes = new ArrayList<zaldaNia.Layout.Graph.Node>(obstacles.Count);
            for (int i = 0; i < obstacles.Count; i++)
            {
                if (obstacles[i].Data is zaldaNia.Layout.Graph.Node)
                {
                    directNodes.Append((zaldaNia.Layout.Graph.Node)obstacles[i].Data);
                }
            }
            // The second pass runs only if some obstacle's data is not a Node.
            if (obstacles.Count > directNodes.Size())
            {
                for (int j = 0; j < obstacles.Count; ++j)
                {
                    RoutingObstacle obj = obstacles[j];
                    if (obj.Data is NodeWrapper)
                    {
                        zaldaNia.Layout.Graph.Node node = ((NodeWrapper)obj.Data).node;
                        // A wrapped node is collected only when directNodes.X3S returns false for
                        // it.
                        if (!directNodes.X3S(node))
                        {
                            if (freeCellNodes == null)
                            {
                                freeCellNodes = new List<zaldaNia.Layout.Graph.Node>();
                            }
                            freeCellNodes.Add(node);
                        }
                    }
                }
            }
            if (freeCellNodes != null)
            {
                newCell.SetContextData<IList<zaldaNia.Layout.Graph.Node>>(PartitionCell.NodesInNodeToEdgeDistanceKey, freeCellNodes);
            }
            else
            {
                // A cell with no such nodes still receives an entry: the shared empty list.
                newCell.SetContextData<IList<zaldaNia.Layout.Graph.Node>>(PartitionCell.NodesInNodeToEdgeDistanceKey, YList<zaldaNia.Layout.Graph.Node>.EmptyList);
            }
        }

        public override void OnCellUnlocked(PartitionCell cell)
        {
            // This drops the list stored by OnCellFinalized.
            cell.RemoveContextData<IList<zaldaNia.Layout.Graph.Node>>(PartitionCell.NodesInNodeToEdgeDistanceKey);
        }
    }
}
