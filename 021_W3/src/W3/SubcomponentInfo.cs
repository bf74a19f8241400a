using System;
using System.Collections.Generic;
using System.Linq;
using zaldaNia.Annotations;
using zaldaNia.Geometry;
using zaldaNia.Layout;
using zaldaNia.Layout.Graph;
using zaldaNia.Layout.Hierarchical;
using zaldaNia.Utils;

namespace W3
{
    internal sealed class SubcomponentInfo
    {
        internal SubcomponentDescriptor descriptor;
        private readonly Node referenceNode;
        private readonly YList<Node> nodes;

        // temporary data for integrating the content back into the main graph after layout:
        private IMapper<Edge, Node> originalEndpoints;

        // position of the content (bounds of the content without the representative node
        // after *its* layout; in the layout direction of the main graph)
        private PointD? representativePosition; // "rep_pos"
        private RectD representativeBounds; // "rep_bounds"

        // incoming edges after being reoriented to/from representative node
        private List<SubcomponentStage.ComponentConnectingEdge> incoming; // "incoming"
        // outgoing edges after being reoriented to/from representative node
        private List<SubcomponentStage.ComponentConnectingEdge> outgoing; // "outgoing"
        // representative node
        private Node layoutReferenceNode; // "reference_node"
        // port sides of original incoming/outgoing edges of content
        private PortSides externalPorts; // "external_ports"
        // bend coordinates for edges incoming/outgoing to/from content after layout 
        // ("overwrite_routing")
        private List<SubcomponentStage.ComponentConnectingEdge> overwriteRouting;
        // content bounds after layout of content ("cnt_bounds")
        private RectD? contentBounds;
        // position of the representative node after layout of the content (in the layout
        // direction after backwards transform) ("reppos")
        internal PointD? referencePosition;
        // bounds of the content before layout in main graph
        // (in the layout direction of the main graph)
        internal RectD originalBounds;

        /// <summary>
        /// One top-left corner per node, in the iteration order of nodes; null unless content
        /// bounds were saved, which turns RestoreOriginalLocations and the shift in
        /// PrepareReferenceNode into no-ops.
        /// </summary>
        private readonly PointD[] originalLocations;

        //Label candidates of the representative node.
        private List<NodeLabel> labelCandidates;
        private bool marked;

        /// <summary>
        /// Creates a descriptor for the subcomponent that is identified by 
        /// the list of subcomponent nodes, and the policy used to place the
        /// subcomponents.
        /// </summary>
        /// <param name="subcomponentDescriptor">The subcomponent descriptors for this component.</param>
        /// <param name="toplevelGraph">The toplevel graph.</param>
        /// <param name="nodes">The subcomponent.</param>
        /// <param name="saveContentBounds">Whether to save content bounds.</param>
        internal SubcomponentInfo(SubcomponentDescriptor subcomponentDescriptor, LayoutGraph toplevelGraph, YList<Node> nodes, bool saveContentBounds)
        {
            // An empty list would leave nothing to represent and would break PrepareReferenceNode,
            // which reads the first node.
            if (nodes == null || nodes.Count == 0)
            {
                throw new ArgumentException("List of nodes is null or empty.");
            }
            this.nodes = nodes;
            descriptor = subcomponentDescriptor;
            referenceNode = toplevelGraph.CreateNode(null, default(RectD?));
            if (saveContentBounds)
            {
                // Locations are stored by index, so this array stays valid only while the nodes
                // list keeps the same order and count.
                originalLocations = new PointD[nodes.Count];
                int i = 0;
                foreach (var node in nodes)
                {
                    originalLocations[i] = node.Layout.TopLeft;
                    i++;
                }
                originalBounds = LayoutGeometry.GetNodeBounds(nodes.ToArray());
                referenceNode.Layout.SetSize(1d, 1d);
                double cy = RectangleOps.CenterY(originalBounds);
                referenceNode.Layout.SetCenter(RectangleOps.CenterX(originalBounds), cy);
            }
        }

        public bool IsMarked()
        {
            return marked;
        }

        public void SetMarked(bool value)
        {
            marked = value;
        }

        /**
        * Returns the nodes that belong to this subcomponent.
        */
        internal YList<Node> GetNodes()
        {
            return nodes;
        }

        /**
        * Returns a reference node that represents the same interface
        * as the original subcomponent during layout.
        */
        internal Node GetReferenceNode()
        {
            return referenceNode;
        }

        /**
        * Returns the bounds of the whole subcomponent.
        */

        internal RectD GetRepresentativeBounds()
        {
            return representativeBounds;
        }

        internal void SetRepresentativeBounds(RectD rectD)
        {
            representativeBounds = rectD;
        }

        internal void AddIncoming(SubcomponentStage.ComponentConnectingEdge edgeDescriptor)
        {
            if (incoming == null)
            {
                incoming = new List<SubcomponentStage.ComponentConnectingEdge>();
            }
            incoming.Add(edgeDescriptor);
        }

        internal void AddOutgoing(SubcomponentStage.ComponentConnectingEdge edgeDescriptor)
        {
            if (outgoing == null)
            {
                outgoing = new List<SubcomponentStage.ComponentConnectingEdge>();
            }
            outgoing.Add(edgeDescriptor);
        }

        internal List<SubcomponentStage.ComponentConnectingEdge> GetIncoming()
        {
            return incoming;
        }

        internal List<SubcomponentStage.ComponentConnectingEdge> GetOutgoing()
        {
            return outgoing;
        }

        [CanBeNull]
        internal Node GetLayoutReferenceNode()
        {
            return layoutReferenceNode;
        }

        internal void SetLayoutReferenceNode(Node referenceNode)
        {
            layoutReferenceNode = referenceNode;
        }

        internal PortSides GetExternalPorts()
        {
            return externalPorts;
        }

        internal void SetExternalPorts(PortSides portSides)
        {
            externalPorts = portSides;
        }

        internal List<SubcomponentStage.ComponentConnectingEdge> GetOverwriteRouting()
        {
            return overwriteRouting;
        }

        internal void SetOverwriteRouting(List<SubcomponentStage.ComponentConnectingEdge> list)
        {
            overwriteRouting = list;
        }

        /// <summary>
        /// Returns the nodes of the incoming edge descriptors.
        /// </summary>
        internal YList<Node> GetIncomingNodes()
        {
            if (incoming != null)
            {
                YList<Node> allEdges = new YList<Node>();
                foreach (SubcomponentStage.ComponentConnectingEdge edge in incoming)
                {
                    allEdges.Add(edge.byt6);
                }
                return allEdges;
            }
            return null;
        }

        /// <summary>
        /// Returns the nodes of the outgoing edge descriptors.
        /// </summary>
        internal YList<Node> GetOutgoingNodes()
        {
            if (outgoing != null)
            {
                YList<Node> all = new YList<Node>();
                foreach (SubcomponentStage.ComponentConnectingEdge edge in outgoing)
                {
                    all.Add(edge.uyt4);
                }
                return all;
            }
            return null;
        }

        internal void RestoreOriginalLocations(LayoutGraph toplevelGraph)
        {
            if (originalLocations != null)
            {
                int i = 0;
                foreach (var node in nodes)
                {
                    node.Layout.TopLeft = originalLocations[i];
                    i++;
                }
                if (referencePosition.HasValue && layoutReferenceNode != null)
                {
                    layoutReferenceNode.Layout.TopLeft = referencePosition.Value;
                }
            }
        }

        internal void PrepareReferenceNode(LayoutGraph toplevelGraph, LayoutOrientation orientation, double anchorFactor)
        {
            if (originalLocations != null)
            {
                // The first node's saved corner minus its current corner gives the shift that
                // undoes any earlier move; shifting everything by it restores the saved positions.
                var dx = originalLocations[0].X - nodes.First.Layout.X;
                var dy = originalLocations[0].Y - nodes.First.Layout.Y;
                MoveSubcomponent(toplevelGraph, dx, dy);
            }

            // Bounds are taken over all nodes and edges of the graph passed in, so that graph
            // should hold only this content when the method is called.
            RectD contentBounds = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(toplevelGraph, toplevelGraph.Nodes, toplevelGraph.Edges, true, true, true);
            double repX, repY;
            if (orientation == LayoutOrientation.TopToBottom || orientation == LayoutOrientation.BottomToTop)
            {
                // Layout is vertical, reference node has width of content
                referenceNode.Layout.SetSize(contentBounds.Width, 1d);
                repX = contentBounds.X;
                if (orientation == LayoutOrientation.TopToBottom)
                {
                    // For example, with Y = 0, Height = 100 and anchorFactor = 0.25, repY is 25;
                    // BottomToTop mirrors this to 75.
                    repY = contentBounds.Y + anchorFactor * contentBounds.Height;
                }
                else // orientation == BOTTOM_TO_TOP
                {
                    repY = contentBounds.Y + (1.0d - anchorFactor) * contentBounds.Height;
                }
            }
            else
            {
                // Layout is horizontal, reference node has height of content
                referenceNode.Layout.SetSize(1d, contentBounds.Height);
                repY = contentBounds.Y;
                if (orientation == LayoutOrientation.LeftToRight)
                {
                    repX = contentBounds.X + anchorFactor * contentBounds.Width;
                }
                else // orientation == RIGHT_TO_LEFT
                {
                    repX = contentBounds.X + (1.0d - anchorFactor) * contentBounds.Width;
                }
            }
            // representativePosition is recorded next to the placement, because MoveContent and
            // PlaceLabelCandidates later measure offsets from it.
            referenceNode.Layout.SetLocation(repX, repY);
            representativePosition = new PointD(repX, repY);
            ReferenceNodeLabelHelper helper = new ReferenceNodeLabelHelper();
            helper.w7og(toplevelGraph, referenceNode, contentBounds);
        }

        /// <summary>
        /// Needs representativePosition and contentBounds, set by PrepareReferenceNode or
        /// UpdateContentBounds; contentBounds is cleared afterwards, so a second call without an
        /// update throws.
        /// </summary>
        internal void PlaceLabelCandidates(LayoutGraph toplevelGraph)
        {
            // Take position (before segmented port node layout) of 
            // representative node and move it to the new position obtained 
            // after the segmented port node layout.
            layoutReferenceNode.Layout.TopLeft = representativePosition.Value;
            labelCandidates = new ReferenceNodeLabelHelper().w7og(toplevelGraph, layoutReferenceNode, contentBounds.Value);
            contentBounds = null;
        }

        internal void UpdateContentBounds(LayoutGraph toplevelGraph)
        {
            // In general, the reference node and the subgraph layout will have moved.  Therefore,
            // we first set the reference node back to its original position and translate the
            // subgraph layout accordingly before we can set the positions of the ref node...
            if (referencePosition.HasValue)
            {
                double refPosDX = referencePosition.Value.X - layoutReferenceNode.Layout.X;
                double refPosDY = referencePosition.Value.Y - layoutReferenceNode.Layout.Y;
                MoveSubcomponent(toplevelGraph, refPosDX, refPosDY);
                layoutReferenceNode.Layout.X += refPosDX;
                layoutReferenceNode.Layout.Y += refPosDY;
                // also local endpoints of the edges that are connected to the representative node
                MoveBends(refPosDX, refPosDY);
            }
            contentBounds = zaldaNia.Layout.Graph.LayoutGraphUtilities.GetBounds(toplevelGraph, toplevelGraph.Nodes, toplevelGraph.Edges, true, true, true);
            representativePosition = new PointD(layoutReferenceNode.Layout.X, layoutReferenceNode.Layout.Y);
        }

        internal void RedirectEdgesToReferenceNode(LayoutGraph toplevelGraph)
        {
            originalEndpoints = zaldaNia.Utils.Mappers.CreateMapper<Edge,Node>();
            YList<Node> newS = GetIncomingNodes();
            if (newS != null)
            {
                foreach (var edge in newS)
                {
                    var edge2 = edge.FirstOutEdge;
                    originalEndpoints[edge2] = edge;
                    // The port location is saved before ChangeEdge and written back after it, so
                    // the port stays where it was on the content node.
                    var tLocation = edge2.SourcePortLocation;
                    toplevelGraph.ChangeEdge(edge2, referenceNode, edge2.Target, null, RelativePosition.After, null, RelativePosition.After);
                    edge2.SourcePortLocation = tLocation;
                }
            }
            YList<Node> newT = GetOutgoingNodes();
            if (newT != null)
            {
                foreach (var edge in newT)
                {
                    var edge2 = edge.FirstInEdge;
                    originalEndpoints[edge2] = edge;
                    var tLocation = edge2.TargetPortLocation;
                    toplevelGraph.ChangeEdge(edge2, edge2.Source, referenceNode, null, RelativePosition.After, null, RelativePosition.After);
                    edge2.TargetPortLocation = tLocation;
                }
            }
        }

        /// <summary>
        /// Redirects the edges of the reference node to their original nodes.
        /// </summary>
        /// <param name="toplevelGraph">The graph that contains the reference node and the edges to redirect.</param>
        internal void RedirectEdgesToOriginalNodes(LayoutGraph toplevelGraph)
        {
            if (layoutReferenceNode != null)
            {
                return;
            }

            if (originalEndpoints == null || referenceNode == null)
            {
                throw new InvalidOperationException("No reference node or original endpoint information for redirecting edges found");
            }
            while (referenceNode.FirstOutEdge != null)
            {
                Edge tEdge = referenceNode.FirstOutEdge;
                Node orgSource = originalEndpoints[tEdge];
                if (orgSource != null)
                {
                    toplevelGraph.ChangeEdge(tEdge, orgSource, tEdge.Target, null, RelativePosition.After, null, RelativePosition.After);
                }
                else
                {
                    throw new InvalidOperationException("Did not find original source for edge " + tEdge);
                }
            }
            while (referenceNode.FirstInEdge != null)
            {
                Edge fEdge = referenceNode.FirstInEdge;
                Node orgTarget = originalEndpoints[fEdge];
                if (orgTarget != null)
                {
                    toplevelGraph.ChangeEdge(fEdge, fEdge.Source, orgTarget, null, RelativePosition.After, null, RelativePosition.After);
                }
                else
                {
                    throw new InvalidOperationException("Did not find original target for edge" + fEdge);
                }
            }
        }

        /// <summary>
        /// Moves all content nodes of this subcomponent to their original positions.
        /// </summary>
        /// <param name="toplevelGraph">Contains the content nodes.</param>
        internal void MoveContent(LayoutGraph toplevelGraph)
        {
            if (referenceNode == null || !representativePosition.HasValue)
            {
                throw new InvalidOperationException("No reference node/location to base movement of content nodes on");
            }

            double dx, dy;
            PointD center = representativePosition.Value;
            if (layoutReferenceNode != null)
            {
                // calculate the correct offset
                dx = layoutReferenceNode.Layout.X - center.X;
                dy = layoutReferenceNode.Layout.Y - center.Y;
                // also the bends of the external edges have to be moved
                MoveBends(dx, dy);
            }
            else
            {
                dx = referenceNode.Layout.X - center.X;
                dy = referenceNode.Layout.Y - center.Y;
            }
            MoveSubcomponent(toplevelGraph, dx, dy);
        }

        /// <summary>
        /// Updates the local endpoints of the external edges (the edges connected to the representative node). 
        /// </summary>
        private void MoveBends(double dx, double dy)
        {
            // Throws if overwriteRouting has not been set.
            var size = overwriteRouting.Count;
            for (int i = 0; i < size; i++)
            {
                foreach (var edge in overwriteRouting[i].Jytb().Bends)
                {
                    edge.X = edge.X + dx;
                    edge.Y = edge.Y + dy;
                }
            }
        }

        internal bool IsIsolated()
        {
            return descriptor.PlacementPolicy == SubcomponentPlacementPolicy.Isolated;
        }

        internal bool IsAutomatic()
        {
            return descriptor.PlacementPolicy == SubcomponentPlacementPolicy.Automatic;
        }

        internal bool IsAlwaysIntegrated()
        {
            return descriptor.PlacementPolicy == SubcomponentPlacementPolicy.AlwaysIntegrated;
        }

        /// <summary>
        /// Moves the whole subcomponent (reference node, associated edges and content) by a given amount.
        /// </summary>
        /// <param name="graph">The complete graph containing all the subcomponent components.</param>
        /// <param name="x">The amount to move in x-direction.</param>
        /// <param name="y">The amount to move in y-direction.</param>
        private void MoveSubcomponent(LayoutGraph graph, double x, double y)
        {
            var affectedNodes = new YList<Node>();
            affectedNodes.AddAll(nodes);

            var incomingNodes = GetIncomingNodes();
            if (incomingNodes != null)
            {
                affectedNodes.AddAll(incomingNodes);
            }

            var outgoingNodes = GetOutgoingNodes();
            if (outgoingNodes != null)
            {
                affectedNodes.AddAll(outgoingNodes);
            }

            LayoutGeometry.MoveNodes(graph, affectedNodes, x, y);
        }

        public void RemoveLabelCandidates(LayoutGraph toplevelGraph)
        {
            if (layoutReferenceNode != null && labelCandidates != null)
            {
                foreach (var nodeLabel in labelCandidates)
                {
                    toplevelGraph.Remove(nodeLabel);
                }
            }
        }

        /// <summary>
        /// The edges between the content and the rest of the graph: the incoming descriptors, then
        /// the outgoing ones.
        /// </summary>
        internal List<SubcomponentStage.ComponentConnectingEdge> w7qP()
        {
            List<SubcomponentStage.ComponentConnectingEdge> edges = new List<SubcomponentStage.ComponentConnectingEdge>();
            if (incoming != null)
            {
                edges.AddRange(incoming);
            }
            if (outgoing != null)
            {
                edges.AddRange(outgoing);
            }
            return edges;
        }
    }
}
